/*
 * Payment method data is bound from JSON through attribute-mapped names, and the methods list is
 * wrapped alongside a portal flag.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Billing;

/// <summary>
/// LastUsed stays a raw JsonElement, so its format is not fixed here.
/// </summary>
public sealed record PayMethod(
    [property: JsonPropertyName("kind")] string? Kind,
    [property: JsonPropertyName("label")] string? Label,
    [property: JsonPropertyName("detail")] string? Detail,
    [property: JsonPropertyName("exp")] string? Exp,
    [property: JsonPropertyName("last_used")] JsonElement? LastUsed,
    [property: JsonPropertyName("default")] bool Default);

public sealed record PayMethods(
    [property: JsonPropertyName("methods")] List<PayMethod> Methods,
    [property: JsonPropertyName("portal")] bool Portal);
