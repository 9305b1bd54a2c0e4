using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Telronex.Core.Kits;

/// <summary>Kit add/edit/delete and workflow steps (kit.md §5-§8). Pure: returns a KitWriteResult with the
/// touched collections; the caller owns the state (and, at the server tier, the buffer). Validation is
/// the final check (kit.md §8.3): a refused save does nothing at all.</summary>
public static partial class KitWrite
{
    /// <summary>
    /// The leading control character keeps the marker apart from ordinary text. Set removes a key,
    /// and Changed leaves it out, only when a result is exactly this string.
    /// </summary>
    internal const string Absent = "\u0001absent";

    /// <summary>A record built from the kit's defaults (§5.1); an `expr` default is evaluated with the
    /// passed view bound as $view (an empty object when none is given).</summary>
    public static JsonObject NewRecord(KitSection s, KitState state, DateTime now,
        JsonObject? view = null)
    {
        var rec = new JsonObject();
        // $view is always bound, as an empty object when no view is given.
        var bindings = new Dictionary<string, JsonNode?>{["view"] = view ?? new JsonObject()};
        foreach (var (key, def) in s.Defaults ?? new JsonObject())
        {
            if (def is JsonObject d && d["expr"] is { } expr)
                Set(rec, key, KitExpr.Eval(expr.ToString(), Ctx(state, now, rec, null, bindings))?.DeepClone());
            else
                Set(rec, key, def?.DeepClone());
        }
        return rec;
    }

    /// <summary>The on_change fields (§5.5) after a field's input changed: each named field's value is
    /// recomputed from everything entered so far (`form`), per the kit's `.expr` rules; a result equal to
    /// $absent clears that field. Name a non-form record field to change it directly (the part's passes).
    /// Return a (possibly empty) object: the host replaces every field it sent.</summary>
    public static JsonObject Changed(KitFormField f, KitState state, JsonObject form, JsonNode? record, DateTime now)
    {
        // $record is the stored record with the form's input laid over it, so expressions see
        // unsaved edits. The stored record itself is bound as $old.
        var rec = record?.DeepClone() as JsonObject ?? new JsonObject();
        foreach (var (k, v) in form) rec[k] = v?.DeepClone();
        // $form gets its own copy, so expressions can't change the caller's form.
        var bindings = new Dictionary<string, JsonNode?> { ["form"] = form.DeepClone() };
        var all = new JsonObject();
        foreach (var (key, expr) in f.OnChange ?? new JsonObject())
        {
            if (expr?.ToString() is not { } e) continue;
            var v = KitExpr.Eval(e, Ctx(state, now, rec, record as JsonObject, bindings));
            // Store every result except a string equal to Absent. Numbers, objects and a null
            // result are all kept; a null is stored as null.
            if (v is not JsonValue jv || jv.TryGetValue(out string? s) == false || s != Absent) all[key] = v?.DeepClone();
        }
        return all;
    }

    /// <summary>A workflow step's open (§7.5, "open"): its form and values for `step` on the record, or
    /// null where the step doesn't open (none, an unfilled scan, a refusing when: the caller's no-op,
    /// quietly or with its toast; actions.md §4.8 part 2, kinds.refuses.md §4). The caller's form.start then
    /// begins the walk (with the ask kit).</summary>
    public static (string Form, JsonObject Values)? Open(
        KitSection s, KitState state, JsonNode? record, string step, DateTime now)
    {
        var w = (s.Writes.Workflow ?? [])
            .OfType<JsonObject>().FirstOrDefault(x => x["id"]?.ToString() == step);
        // A step without open.section doesn't open, whatever its checks say.
        if (w?["open"] is not JsonObject o || o["section"]?.ToString() is not { Length: > 0 } form) return null;
        if (OpenRefused(s, state, record, step, now) is not null) return null;
        var vals = new JsonObject();
        foreach (var (key, e) in o["values"] as JsonObject ?? [])
            Set(vals, key, Value(e, Ctx(state, now, record, null)));
        return (form, vals);
    }

    /// <summary>A record in a kit form (§5.3/§7.2: an add or a step open): the passed record (wizard steps
    /// keep the one being walked) or the kit's defaults as the catalog tool opens (§5.1), with every declared
    /// form field that has a `value` rule taking that value at once (§5.5.4), on top.</summary>
    public static JsonObject FormStart(KitSection s, KitState state, JsonNode? record, DateTime now, JsonObject? view = null)
    {
        var rec = record?.DeepClone() as JsonObject ?? NewRecord(s, state, now, view);
        // value rules are applied after the defaults or the passed record, and override them.
        foreach (var f in s.Form.Where(f => f.Value is not null))
            rec[f.Key] = KitExpr.Eval(f.Value!, Ctx(state, now, rec, null))?.DeepClone();
        return rec;
    }

    /// <summary>A choice field's options (value, label) pairs from one source: an options expression, a
    /// collection (`RefCollection`, the field's `RefKey`), or the layout's enum values. A skip option comes
    /// first when the field allows none.</summary>
    public static List<(string Value, string Label)> Choices(
        KitFormField f, KitLayout layout, KitFormat fmt, KitState state, JsonNode? record, DateTime now)
    {
        var options = new List<(string Value, string Label)>();
        // The skip option has the empty value and always comes first.
        if (f.None) options.Add(("", "—"));
        if (f.OptionsExpr is { } exprKey)
        {
            // A pair [value, label] gives both. A one-element array or a scalar is used as its own
            // label: ["a","Alpha"] gives ("a","Alpha") and "b" gives ("b","b").
            options.AddRange((KitExpr.Eval(exprKey, Ctx(state, now, record, null)) as JsonArray ?? [])
                .Select(o => o is JsonArray p ? (p[0]?.ToString() ?? "", p.Count > 1 ? p[1]?.ToString() ?? "" : p[0]?.ToString() ?? "") : (o?.ToString() ?? "", o?.ToString() ?? "")));
        }
        else if (f.Type == "ref" || f.RefCollection is not null)
        {
            options.AddRange(Options(f, state, record, now).Select(o =>
                (KitCalc.Str(o, f.RefKey) ?? "", KitCalc.Str(o, f.RefField ?? "name") ?? KitCalc.Str(o, f.RefKey) ?? "")));
        }
        else if (f.Enum is not null && layout.Enums.TryGetValue(f.Enum, out var vals))
        {
            options.AddRange(vals.Select(v => (v.Value, fmt.Word(v.LabelKey))));
        }
        return options;
    }

    /// <summary>Whether a record form field renders read-only: its `readonly_when` holds (§5.3).</summary>
    public static bool ReadOnly(KitFormField f, KitState state, JsonNode? record, DateTime now)
        => record is not null && f.ReadonlyWhen is { } expr && KitExpr.Truthy(KitExpr.Eval(expr, Ctx(state, now, record, null)));

    /// <summary>Whether starting a step's form is refused on that record: null where the step doesn't open
    /// (no open, unfilled scan), a refusal the caller plays with its toast (and the step's marks, §8.1).</summary>
    public static KitWriteResult? OpenRefused(KitSection s, KitState state, JsonNode? record, string step, DateTime now)
    {
        var w = (s.Writes.Workflow ?? [])
            .OfType<JsonObject>().FirstOrDefault(x => x["id"]?.ToString() == step);
        if (w?["open"] is not JsonObject || record is not JsonObject rec) return null;
        // The record is passed as both $record and $old, and $step is bound for the checks.
        return Check(w["validate"] as JsonArray, state, now, rec, rec,
            new Dictionary<string, JsonNode?> { ["step"] = JsonValue.Create(step) });
    }

    /// <summary>An ask (actions.md §4.8 part 2): a form's expr-valued fields as the fresh extra fields
    /// (keys without expr keep what's already there, so a step's values survive being asked through).</summary>
    public static JsonObject AskStart(IReadOnlyList<KitFormField> ask, KitState state, JsonNode? record, DateTime now)
    {
        var ctxv = new JsonObject();
        foreach (var f in ask.Where(f => f.Value is not null))
            ctxv[f.Key] = KitExpr.Eval(f.Value!, Ctx(state, now, record, null))?.DeepClone();
        return ctxv;
    }

    /// <summary>The rows a choice field offers: the field's ref collection, filtered by its where
    /// expression with each row bound as the item (kit.md §5.6); none without a ref collection.</summary>
    public static List<JsonNode?> Options(KitFormField f, KitState state, JsonNode? record, DateTime now)
        => f.RefCollection is not null
            ? [.. state.Of(f.RefCollection).OfType<JsonNode>()
                .Where(o => f.Where is null || KitExpr.Truthy(KitExpr.Eval(f.Where, new KitExprContext(state, now,
                    record, state.Helpers) { It = o })))]
            : [];

    /// <summary>Run a save (kit.md §8.1): the values merged into the record (add mode seeds the kit's
    /// defaults first, §5.1), on save, effects into the state. Refusals leave the state untouched.</summary>
    public static KitWriteResult Save(KitSection s, KitState state, string? id, IReadOnlyDictionary<string, JsonNode?> values, DateTime now, JsonObject? view = null)
    {
        if (s.Object is { } objName)
        {
            var ok = SaveObject(s, objName, state, values, now);
            // An object save always uses the "edit" toast, even when the object is new.
            return ok.Ok ? ok with { Toast = ToastText(s.Toasts?["edit"] as JsonObject, state, now, ok.Record ?? new JsonObject(), null, new()) } : ok;
        }
        if (s.Collection is null) return KitWriteResult.Refused("kitd.save_err");
        var list = state.Of(s.Collection);
        // An id that isn't in the list gives -1, so the save runs as an add. It seeds defaults,
        // runs on_create, and keeps the passed id at 183 unless the values supply one.
        int at = id is null ? -1 : IndexOf(list, s.IdField, id);
        // old is cloned on its own, separate from rec, so merging input and running on_save never
        // changes what read-only fields and $old see.
        JsonObject? old = at >= 0 ? list[at]!.DeepClone().AsObject() : null;
        var rec = old?.DeepClone().AsObject() ?? NewRecord(s, state, now, view);
        // form holds the form's full input (stored or not, empty strings as typed, as its checks see it)
        var form = new JsonObject();
        var computed = s.Form.Where(f => !f.Store).Select(f => f.Key).ToHashSet();
        foreach (var (k, v) in values)
        {
            // Only string values are trimmed (" 12 " becomes "12"). Other JSON values pass through
            // as sent.
            var nv = v is JsonValue t && t.TryGetValue(out string? ss) ? JsonValue.Create(ss.Trim()) : v;
            form[k] = nv?.DeepClone();
            // Non-stored fields reach $form only. They never land on the record.
            if (!computed.Contains(k)) rec[k] = nv?.DeepClone();
        }
        // read-only fields (kit.md §5.3): a rendered-with-value field never takes input, edit or add
        foreach (var f in s.Form.Where(f => old is not null && ReadOnly(f, state, old!, now)))
        {
            // A read-only field missing from the stored record is removed again, so input can't
            // create it either.
            if (old!.TryGetPropertyValue(f.Key, out var keep)) rec[f.Key] = keep?.DeepClone();
            else rec.Remove(f.Key);
        }
        // line checks (kit.md §5.3): each line satisfying the check, or say its way why not
        foreach (var f in s.Form.Where(f => f.LineCheck is not null && rec[f.Key] is JsonArray))
        {
            var lines = (JsonArray)rec[f.Key]!;
            for (int i = 0; i < lines.Count; i++)
            {
                var where = new Dictionary<string, JsonNode?>
                {
                    ["line"] = lines[i]?.DeepClone(), ["index"] = JsonValue.Create(i), ["form"] = form
                };
                if (!KitExpr.Truthy(KitExpr.Eval(f.LineCheck!, Ctx(state, now, rec, old, where))))
                    return f.LineSilent
                        ? KitWriteResult.Refused("") with { Marked = new HashSet<string> { f.Key } }
                        : KitWriteResult.Refused(f.LineMsgKey ?? "kitd.invalid");
            }
        }
        // The id is filled after the merge, so input may supply one. Otherwise the passed id is
        // used, or a new one prefixed by the id field's name unless that name is "id". For IdField
        // "code" this gives "code" plus 12 hex digits.
        if ((KitCalc.Str(rec, s.IdField) ?? "").Length <= 0) rec[s.IdField] = id ?? NewId(s.IdField == "id" ? "" : s.IdField);
        var extra = new Dictionary<string, JsonNode?> { ["form"] = form };
        // on_create runs only on add, and before on_save. Both run before the checks, so the
        // checks see computed fields.
        if (old is null) Apply(s.Writes.OnCreate, state, now, rec, old, extra);
        Apply(s.Writes.OnSave, state, now, rec, old, extra);
        // the kit's checks before the step's effects change on-screen numbers (§12.1)
        if (Check(s.Writes.Validate, state, now, rec, old, extra) is { } refused)
            return WithFormMarks(refused, s, form, rec);
        var res = Commit(s, state, now, rec, old, at, null, extra);
        return res.Ok ? res with { Toast = ToastText(s.Toasts?[old is null ? "new" : "edit"] as JsonObject, state, now, rec, old, extra) } : res;
    }

    /// <summary>Save an object kit's whole object (kit.md §8.1, object mode): on top of the stored object
    /// when the name is already there, else on an empty one; its keys fold; checks pass; effects commit.</summary>
    private static KitWriteResult SaveObject(KitSection s, string name, KitState state, IReadOnlyDictionary<string, JsonNode?> values, DateTime now)
    {
        // Object mode has no on_create. A missing object starts as an empty one and is treated
        // like an edit.
        var old = state.Objects.TryGetValue(name, out var cur)
            ? (JsonObject)cur.DeepClone() : new JsonObject();
        var rec = (JsonObject)old.DeepClone();
        var form = new JsonObject();
        var computed = s.Form.Where(f => !f.Store).Select(f => f.Key).ToHashSet();
        foreach (var (k, v) in values)
        {
            var nv = v is JsonValue t && t.TryGetValue(out string? ss) ? JsonValue.Create(ss.Trim()) : v;
            form[k] = nv?.DeepClone();
            if (!computed.Contains(k)) rec[k] = nv?.DeepClone();
        }
        var extra = new Dictionary<string, JsonNode?> { ["form"] = form };
        Apply(s.Writes.OnSave, state, now, rec, old, extra);
        if (Check(s.Writes.Validate, state, now, rec, old, extra) is { } refused)
            return WithFormMarks(refused, s, form, rec);
        // The object is stored before its effects run, so effect expressions reading state see the
        // new value.
        state.Objects[name] = rec;
        var set = new HashSet<string> { name };
        Effects(s.Writes.Effects, state, now, rec, old, set, extra);
        return new KitWriteResult(true, null, set, rec);
    }

    /// <summary>The workflow steps that run on the form (§8.2, "steps"): declared, whose `when` still holds
    /// (the dynamic rule: a step that's off contributes nothing, its items none; actions.md §4.8 part 2: steps
    /// kinds.empty_skip), so a modal open, the complete group and the ask only show what will happen.</summary>
    public static List<JsonObject> Steps(KitSection s, KitState state, JsonNode? record, DateTime now)
        => (s.Writes.Workflow ?? [])
            .OfType<JsonObject>().Where(w => w["item_of"] is null)
            .Where(w => w["when"]?.ToString() is not { } when
                || KitExpr.Truthy(KitExpr.Eval(when, Ctx(state, now, record, null))))
            .ToList();

    /// <summary>The item steps that run for a batch (kit.md §8.4, item_of): every array member the step's
    /// item_when holds for (items may not be objects, kit.md §5.3), in order, each with its label
    /// (item_label expression or the 1-based number).</summary>
    public static List<(JsonObject Step, int Index, string Label)> ItemSteps(KitSection s, KitState state, JsonNode? record, DateTime now)
    {
        var items = new List<(JsonObject Step, int Index, string Label)>();
        foreach (var w in s.Writes.Workflow ?? [])
        {
            if (w is not JsonObject step || step["item_of"]?.ToString() is not { } field
                || record![field] is not JsonArray arr) continue;
            for (int i = 0; i < arr.Count; i++)
            {
                var item = new Dictionary<string, JsonNode?> { ["item"] = arr[i], ["index"] = JsonValue.Create(i) };
                if (step["item_when"]?.ToString() is { } iw && !KitExpr.Truthy(KitExpr.Eval(iw, Ctx(state, now, record, null, item))))
                    continue;
                string label = step["item_label"]?.ToString() is { } le
                    ? KitExpr.Eval(le, Ctx(state, now, record, null, item))?.ToString() ?? "" : (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                items.Add((step, i, label));
            }
        }
        return items;
    }

    /// <summary>Run a workflow step (kit.md §8.2, §8.1): merge, checks, mutations expressions with $form
    /// bound to the values merged in so far, commit. `item` runs on one member of the step's item_of
    /// field (kit.md §8.4): the member is bound to $item/$index and updated in the write in full.</summary>
    public static KitWriteResult Run(KitSection s, KitState state, string id, string step, DateTime now, IReadOnlyDictionary<string, JsonNode?>? asked = null, int? item = null)
    {
        if (s.Collection is null) return KitWriteResult.Refused("kitd.save_err");
        var list = state.Of(s.Collection);
        int at = IndexOf(list, s.IdField, id);
        var w = (s.Writes.Workflow ?? [])
            .OfType<JsonObject>().FirstOrDefault(x => x["id"]?.ToString() == step);
        if (at < 0 || w is null) return KitWriteResult.Refused("kitd.save_err");
        var rec = list[at]!.DeepClone().AsObject();
        // when is checked again at run time, because the state may have changed since the step was
        // offered.
        if (w["when"]?.ToString() is { } when && !KitExpr.Truthy(KitExpr.Eval(when, Ctx(state, now, rec, null))))
            return KitWriteResult.Refused("kitd.save_err");
        var form = new JsonObject();
        foreach (var (k, v) in asked ?? new Dictionary<string, JsonNode?>())
            form[k] = v is JsonValue av && av.TryGetValue(out string? ast) ? JsonValue.Create(ast.Trim()) : v?.DeepClone();
        var extra = new Dictionary<string, JsonNode?>
        {
            ["step"] = JsonValue.Create(step), ["form"] = form
        };
        JsonNode? subItem = null;
        if (w["item_of"]?.ToString() is { } itemField)
        {
            // An item step needs an index inside the current array. Anything else refuses with the
            // generic key.
            if (item is not { } i || rec[itemField] is not JsonArray arr || i < 0 || i >= arr.Count)
                return KitWriteResult.Refused("kitd.save_err");
            subItem = arr[i];
            extra["item"] = subItem?.DeepClone();
            extra["index"] = JsonValue.Create(i);
            if (w["item_when"]?.ToString() is { } iw && !KitExpr.Truthy(KitExpr.Eval(iw, Ctx(state, now, rec, null, extra))))
                return KitWriteResult.Refused("kitd.save_err");
        }
        // Step checks see the stored row as both $record and $old, before any of the step's
        // changes.
        if (Check(w["validate"] as JsonArray, state, now, rec, rec, extra) is { } refused) return refused;
        // Runs after the checks and before set, so toast_before captures values as they were
        // before the step.
        Before(w, state, now, rec, extra);
        // toast_only reports success with nothing touched and nothing committed.
        if (w["toast_only"] is JsonValue tv && tv.TryGetValue(out bool toastOnly) && toastOnly)
            return new KitWriteResult(true, null, [], rec) { Toast = ToastText(w["toast"] as JsonObject, state, now, rec, rec, extra) };
        // Work on a copy so rec stays the untouched row; it is bound as $old for set, on_save,
        // effects and the toast.
        var next = rec.DeepClone().AsObject();
        if (subItem is not null && w["item_of"]?.ToString() is { } iof
            && next[iof] is JsonArray narr && item is { } ii)
        {
            var member = narr[ii];
            foreach (var (ik, iv) in w["item_set"] as JsonObject ?? [])
            {
                var val = Value(iv, Ctx(state, now, next, rec, extra));
                if (member is JsonObject mo) Set(mo, ik, val);
                else if (member is JsonArray ma && int.TryParse(ik, out int ix) && ix >= 0 && ix < ma.Count) ma[ix] = val;
            }
            // Rebind $item to the member after item_set, so set, on_save, effects and the toast
            // see the updated member, not the one the checks saw.
            extra["item"] = narr[ii]?.DeepClone();
        }
        // The step's own set runs before the kit's on_save, so on_save sees what the step set.
        Apply(w["set"] as JsonObject, state, now, next, rec, extra);
        Apply(s.Writes.OnSave, state, now, next, rec, extra);
        var res = Commit(s, state, now, next, rec, at, w["effects"] as JsonArray, extra);
        return res.Ok ? res with { Toast = ToastText(w["toast"] as JsonObject, state, now, next, rec, extra) } : res;
    }

    /// <summary>toast_before (actions.md §4.8 part 2): the step's pre-apply values, outside $form, for its
    /// toast expressions alone (kinds.toast_before.md); nothing unless declared.</summary>
    private static void Before(JsonObject w, KitState state, DateTime now, JsonObject rec, Dictionary<string, JsonNode?> extra)
    {
        if (w["toast_before"] is not JsonObject tb) return;
        var b = new JsonObject();
        foreach (var (key, e) in tb)
            if (e?.ToString() is { } expr) b[key] = KitExpr.Eval(expr, Ctx(state, now, rec, null, extra))?.DeepClone();
        extra["before"] = b;
    }

    /// <summary>The toast lookup with its {vars} expanded (adt.md kinds.toast.md): null when the kit
    /// declares none -- the product's key fallback is the caller's, the wording's to keep anywhere (kinds.readme.md 1.7).</summary>
    private static string? ToastText(JsonObject? t, KitState state, DateTime now, JsonObject rec, JsonObject? old, Dictionary<string, JsonNode?> extra)
    {
        // a toast names its key (adt.md kinds.toast.md); nothing else declared, nothing to say
        if (t?["label_key"]?.ToString() is not { } key) return null;
        var vars = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (k, expr) in t["vars"] as JsonObject ?? [])
            if (expr?.ToString() is { } e)
                vars[k] = KitExpr.Eval(e, Ctx(state, now, rec, old, extra))?.ToString() ?? "";
        return state.Word(key, vars);
    }

    /// <summary>The kit's tools (§8.8) whose `when` holds now (§8.8.3): name and label. The catalog lists exactly these.</summary>
    public static List<JsonObject> Tools(KitSection s, KitState state, DateTime now)
        => [.. (s.Tools ?? []).OfType<JsonObject>()
            .Where(w => w["when"]?.ToString() is not { } k || KitExpr.Truthy(KitExpr.Eval(k, Ctx(state, now, new JsonObject(), null))))];

    /// <summary>Run a tool (§8.8.4): a button click with no record and no open period (§8.8.4a); the
    /// asked fields are $form as asked, the result one touched-collections set (the host saves once).</summary>
    public static KitWriteResult RunTool(KitSection s, KitState state, string tool, DateTime now, IReadOnlyDictionary<string, JsonNode?>? asked = null)
    {
        var w = (s.Tools ?? []).OfType<JsonObject>().FirstOrDefault(x => x["id"]?.ToString() == tool);
        if (w is null) return KitWriteResult.Refused("kitd.save_err");
        var form = new JsonObject();
        foreach (var (k, v) in asked ?? new Dictionary<string, JsonNode?>())
            form[k] = v is JsonValue av && av.TryGetValue(out string? ast) ? JsonValue.Create(ast.Trim()) : v?.DeepClone();
        var extra = new Dictionary<string, JsonNode?> { ["tool"] = JsonValue.Create(tool), ["form"] = form };
        // A tool has no record; $record is empty and $old null. touched starts empty, so only
        // collections the effects write are reported.
        var rec = new JsonObject();
        if (Check(w["validate"] as JsonArray, state, now, rec, null, extra) is { } refused) return refused;
        var touched = new HashSet<string>();
        Before(w, state, now, rec, extra);
        Effects(w["effects"] as JsonArray, state, now, rec, null, touched, extra);
        return new KitWriteResult(true, null, touched, null) { Toast = ToastText(w["toast"] as JsonObject, state, now, rec, null, extra) };
    }

    /// <summary>Whether the catalog's edit mode changes a record on it (kit.md §6.9): editing is off
    /// where the kit declares no edit at all or none where its edit_when says so.</summary>
    public static bool CanEdit(KitSection s, KitState state, JsonNode? record, DateTime now)
        => record is null || (s.Edit && (s.EditWhen is not { } key || KitExpr.Truthy(KitExpr.Eval(key, Ctx(state, now, record, null)))));

    /// <summary>Whether a collection kit's delete control appears (§6.9); object kits have no delete control to appear (§6.6).</summary>
    public static bool CanDelete(KitSection s, KitState state, JsonNode? record, DateTime now)
        => s.Delete && s.Object is null;

    public static KitWriteResult Delete(KitSection s, KitState state, string id, DateTime now)
    {
        if (s.Collection is null || !s.Delete) return KitWriteResult.Refused("kitd.save_err");
        var list = state.Of(s.Collection);
        int at = IndexOf(list, s.IdField, id);
        if (at < 0) return KitWriteResult.Refused("kitd.save_err");
        // This is the live row, not a copy. It is removed before the effects run, and they see it
        // as both $record and $old.
        var rec = list[at]!.AsObject();
        // delete_when refuses before anything is removed.
        if (s.Writes.DeleteWhen is { } key && !KitExpr.Truthy(KitExpr.Eval(key, Ctx(state, now, rec, null))))
            return KitWriteResult.Refused(s.Writes.DeleteMsgKey ?? "kitd.del_no",
                Vars(s.Writes.DeleteMsgVars, Ctx(state, now, rec, null)));
        var touched = new HashSet<string> { s.Collection };
        list.RemoveAt(at);
        Effects(s.Writes.OnDelete, state, now, rec, rec, touched, null);
        return new KitWriteResult(true, null, touched, rec) { Toast = ToastText(s.Toasts?["delete"] as JsonObject, state, now, rec, rec, []) };
    }

    /// <summary>Expand {name} variables in prose (kit.md §5.1's to-buy hints, messages the hosts speak).</summary>
    public static string Fill(string text, IReadOnlyDictionary<string, string> vars)
    {
        // Replacement runs in dictionary order with ordinal matching. Placeholders without a
        // variable stay as written.
        foreach (var (k, v) in vars) text = text.Replace("{" + k + "}", v, StringComparison.Ordinal);
        return text;
    }

    /// <summary>The undo snapshot of every collection and object a write may touch (kit.md §17.3,
    /// actions.md §4.8 part 1: add, save, delete, step or tool), taken before a request and restored
    /// (replacing the buffer as served) when the touched set is refused or failed.</summary>
    public static KitSnapshot Snapshot(KitState state)
        => new(state.Collections.ToDictionary(c => c.Key, c => (JsonArray)c.Value.DeepClone().AsArray()),
            state.Objects.ToDictionary(c => c.Key, c => (JsonObject)c.Value.DeepClone()));

    public static void Restore(KitState state, KitSnapshot snapshot)
    {
        // The snapshot's own arrays and objects go back into state.
        foreach (var (name, arr) in snapshot.Lists) state.Collections[name] = arr;
        // Collections and objects created after the snapshot, for example by an effect's insert or
        // object op, are removed.
        foreach (string name in state.Collections.Keys.Except(snapshot.Lists.Keys).ToList())
            state.Collections.Remove(name);
        foreach (var (name, obj) in snapshot.Objects) state.Objects[name] = obj;
        foreach (string name in state.Objects.Keys.Except(snapshot.Objects.Keys).ToList())
            state.Objects.Remove(name);
    }

    private static KitWriteResult? Check(JsonArray? checks, KitState state, DateTime now, JsonObject rec, JsonObject? old, Dictionary<string, JsonNode?> extra)
    {
        foreach (var c in checks ?? [])
        {
            if (c is not JsonObject ch) continue;
            // The context is built per check, so each check's message vars and fields see the same
            // bindings.
            var ctx = Ctx(state, now, rec, old, extra);
            if (ch["expr"]?.ToString() is not { } key) continue;
            if (KitExpr.Truthy(KitExpr.Eval(key, ctx))) continue;
            // A silent check refuses with an empty message; its fields are still marked.
            return (ch["silent"] is JsonValue sl && sl.TryGetValue(out bool silent) && silent
                ? KitWriteResult.Refused("")
                : KitWriteResult.Refused(ch["msg_key"]?.ToString() ?? "kitd.invalid", Vars(ch["vars"] as JsonObject, ctx)))
                with { Marked = Fields(ch["fields"], ctx) };
        }
        return null;
    }

    /// <summary>The record's form violations (kit.md §13.6): form fields other than checks, multi, items
    /// and html; a required field left blank (§5.3), a required number below its min or unparsable, or a
    /// filled email field that doesn't match the email rule.</summary>
    public static List<string> FormMarks(KitSection s, JsonObject form, JsonObject rec)
    {
        var bad = new List<string>();
        foreach (var f in s.Form.Where(f => f.Type is not ("checks" or "multi" or "items" or "html")))
        {
            // The form's input wins over the record, so a non-stored field is judged on what was
            // typed.
            var v = form.ContainsKey(f.Key) ? form[f.Key] : rec[f.Key];
            string t = v is JsonValue jv ? jv.ToString().Trim()
                : v is null ? "" : v.ToJsonString();
            bool didNotAnswer = f.Required && (t.Length == 0 || (f.Type == "number"
                    && (!double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double n)
                    || n < f.Min.GetValueOrDefault())));
            if (!didNotAnswer && f.Type == "email" && t.Length > 0 && !EmailRx().IsMatch(t)) didNotAnswer = true;
            if (didNotAnswer) bad.Add(f.Key);
        }
        return bad;
    }

    private static KitWriteResult WithFormMarks(KitWriteResult refused, KitSection s, JsonObject form, JsonObject rec)
        => refused with
        {
            Marked = new HashSet<string>(refused.Marked.Union(FormMarks(s, form, rec)), StringComparer.Ordinal)
        };

    private static Dictionary<string, string> Vars(JsonObject? vars, KitExprContext ctx)
    {
        vars ??= new JsonObject();
        // A var whose expression is missing becomes the empty string.
        return vars.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() is { } e ? KitExpr.Eval(e, ctx)?.ToString() ?? "" : "");
    }

    /// <summary>The refused fields a failed check names (kit.md §8.1): the static list, or the value an
    /// `expr` key computes from the rule's record (wizard rules narrow by step through extra bindings or context).</summary>
    private static List<string> Fields(JsonNode? fields, KitExprContext ctx)
    {
        // A string is an expression that must yield an array. Any other result marks no field.
        var arr = fields is JsonValue fv && fv.GetValueKind() == JsonValueKind.String
            ? KitExpr.Eval(fv.ToString(), ctx) as JsonArray : fields as JsonArray;
        return (arr ?? []).Select(x => x?.ToString())
            .OfType<string>().ToList();
    }

    private static KitWriteResult Commit(KitSection s, KitState state, DateTime now, JsonObject rec, JsonObject? old, int at, JsonArray? stepEffects, Dictionary<string, JsonNode?> extra)
    {
        var list = state.Of(s.Collection!);
        // An existing row is replaced in place. A new row goes first or last, as insert_top says.
        if (at >= 0) list[at] = rec;
        else if (s.Writes.InsertTop) list.Insert(0, rec);
        else list.Add(rec);
        // The kit's collection is always reported touched, even when no effect writes elsewhere.
        var touched = new HashSet<string> { s.Collection! };
        // The step's effects run before the kit's own.
        Effects(stepEffects, state, now, rec, old, touched, extra);
        Effects(s.Writes.Effects, state, now, rec, old, touched, extra);
        return new KitWriteResult(true, null, touched, rec);
    }

    /// <summary>on_create / on_save, and a workflow step's "set": expressions by property, record bound
    /// to the row being written ($record).</summary>
    private static void Apply(JsonObject? fields, KitState state, DateTime now, JsonObject rec, JsonObject? old, Dictionary<string, JsonNode?> extra)
    {
        foreach (var (k, v) in fields ?? [])
            Set(rec, k, Value(v, Ctx(state, now, rec, old, extra)));
    }

    /// <summary>A $absent result removes the field rather than storing the word (kit.md §8.2); anything
    /// else is stored as its value.</summary>
    private static void Set(JsonObject o, string k, JsonNode? v)
    {
        if (v is JsonValue jv && jv.TryGetValue(out string? s) && s == Absent) o.Remove(k);
        else o[k] = v;
    }

    /// <summary>A string is an expression and yields its result; anything else is taken as it is (kit.md §8.2).</summary>
    private static JsonNode? Value(JsonNode? v, KitExprContext ctx)
        => v is JsonValue jv && jv.TryGetValue(out string? s) ? KitExpr.Eval(s, ctx)?.DeepClone() : v?.DeepClone();

    /// <summary>Effects (kit.md §8.2): expressions into named collections or, with the object op, into a
    /// named object (project.md §11.9). A read-only collection takes no effect write.</summary>
    private static void Effects(JsonArray? effects, KitState state, DateTime now, JsonObject rec, JsonObject? old, HashSet<string> touched, Dictionary<string, JsonNode?>? extra)
    {
        foreach (var e in effects ?? [])
        {
            if (e is not JsonObject eff) continue;
            var ctx = Ctx(state, now, rec, old, extra);
            if (eff["when"]?.ToString() is { } when && !KitExpr.Truthy(KitExpr.Eval(when, ctx))) continue;
            // An effect without a collection name, the object op included, is skipped, as is one
            // naming a read-only collection.
            if (eff["collection"]?.ToString() is not { Length: > 0 } cname || KitState.ReadOnly(cname)) continue;
            var items = eff["each"]?.ToString() is { } each
                ? KitExpr.Eval(each, ctx) as JsonArray ?? [] : [null];
            for (int n = 0; n < items.Count; n++)
            {
                // Each pass gets its own copy of the bindings, with $old, $item and $index for
                // that member.
                var vars = new Dictionary<string, JsonNode?>(extra ?? [])
                {
                    ["old"] = old, ["item"] = items[n], ["index"] = JsonValue.Create(n)
                };
                // object op (§8.2, project.md §11.9): values expressions into the named object
                if (eff["op"]?.ToString() == "object")
                {
                    if (!state.Objects.TryGetValue(cname, out var obj)) state.Objects[cname] = obj = new JsonObject();
                    var sctx = new KitExprContext(state, now, rec, state.Helpers) { Vars = vars };
                    var pathArr = eff["path"]?.ToString() is { } pe
                        ? KitExpr.Eval(pe, sctx) as JsonArray ?? [] : new JsonArray();
                    var path = pathArr.Select(p => p?.ToString() ?? "").ToList();
                    JsonObject t = obj;
                    for (int i = 0; i < path.Count; i++)
                    {
                        // When a value expression is given, the last path segment is the key that
                        // gets set, so the walk stops one short. Path ["a","b"] with a value sets
                        // obj.a.b; without a value, set applies inside obj.a.b, and missing levels
                        // are created as empty objects.
                        if (i == path.Count - 1 && eff["value"] is not null) break;
                        if (t[path[i]] is not JsonObject nt) t[path[i]] = nt = new JsonObject();
                        t = nt;
                    }
                    // An empty path sets nothing through value; set entries then apply to the
                    // object itself.
                    if (eff["value"]?.ToString() is { } vExpr && path.Count > 0)
                        Set(t, path[^1], Value(JsonValue.Create(vExpr),
                            new KitExprContext(state, now, rec, state.Helpers) { Vars = vars, It = t[path[^1]] }));
                    foreach (var (sk, sv) in eff["set"] as JsonObject ?? [])
                        Set(t, sk, Value(sv,
                            new KitExprContext(state, now, rec, state.Helpers) { Vars = vars, It = t }));
                    touched.Add(cname);
                    continue;
                }
                // Naming a collection that doesn't exist creates it, even when nothing is then
                // written.
                if (!state.Collections.TryGetValue(cname, out var arr)) state.Collections[cname] = arr = [];
                var op = eff["op"]?.ToString() ?? "insert";
                var where = eff["where"]?.ToString();
                // Without a where, every row matches.
                var matches = op is "update" or "delete" or "upsert"
                    ? arr.Where(row => where is null || KitExpr.Truthy(KitExpr.Eval(where,
                        new KitExprContext(state, now, rec, state.Helpers) { Vars = vars, It = row }))).ToList()
                    : [];
                // A delete marks the collection touched even when no row matched.
                if (op is "delete") { foreach (var m in matches) arr.Remove(m); touched.Add(cname); continue; }
                // An upsert with no matching row falls through to the insert branch. An update
                // with no match reaches the continue and leaves the collection unmarked.
                if (op is "update" or "upsert" && matches.Count > 0)
                {
                    foreach (var m in matches.OfType<JsonObject>())
                        foreach (var (sk, sv) in eff["set"] as JsonObject ?? [])
                            Set(m, sk, Value(sv, new KitExprContext(state, now, rec, state.Helpers) { Vars = vars, It = m }));
                }
                else if (op is "insert" or "upsert")
                {
                    var row = new JsonObject();
                    foreach (var (rk, rv) in eff["record"] as JsonObject ?? [])
                        Set(row, rk, Value(rv, new KitExprContext(state, now, rec, state.Helpers) { Vars = vars, It = row }));
                    // Rows get an id unless the effect says id: false. An id the record expression
                    // already set is kept, and the new one has no prefix.
                    if (eff["id"] is not JsonValue idv || idv.TryGetValue(out bool createId) == false || createId)
                        if ((KitCalc.Str(row, "id") ?? "").Length <= 0) row["id"] = NewId("");
                    if (eff["at"]?.ToString() == "top") arr.Insert(0, row); else arr.Add(row);
                }
                else continue;
                touched.Add(cname);
            }
        }
    }

    private static KitExprContext Ctx(KitState state, DateTime now, JsonNode? rec, JsonObject? old,
        Dictionary<string, JsonNode?>? extra = null)
        => new(state, now, rec, state.Helpers)
        {
            Vars = new Dictionary<string, JsonNode?>(extra ?? []) { ["old"] = old }
        };

    private static int IndexOf(JsonArray list, string idField, string id)
        => list.ToList().FindIndex(x => KitCalc.Str(x, idField) == id);

    private static string NewId(string prefix)
        => prefix + Guid.NewGuid().ToString("N")[..12];

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailRx();
}
