/*
 * Shows the user's automations as a list of cards with summary figures and group filter chips, and
 * lets the user pause, resume, delete, create and edit them. LoadAsync fetches the items, the time
 * zone and the SMS flag, then Render rebuilds the KPI row, the chips and the cards from _all. Card
 * actions go through ActAsync, which changes the item in place first and rolls the change back if
 * the API call fails. Form builds a modal editor on an AutomationForm and rebuilds its schedule
 * and channel sections when a chip is toggled. After a save it reloads the list and briefly
 * highlights the saved card.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Adw;
using Gtk;
using Telronex.Core;
using Telronex.Core.Api;
using Telronex.Core.Crm;

namespace Telronex.Linux.Views;

// ═══ Activity B · Automations ═══
internal sealed class ActivityAutomations : IActivitySection
{
    /// <summary>
    /// Static shortcut to the shared word table, used for every visible text and for the Has checks
    /// that fall back to raw server values.
    /// </summary>
    private static ActivityBText Tx => ActivityBUi.Words;
    /// <summary>
    /// Navigation callback taking a page name and a path; only the SMS setup link in the form uses
    /// it.
    /// </summary>
    private readonly System.Action<string, string> _openPage;

    /// <summary>
    /// Root widget of the section; it wraps the scrolled page so that toasts appear over it.
    /// </summary>
    private readonly ToastOverlay _toasts = ToastOverlay.New();
    private readonly ActivityBData _data = new(Services.Api, TelronexApp.Lang);
    /// <summary>
    /// Slots are emptied and refilled with ActivityBUi.Put on each Render.
    /// </summary>
    private readonly Box _kpis = ActivityBUi.Slot();
    private readonly Box _filters = ActivityBUi.Slot();
    private readonly Box _list = Box.New(Orientation.Vertical, 10);

    /// <summary>
    /// The last loaded items; ActAsync edits these objects in place for optimistic updates.
    /// </summary>
    private List<JsonObject> _all = new();
    /// <summary>
    /// Server flag that decides whether choosing SMS shows a setup hint, and that is passed to form
    /// validation.
    /// </summary>
    private bool _smsOk;
    /// <summary>
    /// Keys (see Key) of items with a request in flight; their controls are disabled and repeated
    /// actions are ignored.
    /// </summary>
    private readonly HashSet<string> _busy = new();
    /// <summary>
    /// Group key of the active filter chip; an empty string means all groups.
    /// </summary>
    private string _filter = "";
    /// <summary>
    /// Time zone name from the server, used only for the city shown in form hints.
    /// </summary>
    private string _tz = "";
    /// <summary>
    /// Key of the card to mark with the hl class; it is set after a save and cleared 2.5 seconds
    /// later.
    /// </summary>
    private string _highlight = "";

    public Widget Widget => _toasts;

    public ActivityAutomations(System.Action<string, string> openPage)
    {
        // The page is built once; later loads only replace the contents of the three slots, in the
        // order KPIs, filters, list.
        _openPage = openPage;
        var (scroll, body) = ActivityBUi.Page();
        body.Append(ActivityBUi.Head("\uF544", Tx.W("crm_automations"), Tx.W("crm_au_sub"),
            ActivityBUi.Btn(Tx.W("crm_au_new"), "\uF067", "primary", () => Form(null), dense: false)));
        body.Append(_kpis);
        body.Append(_filters);
        body.Append(_list);
        _toasts.SetChild(scroll);
    }

    /// <summary>
    /// The argument is ignored; each open starts a reload without awaiting it.
    /// </summary>
    public void Open(string rest) => _ = LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            JsonObject r = await _data.AutomationsAsync();
            _all = ActivityBData.Objects(r["items"]);
            _tz = ActivityBData.Str(r, "tz");
            _smsOk = ActivityBData.Bool(r, "sms_ok");
            // Render runs only after all three fields are set, so cards and KPIs use the same
            // response.
            Render();
        }
        catch (ApiException)
        {
            // On an API error only the list is replaced with a message; the KPI and filter slots
            // keep what they showed before.
            ActivityBUi.Empty(_list);
            _list.Append(ActivityBUi.Empty(Tx.W("crm_au_load_err")));
        }
    }

    /// <summary>
    /// Joins kind and id so that items of different kinds with the same id still get distinct keys
    /// for the busy set and highlighting.
    /// </summary>
    private static string Key(JsonObject x) => ActivityBData.Str(x, "kind") + ":" + ActivityBData.Str(x, "id");

    private void Render()
    {
        // This counts items whose status is paused; the first KPI below shows the total minus this
        // number.
        int active = _all.Count(x => ActivityBData.Str(x, "status") == "paused");
        // Clearing first means the KPI slot stays empty when there are no items.
        ActivityBUi.Put(_kpis, null);
        if (_all.Count > 0)
        {
            // The earliest next run is picked by ordinal string order, which matches time order
            // only when the timestamps share one fixed-width format.
            JsonObject? next = _all.Where(x => ActivityBData.Str(x, "next_run_at").Length > 0)
                .OrderBy(x => ActivityBData.Str(x, "next_run_at"), StringComparer.Ordinal).FirstOrDefault();
            // Items with no run count add zero.
            int runs = _all.Sum(x => ActivityBData.Int(x, "runs") ?? 0);
            ActivityBUi.Put(_kpis, ActivityBUi.KpiRow(
                ActivityBUi.Kpi((_all.Count - active).ToString(CultureInfo.InvariantCulture), Tx.W("crm_au_kp_active"), Tx.W("crm_au_kp_active_s")),
                ActivityBUi.Kpi(active.ToString(CultureInfo.InvariantCulture), Tx.W("crm_au_kp_paused"), Tx.W("crm_au_kp_paused_s")),
                ActivityBUi.Kpi(next == null ? "-" : ActivityBText.DateTimeText(ActivityBData.Str(next, "next_run_at")), Tx.W("crm_au_kp_next"),
                    next == null ? Tx.W("crm_au_kp_none") : ActivityBData.Str(next, "title")),
                ActivityBUi.Kpi(runs.ToString(CultureInfo.InvariantCulture), Tx.W("crm_au_kp_runs"), Tx.W("crm_au_kp_runs_s"))));
        }

        /* Chips only for groups that have items. */
        Dictionary<string, int> have = _all.GroupBy(x => AutomationForm.GroupOf(ActivityBData.Str(x, "kind")))
            .ToDictionary(g => g.Key, g => g.Count());
        // Drops a filter whose group no longer has items, for example after the last item of that
        // group is deleted, so the list is not left empty.
        if (_filter.Length > 0 && !have.ContainsKey(_filter)) _filter = "";

        ActivityBUi.Put(_filters, null);
        // With only one group a filter would not narrow anything, so no chips are shown.
        if (have.Count > 1)
        {
            Wrap chips = ActivityBUi.Chips();
            // Each chip callback sets the filter and re-runs the full Render, which rebuilds the
            // chips with the new selection.
            chips.Append(ActivityBUi.Chip($"{Tx.W("crm_au_all")} · {_all.Count}", _filter == "", () => { _filter = ""; Render(); }));
            // Chips follow the order of AutomationForm.Groups and skip groups that have no loaded
            // items.
            foreach ((string k, string lab) in AutomationForm.Groups.Where(g => have.ContainsKey(g.Item1)))
                chips.Append(ActivityBUi.Chip($"{Tx.W(lab)} · {have[k]}", _filter == k, () => { _filter = k; Render(); }));
            ActivityBUi.Put(_filters, chips);
        }

        ActivityBUi.Empty(_list);
        // The empty state depends only on the whole list, never on the filter, because the filter
        // is reset to empty when its group has no items.
        if (_all.Count == 0) { _list.Append(EmptyBlock()); return; }
        // The filtered loop uses the same GroupOf mapping as the chip counts, so each chip's
        // number matches the cards it shows.
        foreach (JsonObject x in _filter.Length > 0 ? _all.Where(x => AutomationForm.GroupOf(ActivityBData.Str(x, "kind")) == _filter) : _all)
            _list.Append(Card(x));
    }

    /// <summary>
    /// Splits a combined channel value on '+' and translates each part when a word exists; for
    /// example "email+sms" becomes the two translated names joined by " + ", and an unknown part
    /// stays as it is.
    /// </summary>
    private static string Channel(string c) => string.Join(" + ", c.Split('+')
        .Select(x => Tx.Has("crm_au_ch_" + x) ? Tx.W("crm_au_ch_" + x) : x));

    /// <summary>
    /// Zero and one have their own words; any other count fills {n} in the general text, so 5 puts
    /// "5" in place of {n}.
    /// </summary>
    private static string Runs(int n) => n switch
    {
        0 => Tx.W("crm_au_runs0"),
        1 => Tx.W("crm_au_runs1"),
        _ => Tx.W("crm_au_runs").Replace("{n}", n.ToString(CultureInfo.InvariantCulture)),
    };

    private Widget Card(JsonObject x)
    {
        // Local helper reading string fields of this item.
        string Str(string k) => ActivityBData.Str(x, k);
        string kind = Str("kind");
        string key = Key(x);
        string status = Str("status");
        // The server's list of allowed actions; a missing or non-array value means no switch and
        // no delete button.
        var actions = x["actions"] is JsonArray a ? a.Select(n => n?.ToString() ?? "").ToList() : new List<string>();
        // A card built while a request for its item is running gets all its controls disabled.
        bool busy = _busy.Contains(key);

        Box row = Box.New(Orientation.Horizontal, 12);
        row.AddCssClass("ory-b-au");
        if (_highlight == key) row.AddCssClass("hl");
        Label icon = Ui.Fa(AutomationForm.Glyph(kind), 14, false);
        icon.AddCssClass("ory-b-au-i");
        icon.SetValign(Align.Start);
        row.Append(icon);

        Box text = Box.New(Orientation.Vertical, 2);
        text.SetHexpand(true);
        // Paused items are dimmed instead of hidden.
        if (status == "paused") text.SetOpacity(0.75);
        Box t1 = Box.New(Orientation.Horizontal, 8);
        t1.Append(Ui.Label(Str("title"), "ory-b-au-t", true));
        // Status text falls back to the raw status when no word exists; the colour maps running to
        // ok, paused to warn and any other status to info.
        t1.Append(ActivityBUi.Tag(Tx.Has("crm_au_st_" + status) ? Tx.W("crm_au_st_" + status) : status,
            status switch { "running" => "ok", "paused" => "warn", _ => "info" }));
        text.Append(t1);
        // The subtitle shows the kind name, then the channels only when the channel field is not
        // empty.
        text.Append(Ui.Label((Tx.Has("crm_au_k_" + kind) ? Tx.W("crm_au_k_" + kind) : kind)
            + (Str("channel").Length > 0 ? " · " + Channel(Str("channel")) : ""), "ory-b-muted2", false));
        if (Str("what").Length > 0)
        {
            Label what = Ui.Label(Str("what"), "ory-b-muted", true);
            // Long descriptions are cut to two lines with an ellipsis so cards stay a similar
            // height.
            what.SetLines(2);
            what.SetEllipsize(Pango.EllipsizeMode.End);
            text.Append(what);
        }
        Wrap meta = Wrap.New();
        meta.SetChildSpacing(12);
        meta.SetLineSpacing(4);
        meta.SetAlign(0);
        // Adds one icon-and-text entry to the meta wrap; css selects the colour style and regular
        // the icon style.
        void m(string glyph, string t, string css = "ory-b-meta", bool regular = false)
        {
            Box line = Box.New(Orientation.Horizontal, 4);
            line.AddCssClass(css);
            line.Append(Ui.Fa(glyph, 10.5, regular));
            line.Append(Label.New(t));
            meta.Append(line);
        }
        m("\uF017", Str("when"), regular: true);
        if (Str("goal").Length > 0) m("\uF140", Tx.W("crm_au_m_goal").Replace("{g}", Str("goal")));
        // The start date is shown only while it is still in the future; an unparseable value shows
        // nothing.
        if (ActivityBText.Local(Str("starts_at")) is { } starts && starts > DateTime.Now)
            m("\uF04B", Tx.W("crm_au_m_from").Replace("{d}", ActivityBText.DateTimeText(Str("starts_at"))));
        if (Str("ends_at").Length > 0) m("\uF11E", Tx.W("crm_au_m_until").Replace("{d}", ActivityBText.DateTimeText(Str("ends_at"))));
        if (Str("next_run_at").Length > 0) m("\uF04E", Tx.W("crm_au_next").Replace("{d}", ActivityBText.DateTimeText(Str("next_run_at"))));
        if (Str("last_run_at").Length > 0)
        {
            // A stored last error turns the last-run entry into a warning with the failed suffix.
            bool late = Str("last_error").Length > 0;
            m(late ? "\uF071" : "\uF058", Tx.W("crm_au_last").Replace("{d}", ActivityBText.DateTimeText(Str("last_run_at")))
                + (late ? " · " + Tx.W("crm_au_failed") : ""), late ? "ory-b-meta-late" : "ory-b-meta-ok");
        }
        // A run count is shown for routines and recurring tasks even at zero, and for any other
        // kind only after it has run.
        if (kind == "routine" || kind == "recurring_task" || (ActivityBData.Int(x, "runs") ?? 0) > 0)
            m("\uF2F1", Runs(ActivityBData.Int(x, "runs") ?? 0));
        meta.Widget.SetMarginTop(4);
        text.Append(meta);
        row.Append(text);

        Box acts = Box.New(Orientation.Horizontal, 6);
        acts.SetValign(Align.Start);
        // One switch serves both actions; its position shows whether the item is not paused.
        if (actions.Contains("pause") || actions.Contains("resume"))
        {
            bool on = status != "paused";
            Switch sw = Switch.New();
            sw.SetActive(on);
            sw.SetTooltipText(Tx.W("crm_au_toggle"));
            sw.SetSensitive(!busy);
            sw.SetValign(Align.Center);
            // Returning true stops GTK from moving the switch itself; the Render in ActAsync
            // rebuilds the card with the new status instead.
            sw.OnStateSet += (_, _) => { _ = ActAsync(x, on ? "pause" : "resume"); return true; };
            acts.Append(sw);
        }
        if (ActivityBData.Bool(x, "editable"))
        {
            Button edit = ActivityBUi.IconBtn("\uF303", Tx.W("crm_au_edit"), () => Form(x), dense: false);
            edit.SetSensitive(!busy);
            acts.Append(edit);
        }
        if (actions.Contains("cancel"))
        {
            // Deletion is sent as the cancel action; ActAsync asks for confirmation first.
            Button del = ActivityBUi.IconBtn("\uF1F8", Tx.W("crm_au_delete"), () => _ = ActAsync(x, "cancel"), true, dense: false);
            del.SetSensitive(!busy);
            acts.Append(del);
        }
        row.Append(acts);
        return row;
    }

    private Widget EmptyBlock()
    {
        Box box = Box.New(Orientation.Vertical, 10);
        box.AddCssClass("ory-b-au-empty");
        Label icon = Ui.Fa("\uF544", 25, false);
        icon.AddCssClass("ory-b-au-ei");
        icon.SetHalign(Align.Center);
        box.Append(icon);
        Label h = Ui.Label(Tx.W("crm_au_empty_t"), "ory-b-h3", true);
        h.SetJustify(Gtk.Justification.Center);
        h.SetXalign(0.5f);
        box.Append(h);
        Label p = Ui.Label(Tx.W("crm_au_empty_p"), "ory-b-muted", true);
        p.SetJustify(Gtk.Justification.Center);
        p.SetXalign(0.5f);
        box.Append(p);
        Wrap examples = Wrap.New();
        examples.SetChildSpacing(8);
        examples.SetLineSpacing(8);
        examples.SetAlign(0.5f);
        // One chip per example template; the word keys are 1-based while the template index is
        // 0-based.
        for (int i = 0; i < AutomationForm.Examples.Length; i++)
        {
            // Copies the loop index so each click handler keeps its own value instead of the loop
            // variable's final value.
            int n = i;
            Button btn = Button.New();
            Box inner = Box.New(Orientation.Horizontal, 7);
            Label glyph = Ui.Fa(AutomationForm.Examples[i].Glyph, 12, false);
            glyph.AddCssClass("ory-b-cyan");
            inner.Append(glyph);
            inner.Append(Label.New(Tx.W($"crm_au_ex{i + 1}")));
            btn.SetChild(inner);
            btn.AddCssClass("ory-b-chip");
            // Opens the form prefilled from the chosen example.
            btn.OnClicked += (_, _) => Form(null, n);
            examples.Append(btn);
        }
        box.Append(examples);
        Button newBtn = ActivityBUi.Btn(Tx.W("crm_au_new"), "\uF067", "primary", () => Form(null), dense: false);
        newBtn.SetHalign(Align.Center);
        box.Append(newBtn);
        return box;
    }

    private async Task ActAsync(JsonObject x, string act)
    {
        string key = Key(x);
        // Ignores a second action while one is pending for the same item, which also covers
        // repeated switch toggles.
        if (_busy.Contains(key)) return;
        if (act == "cancel" && !await ActivityBUi.ConfirmAsync(Widget, Tx.W("crm_au_delete_q").Replace("{t}",
                ActivityBData.Str(x, "title")), Tx.W("crm_au_delete"))) return;
        // A copy of the list, so a deleted item can be put back at its old position if the call
        // fails.
        List<JsonObject> prev = _all.ToList();
        // Copies of the three fields the optimistic change touches, used to restore the item on
        // failure.
        var was = (x["status"]?.DeepClone(), x["actions"]?.DeepClone(), x["next_run_at"]?.DeepClone());
        if (act == "cancel") _all.Remove(x);
        else
        {
            // The local status and allowed actions are set as the server is expected to report
            // them, so the card is correct before the reply.
            x["status"] = act == "pause" ? "paused" : "running";
            x["actions"] = act == "pause" ? new JsonArray { "resume", "cancel" } : new JsonArray { "pause", "cancel" };
            if (act == "pause") x["next_run_at"] = null;
        }
        _busy.Add(key);
        // Redraws with the change and the busy flag, which disables this card's controls during
        // the call.
        Render();
        try
        {
            // A missing id is sent as 0.
            await _data.AutomationActAsync(ActivityBData.Str(x, "kind"), ActivityBData.Long(x, "id") ?? 0, act);
            _busy.Remove(key);
            ActivityBUi.Saved(_toasts, Tx.W(act == "cancel" ? "crm_au_deleted_ok" : act == "pause" ? "crm_au_paused_ok" : "crm_au_resumed_ok"));
            // The busy flag is cleared before the reload, so the rebuilt cards have active
            // controls.
            await LoadAsync();
        }
        catch (ApiException e)
        {
            _busy.Remove(key);
            // Restores the list, then the fields of the same object, which the old list still
            // holds.
            _all = prev;
            x["status"] = was.Item1;
            x["actions"] = was.Item2;
            x["next_run_at"] = was.Item3;
            Render();
            // The error detail selects the message: max and not_found have their own texts and any
            // other detail gets the general save error.
            ActivityBUi.Note(_toasts, Tx.W(e.Detail == "max" ? "crm_au_err_max" : e.Detail == "not_found" ? "crm_au_err_gone" : "bt_save_err"));
            // When the item no longer exists, a reload brings the list in line with the server.
            if (e.Detail == "not_found") await LoadAsync();
        }
    }

    private string TzCity()
    {
        // Falls back to a fixed zone when the server sent none, and keeps only the last path
        // segment with underscores turned into spaces, so America/New_York gives New York.
        string[] p = (_tz.Length > 0 ? _tz : "Europe/Lisbon").Split('/');
        return p[^1].Replace('_', ' ');
    }

    /// <summary>A date and a time as two fields instead of one free text.</summary>
    private sealed class DateTimeBox
    {
        /// <summary>
        /// Day picker with no lower bound, unlike the form's once-date field, which starts at
        /// today.
        /// </summary>
        private readonly ActivityBUi.DateField _day;
        private readonly Entry _time = Entry.New();
        public Box Root { get; } = Box.New(Orientation.Horizontal, 6);

        public DateTimeBox(string value)
        {
            // Input that does not parse leaves both the day and the time empty.
            DateTime? v = DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d : null;
            _day = new ActivityBUi.DateField(v?.Date, null);
            _time.SetText(v?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "");
            _time.SetPlaceholderText("hh:mm");
            _time.SetMaxLength(5);
            _time.SetWidthChars(6);
            Root.Append(_day.Root);
            Root.Append(_time);
        }

        public string Value
        {
            get
            {
                // Without a day the whole value is empty, whatever the time field holds.
                if (_day.Value is not { } d) return "";
                (int h, int m) = ActivityBText.ParseHm(_time.GetText()) ?? (0, 0);
                // Time text that ParseHm rejects becomes 00:00; a result of (9, 5) gives 09:05
                // after the day and a T.
                return ActivityBText.Ymd(d) + "T" + $"{h:00}:{m:00}";
            }
        }
    }

    /// <summary>Fields the chosen frequency does not use are not shown.</summary>
    private void Form(JsonObject? x, int example = -1)
    {
        // Editing starts from the item, an example index from that template with its translated
        // title and text, and otherwise from an empty form.
        AutomationForm f = x != null ? AutomationForm.From(x)
            : example >= 0 ? AutomationForm.Example(example, Tx.W($"crm_au_ex{example + 1}"), Tx.W($"crm_au_ex{example + 1}_w"))
            : new AutomationForm();
        Adw.Dialog dialog = Adw.Dialog.New();
        // A positive Id means an existing automation, which sets the title, the save label and the
        // icon.
        dialog.SetTitle(Tx.W(f.Id > 0 ? "crm_au_edit_t" : "crm_au_new"));
        dialog.SetContentWidth(560);
        dialog.SetContentHeight(680);

        Box box = Box.New(Orientation.Vertical, 12);
        Ui.Margins(box, 16, 22, 16, 22);
        // Validation and server messages appear here; the label is placed after the schedule and
        // channel sections.
        Label error = Ui.Label("", "ory-b-err", true);

        (Widget what, TextView whatView) = ActivityBUi.Area(f.What, 90);
        box.Append(ActivityBUi.Labeled(Tx.W("crm_au_f_what"), what));
        Entry goal = Entry.New();
        goal.SetText(f.Goal);
        goal.SetPlaceholderText(Tx.W("crm_au_goal_ph"));
        goal.SetMaxLength(500);
        box.Append(ActivityBUi.Labeled(Tx.W("crm_au_f_goal"), goal, Tx.W("crm_au_f_goal_h")));
        Entry title = Entry.New();
        title.SetText(f.Title);
        title.SetPlaceholderText(Tx.W("crm_au_title_ph"));
        title.SetMaxLength(120);
        box.Append(ActivityBUi.Labeled(Tx.W("crm_au_f_name"), title));

        // The when and how boxes are placed once and refilled by Discriminate and Channels.
        Box when = Box.New(Orientation.Vertical, 10);
        box.Append(when);
        Box how = Box.New(Orientation.Vertical, 6);
        box.Append(how);
        box.Append(error);

        Entry at = Entry.New();
        at.SetText(f.At);
        at.SetPlaceholderText("hh:mm");
        at.SetMaxLength(5);
        at.SetWidthChars(7);
        ActivityBUi.DateField date = new(ActivityBText.Day(f.Date), DateTime.Today);
        // Days of the month stop at 28, so every month has the chosen day; each key equals its
        // label.
        List<(string, string)> doms = Enumerable.Range(1, 28).Select(i => (i.ToString(CultureInfo.InvariantCulture), i.ToString(CultureInfo.InvariantCulture))).ToList();
        DropDown dom = ActivityBUi.Combo(doms, f.Dom.ToString(CultureInfo.InvariantCulture), null, Tx.W("crm_au_f_dom"));
        Entry every = Entry.New();
        every.SetText(f.Every);
        every.SetPlaceholderText("30");
        every.SetWidthChars(6);
        IReadOnlyList<(string, string)> units = [("min", Tx.W("crm_au_u_min")), ("h", Tx.W("crm_au_u_h"))];
        DropDown unit = ActivityBUi.Combo(units, f.Unit, null, Tx.W("crm_au_f_unit"));
        // Every schedule field is created once, so values typed before a frequency change stay on
        // the same widgets.
        DateTimeBox start = new(f.Start);
        DateTimeBox end = new(f.End);
        Box atL = ActivityBUi.Labeled(Tx.W("crm_au_f_time"), at);
        Box dateL = ActivityBUi.Labeled(Tx.W("crm_au_f_date"), date.Root);
        Box domL = ActivityBUi.Labeled(Tx.W("crm_au_f_dom"), dom);
        Box everyL = ActivityBUi.Labeled(Tx.W("crm_au_f_every"), every);
        Box unitL = ActivityBUi.Labeled(Tx.W("crm_au_f_unit"), unit);
        Box startL = ActivityBUi.Labeled(Tx.W("crm_au_f_start"), start.Root);
        Box endL = ActivityBUi.Labeled(Tx.W("crm_au_f_end"), end.Root);

        // Copies every field into f; each chip callback calls this before rebuilding, so typed
        // input is not lost.
        void Read()
        {
            f.What = ActivityBUi.AreaText(whatView);
            f.Goal = goal.GetText();
            f.Title = title.GetText();
            f.At = at.GetText().Trim();
            // An empty date or month-day picker keeps the previous value instead of clearing it.
            f.Date = date.Value is { } d ? ActivityBText.Ymd(d) : f.Date;
            f.Dom = int.TryParse(ActivityBUi.ComboKey(dom, doms), out int dm) ? dm : f.Dom;
            f.Every = every.GetText().Trim();
            f.Unit = ActivityBUi.ComboKey(unit, units);
            f.Start = start.Value;
            f.End = end.Value;
        }

        void Discriminate()
        {
            // Detaches the shared labeled fields from their old row, since a GTK widget can have
            // only one parent and must be removed before it is appended again.
            foreach (Widget w in new Widget[] { atL, dateL, domL, everyL, unitL, startL, endL })
                (w.GetParent() as Box)?.Remove(w);

            ActivityBUi.Empty(when);
            when.Append(Ui.Label(Tx.W("crm_au_f_when"), "ory-b-flabel", false));
            Wrap freqs = ActivityBUi.Chips();
            // These labels pair by index with AutomationForm.Frequencies.
            string[] labels = { "crm_au_fq_once", "crm_au_fq_daily", "crm_au_fq_weekdays", "crm_au_fq_weekly", "crm_au_fq_monthly", "crm_au_fq_every" };
            for (int i = 0; i < AutomationForm.Frequencies.Length; i++)
            {
                string v = AutomationForm.Frequencies[i];
                freqs.Append(ActivityBUi.Chip(Tx.W(labels[i]), f.Freq == v, () =>
                {
                    Read();
                    f.Freq = v;
                    // Switching to weekly with no days chosen selects day 0, so a weekly schedule
                    // starts with one day.
                    if (v == "weekly" && f.Days.Count == 0) f.Days = [0];
                    Discriminate();
                }));
            }
            when.Append(freqs);
            if (f.Freq == "weekly")
            {
                when.Append(Ui.Label(Tx.W("crm_au_f_days"), "ory-b-flabel", false));
                Wrap days = ActivityBUi.Chips();
                for (int i = 0; i < 7; i++)
                {
                    int n = i;
                    days.Append(ActivityBUi.Chip(Tx.W("crm_au_wd" + i), f.Days.Contains(i), () =>
                    {
                        Read();
                        // Toggles the day: Remove returns false when it was absent, and then it is
                        // added; sorting keeps the order stable.
                        if (!f.Days.Remove(n)) f.Days.Add(n);
                        f.Days.Sort();
                        Discriminate();
                    }));
                }
                when.Append(days);
            }
            Box row = Box.New(Orientation.Horizontal, 12);
            if (f.Freq == "once") row.Append(dateL);
            if (f.Freq == "monthly") row.Append(domL);
            // Interval schedules use the every and unit fields instead of a time of day; every
            // other frequency shows the time field.
            if (f.Freq == "interval") { row.Append(everyL); row.Append(unitL); }
            else row.Append(atL);
            when.Append(row);
            // The time-zone hint appears only for frequencies that have a time of day.
            if (f.Freq != "interval") when.Append(Ui.Label(Tx.W("crm_au_f_at_h").Replace("{z}", TzCity()), "ory-b-hint", false));

            // A start and end window is offered for every frequency except once.
            if (f.Freq != "once")
            {
                Box win = Box.New(Orientation.Horizontal, 12);
                win.Append(startL);
                win.Append(endL);
                when.Append(win);
                when.Append(Ui.Label(Tx.W("crm_au_f_window_h").Replace("{z}", TzCity()), "ory-b-hint", false));
            }
        }

        void Channels()
        {
            ActivityBUi.Empty(how);
            how.Append(Ui.Label(Tx.W("crm_au_f_how"), "ory-b-flabel", false));
            Wrap chips = ActivityBUi.Chips();
            foreach (string c in new[] { "email", "push", "sms" })
            {
                chips.Append(ActivityBUi.Chip(Tx.W("crm_au_ch_" + c), f.Channels.Contains(c), () =>
                {
                    Read();
                    // Toggles the channel the same way as the weekday chips, then rebuilds only
                    // this section.
                    if (!f.Channels.Remove(c)) f.Channels.Add(c);
                    Channels();
                }));
            }
            how.Append(chips);
            how.Append(Ui.Label(Tx.W("crm_au_f_bell"), "ory-b-hint", false));
            // Picking SMS while the server reports it unavailable shows a hint with a link that
            // closes the dialog and opens the account notification settings.
            if (f.Channels.Contains("sms") && !_smsOk)
            {
                Box note = Box.New(Orientation.Horizontal, 4);
                note.Append(Ui.Label(Tx.W("crm_au_sms_hint"), "ory-b-err", false));
                Button setup = Button.NewWithLabel(Tx.W("crm_au_sms_setup"));
                setup.AddCssClass("ory-b-link");
                setup.OnClicked += (_, _) =>
                {
                    dialog.Close();
                    _openPage("account", "/account#sec-notif");
                };
                note.Append(setup);
                how.Append(note);
            }
        }

        Discriminate();
        Channels();

        // The button is created with an empty action; the async save handler is attached below.
        Button save = ActivityBUi.Btn(f.Id > 0 ? Tx.W("crm_save") : Tx.W("crm_au_create"), f.Id > 0 ? "\uF0C7" : "\uF067", "primary", () => { }, dense: false);
        Button cancel = ActivityBUi.Btn(Tx.W("crm_cancel"), null, "ghost", () => dialog.Close(), dense: false);
        save.OnClicked += async (_, _) =>
        {
            Read();
            // Problem returns the word key of the first validation error, or null, and checks the
            // SMS flag and the current time.
            string? problem = f.Problem(_smsOk, DateTime.Now);
            if (problem != null) { error.SetText(Tx.W(problem)); return; }
            // Disabled during the request to prevent a double submit; the finally block turns it
            // back on in every path, including validation results from the server.
            save.SetSensitive(false);
            try
            {
                error.SetText("");
                JsonObject r = await _data.SaveAutomationAsync(f.Id, f.Body(Telronex.Core.I18n.Strings.Code(TelronexApp.Lang)));
                // A reply with ok false is a rejection whose reason maps to a message, with {t}
                // replaced by the title the server returns.
                if (!ActivityBData.Bool(r, "ok"))
                {
                    error.SetText(Tx.W(AutomationForm.Reason(ActivityBData.Str(r, "reason"))).Replace("{t}", ActivityBData.Str(r, "title")));
                    return;
                }
                // Builds the highlight key with the routine kind, so only routine cards can match
                // it.
                _highlight = "routine:" + ActivityBData.Str(r, "id");
                // Edits get the plain saved text; a new item reported as updated gets a message
                // naming that title; otherwise the created text.
                ActivityBUi.Saved(_toasts, f.Id > 0 ? Tx.W("bt_saved") + " ✓"
                    : ActivityBData.Bool(r, "updated") ? Tx.W("crm_au_updated_same").Replace("{t}", ActivityBData.Str(r, "title"))
                    : Tx.W("crm_au_created_ok"));
                dialog.Close();
                // Clears the filter so the saved card is in the reloaded list.
                _filter = "";
                await LoadAsync();
                // A one-shot timer: returning false stops GLib from repeating it, and it removes
                // the highlight after 2.5 seconds.
                GLib.Functions.TimeoutAdd(0, 2500, () => { _highlight = ""; Render(); return false; });
            }
            catch (ApiException e)
            {
                error.SetText(Tx.W("bt_save_err"));
                // If the item is gone the dialog closes and the list reloads in the background.
                if (e.Detail == "not_found") { dialog.Close(); _ = LoadAsync(); }
            }
            finally { save.SetSensitive(true); }
        };

        Box bar = Box.New(Orientation.Horizontal, 8);
        bar.SetHalign(Align.End);
        bar.Append(cancel);
        bar.Append(save);
        box.Append(bar);

        ScrolledWindow scroll = ScrolledWindow.New();
        // Vertical scrolling only, so tall forms stay within the fixed dialog height.
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetVexpand(true);
        scroll.SetChild(box);

        ToolbarView toolbar = ToolbarView.New();
        toolbar.AddTopBar(Adw.HeaderBar.New());
        toolbar.SetContent(scroll);
        dialog.SetChild(toolbar);
        dialog.Present(Widget);
    }
}
