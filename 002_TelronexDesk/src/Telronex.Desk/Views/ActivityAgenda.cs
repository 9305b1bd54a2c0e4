/*
 * Routes a path string either to a record sheet or to one of the list pages (agenda, bookings,
 * events, services, availability), rebuilding the content inside one holder box each time. Open
 * parses the route, shows an ActivityBSheet when a bookings, events or services path carries an
 * id, and otherwise builds a list page through Start. Each list page then defines a local Reload
 * that fetches one page from _data and redraws its filter chips, table rows and pager. The filter
 * fields persist between opens, while Open resets _page and _q.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Adw;
using Gdk;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Crm;

namespace Telronex.Desk.Views;

/// <summary>
/// The booking list surfaces: agenda (all activities), bookings, events,
/// services and availability, each row opening the matching record sheet.
/// </summary>
internal sealed class ActivityAgenda : IActivitySection
{
    /// <summary>
    /// Root widget handed out by Widget; the holder sits inside it so toasts raised by any page or
    /// sheet float above the current content.
    /// </summary>
    private readonly ToastOverlay _toasts = ToastOverlay.New();
    private readonly Box _holder = ActivityBUi.Holder();
    /// <summary>
    /// One data client is shared by every list page and is passed on to the sheets, so all of them
    /// talk to the same API instance.
    /// </summary>
    private readonly ActivityBData _data = new(Services.Api, TelronexApp.Lang);
    private readonly Action<string, string> _openPage;
    private readonly ActivityBSheets _sheets;
    /// <summary>
    /// Pager position, 1-based; it goes back to 1 on each Open and whenever a search, chip or
    /// period filter changes.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// _kind filters the agenda, while _status and _period filter bookings; Open never resets them,
    /// so a chosen filter is still applied when the user returns to that tab.
    /// </summary>
    private string _q = "", _kind = "", _status = "", _period = "";
    /// <summary>
    /// Events filter; Open never resets it, so the events list starts on upcoming until a chip
    /// changes it.
    /// </summary>
    private string _when = "upcoming";

    public ActivityAgenda(Action<string, string> openPage)
    {
        _openPage = openPage;
        // Sheets are built after _openPage is set and share this page's data client.
        _sheets = new ActivityBSheets(Tx, _data);
        _toasts.SetChild(_holder);
    }

    public Widget Widget => _toasts;
    private static ActivityBText Tx => ActivityBUi.Words;

    // ── Routing ────────────────────────────────────────────────────────────

    public void Open(string rest)
    {
        // When Guard returns true, nothing is shown now; Guard receives a callback that replays
        // this same Open call with the same route.
        if (ActivityAvailability.Guard(_toasts, () => Open(rest))) return;
        var (path, id, q) = ActivityBUi.Route(rest);
        if ((path == "bookings" || path == "events" || path == "services") && id.Length > 0)
        {
            // "new" maps to 0, a numeric id to itself, and anything unparsable to -1. Example:
            // "bookings/abc" gives -1, fails the check below and falls through to the bookings
            // list; "bookings/-5" likewise ends on the list.
            long nid = id == "new" ? 0 : (long.TryParse(id, out var n) ? n : -1);
            if (nid >= 0)
            {
                // Absent query keys reach For as null, so a sheet opened without date, time or
                // lead gets only what For supplies.
                var def = _sheets.For(path, q.GetValueOrDefault("date"), q.GetValueOrDefault("time"), q.GetValueOrDefault("lead"));
                // Sheet callbacks: back to this list, open a child route under the same path, the
                // outer page opener, edit mode only for edit=1, and a jump to the agenda.
                ActivityBUi.Show(_holder, new ActivityBSheet(_toasts, _data, _sheets, def, nid,
                    () => Open(path), child => Open($"{path}/{child}"), _openPage,
                    q.GetValueOrDefault("edit") == "1", () => Open("")).Widget);
                return;
            }
        }
        // Every list open starts on page 1 with no search text; the filter fields above are kept.
        _page = 1; _q = "";
        switch (path)
        {
            case "bookings": ShowBookings(); break;
            case "events": ShowEvents(); break;
            case "services": ShowServices(); break;
            case "availability":
                ActivityBUi.Show(_holder, new ActivityAvailability(_toasts, _openPage, Tabs("availability")).Widget);
                break;
            // Both the empty path and any unknown path land on the agenda.
            default: ShowUpcoming(); break;
        }
    }

    /// <summary>In-page tab chips: one active tab.</summary>
    private Gtk.Widget Tabs(string active)
    {
        // Services has no tab here; the empty key is the agenda, and each chip re-enters Open,
        // which rebuilds the whole page.
        var row = ActivityBUi.Chips();
        (string key, string label)[] tabs =
        {
            ("", Tx.W("crm_ag_upcoming")), ("bookings", Tx.W("crm_bookings")),
            ("events", Tx.W("crm_events")), ("availability", Tx.W("act.avail.tab")),
        };
        foreach (var (key, label) in tabs)
            row.Append(ActivityBUi.Chip(label, key == active, () => Open(key)));
        return row;
    }

    /// <summary>Page shell: the caller's header, tabs, search, then the list
    /// slots. Returns (page, chips, foot).</summary>
    private (Box page, Box chips, Box foot) Start(Widget head, string? tabs, Widget? search)
    {
        // Showing the scroll right away replaces whatever page or sheet the holder held before,
        // even though the page is still empty.
        var (scroll, page) = ActivityBUi.Page();
        ActivityBUi.Show(_holder, scroll);
        page.Append(head);
        if (tabs != null) page.Append(Tabs(tabs));
        // The chip slot is attached only when a search widget is given; the foot slot is returned
        // detached, and each caller appends it after its table.
        var chips = ActivityBUi.Slot();
        if (search != null)
        {
            var line = Box.New(Orientation.Vertical, 10);
            line.Append(search);
            line.Append(chips);
            page.Append(line);
        }
        return (page, chips, ActivityBUi.Slot());
    }

    // ── Agenda ─────────────────────────────────────────────────────────────

    private void ShowUpcoming()
    {
        var table = new ActivityBUi.Table([Tx.W("crm_f_when"), Tx.W("crm_f_what"), Tx.W(""), Tx.W("crm_ag_type"), Tx.W("crm_col_status")],
            [1.2, 2.2, 1.6, 0.8, 0.9]);
        // The agenda views receive Open as their navigation callback, so anything they open goes
        // through the same routing.
        var views = new AgendaViews(_toasts, Open);
        var head = ActivityBUi.Head("\uF274", Tx.W("crm_agenda"), Tx.W("crm_agenda_sub"),
                AgendaViews.AvailBtn(Open), AgendaViews.AddMenu(Open));
        // Assigned up front so the search lambda, which is created inside the Start call before
        // chips and foot get their values, can capture Reload, which reads both;
        // definite-assignment rules would reject it otherwise.
        Box chips = null!, foot = null!;
        (var page, chips, foot) = Start(head,
            "", ActivityBUi.Search(Tx.W("crm_ag_search"), q => { _q = q; _page = 1; _ = Reload(); }));
        var banner = ActivityBUi.Slot();
        // Start appended head and then the tabs, so the node after head is the tab row and the
        // banner lands between the tabs and the search line.
        page.InsertChildAfter(banner, head.GetNextSibling()); // under the tabs
        page.Append(views.Bar);
        page.Append(views.Box);
        page.Append(table.Root);
        page.Append(foot);
        // Switching views restarts paging before the reload.
        views.Reload = () => { _page = 1; _ = Reload(); };
        _ = views.BannerAsync(banner);

        // Facet counts are read by key from "counts"; a missing object or key shows 0. Example:
        // counts {"booking":3} renders "All · 0" and the client chip with 3.
        void DrawChips(JsonObject bd)
        {
            var c = bd["counts"] as JsonObject;
            var row = ActivityBUi.Chips();
            (string v, string label, string key)[] facets =
                { ("", Tx.W("crm_all"), "all"), ("booking", Tx.W("crm_ag_client"), "booking"), ("event", Tx.W("crm_ag_personal"), "event") };
            foreach (var (v, label, key) in facets)
                row.Append(ActivityBUi.Chip(label + " · " + (ActivityBData.Int(c, key) ?? 0), _kind == v,
                    () => { _kind = v; _page = 1; _ = Reload(); }));
            ActivityBUi.Put(chips, row);
        }

        async Task Reload()
        {
            // Only the list view uses the table and pager; the board view hides them, loads its
            // own content and skips paging, and a null board leaves the old chips in place.
            table.Root.SetVisible(views.IsList);
            foot.SetVisible(views.IsList);
            if (!views.IsList)
            {
                var board = await views.LoadAsync(_kind, _q);
                if (board != null) DrawChips(board);
                return;
            }
            try
            {
                var d = await _data.AgendaAsync(_page, _kind, _q);
                DrawChips(d);
                table.Clear();
                var items = ActivityBData.Objects(d["items"]);
                foreach (var x in items)
                {
                    string Str(string k) => ActivityBData.Str(x, k);
                    // Any kind other than "booking" is shown as personal and labelled with the
                    // event statuses.
                    bool booking = Str("kind") == "booking";
                    var st = Str("status");
                    var u = Str("url");
                    // A row click feeds the item's url back into Open, so the server's url has to
                    // be a route Open understands.
                    table.Add(() => Open(u),
                        ActivityBUi.Cell(ActivityBText.DmyFromYmd(Str("date"))
                            + (Str("time").Length > 0 ? " " + Str("time") : ""), "t"),
                        ActivityBUi.Cell(Str("title"), "b"),
                        ActivityBUi.Cell(Str("who"), "m"),
                        ActivityBUi.Tag(booking ? Tx.W("crm_ag_client") : Tx.W("crm_ag_personal"),
                            booking ? "ok" : "info"),
                        ActivityBUi.Tag(ActivityBText.Label(booking ? Tx.BookingStatus : Tx.EventStatus, st),
                            ActivityBText.Tone(st)));
                }
                // An empty page shows the coach placeholder in the table instead of rows.
                if (items.Count == 0) table.Empty(ActivityAUi.Coach("agenda", _openPage));
                // A missing total counts as 0 and missing pages as 1; picking a page stores it and
                // reloads.
                ActivityBUi.Put(foot, ActivityBUi.Foot(ActivityBData.Int(d, "total") ?? 0, _page, ActivityBData.Int(d, "pages") ?? 1, p => { _page = p; _ = Reload(); }));
            }
            catch (ApiException e) { ActivityBUi.Failed(_toasts, e); }
        }
        _ = Reload();
    }

    // ── Bookings ───────────────────────────────────────────────────────────

    private void ShowBookings()
    {
        // RowSelect needs its reload callback before the local Reload is assigned to this variable
        // below; until then the callback only returns a completed task.
        Func<Task>? reload = null;
        var sel = new RowSelect(_toasts, _data, "bookings", () => reload?.Invoke() ?? Task.CompletedTask, Open);
        // Ten columns: select-all checkbox, eight text headers and an actions header, matching the
        // ten weights on the next line.
        var cols = new List<Widget>(); cols.Add(sel.All); cols.AddRange(new[] { Tx.W("crm_f_client"), Tx.W("crm_f_phone"), Tx.W("crm_f_date"), Tx.W("crm_f_time"), Tx.W("crm_f_service"), Tx.W("crm_col_status"), Tx.W("crm_f_amount"), Tx.W("crm_col_channel") }.Select(ActivityBUi.HeadCell)); cols.Add(RowSelect.ActionsHead());
        var table = new ActivityBUi.Table(cols.ToArray(), [0.5, 1.4, 1.2, .9, .9, 1.3, .9, .9, .8, 1.4]);
        Box chips = null!, foot = null!;
        (var page, chips, foot) = Start(
            ActivityBUi.Head("\uF274", Tx.W("crm_bookings"), Tx.W("crm_bookings_hint"),
                ActivityBUi.Btn(Tx.W("crm_services"), "\uF02C", "ghost", () => Open("services"), emphasis: false),
                ActivityBUi.Combo(Tx.Period, _period, v => { _period = v; _page = 1; _ = Reload(); }, Tx.W("crm_period_all")),
                ActivityBUi.Btn("CSV", "\uF6DD", "ghost", () => ActivityBUi.ExportAsync(_toasts, _data, "bookings"), emphasis: false),
                ActivityBUi.AddBtn(Tx.W("crm_add_booking"), () => Open("bookings/new"))),
            "bookings",
            ActivityBUi.Search(Tx.W("crm_search_bookings"), q => { _q = q; _page = 1; _ = Reload(); }));
        page.Append(sel.Bar);
        page.Append(table.Root);
        page.Append(foot);

        async Task Reload()
        {
            try
            {
                var d = await _data.BookingsAsync(_page, _period, _q, _status);
                var c = d["counts"] as JsonObject;
                var row = ActivityBUi.Chips();
                // The all and upcoming chips carry no count; each status chip from BookingStatus
                // shows the count stored under its own key.
                row.Append(ActivityBUi.Chip(Tx.W("crm_all"), _status == "", () => { _status = ""; _page = 1; _ = Reload(); }));
                row.Append(ActivityBUi.Chip(Tx.W("crm_upcoming_short"), _status == "upcoming",
                    () => { _status = "upcoming"; _page = 1; _ = Reload(); }));
                foreach (var (k, label) in Tx.BookingStatus)
                    row.Append(ActivityBUi.Chip(label + " · " + (ActivityBData.Int(c, k) ?? 0), _status == k,
                        () => { _status = k; _page = 1; _ = Reload(); }));
                ActivityBUi.Put(chips, row);
                table.Clear();
                // Selection is cleared before rows are rebuilt, and Changed runs after them so the
                // selection bar matches the new rows.
                sel.Clear();
                var items = ActivityBData.Objects(d["items"]);
                foreach (var x in items)
                {
                    string Str(string k) => ActivityBData.Str(x, k);
                    long id = ActivityBData.Long(x, "id") ?? 0;
                    double price = ActivityBData.Num(x, "price") ?? 0;
                    // Falls back to the phone number when the client name is empty, and this text
                    // is also the label the selection and row actions use.
                    var who = Str("client_name").Length > 0 ? Str("client_name") : Str("phone");
                    // The table gets no click handler; RowSelect.Row carries the open action so
                    // the checkbox and action cells can be kept separate from it.
                    table.Add(null, RowSelect.Row(() => Open($"bookings/{id}"),
                        sel.Check(id, who),
                        ActivityBUi.Cell(who, "b"),
                        ActivityBUi.Cell(Str("phone"), "m"),
                        ActivityBUi.Cell(ActivityBText.DmyFromYmd(Str("date")) is { Length: > 0 } dd ? dd : Str("data_str"), "t"),
                        ActivityBUi.Cell(Str("time") + (Str("duration").Length > 0 ? $" ({Str("duration")})" : ""), "t"),
                        ActivityBUi.Cell(Str("service"), "m"),
                        ActivityBUi.Tag(ActivityBText.Label(Tx.BookingStatus, Str("status")), ActivityBText.Tone(Str("status"))),
                        ActivityBUi.Cell(price != 0 ? Tx.Money(price, Str("currency")) : "", "m"),
                        ActivityBUi.Cell(Tx.Channel(Str("channel")), "m"),
                        sel.Actions(id, who)));
                }
                sel.Changed();
                if (items.Count == 0) table.Empty(ActivityAUi.Coach("bookings", _openPage));
                ActivityBUi.Put(foot, ActivityBUi.Foot(ActivityBData.Int(d, "total") ?? 0, _page, ActivityBData.Int(d, "pages") ?? 1, p => { _page = p; _ = Reload(); }));
            }
            catch (ApiException e) { ActivityBUi.Failed(_toasts, e); }
        }
        // Wiring the delegate before the first load lets bulk actions from RowSelect refresh this
        // list.
        reload = Reload;
        _ = Reload();
    }

    // ── Events ─────────────────────────────────────────────────────────────

    private void ShowEvents()
    {
        Func<Task>? reload = null;
        var sel = new RowSelect(_toasts, _data, "events", () => reload?.Invoke() ?? Task.CompletedTask, Open);
        // Eight columns: checkbox, six headers and the actions header, matching the eight weights.
        var cols = new List<Widget> { sel.All };
        cols.AddRange(new[] { Tx.W("crm_f_title"), Tx.W("crm_f_date"), Tx.W("crm_f_duration"), Tx.W("crm_f_category"), Tx.W("crm_f_location"), Tx.W("crm_col_status") }.Select(ActivityBUi.HeadCell));
        cols.Add(RowSelect.ActionsHead());
        var table = new ActivityBUi.Table(cols.ToArray(), [0.5, 2.2, 1.1, .8, 1, 1.2, .9, 1.4]);
        Box chips = null!, foot = null!;
        (var page, chips, foot) = Start(
            ActivityBUi.Head("\uF4FD", Tx.W("crm_events"), Tx.W("crm_events_sub"),
                ActivityBUi.Btn("CSV", "\uF6DD", "ghost", () => ActivityBUi.ExportAsync(_toasts, _data, "events"), emphasis: false),
                ActivityBUi.AddBtn(Tx.W("crm_add_event"), () => Open("events/new"))),
            "events",
            ActivityBUi.Search(Tx.W("crm_search_events"), q => { _q = q; _page = 1; _ = Reload(); }));
        page.Append(sel.Bar);
        page.Append(table.Root);
        page.Append(foot);

        async Task Reload()
        {
            try
            {
                var d = await _data.EventsAsync(_page, _when, _q);
                var c = d["counts"] as JsonObject;
                var row = ActivityBUi.Chips();
                // Chip values double as the keys in "counts" and as the _when filter sent to
                // EventsAsync.
                foreach (var (v, label) in new[] { ("upcoming", Tx.W("crm_ev_upcoming")), ("past", Tx.W("crm_ev_past")), ("all", Tx.W("crm_all")) })
                    row.Append(ActivityBUi.Chip(label + " · " + (ActivityBData.Int(c, v) ?? 0), _when == v,
                        () => { _when = v; _page = 1; _ = Reload(); }));
                ActivityBUi.Put(chips, row);
                table.Clear();
                sel.Clear();
                var items = ActivityBData.Objects(d["items"]);
                foreach (var x in items)
                {
                    string Str(string k) => ActivityBData.Str(x, k);
                    long id = ActivityBData.Long(x, "id") ?? 0;
                    var notes = Str("notes");
                    table.Add(null, RowSelect.Row(() => Open($"events/{id}"),
                        sel.Check(id, Str("title")),
                        ActivityBUi.Cell2(Str("title"), notes.Length > 90 ? notes[..90] : notes),
                        ActivityBUi.Cell(ActivityBText.DateTimeText(Str("start")), "m"),
                        ActivityBUi.Cell(Str("minutes") is { Length: > 0 } m && m != "0" ? m + " min" : "", "m"),
                        ActivityBUi.Cell(Str("category"), "m"),
                        ActivityBUi.Cell(Str("location"), "m"),
                        ActivityBUi.Tag(ActivityBText.Label(Tx.EventStatus, Str("status")), ActivityBText.Tone(Str("status"))),
                        sel.Actions(id, Str("title"))));
                }
                sel.Changed();
                if (items.Count == 0) table.Empty(ActivityAUi.Coach("events", _openPage));
                ActivityBUi.Put(foot, ActivityBUi.Foot(ActivityBData.Int(d, "total") ?? 0, _page, ActivityBData.Int(d, "pages") ?? 1, p => { _page = p; _ = Reload(); }));
            }
            catch (ApiException e) { ActivityBUi.Failed(_toasts, e); }
        }
        reload = Reload;
        _ = Reload();
    }

    // ── Services ───────────────────────────────────────────────────────────

    private void ShowServices()
    {
        var table = new ActivityBUi.Table([Tx.W("crm_f_name"), Tx.W("crm_f_category"), Tx.W("crm_f_duration"), Tx.W("crm_f_price"), Tx.W("crm_col_status")],
            [2.4, 1.1, .8, .9, .8]);
        // No tabs and no search, so the chip slot is never attached and is discarded.
        var (page, _, foot) = Start(
            ActivityBUi.Head("\uF02C", Tx.W("crm_services"), Tx.W("crm_services_sub"),
                ActivityBUi.Btn(Tx.W("crm_bookings"), "\uF060", "ghost", () => Open("bookings"), emphasis: false),
                ActivityBUi.Btn("CSV", "\uF6DD", "ghost", () => ActivityBUi.ExportAsync(_toasts, _data, "services"), emphasis: false),
                ActivityBUi.AddBtn(Tx.W("crm_add_service"), () => Open("services/new"))),
            null, null);
        page.Append(table.Root);
        page.Append(foot);
        // Calling the local function before its declaration is valid; table and foot are already
        // assigned at this point.
        _ = Reload();

        async Task Reload()
        {
            try
            {
                // Services come back as one unpaged list, so no page or filter is sent.
                var d = ActivityBData.Objects((await _data.ServicesAsync())["items"]);
                table.Clear();
                foreach (var x in d)
                {
                    string Str(string k) => ActivityBData.Str(x, k);
                    long id = ActivityBData.Long(x, "id") ?? 0;
                    // The active flag picks both the tag text and its tone: ok when active, warn
                    // when not.
                    bool active = ActivityBData.Bool(x, "active");
                    table.Add(() => Open($"services/{id}"),
                        ActivityBUi.Cell2(Str("name"), Str("description")),
                        ActivityBUi.Cell(Str("category"), "m"),
                        ActivityBUi.Cell(Str("duration_min") + " min", "t"),
                        ActivityBUi.Cell(Tx.Money(ActivityBData.Num(x, "price") ?? 0, Str("currency")), "t"),
                        ActivityBUi.Tag(active ? Tx.W("crm_active") : Tx.W("crm_inactive"), active ? "ok" : "warn"));
                }
                if (d.Count == 0) table.Empty(ActivityAUi.Coach("services", _openPage));
                // Pager is fixed at page 1 of 1 showing the item count, and its page callback does
                // nothing.
                ActivityBUi.Put(foot, ActivityBUi.Foot(d.Count, 1, 1, _ => { }));
            }
            catch (ApiException e) { ActivityBUi.Failed(_toasts, e); }
        }
    }
}
