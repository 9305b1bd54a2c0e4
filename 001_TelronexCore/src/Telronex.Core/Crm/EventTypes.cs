/*
 * Defines the records for a bookable event type as it is read and as it is sent, plus its booking
 * questions, and a source-generated System.Text.Json context that handles these and other types
 * with snake_case property names and accepts numbers written as JSON strings.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Crm;

public sealed record EventType(int Id, string Name, int Minutes = 0)
{
    /// <summary>
    /// Starts as an empty dictionary, so it stays non-null when the JSON omits the field.
    /// </summary>
    public Dictionary<string, List<List<string>>> Hours { get; init; } = new();

    public bool AskPhone { get; init; }

    public int? MaxDays { get; init; }
    public string? Until { get; init; }
}

/// <summary>Body för en boktyp: namn, längd, plats, veckotider, frågor och bokningsregler.</summary>
public sealed record EventTypeBody(
    string Name,
    int Minutes,
    string LocKind,
    string LocText,
    string Desc,
    bool OwnHours,
    Dictionary<string, List<List<string>>> Hours,
    bool AskPhone,
    List<EtQuestion> Questions,
    string Color,
    bool Active,
    string Slug,
    int? MaxDays,
    string Until,
    int? BufferMin,
    int? NoticeH);

public sealed record EtQuestion(string PublicId, string Label, string Decoration, string QType, string Order)
{
    /// <summary>
    /// Falls back to Label when PublicId arrives null, e.g. a null id with label "Phone" gives key
    /// "Phone".
    /// </summary>
    public string Key => PublicId ?? Label;
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, NumberHandling = JsonNumberHandling.AllowReadingFromString)]
[JsonSerializable(typeof(AvState))]
[JsonSerializable(typeof(AvCfg))]
[JsonSerializable(typeof(AvPut))]
[JsonSerializable(typeof(AvPreview))]
[JsonSerializable(typeof(EventType))]
[JsonSerializable(typeof(EventTypesOut))]
[JsonSerializable(typeof(EventTypeBody))]
[JsonSerializable(typeof(AvOk))]
internal sealed partial class AvailabilityJson : JsonSerializerContext
{
}
