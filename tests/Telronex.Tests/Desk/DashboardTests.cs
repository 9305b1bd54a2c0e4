/*
 * Checks the dashboards reached through the program's go-dashboard action. For the business kit it
 * covers badges, table rows, the record form, the offline queue, reviews and the AI switch. For
 * the classic dashboard it covers the plan card, feed, KPIs, channel switches, settings, first
 * steps, WhatsApp QR pairing and bookings; separate tests cover the activation recommendation and
 * smart silence. Each test writes a seed file, loads it into the in-process server store, onboards
 * the account through the API into a segment and signs in through the program. Results are
 * confirmed by reading the store under its lock, and test-only endpoints change the plan or take
 * the server down.
 */
using System.Text.Json.Nodes;
using Gtk;
using Telronex.Core.Auth;
using Telronex.Core.I18n;
using Telronex.Core.Kits;
using Telronex.Server;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// Issue 9: the dashboards (J42 classic, J43 the kit's), reached from Go › Home.
[Collection("desk")]
public class DashboardTests(DeskProgram desk)
{
    /// <summary>
    /// Unlike the chat tests' helper, this keeps only mapped widgets, so pages hidden in stacks are
    /// skipped.
    /// </summary>
    static List<Widget> Shown() => Window.ListToplevels().Where(w => w.GetVisible()).SelectMany(DeskApp.All).Where(w => w.GetMapped()).ToList();

    static List<string> Texts(Widget w) => DeskApp.OnLoop(() => DeskApp.All(w).OfType<Label>().Select(l => l.GetText()).ToList());

    /// <summary>A widget in the open form (an alert dialog) headed <paramref name="heading"/>: dialogs stand over the window.</summary>
    static T InForm<T>(string? heading, Func<T, bool> which) where T : Widget
        => InDialog<T>(d => d is Adw.AlertDialog a && a.GetHeading() == heading, which);

    /// <summary>
    /// Polls the open dialogs that match the predicate 200 times at 100 ms, about 20 s, returning
    /// the first widget that matches. After that it throws TimeoutException.
    /// </summary>
    static T InDialog<T>(Func<Adw.Dialog, bool> dialog, Func<T, bool> which) where T : Widget
    {
        for (var i = 0; i < 200; i++)
        {
            if (DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().Where(dialog).SelectMany(DeskApp.All).OfType<T>().FirstOrDefault(which)) is { } hit) return hit;
            Thread.Sleep(100);
        }
        throw new TimeoutException("no such widget in an open dialog");
    }

    /// <summary>The dialog holding <paramref name="inside"/> (on the loop).</summary>
    static Adw.AlertDialog Dialog(Widget inside) => Adw.Dialog.OpenDialogs().OfType<Adw.AlertDialog>().Last(d => DeskApp.All(d).Contains(inside));

    /// <summary>An account given <paramref name="data"/> the way the server's --seed file gives it, onboarded
    /// into <paramref name="segment"/>/<paramref name="subtype"/>, signed in in the program.</summary>
    internal static async Task<string> AccountAsync(DeskProgram desk, string data, string segment, string? subtype)
    {
        // The "N" format gives a GUID without dashes, so each call makes an account that does not
        // collide with others in the shared store.
        var email = $"d{Guid.NewGuid():N}@example.com";
        var file = Path.GetTempFileName();
        // The $$ raw string keeps single braces as literal JSON, and data is inserted as raw JSON
        // rather than as a quoted string.
        File.WriteAllText(file, $$"""{"accounts":[{"email":"{{email}}","password":"secret-pass-1","name":"Ana","data":{{data}}}]}""");
        // Seeding changes the shared store, so it runs under the same lock the server uses.
        lock (Store.Lock) Store.Seed(file);
        var onboarding = new OnboardingService(await DeskProgram.ApiAsAsync(email, "secret-pass-1"));
        // CompleteAsync returns null when onboarding is accepted.
        Assert.Null(await onboarding.CompleteAsync(await onboarding.StepsAsync(), "Ana", "Ana Lda", true, Lang.En));
        await onboarding.FinishAsync(segment, subtype, Lang.En);
        desk.SubmitSignIn(email, "secret-pass-1");
        // The chat body appearing marks the end of sign-in.
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody"));
        return email;
    }

    /// <summary>Go › Home until the kit's layout has loaded (the dashboard is the older page before).</summary>
    static Box KitNav()
    {
        // Re-triggers go-dashboard on each try, because the older dashboard can show first. It
        // waits for a nav bar with at least one tab, for up to 100 × 100 ms.
        for (var i = 0; i < 100; i++)
        {
            DeskProgram.Action("go-dashboard");
            if (DeskApp.OnLoop(() => Shown().OfType<Box>().FirstOrDefault(b => b.HasCssClass("ory-kit-nav") && b.GetFirstChild() != null)) is { } nav) return nav;
            Thread.Sleep(100);
        }
        throw new TimeoutException("no kit layout");
    }

    static void Tab(Box nav, string title) => DeskApp.OnLoop(() => DeskApp.All(nav).OfType<Button>().First(b => b.GetTooltipText() == title).Activate());

    /// <summary>
    /// Returns the visible badge's text under the tab with that tooltip, or null when no badge is
    /// shown.
    /// </summary>
    static string? Badge(Box nav, string title) => DeskApp.OnLoop(() => DeskApp.All(DeskApp.All(nav).OfType<Button>().First(b => b.GetTooltipText() == title))
        .OfType<Label>().FirstOrDefault(l => l.HasCssClass("ory-kit-badge") && l.GetVisible())?.GetText());

    static Button Row(string text) => DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-kit-row") && b.GetMapped() && DeskApp.All(b).OfType<Label>().Any(l => l.GetText() == text));

    static JsonArray Stored(string email, string collection)
    {
        // Kit collections are stored under "kit:" keys, as in the seed file. A deep clone lets the
        // caller read a snapshot outside the lock, and a missing collection reads as empty.
        lock (Store.Lock) return Store.ByEmail[email].Docs.TryGetValue("kit:" + collection, out var d) ? (JsonArray)d["data"]!.DeepClone() : new JsonArray();
    }

    static async Task Until(Func<bool> done)
    {
        // Up to 100 tries at 100 ms, then a final assert.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    /// <summary>
    /// The test endpoint makes the server unreachable for the program while on is true.
    /// </summary>
    static async Task Down(bool on)
    {
        using var http = new HttpClient();
        (await http.PostAsync(new Uri(TestServer.Url, "__test/down"), new StringContent($"{{\"on\":{(on ? "true" : "false")}}}",
            System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Two clients and two bookings, only one of them new. There is one connected Telegram channel
    /// and two reviews rated 5 and 4, whose average of 4.5 is checked later.
    /// </summary>
    const string KitData = """
        {"kit:clients":{"rev":1,"data":[{"id":"c1","name":"Marta","phone":"+351911111111"},{"id":"c2","name":"Joana","phone":"+351922222222"}]},
         "kit:bookings":{"rev":1,"data":[{"id":"b1","client":"c1","date":"2026-03-14","price":45,"status":"new"},{"id":"b2","client":"c2","date":"2026-03-16","price":30,"status":"done"}]},
         "integrations":[{"slug":"telegram","connected":true}],
         "reviews":[{"name":"Rita","stars":5,"when":"2026-01-05","text":"Lovely salon"},{"name":"Paulo","stars":4,"when":"2026-01-06","text":"Good cut"}]}
        """;

    [Fact]
    public async Task J43_KitSectionsTableRecordEditOfflineQueueAndReviews()
    {
        var email = await AccountAsync(desk, KitData, "services", "beauty");   // the salon kit: its layout comes from the seed file
        var nav = KitNav();
        // "1" because only one booking has status new.
        Assert.Equal("1", Badge(nav, "Bookings"));                           // one booking still new
        Assert.Null(Badge(nav, "Clients"));
        // The booking row shows the client's name, resolved through its client reference.
        var marta = Row("Marta");                                           // the client's name through the booking's ref
        var cells = Texts(marta);
        Assert.Contains(KitIntl.Money(45, "EUR", Lang.En), cells);           // money and day in the kit's formats
        Assert.Contains(KitIntl.Day(new DateTime(2026, 3, 14), Lang.En, "short"), cells);
        Assert.Contains("New", cells);
        Assert.Contains("Joana", Texts(Row("Joana")));

        DeskApp.OnLoop(marta.Activate);                                     // the record's form: price 60, done
        // The form is found by its "Bookings" heading and the entry showing the current price.
        var price = InForm<Entry>("Bookings", e => e.GetText() == "45");
        DeskApp.OnLoop(() =>
        {
            var form = Dialog(price);
            price.SetText("60");
            // The last dropdown set to index 1, which the store check below expects to save as
            // status "done".
            DeskApp.All(form).OfType<DropDown>().Last().SetSelected(1);
            form.Response("save");
        });
        await Until(() => Stored(email, "bookings").OfType<JsonObject>().Any(b => (string?)b["id"] == "b1" && b["price"]?.GetValue<double>() == 60 && (string?)b["status"] == "done"));
        DeskApp.WaitFor<Label>(l => l.GetMapped() && l.GetText() == KitIntl.Money(60, "EUR", Lang.En));
        // With no new booking left, the badge is hidden.
        await Until(() => Badge(nav, "Bookings") is null);                  // nothing new left: no badge

        Tab(nav, "Clients");
        var add = DeskApp.WaitFor<Button>(b => b.GetLabel() == "+ kitd.new" && b.GetMapped());
        DeskApp.OnLoop(add.Activate);                                       // a new client with no name: refused, nothing sent
        var name = InForm<Entry>("Clients", e => e.GetText() == "");
        DeskApp.OnLoop(() => Dialog(name).Response("save"));
        // The refusal is a separate dialog with no heading.
        var tell = InForm<Adw.AlertDialog>(null, d => d.GetBody() == "kitd.required");
        DeskApp.OnLoop(() => tell.Response("ok"));
        // After the refusal, the name entry carries the error class.
        var again = InForm<Entry>("Clients", e => e.HasCssClass("error"));
        DeskApp.OnLoop(() => Dialog(again).Response("cancel"));
        // Still two clients, so the refused form sent nothing.
        Assert.Equal(2, Stored(email, "clients").Count);

        // The queue file under local application data.
        var queue = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "telronex", "kit-queue.json");
        try
        {
            await Down(true);                                                // the server unreachable: the edit waits in the queue file
            DeskApp.OnLoop(Row("Joana").Activate);
            var joana = InForm<Entry>("Clients", e => e.GetText() == "Joana");
            DeskApp.OnLoop(() => { joana.SetText("Joana Reis"); Dialog(joana).Response("save"); });
            DeskProgram.WaitLabel(l => l == "kitd.offline");
            Assert.Contains("Joana Reis", File.ReadAllText(queue));
        }
        finally { await Down(false); }
        Tab(nav, "Clients");                                                 // back: the queue drains
        // Draining both stores the rename and deletes the queue file.
        await Until(() => Stored(email, "clients").Any(c => (string?)c!["name"] == "Joana Reis") && !File.Exists(queue));

        Tab(nav, "Reviews");                                                 // the Google reviews: average and each one
        DeskApp.WaitFor<Label>(l => l.GetMapped() && l.GetText() == "Google reviews");
        // (5 + 4) / 2 = 4.5.
        Assert.Contains("4.5", DeskProgram.Labels());
        DeskApp.WaitFor<Label>(l => l.GetMapped() && l.GetText() == "★★★★☆  ·  Good cut");    // a review is read, not edited
        DeskApp.WaitFor<Label>(l => l.GetMapped() && l.GetText() == "★★★★★  ·  Lovely salon");

        var strip = DeskApp.WaitFor<Box>(b => b.GetMapped() && b.HasCssClass("ory-kit-ai"));   // the AI strip: a connected channel's switch
        // Only a switch inside the AI strip counts, so the classic dashboard's channel switch
        // can't match.
        var tg = DeskApp.WaitFor<Switch>(w => w.GetMapped() && w.GetTooltipText() == "Telegram" && w.GetSensitive() && DeskApp.All(strip).Contains(w));
        DeskApp.OnLoop(() => tg.SetActive(true));
        await Until(() => Req.True(Profile(email, "ia_ativa_tg")));
    }

    static JsonNode? Profile(string email, string field)
    {
        // A deep clone taken under the lock, or null when the field is absent.
        lock (Store.Lock) return Store.ByEmail[email].Profile[field]?.DeepClone();
    }

    static void Click(Button b) => DeskApp.OnLoop(b.Activate);

    [Fact]
    public async Task J42_PlanUsageFeedKpisChannelSwitchesSettingsFirstStepsAndQr()
    {
        // Seeds two conversations, three leads of which two are new, two bookings, and Telegram
        // connected with WhatsApp not. Segment "none" gives the classic dashboard.
        var email = await AccountAsync(desk, """
            {"conversations":[
              {"phone":"+351912345678","name":"Ana Sousa","channel":"whatsapp","needs":true,"messages":[{"role":"user","content":"Hi, what are your prices?","ts":1765357200}]},
              {"phone":"+351913333333","name":"Rui Lopes","channel":"web","needs":false,"messages":[{"role":"user","content":"Thanks!","ts":1765357300}]}],
             "leads":[{"name":"Marta","stage":"new"},{"name":"Joana","stage":"new"},{"name":"Rita","stage":"won"}],
             "bookings":[{"client_name":"Marta"},{"client_name":"Joana"}],
             "integrations":[{"slug":"telegram","connected":true},{"slug":"whatsapp","connected":false}]}
            """, "none", null);                                              // no business kit: the classic dashboard
        DeskProgram.Action("go-dashboard");
        DeskApp.WaitFor<Label>(l => l.GetMapped() && l.GetText() == "Free");     // the plan card: free, its interactions of 50, the upgrade
        DeskApp.WaitFor<Label>(l => l.GetMapped() && l.HasCssClass("ory-dash-inter") && l.GetText().EndsWith("/50"));
        DeskApp.WaitFor<Button>(b => b.GetMapped() && b.GetLabel() == "dash.upg.cta");
        foreach (var who in new[] { "Ana Sousa", "Rui Lopes" })             // the activity feed
            DeskApp.WaitFor<Box>(b => b.GetMapped() && b.HasCssClass("ory-dash-feed") && DeskApp.All(b).OfType<Label>().Any(l => l.GetText().StartsWith(who)));
        var mini = DeskApp.WaitFor<Box>(b => b.GetMapped() && b.HasCssClass("ory-dash-mini"));      // KPIs: new leads first
        // The first mini value is 2, the count of leads at stage new.
        Assert.Equal("2", DeskApp.OnLoop(() => DeskApp.All(mini).OfType<Label>().First(l => l.HasCssClass("ory-dash-minivalue")).GetText()));

        // Finds a small switch by tooltip, with a sensitivity that must equal can.
        Switch Channel(string tip, bool can) => DeskApp.WaitFor<Switch>(w => w.GetMapped() && w.HasCssClass("ory-sw-sm") && w.GetTooltipText() == tip && w.GetSensitive() == can);
        Assert.False(DeskApp.OnLoop(Channel("dash.walock", false).GetActive));   // WhatsApp, locked on the free plan: its AI stays off
        var tg = Channel("Telegram", true);
        DeskApp.OnLoop(() => tg.SetActive(true));
        await Until(() => Req.True(Profile(email, "ia_ativa_tg")));

        Click(DeskApp.WaitFor<Button>(b => b.GetMapped() && b.HasCssClass("ory-dash-chip") && b.GetLabel() == "1h"));   // auto-pause
        await Until(() => Profile(email, "auto_pause_minutes")?.GetValue<int>() == 60);
        var pace = DeskApp.WaitFor<Scale>(w => w.GetMapped() && w.GetTooltipText() == "w.bt_qa_pace");
        DeskApp.OnLoop(() => pace.SetValue(4));                              // the fastest pace: 3 s
        await Until(() => Profile(email, "response_pace_seconds")?.GetValue<int>() == 3);
        Click(DeskApp.WaitFor<Button>(b => b.GetMapped() && DeskApp.All(b).OfType<Label>().Any(l => l.GetText() == "w.bt_settings_title")));
        Click(DeskApp.WaitFor<Button>(b => b.GetMapped() && b.HasCssClass("ory-dash-chip") && b.GetLabel() == "dash.tr.both"));   // transcription
        await Until(() => (string?)Profile(email, "transcribe_mode") == "both");
        // The first mapped SpinButton once the settings are open is taken as the spam-guard limit.
        var limit = DeskApp.WaitFor<SpinButton>(w => w.GetMapped());
        DeskApp.OnLoop(() => limit.SetValue(40));                            // spam guard
        await Until(() => Profile(email, "spam_guard_limit")?.GetValue<int>() == 40);

        var steps = DeskApp.WaitFor<Box>(b => b.GetMapped() && b.HasCssClass("ory-fs-step") && b.HasCssClass("done"));   // first steps: the channel is done
        Assert.Contains("dash.fs_channel_t", Texts(steps));
        var next = DeskApp.WaitFor<Button>(b => b.GetMapped() && b.HasCssClass("ory-fs-go"));
        // The next first step's button names the interview step.
        Assert.Equal("dash.fs_interview_b", DeskApp.OnLoop(next.GetLabel));

        Click(DeskApp.WaitFor<Button>(b => b.GetMapped() && b.GetLabel() == "dash.wa.scan"));   // WhatsApp QR pairing
        // Unfolds the QR section of the WhatsApp dialog. The picture is then awaited until it has
        // a paintable.
        Click(InForm<Button>("WhatsApp", b => b.HasCssClass("ory-wa-fold")));
        var qr = InForm<Picture>("WhatsApp", p => p.GetPaintable() != null);
        using var http = new HttpClient();                                   // the phone that scans it opens its address: paired
        (await http.PostAsync(TestServer.Printed($"whatsapp QR for {email}: "), new FormUrlEncodedContent(new Dictionary<string, string> { ["phone"] = "351912345678" }))).EnsureSuccessStatusCode();
        DeskApp.WaitFor<Label>(l => l.GetMapped() && l.GetText() == "dash.wch.conn · 351912345678");
        // Once pairing completes, the dialog holding the QR code is gone.
        Assert.DoesNotContain(DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs()), d => DeskApp.All(d).Contains(qr));

        var book = DeskApp.WaitFor<Button>(b => b.GetMapped() && b.GetTooltipText() == "w.ag_open");   // this week's bookings: one deleted, counted again
        Click(book);
        Click(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "brain.ag_remove"));
        var sure = InDialog<Adw.AlertDialog>(d => d is Adw.AlertDialog a && a.GetBody() == "brain.ag_confirm_delete", _ => true);
        DeskApp.OnLoop(() => sure.Response("yes"));
        // The week's bookings card drops from 2 to 1 after the deletion.
        DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-dash-value") && l.GetText() == "1" && DeskApp.All(book).Contains(l));
    }

    [Fact]
    public async Task J44_ActivationRecommendationOpensTheWhatsAppConnect()
    {
        // Uses reflection into the desk assembly to clear the once-per-run flag and the
        // ActivationLater preference, so the activation dialog can show again.
        var desk_ = System.Reflection.Assembly.Load("Telronex.Desk");      // shown once per run: the run's count starts again
        object prefs() => desk_.GetType("Telronex.Desk.Services")!.GetProperty("Prefs")!.GetValue(null)!;
        DeskApp.OnLoop(() =>
        {
            desk_.GetType("Telronex.Desk.Views.ActivationDialog")!.GetField("_shownThisRun", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, false);
            prefs().GetType().GetProperty("ActivationLater")!.SetValue(prefs(), 0L);
        });
        await AccountAsync(desk, "{}", "none", null);
        // Records the dialogs already open, so the new one is found by exclusion.
        var before = DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs());
        DeskProgram.Action("go-dashboard");
        var rec = InDialog<Button>(d => !before.Contains(d), b => b.HasCssClass("ory-act-pri"));
        Assert.Equal("act1.ab", DeskApp.OnLoop(rec.GetLabel));
        Click(rec);
        // The main stack, the one with a chat page, switches to integrations.
        DeskApp.WaitFor<Stack>(s => s.GetChildByName("chat") is not null && s.GetVisibleChildName() == "integrations");
        Assert.DoesNotContain(DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs()), d => DeskApp.All(d).Contains(rec));
    }

    [Fact]
    public async Task J42_SmartSilenceOnAPaidPlanAsksBeforeItTurnsOn()
    {
        // A connected channel keeps the activation dialog from opening over the dashboard.
        var email = await AccountAsync(desk, """{"integrations":[{"slug":"telegram","connected":true}]}""", "none", null);   // a channel: no activation dialog
        using (var http = new HttpClient())                                  // the test's own call: a paid plan, where smart silence is offered
            (await http.PostAsync(new Uri(TestServer.Url, "__test/plan"), new StringContent($$"""{"email":"{{email}}","plan":"pro"}""",
                System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
        DeskProgram.Action("go-dashboard");
        DeskApp.WaitFor<Label>(l => l.GetMapped() && l.GetText() == "Pro");
        var silence = DeskApp.WaitFor<Switch>(w => w.GetMapped() && w.GetTooltipText() == "dash.ss.toggle");
        // Declines first, then accepts.
        foreach (var answer in new[] { "no", "yes" })                        // asked first: "no" leaves it off and unsaved
        {
            DeskApp.OnLoop(() => silence.SetActive(true));
            var ask = InForm<Adw.AlertDialog>("dash.sil.title", _ => true);
            DeskApp.OnLoop(() => ask.Response(answer));
            if (answer == "no")
            {
                DeskApp.WaitFor<Switch>(w => w == silence && !w.GetActive());
                // Declining saves nothing to the profile.
                Assert.Null(Profile(email, "smart_silence"));
            }
        }
        // Accepting stores smart_silence as true.
        await Until(() => Req.True(Profile(email, "smart_silence")));
        DeskProgram.WaitLabel(l => l == "dash.sg.empty");                   // the suggested replies card shows, empty, while silence is on
    }
}
