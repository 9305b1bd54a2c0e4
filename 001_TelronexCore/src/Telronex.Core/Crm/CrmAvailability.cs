/*
 * Static helpers for an availability and booking editor. Weekly hours are a dictionary keyed by
 * day number "1" to "7", with each value a list of [start, end] time strings; the hour helpers
 * build, check and edit these lists in place. Off periods are added to the config and kept ordered
 * by their From text. Booking links are built from the API base address. The event-type helpers
 * seed defaults, normalise slugs and options, switch the booking horizon, and flatten an EventType
 * into the body sent to the server.
 */
using System.Text.RegularExpressions;
using Hours = System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Collections.Generic.List<string>>>;

namespace Telronex.Core.Crm;

/// <summary>Availability logic.</summary>
public static partial class Availability
{
    /// <summary>
    /// A day may hold at most this many intervals; AddInterval returns false once the day is full.
    /// </summary>
    public const int MaxIntervals = 6;

    /// <summary>Calendar provider → (name, logo). Single source for Availability and Settings headers.</summary>
    public static (string Name, string Logo) Provider(string slug) =>
        slug == "google-calendar" ? ("Google Calendar", "static/connectors/google-calendar.svg") : ("Outlook Calendar", "static/connectors/outlook.svg");

    /// <summary>
    /// Two digits, culture-invariant: 9 becomes "09".
    /// </summary>
    private static string Pad(int n) => n.ToString("00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Checks only the two-digit "HH:mm" shape, not the ranges, so "25:99" also matches.
    /// </summary>
    [GeneratedRegex(@"^\d{2}:\d{2}$")] private static partial Regex Hm();

    /// <summary>"00:00"…"23:45" in ascending order.</summary>
    public static List<string> TimeOptions(bool end, string current)
    {
        var a = new List<string>();
        // This gives 96 quarter-hour slots; for example, m = 75 gives "01:15".
        for (var m = 0; m < 1440; m += 15) a.Add(Pad(m / 60) + ":" + Pad(m % 60));
        // End-time lists also offer "23:59" so an interval can run to the end of the day.
        if (end) a.Add("23:59");
        // A current value off the grid, such as "10:10", is appended last so it stays selectable,
        // which leaves the list out of order.
        if (!string.IsNullOrEmpty(current) && !a.Contains(current)) a.Add(current);
        return a;
    }

    /// <summary>Interval with invalid/empty times or end ≤ start.</summary>
    public static bool Bad(Hours hours) =>
        hours.Values.Where(l => l != null).SelectMany(l => l).Any(iv => iv.Count < 2 || !Hm().IsMatch(iv[0]) || !Hm().IsMatch(iv[1]) || string.CompareOrdinal(iv[1], iv[0]) <= 0);

    /// <summary>
    /// The day's list is replaced, not edited: on gives one 09:00–18:00 interval, off gives an
    /// empty list.
    /// </summary>
    public static void SetDay(Hours hours, int d, bool on) =>
        hours[d.ToString(System.Globalization.CultureInfo.InvariantCulture)] = on ? [["09:00", "18:00"]] : [];

    /// <summary>Add an interval to the day — after the last one, starting where it ended (+1 h).</summary>
    public static bool AddInterval(List<List<string>> day)
    {
        if (day.Count >= MaxIntervals) return false;
        // An empty day is treated as if its last interval ended at 13:00.
        var last = day.Count > 0 ? day[day.Count - 1] : ["09:00", "13:00"];
        // Only the hour of the last end is read; a missing or unparsable end falls back to 13.
        var h = last.Count > 1 && int.TryParse(last[1].Split(':')[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var hh) ? hh : 13;
        // Capped at 22 so the end still fits: an end of "17:30" gives "18:00"–"20:00", and an end
        // of "23:00" gives "22:00"–"23:00".
        var t = Math.Min(22, h + 1);
        day.Add([Pad(t) + ":00", Pad(Math.Min(23, t + 2)) + ":00"]);
        return true;
    }

    public static void CopyDay(Hours hours, int d)
    {
        // If day d has no entry, the source is empty, so every enabled day gets cleared.
        var src = hours.GetValueOrDefault(d.ToString(System.Globalization.CultureInfo.InvariantCulture)) ?? [];
        for (var n = 1; n <= 7; n++)
        {
            var k = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Only days that already have intervals are overwritten, so days that are off stay
            // off; each interval is a new list, so no two days share lists.
            if (n != d && hours.GetValueOrDefault(k)?.Count > 0) hours[k] = src.Select(iv => iv.ToList()).ToList();
        }
    }

    /// <summary>
    /// Copies two levels of lists; a null day becomes an empty list.
    /// </summary>
    public static Hours CopyHours(Hours hours) => hours.ToDictionary(kv => kv.Key, kv => (kv.Value ?? []).Select(iv => iv.ToList()).ToList());

    /// <summary>true when an off-range was added (otherwise date empty).</summary>
    public static bool AddOff(AvCfg c, DateTime? from, DateTime? to, string title)
    {
        // Without a start date nothing is added.
        if (from is not { } f) return false;
        var t = to ?? f;
        // A reversed range is swapped, and a missing end makes it a one-day range.
        if (t < f) (f, t) = (t, f);
        c.Off.Add(new AvOff { From = ActivityBText.Ymd(f), To = ActivityBText.Ymd(t), Title = title.Trim() });
        // The list is rebuilt, sorted ordinally by From, after every add.
        c.Off = c.Off.OrderBy(o => o.From, StringComparer.Ordinal).ToList();
        return true;
    }

    /// <summary>
    /// To is shown only when it is non-empty and differs from From.
    /// </summary>
    public static string OffText(AvOff o) => ActivityBText.DmyFromYmd(o.From) + (o.To != o.From && o.To.Length > 0 ? " – " + ActivityBText.DmyFromYmd(o.To) : "") + (o.Title.Length > 0 ? " · " + o.Title : "");

    // MARK: Booking link — site + service path

    /// <summary>host: the authority of the API base address.</summary>
    public static string Host => Api.TelronexApi.BaseUri.Authority;

    /// <summary>Booking link without scheme — for copying (customers read it too); "" with no handle.</summary>
    public static string BookLink(string handle, string? slug = null) =>
        handle.Length == 0 ? "" : Host + "/book/" + handle + (string.IsNullOrEmpty(slug) ? "" : "/" + slug);

    public static string BookUrl(string handle, string? slug = null) =>
        handle.Length == 0 ? "" : Api.TelronexApi.BaseUri.Scheme + "://" + BookLink(handle, slug);

    /// <summary>preview=1 while the type is off.</summary>
    public static Uri OpenUrl(I18n.Lang lang, string handle, string? slug = null, bool active = true) =>
        new(Api.TelronexApi.BaseUri, I18n.Strings.Code(lang) + "/book/" + handle + (string.IsNullOrEmpty(slug) ? "" : "/" + slug) + (active ? "" : "?preview=1"));

    // MARK: Event type — server model

    public static readonly string[] Colors = ["#4f46e5", "#0ea5e9", "#16a34a", "#f59e0b", "#ef4444", "#db2777", "#7c3aed", "#0f766e"];
    public static readonly string[] LocKinds = ["meet", "phone", "in_person", "zoom", "teams", "other"];
    public static readonly string[] QuestionTypes = ["text", "long", "yesno", "choice"];
    public static readonly string[] Providers = ["google-calendar", "outlook-calendar"];

    public static EventType NewType() => new()
    {
        Minutes = 30, LocKind = "meet", AskPhone = true,
        Color = Colors[0], Active = true,
    };

    public static List<int> Durations(int current)
    {
        var ds = new List<int> { 15, 20, 30, 45, 60, 90, 120 };
        // A custom current duration joins the list in sorted order: 25 gives 15, 20, 25, 30 and so
        // on.
        if (!ds.Contains(current)) ds.Add(current);
        ds.Sort();
        return ds;
    }

    public static string Slugify(string name)
    {
        // FormD splits accented letters into a base letter plus combining marks, and the loop
        // drops those marks, so "Café Call" becomes "cafe-call".
        var s = (name ?? "").Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder();
        foreach (var c in s)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(char.ToLowerInvariant(c));
        var x = SlugRun().Replace(sb.ToString(), "-").Trim('-');
        // Truncated to 48 characters, then trimmed again in case the cut ends on a hyphen.
        return x.Length <= 48 ? x : x[..48].Trim('-');
    }

    /// <summary>
    /// Unlike Slugify, hyphens the user typed are kept and accents are not stripped, so "é" turns
    /// into "-".
    /// </summary>
    public static string CleanSlug(string typed) => SlugTyped().Replace((typed ?? "").ToLowerInvariant(), "-").Trim('-');

    [GeneratedRegex("[^a-z0-9]+")] private static partial Regex SlugRun();
    [GeneratedRegex("[^a-z0-9-]+")] private static partial Regex SlugTyped();

    public static List<string> Options(string text)
    {
        // "a, b;;c" gives [a, b, c]; blank entries are dropped.
        return (text ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>Horizon the picked radio — shows the other greyed out ("" when neither is set).</summary>
    public static string LimitMode(EventType t) => t.Until.Length > 0 ? "until" : (t.MaxDays ?? 0) > 0 ? "days" : "";

    /// <summary>Radio pick — seeds a fresh value for the other side, clears its own.</summary>
    public static void SetLimit(EventType t, string mode, int? days, DateTime? until, DateTime today)
    {
        switch (mode)
        {
            case "days":
                // Keeps the given positive days, else the earlier positive value, else 30;
                // choosing a mode clears the other one.
                t.MaxDays = days is > 0 ? days : (t.MaxDays is > 0 ? t.MaxDays : 30);
                t.Until = "";
                break;
            case "until":
                // Uses the picked date, else the stored one, else today plus 30 days.
                t.Until = until is { } u ? ActivityBText.Ymd(u) : (t.Until.Length > 0 ? t.Until : ActivityBText.Ymd(today.AddDays(30)));
                t.MaxDays = null;
                break;
            default:
                t.MaxDays = null;
                t.Until = "";
                break;
        }
    }

    public static void SetOwnHours(EventType t, bool own, Hours general)
    {
        t.OwnHours = own;
        // Hours are seeded from the general hours only when no day has intervals yet; turning this
        // off keeps t.Hours, but Body leaves them out.
        if (own && !t.Hours.Values.Any(l => l != null && l.Count > 0)) t.Hours = CopyHours(general);
    }

    /// <summary>
    /// A phone location forces AskPhone to true, and questions with blank labels are not sent.
    /// </summary>
    public static EventTypeBody Body(EventType t) => new(
        t.Name, t.Minutes, t.LocKind, t.LocText, t.Desc,
        t.OwnHours, t.OwnHours ? t.Hours : new Hours(),
        t.AskPhone || t.LocKind == "phone",
        t.Questions.Where(q => q.Label.Trim().Length > 0).ToList(),
        t.Color, t.Active, t.Slug,
        t.MaxDays, t.Until,
        t.BufferMin, t.NoticeH);

    /// <summary>Optional integer field: empty/invalid → null.</summary>
    public static int? Num(string? s) => int.TryParse((s ?? "").Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
}
