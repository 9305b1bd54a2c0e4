using System.Text.Json.Serialization;

namespace Telronex.Core.Billing;

/// <summary>An interaction pack: extra interactions at a one-off price.</summary>
public sealed record Pack(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("size")] int Size,
    [property: JsonPropertyName("price")] double Price,
    [property: JsonPropertyName("currency")] string Currency);

/// <summary>The public pack catalog; Active is false when packs are disabled.</summary>
public sealed record Packs(
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("valid_days")] int ValidDays,
    [property: JsonPropertyName("packs")] List<Pack> List);
