/*
 * JSON shapes for a list of voice entries, each with id, name and label.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// <summary>
/// Current is a per-entry flag; nothing here keeps it to one entry.
/// </summary>
public sealed record VoiceOption(
    [property: JsonPropertyName("voice_id")] string VoiceId,
    [property: JsonPropertyName("name")]     string Name,
    [property: JsonPropertyName("label")]    string Label,
    [property: JsonPropertyName("current")]  bool   Current);

public sealed record VoiceOptions(
    [property: JsonPropertyName("mode")]   string             Mode,
    [property: JsonPropertyName("voices")] List<VoiceOption>  Voices);
