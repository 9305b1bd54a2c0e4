using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// <summary>POST /ai/chat/save body.</summary>
internal sealed record SaveRequest(
    [property: JsonPropertyName("id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Id,
    [property: JsonPropertyName("messages")] List<ChatMessage> Messages,
    [property: JsonPropertyName("title_auto"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TitleAuto);

/// <summary>POST /ai/chat/save reply — the id the thread was stored under.</summary>
internal sealed record SaveResponse([property: JsonPropertyName("id")] string Id);
