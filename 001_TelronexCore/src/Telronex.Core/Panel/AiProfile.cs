using System.Text.Json;
using System.Text.Json.Serialization;
using Telronex.Core.Api;

namespace Telronex.Core.Panel;

/// <summary>State of the try it prompt handed to the UI</summary>
public sealed record ActivationState(
    [property: JsonPropertyName("show")] bool Show,
    [property: JsonPropertyName("channels")] List<string> Channels,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("book")] string Book,
    [property: JsonPropertyName("asked")] bool Asked);

/// <summary>What the try it UI returns to the native app</summary>
public sealed record ActivationCallback(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("again")] bool Again);
