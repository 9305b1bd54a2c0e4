using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using Telronex.Core.I18n;

namespace Telronex.Core.Kits;

/// <summary>The kit's number, money, date and relative-time shapes in the operator's language
/// (what Intl gives the web kit): one place, so cells, KPIs and widgets read alike.</summary>
public static class KitIntl
{
    /// <summary>An amount with the currency's symbol where the language puts it.</summary>
    public static string Money(double v, string? currency, Lang lang, int dec = 0)
    {
        var nf = Money(currency, lang);
        return v.ToString("C" + Math.Clamp(dec, 0, 6).ToString(CultureInfo.InvariantCulture), nf);
    }

    /// <summary>A number with the language's grouping and between <paramref name="minDec"/> and
    /// <paramref name="maxDec"/> decimals.</summary>
    public static string Number(double v, Lang lang, int minDec = 0, int maxDec = 2)
    {
        maxDec = Math.Max(minDec, maxDec);
        var fmt = "#,##0" + (maxDec > 0 ? "." + new string('0', minDec) + new string('#', maxDec - minDec) : "");
        return v.ToString(fmt, lang.Culture);
    }

    /// <summary>A short figure (1,2K · 756M), with the currency's symbol when one is given.</summary>
    public static string Compact(double v, string? currency, Lang lang, int dec = 1)
    {
        var abs = Math.Abs(v);
        var (div, unit) = abs >= 1e12 ? (1e12, 3) : abs >= 1e9 ? (1e9, 2) : abs >= 1e6 ? (1e6, 1) : abs >= 1e3 ? (1e3, 0) : (1d, -1);
        var n = Number(v / div, lang, 0, unit < 0 ? Math.Min(dec, 2) : dec) + (unit < 0 ? "" : Units(lang)[unit]);
        if (string.IsNullOrEmpty(currency)) return n;
        var nf = Money(currency, lang);
        var sym = nf.CurrencySymbol;
        var neg = n.StartsWith('-') ? "-" : "";
        if (neg.Length > 0) n = n[1..];
        return neg + nf.CurrencyPositivePattern switch
        {
            0 => sym + n,
            1 => n + sym,
            2 => sym + " " + n,
            _ => n + " " + sym,
        };
    }

    /// <summary>A time of day from minutes after midnight (24:00 stays the day's end).</summary>
    public static string Time(int minutes, Lang lang)
    {
        var h = Math.Clamp(minutes, 0, 1440) / 60;
        var m = Math.Clamp(minutes, 0, 1440) % 60;
        var dtf = lang.Culture.DateTimeFormat;
        if (dtf.ShortTimePattern.Contains('H') || h == 24)
            return h.ToString("00", CultureInfo.InvariantCulture) + dtf.TimeSeparator + m.ToString("00", CultureInfo.InvariantCulture);
        return new DateTime(2000, 1, 1, h, m, 0).ToString(dtf.ShortTimePattern, lang.Culture);
    }

    /// <summary>A date in a style: <c>short</c> (day and month name), <c>long</c>, <c>w</c> (weekday),
    /// <c>wd</c> (weekday and day), <c>dm</c> (day and month in figures), <c>M</c> (the month's name).</summary>
    public static string Day(DateTime d, Lang lang, string? style)
    {
        var c = lang.Culture;
        var dtf = c.DateTimeFormat;
        return style switch
        {
            "w" => Cap(dtf.GetAbbreviatedDayName(d.DayOfWeek)),
            "wd" => Cap(dtf.GetAbbreviatedDayName(d.DayOfWeek)) + " " + d.Day.ToString(CultureInfo.InvariantCulture),
            "dm" => d.ToString(DayMonth(dtf), c),
            "M" => Cap(dtf.GetMonthName(d.Month)),
            "long" => d.ToString(dtf.LongDatePattern, c),
            "full" => Cap(dtf.GetDayName(d.DayOfWeek)) + ", " + d.ToString(dtf.LongDatePattern, c),
            _ => d.ToString("d MMM", c),
        };
    }

    /// <summary>Days from today as words: today, tomorrow, in 3 days, 2 days ago.</summary>
    public static string RelDays(double days, Lang lang)
    {
        var n = (int)Math.Round(days, MidpointRounding.AwayFromZero);
        var w = Words(lang);
        return n switch
        {
            0 => w.Today,
            1 => w.Tomorrow,
            -1 => w.Yesterday,
            > 0 => w.In(Count(n, w.Day, w.Days)),
            _ => w.Ago(Count(-n, w.Day, w.Days)),
        };
    }

    /// <summary>Minutes ago (negative: still to come) as words; under a minute is <paramref name="justNow"/>.</summary>
    public static string RelMinutes(double minutes, Lang lang, string justNow)
    {
        var m = Math.Round(minutes, MidpointRounding.AwayFromZero);
        if (Math.Abs(m) < 1) return justNow;
        var w = Words(lang);
        var a = Math.Abs(m);
        var text = a < 60 ? Count((int)a, w.Minute, w.Minutes)
            : a < 1440 ? Count((int)Math.Round(a / 60, MidpointRounding.AwayFromZero), w.Hour, w.Hours)
            : Count((int)Math.Round(a / 1440, MidpointRounding.AwayFromZero), w.Day, w.Days);
        return m > 0 ? w.Ago(text) : w.In(text);
    }

    private static readonly ConcurrentDictionary<(string, string), NumberFormatInfo> Formats = new();

    // The language's money format with the currency's own symbol (₸ for KZT, R$ for BRL, …).
    private static NumberFormatInfo Money(string? currency, Lang lang)
        => Formats.GetOrAdd((lang.Locale, (currency ?? "").ToUpperInvariant()), static key =>
        {
            var (locale, code) = key;
            CultureInfo c;
            try { c = CultureInfo.GetCultureInfo(locale); }
            catch (CultureNotFoundException) { c = CultureInfo.InvariantCulture; }
            var nf = (NumberFormatInfo)c.NumberFormat.Clone();
            if (code.Length == 3) nf.CurrencySymbol = Symbol(code, c) ?? code;
            return nf;
        });

    private static string? Symbol(string code, CultureInfo prefer)
    {
        try
        {
            if (!prefer.IsNeutralCulture && prefer.Name.Length > 0
                && new RegionInfo(prefer.Name).ISOCurrencySymbol == code)
                return prefer.NumberFormat.CurrencySymbol;
        }
        catch (ArgumentException) { }
        foreach (var c in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
        {
            try
            {
                var r = new RegionInfo(c.Name);
                if (r.ISOCurrencySymbol == code) return r.CurrencySymbol;
            }
            catch (ArgumentException) { }
        }
        return null;
    }

    // The culture's short date without the year ("dd/MM", "M/d").
    private static string DayMonth(DateTimeFormatInfo dtf)
    {
        var p = Regex.Replace(dtf.ShortDatePattern, @"[^dM]*y+[^dM]*", "");
        return p.Length > 0 ? p : "dd/MM";
    }

    private static string Cap(string s) => s.Length > 0 ? char.ToUpper(s[0], CultureInfo.InvariantCulture) + s[1..] : s;

    private static string Count(int n, string one, string many)
        => n.ToString(CultureInfo.InvariantCulture) + " " + (n == 1 ? one : many);

    private static string[] Units(Lang lang) => lang.Code switch
    {
        "pt" or "br" => [" mil", " mi", " bi", " tri"],
        "es" => [" mil", " M", " mil M", " B"],
        _ => ["K", "M", "B", "T"],
    };

    private sealed record RelWords(string Today, string Tomorrow, string Yesterday,
        string Minute, string Minutes, string Hour, string Hours, string Day, string Days,
        Func<string, string> In, Func<string, string> Ago);

    // The CLDR relative-time phrases of the built-in languages; any other speaks English.
    private static RelWords Words(Lang lang) => lang.Code switch
    {
        "pt" => new("hoje", "amanhã", "ontem", "minuto", "minutos", "hora", "horas", "dia", "dias",
            x => "daqui a " + x, x => "há " + x),
        "br" => new("hoje", "amanhã", "ontem", "minuto", "minutos", "hora", "horas", "dia", "dias",
            x => "em " + x, x => "há " + x),
        "es" => new("hoy", "mañana", "ayer", "minuto", "minutos", "hora", "horas", "día", "días",
            x => "dentro de " + x, x => "hace " + x),
        _ => new("today", "tomorrow", "yesterday", "minute", "minutes", "hour", "hours", "day", "days",
            x => "in " + x, x => x + " ago"),
    };
}
