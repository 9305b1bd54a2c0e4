using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Telronex.Core.I18n;

namespace Telronex.Core.Kits;

/// <summary>Same formatting everywhere — cell, KPI, filter chip; one answer, never two.</summary>
public sealed class KitFormat(KitLayout layout, KitWords words, Lang lang)
{
    public Lang Lang => lang;
    public KitLayout Layout => layout;

    /// <summary>
    /// The layout's locale overrides the language's. A name .NET does not know throws
    /// CultureNotFoundException.
    /// </summary>
    private CultureInfo Culture { get; } = CultureInfo.GetCultureInfo(layout.Locale ?? lang.Locale);

    public string Word(string key) => words.Get(lang, key);

    /// <summary>A money amount the operator's locale can read — the form's unit stays the layout's.</summary>
    public string Money(double v, int dec = 0) => KitIntl.Money(v, layout.Currency, lang, dec);

    public string Number(double v) => KitIntl.Number(v, lang);

    /// <summary>A value in a named format — the one rendering cells, KPIs and fields share.</summary>
    public string Format(JsonNode? value, string? format, int? dec = null)
    {
        if (value is null) return "";
        var num = KitExpr.Num(value);
        var raw = value is JsonValue jv && jv.TryGetValue<string>(out var str) ? str : null;
        // A stored string passes through untouched. A number goes through Number, and anything not
        // numeric becomes "".
        if (format is null or "text")                 // L6 — a string out of a template passes through
            return raw ?? (double.IsNaN(num) ? "" : Number(num));
        // everything that can't be a number is text by nature — only numeric formats need one to act on
        var s = KitExpr.Js.Str(value);
        if (format == "time") { var m = Minutes(s); return m < 0 ? (s ?? "") : KitIntl.Time(m, lang); }
        if (format.StartsWith("day", StringComparison.Ordinal))   // "day.<style>" picks the style, bare "day" the short one
        {
            // the date part of "yyyy-MM-dd" or a full timestamp; anything else prints as it came
            if (s is { Length: >= 10 } && DateTime.TryParseExact(
                    s[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return KitIntl.Day(d, lang, format.Length > 4 ? format[4..] : "short");
            return s ?? "";
        }
        // Every format below needs a number; a value that isn't one prints as "".
        if (double.IsNaN(num)) return "";
        return format switch
        {
            "money" => Money(num, dec ?? 0),
            // compact ₸756M — the compactness earns only one decimal while the full figure stands right beside it
            "compact" => KitIntl.Compact(num, layout.Currency, lang, dec ?? 1),
            "compactm" => KitIntl.Compact(num, layout.Currency, lang, Math.Abs(num) >= 1_000_000 ? 2 : 0),
            "pct1" => Math.Round(num, 1, MidpointRounding.AwayFromZero)
                .ToString("0.#", CultureInfo.InvariantCulture) + "%",
            "pct" => KitExpr.Js.Round(num).ToString(CultureInfo.InvariantCulture) + "%",
            "num1" => num.ToString("0.0", CultureInfo.InvariantCulture),
            "int" => KitExpr.Js.Round(num).ToString(CultureInfo.InvariantCulture),
            "rel_days" => KitIntl.RelDays(num, lang),
            _ => Number(num),
        };
    }

    /// <summary>A promoted KPI's display — its value in the KPI's format, "num" when it names none.</summary>
    public string Kpi(KitKpi k, double v) => Format(JsonValue.Create(v), k.Format ?? "num", k.Dec);

    /// <summary>A KPI that says something rather than a figure — `recommendations_today:text`, the next order
    /// collection, whose kind no number could show (L2 §16.2).</summary>
    public string Kpi(KitKpi k, KitState state, DateTime now)
        => k.Format == "text" && k.Expr is not null
            ? Format(KitExpr.Eval(k.Expr, new KitExprContext(state, now, null, state.Helpers)), "text", null)
            : Kpi(k, KitCalc.Kpi(state, k, now));

    /// <summary>A worded template — each variable evaluated and put in its own format, then filled into the
    /// label; the state's words take it when it carries any.</summary>
    public string Text(KitText? t, KitState state, DateTime now, JsonNode? record = null, IEnumerable<JsonNode>? rows = null)
    {
        if (t is null) return "";
        var ctx = new KitExprContext(state, now, record, state.Helpers)
        {
            Rows = rows is null ? null : new JsonArray(rows.Select(r => r.DeepClone()).ToArray()),
        };
        var vars = t.Vars.ToDictionary(
            v => v.Key,
            v => Format(KitExpr.Eval(v.Value.Item1, ctx), v.Value.Item2, v.Value.Item3),
            StringComparer.Ordinal);
        // The state's own words win when present. Otherwise placeholders are filled into this
        // kit's label.
        return state.Words is not null ? state.Word(t.LabelKey, vars) : Fill(Word(t.LabelKey), vars);
    }

    private static string Fill(string s, Dictionary<string, string> vars)
    {
        // Plain ordinal replace: a placeholder with no matching variable stays in the text
        // literally.
        foreach (var (name, value) in vars) s = s.Replace("{" + name + "}", value, StringComparison.Ordinal);
        return s;
    }

    public string Stat(KitSection s, JsonNode record, KitState state, string key, DateTime now)
    {
        var c = s.Columns.FirstOrDefault(c => c.Key == key);
        // a column that carries its own format — “97.2%”, not the raw 0.972 the int default truncates to “0”.
        // One language for a cell and its card (ETR 2.5-c); the same Cell() a table row uses.
        var own = c is not null ? Cell(c, record, state, now).Text : null;
        // A column whose cell renders empty falls back to the record's raw value.
        if (!string.IsNullOrEmpty(own)) return own;
        // Whole values print with no decimals and others with two, both in the layout's culture.
        // In en-US, 1234.5 gives "1,234.50".
        return KitCalc.Num(record, key) is { } v
            ? v.ToString(v == Math.Floor(v) ? "N0" : "N2", Culture)
            : KitCalc.Str(record, key) ?? "—";
    }

    public string Field(KitSection? section, JsonNode record, KitState state, string key, DateTime now)
    {
        // a form can hold an expression too (L2 §3 — unlimited, typed next to each field) — "=" marks one
        if (key.StartsWith('=')) return Format(KitExpr.Eval(key[1..], new KitExprContext(state, now, record, state.Helpers)), null, null);
        // A form field the kit declared a column for reads through that column — its ref turns a stored id
        // into the related record's name, its enum into a label, its type into its rendering.
        var col = section?.Columns.FirstOrDefault(c => c.Key == key);
        if (col is not null) return Cell(col, record, state, now).Text;
        // Without a column, only the exact yyyy-MM-dd shape is treated as a date; everything else
        // prints raw.
        var raw = KitCalc.Str(record, key) ?? "";
        // no column of its own — a bare yyyy-MM-dd still renders as a date
        return raw.Length == 10 && raw[4] == '-' && raw[7] == '-'
            ? Cell(new KitColumn(key, "", "date", null, null, null), record, state, now).Text
            : raw;
    }

    /// <summary>A column's type decides the rendering — the whole point of declaring one (S1 §11.5).</summary>
    public KitCell Cell(KitColumn c, JsonNode record, KitState state, DateTime now)
    {
        var cell = CellText(c, record, state, now);
        // L5 fix13 (P9×45) — the column's color, the figure's tone: the final sentence so the column's own
        // `format` still wins the wording, and only the color the tone decides is laid over it.
        if (c.Tone is null || cell.Text.Length == 0) return cell;
        var tone = ToneColor(KitExpr.Eval(c.Tone, new KitExprContext(state, now, record, state.Helpers))?.ToString());
        // Only Color changes; the text and its format stay as rendered.
        return tone is null ? cell : cell with { Color = tone };
    }

    /// <summary>ETR 2.5 §6 — one token, not a free hex: `red`/`amber`/`green`/`blue`/`violet`/`gray`, or a
    /// `#hex`. null on anything else, so a mistyped tone colours nothing rather than a wrong colour.</summary>
    public static string? ToneColor(string? tone) => tone switch
    {
        "red" => "#DC2626",
        "amber" => "#D97706",
        "green" => "#16A34A",
        "blue" => "#0EA5E9",
        "violet" => "#5B57E0",
        "gray" => "#94A3B8",
        ['#', _, _, _, _, _, _] => tone,
        _ => null,
    };

    private KitCell CellText(KitColumn c, JsonNode record, KitState state, DateTime now)
    {
        // a computed cell — the operator declares the expression, not the engine (S1 §11.5)
        if (c.Expr is not null)
        {
            var v = KitExpr.Eval(c.Expr, new KitExprContext(state, now, record, state.Helpers));
            // formatted importance S1 §23.7.22 — a computed cell (span()) with a format and a type a format can
            // act on shows it, not the raw number; typed ref/enum/date computed cells keep their own
            // rendering. An untyped computed cell stays raw (no contract).
            if (c.Format is not null && c.Type is not ("enum" or "ref" or "date" or "datetime" or "time"))
                return new KitCell(Format(v, c.Format, c.Dec));
            // The computed value becomes a one-key record, so the type switch below reads it as if
            // it were stored. Other fields of the source record are no longer visible to it.
            record = new JsonObject { [c.Key] = v?.DeepClone() };
        }
        else if (c.Format is not null && c.Type is "number" or "money" or "text"
                 && !c.Format.StartsWith("day.", StringComparison.Ordinal))
        {
            // the enum also formats a plain column S1 §23.7.1 — a number/money/text column's format applied to
            // its stored value, same one language; date columns keep their own day.X rendering.
            // A bare column with no value stays "" (KitList's "no data").
            return new KitCell(KitCalc.Str(record, c.Key) is not null
                ? Format(record as JsonObject is { } obj ? obj[c.Key] : null, c.Format, c.Dec)
                : "");
        }

        var raw = KitCalc.Str(record, c.Key);
        // A rating rounds with Math.Round's default half-to-even before the clamp to 0–5, so 2.5
        // shows two stars and 3.5 shows four.
        return c.Type switch
        {
            "money" => new KitCell(KitCalc.Num(record, c.Key) is { } m ? Money(m, c.Dec ?? 0) : ""),
            "number" => new KitCell(KitCalc.Num(record, c.Key) is { } n ? Number(n) : raw ?? ""),
            "date" => new KitCell(KitCalc.When(record, c.Key) is { } d
                ? KitIntl.Day(d, lang, c.Format is { Length: > 4 } f && f.StartsWith("day.", StringComparison.Ordinal) ? f[4..] : "short")
                : raw ?? ""),
            "datetime" => new KitCell(KitCalc.When(record, c.Key)?.ToString("d MMM, HH:mm", Culture).Replace(".", "") ?? raw ?? ""),
            "time" => new KitCell(Minutes(raw) is var m2 && m2 >= 0 ? KitIntl.Time(m2, lang) : raw ?? ""),
            "enum" => cell(raw, c.Enum),
            "ref" => new KitCell(raw is null || c.RefCollection is null
                ? ""
                : state.Of(c.RefCollection).FirstOrDefault(x => KitCalc.Str(x, c.RefKey) == raw) is { } target
                    ? KitCalc.Str(target, c.RefField ?? "name") ?? raw
                    : raw),
            "tags" => new KitCell(record is JsonObject tagsObj && tagsObj[c.Key] is JsonArray arr
                ? string.Join(", ", arr.Select(t => t switch
                {
                    null => "",
                    { } when t.GetValueKind() != System.Text.Json.JsonValueKind.String => t.ToJsonString(),
                    _ => layout.EnumValue(c.Enum, t.GetValue<string>()) is { } tagEnum
                        ? Word(tagEnum.LabelKey)
                        : t.GetValue<string>(),
                }))
                : raw ?? ""),
            // the value reads as drawn — the filled stars are the figure, the rest is its scale
            "rating" => stars((int)Math.Clamp(Math.Round(KitCalc.Num(record, c.Key) ?? 0), 0, 5)),
            // a real cell, not a glyph with nothing carrying it — the dot the column means
            "bool" => new KitCell(raw == "true" ? "✓" : ""),
            _ => new KitCell(raw ?? ""),
        };

        // A value outside the enum shows as it is, with no colour.
        KitCell cell(string? value, string? set) => layout.EnumValue(set, value) is { } ev
            ? new KitCell(Word(ev.LabelKey), ev.Color)
            : new KitCell(value ?? "");

        // Always five glyphs: a rating of 3 gives ★★★☆☆.
        KitCell stars(int filled) => new KitCell(new string('★', filled) + new string('☆', 5 - filled));
    }

    // one label per bucket_by's bucket — a chip with the enum's, or just the value, which IS the label
    public List<(string Value, string Label)> Chips(KitFilter f)
    {
        // When the filter lists no values of its own, the whole enum becomes its chips.
        var values = f.Enum is not null && layout.Enums.TryGetValue(f.Enum, out var ev) ? ev : null;
        if (values is not null && f.Values.Count == 0)   // the filter enumerates its values — E3
            return values.Select(v => (v.Value, Word(v.LabelKey))).ToList();
        return f.Values.Select(v => (
            Value: v,
            Label: f.Chip(v)?.LabelKey is { } chip ? Word(chip) : values?.FirstOrDefault(x => x.Value == v) is { } e ? Word(e.LabelKey) : v
        )).ToList();
    }

    /// <summary>A section's CURRENT rows: collection → --rows-each fan-out (P8; UNION over records,
    /// `_rec`/`_i` per clone, record function macros see real nested rows) → the filter as the first chip's
    /// bucket_by (and the second chip's, when carried — `second`) → search → catalog sorting. Data value strings in (L6).</summary>
    public static List<JsonNode> Rows(
        KitSection s, KitState state, string? filterValue, string? search, DateTime? now = null, string? second = null)
    {
        if (s.Collection is null) return [];
        var at = now ?? DateTime.Now;
        // Derived fields are added before `where`. `where` runs before the rows-each fan-out, so
        // it tests source records and never the element keys.
        IEnumerable<JsonNode> list = state.Of(s.Collection).OfType<JsonNode>().Select(r => KitCalc.WithDerived(s, state, r, at));
        if (s.Where is not null) list = list.Where(r => KitCalc.Matches(r, s.Where, state, at));
        list = Each(list, s.RowsEach, state, at);

        var filter = s.Filters.FirstOrDefault();
        if (filter is not null && !string.IsNullOrEmpty(filterValue)) list = filterState(list, filter, filterValue);
        // The second value applies only when the section declares at least two filters; otherwise
        // it is ignored.
        if (s.Filters.Count > 1 && !string.IsNullOrEmpty(second)) list = filterState(list, s.Filters[1], second);

        if (!string.IsNullOrWhiteSpace(search))
        {
            var q = search.Trim();
            IReadOnlyList<string> fields = s.Search.Count > 0 ? s.Search : [.. s.Columns.Select(c => c.Key)];
            // Search matches a substring, case-insensitive in the current culture. With no search
            // fields declared, every column key is searched.
            list = list.Where(r => fields.Any(k => KitCalc.Str(r, k)?.Contains(q, StringComparison.CurrentCultureIgnoreCase) == true));
        }

        // the bucket's tab sorts its rows — S1 §18.5 bucket_by's "sort"/"sort_desc"
        var tab = filter?.Chip(filterValue);
        // A chip's own sort replaces the section's default sort for as long as that chip is
        // selected.
        var (sort, desc) = (tab?.Sort is { } ts ? (Field: ts.Item1, Desc: ts.Item2) : (Field: s.SortField, Desc: s.SortDesc));
        if (sort is not null) list = desc ? list.OrderByDescending(r => KitCalc.Str(r, sort), Order) : list.OrderBy(r => KitCalc.Str(r, sort), Order);
        return [.. list];

        // a chip with its own `where` filters by it; otherwise the filter's field must equal the chip's value
        IEnumerable<JsonNode> filterState(IEnumerable<JsonNode> rows, KitFilter f, string value)
        {
            // A chip's `where` takes over completely, and the field-equals-value test is then
            // skipped.
            var chipWhere = f.Chip(value)?.Where;
            return chipWhere is null
                ? rows.Where(r => KitCalc.Str(r, f.Field) == value)
                : rows.Where(r => KitCalc.Matches(r, chipWhere, state, at));
        }
    }

    // --rows-each (P8): each record clones once PER element of `each`; the element's keys spread over
    // the record and `_rec`/`_i` mark the origin — the macro UNION
    private static readonly ConditionalWeakTable<JsonNode, JsonNode> Parents = [];

    public static IEnumerable<JsonNode> Each(IEnumerable<JsonNode> records, string? each, KitState state, DateTime now)
    {
        if (each is null) return records;
        return records.SelectMany(r =>
        {
            // An `each` that does not evaluate to an array gives this record no rows, so it drops
            // out of the list.
            var list = KitExpr.Eval(each, new KitExprContext(state, now, r, state.Helpers)) as JsonArray ?? [];
            return list.Select((item, i) =>
            {
                // A record that is not an object clones to an empty object. An element that is not
                // an object lands under "value".
                var clone = r is JsonObject o ? o.DeepClone().AsObject() : [];
                if (item is JsonObject fields) foreach (var (k, v) in fields) clone[k] = v?.DeepClone();
                else clone["value"] = item?.DeepClone();
                // `_rec` is a deep copy, because a node already parented by the source collection
                // cannot be attached a second time. Parents keeps the live record instead.
                clone["_rec"] = r.DeepClone();
                clone["_i"] = (JsonNode)i;
                // Keyed by the clone instance, so RecordOf finds the source only for this exact
                // node and not for a copy of it. Each entry lives only as long as the clone does.
                Parents.AddOrUpdate(clone, r);
                return (JsonNode)clone;
            });
        }).ToList();
    }

    /// <summary>`group` — bucket the CURRENT rows by a group-by expr, keeping the OrderBy's order;
    /// `keys` fixes bucket order and names EMPTY buckets too. A group that arrived zero
    /// rows is absent (L2 §5.3.8). Each row pairs with its bucket's LABEL on the bucket's first row —  null on
    /// the rest, the head drawn once per group.</summary>
    public static List<(JsonNode Row, string? Head)> Grouped(
        KitSection s, KitState state, IReadOnlyList<JsonNode> rows, DateTime now)
    {
        var by = s.Group?["by"]?.ToString();
        if (by is null) return [.. rows.Select(r => (Row: r, Head: (string?)null))];
        var buckets = new List<(string Key, List<JsonNode> Rows)>();
        if (s.Group?["keys"]?.ToString() is { } keysExpr &&
            KitExpr.Eval(keysExpr, new KitExprContext(state, now, null, state.Helpers)) is JsonArray keys)
            foreach (var key in keys.Select(x => x?.ToString() ?? "").Distinct()) buckets.Add((key, []));
        foreach (var r in rows)
        {
            var key = KitExpr.Eval(by, new KitExprContext(state, now, r, state.Helpers))?.ToString() ?? "";
            // Keys not declared are appended in the order they first appear, so the incoming sort
            // order survives inside and across buckets.
            var i = buckets.FindIndex(g => g.Key == key);
            if (i >= 0) buckets[i].Rows.Add(r); else buckets.Add((key, [r]));
        }

        var head = s.Group?["label"]?.ToString();
        var grouped = new List<(JsonNode Row, string? Head)>();
        // Buckets with no rows, declared ones included, are dropped here.
        foreach (var (key, items) in buckets.Where(g => g.Rows.Count > 0))
        {
            // The label expression sees the bucket key as its record and the bucket's rows as
            // Rows. A null result falls back to the key itself.
            var label = head is null ? key : (KitExpr.Eval(head,
                new KitExprContext(state, now, new JsonObject { ["key"] = key }, state.Helpers)
                {
                    Rows = new JsonArray(items.Select(r => r.DeepClone()).ToArray()),
                })?.ToString() ?? key);
            grouped.AddRange(items.Select((r, i) => (Row: r, Head: (string?)(i == 0 ? label : null))));
        }
        return grouped;
    }

    /// <summary>Ties a display row to the source record it stands for.</summary>
    public static void Stand(JsonNode row, JsonNode record) => Parents.AddOrUpdate(row, record);

    /// <summary>The source record behind a display row (--rows-each clone); self when it has none.</summary>
    public static JsonNode RecordOf(JsonNode row) => Parents.TryGetValue(row, out var p) ? p : row;

    /// <summary>A board's rows: the section's rows under the search, narrowed by the board's own `where`.</summary>
    public static List<JsonNode> BoardRows(KitSection s, KitState state, string? search, DateTime? now = null)
    {
        var at = now ?? DateTime.Now;
        // Rows is called with no chip value, so the board ignores filter chips and narrows only by
        // search and its own `where`.
        var where = s.Board?["where"] as JsonObject;
        return [.. Rows(s, state, null, search, at)
            .Where(r => where is null || KitCalc.Matches(r, where, state, at))];
    }

    // hhmm → minutes since midnight; -1 on anything else
    public static int Minutes(string? hhmm)
    {
        // Only the first two fields count and the minutes keep at most two digits. "9:30" gives
        // 570, "08:30:15" gives 510, and "abc" gives -1.
        if (hhmm?.Split(':') is not [var h, var m, ..] || !int.TryParse(h, out var hh) ||
            !int.TryParse(m.Length > 2 ? m[..2] : m, out var mm)) return -1;
        // 24 is MIDNIGHT END — a block end written as the day's own end (L2 §5.6: the day "xx:59 (24:00)")
        return hh is >= 0 and <= 24 && mm is >= 0 and < 60 ? hh * 60 + mm : -1;
    }

    /// <summary>Overlapping visits interval-coloring into lanes (coordinator config, not expr).
    /// Returns (lane per input index, lane count).</summary>
    public static (int[] Lane, int Lanes) Lanes(IReadOnlyList<(int Start, int Len)> visits)
    {
        var lane = new int[visits.Count];
        var ends = new List<int>();
        foreach (var i in Enumerable.Range(0, visits.Count).OrderBy(i => visits[i].Start))
        {
            // Reuse the first lane whose last visit ended at or before this start. Visits (0,30),
            // (15,30) and (30,10) get lanes 0, 1 and 0, for 2 lanes.
            var l = ends.FindIndex(e => e <= visits[i].Start);
            if (l < 0) { l = ends.Count; ends.Add(0); }
            // A zero or negative length still occupies one minute, so a point visit cannot share
            // its slot.
            ends[l] = visits[i].Start + Math.Max(1, visits[i].Len);
            lane[i] = l;
        }
        // An empty input still reports one lane.
        return (lane, Math.Max(1, ends.Count));
    }

    /// <summary>The opening day (S1 §18.13: open_day = first day from today not closed).</summary>
    public static DateTime OpenDay(KitSection s, DateTime today)
    {
        if (s.Calendar?["closed_days"] is not JsonArray closed || closed.Count == 0) return today.Date;
        var week = closed.Select(x => x is JsonValue v && v.TryGetValue<int>(out var d) ? d : -1).ToHashSet();
        var day = today.Date;
        // Capped at seven steps, so a week with every day closed returns today plus seven. Entries
        // that are not integers map to -1 and match no DayOfWeek, where Sunday is 0.
        for (var i = 0; i < 7 && week.Contains((int)day.DayOfWeek); i++, day = day.AddDays(1)) { }
        return day;
    }

    /// <summary>A board's fixed columns, each with its rows (S1 §18.15) — tile_from rides each Row.</summary>
    public static List<(KitEnumValue Col, List<JsonNode> Rows)> Board(KitLayout layout, KitSection s, IReadOnlyList<JsonNode> rows)
    {
        // Without a declared field the board groups by "stage". The enum name defaults to the
        // field name.
        var field = s.Board?["field"]?.GetValue<string>() ?? "stage";
        var enumSet = s.Board?["enum"]?.GetValue<string>() ?? field;
        // Columns follow the enum's order. A row whose field matches no enum value appears in no
        // column.
        return [.. (layout.Enums.GetValueOrDefault(enumSet) ?? [])
            .Select(v => (Col: v, Rows: rows.Where(r => KitCalc.Str(r, field) == v.Value).ToList()))];
    }

    public static readonly IComparer<string> Order = Comparer<string>.Create((a, b) =>
    {
        // Blank strings sort after everything else, and two blanks compare equal. So ["", "b",
        // "a"] orders as a, b, "" whichever direction the comparer is used in.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return string.IsNullOrEmpty(a) == string.IsNullOrEmpty(b) ? 0 : !string.IsNullOrEmpty(a) ? -1 : 1;
        // When both sides parse as invariant numbers they compare by value, so "9" sorts before
        // "10", which ordinal order would reverse.
        if (double.TryParse(a, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var na) &&
            double.TryParse(b, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var nb)) return na.CompareTo(nb);
        // actual clock times order by the clock, not alphabetically
        if (a.Length is <= 5 && b.Length is <= 5 && Minutes(a) is var ma && ma >= 0 && Minutes(b) is var mb && mb >= 0)
            return ma.CompareTo(mb);
        // Anything neither numeric nor a pair of clock times falls back to ordinal order, which is
        // culture-independent and stable.
        return string.CompareOrdinal(a, b);
    });
}
