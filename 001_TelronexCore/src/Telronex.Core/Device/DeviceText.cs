using Telronex.Core.I18n;

namespace Telronex.Core.Device;

/// Every string the app shows the owner about device folders, in one place: the ask sheet,
/// the task window, the log and the live strip. The actions themselves are the server's
/// to word, but the words around them are the app's, read from the catalog.
public static class DeviceText
{
    private static string T(Lang lang, string key) => Strings.Get(lang, key);

    /// <summary>The verb per action; an action without one is shown in capitals.</summary>
    public static string Verb(Lang lang, string action, bool recycleBin) => action switch
    {
        "delete" => T(lang, recycleBin ? "dev.ap_delete" : "dev.ap_delete_trash"),
        "move" => T(lang, "dev.ap_move"),
        "edit" => T(lang, "dev.ap_edit"),
        _ => action.ToUpperInvariant(),
    };

    /// <summary>
    /// A blank name falls back to "TELRONEX", and any other name is trimmed.
    /// </summary>
    public static string AskTitle(Lang lang, string? aiName)
        => T(lang, "dev.ap_title").Replace("{n}", string.IsNullOrWhiteSpace(aiName) ? "TELRONEX" : aiName.Trim());

    /// <summary>An activity line: date and time, and the action named in the
    /// app's words — known actions get theirs; a new one the server knows and this app
    /// was not rebuilt for shows its own name rather than nothing.</summary>
    public static string Activity(Lang lang, ActivityLine l)
    {
        // Invariant culture keeps the separators fixed whatever the user's culture.
        var when = DateTimeOffset.FromUnixTimeSeconds(l.Ts).ToLocalTime().ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        // A key in either the chosen language or English counts as known. Otherwise the raw action
        // name is shown.
        var verb = Strings.Has(lang, "dev.act." + l.Action) || Strings.Has(Lang.En, "dev.act." + l.Action)
            ? T(lang, "dev.act." + l.Action)
            : l.Action;
        // Example: time · move · a.txt · failed. Detail is left out when empty, and "failed" is
        // added only when Ok is false.
        return $"{when} · {verb}{(l.Detail.Length > 0 ? " · " + l.Detail : "")}{(l.Ok ? "" : " · " + T(lang, "dev.act.failed"))}";
    }

    /// <summary>The Limit notice line in the device window: with the limit in numbers when it is known.</summary>
    public static string LimitTitle(Lang lang, int limit)
        => T(lang, "dev.lim_title").Replace("{n}", limit > 0 ? limit.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");

    /// <summary>
    /// An unknown limit (0 or less) gives "". With used 3 and limit 5, {u} becomes 3 and {n}
    /// becomes 5.
    /// </summary>
    public static string LimitUsed(Lang lang, int used, int limit)
        => limit > 0 ? T(lang, "dev.lim_used").Replace("{u}", used.ToString(System.Globalization.CultureInfo.InvariantCulture)).Replace("{n}", limit.ToString(System.Globalization.CultureInfo.InvariantCulture)) : "";

    /// <summary>The device's last sign of life in the chosen date format. "" without one.
    /// dd/mm/yyyy, yyyy-mm-dd and mm/dd/yyyy are fixed patterns; any other format follows
    /// <paramref name="region"/>, or the current culture without one.</summary>
    public static string LastSeen(Lang lang, string? iso, string fmt, System.Globalization.CultureInfo? region = null)
    {
        // Unparseable or blank input gives "". A time without an offset is read as local.
        if (string.IsNullOrWhiteSpace(iso) || !DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var d)) return "";
        d = d.ToLocalTime();
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Quoted separators stay literal. mdy uses en-US so that h:mm tt gets AM/PM.
        var dt = fmt switch
        {
            "dmy" => d.ToString("dd'/'MM'/'yyyy HH:mm", inv),
            "ymd" => d.ToString("yyyy'-'MM'-'dd HH:mm", inv),
            "mdy" => d.ToString("MM'/'dd'/'yyyy h:mm tt", System.Globalization.CultureInfo.GetCultureInfo("en-US")),
            _ => d.ToString("g", region ?? System.Globalization.CultureInfo.CurrentCulture),
        };
        return T(lang, "dev.lim_last") + ": " + dt;
    }

    /// <summary>The billing page of the panel, in the language's own path.</summary>
    public static Uri UpgradeUri(Lang lang) => new(Api.TelronexApi.BaseUri, "panel/" + Strings.Code(lang) + "/billing");
}
