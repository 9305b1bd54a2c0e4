/*
 * End-to-end checks of the meetings page in the running desktop program, reached from the
 * dashboard rail, with each result confirmed through MeetingsService. Widget lookups run on the
 * GTK loop, and Showing requires every widget from the target up to its window to be visible and
 * chosen in any Stack. The tests cover sending the bot by link and making it leave, recorded
 * meetings seeded into the server store through a temp file, a join that first opens a remote
 * screen served by an X display and VNC started by the test, and scheduling and then editing a
 * meeting. Dialogs are found with Adw.Dialog.OpenDialogs and polled with Await, up to about 10
 * seconds.
 */
using Gtk;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// J65 meetings, reached from the rail, on the one running program (see DeskProgram).
[Collection("desk")]
public class MeetingsTests(DeskProgram desk)
{
    /// <summary>Shown: visible itself and up to its window, and the visible page of every stack on the way.</summary>
    static bool Showing(Widget w)
    {
        // Starts at the widget itself, so the window at the top must be visible as well, and every
        // Stack on the way must be showing the branch that holds it.
        for (var p = w; p is not null; p = p.GetParent())
            if (!p.GetVisible() || p.GetParent() is Stack s && s.GetVisibleChild() != p) return false;
        return true;
    }

    /// <summary>A shown button whose own label or a label inside it reads <paramref name="text"/>.</summary>
    static Button ButtonWith(string text) => DeskApp.WaitFor<Button>(b => Showing(b) && (b.GetLabel() == text || DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == text)));

    /// <summary>The live card's link field (its hint stands as its text) and its Go button.</summary>
    static (Entry Url, Button Go) LiveInput()
    {
        // The link entry is recognised because its text begins with the hint. Its Go button is the
        // entry's next sibling.
        var url = DeskApp.WaitFor<Entry>(e => Showing(e) && (e.GetText() ?? "").StartsWith("https://meet.google.com/…"));
        return (url, DeskApp.OnLoop(() => (Button)url.GetNextSibling()!));
    }

    /// <summary>
    /// Gathers the widgets of all visible toplevel windows, dialogs included, and keeps those that
    /// pass Showing.
    /// </summary>
    static List<Widget> Shown() => Window.ListToplevels().Where(w => w.GetVisible()).SelectMany(DeskApp.All).Where(Showing).ToList();

    // the rail opens the full page from a panel (from the chat, it opens the meetings section in the chat)
    static void OpenMeetings()
    {
        DeskProgram.Action("go-dashboard");
        // The rail button is found by its tooltip. The page counts as open once its Go button
        // shows.
        var rail = DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "cm.n_meetings");
        DeskApp.OnLoop(rail.Activate);
        ButtonWith("meet.bt_go");
    }

    [Fact]
    public async Task J65_SendTheBotByLinkSeeItLiveThenMakeItLeave()
    {
        var (_, email) = await desk.SignedInAsync();
        OpenMeetings();
        var (url, go) = LiveInput();
        Entry Url() => url;
        // An invalid link must not start a session, so no leave label may show. This is checked
        // right after the click.
        DeskApp.OnLoop(() => { Url().SetText("not a link"); go.Activate(); });
        Assert.Empty(DeskApp.OnLoop(() => Shown().OfType<Label>().Where(l => l.GetLabel() == "meet.bt_out").ToList()));
        DeskApp.OnLoop(() => { Url().SetText("https://zoom.us/j/123456789"); go.Activate(); });
        // With a valid link, the leave button appears and the server lists exactly one live
        // session with that URL.
        var leave = ButtonWith("meet.bt_out");
        var api = await DeskProgram.ApiAsAsync(email, "secret-pass-1");
        var live = await new Telronex.Core.Meetings.MeetingsService(api).LiveAsync();
        Assert.Equal("https://zoom.us/j/123456789", Assert.Single(live.Sessions).Url);
        DeskApp.OnLoop(leave.Activate);
        // After leaving, the live list is polled up to 50 times at 100 ms until it is empty.
        for (var i = 0; i < 50 && (await new Telronex.Core.Meetings.MeetingsService(api).LiveAsync()).Sessions.Count > 0; i++) await Task.Delay(100);
        Assert.Empty((await new Telronex.Core.Meetings.MeetingsService(api).LiveAsync()).Sessions);
    }

    [Fact]
    public async Task J65_RecordedMeetingsDetailDownloadResummariseDelete()
    {
        // the meetings the bot recorded arrive from outside: the server's seed file
        var email = $"m{Guid.NewGuid():N}@example.com";
        var seed = Path.GetTempFileName();
        // Two meetings are seeded: a ready one with a summary and one task, and a failed one that
        // has only a transcript.
        File.WriteAllText(seed, System.Text.Json.JsonSerializer.Serialize(new
        {
            accounts = new[] { new { email, password = "secret-pass-1", name = "Mia", data = new Dictionary<string, object>
            {
                ["profile"] = new { onboarding_done = true, terms_accepted_at = "2026-01-01T00:00:00Z" },
                ["meetings"] = new object[]
                {
                    new { titulo = "Kick-off", inicio = "2026-01-08T10:00:00Z", duracao_seg = 1800, estado = "pronta", resumo = "Plan agreed.",
                          tarefas = new[] { new { text = "Send quote", who = "Mia", done = false } } },
                    new { titulo = "Review", inicio = "2026-01-09T10:00:00Z", duracao_seg = 600, estado = "erro",
                          transcricao = "We looked at the numbers. Sales grew.\nNext call on Friday." },
                },
            } } },
        }));
        // The server loads the file into its store, then the test signs in through the program's
        // form and waits for the chat body.
        Telronex.Server.Store.Seed(seed);
        desk.SubmitSignIn(email, "secret-pass-1");
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody"));
        OpenMeetings();
        // The first meeting opens on its own, and both meeting rows must be showing.
        DeskApp.WaitFor<Entry>(e => Showing(e) && e.HasCssClass("ory-cmb-titleentry") && e.GetText() == "Kick-off");   // the first one opens
        Assert.Equal(2, DeskApp.OnLoop(() => Shown().Count(w => w.HasCssClass("ory-cmb-meet"))));
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "kick-off.txt");
        // The file dialog hook answers a save request with the temp file and any other kind with
        // null. It is reset in finally.
        FileDialog.Answer = (_, kind) => kind == FileDialog.Kind.Save ? [file] : null;
        try
        {
            DeskApp.OnLoop(ButtonWith("meet.t_dl").Activate);
            // Polls up to 5 seconds until the downloaded file holds the seeded task.
            for (var i = 0; i < 50 && !(File.Exists(file) && File.ReadAllText(file).Contains("Send quote")); i++) await Task.Delay(100);
            Assert.Contains("Send quote", await File.ReadAllTextAsync(file));
        }
        finally { FileDialog.Answer = null; }
        // The summary is edited and another meeting is opened in the same loop call, before any
        // save has settled.
        DeskApp.OnLoop(() =>                                                // the summary edited, then another meeting opened before it settles
        {
            Shown().OfType<TextView>().First(t => t.HasCssClass("ory-cmb-tr")).GetBuffer().SetText("Plan agreed, quote sent.", -1);
            Shown().Last(w => w.HasCssClass("ory-cmb-meet")).Activate();
        });
        DeskApp.WaitFor<Entry>(e => Showing(e) && e.HasCssClass("ory-cmb-titleentry") && e.GetText() == "Review");
        var api = await DeskProgram.ApiAsAsync(email, "secret-pass-1");
        for (var i = 0; i < 50 && (await new Telronex.Core.Meetings.MeetingsService(api).ListAsync()).All(m => m.Summary != "Plan agreed, quote sent."); i++) await Task.Delay(100);
        // The edited summary must be stored only on the meeting it was typed into, not on the one
        // opened after it.
        Assert.Equal(["Kick-off"], (await new Telronex.Core.Meetings.MeetingsService(api).ListAsync())
            .Where(m => m.Summary == "Plan agreed, quote sent.").Select(m => m.Title));   // saved to its own meeting
        // Making the failed summary again must show text that begins with the seeded transcript.
        DeskApp.OnLoop(ButtonWith("meet.t_redo").Activate);                  // the failed summary, made again
        DeskProgram.WaitLabel(l => l.StartsWith("We looked at the numbers. Sales grew."));
        DeskApp.OnLoop(ButtonWith("meet.t_del").Activate);
        Adw.AlertDialog? ask = null;
        // The delete confirmation is found by its ory-ask-meet class. After answering yes, only
        // the first meeting may remain.
        for (var i = 0; i < 50 && ask is null; i++, Thread.Sleep(100))
            ask = DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().OfType<Adw.AlertDialog>().LastOrDefault(d => d.HasCssClass("ory-ask-meet")));
        DeskApp.OnLoop(() => ask!.Response("yes"));
        for (var i = 0; i < 50 && (await new Telronex.Core.Meetings.MeetingsService(api).ListAsync()).Count > 1; i++) await Task.Delay(100);
        Assert.Equal("Kick-off", Assert.Single(await new Telronex.Core.Meetings.MeetingsService(api).ListAsync()).Title);
    }

    /// <summary>
    /// Runs find on the GTK loop up to 100 times, 100 ms apart, and returns the first non-null
    /// result. Otherwise it throws naming the type.
    /// </summary>
    static T Await<T>(Func<T?> find) where T : class
    {
        for (var i = 0; i < 100; i++, Thread.Sleep(100))
            if (DeskApp.OnLoop(find) is { } hit) return hit;
        throw new TimeoutException("not found: " + typeof(T).Name);
    }

    [Fact]
    public async Task J65_GoogleMeetWaitsForTheAisAccountConnectedThroughTheRemoteScreen()
    {
        // the remote screen: Debian's x11vnc on an Xvfb display, bridged by the server (as ./start runs them)
        var n = Enumerable.Range(150, 50).First(d => !File.Exists($"/tmp/.X{d}-lock"));
        // Binds port 0 so the system chooses a free port, then releases it for the VNC server to
        // use.
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        var port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var xvfb = System.Diagnostics.Process.Start("Xvfb", $":{n} -screen 0 1024x640x24 -nolisten tcp")!;
        // Waits up to 5 seconds for the display's socket before starting the VNC server against
        // it.
        for (var i = 0; i < 50 && !File.Exists($"/tmp/.X11-unix/X{n}"); i++) await Task.Delay(100);
        using var vnc = System.Diagnostics.Process.Start("x11vnc", $"-display :{n} -rfbport {port} -localhost -passwd s3cret -forever -shared -quiet")!;
        // Points the program at the VNC server's address and password through these environment
        // variables.
        Environment.SetEnvironmentVariable("TELRONEX_SCREEN_VNC", $"127.0.0.1:{port}");
        Environment.SetEnvironmentVariable("TELRONEX_SCREEN_PASSWORD", "s3cret");
        try
        {
            var (_, email) = await desk.SignedInAsync();
            OpenMeetings();
            var (url, go) = LiveInput();
            // Gives the page time to read the AI account's state before the link is sent.
            await Task.Delay(1500);                                        // the page has read the AI account's state
            DeskApp.OnLoop(() => { url.SetText("https://meet.google.com/abc-defg-hij"); go.Activate(); });
            // Because the AI's Google account is not connected, the join asks first. Answering yes
            // opens the remote screen.
            var ask = Await(() => Adw.Dialog.OpenDialogs().OfType<Adw.AlertDialog>().LastOrDefault(d => d.GetBody() == "meet.gblk"));
            DeskApp.OnLoop(() => ask.Response("yes"));                      // connect the AI's Google account first
            // The remote screen dialog is the one holding a Picture whose requested width is 1024,
            // the width of the Xvfb screen.
            var screen = Await(() => Adw.Dialog.OpenDialogs().LastOrDefault(d => DeskApp.All(d).Any(w => w is Picture p && SizeRequest(p).W == 1024)));
            // Waits while a spinner whose parent is visible remains, up to 50 polls, before
            // pressing done.
            for (var i = 0; i < 50 && DeskApp.OnLoop(() => DeskApp.All(screen).OfType<Spinner>().Any(w => w.GetParent()!.GetVisible())); i++) await Task.Delay(100);
            DeskApp.OnLoop(() => DeskApp.All(screen).OfType<Button>().First(b => DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "meet.gt_done")).Activate());
            var api = await DeskProgram.ApiAsAsync(email, "secret-pass-1");
            var meetings = new Telronex.Core.Meetings.MeetingsService(api);
            // The session appears only once the account is connected, so the live list is polled
            // before both assertions.
            for (var i = 0; i < 50 && (await meetings.LiveAsync()).Sessions.Count == 0; i++) await Task.Delay(100);
            Assert.True((await meetings.AiGoogleAsync()).Connected);
            Assert.Equal("https://meet.google.com/abc-defg-hij", Assert.Single((await meetings.LiveAsync()).Sessions).Url);   // the join waited for it
        }
        finally
        {
            // Both processes are killed and the VNC address variable is cleared, even when an
            // assertion fails.
            vnc.Kill(); xvfb.Kill();
            Environment.SetEnvironmentVariable("TELRONEX_SCREEN_VNC", null);
        }

        static (int W, int H) SizeRequest(Widget w) { w.GetSizeRequest(out var x, out var y); return (x, y); }
    }

    [Fact]
    public async Task J65_ScheduleAMeetingThenEditIt()
    {
        var (_, email) = await desk.SignedInAsync();
        var api = await DeskProgram.ApiAsAsync(email, "secret-pass-1");
        // Posting to the OAuth start URL stands for granting Zoom access, so the meeting can be
        // created on Zoom.
        using (var http = new HttpClient())                                // Zoom connected: it makes the meeting itself
            await http.PostAsync(await new Telronex.Core.Connectors.ConnectorsService(api).OAuthStartAsync("zoom"), null);
        OpenMeetings();
        DeskApp.OnLoop(ButtonWith("meet.nc_b").Activate);
        // The new-meeting dialog is recognised by its platform buttons, and the one labelled Zoom
        // is chosen.
        var dialog = Await(() => Adw.Dialog.OpenDialogs().LastOrDefault(d => DeskApp.All(d).Any(w => w.HasCssClass("ory-cmb-plat"))));
        Widget In(Func<Widget, bool> match) => DeskApp.All(dialog).First(match);
        DeskApp.OnLoop(() => ((Button)In(w => w.HasCssClass("ory-cmb-plat") && DeskApp.All(w).OfType<Label>().Any(l => l.GetLabel() == "Zoom"))).Activate());
        var save = Await(() => DeskApp.All(dialog).OfType<Button>().FirstOrDefault(b => DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "meet.mt_go")));
        // Saving with no title must show the need label and create nothing.
        DeskApp.OnLoop(save.Activate);                                     // no title yet: refused
        Await(() => DeskApp.All(dialog).OfType<Label>().FirstOrDefault(l => l.GetLabel() == "meet.mt_need" && l.GetVisible()));
        DeskApp.OnLoop(() =>
        {
            var entries = DeskApp.All(dialog).OfType<Entry>().ToList();
            // The first entry in the dialog is the title. The attendee entry is found by its
            // placeholder.
            entries[0].SetText("Pricing call");
            entries.First(e => e.GetPlaceholderText() == "email@…").SetText("rui@example.org");
            save.Activate();
        });
        // The success label shows, then the server must list exactly one upcoming meeting with
        // that title, attendee and platform.
        Await(() => DeskApp.All(dialog).OfType<Label>().FirstOrDefault(l => l.GetLabel() == "meet.mt_ok"));
        var meetings = new Telronex.Core.Meetings.MeetingsService(api);
        var made = Assert.Single(await meetings.UpcomingAsync(DateTime.Now));
        Assert.Equal(("Pricing call", "rui@example.org", "zoom"), (made.Title, made.Attendees, made.Platform));
        // The dialog is force-closed so that the upcoming list's edit button becomes the one
        // shown.
        DeskApp.OnLoop(() => dialog.ForceClose());
        var edit = DeskApp.WaitFor<Button>(b => Showing(b) && b.GetTooltipText() == "meet.upt_edit");   // the upcoming list has it
        DeskApp.OnLoop(edit.Activate);
        // The edit form is the open dialog holding an entry with the current title.
        var form = Await(() => Adw.Dialog.OpenDialogs().LastOrDefault(d => DeskApp.All(d).OfType<Entry>().Any(e => e.GetText() == "Pricing call")));
        DeskApp.OnLoop(() =>
        {
            DeskApp.All(form).OfType<Entry>().First(e => e.GetText() == "Pricing call").SetText("Pricing call, v2");
            DeskApp.All(form).OfType<Button>().First(b => DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "meet.edt_save")).Activate();
        });
        // Polls the scheduled meeting up to 50 times at 100 ms until the new title is saved.
        for (var i = 0; i < 50 && (await meetings.ScheduledAsync(made.Id)).Title != "Pricing call, v2"; i++) await Task.Delay(100);
        Assert.Equal("Pricing call, v2", (await meetings.ScheduledAsync(made.Id)).Title);
    }
}
