/*
 * Parses per-day free time out of a JSON object and clips it to an hour window. From walks the
 * "days" entries, turns each "free" pair of time strings into minutes with AgendaRange.Min, and
 * keys the lists by date; Within then intersects one day's list with hours h0 to h1.
 */
using System.Text.Json.Nodes;

namespace Telronex.Core.Crm;

/// <summary>Booking-free time by day, as minute-of-day ranges.</summary>
public sealed record AgendaFree(bool Enabled, bool TipOff,
    IReadOnlyDictionary<string, IReadOnlyList<(int Start, int End)>> Days)
{
    public static readonly AgendaFree None =
        new(false, false, new Dictionary<string, IReadOnlyList<(int, int)>>());

    public static AgendaFree From(JsonObject d)
    {
        var days = new Dictionary<string, IReadOnlyList<(int, int)>>();
        foreach (var x in ActivityBData.Objects(d["days"]))
        {
            var free = new List<(int, int)>();
            if (x["free"] is JsonArray f)
                foreach (var seg in f.OfType<JsonArray>())
                    if (seg.Count >= 2 && AgendaRange.Min(seg[0]?.ToString()) is { } s
                        && AgendaRange.Min(seg[1]?.ToString()) is { } e)
                        free.Add((s, e));
            var ymd = ActivityBData.Str(x, "date");
            // Entries without a date are dropped, and a repeated date replaces the earlier list.
            if (ymd.Length > 0) days[ymd] = free;
        }
        return new AgendaFree(ActivityBData.Bool(d, "enabled"), ActivityBData.Bool(d, "tip_off"), days);
    }

    public IEnumerable<(int Start, int End)> Within(string ymd, int h0, int h1)
    {
        // An unknown date yields nothing.
        foreach (var (fs, fe) in Days.GetValueOrDefault(ymd) ?? Array.Empty<(int, int)>())
        {
            // Free 480..720 with h0=9, h1=11 gives 540..660, and a segment wholly outside the
            // window ends with e<=s, so it is skipped.
            var s = Math.Max(fs, h0 * 60);
            var e = Math.Min(fe, h1 * 60);
            if (e > s) yield return (s, e);
        }
    }
}
