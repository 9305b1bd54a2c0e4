/*
 * Voice records mapped to fixed JSON keys: an internal request and a public voice description.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Panel;

/// <summary>
/// Uses the key idioma, not lang as elsewhere.
/// </summary>
internal sealed record VoiceTestIn(
    [property: JsonPropertyName("voice_id")] string VoiceId,
    [property: JsonPropertyName("idioma")] string Idioma);

public sealed record NativeVoice(
    [property: JsonPropertyName("voice_id")] string VoiceId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("gender")] string Gender);
