/*
 * Builds the activity overview page. The constructor lays out a header and three homogeneous rows,
 * and each Open call rebuilds the rows from one CRM overview payload. LoadAsync fills the KPI
 * tiles, the upcoming card and the charts. It then starts two independent fetches that fill the
 * recent-conversations and suggested-task boxes in the background. Those two boxes are fields kept
 * across loads and moved into each newly built card. All navigation goes through the openPage
 * callback as a page name plus a path, and API failures are written to stderr.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Adw;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Crm;
using Pango;
using static Telronex.Desk.Views.ActivityAUi;

namespace Telronex.Desk.Views
{
    // Back-office overview: 30-day KPI (sales/pipeline/leads/contacts/tasks/agenda), "upcoming" list,
    // recent conversations, suggested tasks, 3 charts. Each KPI tile and each card header opens the
    // matching section (#/activity/<section>); the sidebar calls Open("") whenever the page is entered.
    internal sealed class ActivityOverview : IActivitySection
    {
        private readonly Action<string, string> _openPage;
        /// <summary>
        /// The token is passed as a lambda, so Services.Session.Token is read whenever CrmA invokes
        /// it rather than once when this field is initialized.
        /// </summary>
        private readonly CrmA _crm = new CrmA(Services.Api, () => Services.Session.Token);
        private readonly Adw.ToastOverlay _root;
        private readonly Box _kpi = Gtk.Box.New(Orientation.Horizontal, 10);
        private readonly Box _lists = Gtk.Box.New(Orientation.Horizontal, 12);
        private readonly Box _charts = Gtk.Box.New(Orientation.Horizontal, 12);
        /// <summary>
        /// _conv and _sug are created once and refilled by RecentAsync and SuggestedAsync; Card
        /// unparents them so they can be appended to the card built on each load.
        /// </summary>
        private readonly Box _conv = Gtk.Box.New(Orientation.Vertical, 0);
        private readonly Box _sug = Gtk.Box.New(Orientation.Vertical, 0);

        public Widget Widget => _root;

        public ActivityOverview(Action<string, string> openPage)
        {
            _openPage = openPage;
            // Page returns a tuple: the first element becomes the toast root and Widget, and the
            // second is the column that the header and all three rows are appended to.
            var (root, col) = Page();
            _root = root;

            var conv = Btn(T("act.lead.conversations"), "\uF086", "ghost");
            conv.OnClicked += (_, _) => Go("conversations");
            var evt = Btn(T("act.lead.new_event"), "\uF067", "primary");
            // This opens the calendar's "new" path directly instead of a section root through Go.
            evt.OnClicked += (_, _) => _openPage("activity", "/activity/calendar/new");
            col.Append(Head("\uF201", T("act.lead.overview"), T("act.lead.overview_sub"), conv, evt));

            // Homogeneous rows give each child equal width, so the six tiles, the three list cards
            // and the three charts each share their row evenly.
            _kpi.SetHomogeneous(true);
            _lists.SetHomogeneous(true);
            _charts.SetHomogeneous(true);
            col.Append(_kpi);
            col.Append(_lists);
            col.Append(_charts);
        }

        /// <summary>
        /// The load is started without awaiting and rest is ignored, so every entry refetches and
        /// rebuilds the page.
        /// </summary>
        public void Open(string rest) => _ = LoadAsync();

        private void Go(string sec) => _openPage("activity", "/activity/" + sec);

        /// <summary>
        /// Children are removed one at a time until GetFirstChild yields null; the { } pattern only
        /// binds a non-null child.
        /// </summary>
        private static void Clear(Box b)
        {
            while (b.GetFirstChild() is { } c) b.Remove(c);
        }

        private async Task LoadAsync()
        {
            OverviewData d;
            try
            {
                d = await _crm.OverviewAsync();
            }
            catch (ApiException e)
            {
                // Returning here happens before any Clear, so a failed refresh leaves the
                // previously built tiles and cards on screen.
                Console.Error.WriteLine("overview: " + e.Message);
                Toast(_root, T("act.lead.save_err"));
                return;
            }
            // A missing KPI object is replaced by a default OvKpi so every field reads its default
            // value, and a missing currency falls back to "EUR" for all money formatting.
            var kpi = d.Kpi ?? new OvKpi();
            var cur = kpi.Currency ?? "EUR";
            string Fmt(double v) => CrmFormat.Money(v, cur, L);
            var t = CrmFormat.Culture(L).TextInfo;
            // When Delta yields a value such as 12, the sales sub-line reads "+12%" plus the
            // vs-previous text. A value such as -5 carries its own minus sign. When Delta yields
            // null, the sub-line shows the 30-day sale count instead.
            var d30 = CrmFormat.Delta(kpi.Sales30, kpi.SalesPrev30);

            // (value, title, section, sub)
            (string v, string l, string sec, string s)[] tiles =
            {
                (Fmt(kpi.Sales30), T("act.lead.kpi_sales"), "sales",
                    d30 is { } x ? $"{(x >= 0 ? "+" : "")}{x}% {T("act.lead.vs_prev")}" : $"{kpi.SalesCount30} {t.ToLower(T("act.lead.sales"))}"),
                (Fmt(kpi.PipelineValue), T("act.lead.kpi_pipeline"), "sales", $"{kpi.PipelineCount} {T("act.lead.kpi_deals")}"),
                (kpi.LeadsNew.ToString(System.Globalization.CultureInfo.InvariantCulture), T("act.lead.kpi_leads"), "leads", $"{kpi.Leads30} {T("act.lead.kpi_leads_30")}"),
                (kpi.ContactsTotal.ToString(System.Globalization.CultureInfo.InvariantCulture), T("act.lead.contacts"), "contacts", $"{kpi.Clients} {t.ToLower(T("act.lead.kpi_clients"))}"),
                (kpi.TasksOpen.ToString(System.Globalization.CultureInfo.InvariantCulture), T("act.lead.kpi_tasks"), "tasks", $"{kpi.TasksOverdue} {T("act.lead.kpi_overdue")}"),
                ((kpi.Meetings7 + kpi.BookingsUnseen).ToString(System.Globalization.CultureInfo.InvariantCulture), T("act.lead.kpi_agenda"), "calendar", $"{kpi.Meetings7} {t.ToLower(T("act.lead.meetings"))}"),
            };
            Clear(_kpi);
            // Deconstruction is positional, so sub receives each tuple's title and s receives its
            // sub text; the title goes into the muted label and the tooltip.
            foreach (var (v, sub, sec, s) in tiles)
            {
                var inner = Gtk.Box.New(Orientation.Vertical, 1);
                var head = Gtk.Box.New(Orientation.Horizontal, 6);
                head.Append(Label(v, "ory-aa-kpi-v"));
                var chev = Ui.Fa("\uF054", 9.6);
                chev.AddCssClass("ory-aa-tiny");
                head.Append(chev);
                inner.Append(head);
                var t1 = Label(sub, "ory-aa-muted-s");
                t1.SetEllipsize(EllipsizeMode.End);
                inner.Append(t1);
                var s1 = Label(s, "ory-aa-tiny");
                s1.SetEllipsize(EllipsizeMode.End);
                inner.Append(s1);
                var tile = Button.New();
                tile.SetChild(inner);
                tile.AddCssClass("ory-aa-kpi");
                tile.SetTooltipText(sub + ": " + v);
                // Foreach variables are fresh per iteration, so each tile's handler opens its own
                // section.
                tile.OnClicked += (_, _) => Go(sec);
                _kpi.Append(tile);
            }

            // Card order: upcoming, recent conversations, suggested.
            var upcoming = d.Upcoming ?? new List<OvUpcoming>();
            var ups = Gtk.Box.New(Orientation.Vertical, 0);
            // An empty list shows only the placeholder, and the loop below adds nothing.
            if (upcoming.Count == 0) ups.Append(Empty(T("act.lead.upcoming_empty")));
            foreach (var u in upcoming)
            {
                var row = Gtk.Box.New(Orientation.Horizontal, 6);
                var icon = Label(W.Kind(u.Kind), "ory-aa-kind");
                // The kind becomes a CSS class only for the four listed kinds; any other or null
                // kind gets "event".
                icon.AddCssClass(u.Kind is "booking" or "meeting" or "task" or "followup" ? u.Kind : "event");
                icon.SetValign(Align.Start);
                row.Append(icon);
                var title = Label(u.Title ?? "", "ory-aa-hist", true);
                title.SetMaxWidthChars(22);
                row.Append(title);
                // The link is resolved once per row, and the click handler opens its page and
                // rest.
                var link = CrmFormat.Link(u.Url);
                // The right-hand text is DmyOfYmd of the date, followed by a space and the time;
                // when Time is null or empty it is the date alone.
                ups.Append(Line(row, CrmFormat.DmyOfYmd(u.Date) + (string.IsNullOrEmpty(u.Time) ? "" : " " + u.Time), () => _openPage(link.page, link.rest)));
            }
            Clear(_lists);
            _lists.Append(Card("calendar", "\uF133", T("act.lead.upcoming"), ups));

            Clear(_conv);
            // The "…" placeholder stays until RecentAsync clears the box after its fetch returns.
            _conv.Append(Empty("…"));
            _lists.Append(Card("conversations", "\uF086", T("act.ov.recent"), _conv));

            Clear(_sug);
            _sug.Append(Empty("…"));
            // The section carries a query, so Go opens "/activity/tasks/?f=suggested".
            _lists.Append(Card("tasks/?f=suggested", "\uF06D", T("act.ov.suggested"), _sug));

            // Both side cards are sized from the upcoming count as max(4, count + 1): 0 or 3
            // upcoming give 4 rows, and 6 give 7. The two fetches run concurrently, each filling
            // only its own box.
            _ = RecentAsync(Math.Max(4, upcoming.Count + 1));
            _ = SuggestedAsync(Math.Max(4, upcoming.Count + 1));

            // Charts: monthly revenue + leads, sales funnel, conversations by channel.
            var months = (d.SalesByMonth ?? new List<OvMonth>()).ToList();
            var funnel = d.Funnel ?? new Dictionary<string, int>();
            var conv = d.Conversations ?? new Dictionary<string, int>();
            Clear(_charts);
            _charts.Append(Card("sales", "\uF81D", T("act.lead.ch_sales"), ActivityACharts.SalesByMonth(
                months.Select(m => CrmFormat.MonthShort(m.Month, L)).ToList(),
                months.Select(m => m.Amount).ToList(),
                months.Select(m => m.Leads).ToList(),
                T("act.lead.sales") + " (" + cur + ")", T("act.lead.leads"))));
            _charts.Append(Card("leads", "\uF0B0", T("act.lead.ch_funnel"), ActivityACharts.Funnel(
                CrmWords.Stages.Select(W.Stage).ToList(),
                CrmWords.Stages.Select(s => funnel.GetValueOrDefault(s)).ToList())));
            _charts.Append(Card("conversations", "\uF086", T("act.lead.ch_conv"), ActivityACharts.Doughnut(
                conv.Keys.Select(c => c switch
                {
                    "web" => T("act.lead.src_web"),
                    "voice" => T("act.lead.src_voice"),
                    "manual" => T("act.lead.src_manual"),
                    "whatsapp" => "WhatsApp",
                    "telegram" => "Telegram",
                    _ => c,
                }).ToList(),
                conv.Values.ToList())));
        }

        /// <summary>
        /// Centered placeholder with margins, used both for empty lists and for the loading state.
        /// </summary>
        private static Label Empty(string s)
        {
            var l = Label(s, "ory-aa-empty", true);
            l.SetXalign(0.5f);
            Ui.Margins(l, 22, 14, 22, 14);
            return l;
        }

        /// <summary>A titled block whose button header opens the section.</summary>
        private Box Card(string sec, string glyph, string title, Widget inner)
        {
            // The whole header row, including the chevron, is one button that opens sec through
            // Go.
            var col = Gtk.Box.New(Orientation.Vertical, 8);
            var h = Gtk.Box.New(Orientation.Horizontal, 8);
            var g = Ui.Fa(glyph, 13);
            g.AddCssClass("ory-aa-cyan");
            h.Append(g);
            var lbl = Label(title, "ory-aa-card-t");
            lbl.SetHexpand(true);
            h.Append(lbl);
            var chev = Ui.Fa("\uF054", 9.9);
            chev.AddCssClass("ory-aa-tiny");
            h.Append(chev);
            var head = Button.New();
            head.SetChild(h);
            head.AddCssClass("ory-aa-cardhead");
            head.SetTooltipText(title);
            head.OnClicked += (_, _) => Go(sec);
            col.Append(head);
            inner.Unparent(); // the kept lists (recent, suggested) leave the card of the last load
            col.Append(inner);
            var c = Box(col, true);
            c.SetHexpand(true);
            return c;
        }

        /// <summary>
        /// The left widget expands and pushes the right label to the trailing edge; warn swaps the
        /// right label's style class, and clicking anywhere on the row calls open.
        /// </summary>
        private static Button Line(Widget left, string right, Action open, bool warn = false)
        {
            var row = Gtk.Box.New(Orientation.Horizontal, 10);
            left.SetHexpand(true);
            row.Append(left);
            var at = Label(right, warn ? "ory-aa-warn" : "ory-aa-muted-s");
            at.SetValign(Align.Start);
            row.Append(at);
            var b = Button.New();
            b.SetChild(row);
            b.AddCssClass("ory-aa-histrow");
            b.OnClicked += (_, _) => open();
            return b;
        }

        /// <summary>
        /// The fetch asks for 14 conversations, so at most 14 rows appear even when max is larger.
        /// On ApiException the box is cleared and left empty, with no message.
        /// </summary>
        private async Task RecentAsync(int max)
        {
            try
            {
                var list = await _crm.ConversationsAsync(limit: 14);
                Clear(_conv);
                var items = (list.Items ?? new List<Telronex.Core.Crm.ConvItem>()).Take(max).ToList();
                if (items.Count == 0) _conv.Append(Empty(T("act.ov.no_conv")));
                foreach (var it in items)
                {
                    var col = Gtk.Box.New(Orientation.Vertical, 0);
                    var name = Label(it.Name ?? "", "ory-aa-bold");
                    name.SetEllipsize(EllipsizeMode.End);
                    col.Append(name);
                    var sub = Gtk.Box.New(Orientation.Horizontal, 5);
                    var dot = Icon(CrmWords.ChannelIcon(it.Channel), 11);
                    dot.AddCssClass("ory-aa-muted");
                    sub.Append(dot);
                    var tx = Label(it.Text ?? "", "ory-aa-muted-s");
                    tx.SetEllipsize(EllipsizeMode.End);
                    tx.SetMaxWidthChars(28);
                    sub.Append(tx);
                    col.Append(sub);
                    // The raw phone is copied into a local so each row's handler opens its own
                    // conversation. A null phone becomes "" and the path ends at
                    // "/conversations/". EscapeDataString turns "+34 600" into "%2B34%20600".
                    string key = it.PhoneRaw ?? "";
                    // The time shown prefers WhenLocal over When, and Needs switches the time
                    // label to the warn style.
                    var row = Line(col, CrmFormat.ListWhen(it.WhenLocal ?? it.When), () =>
                          _openPage("activity", "/activity/conversations/" + Uri.EscapeDataString(key)), it.Needs);
                    // A null Name or Text contributes nothing to the concatenated tooltip.
                    row.SetTooltipText(it.Name + " " + it.Text);
                    _conv.Append(row);
                }
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("overview conversations: " + e.Message);
                Clear(_conv);
            }
        }

        private async Task SuggestedAsync(int max)
        {
            try
            {
                var list = await _crm.SuggestedAsync();
                Clear(_sug);
                // The row count is capped at 14: a max of 20 shows 14 rows, and a max of 4 shows
                // 4.
                var items = (list.Items ?? new List<SuggestedTask>()).Take(Math.Min(14, max)).ToList();
                if (items.Count == 0) _sug.Append(Empty(T("act.ov.no_sug")));
                foreach (var it in items)
                {
                    // The id is copied into a local so the handler opens this item's task path.
                    long id = it.Id;
                    var row = Line(Label("🔥 " + it.Title, "ory-aa-hist", true),
                        CrmFormat.DmyTime(it.DueAt), () => _openPage("activity", $"/activity/tasks/{id}"));
                    row.SetTooltipText(it.Title ?? "");
                    _sug.Append(row);
                }
            }
            catch (ApiException e)
            {
                // On failure the placeholder is removed and the card body is left empty.
                Console.Error.WriteLine("overview suggested: " + e.Message);
                Clear(_sug);
            }
        }
    }
}
