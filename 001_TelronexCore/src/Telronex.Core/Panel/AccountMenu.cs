using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telronex.Core.Api;

namespace Telronex.Core.Panel;

/// <summary>The session card one shared payload for both OSes</summary>
public static class AccountMenu {
    /// <summary>Display name for a plan id: free to Free, teams_max to Teams Max</summary>
    public static string PlanName(string plan) =>
        CultureInfo.InvariantCulture.TextInfo.ToTitleCase(string.IsNullOrEmpty(plan) ? "Free" : plan.Replace('_', ' '));

    /// <summary>Credits left in the period. Falls back to limit minus used for an older API. Never below zero</summary>
    public static int Credits(int limit, int used, int? remaining) => Math.Max(0, limit > 0 ? remaining ?? limit - used : used);

    /// <summary>Gathers everything the launcher's account card shows, viewer identity, plan, actor, credits, Teams</summary>
    public static async Task<AccountMenuInfo> LoadAsync(TelronexApi api, Me? me, CancellationToken ct = default) {
        var d = await api.GetAsync<MenuMe>("profile/me", AccountMenuJson.Default.MenuMe, ct).ConfigureAwait(false);
        // Empty names are skipped: real name, then AI name, then email, then U.
        string name = d.Profile?.RealName is { Length: > 0 } r ? r : d.Profile?.AiName is { Length: > 0 } a ? a : d.Email ?? "U";
        string? oryId = null;
        try {
            // A failed agent lookup leaves oryId null so the card still loads. Errors from profile
            // or usage are not caught and fail the whole load.
            oryId = (await new AiProfileService(api).AgentAsync(ct).ConfigureAwait(false)).OryId;
        } catch (ApiException) { }
        var p = await api.GetAsync<PeriodOut>("billing/usage", AccountMenuJson.Default.PeriodOut, ct).ConfigureAwait(false);
        // start from the plan id: a Teams plan is teams, even if the teams probe fails or comes back empty
        string plan = (d.Plan ?? "").ToLowerInvariant();
        bool team = plan.StartsWith("teams_", StringComparison.Ordinal);
        if (!team) {
            try {
                var t = await api.GetAsync<TeamOut>("api/team", AccountMenuJson.Default.TeamOut, ct).ConfigureAwait(false);
                // An explicit JSON null team means no team. An ApiException leaves team false.
                team = t.Team is { ValueKind: not JsonValueKind.Null };
            } catch (ApiException) { }
        }
        // The last argument is false only for the lifetime and admin plans. Without an AI name the
        // actor shows as TELRONEX.
        return new AccountMenuInfo(name, PlanName(d.Plan), d.Profile?.AvatarUrl,
            me?.AiName is { Length: > 0 } n ? n : "TELRONEX", me?.AiAvatarUrl, oryId,
            Credits(p.Limit, p.Used, p.Remaining), p.Period ?? "monthly", team, plan is not "lifetime" and not "admin");
    }
}
