/*
 * Builds a GTK and Adwaita dashboard from a KitLayout profile: a left column with one navigation
 * button and count badge per business section, and a scrolled content area that Draw rebuilds for
 * the current section. Draw dispatches on the section type to the overview, settings, cards, list,
 * table, board or calendar renderers, with profile widgets above and below. Per-tab state such as
 * filters, search text, view mode and calendar day is kept in dictionaries keyed by section id, so
 * each redraw restores it. Forms go through EditAsync, which builds an Adw dialog from Input and
 * routes the answer to a workflow step, a delete or a save. WriteAsync applies a change to the
 * shared KitState, restores a snapshot when the write is refused, then pushes the touched
 * collections through KitSync; RefreshAsync, run on each tab change and by a 30-second timer,
 * pulls fresh data and redraws when it changed.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Adw;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Crm;
using Telronex.Core.I18n;
using Telronex.Core.Kits;

namespace Telronex.Desk.Views;

/// Le squelette en acte : GTK lit le mode du profil et dessine nav, table, fiche
/// et guise.
internal sealed partial class KitDashboardView
{
    /// <summary>
    /// Owns the KitState that every renderer reads; _state below goes through it on each access, so
    /// renderers always see the state object the sync currently holds.
    /// </summary>
    readonly KitSync _sync;
    readonly KitLayout _layout;
    readonly KitFormat _fmt;
    readonly Lang _lang;
    KitState _state => _sync.State;
    /// <summary>
    /// The root is a horizontal box holding the navigation column first and the right column (AI
    /// strip, note, content) second.
    /// </summary>
    public Gtk.Widget Widget => _root;

    /// <summary>
    /// The state gets its helpers, words, language and currency before KitSync wraps it, and the
    /// first Show runs only after every navigation button exists, so the first draw can mark its
    /// button and fill its badges.
    /// </summary>
    public KitDashboardView(KitService svc, KitLayout layout, KitWords words, KitState state,
        Lang lang, Telronex.Core.Panel.AiSwitches? ai = null, string? queueFile = null)
    {
        state.Helpers = layout.Helpers;      // l'oracle aide les mots, formats et filtres
        state.Words = words;                 // et fabrique les enums
        state.Lang = lang;                   // et nomme le jour du calendrier
        state.Currency = layout.Currency;    // et met le euro au bon endroit
        // Any non-empty TELRONEX_KIT_FAKE value turns on LocalOnly; RefreshAsync then skips
        // loading conversations.
        _sync = new KitSync(svc, state, queueFile)
            { LocalOnly = Environment.GetEnvironmentVariable("TELRONEX_KIT_FAKE") is { Length: > 0 } };
        _layout = layout;
        _lang = lang;
        // One formatter built from the same layout, words and language serves every label, cell,
        // KPI and stat on the page.
        _fmt = new KitFormat(layout, words, lang);
        _nav.AddCssClass("ory-kit-nav");
        _root.Append(_nav);
        _content.SetHexpand(true);
        _content.SetVexpand(true);
        // Horizontal scrolling is off, so a page must fit the width it gets; wide parts such as
        // the timeline, strip and board add their own horizontal scroller.
        _content.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        var right = Gtk.Box.New(Orientation.Vertical, 0); right.SetHexpand(true);
        // The AI strip appears only when switches are passed, above the note and the content.
        if (ai != null) right.Append(new KitAiStrip(ai, lang).Widget);
        // The note label stays hidden until ShowNote or ShowToast gives it text.
        _note.SetXalign(0); _note.SetVisible(false);
        right.Append(_note);
        right.Append(_content);
        _root.Append(right);
        // One navigation entry per section in layout.Biz, in that order; an id with no entry in
        // layout.Sections still gets a button, but Draw then does nothing for it.
        foreach (var s in layout.Biz)
        {
            var tab = Gtk.Box.New(Orientation.Horizontal, 10);
            // Icon lookup runs in two steps: layout.Icons maps the section id to an icon name,
            // falling back to the id itself, then Glyphs maps that name case-insensitively to a
            // glyph, with a fixed default when the name is unknown; a section "calendar" with no
            // Icons entry is looked up as "calendar".
            tab.Append(Ui.Fa(Glyphs.GetValueOrDefault(layout.Icons.GetValueOrDefault(s.Id, s.Id), "\uf0c9"), 14));
            tab.Append(Ui.Label(Title(s), "ory-kit-nav-t"));
            // The badge starts empty and hidden; UpdateBadges shows it with a number when
            // KitWidgets.Badge returns one.
            var badge = Ui.Label("", "ory-kit-badge");
            badge.SetVisible(false);
            badge.SetValign(Align.Center);
            tab.Append(badge);
            // Badges and buttons are stored by section id so UpdateBadges and Draw can reach them
            // again on each redraw.
            _badges[s.Id] = badge;
            var b = Button.New(); b.SetChild(tab); b.AddCssClass("flat"); b.AddCssClass("ory-kit-nav-item");
            b.SetTooltipText(Title(s));
            // The id is copied into a local so each click handler keeps its own section rather
            // than the loop variable.
            var id = s.Id; b.OnClicked += (_, _) => Show(id);
            _nav.Append(b);
            _navItems[s.Id] = b;
        }
        // The first Biz section opens at start-up; with an empty Biz list nothing is drawn until
        // Show is called.
        if (layout.Biz.FirstOrDefault() is { } first) Show(first.Id);
        // toutes les trente secondes, tant que la fenêtre est active ; le minuteur
        // s'arrête quand la vue est retirée
        GLib.Functions.TimeoutAddSeconds(0, 30, () =>
        {
            // While the view is not inside a window, the timer keeps running as long as the root
            // still has a parent; once it is detached this returns false, and GLib removes the
            // timer for good.
            if (_root.GetRoot() is not Gtk.Window w) return _root.GetParent() != null;
            // Refresh is started only when the window is active, and its task is not awaited, so
            // the timer callback returns at once.
            if (w.IsActive) _ = RefreshAsync();
            return true;
        });
    }
    async Task RefreshAsync()
    {
        // le carnet avant, les conversations seulement hors du mode local
        try
        {
            // True when the sync brought data that differs from what is on screen.
            var fresh = await _sync.RefreshAsync();
            if (fresh) await _sync.FlushAsync();      // the queue drains once the hub answers again
            // The conversation result is OR-ed in, so a change in either the record book or the
            // conversations triggers a redraw.
            if (!_sync.LocalOnly) fresh |= await KitConvs.LoadAsync(_crm, _state);
            // Redrawing only on change keeps the page, its scroll position and a focused search
            // entry untouched when nothing moved.
            if (fresh) Again();
            // The note reads offline while the sync still holds writes not yet accepted by the
            // hub, and is hidden otherwise.
            ShowNote(_sync.Pending > 0 ? "kitd.offline" : null);
        }
        catch (ApiException e) { Console.Error.WriteLine("kit refresh: " + e.Message); }
    }
    /// <summary>
    /// The token is read through a delegate, so each CRM call uses the session token current at
    /// that moment.
    /// </summary>
    readonly CrmA _crm = new(Services.Api, () => Services.Session.Token);
    /// <summary>
    /// One label serves both the lasting note and the short toast; the "ory-kit-toast" class tells
    /// them apart.
    /// </summary>
    readonly Label _note = Ui.Label("", "ory-kit-note", true);
    /// <summary>
    /// A null key hides the label; removing the toast class first returns it to note styling.
    /// </summary>
    void ShowNote(string? key)
    {
        _note.RemoveCssClass("ory-kit-toast");
        _note.SetText(key == null ? "" : T(key));
        _note.SetVisible(key != null);
    }
    /// <summary>
    /// GLib source id of the pending toast hide, or 0 when none is scheduled.
    /// </summary>
    uint _toastTimer;
    void ShowToast(string text)
    {
        _note.SetText(text);
        _note.AddCssClass("ory-kit-toast");
        _note.SetVisible(true);
        // A new toast cancels the older pending hide, so the earlier timer cannot hide this text
        // before its own four seconds.
        if (_toastTimer != 0) GLib.Functions.SourceRemove(_toastTimer);
        // After four seconds the label falls back to the offline note or hides; returning false
        // removes the source, so the stored id is reset to 0 first.
        _toastTimer = GLib.Functions.TimeoutAddSeconds(0, 4, () =>
        {
            _toastTimer = 0;
            ShowNote(_sync.Pending > 0 ? "kitd.offline" : null);
            return false;
        });
    }
    /// <summary>
    /// Application strings come from Strings for the current language, while profile words go
    /// through _fmt.Word.
    /// </summary>
    string T(string key) => Strings.Get(_lang, key);
    /// <summary>
    /// A card stat is formatted from the section, the record and the state at the current time.
    /// </summary>
    string StatText(KitSection s, JsonNode r, string key) => _fmt.Stat(s, r, _state, key, DateTime.Now);
    /// <summary>
    /// The navigation word "nav." plus the id wins when the formatter knows it; when Word hands the
    /// key back unchanged the plain id word is used, so for id "guests" without a "nav.guests" word
    /// the title is Word("guests").
    /// </summary>
    string Title(KitSection s) => _fmt.Word("nav." + s.Id) is var t && t != "nav." + s.Id ? t : _fmt.Word(s.Id);
    /// <summary>
    /// Labels from Ui.Label, left-aligned, used for almost every text on the page.
    /// </summary>
    static Label L(string text, string css, bool wrap = false)
    {
        var l = Ui.Label(text, css, wrap); l.SetXalign(0); return l;
    }
    readonly Box _root = Gtk.Box.New(Orientation.Horizontal, 0);
    readonly Box _nav = Gtk.Box.New(Orientation.Vertical, 4);
    /// <summary>
    /// Content area whose child is replaced by each Draw with a freshly built page.
    /// </summary>
    readonly ScrolledWindow _content = ScrolledWindow.New();
    /// <summary>
    /// Navigation buttons by section id; Draw adds the "on" class to the current one and removes it
    /// from the rest.
    /// </summary>
    readonly Dictionary<string, Button> _navItems = new();
    /// <summary>
    /// Id of the section on screen; Again redraws it and stays empty until the first successful
    /// Draw.
    /// </summary>
    string _current = "";
    /// <summary>
    /// A missing entry or a null value means no chip selected, which the "all" chip also stands
    /// for.
    /// </summary>
    readonly Dictionary<string, string?> _filter = new();     // chips par onglet
    readonly Dictionary<string, string?> _filter2 = new();    // deux dimensions de chips
    readonly Dictionary<string, string> _search = new();
    /// <summary>
    /// Keys are the section id for table, board or calendar mode, and the id plus ":w" for the
    /// widgets or list toggle.
    /// </summary>
    readonly Dictionary<string, string> _view = new();       // vue courante par onglet
    /// <summary>
    /// A single day shared by every calendar tab, the day strip and the defaults of new forms.
    /// </summary>
    DateTime _day = DateTime.Today;                          // le jour du calendrier
    /// <summary>
    /// Sections already opened once; their default filter, day and view are applied only on the
    /// first visit.
    /// </summary>
    readonly HashSet<string> _opened = new();                // ce qui est ouvert
    /// <summary>
    /// Body box of the current page; Toolbar replaces it on each draw, and the body renderers and
    /// RefreshBody fill it.
    /// </summary>
    Box _body = Gtk.Box.New(Orientation.Vertical, 10);
    /// <summary>
    /// Ordinal keys match section ids exactly, case included.
    /// </summary>
    readonly Dictionary<string, Label> _badges = new(StringComparer.Ordinal);
    /// <summary>
    /// Field keys that the next form marks with the "error" class, set by a refused write or a
    /// missing required value.
    /// </summary>
    HashSet<string> _marked = new();                         // ce qu'un refus a entouré
    /// <summary>
    /// Draws at once from cached state, then refreshes in the background; the refresh redraws a
    /// second time only when data changed.
    /// </summary>
    public void Show(string id)
    {
        Draw(id);
        _ = RefreshAsync();
    }
    void Draw(string id)
    {
        // An unknown id leaves the page and _current as they were.
        if (!_layout.Sections.TryGetValue(id, out var s)) return;
        _current = id;
        // l'onglet s'ouvre à son état par défaut, une seule fois. Le jour, c'est
        // lui qui l'apprend de l'agenda qu'il ouvrira
        if (_opened.Add(id))
        {
            // The profile's default chip is applied on the first visit only, so a later choice by
            // the user survives tab changes.
            if (s.FilterDefault is { } fd) _filter[id] = fd;
            // A calendar tab moves the shared day to the day OpenDay picks from today, again only
            // on its first visit.
            if (s.Calendar != null) _day = KitFormat.OpenDay(s, DateTime.Today);
            // A board whose "default" is the JSON boolean true opens in board mode; any other
            // value leaves the table.
            if (s.Board?["default"] is JsonValue b && b.TryGetValue<bool>(out var onBoard) && onBoard)
                _view[id] = "board";
            // A section with a widgets/list toggle opens in widgets mode.
            if (s.WidgetsView != null) _view[id + ":w"] = "widgets";
        }
        // l'onglet allumé, les autres se reposent
        foreach (var (k, v) in _navItems)
        {
            if (k == id) v.AddCssClass("on"); else v.RemoveCssClass("on");
        }
        var page = Gtk.Box.New(Orientation.Vertical, 14);
        page.AddCssClass("ory-kit-page");
        page.Append(L(Title(s), "ory-kit-title"));
        // The banner, subtitle and note are added only when their formatted text is non-empty.
        if (s.Banner != null && _fmt.Text(s.Banner, _state, DateTime.Now) is { Length: > 0 } ban)
            page.Append(L(ban, "ory-kit-banner", wrap: true));
        // The subtitle is formatted with the filtered rows, so it can describe what the body below
        // lists.
        if (s.Subtitle != null
            && _fmt.Text(s.Subtitle, _state, DateTime.Now, null, Rows(s)) is { Length: > 0 } sub)
            page.Append(L(sub, "ory-kit-sub", wrap: true));
        if (s.Note != null && _fmt.Text(s.Note, _state, DateTime.Now) is { Length: > 0 } note)
            page.Append(L(note, "ory-kit-kpi-s", wrap: true));
        // Badges are recomputed on every draw so their counts follow the current state.
        UpdateBadges();
        // The pair holds the word keys of the two toggle buttons: the first for widgets mode, the
        // second for list mode.
        var bascule = s.WidgetsView;
        if (bascule != null)
        {
            var bar = Gtk.Box.New(Orientation.Horizontal, 6);
            foreach (var (w, mode) in new[] { (bascule.Value.Item1, "widgets"), (bascule.Value.Item2, "list") })
            {
                var b = Button.NewWithLabel(_fmt.Word(w));
                // The mode defaults to widgets when not chosen yet; the button of the active mode
                // gets the primary style.
                b.AddCssClass(_view.GetValueOrDefault(id + ":w", "widgets") == mode ? "ory-cm-act-p" : "ory-cm-act");
                // Clicking stores the mode for this tab and redraws the same section.
                b.OnClicked += (_, _) => { _view[id + ":w"] = mode; Again(); };
                bar.Append(b);
            }
            page.Append(bar);
            // In widgets mode the page holds only the widgets above and below and returns early,
            // so no toolbar, body or search is built.
            if (_view.GetValueOrDefault(id + ":w", "widgets") == "widgets")
            {
                Widgets(page, s);                     // en deux moitiés, les widgets davant et
                Widgets(page, s, below: true);        // ce qui dure dessous, pour tous les types
                _content.SetChild(page);
                return;
            }
        }
        else if (s.Type != "overview")
            Widgets(page, s);                         // les widgets se posent sur toutes les
        // The overview places its own widgets between KPIs and blocks, so it is left out above.
        // Toolbar runs before each body renderer because it creates the _body they fill; overview
        // and settings skip it. A "table+board" section shows the board only when its view is
        // explicitly "board", while a "table+calendar" section shows the calendar unless its view
        // is set to something other than "cal".
        switch (s.Type)                               // vues (maquette 27-35)
        {
            case "overview": Overview(page, s); break;
            case "settings": Settings(page, s); break;
            case "cards": Toolbar(page, s); Cards(_body, s); break;
            case "list": Toolbar(page, s); List(_body, s); break;
            case "table+board" when _view.GetValueOrDefault(id) == "board":
                Toolbar(page, s, other: "board"); Board(_body, s); break;
            case "table+board":
                Toolbar(page, s, other: "board"); Table(_body, s); break;
            case "table+calendar" when _view.GetValueOrDefault(id, "cal") != "cal":
                Toolbar(page, s, other: "cal"); Table(_body, s); break;
            case "table+calendar":
                Toolbar(page, s, other: "cal"); Calendar(_body, s); break;
            default: Toolbar(page, s); Table(_body, s); break;
        }
        // Every type but the overview also gets the lower half of its widgets after the body.
        if (s.Type != "overview") Widgets(page, s, below: true); // EN DESSOUS
        // The new page replaces the whole content, dropping every widget of the previous draw.
        _content.SetChild(page);
    }
    // le même onglet, redessiné à l'état courant
    void Again() => Draw(_current);
    /// <summary>
    /// A null badge value hides the badge; a number is shown in invariant digits.
    /// </summary>
    void UpdateBadges()
    {
        foreach (var s in _layout.Biz)
        {
            if (!_badges.TryGetValue(s.Id, out var b)) continue;
            var n = KitWidgets.Badge(s, _state, DateTime.Now);
            b.SetVisible(n != null);
            b.SetText(n?.ToString(CultureInfo.InvariantCulture) ?? "");
        }
    }
    /// <summary>
    /// Build returns objects of several shapes, and the switch picks a view by runtime type; an
    /// unknown shape becomes an empty box. The below flag chooses the lower half of the section's
    /// widgets.
    /// </summary>
    void Widgets(Box col, KitSection s, bool below = false)
    {
        foreach (var w in KitWidgets.Build(s, _fmt, _state, DateTime.Now, below))
        {
            Widget one = w switch
            {
                KitChart c => ChartView(c),
                KitAttention a => AttentionView(a),
                KitRating ra => RatingView(ra),
                List<KitStripDay> days => StripView(s, days),
                KitTimeline t => TimelineView(t),
                KitMonth m => MonthView(m),
                KitCounts c => CountsView(c),
                KitTable t => TableView(t),
                _ => Gtk.Box.New(Orientation.Vertical, 0),
            };
            col.Append(one);
        }
    }

    // une case vide du planning ouvre une fiche neuve, au jour et à la ligne de la case
    void NewFrom(string? section, DateTime day, string? line)
    {
        // Nothing happens without a section, for an unknown one, for one that forbids creation, or
        // for one with no form fields.
        if (section == null || !_layout.Sections.TryGetValue(section, out var s) || !s.Create
            || s.Form.Count == 0) return;
        // The draft starts from the tab defaults (day and chip), then the clicked cell's day in
        // yyyy-MM-dd and its line override them.
        var draft = View(s);
        draft["day"] = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        draft["line"] = line;     // la ligne que la case a nommée
        // Passing the start as a draft keeps EditAsync from clearing the marks and makes it use
        // these values as they are.
        _ = EditAsync(s, null, KitWrite.FormStart(s, _state, null, DateTime.Now, draft));
    }
    void OpenFrom(string? section, string? id)
    {
        // Unknown or missing sections are ignored.
        if (section == null || !_layout.Sections.TryGetValue(section, out var target)) return;
        // The target tab is drawn first so the record dialog opens over it.
        Show(section);
        // The record is found by comparing the section's id field, as a string, with the given id;
        // without a match only the tab changes.
        if (id != null && target.Collection is { } coll
            && _state.Of(coll).FirstOrDefault(x => KitCalc.Str(x, target.IdField) == id) is { } rec)
            _ = EditAsync(target, rec);
    }

    /// <summary>
    /// Builds a coloured bar for the timeline and month views: white small text in escaped markup,
    /// with a tooltip that keeps the full text.
    /// </summary>
    Button BarButton(string text, string? tone, Action click)
    {
        var label = Label.New("");
        label.SetMarkup("<span foreground='#ffffff' size='small'>" + Esc(text) + "</span>");
        label.SetEllipsize(Pango.EllipsizeMode.End);
        // A one-character width with end ellipsis lets the label shrink to the size the caller
        // requests instead of widening the grid.
        label.SetMaxWidthChars(1);
        label.SetXalign(0);
        var b = Button.New();
        b.SetChild(label);
        b.SetTooltipText(text);
        b.AddCssClass("ory-kit-tbar");
        if (tone != null)
        {
            var prov = CssProvider.New();
            // The tone string is placed into CSS as the button background; the provider is added
            // to this button's style context only, at priority 800.
            prov.LoadFromString("button.ory-kit-tbar { background: " + tone + "; }");
            b.GetStyleContext().AddProvider(prov, 800);
        }
        b.OnClicked += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Grid columns 0 to 2 hold the line labels and column 3 plus c holds day c; row 0 is the
    /// header and row 1 plus i is line i.
    /// </summary>
    Widget TimelineView(KitTimeline t)
    {
        var grid = Grid.New();
        grid.SetRowSpacing(4);
        grid.SetColumnSpacing(0);
        grid.SetColumnHomogeneous(true);
        var corner = L("", "ory-kit-sub");
        corner.SetSizeRequest(130, -1);
        grid.Attach(corner, 0, 0, 3, 1);
        // Each day header turns ", " into a line break and adds its count on a third line when the
        // count exists and is non-empty.
        for (var c = 0; c < t.Days.Count; c++)
        {
            var head = L(t.Days[c].Item2.Replace(", ", "\n")
                + (c < t.Counts.Count && t.Counts[c].Length > 0 ? "\n" + t.Counts[c] : ""), "ory-kit-sub");
            head.SetJustify(Justification.Center);
            head.SetXalign(0.5f);
            head.SetSizeRequest(56, -1);
            grid.Attach(head, 3 + c, 0, 1, 1);
        }
        for (var i = 0; i < t.Lines.Count; i++)
        {
            var (label, bars) = t.Lines[i];
            var lab = L(label, "ory-kit-cell");
            lab.SetXalign(0);
            lab.SetEllipsize(Pango.EllipsizeMode.End);
            lab.SetMaxWidthChars(22);
            grid.Attach(lab, 0, 1 + i, 3, 1);
            // Marks which day columns of this line are covered by a bar, so the rest get empty
            // clickable cells.
            var taken = new bool[t.Days.Count];
            foreach (var bar in bars)
            {
                var id = bar.Id;
                // Clicking a bar opens its record in the timeline's section through OpenFrom.
                var b = BarButton(bar.Text, bar.Tone, () => OpenFrom(t.Section, id));
                // A bar spanning 3 days is 56 × 3 − 4 = 164 px wide and is attached at grid column
                // 3 plus its start.
                b.SetSizeRequest(56 * bar.Span - 4, 28);
                grid.Attach(b, 3 + bar.Start, 1 + i, bar.Span, 1);
                // The bound on taken.Length keeps a bar that runs past the last day from writing
                // outside the array.
                for (var c = bar.Start; c < bar.Start + bar.Span && c < taken.Length; c++) taken[c] = true;
            }
            // Free cells keep the 56 × 28 size so the grid stays aligned; they become clickable
            // only when the line has a key.
            for (var c = 0; c < taken.Length; c++)
                if (!taken[c])
                {
                    var cell = Gtk.Box.New(Orientation.Horizontal, 0);
                    cell.SetSizeRequest(56, 28);
                    if (i < t.LineKeys.Count && t.LineKeys[i] is { } lineKey)
                    {
                        // Each cell captures its own day and line key, and a click starts a new
                        // record there through NewFrom.
                        var day = t.Days[c].Item1;
                        var click = GestureClick.New();
                        click.OnReleased += (_, _) => NewFrom(t.Section, day, lineKey);
                        cell.AddController(click);
                    }
                    grid.Attach(cell, 3 + c, 1 + i, 1, 1);
                }
        }
        var box = Box("ory-kit-box");
        box.SetSpacing(8);
        Ui.Margins(box, 16, 14, 16, 14);
        if (t.Label.Length > 0) box.Append(L(t.Label, "ory-kit-w-title"));
        grid.SetHalign(Align.Start);
        // The grid scrolls sideways when the days do not fit; vertical size follows the lines.
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Automatic, PolicyType.Never);
        scroll.SetChild(grid);
        box.Append(scroll);
        return box;
    }

    /// <summary>
    /// Row 0 holds the weekday names and each week w is row w plus 1, with seven homogeneous
    /// columns.
    /// </summary>
    Widget MonthView(KitMonth m)
    {
        var grid = Grid.New();
        grid.SetRowSpacing(4);
        grid.SetColumnSpacing(4);
        grid.SetColumnHomogeneous(true);
        // A fixed reference date stepped by i gives seven consecutive days, whose "w" names in the
        // current language head the columns in that order.
        for (var i = 0; i < 7; i++)
            grid.Attach(L(KitIntl.Day(new DateTime(2026, 10, 26).AddDays(i), _lang, "w"),
                "ory-kit-sub"), i, 0, 1, 1);
        for (var w = 0; w < m.Weeks.Count; w++)
            for (var d = 0; d < 7; d++)
            {
                // A null date is a padding cell outside the month: it keeps its size but gets no
                // class, number or bars.
                var (date, bars) = m.Weeks[w][d];
                var cell = Gtk.Box.New(Orientation.Vertical, 2);
                cell.SetSizeRequest(-1, 64);
                if (date is { } dt)
                {
                    cell.AddCssClass("ory-kit-mcell");
                    // Today's number uses the accent class, other days the muted one.
                    var num = L(dt.Day.ToString(CultureInfo.InvariantCulture),
                        dt == DateTime.Today ? "ory-accent" : "ory-kit-sub");
                    num.SetXalign(0);
                    cell.Append(num);
                    foreach (var (text, tone, id) in bars)
                    {
                        // The id is copied per bar so each button opens its own record through
                        // OpenFrom.
                        var rid = id;
                        cell.Append(BarButton(text, tone, () => OpenFrom(m.Section, rid)));
                    }
                }
                grid.Attach(cell, d, w + 1, 1, 1);
            }
        var box = Box("ory-kit-box");
        box.SetSpacing(8);
        Ui.Margins(box, 16, 14, 16, 14);
        box.Append(L(m.Label, "ory-kit-w-title"));
        box.Append(grid);
        return box;
    }
    /// <summary>
    /// Draws a title with total, optional caption and subtitle, and a row of equal-width vertical
    /// bars, one per day.
    /// </summary>
    Widget ChartView(KitChart c)
    {
        var box = Box("ory-kit-box");
        box.SetSpacing(6);
        Ui.Margins(box, 16, 14, 16, 14);
        var head = Gtk.Box.New(Orientation.Horizontal, 8);
        var title = L(c.Label, "ory-kit-w-title");
        title.SetHexpand(true);
        title.SetXalign(0);
        head.Append(title);
        head.Append(L(c.Total, "ory-kit-w-total"));
        box.Append(head);
        if (c.Caption.Length > 0)
        {
            var cap = L(c.Caption, "ory-kit-sub");
            cap.SetXalign(1);
            box.Append(cap);
        }
        if (c.Sub.Length > 0) box.Append(L(c.Sub, "ory-kit-sub"));
        // The maximum is at least 1, so the height division below never divides by zero when every
        // value is zero.
        var max = Math.Max(1, c.Bars.Max(b => b.Item2));
        var bars = Gtk.Box.New(Orientation.Horizontal, 3);
        bars.SetHomogeneous(true);
        bars.SetSizeRequest(-1, 90);
        foreach (var (day, value) in c.Bars)
        {
            var bar = Gtk.Box.New(Orientation.Vertical, 0);
            bar.AddCssClass(value > 0 ? "ory-kit-bar" : "ory-kit-bar-0");
            bar.SetValign(Align.End);
            // A bar equal to the maximum gets 86 px; smaller values scale down, and a zero still
            // shows a 2 px stub with the "bar-0" class.
            bar.SetSizeRequest(-1, (int)Math.Max(2, value / max * 86));
            // The tooltip pairs the day in "dm" form with the value, shown with up to two decimals
            // in the current culture.
            bar.SetTooltipText(KitIntl.Day(day, _lang, "dm") + " · " + value.ToString("0.##", CultureInfo.CurrentCulture));
            bars.Append(bar);
        }
        box.Append(bars);
        return box;
    }
    Widget AttentionView(KitAttention a)
    {
        var box = Box("ory-kit-box");
        box.SetSpacing(2);
        Ui.Margins(box, 16, 14, 16, 14);
        box.Append(L(a.Label, "ory-kit-w-title"));
        // An empty attention list shows a dash under the title.
        if (a.Items.Count == 0) box.Append(L("—", "ory-kit-sub"));
        foreach (var item in a.Items)
        {
            var row = Gtk.Box.New(Orientation.Horizontal, 8);
            var dot = Gtk.Label.New("");
            // The dot takes the item tone, or a fixed colour when the item has none; the tone is
            // escaped before it goes into markup.
            dot.SetMarkup("<span foreground='" + Esc(item.Tone ?? "#5B57E0") + "'>●</span>");
            row.Append(dot);
            var t = L(item.Text, "ory-kit-cell", wrap: true);
            t.SetXalign(0);
            row.Append(t);
            // An item pointing to a known section becomes a flat button that opens that tab and,
            // when the record is found, its form, just like OpenFrom.
            if (item.Section is { } sec && _layout.Sections.TryGetValue(sec, out var target))
            {
                var b = Button.New();
                b.SetChild(row);
                b.AddCssClass("flat");
                var id = item.Id;
                b.OnClicked += (_, _) =>
                {
                    Show(sec);
                    if (id != null && target.Collection is { } coll
                        && _state.Of(coll).FirstOrDefault(x => KitCalc.Str(x, target.IdField) == id) is { } rec)
                        _ = EditAsync(target, rec);
                };
                box.Append(b);
            }
            else box.Append(row);
        }
        return box;
    }
    /// <summary>
    /// Shows the average with stars and count on the left and one level bar per star rating on the
    /// right.
    /// </summary>
    Widget RatingView(KitRating r)
    {
        var box = Box("ory-kit-box");
        box.SetSpacing(8);
        Ui.Margins(box, 16, 14, 16, 14);
        if (r.Label.Length > 0) box.Append(L(r.Label, "ory-kit-w-title"));
        var top = Gtk.Box.New(Orientation.Horizontal, 24);
        var left = Gtk.Box.New(Orientation.Vertical, 0);
        left.Append(L(r.Average, "ory-kit-w-big"));
        left.Append(L("★★★★★", "ory-kit-stars"));
        left.Append(L(r.CountText, "ory-kit-sub"));
        top.Append(left);
        var bars = Gtk.Box.New(Orientation.Vertical, 4);
        bars.SetHexpand(true);
        bars.SetValign(Align.Center);
        // Every bar shares the highest count as its maximum, at least 1, so the largest rating
        // fills its bar.
        var max = Math.Max(1, r.Stars.Max());
        for (var i = 0; i < r.Stars.Count; i++)
        {
            var row = Gtk.Box.New(Orientation.Horizontal, 8);
            // Index 0 is labelled 5, so Stars is read from five stars down.
            row.Append(L((5 - i).ToString(CultureInfo.InvariantCulture), "ory-kit-sub"));
            var bar = LevelBar.NewForInterval(0, max);
            bar.SetValue(r.Stars[i]);
            bar.SetHexpand(true);
            bar.SetValign(Align.Center);
            bar.AddCssClass("ory-kit-starbar");
            row.Append(bar);
            row.Append(L(r.Stars[i].ToString(CultureInfo.InvariantCulture), "ory-kit-sub"));
            bars.Append(row);
        }
        top.Append(bars);
        box.Append(top);
        // Each source adds one line with its name, average and count.
        foreach (var (src, avg, cnt) in r.Sources)
            box.Append(L($"{src}  {avg} ★ · {cnt}", "ory-kit-sub"));
        return box;
    }
    Widget TableView(KitTable t)
    {
        var box = Box("ory-kit-box");
        box.SetSpacing(4);
        Ui.Margins(box, 16, 14, 16, 14);
        // The title row appears only with a non-empty label; the subtitle sits beside it.
        if (t.Label.Length > 0)
        {
            var head = Gtk.Box.New(Orientation.Horizontal, 10);
            head.Append(L(t.Label, "ory-kit-w-title"));
            if (t.Sub.Length > 0) head.Append(L(t.Sub, "ory-kit-sub"));
            box.Append(head);
        }
        var grid = Grid.New();
        grid.SetColumnSpacing(12);
        grid.SetRowSpacing(6);
        grid.SetColumnHomogeneous(true);
        // Running grid row: it moves past the header when one is drawn and then once per data row.
        var raw = 0;
        // The header row is drawn only when at least one head is non-empty.
        if (t.Heads.Any(h => h.Length > 0))
        {
            for (var i = 0; i < t.Heads.Count; i++)
            {
                var h = L(t.Heads[i].ToUpper(CultureInfo.CurrentCulture), "ory-kit-sub");
                h.SetXalign(0);
                grid.Attach(h, i, raw, 1, 1);
            }
            raw++;
        }
        foreach (var (cells, rid) in t.Rows)
        {
            for (var i = 0; i < cells.Count; i++)
            {
                var cell = L(cells[i], "ory-kit-cell");
                cell.SetXalign(0);
                cell.SetEllipsize(Pango.EllipsizeMode.End);
                // When both the section and the row id exist, each cell of the row gets its own
                // click gesture opening that record through OpenFrom.
                if (t.Section != null && rid != null)
                {
                    var row = rid;
                    var click = GestureClick.New();
                    click.OnReleased += (_, _) => OpenFrom(t.Section, row);
                    cell.AddController(click);
                }
                grid.Attach(cell, i, raw, 1, 1);
            }
            raw++;
        }
        box.Append(grid);
        // With no rows the empty grid is followed by a dash.
        if (t.Rows.Count == 0) box.Append(L("—", "ory-kit-sub"));
        return box;
    }
    Widget CountsView(KitCounts c)
    {
        var box = Box("ory-kit-box");
        box.SetSpacing(6);
        Ui.Margins(box, 16, 14, 16, 14);
        if (c.Label.Length > 0) box.Append(L(c.Label, "ory-kit-w-title"));
        var flow = FlowBox.New();
        flow.SetSelectionMode(SelectionMode.None);
        flow.SetMaxChildrenPerLine(8);
        for (var i = 0; i < c.Lines.Count; i++)
        {
            // Each line gives a value label, a count and an optional tone; the tone colours the
            // count.
            var (value, count, tone) = c.Lines[i];
            var cell = Gtk.Box.New(Orientation.Vertical, 2);
            cell.AddCssClass("ory-kit-mcell");
            var num = Gtk.Label.New("");
            num.SetMarkup(tone != null
                ? $"<span foreground='{Esc(tone)}' size='x-large' weight='bold'>{count}</span>"
                : $"<span size='x-large' weight='bold'>{count}</span>");
            num.SetXalign(0);
            cell.Append(num);
            cell.Append(L(value, "ory-kit-sub"));
            // Sums are matched by index; a line beyond the end of Sums has no sum row.
            if (i < c.Sums.Count) cell.Append(L(c.Sums[i], "ory-kit-cell"));
            flow.Append(cell);
        }
        box.Append(flow);
        return box;
    }
    /// <summary>
    /// One button per day with its label and count, in a row that scrolls sideways.
    /// </summary>
    Widget StripView(KitSection s, List<KitStripDay> days)
    {
        var col = Gtk.Box.New(Orientation.Horizontal, 8);
        foreach (var d in days)
        {
            // The highlight is given only on calendar tabs, to the day equal to the shared _day.
            var selected = s.Calendar != null && d.Day == _day.Date;
            var cell = Gtk.Box.New(Orientation.Vertical, 2);
            cell.Append(L(d.Label, "ory-kit-sub"));
            cell.Append(L(d.Count.ToString(CultureInfo.InvariantCulture), "ory-kit-w-total"));
            var b = Button.New();
            b.SetChild(cell);
            b.AddCssClass(selected ? "suggested-action" : "ory-kit-day-btn");
            var day = d.Day;
            // Clicking a day moves the shared day, switches this tab to calendar mode and redraws.
            b.OnClicked += (_, _) => { _day = day; _view[s.Id] = "cal"; Again(); };
            col.Append(b);
        }
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Automatic, PolicyType.Never);
        scroll.SetChild(col);
        return scroll;
    }
    /// <summary>
    /// Vertical box with no spacing and the given CSS class, the common frame of every widget view.
    /// </summary>
    static Box Box(string css)
    {
        var b = Gtk.Box.New(Orientation.Vertical, 0);
        b.AddCssClass(css);
        return b;
    }
    // kpi blocks and count blocks sit on the overview page, computed
    // over the collection like every other primitive
    void Overview(Box col, KitSection s)
    {
        // One timestamp serves the KPI values, their subtitles and the block fields; the block
        // heads, filters and sorting read the clock again.
        var now = DateTime.Now;
        var kpis = Wrap.New();
        kpis.SetChildSpacing(10);
        kpis.SetLineSpacing(10);
        kpis.SetAlign(0);
        foreach (var k in s.Kpis)
        {
            var chip = Gtk.Box.New(Orientation.Vertical, 2);
            chip.AddCssClass("ory-kit-kpi");
            chip.SetSizeRequest(170, -1);
            // A KPI without icon, or with an unknown one, gets the default glyph.
            var glyph = Ui.Fa(Glyphs.GetValueOrDefault(k.Icon ?? "", "\uf201"), 14);
            glyph.AddCssClass("ory-accent");
            glyph.SetHalign(Align.Start);
            chip.Append(glyph);
            chip.Append(L(_fmt.Kpi(k, _state, now), "ory-kit-kpi-v"));
            chip.Append(L(_fmt.Word(k.LabelKey), "ory-kit-kpi-l", wrap: true));
            if (k.Sub != null) chip.Append(L(_fmt.Text(k.Sub, _state, now), "ory-kit-kpi-s", wrap: true));
            kpis.Append(chip);
        }
        col.Append(kpis);
        Widgets(col, s);                    // les widgets entre les kpi et les blocs
        foreach (var b in s.Blocks)
        {
            var box = Box("ory-kit-box");
            // The head is built with a count of 0 first; after filtering, BlockHead is asked again
            // with the real count.
            var head = L(KitWidgets.BlockHead(b, _fmt, _state, DateTime.Now, 0).Item1.ToUpper(CultureInfo.CurrentCulture), "ory-kit-head");
            box.Append(head);
            // un bloc liste les enregistrements d'une collection, filtrés, triés et bornés
            var bsec = _layout.Sections.Values.FirstOrDefault(x => x.Collection == b.Collection && x.Columns.Count > 0);
            // The query stays lazy: derived values are added, then records are kept when they
            // match the block's condition and fall in its period, read from PeriodField or "date".
            IEnumerable<JsonNode> rows = _state.Of(b.Collection).OfType<JsonNode>()
                .Select(r => bsec is null ? r : KitCalc.WithDerived(bsec, _state, r, DateTime.Now))
                .Where(r => KitCalc.Matches(r, b.Where, _state, DateTime.Now)
                    && KitCalc.InPeriod(r, b.Period, b.PeriodField ?? "date", DateTime.Now));
            // Each transforms the rows as the block's RowsEach asks, before counting and sorting.
            rows = KitFormat.Each(rows, b.RowsEach, _state, DateTime.Now);
            // Counting enumerates the lazy query once; the Take below enumerates it again, so the
            // whole pipeline runs twice.
            if (KitWidgets.BlockHead(b, _fmt, _state, DateTime.Now, rows.Count()).Item2 is { } n)
                head.SetText(head.GetText() + "  " + n.ToString(CultureInfo.InvariantCulture));
            // Sorting compares string values with KitFormat.Order, ascending or descending by the
            // block's flag.
            if (b.SortField is { } so)
                rows = b.SortDesc
                    ? rows.OrderByDescending(r => KitCalc.Str(r, so), KitFormat.Order)
                    : rows.OrderBy(r => KitCalc.Str(r, so), KitFormat.Order);
            var section = _layout.Sections.Values.FirstOrDefault(x => x.Collection == b.Collection && x.Columns.Count > 0);
            var shown = false;
            // Ranks start at 1, so with Limit 3 the three first sorted records get ranks 1, 2 and
            // 3.
            foreach (var (r, rank) in rows.Take(b.Limit).Select((r, i) => (r, i + 1)))
            {
                shown = true;
                // A "#" field prints the rank; empty parts are dropped so separators never stand
                // alone.
                var parts = b.Fields.Select(f => f == "#" ? rank.ToString(CultureInfo.InvariantCulture) : _fmt.Field(section, r, _state, f, now)).Where(x => x.Length > 0);
                var line = L(string.Join("  ·  ", parts), "ory-kit-line");
                line.SetEllipsize(Pango.EllipsizeMode.End);
                box.Append(line);
            }
            // A block with no record shows the empty text under its head.
            if (!shown) box.Append(L(T("kitd.empty"), "ory-kit-empty"));
            col.Append(box);
        }
    }
    // Joined from the left-out Telronex.Linux copy: the day view of a calendar section.
    void Calendar(Box col, KitSection s)
    {
        // Settings come from the section's calendar JSON, each with a default: date field "date",
        // start field "time", unit minutes, 30-minute slots, 45-minute length, open 09:00, close
        // 20:00.
        var cal = s.Calendar;
        string dateF(string k, string d) => cal?[k]?.ToString() ?? d;
        var dateField = dateF("date", "date");
        var durField = cal?["duration_field"]?.ToString();
        // With unit "h" a duration field counts hours and is multiplied by 60; any other unit
        // counts minutes.
        int perUnit = dateF("duration_unit", "min") == "h" ? 60 : 1;
        // A slot that is not a positive integer falls back to 30 minutes.
        int slot = int.TryParse(dateF("slot", "30"), out var gran) && gran > 0 ? gran : 30;
        // A default length that is not a positive integer falls back to one slot.
        int dur = int.TryParse(dateF("duration", "45"), out var def) && def > 0 ? def : slot;
        var startField = dateF("start", "time");
        int open = KitFormat.Minutes(dateF("open", "09:00")), close = KitFormat.Minutes(dateF("close", "20:00"));

        var nav = Gtk.Box.New(Orientation.Horizontal, 8);
        // Previous and next buttons move the shared day by one day and redraw.
        foreach (var (icon, d, k) in new[] { ("\uF053", -1, "prev"), ("\uF054", 1, "next") })
        {
            var b = Button.New();
            b.SetChild(Ui.Fa(icon, 12));
            b.AddCssClass("ory-code-ib"); b.SetTooltipText(T("kitd." + k));
            b.OnClicked += (_, _) => { _day = _day.AddDays(d); Again(); };
            nav.Append(b);
        }
        // The heading names the day in the language's culture.
        nav.Append(L(_day.ToString("dddd, d MMMM", _lang.Culture), "ory-kit-day"));
        col.Append(nav);

        // Keeps the filtered rows whose date field falls on the shared day.
        var dayEvents = Rows(s).Where(r =>
        {
            DateTime? d = KitCalc.When(r, dateField); return d?.Date == _day.Date;
        }).ToList();

        // With the defaults, (20:00 − 09:00) / 30 = 660 / 30 = 22 rows; at least one row is drawn
        // even when close is not after open.
        int slots = Math.Max(1, (close - open) / slot);
        const int rowH = 40;
        var labels = Gtk.Box.New(Orientation.Vertical, 0);
        for (int i = 0; i < slots; i++)
        {
            int m = open + i * slot;
            var row = Gtk.Box.New(Orientation.Horizontal, 0);
            row.SetSizeRequest(-1, rowH);
            row.AddCssClass("ory-kit-slot");
            // The slot label prints the minute count as hours and minutes, so 570 becomes 09:30.
            var tl = L($"{m / 60:00}:{m % 60:00}", "ory-kit-slot-t");
            tl.SetSizeRequest(56, -1); tl.SetValign(Align.Start);
            row.Append(tl);
            labels.Append(row);
        }

        var fix = Fixed.New();
        // Length of an event: its duration field times the unit factor when positive, else the
        // default; 1.5 with unit "h" gives 90 minutes.
        int Len(JsonNode r) { var d = durField != null ? KitCalc.Num(r, durField) : null; return d is > 0 ? (int)(d.Value * perUnit) : dur; }
        // Only events starting at or after open and before close are placed; the rest are left out
        // of the grid.
        var placed = dayEvents.Where(r => { var m = KitFormat.Minutes(KitCalc.Str(r, startField)); return m >= open && m < close; }).ToList();
        // Lanes returns, per placed event in order, the lane it may use without overlap, plus the
        // number of lanes.
        var lanes = KitFormat.Lanes(placed.Select(r => (KitFormat.Minutes(KitCalc.Str(r, startField)), Len(r))).ToList());
        int laneCount = lanes.Item2;
        // Up to two lanes get 360 px columns, more lanes get 240 px.
        int colW = laneCount <= 2 ? 360 : 240;
        for (int i = 0; i < placed.Count; i++)
        {
            var r = placed[i];
            int m = KitFormat.Minutes(KitCalc.Str(r, startField));
            // The first enum column of the section gives the event its colour.
            var ec = s.Columns.FirstOrDefault(c => c.Type == "enum");
            var tone = ec != null ? _fmt.Cell(ec, r, _state, DateTime.Now).Color : null;
            // The text joins up to three non-empty cells, skipping the date column.
            var txt = L(string.Join(" · ", s.Columns.Where(c => c.Key != dateField).Take(3)
                .Select(c => _fmt.Cell(c, r, _state, DateTime.Now).Text)
                .Where(x => x.Length > 0)), "ory-kit-ev-t");
            txt.SetEllipsize(Pango.EllipsizeMode.End);
            var b = RowButton(txt, s, r);
            b.AddCssClass("ory-kit-ev");
            // Height is length / slot × 40 − 4, at least 36: a 90-minute event with 30-minute
            // slots is 3 × 40 − 4 = 116 px.
            b.SetSizeRequest(colW, Math.Max(36, (int)((double)Len(r) / slot * rowH) - 4));
            if (tone != null)
            {
                var pr = CssProvider.New();
                // The tone is set per button through its own provider at priority 810, above the
                // bar buttons' 800.
                pr.LoadFromString(".ory-kit-ev-tone { background-color: " + tone + "; }");
                b.GetStyleContext().AddProvider(pr, 810);
                b.AddCssClass("ory-kit-ev-tone");
            }
            // x is 62 plus lane × (width + 8); y is minutes since open / slot × 40 + 2, so 10:30
            // with open 09:00 sits at 90 / 30 × 40 + 2 = 122 px.
            fix.Put(b, 62 + lanes.Item1[i] * (colW + 8), (m - open) / (double)slot * rowH + 2);
        }

        // The slot rows define the size; the fixed layer of events floats over them.
        var overlay = Overlay.New();
        overlay.SetChild(labels);
        overlay.AddOverlay(fix);
        var box = Box("ory-kit-box");
        box.AddCssClass("ory-kit-cal");
        box.Append(overlay);
        col.Append(box);
    }

    void Toolbar(Box col, KitSection s, string? other = null)
    {
        var bar = Gtk.Box.New(Orientation.Horizontal, 10);
        var chips = Wrap.New();
        chips.SetChildSpacing(6);
        chips.SetLineSpacing(6);
        chips.SetAlign(0);
        var f1 = s.Filters.FirstOrDefault();
        // The first filter's chips are hidden in board mode, where they would not apply.
        if (f1 != null && _view.GetValueOrDefault(s.Id) != "board")
        {
            var fs = KitWidgets.Chips(s, f1, _fmt, _state, DateTime.Now);
            // An "all" chip with an empty id goes first when the filter allows it; selecting it
            // stores null.
            if (f1.All) fs.Insert(0, ("", T("kitd.all")));
            foreach (var (fid, label) in fs)
            {
                // The chip count is added after the label only when ShowsCount allows it for that
                // chip.
                var b = Button.NewWithLabel(KitWidgets.ShowsCount(s, fid.Length == 0 ? null : fid) ? $"{label}  {KitWidgets.ChipCount(s, _state, fid.Length == 0 ? null : fid, DateTime.Now)}" : label);
                // A null filter compares as an empty id, which marks the "all" chip as active.
                b.AddCssClass((_filter.GetValueOrDefault(s.Id) ?? "") == fid ? "ory-cm-act-p" : "ory-cm-act");
                var value = fid;
                b.OnClicked += (_, _) => { _filter[s.Id] = value.Length == 0 ? null : value; Again(); };
                chips.Append(b);
            }
        }
        var chips2 = Wrap.New();
        chips2.SetChildSpacing(6);
        chips2.SetLineSpacing(6);
        chips2.SetAlign(0);
        var two = false;
        // The second filter row is built the same way; two turns true only when it holds at least
        // one chip.
        if (s.Filters.Count > 1 && _view.GetValueOrDefault(s.Id) != "board")
        {
            var f2 = s.Filters[1];
            var fs2 = KitWidgets.Chips(s, f2, _fmt, _state, DateTime.Now);
            if (f2.All) fs2.Insert(0, ("", T("kitd.all")));
            foreach (var (fid, label) in fs2)
            {
                var b = Button.NewWithLabel(label);
                b.AddCssClass((_filter2.GetValueOrDefault(s.Id) ?? "") == fid ? "ory-cm-act-p" : "ory-cm-act");
                var value = fid;
                b.OnClicked += (_, _) => { _filter2[s.Id] = value.Length == 0 ? null : value; Again(); };
                chips2.Append(b);
                two = true;
            }
        }
        // Tools sit in the first chip row; a tool listed in Writes.Ask under "tool:" plus its id
        // asks first, and cancelling that dialog stops the tool.
        foreach (var tool in KitWrite.Tools(s, _state, DateTime.Now))
        {
            var b = Button.NewWithLabel(KitWidgets.ToolLabel(tool, _fmt, _state, DateTime.Now));
            var tid = tool["id"]?.ToString() ?? "";
            b.OnClicked += async (_, _) =>
            {
                Dictionary<string, JsonNode?>? asked = null;
                if (s.Writes.Ask.TryGetValue("tool:" + tid, out var ask)
                    && (asked = await AskAsync(tool, ask, null)) == null) return;
                await WriteAsync(s, () => KitWrite.RunTool(s, _state, tid, DateTime.Now, asked));
            };
            chips.Append(b);
        }
        // Links are shown only towards sections that exist in the layout.
        foreach (var link in s.Links.Where(lk => _layout.Sections.ContainsKey(lk.Section)))
        {
            var b = Button.NewWithLabel(KitWidgets.LinkLabel(link, _fmt, _state, DateTime.Now) + "  ›");
            var target = link.Section;
            b.OnClicked += (_, _) => Show(target);
            chips.Append(b);
        }
        Widget filters = chips;
        if (two)
        {
            var both = Gtk.Box.New(Orientation.Vertical, 6);
            both.Append(chips);
            both.Append(chips2);
            filters = both;
        }
        filters.SetHexpand(true);
        bar.Append(filters);
        // A search field is added only for sections bound to a collection.
        if (s.Collection != null)
        {
            var search = SearchEntry.New();
            search.SetPlaceholderText(T("kitd.search"));
            search.SetText(_search.GetValueOrDefault(s.Id, ""));
            search.SetSizeRequest(200, -1);
            search.SetValign(Align.Center);
            // la recherche relit l'état gardé — sans rappeler le réseau ni redessiner la page
            search.OnSearchChanged += (_, _) => { _search[s.Id] = search.GetText(); RefreshBody(s); };
            bar.Append(search);
        }
        if (other != null)
        {
            var goOther = other;
            // The current mode defaults to "cal" for calendar types and to "table" otherwise;
            // isOther is fixed when the bar is drawn, and a click flips to the other mode.
            var isOther = _view.GetValueOrDefault(s.Id, s.Type == "table+calendar" ? "cal" : "table") == goOther;
            var b = Button.New();
            b.SetChild(Ui.Fa(isOther ? "\uf0ce" : goOther == "cal" ? "\uf133" : "\uf0db", 13));
            b.AddCssClass("ory-code-ib");
            b.SetTooltipText(T(isOther ? "kitd.table" : "kitd." + goOther));
            b.SetValign(Align.Center);
            b.OnClicked += (_, _) => { _view[s.Id] = isOther ? "table" : goOther; Again(); };
            bar.Append(b);
        }
        // The new-record button needs both form fields and permission to create.
        if (s.Form.Count > 0 && s.Create)
        {
            var add = Button.NewWithLabel("+ " + T("kitd.new"));
            add.AddCssClass("ory-cm-act-p");
            add.SetValign(Align.Center);
            add.OnClicked += (_, _) => _ = EditAsync(s, null);
            bar.Append(add);
        }
        col.Append(bar);
        // A fresh body box follows the bar, so body renderers and RefreshBody fill this page
        // rather than a previous one.
        _body = Gtk.Box.New(Orientation.Vertical, 10);
        col.Append(_body);
    }
    // la table vit dans son boîte, les recherches la refont sans quitter l'onglet
    void RefreshBody(KitSection s)
    {
        while (_body.GetFirstChild() is { } c) _body.Remove(c);
        // The old children are removed first; the switch repeats Draw's choice of body without a
        // toolbar, so the search entry stays in place and keeps its focus.
        switch (s.Type)
        {
            case "cards": Cards(_body, s); break;
            case "list": List(_body, s); break;
            case "table+board" when _view.GetValueOrDefault(s.Id) == "board": Board(_body, s); break;
            case "table+calendar" when _view.GetValueOrDefault(s.Id, "cal") == "cal": Calendar(_body, s); break;
            default: Table(_body, s); break;
        }
    }
    /// <summary>
    /// Rows of a section after its chip, search and second chip; a missing entry passes null.
    /// </summary>
    List<JsonNode> Rows(KitSection s) => KitFormat.Rows(s, _state,
            _filter.GetValueOrDefault(s.Id), _search.GetValueOrDefault(s.Id), null, _filter2.GetValueOrDefault(s.Id));
    /// <summary>
    /// Escapes text for Pango markup; −1 tells GLib to read the whole string.
    /// </summary>
    static string Esc(string s) => GLib.Functions.MarkupEscapeText(s, -1);
    // type enum : le libellé d'état en pastille sur le ton d'état
    static Gtk.Label Pill(KitCell c)
    {
        var l = Gtk.Label.New("");
        // The colour, escaped, tints bold small text when the cell has one.
        l.SetMarkup(c.Color is { } color
            ? $"<span foreground='{Esc(color)}' weight='bold' size='small'>{Esc(c.Text)}</span>"
            : "<span weight='bold' size='small'>" + Esc(c.Text) + "</span>");
        l.AddCssClass("ory-kit-pill");
        l.SetHalign(Align.Start);
        l.SetValign(Align.Center);
        return l;
    }
    Widget CellView(KitColumn c, JsonNode r)
    {
        // The enum type with non-empty text becomes a pill; phone and email get the link style; a
        // cell colour rewrites the text as coloured markup.
        var cell = _fmt.Cell(c, r, _state, DateTime.Now);
        if (c.Type == "enum" && cell.Text.Length > 0) return Pill(cell);
        var l = L(cell.Text, c.Type is "phone" or "email" ? "ory-kit-cell-link" : "ory-kit-cell");
        if (cell.Color is { } color) l.SetMarkup($"<span foreground='{Esc(color)}' weight='600'>{Esc(cell.Text)}</span>");
        l.SetEllipsize(Pango.EllipsizeMode.End);
        return l;
    }
    // ouvrir une fiche — le geste commun de la table et des cartes
    Button RowButton(Widget content, KitSection s, JsonNode r)
    {
        var b = Button.New();
        b.SetChild(content);
        b.AddCssClass("flat");
        b.AddCssClass("ory-kit-row");
        // l'infobulle rétablit le contexte que la réduction efface (M31)
        if (s.Columns.FirstOrDefault() is { } infobulle)
            b.SetTooltipText(_fmt.Cell(infobulle, r, _state, DateTime.Now).Text);
        // A click opens the record form; EditAsync returns at once for sections without form
        // fields.
        b.OnClicked += (_, _) => _ = EditAsync(s, r);
        return b;
    }

    void Table(Box col, KitSection s)
    {
        // Rows are read once and serve the table lines, the empty text and the summary.
        var rows = Rows(s);
        var box = Box("ory-kit-box");
        var head = Gtk.Box.New(Orientation.Horizontal, 12);
        // Header and rows are homogeneous boxes with the same spacing, so columns line up at equal
        // widths.
        head.SetHomogeneous(true);
        head.AddCssClass("ory-kit-thead");
        foreach (var c in s.Columns)
        {
            var h = L(_fmt.Word(c.LabelKey).ToUpper(CultureInfo.CurrentCulture), "ory-kit-th");
            h.SetEllipsize(Pango.EllipsizeMode.End);
            head.Append(h);
        }
        box.Append(head);
        foreach (var r in rows)
        {
            var row = Gtk.Box.New(Orientation.Horizontal, 12);
            row.SetHomogeneous(true);
            foreach (var c in s.Columns) row.Append(CellView(c, r));
            box.Append(RowButton(row, s, r));
        }
        if (rows.Count == 0) box.Append(L(T("kitd.empty"), "ory-kit-empty"));
        col.Append(box);
        // The summary is formatted from the same filtered rows the table shows.
        if (s.Summary != null)
            col.Append(L(_fmt.Text(s.Summary, _state, DateTime.Now, null, rows), "ory-kit-kpi-s"));
    }
    void Board(Box col, KitSection s)
    {
        var lanes = Gtk.Box.New(Orientation.Horizontal, 12);
        var field = s.Board?["field"]?.GetValue<string>();
        // Board rows pass through the search only; chips are hidden in board mode. Each lane pairs
        // an enum value with its cards.
        foreach (var (ev, cards) in KitFormat.Board(_layout, s, KitFormat.BoardRows(s, _state, _search.GetValueOrDefault(s.Id))))
        {
            var lane = Gtk.Box.New(Orientation.Vertical, 8);
            lane.SetSizeRequest(230, -1);
            var head = Gtk.Label.New("");
            // The lane head shows the value colour, or a grey default, the escaped label in bold
            // and the total count of cards.
            head.SetMarkup($"<span foreground='{Esc(ev.Color ?? "#94A3B8")}'>●</span>  <b>{Esc(_fmt.Word(ev.LabelKey))}</b>  {cards.Count}");
            head.SetXalign(0);
            head.AddCssClass("ory-kit-lane-h");
            lane.Append(head);
            if (KitWidgets.LaneSum(s, _fmt, _state, cards, DateTime.Now) is { } sum) lane.Append(L(sum, "ory-kit-sub"));
            // A lane limit caps the cards drawn; the head still counts them all.
            foreach (var r in KitWidgets.LaneLimit(s) is { } n ? cards.Take(n) : cards)
            {
                var card = Gtk.Box.New(Orientation.Vertical, 3);
                // The first non-empty card text is the title and the following ones are sub-lines.
                var parts = KitWidgets.CardColumns(s).Select(c => _fmt.Cell(c, r, _state, DateTime.Now).Text).Where(t => t.Length > 0).ToList();
                for (var i = 0; i < parts.Count; i++)
                {
                    var cl = L(parts[i], i == 0 ? "ory-kit-card-t" : "ory-kit-card-s");
                    cl.SetEllipsize(Pango.EllipsizeMode.End);
                    card.Append(cl);
                }
                var b = RowButton(card, s, r);
                b.AddCssClass("ory-kit-card");
                lane.Append(b);
            }
            lanes.Append(lane);
        }
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Automatic, PolicyType.Never);
        scroll.SetChild(lanes);
        scroll.SetPropagateNaturalHeight(true);
        col.Append(scroll);
    }
    // les fils d'un corps de carte : repliés au mot près sur la largeur donnée
    static string CardRows(string text, int width = 34)
    {
        // Word wrap at width characters: a word goes to a new line when the current line plus a
        // space plus the word would exceed it, so a 30-character line and a 5-character word give
        // 36 > 34 and a break. Longer words stand alone, runs of spaces collapse, and empty
        // paragraphs stay as empty lines.
        var lines = new List<string>();
        foreach (var para in text.Split('\n'))
        {
            var line = "";
            foreach (var word in para.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.Length > 0 && line.Length + 1 + word.Length > width) { lines.Add(line); line = word; }
                else line = line.Length == 0 ? word : line + " " + word;
            }
            lines.Add(line);
        }
        return string.Join("\n", lines);
    }
    void Cards(Box col, KitSection s)
    {
        var spec = s.Cards;
        // A card spec key counts only when its value is a JSON string; any other kind gives null.
        string? Key(string k) => spec?[k] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>() : null;
        // Current wrap of cards; a new one starts at the first row and at each group head Grouped
        // returns, with a title only for a non-empty head.
        Wrap? slot = null;
        var now = DateTime.Now;
        // le texte d'une carte vient des colonnes de l'onglet, sinon du carnet
        string F(JsonNode r, string? k) => k is { }
            ? s.Columns.Concat(s.CardOnly).FirstOrDefault(c => c.Key == k)
                is { } col2 ? _fmt.Cell(col2, r, _state, now).Text : KitCalc.Str(r, k) ?? ""
            : "";
        foreach (var (r, head) in KitFormat.Grouped(s, _state, Rows(s), now))
        {
            if (slot == null || head != null)
            {
                if (head is { Length: > 0 }) col.Append(L(head, "ory-kit-w-title"));
                slot = Wrap.New(); slot.SetChildSpacing(12); slot.SetLineSpacing(12); slot.SetAlign(0);
                col.Append(slot);
            }
            var card = Gtk.Box.New(Orientation.Vertical, 3);
            card.SetSizeRequest(250, -1);
            // An image is shown only for a non-empty absolute URI and is loaded asynchronously
            // into a fixed 250 × 140 cover picture.
            if (Key("image") is { } imgKey)
            {
                var raw = KitCalc.Str(r, imgKey);
                if (raw is { Length: > 0 } && Uri.TryCreate(raw, UriKind.Absolute, out var imgUri))
                {
                    var pic = Picture.New();
                    pic.SetSizeRequest(250, 140);
                    pic.SetContentFit(ContentFit.Cover);
                    Ui.LoadAsync(imgUri, t => pic.SetPaintable(t));
                    card.Append(pic);
                }
            }
            // les pastilles d'en haut — colonne nommée ou enum sur un champ du carnet
            var top = spec?["badges_top"] is JsonValue topv && topv.TryGetValue<bool>(out var tv) && tv;
            var row = Gtk.Box.New(Orientation.Horizontal, 6);
            if (top) card.Append(row);
            var title = L(F(r, Key("title")), "ory-kit-card-t");
            title.SetEllipsize(Pango.EllipsizeMode.End);
            title.SetMaxWidthChars(28);
            card.Append(title);
            if (Key("subtitle") is { } subKey)
            {
                var st = L(F(r, subKey), "ory-kit-card-s");
                st.SetEllipsize(Pango.EllipsizeMode.End);
                st.SetMaxWidthChars(34);
                card.Append(st);
            }
            // lines_after true moves the card lines below the stats; otherwise they come before
            // the badges.
            var lines = spec?["lines_after"] is JsonValue lav && lav.TryGetValue<bool>(out var lv) && lv;
            if (!lines) AppendLines(ref card);
            // des pastilles
            if (spec?["badges"] is JsonArray badges)
            {
                var bar = top ? row : Gtk.Box.New(Orientation.Horizontal, 6);
                foreach (var b in badges.OfType<JsonObject>())
                {
                    // A badge names either a column, shown when its text is non-empty, or an enum
                    // and field, shown when the record value matches an enum value.
                    if (b["column"]?.ToString() is { } ck)
                    {
                        if (F(r, ck) is { Length: > 0 } text)
                            bar.Append(Pill(new KitCell(text, b["color"]?.ToString())));
                    }
                    else if (_layout.EnumValue(b["enum"]?.ToString(), KitCalc.Str(r, b["field"]?.ToString() ?? "")) is { } ev)
                        bar.Append(Pill(new KitCell(_fmt.Word(ev.LabelKey), ev.Color)));
                }
                if (!top) card.Append(bar);
            }
            // les chiffres en ligne — fil étroit fermé d'un mot qui ne rentre pas
            if (spec?["stats"] is JsonArray stats)
            {
                var rows = new List<string>();
                var cur = ""; var len = 0;
                foreach (var st in stats.OfType<JsonObject>())
                {
                    var val = StatText(s, r, st["key"]?.ToString() ?? "");
                    var lab = _fmt.Word(st["label_key"]?.ToString());
                    var width = val.Length + 1 + lab.Length;
                    if (len > 0 && len + 4 + width > 34) { rows.Add(cur); cur = ""; len = 0; }
                    // Value and label are escaped, and the value is bold.
                    cur += (len > 0 ? "    " : "") + "<b>" + Esc(val) + "</b> " + Esc(lab);
                    len += (len > 0 ? 4 : 0) + width;
                }
                rows.Add(cur);
                var st2 = Gtk.Label.New("");
                st2.SetMarkup(string.Join("\n", rows));
                st2.SetXalign(0);
                st2.AddCssClass("ory-kit-card-s");
                card.Append(st2);
            }
            if (lines) AppendLines(ref card);
            // The card becomes a button that opens the record only when the section has form
            // fields.
            var w = s.Form.Count > 0 ? (Widget)RowButton(card, s, r) : card;
            w.AddCssClass("ory-kit-card");
            slot.Append(w);

            void AppendLines(ref Gtk.Box card)
            {
                // Lines come from the spec's "lines" array; each is resolved like a title, wrapped
                // by CardRows, and dropped when empty.
                if (spec?["lines"] is not JsonArray lns) lns = new JsonArray();
                foreach (var ln in lns.Select(x => F(r, x?.ToString()))
                    .Where(x => x.Length > 0))
                {
                    var l = L(CardRows(ln), "ory-kit-card-s");
                    card.Append(l);
                }
            }
        }
    }

    void List(Box col, KitSection s)
    {
        var box = Box("ory-kit-box");
        var now = DateTime.Now;
        // Each record becomes a title from the first column and a wrapped line joining the other
        // non-empty cells.
        foreach (var r in Rows(s))
        {
            var row = Gtk.Box.New(Orientation.Vertical, 2);
            var cols = s.Columns.ToList();
            if (cols.Count > 0) row.Append(L(_fmt.Cell(cols[0], r, _state, now).Text, "ory-kit-card-t"));
            var rest = string.Join("  ·  ",
                cols.Skip(1).Select(c => _fmt.Cell(c, r, _state, now).Text).Where(x => x.Length > 0));
            if (rest.Length > 0) row.Append(L(rest, "ory-kit-card-s", wrap: true));
            // Rows open the record form only when the section has form fields.
            Widget w = s.Form.Count > 0 ? RowButton(row, s, r) : row;
            w.AddCssClass("ory-kit-row");
            box.Append(w);
        }
        col.Append(box);
    }
    async Task EditAsync(KitSection s, JsonNode? record, JsonObject? draft = null)
    {
        // Un carnet sans formulaire est gardé là où il s'affiche ; il s'ouvre
        // là où on l'écrit, sur la ligne qui va sous les yeux de celui qui regarde.
        if (draft == null) _marked = new HashSet<string>();
        // And binds before or: the form opens when the section has a collection or an object, and
        // only when it has form fields.
        if (s.Collection == null && s.Object == null || s.Form.Count == 0) return;
        // RecordOf normalises the record before reading the id and filling fields.
        if (record != null) record = KitFormat.RecordOf(record);
        var box = Gtk.Box.New(Orientation.Vertical, 8);
        box.SetSizeRequest(380, -1);
        var read = new Dictionary<string, Func<JsonNode?>>();
        // ce que la carte dit d'avant — le rayon, la ligne qu'une case a nommée ;
        // l'entretien n'ouvre qu'un dossier, il ne l'invente pas
        var start = draft ?? KitWrite.FormStart(s, _state, record, DateTime.Now, View(s));
        var fill = new Dictionary<string, Action<JsonNode?>>();
        // Without edit rights no inputs are built; the dialog offers only steps, delete and
        // cancel.
        var editable = KitWrite.CanEdit(s, _state, record, DateTime.Now);
        // Create-only fields appear on new records only.
        foreach (var f in (editable ? s.Form : []).Where(f => record == null || !f.CreateOnly))
        {
            // On a change the current values of every input are read, KitWrite.Changed computes
            // follow-up values, and those with an input are written into it.
            var changed = f.OnChange == null ? null : (Action)(() =>
            {
                var values = new JsonObject();
                foreach (var (k, get) in read) values[k] = get();
                foreach (var (k, v) in KitWrite.Changed(f, _state, values, record, DateTime.Now))
                    if (fill.TryGetValue(k, out var put)) put(v);
            });
            // Required fields get a star; checkboxes carry their label themselves.
            if (f.Type != "bool") box.Append(L(_fmt.Word(f.LabelKey) + (f.Required ? " *" : ""), "ory-pv-fld-l"));
            var (input, getValue, setValue) = Input(f, start[f.Key], start, f.Type == "bool" ? _fmt.Word(f.LabelKey) : null, changed);
            // Fields named by the last refusal or empty-required check are shown with the error
            // class.
            if (_marked.Contains(f.Key)) input.AddCssClass("error");
            // A read-only field is disabled but its value is still read on save.
            if (KitWrite.ReadOnly(f, _state, record, DateTime.Now)) input.SetSensitive(false);
            read[f.Key] = getValue;
            fill[f.Key] = setValue;
            box.Append(input);
        }
        // Completes with the dialog response id, or with a step id from a step button.
        var done = new TaskCompletionSource<string?>();
        var d = Adw.AlertDialog.New(Title(s), null);
        var scroll = ScrolledWindow.New();
        scroll.SetChild(box);
        // mesurée, bornée, défilée — la fiche n'avale plus la fenêtre
        scroll.SetPropagateNaturalHeight(true);
        scroll.SetPropagateNaturalWidth(true);
        // The form is at least 420 px wide and scrolls past 520 px of height.
        scroll.SetMinContentWidth(420);
        scroll.SetMaxContentHeight(520);
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        d.SetExtraChild(scroll);
        d.AddResponse("cancel", T("kitd.cancel"));
        // Delete is offered only for an existing record when KitWrite allows it.
        if (record != null && KitWrite.CanDelete(s, _state, record, DateTime.Now))
        {
            d.AddResponse("delete", T("kitd.delete"));
            d.SetResponseAppearance("delete", ResponseAppearance.Destructive);
        }
        // Null for a new record; steps and delete need it.
        string? id0 = KitCalc.Str(record, s.IdField);
        // les pas — des boutons au-dessus de la fiche, chacun la ferme avec sa réponse
        if (record != null)
        {
            // Workflow steps answer "step:" plus their id and are primary; item steps add "@" plus
            // the item index and show their label followed by the item text.
            var steps = KitWrite.Steps(s, _state, record, DateTime.Now)
                .Select(w => ("step:" + w["id"], _fmt.Word(w["label_key"]?.ToString() ?? ""), true))
                .Concat(KitWrite.ItemSteps(s, _state, record, DateTime.Now).Select(x
                    => ("step:" + x.Item1["id"] + "@" + x.Item2.ToString(CultureInfo.InvariantCulture), _fmt.Word(x.Item1["label_key"]?.ToString() ?? "") + ": " + x.Item3, false)))
                .ToList();
            if (steps.Count > 0)
            {
                var tabs = Gtk.FlowBox.New();
                tabs.SetSelectionMode(SelectionMode.None);
                tabs.SetMaxChildrenPerLine(3);
                tabs.SetColumnSpacing(6);
                tabs.SetRowSpacing(6);
                foreach (var (resp, text, primary) in steps)
                {
                    var tb = Button.NewWithLabel(text);
                    if (primary) tb.AddCssClass("suggested-action");
                    tb.OnClicked += (_, _) =>
                    {
                        // The step id is set before closing, and TrySetResult ignores any later
                        // response, so the step wins.
                        done.TrySetResult(resp);
                        d.ForceClose();
                    };
                    tabs.Append(tb);
                }
                box.Prepend(tabs);
            }
        }
        if (editable)
        {
            d.AddResponse("save", T("code.ed_save"));
            d.SetResponseAppearance("save", ResponseAppearance.Suggested);
            d.SetDefaultResponse("save");
        }
        // Closing the dialog any other way counts as cancel.
        d.SetCloseResponse("cancel");
        d.OnResponse += (_, e) => done.TrySetResult(e.Response);
        d.Present(_root);
        var res = await done.Task;
        // un pas peut ouvrir une fiche neuve d'un autre onglet, remplie de ce qu'il porte
        if (res.StartsWith("step:", StringComparison.Ordinal) && id0 != null && record != null)
        {
            var step = res[5..]; int? item = null;
            var at = step.IndexOf('@');
            if (at > 0 && int.TryParse(step[(at + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
            {
                step = step[..at];
                item = i;
            }
            // A refused step shows its message: keys starting with "kitd." come from application
            // strings, others from profile words, defaulting to the save error, with its variables
            // filled in.
            if (KitWrite.OpenRefused(s, _state, record, step, DateTime.Now) is { } refused)
            {
                await TellAsync(KitWrite.Fill(refused.ErrorKey is { } ek && ek.StartsWith("kitd.", StringComparison.Ordinal)
                        ? T(ek) : _fmt.Word(refused.ErrorKey ?? "kitd.save_err"), refused.ErrorVars));
                return;
            }
            // A step may open a new form in another section, started from its defaults and the
            // values the step carries.
            if (KitWrite.Open(s, _state, record, step, DateTime.Now) is { } open
                && _layout.Sections.TryGetValue(open.Item1, out var tos))
            {
                var dossier = KitWrite.FormStart(tos, _state, null, DateTime.Now, View(tos));
                // Values are deep-cloned because a JsonNode can belong to only one parent.
                foreach (var (k, v) in open.Item2) dossier[k] = v?.DeepClone();
                await EditAsync(tos, null, dossier);
                return;
            }
            Dictionary<string, JsonNode?>? asked = null;
            // A step listed in Writes.Ask first asks for its answers; cancelling ends without
            // writing.
            if (s.Writes.Ask.TryGetValue(step, out var ask)
                && (asked = await AskAsync((s.Writes.Workflow ?? new JsonArray()).OfType<JsonObject>().First(x => x["id"]?.ToString() == step), ask, record)) == null) return;
            // The step runs on the record id, with the answers and the item index when one was
            // given.
            await WriteAsync(s, () => KitWrite.Run(s, _state, id0, step, DateTime.Now, asked, item));
            return;
        }
        if (res == "cancel") return;
        // Deleting asks once more, with cancel as both default and close answer.
        if (res == "delete")
        {
            var sure = new TaskCompletionSource<string?>();
            var a = Adw.AlertDialog.New(null, T("kitd.del_q"));
            a.AddResponse("cancel", T("kitd.cancel"));
            a.AddResponse("delete", T("kitd.delete"));
            a.SetResponseAppearance("delete", ResponseAppearance.Destructive);
            a.SetDefaultResponse("cancel");
            a.SetCloseResponse("cancel");
            a.OnResponse += (_, e) => sure.TrySetResult(e.Response);
            a.Present(_root);
            if (await sure.Task != "delete") return;
        }
        // Every input is read once here, for save and delete alike; draft values that are not form
        // fields are carried along for new records.
        var values = read.ToDictionary(k => k.Key, k => k.Value());
        // ce que la forme a ouvert en dessous (un panier sous sa vente) et qu'elle n'a pas
        // posé revient comme il est sorti
        if (record == null && draft != null)
            foreach (var (k, v) in draft)
                if (!values.ContainsKey(k) && !s.Form.Any(f => f.Key == k)) values[k] = v?.DeepClone();
        // une case nécessaire laissée vide se nomme, sans jeter la saisie ni aller au réseau
        if (res == "save" && s.Form.Any(f => res == "save" && f.Required && values.ContainsKey(f.Key)
            && (values[f.Key] == null || values[f.Key]!.ToString().Trim().Length == 0)))
        {
            // Every required field that is present and empty or blank is marked; the form then
            // reopens with what was typed, and because it gets a draft, the marks survive.
            _marked = new HashSet<string>(s.Form.Where(f => f.Required && values.ContainsKey(f.Key)
                && (values[f.Key] == null || values[f.Key]!.ToString().Trim().Length == 0)).Select(f => f.Key));
            await TellAsync(T("kitd.required"));
            await EditAsync(s, record, Keep(start, values));
            return;
        }
        // Delete needs an id. WriteAsync returns true on refusal, which reopens the form with the
        // typed values; success, a failed upload and a refused delete end here.
        var deleting = res == "delete" && id0 != null;
        // un refus rouvre la fiche avec ce qui avait été saisi
        if (await WriteAsync(s, () => deleting ? KitWrite.Delete(s, _state, id0!, DateTime.Now)
                : KitWrite.Save(s, _state, id0, values, DateTime.Now)) && !deleting)
            await EditAsync(s, record, Keep(start, values));
        // Clones the start and lays the read values over it, so a start of day, chip and empty
        // name with a typed name "A" becomes day, chip and name "A".
        static JsonObject Keep(JsonObject draft, Dictionary<string, JsonNode?> values)
        {
            var k = draft.DeepClone() as JsonObject ?? new JsonObject();
            foreach (var (key, v) in values) k[key] = v?.DeepClone();
            return k;
        }
    }
    (Widget widget, Func<JsonNode?> getValue, Action<JsonNode?> setValue) Input(
        KitFormField f, JsonNode? value, JsonNode? record, string? hint, Action? changed = null)
    {
        // Only scalar JSON values give starting text; arrays, objects and null start empty. Each
        // branch returns the widget, a getter reading its value as JSON and a setter writing one.
        var current = value is JsonValue ? value.ToString() : "";
        if (f.Type is "select" or "enum" or "ref")
        {
            // Choices pair a stored key with a shown label; the drop-down lists the labels in
            // order.
            var choices = KitWrite.Choices(f, _layout, _fmt, _state, record, DateTime.Now);
            var dd = DropDown.NewFromStrings(choices.Select(c => c.Item2).ToArray());
            // The current key is selected; an unknown key gives index −1, raised to 0, which
            // selects the first choice.
            if (choices.Count > 0) dd.SetSelected((uint)Math.Max(0, choices.FindIndex(c => c.Item1 == current)));
            // Only changes of the "selected" property count as a change.
            if (changed != null) dd.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") changed(); };
            // The getter gives the key of the selected choice, or null when the selection is past
            // the end; the setter ignores keys that are not among the choices.
            return (dd, () => dd.GetSelected() >= choices.Count ? null : (JsonNode)JsonValue.Create(choices[(int)dd.GetSelected()].Item1)!,
                v => { var i = choices.FindIndex(c => c.Item1 == (v is JsonValue ? v.ToString() : "")); if (i >= 0) dd.SetSelected((uint)i); });
        }
        if (f.Type == "multi")
        {
            // The set of checked keys is read from the array as strings; anything else starts with
            // nothing checked.
            var set = (value as JsonArray)?.Select(x => x?.ToString()).ToHashSet() ?? [];
            var flow = Gtk.FlowBox.New();
            flow.SetSelectionMode(SelectionMode.None);
            flow.SetMaxChildrenPerLine(4);
            var checks = new List<(string, CheckButton)>();
            foreach (var (key, label) in KitWrite.Choices(f, _layout, _fmt, _state, record, DateTime.Now))
            {
                var c = CheckButton.NewWithLabel(label);
                c.SetActive(set.Contains(key));
                if (changed != null) c.OnToggled += (_, _) => changed();
                checks.Add((key, c));
                flow.Append(c);
            }
            // The getter returns the checked keys in choice order; the setter checks exactly the
            // keys in the given array.
            return (flow, () => new JsonArray(checks.Where(c => c.Item2.GetActive()).Select(c =>
                        (JsonNode)JsonValue.Create(c.Item1)!).ToArray()),
                v =>
                {
                    var s = (v as JsonArray)?.Select(x => x?.ToString()).ToHashSet() ?? [];
                    foreach (var (key, c) in checks) c.SetActive(s.Contains(key));
                });
        }
        if (f.Type == "items")
        {
            // items: une ligne par poste, champ d'écran par méta-colonne ; le modèle
            // sérialisé se lit et s'écrit par le même moule à chaque geste
            var ed = Gtk.Box.New(Orientation.Vertical, 6);
            var lines = Gtk.Box.New(Orientation.Vertical, 6);
            // Each line keeps its row widget and one getter per sub-column, in column order.
            var rows = new List<(Widget row, List<Func<JsonNode?>> read)>();
            void AddLine(JsonArray? line)
            {
                var row = Gtk.Box.New(Orientation.Horizontal, 6);
                var read = new List<Func<JsonNode?>>();
                for (var i = 0; i < f.Cols.Count; i++)
                {
                    // Sub-inputs are built recursively from the column definitions and share the
                    // form's change callback; their setters are not kept.
                    var (input, get, _) = Input(f.Cols[i],
                        line != null && i < line.Count ? line[i] : null, record, _fmt.Word(f.Cols[i].LabelKey), changed);
                    input.SetSizeRequest(f.Cols[i].Type is "number" or "money" ? 80 : 170, -1);
                    row.Append(input);
                    read.Add(get);
                }
                // The entry is captured by the delete handler, so a click removes exactly this
                // line from both the box and the list.
                var entry = (row: (Widget)row, read);
                var del = Button.NewFromIconName("user-trash-symbolic");
                del.SetTooltipText(T("kitd.line_del"));
                del.OnClicked += (_, _) =>
                {
                    lines.Remove(row);
                    rows.Remove(entry);
                    changed?.Invoke();
                };
                row.Append(del);
                rows.Add(entry);
                lines.Append(row);
            }
            // Only array elements of the value become lines; other elements are skipped.
            foreach (var line in (value as JsonArray ?? new JsonArray()).OfType<JsonArray>()) AddLine(line);
            var add = Button.NewWithLabel("+ " + T("kitd.line"));
            add.SetHalign(Align.Start);
            add.OnClicked += (_, _) => AddLine(null);
            ed.Append(lines);
            ed.Append(add);
            // The getter gives an array of lines, each an array of column values; the setter
            // removes every line and rebuilds from the given array.
            return (ed, () => new JsonArray(rows.Select(r => (JsonNode)new JsonArray(
                        r.read.Select(g => g()).ToArray())).ToArray()),
                v =>
                {
                    foreach (var (row, _) in rows.ToList()) lines.Remove(row);
                    rows.Clear();
                    foreach (var line in (v as JsonArray ?? new JsonArray()).OfType<JsonArray>()) AddLine(line);
                });
        }
        if (f.Type == "bool")
        {
            var chk = hint == null ? CheckButton.New() : CheckButton.NewWithLabel(hint);
            // Checked only when the starting text is exactly "true"; the getter returns a JSON
            // boolean.
            chk.SetActive(current is "true");
            if (changed != null) chk.OnToggled += (_, _) => changed();
            return (chk, () => (JsonNode)JsonValue.Create(chk.GetActive())!,
                v => chk.SetActive((v?.ToString()) == "true"));
        }
        var en = Gtk.Entry.New();
        en.SetText(current);
        // The hint wins as placeholder; otherwise date, time and datetime fields show the expected
        // format.
        en.SetPlaceholderText(hint ?? f.Type switch
        {
            "date" => "AAAA-MM-DD",
            "time" => "HH:MM",
            "datetime" => "AAAA-MM-DD HH:MM",
            _ => "",
        });
        // chaque sortie de champ (focus, Entrée) qui a changé le texte rappelle la forme
        if (changed != null)
        {
            // Remembers the last text, so leaving the field or pressing Enter calls changed only
            // when the text really moved.
            var was = en.GetText();
            void Leave()
            {
                if (en.GetText() == was) return;
                was = en.GetText();
                changed();
            }
            var focus = EventControllerFocus.New();
            focus.OnLeave += (_, _) => Leave();
            en.AddController(focus);
            en.OnActivate += (_, _) => Leave();
        }
        // Number and money fields turn a comma into a dot and parse invariantly, so "12,5" becomes
        // 12.5; text that does not parse is kept as a string.
        return (en, () => f.Type is "number" or "money"
                && double.TryParse(en.GetText().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                    ? JsonValue.Create(n) : JsonValue.Create(en.GetText()), v => en.SetText(v is JsonValue ? v.ToString() : ""));
    }
    async Task<bool> WriteAsync(KitSection s, Func<KitWriteResult> write)
    {
        // The snapshot is taken before the write so both a refusal and a failed upload can return
        // the state to it.
        var before = KitWrite.Snapshot(_state);   // l'état d'avant, pour revenir si
        var res = write();                        // l'écriture est refusée
        // On refusal the state is restored, the named fields are marked, and the message is shown
        // unless the error key is an empty string; a null key shows the save error. True tells
        // EditAsync to reopen the form.
        if (!res.Ok)
        {
            KitWrite.Restore(_state, before);
            var marked = new HashSet<string>();
            foreach (var f in res.Marked) marked.Add(f);
            _marked = marked;
            if (res.ErrorKey != "")
            {
                var ek = res.ErrorKey;
                await TellAsync(KitWrite.Fill(ek is { } k && k.StartsWith("kitd.", StringComparison.Ordinal)
                        ? T(k) : _fmt.Word(res.ErrorKey ?? "kitd.save_err"), res.ErrorVars));
            }
            return true;
        }
        // On success the marks are cleared and the page redrawn from local state before any
        // network call, then the toast is shown.
        _marked = new HashSet<string>();
        Again();
        if (res.Toast is { Length: > 0 } toast) ShowToast(toast);
        try
        {
            string? note = null;
            // le carnet de l'onglet part d'abord, ceux d'à côté ensuite
            foreach (var coll in res.Touched.OrderBy(c => c == s.Collection ? 0 : 1))
            {
                // The sync uses the section's id field for its own collection and "id" for the
                // others.
                _sync.IdField = coll == s.Collection ? s.IdField : "id";
                // A pending save means offline and a merged save means the server combined
                // changes; the first non-null note among the collections is kept.
                var said = await _sync.SaveAsync(coll) switch
                {
                    KitSaveResult.Pending => "kitd.offline",
                    KitSaveResult.Merged => "kitd.merged",
                    _ => null,
                };
                note ??= said;
            }
            // A null note hides the label.
            ShowNote(note);
            // Redrawn again, since the saves may have brought merged data back.
            Again();
        }
        catch (Exception e) when (e is ApiException or KitConflictException)
        {
            // API errors and conflicts are logged, the pre-write snapshot is restored and redrawn,
            // and the user is told the save failed.
            Console.Error.WriteLine("kit save " + s.Collection + ": " + e.Message);
            KitWrite.Restore(_state, before);
            Again();
            await TellAsync(T("kitd.save_err"));
        }
        // False means the form is not reopened, whether the save went through or failed.
        return false;
    }
    void Settings(Box col, KitSection s)
    {
        // A settings section reads its object from the state, or shows an empty object when it has
        // none.
        var obj = s.Object != null && _state.Objects.TryGetValue(s.Object, out var o) ? o : new JsonObject();
        var card = Gtk.Box.New(Orientation.Vertical, 8);
        card.AddCssClass("ory-kit-card");
        Ui.Margins(card, 18, 14, 18, 14);
        foreach (var f in s.Form)
        {
            var row = Gtk.Box.New(Orientation.Horizontal, 12);
            var key = L(_fmt.Word(f.LabelKey), "ory-kit-cell-muted");
            key.SetSizeRequest(220, -1);
            key.SetXalign(0);
            row.Append(key);
            // Values are shown as the form sees them: choice keys as their labels (unknown keys
            // stay raw), money through the currency formatter, a missing value as a dash.
            var v = obj[f.Key];
            // la valeur se relit ce que la forme en dit : un choix se dit par son nom
            var shown = v switch
            {
                JsonArray arr when f.Type is "multi" =>
                    string.Join(", ", arr.Select(x => KitWrite.Choices(f, _layout, _fmt, _state, obj, DateTime.Now)
                        .FirstOrDefault(c => c.Item1 == x?.ToString()).Item2 ?? x?.ToString())),
                JsonValue when f.Type is "select" or "enum" or "ref" =>
                    KitWrite.Choices(f, _layout, _fmt, _state, obj, DateTime.Now).FirstOrDefault(c =>
                        c.Item1 == v.ToString()).Item2 ?? v.ToString(),
                JsonValue jv when f.Type == "money" && jv.TryGetValue<double>(out var money) =>
                    _fmt.Money(money),
                null => "—",
                _ => v.ToString(),
            };
            var val = L(shown, "ory-kit-cell");
            val.SetWrap(true);
            val.SetXalign(0);
            row.Append(val);
            card.Append(row);
        }
        var edit = Button.NewWithLabel(T("kitd.edit"));
        edit.AddCssClass("suggested-action");
        edit.SetHalign(Align.Start);
        // Editing opens the object itself as the record.
        edit.OnClicked += (_, _) => _ = EditAsync(s, obj);
        card.Append(edit);
        col.Append(card);
    }

    // une petite fiche avant d'écrire ; null quand on se retire
    async Task<Dictionary<string, JsonNode?>?> AskAsync(JsonObject w,
        IReadOnlyList<KitFormField> ask, JsonNode? record)
    {
        var title = _fmt.Word(w["label_key"]?.ToString() ?? "");
        // The starting answers come from AskStart; each round rebuilds the dialog from them.
        var answers = KitWrite.AskStart(ask, _state, record, DateTime.Now);
        while (true)
        {
            var box = Gtk.Box.New(Orientation.Vertical, 8);
            box.SetSizeRequest(340, -1);
            var read = new Dictionary<string, Func<JsonNode?>>();

            foreach (var f in ask)
            {
                if (f.Type != "bool") box.Append(L(_fmt.Word(f.LabelKey) + (f.Required ? " *" : ""), "ory-pv-fld-l"));
                var (input, getValue, _) = Input(f, answers[f.Key], record, f.Type == "bool" ? _fmt.Word(f.LabelKey) : null);
                read[f.Key] = getValue;
                box.Append(input);
            }
            var done = new TaskCompletionSource<string?>();
            var d = Adw.AlertDialog.New(title, null);
            d.SetExtraChild(box);
            d.AddResponse("cancel", T("kitd.cancel"));
            // The confirm button repeats the title of the action being asked for.
            d.AddResponse("ok", title);
            d.SetResponseAppearance("ok", ResponseAppearance.Suggested);
            d.SetDefaultResponse("ok");
            d.SetCloseResponse("cancel");
            d.OnResponse += (_, e) => done.TrySetResult(e.Response);
            d.Present(_root);
            // Any answer but confirm returns null, which callers take as cancel.
            if (await done.Task != "ok") return null;
            var values = read.ToDictionary(k => k.Key, k => k.Value());
            // Values return as soon as no required field is empty or blank.
            if (!ask.Any(f => f.Required && (values[f.Key] == null || values[f.Key]!.ToString().Trim().Length == 0)))
                return values;
            // un nécessaire laissé vide se nomme, et la boîte revient remplie de ce qu'on a dit
            foreach (var (k, v) in values)
            {
                // The typed values become the next round's starting answers, so nothing entered is
                // lost.
                answers[k] = v?.DeepClone();
            }
            // The message is awaited before the loop rebuilds the dialog.
            await TellAsync(T("kitd.required"));
        }
    }
    /// <summary>
    /// Defaults for new forms: the shared day in yyyy-MM-dd and this tab's selected chip, null when
    /// none.
    /// </summary>
    JsonObject View(KitSection s) => new()
    {
        ["day"] = _day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        ["chip"] = _filter.GetValueOrDefault(s.Id),
    };
    /// <summary>
    /// The task completes when the message is dismissed, so awaiting callers show one dialog after
    /// another.
    /// </summary>
    Task TellAsync(string text)
    {
        var shown = new TaskCompletionSource();
        var a = Adw.AlertDialog.New(null, text);
        a.AddResponse("ok", "OK");
        a.OnResponse += (_, _) => shown.TrySetResult();
        a.Present(_root);
        return shown.Task;
    }
    // les noms d'icône du profil, vers leur glyphe
    static readonly Dictionary<string, string> Glyphs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["calendar"] = "\uf133", ["home"] = "\uf015", ["funnel"] = "\uf0b0",
        ["guests"] = "\uf0c0", ["users"] = "\uf0c0", ["star"] = "\uf005",
        ["trophy"] = "\uf091", ["chart"] = "\uf201", ["list"] = "\uf03a", ["euro"] = "\uf153",
        ["phone"] = "\uf095", ["user"] = "\uf007", ["today"] = "\uf185",
        ["sun"] = "\uf185", ["cart"] = "\uf07a", ["box"] = "\uf466", ["tag"] = "\uf02b", ["clock"] = "\uf017",
    };
}
