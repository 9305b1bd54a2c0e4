using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Account;

/// <summary>A member row of <c>GET api/team</c>.</summary>
public sealed record TeamMember(
    [property: JsonPropertyName("user_id")] JsonElement UserId,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("ai_name")] string? AiName,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("role")] string? Role)
{
    /// <summary>
    /// user_id may come as a JSON string or a number. A string is used as it is; any other kind
    /// becomes its raw JSON text, so the number 17 gives "17".
    /// </summary>
    public string Id => UserId.ValueKind == JsonValueKind.String ? UserId.GetString() ?? "" : UserId.ToString();
}

/// <summary>A pending invitation (by e-mail or by link).</summary>
public sealed record TeamInvite(
    [property: JsonPropertyName("id")] JsonElement Id,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("link")] string? Link)
{
    /// <summary>
    /// Same rule as TeamMember.Id: a string id is used as it is, and any other kind becomes its raw
    /// JSON text.
    /// </summary>
    public string IdText => Id.ValueKind == JsonValueKind.String ? Id.GetString() ?? "" : Id.ToString();
}

/// <summary>
/// The price for one currency. Monthly is null when the payload carries no monthly amount, so
/// callers must handle a plan with no price.
/// </summary>
public sealed record TeamPlanPrice([property: JsonPropertyName("monthly")] double? Monthly);

/// <summary>A team plan the owner can buy: agents + monthly interactions, priced per currency.</summary>
public sealed record TeamPlanOffer(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("custom")] bool Custom,
    [property: JsonPropertyName("agents")] int Agents,
    [property: JsonPropertyName("interactions")] long Interactions,
    [property: JsonPropertyName("prices")] Dictionary<string, TeamPlanPrice>? Prices);

/// <summary>The shared state payload of <c>api/team</c>: returned by the GET and by every team action.</summary>
public sealed record TeamState(
    [property: JsonPropertyName("team")] TeamInfo? Team,
    [property: JsonPropertyName("me")] TeamMe? Me,
    [property: JsonPropertyName("members")] List<TeamMember>? Members,
    [property: JsonPropertyName("invites")] List<TeamInvite>? Invites,
    [property: JsonPropertyName("plans")] List<TeamPlanOffer>? Plans);

/// <summary><c>POST api/team/invite</c>: the invite link, whether it was e-mailed, and the new state.</summary>
public sealed record TeamInviteOut(
    [property: JsonPropertyName("link")] string? Link,
    [property: JsonPropertyName("emailed")] bool Emailed,
    [property: JsonPropertyName("state")] TeamState? State);
