/*
 * Builds the screen for one record whose fields, groups and rules come from a SheetDef, and saves
 * edits back through ActivityBData. LoadAsync fetches the record, or starts a draft from
 * _def.Init() when the id is 0, stores it in _r and calls Draw. Draw picks one of two layouts. The
 * first is a grouped sheet where each row swaps in its own inline editor. The second is used for
 * saved records of kinds AgendaRecord.IsRecordView accepts: a read card that _gEdit switches into
 * a whole-record form. Field edits, status buttons, AI fills and the record form all save through
 * PutAsync, which merges the result into _r and redraws. _closeEditor holds the cancel of the one
 * inline editor that may be open.
 */
using System.Text.Json.Nodes;
using Adw;
using Gdk;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.Crm;
using Telronex.Core.I18n;

namespace Telronex.Desk.Views;

/// <summary>A sheet screen, native: title, grouped fields that open their own editor
/// while the rest stay untouched, the AI reply and the booking's side panels. What is
/// drawn, read and saved is <see cref="SheetDef"/>, so the platform cannot change what
/// a sheet is - only how it shows.</summary>
internal sealed class ActivityBSheet
{
    /// <summary>
    /// The shared word table; the nested ItemsEditor reads it as ActivityBSheet.Tx for its headers
    /// and placeholders.
    /// </summary>
    private static ActivityBText Tx => ActivityBUi.Words;

    /// <summary>
    /// The scrolled page made by ActivityBUi.Page; its root window parents the file dialog and
    /// ShowUri calls.
    /// </summary>
    public Widget Widget { get; }

    private readonly Adw.ToastOverlay _toasts;
    /// <summary>
    /// Source of the record, services, leads and AI calls; every create, update and delete goes
    /// through it.
    /// </summary>
    private readonly ActivityBData _data;
    /// <summary>
    /// Shared sheet helpers; its Services list is refreshed on load for bookings and used by
    /// Display and AgendaRecord.When.
    /// </summary>
    private readonly ActivityBSheets _sheets;
    private readonly SheetDef _def;
    private readonly long _id;
    /// <summary>
    /// Called when the record is missing, fails to load, or is deleted from the sheet layout.
    /// </summary>
    private readonly Action _back;
    /// <summary>
    /// Used by the record layout's back button and after DeleteRecordAsync; it falls back to _back
    /// when no home action is given.
    /// </summary>
    private readonly Action _home;
    /// <summary>
    /// Receives the new record's id after CreateAsync, or 0 when the reply carries no id.
    /// </summary>
    private readonly Action<long> _created;
    /// <summary>
    /// Takes a page name and a path, for example "activity" with "/activity/leads/{id}".
    /// </summary>
    private readonly Action<string, string> _openPage;
    /// <summary>
    /// The box that Draw empties and refills on every redraw.
    /// </summary>
    private readonly Gtk.Box _body;
    private readonly TextView _aiText;
    /// <summary>
    /// The AI prompt area and its text view are built once in the constructor, so typed text
    /// survives redraws that rebuild the side card.
    /// </summary>
    private readonly Widget _aiBox;

    /// <summary>
    /// The record as JSON. It is replaced once on load, then changed in place by PutAsync merges
    /// and by the booking summary button.
    /// </summary>
    private JsonObject _r = new();
    /// <summary>
    /// Filled by Row during Draw and read by Edit to find where an editor goes; duplicate keys keep
    /// only the last row drawn.
    /// </summary>
    private readonly Dictionary<string, (Gtk.Box Row, Widget Shown, Button? Pen)> _rows = new();
    /// <summary>
    /// Data URL of the picked photo, sent with the next AI fill; null when no photo is attached.
    /// </summary>
    private string? _aiImage;
    /// <summary>
    /// Cancel of the inline editor that is open now, so opening another one first closes this one.
    /// </summary>
    private Action? _closeEditor;

    // A record's mode, read or edit - switching it redraws the whole body.
    private bool _gEdit;
    /// <summary>
    /// Id 0 marks a draft not yet on the server: PutAsync then only edits _r, and the heading
    /// offers create instead of delete.
    /// </summary>
    private bool New => _id == 0;
    /// <summary>
    /// Evaluated against the current _r on each read, so a save that changes the record can lock or
    /// unlock it on the next Draw.
    /// </summary>
    private bool ReadOnly => _def.ReadOnly(_r);

    public ActivityBSheet(Adw.ToastOverlay toasts, ActivityBData data, ActivityBSheets sheets, SheetDef def,
        long id, Action back, Action<long> created, Action<string, string> openPage, bool edit = false,
        Action? home = null)
    {
        // When true, a record-view kind opens straight into its form instead of the read card.
        _gEdit = edit;
        _home = home ?? back;
        _toasts = toasts; _data = data; _sheets = sheets; _def = def; _id = id;
        _back = back; _created = created; _openPage = openPage;
        // Page gives both the scroller shown as Widget and the inner box the sheet draws into.
        var (scroll, body) = ActivityBUi.Page();
        _body = body;
        Widget = scroll;
        (_aiBox, _aiText) = ActivityBUi.Area("", 90);
        // Loading starts without being awaited; the page stays empty until LoadAsync calls Draw.
        _ = LoadAsync();
    }

    /// <summary>
    /// Loads everything the first draw needs, picks where the record comes from, then draws. An
    /// ApiException at any step is logged and the screen goes back.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            // The leads request starts here and is awaited only at the end, so it runs alongside
            // the services and record requests.
            var leads = _data.LeadsAsync();
            // For bookings, only services whose "active" flag is true are kept.
            if (_def.Kind == "bookings")
                _sheets.Services = ActivityBData.Objects((await _data.ServicesAsync())["items"])
                    .Where(s => ActivityBData.Bool(s, "active")).ToList();
            JsonObject? record;
            if (New) record = _def.Init();
            else if (_def.FromList)
            {
                // FromList kinds are read from the whole service list and matched by id. An id not
                // in the list gives null, and the screen goes back.
                var all = await _data.ServicesAsync();
                record = ActivityBData.Objects(all["items"]).FirstOrDefault(s => ActivityBData.Long(s, "id") == _id);
            }
            else record = await _data.RecordAsync(_def.Kind, _id);
            // Lead choices must be in place before the first draw
            await leads;
            // A null record, whether missing or not found in the list, leaves the screen instead
            // of drawing an empty sheet.
            if (record is null) { _back(); return; }
            _r = record;
            Draw();
            // A new draft opens an editor on its first required field at once; with Required = [a,
            // b], field a is opened.
            if (New && _def.Required.Count > 0) Edit(_def.Required[0]);
        }
        catch (ApiException e) { Console.Error.WriteLine($"sheet {_def.Kind} {_id}: {e.Message}"); _back(); }
    }

    /// <summary>
    /// Rebuilds the whole body from _r. The editor hook and row map are cleared first because the
    /// widgets they point to are about to be removed.
    /// </summary>
    private void Draw()
    {
        _closeEditor = null;
        _rows.Clear();
        ActivityBUi.Empty(_body);

        // Saved records of record-view kinds get the card layout instead of the grouped sheet.
        if (!New && AgendaRecord.IsRecordView(_def.Kind)) { DrawRecord(); return; }

        var head = new List<Widget> { ActivityBUi.Btn(Tx.W("crm_back"), "\uF060", "ghost", _back) };
        // The done button appears only on saved, editable records where the definition offers one;
        // it saves just the new status.
        if (!New && !ReadOnly && _def.Done(_r) is { } done)
            head.Add(ActivityBUi.Btn(done.Label, "\uF00C", "ok",
                () => _ = PutAsync(new JsonObject { ["status"] = done.Status })));
        // Drafts get a create button and never a delete; saved records get delete unless they are
        // read-only.
        if (New) head.Add(ActivityBUi.Btn(Tx.W("act.agenda.sh_create"), "\uF067", "primary", () => _ = CreateAsync()));
        else if (!ReadOnly)
            head.Add(ActivityBUi.Btn(Tx.W("crm_delete"), "\uF2ED", "danger", () => _ = DeleteAsync(), flat: true));
        var heading = ActivityBUi.Head(_def.Glyph, _def.Title(_r), _def.Sub(_r), [.. head]);
        // Must run after Head builds the heading, because TitlePen looks for the title label
        // inside it.
        TitlePen(heading);
        _body.Append(heading);

        var main = Gtk.Box.New(Orientation.Vertical, 14);
        foreach (var group in _def.Groups) main.Append(Group(group));

        var side = Gtk.Box.New(Orientation.Vertical, 14);
        // The AI box needs an AI setting on the definition and an editable record.
        if (_def.Ai is not null && !ReadOnly) side.Append(AiBox());
        // Booking side panels are only for saved bookings; their summary request needs a real id.
        if (!New && _def.Kind == "bookings") side.Append(BookingSide());

        // An empty side box means nothing went into the sidebar.
        if (side.GetFirstChild() is null)
        {
            // No sidebar: keep the one-column reading width.
            main.SetSizeRequest(-1, -1);
            var clamp = Adw.Clamp.New();
            clamp.SetMaximumSize(820);
            clamp.SetHalign(Align.Start);
            clamp.SetChild(main);
            _body.Append(clamp);
            return;
        }
        var pair = Gtk.Box.New(Orientation.Horizontal, 16);
        main.SetHexpand(true);
        pair.Append(main);
        // The sidebar asks for 320 px while the main column, set to expand, takes the rest.
        side.SetSizeRequest(320, -1);
        pair.Append(side);
        _body.Append(pair);
    }

    /// <summary>
    /// A small section heading, a tinted icon beside a title; regular picks the icon's regular
    /// style.
    /// </summary>
    private static Gtk.Box H3(string glyph, string title, bool regular = false)
    {
        var box = Gtk.Box.New(Orientation.Horizontal, 8);
        box.SetMarginBottom(6);
        var icon = Ui.Fa(glyph, 13, regular); icon.AddCssClass("ory-b-cyan");
        box.Append(icon);
        box.Append(Ui.Label(title, "ory-b-h3"));
        return box;
    }

    private Gtk.Box Group(SheetGroup g)
    {
        var list = Gtk.Box.New(Orientation.Vertical, 0);
        // These two glyphs are drawn in the regular style; all others use the default.
        list.Append(H3(g.Glyph, g.Title, regular: g.Glyph is "\uF017" or "\uF249"));
        foreach (var f in g.Fields) list.Append(Row(f));
        return ActivityBUi.Card(list);
    }

    /// <summary>
    /// Builds one field row: label, displayed value, and an edit pen when allowed. Required fields
    /// get " *" only on drafts. An empty value always falls to the plain label showing "-", even
    /// for tag, lead and phone fields.
    /// </summary>
    private Gtk.Box Row(SheetField f)
    {
        var row = Gtk.Box.New(Orientation.Horizontal, 12);
        row.AddCssClass("ory-b-frow");
        var key = Ui.Label(f.Label + (New && _def.Required.Contains(f.Key) ? " *" : ""), "ory-b-flabel");
        key.SetSizeRequest(150, -1);
        key.SetWrap(true);
        key.SetValign(Align.Center);
        row.Append(key);

        var text = _sheets.Display(f, _r);
        Widget shown;
        // Raw "1" and "0" map to the confirmed and cancelled tones; any other raw value is used as
        // the tone name.
        if (text.Length > 0 && f.Tag)
            shown = ActivityBUi.Tag(text, ActivityBText.Tone(ActivityBSheets.Raw(f, _r) switch
            {
                "1" => "confirmed", "0" => "cancelled", var r => r,
            }));
        else if (text.Length > 0 && f.Type == SheetFieldType.Lead)
            shown = Link(text, () => _openPage("activity", $"/activity/leads/{ActivityBSheets.Raw(f, _r)}"));
        else if (text.Length > 0 && f.Type == SheetFieldType.Phone)
            shown = Link(text, () =>
                Gtk.Functions.ShowUri(Widget.GetRoot() as Gtk.Window, $"tel:{new string(text.Where(c => char.IsDigit(c) || c == '+').ToArray())}", 0));
        else
        {
            // An empty value gets the dimmed empty style; a filled one stays selectable so it can
            // be copied.
            var value = Ui.Label(text.Length > 0 ? text : "-", text.Length > 0 ? "ory-b-fvalue" : "ory-b-fempty", wrap: true);
            value.SetSelectable(true);
            shown = value;
        }
        shown.SetHexpand(true);
        shown.SetValign(Align.Center);
        row.Append(shown);

        Button? pen = null;
        // No pen when the record is read-only or the field is a button. NewOnly fields are
        // editable only while the record is a draft.
        if (!ReadOnly && f.Type != SheetFieldType.Button && (!f.NewOnly || New))
        {
            pen = ActivityBUi.IconBtn("\uF303", Tx.W("act.agenda.sx_edit") + ": " + f.Label, () => Edit(f.Key));
            pen.AddCssClass("pen");
            row.Append(pen);
        }
        // Registers the row under its key so Edit can hide the value and pen and insert its
        // editor.
        _rows[f.Key] = (row, shown, pen);
        return row;
    }

    /// <summary>
    /// A button styled as a link, aligned to the start of its row.
    /// </summary>
    private static Button Link(string text, Action click)
    {
        var link = Button.NewWithLabel(text);
        link.AddCssClass("ory-b-link");
        link.SetHalign(Align.Start);
        link.OnClicked += (_, _) => click();
        return link;
    }

    /// <summary>
    /// Opens an inline editor in one field's row. Each field type gets an input and a read function
    /// that returns the JSON node to save. Saving sends only this key through PutAsync. Saving an
    /// unchanged value just closes the editor.
    /// </summary>
    private void Edit(string key)
    {
        // Only one editor may be open; the previous one is cancelled before the new one is built.
        _closeEditor?.Invoke();
        // An unknown key, or a field whose row was not drawn, opens nothing.
        if (_def.Field(key) is not { } f || !_rows.TryGetValue(key, out var cell)) return;
        var (row, shown, pen) = cell;
        // The raw text of the current value, used to prefill every input.
        var before = ActivityBSheets.Raw(f, _r);

        Widget input;
        Widget? focus = null;
        Func<JsonNode?> read;
        DropDown? combo = null;
        ActivityBUi.DateField? df = null;
        switch (f.Type)
        {
            case SheetFieldType.Select or SheetFieldType.Lead:
                // Lead choices are built with the current value passed in; select options come
                // from the field, or an empty list when it has none.
                var opts = f.Type == SheetFieldType.Lead ? _data.LeadChoices(before) : f.Options?.Invoke() ?? Array.Empty<(string, string)>();
                combo = ActivityBUi.Combo(opts, before, label: f.Label);
                combo.SetHexpand(true);
                read = () => ActivityBSheets.Value(f, ActivityBUi.ComboKey(combo, opts));
                input = combo;
                focus = combo;
                break;
            case SheetFieldType.Text:
                var (area, view) = ActivityBUi.Area(before, 96);
                read = () => ActivityBSheets.Value(f, ActivityBUi.AreaText(view));
                input = area;
                focus = view;
                break;
            // Day fields are parsed with Day, Date and DateTime with Local. The time entry is
            // built for all three but shown only for DateTime.
            case SheetFieldType.Day or SheetFieldType.Date or SheetFieldType.DateTime:
                df = new ActivityBUi.DateField(
                    f.Type == SheetFieldType.Day ? ActivityBText.Day(before) : ActivityBText.Local(before));
                var tm = Entry.New();
                tm.SetText(ActivityBText.HmFromIso(before));
                tm.SetPlaceholderText("hh:mm");
                tm.SetMaxLength(5);
                tm.SetWidthChars(6);
                if (f.Type == SheetFieldType.DateTime)
                {
                    var pair = Gtk.Box.New(Orientation.Horizontal, 6);
                    pair.Append(df.Root);
                    pair.Append(tm);
                    input = pair;
                }
                else input = df.Root;
                // Day gives an empty string when the date is cleared, while Date and DateTime give
                // null. Date always uses 12:00. DateTime uses the typed time when ParseHm accepts
                // it, otherwise f.DefaultTime.
                read = () =>
                {
                    var moment = df.Value;
                    return f.Type switch
                    {
                        SheetFieldType.Day => JsonValue.Create(moment is { } day ? ActivityBText.Ymd(day) : ""),
                        SheetFieldType.Date => moment is null ? null : JsonValue.Create(ActivityBText.Iso(moment, "12:00")),
                        _ => moment is null ? null : JsonValue.Create(ActivityBText.Iso(moment, ActivityBText.ParseHm(tm.GetText()) is null ? f.DefaultTime : tm.GetText())),
                    };
                };
                focus = df.Entry;
                break;
            case SheetFieldType.Itens:
                // The items editor is seeded from _r["items"], and on save the whole list is
                // rebuilt by ItemsJson. No focus target is set.
                var items = new ItemsEditor(ActivityBData.Objects(_r["items"]));
                input = items.Root;
                read = () => ActivityBSheets.ItemsJson(items.Read());
                break;
            case SheetFieldType.Phone:
                // The phone value is "+code+digits", which a plain entry would drop.
                var (phone, get, _) = AccountGtk.PhoneField(before, Tx.W("crm_f_phone"), null, "");
                phone.SetHexpand(true);
                read = () => ActivityBSheets.Value(f, get());
                input = phone;
                // Focus goes to the phone field's last child, not the field box itself.
                focus = phone.GetLastChild();
                break;
            // Any other type gets a plain entry. The Number input purpose is a hint to input
            // methods and does not stop non-digit text.
            default:
                var entry = Entry.New();
                entry.SetText(before);
                if (f.Type == SheetFieldType.Time) entry.SetPlaceholderText("hh:mm");
                if (f.Type == SheetFieldType.Number) entry.SetInputPurpose(InputPurpose.Number);
                read = () => ActivityBSheets.Value(f, entry.GetText());
                input = entry;
                focus = entry;
                break;
        }
        input.SetHexpand(true);
        // The value and the pen step aside for the editor
        var boxRow = Gtk.Box.New(Orientation.Horizontal, 6);
        boxRow.SetHexpand(true);
        boxRow.Append(input);
        var ok = Button.New();
        ok.SetChild(Ui.Fa("\uF00C", 12));
        ok.AddCssClass("ory-b-ok");
        ok.SetTooltipText(Tx.W("crm_save"));
        ok.SetValign(Align.Start);
        var no = Button.New();
        no.SetChild(Ui.Fa("\uF00D", 12));
        no.AddCssClass("ory-b-no");
        no.SetTooltipText(Tx.W("crm_cancel"));
        no.SetValign(Align.Start);
        boxRow.Append(ok);
        boxRow.Append(no);
        // The value and pen are hidden rather than removed, so Cancel can show them again as they
        // were.
        shown.SetVisible(false);
        pen?.SetVisible(false);
        row.Append(boxRow);
        // A snapshot of the starting value taken right after the input is built. "null" stands for
        // no value on both sides of Save's comparison.
        var initial = read()?.ToJsonString() ?? "null";

        // Removes the editor box, shows the value and pen again, and clears the hook.
        void Cancel()
        {
            row.Remove(boxRow);
            shown.SetVisible(true);
            pen?.SetVisible(true);
            _closeEditor = null;
        }
        async Task Save()
        {
            var node = read();
            // An unchanged value closes the editor without a request, for example reopening a
            // select and picking the same option.
            if ((node?.ToJsonString() ?? "null") == initial) { Cancel(); return; }
            ok.SetSensitive(false);
            // On success PutAsync redraws, which removes this editor. On failure the editor stays
            // open and save works again.
            if (!await PutAsync(new JsonObject { [f.Key] = node })) ok.SetSensitive(true);
        }
        _closeEditor = Cancel;
        ok.OnClicked += (_, _) => _ = Save();
        no.OnClicked += (_, _) => Cancel();
        var keys = EventControllerKey.New();
        // Escape cancels. Enter saves, except in multi-line text and the items editor, where Enter
        // is left to their own inputs. Other keys pass through.
        keys.OnKeyPressed += (__, e) =>
        {
            if (e.Keyval == (uint)Gdk.Constants.KEY_Escape) { Cancel(); return true; }
            if (e.Keyval is (uint)Gdk.Constants.KEY_Return or (uint)Gdk.Constants.KEY_KP_Enter
                && f.Type is not (SheetFieldType.Text or SheetFieldType.Itens))
            { _ = Save(); return true; }
            return false;
        };
        boxRow.AddController(keys);
        // A select or lead saves as soon as its selection changes, with no ok click needed.
        if (combo is not null) combo.OnNotify += (__, e) => { if (e.Pspec.GetName() == "selected") _ = Save(); };
        // Picking a date saves at once for Day and Date. DateTime waits, since its time is typed
        // beside it.
        if (df is not null && f.Type != SheetFieldType.DateTime) df.Picked += () => _ = Save();
        focus?.GrabFocus();
    }

    /// <summary>PUT <paramref name="body"/> and move the draft to the saved record. Returns
    /// whether the server took it - callers keep their editor open when it did not.</summary>
    private async Task<bool> PutAsync(JsonObject body)
    {
        // A draft has no server copy, so the values only go into _r and the sheet redraws. They
        // are cloned because a JsonNode can have only one parent, and body still owns them.
        if (New)
        {
            foreach (var (key, node) in body) _r[key] = node?.DeepClone();
            Draw();
            return true;
        }
        try
        {
            var updated = await _data.UpdateAsync(_def.Kind, _id, body);
            // The sent values go in first, then the server's reply overwrites them. If body sets
            // status to x and the reply says y, _r ends with y.
            foreach (var (key, node) in body) _r[key] = node?.DeepClone();
            foreach (var (key, node) in updated) _r[key] = node?.DeepClone();
            // Redrawing closes any open editor, since all rows are rebuilt.
            Draw();
            ActivityBUi.Saved(_toasts);
            return true;
        }
        catch (ApiException e) { ActivityBUi.Failed(_toasts, e); return false; }
    }

    /// <summary>
    /// Checks the draft's required fields before creating. When some are missing it names them in a
    /// toast and opens the first. It does not redraw after creating; _created takes over from
    /// there.
    /// </summary>
    private async Task CreateAsync()
    {
        var missing = ActivityBSheets.Missing(_def, _r);
        if (missing.Count > 0)
        {
            // "{f}" is replaced by the missing labels joined with commas, for example "Name,
            // Date".
            ActivityBUi.Note(_toasts, Tx.W("act.agenda.sh_need").Replace("{f}", string.Join(", ", missing.Select(m => m.Label))));
            Edit(missing[0].Key);
            return;
        }
        try
        {
            // CreateBody builds the request from the draft in _r.
            var created = await _data.CreateAsync(_def.Kind, ActivityBSheets.CreateBody(_r));
            ActivityBUi.Saved(_toasts);
            _created(ActivityBData.Long(created, "id") ?? 0);
        }
        catch (ApiException e) { ActivityBUi.Failed(_toasts, e); }
    }

    /// <summary>
    /// Asks for confirmation, deletes, then goes back. A failed delete shows a toast and leaves the
    /// screen as it is.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (!await ActivityBUi.ConfirmAsync(Widget, Tx.W("crm_confirm_delete"), Tx.W("crm_delete"))) return;
        try { await _data.DeleteAsync(_def.Kind, _id); ActivityBUi.Saved(_toasts); _back(); }
        catch (ApiException e) { ActivityBUi.Failed(_toasts, e); }
    }

    /// <summary>The AI box: free text plus an optional image, then a billed fill.</summary>
    private Gtk.Box AiBox()
    {
        var box = Gtk.Box.New(Orientation.Vertical, 8);
        var head = Gtk.Box.New(Orientation.Horizontal, 8);
        head.Append(Ui.Avatar(26));
        head.Append(Ui.Label(Tx.W("crm_ai_title"), "ory-b-h3"));
        box.Append(head);
        box.Append(Ui.Label(Strings.Get(Tx.Lang, "aix.crm.hint"), "ory-b-muted", wrap: true));
        // GTK refuses a re-parent - the editor survives a field redraw on a new box.
        (_aiBox.GetParent() as Gtk.Box)?.Remove(_aiBox);
        box.Append(_aiBox);

        // A wrap, not a plain box, so the controls do not widen the sidebar.
        var bar = Wrap.New();
        bar.SetChildSpacing(8);
        bar.SetLineSpacing(8);
        bar.SetAlign(0);
        // The button starts with an empty action; DictateButton receives it with its labels, a
        // transcriber and a text sink.
        var speak = ActivityBUi.Btn(Strings.Get(Tx.Lang, "aix.crm.record"), "\uF130", "ghost", () => { });
        _ = new DictateButton(speak,
            Strings.Get(Tx.Lang, "aix.crm.record"), Strings.Get(Tx.Lang, "aix.crm.stop"), Strings.Get(Tx.Lang, "aix.crm.tr"),
            Strings.Get(Tx.Lang, "aix.fld.micerr"), Strings.Get(Tx.Lang, "aix.fld.trerr"),
            wav => Telronex.Core.Voice.Dictation.TranscribeAsync(Services.Api, wav),
            text =>
            {
                // A transcript is added after any existing text with one space; "call back" plus
                // "tomorrow" gives "call back tomorrow".
                var current = ActivityBUi.AreaText(_aiText);
                _aiText.GetBuffer().SetText(current.Length > 0 ? current + " " + text : text, -1);
            },
            msg => ActivityBUi.Note(_toasts, msg));
        bar.Append(speak);

        var preview = Gtk.Box.New(Orientation.Horizontal, 6);
        var photo = ActivityBUi.Btn(Tx.W("crm_ai_photo"), "\uF030", "ghost", () => _ = PickPhotoAsync(preview));
        photo.SetTooltipText(Tx.W("crm_ai_photo_hint"));
        bar.Append(photo);
        bar.Append(preview);

        Button? go = null;
        // go is declared first so the click handler can pass the button itself to FillAsync, which
        // disables it during the request.
        go = ActivityBUi.Btn(Tx.W("crm_ai_fill"), "\uF0D0", "primary", () => _ = FillAsync(go!));
        bar.Append(go);
        var cost = Gtk.Box.New(Orientation.Horizontal, 4);
        var bolt = Ui.Fa("\uF0E7", 11); bolt.AddCssClass("ory-b-accent");
        cost.Append(bolt);
        cost.Append(Ui.Label("1", "ory-b-muted"));
        cost.SetTooltipText(Tx.W("crm_ai_cost"));
        cost.SetValign(Align.Center);
        bar.Append(cost);

        box.Append(bar);
        return ActivityBUi.Card(box);
    }

    /// <summary>
    /// Lets the user pick an image for the AI fill, keeps it as a data URL, and shows a thumbnail
    /// with a remove button. A file without a path, or one that does not read as an image, changes
    /// nothing and keeps any earlier photo.
    /// </summary>
    private async Task PickPhotoAsync(Gtk.Box preview)
    {
        var picker = FileDialog.New();
        var filter = Gtk.FileFilter.New();
        // The dialog lists only image MIME types.
        filter.AddMimeType("image/*");
        var filters = Gio.ListStore.New(Gtk.FileFilter.GetGType());
        filters.Append(filter);
        picker.SetFilters(filters);
        try
        {
            var file = await picker.OpenAsync((Gtk.Window)Widget.GetRoot());
            if (file?.GetPath() is not { } path) return;
            if (await Attachments.ReadAsync(path) is not { IsImage: true } shot) return;
            _aiImage = shot.DataUrl;
            // Any earlier thumbnail is cleared, so at most one photo is shown and sent.
            ActivityBUi.Empty(preview);
            var thumb = Gtk.Picture.NewForFilename(path);
            thumb.SetSizeRequest(48, 34);
            thumb.SetContentFit(ContentFit.Cover);
            preview.Append(thumb);
            // Removing the photo clears both the preview and _aiImage.
            preview.Append(ActivityBUi.IconBtn("\uF00D", Tx.W("crm_cancel"), () => { _aiImage = null; ActivityBUi.Empty(preview); }));
        }
        catch (GLib.GException) { /* the dialog was dismissed */ }
    }

    /// <summary>
    /// Sends the prompt, the record's current values and any photo to the AI. Accept keeps the
    /// fields it allows, and any that remain are saved in one PutAsync. The prompt and photo are
    /// kept afterwards.
    /// </summary>
    private async Task FillAsync(Button go)
    {
        var prompt = ActivityBUi.AreaText(_aiText).Trim();
        // Nothing is sent when there is neither text nor a photo.
        if (prompt.Length == 0 && _aiImage is null) return;
        go.SetSensitive(false);
        try
        {
            var raw = await _data.AiFillAsync(_def.Ai!, prompt, ActivityBSheets.Current(_def, _r), _aiImage);
            var body = ActivityBSheets.Accept(_def, raw);
            if (body.Count > 0) await PutAsync(body);
            // The count goes into "{n}" and is shown even when it is 0. When nothing was accepted,
            // PutAsync is skipped and no redraw happens.
            ActivityBUi.Note(_toasts, Tx.W("crm_ai_filled").Replace("{n}", body.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        catch (ApiException e) { ActivityBUi.Failed(_toasts, e); }
        finally { go.SetSensitive(true); }
    }

    /// <summary>The booking's side panels - origin, then the distilled summary.</summary>
    private Gtk.Box BookingSide()
    {
        // Shorthand for reading a string field of the booking.
        string Str(string k) => ActivityBData.Str(_r, k);
        var side = Gtk.Box.New(Orientation.Vertical, 14);

        var origin = Gtk.Box.New(Orientation.Vertical, 8);
        origin.Append(H3("\uF086", Tx.W("crm_bk_origin"), regular: true));
        var campaign = BookingDetail.Campaign(_r, Tx);
        if (campaign is not null) origin.Append(CampaignView(campaign));
        if (ActivityBData.Bool(_r, "has_conversation"))
        {
            // Id from the server, never rebuilt from the display name.
            var key = ActivityBData.Str(_r, "conversation_key");
            var open = ActivityBUi.Btn(Tx.W("crm_open_conversation"), "\uF086", "ghost",
                () => _openPage("activity", $"/activity/conversations/{key}"), flat: true);
            open.SetHalign(Align.Start);
            origin.Append(open);
            // Each excerpt line is named by role: "client", "owner", and otherwise the user's AI
            // name when set, else a generic AI word.
            foreach (var m in ActivityBData.Objects(_r["origin_excerpt"]))
            {
                var role = ActivityBData.Str(m, "role");
                var who = role == "client" ? Tx.W("crm_bk_client")
                    : role == "owner" ? Tx.W("act.agenda.bk_you")
                      : Services.Session.Me?.AiName is { Length: > 0 } ai ? ai : Tx.W("flow.piece.ai");
                var line = Gtk.Label.New("");
                // Both the name and the message are escaped, so markup characters in chat text
                // show as written.
                line.SetMarkup($"<b>{GLib.Functions.MarkupEscapeText(who, -1)}:</b> "
                    + GLib.Functions.MarkupEscapeText(ActivityBData.Str(m, "text"), -1));
                line.SetWrap(true);
                line.SetXalign(0);
                line.AddCssClass("ory-b-cell");
                origin.Append(line);
            }
        }
        else if (campaign is null) origin.Append(Ui.Label(Tx.W("crm_bk_no_conv"), "ory-b-muted", wrap: true));
        side.Append(ActivityBUi.Card(origin));

        var summary = Gtk.Box.New(Orientation.Vertical, 8);
        summary.Append(H3("\uF0D0", Tx.W("crm_bk_summary")));
        // The date is shown through DmyFromYmd, falling back to "data_str" when that gives
        // nothing.
        var when = ActivityBText.DmyFromYmd(Str("date"));
        // Time and duration are added only when present; with time "14:00" and duration "30 min"
        // the slot reads "<date> 14:00 (30 min)".
        var slot = (when is { Length: > 0 } ? when : Str("data_str"))
            + (Str("time").Length > 0 ? " " + Str("time") : "")
            + (Str("duration").Length > 0 ? " (" + Str("duration") + ")" : "");
        // Blank parts are dropped before joining, so a missing service or client leaves no empty
        // gap between separators.
        var brief = string.Join(" · ", new[]
        {
            Str("service"),
            slot,
            Str("client_name"),
            Tx.Channel(Str("channel")),
            ActivityBText.Label(Tx.BookingStatus, Str("status")),
        }.Where(s => s.Trim().Length > 0));
        summary.Append(Ui.Label(brief, "ory-b-muted", wrap: true));

        var host = Gtk.Box.New(Orientation.Vertical, 0);
        SummaryInto(host, Str("ai_summary"));
        summary.Append(host);
        Button? go = null;
        go = ActivityBUi.Btn(Tx.W("") + "  ⚡1", "\uF0D0", "ghost",
            async () =>
            {
                go!.SetSensitive(false);
                try
                {
                    // The new summary is stored only in _r and redrawn inside host, without
                    // PutAsync or a full Draw, so the rest of the page stays as it is.
                    var text = await _data.BookingSummaryAsync(_id, BookingDetail.SummaryLang(Tx.Lang));
                    _r["ai_summary"] = text;
                    SummaryInto(host, text);
                    ActivityBUi.Saved(_toasts);
                }
                catch (ApiException e) { ActivityBUi.Failed(_toasts, e); }
                finally { go.SetSensitive(true); }
            });
        go.SetHalign(Align.Start);
        summary.Append(go);
        side.Append(ActivityBUi.Card(summary));
        return side;
    }

    /// <summary>
    /// Replaces the host's content with the summary's blocks. Blocks of kind "label" are bold,
    /// blocks of kind "point" are indented, and the top margin is 8 only when there is at least one
    /// block.
    /// </summary>
    private static void SummaryInto(Gtk.Box host, string text)
    {
        // The first child is read again after each removal until the box is empty.
        for (var c = host.GetFirstChild(); c is not null; c = host.GetFirstChild()) host.Remove(c);
        var blocks = BookingDetail.Blocks(text);
        host.SetMarginTop(blocks.Count > 0 ? 8 : 0);
        for (var i = 0; i < blocks.Count; i++)
        {
            var b = blocks[i];
            var label = Ui.Label(b.Text, b.Kind == "label" ? "ory-b-cell-b" : "ory-b-cell", wrap: true);
            label.SetSelectable(true);
            // Each label block after the first gets a larger gap above it, separating the
            // sections.
            label.SetMarginTop(b.Kind == "label" && i > 0 ? 12 : 3);
            label.SetMarginBottom(3);
            if (b.Kind == "point") label.SetMarginStart(14);
            host.Append(label);
        }
    }

    /// <summary>
    /// Shows campaign lines with their optional dimmed notes, then each message under its heading.
    /// Message text sits in a scroller that grows to 340 px and then scrolls.
    /// </summary>
    private static Gtk.Box CampaignView(BookingCampaign c)
    {
        var box = Gtk.Box.New(Orientation.Vertical, 4);
        box.SetMarginBottom(12);
        foreach (var line in c.Lines)
        {
            var l = Ui.Label(line.Text, line.Bold ? "ory-b-cell-b" : "ory-b-muted", wrap: true);
            l.SetSelectable(true);
            box.Append(l);
            if (line.Note is { } note)
            {
                var n = Ui.Label(note, "ory-b-muted", wrap: true);
                n.SetOpacity(0.8);
                box.Append(n);
            }
        }
        foreach (var msg in c.Messages)
        {
            var h = Ui.Label(msg.Heading, msg.HeadingBold ? "ory-b-cell-b" : "ory-b-muted", wrap: true);
            h.SetMarginTop(10);
            box.Append(h);
            if (msg.Sub.Length > 0) box.Append(Ui.Label(msg.Sub, "ory-b-muted", wrap: true));
            var text = Ui.Label(msg.Text, "ory-b-cell", wrap: true);
            text.SetSelectable(true);
            var view = ScrolledWindow.New();
            view.SetPolicy(PolicyType.Never, PolicyType.Automatic);
            view.SetPropagateNaturalHeight(true);
            view.SetMaxContentHeight(340);
            view.SetChild(text);
            var pre = Gtk.Box.New(Orientation.Vertical, 0);
            pre.AddCssClass("ory-b-cbox");
            pre.Append(view);
            box.Append(pre);
        }
        return box;
    }

    /// <summary>
    /// Escapes text for Pango markup, for strings placed inside SetMarkup.
    /// </summary>
    private static string Esc(string s) => GLib.Functions.MarkupEscapeText(s, -1);

    /// <summary>
    /// Adds an edit pen beside the heading title on saved, editable records whose title key is a
    /// field other than a button. It depends on Head's layout: the title label is the last child of
    /// the first child box of the first child box. Any other shape adds no pen.
    /// </summary>
    private void TitlePen(Gtk.Box head)
    {
        if (New || ReadOnly || _def.Field(AgendaRecord.TitleKey(_def.Kind)) is not { } tkf
            || tkf.Type == SheetFieldType.Button) return;
        if (head.GetFirstChild() is not Gtk.Box line || line.GetFirstChild() is not Gtk.Box left) return;
        if (left.GetLastChild() is not Label title) return;
        Button? pen = null;
        // pen is declared first so the handler can hand the button to TitleEdit, which hides it
        // while editing.
        pen = ActivityBUi.IconBtn("\uF304", Tx.W("act.agenda.sx_edit"), () => TitleEdit(left, title, pen!, tkf));
        pen.AddCssClass("pen");
        left.Append(pen);
    }

    /// <summary>The heading's title becomes the SAME entry field a record's own edit
    /// shows - borderless on the line, no box, no heading icon.</summary>
    private void TitleEdit(Gtk.Box h, Label title, Button pen, SheetField f)
    {
        // Closes any open field editor, so only one editor is open at a time.
        _closeEditor?.Invoke();
        var box = Gtk.Box.New(Orientation.Horizontal, 6);
        box.SetValign(Align.Center);
        var inp = Entry.New();
        inp.SetText(ActivityBSheets.Raw(f, _r));
        inp.AddCssClass("ory-b-title-entry");
        inp.SetSizeRequest(240, -1);
        inp.SetHexpand(true);
        var ok = Button.New();
        ok.SetChild(Ui.Fa("\uF00C", 12));
        ok.AddCssClass("ory-b-ok");
        ok.SetTooltipText(Tx.W("crm_save"));
        var no = Button.New();
        no.SetChild(Ui.Fa("\uF00D", 12));
        no.AddCssClass("ory-b-no");
        no.SetTooltipText(Tx.W("crm_cancel"));
        box.Append(inp);
        box.Append(ok);
        box.Append(no);
        title.SetVisible(false);
        pen.SetVisible(false);
        // The editor is appended to the title's own box, with the title and pen hidden beside it.
        h.Append(box);

        void Cancel()
        {
            h.Remove(box);
            title.SetVisible(true);
            pen.SetVisible(true);
            _closeEditor = null;
        }
        async Task Save()
        {
            var value = inp.GetText().Trim();
            // The trimmed text is compared with the current raw value; an unchanged title closes
            // the editor without a request.
            if (value == ActivityBSheets.Raw(f, _r)) { Cancel(); return; }
            ok.SetSensitive(false);
            if (!await PutAsync(new JsonObject { [f.Key] = value })) ok.SetSensitive(true);
        }
        _closeEditor = Cancel;
        ok.OnClicked += (_, _) => _ = Save();
        no.OnClicked += (_, _) => Cancel();
        // Enter in the entry saves, and Escape anywhere in the box cancels.
        inp.OnActivate += (_, _) => _ = Save();
        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) => { if (e.Keyval != (uint)Gdk.Constants.KEY_Escape) return false; Cancel(); return true; };
        box.AddController(keys);
        inp.GrabFocus();
        // All text is selected so typing replaces the old title.
        inp.SelectRegion(0, -1);
    }

    /// <summary>
    /// An editable list of item rows, each with name, quantity and price entries. _items mirrors
    /// the widgets in _rows in order, and Read turns it into values.
    /// </summary>
    private sealed class ItemsEditor
    {
        public Gtk.Box Root { get; } = Gtk.Box.New(Orientation.Vertical, 8);
        private readonly Gtk.Box _rows = Gtk.Box.New(Orientation.Vertical, 6);
        private readonly List<(Gtk.Box Row, Entry Name, Entry Qty, Entry Price)> _items = new();

        public ItemsEditor(List<JsonObject> items)
        {
            var headers = Gtk.Box.New(Orientation.Horizontal, 6);
            var name = Ui.Label(ActivityBSheet.Tx.W("crm_item_name"), "ory-b-muted2"); name.SetHexpand(true);
            headers.Append(name);
            var qty = Ui.Label(ActivityBSheet.Tx.W("crm_item_qty"), "ory-b-muted2"); qty.SetSizeRequest(80, -1);
            headers.Append(qty);
            var price = Ui.Label(ActivityBSheet.Tx.W("crm_item_price"), "ory-b-muted2"); price.SetSizeRequest(148, -1);
            headers.Append(price);
            Root.Append(headers);
            Root.Append(_rows);
            // An empty list starts with one blank row of quantity 1, so there is always a row to
            // type into.
            if (items.Count == 0) Add("", 1, null);
            foreach (var o in items)
                Add(ActivityBData.Str(o, "name"), ActivityBData.Num(o, "qty") ?? 1, ActivityBData.Num(o, "unit_price"));
            var add = ActivityBUi.Btn(ActivityBSheet.Tx.W("crm_item_add"), "\uF067", "ghost", () => Add("", 1, null));
            add.SetHalign(Align.Start);
            Root.Append(add);
        }

        private void Add(string name, double qty, double? price)
        {
            var row = Gtk.Box.New(Orientation.Horizontal, 6);
            var nameE = Entry.New(); nameE.SetText(name); nameE.SetPlaceholderText(ActivityBSheet.Tx.W("crm_item_name"));
            nameE.SetHexpand(true);
            // "0.##" in the invariant culture gives 3 as "3", 2.5 as "2.5" and 1.239 as "1.24".
            var qtyE = Entry.New(); qtyE.SetText(qty.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)); qtyE.SetWidthChars(6);
            var priceE = Entry.New(); priceE.SetText(price?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) ?? ""); priceE.SetWidthChars(9);
            row.Append(nameE);
            row.Append(qtyE);
            row.Append(priceE);
            var entry = (row, nameE, qtyE, priceE);
            // The remove button drops both the widget row and its tuple, so Read no longer sees
            // it.
            row.Append(ActivityBUi.IconBtn("\uF00D", "×", () => { _rows.Remove(row); _items.Remove(entry); }));
            _items.Add(entry);
            _rows.Append(row);
        }

        /// <summary>
        /// Returns every row, including those with an empty name. Unreadable quantities become 1
        /// and unreadable prices 0.
        /// </summary>
        public List<(string Name, double Qty, double Price)> Read() =>
            _items.Select(i => (i.Name.GetText(), Num(i.Qty.GetText(), 1), Num(i.Price.GetText(), 0))).ToList();

        /// <summary>
        /// A comma is treated as the decimal point, so "12,50" reads as 12.5. Thousands separators
        /// are not accepted: "1.234,5" becomes "1.234.5", which fails, so the fallback is returned.
        /// </summary>
        private static double Num(string s, double fallback) =>
            double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;
    }

    // ----- the record as events/bookings show one -----

    private void SetEdit(bool on) { _gEdit = on; Draw(); if (Widget is ScrolledWindow s) s.GetVadjustment()?.SetValue(0); }

    /// <summary>
    /// Draws a saved record as a card. The header holds back and, in read mode, done, edit and
    /// delete. The main column is the read card or the form, depending on _gEdit. The sidebar shows
    /// the AI box while editing and the booking or event panels while reading, with the same
    /// one-column fallback Draw uses.
    /// </summary>
    private void DrawRecord()
    {
        var booking = _def.Kind == "bookings";
        // The when is worked out from the kind, the record and the loaded services, then turned
        // into text for the current language.
        var w = AgendaRecord.When(_def.Kind, _r, _sheets.Services);
        var whenTxt = AgendaRecord.WhenText(w, Tx.Lang);
        var head = Wrap.New();
        head.SetChildSpacing(8);
        head.SetLineSpacing(8);
        head.SetAlign(1);
        head.Widget.SetHalign(Align.End);
        head.Append(ActivityBUi.Btn(Tx.W("crm_back"), "\uF060", "ghost", _home));
        // In edit mode the header keeps only back; the form carries its own cancel and save.
        if (!_gEdit)
        {
            // New is not checked here, because DrawRecord only runs for saved records.
            if (!ReadOnly && _def.Done(_r) is { } done)
                head.Append(ActivityBUi.Btn(done.Label, "\uF00C", "ok",
                    () => _ = PutAsync(new JsonObject { ["status"] = done.Status })));
            head.Append(ActivityBUi.Btn(Tx.W("act.agenda.gv_edit"), "\uF304", "primary", () => SetEdit(true)));
            var trash = ActivityBUi.Btn("", "\uF2ED", "danger", () => _ = DeleteRecordAsync(), flat: true);
            trash.SetTooltipText(Tx.W("crm_delete"));
            head.Append(trash);
        }
        _body.Append(head.Widget);
        var main = _gEdit ? RecordForm(w) : RecordRead(w, whenTxt);
        var side = Gtk.Box.New(Orientation.Vertical, 14);
        if (_gEdit && _def.Ai is not null && !ReadOnly) side.Append(AiBox());
        if (!_gEdit) side.Append(booking ? BookingSide() : EventSide(whenTxt));
        if (side.GetFirstChild() is null)
        {
            var clamp = Adw.Clamp.New();
            clamp.SetMaximumSize(820);
            clamp.SetHalign(Align.Start);
            clamp.SetChild(main);
            _body.Append(clamp);
            return;
        }
        var pair = Gtk.Box.New(Orientation.Horizontal, 16);
        main.SetHexpand(true);
        // Aligned to the top, so a short card does not stretch to the sidebar's height.
        main.SetValign(Align.Start);
        pair.Append(main);
        side.SetSizeRequest(320, -1);
        pair.Append(side);
        _body.Append(pair);
    }

    /// <summary>The record's card.</summary>
    private static Gtk.Box GvBox(Widget child)
    {
        var card = Gtk.Box.New(Orientation.Vertical, 0);
        card.AddCssClass("ory-gv");
        card.Append(child);
        return card;
    }

    /// <summary>One read row - the icon, then label + value beside it.
    /// <paramref name="form"/> paints the accent icon instead (the edit mode).</summary>
    private static Gtk.Box GvRow((string Glyph, bool Regular) icon, string? label, Widget content, bool form = false)
    {
        var row = Gtk.Box.New(Orientation.Horizontal, 16);
        row.AddCssClass("ory-gv-row");
        // The label is optional; rows built with null show only the content beside the icon.
        var ic = Ui.Fa(icon.Glyph, 14, icon.Regular);
        ic.AddCssClass("ory-gv-ic");
        // The "ge" class gives the icon the accent style of edit mode.
        if (form) ic.AddCssClass("ge");
        ic.SetValign(Align.Start);
        row.Append(ic);
        var text = Gtk.Box.New(Orientation.Vertical, form ? 4 : 2);
        text.SetHexpand(true);
        if (label is not null) text.Append(Ui.Label(label, "ory-gv-l"));
        text.Append(content);
        row.Append(text);
        return row;
    }

    /// <summary>
    /// A wrapped, selectable value label in the card style.
    /// </summary>
    private static Label GvText(string text)
    {
        var label = Ui.Label(text, "ory-gv-v", wrap: true);
        label.SetSelectable(true);
        return label;
    }

    /// <summary>
    /// A link button with the card's smaller link style added.
    /// </summary>
    private static Button SmallLink(string text, Action click)
    {
        var link = Link(text, click);
        link.AddCssClass("ory-gv-link");
        return link;
    }

    /// <summary>
    /// Opens a URI with the page's window as the parent.
    /// </summary>
    private void OpenUri(string uri) => Gtk.Functions.ShowUri(Widget.GetRoot() as Gtk.Window, uri, 0);

    /// <summary>
    /// Keeps only digits and '+' before building the tel: URI.
    /// </summary>
    private void OpenTel(string number) => OpenUri("tel:" + new string(number.Where(c => char.IsDigit(c) || c == '+').ToArray()));

    /// <summary>
    /// Shows a meeting link with join and copy buttons. When the meet has a meeting id, it also
    /// shows a button to that meeting's page.
    /// </summary>
    private Gtk.Box MeetView(BookingMeet meet)
    {
        var col = Gtk.Box.New(Orientation.Vertical, 0);
        col.Append(SmallLink(meet.Link, () => OpenExt(meet.Link)));
        var btns = Gtk.Box.New(Orientation.Horizontal, 8);
        btns.SetMarginTop(8);
        btns.Append(ActivityBUi.Btn(Tx.W("crm_join"), "\uF03D", "ok", () => OpenExt(meet.Link)));
        btns.Append(ActivityBUi.Btn(Tx.W(""), "\uF0C5", "ghost", () =>
        {
            // Copies the link and shows the saved toast as confirmation.
            Widget.GetClipboard().SetText(meet.Link);
            ActivityBUi.Saved(_toasts);
        }, flat: true));
        if (meet.MeetingId is { } mid)
            btns.Append(ActivityBUi.Btn(Strings.Get(Tx.Lang, "cm.n_meetings"), "\uF590", "ghost",
                () => _openPage("reunioes", "/reunioes/" + mid.ToString(System.Globalization.CultureInfo.InvariantCulture))));
        col.Append(btns);
        return col;
    }

    /// <summary>
    /// Opens only absolute http or https links; anything else, such as a relative path or a mailto:
    /// link, does nothing.
    /// </summary>
    private void OpenExt(string link)
    {
        if (Uri.TryCreate(link, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https") OpenUri(uri.AbsoluteUri);
    }

    /// <summary>When and who, then the record's own rows.</summary>
    private Gtk.Box RecordRead(RecordWhen w, string whenTxt)
    {
        var booking = _def.Kind == "bookings";
        var card = Gtk.Box.New(Orientation.Vertical, 0);
        // The dot beside the title and its when.
        var top = Gtk.Box.New(Orientation.Horizontal, 16);
        top.SetMarginBottom(18);
        var udot = Gtk.Box.New(Orientation.Horizontal, 0);
        udot.AddCssClass("ory-gv-dot");
        // The "ev" class sets event dots apart from booking dots.
        if (!booking) udot.AddCssClass("ev");
        udot.SetValign(Align.Start);
        top.Append(udot);
        var heading = Gtk.Box.New(Orientation.Vertical, 0);
        heading.SetHexpand(true);
        var title = Ui.Label(_def.Title(_r), "ory-gv-title", wrap: true);
        title.SetSelectable(true);
        heading.Append(title);
        var stamp = Ui.Label("", "ory-gv-when", wrap: true);
        // The duration is shown only when minutes are above 0 and the start is not marked NoTime;
        // 45 minutes adds a dimmed " (45 min)".
        var dur = w.Minutes > 0 && !(w.Start.HasValue && w.NoTime) ? $" <span alpha='75%'>({w.Minutes} min)</span>" : "";
        // whenTxt is escaped, while dur is markup added on purpose.
        stamp.SetMarkup(Esc(whenTxt) + dur);
        heading.Append(stamp);
        top.Append(heading);
        card.Append(top);

        if (booking)
        {
            // Only bookings get the client row, and only when AgendaRecord.Contact finds one.
            if (AgendaRecord.Contact(_r) is { } contact)
                card.Append(GvRow(("\uF007", true), Tx.W("act.agenda.gv_client"), PersonView(contact)));
        }
        var people = AgendaRecord.People(_r);
        if (people.Count > 0)
        {
            var col = Gtk.Box.New(Orientation.Vertical, 0);
            foreach (var p in people) col.Append(PersonView(p));
            // The label carries the count, for example "<people word> · 3".
            card.Append(GvRow(("\uF500", false), $"{Tx.W("act.agenda.gv_ppl")} · {people.Count}", col));
        }
        if (booking && BookingDetail.Meet(_r) is { } meet)
            card.Append(GvRow(("\uF03D", false), Tx.W("") + (meet.Platform.Length > 0 ? $" · {meet.Platform}" : ""), MeetView(meet)));
        if (AgendaRecord.ExtLink(_r) is { Length: > 0 } ext)
            card.Append(GvRow(("\uF133", true), null,
                SmallLink(Tx.W("act.agenda.gv_open") + " ›", () => OpenExt(ext))));

        // The remaining rows come from AgendaRecord.ReadRows, which is given Display to turn each
        // field into text.
        foreach (var f in AgendaRecord.ReadRows(_def, _r, field => _sheets.Display(field, _r)))
            card.Append(GvRow(AgendaRecord.Icon(f.Key), f.Label, RecordValue(f)));
        return GvBox(card);
    }

    /// <summary>
    /// Chooses the widget for one read value. The checks run in order: tag, lead link, client name
    /// with a phone link, phone link, then plain text.
    /// </summary>
    private Widget RecordValue(SheetField f)
    {
        var text = _sheets.Display(f, _r);
        var raw = ActivityBSheets.Raw(f, _r);
        if (f.Tag)
            return ActivityBUi.Tag(text, ActivityBText.Tone(raw switch
            {
                "1" => "confirmed", "0" => "cancelled", var r => r,
            }));
        if (f.Type == SheetFieldType.Lead)
            return SmallLink(text, () => _openPage("activity", $"/activity/leads/{raw}"));
        // The client name gets the record's phone as a tel link beside it, when the record has a
        // phone.
        if (f.Key == "client_name" && ActivityBData.Str(_r, "phone") is { Length: > 0 } client)
        {
            var wrap = Gtk.Box.New(Orientation.Horizontal, 0);
            wrap.Append(GvText(text + " · "));
            wrap.Append(SmallLink(client, () => OpenTel(client)));
            return wrap;
        }
        if (f.Type == SheetFieldType.Phone) return SmallLink(text, () => OpenTel(text));
        return GvText(text);
    }

    /// <summary>A person's line - an avatar initial, the name and facts, then the links.</summary>
    private Gtk.Box PersonView(RecordPerson p)
    {
        var row = Gtk.Box.New(Orientation.Horizontal, 12);
        Ui.Margins(row, 7, 0, 7, 0);
        var av = Label.New(p.Initial);
        av.AddCssClass("ory-gv-av");
        av.SetValign(Align.Start);
        row.Append(av);
        var col = Gtk.Box.New(Orientation.Vertical, 2);
        col.SetHexpand(true);
        var name = Ui.Label("", "ory-gv-v", wrap: true);
        var facts = AgendaRecord.PersonFacts(p, Tx);
        // The name is bold, followed by smaller dimmed facts; both are escaped.
        name.SetMarkup($"<b>{Esc(p.Name)}</b>" + (facts.Length > 0 ? $"<span size='small' alpha='70%'>{Esc(facts)}</span>" : ""));
        name.SetSelectable(true);
        col.Append(name);
        var wrap = Wrap.New();
        wrap.SetChildSpacing(14);
        wrap.SetLineSpacing(2);
        wrap.SetAlign(0);
        var anything = false;
        if (p.ConversationKey.Length > 0)
        {
            // The link is labelled with the email but opens the conversation, with its key escaped
            // for the path.
            wrap.Append(SmallLink(p.Email, () => _openPage("activity", $"/activity/conversations/{Uri.EscapeDataString(p.ConversationKey)}")));
            anything = true;
        }
        if (p.ShowsPhone)
        {
            wrap.Append(SmallLink(p.Phone, () => OpenTel(p.Phone)));
            anything = true;
        }
        if (p.LeadId is { } lead)
        {
            wrap.Append(SmallLink(Tx.W("act.agenda.gv_card") + " ›", () => _openPage("activity", "/activity/leads/" + lead.ToString(System.Globalization.CultureInfo.InvariantCulture))));
            anything = true;
        }
        // The links row is added only when at least one link exists.
        if (anything) col.Append(wrap.Widget);
        row.Append(col);
        return row;
    }

    /// <summary>The record edit - title, the when line, then the fields.</summary>
    private Gtk.Box RecordForm(RecordWhen w)
    {
        var booking = _def.Kind == "bookings";
        var card = Gtk.Box.New(Orientation.Vertical, 0);
        var titleKey = AgendaRecord.TitleKey(_def.Kind);
        var titleField = _def.Field(titleKey);
        var title = Entry.New();
        // The title is prefilled from the kind's title field, or left blank when the definition
        // has none.
        title.SetText(titleField is null ? "" : ActivityBSheets.Raw(titleField, _r));
        // No title label and no heading logo in edit mode - the ghost entry carries
        // its own name, like every other field in the app.
        title.SetPlaceholderText(Tx.W("act.agenda.gv_title"));
        title.AddCssClass("ory-ge-title");
        title.SetHexpand(true);
        card.Append(title);

        // Date, then start and end as hh:mm.
        ActivityBUi.DateField dp = new(w.Start?.Date ?? (booking ? ActivityBText.Day(ActivityBData.Str(_r, "date")) : null));
        // NoTime records show blank times even when a start or end exists.
        var st = Entry.New(); st.SetText(w.Start is { } s1 ? (w.NoTime ? "" : AgendaRecord.Hm(s1)) : "");
        var en = Entry.New(); en.SetText(w.End is { } e1 ? (w.NoTime ? "" : AgendaRecord.Hm(e1)) : "");
        foreach (var e in new[] { st, en }) { e.SetPlaceholderText("hh:mm"); e.SetMaxLength(5); e.SetWidthChars(6); }
        st.SetTooltipText(Tx.W("crm_f_time"));
        en.SetTooltipText(Tx.W("act.agenda.gv_to"));
        var when = Wrap.New();
        when.SetChildSpacing(10);
        when.SetLineSpacing(8);
        when.SetAlign(0);
        var whenIc = Ui.Fa("\uF017", 14, regular: true);
        whenIc.AddCssClass("ory-gv-ic");
        whenIc.SetValign(Align.Center);
        when.Append(whenIc);
        when.Append(dp.Root);
        when.Append(st);
        var dash = Ui.Label(Tx.W("act.agenda.gv_to"), "ory-b-muted");
        dash.SetValign(Align.Center);
        when.Append(dash);
        when.Append(en);
        when.Widget.SetMarginTop(6);
        when.Widget.SetMarginBottom(14);
        card.Append(when.Widget);

        // Each field's getter returns raw text; SaveBody does the conversion, unlike Edit's read
        // functions, which build JSON.
        var readers = new Dictionary<string, Func<string>>();
        foreach (var f in AgendaRecord.EditFields(_def))
        {
            var before = ActivityBSheets.Raw(f, _r);
            Widget input;
            switch (f.Type)
            {
                case SheetFieldType.Select or SheetFieldType.Lead:
                    var opts = f.Type == SheetFieldType.Lead ? _data.LeadChoices(before) : f.Options?.Invoke() ?? Array.Empty<(string, string)>();
                    var combo = ActivityBUi.Combo(opts, before, label: f.Label);
                    combo.SetHexpand(true);
                    readers[f.Key] = () => ActivityBUi.ComboKey(combo, opts);
                    input = combo;
                    break;
                case SheetFieldType.Text:
                    var (area, view) = ActivityBUi.Area(before, 90);
                    readers[f.Key] = () => ActivityBUi.AreaText(view);
                    input = area;
                    break;
                case SheetFieldType.Day:
                    var df = new ActivityBUi.DateField(ActivityBText.Day(before));
                    // Day values are read here in Dmy form, the same form the form's date is
                    // passed in.
                    readers[f.Key] = () => df.Value is { } m ? ActivityBText.Dmy(m) : "";
                    input = df.Root;
                    break;
                case SheetFieldType.Phone:
                    var (acc, acode, _) = AccountGtk.PhoneField(before, f.Label, null, "");
                    acc.SetHexpand(true);
                    // The phone field's own getter is stored, keeping its code-plus-digits value.
                    readers[f.Key] = acode;
                    input = acc;
                    break;
                default:
                    var entry = Entry.New();
                    entry.SetText(before);
                    entry.SetPlaceholderText(f.Label);
                    if (f.Type == SheetFieldType.Number) entry.SetInputPurpose(InputPurpose.Number);
                    readers[f.Key] = () => entry.GetText();
                    input = entry;
                    break;
            }
            input.SetHexpand(true);
            card.Append(GvRow(AgendaRecord.Icon(f.Key), f.Label, input, form: true));
        }

        // Cancel and save below the frame, right.
        var bar = Gtk.Box.New(Orientation.Horizontal, 8);
        bar.SetHalign(Align.End);
        bar.SetMarginTop(16);
        bar.Append(ActivityBUi.Btn(Tx.W("act.agenda.gv_cancel"), null, "ghost", () => SetEdit(false)));
        Button? go = null;
        go = ActivityBUi.Btn(Tx.W("act.agenda.gv_save"), "\uF00C", "primary", async () =>
        {
            // Values are read only when save is clicked; a cleared date is passed as an empty
            // string.
            var body = AgendaRecord.SaveBody(_def, _r, title.GetText(),
                dp.Value is { } m ? ActivityBText.Dmy(m) : "", st.GetText(), en.GetText(),
                readers.ToDictionary(k => k.Key, k => k.Value()));
            go!.SetSensitive(false);
            // _gEdit is cleared before PutAsync so its redraw shows the read card. If the save
            // fails, the form stays and edit mode comes back.
            _gEdit = false;
            if (!await PutAsync(body)) { _gEdit = true; go.SetSensitive(true); }
        });
        bar.Append(go);
        card.Append(bar);
        // Focus is deferred to an idle call at priority 200, which runs once because it returns
        // false, so the entry is on screen first. This only happens when the title is empty.
        if (title.GetText().Length == 0) _ = GLib.Functions.IdleAdd(200, () => { title.GrabFocus(); return false; });
        return GvBox(card);
    }

    /// <summary>Event side panels - the origin, then the summary.</summary>
    private Gtk.Box EventSide(string whenTxt)
    {
        var side = Gtk.Box.New(Orientation.Vertical, 14);
        var from = Gtk.Box.New(Orientation.Vertical, 8);
        from.Append(H3("\uF05A", Tx.W("act.agenda.gx_origin")));
        var calendar = AgendaRecord.FromCalendar(_r);
        var o = Ui.Label("", "ory-b-muted", wrap: true);
        var cat = ActivityBData.Str(_r, "category");
        o.SetMarkup(Esc(AgendaRecord.Origin(_r, Tx)) + (calendar && cat.Length > 0 ? $" · <b>{Esc(cat)}</b>" : ""));
        from.Append(o);
        if (calendar && AgendaRecord.ExtLink(_r) is { Length: > 0 } ext)
        {
            var open = ActivityBUi.Btn(Tx.W("act.agenda.gv_open"), "\uF133", "ghost", () => OpenExt(ext), flat: true);
            open.SetHalign(Align.Start);
            open.SetMarginTop(2);
            from.Append(open);
        }
        side.Append(ActivityBUi.Card(from));
        var sx = Gtk.Box.New(Orientation.Vertical, 8);
        sx.Append(H3("\uF0D0", Tx.W("act.agenda.gx_summary")));
        sx.Append(Ui.Label(AgendaRecord.Summary(_r, whenTxt, Tx), "ory-b-muted", wrap: true));
        side.Append(ActivityBUi.Card(sx));
        return side;
    }

    /// <summary>
    /// Like DeleteAsync, but it returns home after deleting and reports failures with
    /// AgendaRecord.DeleteError's text.
    /// </summary>
    private async Task DeleteRecordAsync()
    {
        if (!await ActivityBUi.ConfirmAsync(Widget, Tx.W("crm_confirm_delete"), Tx.W("crm_delete"))) return;
        try { await _data.DeleteAsync(_def.Kind, _id); ActivityBUi.Saved(_toasts); _home(); }
        catch (ApiException e) { ActivityBUi.Note(_toasts, AgendaRecord.DeleteError(e, Tx)); }
    }
}
