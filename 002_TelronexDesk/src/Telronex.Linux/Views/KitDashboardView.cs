/*
 * Builds a GTK dashboard with a left column of nav buttons, one per business section, and a
 * scrolled page on the right that Show rebuilds for the chosen section. Depending on the section
 * type, the page shows KPI cards and summary blocks, or a toolbar above a body drawn as cards, a
 * list, a table, a board or a day calendar. Filter, search, view and day choices are kept in
 * per-section dictionaries, so rebuilding the page with Again, or only the body with RefreshBody,
 * keeps them. Clicking a row or the create button opens EditAsync, which collects the form values
 * and hands them to ApplyAsync. ApplyAsync changes the collection in _state, saves it, reloads and
 * retries once after a version conflict, and restores a snapshot after an API error.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Gtk;
using Telronex.Core.I18n;
using Telronex.Core.Kits;
using Telronex.Core.Panel;

namespace Telronex.Linux.Views;

/// <summary>Dinâmica Kit Crm: UMA página com N secções. Navegação lateral por
/// secção, cards/lista/quadro/calendário, acção direta editar/criar. Word +
/// ícones + tons vêm da própria Kit.</summary>
internal sealed class KitDashboardView
{
    private readonly KitService _svc;
    private readonly KitLayout _layout;
    private readonly KitFormat _fmt;
    private readonly Lang _lang;
    /// <summary>
    /// Not readonly: ApplyAsync replaces it with freshly loaded state after a save conflict, and
    /// every later render reads the new instance.
    /// </summary>
    private KitState _state;

    public Widget Widget => _root;
    /// <summary>
    /// Root of the view, holding the nav and the content column; dialogs are presented on it.
    /// </summary>
    private readonly Box _root = Box.New(Orientation.Horizontal, 0);
    private readonly Box _nav = Box.New(Orientation.Vertical, 4);
    /// <summary>
    /// Its single child is swapped for a newly built page on every Show, so no old page widgets are
    /// reused.
    /// </summary>
    private readonly ScrolledWindow _content = ScrolledWindow.New();

    /// <summary>
    /// Keyed by section id so Show can move the "on" class to the active button.
    /// </summary>
    private readonly Dictionary<string, Button> _navItems = [];
    /// <summary>
    /// Id of the section on screen; Again re-renders it after filter, view, day or data changes.
    /// </summary>
    private string _current = "";
    /// <summary>
    /// These maps are keyed by section id, so each section keeps its own filter, search text and
    /// view across page rebuilds.
    /// </summary>
    private readonly Dictionary<string, string> _filter = []; // filtro por secção
    private readonly Dictionary<string, string> _search = [];
    /// <summary>
    /// Holds "table", "board" or "cal"; a missing entry means the type's default view, which Show
    /// resolves.
    /// </summary>
    private readonly Dictionary<string, string> _view = [];   // table+board/calendar
    /// <summary>
    /// One day shared by every calendar section; the prev and next buttons move it one day at a
    /// time.
    /// </summary>
    private DateTime _day = DateTime.Today;
    /// <summary>
    /// Each Toolbar call replaces this with a new box appended to the page, and every non-overview
    /// branch of Show calls Toolbar before rendering, so renderers and RefreshBody fill the current
    /// page's body.
    /// </summary>
    private Box _body = Box.New(Orientation.Vertical, 10);

    public KitDashboardView(KitService svc, KitLayout layout, KitWords words, KitState state,
                            Lang lang, AiSwitches? ai = null)
    {
        _svc = svc; _layout = layout; _state = state; _lang = lang;
        _fmt = new KitFormat(layout, words, lang);

        _nav.AddCssClass("ory-kit-nav");
        _root.Append(_nav);
        _content.SetHexpand(true); _content.SetVexpand(true);
        // Horizontal scrolling is off, so pages are fitted to the width; only vertical scrolling
        // appears.
        _content.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        var col = Box.New(Orientation.Vertical, 0);
        col.SetHexpand(true);
        // The optional AI strip sits above the scrolled page and is not rebuilt by Show.
        if (ai != null) col.Append(new KitAiStrip(ai, lang).Widget);
        col.Append(_content);
        _root.Append(col);

        // Icon lookup is two-step: layout.Icons maps the section id to an icon name, falling back
        // to the id itself, then Glyphs maps that name to a glyph with a default. For example, an
        // id with Icons entry "calendar" gets Glyphs["calendar"].
        foreach (var sec in layout.Biz)
        {
            var content = Box.New(Orientation.Horizontal, 10);
            content.Append(Ui.Fa(Glyphs.GetValueOrDefault(
                layout.Icons.GetValueOrDefault(sec.Id, sec.Id), "\uF0C9"), 14));
            content.Append(Ui.Label(Title(sec), "ory-kit-nav-t"));
            var nav = Button.New();
            nav.SetChild(content);
            nav.AddCssClass("flat"); nav.AddCssClass("ory-kit-nav-item");
            nav.SetTooltipText(Title(sec));
            var sid = sec.Id;
            nav.OnClicked += (_, _) => Show(sid);
            _nav.Append(nav);
            _navItems[sec.Id] = nav;
        }
        // The first business section opens at start; with no sections the content area stays
        // empty.
        var first = layout.Biz.FirstOrDefault();
        if (first != null) Show(first.Id);
    }

    private string T(string key) => Strings.Get(_lang, key);
    private string StatText(KitSection s, JsonNode? r, string key)
        => _fmt.Stat(s, r, _state, key, DateTime.Now);

    /// <summary>
    /// Prefers a "nav.&lt;id&gt;" word; a result equal to the key itself is treated as having no
    /// word, and the plain section id word is used instead.
    /// </summary>
    private string Title(KitSection s)
    {
        var t = _fmt.Word("nav." + s.Id);
        return t != "nav." + s.Id ? t : _fmt.Word(s.Id);
    }

    private static Label L(string text, string css, bool wrap = false)
    {
        var l = Ui.Label(text, css, wrap); l.SetXalign(0f); return l;
    }

    /// <summary>
    /// Unknown ids are ignored and the current page stays. Otherwise the whole page is rebuilt from
    /// scratch and replaces the old one at the end.
    /// </summary>
    public void Show(string id)
    {
        if (!_layout.Sections.TryGetValue(id, out var s)) return;
        _current = id;
        foreach (var (k, b) in _navItems)
            if (k == id) b.AddCssClass("on"); else b.RemoveCssClass("on");

        var col = Box.New(Orientation.Vertical, 14);
        col.AddCssClass("ory-kit-page");
        col.Append(L(Title(s), "ory-kit-title"));
        switch (s.Type)
        {
            case "overview": Overview(col, s); break;
            case "cards": Toolbar(col, s); Cards(_body, s); break;
            case "list": Toolbar(col, s); List(_body, s); break;
            // Board sections open as a table until "board" is stored for them. Calendar sections
            // open as the calendar, because the default there is "cal".
            case "table+board":
                Toolbar(col, s, "board");
                if (_view.GetValueOrDefault(id) == "board") Board(_body, s);
                else Table(_body, s);
                break;
            case "table+calendar":
                Toolbar(col, s, "cal");
                if (_view.GetValueOrDefault(id, "cal") == "cal") Calendar(_body, s);
                else Table(_body, s);
                break;
            // "table" and any unrecognised type fall back to the plain table.
            default: Toolbar(col, s); Table(_body, s); break;
        }
        _content.SetChild(col);
    }

    /// <summary>
    /// Full rebuild of the current section, so toolbar highlights and toggle icons reflect the new
    /// state.
    /// </summary>
    private void Again() => Show(_current);

    private static Box Box1(string css)
    {
        var b = Box.New(Orientation.Vertical, 0); b.AddCssClass(css); return b;
    }

    // --- Visão geral: KPIs + blocos seleccionados -----------------------
    private void Overview(Box col, KitSection s)
    {
        var now = DateTime.Now;
        var kpis = Wrap.New();
        kpis.SetChildSpacing(10); kpis.SetLineSpacing(10); kpis.SetAlign(0f);
        foreach (var k in s.Kpis)
        {
            var card = Box.New(Orientation.Vertical, 2);
            card.AddCssClass("ory-kit-kpi");
            card.SetSizeRequest(170, -1);
            // A null or unknown KPI icon name falls back to the chart glyph.
            var ico = Ui.Fa(Glyphs.GetValueOrDefault(k.Icon ?? "", Glyphs["chart"]), 14);
            ico.AddCssClass("ory-accent"); ico.SetHalign(Align.Start);
            card.Append(ico);
            card.Append(L(_fmt.Kpi(k, KitCalc.Kpi(_state, k, now)), "ory-kit-kpi-v"));
            card.Append(L(_fmt.Word(k.LabelKey), "ory-kit-kpi-l", true));
            kpis.Append(card);
        }
        col.Append(kpis);

        foreach (var blk in s.Blocks)
        {
            var box = Box1("ory-kit-box");
            box.Append(L(_fmt.Word(blk.LabelKey).ToUpper(CultureInfo.CurrentCulture), "ory-kit-head"));
            var rows = _state.Of(blk.Collection).OfType<JsonNode>()
                .Where(r => KitCalc.Matches(r, blk.Where)
                            && KitCalc.InPeriod(r, blk.Period, blk.PeriodField ?? "date", DateTime.Now));
            // Sorting compares the string form of the field ordinally, so ISO dates order
            // correctly while numbers order as text: "10" comes before "9".
            if (blk.SortField != null)
                rows = blk.SortDesc
                    ? rows.OrderByDescending(r => KitCalc.Str(r, blk.SortField), StringComparer.Ordinal)
                    : rows.OrderBy(r => KitCalc.Str(r, blk.SortField), StringComparer.Ordinal);
            // The first section over the same collection that has columns supplies the formatting
            // for block fields; it may be null when none exists.
            var section = _layout.Sections.Values.FirstOrDefault(x => x.Collection == blk.Collection && x.Columns.Count > 0);
            bool any = false;
            // rows is lazy, so the any flag is the way to know whether the limited sequence
            // produced anything and whether the empty placeholder is needed.
            foreach (var r in rows.Take(blk.Limit))
            {
                any = true;
                // Empty field texts are dropped so the separator never appears doubled or
                // trailing.
                var parts = blk.Fields.Select(f => _fmt.Field(section, r, _state, f, now))
                    .Where(x => x.Length > 0);
                var l = L(string.Join("  ·  ", parts), "ory-kit-line");
                l.SetEllipsize(Pango.EllipsizeMode.End);
                box.Append(l);
            }
            if (!any) box.Append(L(T("kitd.empty"), "ory-kit-empty"));
            col.Append(box);
        }
    }

    // --- Barra: filtros por enum + procura + criar ----------------------
    private void Toolbar(Box col, KitSection s, string? other = null)
    {
        var bar = Box.New(Orientation.Horizontal, 10);
        var flow = Wrap.New();
        flow.SetChildSpacing(6); flow.SetLineSpacing(6); flow.SetAlign(0f);
        var f = s.Filters.FirstOrDefault();
        if (f != null)
        {
            var values = f.Enum != null && _layout.Enums.TryGetValue(f.Enum, out var ev)
                ? ev.Select(v => (v.Value, _fmt.Word(v.LabelKey))).ToList()
                : f.Values.Select(v => (v, v)).ToList();
            if (f.All) values.Insert(0, ("", T("kitd.all")));
            foreach (var (value, vlabel) in values)
            {
                var fb = Button.NewWithLabel(vlabel);
                // The button whose value equals the stored filter is highlighted; with no filter
                // stored this is the empty value, so the "all" button starts highlighted.
                fb.AddCssClass((_filter.GetValueOrDefault(s.Id) ?? "") == value ? "ory-cm-act-p" : "ory-cm-act");
                var v = value;
                // Choosing "all" clears the filter by storing null. The whole page is rebuilt so
                // the highlighted button moves.
                fb.OnClicked += (_, _) => { _filter[s.Id] = v.Length == 0 ? null : v; Again(); };
                flow.Append(fb);
            }
        }
        flow.SetHexpand(true);
        bar.Append(flow);
        // Search only makes sense for sections backed by a collection.
        if (s.Collection != null)
        {
            var search = SearchEntry.New();
            search.SetPlaceholderText(T("kitd.search"));
            search.SetText(_search.GetValueOrDefault(s.Id, ""));
            search.SetSizeRequest(200, -1); search.SetValign(Align.Center);
            // Only the body is refilled here; a full Again would replace this SearchEntry while
            // the user is typing in it.
            search.OnSearchChanged += (_, _) => { _search[s.Id] = search.GetText(); RefreshBody(s); };
            bar.Append(search);
        }
        if (other != null)
        {
            // isOther is true when the section currently shows the alternate view. Calendar
            // sections default to "cal" and others to "table", so a fresh calendar section starts
            // with isOther true and its button offers the table.
            var isOther = _view.GetValueOrDefault(s.Id, s.Type == "table+calendar" ? "cal" : "table") == other;
            var btn = Button.New();
            btn.SetChild(Ui.Fa(isOther ? "\uF0CE" : other == "cal" ? Glyphs["calendar"] : "\uF0DB", 13));
            btn.AddCssClass("ory-code-ib"); btn.SetTooltipText(T(isOther ? "kitd.table" : "kitd." + other));
            btn.SetValign(Align.Center);
            // The toggle flips between "table" and the alternate; the page rebuild then recreates
            // this button with the new state.
            btn.OnClicked += (_, _) => { _view[s.Id] = isOther ? "table" : other; Again(); };
            bar.Append(btn);
        }
        // Create appears only when the section has a form and allows creation; EditAsync with a
        // null record means a new record.
        if (s.Form.Count > 0 && s.Create)
        {
            var add = Button.NewWithLabel("+ " + T("kitd.new"));
            add.AddCssClass("ory-cm-act-p"); add.SetValign(Align.Center);
            add.OnClicked += (_, _) => _ = EditAsync(s, null);
            bar.Append(add);
        }
        col.Append(bar);
        // A new body box is created for each page so renderers never append to a previous page's
        // body.
        _body = Box.New(Orientation.Vertical, 10);
        col.Append(_body);
    }

    /// <summary>
    /// Repeats Show's view choice without rebuilding the toolbar; the defaults for board and
    /// calendar must stay the same as in Show.
    /// </summary>
    private void RefreshBody(KitSection s)
    {
        // O corpo é recriado ao filtrar/procurar.
        while (_body.GetFirstChild() is { } c) _body.Remove(c);
        switch (s.Type)
        {
            case "cards": Cards(_body, s); break;
            case "list": List(_body, s); break;
            case "table+board":
                if (_view.GetValueOrDefault(s.Id) == "board") Board(_body, s); else Table(_body, s); break;
            case "table+calendar":
                if (_view.GetValueOrDefault(s.Id, "cal") == "cal") Calendar(_body, s); else Table(_body, s); break;
            default: Table(_body, s); break;
        }
    }

    /// <summary>
    /// Applies the section's stored filter and search; a missing entry passes null.
    /// </summary>
    private List<JsonNode> Rows(KitSection s)
        => KitFormat.Rows(s, _state, _filter.GetValueOrDefault(s.Id), _search.GetValueOrDefault(s.Id), default);

    /// <summary>
    /// Every text placed in Pango markup goes through this, so record text cannot inject markup.
    /// </summary>
    private static string Esc(string s) => GLib.Functions.MarkupEscapeText(s, -1);

    /// <summary>
    /// Renders an enum value as bold small text, tinted with the value's colour when it has one.
    /// </summary>
    private static Label Pill(KitCell c)
    {
        var l = Label.New("");
        l.SetMarkup(c.Color != null
            ? $"<span foreground='{Esc(c.Color)}' weight='bold' size='small'>{Esc(c.Text)}</span>"
            : "<span weight='bold' size='small'>" + Esc(c.Text) + "</span>");
        l.AddCssClass("ory-kit-pill");
        l.SetHalign(Align.Start); l.SetValign(Align.Center);
        return l;
    }

    /// <summary>
    /// Non-empty enum cells become pills; phone and email get only a link style class, while
    /// clicking is handled by the row button.
    /// </summary>
    private Widget CellView(KitColumn c, JsonNode r)
    {
        var cell = _fmt.Cell(c, r, _state, DateTime.Now);
        if (c.Type == "enum" && cell.Text.Length > 0) return Pill(cell);
        var l = L(cell.Text, c.Type is "phone" or "email" ? "ory-kit-cell-link" : "ory-kit-cell");
        l.SetEllipsize(Pango.EllipsizeMode.End);
        return l;
    }

    /// <summary>
    /// Wraps any row content in a flat button that opens the edit dialog for this record. The
    /// tooltip repeats the first column's text, which helps when that cell is ellipsized.
    /// </summary>
    private Button RowButton(Widget content, KitSection s, JsonNode r)
    {
        var b = Button.New();
        b.SetChild(content);
        b.AddCssClass("flat"); b.AddCssClass("ory-kit-row");
        var first = s.Columns.FirstOrDefault();
        if (first != null)
            b.SetTooltipText(_fmt.Cell(first, r, _state, DateTime.Now).Text);
        b.OnClicked += (_, _) => _ = EditAsync(s, r);
        return b;
    }

    /// <summary>
    /// Header and rows are both homogeneous boxes with the same spacing, so each column gets an
    /// equal share and headers line up with cells.
    /// </summary>
    private void Table(Box col, KitSection s)
    {
        var rows = Rows(s);
        var box = Box1("ory-kit-box");
        var head = Box.New(Orientation.Horizontal, 12);
        head.SetHomogeneous(true);
        head.AddCssClass("ory-kit-thead");
        foreach (var c in s.Columns)
        {
            var l = L(_fmt.Word(c.LabelKey).ToUpper(CultureInfo.CurrentCulture), "ory-kit-th");
            l.SetEllipsize(Pango.EllipsizeMode.End);
            head.Append(l);
        }
        box.Append(head);
        foreach (var r in rows)
        {
            var line = Box.New(Orientation.Horizontal, 12);
            line.SetHomogeneous(true);
            foreach (var c in s.Columns)
                line.Append(CellView(c, r));
            box.Append(RowButton(line, s, r));
        }
        if (rows.Count == 0) box.Append(L(T("kitd.empty"), "ory-kit-empty"));
        col.Append(box);
    }

    /// <summary>
    /// One lane per status returned by KitFormat.Board, in that order. Each card shows up to three
    /// columns, skipping the board field, since the lane already shows that value.
    /// </summary>
    private void Board(Box col, KitSection s)
    {
        var board = Box.New(Orientation.Horizontal, 12);
        // The grouping field comes from the section's board config and defaults to "stage".
        var field = s.Board?["field"]?.GetValue<string>() ?? "stage";
        foreach (var (status, cards) in KitFormat.Board(_layout, s, Rows(s)))
        {
            var lane = Box.New(Orientation.Vertical, 8);
            lane.SetSizeRequest(230, -1);
            var h = Label.New("");
            // The lane header shows a coloured dot (grey fallback), the status word and the number
            // of cards in the lane.
            h.SetMarkup($"<span foreground='{Esc(status.Color ?? "#94A3B8")}'>●</span>  "
                        + $"<b>{Esc(_fmt.Word(status.LabelKey))}</b>  {cards.Count}");
            h.SetXalign(0f);
            h.AddCssClass("ory-kit-lane-h");
            lane.Append(h);
            foreach (var r in cards)
            {
                var card = Box.New(Orientation.Vertical, 3);
                var shown = s.Columns.Where(c => c.Key != field).Take(3).ToList();
                for (int i = 0; i < shown.Count; i++)
                {
                    var l = L(_fmt.Cell(shown[i], r, _state, DateTime.Now).Text,
                        i == 0 ? "ory-kit-card-t" : "ory-kit-card-s");
                    l.SetEllipsize(Pango.EllipsizeMode.End);
                    card.Append(l);
                }
                var b = RowButton(card, s, r);
                b.AddCssClass("ory-kit-card");
                lane.Append(b);
            }
            board.Append(lane);
        }
        var scroll = ScrolledWindow.New();
        // Lanes scroll sideways; natural height propagation lets the board take its full height
        // inside the page scroll.
        scroll.SetPolicy(PolicyType.Automatic, PolicyType.Never);
        scroll.SetChild(board);
        scroll.SetPropagateNaturalHeight(true);
        col.Append(scroll);
    }

    /// <summary>
    /// Draws a single-day grid of time slots with events placed absolutely over it, in side-by-side
    /// lanes when they overlap.
    /// </summary>
    private void Calendar(Box col, KitSection s)
    {
        var cal = s.Calendar;
        string dateF(string k, string d) => cal?[k]?.ToString() ?? d;
        var dateField = dateF("date", "date");
        var durField = cal?["duration_field"]?.ToString();
        // With duration_unit "h", duration field values are hours: a value of 1.5 becomes 90
        // minutes.
        int perUnit = dateF("duration_unit", "min") == "h" ? 60 : 1;
        // slot and duration must parse as positive integers; a bad slot becomes 30, and a bad
        // duration falls back to the slot length.
        int slot = int.TryParse(dateF("slot", "30"), out var gran) && gran > 0 ? gran : 30;
        int dur = int.TryParse(dateF("duration", "45"), out var def) && def > 0 ? def : slot;
        var startField = dateF("start", "time");
        // Opening and closing times are converted to minutes since midnight, e.g. "09:00" is 540
        // and "20:00" is 1200.
        int open = KitFormat.Minutes(dateF("open", "09:00")), close = KitFormat.Minutes(dateF("close", "20:00"));

        var nav = Box.New(Orientation.Horizontal, 8);
        foreach (var (icon, d, k) in new[] { ("\uF053", -1, "prev"), ("\uF054", 1, "next") })
        {
            var b = Button.New();
            b.SetChild(Ui.Fa(icon, 12));
            b.AddCssClass("ory-code-ib"); b.SetTooltipText(T("kitd." + k));
            // Moves the shared day and rebuilds, so every calendar section follows the same date.
            b.OnClicked += (_, _) => { _day = _day.AddDays(d); Again(); };
            nav.Append(b);
        }
        // The day title uses the culture matching the UI language; any other language uses en-GB.
        nav.Append(L(_day.ToString("dddd, d MMMM", CultureInfo.GetCultureInfo(
            _lang switch { Lang.PT_PT => "pt-PT", Lang.PT_BR => "pt-BR", Lang.ES_ES => "es-ES", _ => "en-GB" })), "ory-kit-day"));
        col.Append(nav);

        // Only records whose date field falls on the displayed day are kept; records without a
        // readable date are dropped.
        var dayEvents = Rows(s).Where(r =>
        {
            DateTime? d = KitCalc.When(r, dateField); return d?.Date == _day.Date;
        }).ToList();

        // Integer division drops a trailing partial slot: 540 to 1200 with 30-minute slots gives
        // 660 / 30 = 22 rows. The row count is never below 1.
        int slots = Math.Max(1, (close - open) / slot);
        const int rowH = 40;
        var labels = Box.New(Orientation.Vertical, 0);
        for (int i = 0; i < slots; i++)
        {
            int m = open + i * slot;
            var row = Box.New(Orientation.Horizontal, 0);
            row.SetSizeRequest(-1, rowH);
            row.AddCssClass("ory-kit-slot");
            // Formats the minute count as HH:MM, e.g. 570 becomes "09:30".
            var tl = L($"{m / 60:00}:{m % 60:00}", "ory-kit-slot-t");
            tl.SetSizeRequest(56, -1); tl.SetValign(Align.Start);
            row.Append(tl);
            labels.Append(row);
        }

        var fix = Fixed.New();
        // Event length is the duration field value times the unit factor when it is positive;
        // otherwise the default duration applies.
        int Len(JsonNode r) { var d = durField != null ? KitCalc.Num(r, durField) : null; return d is > 0 ? (int)(d.Value * perUnit) : dur; }
        // Events starting before opening or at or after closing are not placed, because they would
        // fall outside the grid.
        var placed = dayEvents.Where(r => { var m = KitFormat.Minutes(KitCalc.Str(r, startField)); return m >= open && m < close; }).ToList();
        // Lanes returns a lane index per event, in the same order as placed, together with the
        // number of lanes. Fewer than three lanes get wider columns.
        var lanes = KitFormat.Lanes(placed.Select(r => (KitFormat.Minutes(KitCalc.Str(r, startField)), Len(r))).ToList());
        int laneCount = lanes.Item2;
        int colW = laneCount <= 2 ? 360 : 240;
        for (int i = 0; i < placed.Count; i++)
        {
            var r = placed[i];
            int m = KitFormat.Minutes(KitCalc.Str(r, startField));
            var ec = s.Columns.FirstOrDefault(c => c.Type == "enum");
            var tone = ec != null ? _fmt.Cell(ec, r, _state, DateTime.Now).Color : null;
            var txt = L(string.Join(" · ", s.Columns.Where(c => c.Key != dateField).Take(3)
                .Select(c => _fmt.Cell(c, r, _state, DateTime.Now).Text)
                .Where(x => x.Length > 0)), "ory-kit-ev-t");
            txt.SetEllipsize(Pango.EllipsizeMode.End);
            var b = RowButton(txt, s, r);
            b.AddCssClass("ory-kit-ev");
            // Height is proportional to length: a 45-minute event with 30-minute slots is 45 / 30
            // × 40 − 4 = 56 px. The 4 px leaves a gap, and the minimum is 36 px.
            b.SetSizeRequest(colW, Math.Max(36, (int)((double)Len(r) / slot * rowH) - 4));
            // The tone comes from the first enum column's colour. The provider is added to this
            // button's own style context, so the rule colours only this event.
            if (tone != null)
            {
                var pr = CssProvider.New();
                pr.LoadFromString(".ory-kit-ev-tone { background-color: " + tone + "; }");
                b.GetStyleContext().AddProvider(pr, 810);
                b.AddCssClass("ory-kit-ev-tone");
            }
            // x skips the 56-px time labels and then moves over by lane; y is the offset from
            // opening in slots. For example, 10:15 with opening 09:00 and 30-minute slots gives
            // (615 − 540) / 30 × 40 + 2 = 102.
            fix.Put(b, 62 + lanes.Item1[i] * (colW + 8), (m - open) / (double)slot * rowH + 2);
        }

        // Events sit in a Fixed layer overlaid on the slot rows, so their coordinates line up with
        // the row heights.
        var overlay = Overlay.New();
        overlay.SetChild(labels);
        overlay.AddOverlay(fix);
        var box = Box1("ory-kit-box");
        box.AddCssClass("ory-kit-cal");
        box.Append(overlay);
        col.Append(box);
    }

    // --- Cards: {image,title,subtitle,badges,stats} -----------------------
    private static readonly Dictionary<string, string> Glyphs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["calendar"] = "\uF133", ["home"] = "\uF015", ["funnel"] = "\uF0B0", ["guests"] = "\uF0C0",
        ["users"] = "\uF0C0", ["star"] = "\uF005", ["trophy"] = "\uF091", ["chart"] = "\uF201",
        ["list"] = "\uF03A", ["euro"] = "\uF153", ["phone"] = "\uF095", ["user"] = "\uF007",
        ["today"] = "\uF185", ["sun"] = "\uF185", ["cart"] = "\uF07A", ["box"] = "\uF466",
        ["tag"] = "\uF02B", ["clock"] = "\uF017"
    };

    /// <summary>
    /// Card content follows the section's cards spec, which gives the field names for image, title
    /// and subtitle plus optional badge and stat lists.
    /// </summary>
    private void Cards(Box col, KitSection s)
    {
        var spec = s.Cards;
        var now = DateTime.Now;
        // Key returns a spec entry only when it is a JSON string; other kinds count as absent.
        string? Key(string k) => spec?[k] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>() : null;
        string Text(string? k, JsonNode r)
        {
            if (k == null) return "";
            // Uma coluna da Kit resolve a sua palavra/enum/formato — o card não mostra
            // a chave em bruto.
            var c = s.Columns.FirstOrDefault(x => x.Key == k);
            if (c is null) return KitCalc.Str(r, k) ?? "";
            return _fmt.Cell(c, r, _state, now).Text;
        }
        var grid = Wrap.New();
        grid.SetChildSpacing(12); grid.SetLineSpacing(12); grid.SetAlign(0f);
        foreach (var r in Rows(s))
        {
            var card = Box.New(Orientation.Vertical, 3);
            card.SetSizeRequest(250, -1);
            // An image is added only when the field holds an absolute URI; it is loaded
            // asynchronously into the picture.
            if (Key("image") is { } img && KitCalc.Str(r, img) is { Length: > 0 } iu
                && Uri.TryCreate(iu, UriKind.Absolute, out var iuri))
            {
                var pic = Picture.New();
                pic.SetSizeRequest(250, 140);
                pic.SetContentFit(ContentFit.Cover);
                Ui.LoadAsync(iuri, pic.SetPaintable);
                card.Append(pic);
            }
            card.Append(L(Text(Key("title"), r), "ory-kit-card-t"));
            if (Key("subtitle") is { } subK) card.Append(L(Text(subK, r), "ory-kit-card-s"));
            // Each badge names an enum and a field. Values with no matching enum entry are
            // skipped, though the badge row is still added.
            if (spec?["badges"] is JsonArray badges)
            {
                var row = Box.New(Orientation.Horizontal, 6);
                foreach (var b in badges.OfType<JsonObject>())
                {
                    var ev = _layout.EnumValue(b["enum"]?.ToString(), KitCalc.Str(r, b["field"]?.ToString() ?? ""));
                    if (ev != null)
                        row.Append(Pill(new KitCell(_fmt.Word(ev.LabelKey), ev.Color)));
                }
                card.Append(row);
            }
            // Stats are rendered as one wrapped markup line of bold value and label pairs, with
            // both parts escaped.
            if (spec?["stats"] is JsonArray stats)
            {
                var parts = new List<string>();
                foreach (var st in stats.OfType<JsonObject>())
                {
                    var key = st["key"]?.ToString() ?? "";
                    var val = StatText(s, r, key);
                    parts.Add($"<b>{Esc(val)}</b> {Esc(_fmt.Word(st["label_key"]?.ToString()))}");
                }
                var l = Label.New("");
                l.SetMarkup(string.Join("    ", parts));
                l.SetXalign(0f); l.SetWrap(true);
                l.AddCssClass("ory-kit-card-s");
                card.Append(l);
            }
            // Cards are clickable only when the section has a form to edit them with.
            Widget wrapped = s.Form.Count > 0 ? RowButton(card, s, r) : card;
            wrapped.AddCssClass("ory-kit-card");
            grid.Append(wrapped);
        }
        col.Append(grid);
    }

    // --- Lista -----------------------------------------------------------
    private void List(Box col, KitSection s)
    {
        var box = Box1("ory-kit-box");
        var now = DateTime.Now;
        foreach (var r in Rows(s))
        {
            var line = Box.New(Orientation.Vertical, 2);
            var cols = s.Columns.ToList();
            if (cols.Count > 0)
                line.Append(L(_fmt.Cell(cols[0], r, _state, now).Text, "ory-kit-card-t"));
            var rest = string.Join("  ·  ", cols.Skip(1).Select(c => _fmt.Cell(c, r, _state, now).Text)
                .Where(x => x.Length > 0));
            if (rest.Length > 0) line.Append(L(rest, "ory-kit-card-s", true));
            Widget wrapped = s.Form.Count > 0 ? RowButton(line, s, r) : line;
            wrapped.AddCssClass("ory-kit-row");
            box.Append(wrapped);
        }
        col.Append(box);
    }

    // --- Dialogo de editar/criar ---------------------------------------
    private async Task EditAsync(KitSection s, JsonNode? record)
    {
        if (s.Collection == null || s.Form.Count == 0) return;
        var body = Box.New(Orientation.Vertical, 8);
        body.SetSizeRequest(380, -1);
        var read = new Dictionary<string, Func<JsonNode?>>();
        foreach (var fld in s.Form)
        {
            body.Append(L(_fmt.Word(fld.LabelKey) + (fld.Required ? " *" : ""), "ory-pv-fld-l"));
            var cur = KitCalc.Str(record, fld.Key) ?? "";
            // A dropdown index maps back to the enum value through the values list. A current
            // value not in the enum leaves the dropdown's own default selection.
            if ((fld.Type is "select" or "enum") && fld.Enum != null
                && _layout.Enums.TryGetValue(fld.Enum, out var ev))
            {
                var values = ev.Select(v => v.Value).ToList();
                var dd = DropDown.NewFromStrings(ev.Select(v => _fmt.Word(v.LabelKey)).ToArray());
                int idx = values.IndexOf(cur);
                if (idx >= 0) dd.SetSelected((uint)idx);
                // Guards against a selection outside the list, such as GTK's invalid position when
                // nothing is selected; that case yields null.
                read[fld.Key] = () => dd.GetSelected() >= values.Count ? null
                    : JsonValue.Create(values[(int)dd.GetSelected()]);
                body.Append(dd);
            }
            else if (fld.Type == "ref" && fld.RefCollection != null)
            {
                // Reference dropdowns list the other collection's records. The label comes from
                // RefField (default "name"), falling back to the id, and the stored value is
                // RefKey.
                var data = _state.Of(fld.RefCollection).OfType<JsonNode>().ToList();
                var ids = data.Select(it => KitCalc.Str(it, fld.RefKey) ?? "").ToList();
                var dd = DropDown.NewFromStrings(data.Select(it =>
                    KitCalc.Str(it, fld.RefField ?? "name") ?? KitCalc.Str(it, fld.RefKey) ?? "").ToArray());
                int idx = ids.IndexOf(cur);
                if (idx >= 0) dd.SetSelected((uint)idx);
                read[fld.Key] = () => dd.GetSelected() >= ids.Count ? null
                    : JsonValue.Create(ids[(int)dd.GetSelected()]);
                body.Append(dd);
            }
            else if (fld.Type == "bool")
            {
                var chk = CheckButton.New();
                chk.SetActive(cur == "true");
                read[fld.Key] = () => JsonValue.Create(chk.GetActive());
                body.Append(chk);
            }
            else
            {
                var en = Entry.New(); en.SetText(cur);
                en.SetPlaceholderText(fld.Type == "date" ? "AAAA-MM-DD" :
                    fld.Type == "time" ? "HH:MM" : fld.Type == "datetime" ? "AAAA-MM-DD HH:MM" : "");
                read[fld.Key] = () =>
                    (fld.Type is "number" or "money")
                    && double.TryParse(en.GetText().Replace(',', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var nv)
                        ? JsonValue.Create(nv) : (JsonNode?)JsonValue.Create(en.GetText());
                body.Append(en);
            }
        }
        // The dialog is awaited through this task. The close response is "cancel", so dismissing
        // the dialog counts as cancel, and TrySetResult ignores any second response.
        var done = new TaskCompletionSource<string>();
        var dialog = Adw.AlertDialog.New(Title(s), null);
        dialog.SetExtraChild(body);
        dialog.AddResponse("cancel", T("kitd.cancel"));
        // Delete is offered only when editing an existing record.
        if (record != null)
        {
            dialog.AddResponse("delete", T("kitd.delete"));
            dialog.SetResponseAppearance("delete", Adw.ResponseAppearance.Destructive);
        }
        dialog.AddResponse("save", T("code.ed_save"));
        dialog.SetResponseAppearance("save", Adw.ResponseAppearance.Suggested);
        dialog.SetDefaultResponse("save"); dialog.SetCloseResponse("cancel");
        dialog.OnResponse += (_, e) => done.TrySetResult(e.Response);
        dialog.Present(_root);

        var choice = await done.Task;
        if (choice == "cancel") return;
        // Reads all inputs once the dialog has closed; the widgets still hold their values.
        var answers = read.ToDictionary(k => k.Key, k => k.Value());
        // Obrigatório vazio: não grava.
        if (choice == "save" && s.Form.Any(f => f.Required
            && (answers[f.Key] == null || answers[f.Key]!.ToString().Trim().Length == 0)))
            return;
        // Existing records keep their id. New ones get the first 12 hex characters of a fresh
        // GUID.
        var id = KitCalc.Str(record, s.IdField) ?? Guid.NewGuid().ToString("N")[..12];
        // A null values map tells ApplyAsync to delete.
        await ApplyAsync(s, id, choice == "delete" ? null : answers);
    }

    /// <summary>Gravação que resiste a concorrência (conflito de versões:
    /// recarrega o estado e tenta de novo) e desfaz a mudança local se o
    /// servidor recusar.</summary>
    private async Task ApplyAsync(KitSection s, string id, Dictionary<string, JsonNode?>? values)
    {
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // The change is made in place on the array held by _state; SaveAsync then receives the
            // whole state along with the collection name.
            var data = _state.Of(s.Collection!);
            // Deep copy taken before the change, so an API failure can put the collection back
            // exactly.
            var before = data.DeepClone().AsArray();
            var rows = data.OfType<JsonNode>().ToList();
            var idx = rows.FindIndex(x => KitCalc.Str(x, s.IdField) == id);
            if (values == null)
            {
                // Deleting an id that no longer exists, for example after a reload, changes
                // nothing but is still saved.
                if (idx >= 0) data.RemoveAt(idx);
            }
            else
            {
                // Criar parte dos defaults da secção.
                var obj = idx >= 0 ? data[idx]!.AsObject()
                    : (s.Defaults?.DeepClone().AsObject() ?? new JsonObject());
                obj[s.IdField] = id;
                // Values are cloned because a JsonNode can have only one parent, and the same
                // values map is reused on the retry.
                foreach (var (k, v) in values) obj[k] = v?.DeepClone();
                if (idx < 0) data.Add(obj);
            }
            try
            {
                await _svc.SaveAsync(_state, s.Collection!);
                Again();
                return;
            }
            catch (KitConflictException)
            {
                // Reloads state and loops; the next attempt reapplies the change to the fresh
                // copy, and the edited old state is dropped.
                _state = await _svc.StateAsync();
                // segue para a nova tentativa
            }
            catch (Telronex.Core.Api.ApiException e)
            {
                Console.Error.WriteLine("kit save " + s.Collection + ": " + e.Message);
                // Restores the snapshot so the screen does not show a change the server refused.
                _state.Collections[s.Collection!] = before; // sem mudanças fantasma
                Again();
                var err = Adw.AlertDialog.New(null, T("kitd.save_err"));
                err.AddResponse("ok", "OK");
                err.Present(_root);
                return;
            }
        }
        // Reached only after both attempts hit a conflict; the page is redrawn from the reloaded
        // state without an error dialog.
        Again();
    }
}
