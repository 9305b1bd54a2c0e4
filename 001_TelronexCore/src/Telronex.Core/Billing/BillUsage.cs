using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telronex.Core.I18n;

namespace Telronex.Core.Billing;

/// <summary>Usage from the API: used / limit / extra, with the renewal date, plan,
/// period and the upgrade offer's starter amount and trial days.</summary>
public sealed record BillUsage(
    [property: JsonPropertyName("used")] int Used,
    [property: JsonPropertyName("limit")] int Limit,
    [property: JsonPropertyName("extra")] int Extra,
    [property: JsonPropertyName("extra_expires_at")] string ExtraExpiresAt,
    [property: JsonPropertyName("renews_at")] string RenewsAt,
    [property: JsonPropertyName("plan")] string? Plan,
    [property: JsonPropertyName("period")] string? Period = null,
    [property: JsonPropertyName("starter_n")] int? StarterN = null,
    [property: JsonPropertyName("trial_days")] int? TrialDays = null)
{
    /// <summary>Localised renewal date, or the period text when the date doesn't parse.</summary>
    public string Renews(Lang lang)
    {
        // AssumeUniversal reads a stamp without an offset as UTC before it is turned to local
        // time. An empty or unparseable stamp falls through to the period text.
        if (DateTimeOffset.TryParse(RenewsAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var at))
        {
            // Day and month name in the language's culture, local time.
            var (tag, pattern) = lang.Code switch
            {
                "en" => ("en-GB", "d MMMM"),
                "es" => ("es-ES", "d 'de' MMMM"),
                "br" => ("pt-BR", "d 'de' MMMM"),
                _ => ("pt-PT", "d 'de' MMMM"),
            };
            // The "on" text carries a {d} placeholder that takes the formatted day and month.
            return S(lang, "on").Replace("{d}", at.ToLocalTime().ToString(pattern, new CultureInfo(tag)));
        }
        // Only "daily" and "monthly" have their own key. A null or any other period reads as
        // "weekly".
        return S(lang, Period is "daily" or "monthly" ? Period : "weekly");
    }

    /// <summary>Upgrade card title: 'pace' once half the limit is used, else 'calm'.</summary>
    public string UpgradeTitle(Lang lang) => Strings.Get(lang,
        Limit > 0 && Used >= Limit * 0.5 ? "dash.upg.pace" : "dash.upg.calm");

    /// <summary>Upgrade card subtitle: starter amount with trial days, starter amount
    /// alone, or the non-numeric fallback.</summary>
    public string UpgradeSub(Lang lang)
    {
        var pt = lang != Lang.En;
        // English groups digits the en-GB way (10000 → "10,000"). Every other language takes pt-PT
        // grouping.
        var fmt = new CultureInfo(pt ? "pt-PT" : "en-GB");
        // Both values must be positive. A zero or null counts as absent and picks a shorter
        // subtitle.
        if (StarterN is > 0 && TrialDays is > 0)
            return Strings.Get(lang, "dash.upg.sub").Replace("{n}", StarterN.Value.ToString("N0", fmt))
                .Replace("{d}", TrialDays.Value.ToString(CultureInfo.InvariantCulture));
        if (StarterN is > 0)
            return Strings.Get(lang, "dash.upg.sub_notrial").Replace("{n}", StarterN.Value.ToString("N0", fmt));
        return Strings.Get(lang, "dash.upg.sub_nonum");
    }

    /// <summary>
    /// All renewal texts share the dash.upg. prefix, so "on" looks up dash.upg.on.
    /// </summary>
    private static string S(Lang lang, string k) => Strings.Get(lang, "dash.upg." + k);
}
