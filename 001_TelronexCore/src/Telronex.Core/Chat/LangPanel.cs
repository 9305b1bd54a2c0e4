/*
 * JSON shapes for a language panel listing enabled strings and every option.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

public sealed record LangOption(
    [property: JsonPropertyName("code")]  string Code,
    [property: JsonPropertyName("name")]  string Name,
    [property: JsonPropertyName("flag")]  string Flag);

/// <summary>
/// Enabled carries bare strings; All carries full option records.
/// </summary>
public sealed record LangPanel(
    [property: JsonPropertyName("enabled")] List<string>     Enabled,
    [property: JsonPropertyName("all")]     List<LangOption> All);
