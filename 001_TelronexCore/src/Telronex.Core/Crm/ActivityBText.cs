using System.Globalization;
using System.Text.RegularExpressions;
using Telronex.Core.I18n;

namespace Telronex.Core.Crm;

/// <summary>The Activity-B family's words and formats: texts by key in the UI language, the
/// value sets of the cards (status, stage, priority…) as (value, label) pairs, money, and the
/// date forms the screens show (dd/MM/yyyy, HH:mm) and send (yyyy-MM-dd, ISO UTC).</summary>
public sealed class ActivityBText
{
    public ActivityBText(Lang lang) => Lang = lang;

    public Lang Lang { get; }

    public CultureInfo Culture => Lang.Culture;

    public string W(string key) => Strings.Get(Lang, key);

    public bool Has(string key) => Strings.Has(Lang, key);

    /// <summary>A value's own word when the catalogue has one, the raw value otherwise.</summary>
    private string Word(string prefix, string? value) =>
        string.IsNullOrEmpty(value) ? "" : Has(prefix + value) ? W(prefix + value) : value;

    private IReadOnlyList<(string Key, string Text)> Set(string prefix, params string[] values) =>
        [.. values.Select(v => (v, W(prefix + v)))];

    // ---------------------------------------------------------------- value sets

    public IReadOnlyList<(string Key, string Text)> BookingStatus =>
        Set("crm_bst_", "scheduled", "confirmed", "done", "cancelled", "no_show");

    public IReadOnlyList<(string Key, string Text)> EventStatus =>
        Set("crm_est_", "scheduled", "done", "cancelled");

    public IReadOnlyList<(string Key, string Text)> TaskStatus =>
        Set("crm_tst_", "todo", "doing", "done", "cancelled");

    public IReadOnlyList<(string Key, string Text)> SaleStage =>
        Set("crm_stage_", "proposal", "negotiation", "won", "lost");

    public IReadOnlyList<(string Key, string Text)> Priority =>
        Set("crm_pri_", "low", "normal", "high", "urgent");

    public IReadOnlyList<(string Key, string Text)> Recur =>
        [("", W("crm_recur_none")), .. Set("crm_recur_", "daily", "weekly", "monthly", "yearly")];

    public IReadOnlyList<(string Key, string Text)> Payment =>
        [("", "-"), .. Set("crm_pay_", "cash", "card", "transfer", "other")];

    /// <summary>The list filter by age in days; "" is every record.</summary>
    public IReadOnlyList<(string Key, string Text)> Period =>
        [("", W("crm_period_all")), .. Set("crm_period_", "7", "30", "90")];

    public static readonly IReadOnlyList<(string Key, string Text)> Currencies =
        [("EUR", "EUR"), ("USD", "USD"), ("BRL", "BRL"), ("GBP", "GBP")];

    /// <summary>The label of <paramref name="value"/> in a set; a value the set does not know shows as
    /// itself.</summary>
    public static string Label(IReadOnlyList<(string Key, string Text)> set, string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        foreach (var (k, text) in set)
            if (k == value) return text;
        return value;
    }

    /// <summary>The pill tone of a status/stage/priority value: ok, warn, accent, info, or none.</summary>
    public static string Tone(string? value) => value switch
    {
        "confirmed" or "done" or "won" or "paid" or "active" => "ok",
        "cancelled" or "no_show" or "lost" or "overdue" or "urgent" or "high" or "failed" => "warn",
        "doing" or "proposal" or "negotiation" or "new" or "pending" => "accent",
        "scheduled" or "todo" or "open" or "upcoming" => "info",
        _ => "",
    };

    /// <summary>Where a record came from, in the UI's words when there are some.</summary>
    public string Source(string? source) => Word("crm_src_", source);

    /// <summary>A channel's name (whatsapp, telegram, web…).</summary>
    public string Channel(string? channel) => Word("crm_ch_", channel);

    /// <summary>The short weekday names, Monday first.</summary>
    public IReadOnlyList<string> WeekDays
    {
        get
        {
            var names = Culture.DateTimeFormat.AbbreviatedDayNames;
            return [.. Enumerable.Range(1, 7).Select(i => names[i % 7].Replace(".", ""))];
        }
    }

    /// <summary>An amount with its currency; cents only when there are some. The symbol goes where the
    /// UI language puts it (en "€12", br "R$ 12", pt/es "12 €").</summary>
    public string Money(double amount, string? currency)
    {
        var cur = string.IsNullOrEmpty(currency) ? "EUR" : currency.ToUpperInvariant();
        var sym = cur switch { "EUR" => "€", "USD" => "US$", "BRL" => "R$", "GBP" => "£", _ => cur };
        var n = amount.ToString(Math.Round(amount) == amount ? "N0" : "N2", Culture);
        return Lang.Code switch { "en" => sym + n, "br" => sym + " " + n, _ => n + " " + sym };
    }

    // ---------------------------------------------------------------- dates

    private static readonly Regex YmdRx = new(@"^(\d{4})-(\d{2})-(\d{2})$", RegexOptions.CultureInvariant);
    private static readonly Regex HmRx = new(@"^\s*(\d{1,2}):(\d{2})(?::\d{2}(?:\.\d+)?)?\s*$", RegexOptions.CultureInvariant);

    /// <summary>An ISO moment as local time; a moment without an offset is UTC.</summary>
    public static DateTime? Local(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return null;
        if (YmdRx.IsMatch(iso.Trim())) return Day(iso);
        return DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d.LocalDateTime : null;
    }

    /// <summary>The day of a "yyyy-MM-dd" (or of an ISO moment, in local time).</summary>
    public static DateTime? Day(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var t = s.Trim();
        if (t.Length > 10 && (t[10] == 'T' || t[10] == ' ')) return Local(t)?.Date;
        return t.Length >= 10 && DateTime.TryParseExact(t[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;
    }

    public static string Ymd(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string Dmy(DateTime d) => d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>"dd/MM/yyyy" (also d/M/yyyy, with '-' or '.') → the day; null when it is no date.</summary>
    public static DateTime? ParseDmy(string? s)
    {
        var m = Regex.Match(s ?? "", @"^\s*(\d{1,2})[/.-](\d{1,2})[/.-](\d{4})\s*$");
        if (!m.Success) return null;
        try
        {
            return new DateTime(int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture),
                int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>"HH:mm" → (hour, minute); null when it is no time of day.</summary>
    public static (int H, int M)? ParseHm(string? s)
    {
        var m = HmRx.Match(s ?? "");
        if (!m.Success) return null;
        var h = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        var mi = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        return h is >= 0 and < 24 && mi is >= 0 and < 60 ? (h, mi) : null;
    }

    /// <summary>A local day at "HH:mm" as an ISO UTC moment; null without a day. A time that does not
    /// read as one is midnight.</summary>
    public static string? Iso(DateTime? day, string? hm)
    {
        if (day is not { } d) return null;
        var (h, m) = ParseHm(hm) ?? (0, 0);
        var local = new DateTime(d.Year, d.Month, d.Day, h, m, 0, DateTimeKind.Local);
        return local.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>"yyyy-MM-dd" → "dd/MM/yyyy"; "" when it is no date.</summary>
    public static string DmyFromYmd(string? ymd) => Day(ymd) is { } d ? Dmy(d) : "";

    /// <summary>An ISO moment's local day as "dd/MM/yyyy"; "" when it is none.</summary>
    public static string DmyFromIso(string? iso) => Local(iso) is { } d ? Dmy(d) : "";

    /// <summary>An ISO moment's local time as "HH:mm"; "" when it is none.</summary>
    public static string HmFromIso(string? iso) =>
        string.IsNullOrWhiteSpace(iso) || YmdRx.IsMatch(iso.Trim()) || Local(iso) is not { } d
            ? "" : d.ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>An ISO moment as "dd/MM/yyyy HH:mm" local (a bare day as "dd/MM/yyyy"); "" when it is
    /// none.</summary>
    public static string DateTimeText(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return "";
        if (YmdRx.IsMatch(iso.Trim())) return DmyFromYmd(iso);
        return Local(iso) is { } d ? d.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) : "";
    }
}

/// <summary>Looks a value up in one of the <see cref="ActivityBText"/> value sets.</summary>
public static class ActivityBSets
{
    public static string Label(this IReadOnlyList<(string Key, string Text)> set, string? value) =>
        ActivityBText.Label(set, value);
}
