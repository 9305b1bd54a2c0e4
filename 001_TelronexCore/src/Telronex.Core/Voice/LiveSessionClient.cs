using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Voice;

/// <summary>The live voice session's open message.</summary>
internal sealed record LiveSessionIn(
    [property: JsonPropertyName("lang")] string Lang,
    [property: JsonPropertyName("surface")] string Surface,
    [property: JsonPropertyName("conversation_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ConversationId);
