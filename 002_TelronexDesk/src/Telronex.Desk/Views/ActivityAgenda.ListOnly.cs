/*
 * Shows the Activity area inside one toast overlay. Open parses a route string and either builds a
 * record sheet for a booking, event or service id, or rebuilds one of the list pages (agenda,
 * bookings, events, services, availability) in the holder box. Each list page builds its heading
 * and table and lays them out through Start. It then defines a local Load that fetches data from
 * ActivityBData, rebuilds the filter chips from the response counts, refills the rows and replaces
 * the pager. Chips, search, pager and row clicks all write the shared filter fields and call Load
 * or Open again, so paging and filter state lives in this instance rather than in the route.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Telronex.Core.Api;
using Telronex.Core.Crm;

namespace Telronex.Desk.Views;

/// <summary>
/// The expanded Activity section.
/// One dispatcher owns the main slot; every action reloads in place, so the
/// shell's navigation state never changes.
/// </summary>
internal sealed class ActivityAgenda : IActivitySection
{
    /// <summary>
    /// Read through the property on each use, so it returns whatever ActivityBUi.Words holds at
    /// that moment.
    /// </summary>
    static ActivityBText Tx { get { return ActivityBUi.Words; } }

    /// <summary>
    /// Outermost widget handed to the shell through Widget; the constructor puts _holder inside it,
    /// and it is also passed to sheets, the availability page, CSV exports and ActivityBUi.Failed.
    /// </summary>
    readonly Adw.ToastOverlay _toasts = Adw.ToastOverlay.New();
    /// <summary>
    /// The box that ActivityBUi.Show receives for every list page and sheet.
    /// </summary>
    readonly Gtk.Box _holder = ActivityBUi.Holder();
    readonly ActivityBData _data = new ActivityBData(Services.Api, TelronexApp.Lang);
    /// <summary>
    /// Callback from the owner taking two strings; it is only forwarded to sheets and the
    /// availability page and never called here.
    /// </summary>
    readonly System.Action<string, string> _openPage;
    readonly ActivityBSheets _sheets;

    public Gtk.Widget Widget { get { return _toasts; } }

    /// <summary>
    /// List state shared by all pages. Open resets _page and _q on each list navigation, but _kind,
    /// _status, _period and _when keep their values, so going back to bookings reuses the last
    /// status chip. _when starts at "upcoming", the first events chip.
    /// </summary>
    int _page = 1;
    string _q = "", _kind = "", _status = "", _period = "", _when = "upcoming";

    public ActivityAgenda(System.Action<string, string> openPage)
    {
        _openPage = openPage;
        // Sheet definitions use the same text source and data client as the lists.
        _sheets = new ActivityBSheets(Tx, _data);
        _toasts.SetChild(_holder);
    }

    public void Open(string rest)
    {
        var route = ActivityBUi.Route(rest);
        string page = route.Item1, id = route.Item2;
        var query = route.Item3;
        // A trailing id opens a record. Tab pages have none; "new" / a number do.
        if ((page == "bookings" || page == "events" || page == "services") && id.Length > 0)
        {
            // Maps the id: "new" becomes 0 for a blank record, digits parse to that number, and
            // anything else becomes -1 and falls through to the list below. For example
            // "bookings/42" opens record 42, while "bookings/abc" shows the bookings list.
            long rid = id == "new" ? 0 : (long.TryParse(id, out var p) ? p : -1);
            if (rid >= 0)
            {
                // Optional date, time and lead query values feed the sheet definition; an absent
                // key gives the default value.
                var def = _sheets.For(page, query.GetValueOrDefault("date"), query.GetValueOrDefault("time"), query.GetValueOrDefault("lead"));
                // The sheet gets two navigation callbacks: one returns to this page's list, the
                // other reopens the route with the id it is given, so 17 on events opens
                // "events/17".
                ActivityBUi.Show(_holder, new ActivityBSheet(_toasts, _data, _sheets, def, rid,
                    () => Open(page),
                    nid => Open(page + "/" + nid),
                    _openPage).Widget);
                return;
            }
        }
        // Reached on every list navigation, including ids that failed to parse; page number and
        // search text start fresh.
        _page = 1; _q = "";
        switch (page)
        {
            case "bookings": ShowBookings(); break;
            case "events": ShowEvents(); break;
            case "services": ShowServices(); break;
            // Availability is a separate view that receives the overlay, the owner's callback and
            // the tab row, in which no chip matches "availability" and so none is highlighted.
            case "availability": ActivityBUi.Show(_holder, new ActivityAvailability(_toasts, _openPage, Tabs("availability")).Widget); break;
            // Any other page, including the empty string used by the Upcoming tab, shows the
            // agenda.
            default: ShowUpcoming(); break;
        }
    }

    /// <summary>
    /// Each chip reopens its route through Open, and a chip is highlighted only when its value
    /// equals active. The agenda's value is the empty string, which Open's default case turns into
    /// the agenda.
    /// </summary>
    Gtk.Widget Tabs(string active)
    {
        var chips = ActivityBUi.Chips();
        var tabs = new (string v, string label)[]
        {
            ("", Tx.W("crm_ag_upcoming")), ("bookings", Tx.W("crm_bookings")), ("events", Tx.W("crm_events")),
        };
        foreach (var (v, label) in tabs)
            chips.Append(ActivityBUi.Chip(label, v == active, () => Open(v)));
        return chips;
    }

    /// Heading, tabs and the chip/foot slots every list page shares.
    (Gtk.Box box, Gtk.Box chips, Gtk.Box foot) Start(Gtk.Widget head, string? tabs, Gtk.Widget? search)
    {
        // Item1 goes into the holder and all content is appended to Item2. The chips slot is
        // attached only when a search widget is given; with a null search, as on services, it is
        // returned but never added to the layout. The foot slot is returned unattached so the
        // caller can append it after its table.
        var page = ActivityBUi.Page();
        ActivityBUi.Show(_holder, page.Item1);
        var b = page.Item2;
        b.Append(head);
        if (tabs != null) b.Append(Tabs(tabs));
        var chips = ActivityBUi.Slot();
        if (search != null)
        {
            var row = Gtk.Box.New(Gtk.Orientation.Vertical, 10);
            row.Append(search);
            row.Append(chips);
            b.Append(row);
        }
        return (b, chips, ActivityBUi.Slot());
    }

    // ---- Agenda --------------------------------------------------------

    void ShowUpcoming()
    {
        var table = new ActivityBUi.Table(
            new[] { Tx.W("crm_f_when"), Tx.W("crm_f_what"), Tx.W(""), Tx.W("crm_ag_type"), Tx.W("crm_col_status") },
            new[] { 1.2, 2.2, 1.6, 0.8, 0.9 });
        // Filled from Start's result below; Load first runs at the end of this method, after both
        // are assigned, so the null-forgiving reads inside it hold.
        Gtk.Box? chips = null, foot = null;
        var head = ActivityBUi.Head("\uF274", Tx.W("crm_agenda"), Tx.W("crm_agenda_sub"), new Gtk.Widget[]
        {
            AgendaViews.AvailBtn(Open),
            ActivityBUi.Btn(Tx.W("crm_add_booking"), "\uF274", "ghost", () => Open("bookings/new")),
            ActivityBUi.Btn(Tx.W("crm_add_event"), "\uF067", "primary", () => Open("events/new")),
        });
        (Gtk.Box box, Gtk.Box? chips, Gtk.Box? foot) bx = Start(head, "", ActivityBUi.Search(Tx.W("crm_ag_search"), q =>
        {
            // A new search goes back to page 1 before reloading; the task is discarded, so errors
            // surface only through Load's own catch.
            _q = q; _page = 1; _ = Load();
        }));
        chips = bx.chips; foot = bx.foot;
        bx.box.Append(table.Root);
        bx.box.Append(foot);

        // Local function capturing this page's table and slots; chip clicks and the pager call it
        // again, and each call rebuilds chips, rows and pager from one fresh response.
        async Task Load()
        {
            try
            {
                // Fetched before the table is touched, so if the call throws ApiException,
                // ActivityBUi.Failed shows it and the previous rows and chips stay as they were.
                var r = await _data.AgendaAsync(_page, _kind, _q);
                var counts = r["counts"] as JsonObject;
                var ch = ActivityBUi.Chips();
                var filters = new (string v, string label, string key)[]
                {
                    ("", Tx.W("crm_all"), "all"), ("booking", Tx.W("crm_ag_client"), "booking"),
                    ("event", Tx.W("crm_ag_personal"), "event"),
                };
                foreach (var (v, label, key) in filters)
                    ch.Append(ActivityBUi.Chip(label + " · " + (ActivityBData.Int(counts, key) ?? 0), _kind == v, () =>
                    {
                        _kind = v; _page = 1; _ = Load();
                    }));
                ActivityBUi.Put(chips!, ch);
                table.Clear();
                var items = ActivityBData.Objects(r["items"]);
                foreach (var x in items)
                {
                    var isBooking = ActivityBData.Str(x, "kind") == "booking";
                    var status = ActivityBData.Str(x, "status");
                    var url = ActivityBData.Str(x, "url");
                    // A row click passes the item's url from the response straight to Open, so it
                    // is routed like any other path.
                    table.Add(() => Open(url), ActivityBUi.Cell(WhenText(x), "t"), ActivityBUi.Cell(ActivityBData.Str(x, "title"), "b"),
                        ActivityBUi.Cell(ActivityBData.Str(x, "who"), "m"),
                        ActivityBUi.Tag(isBooking ? Tx.W("crm_ag_client") : Tx.W("crm_ag_personal"), isBooking ? "ok" : "info"),
                        ActivityBUi.Tag(ActivityBText.Label(isBooking ? Tx.BookingStatus : Tx.EventStatus, status), ActivityBText.Tone(status)));
                }
                if (items.Count == 0) table.Empty(Tx.W("crm_agenda_empty"));
                // Missing total and pages default to 0 and 1; the pager callback stores the chosen
                // page and reloads without touching the filters.
                ActivityBUi.Put(foot!, ActivityBUi.Foot(ActivityBData.Int(r, "total") ?? 0, _page, ActivityBData.Int(r, "pages") ?? 1, p =>
                {
                    _page = p; _ = Load();
                }));
            }
            catch (ApiException ex) { ActivityBUi.Failed(_toasts, ex); }
        }
        _ = Load();
    }

    // ---- Bookings ------------------------------------------------------

    void ShowBookings()
    {
        var table = new ActivityBUi.Table(
            new[] { Tx.W("crm_f_client"), Tx.W("crm_f_phone"), Tx.W("crm_f_date"), Tx.W("crm_f_time"),
                Tx.W("crm_f_service"), Tx.W("crm_col_status"), Tx.W("crm_f_amount"), Tx.W("crm_col_channel") },
            new[] { 1.4, 1.2, 0.9, 0.9, 1.3, 0.9, 0.9, 0.8 });
        Gtk.Box? chips = null, foot = null;
        // The period combo writes _period and reloads from page 1, like the search box.
        var head = ActivityBUi.Head("\uF274", Tx.W("crm_bookings"), Tx.W("crm_bookings_hint"), new Gtk.Widget[]
        {
            ActivityBUi.Btn(Tx.W("crm_services"), "\uF02C", "ghost", () => Open("services")),
            ActivityBUi.Combo(Tx.Period, _period, v =>
            {
                _period = v; _page = 1; _ = Load();
            }, Tx.W("crm_period_all")),
            ActivityBUi.Btn("CSV", "\uF6DD", "ghost", () => ActivityBUi.ExportAsync(_toasts, _data, "bookings")),
            ActivityBUi.Btn(Tx.W("crm_add_booking"), "\uF067", "primary", () => Open("bookings/new")),
        });
        (Gtk.Box box, Gtk.Box? chips, Gtk.Box? foot) bx = Start(head, "bookings",
            ActivityBUi.Search(Tx.W("crm_search_bookings"), q => { _q = q; _page = 1; _ = Load(); }));
        chips = bx.chips; foot = bx.foot;
        bx.box.Append(table.Root);
        bx.box.Append(foot);

        async Task Load()
        {
            try
            {
                // Page, period, search and status are sent together, so every filter applies at
                // once.
                var r = await _data.BookingsAsync(_page, _period, _q, _status);
                var counts = r["counts"] as JsonObject;
                var ch = ActivityBUi.Chips();
                // The All and Upcoming chips carry no count; each status chip after them shows the
                // count stored under its own status key.
                ch.Append(ActivityBUi.Chip(Tx.W("crm_all"), _status == "", () =>
                {
                    _status = ""; _page = 1; _ = Load();
                }));
                ch.Append(ActivityBUi.Chip(Tx.W("crm_upcoming_short"), _status == "upcoming", () =>
                {
                    _status = "upcoming"; _page = 1; _ = Load();
                }));
                foreach (var (k, label) in Tx.BookingStatus)
                    ch.Append(ActivityBUi.Chip(label + " · " + (ActivityBData.Int(counts, k) ?? 0), _status == k, () =>
                    {
                        _status = k; _page = 1; _ = Load();
                    }));
                ActivityBUi.Put(chips!, ch);
                table.Clear();
                var items = ActivityBData.Objects(r["items"]);
                foreach (var x in items)
                {
                    long id = ActivityBData.Long(x, "id") ?? 0;
                    double amount = ActivityBData.Num(x, "price") ?? 0;
                    // Cells fall back where data is thin. The client name falls back to the phone,
                    // and a date that DmyFromYmd returns empty falls back to data_str. Duration is
                    // added in brackets only when present, so time "10:00" with duration "45 min"
                    // gives "10:00 (45 min)". A missing or zero price leaves the amount blank.
                    table.Add(() => Open("bookings/" + id),
                        ActivityBUi.Cell(ActivityBData.Str(x, "client_name").Length > 0 ? ActivityBData.Str(x, "client_name") : ActivityBData.Str(x, "phone"), "b"),
                        ActivityBUi.Cell(ActivityBData.Str(x, "phone"), "m"),
                        ActivityBUi.Cell(ActivityBText.DmyFromYmd(ActivityBData.Str(x, "date")) is { Length: > 0 } dd ? dd : ActivityBData.Str(x, "data_str"), "t"),
                        ActivityBUi.Cell(ActivityBData.Str(x, "time") + (ActivityBData.Str(x, "duration").Length > 0 ? " (" + ActivityBData.Str(x, "duration") + ")" : ""), "t"),
                        ActivityBUi.Cell(ActivityBData.Str(x, "service"), "m"),
                        ActivityBUi.Tag(ActivityBText.Label(Tx.BookingStatus, ActivityBData.Str(x, "status")), ActivityBText.Tone(ActivityBData.Str(x, "status"))),
                        ActivityBUi.Cell(amount != 0 ? Tx.Money(amount, ActivityBData.Str(x, "currency")) : "", "m"),
                        ActivityBUi.Cell(Tx.Channel(ActivityBData.Str(x, "channel")), "m"));
                }
                if (items.Count == 0) table.Empty(Tx.W("crm_bookings_empty"));
                ActivityBUi.Put(foot!, ActivityBUi.Foot(ActivityBData.Int(r, "total") ?? 0, _page, ActivityBData.Int(r, "pages") ?? 1, p =>
                {
                    _page = p; _ = Load();
                }));
            }
            catch (ApiException ex) { ActivityBUi.Failed(_toasts, ex); }
        }
        _ = Load();
    }

    // ---- Events --------------------------------------------------------

    void ShowEvents()
    {
        var table = new ActivityBUi.Table(
            new[] { Tx.W("crm_f_title"), Tx.W("crm_f_date"), Tx.W("crm_f_duration"), Tx.W("crm_f_category"),
                Tx.W("crm_f_location"), Tx.W("crm_col_status") },
            new[] { 2.2, 1.1, 0.8, 1.0, 1.2, 0.9 });
        Gtk.Box? chips = null, foot = null;
        var head = ActivityBUi.Head("\uF4FD", Tx.W("crm_events"), Tx.W("crm_events_sub"), new Gtk.Widget[]
        {
            ActivityBUi.Btn("CSV", "\uF6DD", "ghost", () => ActivityBUi.ExportAsync(_toasts, _data, "events")),
            ActivityBUi.Btn(Tx.W("crm_add_event"), "\uF067", "primary", () => Open("events/new")),
        });
        (Gtk.Box box, Gtk.Box? chips, Gtk.Box? foot) bx = Start(head, "events",
            ActivityBUi.Search(Tx.W("crm_search_events"), q => { _q = q; _page = 1; _ = Load(); }));
        chips = bx.chips; foot = bx.foot;
        bx.box.Append(table.Root);
        bx.box.Append(foot);

        async Task Load()
        {
            try
            {
                // The events filter is _when, which starts at "upcoming" and is only set to one of
                // the three chip values.
                var r = await _data.EventsAsync(_page, _when, _q);
                var counts = r["counts"] as JsonObject;
                var ch = ActivityBUi.Chips();
                // Each chip's value is also the key of its count, so the "past" chip reads the
                // "past" count.
                foreach (var (v, label) in new[] { ("upcoming", Tx.W("crm_ev_upcoming")), ("past", Tx.W("crm_ev_past")), ("all", Tx.W("crm_all")) })
                    ch.Append(ActivityBUi.Chip(label + " · " + (ActivityBData.Int(counts, v) ?? 0), _when == v, () =>
                    {
                        _when = v; _page = 1; _ = Load();
                    }));
                ActivityBUi.Put(chips!, ch);
                table.Clear();
                var items = ActivityBData.Objects(r["items"]);
                foreach (var x in items)
                {
                    long id = ActivityBData.Long(x, "id") ?? 0;
                    string notes = ActivityBData.Str(x, "notes");
                    // Notes longer than 90 characters are cut to their first 90 for the title
                    // cell's second line. Minutes that are empty or "0" leave the duration blank,
                    // otherwise "30" shows as "30 min".
                    table.Add(() => Open("events/" + id),
                        ActivityBUi.Cell2(ActivityBData.Str(x, "title"), notes.Length > 90 ? notes.Substring(0, 90) : notes),
                        ActivityBUi.Cell(ActivityBText.DateTimeText(ActivityBData.Str(x, "start")), "m"),
                        ActivityBUi.Cell(ActivityBData.Str(x, "minutes") is { Length: > 0 } mm && mm != "0" ? mm + " min" : "", "m"),
                        ActivityBUi.Cell(ActivityBData.Str(x, "category"), "m"),
                        ActivityBUi.Cell(ActivityBData.Str(x, "location"), "m"),
                        ActivityBUi.Tag(ActivityBText.Label(Tx.EventStatus, ActivityBData.Str(x, "status")), ActivityBText.Tone(ActivityBData.Str(x, "status"))));
                }
                if (items.Count == 0) table.Empty(Tx.W("crm_events_empty"));
                ActivityBUi.Put(foot!, ActivityBUi.Foot(ActivityBData.Int(r, "total") ?? 0, _page, ActivityBData.Int(r, "pages") ?? 1, p =>
                {
                    _page = p; _ = Load();
                }));
            }
            catch (ApiException ex) { ActivityBUi.Failed(_toasts, ex); }
        }
        _ = Load();
    }

    // ---- Services ------------------------------------------------------

    void ShowServices()
    {
        var table = new ActivityBUi.Table(
            new[] { Tx.W("crm_f_name"), Tx.W("crm_f_category"), Tx.W("crm_f_duration"), Tx.W("crm_f_price"), Tx.W("crm_col_status") },
            new[] { 2.4, 1.1, 0.8, 0.9, 0.8 });
        // Services have no tabs, search or filter chips, so only the foot slot is kept.
        Gtk.Box? foot = null;
        var head = ActivityBUi.Head("\uF02C", Tx.W("crm_services"), Tx.W("crm_services_sub"), new Gtk.Widget[]
        {
            ActivityBUi.Btn(Tx.W("crm_bookings"), "\uF060", "ghost", () => Open("bookings")),
            ActivityBUi.Btn("CSV", "\uF6DD", "ghost", () => ActivityBUi.ExportAsync(_toasts, _data, "services")),
            ActivityBUi.Btn(Tx.W("crm_add_service"), "\uF067", "primary", () => Open("services/new")),
        });
        (Gtk.Box box, Gtk.Box? chips, Gtk.Box? foot) bx = Start(head, null, null);
        foot = bx.foot;
        bx.box.Append(table.Root);
        bx.box.Append(foot);

        async Task Load()
        {
            try
            {
                // The whole list arrives in one response with no paging; the table is cleared only
                // after it arrives.
                var items = ActivityBData.Objects((await _data.ServicesAsync())["items"]);
                table.Clear();
                foreach (var x in items)
                {
                    long id = ActivityBData.Long(x, "id") ?? 0;
                    bool active = ActivityBData.Bool(x, "active");
                    // duration_min always gets " min" appended, and a missing price is formatted
                    // as 0.
                    table.Add(() => Open("services/" + id),
                        ActivityBUi.Cell2(ActivityBData.Str(x, "name"), ActivityBData.Str(x, "description")),
                        ActivityBUi.Cell(ActivityBData.Str(x, "category"), "m"),
                        ActivityBUi.Cell(ActivityBData.Str(x, "duration_min") + " min", "t"),
                        ActivityBUi.Cell(Tx.Money(ActivityBData.Num(x, "price") ?? 0, ActivityBData.Str(x, "currency")), "t"),
                        ActivityBUi.Tag(active ? Tx.W("crm_active") : Tx.W("crm_inactive"), active ? "ok" : "warn"));
                }
                if (items.Count == 0) table.Empty(Tx.W("crm_services_empty"));
                // The pager shows the item count as page 1 of 1, and its callback does nothing
                // because there is no further page.
                ActivityBUi.Put(foot!, ActivityBUi.Foot(items.Count, 1, 1, _ => { }));
            }
            catch (ApiException ex) { ActivityBUi.Failed(_toasts, ex); }
        }
        _ = Load();
    }

    // ---- Formatting ----------------------------------------------------

    static string WhenText(JsonObject x)
    {
        // The time is added after a single space only when it is non-empty, so an item without a
        // time shows just the converted date.
        return ActivityBText.DmyFromYmd(ActivityBData.Str(x, "date")) + (ActivityBData.Str(x, "time").Length > 0 ? " " + ActivityBData.Str(x, "time") : "");
    }

}
