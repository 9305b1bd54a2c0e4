/*
 * Turns a JSON layout element into a tree of kit records (sections, columns, form fields, filters,
 * KPIs, blocks and write rules) that a page can render. Parse is the entry point. It walks the
 * top-level enums, icons, sections, nav and helpers properties and builds each part through small
 * static readers. Those readers return null, an empty list or a default when a property is missing
 * or has the wrong JSON kind, instead of throwing. Sub-objects kept as raw JSON are re-parsed into
 * separate JsonNode trees, so they do not depend on the JsonDocument behind the input element.
 * After parsing, Biz and EnumValue look things up in the parsed nav, sections and enums.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Telronex.Core.Kits;

// The schema-driven UI layout of a kit, parsed from the "layout" record.
// The backend hands the page ordinary data; this hands it the page.
public sealed record KitLayout(
    int Schema,
    string Kit,
    string Currency,
    string? Locale,
    IReadOnlyList<KitNavGroup> Nav,
    IReadOnlyDictionary<string, string> Icons,
    IReadOnlyDictionary<string, IReadOnlyList<KitEnumValue>> Enums,
    IReadOnlyDictionary<string, KitSection> Sections)
{
    /// <summary>
    /// Parse fills this from the top-level "helpers" object. A record built without setting it
    /// keeps an empty dictionary rather than null.
    /// </summary>
    public IReadOnlyDictionary<string, string> Helpers { get; init; } = new Dictionary<string, string>();

    // Business sections in nav order.
    public IEnumerable<KitSection> Biz =>
        Nav.Where(g => g.Group == "biz").SelectMany(g => g.Sections).Select(id => Sections.GetValueOrDefault(id)).OfType<KitSection>();

    // The enum value's entry (bucket and what a value is called), as the layout maps it.
    public KitEnumValue? EnumValue(string? @enum, string? value) =>
        @enum is not null && value is not null && Enums.TryGetValue(@enum, out var list)
            ? list.FirstOrDefault(v => v.Value == value)
            : null;

    /// <summary>
    /// Strings come back as their value and numbers as their raw JSON text, so 3 gives "3" and 2.5
    /// gives "2.5". Any other kind, a missing property or a non-object receiver gives null. The
    /// numeric readers parse this text, so a value written as 3 or as "3" reads the same.
    /// </summary>
    static string? S(JsonElement o, string n) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(n, out var p)
        ? p.ValueKind switch { JsonValueKind.String => p.GetString(), JsonValueKind.Number => p.ToString(), _ => null }
        : null;
    /// <summary>
    /// Only the JSON literal true counts. The string "true", the number 1 and a missing property
    /// all read as false, so every flag read this way defaults to off.
    /// </summary>
    static bool B(JsonElement o, string n) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.True;
    /// <summary>
    /// A missing or non-array property gives an empty list, so callers can chain Select and Where
    /// without null checks.
    /// </summary>
    static List<JsonElement> A(JsonElement o, string n) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.Array
        ? p.EnumerateArray().ToList() : [];
    /// <summary>
    /// Copies the object by re-parsing its raw text into a new, mutable JsonObject. A property that
    /// is not an object gives null.
    /// </summary>
    static JsonObject? O(JsonElement o, string n) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.Object
        ? (JsonObject)JsonNode.Parse(p.GetRawText())! : null;

    /// <summary>
    /// Key and label default to "", type to "text", and priority to 1 when it is absent or not a
    /// whole number. For example, priority 2.5 reads as "2.5", fails int parsing and becomes 1.
    /// </summary>
    static KitColumn Column(JsonElement c)
    {
        // Collection and field come from column.ref. Both stay null when ref is missing or not an
        // object, and RefKey then gives "id".
        var (rc, rf) = Ref(c);
        return new KitColumn(S(c, "key") ?? "", S(c, "label_key") ?? "", S(c, "type") ?? "text", S(c, "enum"), rc, rf,
            int.TryParse(S(c, "priority"), out var pr) ? pr : 1, RefKey(c))
        { Expr = S(c, "expr"), Dec = Int(c, "dec"), Format = S(c, "format"), Tone = S(c, "tone") };
    }
    /// <summary>
    /// Several properties accept two spellings: "k" is read before "key", "req" or "required" both
    /// set required, and "enum" is read before "options". Cols calls Field on each "cols" entry, so
    /// fields can nest to any depth.
    /// </summary>
    static KitFormField Field(JsonElement f)
    {
        var (rc, rf) = Ref(f);
        // For example, {"k":"qty","type":"number","required":true,"min":0} gives key "qty", type
        // "number", required true and Min 0. Store defaults the other way from B: it stays true
        // unless "store" is the literal false. Min is read only from a JSON number.
        return new KitFormField(
            S(f, "k") ?? S(f, "key") ?? "", S(f, "label_key") ?? "", S(f, "type") ?? "text",
            B(f, "req") || B(f, "required"), S(f, "enum") ?? S(f, "options"), rc, rf, RefKey(f))
        {
            Store = !f.TryGetProperty("store", out var st) || st.ValueKind != JsonValueKind.False,
            Where = f.TryGetProperty("ref", out var rw) && rw.ValueKind == JsonValueKind.Object ? S(rw, "where") : null,
            Value = S(f, "value"), None = B(f, "none"), OnChange = O(f, "on_change"),
            OptionsExpr = S(f, "options_expr"), CreateOnly = B(f, "create_only"),
            ReadonlyWhen = S(f, "readonly_when"), LineCheck = S(f, "line_check"),
            LineMsgKey = S(f, "line_msg_key"), LineSilent = B(f, "line_silent"),
            Min = f.TryGetProperty("min", out var mn) && mn.ValueKind == JsonValueKind.Number ? mn.GetDouble() : null,
            Cols = A(f, "cols").Select(Field).ToList(),
        };
    }

    // on_create/on_save/validate/effects/workflow/on_delete/tools — the mutation layout.
    static JsonArray? JA(JsonElement o, string n) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.Array
        ? (JsonArray)JsonNode.Parse(p.GetRawText())! : null;
    /// <summary>
    /// Hook objects and rule arrays are kept as JSON copies. InsertTop is true only when insert is
    /// exactly "top". Ask maps each workflow step id, and each tool id prefixed with "tool:", to
    /// the fields to prompt for. Entries with no id or an empty ask list are dropped. ToDictionary
    /// throws on a repeated key, for example two asking steps with the same id, or a step id
    /// "tool:x" next to a tool with id "x".
    /// </summary>
    static KitWrites Writes(JsonElement s) => new(O(s, "on_create"), O(s, "on_save"), JA(s, "validate"), JA(s, "effects"), JA(s, "workflow"), JA(s, "on_delete"), S(s, "delete_when"))
    {
        InsertTop = S(s, "insert") == "top",
        DeleteMsgKey = S(s, "delete_msg_key"), DeleteMsgVars = O(s, "delete_msg_vars"),
        // ask per workflow step and per tool ("tool:" + id)
        Ask = A(s, "workflow").Select(w => (Value: S(w, "id"), Ask: A(w, "ask")))
            .Concat(A(s, "tools").Select(w => (Value: S(w, "id") is { } i ? "tool:" + i : null!, Ask: A(w, "ask"))))
            .Where(x => x.Value is not null && x.Ask.Count > 0)
            .ToDictionary(x => x.Value!, x => (IReadOnlyList<KitFormField>)x.Ask.Select(Field).ToList())
    };

    // section.sort → (column, descending), or none — reads stay data.
    static (string? Field, bool Desc) Sort(JsonElement s)
    {
        // A missing or non-object sort gives no sort field. Any dir other than "desc", including a
        // missing one, means ascending.
        if (!s.TryGetProperty("sort", out var so) || so.ValueKind != JsonValueKind.Object) return (null, false);
        return (S(so, "field"), S(so, "dir") == "desc");
    }

    // column.ref → (collection, field).
    static (string? C, string? F) Ref(JsonElement c) => c.TryGetProperty("ref", out var r) && r.ValueKind == JsonValueKind.Object
        ? (S(r, "collection"), S(r, "field")) : (null, null);

    /// <summary>
    /// A variable given as a plain string becomes (text, null, null). An object with expr becomes
    /// (expr, format, dec), so {"expr":"total","dec":2} gives ("total", null, 2). Variables of any
    /// other shape, and objects without expr, are dropped.
    /// </summary>
    static KitText? Text(JsonElement o, string n)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(n, out var p) || p.ValueKind != JsonValueKind.Object) return null;
        // The ordinal comparer makes variable names match case-sensitively.
        var vars = new Dictionary<string, (string? A, string? B, int? C)>(StringComparer.Ordinal);
        if (p.TryGetProperty("vars", out var vs) && vs.ValueKind == JsonValueKind.Object)
            foreach (var v in vs.EnumerateObject())
            {
                if (v.Value.ValueKind == JsonValueKind.String) vars[v.Name] = (v.Value.GetString(), null, null);
                else if (S(v.Value, "expr") is { } ex)
                    vars[v.Name] = (ex, S(v.Value, "format"), int.TryParse(S(v.Value, "dec"), out var dc) ? dc : null);
            }
        // A missing label_key still yields a KitText, with label "".
        return new KitText(S(p, "label_key") ?? "", vars);
    }

    /// <summary>
    /// Integers written as numbers or numeric strings both parse. A decimal such as 2.0 reads as
    /// "2.0" and gives null.
    /// </summary>
    static int? Int(JsonElement o, string n) => int.TryParse(S(o, n), out var v) ? v : null;

    // column.ref key — the join's right side: "id" unless column.ref.key names another.
    static string RefKey(JsonElement c) => c.TryGetProperty("ref", out var r) && r.ValueKind == JsonValueKind.Object
        ? S(r, "key") ?? "id" : "id";

    /// <summary>
    /// Each top-level part is read on its own, and a missing or mistyped part becomes empty. An
    /// empty object therefore parses to schema 1, kit "", currency "EUR" and no sections.
    /// </summary>
    public static KitLayout Parse(JsonElement e)
    {
        var enums = new Dictionary<string, IReadOnlyList<KitEnumValue>>(StringComparer.Ordinal);
        // An enum whose value is not an array maps to an empty list. Each item takes its value
        // from "v" before "value".
        if (e.TryGetProperty("enums", out var ev) && ev.ValueKind == JsonValueKind.Object)
            foreach (var en in ev.EnumerateObject())
                enums[en.Name] = en.Value.ValueKind == JsonValueKind.Array
                    ? en.Value.EnumerateArray().Select(v => new KitEnumValue(S(v, "v") ?? S(v, "value") ?? "", S(v, "label_key") ?? "", S(v, "color"))).ToList()
                    : [];
        var icons = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only string values are kept, here and for helpers below; other kinds are skipped without
        // error.
        if (e.TryGetProperty("icons", out var io) && io.ValueKind == JsonValueKind.Object)
            foreach (var ic in io.EnumerateObject()) if (ic.Value.ValueKind == JsonValueKind.String) icons[ic.Name] = ic.Value.GetString()!;
        // Each section's property name becomes its key here and also the id passed to KitSection.
        var sections = new Dictionary<string, KitSection>(StringComparer.Ordinal);
        if (e.TryGetProperty("sections", out var so) && so.ValueKind == JsonValueKind.Object)
            foreach (var se in so.EnumerateObject())
            {
                var j = se.Value;
                var (ss, sd) = Sort(j);
                // Columns are split on card_only: flagged columns go only to CardOnly, all others
                // to Columns. Type defaults to "list" and the id field to "id". Create, Delete and
                // Edit stay true unless set to the literal false. Links with an empty section are
                // dropped.
                sections[se.Name] = new KitSection(se.Name, S(j, "type") ?? "list", S(j, "collection"), S(j, "id") ?? "id", ss, sd,
                    A(j, "columns").Where(c => !B(c, "card_only")).Select(Column).ToList(), A(j, "form").Select(Field).ToList(),
                    A(j, "filters").Select(f =>
                    {
                        // Chips come only from object entries in values. A chip's sort is set only
                        // when sort.field exists, and it is descending only for a literal true
                        // desc.
                        var chips = A(f, "values").Where(v => v.ValueKind == JsonValueKind.Object)
                            .Select(v => new KitChip(S(v, "value") ?? "", S(v, "label_key"), O(v, "where"))
                            { Count = B(v, "count"), CountExpr = S(v, "count_expr"), LabelExpr = S(v, "label_expr"), Sort = v.TryGetProperty("sort", out var cs) && cs.ValueKind == JsonValueKind.Object && S(cs, "field") is { } sf ? (sf, B(cs, "desc")) : null }).ToList();
                        // Values keeps every entry. Object entries contribute their value or "",
                        // and scalar entries their string or raw number text, so ["a", 1] gives
                        // "a" and "1".
                        return new KitFilter(S(f, "field") ?? "", S(f, "enum"), A(f, "values").Select(v => v.ValueKind == JsonValueKind.Object ? S(v, "value") ?? "" : v.ToString()).ToList(), B(f, "all"))
                        { Chips = chips, ValuesExpr = S(f, "values_expr") };
                    }).ToList(),
                    A(j, "search").Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!).ToList(),
                    A(j, "actions").Select(a => new KitRowAction(S(a, "kind") ?? S(a, "type") ?? "", S(a, "field") ?? "")).ToList(),
                    A(j, "derived").Select(d => new KitDerive(S(d, "key") ?? "", S(d, "derive") ?? "", S(d, "from"), S(d, "match"), S(d, "field"), S(d, "by"))
                    { Where = O(d, "where"), Period = S(d, "period"), PeriodField = S(d, "period_field"), Expr = S(d, "expr") }).ToList(),
                    O(j, "board"), O(j, "calendar"), O(j, "cards"),
                    A(j, "kpis").Select(k =>
                    {
                        // A missing value leaves a default JsonElement of kind Undefined. S and O
                        // check for an object first, so the KPI falls back to collection "" and op
                        // "count" without throwing.
                        var v = k.TryGetProperty("value", out var vv) ? vv : default;
                        return new KitKpi(S(k, "label_key") ?? "", S(k, "icon"), S(v, "collection") ?? "", S(v, "op") ?? "count", S(v, "field"), O(v, "where"), S(v, "period"), S(v, "period_field"), S(k, "format"))
                        { Expr = S(v, "expr"), Dec = Int(k, "dec"), Sub = Text(k, "sub") };
                    }).ToList(),
                    A(j, "blocks").Select(bl =>
                    {
                        // Blocks use the same sort reader as sections. The limit defaults to 5
                        // when it is missing or not an integer, and only string entries of fields
                        // are kept.
                        var (bs, bd) = Sort(bl);
                        return new KitBlock(S(bl, "label_key") ?? "", S(bl, "collection") ?? "", O(bl, "where"), bs, bd,
                            int.TryParse(S(bl, "limit"), out var bl2) ? bl2 : 5,
                            A(bl, "fields").Where(f => f.ValueKind == JsonValueKind.String).Select(f => f.GetString()!).ToList())
                        { Period = S(bl, "period"), PeriodField = S(bl, "period_field"), Count = B(bl, "count"), CountExpr = S(bl, "count_expr"), Title = Text(bl, "title"), RowsEach = S(bl, "rows_each") };
                    }).ToList()
                ) { Create = !j.TryGetProperty("create", out var gcr) || gcr.ValueKind != JsonValueKind.False, Delete = !j.TryGetProperty("delete", out var gdl) || gdl.ValueKind != JsonValueKind.False,
                    Defaults = O(j, "defaults"), Where = O(j, "where"),
                    Toasts = j.TryGetProperty("toasts", out var to) && to.ValueKind == JsonValueKind.Object ? JsonNode.Parse(to.GetRawText()) as JsonObject : null,
                    Group = j.TryGetProperty("group", out var gp) && gp.ValueKind == JsonValueKind.Object ? JsonNode.Parse(gp.GetRawText()) as JsonObject : null,
                    Writes = Writes(j),
                    Links = A(j, "links").Select(k => new KitLink(S(k, "section") ?? "", S(k, "label_key") ?? "") { Count = S(k, "count") }).Where(k => k.Section.Length > 0).ToList(),
                    Summary = Text(j, "summary"),
                    Edit = !j.TryGetProperty("edit", out var ge) || ge.ValueKind != JsonValueKind.False,
                    FilterDefault = S(j, "filter_default"), Object = S(j, "object"), Subtitle = Text(j, "subtitle"),
                    Banner = Text(j, "banner"), Note = Text(j, "note"), RowsEach = S(j, "rows_each"),
                    CardOnly = A(j, "columns").Where(c => B(c, "card_only")).Select(Column).ToList(),
                    WidgetsView = j.TryGetProperty("widgets_view", out var wv) && wv.ValueKind == JsonValueKind.Object ? (S(wv, "label_key") ?? "", S(wv, "list_key") ?? "") : null,
                    Badge = S(j, "badge"), ChipCounts = B(j, "chip_counts"), Widgets = JA(j, "widgets"), EditWhen = S(j, "edit_when"), Tools = JA(j, "tools") };
            }
        // A group without a "group" value becomes "biz", the group Biz reads, so its sections
        // count as business sections. Non-string section ids are skipped.
        var nav = A(e, "nav").Select(g => new KitNavGroup(S(g, "group") ?? "biz", S(g, "label_key") ?? "",
            A(g, "sections").Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!).ToList())).ToList();
        var helpers = new Dictionary<string, string>(StringComparer.Ordinal);
        if (e.TryGetProperty("helpers", out var he) && he.ValueKind == JsonValueKind.Object)
            foreach (var hp in he.EnumerateObject()) if (hp.Value.ValueKind == JsonValueKind.String) helpers[hp.Name] = hp.Value.GetString()!;
        // Helpers is not a constructor parameter, so it is set through its init accessor after
        // construction.
        return new KitLayout(int.TryParse(S(e, "schema"), out var sc) ? sc : 1, S(e, "kit") ?? "", S(e, "currency") ?? "EUR", S(e, "locale"), nav, icons, enums, sections) { Helpers = helpers };
    }
}
