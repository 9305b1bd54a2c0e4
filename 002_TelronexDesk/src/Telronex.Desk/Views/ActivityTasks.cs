#pragma warning disable GTK2201
using Adw;
using Gdk;
using GdkPixbuf;
using GLib;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Crm;
using Pango;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Label = Gtk.Label;
using Task = System.Threading.Tasks.Task;
using DateTime = System.DateTime;

namespace Telronex.Desk.Views;

/// <summary>
/// The tasks section: a quick add, the filter pills, the open tasks grouped by due date,
/// folds for done and cancelled ones, and the tasks the assistant was asked to do.
/// </summary>
internal sealed class ActivityTasks : IActivitySection
{
    private static ActivityBText Tx => ActivityBUi.Words;

    private readonly Action<string, string> _openPage;
    private readonly ActivityBSheets _sheets;

    public Widget Widget => _toasts;

    private readonly ToastOverlay _toasts = ToastOverlay.New();
    private readonly Box _holder = ActivityBUi.Holder();
    private readonly ActivityBData _data = new(Services.Api, TelronexApp.Lang);

    /// <summary>
    /// Tasks come from the last LoadAsync. Pill switches and status changes re-render from these
    /// lists without a reload.
    /// </summary>
    private List<JsonObject> _all = [];
    private List<JsonObject> _asked = [];
    /// <summary>
    /// Ids of tasks marked done here. They go to TaskList with every grouping, and SetAsync adds or
    /// removes them.
    /// </summary>
    private readonly HashSet<long> _keep = [];
    private string _pill = "";
    private readonly Box _pills = ActivityBUi.Slot(), _list = Box.New(Orientation.Vertical, 6), _askedBox = ActivityBUi.Slot();

    public ActivityTasks(Action<string, string> openPage)
    {
        _openPage = openPage;
        _sheets = new(Tx, _data);
        _toasts.SetChild(_holder);
    }

    public void Open(string? rest)
    {
        // New stays in this section: the same sheet as a task opened from the worklist,
        // posting into the same list — create differs from edit by absence, not by screen.
        var (id, _, q) = ActivityBUi.Route(rest);
        if (id == "new" || long.TryParse(id, out _))
        {
            // Id 0 makes the sheet create a task. The date, time and lead query values prefill it.
            var eid = id == "new" ? 0 : long.Parse(id, System.Globalization.CultureInfo.InvariantCulture);
            ActivityBUi.Show(_holder, new ActivityBSheet(_toasts, _data, _sheets,
                _sheets.Tasks(q.GetValueOrDefault("date"), q.GetValueOrDefault("time"), q.GetValueOrDefault("lead")), eid,
                () => { Open(null); }, nid => { Open(nid.ToString(System.Globalization.CultureInfo.InvariantCulture)); },
                _openPage).Widget);
            return;
        }
        // An unknown pill key in the query is ignored, and the previous pill stays selected.
        if (q.TryGetValue("f", out var f) && TaskList.Pills.Contains(f)) _pill = f;
        ShowList();
    }

    private void ShowList()
    {
        var (scroll, content) = ActivityBUi.Page();
        ActivityBUi.Show(_holder, scroll);
        content.Append(ActivityBUi.Head("\uF0AE", Tx.W("crm_tasks"), Tx.W("crm_tasks_sub"),
            ActivityBUi.Btn("CSV", "\uF6DD", "ghost", () => ActivityBUi.ExportAsync(_toasts, _data, "tasks"), false)));

        // The quick add sits where the list is used: Enter creates the task and the list reloads.
        var add = Entry.New();
        add.SetPlaceholderText(Tx.W("act.tasks.td_add"));
        add.SetMaxLength(300);
        add.SetHexpand(true);
        add.AddCssClass("ory-b-todo-entry");
        // The entry stays disabled while the post runs, so a repeated Enter cannot create the task
        // twice.
        add.OnActivate += async (_, _) =>
        {
            var title = add.GetText().Trim();
            if (title.Length == 0) return;
            add.SetSensitive(false);
            try
            {
                await _data.CreateAsync("tasks", new JsonObject { ["title"] = title, ["source"] = "manual" });
                // The text is cleared only after a successful create, so a failed title stays in
                // the entry for another try.
                add.SetText("");
                ActivityBUi.Saved(_toasts);
                await LoadAsync();
            }
            catch (ApiException ex) { ActivityBUi.Failed(_toasts, ex); }
            finally { add.SetSensitive(true); add.GrabFocus(); }
        };
        var quick = Box.New(Orientation.Horizontal, 10);
        quick.AddCssClass("ory-b-todo-add");
        var plus = Ui.Fa("\uF067", 14, false); plus.AddCssClass("ory-b-accent");
        quick.Append(plus);
        quick.Append(add);
        content.Append(quick);

        // These three boxes are fields reused by every ShowList. A GTK widget has one parent, so
        // each is detached from the old page before being appended to the new one.
        _pills.Unparent(); _list.Unparent(); _askedBox.Unparent(); // kept from the last page shown
        content.Append(_pills);
        content.Append(_list);
        content.Append(_askedBox);
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // Started before the tasks and awaited before Render, so rows show lead names.
            var leads = _data.LeadsAsync(false); // names in the list, not ids.
            (_all, _asked) = await _data.AllTasksAsync();
            await leads;
            Render();
        }
        catch (ApiException ex) { ActivityBUi.Failed(_toasts, ex); }
    }

    private static string Pill(string k) => k switch
    {
        "suggested" => "🔥 " + Tx.W("act.tasks.p_suggested"),
        "" => Tx.W("act.tasks.p_all"),
        _ => Tx.W("act.tasks.p_" + k)
    };

    private void Render()
    {
        // One timestamp feeds both the counts and the buckets, so a chip's number matches the rows
        // it shows.
        var now = DateTime.Now;
        var counts = TaskList.Counts(_all, now);
        var chips = ActivityBUi.Chips();
        foreach (var k in TaskList.Pills)
            chips.Append(ActivityBUi.Chip($"{Pill(k)} · {counts[k]}", _pill == k, () => { _pill = k; Render(); }));
        ActivityBUi.Put(_pills, chips);

        ActivityBUi.Empty(_list);
        ActivityBUi.Empty(_askedBox);

        // A pill shows a flat list without the grouping, and "suggested" adds a Suggest now
        // button that asks for suggestions instead of waiting for the sweep.
        if (_pill.Length > 0)
        {
            if (_pill == "suggested")
            {
                var bar = Box.New(Orientation.Horizontal, 10);
                bar.SetMarginBottom(6);
                var hint = Ui.Label(Tx.W("act.tasks.sug_hint"), "ory-b-muted", true);
                hint.SetHexpand(true);
                bar.Append(hint);
                // The variable is declared first so the click lambda can capture the button and
                // disable it during the request.
                var go = (Gtk.Button?)null;
                go = ActivityBUi.Btn(Tx.W("act.tasks.sug_now"), "\uF0D0", "primary", () => _ = SuggestAsync(go!), false);
                bar.Append(go);
                _list.Append(bar);
            }
            // _keep is passed here as well as to Group, so a task just marked done is bucketed the
            // same way in both views.
            var shown = _all.Where(t => TaskList.ShownBuckets(t, now, _keep).Contains(_pill)).ToList();
            foreach (var t in shown) _list.Append(Row(t));
            if (shown.Count == 0) _list.Append(ActivityBUi.Empty(Tx.W("act.tasks.p_none")));
            return;
        }

        var g = TaskList.Group(_all, now, _keep);
        if (g.Open == 0) _list.Append(ActivityBUi.Empty(Tx.W("act.tasks.td_empty")));
        Group("td_overdue", g.Overdue);
        Group("td_today", g.Today);
        Group("td_next", g.Next);
        Group("td_nodate", g.NoDate);
        // Done and cancelled tasks are capped at 50 rows each.
        Fold(_list, Tx.W("act.tasks.td_done"), g.Done.Take(50).Select(Row));
        Fold(_list, Tx.W("act.tasks.td_cancelled"), g.Cancelled.Take(50).Select(Row));

        if (_asked.Count > 0)
            Fold(_askedBox, Tx.W("crm_tasks_telronex"), _asked.Select(AskedRow), "\uF544");
    }

    private void Group(string key, List<JsonObject> list)
    {
        if (list.Count == 0) return;
        _list.Append(GroupTitle(Tx.W("act.tasks." + key), list.Count));
        foreach (var t in list) _list.Append(Row(t));
    }

    private static Box GroupTitle(string title, int n)
    {
        var g = Box.New(Orientation.Horizontal, 6);
        g.AddCssClass("ory-b-group");
        g.Append(Ui.Label(title.ToUpper(System.Globalization.CultureInfo.CurrentCulture), "ory-b-group-t", false));
        g.Append(Ui.Label(n.ToString(System.Globalization.CultureInfo.InvariantCulture), "ory-b-muted", false));
        return g;
    }

    /// <summary>A group that opens closed — finished work is an archive, not a worklist.</summary>
    private static void Fold(Box into, string title, IEnumerable<Widget> rows, string? glyph = null)
    {
        var list = rows.ToList();
        if (list.Count == 0) return;
        var body = Box.New(Orientation.Vertical, 6);
        body.SetMarginTop(6);
        foreach (var r in list) body.Append(r);

        var head = Box.New(Orientation.Horizontal, 6);
        if (glyph != null) head.Append(Ui.Fa(glyph, 12, false));
        head.Append(Ui.Label(title.ToUpper(System.Globalization.CultureInfo.CurrentCulture), "ory-b-group-t", false));
        head.Append(Ui.Label(list.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), "ory-b-muted", false));

        var x = Expander.New(null);
        x.SetLabelWidget(head);
        x.SetChild(body);
        x.SetMarginTop(10);
        into.Append(x);
    }

    /// <summary>
    /// A task row: the optional left mark, the main cell as a button that opens the task,
    /// and the optional trailing controls.
    /// </summary>
    private Box RowBox(Widget main, Widget? left, Widget? right, long id)
    {
        var row = Box.New(Orientation.Horizontal, 12);
        row.AddCssClass("ory-b-td");
        if (left != null) row.Append(left);
        var body = Button.New();
        body.SetChild(main);
        body.AddCssClass("ory-b-td-main");
        body.SetHexpand(true);
        body.OnClicked += (_, _) => Open(id.ToString(System.Globalization.CultureInfo.InvariantCulture));
        row.Append(body);
        if (right != null) row.Append(right);
        return row;
    }

    private Widget Row(JsonObject t)
    {
        var id = ActivityBData.Long(t, "id") ?? 0;
        var st = TaskList.Status(t);
        var main = Box.New(Orientation.Vertical, 2);
        var title = Ui.Label(ActivityBData.Str(t, "title"), "ory-b-td-t", true);
        if (st is "done" or "cancelled")
        {
            title.AddCssClass("done");
            // The Pango range 0 to -1 covers the whole title.
            title.SetAttributes(AttrList.FromString("0 -1 strikethrough true"));
        }
        main.Append(title);
        var meta = Meta(t, st);
        // The meta line is added only when at least one pill was appended, so a bare task gets no
        // empty row.
        if (meta.GetFirstChild() != null) main.Append(meta);

        // The open suggestion's controls: not a status you pick — accept or discard.
        if (st == "suggested")
        {
            var mark = Box.New(Orientation.Horizontal, 0);
            mark.AddCssClass("ory-b-check");
            mark.AddCssClass("sug");
            mark.SetValign(Align.Center);
            var choice = Box.New(Orientation.Horizontal, 6);
            choice.SetValign(Align.Center);
            choice.Append(ActivityBUi.Chip("✓ " + Tx.W("act.tasks.p_accept"), true, () => _ = SetAsync(t, "todo")));
            choice.Append(ActivityBUi.Chip(Tx.W("act.tasks.p_discard"), false, () => _ = SetAsync(t, "cancelled")));
            return RowBox(main, mark, choice, id);
        }

        // The marker toggles done, a glyph rather than a dropdown: the common action reads
        // as a checkbox, and the status combo is still there further right for the rest.
        var check = Button.New();
        check.AddCssClass("ory-b-check");
        if (st == "done") { check.AddCssClass("done"); check.SetChild(Ui.Fa("\uF00C", 8, false)); }
        check.SetValign(Align.Center);
        // The tooltip names the status a click will set, not the current one.
        check.SetTooltipText(Tx.TaskStatus.Label(st == "done" ? "todo" : "done"));
        check.OnClicked += (_, _) => _ = SetAsync(t, st == "done" ? "todo" : "done");

        var sel = ActivityBUi.Combo(Tx.TaskStatus, st, null, Tx.W("crm_col_status"));
        sel.AddCssClass("ory-b-td-s");
        // Notify fires for every property change, so only "selected" is handled. An empty key or
        // the unchanged status posts nothing.
        sel.OnNotify += (__, e) =>
        {
            if (e.Pspec.GetName() != "selected") return;
            var k = ActivityBUi.ComboKey(sel, Tx.TaskStatus);
            if (k.Length > 0 && k != st) _ = SetAsync(t, k);
        };
        return RowBox(main, check, sel, id);
    }

    private Box Meta(JsonObject t, string st)
    {
        string S(string k) => ActivityBData.Str(t, k);
        var meta = Box.New(Orientation.Horizontal, 10);
        if (S("due_at").Length > 0)
        {
            // Only open tasks turn late, compared against local time.
            var late = st is not ("done" or "cancelled") && ActivityBText.Local(S("due_at")) < DateTime.Now;
            Pill("\uF133", ActivityBText.DateTimeText(S("due_at")), late ? "ory-b-meta-late" : "ory-b-meta", true);
        }
        if (S("priority") == "high") Pill("\uF024", Tx.W("act.tasks.td_high"), "ory-b-meta-late");
        if (S("category").Length > 0) Pill("", TaskList.Category(S("category"), AiName(), Tx), "ory-b-meta");
        var lead = _data.LeadName(S("lead_id"));
        if (lead is { Length: > 0 }) Pill("\uF007", lead, "ory-b-meta", true);

        // The repeat mark appears only on a row that actually recurs.
        if (S("recur").Length > 0) Pill("\uF2F1", "", "ory-b-meta");
        return meta;

        void Pill(string glyph, string text, string css, bool regular = false)
        {
            var p = Box.New(Orientation.Horizontal, 4);
            p.AddCssClass(css);
            if (glyph.Length > 0) p.Append(Ui.Fa(glyph, 10.5, regular));
            if (text.Length > 0) p.Append(Label.New(text));
            meta.Append(p);
        }
    }

    /// <summary>
    /// The name the assistant signs with, never the person's name.
    /// </summary>
    private static string AiName() =>
        Services.Session.Me?.AiName is { Length: > 0 } n ? n : "TELRONEX";

    /// <summary>
    /// A task the assistant was asked to do: its goal, then its status, its result and
    /// when it was asked.
    /// </summary>
    private static Widget AskedRow(JsonObject t)
    {
        string S(string k) => ActivityBData.Str(t, k);
        var body = Box.New(Orientation.Vertical, 2);
        body.AddCssClass("ory-b-td");
        body.Append(Ui.Label(S("goal"), "ory-b-td-t", true));
        var d = Box.New(Orientation.Horizontal, 10);
        // Empty parts are dropped, so a missing status, result or date leaves no blank label.
        foreach (var v in new[] { S("status"), S("result"), ActivityBText.DateTimeText(S("created_at")) }
                     .Where(x => x.Length > 0))
            d.Append(Ui.Label(v, "ory-b-meta", true));
        body.Append(d);
        return body;
    }

    /// <summary>
    /// The change is optimistic. The task is updated and redrawn first, then posted. On an
    /// ApiException the earlier status and done values are put back and the list is redrawn again.
    /// </summary>
    private async Task SetAsync(JsonObject t, string status)
    {
        var id = ActivityBData.Long(t, "id") ?? 0;
        // Copies are kept so the exact prior values, including a missing key (null), can be
        // restored.
        var prevStatus = t["status"]?.DeepClone();
        var prevDone = t["done"]?.DeepClone();
        if (status == "done") _keep.Add(id);
        else _keep.Remove(id); // back to work means back in its own section, not pinned here.
        t["status"] = status;
        t["done"] = status == "done";
        Render();
        try
        {
            await _data.UpdateAsync("tasks", id, new JsonObject { ["status"] = status });
        }
        catch (ApiException ex)
        {
            t["status"] = prevStatus;
            t["done"] = prevDone;
            Render();
            ActivityBUi.Failed(_toasts, ex);
        }
    }

    /// <summary>
    /// "Suggest now" without stepping outside the Tasks section: asks for suggestions
    /// instead of waiting for the sweep, then reloads the list.
    /// </summary>
    private async Task SuggestAsync(Button b)
    {
        // Disabled while the request runs. Re-enabled in finally on both outcomes.
        b.SetSensitive(false);
        try
        {
            var n = await _data.SuggestTasksAsync();
            ActivityBUi.Saved(_toasts, n > 0
                ? Tx.W("act.tasks.sug_made").Replace("{n}", n.ToString(System.Globalization.CultureInfo.InvariantCulture))
                : Tx.W("act.tasks.sug_none"));
            // Reloads so the new suggestions appear under the "suggested" pill.
            await LoadAsync();
        }
        catch (ApiException ex) { ActivityBUi.Failed(_toasts, ex); }
        finally { b.SetSensitive(true); }
    }
}
