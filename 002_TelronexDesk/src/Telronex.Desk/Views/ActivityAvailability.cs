/*
 * Builds the page for editing a company booking calendar. The page loads the server's state and
 * keeps an editable copy of its settings as a draft: the weekly hours, booking rules, days off,
 * public page texts and calendar choices. It saves that draft in one call and shows a preview of
 * bookable days. Event types are loaded after the page is drawn, shown as cards and edited in a
 * dialog on their own copy, and each one is saved straight away. A static dirty flag lets other
 * navigation ask before an unsaved draft is thrown away. Most control changes write into the
 * draft, mark it dirty and, where the layout depends on the value, queue a full redraw.
 */
using System.Globalization;
using Adw;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Billing;
using Telronex.Core.Crm;
using Telronex.Core.I18n;
using Pango;
using Button = Gtk.Button;

namespace Telronex.Desk.Views;

// <summary>Activity ▸ Availability: the company booking calendar — availability, providers
// to check, where bookings go, the public booking page, and event types.</summary>
internal sealed class ActivityAvailability
{
    /// <summary>
    /// The scrolling page root, which the caller places in its view.
    /// </summary>
    public Widget Widget { get; }

    private readonly Adw.ToastOverlay _toasts;
    /// <summary>
    /// Called with a page name and a path when a button leads elsewhere in the app, such as the
    /// account page or an integration.
    /// </summary>
    private readonly System.Action<string, string> _openPage;
    private readonly AvailabilityService _svc = new(Services.Api);
    private readonly Box _main = Box.New(Orientation.Vertical, 14);
    private readonly Box _prev = Box.New(Orientation.Vertical, 8);
    /// <summary>
    /// The last state returned by the server. It is null until the first load succeeds, and Draw
    /// does nothing while it is null.
    /// </summary>
    private AvState? _st;
    /// <summary>
    /// The draft that every control edits. It is a clone of the loaded settings, so unsaved edits
    /// never change the copy held in _st.
    /// </summary>
    private AvCfg _c = new();
    /// <summary>
    /// A persistent container for the event-type cards. It is moved into each newly drawn section,
    /// so the cards survive page redraws.
    /// </summary>
    private readonly Box _etBox = Box.New(Orientation.Vertical, 0);
    private List<EventType> _types = [];
    private readonly Label _dirtyTag;
    private readonly Gtk.Button _save;
    private bool _dirty;
    /// <summary>
    /// Set once the event types have loaded, so a later page redraw can rebuild the cards at once
    /// instead of waiting.
    /// </summary>
    private bool _typesLoaded;
    /// <summary>
    /// The page that currently holds unsaved changes, if any. It is shared across instances so the
    /// static Guard can find it.
    /// </summary>
    private static ActivityAvailability? _unsaved;

    private static ActivityBText Tx => ActivityBUi.Words;
    /// <summary>
    /// Looks up a page text: for a key k, the lookup key is "act.avail." followed by k.
    /// </summary>
    private static string W(string key) => Tx.W("act.avail." + key);
    /// <summary>
    /// Event-type texts are page texts under the "et_" prefix, so a key k is looked up as
    /// "act.avail.et_" followed by k.
    /// </summary>
    private static string E(string key) => W("et_" + key);

    public ActivityAvailability(Adw.ToastOverlay toasts, System.Action<string, string> openPage, Widget tabs)
    {
        _toasts = toasts;
        _openPage = openPage;
        var (scroll, v) = ActivityBUi.Page();
        Widget = scroll;
        // The "unsaved" tag stays hidden until SetDirty turns it on.
        _dirtyTag = Ui.Label(W("dirty"), "ory-av-dirty", false);
        _dirtyTag.SetValign(Align.Center);
        _dirtyTag.SetVisible(false);
        _save = ActivityBUi.Btn(W("save"), "\uf00c", "primary", () => _ = SaveAsync(), false);
        // The save button is wrapped with its price of 1 for the "availability_save" action.
        v.Append(ActivityBUi.Head("\uf274", W("title"), W("sub"),
            _dirtyTag, Ui.WithCost(_save, "availability_save", 1)));
        v.Append(tabs);
        // A placeholder stays in place until the first Draw replaces it.
        _main.Append(ActivityBUi.Empty("…"));
        v.Append(_main);
        // Loading starts without being awaited, so the constructor returns at once and the page
        // fills in when the server answers.
        _ = LoadAsync();
    }

    // <summary>The discard-changes guard for whatever navigation is about to happen: leaving a
    // dirty page asks once, and a yes throws the draft away. False when leaving is safe.</summary>
    public static bool Guard(Widget anchor, System.Action go)
    {
        // Returns false, and so lets the caller navigate, when no page is dirty or the dirty page
        // is no longer in a window. Otherwise it starts the prompt and returns true, and the
        // caller must wait: go runs later, and only after a yes.
        var p = _unsaved;
        if (p is null || !p._dirty || anchor.GetRoot() is null) return false;
        _ = AskAsync();
        return true;

        async Task AskAsync()
        {
            if (!await ActivityBUi.ConfirmAsync(anchor, W("leave_q"), W("leave"))) return;
            // The draft is marked clean before go runs, so that navigation is not caught by this
            // guard a second time.
            p.SetDirty(false);
            go();
        }
    }

    private void SetDirty(bool on)
    {
        _dirty = on;
        _dirtyTag.SetVisible(on);
        // Clearing only drops the static reference when it points at this page, so another
        // instance's dirty state is left alone.
        if (on) _unsaved = this;
        else if (_unsaved == this) _unsaved = null;
    }

    private void Changed() => SetDirty(true);

    private void Toast(string text) => ActivityBUi.Note(_toasts, text);

    /// <summary>
    /// A failure caused by having no interactions left gets its own message. Every other API error
    /// shows the generic save-error text.
    /// </summary>
    private void Err(System.Exception e) => Toast(Costs.IsNoInteractions(e)
        ? Strings.Get(TelronexApp.Lang, "cost.none") : Tx.W("bt_save_err"));

    // <summary>The page is drawn only once the state has loaded; the event types follow.</summary>
    private async Task LoadAsync()
    {
        // Draw runs before the event types load, so TypesSection has already placed _etBox when
        // DrawCards fills it. An API error at either step is reported as a toast.
        try
        {
            _st = await _svc.GetAsync();
            // The draft is cloned again from the state just received, so it matches the server.
            _c = _st.Cfg.Clone();
            SetDirty(false);
            Draw();
            await TypesAsync();
        }
        catch (ApiException e) { Err(e); }
    }

    private async Task SaveAsync()
    {
        // The weekly hours are checked on the client first. When they are bad, only a toast is
        // shown and nothing is sent.
        if (Availability.Bad(_c.Hours))
        {
            Toast(W("bad"));
            return;
        }
        // The button is disabled while the request runs, which prevents double submission. The
        // finally block turns it back on after success or failure.
        _save.SetSensitive(false);
        try
        {
            // The server's reply replaces both the state and the draft, so values the server
            // changed appear after the redraw.
            _st = await _svc.SaveAsync(_c);
            _c = _st.Cfg.Clone();
            SetDirty(false);
            Draw();
            Toast(W("saved"));
        }
        catch (ApiException e) { Err(e); }
        finally { _save.SetSensitive(true); }
    }

    // <summary>The whole page, drawn from the loaded state and the current draft; the
    // preview reloads each time.</summary>
    private void Draw()
    {
        // Each call clears and rebuilds every section from _c and _st. Widgets made by earlier
        // calls are discarded, so their handlers must only touch the draft.
        if (_st is not { } st) return;
        ActivityBUi.Empty(_main);
        var on = HBox(14);
        on.Append(SwitchOn(_c.Enabled, W("on"), v =>
        {
            _c.Enabled = v;
            Changed();
            Later(() => Draw());
        }));
        var onText = VBox(3);
        onText.Append(Ui.Label(W("on"), "ory-av-on", true));
        onText.Append(Hint(_c.Enabled ? W("on_hint_on") : W("on_hint")));
        on.Append(onText);
        _main.Append(ActivityBUi.Card(on));
        _main.Append(TypesSection());
        var left = VBox(14);
        left.SetHexpand(true);
        // The weekly editor works directly on the draft's hours dictionary and marks the page
        // dirty on each change.
        left.Append(Section("\uf017", W("week"), null, Week(_c.Hours, Changed), true));
        left.Append(Section("\uf1de", W("rules"), null, Rules(), false));
        left.Append(Section("\uf273", W("off"), W("off_h"), Offs(), true));
        var right = VBox(14);
        right.SetSizeRequest(340, -1);
        right.Append(Section("\uf0c1", W("link"), W("link_h"), LinkBox(st), false));
        right.Append(Section("\uf133", W("cals"), null, Calendars(st), true));
        var split = HBox(16);
        split.Append(left);
        split.Append(right);
        _main.Append(split);
        (_prev.GetParent() as Box)?.Remove(_prev);
        _main.Append(Section("\uf06e", W("prev"), W("prev_h"), _prev, false));
        // The preview is fetched again on every redraw and is not awaited.
        _ = PreviewAsync();
    }

    // <summary>Default length, buffer, notice hours and booking horizon; an empty field
    // leaves the value unset.</summary>
    private Widget Rules()
    {
        // The four numeric rules are laid out in a wrapping grid, each field 230 pixels wide.
        var g = Wrap.New();
        g.SetChildSpacing(12);
        g.SetLineSpacing(12);
        g.SetAlign(0);
        // Each field writes its parsed value through the given setter on every edit. The initial
        // text is set inside Input before the handler is attached, so filling the field does not
        // mark the page dirty.
        void Num(string label, string hint, int? value, Action<int?> set)
        {
            var t = Input(value?.ToString(CultureInfo.InvariantCulture) ?? "", 4);
            t.SetInputPurpose(InputPurpose.Digits);
            t.OnChanged += (_, _) => { set(Availability.Num(t.GetText())); Changed(); };
            var box = ActivityBUi.Labeled(label, t, hint);
            box.SetSizeRequest(230, -1);
            g.Append(box);
        }
        Num(W("dmin"), W("dmin_h"), _c.DefaultMin, v => _c.DefaultMin = v);
        Num(W("buf"), W("buf_h"), _c.BufferMin, v => _c.BufferMin = v);
        Num(W("notice"), W("notice_h"), _c.MinNoticeH, v => _c.MinNoticeH = v);
        Num(W("maxd"), W("maxd_h"), _c.MaxDays, v => _c.MaxDays = v);
        return g.Widget;
    }

    // <summary>Days to skip with a note each (vacation, holidays).</summary>
    private Widget Offs()
    {
        // When there are no days off, a muted hint is shown above the form for adding one.
        var v = VBox(0);
        if (_c.Off.Count == 0) v.Append(Hint(W("none_off"), "ory-b-muted"));
        // The loop runs over a copy of the list. Each delete button removes its entry from the
        // draft and redraws the whole page.
        foreach (var o in _c.Off.ToList())
        {
            var row = HBox(10);
            row.AddCssClass("ory-av-offrow");
            var ico = Ui.Fa("\uf273", 13, true);
            ico.AddCssClass("ory-b-muted");
            row.Append(ico);
            var txt = Ui.Label(Availability.OffText(o), "ory-b-cell", true);
            txt.SetHexpand(true);
            row.Append(txt);
            row.Append(ActivityBUi.IconBtn("\uf00d", Tx.W("crm_delete"), () =>
            {
                _c.Off.Remove(o);
                Changed();
                Draw();
            }));
            v.Append(row);
        }
        var add = HBox(8);
        add.SetMarginTop(10);
        var from = new ActivityBUi.DateField();
        var to = new ActivityBUi.DateField();
        var what = Input("", 80);
        what.SetHexpand(true);
        var addBtn = ActivityBUi.Btn(W("add_off"), "\uf067", "ghost", () =>
        {
            // AddOff checks the range and adds it to the draft. On false only a toast appears, and
            // the page is not redrawn, so the typed values stay in the fields.
            if (!Availability.AddOff(_c, from.Value, to.Value, what.GetText()))
            {
                Toast(W("off_bad"));
                return;
            }
            Changed();
            Draw();
        });
        addBtn.SetValign(Align.End);
        add.Append(ActivityBUi.Labeled(W("from"), from.Root));
        add.Append(ActivityBUi.Labeled(W("to"), to.Root));
        var whatBox = ActivityBUi.Labeled(W("what"), what);
        whatBox.SetHexpand(true);
        add.Append(whatBox);
        add.Append(addBtn);
        v.Append(add);
        return v;
    }

    // <summary>The public booking link with copy and open buttons and the page's public
    // texts; without a handle, a pointer to create one.</summary>
    private Widget LinkBox(AvState st)
    {
        // Without a handle there is no public link, so only a button to the account page is shown
        // and the page-text fields are left out.
        var v = VBox(10);
        if (st.Handle.Length == 0)
        {
            v.Append(Hint(W("nohandle"), "ory-b-muted"));
            var mk = ActivityBUi.Btn(W("mkhandle"), "\uf1fa", "ghost", () => _openPage("account", "/account"), false);
            mk.SetHalign(Align.Start);
            v.Append(mk);
            return v;
        }

        var link = HBox(10);
        link.AddCssClass("ory-av-url");
        var glob = Ui.Fa("\uf0c1", 13, false);
        glob.AddCssClass("ory-b-accent");
        link.Append(glob);
        // The label shows the short link form, while the tooltip, the copy button and the open
        // button use the full URL.
        var urlT = Ui.Label(Availability.BookLink(st.Handle), "ory-av-url-t", false);
        urlT.SetEllipsize(EllipsizeMode.End);
        urlT.SetHexpand(true);
        urlT.SetTooltipText(Availability.BookUrl(st.Handle));
        link.Append(urlT);
        v.Append(link);
        var acts = HBox(8);
        acts.SetHomogeneous(true);
        acts.Append(ActivityBUi.Btn(W("copyl"), "\uf0c5", "primary", () =>
        {
            AccountGtk.Copy(v, Availability.BookUrl(st.Handle));
            Toast(W("copied"));
        }, true));
        acts.Append(ActivityBUi.Btn(W("openl"), "\uf08e", "ghost",
            () => Ui.OpenUri(Availability.OpenUrl(TelronexApp.Lang, st.Handle).ToString()), false));
        v.Append(acts);
        // The link is still shown while booking is switched off, with a warning below it.
        if (!_c.Enabled) v.Append(Hint(W("link_off"), "ory-av-amber"));
        var title = Input(_c.PageTitle, 120, W("p_tp"));
        title.OnChanged += (_, _) => { _c.PageTitle = title.GetText(); Changed(); };
        var loc = Input(_c.PageLoc, 200, W("p_lp"));
        loc.OnChanged += (_, _) => { _c.PageLoc = loc.GetText(); Changed(); };
        var (areaWidget, desc) = ActivityBUi.Area(_c.PageDesc, 90);
        desc.GetBuffer().OnChanged += (_, _) =>
        {
            var t = ActivityBUi.AreaText(desc);
            // Only the draft is cut to 1500 characters. For example, a 1600-character description
            // is stored as its first 1500 characters, while the text area keeps showing all of it.
            _c.PageDesc = t.Length > 1500 ? t[..1500] : t;
            Changed();
        };
        var titleBox = ActivityBUi.Labeled(W("p_t"), title);
        titleBox.SetMarginTop(4);
        v.Append(titleBox);
        v.Append(ActivityBUi.Labeled(W("p_l"), loc));
        v.Append(ActivityBUi.Labeled(W("p_d"), areaWidget));
        return v;
    }

    /// <summary>
    /// Lists the calendar providers and, once connected, lets the user choose which calendars to
    /// check for busy times and where new bookings are written.
    /// </summary>
    private Widget Calendars(AvState st)
    {
        var v = VBox(8);
        // The provider rows appear whether or not a calendar is connected. All the calendar
        // choices below them need a connection.
        if (!st.Connected) v.Append(Hint(W("not_conn"), "ory-b-muted"));
        foreach (var slug in Availability.Providers) v.Append(ProviderRow(st, slug));
        if (!st.Connected) return v;
        if (!string.IsNullOrEmpty(st.ReadAt))
            v.Append(Hint(W("read") + " " + ActivityBText.DateTimeText(st.ReadAt), "ory-b-muted2"));
        // A "no_calendars" read error is not shown as a warning. Any other non-empty error shows
        // the amber hint.
        if (!string.IsNullOrEmpty(st.ReadErr) && st.ReadErr != "no_calendars")
            v.Append(Hint(W("read_err"), "ory-av-amber"));
        // The mode combo maps CheckAll to the ids "all" and "some". The redraw is deferred so the
        // combo is not rebuilt while it is still handling its own change.
        var all = ActivityBUi.Combo([("all", W("all")), ("some", W("chosen"))],
            _c.CheckAll ? "all" : "some", val =>
            {
                _c.CheckAll = val == "all";
                Changed();
                Later(() => Draw());
            }, W("check"));
        v.Append(ActivityBUi.Labeled(W("check"), all));
        // Checkboxes for single calendars appear only in "chosen" mode, each reflecting whether
        // its id is in CheckCals.
        if (!_c.CheckAll)
            foreach (var c in st.Cals)
            {
                var id = c.Id;
                var cb = CheckButton.NewWithLabel(c.Name + (c.Primary ? " (" + W("primary") + ")" : ""));
                cb.SetActive(_c.CheckCals.Contains(id));
                cb.OnToggled += (_, _) =>
                {
                    // The id is removed first and added back only when checked, so the list never
                    // holds it twice.
                    _c.CheckCals.Remove(id);
                    if (cb.GetActive()) _c.CheckCals.Add(id);
                    Changed();
                };
                v.Append(cb);
            }

        var writeRow = HBox(12);
        writeRow.SetMarginTop(6);
        writeRow.Append(SwitchOn(_c.Write, W("write"), val =>
        {
            _c.Write = val;
            Changed();
            Later(() => Draw());
        }));
        var writeLbl = Ui.Label(W("write"), "ory-b-cell", true);
        writeLbl.SetValign(Align.Center);
        writeRow.Append(writeLbl);
        v.Append(writeRow);
        if (_c.Write)
        {
            // Only writable calendars that are neither the primary calendar nor a holiday calendar
            // can be chosen. The empty id stands for the primary calendar.
            var writable = st.Cals.Where(c => c.CanWrite && !c.Primary && !c.Holidays);
            (string Id, string Name)[] opts =
            [("", W("primary")), .. writable.Select(c => (c.Id, c.Name))];
            // When the saved WriteCal is not among the options, the combo shows the primary
            // calendar, but the draft keeps its old value until the user picks another.
            var pick = ActivityBUi.Combo(opts,
                opts.Any(o => o.Id == _c.WriteCal) ? _c.WriteCal : "", v => { _c.WriteCal = v; Changed(); },
                W("write_in"));
            v.Append(ActivityBUi.Labeled(W("write_in"), pick));
        }

        return v;
    }

    // <summary>One provider: brand mark, and the manage link when it's already connected.</summary>
    private Widget ProviderRow(AvState st, string slug)
    {
        // Provider gives the display name and image path for a slug.
        var (name, pic) = Availability.Provider(slug);
        // A provider missing from the dictionary counts as not connected.
        var on = st.Providers.GetValueOrDefault(slug);
        // A connected provider is marked as in use when its display name equals the state's
        // Provider value.
        var used = on && st.Provider == name;
        var row = HBox(12);
        row.AddCssClass("ory-av-url");
        var img = Picture.New();
        img.SetSizeRequest(28, 28);
        img.SetContentFit(ContentFit.Contain);
        img.SetValign(Align.Center);
        // The brand image is loaded asynchronously from the API base address and set when it
        // arrives.
        Ui.LoadAsync(new Uri(Telronex.Core.Api.TelronexApi.BaseUri, pic), t => img.SetPaintable(t));
        row.Append(img);
        var text = VBox(0);
        text.SetHexpand(true);
        text.SetValign(Align.Center);
        text.Append(Ui.Label(name, "ory-av-pname", false));
        if (on)
        {
            var line = HBox(5);
            var ok = Ui.Fa("\uf058", 11, false);
            ok.AddCssClass("ory-av-ok");
            line.Append(ok);
            line.Append(Ui.Label(W("pv_on") + (used ? " · " + W("pv_use") : ""), "ory-av-ok", false));
            text.Append(line);
        }

        row.Append(text);
        row.Append(ActivityBUi.Btn(on ? W("pv_man") : W("pv_conn"), null, on ? "ghost" : "primary",
            () => _openPage("integrations", "/integrations/" + slug)));
        return row;
    }

    // <summary>The next open days with their free times, like a booking page would show
    // them right now.</summary>
    private async Task PreviewAsync()
    {
        // A placeholder is shown while the 14-day preview is fetched.
        ActivityBUi.Empty(_prev);
        _prev.Append(ActivityBUi.Empty("…"));
        try
        {
            var p = await _svc.PreviewAsync(14);
            ActivityBUi.Empty(_prev);
            var days = Wrap.New();
            days.SetChildSpacing(8);
            days.SetLineSpacing(8);
            days.SetAlign(0);
            foreach (var d in p.Days)
            {
                var col = VBox(6);
                col.AddCssClass("ory-av-pd");
                col.SetSizeRequest(180, -1);
                var dmy = ActivityBText.DmyFromYmd(d.Date);
                // The weekday number is clamped to 1 through 7 before it picks a label, so 0 shows
                // day 1 and 9 shows day 7. The date shows the first five characters of the
                // converted text, or the raw date when the conversion is shorter or null.
                col.Append(Ui.Label(
                    W("wd" + System.Math.Clamp(d.Wd, 1, 7)) + " " + (dmy is { Length: >= 5 } ? dmy[..5] : d.Date),
                    "ory-av-pdt", false));
                if (!d.Open)
                {
                    col.Append(Hint(W("off_day"), "ory-b-muted2"));
                }
                else if (d.Free.Count == 0)
                {
                    col.Append(Hint(W("nofree"), "ory-b-muted2"));
                }
                else
                {
                    var free = Wrap.New();
                    free.SetChildSpacing(4);
                    free.SetLineSpacing(4);
                    free.SetAlign(0);
                    // Each free slot is a list whose first two items are start and end. Slots with
                    // fewer items are skipped.
                    foreach (var f in d.Free.Where(f => f.Count > 1))
                        free.Append(Ui.Label(f[0] + "–" + f[1], "ory-av-pc", false));
                    col.Append(free.Widget);
                }

                // Busy entries are looked up by the day's date string. Days without entries show
                // no busy block.
                var taken = p.Taken.GetValueOrDefault(d.Date);
                if (taken is { Count: > 0 }) col.Append(Taken(taken));
                days.Append(col);
            }

            _prev.Append(days.Widget);
        }
        catch (ApiException e)
        {
            // A failed preview is only logged, and the placeholder is removed, leaving the preview
            // area empty.
            Console.Error.WriteLine("availability preview: " + e.Message);
            ActivityBUi.Empty(_prev);
        }
    }

    // <summary>Busy times labelled as bookings: one line each, with what the calendar said.</summary>
    private static Box Taken(List<List<string>> rows)
    {
        // Each row holds start, end, an optional title and an optional tag. Rows with fewer than
        // two items are skipped.
        var v = Box.New(Orientation.Vertical, 1);
        v.AddCssClass("ory-av-tk");
        var h = Ui.Label(W("tk_h"), "ory-av-tkh", false);
        h.SetXalign(0);
        v.Append(h);
        foreach (var row in rows.Where(r => r.Count >= 2))
        {
            // When TakenKey returns a key, a non-empty key is translated and an empty key shows
            // nothing. When it returns null, the raw fourth item is shown.
            var what = AvailabilityService.TakenKey(row.Count > 3 ? row[3] : null) is { } k
                ? (k.Length > 0 ? W(k) : "")
                : row[3];
            // Every value is escaped before going into the Pango markup passed to SetMarkup, so
            // characters such as "<" or "&" in calendar text display as text.
            string E(string? x) => GLib.Functions.MarkupEscapeText(x ?? "", -1);
            var line = Gtk.Label.New(null);
            line.SetMarkup($"<b>{E(row[0])}–{E(row[1])}</b>"
                + (row.Count > 2 && !string.IsNullOrEmpty(row[2]) ? " " + E(row[2]) : "")
                + (string.IsNullOrEmpty(what) ? "" : " <span alpha=\"60%\">· " + E(what) + "</span>"));
            line.SetWrap(true);
            line.SetXalign(0);
            line.AddCssClass("ory-av-tkl");
            v.Append(line);
        }

        return v;
    }

    // =================================================================
    // Section primitives — the shared look of the Availability page.
    // =================================================================

    private static Box VBox(int spacing = 0) => Box.New(Orientation.Vertical, spacing);
    /// <summary>
    /// Horizontal counterpart of VBox, with optional spacing in pixels.
    /// </summary>
    private static Box HBox(int spacing = 0) => Box.New(Orientation.Horizontal, spacing);

    /// <summary>The small card heading: a cyan glyph ahead of the title.</summary>
    private static Box H3(string glyph, string title, bool regular = false)
    {
        // The glyph is drawn in the regular or solid icon style, depending on the regular flag.
        var h = HBox(8);
        var g = Ui.Fa(glyph, 13, regular);
        g.AddCssClass("ory-b-cyan");
        h.Append(g);
        h.Append(Ui.Label(title, "ory-b-h3", true));
        return h;
    }

    /// <summary>
    /// Hints wrap, since the last argument of Ui.Label is true, and use the muted style unless
    /// another class is given.
    /// </summary>
    private static Label Hint(string text, string css = "ory-b-muted") => Ui.Label(text, css, true);

    /// <summary>A card with its heading, the note under it, and the settings below.</summary>
    private static Box Section(string glyph, string title, string? hint, Widget inner, bool regular = false)
    {
        // The hint line is left out when the hint is null or empty.
        var v = VBox(10);
        v.Append(H3(glyph, title, regular));
        if (!string.IsNullOrEmpty(hint)) v.Append(Hint(hint));
        v.Append(inner);
        return ActivityBUi.Card(v);
    }

    /// <summary>
    /// The value is set before the maximum length is applied. Callers attach their change handlers
    /// after this returns, so the initial value never fires them.
    /// </summary>
    private static Entry Input(string value, int max, string? placeholder = null)
    {
        var t = Entry.New();
        t.SetText(value);
        t.SetMaxLength(max);
        if (placeholder != null) t.SetPlaceholderText(placeholder);
        return t;
    }

    /// <summary>
    /// The switch's initial state is set before the handler is attached, so it does not call
    /// changed.
    /// </summary>
    private static Switch SwitchOn(bool on, string name, Action<bool> changed)
    {
        var sw = Switch.New();
        sw.SetActive(on);
        sw.SetTooltipText(name);
        sw.SetValign(Align.Start);
        // Notify fires for any property. Only changes to "active" reach the callback, whether they
        // come from the user or from code.
        sw.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "active") changed(sw.GetActive());
        };
        return sw;
    }

    /// <summary>A time picker for one end of a block of free time.</summary>
    private static DropDown TimeBox(string value, bool end, Action<string> changed)
    {
        (string Id, string Name)[] options =
            [.. Availability.TimeOptions(end, value).Select(t => (t, t))];
        // Each time option serves as both its id and its label, and the current value is
        // preselected.
        var dd = ActivityBUi.Combo(options, value, changed, value);
        dd.AddCssClass("ory-av-time");
        return dd;
    }

    /// <summary>
    /// Day names come from the keys "days1" through "days7".
    /// </summary>
    private static string DayName(int d) => W("days" + d);

    /// <summary>The seven days with their blocks of free time; the switch per day closes or
    /// opens it.</summary>
    private static Box Week(Dictionary<string, List<List<string>>> hours, System.Action changed)
    {
        // Edits the given dictionary in place, keyed by the day numbers "1" through "7". Each
        // entry is a list of start–end pairs. The local Draw rebuilds only this box, so changes in
        // the week do not redraw the whole page.
        var box = VBox();
        Draw();
        return box;

        // Called again after each structural change, such as opening or closing a day, adding or
        // removing a block, or copying a day, so the rows match the dictionary.
        void Draw()
        {
            ActivityBUi.Empty(box);
            for (var i = 1; i <= 7; i++)
            {
                var day = i;
                // A missing day is treated as closed: its switch is off and it shows the closed
                // hint.
                var ivs = hours.GetValueOrDefault(day.ToString()) ?? [];
                var row = HBox(12);
                row.AddCssClass("ory-av-day");
                if (day == 7) row.AddCssClass("last");
                // Toggling the switch asks SetDay to open or close the day. The rebuild is
                // deferred so the switch is not destroyed while its notify handler runs.
                row.Append(SwitchOn(ivs.Count > 0, DayName(day), on =>
                {
                    Availability.SetDay(hours, day, on);
                    changed();
                    Later(Draw);
                }));
                var dn = Ui.Label(DayName(day), "ory-av-dn", false);
                dn.SetSizeRequest(96, -1);
                dn.SetValign(Align.Start);
                dn.SetMarginTop(3);
                row.Append(dn);
                var times = VBox(6);
                times.SetHexpand(true);
                if (ivs.Count == 0)
                {
                    var closed = Hint(W("closed"));
                    closed.SetMarginTop(3);
                    times.Append(closed);
                }

                for (var n = 0; n < ivs.Count; n++)
                {
                    var iv = ivs[n];
                    var line = HBox(6);
                    // Time changes write into the interval list in place and do not rebuild the
                    // rows.
                    line.Append(TimeBox(iv[0], false, v =>
                    {
                        iv[0] = v;
                        changed();
                    }));
                    line.Append(Ui.Label("–", "ory-b-muted", false));
                    // A block that holds only a start gets its end appended, and an existing end
                    // is overwritten.
                    line.Append(TimeBox(iv.Count > 1 ? iv[1] : "", true, v =>
                    {
                        if (iv.Count > 1) iv[1] = v;
                        else iv.Add(v);
                        changed();
                    }));
                    // The index is copied so each delete button removes its own block and not the
                    // loop's last value of n.
                    var rm = n;
                    line.Append(ActivityBUi.IconBtn("\uf00d", Tx.W("crm_delete"), () =>
                    {
                        ivs.RemoveAt(rm);
                        changed();
                        Draw();
                    }));
                    // The add and copy buttons appear only on the first block's line, so each open
                    // day shows them once.
                    if (n == 0)
                    {
                        // <summary>One row holds at most six blocks.</summary>
                        if (ivs.Count < Availability.MaxIntervals)
                            line.Append(ActivityBUi.IconBtn("\uf067", W("add"), () =>
                            {
                                Availability.AddInterval(ivs);
                                changed();
                                Draw();
                            }));
                        line.Append(
                            ActivityBUi.IconBtn("\uf0c5", W("copy"), () =>
                            {
                                Availability.CopyDay(hours, day);
                                changed();
                                Draw();
                            }, false, true));
                    }

                    times.Append(line);
                }

                row.Append(times);
                box.Append(row);
            }
        }
    }

    // =================================================================
    // Event types — catalogue, cards, dialog.
    // =================================================================

    private string Handle => _st?.Handle ?? "";

    // <summary>The upper-case group title above a block of inputs.</summary>
    internal static Label Sec(string text) => Ui.Label(text.ToUpper(CultureInfo.CurrentCulture), "ory-et-sec", false);

    /// <summary>Two settings side by side; an empty slot when the second is missing.</summary>
    internal static Box Pair(Widget a, Widget? b)
    {
        // The two halves share the row's width equally.
        var row = HBox(12);
        row.SetHomogeneous(true);
        row.Append(a);
        // An empty box fills the second slot, so a single setting still takes only half the row.
        row.Append(b ?? VBox());
        return row;
    }

    // <summary>A checkbox bound to its setter.</summary>
    internal static CheckButton CheckRow(string text, bool on, Action<bool> set)
    {
        // The initial state is set before the toggle handler is attached, so creating the checkbox
        // does not call set.
        var cb = CheckButton.NewWithLabel(text);
        cb.SetActive(on);
        cb.OnToggled += (_, _) => set(cb.GetActive());
        return cb;
    }

    /// <summary>A later repaint: after the current callback has ended, so the control that
    /// triggered it never redraws under itself.</summary>
    internal static void Later(System.Action a) => GLib.Functions.IdleAdd(200, () =>
    {
        // Runs once at GLib's default idle priority, 200. Returning false removes the idle source
        // after the first call.
        a();
        return false;
    });

    /// <summary>
    /// Loads the event-type list, replaces the local list and draws the cards. It is called after
    /// the first load and again after each save, toggle or delete.
    /// </summary>
    private async Task TypesAsync()
    {
        try
        {
            var l = await _svc.TypesAsync();
            _types = l;
            _typesLoaded = true;
            DrawCards();
        }
        catch (ApiException e)
        {
            // A failed load is only logged. The cards already shown stay as they are.
            Console.Error.WriteLine("event types: " + e.Message);
        }
    }

    /// <summary>The event-type card: heading, add button and the row of types.</summary>
    private Widget TypesSection()
    {
        var v = VBox(10);
        var head = HBox(10);
        var title = H3("\uf5fd", E("title"));
        title.SetHexpand(true);
        title.SetValign(Align.Center);
        head.Append(title);
        var add = ActivityBUi.Btn(E("add"), "\uf067", "primary", () => Edit(null));
        // The add button is wrapped with its price of 90 for the "event_type_create" action.
        head.Append(Ui.WithCost(add, "event_type_create", 90));
        v.Append(head);
        v.Append(Hint(E("hint"), "ory-b-muted"));
        (_etBox.GetParent() as Box)?.Remove(_etBox);
        v.Append(_etBox);
        // On a redraw after the types have loaded, the cards are rebuilt right away. Before that,
        // TypesAsync fills them in.
        if (_typesLoaded) DrawCards();
        return ActivityBUi.Card(v);
    }

    /// <summary>The event types side by side in a scrolling row, with arrows to page
    /// through them when there are several.</summary>
    private void DrawCards()
    {
        // An empty list shows a hint and no scroller.
        ActivityBUi.Empty(_etBox);
        if (_types.Count == 0)
        {
            _etBox.Append(Hint(E("none"), "ory-b-muted"));
            return;
        }

        var row = HBox(12);
        // With more than one type, the side margins grow to 24 pixels to make room for the arrow
        // buttons laid over the scroller.
        var side = _types.Count > 1 ? 24 : 2;
        Ui.Margins(row, 2, side, 10, side);
        foreach (var t in _types) row.Append(TypeCard(t));
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Automatic, PolicyType.Never);
        scroll.SetChild(row);
        scroll.SetHexpand(true);
        var overlay = Overlay.New();
        overlay.SetChild(scroll);
        if (_types.Count > 1)
            foreach (var (glyph, dir) in new[] { ("\uf053", -1), ("\uf054", 1) })
            {
                var nav = Button.New();
                nav.SetChild(Ui.Fa(glyph, 12, false));
                nav.AddCssClass("ory-et-nav");
                nav.SetTooltipText(dir < 0 ? "‹" : "›");
                nav.SetHalign(dir < 0 ? Align.Start : Align.End);
                nav.SetValign(Align.Center);
                nav.OnClicked += (_, _) =>
                {
                    // Each click scrolls by 80 percent of the visible width, clamped to the scroll
                    // range. For example, with lower 0, upper 1000, page 300 and value 600, the
                    // target is 840, clamped to 700. Math.Max keeps the upper bound at or above
                    // lower when the content is narrower than the view.
                    var adj = scroll.GetHadjustment();
                    adj.SetValue(Math.Clamp(adj.GetValue() + dir * adj.GetPageSize() * 0.8, adj.GetLower(),
                        Math.Max(adj.GetLower(), adj.GetUpper() - adj.GetPageSize())));
                };
                overlay.AddOverlay(nav);
            }

        _etBox.Append(overlay);
    }

    /// <summary>One event type as a card: colour bar, name and switch, length and place,
    /// the booking link and its actions.</summary>
    private Widget TypeCard(EventType t)
    {
        // Inactive types get the "off" class and a grey bar in place of their colour.
        var card = VBox(0);
        card.AddCssClass("ory-et-card");
        if (!t.Active) card.AddCssClass("off");
        card.SetSizeRequest(300, -1);
        var bar = VBox(0);
        bar.AddCssClass("ory-et-bar");
        if (!t.Active) bar.AddCssClass("grey");
        else if (Availability.Colors.Contains(t.Color)) bar.AddCssClass("c" + t.Color[1..]);
        card.Append(bar);
        var body = VBox(0);
        Ui.Margins(body, 12, 14, 14, 14);
        var head = HBox(10);
        var name = Ui.Label(t.Name, "ory-et-name", true);
        name.SetHexpand(true);
        head.Append(name);
        // The card switch saves at once through ToggleAsync instead of marking the page draft
        // dirty.
        head.Append(SwitchOn(t.Active, E("active"), on => _ = ToggleAsync(t, on)));
        body.Append(head);
        var facts = HBox(6);
        Ui.Margins(facts, 4, 0, 8, 0);
        facts.Append(Ui.Label(t.Minutes.ToString(CultureInfo.InvariantCulture) + " " + E("min") + " · " + E("locs_" + t.LocKind),
            "ory-b-muted", false));
        if (!t.Active) facts.Append(Ui.Label(E("off"), "ory-et-tag", false));
        body.Append(facts);
        // The link line is shown only when BookLink returns a non-empty link for the page handle
        // and the type's slug.
        var url = Availability.BookLink(Handle, t.Slug);
        if (!string.IsNullOrEmpty(url))
        {
            var href = Ui.Label(url, "ory-et-link", false);
            href.SetEllipsize(EllipsizeMode.End);
            href.SetTooltipText(url);
            href.SetMarginBottom(10);
            body.Append(href);
        }

        var acts = ActivityBUi.Chips();
        acts.Append(ActivityBUi.Btn(E("copy"), "\uf0c5", "ghost",
            () =>
            {
                AccountGtk.Copy(card, Availability.BookUrl(Handle, t.Slug));
                Toast(E("copied"));
            }, true));
        acts.Append(ActivityBUi.Btn(E("edit"), "\uf304", "ghost", () => Edit(t)));
        acts.Append(ActivityBUi.Btn(W("etv_view"), "\uf06e", "ghost",
            () => Ui.OpenUri(Availability.OpenUrl(TelronexApp.Lang, Handle, t.Slug, t.Active).ToString()), true));
        body.Append(acts);
        card.Append(body);

        return card;
    }

    private async Task ToggleAsync(EventType t, bool on)
    {
        // A switch event that matches the current state is ignored.
        if (on == t.Active) return;
        // A clone carries the new flag, so the list entry stays unchanged until the reload.
        var c = t.Clone();
        c.Active = on;
        try
        {
            await _svc.SaveTypeAsync(c);
            Toast(E("saved"));
        }
        catch (ApiException e) { Err(e); }

        // The list reloads after success and after failure alike, so the cards, switch included,
        // match the server again.
        await TypesAsync();
    }

    // <summary>The event-type dialog; <c>from</c> null = a new one.</summary>
    private void Edit(EventType? from)
    {
        // The dialog edits a clone, or a new type from NewType, so cancelling leaves the list
        // untouched.
        var et = from?.Clone() ?? Availability.NewType();
        // The page draft, saved or not, supplies the general values for placeholders, for the
        // general-hours label and for copying hours.
        var general = _c;
        var dialog = Adw.Dialog.New();
        dialog.SetTitle(et.Id > 0 ? (et.Name.Length > 0 ? et.Name : E("title")) : E("add"));
        dialog.SetContentWidth(680);
        dialog.SetContentHeight(720);
        var body = VBox(12);
        Ui.Margins(body, 16, 22, 16, 22);
        var error = Ui.Label("", "ory-b-err", true);
        // Rebuilds the whole dialog body from et. Controls that change the layout, such as
        // location kind, hours mode, limit mode, question type, colour and the add and remove
        // buttons, call it. Text fields only write into et.
        void Draw()
        {
            ActivityBUi.Empty(body);
            var name = Input(et.Name, 120, E("name_ph"));
            body.Append(ActivityBUi.Labeled(E("name") + " *", name));
            // The slug field's placeholder shows the slug made from the name, and it updates as
            // the name is typed.
            var slug = Input(et.Slug, 48, Availability.Slugify(et.Name));
            slug.SetHexpand(true);
            name.OnChanged += (_, _) =>
            {
                et.Name = name.GetText();
                slug.SetPlaceholderText(Availability.Slugify(et.Name));
            };
            slug.OnChanged += (_, _) => et.Slug = slug.GetText();
            var linkRow = HBox();
            linkRow.AddCssClass("ory-et-slug");
            var prefix = Ui.Label(Availability.Host + "/book/" + Handle + "/", "ory-et-slug-p", false);
            prefix.SetEllipsize(EllipsizeMode.Start);
            prefix.SetMaxWidthChars(40);
            prefix.SetValign(Align.Center);
            linkRow.Append(prefix);
            linkRow.Append(slug);
            body.Append(ActivityBUi.Labeled(E("link"), linkRow));
            (string Id, string Name)[] durations =
            [.. Availability.Durations(et.Minutes).Select(m => (m.ToString(CultureInfo.InvariantCulture), m.ToString(CultureInfo.InvariantCulture) + " " + E("min")))];
            // The duration options come from Durations for the current length, with ids written as
            // invariant integers, so int.Parse reads them back.
            var dur = ActivityBUi.Combo(
                durations, et.Minutes.ToString(CultureInfo.InvariantCulture), v => et.Minutes = int.Parse(v, CultureInfo.InvariantCulture),
                E("dur"));
            // Changing the location kind redraws later, because the fields below depend on the
            // kind.
            var locs = ActivityBUi.Combo([.. Availability.LocKinds.Select(k => (k, E("locs_" + k)))], et.LocKind,
                v =>
                {
                    et.LocKind = v;
                    Later(Draw);
                }, E("loc"));
            body.Append(Pair(ActivityBUi.Labeled(E("dur"), dur), ActivityBUi.Labeled(E("loc"), locs)));
            // The "meet" kind shows only a note and no location text field.
            if (et.LocKind == "meet")
            {
                var hint = HBox(6);
                var g = Ui.Fa("\uf03d", 11, false);
                g.AddCssClass("ory-b-muted");
                hint.Append(g);
                hint.Append(Hint(E("meet_n"), "ory-b-muted"));
                body.Append(hint);
            }
            else
            {
                // When the kind has a call app and _svc.Calls reports it connected, the link is
                // made by that app, so the free location text is cleared and only a note is shown.
                var call = AvailabilityService.CallApp(et.LocKind);
                if (call != null && _svc.Calls.GetValueOrDefault(et.LocKind))
                {
                    et.LocText = "";
                    var n = HBox(6);
                    var g = Ui.Fa("\uf03d", 11, false);
                    g.AddCssClass("ory-av-callon");
                    n.Append(g);
                    n.Append(Hint(E("call_on").Replace("{p}", call), "ory-av-callon"));
                    body.Append(n);
                }
                else
                {
                    // When the kind has a call app that is not connected, a button leads to its
                    // integration page. The free text field follows for every kind not handled
                    // above.
                    var miss = AvailabilityService.CallApp(et.LocKind);
                    if (miss != null)
                    {
                        var row = HBox(10);
                        var g = Ui.Fa("\uf03d", 11, false);
                        g.AddCssClass("ory-b-muted");
                        g.SetValign(Align.Start);
                        var t = Hint(E("call_off").Replace("{p}", miss), "ory-b-muted");
                        t.SetHexpand(true);
                        var callSlug = AvailabilityService.CallSlug(et.LocKind)!;
                        var actBn = ActivityBUi.Btn(E("call_btn").Replace("{p}", miss), null, "ghost",
                            () => _openPage("integrations", "/integrations/" + callSlug));
                        actBn.SetValign(Align.Center);
                        row.Append(g);
                        row.Append(t);
                        row.Append(actBn);
                        body.Append(row);
                    }

                    var lt = Input(et.LocText, 300, E("lph_" + et.LocKind));
                    lt.OnChanged += (_, _) => et.LocText = lt.GetText();
                    body.Append(lt);
                }
            }

            var (area, desc) = ActivityBUi.Area(et.Desc, 80);
            desc.GetBuffer().OnChanged += (_, _) =>
            {
                var t = ActivityBUi.AreaText(desc);
                // Only the draft is cut to 2000 characters, in the same way as the page
                // description.
                et.Desc = t.Length > 2000 ? t[..2000] : t;
            };
            body.Append(ActivityBUi.Labeled(E("desc"), area));
            body.Append(Sec(E("hours")));
            var gen = CheckButton.NewWithLabel(E("h_gen"));
            var own = CheckButton.NewWithLabel(E("h_own"));
            // Joining the two checkboxes into one group makes them radio buttons.
            own.SetGroup(gen);
            gen.SetActive(!et.OwnHours);
            own.SetActive(et.OwnHours);
            // Each handler acts only when its option becomes active and differs from et.OwnHours.
            // SetOwnHours then switches the mode, taking the general hours from the page draft.
            gen.OnToggled += (_, _) =>
            {
                if (!gen.GetActive() || !et.OwnHours) return;
                Availability.SetOwnHours(et, false, general.Hours);
                Later(Draw);
            };
            own.OnToggled += (_, _) =>
            {
                if (!own.GetActive() || et.OwnHours) return;
                Availability.SetOwnHours(et, true, general.Hours);
                Later(Draw);
            };
            body.Append(gen);
            body.Append(own);
            if (et.OwnHours)
                body.Append(Week(et.Hours, () => { }));
            // The empty callback means the week editor inside the dialog never marks the page as
            // dirty.
            body.Append(Sec(W("lim_t")));
            // The general option's label shows the page's booking horizon, or 60 days when it is
            // unset. Changing the mode resets the limit for today and redraws later.
            var limits =
            ActivityBUi.Combo(
            [
                ("", W("lim_gen").Replace("{n}", ((general.MaxDays ?? 60)).ToString(CultureInfo.InvariantCulture))),
                ("days", W("lim_days")), ("until", W("lim_until"))
            ], Availability.LimitMode(et), v =>
            {
                Availability.SetLimit(et, v, null, null, DateTime.Today);
                Later(Draw);
            }, W("lim_mode"));
            // A date field is added when Until is set. Otherwise a day-count field is added when
            // MaxDays is positive, and no extra field at all when neither is set.
            Widget? extra = null;
            if (et.Until.Length > 0)
            {
                var d = new ActivityBUi.DateField(ActivityBText.Day(et.Until));
                d.Entry.OnChanged += (_, _) =>
                {
                    if (d.Value is { } v) et.Until = ActivityBText.Ymd(v);
                };
                extra = ActivityBUi.Labeled(W("lim_date"), d.Root);
            }
            else if (et.MaxDays is > 0)
            {
                var n = Input(et.MaxDays.Value.ToString(CultureInfo.InvariantCulture), 3);
                // A positive number is used and capped at 365, and anything else becomes 30. For
                // example, "500" gives 365, and "" or "0" gives 30.
                n.OnChanged += (_, _) => et.MaxDays = Math.Min(365, Availability.Num(n.GetText()) is > 0 and var x ? x : 30);
                extra = ActivityBUi.Labeled(W("lim_n"), n);
            }

            body.Append(Pair(ActivityBUi.Labeled(W("lim_mode"), limits), extra));
            // The placeholders show the general values that apply when a field is left empty: the
            // buffer falls back to "0" and the notice to "2" when the page leaves them unset.
            var buf = Input(et.BufferMin?.ToString(CultureInfo.InvariantCulture) ?? "", 3,
                (general.BufferMin ?? 0).ToString(CultureInfo.InvariantCulture));
            buf.OnChanged += (_, _) => et.BufferMin = Availability.Num(buf.GetText());
            var ntc = Input(et.NoticeH?.ToString(CultureInfo.InvariantCulture) ?? "", 3,
                general.MinNoticeH?.ToString(CultureInfo.InvariantCulture) ?? "2");
            ntc.OnChanged += (_, _) => et.NoticeH = Availability.Num(ntc.GetText());
            body.Append(Pair(ActivityBUi.Labeled(W("buf"), buf, W("buf_h")),
                ActivityBUi.Labeled(W("notice"), ntc, W("notice_h"))));
            body.Append(Sec(E("qs")));
            body.Append(Hint(E("q_mail"), "ory-b-muted"));
            // For the phone location kind, the phone question is shown checked and cannot be
            // changed.
            var ap = CheckRow(E("q_phone"), et.AskPhone || et.LocKind == "phone", v => et.AskPhone = v);
            ap.SetSensitive(et.LocKind != "phone");
            body.Append(ap);
            (string Id, string Name)[] qts =
            [.. Availability.QuestionTypes.Select(k => (k, W("q_" + k)))];
            // Each question is copied into its own variable, so each handler edits and removes its
            // own question.
            foreach (var q in et.Questions)
            {
                var qq = q;
                var box = VBox(8);
                box.AddCssClass("ory-et-q");
                var row = HBox(8);
                var label = Input(q.Label, 200, E("q_ph"));
                label.SetHexpand(true);
                label.OnChanged += (_, _) => qq.Label = label.GetText();
                row.Append(label);
                row.Append(ActivityBUi.Combo(qts, q.Type, v =>
                {
                    qq.Type = v;
                    Later(Draw);
                }, E("qs")));
                row.Append(CheckRow(E("q_req"), q.Required, v => qq.Required = v));
                row.Append(ActivityBUi.IconBtn("\uf00d", Tx.W("crm_delete"), () =>
                {
                    // Removing a question or picking a colour rebuilds right away, while a
                    // question's type change waits for Later.
                    et.Questions.Remove(qq);
                    Draw();
                }));
                box.Append(row);
                // Only "choice" questions get the field for comma-separated options, parsed by
                // Options.
                if (q.Type == "choice")
                {
                    var opts = Input(string.Join(", ", q.Options), 600, W("q_opts"));
                    opts.OnChanged += (_, _) => qq.Options = Availability.Options(opts.GetText());
                    box.Append(opts);
                }

                body.Append(box);
            }

            var addQ = ActivityBUi.Btn(E("q_add"), "\uf067", "ghost", () =>
            {
                et.Questions.Add(new EtQuestion());
                Draw();
            }, false);
            addQ.SetHalign(Align.Start);
            body.Append(addQ);
            body.Append(Sec(E("color")));
            var colors = HBox(8);
            foreach (var c in Availability.Colors)
            {
                var cc = c;
                var b = Button.New();
                b.AddCssClass("ory-et-col");
                b.AddCssClass("c" + c[1..]);
                // The chosen colour's button gets the "on" class, and clicking any colour button
                // rebuilds the body to move it.
                if (c == et.Color) b.AddCssClass("on");
                b.SetTooltipText(c);
                b.OnClicked += (_, _) =>
                {
                    et.Color = cc;
                    Draw();
                };
                colors.Append(b);
            }

            body.Append(colors);
            var act = CheckRow(E("active"), et.Active, v => et.Active = v);
            act.SetMarginTop(8);
            body.Append(act);
            // The same error label is added again at the end of each rebuilt body, so a shown
            // message survives redraws.
            body.Append(error);
        }

        Draw();
        // <summary>The price on the save button: creating and editing cost differently.</summary>
        var cost = et.Id > 0 ? Costs.Get("event_type_edit", 1) : Costs.Get("event_type_create", 90);
        // The save button shows the price for the action: 1 for editing an existing type and 90
        // for creating one. It is created with an empty action because the real handler below
        // refers to save itself.
        var save = ActivityBUi.Btn(E("save") + "  ⚡" + cost.ToString(CultureInfo.InvariantCulture), "\uf00c", "primary", () => { });
        async void OnSave(Button a, EventArgs b)
        {
            // The slug is cleaned before the name check, so the typed slug is normalised even when
            // saving stops.
            et.Slug = Availability.CleanSlug(et.Slug);
            if (et.Name.Trim().Length == 0)
            {
                error.SetText(E("need"));
                return;
            }

            save.SetSensitive(false);
            try
            {
                error.SetText("");
                await _svc.SaveTypeAsync(et);
                dialog.Close();
                Toast(E("saved"));
                await TypesAsync();
            }
            catch (ApiException e)
            {
                // A "name" detail from the server shows the same required-name message as the
                // local check.
                error.SetText(Costs.IsNoInteractions(e) ? Strings.Get(TelronexApp.Lang, "cost.none")
                    : e.Detail == "name" ? E("need") : Tx.W("bt_save_err"));
            }
            finally
            {
                save.SetSensitive(true);
            }
        }

        save.OnClicked += OnSave;
        void OnDelete() => _ = DeleteAsync();
        // Deleting asks for confirmation. After success it closes the dialog and reloads the list.
        // Errors appear as page toasts.
        async Task DeleteAsync()
        {
            if (!await ActivityBUi.ConfirmAsync(dialog, E("del_q"), E("del"))) return;

            try
            {
                await _svc.DeleteTypeAsync(et.Id);
                dialog.Close();
                await TypesAsync();
            }
            catch (ApiException e) { Err(e); }
        }

        var actions = HBox(8);
        // Only a type that already exists on the server, with an Id above 0, gets a delete button.
        if (et.Id > 0)
            actions.Append(ActivityBUi.Btn(E("del"), "\uf2ed", "danger", OnDelete, true));
        var grow = VBox(0);
        grow.SetHexpand(true);
        actions.Append(grow);
        actions.Append(ActivityBUi.Btn(E("cancel"), null, "ghost", () => dialog.Close(), false));
        actions.Append(save);
        Ui.Margins(actions, 10, 22, 14, 22);
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetVexpand(true);
        scroll.SetChild(body);
        var v = ToolbarView.New();
        v.AddTopBar(Adw.HeaderBar.New());
        v.SetContent(scroll);
        v.AddBottomBar(actions);
        dialog.SetChild(v);
        // The dialog is presented over this page's widget.
        dialog.Present(Widget);
    }
}
