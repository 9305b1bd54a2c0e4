using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Telronex.Core.Crm;

/// <summary>A period in the agenda: the views, the dates each one covers, its
/// heading, and the geometry of the hour grid.</summary>
public static class AgendaRange
{
    /// <summary>Views that belong on the agenda page itself.</summary>
    public static readonly string[] Views = ["list", "day", "d3", "week", "month"];

    /// <summary>
    /// Exact, case-sensitive match; null or any other name opens the week view.
    /// </summary>
    public static string Normalize(string? view) =>
        view is not null && Views.Contains(view) ? view : "week";

    /// <summary>
    /// Sunday (0) steps back 6 days, Monday 0, Wednesday 2; the time of day is dropped.
    /// </summary>
    public static DateTime Monday(DateTime d) => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7));

    /// <summary>The dates to ask the API about — the month view is padded out to
    /// whole weeks, Monday first.</summary>
    public static (DateTime, DateTime) Range(string view, DateTime at)
    {
        var a = at.Date;
        return view switch
        {
            "day" => (a, a),
            "d3" => (a, a.AddDays(2)),
            "week" => (Monday(a), Monday(a).AddDays(6)),
            _ => new Func<(DateTime, DateTime)>(() =>
            {
                // The first and last days are widened to their Monday and Sunday, so the range
                // always covers whole weeks.
                var first = new DateTime(a.Year, a.Month, 1);
                var last = first.AddMonths(1).AddDays(-1);
                return (Monday(first), Monday(last).AddDays(6));
            })(),
        };
    }

    public static int Columns(string view) => view switch { "day" => 1, "d3" => 3, _ => 7 };

    /// <summary>Step the anchor: whole months only for the month view, otherwise by
    /// the column count — so day steps by one, and week steps week for week.</summary>
    public static DateTime Move(string view, DateTime at, int n) => view == "month"
        ? new DateTime(at.Year, at.Month, 1).AddMonths(n)
        : at.Date.AddDays(n * Columns(view));

    /// <summary>The heading — empty for the list view, every word capitalised.</summary>
    public static string Label(string view, DateTime at,
        IReadOnlyList<string> wd, IReadOnlyList<string> mo)
    {
        if (view == "list") return "";
        var (a, b) = Range(view, at);
        return Cap(view switch
        {
            "month" => $"{mo[at.Month - 1]} {at.Year}",
            "day" => wd[WeekIndex(at)] + " " + ActivityBText.Dmy(at),
            _ => ActivityBText.Dmy(a)[..5] + " – " + ActivityBText.Dmy(b),
        });
    }

    public static int WeekIndex(DateTime d) => ((int)d.DayOfWeek + 6) % 7;

    public static string Cap(string s)
    {
        // Raises only the first letter and letters after a space; the rest keep their case.
        var c = s.ToCharArray();
        for (var i = 0; i < c.Length; i++)
            if (i == 0 || c[i - 1] == ' ') c[i] = char.ToUpperInvariant(c[i]);
        return new string(c);
    }

    /// <summary>The title a tap pops up — the weekday said in full, which the
    /// column header has no room for.</summary>
    public static string LongDay(DateTime d, string langCode) => langCode switch
    {
        "es" => d.ToString("dddd, d 'de' MMMM", CultureInfo.GetCultureInfo("es-ES")),
        "pt" or "br" => d.ToString("dddd, d 'de' MMMM", CultureInfo.GetCultureInfo("pt-PT")),
        _ => d.ToString("dddd d MMMM", CultureInfo.GetCultureInfo("en-GB")),
    };

    // ── Geometry ─────────────────────────────────────────────────────
    /// <summary>One hour of screen — 52px, and the constant the whole grid is laid
    /// out against.</summary>
    public const double HourPx = 52;

    /// <summary>
    /// Anchored only at the start, so "09:30:00" matches too; "25:99" is not rejected and gives
    /// 1599.
    /// </summary>
    static readonly Regex HmRx = new(@"^(\d{1,2}):(\d{2})");

    public static int? Min(string? hm)
    {
        var m = HmRx.Match(hm ?? "");
        return m.Success
            ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 60
              + int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)
            : null;
    }

    public static string Hm(int m)
    {
        // Out-of-day minutes are pinned to the grid: -5 gives 00:00, 1500 gives 23:59.
        m = Math.Clamp(m, 0, 1439);
        return $"{m / 60:00}:{m % 60:00}";
    }

    /// <summary>Where a tap lands — pointer height down a column, rounded to the
    /// half hour, measured from the first row.</summary>
    public static string AtHalfHour(int h0, double y, double px = HourPx) =>
        Hm((int)(Math.Floor((h0 * 60 + y / px * 60) / 30 + 0.5) * 30));

    /// <summary>The rows the grid shows — the day's own span, never out of the day,
    /// and at least four rows tall so an empty day still offers somewhere to tap.
    /// Items without a time set the overflow flag.</summary>
    public static (int H0, int H1, bool Overflow) Hours(IEnumerable<AgendaItem> items)
    {
        // The grid always covers 8:00 to 20:00; items can only widen it.
        int a = 8, b = 20;
        var overflow = false;
        foreach (var x in items)
        {
            if (x.Start is not { } s) { overflow = true; continue; }
            a = Math.Min(a, s / 60);
            // An item without a length counts as an hour, and its end rounds up: 09:30 for 45
            // minutes makes the grid run to 11:00.
            b = Math.Max(b, (int)Math.Ceiling((s + (x.Minutes > 0 ? x.Minutes : 60)) / 60.0));
        }
        // Four rows at least, never past midnight: a start at 22:00 gives 22 to 24.
        b = Math.Min(24, Math.Max(b, a + 4));
        return (a, b, overflow);
    }

    /// <summary>Overlap resolution — interval-graph colouring into lanes. Lane
    /// boundaries are exclusive: one that ends at 10:00 and one that starts at 10:00
    /// share a lane. Longest first among those that begin together.</summary>
    public static List<AgendaPlaced> Lanes(IEnumerable<AgendaItem> items)
    {
        // Untimed items are left out; items are at least 15 minutes long, and among equal starts
        // the longer goes first.
        var v = items.Where(x => x.Start is not null)
            .Select(x => (x, s: x.Start!.Value, e: x.Start!.Value + Math.Max(15, x.Minutes > 0 ? x.Minutes : 60)))
            .OrderBy(o => o.s).ThenByDescending(o => o.e).ToList();
        var groups = new List<List<(AgendaItem x, int s, int e, int lane)>>();
        List<(AgendaItem x, int s, int e, int lane)>? g = null;
        var freeEnd = new List<int>();
        var gEnd = -1;
        foreach (var (x, s, e) in v)
        {
            // A start at or after the cluster's latest end begins a new cluster with fresh lanes.
            if (g is null || s >= gEnd)
            {
                g = new();
                groups.Add(g);
                freeEnd = new();
            }
            var lane = 0;
            while (lane < freeEnd.Count && freeEnd[lane] > s) lane++;
            if (lane == freeEnd.Count) freeEnd.Add(e);
            else freeEnd[lane] = e;
            g.Add((x, s, e, lane));
            gEnd = Math.Max(gEnd, e);
        }
        var outx = new List<AgendaPlaced>();
        foreach (var grp in groups)
        {
            // Every item in a cluster gets the same lane count, so widths line up across the
            // cluster.
            var n = grp.Max(o => o.lane) + 1;
            outx.AddRange(grp.Select(o => new AgendaPlaced(o.x, o.s, o.e, o.lane, n)));
        }
        return outx;
    }

    /// <summary>Bucket by day, each day ordered by time. Items without a date go
    /// nowhere.</summary>
    public static Dictionary<string, List<AgendaItem>> ByDay(JsonObject d) =>
        ActivityBData.Objects(d["items"]).Select(AgendaItem.From)
            .Where(x => x.Date.Length > 0).GroupBy(x => x.Date)
            .ToDictionary(g => g.Key, g => g.OrderBy(x => x.Time, StringComparer.Ordinal).ToList());
}
