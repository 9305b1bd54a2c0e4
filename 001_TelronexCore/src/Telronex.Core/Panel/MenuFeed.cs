/*
 * Records that System.Text.Json fills from panel JSON; each JsonPropertyName maps a property to
 * its wire key, so C# names can differ from the keys.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Panel;

public sealed record MenuProfile(
        [property: JsonPropertyName("real_name")] string? RealName,
        [property: JsonPropertyName("nome_job")] string? AiName,
        [property: JsonPropertyName("avatar_url")] string? AvatarUrl);

public sealed record MenuMe(
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("pacote")] string? Plan,
        [property: JsonPropertyName("profile")] MenuProfile? Profile);

/// <summary>
/// Team stays a raw JsonElement for the caller to read, and is null when "team" is absent.
/// </summary>
internal sealed record TeamOut([property: JsonPropertyName("team")] JsonElement? Team);
/// <summary>
/// Remaining is nullable, so a missing "remaining" stays null, while a missing limit or used reads
/// as 0.
/// </summary>
internal sealed record PeriodOut(
    [property: JsonPropertyName("period")] string Period,
    [property: JsonPropertyName("limit")] int Limit,
    [property: JsonPropertyName("used")] int Used,
    [property: JsonPropertyName("remaining")] int? Remaining);
