/*
 * Builds the agenda panel with list, day, three-day, week and month views on GTK and libadwaita
 * widgets. DrawBar rebuilds the view chips and date navigation on every change of view or date,
 * then invokes Reload so the host can fetch again. LoadAsync fetches the range for the current
 * View and _at, keeps only the newest answer, and has Render draw it into Box as an hour grid or a
 * month grid. Hour grids stack hour lines, free-slot blocks fetched once per instance, lane-placed
 * item cards and a current-time line. Item clicks open one shared popover whose actions, like the
 * static top-bar builders and BannerAsync, route through an open callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Gtk;
using Pango;
using Telronex.Core.Billing;
using Telronex.Core.Api;
using Telronex.Core.Crm;
using Telronex.Core.I18n;

namespace Telronex.Desk.Views
{
/// <summary>المفكرة — القائمة والأيام والثلاثة والأسبوع والشهر.</summary>
internal sealed class AgendaViews
{
    /// <summary>
    /// Height in pixels of one hour in the time grid. Every vertical offset is minutes since the
    /// first shown hour h0, divided by 60 and times Px; for example, 9:30 with h0 = 8 sits at 1.5 *
    /// 52 = 78 px.
    /// </summary>
    private const double Px = 52;

    private readonly Adw.ToastOverlay _toasts;
    /// <summary>
    /// Navigation callback that takes a route such as "bookings/new" or an item's Url. Every action
    /// that leaves the agenda goes through it.
    /// </summary>
    private readonly Action<string> _open;
    private readonly AgendaApi _api =
        new(Services.Api);

    /// <summary>ثغرات الإتاحة — غائبة فلا شيء يرسم.</summary>
    private AgendaFree _free = AgendaFree.None;
    /// <summary>
    /// Set before the request, so a second LoadAsync that runs during the first fetch does not ask
    /// again. A failed request is not retried by this instance.
    /// </summary>
    private bool _freeAsked;
    /// <summary>
    /// Only the first hour grid built gets the automatic scroll to the morning. Later renders
    /// create a fresh scrolled window that starts at its top.
    /// </summary>
    private bool _scrolled;

    /// <summary>
    /// Comma-separated translated weekday names when the key exists, else Tx.WeekDays. DayHead
    /// indexes it through AgendaRange.WeekIndex and Month reads indexes 0 to 6, so it needs at
    /// least seven entries.
    /// </summary>
    private static string[] Wd => Tx.Has("act.agenda.agv_wd") ? Tx.W("act.agenda.agv_wd").Split(',') : [.. Tx.WeekDays];
    /// <summary>
    /// Month names from the translation when present, else the culture's MonthNames array. Only
    /// AgendaRange.Label reads it.
    /// </summary>
    private static string[] Mo => Tx.Has("act.agenda.agv_mo") ? Tx.W("act.agenda.agv_mo").Split(',') : Tx.Culture.DateTimeFormat.MonthNames;

    /// <summary>
    /// Anchor date of the shown range. Go and OpenDay store only its date part, and
    /// AgendaRange.Range(View, _at) derives the fetched span from it.
    /// </summary>
    private DateTime _at = DateTime.Today;
    /// <summary>
    /// Last range response accepted by LoadAsync. It is kept so AskFreeAsync can redraw the same
    /// data once free slots arrive.
    /// </summary>
    private JsonObject _last;
    /// <summary>
    /// Load counter. Each LoadAsync takes the next number and drops its result if another load
    /// started while it waited.
    /// </summary>
    private int _loads;
    /// <summary>
    /// Currently open item popover. Pop closes it before opening another, so at most one is
    /// visible.
    /// </summary>
    private Popover _pop;

    public AgendaViews(Adw.ToastOverlay toasts, Action<string> open)
    {
        _toasts = toasts;
        _open = open;
        // The bar is built at once, so the switcher exists before any data is loaded.
        DrawBar();
    }

    /// <summary>
    /// Invoked after every view or date change. It is called through ?. so an unset value is
    /// skipped.
    /// </summary>
    public Action Reload { get; set; }
    /// <summary>عرض القائمة (استقصاء لا رسم).</summary>
    public bool IsList => View == "list";

    /// <summary>عرض البث الحالي.</summary>
    public string View { get; private set; } = AgendaRange.Normalize(Services.Prefs.AgendaView);

    /// <summary>الشريط: التحويل وبطاقة المدى.</summary>
    public Box Bar { get; } = ActivityBUi.Slot();
    /// <summary>
    /// Holds the hour grid or month grid and is hidden in list view.
    /// </summary>
    public Box Box { get; } = ActivityBUi.Slot();

    // ══╣ التفريق والمدى ╠═════════════════════════════════════════════

    private static ActivityBText Tx => ActivityBUi.Words;

    /// <summary>
    /// Rounds a pixel value to the nearest integer. Math.Round sends midpoints to the even
    /// neighbour, so 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    private static int I(double v) => (int)Math.Round(v);

    // ══╣ الشريط ╠═════════════════════════════════════════════════════
    private void DrawBar()
    {
        // The whole bar is rebuilt on every call, so the selected chip and the range label always
        // match View and _at.
        var top = Gtk.Box.New(Orientation.Horizontal, 8);
        top.SetMarginBottom(2);

        Wrap switcher = ActivityBUi.Chips();
        // Each pair is a view key and the suffix of its chip's translation key. The chip of the
        // current View gets true as its second argument.
        foreach ((var name, string word) in new[]
        {
            ("list", "agv_list"), ("day", "agv_day"), ("d3", "agv_d3"),
            ("week", "agv_week"), ("month", "agv_month"),
        })
        {
            switcher.Append(ActivityBUi.Chip(Tx.W("act.agenda." + word),
                View == name, () => SetView(name)));
        }

        switcher.Widget.SetValign(Align.Center);
        switcher.Widget.SetHexpand(true);
        top.Append(switcher);

        // Only calendar views get the previous, today and next buttons and the range label.
        if (!IsList)
        {
            var range = Gtk.Box.New(Orientation.Horizontal, 4);
            range.SetValign(Align.Center);

            // Steps back one unit of the current view as AgendaRange.Move defines it; the next
            // button below uses +1.
            range.Append(NavBtn(Ui.Fa("\uF053", 11), "‹",
                () => Go(AgendaRange.Move(View, _at, -1))));
            range.Append(NavBtn(Label.New(Tx.W("act.agenda.agv_today")),
                Tx.W("act.agenda.agv_today"), () => Go(DateTime.Today)));
            range.Append(NavBtn(Ui.Fa("\uF054", 11), "›",
                () => Go(AgendaRange.Move(View, _at, 1))));

            // The label is computed once from View and _at, which is why Go and SetView call
            // DrawBar again.
            range.Append(Ui.Label(AgendaRange.Label(View, _at, Wd, Mo), "ory-ag-lbl"));

            top.Append(range);
        }

        ActivityBUi.Put(Bar, top);
        // In list view the box is hidden, and Render also returns early, so nothing is drawn into
        // it.
        Box.SetVisible(!IsList);
    }

    private static Button NavBtn(Widget content, string name, Action click)
    {
        var b = Gtk.Button.New();
        b.SetChild(content);
        b.AddCssClass("ory-ag-nav");
        b.SetTooltipText(name);
        b.OnClicked += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Saves the choice to preferences at once, which is where View reads its starting value. _at
    /// is left unchanged, so the new view opens around the same date.
    /// </summary>
    private void SetView(string v)
    {
        View = v;
        Services.Prefs.AgendaView = v;
        Services.Prefs.Save();
        DrawBar();
        Reload?.Invoke();
    }

    private void Go(DateTime at)
    {
        // Only the date part is kept, so ranges are always built from whole days.
        _at = at.Date;
        DrawBar();
        Reload?.Invoke();
    }

    /// <summary>
    /// Used by day headers and month cells. _at is set first because SetView redraws and reloads
    /// from it.
    /// </summary>
    private void OpenDay(DateTime day)
    {
        _at = day.Date;
        SetView("day");
    }

    public async Task<JsonObject> LoadAsync(string kind, string q)
    {
        // Started without await. The free-slot fetch runs alongside the range fetch and redraws on
        // its own when it finishes.
        AskFreeAsync();

        (DateTime from, DateTime to) = AgendaRange.Range(View, _at);
        // For example, load 1 is still waiting when load 2 starts. When load 1 returns, _loads is
        // 2, so it returns null and leaves _last and the view to load 2.
        int load = ++_loads;

        try
        {
            var data = await _api.RangeAsync(from, to, kind, q);
            if (load != _loads)
            {
                return null;
            }
            // Stored before Render, because Render reads _last rather than a parameter.
            _last = data;
            Render();
            return data;
        }
        catch (ApiException ex)
        {
            // API errors are reported as a toast and return null, the same value a stale load
            // returns.
            ActivityBUi.Failed(_toasts, ex);
            return null;
        }
    }

    /// <summary>ثغرات الإتاحة مرة جلسة فالتنقل لا يطاردها.</summary>
    private async Task AskFreeAsync()
    {
        if (_freeAsked)
        {
            return;
        }
        _freeAsked = true;

        try
        {
            AgendaFree free = await _api.FreeAsync(45);
            // When availability is not enabled, _free stays None and no free blocks are drawn.
            if (!free.Enabled)
            {
                return;
            }
            _free = free;
            // Only hour-grid views draw free slots, so list and month skip the redraw.
            if (View != "list" && View != "month")
            {
                Render();
            }
        }
        catch (ApiException) { }
    }

    // ══╣ الأيام والأسبوع ╠═════════════════════════════════════════════
    private void Render()
    {
        // Nothing is drawn before the first accepted load, and list view is never drawn here.
        if (_last == null || IsList)
        {
            return;
        }
        // Items are grouped by day under the ActivityBText.Ymd string. Every lookup in this class
        // uses that same key form.
        Dictionary<string, List<AgendaItem>> by = AgendaRange.ByDay(_last);
        string today = ActivityBText.Ymd(DateTime.Today);

        // Month builds its own grid range. Every other view starts at the first day of its range
        // and spans AgendaRange.Columns(View) days.
        Widget body = View == "month"
            ? Month(by, today)
            : HourGrid(AgendaRange.Range(View, _at).Item1, AgendaRange.Columns(View), by, today);

        ActivityBUi.Put(Box, body);
    }

    // ══╣ الشبكة الزمنية ╠═════════════════════════════════════════════

    private static Box Cols(Widget gutter, IEnumerable<Widget> cols)
    {
        // Builds a row of a fixed gutter and homogeneous day columns that share the remaining
        // width equally. The header, the untimed row and the grid all use it, so their columns
        // line up.
        var box = Gtk.Box.New(Orientation.Horizontal, 0);
        // 56 px matches the hour gutter gg below; a different width would shift headers against
        // the grid.
        gutter.SetSizeRequest(56, -1);
        box.Append(gutter);
        var days = Gtk.Box.New(Orientation.Horizontal, 0);
        days.SetHomogeneous(true);
        days.SetHexpand(true);
        foreach (Widget col in cols)
        {
            col.SetHexpand(true);
            days.Append(col);
        }
        box.Append(days);
        return box;
    }

    private Widget HourGrid(DateTime d0, int n, Dictionary<string, List<AgendaItem>> by, string today)
    {
        // The n consecutive days shown, starting at d0.
        List<DateTime> days = Enumerable.Range(0, n).Select(i => d0.AddDays(i)).ToList();
        (int h0, int h1, bool any) = AgendaRange.Hours(days.SelectMany(d =>
            by.GetValueOrDefault(ActivityBText.Ymd(d)) ?? new List<AgendaItem>()));
        // h0 and h1 are the first and last shown hours, taken from AgendaRange.Hours over all
        // items of these days. For example, 7 to 20 gives 13 * 52 = 676 px.
        int gridH = I((h1 - h0) * Px);

        var head = Gtk.Box.New(Orientation.Vertical, 0);
        head.AddCssClass("ory-ag-top");
        // The first header row has an empty gutter plus one clickable head per day.
        head.Append(Cols(Gtk.Box.New(Orientation.Vertical, 0),
            days.Select(d => (Widget)DayHead(d, today))));
        // When Hours reports any, a second header row lists each day's items that have no start
        // time.
        if (any)
        {
            head.Append(Cols(Gtk.Box.New(Orientation.Vertical, 0),
                days.Select(d =>
                {
                    var col = Gtk.Box.New(Orientation.Vertical, 2);
                    col.AddCssClass("ory-ag-adc");
                    foreach (AgendaItem x in by.GetValueOrDefault(ActivityBText.Ymd(d))
                        ?.Where(x => x.Start == null) ?? new List<AgendaItem>())
                    {
                        // Untimed cards get no placement and height 0, so Ev shows only their
                        // title.
                        col.Append(Ev(x, null, 0));
                    }
                    return (Widget)col;
                })));
        }

        // Hour labels are overlaid on a gutter box as tall as the grid, each placed by top margin.
        // The loop skips h0 and h1, so no label sits on the top or bottom edge.
        var gutter = Gtk.Overlay.New();
        var gg = Gtk.Box.New(Orientation.Vertical, 0);
        gg.SetSizeRequest(56, gridH);
        gutter.SetChild(gg);
        for (var h = h0 + 1; h < h1; h++)
        {
            var lbl = Ui.Label(h.ToString("00") + ":00", "ory-ag-hl");
            lbl.SetValign(Align.Start);
            lbl.SetHalign(Align.End);
            // Raised 8 px so the text centres on its hour line. For example, with h0 = 8 the 09:00
            // label gets 52 - 8 = 44 px.
            lbl.SetMarginTop(Math.Max(0, I((h - h0) * Px) - 8));
            lbl.SetMarginEnd(8);
            gutter.AddOverlay(lbl);
        }

        Widget cols = Cols(gutter, days.Select(d => Column(d,
            by.GetValueOrDefault(ActivityBText.Ymd(d)) ?? new List<AgendaItem>(), h0, h1, today)));

        var sw = ScrolledWindow.New();
        // Horizontal scrolling is off. The window grows to its natural height up to 640 px and
        // scrolls vertically beyond that.
        sw.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        sw.SetMaxContentHeight(640);
        sw.SetPropagateNaturalHeight(true);
        sw.SetChild(cols);
        if (!_scrolled)
        {
            _scrolled = true;
            // Scrolls so that 08:00 is at the top when the grid starts earlier. For example, h0 =
            // 6 gives 2 * 52 = 104 px; when h0 is 8 or later, off is 0 and nothing scrolls.
            var off = (Math.Max(h0, 8) - h0) * Px;
            if (off > 0)
            {
                Adjustment adj = sw.GetVadjustment();
                if (adj != null)
                {
                    var done = false;
                    // Adjustment bounds are known only after layout. The value is therefore set on
                    // the first change where upper minus page size can reach off, and done keeps
                    // later changes from overriding the user's scrolling.
                    adj.OnChanged += (a, _) =>
                    {
                        if (done || a.GetUpper() - a.GetPageSize() < off)
                        {
                            return;
                        }
                        done = true;
                        a.SetValue(off);
                    };
                }
            }
        }

        var shell = Gtk.Box.New(Orientation.Vertical, 0);
        shell.AddCssClass("ory-ag-gc");
        // Clips the header and the scrolled area to the shell's bounds.
        shell.SetOverflow(Overflow.Hidden);
        shell.Append(head);
        shell.Append(sw);
        return shell;
    }

    private Button DayHead(DateTime day, string today)
    {
        var head = Gtk.Box.New(Orientation.Vertical, 2);
        // Weekday name uppercased in the UI culture, above the day number. The "td" class marks
        // today, and a click opens that day in day view.
        var name = Ui.Label(Wd[AgendaRange.WeekIndex(day)].ToUpper(Tx.Culture), "ory-ag-dh-w");
        name.SetXalign(0.5f);
        head.Append(name);
        var num = Gtk.Label.New(day.Day.ToString(CultureInfo.InvariantCulture));
        num.AddCssClass("ory-ag-dh-n");
        num.SetHalign(Align.Center);
        num.SetSizeRequest(38, 38);
        head.Append(num);

        var btn = Gtk.Button.New();
        btn.SetChild(head);
        btn.AddCssClass("ory-ag-dh");
        if (ActivityBText.Ymd(day) == today)
        {
            btn.AddCssClass("td");
        }
        btn.SetTooltipText(ActivityBText.Dmy(day));
        btn.OnClicked += (_, _) => OpenDay(day);
        return btn;
    }

    /// <summary>
    /// Non-interactive horizontal strip at a top offset, used for hour lines and free slots.
    /// SetCanTarget(false) lets presses reach the column's double-click gesture, and a negative top
    /// is clamped to 0.
    /// </summary>
    private static Box Block(string css, int top, int height)
    {
        var b = Gtk.Box.New(Orientation.Horizontal, 0);
        b.AddCssClass(css);
        b.SetCanTarget(false);
        b.SetValign(Align.Start);
        b.SetMarginTop(Math.Max(0, top));
        b.SetSizeRequest(-1, height);
        return b;
    }

    private Widget Column(DateTime day, List<AgendaItem> items, int h0, int h1, string today)
    {
        string ymd = ActivityBText.Ymd(day);

        // Overlays stack in the order added: hour lines, then free slots, then item rows, then the
        // current-time line. Later layers sit above earlier ones.
        var col = Gtk.Overlay.New();
        col.AddCssClass("ory-ag-col");
        var body = Gtk.Box.New(Orientation.Vertical, 0);
        // The child sets the column height; every overlay is positioned inside it by top margin.
        body.SetSizeRequest(-1, I((h1 - h0) * Px));
        col.SetChild(body);

        for (var h = h0 + 1; h < h1; h++)
        {
            col.AddOverlay(Block("ory-ag-hr", I((h - h0) * Px), 1));
        }
        // الثغرات بعد الخطوط ودون العوارض: العارض يبقى لها وهي خلفه.
        foreach ((var a, var b) in _free.Within(ymd, h0, h1))
        {
            // a and b are minutes since midnight. For example, a = 600 and b = 690 with h0 = 8
            // give top (600 - 480) / 60 * 52 = 104 and height 1.5 * 52 = 78.
            col.AddOverlay(Block("ory-ag-free",
                I((a - h0 * 60) / 60.0 * Px), I((b - a) / 60.0 * Px)));
        }

        foreach (AgendaPlaced p in AgendaRange.Lanes(items))
        {

            // Card height comes from the duration, minus a 2 px gap, with a floor of 20 px. For
            // example, 30 minutes gives 26 - 2 = 24, and 15 minutes gives 11, raised to 20.
            var height = I(Math.Max(20, (p.End - p.Start) / 60.0 * Px - 2));

            var row = Gtk.Box.New(Orientation.Horizontal, 0);
            // عرض واحد لبطاقات الصف — الكلف توسّع بطاقة وتنشف أُختها.
            row.SetHomogeneous(true);
            row.SetValign(Align.Start);
            // Each placed item gets its own full-width row overlay at its start offset.
            row.SetMarginTop(I((p.Start - h0 * 60) / 60.0 * Px));
            row.SetSizeRequest(-1, height);

            // The row has p.Lanes equal slots. Only slot p.Lane holds the card and the rest are
            // empty spacers, so overlapping items sit side by side.
            for (int l = 0; l < p.Lanes; l++)
            {
                if (l != p.Lane)
                {
                    row.Append(Gtk.Box.New(Orientation.Vertical, 0));
                    continue;
                }
                var ev = Ev(p.Item, p, height);
                ev.SetMarginStart(2);
                ev.SetMarginEnd(2);
                row.Append(ev);
            }
            col.AddOverlay(row);
        }

        DateTime clock = DateTime.Now;
        // The line is drawn only in today's column and only within the shown hours. For example,
        // 14:15 with h0 = 8 gives (855 - 480) / 60 * 52 = 325, and 4 px up, 321, centres the 10 px
        // dot on it.
        int now = clock.Hour * 60 + clock.Minute;
        if (ymd == today && now >= h0 * 60 && now <= h1 * 60)
        {
            var nowBox = Gtk.Box.New(Orientation.Horizontal, 0);
            nowBox.SetCanTarget(false);
            nowBox.SetValign(Align.Start);
            nowBox.SetMarginTop(Math.Max(0, I((now - h0 * 60) / 60.0 * Px) - 4));

            var dot = Gtk.Box.New(Orientation.Horizontal, 0);
            dot.AddCssClass("ory-ag-now-dot");
            dot.SetSizeRequest(10, 10);
            nowBox.Append(dot);

            var line = Gtk.Box.New(Orientation.Horizontal, 0);
            line.AddCssClass("ory-ag-now");
            line.SetHexpand(true);
            line.SetValign(Align.Center);
            line.SetSizeRequest(-1, 2);
            nowBox.Append(line);

            col.AddOverlay(nowBox);
        }

        col.SetTooltipText(ActivityBText.Dmy(day));
        // A double click on the column opens a new booking for this date. The time comes from
        // AgendaRange.AtHalfHour, using h0, the pointer's y and Px.
        var dbl = GestureClick.New();
        dbl.OnPressed += (_, e) =>
        {
            // Single presses are ignored; only the second press of a double click acts.
            if (e.NPress != 2)
            {
                return;
            }
            _open("bookings/new?date=" + ymd + "&time=" + AgendaRange.AtHalfHour(h0, e.Y, Px));
        };
        col.AddController(dbl);
        return col;
    }

    private Button Ev(AgendaItem x, AgendaPlaced p, int height)
    {
        // The time range and other party are shown only for placed cards at least 34 px tall.
        // Shorter cards and untimed items show only their title.
        var body = Gtk.Box.New(Orientation.Vertical, 0);

        var title = Ui.Label(x.Title, "ory-ag-ev-t");
        title.SetEllipsize(EllipsizeMode.End);
        title.SetWidthChars(1);
        body.Append(title);

        if (p != null && height >= 34)
        {
            var sub = Ui.Label(x.Time + "–" + AgendaRange.Hm(p.End) +
                               (x.OtherWho.Length > 0 ? " · " + x.OtherWho : ""), "ory-ag-ev-s");
            sub.SetEllipsize(EllipsizeMode.End);
            sub.SetWidthChars(1);
            body.Append(sub);
        }

        var btn = Gtk.Button.New();
        btn.SetChild(body);
        btn.AddCssClass("ory-ag-ev");
        // "ev" marks items that are not bookings and "done" marks faded ones; Pop and MonthItem
        // use the same rule.
        if (!x.IsBooking)
        {
            btn.AddCssClass("ev");
        }
        if (x.Faded)
        {
            btn.AddCssClass("done");
        }
        btn.SetOverflow(Overflow.Hidden);
        btn.SetTooltipText((x.Time.Length > 0 ? x.Time + " " : "") + x.Title);
        // The popover is anchored to this card.
        btn.OnClicked += (_, _) => Pop(x, btn);
        return btn;
    }

    private Widget Month(Dictionary<string, List<AgendaItem>> by, string today)
    {
        (DateTime gridFrom, DateTime gridTo) = AgendaRange.Range("month", _at);
        var grid = Gtk.Grid.New();
        grid.SetColumnHomogeneous(true);
        grid.SetColumnSpacing(6);
        grid.SetRowSpacing(6);

        string[] weekday = Wd;
        for (var i = 0; i < 7; i++)
        {
            var lbl = Ui.Label(AgendaRange.Cap(weekday[i]), "ory-ag-mh");
            lbl.SetXalign(0.5f);
            grid.Attach(lbl, i, 0, 1, 1);
        }

        var i7 = 0;
        for (DateTime cur = gridFrom; cur <= gridTo; cur = cur.AddDays(1), i7++)
        {
            string ymd = ActivityBText.Ymd(cur);
            List<AgendaItem> items = by.GetValueOrDefault(ymd) ?? new List<AgendaItem>();

            var inner = Gtk.Box.New(Orientation.Vertical, 0);
            inner.SetValign(Align.Start);
            inner.Append(Ui.Label(cur.Day.ToString(CultureInfo.InvariantCulture), "ory-ag-mc-n"));
            // At most three items per cell, then a count of the rest. For example, five items show
            // three cards and "+2".
            foreach (AgendaItem x in items.Take(3))
            {
                inner.Append(MonthItem(x));
            }
            if (items.Count > 3)
            {
                inner.Append(Ui.Label("+" + (items.Count - 3) + " " + Tx.W("act.agenda.agv_more"),
                    "ory-ag-more"));
            }

            var cell = Gtk.Button.New();
            cell.SetChild(inner);
            cell.AddCssClass("ory-ag-mc");
            if (ymd == today)
            {
                cell.AddCssClass("td");
            }
            // Days from neighbouring months get the "out" class.
            if (cur.Month != _at.Month)
            {
                cell.AddCssClass("out");
            }
            cell.SetHexpand(true);
            cell.SetTooltipText(ActivityBText.Dmy(cur));
            // Copied because the for-loop variable is shared across iterations; capturing cur
            // would open the day after the grid's end.
            DateTime day = cur;
            cell.OnClicked += (_, _) => OpenDay(day);
            // Row 0 holds the weekday names, so the days fill rows from 1 in steps of seven.
            grid.Attach(cell, i7 % 7, 1 + i7 / 7, 1, 1);
        }
        return grid;
    }

    private Button MonthItem(AgendaItem x)
    {
        var body = Gtk.Box.New(Orientation.Vertical, 0);
        // The title gets a time prefix when there is one. The second line joins other party and
        // location with " · ", skips empty parts, and is omitted when both are empty.
        var title = Ui.Label((x.Time.Length > 0 ? x.Time + " " : "") + x.Title, "ory-ag-it-t");
        title.SetEllipsize(EllipsizeMode.End);
        title.SetWidthChars(1);
        body.Append(title);

        var info = string.Join(" · ", new[] { x.OtherWho, x.Location }.Where(v => v.Length > 0));
        if (info.Length > 0)
        {
            var sub = Ui.Label(info, "ory-ag-it-s");
            sub.SetEllipsize(EllipsizeMode.End);
            sub.SetWidthChars(1);
            body.Append(sub);
        }

        var btn = Gtk.Button.New();
        btn.SetChild(body);
        btn.AddCssClass("ory-ag-it");
        if (!x.IsBooking)
        {
            btn.AddCssClass("ev");
        }
        if (x.Faded)
        {
            btn.AddCssClass("done");
        }
        btn.SetTooltipText((x.Time.Length > 0 ? x.Time + " " : "") + x.Title);
        btn.OnClicked += (_, _) => Pop(x, btn);
        return btn;
    }

    // ══╣ العنصر المكثف ╠══════════════════════════════════════════════

    private void Pop(AgendaItem x, Widget anchor)
    {
        // Closes any earlier popover before building the new one.
        _pop?.Popdown();

        // Falls back to today when the item's date does not parse.
        DateTime day = ActivityBText.Day(x.Date) ?? DateTime.Today;
        var statuses = x.IsBooking ? Tx.BookingStatus : Tx.EventStatus;
        // The end is the start plus Minutes, or plus 60 when Minutes is not positive.
        string when = AgendaRange.Cap(AgendaRange.LongDay(day, TelronexApp.Lang.Code)) +
            (x.Start != null ? " · " + x.Time + " – " +
                AgendaRange.Hm(x.Start.Value + (x.Minutes > 0 ? x.Minutes : 60)) : "");

        var panel = Gtk.Box.New(Orientation.Vertical, 0);
        panel.SetSizeRequest(328, -1);

        var pop = Popover.New();
        pop.AddCssClass("ory-ag-pop");
        pop.SetHasArrow(false);
        pop.SetPosition(PositionType.Right);
        pop.SetChild(panel);
        // Parented to the card that was clicked. After closing, it is unparented in an idle
        // callback rather than inside its own closed handler.
        pop.SetParent(anchor);
        pop.OnClosed += (_, _) =>
        {
            GLib.Functions.IdleAdd(0, () => { pop.Unparent(); return false; });
        };

        var actions = Gtk.Box.New(Orientation.Horizontal, 2);
        actions.SetHalign(Align.End);
        actions.SetMarginBottom(4);
        // Each action closes the popover before routing; edit opens the item's Url with ?edit=1.
        actions.Append(RoundBtn("\uF303", Tx.W("act.agenda.sx_edit"),
            () => { pop.Popdown(); _open(x.Url + "?edit=1"); }));
        actions.Append(RoundBtn("\uF35D", Tx.W("act.agenda.agv_open"),
            () => { pop.Popdown(); _open(x.Url); }));
        actions.Append(RoundBtn("\uF00D", Tx.W("act.agenda.agv_close"), pop.Popdown));
        panel.Append(actions);

        var head = Gtk.Box.New(Orientation.Horizontal, 14);
        head.SetMarginBottom(10);

        var dot = Gtk.Box.New(Orientation.Horizontal, 0);
        dot.AddCssClass("ory-ag-dot");
        if (!x.IsBooking)
        {
            dot.AddCssClass("ev");
        }
        dot.SetSizeRequest(14, 14);
        dot.SetValign(Align.Start);
        head.Append(dot);

        var heading = Gtk.Box.New(Orientation.Vertical, 3);
        heading.SetHexpand(true);
        heading.Append(Wrapped(x.Title, "ory-ag-pt"));
        heading.Append(Wrapped(when, "ory-ag-pw"));
        head.Append(heading);
        panel.Append(head);

        // Shows the other party with a clickable phone, or the phone alone as text, or no row at
        // all.
        Widget who = null;
        if (x.OtherWho.Length > 0)
        {
            var box = Gtk.Box.New(Orientation.Horizontal, 0);
            box.Append(Ui.Label(x.OtherWho, "ory-ag-pr"));
            if (x.Phone.Length > 0)
            {
                box.Append(Ui.Label(" · ", "ory-ag-pr"));
                string phone = x.Phone;
                Button b = Gtk.Button.NewWithLabel(phone);
                b.AddCssClass("ory-b-link");
                // The tel: URI keeps only digits and '+'; for example, "+12 345-67" becomes
                // "tel:+1234567".
                b.OnClicked += (_, _) => Gtk.Functions.ShowUri(
                    anchor.GetRoot() as Window,
                    "tel:" + new string(phone.ToArray().Where(c =>
                        char.IsDigit(c) || c == '+').ToArray()), 0);
                box.Append(b);
            }
            who = box;
        }
        else if (x.Phone.Length > 0)
        {
            who = Ui.Label(x.Phone, "ory-ag-pr");
        }
        // Row skips null content, so each optional line appears only when it has data.
        Row("", true, who);

        // The service line shows only for bookings whose service is set and differs from the
        // title.
        Row("\uF0B1", false, x.IsBooking && x.Service.Length > 0 && x.Service != x.Title
            ? Wrapped(x.Service, "ory-ag-pr") : null);
        Row("\uF3C5", false, x.Location.Length > 0 ? Wrapped(x.Location, "ory-ag-pr") : null);

        var status = Gtk.Box.New(Orientation.Horizontal, 6);
        status.Append(ActivityBUi.Tag(
            ActivityBText.Label(statuses, x.Status),
            ActivityBText.Tone(x.Status)));
        status.Append(Ui.Label("· " + (x.IsBooking ? Tx.W("crm_ag_client")
            : Tx.W("crm_ag_personal")), "ory-b-muted"));
        Row("", true, status);
        // Notes are cut to their first 220 characters.
        Row("\uF036", false, x.Notes.Length > 0
            ? Wrapped(x.Notes.Length > 220 ? x.Notes[..220] : x.Notes, "ory-ag-pr")
            : null);

        // Kept so the next Pop can close it.
        _pop = pop;
        pop.Popup();

        // Local helper that appends an icon and content row to panel. It is declared after use and
        // captures panel.
        void Row(string glyph, bool regular, Widget content)
        {
            if (content == null)
            {
                return;
            }
            var row = Gtk.Box.New(Orientation.Horizontal, 14);
            row.SetMarginTop(6);
            row.SetMarginBottom(6);
            var icon = Ui.Fa(glyph, 13, regular);
            icon.AddCssClass("ory-ag-pi");
            icon.SetSizeRequest(14, -1);
            icon.SetValign(Align.Start);
            row.Append(icon);
            content.SetHexpand(true);
            row.Append(content);
            panel.Append(row);
        }
    }

    private static Label Wrapped(string text, string css)
    {
        // Wraps at word boundaries, falling back to characters, within about 36 characters.
        var l = Ui.Label(text, css, wrap: true);
        l.SetMaxWidthChars(36);
        l.SetWrapMode(Pango.WrapMode.WordChar);
        return l;
    }

    /// <summary>
    /// Icon-only button whose tooltip carries its name.
    /// </summary>
    private static Button RoundBtn(string glyph, string name, Action click)
    {
        var b = Gtk.Button.New();
        b.SetChild(Ui.Fa(glyph, 13));
        b.AddCssClass("ory-ag-rb");
        b.SetTooltipText(name);
        b.OnClicked += (_, _) => click();
        return b;
    }

    // ══╣ الشريط العلوي ╠══════════════════════════════════════════════

    public static Button AvailBtn(Action<string> open) => ActivityBUi.Btn(Tx.W("act.agenda.agx_avail"),
        "\uF017", "ghost", () => open("availability"), true);

    /// <summary>
    /// Menu button whose popover offers a new booking and a new event. Each row closes the popover
    /// before routing.
    /// </summary>
    public static MenuButton AddMenu(Action<string> open)
    {
        var label = Gtk.Box.New(Orientation.Horizontal, 7);
        label.Append(Ui.Fa("\uF067", 12));
        label.Append(Label.New(Tx.W("act.agenda.agx_add")));
        label.Append(Ui.Fa("\uF078", 9));

        var b = MenuButton.New();
        b.SetChild(label);
        b.AddCssClass("ory-ag-add");
        b.SetValign(Align.Center);
        b.SetTooltipText(Tx.W("act.agenda.agx_add"));

        var body = Gtk.Box.New(Orientation.Vertical, 0);
        body.SetSizeRequest(290, -1);
        var pop = Popover.New();
        pop.AddCssClass("ory-ag-menu");
        pop.SetHasArrow(false);
        pop.SetChild(body);

        // Computed once, so both rows show the same cost tag.
        String cost = Costs.Tag(TelronexApp.Lang, Costs.Get("crm_create", 3));

        body.Append(MenuRow("\uF4FC", "ory-ag-accent", Tx.W("act.agenda.agx_add_b"),
            Tx.W("act.agenda.agx_add_b_h"), cost, () =>
            {
                pop.Popdown();
                open("bookings/new");
            }));
        body.Append(MenuRow("\uF4FD", "ory-ag-green", Tx.W("act.agenda.agx_add_e"),
            Tx.W("act.agenda.agx_add_e_h"), cost, () =>
            {
                pop.Popdown();
                open("events/new");
            }));

        b.SetPopover(pop);
        return b;
    }

    /// <summary>
    /// The hint line is skipped when empty, but the cost line is always appended.
    /// </summary>
    private static Button MenuRow(string glyph, string color, string title,
        string hint, string cost, Action click)
    {
        var content = Gtk.Box.New(Orientation.Horizontal, 12);

        var icon = Ui.Fa(glyph, 14);
        icon.AddCssClass(color);
        icon.SetSizeRequest(18, -1);
        icon.SetValign(Align.Start);
        icon.SetMarginTop(3);
        content.Append(icon);

        var text = Gtk.Box.New(Orientation.Vertical, 2);
        text.SetHexpand(true);
        text.Append(Wrapped(title, "ory-ag-mi-t"));
        if (hint.Length > 0)
        {
            text.Append(Wrapped(hint, "ory-ag-mi-h"));
        }
        var tag = Ui.Label(cost, "ory-ag-mi-h");
        tag.SetOpacity(0.85);
        tag.SetMarginTop(1);
        text.Append(tag);
        content.Append(text);

        var b = Gtk.Button.New();
        b.SetChild(content);
        b.AddCssClass("ory-ag-mi");
        b.OnClicked += (_, _) => click();
        return b;
    }

    // ══╣ البانر ╠═══════════════════════════════════════════════════

    public async Task BannerAsync(Gtk.Box slot)
    {
        // Makes its own free-slot request, separate from AskFreeAsync.
        AgendaFree free;
        try
        {
            // On an API error no banner is shown.
            free = await _api.FreeAsync(1);
        }
        catch (ApiException)
        {
            return;
        }
        // The banner appears only when availability is not enabled and the tip has not been turned
        // off.
        if (free.Enabled || free.TipOff)
        {
            return;
        }

        var banner = Gtk.Box.New(Orientation.Horizontal, 14);
        banner.AddCssClass("ory-ag-banner");

        var icon = Ui.Fa("\uF017", 22, true);
        icon.AddCssClass("ory-ag-accent");
        icon.SetValign(Align.Center);
        banner.Append(icon);

        var text = Ui.Label(Tx.W("act.agenda.agx_banner"), "ory-ag-banner-t", wrap: true);
        text.SetHexpand(true);
        text.SetValign(Align.Center);
        banner.Append(text);

        banner.Append(ActivityBUi.Btn(
            Tx.W("act.agenda.agx_banner_btn"), "\uF1DE", "primary",
            () => _open("availability"), false));

        var close = Gtk.Button.New();
        close.SetChild(Ui.Fa("\uF00D", 15));
        close.AddCssClass("ory-ag-x");
        close.SetValign(Align.Center);
        close.SetTooltipText("OK");
        // Clears the slot at once, then reports the dismissal in the background.
        close.OnClicked += (_, _) =>
        {
            ActivityBUi.Put(slot, null);
            _ = TipOffAsync();
        };
        banner.Append(close);

        ActivityBUi.Put(slot, banner);
    }

    /// <summary>
    /// Swallows API errors; the banner is already gone from the slot.
    /// </summary>
    private async Task TipOffAsync()
    {
        try
        {
            await _api.TipOffAsync();
        }
        catch (ApiException) { }
    }
}
}
