/*
 * Records that map the JSON bodies of login and device pairing to snake_case names, plus public
 * result types for callers. Request records are serialized; response records keep every field
 * nullable, so a missing field comes back as null.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Auth;

/// <summary>
/// A null EmailCode is left out of the JSON entirely, so the body holds only email and password.
/// </summary>
internal sealed record LoginRequest(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("email_code"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? EmailCode);

internal sealed record LoginResponse(
    [property: JsonPropertyName("access_token")] string? AccessToken,
    [property: JsonPropertyName("token")] string? Token);

internal sealed record PairRequest([property: JsonPropertyName("provider")] string Provider);

internal sealed record PairResponse(
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("url")] string? Url);

internal sealed record PairPoll(
    [property: JsonPropertyName("token")] string? Token,
    [property: JsonPropertyName("next")] string? Next);

public sealed record LoginResult(LoginStatus Status, string? Token = null, string? Detail = null);

public sealed record PairStart(string Code, Uri Url);
