/*
 * Shows the account's scheduled automations as a list of cards and lets the user pause, resume,
 * delete, create and edit them. LoadAsync fetches the items, the time zone and the SMS flag, and
 * Render rebuilds the KPI row, the group filter chips and the cards from that data. ActAsync
 * changes an item in place at once, sends the request, then reloads, or restores the saved state
 * if the server refuses. Form and TopicForm open dialogs that validate their input locally, save
 * through ActivityBData, then reload and briefly highlight the saved card using the key kept in
 * _highlight.
 */
namespace Telronex.Desk.Views;

using System.Globalization;
using System.Text.Json.Nodes;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Crm;
using Telronex.Core.I18n;

/// <summary>
/// Automations that act on their own on a schedule: reminders, routines and
/// topic replies planned ahead. Lists them, pauses, resumes and deletes them,
/// and creates or edits them.
/// </summary>
internal sealed class ActivityAutomations : IActivitySection
{
    private static ActivityBText Tx => ActivityBUi.Words;

    /// <summary>
    /// The toast overlay is the root widget, so toasts float over the whole page and dialogs and
    /// confirmations are presented relative to it.
    /// </summary>
    public Gtk.Widget Widget => _toasts;

    private readonly Adw.ToastOverlay _toasts = Adw.ToastOverlay.New();
    private readonly ActivityBData _data = new(Services.Api, TelronexApp.Lang);
    /// <summary>
    /// Takes a page name and a path; only the SMS hint link in the form uses it, to send the user
    /// to the account's notification settings.
    /// </summary>
    private readonly System.Action<string, string> _openPage;

    private readonly Gtk.Box _kpis = ActivityBUi.Slot();
    private readonly Gtk.Box _filters = ActivityBUi.Slot();
    private readonly Gtk.Box _list = Gtk.Box.New(Gtk.Orientation.Vertical, 10);

    /// <summary>
    /// Items from the last load, in server order. Render only reads it; ActAsync changes entries in
    /// place or removes one for its optimistic update, and LoadAsync replaces the whole list.
    /// </summary>
    private List<JsonObject> _all = [];
    /// <summary>
    /// Keys (see Key) of items with a pause, resume or cancel request still in flight; their
    /// controls are greyed out and ActAsync ignores a second request for them.
    /// </summary>
    private readonly HashSet<string> _busy = [];
    /// <summary>
    /// Group key chosen in the filter chips; an empty string means all groups are shown.
    /// </summary>
    private string _filter = "";
    /// <summary>
    /// Time zone name sent by the server with the list; TzCity turns it into the city shown in the
    /// form hints.
    /// </summary>
    private string _tz = "";

    /// <summary>
    /// Whether this account can send text messages at all.
    /// </summary>
    private bool _smsOk;

    /// <summary>
    /// Key of the card to mark after a save; cleared again after a while.
    /// </summary>
    private string _highlight = "";

    /// <summary>
    /// Builds the page skeleton once; the KPI, filter and list slots stay empty until Open triggers
    /// the first load.
    /// </summary>
    public ActivityAutomations(System.Action<string, string> openPage)
    {
        _openPage = openPage;
        var (scroll, page) = ActivityBUi.Page();
        page.Append(ActivityBUi.Head("\uF544", Tx.W("crm_automations"), Tx.W("crm_au_sub"), new Gtk.Widget[]
        {
            TopicBtn(),
            Ui.WithCost(ActivityBUi.Btn(Tx.W("crm_au_new"), Fa.Plus, "primary", () => Form(null, -1), false),
                "automation_create", 90),
        }));
        page.Append(_kpis);
        page.Append(_filters);
        page.Append(_list);
        _toasts.SetChild(scroll);
    }

    /// <summary>
    /// The rest of the route is ignored; every open simply reloads the list.
    /// </summary>
    public void Open(string rest) => LoadAsync();

    /// <summary>
    /// Returns a new button on each call, because the header and the empty block each need their
    /// own copy and a GTK widget can have only one parent.
    /// </summary>
    private Gtk.Button TopicBtn()
    {
        var b = ActivityBUi.Btn(Tx.W("crm_au_new_topic"), "\uF086", "ghost", () => TopicForm(null));
        b.SetValign(Gtk.Align.Start);
        return b;
    }

    /// <summary>
    /// Replaces _all, _tz and _smsOk from the server and repaints everything. Other callers await
    /// it after a successful change, so the cards always end up showing the server's view.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var r = await _data.AutomationsAsync();
            _all = ActivityBData.Objects(r["items"]);
            _tz = ActivityBData.Str(r, "tz");
            _smsOk = ActivityBData.Bool(r, "sms_ok");
            Render();
        }
        catch (ApiException)
        {
            // On failure only the list is cleared and replaced by an error note; the KPI row and
            // filter chips from an earlier load stay as they were.
            ActivityBUi.Empty(_list);
            _list.Append(ActivityBUi.Empty(Tx.W("crm_au_load_err")));
        }
    }

    /// <summary>
    /// Kind and id joined, for example "routine:42", so two items of different kinds with the same
    /// id get separate busy and highlight keys.
    /// </summary>
    private static string Key(JsonObject x) =>
        ActivityBData.Str(x, "kind") + ":" + ActivityBData.Str(x, "id");

    private void Render()
    {
        // Paused items are counted by status; the "on" KPI is the total minus this, so any other
        // status counts as on.
        int paused = _all.Count(x => ActivityBData.Str(x, "status") == "paused");
        // Finds the soonest next run by comparing the timestamp strings ordinally, which matches
        // time order only while every value uses the same fixed-width format; items without a next
        // run are left out.
        var next = _all.Where(x => ActivityBData.Str(x, "next_run_at") != "")
            .OrderBy(x => ActivityBData.Str(x, "next_run_at"), StringComparer.Ordinal)
            .FirstOrDefault();

        // With no items the KPI slot is emptied by passing null, and the empty block below takes
        // over.
        ActivityBUi.Put(_kpis, _all.Count > 0
            ? ActivityBUi.KpiRow(
                ActivityBUi.Kpi((_all.Count - paused).ToString(CultureInfo.InvariantCulture), Tx.W("crm_au_kp_on"), ""),
                ActivityBUi.Kpi(paused.ToString(CultureInfo.InvariantCulture), Tx.W("crm_au_kp_paused"), ""),
                ActivityBUi.Kpi(next == null ? "-"
                        : ActivityBText.DateTimeText(ActivityBData.Str(next, "next_run_at")),
                    Tx.W("crm_au_kp_next"),
                    next == null ? Tx.W("crm_au_kp_none") : ActivityBData.Str(next, "title")),
                ActivityBUi.Kpi(_all.Sum(x => ActivityBData.Int(x, "runs") ?? 0).ToString(CultureInfo.InvariantCulture),
                    Tx.W("crm_au_kp_runs"), ""))
            : null);

        // Counts items per group, for example three reminders and two routines give two entries,
        // with counts 3 and 2.
        var groups = _all.GroupBy(x => AutomationForm.GroupOf(ActivityBData.Str(x, "kind")))
            .ToDictionary(g => g.Key, g => g.Count());
        // A filter whose group no longer has any items, such as after deleting the last one, falls
        // back to all so the list never shows nothing by mistake.
        if (_filter != "" && !groups.ContainsKey(_filter)) _filter = "";

        ActivityBUi.Put(_filters, null);
        // Chips appear only when there are at least two groups; with one group, filtering would
        // change nothing.
        if (groups.Count > 1)
        {
            var chips = ActivityBUi.Chips();
            chips.Append(ActivityBUi.Chip($"{Tx.W("crm_au_all")} · {_all.Count}", _filter == "",
                () => { _filter = ""; Render(); }));
            // Chips follow the order of AutomationForm.Groups, not the order of the data, and a
            // group with no items gets no chip.
            foreach (var (k, g) in AutomationForm.Groups.Where(g => groups.ContainsKey(g.Item1)))
                chips.Append(ActivityBUi.Chip($"{Tx.W(g)} · {groups[k]}", _filter == k,
                    () => { _filter = k; Render(); }));
            ActivityBUi.Put(_filters, chips);
        }

        // The list is cleared first; each render rebuilds every card from _all.
        ActivityBUi.Empty(_list);
        if (_all.Count == 0)
        {
            _list.Append(EmptyBlock());
            return;
        }
        // Cards follow _all's order; with a filter, only items whose kind maps to the chosen group
        // are shown.
        foreach (var x in _filter == "" ? _all : _all.Where(x => AutomationForm.GroupOf(ActivityBData.Str(x, "kind")) == _filter))
            _list.Append(Card(x));
    }

    // ---------------- cards ----------------

    private static string Channel(string c) =>
        string.Join(" + ", c.Split('+').Select(x => Tx.Has("crm_au_ch_" + x) ? Tx.W("crm_au_ch_" + x) : x));

    /// <summary>
    /// Zero and one have their own texts; any other count fills the {n} placeholder, for example 7
    /// gives the crm_au_runs text with 7 in it.
    /// </summary>
    private static string Runs(int n) => n switch
    {
        0 => Tx.W("crm_au_runs0"),
        1 => Tx.W("crm_au_runs1"),
        _ => Tx.W("crm_au_runs").Replace("{n}", n.ToString(CultureInfo.InvariantCulture)),
    };

    /// <summary>
    /// Builds one card from an item's fields. Which controls appear depends on the item's "actions"
    /// list and "editable" flag, and they are disabled while the item's key is in _busy.
    /// </summary>
    private Gtk.Widget Card(JsonObject x)
    {
        string s(string k) => ActivityBData.Str(x, k);

        var kind = s("kind");
        var key = Key(x);
        var status = s("status");
        // A missing or non-array "actions" field gives an empty list, so the card then shows no
        // switch and no delete button.
        var acts = x["actions"] is JsonArray arr ? arr.Select(n => n?.ToString() ?? "").ToList() : [];
        bool busy = _busy.Contains(key);

        var card = Gtk.Box.New(Gtk.Orientation.Horizontal, 12);
        card.AddCssClass("ory-b-au");
        // Marks the card saved last; the mark disappears with the render that the save's timer
        // triggers.
        if (_highlight == key) card.AddCssClass("hl");

        var icon = Ui.Fa(AutomationForm.Glyph(kind), 14);
        icon.AddCssClass("ory-b-au-i");
        icon.SetValign(Gtk.Align.Start);
        card.Append(icon);

        var body = Gtk.Box.New(Gtk.Orientation.Vertical, 2);
        body.SetHexpand(true);
        // Paused routines stay listed (someone may want it back) but dimmed.
        if (status == "paused") body.SetOpacity(0.75);

        var titleRow = Gtk.Box.New(Gtk.Orientation.Horizontal, 8);
        titleRow.Append(Ui.Label(s("title"), "ory-b-au-t", wrap: true));
        // Status texts fall back to the raw status when there is no translation; running is drawn
        // as ok, paused as warn, and any other status as info.
        titleRow.Append(ActivityBUi.Tag(Tx.Has("crm_au_st_" + status) ? Tx.W("crm_au_st_" + status) : status,
            status == "running" ? "ok" : status == "paused" ? "warn" : "info"));
        body.Append(titleRow);

        // The channel string is split on '+', each part translated, and the parts joined again, so
        // "email+sms" becomes the two channel names with " + " between them; untranslated parts
        // stay as they are.
        body.Append(Ui.Label(
            (Tx.Has("crm_au_k_" + kind) ? Tx.W("crm_au_k_" + kind) : kind)
            + (s("channel") != "" ? " · " + Channel(s("channel")) : ""), "ory-b-muted2"));

        // What it does reads on the card itself.
        if (s("what") != "")
        {
            var what = Ui.Label(s("what"), "ory-b-muted", wrap: true);
            what.SetLines(2);
            what.SetEllipsize(Pango.EllipsizeMode.End);
            body.Append(what);
        }

        var meta = Wrap.New();
        meta.SetChildSpacing(12);
        meta.SetLineSpacing(4);
        meta.SetAlign(0f);
        void Meta(string glyph, string text, string css = "ory-b-meta", bool regular = false)
        {
            var row = Gtk.Box.New(Gtk.Orientation.Horizontal, 4);
            row.AddCssClass(css);
            row.Append(Ui.Fa(glyph, 10.5, regular: regular));
            row.Append(Gtk.Label.New(text));
            meta.Append(row);
        }
        // For topic replies the "when" field is put into a template with a tag glyph; for the
        // other kinds it is shown as is, with a clock.
        if (kind == "topic_reply")
            Meta("\uF02B", Tx.W("crm_au_tp_when").Replace("{t}", s("when")));
        else
            Meta("\uF017", s("when"), regular: true);
        if (s("goal") != "")
            Meta(Fa.Bullseye, Tx.W("crm_au_m_goal").Replace("{g}", s("goal")));
        // A start time is shown only while it is still in the future; once it has passed it no
        // longer tells the user anything.
        if (ActivityBText.Local(s("starts_at")) is { } start && start > System.DateTime.Now)
            Meta("\uF04B", Tx.W("crm_au_m_from").Replace("{d}", ActivityBText.DateTimeText(s("starts_at"))));
        if (s("ends_at") != "")
            Meta("\uF11E", Tx.W("crm_au_m_until").Replace("{d}", ActivityBText.DateTimeText(s("ends_at"))));
        if (s("next_run_at") != "")
            Meta(Fa.Forward, Tx.W("crm_au_next").Replace("{d}", ActivityBText.DateTimeText(s("next_run_at"))));
        if (s("last_run_at") != "")
        {
            // A non-empty last_error turns the last-run line into a warning, with the late style
            // and a failed suffix.
            var bad = s("last_error") != "";
            Meta(bad ? "\uF071" : Fa.CircleCheck,
                Tx.W("crm_au_last").Replace("{d}", ActivityBText.DateTimeText(s("last_run_at")))
                + (bad ? " · " + Tx.W("crm_au_failed") : ""), bad ? "ory-b-meta-late" : "ory-b-meta-ok");
        }
        // Routines and recurring tasks always show their run count, even at zero; other kinds show
        // it only after they have run at least once.
        if (kind is "routine" or "recurring_task" || (ActivityBData.Int(x, "runs") ?? 0) > 0)
            Meta("\uF2F1", Runs(ActivityBData.Int(x, "runs") ?? 0));
        (meta.Widget as Gtk.Widget).SetMarginTop(4);
        body.Append(meta);
        card.Append(body);

        var actions = Gtk.Box.New(Gtk.Orientation.Horizontal, 6);
        actions.SetValign(Gtk.Align.Start);
        // Switch rather than a paused button: one control, visibly on or off.
        if (acts.Contains("pause") || acts.Contains("resume"))
        {
            // Captured when the card is built. Because every change re-renders, the card and this
            // value always reflect the current status.
            bool on = status != "paused";
            var sw = Gtk.Switch.New();
            sw.SetActive(on);
            sw.SetTooltipText(Tx.W("crm_au_toggle"));
            sw.SetSensitive(!busy);
            sw.SetValign(Gtk.Align.Center);
            // Returning true stops GTK from flipping the switch itself; ActAsync's optimistic
            // render redraws the card in its new state, and a refused request redraws it back.
            sw.OnStateSet += (_, _) => { ActAsync(x, on ? "pause" : "resume"); return true; };
            actions.Append(sw);
        }
        // Topic replies open their own dialog; every other kind goes to the general form with no
        // example.
        if (ActivityBData.Bool(x, "editable"))
        {
            var edit = ActivityBUi.IconBtn("\uF303", Tx.W("crm_au_edit"),
                () => { if (kind == "topic_reply") TopicForm(x); else Form(x, -1); }, false, false);
            edit.SetSensitive(!busy);
            actions.Append(edit);
        }
        // The delete button is shown only when the server lists cancel among the item's actions;
        // ActAsync asks for confirmation first.
        if (acts.Contains("cancel"))
        {
            var delete = ActivityBUi.IconBtn(Fa.Trash, Tx.W("crm_au_delete"),
                () => ActAsync(x, "cancel"), true, false);
            delete.SetSensitive(!busy);
            actions.Append(delete);
        }
        card.Append(actions);
        return card;
    }

    /// <summary>
    /// Shown instead of the list when there are no automations at all; it offers one chip per
    /// example plus the same two create buttons as the header.
    /// </summary>
    private Gtk.Widget EmptyBlock()
    {
        var box = Gtk.Box.New(Gtk.Orientation.Vertical, 10);
        box.AddCssClass("ory-b-au-empty");
        var icon = Ui.Fa("\uF544", 25);
        icon.AddCssClass("ory-b-au-ei");
        icon.SetHalign(Gtk.Align.Center);
        box.Append(icon);
        var title = Ui.Label(Tx.W("crm_au_empty_t"), "ory-b-h3", wrap: true);
        title.SetJustify(Gtk.Justification.Center);
        title.SetXalign(0.5f);
        box.Append(title);
        var sub = Ui.Label(Tx.W("crm_au_empty_p"), "ory-b-muted", wrap: true);
        sub.SetJustify(Gtk.Justification.Center);
        sub.SetXalign(0.5f);
        box.Append(sub);

        // Every example opens the form already filled in: picking one is how
        // someone learns what an automation can be without a blank form.
        var examples = Wrap.New();
        examples.SetChildSpacing(8);
        examples.SetLineSpacing(8);
        examples.SetAlign(0.5f);
        for (int i = 0; i < AutomationForm.Examples.Length; i++)
        {
            // Copied per pass because the loop variable is shared by all closures; without the
            // copy every chip would open the form with the final value of i.
            int n = i;
            var b = Gtk.Button.New();
            var inner = Gtk.Box.New(Gtk.Orientation.Horizontal, 7);
            var icon2 = Ui.Fa(AutomationForm.Examples[i].Item6, 12);
            icon2.AddCssClass("ory-b-cyan");
            inner.Append(icon2);
            // Label keys count from 1, so example index 0 uses crm_au_ex1, the same key Form uses
            // for that example's title.
            inner.Append(Gtk.Label.New(Tx.W($"crm_au_ex{i + 1}")));
            b.SetChild(inner);
            b.AddCssClass("ory-b-chip");
            b.OnClicked += (_, _) => Form(null, n);
            examples.Append(b);
        }
        box.Append(examples);

        var newBtn = ActivityBUi.Btn(Tx.W("crm_au_new"), Fa.Plus, "primary", () => Form(null, -1));
        var actions = Gtk.Box.New(Gtk.Orientation.Horizontal, 8);
        actions.SetHalign(Gtk.Align.Center);
        actions.Append(TopicBtn());
        actions.Append(Ui.WithCost(newBtn, "automation_create", 90));
        box.Append(actions);
        return box;
    }

    // ---------------- tasks ----------------

    private async Task ActAsync(JsonObject x, string act)
    {
        // Only one request per item runs at a time; a second click while the first is pending does
        // nothing.
        string key = Key(x);
        if (_busy.Contains(key)) return;
        // Only deletion asks for confirmation; declining it leaves everything untouched.
        if (act == "cancel" && !await ActivityBUi.ConfirmAsync(Widget,
            Tx.W("crm_au_delete_q").Replace("{t}", ActivityBData.Str(x, "title")), Tx.W("crm_au_delete"))) return;

        // Optimistic paint, rolled back on a refused answer.
        var prev = _all.ToList();
        // Parentless copies of the three fields that change. They can be put back into x on
        // failure, since a JsonNode can belong to only one parent.
        var was = (x["status"]?.DeepClone(), x["actions"]?.DeepClone(), x["next_run_at"]?.DeepClone());
        // Deleting removes the item from the list at once; pausing or resuming rewrites its status
        // and allowed actions to match what the server will report.
        if (act == "cancel") _all.Remove(x);
        else
        {
            x["status"] = act == "pause" ? "paused" : "running";
            x["actions"] = act == "pause"
                ? new JsonArray("resume", "cancel")
                : new JsonArray("pause", "cancel");
            // A paused item has no next run, so the field is cleared and it drops out of the
            // next-run KPI straight away.
            if (act == "pause") x["next_run_at"] = null;
        }
        // Marked busy before the render so the new card is drawn with its controls disabled.
        _busy.Add(key);
        Render();

        try
        {
            // A missing id is sent as 0.
            await _data.AutomationActAsync(ActivityBData.Str(x, "kind"), ActivityBData.Long(x, "id") ?? 0, act);
            _busy.Remove(key);
            ActivityBUi.Saved(_toasts, Tx.W(act == "cancel" ? "crm_au_deleted_ok"
                                         : act == "pause" ? "crm_au_paused_ok"
                                         : "crm_au_resumed_ok"));
            // The reload replaces the optimistic edits with the server's real state, such as a new
            // next_run_at after resuming.
            await LoadAsync();
        }
        catch (ApiException a)
        {
            _busy.Remove(key);
            // The copy taken before the change brings back a deleted item, and the cloned fields
            // undo a pause or resume.
            _all = prev;
            x["status"] = was.Item1;
            x["actions"] = was.Item2;
            x["next_run_at"] = was.Item3;
            Render();
            // The "max" and "not_found" details get their own messages; any other refusal shows
            // the generic save error.
            ActivityBUi.Note(_toasts, Tx.W(a.Detail == "max" ? "crm_au_err_max"
                                         : a.Detail == "not_found" ? "crm_au_err_gone" : "bt_save_err"));
            // An item the server no longer has is dropped by reloading, since restoring it would
            // show something that is gone.
            if (a.Detail == "not_found") await LoadAsync();
        }
    }

    /// <summary>
    /// Takes the last segment of the zone name and turns underscores into spaces, for example
    /// "America/New_York" gives "New York". A zone without '/' is returned whole.
    /// </summary>
    private string TzCity()
    {
        // With no zone from the server, this fixed zone name is used for the hints.
        var t = _tz.Length > 0 ? _tz : "Europe/Lisbon";
        var parts = t.Split('/');
        return parts[^1].Replace('_', ' ');
    }

    // ---------------- form ----------------

    /// <summary>
    /// <paramref name="example"/> pre fills from the empty state's examples, so
    /// picking one shows exactly what it will do before it is created.
    /// </summary>
    private void Form(JsonObject? x, int example)
    {
        // Three starting points: an existing item for editing, an example chosen by index, or a
        // blank form. Example n takes its title and text from keys numbered n + 1.
        var f = x != null
            ? AutomationForm.From(x)
            : example >= 0
                ? AutomationForm.Example(example, Tx.W($"crm_au_ex{example + 1}"), Tx.W($"crm_au_ex{example + 1}_w"))
                : new AutomationForm();

        var dialog = Adw.Dialog.New();
        // Id above zero means an existing item, which picks the edit title and, further down, the
        // save label and icon.
        dialog.SetTitle(Tx.W(f.Id > 0 ? "crm_au_edit_t" : "crm_au_new"));
        dialog.SetContentWidth(560);
        dialog.SetContentHeight(680);

        var body = Gtk.Box.New(Gtk.Orientation.Vertical, 12);
        Ui.Margins(body, 16, 22, 16, 22);
        var error = Ui.Label("", "ory-b-err", wrap: true);

        var (what, whatView) = ActivityBUi.Area(f.What, 90);
        body.Append(ActivityBUi.Labeled(Tx.W("crm_au_f_what"), what));

        var goal = Gtk.Entry.New();
        goal.SetText(f.Goal);
        goal.SetPlaceholderText(Tx.W("crm_au_f_goal_p"));
        goal.SetMaxLength(500);
        body.Append(ActivityBUi.Labeled(Tx.W("crm_au_f_goal"), goal, Tx.W("crm_au_f_goal_h")));

        var title = Gtk.Entry.New();
        title.SetText(f.Title);
        title.SetPlaceholderText(Tx.W("crm_au_f_name_p"));
        title.SetMaxLength(120);
        body.Append(ActivityBUi.Labeled(Tx.W("crm_au_f_name"), title));

        var when = Gtk.Box.New(Gtk.Orientation.Vertical, 10);
        body.Append(when);

        var how = Gtk.Box.New(Gtk.Orientation.Vertical, 6);
        body.Append(how);
        body.Append(error);

        var atEntry = Gtk.Entry.New();
        atEntry.SetText(f.At);
        atEntry.SetPlaceholderText("hh:mm");
        atEntry.SetMaxLength(5);
        atEntry.SetWidthChars(7);
        var dateField = new ActivityBUi.DateField(ActivityBText.Day(f.Date), DateTime.Today);
        // Month days run from 1 to 28 only, since every month has at least 28 days.
        IReadOnlyList<(string, string)> domItems =
            [.. Enumerable.Range(1, 28).Select(i => (i.ToString(CultureInfo.InvariantCulture), i.ToString(CultureInfo.InvariantCulture)))];
        var domRow = ActivityBUi.Combo(domItems, f.Dom.ToString(CultureInfo.InvariantCulture), null, Tx.W("crm_au_f_dom"));
        var everyEntry = Gtk.Entry.New();
        everyEntry.SetText(f.Every);
        everyEntry.SetPlaceholderText("30");
        everyEntry.SetWidthChars(6);
        IReadOnlyList<(string, string)> unitItems =
            [("min", Tx.W("crm_au_u_min")), ("h", Tx.W("crm_au_u_h"))];
        var unitRow = ActivityBUi.Combo(unitItems, f.Unit, null, Tx.W("crm_au_f_unit"));
        var startRow = new DateTimeBox(f.Start);
        var endRow = new DateTimeBox(f.End);
        var atRow = ActivityBUi.Labeled(Tx.W("crm_au_f_time"), atEntry);
        var dateRow = ActivityBUi.Labeled(Tx.W("crm_au_f_date"), dateField.Root);
        var domRowL = ActivityBUi.Labeled(Tx.W("crm_au_f_dom"), domRow);
        var everyRow = ActivityBUi.Labeled(Tx.W("crm_au_f_every"), everyEntry);
        var unitRowL = ActivityBUi.Labeled(Tx.W("crm_au_f_unit"), unitRow);
        var startRowL = ActivityBUi.Labeled(Tx.W("crm_au_f_start"), startRow.Root);
        var endRowL = ActivityBUi.Labeled(Tx.W("crm_au_f_end"), endRow.Root);

        // Copies every widget's value into f. It must run before any repaint or save, because
        // Paint rebuilds the frequency block and would otherwise lose what was typed.
        void FormSnapshot()
        {
            f.What = ActivityBUi.AreaText(whatView);
            f.Goal = goal.GetText();
            f.Title = title.GetText();
            f.At = atEntry.GetText().Trim();
            // Without a picked day the earlier date is kept, and a day-of-month key that does not
            // parse keeps the earlier number too.
            f.Date = dateField.Value is { } day ? ActivityBText.Ymd(day) : f.Date;
            f.Dom = int.TryParse(ActivityBUi.ComboKey(domRow, domItems), out var di) ? di : f.Dom;
            f.Every = everyEntry.GetText().Trim();
            f.Unit = ActivityBUi.ComboKey(unitRow, unitItems);
            f.Start = startRow.Value;
            f.End = endRow.Value;
        }

        // The detail rows only show for the frequency that needs them, and the
        // whole frequency block is rebuilt on a change.
        void Paint()
        {
            // The detail rows are reused on every repaint, so each is first taken out of its
            // current box; a GTK widget cannot be appended while it still has a parent.
            foreach (var w in new Gtk.Widget[] { atRow, dateRow, domRowL, everyRow, unitRowL, startRowL, endRowL })
                (w.GetParent() as Gtk.Box)?.Remove(w);

            ActivityBUi.Empty(when);
            when.Append(Ui.Label(Tx.W("crm_au_f_when"), "ory-b-flabel"));
            var freqs = ActivityBUi.Chips();
            // Labels are matched to AutomationForm.Frequencies by index, so this array must keep
            // the same length and order, or chips get the wrong labels or the loop runs out of
            // range.
            string[] freqLabels =
                ["crm_au_fq_once", "crm_au_fq_daily", "crm_au_fq_weekdays",
                 "crm_au_fq_weekly", "crm_au_fq_monthly", "crm_au_fq_every"];
            for (int i = 0; i < AutomationForm.Frequencies.Length; i++)
            {
                string v = AutomationForm.Frequencies[i];
                freqs.Append(ActivityBUi.Chip(Tx.W(freqLabels[i]), f.Freq == v, () =>
                {
                    FormSnapshot();
                    f.Freq = v;
                    // Switching to weekly with no day chosen selects day 0, so the weekly row
                    // never starts empty.
                    if (v == "weekly" && f.Days.Count == 0) f.Days = [0];
                    Paint();
                }));
            }
            when.Append(freqs);
            if (f.Freq == "weekly")
            {
                when.Append(Ui.Label(Tx.W("crm_au_f_days"), "ory-b-flabel"));
                var days = ActivityBUi.Chips();
                for (int d = 0; d < 7; d++)
                {
                    int n = d;
                    days.Append(ActivityBUi.Chip(Tx.W("crm_au_wd" + d), f.Days.Contains(d), () =>
                    {
                        FormSnapshot();
                        // Remove returns false when the day was not chosen, so one click toggles
                        // it; sorting keeps the days in week order.
                        if (!f.Days.Remove(n)) f.Days.Add(n);
                        f.Days.Sort();
                        Paint();
                    }));
                }
                when.Append(days);
            }
            var timeRow = Gtk.Box.New(Gtk.Orientation.Horizontal, 12);
            // Once shows a date, monthly a day of the month, interval an amount and unit, and
            // every frequency except interval also a clock time.
            if (f.Freq == "once") timeRow.Append(dateRow);
            if (f.Freq == "monthly") timeRow.Append(domRowL);
            if (f.Freq == "interval") { timeRow.Append(everyRow); timeRow.Append(unitRowL); }
            else timeRow.Append(atRow);
            when.Append(timeRow);
            // The time-zone hint is left out for intervals, as they have no clock time.
            if (f.Freq != "interval")
                when.Append(Ui.Label(Tx.W("crm_au_f_tz").Replace("{z}", TzCity()), "ory-b-hint"));
            // Anything that repeats can be limited by a start and an end; one-off items have no
            // range.
            if (f.Freq != "once")
            {
                var rangeRow = Gtk.Box.New(Gtk.Orientation.Horizontal, 12);
                rangeRow.Append(startRowL);
                rangeRow.Append(endRowL);
                when.Append(rangeRow);
                when.Append(Ui.Label(Tx.W("crm_au_f_range_h").Replace("{z}", TzCity()), "ory-b-hint"));
            }
        }

        // Rebuilds only the channel chips and the SMS hint, so toggling a channel leaves the
        // frequency block as it is.
        void PaintHow()
        {
            ActivityBUi.Empty(how);
            how.Append(Ui.Label(Tx.W("crm_au_f_how"), "ory-b-flabel"));
            var chips = ActivityBUi.Chips();
            foreach (string c in new[] { "email", "push", "sms" })
                chips.Append(ActivityBUi.Chip(Tx.W("crm_au_ch_" + c), f.Channels.Contains(c), () =>
                {
                    FormSnapshot();
                    // Same toggle as for the weekdays: a chosen channel is removed, anything else
                    // is added.
                    if (!f.Channels.Remove(c)) f.Channels.Add(c);
                    PaintHow();
                }));
            how.Append(chips);
            how.Append(Ui.Label(Tx.W("crm_au_f_bell"), "ory-b-hint"));
            // The hint appears only when SMS is chosen and the account cannot send SMS; validation
            // with _smsOk stops the save in that case.
            if (f.Channels.Contains("sms") && !_smsOk)
            {
                var hint = Gtk.Box.New(Gtk.Orientation.Horizontal, 4);
                hint.Append(Ui.Label(Tx.W("crm_au_sms_hint"), "ory-b-err"));
                var link = Gtk.Button.NewWithLabel(Tx.W("crm_au_f_sms_link"));
                link.AddCssClass("ory-b-link");
                link.OnClicked += (_, _) =>
                {
                    // The dialog is closed first, so the account page is not opened underneath it.
                    dialog.Close();
                    _openPage("account", "/account#sec-notif");
                };
                hint.Append(link);
                how.Append(hint);
            }
        }

        Paint();
        PaintHow();

        // Created with an empty action; the real async handler is attached below, where it can
        // refer to save itself.
        var save = ActivityBUi.Btn(f.Id > 0 ? Tx.W("crm_save") : Tx.W("crm_au_create"),
            f.Id > 0 ? Fa.FloppyDisk : Fa.Plus, "primary", () => { }, false);
        var cancel = ActivityBUi.Btn(Tx.W("crm_cancel"), null, "ghost", () => dialog.Close(), false);
        save.OnClicked += async (_, _) =>
        {
            FormSnapshot();
            // Local validation returns a text key or null; a problem is shown in the form and
            // nothing is sent.
            if (f.Problem(_smsOk, DateTime.Now) is { } problemKey) { error.SetText(Tx.W(problemKey)); return; }
            // Disabled while the request runs so a double click cannot send twice; finally turns
            // it back on on every path.
            save.SetSensitive(false);
            error.SetText("");
            try
            {
                // The body carries the interface language code along with the form values.
                var res = await _data.SaveAutomationAsync(f.Id, f.Body(Strings.Code(TelronexApp.Lang)));
                // A refusal carries a reason, mapped to a text key, and a title placed into its
                // {t} placeholder; the dialog stays open so the input can be corrected.
                if (!ActivityBData.Bool(res, "ok")) { error.SetText(Tx.W(AutomationForm.Reason(ActivityBData.Str(res, "reason"))).Replace("{t}", ActivityBData.Str(res, "title"))); return; }

                // An existing routine with the same message is updated rather
                // than duplicated, so say so instead of implying a new one.
                _highlight = "routine:" + ActivityBData.Str(res, "id");
                // For a new item, "updated" means the server merged it into an existing one with
                // the same title; editing always shows the plain saved message.
                ActivityBUi.Saved(_toasts, f.Id > 0 ? Tx.W("bt_saved") + " ✓"
                    : ActivityBData.Bool(res, "updated")
                        ? Tx.W("crm_au_updated_same").Replace("{t}", ActivityBData.Str(res, "title"))
                        : Tx.W("crm_au_created_ok"));
                dialog.Close();
                _filter = ""; // a new card in an emptier filter would be invisible
                // The reload draws the saved card highlighted; the one-shot timer that follows
                // clears the mark after 2.5 seconds and renders again, returning false so it runs
                // only once.
                await LoadAsync();

                // Gone again after a while.
                GLib.Functions.TimeoutAdd(0, 2500, () => { _highlight = ""; Render(); return false; });
            }
            catch (ApiException a)
            {
                error.SetText(Tx.W("bt_save_err"));
                // If the item being edited no longer exists, the dialog is closed and the list
                // reloaded without waiting; other failures leave the dialog open with the error
                // shown.
                if (a.Detail == "not_found") { dialog.Close(); _ = LoadAsync(); }
            }
            finally { save.SetSensitive(true); }
        };

        var go = Gtk.Box.New(Gtk.Orientation.Horizontal, 8);
        go.SetHalign(Gtk.Align.End);
        go.Append(cancel);
        go.Append(save);
        body.Append(go);

        // Only vertical scrolling is allowed, so long forms scroll inside the fixed-size dialog
        // instead of widening it.
        var scroll = Gtk.ScrolledWindow.New();
        scroll.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        scroll.SetVexpand(true);
        scroll.SetChild(body);
        var view = Adw.ToolbarView.New();
        view.AddTopBar(Adw.HeaderBar.New());
        view.SetContent(scroll);
        dialog.SetChild(view);
        dialog.Present(Widget);
    }

    /// <summary>
    /// One moment in time for a routine's range: a day and a clock.
    /// </summary>
    private sealed class DateTimeBox
    {
        /// <summary>
        /// A date picker paired with a clock entry; the two are read together through Value.
        /// </summary>
        private readonly ActivityBUi.DateField _day;
        private readonly Gtk.Entry _time = Gtk.Entry.New();
        public Gtk.Box Root { get; } = Gtk.Box.New(Gtk.Orientation.Horizontal, 6);

        /// <summary>
        /// The value is parsed with the invariant culture; a string that does not parse, including
        /// an empty one, leaves both the day and the time blank.
        /// </summary>
        public DateTimeBox(string value)
        {
            // Without a picked day Value is empty whatever the clock says. Otherwise it is the day
            // in year-month-day form, then "T" and the time; if ParseHm yields 9 and 5 the time
            // reads 09:05, and a time that does not parse becomes 00:00.
            DateTime? dt = DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d) ? d : null;
            _day = new ActivityBUi.DateField(dt?.Date);
            _time.SetText(dt?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "");
            _time.SetPlaceholderText("hh:mm");
            _time.SetMaxLength(5);
            _time.SetWidthChars(6);
            Root.Append(_day.Root);
            Root.Append(_time);
        }

        public string Value => _day.Value is not { } d ? ""
            : ActivityBText.Ymd(d) + "T"
            + (ActivityBText.ParseHm(_time.GetText()) is var (h, mi) ? $"{h:00}:{mi:00}" : "00:00");
    }

    /// <summary>
    /// Topic replies planned ahead: a row that lands exactly when it says.
    ///
    /// <paramref name="x"/> non null switches to edit mode.
    /// </summary>
    private void TopicForm(JsonObject? x)
    {
        // Local helper for the two single-line fields, setting text, placeholder and length limit
        // in one call.
        Gtk.Entry Entry(string value, string ph, int max)
        {
            var e = Gtk.Entry.New();
            e.SetText(value);
            e.SetPlaceholderText(ph);
            e.SetMaxLength(max);
            return e;
        }

        // The form is built from x here, and its Id decides below between edit and create labels.
        var f = TopicReplyForm.From(x);
        var dialog = Adw.Dialog.New();
        dialog.SetTitle(Tx.W(f.Id > 0 ? "crm_au_tp_edit_t" : "crm_au_tp_new_t"));
        dialog.SetContentWidth(560);
        dialog.SetContentHeight(600);

        var body = Gtk.Box.New(Gtk.Orientation.Vertical, 12);
        Ui.Margins(body, 16, 22, 16, 22);
        var error = Ui.Label("", "ory-b-err", wrap: true);

        // Topic and answer use the same multi-line areas as the automation form, each 90 high.
        var (topic, topicView) = ActivityBUi.Area(f.Topic, 90);
        body.Append(ActivityBUi.Labeled(Tx.W("crm_au_tp_topic"), topic, Tx.W("crm_au_tp_topic_h")));
        var (answer, answerView) = ActivityBUi.Area(f.Answer, 90);
        body.Append(ActivityBUi.Labeled(Tx.W("crm_au_tp_answer"), answer, Tx.W("crm_au_tp_answer_h")));
        var link = Entry(f.Link, "https://", 500);
        body.Append(ActivityBUi.Labeled(Tx.W("crm_au_tp_link"), link));
        var title = Entry(f.Title, Tx.W("crm_au_tp_title_p"), 120);
        body.Append(ActivityBUi.Labeled(Tx.W("crm_au_tp_title"), title));
        body.Append(Ui.Label(Tx.W("crm_au_tp_hint"), "ory-b-hint", wrap: true));
        body.Append(error);

        var save = ActivityBUi.Btn(f.Id > 0 ? Tx.W("crm_save") : Tx.W("crm_au_tp_save"),
            f.Id > 0 ? Fa.FloppyDisk : Fa.Plus, "primary", () => { }, false);
        var cancel = ActivityBUi.Btn(Tx.W("crm_cancel"), null, "ghost", () => dialog.Close(), false);
        save.OnClicked += async (_, _) =>
        {
            f.Topic = ActivityBUi.AreaText(topicView);
            f.Answer = ActivityBUi.AreaText(answerView);
            f.Link = link.GetText();
            f.Title = title.GetText();
            // Text is read from the widgets only on save; this dialog has no repaint that could
            // lose input before then.
            if (f.Problem() is { } problemKey) { error.SetText(Tx.W(problemKey)); return; }
            save.SetSensitive(false);
            error.SetText("");
            try
            {
                // Saved with the interface language code, like the automation form.
                var res = await _data.SaveTopicReplyAsync(f.Id, f.Body(Strings.Code(TelronexApp.Lang)));
                if (!ActivityBData.Bool(res, "ok"))
                {
                    error.SetText(Tx.W(TopicReplyForm.Reason(ActivityBData.Str(res, "reason"))));
                    return;
                }
                // The highlight key is built with the topic_reply kind, so it matches the key Card
                // gets from Key for that item.
                _highlight = "topic_reply:" + ActivityBData.Str(res, "id");
                ActivityBUi.Saved(_toasts, f.Id > 0 ? Tx.W("bt_saved") + " ✓" : Tx.W("crm_au_created_ok"));
                dialog.Close();
                _filter = "";
                await LoadAsync();
                // Same one-shot clearing of the highlight as in the automation form.
                GLib.Functions.TimeoutAdd(0, 2500, () => { _highlight = ""; Render(); return false; });
            }
            catch (ApiException ex)
            {
                error.SetText(Tx.W("bt_save_err"));
                // As in the automation form, an item that has vanished closes the dialog and
                // reloads the list in the background.
                if (ex.Detail == "not_found") { dialog.Close(); _ = LoadAsync(); }
            }
            finally { save.SetSensitive(true); }
        };

        var go = Gtk.Box.New(Gtk.Orientation.Horizontal, 8);
        go.SetHalign(Gtk.Align.End);
        go.Append(cancel);
        go.Append(save);
        body.Append(go);

        var scroll = Gtk.ScrolledWindow.New();
        scroll.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        scroll.SetVexpand(true);
        scroll.SetChild(body);
        var view = Adw.ToolbarView.New();
        view.AddTopBar(Adw.HeaderBar.New());
        view.SetContent(scroll);
        dialog.SetChild(view);
        dialog.Present(Widget);
        // Focus is moved after Present so typing starts straight in the topic field.
        topicView.GrabFocus();
    }
}
