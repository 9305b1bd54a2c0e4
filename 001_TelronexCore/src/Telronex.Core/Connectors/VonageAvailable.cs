/*
 * Records that System.Text.Json fills from JSON about phone numbers for sale: a country, an
 * optional USD price, the numbers on offer and an optional KYC notice.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

public sealed record PhoneNumber(
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("locality")] string? Locality,
    [property: JsonPropertyName("region")] string? Region,
    [property: JsonPropertyName("sms")] bool Sms)
{
    /// <summary>
    /// Drops null or empty parts before joining, so Locality "Leeds" with a null Region gives
    /// "Leeds", and two empty parts give "".
    /// </summary>
    public string Where => string.Join(", ", new[] { Locality, Region }.Where(x => !string.IsNullOrEmpty(x)));
}

public sealed record PhoneKyc(
    [property: JsonPropertyName("message")] string? Message,
    [property: JsonPropertyName("go")] string? Go);

public sealed record PhoneAvailable(
    [property: JsonPropertyName("country")] string? Country,
    [property: JsonPropertyName("price_usd")] double? PriceUsd,
    [property: JsonPropertyName("numbers")] List<PhoneNumber> Numbers,
    [property: JsonPropertyName("kyc")] PhoneKyc? Kyc);
