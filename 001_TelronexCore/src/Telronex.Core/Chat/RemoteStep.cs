/*
 * JSON shape pairing a say string with a step string.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

public sealed record RemoteStep(
    [property: JsonPropertyName("say")]  string Say,
    [property: JsonPropertyName("step")] string Step);
