/*
 * Shows the CRM calendar feed as a month grid or as a week or day hour grid, and turns clicks into
 * navigation through the openPage callback. Open either goes straight to the add chooser (route
 * head "new") or shows the calendar, first moving the focused day if a valid date is passed.
 * ShowCalendar builds the header, navigation row and legend, reusing the _title and _body widgets,
 * and RenderAsync refills _body whenever _day or _view changes. Clicks on entries go to OpenEntry,
 * and clicks on free days or slots go to Chooser, whose back button returns to ShowCalendar.
 */
using System.Globalization;
using Adw;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Crm;
using Pango;

namespace Telronex.Desk.Views;

/// <summary>Mission B · CRM / Agenda. A month, week and day calendar over the CRM
/// calendar feed: an entry with a time sits on the hour grid, one without sits in the
/// all-day band, and picking an empty slot offers a choice of whether to put a
/// <b>meeting</b>, a <b>booking</b>, a <b>task</b> or an <b>event</b> there. Each kind has
/// its own colour, and the choice is delegated (the owning list opens its own add
/// sheet) instead of reproducing a module's form here.</summary>
internal sealed class ActivityCalendar : IActivitySection
{
    /// <summary>
    /// Pixel height of one hour row in the week and day grid. Entry blocks are offset and sized in
    /// proportion to it, so at 44 a 30 minute entry is 22 pixels tall.
    /// </summary>
    private const int HourHeight = 44;

    /// <summary>
    /// The toast overlay is the outer widget and wraps _holder, so API failure toasts stay visible
    /// while pages are swapped inside _holder.
    /// </summary>
    public Widget Widget => _toasts;

    private readonly ToastOverlay _toasts = ToastOverlay.New();
    private readonly Box _holder = ActivityBUi.Holder();
    private readonly System.Action<string, string> _openPage;
    private readonly ActivityBData _data = new(Services.Api, TelronexApp.Lang);
    private DateTime _day = DateTime.Today;
    /// <summary>
    /// Static, so it is shared by every instance: a view picked in one calendar is still selected
    /// when another instance renders.
    /// </summary>
    private static string _view = "month";
    /// <summary>
    /// One label reused across every ShowCalendar call. RenderAsync rewrites its text on each
    /// render.
    /// </summary>
    private readonly Label _title = Ui.Label("", "ory-b-cal-title");
    /// <summary>
    /// Reused container that RenderAsync fills with the month or week widget. It is detached and
    /// reattached each time the page is rebuilt.
    /// </summary>
    private readonly Box _body = ActivityBUi.Slot();
    /// <summary>
    /// Maps each view name to its segment button so RenderAsync can move the "on" class.
    /// ShowCalendar refills it on every rebuild.
    /// </summary>
    private readonly Dictionary<string, Button> _viewButtons = [];

    private static ActivityBText Tx => ActivityBUi.Words;

    public ActivityCalendar(System.Action<string, string> openPage)
    {
        _openPage = openPage;
        _toasts.SetChild(_holder);
        _title.SetXalign(0.5f);
        _title.SetSizeRequest(180, -1);
    }

    public void Open(string rest)
    {
        // Route splits rest into a head, an id (ignored here) and query values. "new" opens the
        // chooser, and anything else shows the calendar.
        var (head, _, tail) = ActivityBUi.Route(rest);
        if (head == "new")
        {
            // Without a date the chooser defaults to today. The time is passed on only if the
            // query has one.
            Chooser(tail.GetValueOrDefault("date") ?? ActivityBText.Ymd(DateTime.Today),
                tail.GetValueOrDefault("time"));
            return;
        }
        // A date that ActivityBText.Day cannot parse leaves _day unchanged, so the calendar stays
        // on the previously focused day.
        if (tail.TryGetValue("date", out var date) && ActivityBText.Day(date) is { } day)
        {
            _day = day;
        }
        ShowCalendar();
    }

    private void ShowCalendar()
    {
        var (scroller, page) = ActivityBUi.Page();
        ActivityBUi.Show(_holder, scroller);
        // Btn can return null, so the header gets an empty action list instead of a null entry.
        page.Append(ActivityBUi.Head("\uF133", Tx.W("crm_calendar"), Tx.W("crm_calendar_hint"),
            ActivityBUi.Btn(Tx.W("crm_new_event"), "\uF067", "primary",
                () => Chooser(ActivityBText.Ymd(DateTime.Today))) is { } forward
                ? [forward] : []));

        // navigation row: today, ◀ ▶, the period title, then the three views
        var bar = Box.New(Orientation.Horizontal, 8);
        // Today jumps _day back and re-renders without rebuilding the page, keeping the current
        // view.
        bar.Append(ActivityBUi.Btn(Tx.W("crm_today"), null, "ghost", () =>
        {
            _day = DateTime.Today;
            _ = RenderAsync();
        }) is { } today ? today : new Button());
        var back = ActivityBUi.Btn("", "\uF053", "ghost", () =>
        {
            // CalendarGrid.Move steps by the current view's period. The shared _view decides
            // whether one click moves a month, a week or a day.
            _day = CalendarGrid.Move(_view, _day, -1);
            _ = RenderAsync();
        });
        back?.SetTooltipText("‹");
        var forwardNav = ActivityBUi.Btn("", "\uF054", "ghost", () =>
        {
            _day = CalendarGrid.Move(_view, _day, 1);
            _ = RenderAsync();
        });
        forwardNav?.SetTooltipText("›");
        if (back is not null) bar.Append(back);
        if (forwardNav is not null) bar.Append(forwardNav);
        (_title.GetParent() as Box)?.Remove(_title);
        bar.Append(_title);
        var spacer = Box.New(Orientation.Horizontal, 0);
        spacer.SetHexpand(true);
        bar.Append(spacer);
        var segment = Box.New(Orientation.Horizontal, 0);
        segment.AddCssClass("ory-b-seg");
        // The view buttons are created again on each rebuild, so the old references are dropped
        // before the new ones are stored.
        _viewButtons.Clear();
        foreach (var (view, key) in new[] { ("month", "crm_view_month"), ("week", "crm_view_week"), ("day", "crm_view_day") })
        {
            var button = Button.NewWithLabel(Tx.W(key));
            button.OnClicked += (_, _) =>
            {
                // Each closure captures its own view value from the tuple, so every button sets
                // its own view.
                _view = view;
                _ = RenderAsync();
            };
            _viewButtons[view] = button;
            segment.Append(button);
        }
        bar.Append(segment);
        page.Append(bar);

        // legend — gives a colour its meaning before anyone has to guess it
        var legend = Wrap.New();
        legend.SetChildSpacing(12);
        legend.SetLineSpacing(4);
        legend.SetAlign(0);
        // One legend item per kind in CalendarGrid.Kinds. The dot carries the same ev-{kind} class
        // that Entry puts on calendar entries, so the colours match.
        foreach (var (kind, _) in CalendarGrid.Kinds)
        {
            var item = Box.New(Orientation.Horizontal, 5);
            var dot = Box.New(Orientation.Horizontal, 0);
            dot.AddCssClass("ory-b-dot");
            dot.AddCssClass($"ev-{kind}");
            dot.SetValign(Align.Center);
            item.Append(dot);
            item.Append(Ui.Label(KindName(kind), "ory-b-muted"));
            legend.Append(item);
        }
        page.Append(legend);

        (_body.GetParent() as Box)?.Remove(_body);
        page.Append(_body);
        // The task is discarded. Only ApiException is caught inside RenderAsync.
        _ = RenderAsync();
    }

    /// <summary>
    /// Any kind not listed, including "task_done", falls back to the generic event label.
    /// </summary>
    private static string KindName(string kind) => kind switch
    {
        "booking" => Tx.W("crm_bookings"),
        "meeting" => Tx.W("crm_meetings"),
        "task" => Tx.W("crm_tasks"),
        "followup" => Tx.W("crm_followups"),
        _ => Tx.W("crm_event"),
    };

    private async Task RenderAsync()
    {
        // Runs before the fetch, so the highlighted view and the title change at once, even if the
        // request then fails.
        foreach (var (key, button) in _viewButtons)
        {
            if (key == _view) button.AddCssClass("on"); else button.RemoveCssClass("on");
        }
        _title.SetText(CalendarGrid.Title(_view, _day, Tx.Culture));
        // The fetched range depends on the view: Range gives the start, and Week builds its
        // columns from that start.
        var (start, end) = CalendarGrid.Range(_view, _day);
        try
        {
            var feed = await _data.CalendarAsync(start, end);
            // Events are bucketed by their "date" string, which must match ActivityBText.Ymd
            // output, since Month and Week look days up by that key.
            var byDay = ActivityBData.Objects(feed["events"])
                .GroupBy(e => ActivityBData.Str(e, "date")).ToDictionary(g => g.Key, g => g.ToList());
            // Month gets only the buckets. Week also gets the range start and a column count of 7
            // for week view or 1 for day view.
            ActivityBUi.Put(_body, _view == "month" ? Month(byDay)
                : Week(byDay, start, _view == "week" ? 7 : 1));
        }
        catch (ApiException error)
        {
            // On an API error _body keeps its previous content and a toast reports the failure.
            ActivityBUi.Failed(_toasts, error);
        }
    }

    private void OpenEntry(string url)
    {
        // The entry URL goes through the same Route parser as Open. Heads not listed below do
        // nothing when clicked.
        var (head, id, _) = ActivityBUi.Route(url);
        if (head is "bookings" or "events" or "services")
        {
            // Bookings, events and services all open under the agenda path, with the head kept in
            // the new route.
            _openPage("activity", $"/activity/agenda/{head}/{id}");
            return;
        }
        if (head == "tasks")
        {
            _openPage("activity", $"/activity/tasks/{id}");
            return;
        }
        if (head == "meetings")
        {
            // Meetings go to a different section ("reunioes") from the other kinds.
            _openPage("reunioes", $"/reunioes/{id}");
        }
    }

    private Button Entry(System.Text.Json.Nodes.JsonObject e, bool block = false)
    {
        // Local shortcut for reading a string field of this entry.
        string K(string k) => ActivityBData.Str(e, k);
        var kind = K("kind");
        // The time, if present, prefixes the title: for example, time "09:30" and title "Call"
        // give "09:30 Call".
        var text = $"{(K("time").Length > 0 ? K("time") + " " : "")}{K("title")}";
        var content = Box.New(Orientation.Vertical, 0);
        var head = Label.New(text);
        head.SetXalign(0);
        head.SetEllipsize(EllipsizeMode.End);
        // A width of one character lets the label shrink below its text width, so ellipsizing can
        // take effect in narrow month cells.
        head.SetWidthChars(1);
        // Block mode is used for the hour grid, where the entry has room to wrap instead of being
        // cut off.
        if (block)
        {
            head.SetWrap(true);
            head.SetEllipsize(EllipsizeMode.None);
        }
        if (kind == "task_done")
        {
            // Pango attribute string that applies strikethrough from index 0 to the end of the
            // text, marking a finished task.
            head.SetAttributes(AttrList.FromString("0 -1 strikethrough true"));
        }
        content.Append(head);
        // The sub line appears only on hour grid blocks. Month and all-day entries show it only in
        // the tooltip.
        if (block && K("sub").Length > 0)
        {
            var sub = Label.New(K("sub"));
            sub.SetXalign(0);
            sub.SetOpacity(0.8);
            sub.SetEllipsize(EllipsizeMode.End);
            sub.SetWidthChars(1);
            content.Append(sub);
        }
        var button = Button.New();
        button.SetChild(content);
        button.AddCssClass("ory-b-ev");
        button.AddCssClass($"ev-{kind}");
        button.SetTooltipText(text + (K("sub").Length > 0 ? $" · {K("sub")}" : ""));
        var url = K("url");
        // The url is read once, so the click handler uses the value the entry had when it was
        // built.
        button.OnClicked += (_, _) => OpenEntry(url);
        return button;
    }

    private Widget Month(Dictionary<string, List<System.Text.Json.Nodes.JsonObject>> byDay)
    {
        var grid = Grid.New();
        grid.SetColumnHomogeneous(true);
        grid.SetColumnSpacing(4);
        grid.SetRowSpacing(4);
        // WeekDays is indexed Monday first, as Week's (DayOfWeek + 6) % 7 mapping shows. Row 0
        // holds the weekday headings.
        var days = Tx.WeekDays;
        for (var column = 0; column < 7; column++)
        {
            var label = Ui.Label(days[column].ToUpper(CultureInfo.CurrentCulture), "ory-b-muted2");
            label.SetXalign(0.5f);
            grid.Attach(label, column, 0, 1, 1);
        }
        var lead = CalendarGrid.MonthLead(_day);
        var length = DateTime.DaysInMonth(_day.Year, _day.Month);
        // Rounds the leading blanks plus the month's days up to whole weeks. For example, lead 3
        // and 31 days give (3 + 31 + 6) / 7 = 5 rows, or 35 cells.
        var rows = (lead + length + 6) / 7;
        var today = ActivityBText.Ymd(DateTime.Today);
        for (var cell = 0; cell < rows * 7; cell++)
        {
            // With lead 3, cells 0 to 2 give day numbers 0 or below and render as blank "off"
            // cells, and cell 3 is day 1. Cells past the month's length are blank too.
            var dayNumber = cell - lead + 1;
            Widget content;
            if (dayNumber < 1 || dayNumber > length)
            {
                var empty = Box.New(Orientation.Vertical, 0);
                empty.AddCssClass("ory-b-cal-d");
                empty.AddCssClass("off");
                content = empty;
            }
            else
            {
                var date = new DateTime(_day.Year, _day.Month, dayNumber);
                var ymd = ActivityBText.Ymd(date);
                var box = Box.New(Orientation.Vertical, 3);
                box.Append(Ui.Label(dayNumber.ToString(CultureInfo.InvariantCulture), "ory-b-cal-n"));
                var list = byDay.GetValueOrDefault(ymd) ?? [];
                // At most four entries fit in a day cell. The rest are counted in a "+n" label, so
                // seven entries show four plus "+3".
                foreach (var shown in list.Take(4)) box.Append(Entry(shown));
                if (list.Count > 4)
                {
                    box.Append(Ui.Label($"+{list.Count - 4}", "ory-b-ev-more"));
                }
                var button = Button.New();
                button.SetChild(box);
                button.AddCssClass("ory-b-cal-d");
                if (ymd == today) button.AddCssClass("today");
                button.SetTooltipText(ActivityBText.Dmy(date));
                // Clicking the day's free area opens the chooser for that date with no time. Entry
                // buttons inside handle their own clicks.
                button.OnClicked += (_, _) => Chooser(ymd);
                content = button;
            }
            // Row offset 1 leaves row 0 for the weekday headings.
            grid.Attach(content, cell % 7, 1 + cell / 7, 1, 1);
        }
        return grid;
    }

    private Widget Week(Dictionary<string, List<System.Text.Json.Nodes.JsonObject>> byDay, DateTime start, int cols)
    {
        // Column 0 is the label and hour axis. Row 0 holds day headers, row 1 the all-day band and
        // row 2 the hour grid.
        var g = Grid.New();
        g.AddCssClass("ory-b-cal-week");
        var days = Tx.WeekDays;
        void Cell(Widget w, int col, int row, bool left = true)
        {
            w.AddCssClass("ory-b-cal-cell");
            if (left) w.AddCssClass("l");
            // Only the day columns expand, so the axis column stays at its 52 pixel request and
            // the days share the rest.
            if (col > 0) w.SetHexpand(true);
            g.Attach(w, col, row, 1, 1);
        }
        var today = ActivityBText.Ymd(DateTime.Today);
        // the all-day band: the all-day entries and an empty add button per day
        Cell(Box.New(Orientation.Vertical, 0), 0, 0, left: false);
        var allDay = Ui.Label(Tx.W("crm_all_day"), "ory-b-cal-h");
        allDay.SetWrap(true);
        allDay.SetXalign(0.5f);
        allDay.SetSizeRequest(52, -1);
        Cell(allDay, 0, 1, left: false);
        // hour axis — seven to nine is what CalendarGrid.Place lays entries out against
        var axis = Box.New(Orientation.Vertical, 0);
        // Fourteen rows, 07:00 to 20:00, for a total of 14 × 44 = 616 pixels. The same loop bounds
        // are used for each day's slots below.
        for (var hour = 7; hour < 21; hour++)
        {
            var label = Ui.Label($"{hour:00}:00", "ory-b-cal-hl");
            label.SetXalign(1);
            label.SetValign(Align.Start);
            label.SetSizeRequest(52, HourHeight);
            axis.Append(label);
        }
        Cell(axis, 0, 2, left: false);
        for (var col = 0; col < cols; col++)
        {
            var date = start.AddDays(col);
            var dayKey = ActivityBText.Ymd(date);
            // the column header: weekday over day number, coloured when it is today
            var head = Box.New(Orientation.Vertical, 0);
            // Maps DayOfWeek (Sunday = 0) onto the Monday-first WeekDays list: Sunday becomes 6
            // and Monday becomes 0.
            var label = Ui.Label(days[(((int)date.DayOfWeek) + 6) % 7], "ory-b-muted2");
            label.SetXalign(0.5f);
            head.Append(label);
            var number = Ui.Label(date.Day.ToString(CultureInfo.InvariantCulture),
                dayKey == today ? "ory-b-cal-today" : "ory-b-cal-n");
            number.SetXalign(0.5f);
            head.Append(number);
            Cell(head, col + 1, 0);
            var list = byDay.GetValueOrDefault(dayKey) ?? [];
            var timed = Box.New(Orientation.Vertical, 2);
            foreach (var entry in list)
            {
                // Despite the box's name, entries with a time are skipped here, so only untimed
                // entries land in the all-day band.
                if (ActivityBData.Str(entry, "time").Length > 0) continue;
                timed.Append(Entry(entry));
            }
            var edit = Button.New();
            edit.SetChild(timed);
            edit.AddCssClass("ory-b-cal-slot");
            edit.SetTooltipText($"{Tx.W("crm_all_day")} {ActivityBText.Dmy(date)}");
            edit.OnClicked += (_, _) => Chooser(dayKey);
            Cell(edit, col + 1, 1);
            var hours = Box.New(Orientation.Vertical, 0);
            for (var hour = 7; hour < 21; hour++)
            {
                var hm = $"{hour:00}:00";
                var slot = Button.New();
                slot.AddCssClass("ory-b-cal-slot");
                slot.AddCssClass("hour");
                slot.SetSizeRequest(-1, HourHeight);
                slot.SetTooltipText($"{ActivityBText.Dmy(date)} {hm}");
                // Each hour slot opens the chooser with both the date and a whole hour such as
                // "14:00".
                slot.OnClicked += (_, _) => Chooser(dayKey, hm);
                hours.Append(slot);
            }
            var overlay = Overlay.New();
            overlay.SetChild(hours);
            foreach (var entry in list)
            {
                // Entries without a duration count as 30 minutes. If Place returns null, the entry
                // gets no block on the grid.
                var place = CalendarGrid.Place(ActivityBData.Str(entry, "time"),
                    ActivityBData.Int(entry, "minutes") ?? 30);
                if (place is not var (minutes, length)) continue;
                var block = Entry(entry, block: true);
                block.SetValign(Align.Start);
                block.SetHalign(Align.Fill);
                block.SetMarginStart(2);
                block.SetMarginEnd(2);
                // Converts Place's minute offset to pixels. For example, 90 minutes gives 90 × 44
                // / 60 = 66 pixels from the top of the hour column.
                block.SetMarginTop((int)(minutes * (double)HourHeight / 60));
                // Height is proportional to duration but never below 22 pixels, so a 15 minute
                // entry (11 pixels) is drawn at 22.
                block.SetSizeRequest(-1, Math.Max(22, (int)(length * (double)HourHeight / 60)));
                overlay.AddOverlay(block);
            }
            Cell(overlay, col + 1, 2);
        }
        var card = Box.New(Orientation.Vertical, 0);
        card.AddCssClass("ory-b-card");
        card.AddCssClass("flush");
        card.Append(g);
        return card;
    }

    private void Chooser(string ymd, string? hm = null)
    {
        var (scroller, page) = ActivityBUi.Page();
        ActivityBUi.Show(_holder, scroller);
        page.Append(ActivityBUi.Head("\uF133", Tx.W("crm_new_event"),
            $"{ActivityBText.DmyFromYmd(ymd)}{(hm is { Length: > 0 } ? " " + hm : "")}",
            ActivityBUi.Btn(Tx.W("crm_back"), "\uF060", "ghost", ShowCalendar) is { } back ? [back] : []));
        // The date and optional time are passed on as the query of the target page's "new" route.
        // Open reads the same date and time keys for its own "new" route.
        var q = "?date=" + ymd + (hm is { Length: > 0 } ? "&time=" + hm : "");
        var grid = Box.New(Orientation.Horizontal, 12);
        grid.SetHomogeneous(true);
        // Four fixed options, each pairing an icon, a title, a hint and the route it opens.
        // Meetings go to "reunioes" and the rest to "activity".
        var options = new (string Icon, string Title, string Body, System.Action Go)[]
        {
            ("\uF590", Tx.W("crm_add_meeting"), Tx.W("crm_choose_meeting"),
             () => _openPage("reunioes", "/reunioes/new" + q)),
            ("\uF274", Tx.W("crm_add_booking"), Tx.W("crm_choose_booking"),
             () => _openPage("activity", "/activity/agenda/bookings/new" + q)),
            ("\uF0AE", Tx.W("crm_add_task"), Tx.W("crm_choose_task"),
             () => _openPage("activity", "/activity/tasks/new" + q)),
            ("\uF4FD", Tx.W("crm_add_event"), Tx.W("crm_choose_event"),
             () => _openPage("activity", "/activity/agenda/events/new" + q)),
        };
        foreach (var (icon, title, body, go) in options)
        {
            var card = Box.New(Orientation.Vertical, 6);
            var glyph = Ui.Fa(icon, 24);
            glyph.AddCssClass("ory-b-cyan");
            glyph.SetHalign(Align.Center);
            card.Append(glyph);
            var heading = Ui.Label(title, "ory-b-h3", true);
            heading.SetXalign(0.5f);
            heading.SetJustify(Justification.Center);
            card.Append(heading);
            var explain = Ui.Label(body, "ory-b-muted", true);
            explain.SetXalign(0.5f);
            explain.SetJustify(Justification.Center);
            card.Append(explain);
            var button = Button.New();
            button.SetChild(card);
            button.AddCssClass("ory-b-choose");
            // The chooser does not create anything itself; it only navigates to the chosen page's
            // add route.
            button.OnClicked += (_, _) => go();
            grid.Append(button);
        }
        page.Append(grid);
    }
}
