/*
 * Records that System.Text.Json fills from JSON about shared phone numbers: a held number with its
 * business numbers and paid-until value, and an offer that lists dial prefixes per country.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

/// <summary>
/// PaidUntil stays as raw text and is not parsed into a date here.
/// </summary>
public sealed record PhoneShared(
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("business_numbers")] List<string> BusinessNumbers,
    [property: JsonPropertyName("price_usd")] double? PriceUsd,
    [property: JsonPropertyName("paid_until")] string? PaidUntil);

/// <summary>
/// One dial prefix inside an offer; all three fields are declared as non-nullable strings.
/// </summary>
public sealed record PhonePrefix(
    [property: JsonPropertyName("dial")] string Dial,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("country")] string Country);

public sealed record PhoneSharedOffer(
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("country")] string Country,
    [property: JsonPropertyName("price_usd")] double? PriceUsd,
    [property: JsonPropertyName("prefixes")] List<PhonePrefix> Prefixes);
