/*
 * Defines JSON shapes for configurable fields, their choices and a per-run cost entry, keeping raw
 * JsonElement values and turning them into display or lookup strings only when read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

public sealed record N8nOption(
    [property: JsonPropertyName("value")] JsonElement Value,
    [property: JsonPropertyName("label")] string Label)
{
    /// <summary>
    /// A string value gives its contents without quotes, while a number keeps its raw text, so 5
    /// and "5" both give the key 5.
    /// </summary>
    public string Key => Value.ValueKind == JsonValueKind.String ? Value.GetString() ?? "" : Value.ToString();
}

public sealed record N8nField(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("default")] JsonElement? Default,
    [property: JsonPropertyName("min")] double? Min,
    [property: JsonPropertyName("max")] double? Max,
    [property: JsonPropertyName("options")] List<N8nOption>? Options)
{
    /// <summary>
    /// A missing, null or undefined default becomes an empty string, a string comes out unquoted,
    /// and any other kind uses ToString.
    /// </summary>
    public string DefaultText => Default switch
    {
        null => "",
        var value when value.Value.ValueKind == JsonValueKind.String => value.Value.GetString() ?? "",
        var value when value.Value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined => "",
        var value => value.Value.ToString()
    };
}

/// <summary>
/// An absent per_run key leaves PerRun null rather than zero.
/// </summary>
public sealed record N8nCostCalc(
    [property: JsonPropertyName("field")] string Field,
    [property: JsonPropertyName("per_run")] double? PerRun);
