using System.Text.Json.Serialization;

namespace Telronex.Core.Panel;

/// <summary>What the account card shows: who, which plan, the AI, credits left in the period, Teams, and
/// whether an upgrade is offered.</summary>
public sealed record AccountMenuInfo(
    string Name,
    string Plan,
    string? AvatarUrl,
    string AiName,
    string? AiAvatarUrl,
    string? OryId,
    int Credits,
    string Period,
    bool Team,
    bool Upgrade);

[JsonSerializable(typeof(MenuMe))]
[JsonSerializable(typeof(PeriodOut))]
[JsonSerializable(typeof(TeamOut))]
internal sealed partial class AccountMenuJson : JsonSerializerContext;
