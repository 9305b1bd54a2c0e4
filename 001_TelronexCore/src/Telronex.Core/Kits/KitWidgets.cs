using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Telronex.Core.Kits;

/// <summary>The dashboard's free composition — widget specs (kit.json §10.2)
/// built into the same models the board-forms renderer draws, so every
/// client paints the same widgets.</summary>
public static class KitWidgets
{
    /// <summary>The page's widgets in order, kind and placement
    /// (<c>"below"</c> after the main blocks, else above) applied.</summary>
    public static List<object> Build(KitSection s, KitFormat fmt, KitState state, DateTime now, bool below = false)
    {
        var done = new List<object>();
        foreach (var w in s.Widgets?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
        {
            // A widget without a boolean `below` is placed above. Only widgets matching the
            // requested placement pass, so a page calls this once per placement.
            if ((w["below"] is JsonValue bv && bv.TryGetValue(out bool isBelow) && isBelow) != below) continue;
            // An unknown or missing `type` yields null and is dropped below, so the remaining
            // widgets keep their spec order.
            object? o = w["type"]?.ToString() switch
            {
                "chart" => Chart(w, fmt, state, now),
                "attention" => Attention(w, fmt, state, now),
                "rating" => Rating(w, fmt, state, now),
                "strip" => Strip(w, fmt, state, now),
                "timeline" => Timeline(w, fmt, state, now),
                "month" => Month(w, fmt, state, now),
                "counts" => Counts(w, fmt.Layout, fmt, state, now),
                "table" => Table(w, fmt, state, now),
                _ => null,
            };
            if (o != null) done.Add(o);
        }
        return done;
    }

    /// <summary>A stat-over-time chart (§10.2.7): per day, the sum of
    /// `value` (default 1) for rows — or their `items` — whose `where`
    /// holds, over a window behind today (`span` spreads a value over that
    /// many days); the rows that counted feed the `sub` Text.</summary>
    public static KitChart Chart(JsonObject w, KitFormat fmt, KitState state, DateTime now)
    {
        // At least two days, default 30, and a fractional spec is truncated. With 30 days the
        // first bar is 29 days before today and the last bar is today.
        int days = Math.Max(2, (int?)Num(w["days"]) ?? 30);
        string dateField = w["date"]?.ToString() ?? "date";
        string? valueExpr = w["value"]?.ToString();
        string? where = w["where"]?.ToString();
        DateTime from = now.Date.AddDays(-(days - 1));
        var bars = Enumerable.Range(0, days)
            .Select(i => (Date: from.AddDays(i), V: 0.0)).ToList();
        var hl = new JsonArray();
        string? itemsExpr = w["items"]?.ToString();
        string? spanExpr = w["span"]?.ToString();
        foreach (JsonNode? r in state.Of(w["collection"]?.ToString() ?? ""))
        {
            var rc = new KitExprContext(state, now, r, state.Helpers);
            // Without `items`, a one-element list holding null makes the loop below run once per
            // row, with `item` null.
            JsonArray list = itemsExpr != null
                ? KitExpr.Eval(itemsExpr, rc) as JsonArray ?? new JsonArray()
                : new JsonArray((JsonNode?)null);
            bool any = false;
            foreach (JsonNode? it in list)
            {
                var ictx = new KitExprContext(state, now, r, state.Helpers) { Vars = new Dictionary<string, JsonNode?> { ["item"] = it } };
                if (where != null && !KitExpr.Truthy(KitExpr.Eval(where, ictx))) continue;
                DateTime? d0;
                // The date is evaluated as an expression when items are iterated or when the date
                // spec isn't a bare identifier. A bare field name on a plain row is read straight
                // from the row.
                if (itemsExpr != null || !dateField.All(c => char.IsLetterOrDigit(c) || c == '_'))
                {
                    // The evaluated value is wrapped under "d" so KitCalc.When parses it the same
                    // way as a stored field. DeepClone is needed because a JsonNode that already
                    // has a parent can't be attached to a second one.
                    DateTime? dt = KitCalc.When(new JsonObject { ["d"] = KitExpr.Eval(dateField, ictx)?.DeepClone() }, "d");
                    d0 = dt.HasValue ? dt.Value.Date : null;
                }
                else d0 = KitCalc.When(r, dateField)?.Date;
                // Items without a parseable date don't count.
                if (d0 is not { } d) continue;
                // Without `value` each matching item counts 1, so the chart counts occurrences.
                double v = valueExpr != null ? KitExpr.Num(KitExpr.Eval(valueExpr, ictx)) : 1;
                // A duration spreads its value evenly over the days it covers.
                int span = spanExpr != null
                    ? Math.Max(1, (int)KitExpr.Num(KitExpr.Eval(spanExpr, ictx)))
                    : 1;
                // A `span` below 1 counts as one day, and a fractional one is truncated.
                for (int k = 0; k < span; k++)
                {
                    DateTime day = d.AddDays(k);
                    // Days before the window or after today are skipped, but the divisor stays
                    // span. A partly visible duration therefore adds only the share that falls on
                    // visible days.
                    if (day < from || day > now.Date) continue;
                    int bi = (int)(day - from).TotalDays;
                    // Each covered day gets v / span. A value of 6 with span 3 adds 2 to each of
                    // three consecutive days; the index is whole days from the window start,
                    // 0..days-1 after the check above.
                    bars[bi] = (bars[bi].Date, bars[bi].V + v / span);
                    any = true;
                }
            }
            // The row is kept once for the `sub` Text if any of its items landed in the window,
            // however many did.
            if (any) hl.Add(r!.DeepClone());
        }
        // The total is the sum of the bars, so it covers only the window.
        double total = bars.Sum(b => b.V);
        return new KitChart(fmt.Word(w["label_key"]?.ToString() ?? ""),
            fmt.Format(JsonValue.Create(total)!, w["format"]?.ToString() ?? "num"),
            w["sub"] is JsonObject sub
                ? fmt.Text(Text(sub), state, now, null, hl.OfType<JsonNode?>())
                : "",
            bars);
    }

    /// <summary>What-needs-doing (§10.2.8): a filtered, capped list with its
    /// heading (`{n}` = count before capping); an item's `section` makes it a
    /// jump link, its `tone` ("late"/"warn") a dot colour (§11.6),
    /// `collection` repeats the item over rows, `where` keeps the ones that
    /// hold — so checklists compose here.</summary>
    public static KitAttention Attention(JsonObject w, KitFormat fmt, KitState state, DateTime now)
    {
        var all = new List<KitAttentionItem>();
        var items = w["items"] as JsonArray ?? new JsonArray();
        foreach (JsonObject? item in items.OfType<JsonObject>())
        {
            KitText? t = item["text"] is JsonObject tx ? Text(tx) : null;
            string? section = item["section"]?.ToString();
            string? tone = item["tone"]?.ToString();
            // A collection item becomes one entry per row that holds `where`; `when` is not
            // consulted on this path.
            if (item["collection"]?.ToString() is { } coll)
            {
                string? where = item["where"]?.ToString();
                foreach (JsonNode? r in state.Of(coll))
                    if (where == null || KitExpr.Truthy(KitExpr.Eval(where,
                        new KitExprContext(state, now, r, state.Helpers))))
                        all.Add(new KitAttentionItem(fmt.Text(t, state, now, r), section,
                            KitCalc.Str(r, "id"), KitFormat.ToneColor(tone)));
                continue;
            }
            string? when = item["when"]?.ToString();
            // A plain item is evaluated without a row and is shown when `when` is absent or
            // truthy.
            if (when == null || KitExpr.Truthy(KitExpr.Eval(when,
                new KitExprContext(state, now, null, state.Helpers))))
                all.Add(new KitAttentionItem(fmt.Text(t, state, now, null), section, null,
                    KitFormat.ToneColor(tone)));
        }
        // The default cap is 8. The heading's `{n}` is the count before capping, so 12 matching
        // entries under the default cap list 8 but read 12.
        int limit = (int?)Num(w["limit"]) ?? 8;
        return new KitAttention(
            (fmt.Word(w["label_key"]?.ToString() ?? "")).Replace("{n}",
                all.Count.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal),
            all.Take(limit).ToList());
    }

    /// <summary>The evening review (§11.2.1): an average over the feedback
    /// fields (`field`, default "stars"), five count bars (1★ bottom), an
    /// optional per-category breakdown (`by` — a Person id, a category…),
    /// and `count_key` ("{n} this week" style, `{n}` = how many).</summary>
    public static KitRating Rating(JsonObject w, KitFormat fmt, KitState state, DateTime now)
    {
        string field = w["field"]?.ToString() ?? "stars";
        var stars = state.Of(w["collection"]?.ToString() ?? "reviews")
            .Select(r => KitCalc.Num(r, field))
            .OfType<double>().Where(v => v is >= 1 and <= 5).ToList();
        double avg = stars.Count == 0 ? 0 : stars.Average();
        // Bars run from 5★ down to 1★. Math.Round rounds halves to even, so both 4.5 and 3.5 fall
        // in the 4★ bar, and every kept value lands in exactly one bar.
        var bars = Enumerable.Range(1, 5).Reverse()
            .Select(n => stars.Count(v => (int)Math.Round(v) == n)).ToList();
        var srcs = new List<(string Id, string Average, int Total)>();
        // Grouping uses the same 1..5 filter as above. Rows missing the `by` field share the ""
        // group, and groups follow first appearance.
        if (w["by"]?.ToString() is { } by)
            foreach (var g in state.Of(w["collection"]?.ToString() ?? "reviews")
                .Where(r => KitCalc.Num(r, field) is >= 1 and <= 5)
                .GroupBy(r => KitCalc.Str(r, by) ?? ""))
            {
                var avgs = g.Select(r => KitCalc.Num(r, field)!.Value).ToList();
                srcs.Add((g.Key,
                    fmt.Format(JsonValue.Create(Math.Round(avgs.Average(), 1))!, "num1"),
                    avgs.Count));
            }
        string countText = w["count_key"]?.ToString() is { } ck
            ? fmt.Word(ck).Replace("{n}", stars.Count.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            : stars.Count.ToString(CultureInfo.InvariantCulture);
        return new KitRating(fmt.Word(w["label_key"]?.ToString() ?? ""),
            stars.Count == 0 ? "—" : fmt.Format(JsonValue.Create(Math.Round(avg, 1))!, "num1"),
            stars.Count, countText, bars) { Sources = srcs };
    }

    /// <summary>Counts by value (§10.2.2): `by` the status or `enum` values;
    /// an enum's bars render even at zero unless `zeros` is false.</summary>
    public static KitCounts Counts(JsonObject w, KitLayout layout, KitFormat fmt, KitState state, DateTime now)
    {
        string by = w["by"]?.ToString() ?? "status";
        string? where = w["where"]?.ToString();
        var rows = state.Of(w["collection"]?.ToString() ?? "")
            .Where(r => where == null || KitExpr.Truthy(KitExpr.Eval(where,
                new KitExprContext(state, now, r, state.Helpers))))
            .ToList();
        // Zero-count enum bars are shown unless `zeros` is the JSON boolean false.
        bool zeros = w["zeros"] is not JsonValue z || !z.TryGetValue(out bool shown) || shown;
        // Optional money line per bar (w["sum"]: an expression over the
        // group's rows, totalled via w["format"]): revenue per status.
        string? sumExpr = w["sum"]?.ToString();
        string sumFormat = w["format"]?.ToString() ?? "compact";
        var lines = new List<(string Text, int Count, string? Tone)>();
        var sums = new List<string>();
        // Keeps `sums` index-aligned with `lines`; `sums` stays empty when there is no `sum`
        // expression.
        void Add(string text, List<JsonNode?> group, string? tone)
        {
            lines.Add((text, group.Count, tone));
            if (sumExpr != null)
                sums.Add(fmt.Format(JsonValue.Create(group.Sum(r =>
                    KitExpr.Num(KitExpr.Eval(sumExpr, new KitExprContext(state, now, r, state.Helpers)))))!, sumFormat));
        }
        // Enum mode follows the enum's order and colours and ignores rows whose value is not in
        // the enum. An unknown enum name falls through to grouping by raw value, where rows
        // without the field share the "" group.
        if (w["enum"]?.ToString() is { } en && layout.Enums.TryGetValue(en, out var vals))
            foreach (var v in vals)
            {
                var group = rows.Where(r => KitCalc.Str(r, by) == v.Value).ToList();
                if (group.Count > 0 || zeros) Add(fmt.Word(v.LabelKey), group, v.Color);
            }
        else
            foreach (var g in rows.GroupBy(r => KitCalc.Str(r, by) ?? ""))
                Add(g.Key, g.ToList(), null);
        return new KitCounts(fmt.Word(w["label_key"]?.ToString() ?? ""), lines) { Sums = sums };
    }

    /// <summary>A static day strip (§10.2.3): `days` days from today (plus
    /// `from`), each counting the rows whose `date` falls on it, `where`
    /// optional; `style`: "wd" · "day" · "date". A `label_expr` or
    /// `count_expr` (over `day`) replaces the label or the count.</summary>
    public static List<KitStripDay> Strip(JsonObject w, KitFormat fmt, KitState state, DateTime now)
    {
        int days = (int?)Num(w["days"]) ?? 7;
        string dateField = w["date"]?.ToString() ?? "date";
        string? where = w["where"]?.ToString();
        var rows = state.Of(w["collection"]?.ToString() ?? "")
            .Where(r => where == null || KitExpr.Truthy(KitExpr.Eval(where,
                new KitExprContext(state, now, r, state.Helpers))))
            .Select(r => KitCalc.When(r, dateField)?.Date).OfType<DateTime>().ToList();
        string style = w["style"]?.ToString() ?? "wd";
        // `from` (default 0 = today): days added — a board's tomorrow strip.
        DateTime from = now.Date.AddDays((int?)Num(w["from"]) ?? 0);
        string? labelExpr = w["label_expr"]?.ToString(), countExpr = w["count_expr"]?.ToString();
        // A `count_expr` is evaluated over a row holding only `day` (yyyy-MM-dd), not over any
        // stored row, and it replaces the `where`-filtered count.
        int DayCount(DateTime d) => countExpr != null
            ? (int)KitExpr.Num(KitExpr.Eval(countExpr, new KitExprContext(state, now,
                new JsonObject { ["day"] = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }, state.Helpers)))
            : rows.Count(x => x == d);
        string DayLabel(DateTime d) => labelExpr != null
            ? KitExpr.Eval(labelExpr, new KitExprContext(state, now,
                new JsonObject { ["day"] = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }, state.Helpers))?.ToString() ?? ""
            : KitIntl.Day(d, fmt.Lang, style);
        // `from` 1 with `days` 7 gives tomorrow through seven days from today.
        return Enumerable.Range(0, days).Select(i => from.AddDays(i))
            .Select(d => new KitStripDay(d, DayLabel(d), DayCount(d))).ToList();
    }

    /// <summary>A time grid (§10.2.4): tracks = `from` through `from + days`
    /// (day headers · `day_style`: dm | wd), one lane per row of
    /// `lines.collection` (`where`, `sort`, `key`, `label`), blocks = the
    /// `items.collection` rows whose `line` holds for the lane (`it`), laid
    /// from `start` to `end` (default one day); `day_count` gives a count
    /// per day.</summary>
    public static KitTimeline Timeline(JsonObject w, KitFormat fmt, KitState state, DateTime now)
    {
        int days = (int?)Num(w["days"]) ?? 14;
        // `from` is evaluated without a row, and a missing or unparseable result falls back to
        // today.
        DateTime from = w["from"]?.ToString() is { } fe
            ? KitCalc.When(new JsonObject { ["d"] = KitExpr.Eval(fe, new KitExprContext(state, now, null, state.Helpers))?.DeepClone() }, "d")?.Date ?? now.Date
            : now.Date;
        string style = w["day_style"]?.ToString() ?? "dm";
        var dayCols = Enumerable.Range(0, days).Select(i => from.AddDays(i))
            .Select(d => (Date: d, Text: KitIntl.Day(d, fmt.Lang, style))).ToList();
        var ls = w["lines"] as JsonObject ?? new JsonObject();
        var its = w["items"] as JsonObject ?? new JsonObject();
        bool Holds(string? where, JsonNode? r) => where == null || KitExpr.Truthy(KitExpr.Eval(where,
            new KitExprContext(state, now, r, state.Helpers)));
        // The lane rows, in the specified order (or as stored).
        var rows = state.Of(Spec(ls, "collection") ?? "")
            .Where(r => Holds(Spec(ls, "where"), r)).ToList();
        string? sort = Spec(ls, "sort");
        // OrderBy is stable, so rows that tie on the sort key keep their stored order.
        if (sort != null) rows = rows.OrderBy(r => KitCalc.Str(r, sort), KitFormat.Order).ToList();
        var gi = state.Of(Spec(its, "collection") ?? "")
            .Where(r => Holds(Spec(its, "where"), r)).ToList();
        // For each lane: (its name, its blocks).
        var lanes = new List<(string Name, IReadOnlyList<KitBar> Bars)>();
        var lineKeys = new List<string?>();
        foreach (JsonNode? li in rows)
        {
            // A key is added for every lane so LineKeys stays index-aligned with the lanes; it is
            // null when no `key` is given.
            lineKeys.Add(Spec(ls, "key") is { } lk ? KitCalc.Str(li, lk) : null);
            string name = Spec(ls, "label") is { } le
                ? KitExpr.Eval(le, new KitExprContext(state, now, li, state.Helpers))?.ToString() ?? ""
                : KitCalc.Str(li, "name") ?? "";
            var bars = new List<KitBar>();
            foreach (JsonNode? r in gi)
            {
                // The lane row is visible as `it` only in the `line` check. Without `line`, every
                // item joins every lane, and an item can land in several lanes.
                var ictx = new KitExprContext(state, now, r, state.Helpers) { It = li };
                if (Spec(its, "line") is { } il && !KitExpr.Truthy(KitExpr.Eval(il, ictx))) continue;
                // Start, end, text and tone see only the item row.
                var ictx2 = new KitExprContext(state, now, r, state.Helpers);
                DateTime? Dt(string k) =>
                    // `.Date`, not the instant: blocks compare against
                    // midnight tracks.
                    Spec(its, k) is { } f
                        ? KitCalc.When(new JsonObject { ["d"] = KitExpr.Eval(f, ictx2)?.DeepClone() }, "d")?.Date
                        : null;
                if (Dt("start") is not { } s) continue;
                // End is exclusive and defaults to one day after start. With start 2 and end 5
                // days after `from`, the block covers columns 2..4: Start 2, length 3.
                DateTime e = Dt("end") ?? s.AddDays(1);
                // Both ends are clamped to the window. A block fully outside it, or one ending on
                // or before its start, gives b ≤ a and is dropped.
                int a = Math.Max(0, (int)(s - from).TotalDays);
                int b = Math.Min(days, (int)(e - from).TotalDays);
                if (b <= a) continue;
                bars.Add(new KitBar(a, b - a,
                    Spec(its, "text") != null ? KitExpr.Eval(Spec(its, "text")!, ictx2)?.ToString() ?? "" : "",
                    KitFormat.ToneColor(Spec(its, "tone") != null
                        ? KitExpr.Eval(Spec(its, "tone")!, ictx2)?.ToString() : null),
                    KitCalc.Str(r, "id")));
            }
            lanes.Add((name, bars.OrderBy(x => x.Start).ToList()));
        }
        // One text per day column, each evaluated over a row that holds only `day`; the list is
        // empty when `day_count` is absent.
        var counts = w["day_count"]?.ToString() is { } dc
            ? dayCols.Select(c => KitExpr.Eval(dc,
                new KitExprContext(state, now,
                    new JsonObject { ["day"] = c.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                    state.Helpers))?.ToString() ?? "").ToList()
            : new List<string>();
        return new KitTimeline(fmt.Word(w["label_key"]?.ToString() ?? ""), dayCols, lanes, w["section"]?.ToString())
        {
            Counts = counts,
            LineKeys = lineKeys,
        };
    }

    /// <summary>A table (§10.2.5): the `collection` rows that hold `where`
    /// (`rows_each` expands them), sorted by `sort` (`desc` reverses),
    /// capped by `limit` (≤ 0: no cap); columns are `label_key` over `key`
    /// (or `expr`); each row carries its record's id, `section` makes rows
    /// jump there; `sub` is a Text over the uncapped rows.</summary>
    public static KitTable Table(JsonObject w, KitFormat fmt, KitState state, DateTime now)
    {
        string? where = w["where"]?.ToString();
        IEnumerable<JsonNode?> rows = state.Of(w["collection"]?.ToString() ?? "")
            .Where(r => where == null || KitExpr.Truthy(KitExpr.Eval(where,
                new KitExprContext(state, now, r, state.Helpers))));
        // Expansion happens before sorting and capping, so expanded rows sort and count
        // individually.
        rows = KitFormat.Each(rows, w["rows_each"]?.ToString(), state, now);
        string? sort = w["sort"]?.ToString();
        if (sort != null)
            rows = w["desc"] is JsonValue dv && dv.TryGetValue(out bool desc) && desc
                ? rows.OrderByDescending(r => KitCalc.Str(r, sort), KitFormat.Order)
                : rows.OrderBy(r => KitCalc.Str(r, sort), KitFormat.Order);
        // Materialised once so `where` and rows_each aren't re-run on each enumeration, and so
        // `sub` sees every sorted row rather than only the capped ones.
        var shown = rows.ToList();
        rows = shown;
        // With no `limit`, or a `limit` of zero or less, every row is shown.
        if ((int?)Num(w["limit"]) is { } limit && limit > 0)
            rows = rows.Take(limit);
        string sub = w["sub"] is JsonObject sj ? fmt.Text(Text(sj), state, now, null, shown) : "";
        string? section = w["section"]?.ToString();
        var cols = w["columns"] as JsonArray ?? new JsonArray();
        var colHeads = cols.OfType<JsonObject>().Select(c =>
            c["label_key"]?.ToString() is { } k ? fmt.Word(k) : "").ToList();
        var rowsOut = rows.Select(r => (
            Cells: (IReadOnlyList<string>)cols.OfType<JsonObject>().Select(c =>
                c["expr"]?.ToString() is { } e
                    ? KitExpr.Eval(e, new KitExprContext(state, now, r, state.Helpers))?.ToString() ?? ""
                    : KitCalc.Str(r, c["key"]?.ToString() ?? "") ?? "")
                .ToList(),
            Id: KitCalc.Str(KitFormat.RecordOf(r), "id"))).ToList();
        return new KitTable(fmt.Word(w["label_key"]?.ToString() ?? ""), colHeads, rowsOut, section) { Sub = sub };
    }

    /// <summary>`month` widget (§10.2.11): the month of `month` (default
    /// now) as weeks of seven (Mon-first), each day holding the rows of
    /// `collection` that hold `where` and whose `date` falls on it — `text`,
    /// `tone` colour and the row's id; `section` makes days jump there.</summary>
    public static KitMonth Month(JsonObject w, KitFormat fmt, KitState state, DateTime now)
    {
        // The month comes from the evaluated `month` spec, else now; an unparseable result also
        // falls back to now.
        var probe = w["month"]?.ToString() is { } me
            ? KitCalc.When(new JsonObject { ["d"] = KitExpr.Eval(me, new KitExprContext(state, now, null, state.Helpers))?.DeepClone() }, "d") ?? now
            : now;
        DateTime first = new(probe.Year, probe.Month, 1);
        string? where = w["where"]?.ToString();
        string dateField = w["date"]?.ToString() ?? "date";
        var byDay = new Dictionary<DateTime, List<(string Text, string? Color, string? Id)>>();
        foreach (JsonNode? r in state.Of(w["collection"]?.ToString() ?? ""))
        {
            var c = new KitExprContext(state, now, r, state.Helpers);
            if (where != null && !KitExpr.Truthy(KitExpr.Eval(where, c))) continue;
            // Unlike Chart, `date` is always evaluated as an expression here.
            DateTime? d = KitCalc.When(new JsonObject { ["d"] = KitExpr.Eval(dateField, c)?.DeepClone() }, "d")?.Date;
            // Undated rows and rows dated outside the shown month are dropped.
            if (d is not { } day || day.Month != first.Month || day.Year != first.Year) continue;
            if (!byDay.TryGetValue(day, out var list)) byDay[day] = list = new();
            list.Add((w["text"]?.ToString() is { } te ? KitExpr.Eval(te, c)?.ToString() ?? "" : "",
                KitFormat.ToneColor(w["tone"]?.ToString() is { } tn ? KitExpr.Eval(tn, c)?.ToString() : null),
                KitCalc.Str(r, "id")));
        }
        // Monday-first offset of the 1st. Sunday (0) gives (0+6)%7 = 6 leading cells, Monday (1)
        // gives 0, and Wednesday (3) gives 2.
        int lead = ((int)first.DayOfWeek + 6) % 7;
        var weeks = new List<IReadOnlyList<(DateTime? Date, IReadOnlyList<(string Text, string? Color, string? Id)> Cells)>>();
        var cur = first.AddDays(-lead);
        do
        {
            var wk = new List<(DateTime?, IReadOnlyList<(string, string?, string?)>)>();
            for (int i = 0; i < 7; i++)
            {
                // Days of the neighbouring months fill out the week as blank cells with a null
                // date.
                wk.Add(cur.Month != first.Month ? (null, Array.Empty<(string, string?, string?)>())
                    : (cur, byDay.TryGetValue(cur, out var cs) ? cs : new List<(string, string?, string?)>()));
                cur = cur.AddDays(1);
            }
            weeks.Add(wk);
        } while (cur.Month == first.Month || cur.Date <= first.AddMonths(1).AddDays(-1));
        string lk = fmt.Word(w["label_key"]?.ToString() ?? "");
        // An empty label falls back to the month in the `M` style of KitIntl.Day, followed by the
        // year.
        return new KitMonth(lk.Length > 0 ? lk : $"{KitIntl.Day(first, fmt.Lang, "M")} {first.Year}",
            weeks, w["section"]?.ToString());
    }

    /// <summary>A view section's `board.lane_sum` footer (§11.6.9): the sum
    /// of a JSONata expression over a lane's rows, as `format` text — nothing
    /// when the board doesn't ask or the sum is zero.</summary>
    public static string? LaneSum(KitSection s, KitFormat fmt, KitState state,
        IEnumerable<JsonNode?> rows, DateTime now)
    {
        if (s.Board?["lane_sum"] is not JsonObject v || v["expr"]?.ToString() is not { } e)
            return null;
        double sum = rows.Sum(r => KitExpr.Num(KitExpr.Eval(e,
            new KitExprContext(state, now, r, state.Helpers))));
        // A zero sum gives null, the same as having no `lane_sum`, so a lane summing to zero shows
        // no footer.
        return sum != 0
            ? fmt.Format(JsonValue.Create(sum)!, v["format"]?.ToString() ?? "money")
            : null;
    }

    /// <summary>A view section's `board.lane_limit` (§11.6.9): the most cards
    /// a lane shows —
    /// any extra is one trailing "+N" link to the same view, which shows ALL.</summary>
    public static int? LaneLimit(KitSection s) =>
        s.Board?["lane_limit"] is JsonValue v && v.TryGetValue(out int limit) && limit > 0
            ? limit
            : null;

    /// <summary>A kanban lane's card summary fields (§11.6.4):
    /// `board.card` keys, in the specified order (card-only columns
    /// included); without it the first three columns other than the
    /// lane's own grouping field.</summary>
    public static List<KitColumn> CardColumns(KitSection s) =>
        s.Board?["card"] is JsonArray ba
            ? ba.Select(k => k?.ToString()).OfType<string>()
                .Select(k => s.Columns.Concat(s.CardOnly).FirstOrDefault(c => c.Key == k))
                .OfType<KitColumn>().ToList()
            // The lane's own grouping (`board.field`, default stage) isn't
            // repeated on the card.
            : s.Columns.Where(c => c.Key != (s.Board?["field"]?.ToString() ?? "stage")).Take(3).ToList();

    /// <summary>A calendar day cell's custom summary (§11.5.6): the
    /// `calendar.day_summary` Text over the day (`day`, yyyy-MM-dd) and the
    /// day's rows. Null when the view doesn't define one.</summary>
    public static string? DaySummary(KitSection s, KitFormat fmt, KitState state,
        IEnumerable<JsonNode?> dayRows, DateTime day, DateTime now)
    {
        if (s.Calendar?["day_summary"] is not JsonObject ds) return null;
        return fmt.Text(Text(ds), state, now,
            new JsonObject { ["day"] = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }, dayRows);
    }

    /// <summary>Split a section's date rows into GROUPS (`calendar.groups`,
    /// §11.5.3 — staff lanes on one grid): `where` of each group row keeps
    /// the row, `key` names its id, `label` renders its header.</summary>
    public static List<(string Key, string Title, JsonNode? Row)> Groups(KitSection s, KitState state, DateTime now)
    {
        // Both `groups` and `group_by` are required; otherwise the empty list means a single-lane
        // grid.
        if (s.Calendar?["groups"] is not JsonObject g || s.Calendar["group_by"] == null) return new();
        string key = g["key"]?.ToString() ?? "id";
        string? where = g["where"]?.ToString(), label = g["label"]?.ToString();
        // A missing key becomes "". The title falls back to `name`, then to `n`.
        return state.Of(g["collection"]?.ToString() ?? "")
            .Where(r => where == null || KitExpr.Truthy(KitExpr.Eval(where,
                new KitExprContext(state, now, r, state.Helpers))))
            .Select(r => (Key: KitCalc.Str(r, key) ?? "",
                Title: label != null ? KitExpr.Eval(label, new KitExprContext(state, now, r, state.Helpers))?.ToString() ?? ""
                    : KitCalc.Str(r, "name") ?? KitCalc.Str(r, "n") ?? "", Row: r))
            .ToList();
    }

    /// <summary>
    /// A lane header is the `calendar.groups.head` Text over the group's row and its day rows.
    /// Without one it is the title, two spaces and the day's row count.
    /// </summary>
    public static string GroupHead(KitSection s, KitFormat fmt, KitState state,
        (string Key, string Title, JsonNode? Row) g, IReadOnlyList<JsonNode?> dayRows, DateTime now)
    {
        if (s.Calendar?["groups"]?["head"] is not JsonObject head)
            return g.Title + "  " + dayRows.Count.ToString(CultureInfo.InvariantCulture);
        return fmt.Text(Text(head), state, now, g.Row, dayRows);
    }

    /// <summary>The day sheet's table (§11.5.3): the `calendar.table`
    /// columns over the day's rows, sorted by the start time; each row
    /// carries its record's id. Null when the view defines none.</summary>
    public static KitTable? DayTable(KitSection s, KitFormat fmt, KitState state,
        IEnumerable<JsonNode?> dayRows, DateTime now)
    {
        if (s.Calendar?["table"] is not JsonObject t) return null;
        string start = s.Calendar["start"]?.ToString() ?? "time";
        var def = (JsonObject)t.DeepClone();
        var cols = def["columns"] as JsonArray ?? new JsonArray();
        // Rows are ordered by the minutes of the start field, and OrderBy keeps ties in their
        // incoming order.
        var crows = dayRows.OrderBy(r => KitFormat.Minutes(KitCalc.Str(r, start))).ToList();
        var colHeads = cols.OfType<JsonObject>().Select(c =>
            c["label_key"]?.ToString() is { } k ? fmt.Word(k) : "").ToList();
        // Row ids come from the view's IdField rather than "id".
        var rowsOut = crows.Select(r => (
            Cells: (IReadOnlyList<string>)cols.OfType<JsonObject>().Select(c =>
                c["expr"]?.ToString() is { } e
                    ? KitExpr.Eval(e, new KitExprContext(state, now, r, state.Helpers))?.ToString() ?? ""
                    : KitCalc.Str(r, c["key"]?.ToString() ?? "") ?? "")
                .ToList(),
            Id: KitCalc.Str(KitFormat.RecordOf(r), s.IdField))).ToList();
        string? lk = t["label_key"]?.ToString();
        // The section id doubles as the rows' jump target.
        return new KitTable(lk != null ? fmt.Word(lk) : "", colHeads, rowsOut, s.Id);
    }

    /// <summary>The day sheet's item list (§11.5.3 today-rhythm): with
    /// `merge_by`, rows sharing the key collapse into ONE item — a copy of
    /// the first row, with `merge_text` over the group's rows rendered as
    /// `_text`.</summary>
    public static List<JsonNode?> CalendarItems(KitSection s, KitState state,
        IEnumerable<JsonNode?> dayRows, DateTime now)
    {
        if (s.Calendar?["merge_by"]?.ToString() is not { } by)
            return dayRows.ToList();
        string? text = s.Calendar["merge_text"]?.ToString();
        var items = new List<JsonNode?>();
        foreach (var grp in dayRows.GroupBy(r =>
            KitExpr.Eval(by, new KitExprContext(state, now, r, state.Helpers))?.ToString() ?? ""))
        {
            var first = grp.First();
            // A lone row with no `merge_text` passes through as the same node; every other group
            // yields a new object.
            if (grp.Count() == 1 && text == null)
            {
                items.Add(first);
                continue;
            }
            // Copying the first row keeps `_text` off the stored row. A non-object first row
            // starts from an empty object.
            var row = first is JsonObject fj ? fj.DeepClone().AsObject() : new JsonObject();
            if (text != null)
                row["_text"] = KitExpr.Eval(text, new KitExprContext(state, now, first, state.Helpers)
                    { Rows = new JsonArray(grp.Select(r => (JsonNode?)r.DeepClone()).ToArray()) })?.ToString() ?? "";
            KitFormat.Stand(row, KitFormat.RecordOf(first));
            items.Add(row);
        }
        return items;
    }

    /// <summary>The day sheet's second layer (§11.5.10, platform/views.md §
    /// Staff-day sheet): extra entries (e.g. appointments in a time range)
    /// drawn under the lane rows on the same timeline.</summary>
    public static List<JsonNode?> CalendarAlso(KitSection s, KitState state, DateTime day, DateTime now)
    {
        if (s.Calendar?["also"] is not JsonObject also) return new();
        string date = s.Calendar["date"]?.ToString() ?? "date",
            start = s.Calendar["start"]?.ToString() ?? "time",
            durF = s.Calendar["duration_field"]?.ToString() ?? "duration";
        string? groupBy = s.Calendar["group_by"]?.ToString();
        var done = new List<JsonNode?>();
        var vars = new Dictionary<string, JsonNode?> { ["view"] = new JsonObject { ["day"] = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) } };
        KitExprContext Ctx(JsonNode? r) => new KitExprContext(state, now, r, state.Helpers) { Vars = vars };
        // Opt is a local function declared further down; C# allows the call before its
        // declaration.
        IEnumerable<JsonNode?> rows = state.Of(Opt("collection") ?? "").Where(r => Opt("where") is not { } wo || KitExpr.Truthy(KitExpr.Eval(wo, Ctx(r))));
        // rows_each (§11.5.10): one row per element of the expression's
        // list — an object's fields laid over a copy of the row, else `value`.
        string? each = Opt("rows_each");
        // ToList runs the expansion once. A source row whose expression returns no array yields no
        // rows.
        if (each != null)
            rows = rows.SelectMany(r =>
            {
                var arr = KitExpr.Eval(each, Ctx(r)) as JsonArray ?? new JsonArray();
                return arr.Select(item =>
                {
                    var row = r is JsonObject jr ? jr.DeepClone().AsObject() : new JsonObject();
                    if (item is JsonObject jo) foreach (var (k, v) in jo) row[k] = v?.DeepClone();
                    else row["value"] = item?.DeepClone();
                    return (JsonNode?)row;
                });
            }).ToList();
        string? Opt(string k) => also[k]?.ToString();
        string? CtxTxt(string? expr, JsonNode? r) => expr == null ? null
            : KitExpr.Eval(expr, Ctx(r))?.ToString();
        foreach (var r in rows)
        {
            // A row is kept only when the `date` expression yields text that parses to the
            // requested day.
            if (CtxTxt(Opt("date"), r) is not { } d
                || KitCalc.When(new JsonObject { ["d"] = d }, "d")?.Date != day.Date) continue;
            // The entry uses the calendar's own date and start field names so the grid places it
            // like a lane row. `_also` marks it, and `_text` is its label.
            var row = new JsonObject { [date] = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), [start] = CtxTxt(Opt("start"), r) ?? "", ["_text"] = CtxTxt(Opt("text"), r) ?? "", ["_also"] = true };
            // Minutes are parsed with the invariant culture; unparseable text leaves the duration
            // field unset.
            if (CtxTxt(Opt("minutes"), r) is { } mins && double.TryParse(mins, NumberStyles.Float,
                CultureInfo.InvariantCulture, out double m)) row[durF] = m;
            // The lane key is set only on grouped calendars, and a missing `group` gives "".
            if (groupBy != null) row[groupBy] = CtxTxt(Opt("group"), r) ?? "";
            done.Add(row);
        }
        return done;
    }

    /// <summary>A Chooser or menu-form Link's caption — label plus a count
    /// (an evaluable Graph value, e.g. a collection length) when the kit
    /// names one (§11.2.4). JSONata expression (the shared evaluator).</summary>
    public static string LinkLabel(KitLink lk, KitFormat fmt, KitState state, DateTime now)
    {
        string label = fmt.Word(lk.LabelKey);
        string? count = lk.Count;
        // The count is truncated to a whole number before printing.
        return label + (count != null
            ? " " + ((int)KitExpr.Num(KitExpr.Eval(count, new KitExprContext(state, now, null, state.Helpers)))).ToString(CultureInfo.InvariantCulture)
            : "");
    }

    /// <summary>The calendar slot a click at (0..1) fraction `rowFraction` of
    /// the row starting at minute `rowStart` lands in (§11.5.3): snapped to
    /// quarter hours, clamped between `open` and half an hour before
    /// `close`, with the lane key on a multi-lane grid. Null when the lane
    /// is away or out of range.</summary>
    public static (string Time, string? Lane)? SlotClick(KitSection s, KitState state,
        IReadOnlyList<(string Key, string Title, JsonNode? Row)> groups,
        int rowStart, double rowFraction, int slot, int open, int close, int groupIndex, DateTime now)
    {
        string? lane = null;
        if (groups.Count > 0)
        {
            if (groupIndex < 0 || groupIndex >= groups.Count) return null;
            var g = groups[groupIndex];
            if (s.Calendar?["groups"]?["away"]?.ToString() is { } aw && KitExpr.Truthy(
                KitExpr.Eval(aw, new KitExprContext(state, now, g.Row, state.Helpers)))) return null;
            lane = g.Key;
        }
        // The fraction is clamped below 1 so a click on the bottom edge stays in this row, then
        // floored to whole quarters. With rowStart 540, slot 60 and fraction 0.6: 0.6*60/15 = 2.4,
        // floored to 2 quarters, giving 570.
        int raw = rowStart + (int)Math.Floor(Math.Clamp(rowFraction, 0, 0.999) * slot / 15) * 15;
        // The time is clamped to the range open to close − 30, and is open whenever close − 30
        // falls before open. With open 480 and close 1080, a raw 1065 becomes 1050.
        int t = Math.Max(open, Math.Min(Math.Max(open, close - 30),
            (int)Math.Round(raw / 15.0) * 15));
        // The hour has no leading zero and the minutes are padded, so 570 becomes "9:30".
        return ($"{t / 60}:{t % 60:00}", lane);
    }

    /// <summary>One calendar mark's label (§11.5.7): the `calendar.text`
    /// expression over the mark (its range's grid fields — `start`/`end` —
    /// in scope), else the first non-time columns' cells joined by `·`.</summary>
    public static string CalendarLabel(KitSection s, KitFormat fmt, KitState state,
        JsonNode? r, DateTime now)
    {
        // A `_text` set by CalendarItems or CalendarAlso wins over the view's `text` expression.
        if (KitCalc.Str(r, "_text") is { } big) return big;
        if (s.Calendar?["text"]?.ToString() is { } expr)
            return KitExpr.Eval(expr, new KitExprContext(state, now, r, state.Helpers))?.ToString() ?? "";
        string dateField = s.Calendar?["date"]?.ToString() ?? "date";
        // Up to three non-date columns are used, and empty cells are left out of the join.
        return string.Join(" · ", s.Columns.Where(c => c.Key != dateField).Take(3)
            .Select(c => fmt.Cell(c, r, state, now).Text).Where(x => x.Length > 0));
    }

    /// <summary>Whether `minute` falls on a whole hour counted from
    /// `open` (§11.5.3).</summary>
    public static bool HourMark(int minute, int open) =>
        (minute - open) % 60 == 0;

    /// <summary>One flow block's head and count (§11.6.3/§11.6.4): title
    /// (over `label_key`) and the card-track count — literal, or
    /// `count_expr` evaluated in the block's position.</summary>
    public static (string Head, int? Count) BlockHead(KitBlock b, KitFormat fmt, KitState state, DateTime now, int rows)
    {
        string head = b.Title != null ? fmt.Text(b.Title, state, now) : fmt.Word(b.LabelKey);
        // `count_expr` wins, truncated to int. Otherwise the `Count` flag shows the rows capped at
        // Limit (12 rows with Limit 5 give 5); otherwise there is no count.
        int? count = b.CountExpr != null
            ? (int)KitExpr.Num(KitExpr.Eval(b.CountExpr, new KitExprContext(state, now, null, state.Helpers)))
            : b.Count ? Math.Min(rows, b.Limit) : null;
        return (head, count);
    }

    /// <summary>A flow shell's grid-menu ToolLabel (§11.7.5, the spine): the
    /// ToolKit item's `label_key` with `{n}` replaced by the JSONata `count`
    /// when the kit gives one, else the bare label.</summary>
    public static string ToolLabel(JsonObject tool, KitFormat fmt, KitState state, DateTime now)
    {
        string label = fmt.Word(tool["label_key"]?.ToString() ?? "");
        // Without `count`, any `{n}` in the label is left as written.
        return tool["count"]?.ToString() is { } ce
            ? label.Replace("{n}", ((int)KitExpr.Num(KitExpr.Eval(ce, new KitExprContext(state, now, null, state.Helpers)))).ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            : label;
    }

    public static bool ShowsCount(KitSection s, string? chip)
    {
        // Global `chip_counts` (default true): the filter chips show their
        // row counts; with it off, a chip still shows one when its own
        // `count` flag or `count_expr` asks (§11.2 "Filter chips").
        if (!s.ChipCounts)
        {
            // Only the first filter's chips are consulted.
            if (chip != null && s.Filters.FirstOrDefault()?.Chip(chip) is { } c)
                return c.Count || c.CountExpr != null;
            return false;
        }
        return true;
    }

    /// <summary>A filter chip's own row count (§11.2 "Filter chips"): the
    /// chip's `count_expr` — a JSONata expression over the section's rows
    /// unfiltered by chips, so every chip counts the same universe — or,
    /// without one, the visible-row count under that very filter.</summary>
    public static int ChipCount(KitSection s, KitState state, string? chip, DateTime now)
    {
        // With no chip, or no `count_expr`, the count is the rows visible under that chip's
        // filter.
        if (chip == null || s.Filters.FirstOrDefault()?.Chip(chip)?.CountExpr is not { } e)
            return KitFormat.Rows(s, state, chip, null, now).Count;
        // Rows are taken with no chip filter applied and cloned into `Rows`, because a JsonNode
        // can have only one parent.
        var other = KitFormat.Rows(s, state, null, null, now);
        return (int)KitExpr.Num(KitExpr.Eval(e, new KitExprContext(
            state, now, null, state.Helpers)
            { Rows = new JsonArray(other.Select(r => (JsonNode?)r!.DeepClone()).ToArray()) }));
    }

    /// <summary>A filter's chips (§11.2, "Filter chips"): the kit's chips
    /// (a `label_expr` renames one), then — `values` set — the new values
    /// of that JSONata list, each a value or a [value, label] pair; a bare
    /// value takes its label from the filter's enum, else itself.</summary>
    public static List<(string Value, string Label)> Chips(KitSection s, KitFilter f, KitFormat fmt, KitState state, DateTime now)
    {
        // A kit chip's `label_expr` (a JSONata expression) names the chip
        // dynamically instead of its static label.
        var chips = fmt.Chips(f).Select(c =>
            f.Chip(c.Value)?.LabelExpr is not { } le ? c
            : (c.Value, KitExpr.Eval(le, new KitExprContext(state, now, null, state.Helpers))?.ToString() ?? c.Label)).ToList();
        // Values from the `values` list come after the kit's chips. Empty values and ones already
        // present are skipped, so kit chips keep their labels.
        if (f.ValuesExpr is { } vexpr &&
            KitExpr.Eval(vexpr, new KitExprContext(state, now, null, state.Helpers)) is JsonArray arr)
            foreach (JsonNode? node in arr)
            {
                (string value, string? label) = node is JsonArray pair && pair.Count >= 2
                    ? (pair[0]?.ToString() ?? "", pair[1]?.ToString() ?? "") : (node?.ToString() ?? "", null);
                if (value.Length == 0 || chips.Any(c => c.Value == value)) continue;
                if (label == null)
                {
                    KitEnumValue? v = fmt.Layout.EnumValue(f.Enum, value);
                    // A bare value that is not in the filter's enum uses itself as the label.
                    label = v != null ? fmt.Word(v.LabelKey) : value;
                }
                chips.Add((value, label));
            }
        return chips;
    }

    /// <summary>The nav badge (§11.6.8): the view's `badge` expression (an
    /// evaluable Graph value), shown when positive — null otherwise.</summary>
    public static int? Badge(KitSection s, KitState state, DateTime now) =>
        s.Badge is { } expr && KitExpr.Num(KitExpr.Eval(expr,
            new KitExprContext(state, now, null, state.Helpers))) is > 0 and var n
            ? (int)n : null;

    /// <summary>
    /// Accepts JSON numbers and numeric strings, parsing a string with the current culture.
    /// Anything else gives null, so callers' defaults apply.
    /// </summary>
    private static double? Num(JsonNode? n) =>
        n is not JsonValue v ? null
        : v.TryGetValue(out double d) ? d
        : double.TryParse(v.ToString(), out double p) ? p : null;

    /// <summary>
    /// A plain JSON value in `vars` is literal text. An object with `expr` is an expression with
    /// optional `format` and `dec`, and other shapes are skipped.
    /// </summary>
    public static KitText Text(JsonObject t)
    {
        var vars = new Dictionary<string, (string Text, string? Format, int? Dec)>(StringComparer.Ordinal);
        foreach ((string k, JsonNode? val) in t["vars"] as JsonObject ?? new JsonObject())
            if (val is JsonValue jv)
                vars[k] = (jv.ToString(), null, null);
            else if (val is JsonObject o && o["expr"]?.ToString() is { } e)
                vars[k] = (e, o["format"]?.ToString(),
                    o["dec"] is JsonValue dv && dv.TryGetValue(out int d) ? d : null);
        return new KitText(t["label_key"]?.ToString() ?? "", vars);
    }

    /// <summary>
    /// Null when the key is absent.
    /// </summary>
    internal static string? Spec(JsonObject spec, string key) => spec[key]?.ToString();
}
