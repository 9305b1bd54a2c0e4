using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Telronex.Core.Kits;

/// <summary>The dataview engine: field-predicate selection, recency windows, and aggregate KPIs
/// over every collection a vault declares — a small, engine-neutral query language rather than
/// per-domain queries. Date-shaped fields filter by period (rolling N days past; opt-in next N
/// days) so a dashboard can answer "this week" / "what is due"; `expr` predicates and derived
/// fields carry anything the declarative part can't (comparison, arithmetic, cross-section
/// joins).</summary>
public static class KitCalc
{
    public static string? Str(JsonNode r, string field)
    {
        if (r is JsonObject o && o.TryGetPropertyValue(field, out var n) && n is not null)
        {
            return n.GetValueKind() switch
            {
                JsonValueKind.String => n.GetValue<string>(),
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => n.ToJsonString(),
                _ => null
            };
        }
        return null;
    }

    private static string? Text(JsonNode? n) =>
        n is JsonValue jv && jv.GetValueKind() == JsonValueKind.String ? jv.GetValue<string>() : n?.ToJsonString().Trim('"');

    public static double? Num(JsonNode r, string field) =>
        double.TryParse(Str(r, field), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    public static DateTime? When(JsonNode r, string field) =>
        Str(r, field) is { } s && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d) ? d : null;

    /// <summary>A `where` predicate object: exact match (scalar field, or array = membership); an
    /// `expr` key is an expression predicate evaluated against the row (1/true ⇒ keep) — the
    /// escape hatch for comparisons the field match can't say.</summary>
    public static bool Matches(JsonNode r, JsonObject? where, KitState? state = null, DateTime? now = null)
    {
        if (where is null) return true;
        foreach (var (f, v) in where)
        {
            if (f == "expr")
            {
                // An `expr` rejects the row when no state is given or the value is not a string.
                if (state is not null && v is { } ev && ev.GetValueKind() == JsonValueKind.String &&
                    KitExpr.Truthy(KitExpr.Eval(ev.GetValue<string>(), new(state, now ?? DateTime.Now, r, state.Helpers))))
                    continue;
                return false;
            }
            var have = Str(r, f);
            if (v is JsonArray arr)
            {
                // A missing field reads as null, and so does a JSON null element, so a null in the
                // list matches rows lacking the field. The same holds for a scalar null.
                if (!arr.Any(x => Text(x) == have)) return false;
            }
            else if (Text(v) != have)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>today | 7d (±7) | 30d (±30) | `past N` (last N days + today) |
    /// `next N` (today + next N days) | upcoming (now..) | past (..now).</summary>
    public static bool InPeriod(JsonNode r, string? period, string field, DateTime now)
    {
        if (string.IsNullOrEmpty(period)) return true;
        if (When(r, field) is not { } d) return false;
        return period switch
        {
            "today" => d.Date == now.Date,
            "7d" => d >= now.AddDays(-7) && d <= now.AddDays(7),
            "30d" => d >= now.AddDays(-30) && d <= now.AddDays(30),
            ['p', 'a', 's', 't', .. var pn] when int.TryParse(pn, out var n) && n > 0 => d.Date > now.Date.AddDays(-n) && d.Date <= now.Date,
            ['n', 'e', 'x', 't', .. var nn] when int.TryParse(nn, out var m) && m > 0 => d.Date >= now.Date && d.Date < now.Date.AddDays(m),
            "upcoming" => d.Date >= now.Date,
            "past" => d.Date <= now.Date,
            _ => true,
        };
    }

    public static double Kpi(KitState state, KitKpi k, DateTime now)
    {
        if (k.Expr is not null)
        {
            var ev = KitExpr.Num(KitExpr.Eval(k.Expr, new(state, now, null, state.Helpers)));
            return double.IsNaN(ev) ? 0 : ev;
        }
        var rows = state.Of(k.Collection).Where(r =>
            Matches(r, k.Where, state, now) && InPeriod(r, k.Period, k.PeriodField ?? "date", now)).ToList();
        return k.Op switch
        {
            "sum" => rows.Sum(r => Num(r, k.Field ?? "") ?? 0),
            "avg" => rows.Select(r => Num(r, k.Field ?? "")).OfType<double>().DefaultIfEmpty(0).Average(),
            _ => rows.Count,
        };
    }

    /// <summary>Join lookup, computed from already-imported collections — and, with `expr`, from
    /// any cross-section computation.</summary>
    public static double? Derived(KitState state, JsonNode? record, KitDerive d, string idField, DateTime now) =>
        DerivedNode(state, record, d, idField, now) is JsonValue v && v.TryGetValue<double>(out var n) ? n : null;

    public static JsonNode? DerivedNode(KitState state, JsonNode? record, KitDerive d, string idField, DateTime now)
    {
        if (d.Kind == "expr")
            return d.Expr is null ? null : KitExpr.Eval(d.Expr, new(state, now, record, state.Helpers))?.DeepClone();
        // days_since: a pure function of the row's own field — no cross-section join needed.
        if (d.Kind == "days_since")
        {
            if (d.Field is null || When(record!, d.Field) is not { } dt) return null;
            // Whole days, floored. Future dates give negative numbers.
            return JsonValue.Create(Math.Floor((now.Date - dt.Date).TotalDays));
        }
        if (d.From is null || d.Match is null) return null;
        var mine = Str(record!, d.By ?? idField);
        if (mine is null) return null;
        var rows = state.Of(d.From).Where(x =>
            Str(x, d.Match) == mine && Matches(x, d.Where, state, now) &&
            InPeriod(x, d.Period, d.PeriodField ?? "date", now)).ToList();
        switch (d.Kind)
        {
            case "count": return JsonValue.Create((double)rows.Count);
            case "sum": return JsonValue.Create(rows.Sum(x => Num(x, d.Field ?? "") ?? 0));
            case "lookup":
                // Only the first matching row counts, in collection order.
                if (rows.FirstOrDefault() is JsonObject jo && d.Field is not null)
                    return jo[d.Field]?.DeepClone();
                return null;
            case "last" or "first":
                var vals = rows.Select(x => Str(x, d.Field ?? "date")).Where(x => !string.IsNullOrEmpty(x)).ToList();
                return vals.Count == 0 ? null : JsonValue.Create(d.Kind == "last" ? vals.Max(KitFormat.Order) : vals.Min(KitFormat.Order));
            default: return null;
        }
    }

    /// <summary>A record with its section's declared `derived` fields materialized — for the row
    /// actions template (`@src.last_run_at`).</summary>
    public static JsonNode? WithDerived(KitSection s, KitState state, JsonNode? record, DateTime now)
    {
        if (s.Derived.Count == 0 || record is not JsonObject) return record;
        var c = record.DeepClone().AsObject();
        // Each field is computed against the growing clone, so later derived fields can read
        // earlier ones, and the caller's record is never mutated.
        foreach (var d in s.Derived) c[d.Key] = DerivedNode(state, c, d, s.IdField, now);
        return c;
    }
}
