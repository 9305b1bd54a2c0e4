/*
 * Drives the desk program through its Code feature. The first test switches Code on from
 * Connectors once the account's plan is raised through the test server's __test/plan endpoint. It
 * then opens Code from the chat sidebar, asks in server mode, and finds the chat again in the
 * history drawer. The second test sets the TELRONEX_CODE_LOCAL environment switch and works in a
 * temporary folder, checking a listing, a terminal command, planned edits with a confirmation, a
 * command, an HTTP preview and an undo against the real files.
 */
using System.Net.Http.Json;
using Gtk;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// J72: TELRONEX Code switched on from Connectors (a paid plan: the free one is refused), then opened from the chat
// sidebar's entry and asked something in server mode; its chat is kept in the history.
[Collection("desk")]
public class CodeTests(DeskProgram desk)
{
    [Fact]
    public async Task J72_ActivateFromConnectorsThenAskInServerMode()
    {
        var (_, email) = await desk.SignedInAsync();
        // Opens Integrations and then the Code card. It is called again after a reload, because
        // the reload rebuilds the page.
        void Card()
        {
            DeskProgram.Action("go-integrations");
            DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-cmb-card") && b.GetTooltipText() == "TELRONEX Code").Activate);
        }
        Card();                                                          // the free plan: shown, but it can't be switched on
        var activate = DeskApp.WaitFor<Button>(b => DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "conn.oc_activate"));
        // On the free plan the activate button exists, but Pages.Usable reports that it can't be
        // used.
        Assert.False(DeskApp.OnLoop(() => Pages.Usable(activate)));
        using (var http = new HttpClient { BaseAddress = TestServer.Url })
            (await http.PostAsJsonAsync("__test/plan", new { email, plan = "pro" })).EnsureSuccessStatusCode();
        DeskProgram.Action("reload");
        Card();
        var page = Pages.Of("integrations");
        Pages.Click(page, "conn.oc_activate");
        Pages.Click(page, "conn.oc_go_chat");

        DeskProgram.Action("reload");                                    // the chat page reads the code's status as it is built
        var entry = DeskApp.WaitFor<Button>(b => DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "TELRONEX Code" && l.HasCssClass("ory-side-text")));
        DeskApp.OnLoop(entry.Activate);
        // Waits until the input is sensitive, meaning the code chat is ready to accept text.
        var input = DeskApp.WaitFor<TextView>(t => t.HasCssClass("ory-code-input") && t.GetSensitive());
        DeskProgram.WaitLabel(l => l == "code.start_open");              // a new code chat, ready
        DeskApp.OnLoop(() =>
        {
            input.GetBuffer().SetText("Make a landing page", -1);
            Widget w = input;
            while (!DeskApp.All(w).OfType<Button>().Any(b => b.HasCssClass("ory-send"))) w = w.GetParent()!;
            DeskApp.All(w).OfType<Button>().First(b => b.HasCssClass("ory-send")).Activate();
        });
        DeskProgram.WaitLabel(l => l.Contains("Make a landing page") && l.Contains("Stand-in coder"));

        var code = new Telronex.Core.Code.CodeService(await DeskProgram.ApiAsAsync(email, "secret-pass-1"), Telronex.Core.I18n.Lang.En);
        // Exactly one code chat on the server mentions the request. Its title is matched below as
        // the history entry's tooltip.
        var chat = Assert.Single(await code.ChatsAsync(), c => c.Title!.Contains("landing page"));
        bool Asked() => DeskProgram.Labels().Any(l => l.Contains("Make a landing page") && l.Contains("Stand-in coder"));
        // Fails after 200 polls of 100 ms, about 20 s.
        static void Until(Func<bool> done) { for (var i = 0; !done(); i++) { Assert.True(i < 200, "timed out"); Thread.Sleep(100); } }
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "TELRONEX Code" && l.HasCssClass("ory-side-text"))).Activate);
        // Opening the entry again starts an empty code chat, so the asked line disappears.
        Until(() => !Asked());                                           // the entry again: a new code chat
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "code.n_hist").Activate);   // the history drawer
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == chat.Title).Activate);
        // Picking the chat from the history brings the asked line back.
        Until(Asked);
    }

    [Fact]
    public async Task J72_LocalModeWorksInAFolderWithTheServerDeciding()
    {
        // A temporary folder holding one file, for the local tools to find.
        var folder = Directory.CreateTempSubdirectory("project").FullName;
        File.WriteAllText(Path.Combine(folder, "index.html"), "<h1>Shop</h1>");
        // Cleared in the outer finally, so the switch does not carry over to other tests.
        Environment.SetEnvironmentVariable("TELRONEX_CODE_LOCAL", "1");  // local mode is released by this switch
        try
        {
            var (api, email) = await desk.SignedInAsync();
            using (var http = new HttpClient { BaseAddress = TestServer.Url })
                (await http.PostAsJsonAsync("__test/plan", new { email, plan = "pro" })).EnsureSuccessStatusCode();
            // Activates Code through the API instead of the Connectors page.
            await new Telronex.Core.Connectors.ConnectorsService(api).ActivateCodeAsync();
            DeskProgram.Action("reload");
            DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "TELRONEX Code" && l.HasCssClass("ory-side-text"))).Activate);
            var input = DeskApp.WaitFor<TextView>(t => t.HasCssClass("ory-code-input") && t.GetSensitive());
            DeskProgram.WaitLabel(l => l == "code.start_open");
            DeskApp.OnLoop(() =>                                          // the window has room: the side panel (terminal, preview) shows beside the chat
            {
                Widget w = input;
                while (w is not Overlay { Child: Paned }) w = w.GetParent()!;
                w.SetSizeRequest(1400, 900);
            });
            // The folder chooser answers with the temporary folder. Other dialog kinds get null.
            FileDialog.Answer = (_, kind) => kind == FileDialog.Kind.SelectFolder ? [folder] : null;
            void Send(string text) => DeskApp.OnLoop(() =>
            {
                input.GetBuffer().SetText(text, -1);
                Widget w = input;
                while (!DeskApp.All(w).OfType<Button>().Any(b => b.HasCssClass("ory-send"))) w = w.GetParent()!;
                DeskApp.All(w).OfType<Button>().First(b => b.HasCssClass("ory-send")).Activate();
            });
            try
            {
                Send("What is in here?");
                DeskProgram.WaitLabel(l => l.Contains("index.html") && l.Contains("folder holds"));   // the server read what list_dir found here
            }
            finally { FileDialog.Answer = null; }
            var term = DeskApp.WaitFor<Entry>(e => e.HasCssClass("ory-code-term-in"));
            DeskApp.OnLoop(() => { term.SetText("echo made-by-bash > out.txt && cat out.txt"); term.Activate(); });
            // Excludes the label that echoes the command, so only the command's output matches.
            DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-code-term-cmd") is false && l.GetLabel() == "made-by-bash");
            Assert.Equal("made-by-bash", File.ReadAllText(Path.Combine(folder, "out.txt")).Trim());

            // steps planned from the request, one a turn: writing over a file asks first, then the edit, the command and the preview
            Send("create index.html with <p>Store</p>; then change Store to Big Store in index.html; then run wc -c index.html; then preview index.html");
            // Overwriting the existing index.html asks first. GetMapped picks the Allow button
            // that is actually on screen.
            DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetLabel() == "code.l_allow" && b.GetMapped()).Activate);
            // Takes the loopback preview address, with its port, from the label that reports
            // open_preview's answer.
            var preview = System.Text.RegularExpressions.Regex.Match(DeskProgram.WaitLabel(l => l.Contains("open_preview answered")), @"http://127\.0\.0\.1:\d+/index\.html").Value;
            // After the create and the edit, the file holds exactly the new paragraph and a
            // newline.
            Assert.Equal("<p>Big Store</p>\n", File.ReadAllText(Path.Combine(folder, "index.html")));
            // 17 bytes: "<p>Big Store</p>" is 16 characters, plus the newline.
            Assert.Contains(DeskProgram.Labels(), l => l.Contains("run_command answered: 17 index.html"));   // each result read back
            using (var browser = new HttpClient())
                Assert.Contains("Big Store", await browser.GetStringAsync(preview));
            // Undo returns the file to its content from before the planned steps.
            DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetLabel() == "code.undo" && b.GetMapped()).Activate);
            Assert.Equal("<h1>Shop</h1>", File.ReadAllText(Path.Combine(folder, "index.html")));
        }
        finally { Environment.SetEnvironmentVariable("TELRONEX_CODE_LOCAL", null); }
    }
}
