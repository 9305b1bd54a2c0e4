using System.Globalization;
using Telronex.Core.I18n;

namespace Telronex.Core.Crm;

/// <summary>How the CRM screens write numbers, phones, money and dates: dd/MM/yyyy and HH:mm in
/// local time, ISO UTC on the wire.</summary>
public static class CrmFormat
{
    public static CultureInfo Culture(Lang lang) => lang.Culture;

    /// <summary>Only the digits of <paramref name="s"/>.</summary>
    public static string Digits(string? s) => new((s ?? "").Where(char.IsAsciiDigit).ToArray());

    /// <summary>A phone as "+digits" when it reads as one (7 to 15 digits, not a Meta id); "" otherwise.</summary>
    public static string Phone(string? s)
    {
        if (string.IsNullOrWhiteSpace(s) || s.Contains('@')) return "";
        var d = Digits(s);
        return d.Length is >= 7 and <= 15 ? "+" + d : "";
    }

    /// <summary>The number a lead is reached on: what the server shows, else its phone or WhatsApp.</summary>
    public static string LeadPhone(Lead it)
    {
        if (it.PhoneHidden) return "";
        if (!string.IsNullOrEmpty(it.PhoneDisplay)) return it.PhoneDisplay;
        return Phone(it.Phone) is { Length: > 0 } p ? p : Phone(it.WhatsApp);
    }

    public static string Initials(string? name)
    {
        var p = (name ?? "?").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return p.Length == 0 ? "?" : (p[0][..1] + (p.Length > 1 ? p[^1][..1] : "")).ToUpperInvariant();
    }

    /// <summary>The channel of a conversation key: "fb:", "ig:", "tg:", "email:", "web:", "ext:",
    /// "voice:" prefixes, a plain number being WhatsApp.</summary>
    public static string ChannelOf(string? peer)
    {
        var p = peer ?? "";
        foreach (var (prefix, channel) in Prefixes)
            if (p.StartsWith(prefix, StringComparison.Ordinal)) return channel;
        return p.Contains('@') ? "email" : "whatsapp";
    }

    private static readonly (string Prefix, string Channel)[] Prefixes =
    [
        ("fb:", "messenger"), ("ig:", "instagram"), ("tg:", "telegram"), ("email:", "email"),
        ("web:", "web"), ("ext:", "ext"), ("voice:", "voice"),
    ];

    /// <summary>Money in the UI language, symbol placed as that language does.</summary>
    public static string Money(double amount, string? currency, Lang lang) =>
        new ActivityBText(lang).Money(amount, currency);

    /// <summary>The change from <paramref name="previous"/> to <paramref name="current"/> in whole
    /// percent; null when there is nothing to compare with.</summary>
    public static int? Delta(double current, double previous) =>
        previous > 0 ? (int)Math.Round((current - previous) * 100 / previous) : null;

    /// <summary>A date or moment as dd/MM/yyyy; "" when it is none.</summary>
    public static string Dmy(string? value) => ActivityBText.DmyFromIso(value);

    public static string DmyOfYmd(string? ymd) => ActivityBText.DmyFromYmd(ymd);

    /// <summary>A moment as "dd/MM/yyyy HH:mm" local.</summary>
    public static string DmyTime(string? iso) => ActivityBText.DateTimeText(iso);

    public static string Hm(string? iso) => ActivityBText.HmFromIso(iso);

    /// <summary>"dd/MM/yyyy" → "yyyy-MM-dd"; null when empty or no date.</summary>
    public static string? YmdOfDmy(string? dmy) => ActivityBText.ParseDmy(dmy) is { } d ? ActivityBText.Ymd(d) : null;

    /// <summary>A local day and "HH:mm" as ISO UTC; null without a day.</summary>
    public static string? IsoFrom(string? dmy, string? hm) => ActivityBText.Iso(ActivityBText.ParseDmy(dmy), hm);

    /// <summary>A list time: the time for today, the day otherwise.</summary>
    public static string ListWhen(string? when)
    {
        if (string.IsNullOrWhiteSpace(when)) return "";
        if (!DateTime.TryParse(when, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d)) return when;
        return d.Date == DateTime.Today
            ? d.ToString("HH:mm", CultureInfo.InvariantCulture)
            : d.ToString(d.Year == DateTime.Today.Year ? "dd/MM" : "dd/MM/yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>"yyyy-MM" → the short month name.</summary>
    public static string MonthShort(string? month, Lang lang)
    {
        if (month is not { Length: >= 7 } || !int.TryParse(month.AsSpan(5, 2), out var m) || m is < 1 or > 12)
            return month ?? "";
        return lang.Culture.DateTimeFormat.AbbreviatedMonthNames[m - 1].Replace(".", "");
    }

    /// <summary>Where an activity link opens: (page, path). "/reunioes/…" is the meetings page; a bare
    /// or /activity link is a section of the activity page.</summary>
    public static (string page, string? rest) Link(string? url)
    {
        var u = (url ?? "").Trim();
        if (u.Length == 0) return ("activity", "/activity/calendar");
        if (u.StartsWith('/'))
        {
            var first = u.TrimStart('/').Split('/', '?')[0];
            return (first.Length == 0 ? "activity" : first, u);
        }
        return ("activity", "/activity/" + u);
    }
}

/// <summary>A Font Awesome mark: the glyph and its face (solid, regular or brands).</summary>
public sealed record FaIcon(string Glyph, string Font = "solid");
