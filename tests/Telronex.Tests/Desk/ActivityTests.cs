/*
 * Drives the desktop program's Activity hub and dashboard through the live GTK window, checking
 * each result on screen and on the server. Each test gets an account by seeding the in-process
 * server store or signing in, and creates records through the API client. It then reaches a view
 * with a program action or a rail button and finds mapped widgets by CSS class, tooltip or label.
 * Finally it polls the API or reads the store under its lock until the change lands. All tests
 * share the "desk" collection, so xUnit runs them one after another against the same program
 * window. Texts are matched against key strings such as act.lead.create rather than English
 * wording.
 */
using System.Text.Json.Nodes;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Auth;
using Telronex.Core.Crm;
using Telronex.Core.I18n;
using Telronex.Core.Panel;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// Issue 9: the Activity (CRM) hub and its sections, reached from Go › Activity and the hub's own rail.
[Collection("desk")]
public class ActivityTests(DeskProgram desk)
{
    /// <summary>
    /// Widgets of every visible toplevel, flattened with DeskApp.All and kept only when mapped.
    /// Widgets in a page that is not showing stay in the tree but are not mapped, so this filter
    /// limits matches to what is on screen.
    /// </summary>
    static List<Widget> Shown() => Window.ListToplevels().Where(w => w.GetVisible()).SelectMany(DeskApp.All).Where(w => w.GetMapped()).ToList();

    /// <summary>
    /// A single check with no waiting. It tests for a substring, and a null label counts as empty.
    /// Tests call it right after a WaitShows so that a second item loaded in the same pass can be
    /// asserted directly.
    /// </summary>
    static bool Shows(string label) => DeskApp.OnLoop(() => Shown().OfType<Label>().Any(l => (l.GetLabel() ?? "").Contains(label)));

    /// <summary>
    /// Waits until a mapped label contains the text. The time limit is whatever DeskApp.WaitFor
    /// applies.
    /// </summary>
    static void WaitShows(string label) => DeskApp.WaitFor<Label>(l => l.GetMapped() && (l.GetLabel() ?? "").Contains(label));

    /// <summary>
    /// Returns the first mapped button that passes the predicate, waiting until one appears.
    /// </summary>
    static Button Mapped(Func<Button, bool> which) => DeskApp.WaitFor<Button>(b => b.GetMapped() && which(b));

    static void Tap(Func<Button, bool> which)
    {
        // The button is found first and activated afterwards, so a tap on a button that has not
        // been drawn yet waits instead of failing.
        var b = Mapped(which);
        DeskApp.OnLoop(b.Activate);
    }

    /// <summary>A widget in an open dialog (dialogs stand over the window, outside its tree).</summary>
    static T InDialog<T>(Func<T, bool> which) where T : Widget
    {
        // Up to 200 tries 100 ms apart, which gives an open dialog about 20 seconds to show the
        // widget before the timeout below.
        for (var i = 0; i < 200; i++)
        {
            // OpenDialogs is queried fresh on each try, so a dialog presented after the call
            // started is still found. The property pattern returns the first non-null match.
            if (DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().SelectMany(DeskApp.All).OfType<T>().FirstOrDefault(which)) is { } hit) return hit;
            Thread.Sleep(100);
        }
        throw new TimeoutException("no such widget in an open dialog");
    }

    /// <summary>
    /// Matches a button either by its own label or by any label nested inside it, which covers
    /// buttons whose child is a box with an icon and a label.
    /// </summary>
    static bool Says(Button b, string text) => b.GetLabel() == text || DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == text);

    /// <summary>Activity › a section through the hub's rail.</summary>
    static void Section(string key)
    {
        // Opening the hub first makes its rail mapped. That is needed because Tap only matches
        // mapped buttons.
        DeskProgram.Action("go-activity");
        // Rail items are told apart by tooltip: Section("tasks") taps the ory-act-item whose
        // tooltip is cm.n_tasks.
        Tap(b => b.HasCssClass("ory-act-item") && b.GetTooltipText() == "cm.n_" + key);
    }

    /// <summary>An account given <paramref name="data"/> the way the server's --seed file gives it (customer
    /// conversations, recordings: what only arrives from outside), onboarded, signed in in the program.</summary>
    static async Task<(TelronexApi Api, string Email)> SeededAsync(DeskProgram desk, string data, string segment = "services", string? subtype = null)
    {
        // A fresh GUID in the address keeps each seeded account distinct in the one server store
        // that all tests share.
        var email = $"s{Guid.NewGuid():N}@example.com";
        var file = Path.GetTempFileName();
        // The $$ raw string keeps single braces as literal JSON and interpolates with double
        // braces. The data argument is therefore spliced in as raw JSON and must itself be a valid
        // JSON value.
        File.WriteAllText(file, $$"""{"accounts":[{"email":"{{email}}","password":"secret-pass-1","name":"Ana","data":{{data}}}]}""");
        // The server store lives in this process, so seeding takes Store.Lock like every other
        // direct store access in these tests.
        lock (Telronex.Server.Store.Lock) Telronex.Server.Store.Seed(file);
        var api = await DeskProgram.ApiAsAsync(email, "secret-pass-1");
        var onboarding = new OnboardingService(api);
        // The test expects CompleteAsync to return null here; any other value fails the setup
        // before the program is touched.
        Assert.Null(await onboarding.CompleteAsync(await onboarding.StepsAsync(), "Ana", "Ana Lda", true, Lang.En));
        // The segment and subtype pick the business kit. Tests pass "none" to get the classic
        // dashboard, or "services" with "beauty" for a kit dashboard.
        await onboarding.FinishAsync(segment, subtype, Lang.En);
        desk.SubmitSignIn(email, "secret-pass-1");
        // A mapped ory-chatbody widget is taken as the sign that sign-in finished and the main
        // window is ready.
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody"));
        return (api, email);
    }

    /// <summary>
    /// Two conversations, of which only the first has needs set to true, which is why the hub's
    /// conversations badge reads 1. The single call recording shares the first contact's phone, so
    /// that contact's conversation shows a recording button.
    /// </summary>
    const string Convs = """
        {"conversations":[
          {"phone":"+351912345678","name":"Ana Sousa","channel":"whatsapp","needs":true,"messages":[{"role":"user","content":"Hi, what are your prices?","ts":1765357200}]},
          {"phone":"+351913333333","name":"Rui Lopes","channel":"web","needs":false,"messages":[{"role":"user","content":"Thanks!","ts":1765357300}]}],
         "call_recordings":[{"phone":"+351912345678","at":"2026-01-09T15:00:00Z","secs":42,"kind":"in"}]}
        """;

    /// <summary>
    /// A UTC date shifted by whole days and formatted as yyyy-MM-dd: Day(1) is tomorrow and Day(-3)
    /// is three days back.
    /// </summary>
    static string Day(int days) => DateTime.UtcNow.Date.AddDays(days).ToString("yyyy-MM-dd");

    [Fact]
    public async Task J45_HubRailWithBadgeCountsAndSections()
    {
        var (api, _) = await SeededAsync(desk, Convs);
        var data = new ActivityBData(api, Lang.En);
        // Together with the next line this creates two tasks, which the tasks badge must count as
        // 2.
        await data.CreateAsync("tasks", new JsonObject { ["title"] = "Call Ana" });
        await data.CreateAsync("tasks", new JsonObject { ["title"] = "Send quote" });
        DeskProgram.Action("go-activity");
        // Finds the rail button for a section by its cm.n_ tooltip and returns the text of its
        // visible ory-act-badge label. It returns null when the section has no visible badge.
        static string? Badge(Widget rail, string key) => DeskApp.All(DeskApp.All(rail).OfType<Button>().First(b => b.GetTooltipText() == "cm.n_" + key))
            .OfType<Label>().FirstOrDefault(l => l.HasCssClass("ory-act-badge") && l.GetVisible())?.GetLabel();
        // Counts load after the rail is drawn, so the wait holds out for the tasks badge to read 2
        // and not just for the rail to map.
        var rail = DeskApp.WaitFor<Box>(r => r.HasCssClass("ory-act-rail") && r.GetMapped() && Badge(r, "tasks") == "2");
        string? badge(string key) => DeskApp.OnLoop(() => Badge(rail, key));
        Assert.Equal("1", badge("conversations"));                      // one conversation waits for a reply
        Assert.Equal("2", badge("tasks"));
        Assert.Null(badge("leads"));                                    // a section without a count has no badge
        Section("tasks");
        WaitShows("Send quote");
        Section("contacts");
        // The active CSS class marks the rail item of the section on show. Waiting for it on
        // contacts proves the second rail tap switched sections.
        DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-act-item") && b.HasCssClass("active") && b.GetTooltipText() == "cm.n_contacts" && b.GetMapped());
    }

    [Fact]
    public async Task J46_OverviewKpisUpcomingAndRecentConversations()
    {
        var (api, _) = await SeededAsync(desk, Convs);
        var data = new ActivityBData(api, Lang.En);
        // A booking for tomorrow feeds the upcoming list, and the won sale of 120 is expected to
        // reach a dashboard KPI value label.
        await data.CreateAsync("bookings", new JsonObject { ["client_name"] = "Marta", ["date"] = Day(1), ["time"] = "10:00", ["duration"] = 30, ["service"] = "Cut" });
        await data.CreateAsync("sales", new JsonObject { ["title"] = "Pack", ["amount"] = 120, ["stage"] = "won", ["currency"] = "EUR" });
        Section("dashboard");
        DeskApp.WaitFor<Label>(l => l.GetMapped() && l.HasCssClass("ory-aa-kpi-v") && (l.GetLabel() ?? "").Contains("120"));   // this account's drawing
        WaitShows("Marta");                                             // upcoming
        WaitShows("Ana Sousa");                                         // recent conversations
        // The second conversation is checked without waiting because the recent-conversations list
        // loads both conversations together.
        Assert.True(Shows("Rui Lopes"));
    }

    [Fact]
    public async Task J47_ConversationsListReadAndReply()
    {
        var (api, email) = await SeededAsync(desk, Convs);
        Section("conversations");
        // Conversation rows carry the contact name at the start of their tooltip, which is how
        // each row is picked.
        var ana = Mapped(b => b.HasCssClass("ory-aa-conv") && (b.GetTooltipText() ?? "").StartsWith("Ana Sousa"));
        Mapped(b => b.HasCssClass("ory-aa-conv") && (b.GetTooltipText() ?? "").StartsWith("Rui Lopes"));
        DeskApp.OnLoop(ana.Activate);
        WaitShows("Hi, what are your prices?");
        // The reply box has one of two placeholder keys depending on its mode, so either one is
        // accepted.
        var input = DeskApp.WaitFor<Entry>(e => e.GetMapped() && e.GetPlaceholderText() is "act.conv.reply_ph" or "act.conv.voice_ph");
        // An empty entry is activated first. The count of 2 messages checked below, the seeded one
        // plus the typed reply, shows that this empty send added nothing.
        DeskApp.OnLoop(() => { input.SetText(""); input.Activate(); });  // nothing to send
        DeskApp.OnLoop(() => { input.SetText("From 19 EUR a month."); input.Activate(); });
        WaitShows("From 19 EUR a month.");
        Tap(b => b.HasCssClass("ory-aa-recbtn"));                       // the contact's call recording plays
        // A mapped MediaControls whose stream reports playing confirms the recording started.
        var player = DeskApp.WaitFor<MediaControls>(m => m.GetMapped() && m.GetMediaStream() is { } media && media.GetPlaying());
        // A separate API session reads the conversation as the server holds it, not as the window
        // shows it.
        var conv = await new CrmA(await DeskProgram.ApiAsAsync(email, "secret-pass-1"), () => "").ConversationAsync("+351912345678");
        Assert.Equal(2, conv.Messages!.Count);
        Tap(b => b.HasCssClass("ory-aa-pen"));                           // rename the contact
        // The rename entry appears after the pen button is tapped and is found by its placeholder
        // key.
        var name = DeskApp.WaitFor<Entry>(e => e.GetMapped() && e.GetPlaceholderText() == "act.conv.name");
        DeskApp.OnLoop(() => { name.SetText("Ana Sousa Lima"); name.Activate(); });
        Mapped(b => b.HasCssClass("ory-aa-conv") && (b.GetTooltipText() ?? "").StartsWith("Ana Sousa Lima"));
        // The new name is checked both in the list row above and in the server's own conversations
        // collection.
        lock (Telronex.Server.Store.Lock)
            Assert.Contains(Telronex.Server.Store.ByEmail[email].Col("conversations"), c => Telronex.Server.Req.Str(c["name"]) == "Ana Sousa Lima");
    }

    [Fact]
    public async Task J48_LeadsListSearchAndRecord()
    {
        var (api, _) = await desk.SignedInAsync();
        var data = new ActivityBData(api, Lang.En);
        await data.CreateAsync("leads", new JsonObject { ["name"] = "Paula Reis", ["phone"] = "+351910000001", ["stage"] = "new" });
        await data.CreateAsync("leads", new JsonObject { ["name"] = "Tiago Neves", ["phone"] = "+351910000002", ["stage"] = "new" });
        Section("leads");
        WaitShows("Paula Reis");
        Assert.True(Shows("Tiago Neves"));
        var search = DeskApp.WaitFor<SearchEntry>(e => e.GetMapped() && e.GetPlaceholderText() == "act.lead.search_leads");
        // Typing in the search makes the list reload with only matching leads.
        DeskApp.OnLoop(() => search.SetText("Tiago"));                    // the list reloads, its select-all still on top
        // Gives the reload up to about 5 seconds to drop the non-matching lead. It does not
        // assert; the next wait checks the select-all box is still there after the reload.
        for (var i = 0; i < 50 && Shows("Paula Reis"); i++) Thread.Sleep(100);
        DeskApp.WaitFor<CheckButton>(c => c.GetMapped() && c.GetTooltipText() == "act.lead.sel_all");
        DeskApp.OnLoop(() => search.SetText(""));
        Tap(b => Says(b, "act.lead.add_lead"));                          // the record sheet: create
        // The name entry in the record sheet is recognised as the entry whose next sibling is a
        // button.
        var name = DeskApp.WaitFor<Entry>(e => e.GetMapped() && e.GetNextSibling() is Button);
        Tap(b => Says(b, "act.lead.create"));                            // no name yet: refused
        // Creating with an empty name must raise a toast whose title starts with act.lead.need.
        DeskApp.WaitFor<Adw.ToastOverlay>(o => o.GetMapped() && o.Toasts.Any(t => t.Title.StartsWith("act.lead.need")));
        // The sheet's name entry is looked up again after the refusal before text is typed into
        // it.
        name = DeskApp.WaitFor<Entry>(e => e.GetMapped() && e.GetNextSibling() is Button);
        DeskApp.OnLoop(() => { name.SetText("Carla Dias"); name.Activate(); });
        Tap(b => Says(b, "act.lead.create"));
        WaitShows("Carla Dias");
        var crm = new CrmA(api, () => "");
        // Polls for up to about 5 seconds until the server's total reaches 3: the two seeded leads
        // plus the one made through the sheet.
        for (var i = 0; i < 50 && (await crm.LeadsAsync(false, "", "", "", "", 1)).Total < 3; i++) await Task.Delay(100);
        var leads = await crm.LeadsAsync(false, "", "", "", "", 1);
        Assert.Equal(3, leads.Total);
        Assert.Contains(leads.Items, l => l.Name == "Carla Dias");
    }

    [Fact]
    public async Task J49_AgendaListsBookings()
    {
        var (api, _) = await desk.SignedInAsync();
        var data = new ActivityBData(api, Lang.En);
        await data.CreateAsync("bookings", new JsonObject { ["client_name"] = "Marta", ["date"] = Day(1), ["time"] = "10:00", ["duration"] = 30, ["service"] = "Cut" });
        await data.CreateAsync("bookings", new JsonObject { ["client_name"] = "Joana", ["date"] = Day(2), ["time"] = "11:00", ["duration"] = 60, ["service"] = "Colour" });
        // A booking three days back sets up the check that past bookings stay out of both the list
        // and the chip counts.
        await data.CreateAsync("bookings", new JsonObject { ["client_name"] = "Rui", ["date"] = Day(-3), ["time"] = "09:00" });   // past: neither listed nor counted
        Section("agenda");
        // The all chip gets a count after its text, so waiting for the "crm_all · " prefix waits
        // for the agenda to finish loading.
        Mapped(b => b.HasCssClass("ory-b-chip") && (b.GetLabel() ?? "").StartsWith("crm_all · "));   // the view kept drew its window
        Tap(b => Says(b, "act.agenda.agv_list"));                        // the list view (the day/week/month views draw a grid)
        WaitShows("Marta");
        Assert.True(Shows("Joana"));
        // The client chip reads 2 because only the two future bookings are counted; the past one
        // is left out.
        DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-b-chip") && b.GetLabel() == "crm_ag_client · 2");   // its chips count what it holds: the upcoming
        Tap(b => Says(b, "act.agenda.agx_avail"));                       // availability: switched on, then saved
        var on = DeskApp.WaitFor<Switch>(w => w.GetMapped() && w.GetTooltipText() == "act.avail.on");
        DeskApp.OnLoop(() => on.SetActive(true));
        // Leaving with the availability switch changed but not saved makes the hub ask before
        // switching sections.
        Tap(b => b.HasCssClass("ory-act-item") && b.GetTooltipText() == "cm.n_tasks");   // unsaved: the hub asks first
        var ask = InDialog<Adw.AlertDialog>(d => d.IsPresented && d.GetBody() == "act.avail.leave_q");
        // Answering "no" keeps the availability page open, so its save button can still be tapped
        // next.
        DeskApp.OnLoop(() => ask.Response("no"));
        Tap(b => Says(b, "act.avail.save"));
        var svc = new AvailabilityService(api);
        // Polls up to 50 times, 100 ms apart, until the saved availability reports Enabled; the
        // assert then confirms it.
        for (var i = 0; i < 50 && !(await svc.GetAsync()).Cfg.Enabled; i++) await Task.Delay(100);
        Assert.True((await svc.GetAsync()).Cfg.Enabled);
    }

    [Fact]
    public async Task J50_SalesListStagesAndSearch()
    {
        var (api, _) = await desk.SignedInAsync();
        var data = new ActivityBData(api, Lang.En);
        await data.CreateAsync("sales", new JsonObject { ["title"] = "Website pack", ["amount"] = 900, ["stage"] = "won", ["currency"] = "EUR" });
        await data.CreateAsync("sales", new JsonObject { ["title"] = "Logo", ["amount"] = 150, ["stage"] = "proposal", ["currency"] = "EUR" });
        Section("sales");
        WaitShows("Website pack");
        Assert.True(Shows("Logo"));
        var search = DeskApp.WaitFor<SearchEntry>(e => e.GetMapped() && e.GetPlaceholderText() == "crm_search_sales");
        DeskApp.OnLoop(() => search.SetText("nothing-like-this"));
        // A search that matches nothing shows the empty-state key.
        WaitShows("crm_sales_empty");
        Tap(b => Says(b, "crm_add_sale"));                               // the sale sheet: create
        DeskApp.WaitFor<TextView>(t => t.GetMapped() && t.HasCssClass("ory-b-area"));
        // Creating with the title still blank must be refused with a toast whose title starts with
        // act.agenda.sh_need.
        Tap(b => Says(b, "act.agenda.sh_create"));                       // no title yet: refused
        DeskApp.WaitFor<Adw.ToastOverlay>(o => o.GetMapped() && o.Toasts.Any(t => t.Title.StartsWith("act.agenda.sh_need")));
        var title = DeskApp.WaitFor<TextView>(t => t.GetMapped() && t.HasCssClass("ory-b-area"));
        // A length of -1 tells the GTK text buffer to take the whole string.
        DeskApp.OnLoop(() => title.GetBuffer().SetText("Hosting year", -1));
        // The ory-b-ok button confirms the edited field before create is tapped again.
        Tap(b => b.HasCssClass("ory-b-ok"));
        Tap(b => Says(b, "act.agenda.sh_create"));
        var mine = new ActivityBData(api, Lang.En);
        // Polls until the first page holds three sales: the two seeded ones and the one created
        // here.
        for (var i = 0; i < 50 && ActivityBData.Objects((await mine.SalesAsync(1, "", "", ""))["items"]).Count < 3; i++) await Task.Delay(100);
        Assert.Contains(ActivityBData.Objects((await mine.SalesAsync(1, "", "", ""))["items"]), x => ActivityBData.Str(x, "title") == "Hosting year");
    }

    [Fact]
    public async Task J51_TasksQuickAddSuggestNowAndAccept()
    {
        var (api, email) = await desk.SignedInAsync();
        var data = new ActivityBData(api, Lang.En);
        // A task due two days ago in round-trip "o" format, so it lands in the overdue group.
        await data.CreateAsync("tasks", new JsonObject { ["title"] = "Old call", ["due_at"] = DateTime.UtcNow.AddDays(-2).ToString("o") });
        // A lead with a next action due tomorrow is what the suggest step later turns into a
        // "Follow up" task.
        await data.CreateAsync("leads", new JsonObject { ["name"] = "Paula", ["next_action"] = "Follow up", ["next_at"] = DateTime.UtcNow.AddDays(1).ToString("o") });
        // Remote tasks are added straight into the store with a server-made id, as no API call is
        // used for them here.
        lock (Telronex.Server.Store.Lock)                                   // a task asked of the assistant, as the server keeps it
        {
            var a = Telronex.Server.Store.ByEmail[email];
            a.Col("remote_tasks").Add(Telronex.Server.Store.NewId(a, "remote_tasks", new JsonObject { ["goal"] = "Sort the invoices", ["status"] = "done", ["result"] = "4 files moved" }));
        }
        Section("tasks");
        WaitShows("Old call");
        // Group headers are drawn in capitals, hence the upper-case key.
        WaitShows("ACT.TASKS.TD_OVERDUE");                              // grouped: overdue
        // Activating the expander whose label is that key unfolds the remote task. The next wait
        // then looks for its result text.
        DeskApp.OnLoop(DeskApp.WaitFor<Expander>(x => x.GetMapped() && DeskApp.All(x).OfType<Label>().Any(l => l.GetLabel() == "CRM_TASKS_TELRONEX")).Activate);
        WaitShows("4 files moved");                                      // its fold: the goal, the status and the result
        var add = DeskApp.WaitFor<Entry>(e => e.GetMapped() && e.GetPlaceholderText() == "act.tasks.td_add");
        // Whitespace only is activated first. The total of three tasks checked at the end shows it
        // did not add a task.
        DeskApp.OnLoop(() => { add.SetText("   "); add.Activate(); });      // blank: nothing is made
        DeskApp.OnLoop(() => { add.SetText("Book the van"); add.Activate(); });
        WaitShows("Book the van");
        Tap(b => b.HasCssClass("ory-b-chip") && (b.GetLabel() ?? "").Contains("act.tasks.p_suggested"));
        Tap(b => Says(b, "act.tasks.sug_now"));
        WaitShows("Follow up");
        Tap(b => (b.GetLabel() ?? "").Contains("act.tasks.p_accept"));
        var mine = new ActivityBData(await DeskProgram.ApiAsAsync(email, "secret-pass-1"), Lang.En);
        // Waits until no task is left in the suggested status, meaning the accept went through.
        for (var i = 0; i < 50 && (await mine.AllTasksAsync()).Items.Any(t => ActivityBData.Str(t, "status") == "suggested"); i++) await Task.Delay(100);
        var all = (await mine.AllTasksAsync()).Items;
        Assert.Equal(3, all.Count);
        Assert.Contains(all, t => ActivityBData.Str(t, "title").StartsWith("Follow up") && ActivityBData.Str(t, "status") == "todo");
    }

    [Fact]
    public async Task J52_AutomationsTopicCreatePauseDelete()
    {
        var (_, email) = await desk.SignedInAsync();
        Section("automations");
        Tap(b => Says(b, "crm_au_new_topic"));
        var save = InDialog<Button>(b => Says(b, "crm_au_tp_save"));
        // The text areas are read from the same dialog as the save button. Index 0 is filled with
        // the topic and index 1 with its answer.
        var areas = DeskApp.OnLoop(() => DeskApp.All(Adw.Dialog.OpenDialogs().First(d => DeskApp.All(d).Contains(save))).OfType<TextView>().Where(t => t.HasCssClass("ory-b-area")).ToList());
        DeskApp.OnLoop(save.Activate);                                  // no topic yet: refused
        // Saving with no topic must show the topic error label inside the dialog.
        InDialog<Label>(l => l.GetLabel() == "crm_au_tp_err_topic");
        DeskApp.OnLoop(() =>
        {
            areas[0].GetBuffer().SetText("Opening hours", -1);
            areas[1].GetBuffer().SetText("We open 9 to 18.", -1);
            save.Activate();
        });
        WaitShows("Opening hours");
        var mine = new ActivityBData(await DeskProgram.ApiAsAsync(email, "secret-pass-1"), Lang.En);
        // The new automation's switch is the first mapped switch in the section at this point.
        var sw = DeskApp.WaitFor<Switch>(s => s.GetMapped());
        DeskApp.OnLoop(() => sw.SetActive(false));                      // pause
        // Single makes each check fail unless exactly one automation exists.
        JsonObject Item(JsonObject r) => ActivityBData.Objects(r["items"]).Single();
        for (var i = 0; i < 50 && ActivityBData.Str(Item(await mine.AutomationsAsync()), "status") != "paused"; i++) await Task.Delay(100);
        Assert.Equal("paused", ActivityBData.Str(Item(await mine.AutomationsAsync()), "status"));
        // Waits for the switch to be sensitive again before resuming, so the second toggle is not
        // made while the pause is still being handled.
        sw = DeskApp.WaitFor<Switch>(s => s.GetMapped() && s.GetSensitive());
        DeskApp.OnLoop(() => sw.SetActive(true));                       // resume
        for (var i = 0; i < 50 && ActivityBData.Str(Item(await mine.AutomationsAsync()), "status") != "active"; i++) await Task.Delay(100);
        Assert.Equal("active", ActivityBData.Str(Item(await mine.AutomationsAsync()), "status"));
        Adw.AlertDialog? ask = null;
        // Up to 40 tries, 250 ms apart, about 10 seconds in all. Each try taps delete and then
        // looks for the confirmation dialog whose body starts with crm_au_delete_q.
        for (var i = 0; i < 40 && ask is null; i++)                     // a press while the resume is still in flight is ignored
        {
            Tap(b => b.GetTooltipText() == "crm_au_delete");
            Thread.Sleep(250);
            ask = DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().OfType<Adw.AlertDialog>().FirstOrDefault(d => d.IsPresented && (d.GetBody() ?? "").StartsWith("crm_au_delete_q")));
        }
        DeskApp.OnLoop(() => ask!.Response("yes"));
        // Polls until the server holds no automations after the "yes" answer.
        for (var i = 0; i < 50 && ActivityBData.Objects((await mine.AutomationsAsync())["items"]).Count > 0; i++) await Task.Delay(100);
        Assert.Empty(ActivityBData.Objects((await mine.AutomationsAsync())["items"]));
    }

    [Fact]
    public async Task J53_CalendarMonthGridShowsTheMonthsItems()
    {
        var (api, _) = await desk.SignedInAsync();
        var data = new ActivityBData(api, Lang.En);
        // Noon UTC today keeps the due time on today's calendar date for any offset within twelve
        // hours.
        var day = DateTime.UtcNow.Date.AddHours(12);
        await data.CreateAsync("tasks", new JsonObject { ["title"] = "Pay rent", ["due_at"] = day.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") });
        await data.CreateAsync("bookings", new JsonObject { ["client_name"] = "Marta", ["date"] = day.ToString("yyyy-MM-dd"), ["time"] = "15:00", ["duration"] = 30 });
        Section("calendar");
        WaitShows("Pay rent");
        // Bookings are drawn in the month grid as the time followed by the client name.
        Assert.True(Shows("15:00 Marta"));
        Tap(b => b.HasCssClass("ory-b-ev") && (b.GetTooltipText() ?? "").Contains("Pay rent"));   // an item opens its record
        // Tapping a calendar item opens its record, which moves the hub to the tasks section; the
        // active rail item shows this.
        DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-act-item") && b.HasCssClass("active") && b.GetTooltipText() == "cm.n_tasks" && b.GetMapped());
    }

    [Fact]
    public async Task J42_DashboardSuggestedRepliesAndWeeksBookings()
    {
        // Two AI suggestions with customer messages and suggested replies are seeded, one for each
        // contact.
        var (api, email) = await SeededAsync(desk, """
            {"ai_suggestions":[
              {"contact_name":"Ana Sousa","contact_phone":"+351912345678","customer_message":"Prices?","suggested_reply":"Plans start at 19 EUR.","created_at":"2026-01-10T09:01:00Z"},
              {"contact_name":"Rui Lopes","contact_phone":"+351913333333","customer_message":"Open on Sunday?","suggested_reply":"No, closed.","created_at":"2026-01-10T09:02:00Z"}]}
            """, segment: "none");                                          // no business kit: the classic dashboard
        var data = new ActivityBData(api, Lang.En);
        await data.CreateAsync("bookings", new JsonObject { ["client_name"] = "Marta", ["date"] = Day(1), ["time"] = "10:00", ["duration"] = 30 });
        await data.CreateAsync("bookings", new JsonObject { ["client_name"] = "Joana", ["date"] = Day(2), ["time"] = "11:00", ["duration"] = 30 });
        DeskProgram.Action("go-dashboard");
        WaitShows("Open on Sunday?");
        var item = DeskApp.WaitFor<Box>(b => b.HasCssClass("ory-sg-item") && b.GetMapped() && DeskApp.All(b).OfType<Label>().Any(l => (l.GetLabel() ?? "").Contains("Prices?")));
        // The suggestion's reply box is the first text view inside its item.
        var reply = DeskApp.OnLoop(() => DeskApp.All(item).OfType<TextView>().First());
        Button In(string label) => DeskApp.All(item).OfType<Button>().First(b => b.GetLabel() == label);
        // A whitespace-only reply is sent first; the last-message check below expects only the
        // edited text.
        DeskApp.OnLoop(() => { reply.GetBuffer().SetText("  ", -1); In("dash.sg.send").Activate(); });   // an empty reply is not sent
        DeskApp.OnLoop(() => { reply.GetBuffer().SetText("Plans start at 25 EUR.", -1); In("dash.sg.send").Activate(); });
        var mine = await DeskProgram.ApiAsAsync(email, "secret-pass-1");
        var crm = new CrmA(mine, () => "");
        // Polls until the first contact's conversation holds at least two messages, then checks
        // that the last one is the edited reply.
        for (var i = 0; i < 50 && (await crm.ConversationAsync("+351912345678")).Messages!.Count < 2; i++) await Task.Delay(100);
        Assert.Equal("Plans start at 25 EUR.", (await crm.ConversationAsync("+351912345678")).Messages!.Last().Content);
        var rui = DeskApp.WaitFor<Box>(b => b.HasCssClass("ory-sg-item") && b.GetMapped() && DeskApp.All(b).OfType<Label>().Any(l => (l.GetLabel() ?? "").Contains("Sunday")));
        DeskApp.OnLoop(() => DeskApp.All(rui).OfType<Button>().First(b => b.GetLabel() == "dash.sg.dismiss").Activate());
        var sugg = new Telronex.Core.Panel.AiSuggestionsService(mine);
        // After the dismiss, polls until the suggestions list is empty.
        for (var i = 0; i < 50 && (await sugg.ListAsync()).Count > 0; i++) await Task.Delay(100);
        Assert.Empty(await sugg.ListAsync());
        // The dismissed contact's conversation must have no messages.
        Assert.Empty((await crm.ConversationAsync("+351913333333")).Messages!);    // dismissed: nothing sent

        Tap(b => b.GetTooltipText() == "w.ag_open");                    // the week's bookings
        WaitShows("Joana");
        // Removing one of the week's two bookings must leave exactly one on the agenda's first
        // page once the removal is confirmed.
        Tap(b => b.GetTooltipText() == "brain.ag_remove");
        var ask = InDialog<Adw.AlertDialog>(d => d.IsPresented);
        DeskApp.OnLoop(() => ask.Response("yes"));
        var agenda = new ActivityBData(mine, Lang.En);
        for (var i = 0; i < 50 && ActivityBData.Objects((await agenda.AgendaAsync(1, "", ""))["items"]).Count > 1; i++) await Task.Delay(100);
        Assert.Single(ActivityBData.Objects((await agenda.AgendaAsync(1, "", ""))["items"]));
    }

    [Fact]
    public async Task J44_ActivationDialogCallMeThenLater()
    {
        // The dialog shows once per run: this test starts the run's count again (and clears a "later" before it).
        var desk_ = System.Reflection.Assembly.Load("Telronex.Desk");
        // Reads the static Prefs property of Telronex.Desk.Services on each call, so each call
        // sees the current object.
        object prefs() => desk_.GetType("Telronex.Desk.Services")!.GetProperty("Prefs")!.GetValue(null)!;
        DeskApp.OnLoop(() =>
        {
            // Clears the static _shownThisRun flag so the activation dialog may show again in this
            // run.
            desk_.GetType("Telronex.Desk.Views.ActivationDialog")!.GetField("_shownThisRun", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, false);
            // Setting ActivationLater to 0 removes any earlier "later" delay.
            prefs().GetType().GetProperty("ActivationLater")!.SetValue(prefs(), 0L);
        });
        var (_, email) = await SeededAsync(desk, "{}", segment: "none");
        DeskProgram.Action("go-dashboard");
        var call = InDialog<Button>(b => b.GetLabel() == "act1.call");
        var dialog = DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().Last(d => DeskApp.All(d).Contains(call)));
        Assert.Contains("act1.t", DeskApp.OnLoop(() => DeskApp.All(dialog).OfType<Label>().Select(l => l.GetLabel()).ToList()));
        var phone = DeskApp.OnLoop(() => DeskApp.All(dialog).OfType<Entry>().First());
        // "12" is too short to be a phone number, so the call is refused and the dialog stays
        // open.
        DeskApp.OnLoop(() => { phone.SetText("12"); call.Activate(); });  // not a phone number: refused, the box stays
        // The refusal is confirmed by finding the same call button, sensitive again, in an open
        // dialog.
        InDialog<Button>(b => b == call && b.GetSensitive());
        DeskApp.OnLoop(() => { phone.SetText("912 345 678"); call.Activate(); });
        InDialog<Label>(l => l.GetLabel() == "✓ act1.sent");
        // The server's activation state must record that a call was asked for.
        var state = await new ActivationService(await DeskProgram.ApiAsAsync(email, "secret-pass-1")).StateAsync();
        Assert.True(state.Asked);
        DeskApp.OnLoop(() => DeskApp.All(dialog).OfType<Button>().First(b => b.GetLabel() == "act1.later").Activate());
        // Pressing later closes the dialog.
        Assert.False(DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().Contains(dialog)));
        // ActivationLater is a Unix time in milliseconds and must lie more than 23 hours ahead,
        // consistent with being asked again after a day.
        Assert.True(DeskApp.OnLoop(() => (long)prefs().GetType().GetProperty("ActivationLater")!.GetValue(prefs())!) > DateTimeOffset.UtcNow.AddHours(23).ToUnixTimeMilliseconds());   // later: asked again in 24 h
    }

    [Fact]
    public async Task J43_KitDashboardAiStripMasterSwitch()
    {
        // Onboarding into the services segment with the beauty subtype gives the kit dashboard
        // with its AI strip.
        var (_, email) = await SeededAsync(desk, "{}", "services", "beauty");   // onboarded into a business kit
        DeskProgram.Action("go-dashboard");
        var strip = DeskApp.WaitFor<Box>(b => b.GetMapped() && b.HasCssClass("ory-kit-ai"));
        // The master switch is the active ory-sw switch inside the strip.
        var master = DeskApp.WaitFor<Switch>(w => w.GetMapped() && w.HasCssClass("ory-sw") && DeskApp.All(strip).Contains(w) && w.GetActive());
        // Five small ory-sw-sm switches, one per channel, must sit in the strip.
        Assert.Equal(5, DeskApp.OnLoop(() => DeskApp.All(strip).OfType<Switch>().Count(w => w.HasCssClass("ory-sw-sm"))));   // one per channel
        DeskApp.OnLoop(() => master.SetActive(false));
        DeskProgram.WaitLabel(l => l == "w.dash_ia_paused");
        // Req.True is given true as its second argument. After the master switch is turned off,
        // the profile's ia_ativa value must read as false.
        lock (Telronex.Server.Store.Lock) Assert.False(Telronex.Server.Req.True(Telronex.Server.Store.ByEmail[email].Profile["ia_ativa"], true));
    }
}
