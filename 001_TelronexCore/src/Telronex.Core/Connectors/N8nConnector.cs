/*
 * Records that System.Text.Json fills from snake_case JSON, each property named by its attribute:
 * connector templates with cost and field details, per-kind costs, and alert settings and
 * channels.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

/// <summary>
/// Missing and Fields are null rather than empty when their keys are absent, which is why Miss
/// tests the pattern before indexing.
/// </summary>
public sealed record N8nTemplate(
    [property: JsonPropertyName("slug")] string Slug,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("cost")] string Cost,
    [property: JsonPropertyName("cost_calc")] N8nCostCalc CostCalc,
    [property: JsonPropertyName("approval")] bool Approval,
    [property: JsonPropertyName("needs_n8n_credentials")] bool NeedsN8nCredentials,
    [property: JsonPropertyName("missing")] List<string> Missing,
    [property: JsonPropertyName("fields")] List<N8nField> Fields)
{
    /// <summary>first missing note, or null when none</summary>
    public string? Miss => Missing is { Count: > 0 } m ? m[0] : null;
}
/// <summary>
/// Wraps the top-level object whose "templates" key holds the template array.
/// </summary>
internal sealed record N8nTemplatesOut([property: JsonPropertyName("templates")] List<N8nTemplate> Templates);
/// <summary>
/// Each price is nullable, so a missing key reads as null and never as 0.
/// </summary>
public sealed record N8nCosts(
    [property: JsonPropertyName("text")] double? Text,
    [property: JsonPropertyName("agent")] double? Agent,
    [property: JsonPropertyName("image")] double? Image,
    [property: JsonPropertyName("transcribe_minute")] double? TranscribeMinute,
    [property: JsonPropertyName("speech_chars")] double? SpeechChars,
    [property: JsonPropertyName("speech")] double? Speech);
public sealed record N8nAlertSettings(
    [property: JsonPropertyName("fail")] bool Fail,
    [property: JsonPropertyName("wait")] bool Wait,
    [property: JsonPropertyName("pause")] bool Pause,
    [property: JsonPropertyName("summary")] bool Summary,
    [property: JsonPropertyName("scope")] string Scope);
/// <summary>
/// Devices and Phone are nullable, so an absent key stays distinguishable from 0 or false.
/// </summary>
public sealed record N8nAlertChannel(
    [property: JsonPropertyName("channel_on")] bool ChannelOn,
    [property: JsonPropertyName("on")] bool On,
    [property: JsonPropertyName("devices")] int? Devices,
    [property: JsonPropertyName("phone")] bool? Phone);
