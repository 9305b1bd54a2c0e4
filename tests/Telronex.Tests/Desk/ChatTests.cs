/*
 * Drives the chat workspace of the running desktop program: sending and stopping messages,
 * credits, the conversation sidebar and its menus, projects, search, attachments and file viewers,
 * direct messages, the quick bar window, the media library, the tasks and automations cards, page
 * tabs, a route opened by URI and the voice call. Each test signs in, directly or after onboarding
 * a fresh account, then acts on widgets found by CSS class, tooltip or label. It checks the
 * outcome on screen, or on the server through ChatService and other clients, or by reading
 * Telronex.Server.Store under its lock. Until, WaitCount, RowMenu and Twice poll or retry, because
 * the widgets are drawn again after each change. FileDialog.Answer is set for each file-picking
 * test and reset to null in finally.
 */
using Gtk;
using Telronex.Core.Chat;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// The chat workspace's jobs (J31-J41), on the one running program (see DeskProgram).
[Collection("desk")]
public class ChatTests(DeskProgram desk)
{
    /// <summary>
    /// Every widget under each visible toplevel window, flattened into one list. Most lookups below
    /// take their first or last match from this list.
    /// </summary>
    static List<Widget> Shown() => Window.ListToplevels().Where(w => w.GetVisible()).SelectMany(DeskApp.All).ToList();

    /// <summary>
    /// Waits for the send button. At the start of a test this serves as a sign that the chat is
    /// ready.
    /// </summary>
    static Button Send() => DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-send"));

    /// <summary>Types into the composer and presses send (on the loop).</summary>
    static void Say(string text) => DeskApp.OnLoop(() =>
    {
        // The composer and the send button are each the first match across all visible windows.
        Shown().OfType<TextView>().First(t => t.HasCssClass("ory-input")).GetBuffer().SetText(text, -1);
        Shown().OfType<Button>().First(b => b.HasCssClass("ory-send")).Activate();
    });

    /// <summary>The stand-in AI's reply to <paramref name="text"/>, once shown.</summary>
    static string Reply(string text) => DeskProgram.WaitLabel(l => l.Contains("Stand-in assistant") && l.Contains(text));

    /// <summary>
    /// A ChatService for the given account, used to read back what the screen saved.
    /// </summary>
    static async Task<ChatService> ServerAs(string email) => new(await DeskProgram.ApiAsAsync(email, "secret-pass-1"));

    /// <summary>
    /// The chat counts as idle while the send button's tooltip is cm.send. During a reply the same
    /// button reads Stop, as asserted in the stop step below.
    /// </summary>
    static bool Idle() => DeskApp.OnLoop(() => Shown().OfType<Button>().Any(b => b.HasCssClass("ory-send") && b.GetTooltipText() == "cm.send"));

    [Fact]
    public async Task J31_SendStreamStopAndNoCredits()
    {
        var (api, email) = await desk.SignedInAsync();
        Send();
        Say("   ");                                                      // nothing to send: nothing happens
        Say("How many leads are there");
        Reply("How many leads are there");
        // Up to 100 polls, 50 ms apart, until the reply has finished and the server holds it.
        for (var i = 0; i < 100 && !Idle(); i++) Thread.Sleep(50);
        var chat = await ServerAs(email);
        // The account has exactly one conversation, so Single picks it. Its last two messages are
        // the question and the reply.
        var kept = await chat.ConversationAsync((await chat.ConversationsAsync()).Single().Id);
        Assert.Equal(["user", "assistant"], kept.Messages.TakeLast(2).Select(m => m.Role));   // after the first-run nudge
        Assert.Equal("How many leads are there", kept.Messages[^2].Content);
        DeskProgram.WaitLabel(l => l == "1 / 50");                       // the usage meter, as the server counts
        // Act takes the action row of the last reply shown, which is the last ory-actions widget
        // in Shown.
        Button Act(string tip) => DeskApp.OnLoop(() => DeskApp.All(Shown().Last(w => w.HasCssClass("ory-actions"))).OfType<Button>().First(x => x.GetTooltipText() == tip));
        DeskApp.OnLoop(Act("chat.act.copy").Activate);                   // the reply's own actions: copy, then a thumbs up
        // Copying the reply puts text containing the question on the clipboard. It is read through
        // the send button's clipboard, and an empty string stands in when there is none.
        Assert.Contains("How many leads are there", DeskApp.OnLoop(() => Shown().OfType<Button>().First(b => b.HasCssClass("ory-send")).GetClipboard().Text) ?? "");
        DeskApp.OnLoop(Act("chat.act.good").Activate);
        // Reads the feedback collection straight from the server's store, under its lock.
        List<string?> Ratings() { lock (Telronex.Server.Store.Lock) return Telronex.Server.Store.ByEmail[email].Col("feedback").Select(f => (string?)f["rating"]?.ToString()).ToList(); }
        // Exactly one rating, "up", must be recorded.
        await Until(() => Task.FromResult(Ratings().SequenceEqual(["up"])));

        DeskApp.OnLoop(() =>                                             // send, then stop before the answer
        {
            Shown().OfType<TextView>().First(t => t.HasCssClass("ory-input")).GetBuffer().SetText("Stop this one", -1);
            var send = Shown().OfType<Button>().First(b => b.HasCssClass("ory-send"));
            send.Activate();
            // Right after send, the same button reads Stop. Pressing it again within the same
            // OnLoop call stops the exchange before any reply arrives.
            Assert.Equal("Stop", send.GetTooltipText());
            send.Activate();
        });
        for (var i = 0; i < 100 && !Idle(); i++) Thread.Sleep(50);
        Assert.True(Idle());
        // A short pause leaves time for a late reply to show, before asserting that none did.
        Thread.Sleep(300);
        Assert.DoesNotContain(DeskProgram.Labels(), l => l.Contains("Stand-in assistant") && l.Contains("Stop this one"));

        var own = new ChatService(api);                                 // the credits run out
        // Charges until UsageAsync or ChargeAsync reports Out. The loop body is empty because each
        // charge is done in the loop's step.
        for (var u = await own.UsageAsync(); !u.Out; u = await own.ChargeAsync("test")) { }
        Say("One more question");
        DeskProgram.WaitLabel(l => l == "chat.noCredits");
        // Waits for the billing button that comes with the no-credits message. The alert dialog is
        // then picked out by its heading.
        DeskApp.Button("chat.openBilling");
        var prompt = DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().OfType<Adw.AlertDialog>().Last(d => d.GetHeading() == "chat.nocred.t"));
        DeskApp.OnLoop(() => prompt.Response("go"));                    // the prompt leads to billing, talked through in the chat
        DeskProgram.WaitLabel(l => l.StartsWith("cm.pb.pre ") && l.Contains("billing", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Emits a click on the widget's first GestureClick. It is used for widgets that react to
    /// clicks rather than to Activate.
    /// </summary>
    static void Tap(Widget w) => DeskApp.OnLoop(() => w.Controllers.OfType<GestureClick>().First().EmitClick());

    /// <summary>
    /// Retries an async check every 100 ms, up to 100 times, then asserts it once more. A check
    /// that never passes fails here after about ten seconds.
    /// </summary>
    static async Task Until(Func<Task<bool>> done)
    {
        for (var i = 0; i < 100 && !await done(); i++) await Task.Delay(100);
        Assert.True(await done());
    }

    /// <summary>The sidebar row of the conversation titled <paramref name="title"/>: opens its menu and picks <paramref name="item"/>.</summary>
    static Widget ConvMenu(string title, string item) => RowMenu(b => b.HasCssClass("ory-cm-conv") && (b.GetTooltipText() ?? "").Contains(title), item);

    /// <summary>A two-step item: pressed, then its "sure" (pressed again when the list was drawn anew in between).</summary>
    static void Twice(Func<Box, bool> which, string item, Action? armed = null)
    {
        // Up to six tries. A TimeoutException on tries 0 to 4 reopens the menu, and on the sixth
        // try the filter fails and the exception propagates.
        for (var tries = 0; ; tries++)
        {
            var row = RowMenu(which, item);
            Button sure;
            // The sure button must be inside the row found on this pass, and the wait lasts 3. A
            // redrawn list holds a new row, so the old row's sure button is never matched.
            try { sure = DeskApp.WaitFor<Button>(b => b.HasCssClass("sure") && DeskApp.All(row).Contains(b), 3); }
            catch (TimeoutException) when (tries < 5) { continue; }
            // armed runs after the first press and before the confirmation, so it can check that
            // nothing has changed yet.
            armed?.Invoke();
            DeskApp.OnLoop(sure.Activate);
            return;
        }
    }

    /// <summary>
    /// Finds the row, opens its menu and presses the named item. The row is returned so that
    /// callers can look inside it.
    /// </summary>
    static Widget RowMenu(Func<Box, bool> which, string item)
    {
        for (var tries = 0; ; tries++)                                    // the list is drawn again after each change: take the row shown now
        {
            var row = DeskApp.WaitFor(which);
            // ory-cm-k is the row's own menu button.
            DeskApp.OnLoop(() => DeskApp.All(row).OfType<Button>().First(b => b.HasCssClass("ory-cm-k")).Activate());
            try
            {
                // The item must be visible, carry the label and belong to this row, and the wait
                // lasts 2. A timeout on tries 0 to 4 starts over with the row shown now.
                var pick = DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-cm-pop-item") && b.GetVisible()
                    && DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == item) && DeskApp.All(row).Contains(b), 2);
                DeskApp.OnLoop(pick.Activate);
                return row;
            }
            catch (TimeoutException) when (tries < 5) { }
        }
    }

    [Fact]
    public async Task J33_HistoryListPinRenameMoveShareArchiveDelete()
    {
        var (_, email) = await desk.SignedInAsync();
        Say("Plan the spring campaign");
        Reply("Plan the spring campaign");
        for (var i = 0; i < 100 && !Idle(); i++) Thread.Sleep(50);
        // new-chat starts a second conversation, so two are listed.
        DeskProgram.Action("new-chat");
        Say("Draft the autumn newsletter");
        Reply("Draft the autumn newsletter");
        for (var i = 0; i < 100 && !Idle(); i++) Thread.Sleep(50);
        var chat = await ServerAs(email);
        // Finds a conversation on the server by part of its title. It returns null once none
        // matches, which the archive step relies on.
        async Task<ConversationSummary?> Conv(string t) => (await chat.ConversationsAsync()).FirstOrDefault(c => c.Title.Contains(t));

        DeskApp.WaitFor<Box>(b => b.HasCssClass("ory-cm-day"));           // today's group, open: both are listed
        DeskApp.WaitFor<Box>(b => b.HasCssClass("ory-cm-conv") && (b.GetTooltipText() ?? "").Contains("spring"));
        DeskApp.WaitFor<Box>(b => b.HasCssClass("ory-cm-conv") && (b.GetTooltipText() ?? "").Contains("autumn"));

        ConvMenu("spring", "cm.pin");
        // The pin must reach the server.
        await Until(async () => (await Conv("spring"))?.Pinned == true);

        ConvMenu("spring", "cm.rename");
        var entry = DeskApp.WaitFor<Entry>(e => e.HasCssClass("ory-cm-inline"));
        DeskApp.OnLoop(() => { entry.SetText(""); entry.Activate(); });  // an empty name changes nothing
        ConvMenu("spring", "cm.rename");
        entry = DeskApp.WaitFor<Entry>(e => e.HasCssClass("ory-cm-inline"));
        DeskApp.OnLoop(() => { entry.SetText("Spring plan 2027"); entry.Activate(); });
        // The new name shows in the server's title.
        await Until(async () => await Conv("Spring plan 2027") is not null);

        ConvMenu("Spring plan 2027", "cm.move");
        var project = DeskApp.WaitFor<Entry>(e => e.HasCssClass("ory-cm-pop-entry"));
        // Typing a new project name and pressing Enter creates the project and moves the
        // conversation into it.
        DeskApp.OnLoop(() => { project.SetText("Marketing"); project.Activate(); });
        await Until(async () => (await Conv("Spring plan 2027"))?.Project == "Marketing");
        Assert.Contains(await chat.ProjectsAsync(), p => p.Name == "Marketing");
        // A project row is an ory-cm-proj box that holds a label with the project's name.
        bool Project(Box b, string name) => b.HasCssClass("ory-cm-proj") && DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == name);
        RowMenu(b => Project(b, "Marketing"), "cm.rename");               // the project renamed: its conversation follows
        entry = DeskApp.WaitFor<Entry>(e => e.HasCssClass("ory-cm-inline"));
        DeskApp.OnLoop(() => { entry.SetText("Campaigns"); entry.Activate(); });
        await Until(async () => (await Conv("Spring plan 2027"))?.Project == "Campaigns");
        Twice(b => Project(b, "Campaigns"), "cm.delProj");               // deleted in two steps: the conversation stays, out of it
        // Once the project is deleted, no projects remain and the conversation's Project is an
        // empty string, not null.
        await Until(async () => (await chat.ProjectsAsync()).Count == 0 && (await Conv("Spring plan 2027"))?.Project == "");

        ConvMenu("autumn", "cm.share");
        await Until(async () => (await Conv("autumn"))?.Shared == true);
        string? Clip() => DeskApp.OnLoop(() => Shown().OfType<Button>().First(b => b.HasCssClass("ory-send")).GetClipboard().Text);
        // The share link arrives on the clipboard shortly after sharing, so it is polled up to 50
        // times, 100 ms apart.
        for (var i = 0; i < 50 && !(Clip() ?? "").Contains("/share/"); i++) Thread.Sleep(100);
        Assert.Contains("/share/", Clip() ?? "");                        // the link, copied

        ConvMenu("autumn", "cm.archive");
        // An archived conversation no longer appears in ConversationsAsync, so Conv returns null.
        await Until(async () => await Conv("autumn") is null);

        // The armed check blocks on the async lookup and asserts that the conversation still
        // exists between the two presses.
        Twice(b => b.HasCssClass("ory-cm-conv") && (b.GetTooltipText() ?? "").Contains("Spring plan 2027"), "cm.del",
            () => Assert.NotNull(Conv("Spring plan 2027").GetAwaiter().GetResult()));   // two steps: armed, then deleted
        // After the second step no conversation remains: the other one was archived above.
        await Until(async () => (await chat.ConversationsAsync()).Count == 0);
    }

    /// <summary>A conversation kept on the server as the program keeps one, under a working title.</summary>
    static Task Kept(Telronex.Core.Api.TelronexApi api, string title, params string[] userLines) => api.PostJsonAsync("assistant/conversations", new System.Text.Json.Nodes.JsonObject
    {
        ["title_auto"] = title,
        ["messages"] = new System.Text.Json.Nodes.JsonArray([.. userLines.SelectMany(l => new System.Text.Json.Nodes.JsonNode?[] {
            new System.Text.Json.Nodes.JsonObject { ["role"] = "user", ["content"] = l }, new System.Text.Json.Nodes.JsonObject { ["role"] = "assistant", ["content"] = "Noted: " + l } })]),
    }, (System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Text.Json.JsonElement>)System.Text.Json.JsonSerializerOptions.Default.GetTypeInfo(typeof(System.Text.Json.JsonElement)));

    /// <summary>
    /// A visible popover item whose inner label equals the given text.
    /// </summary>
    static Button PopItem(string label) => DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-cm-pop-item") && b.GetVisible() && DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == label));

    [Fact]
    public async Task J33_NewProjectRetitleUnshareFindFilesAndMoveInto()
    {
        var (api, email) = await desk.SignedInAsync();
        // Both conversations are kept under the working title Draft. The first one's user lines
        // carry a file tag and an image tag, which the files menu lists later.
        await Kept(api, "Draft", "Plan the spring campaign [file: prices.csv]", "Add the [image: /static/chat/tulips.png] poster");
        await Kept(api, "Draft", "Draft the autumn newsletter");
        var chat = await ServerAs(email);
        async Task<ConversationSummary?> Conv(string t) => (await chat.ConversationsAsync()).FirstOrDefault(c => c.Title.Contains(t));

        // The "new project" row reacts to a click gesture, not to Activate, so it is tapped.
        Tap(DeskApp.WaitFor<Box>(b => b.HasCssClass("ory-cm-proj") && DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "cm.newProject")));
        var name = DeskApp.WaitFor<Entry>(e => e.HasCssClass("ory-cm-inline") && e.GetPlaceholderText() == "cm.projName");
        DeskApp.OnLoop(() => { name.SetText("  "); name.Activate(); });  // no name: no project
        Tap(DeskApp.WaitFor<Box>(b => b.HasCssClass("ory-cm-proj") && DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "cm.newProject")));
        name = DeskApp.WaitFor<Entry>(e => e.HasCssClass("ory-cm-inline") && e.GetPlaceholderText() == "cm.projName");
        DeskApp.OnLoop(() => { name.SetText("Clients"); name.Activate(); });
        // Exactly one project, Clients, is created; the blank attempt made none.
        await Until(async () => (await chat.ProjectsAsync()).Select(p => p.Name).SequenceEqual(["Clients"]));
        // the list, loaded again, holds working titles: they are settled from the first line
        DeskApp.WaitFor<Box>(b => b.HasCssClass("ory-cm-conv") && (b.GetTooltipText() ?? "").StartsWith("Plan the spring campaign"));
        // Both titles are now taken from each conversation's first line. Order sorts them, so
        // autumn comes before spring.
        Assert.Equal(["Draft the autumn newsletter", "Plan the spring campaign"], (await chat.ConversationsAsync()).Select(c => c.Title).Order());

        ConvMenu("autumn", "cm.share");
        await Until(async () => (await Conv("autumn"))?.Shared == true);
        ConvMenu("autumn", "cm.unshare");
        await Until(async () => (await Conv("autumn"))?.Shared == false);

        ConvMenu("autumn", "cv.find");                                   // words in one conversation
        var find = DeskApp.WaitFor<SearchEntry>(e => e.GetPlaceholderText() == "cv.find");
        // A word that is not in the conversation shows cm.noMatch.
        DeskApp.OnLoop(() => find.SetText("winter"));
        DeskProgram.WaitLabel(l => l == "cm.noMatch");
        DeskApp.OnLoop(() => find.SetText("newsletter"));
        // A match shows the user line, and the reply below it in a small label.
        DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-side-text") && (l.GetLabel() ?? "").Contains("Draft the autumn newsletter"));
        DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-small") && (l.GetLabel() ?? "").Contains("Noted: Draft the autumn newsletter"));

        ConvMenu("spring", "cm.files");                                  // the files said in it
        // The file tag is listed as prices.csv and the image path as tulips.png, by file name
        // only.
        PopItem("prices.csv");
        PopItem("tulips.png");

        ConvMenu("spring", "cm.move");                                   // into the project made above
        DeskApp.OnLoop(PopItem("Clients").Activate);
        await Until(async () => (await Conv("spring"))?.Project == "Clients");
        // The conversation that was not moved stays outside any project.
        Assert.Equal("", (await Conv("autumn"))?.Project);
    }

    [Fact]
    public async Task J33_SearchAndHistoryOpenAConversation()
    {
        var (api, _) = await desk.SignedInAsync();
        // Here Kept is given the real titles, so the search list shows them at once.
        await Kept(api, "Plan the spring campaign", "Plan the spring campaign");
        await Kept(api, "Draft the autumn newsletter", "Draft the autumn newsletter");
        DeskProgram.Action("find");                                      // Edit > Find: every conversation, by title
        var search = DeskApp.WaitFor<SearchEntry>(e => e.GetPlaceholderText() == "cm.search");
        DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-conv-title") && l.GetLabel() == "Draft the autumn newsletter");
        DeskApp.OnLoop(() => search.SetText("winter"));
        DeskProgram.WaitLabel(l => l == "cm.noResults");
        // The search ignores case: AUTUMN finds the autumn title.
        DeskApp.OnLoop(() => search.SetText("AUTUMN"));
        var hit = DeskApp.WaitFor<Button>(b => b.GetChild() is Label l && l.HasCssClass("ory-conv-title") && l.GetLabel() == "Draft the autumn newsletter");
        // Exactly one result title is shown next to the search entry.
        Assert.Single(DeskApp.OnLoop(() => DeskApp.All(search.GetParent()!).OfType<Label>().Where(l => l.HasCssClass("ory-conv-title")).ToList()));
        DeskApp.OnLoop(hit.Activate);
        // Opening the result shows its first line as the owner's bubble.
        DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-owner-bubble") && l.GetLabel() == "Draft the autumn newsletter");

        var shield = DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "dp.title");
        DeskApp.OnLoop(() => ((Button)shield.GetPrevSibling()!).Activate());   // the history button beside it
        var spring = DeskApp.WaitFor<Button>(b => b.GetLabel() == "Plan the spring campaign" && b.GetVisible());
        // The history lists both conversations in the same container.
        Assert.NotNull(DeskApp.OnLoop(() => DeskApp.All(spring.GetParent()!).OfType<Button>().FirstOrDefault(b => b.GetLabel() == "Draft the autumn newsletter")));
        DeskApp.OnLoop(spring.Activate);
        DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-owner-bubble") && l.GetLabel() == "Plan the spring campaign");
    }

    [Fact]
    public async Task J34_HomeGreetingNudgeTilesAndIntentChips()
    {
        // OnboardedAsync gives an account that is not yet signed into the desktop program. The
        // leads are created before signing in, so the nudge shown at sign-in can count them.
        var (api, email) = await DeskProgram.OnboardedAsync();
        var crm = new Telronex.Core.Crm.CrmA(api, () => "");
        foreach (var name in new[] { "Rui Costa", "Eva Lima" })
            await crm.CreateLeadAsync(new System.Text.Json.Nodes.JsonObject { ["name"] = name, ["stage"] = "new" });
        desk.SubmitSignIn(email, "secret-pass-1");
        DeskProgram.WaitLabel(l => l.Contains("2 lead(s) and 0 task(s)"));   // the first-run nudge, from the account
        DeskProgram.Action("new-chat");
        DeskProgram.WaitLabel(l => l.Contains("Hello Ana"));                  // the hero greeting
        DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-tile"));
        var tiles = DeskApp.OnLoop(() => Shown().OfType<Button>().Where(b => b.HasCssClass("ory-tile")).ToList());
        // Four tiles in fixed order: week, tasks, leads, sales. The leads tile, at index 2, shows
        // the two leads created above.
        Assert.Equal(["cm.kWeek", "cm.kTasks", "cm.kLeads", "cm.kSales"], DeskApp.OnLoop(() => tiles.Select(t => t.GetTooltipText()).ToList()));
        Assert.Equal("2", DeskApp.OnLoop(() => DeskApp.All(tiles[2]).OfType<Label>().First(l => l.HasCssClass("ory-tile-value")).GetLabel()));
        var chips = DeskApp.OnLoop(() => Shown().OfType<Button>().Where(b => b.HasCssClass("ory-chip-pill")).ToList());
        // Six intent chips. The sixth, at index 5, is pressed.
        Assert.Equal(6, chips.Count);
        DeskApp.OnLoop(chips[5].Activate);                                     // plan: the AI greets for that intent
        var body = DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody"));
        // The greeting for that intent must be a visible label inside the chat body, not the hero
        // text.
        DeskApp.WaitFor<Label>(l => (l.GetLabel() ?? "").Contains("open task(s)") && l.GetVisible() && !l.HasCssClass("ory-hero-text") && DeskApp.All(body).Contains(l));
        DeskApp.OnLoop(tiles[2].Activate);                                     // a tile opens its card: the new leads
        DeskProgram.WaitLabel(l => l.Contains("Rui Costa"));
        DeskProgram.WaitLabel(l => l.Contains("Eva Lima"));
    }

    /// <summary>
    /// The number of staged attachments, counted as ory-pend-row widgets.
    /// </summary>
    static int Staged() => DeskApp.OnLoop(() => Shown().Count(w => w.HasCssClass("ory-pend-row")));

    /// <summary>
    /// Polls a counter every 50 ms, up to 100 times, then asserts it once.
    /// </summary>
    static void WaitCount(Func<int> count, int want)
    {
        for (var i = 0; i < 100 && count() != want; i++) Thread.Sleep(50);
        Assert.Equal(want, count());
    }

    [Fact]
    public async Task J32_AttachFromThePlusMenuAndOpenFileUpToFive()
    {
        await desk.SignedInAsync();
        var dir = Directory.CreateTempSubdirectory("telronex-att").FullName;
        string F(string name, byte[] data) { var p = Path.Combine(dir, name); File.WriteAllBytes(p, data); return p; }
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
        string[]? pick = null;
        // Only multi-file open requests get an answer. The lambda reads pick at call time, so each
        // reassignment below changes what the next pick returns.
        FileDialog.Answer = (_, kind) => kind == FileDialog.Kind.OpenMultiple ? pick : null;
        try
        {
            // Three paths, the last never written, so only two files can be staged.
            pick = [F("prices.csv", "item,eur\ntea,2\n"u8.ToArray()), F("notes.txt", "call Rui"u8.ToArray()), Path.Combine(dir, "gone.pdf")];
            var plus = DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "cm.attach");
            DeskApp.OnLoop(plus.Activate);
            var doc = DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-plus-item") && DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "plus.doc"));
            DeskApp.OnLoop(doc.Activate);
            WaitCount(Staged, 2);                                        // a file that is not there is left out
            // Two files already staged plus four photos makes six, one more than the limit, so the
            // count settles at five.
            pick = [.. Enumerable.Range(1, 4).Select(i => F($"photo{i}.png", png))];
            DeskProgram.Action("open-file");                             // File > Open file: five at most are staged
            WaitCount(Staged, 5);
            // The first remove button drops prices.csv. That leaves notes.txt and three photos, as
            // the reply lists.
            DeskApp.OnLoop(() => Shown().OfType<Button>().First(b => b.HasCssClass("ory-pend-x")).Activate());
            WaitCount(Staged, 4);
            Say("Look at these");
            var reply = DeskProgram.WaitLabel(l => l.Contains("Look at these") && l.Contains("attachment(s)") && l.EndsWith('.'));
            Assert.Contains("4 attachment(s): notes.txt, photo1.png, photo2.png, photo3.png", reply);
            // Sending the message clears all staged rows.
            WaitCount(Staged, 0);
        }
        finally { FileDialog.Answer = null; }
    }

    [Fact]
    public async Task J40_DirectMessagesStartReadAndReply()
    {
        // A second account gets a handle made unique by a GUID fragment, so runs never collide.
        var (bea, _) = await DeskProgram.OnboardedAsync();
        var handle = "bea" + Guid.NewGuid().ToString("N")[..8];
        Assert.True((await new Telronex.Core.Panel.AiProfileService(bea).SaveHandleAsync(handle, Telronex.Core.I18n.Lang.En)).Ok);
        var (_, email) = await desk.SignedInAsync();
        var add = DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-dm-add"));
        DeskApp.OnLoop(add.Activate);
        var who = DeskApp.WaitFor<Entry>(e => e.GetPlaceholderText() == "dm.handle");
        var first = DeskApp.WaitFor<Entry>(e => e.GetPlaceholderText() == "dm.first");
        // An unknown handle, made by prefixing "nobody", with a first message. Enter in the
        // first-message entry submits both.
        DeskApp.OnLoop(() => { who.SetText("@nobody" + handle); first.SetText("Hi Bea"); first.Activate(); });
        DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-error") && l.GetVisible());   // no such handle
        DeskApp.OnLoop(() => { who.SetText("@" + handle); first.Activate(); });
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-dm-panel") && w.GetVisible());

        var theirs = new Telronex.Core.Dm.DmService(bea);                 // Bea accepts and answers
        // The other account holds exactly one thread, containing the first message.
        var thread = (await theirs.ThreadsAsync()).Threads.Single();
        Assert.Equal("Hi Bea", (await theirs.MessagesAsync(thread.Id)).Messages.Single().Text);
        await theirs.ActAsync(thread.Id, "accept");
        await theirs.SendAsync(thread.Id, "Hello back");

        DeskApp.OnLoop(() => Shown().OfType<Button>().First(b => b.GetTooltipText() == "dm.close").Activate());
        var row = DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-dm-row"));
        // Opening the thread again shows the answer.
        DeskApp.OnLoop(row.Activate);                                     // opened again: read, and marked read
        DeskProgram.WaitLabel(l => l == "Hello back");
        var write = DeskApp.WaitFor<Entry>(e => e.HasCssClass("ory-dm-write"));
        DeskApp.OnLoop(() => { write.SetText("See you at ten"); write.Activate(); });
        await Until(async () => (await theirs.MessagesAsync(thread.Id)).Messages.Any(m => m.Text == "See you at ten"));
        var mine = new Telronex.Core.Dm.DmService(await DeskProgram.ApiAsAsync(email, "secret-pass-1"));
        // No unread messages remain on the signed-in account after the thread was opened.
        Assert.Equal(0, (await mine.ThreadsAsync()).Unread);              // what was read is marked read
        DeskApp.OnLoop(() => Shown().OfType<Button>().First(b => b.GetTooltipText() == "dm.close").Activate());
    }

    [Fact]
    public async Task J40_GameInvitationAcceptedInTheThread()
    {
        var (bea, beaEmail) = await DeskProgram.OnboardedAsync();
        var (me, email) = await DeskProgram.OnboardedAsync();
        var handle = "cai" + Guid.NewGuid().ToString("N")[..8];
        Assert.True((await new Telronex.Core.Panel.AiProfileService(me).SaveHandleAsync(handle, Telronex.Core.I18n.Lang.En)).Ok);
        var theirs = new Telronex.Core.Dm.DmService(bea);
        Assert.True((await theirs.StartAsync(handle, "Shall we play?")).Ok);
        var room = "room-" + Guid.NewGuid().ToString("N")[..6];
        lock (Telronex.Server.Store.Lock)                                 // the game's invitation, from outside (the games site)
            foreach (var (who, mine) in new[] { (Telronex.Server.Store.ByEmail[email], false), (Telronex.Server.Store.ByEmail[beaEmail], true) })
                (who.Col("dm_threads").Single()["messages"] as System.Text.Json.Nodes.JsonArray)!.Add(new System.Text.Json.Nodes.JsonObject
                { ["id"] = 2, ["mine"] = mine, ["kind"] = "game", ["text"] = "Chess?", ["meta"] = new System.Text.Json.Nodes.JsonObject { ["status"] = "pending", ["room"] = room }, ["at"] = DateTime.UtcNow.ToString("O"), ["seen"] = false });
        desk.SubmitSignIn(email, "secret-pass-1");
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-dm-row")).Activate);
        // dm.g_ok accepts the invitation.
        DeskApp.OnLoop(DeskApp.Button("dm.g_ok").Activate);
        DeskProgram.WaitLabel(l => l == "✓ dm.g_okd");                   // answered: the invitation says so
        var thread = (await theirs.ThreadsAsync()).Threads.Single();
        // The other side's game message now carries ok in its meta.
        Assert.Contains("\"ok\"", (await theirs.MessagesAsync(thread.Id)).Messages.Single(m => m.Kind == "game").Meta.ToString());
        DeskApp.OnLoop(() => Shown().OfType<Button>().First(b => b.GetTooltipText() == "dm.close").Activate());
    }

    /// <summary>A PDF of <paramref name="pages"/> blank pages, written out by hand.</summary>
    static byte[] Pdf(int pages)
    {
        // Object 1 is the catalog and object 2 the page tree, whose kids are objects 3 to pages +
        // 2. For pages = 2, the kids read "3 0 R 4 0 R" and /Count is 2.
        var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(' ', Enumerable.Range(3, pages).Select(n => n + " 0 R"))}] /Count {pages} >>" };
        objs.AddRange(Enumerable.Repeat("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>", pages));
        var pdf = new System.Text.StringBuilder("%PDF-1.4\n");
        var at = new List<int>();
        // at records each object's offset before the object is written. All the text is ASCII, so
        // character length equals byte offset.
        for (var i = 0; i < objs.Count; i++) { at.Add(pdf.Length); pdf.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
        var xref = pdf.Length;
        // The cross-reference table has objs.Count + 1 entries: entry 0 is the free-list head,
        // then one 10-digit offset per object in order. For two pages that is 5 entries.
        pdf.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in at) pdf.Append($"{o:D10} 00000 n \n");
        // startxref gives the xref table's offset; /Size matches the entry count.
        pdf.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return System.Text.Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>
    /// Polls for up to 20 seconds for the newest alert dialog with this heading.
    /// </summary>
    static Adw.AlertDialog DialogFor(string heading)
    {
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; Thread.Sleep(100))
            if (DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().OfType<Adw.AlertDialog>().LastOrDefault(d => d.GetHeading() == heading)) is { } d) return d;
        throw new TimeoutException("no dialog " + heading);
    }

    [Fact]
    public async Task J38_ViewersSheetPdfPagesAndTheSystemHandler()
    {
        await desk.SignedInAsync();
        var dir = Directory.CreateTempSubdirectory("telronex-view").FullName;
        string F(string name, byte[] data) { var p = Path.Combine(dir, name); File.WriteAllBytes(p, data); return p; }
        var csv = "item,eur\ntea,2\ncake,3\n"u8.ToArray();
        string[] picked = [F("prices.csv", csv), F("report.pdf", Pdf(2)), F("broken.pdf", "not a pdf"u8.ToArray()), F("notes.txt", "call Rui"u8.ToArray())];
        var saved = Path.Combine(dir, "saved.csv");
        // Open requests get the four files and save requests get saved.csv; anything else is
        // answered with null.
        FileDialog.Answer = (_, kind) => kind == FileDialog.Kind.OpenMultiple ? picked : kind == FileDialog.Kind.Save ? [saved] : null;
        try
        {
            DeskProgram.Action("open-file");
            WaitCount(Staged, 4);
            Say("Keep these files");
            DeskProgram.WaitLabel(l => l.Contains("Keep these files") && l.Contains("attachment(s)") && l.EndsWith('.'));
            Button Chip(string name) => DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-file-chip") && b.GetTooltipText() == name);
            // How many launches Gio.AppInfoHelper has recorded so far, counted under the list's
            // lock.
            int Launched() => DeskApp.OnLoop(() => { lock (Gio.AppInfoHelper.Launched) return Gio.AppInfoHelper.Launched.Count; });

            DeskApp.OnLoop(Chip("prices.csv").Activate);                // a CSV: its rows in a table
            var sheet = DialogFor("prices.csv");
            // The table's labels read row by row: the header first, then each line of the file.
            var cells = DeskApp.OnLoop(() => DeskApp.All(sheet.GetExtraChild()!).OfType<Label>().Select(l => l.GetLabel()).ToList());
            Assert.Equal(["item", "eur", "tea", "2", "cake", "3"], cells);
            DeskApp.OnLoop(() => sheet.Response("dl"));                  // downloaded where the save dialog said
            // Polls up to 50 times until the saved file holds the same bytes as the CSV.
            for (var i = 0; i < 50 && !(File.Exists(saved) && File.ReadAllBytes(saved).SequenceEqual(csv)); i++) Thread.Sleep(100);
            Assert.Equal(csv, File.ReadAllBytes(saved));
            DeskApp.OnLoop(sheet.ForceClose);

            DeskApp.OnLoop(Chip("report.pdf").Activate);                // a PDF: its pages, through pdftoppm
            var pdf = DialogFor("report.pdf");
            // One Picture for each page of the two-page PDF.
            Assert.Equal(2, DeskApp.OnLoop(() => DeskApp.All(pdf.GetExtraChild()!).OfType<Picture>().Count()));
            DeskApp.OnLoop(pdf.ForceClose);

            var n = Launched();
            DeskApp.OnLoop(Chip("broken.pdf").Activate);                // one pdftoppm can't read: the system handler
            DeskApp.OnLoop(Chip("notes.txt").Activate);                 // any other file: the system handler
            // Waits until two more launches are recorded, one for each of the two chips.
            for (var i = 0; i < 50 && Launched() < n + 2; i++) Thread.Sleep(100);
            var uris = DeskApp.OnLoop(() => { lock (Gio.AppInfoHelper.Launched) return Gio.AppInfoHelper.Launched.Skip(n).ToList(); });
            Assert.Contains(uris, u => u.StartsWith("file:///") && u.EndsWith("/doc.pdf"));
            Assert.Contains(uris, u => u.StartsWith("file:///") && u.EndsWith("/notes.txt"));
            DeskProgram.Action("new-chat");                              // another conversation sends a file of the same name
            // A new temporary folder holds another prices.csv with different content, so the kept
            // file can be told apart by its bytes.
            picked = [Path.Combine(Directory.CreateTempSubdirectory("telronex-view").FullName, "prices.csv")];
            File.WriteAllText(picked[0], "item,eur\ntea,9\n");
            DeskProgram.Action("open-file");
            WaitCount(Staged, 1);
            Say("Other prices");
            DeskProgram.WaitLabel(l => l.Contains("Other prices") && l.Contains("attachment(s)") && l.EndsWith('.'));
            DeskApp.WaitFor<Box>(b => b.HasCssClass("ory-cm-conv") && (b.GetTooltipText() ?? "").Contains("Other prices"));
            ConvMenu("Keep these files", "cm.files");                   // kept with the conversation: its files menu
            n = Launched();
            DeskApp.OnLoop(PopItem("prices.csv").Activate);            // its row opens the kept file
            for (var i = 0; i < 50 && Launched() == n; i++) Thread.Sleep(100);
            var opened = DeskApp.OnLoop(() => { lock (Gio.AppInfoHelper.Launched) return Gio.AppInfoHelper.Launched.Last(); });
            // The launched URI's local path must hold the first CSV's bytes, not those of the
            // later file with the same name.
            Assert.Equal(csv, File.ReadAllBytes(new Uri(opened).LocalPath));
        }
        finally { FileDialog.Answer = null; }
    }

    [Fact]
    public async Task J38_ImageLightboxOpensOnTheTappedImageAndDownloads()
    {
        await desk.SignedInAsync();
        var dir = Directory.CreateTempSubdirectory("telronex-lb").FullName;
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
        // Two image files with identical bytes, told apart only by name.
        string[] picked = [.. new[] { "sea.png", "hill.png" }.Select(n => { var p = Path.Combine(dir, n); File.WriteAllBytes(p, png); return p; })];
        var saved = Path.Combine(dir, "saved.jpg");
        FileDialog.Answer = (_, kind) => kind == FileDialog.Kind.OpenMultiple ? picked : kind == FileDialog.Kind.Save ? [saved] : null;
        try
        {
            DeskProgram.Action("open-file");
            WaitCount(Staged, 2);
            Say("Two photos");
            DeskProgram.WaitLabel(l => l.Contains("Two photos") && l.Contains("attachment(s)") && l.EndsWith('.'));
            // Image cells are the widgets with tooltip chat.image that carry a click gesture.
            var cells = DeskApp.OnLoop(() => Shown().Where(w => w.GetTooltipText() == "chat.image" && w.Controllers.OfType<GestureClick>().Any()).ToList());
            Assert.Equal(2, cells.Count);
            Tap(cells[1]);                                               // the second: the lightbox opens on it
            // The counter reads "2 / 2", showing that the lightbox opened on the second image.
            var count = DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-lb-n") && l.GetLabel() == "2 / 2");
            // The counter's parent is the lightbox. Its ory-lb-go button downloads and its
            // ory-lb-cl button closes.
            var lb = DeskApp.OnLoop(() => count.GetParent()!);
            DeskApp.OnLoop(DeskApp.All(lb).OfType<Button>().First(b => b.HasCssClass("ory-lb-go")).Activate);
            for (var i = 0; i < 50 && !(File.Exists(saved) && new FileInfo(saved).Length > 0); i++) Thread.Sleep(100);
            Assert.True(new FileInfo(saved).Length > 0);                 // downloaded where the save dialog said
            DeskApp.OnLoop(DeskApp.All(lb).OfType<Button>().First(b => b.HasCssClass("ory-lb-cl")).Activate);
            // Closing takes the lightbox out of the widget tree, so its parent becomes null.
            for (var i = 0; i < 50 && DeskApp.OnLoop(() => lb.GetParent()) is not null; i++) Thread.Sleep(100);
            Assert.Null(DeskApp.OnLoop(() => lb.GetParent()));
            ConvMenu("Two photos", "cm.files");                         // kept on the server: in its files menu
            // The kept image is listed under a name ending in -image.png.
            DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-cm-pop-item") && DeskApp.All(b).OfType<Label>().Any(l => (l.GetLabel() ?? "").EndsWith("-image.png")));
        }
        finally { FileDialog.Answer = null; }
    }

    [Fact]
    public async Task J41_DataProtectionPanelFromTheChatShield()
    {
        await desk.SignedInAsync();
        var shield = DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "dp.title");
        DeskApp.OnLoop(shield.Activate);
        DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-help-title") && l.GetLabel() == "Data protection");   // the site's page, in the language
        // The page text reports the language, en.
        DeskProgram.WaitLabel(l => l.Contains("in en."));
        DeskApp.OnLoop(shield.Activate);                                  // and closed again
        // Up to 50 polls until no title of the panel is shown.
        for (var i = 0; i < 50 && DeskApp.OnLoop(() => Shown().Any(w => w.HasCssClass("ory-help-title"))); i++) Thread.Sleep(100);
        Assert.False(DeskApp.OnLoop(() => Shown().Any(w => w.HasCssClass("ory-help-title"))));
    }

    [Fact]
    public async Task J27_QuickBarAsksWithAFileThenOpensInTheApp()
    {
        var (_, email) = await desk.SignedInAsync();
        var notes = Path.Combine(Directory.CreateTempSubdirectory("telronex-qb").FullName, "notes.txt");
        File.WriteAllText(notes, "call Rui at ten");
        FileDialog.Answer = (_, kind) => kind == FileDialog.Kind.OpenMultiple ? [notes] : null;
        try
        {
            // what the tray's "Quick bar" item, its ctrl+click and the global hotkey run
            var bar = System.Reflection.Assembly.Load("Telronex.Desk").GetTypes().Single(t => t.Name == "QuickBar");
            // QuickBar is reached by reflection in the Telronex.Desk assembly. Its static Toggle
            // method is called with 0u and null.
            DeskApp.OnLoop(() => bar.GetMethod("Toggle")!.Invoke(null, [0u, null]));
            var qb = DeskApp.WaitFor<Window>(w => w.HasCssClass("ory-qb"));
            // Lookups require the quick bar window as root, so main-window buttons with the same
            // tooltips never match.
            Button In(string tip) => DeskApp.WaitFor<Button>(b => b.GetTooltipText() == tip && ReferenceEquals(b.GetRoot(), qb));
            var send = DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-qb-send") && ReferenceEquals(b.GetRoot(), qb));
            var input = DeskApp.WaitFor<TextView>(t => t.HasCssClass("ory-qb-in"));
            DeskApp.OnLoop(send.Activate);                                // nothing typed, nothing staged: nothing sent
            Assert.False(DeskApp.OnLoop(() => DeskApp.All(qb).Any(w => w.HasCssClass("ory-qb-me"))));
            DeskApp.OnLoop(In("qb.attach").Activate);
            // The attach button stages notes.txt through FileDialog.Answer, and a chip appears in
            // the bar.
            DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-qb-chip") && ReferenceEquals(w.GetRoot(), qb));
            DeskApp.OnLoop(() => { input.GetBuffer().SetText("Summarise my notes", -1); send.Activate(); });
            // The reply names the one attachment.
            DeskProgram.WaitLabel(l => l.Contains("Summarise my notes") && l.Contains("1 attachment(s): notes.txt"));

            DeskApp.OnLoop(In("qb.priv").Activate);                       // the privacy panel beside the bar
            DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-help-title") && ReferenceEquals(l.GetRoot(), qb));

            // ory-qb-open moves the exchange to the main window, and the bar is hidden afterwards.
            DeskApp.OnLoop(() => DeskApp.All(qb).OfType<Button>().First(b => b.HasCssClass("ory-qb-open")).Activate());
            var chat = await ServerAs(email);                            // kept, then opened in the main window
            await Until(async () => (await chat.ConversationsAsync()).Any(c => c.Title.Contains("Summarise")));
            DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-owner-bubble") && l.GetLabel() == "Summarise my notes");
            // The bar's window is no longer visible.
            Assert.False(DeskApp.OnLoop(() => qb.GetVisible()));
        }
        finally { FileDialog.Answer = null; }
    }

    [Fact]
    public async Task J27_QuickBarAnswerOffersItsPageInTheApp()
    {
        await desk.SignedInAsync();
        var bar = System.Reflection.Assembly.Load("Telronex.Desk").GetTypes().Single(t => t.Name == "QuickBar");
        DeskApp.OnLoop(() => bar.GetMethod("Toggle")!.Invoke(null, [0u, null]));
        var qb = DeskApp.WaitFor<Window>(w => w.HasCssClass("ory-qb"));
        var input = DeskApp.WaitFor<TextView>(t => t.HasCssClass("ory-qb-in") && ReferenceEquals(t.GetRoot(), qb));
        DeskApp.OnLoop(() => { input.GetBuffer().SetText("Where is my billing?", -1); DeskApp.All(qb).OfType<Button>().First(b => b.HasCssClass("ory-qb-send")).Activate(); });
        var open = DeskApp.WaitFor<Button>(b => b.GetLabel() == "qb.open" && b.HasCssClass("ory-qb-pill") && ReferenceEquals(b.GetRoot(), qb));   // the answer's page, offered in the app
        DeskApp.OnLoop(open.Activate);
        // The main window's chat opens on the billing page.
        DeskProgram.WaitLabel(l => l.StartsWith("cm.pb.pre ") && l.Contains("billing", StringComparison.OrdinalIgnoreCase));
        Assert.False(DeskApp.OnLoop(() => qb.GetVisible()));
    }

    static string Pactl(params string[] args)
    {
        // Standard output is redirected so it can be read. It is read to the end before waiting
        // for exit, and the trimmed text is returned.
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pactl", args) { RedirectStandardOutput = true })!;
        var o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return o.Trim();
    }

    /// <summary>The sources something records from now, by name (PulseAudio's source outputs).</summary>
    static List<string> Recorded()
    {
        // Maps each source's index to its name from the short listing's tab-separated columns.
        // Lines with fewer than two columns, such as a trailing empty one, are skipped.
        var names = Pactl("list", "short", "sources").Split('\n').Select(l => l.Split('\t')).Where(c => c.Length > 1).ToDictionary(c => c[0], c => c[1]);
        // Each source output's second column is the index of the source it records from. It is
        // turned into that source's name, or an empty string when the index is unknown.
        return [.. Pactl("list", "short", "source-outputs").Split('\n').Select(l => l.Split('\t')).Where(c => c.Length > 1).Select(c => names.GetValueOrDefault(c[1], ""))];
    }

    [Fact]
    public async Task J27_QuickBarVoiceModeSwitchesTheMicrophone()
    {
        await desk.SignedInAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];                    // two microphones on the null sink
        // Each remapped source listens on the null sink's monitor under a tagged name and
        // description. load-module prints the module index, which is kept for unloading in
        // finally.
        var mods = new[] { "A", "B" }.Select(n => Pactl("load-module", "module-remap-source", "master=telronex_null.monitor",
            $"source_name=qbmic{n}{tag}", $"source_properties=device.description=Mic{n}{tag}")).ToList();
        try
        {
            var bar = System.Reflection.Assembly.Load("Telronex.Desk").GetTypes().Single(t => t.Name == "QuickBar");
            DeskApp.OnLoop(() => bar.GetMethod("Toggle")!.Invoke(null, [0u, null]));
            var qb = DeskApp.WaitFor<Window>(w => w.HasCssClass("ory-qb"));
            DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "qb.mic" && ReferenceEquals(b.GetRoot(), qb)).Activate);
            DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-qb-vstate") && l.GetLabel() == "qb.listen");   // in the call, listening
            DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-qb-caret") && ReferenceEquals(b.GetRoot(), qb)).Activate);
            // The caret lists microphones by description. MicB is neither recorded from nor
            // checked before it is picked.
            var mic = DeskApp.WaitFor<CheckButton>(c => c.GetLabel() == $"MicB{tag}");
            DeskApp.WaitFor<CheckButton>(c => c.GetLabel() == $"MicA{tag}");
            Assert.DoesNotContain($"qbmicB{tag}", Recorded());
            Assert.False(DeskApp.OnLoop(mic.GetActive));
            DeskApp.OnLoop(() => mic.SetActive(true));                     // picked: the call records from it
            // Once picked, a source output on qbmicB appears.
            await Until(() => Task.FromResult(Recorded().Contains($"qbmicB{tag}")));
            DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-qb-vstate") && l.GetLabel() == "qb.listen");
            DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-qb-end") && ReferenceEquals(b.GetRoot(), qb)).Activate);
            await Until(() => Task.FromResult(!Recorded().Contains($"qbmicB{tag}")));   // ended: the microphone is let go
            Assert.False(DeskApp.OnLoop(() => qb.GetVisible()));
        }
        finally { foreach (var m in mods) Pactl("unload-module", m); }
    }

    [Fact]
    public async Task J39_MediaLibraryUploadListAndDelete()
    {
        var (api, _) = await desk.SignedInAsync();
        var dir = Directory.CreateTempSubdirectory("telronex-lib").FullName;
        string? next = null;
        // Open requests return next only once it has been set. Before that the answer is null, as
        // when the chooser is dismissed.
        FileDialog.Answer = (_, kind) => kind == FileDialog.Kind.Open && next is not null ? [next] : null;
        try
        {
            var row = DeskApp.WaitFor<Button>(b => DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "cm.lib.title"));
            DeskApp.OnLoop(row.Activate);                                  // the sidebar's Library
            var card = DeskApp.WaitFor<Box>(b => b.HasCssClass("ory-lib"));
            int Tiles() => DeskApp.OnLoop(() => DeskApp.All(card).Count(w => w.HasCssClass("ory-lib-it")));
            var up = DeskApp.OnLoop(() => DeskApp.All(card).OfType<Button>().First(b => b.HasCssClass("ory-lib-up")));
            DeskApp.OnLoop(up.Activate);                                   // the file chooser dismissed: nothing uploaded
            // After a short pause, a count of zero tiles shows that nothing was uploaded.
            Thread.Sleep(300);
            Assert.Equal(0, Tiles());
            foreach (var (name, text) in new[] { ("menu.csv", "dish,eur\nsoup,4\n"), ("hours.txt", "9 to 5") })
            {
                next = Path.Combine(dir, name);
                File.WriteAllText(next, text);
                // Each upload must add exactly one tile to the count taken before it.
                var before = Tiles();
                DeskApp.OnLoop(up.Activate);
                WaitCount(Tiles, before + 1);
            }
            var lib = new MediaLibrary(api);
            var page = await lib.ListAsync("", 0);
            Assert.Equal(2, page.Total);
            Assert.True(DeskApp.OnLoop(() => DeskApp.All(card).OfType<ProgressBar>().Single().GetFraction()) > 0);   // the gauge: used of the quota

            var tile = DeskApp.OnLoop(() => DeskApp.All(card).First(w => w.HasCssClass("ory-lib-it") && w.GetTooltipText() == "menu.csv"));
            DeskApp.OnLoop(() => DeskApp.All(tile).OfType<Button>().First(b => b.GetTooltipText() == "cm.lib.delQ").Activate());
            var yes = DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-lib-yes"));   // asked first
            // Before yes is pressed, the server still holds both files.
            Assert.Equal(2, (await lib.ListAsync("", 0)).Total);
            DeskApp.OnLoop(yes.Activate);
            WaitCount(Tiles, 1);
            // Only the file that was not deleted remains.
            Assert.Equal(["hours.txt"], (await lib.ListAsync("", 0)).Items.Select(i => i.Name));
        }
        finally { FileDialog.Answer = null; }
    }

    [Fact]
    public async Task J39_MediaLibrarySavesAFileToTheConnectedCloud()
    {
        var (api, email) = await desk.SignedInAsync();
        lock (Telronex.Server.Store.Lock)                                 // OneDrive, connected (its sign-in happens at Microsoft)
            Telronex.Server.Store.ByEmail[email].Col("integrations").Add(new System.Text.Json.Nodes.JsonObject { ["id"] = 1, ["slug"] = "onedrive", ["connected"] = true });
        var file = Path.Combine(Directory.CreateTempSubdirectory("telronex-cloud").FullName, "menu.csv");
        File.WriteAllText(file, "dish,eur\nsoup,4\n");
        FileDialog.Answer = (_, kind) => kind == FileDialog.Kind.Open ? [file] : null;
        try
        {
            DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "cm.lib.title")).Activate);
            var card = DeskApp.WaitFor<Box>(b => b.HasCssClass("ory-lib"));
            DeskApp.OnLoop(DeskApp.All(card).OfType<Button>().First(b => b.HasCssClass("ory-lib-up")).Activate);
            // The button's tooltip names the connected cloud. After saving it reads savedTo
            // instead, and that change is polled up to 50 times.
            var save = DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "cm.lib.saveTo OneDrive");
            DeskApp.OnLoop(save.Activate);
            for (var i = 0; i < 50 && DeskApp.OnLoop(save.GetTooltipText) != "cm.lib.savedTo OneDrive"; i++) Thread.Sleep(100);
            Assert.Equal("cm.lib.savedTo OneDrive", DeskApp.OnLoop(save.GetTooltipText));
            // The server records the upload's cloud as onedrive.
            Assert.Equal("onedrive", (await new MediaLibrary(api).ListAsync("", 0)).Items.Single().Cloud);
        }
        finally { FileDialog.Answer = null; }
    }

    [Fact]
    public async Task J35_TasksCardMarksDoneAndTheAiComments()
    {
        var (api, email) = await DeskProgram.OnboardedAsync();
        // A JsonTypeInfo for JsonElement, taken from the default serializer options, is what
        // PostJsonAsync is given here.
        var json = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Text.Json.JsonElement>)
            System.Text.Json.JsonSerializerOptions.Default.GetTypeInfo(typeof(System.Text.Json.JsonElement));
        foreach (var t in new[] { "Call Rui", "Send the quote" })
            await api.PostJsonAsync("api/crm/tasks", new System.Text.Json.Nodes.JsonObject { ["title"] = t, ["due_at"] = DateTime.UtcNow.AddDays(1).ToString("O") }, json);
        desk.SubmitSignIn(email, "secret-pass-1");
        var row = DeskApp.WaitFor<Button>(b => DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "cm.tasks"));
        DeskApp.OnLoop(row.Activate);                                     // the sidebar's Tasks: the open tasks, as a card
        DeskProgram.WaitLabel(l => l == "Call Rui");
        DeskProgram.WaitLabel(l => l == "Send the quote");
        DeskProgram.WaitLabel(l => l.StartsWith("Stand-in assistant") && l.Contains("Call Rui"));   // followed by the AI's comment on it
        // One check button for each of the two open tasks.
        var checks = DeskApp.OnLoop(() => Shown().OfType<Button>().Where(b => b.HasCssClass("ory-cm-chk")).ToList());
        Assert.Equal(2, checks.Count);
        DeskApp.OnLoop(checks[0].Activate);
        List<string?> Statuses() { lock (Telronex.Server.Store.Lock) return Telronex.Server.Store.ByEmail[email].Col("tasks").Select(t => (string?)t["status"]?.ToString()).ToList(); }
        // Exactly one task has become done and the other is still open.
        await Until(() => Task.FromResult(Statuses().Count(s => s == "done") == 1 && Statuses().Count(s => s == "open") == 1));
    }

    [Fact]
    public async Task J35_AutomationsCardPausesAndResumes()
    {
        var (api, email) = await desk.SignedInAsync();
        var json = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Text.Json.JsonElement>)
            System.Text.Json.JsonSerializerOptions.Default.GetTypeInfo(typeof(System.Text.Json.JsonElement));
        foreach (var t in new[] { "Morning report", "Weekly digest" })
            await api.PostJsonAsync("api/automations", new System.Text.Json.Nodes.JsonObject { ["title"] = t, ["schedule"] = "daily 08:00" }, json);
        var row = DeskApp.WaitFor<Button>(b => DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "cm.automations"));
        DeskApp.OnLoop(row.Activate);                                     // the sidebar's Automations: both, each with its actions
        // Matches an automation's action button by a tooltip ending in ": title". The button must
        // be sensitive and must not have the x class.
        Button Act(string title) => DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-cm-au") && !b.HasCssClass("x") && (b.GetTooltipText() ?? "").EndsWith(": " + title) && b.GetSensitive());
        DeskProgram.WaitLabel(l => l == "Weekly digest");
        var pause = Act("Morning report");
        // The pause tooltip is kept so that the redrawn resume button can be told apart by a
        // different tooltip.
        var pauseTip = DeskApp.OnLoop(pause.GetTooltipText);
        DeskApp.OnLoop(pause.Activate);
        string? Status(string t) { lock (Telronex.Server.Store.Lock) return Telronex.Server.Store.ByEmail[email].Col("automations").Single(a => a["title"]?.ToString() == t)["status"]?.ToString(); }
        await Until(() => Task.FromResult(Status("Morning report") == "paused"));
        // Pausing one automation leaves the other active.
        Assert.Equal("active", Status("Weekly digest"));
        var resume = DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-cm-au") && (b.GetTooltipText() ?? "").EndsWith(": Morning report") && b.GetSensitive() && b.GetTooltipText() != pauseTip && !b.HasCssClass("x"));
        DeskApp.OnLoop(resume.Activate);                                  // drawn again with its other action
        await Until(() => Task.FromResult(Status("Morning report") == "active"));
    }

    [Fact]
    public async Task J36_TabTurnsTheChatToItsPageWithItsSections()
    {
        await desk.SignedInAsync();
        DeskProgram.WaitLabel(l => l == "cm.today");                     // the dashboard's rows first
        var tab = DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-tab") && DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "nav.brain"));
        DeskApp.OnLoop(tab.Activate);                                     // in the chat: the conversation is about Brain
        // The chat intro for the Brain page reads prefix, page key and suffix.
        DeskProgram.WaitLabel(l => l == "cm.pb.pre cm.pg.brain cm.pb.suf");
        foreach (var section in new[] { "brain.brain_section_knowledge", "brain.brain_section_products", "brain.brain_section_forms" })
            DeskProgram.WaitLabel(l => l == section);                     // its sections in the sidebar
        // The dashboard's rows are gone from the sidebar.
        Assert.DoesNotContain("cm.today", DeskProgram.Labels());
        // The stack with a child named chat switches between the chat and the full page.
        var modes = DeskApp.WaitFor<Stack>(st => st.GetChildByName("chat") is not null);
        Assert.Equal("chat", DeskApp.OnLoop(modes.GetVisibleChildName));
        DeskApp.OnLoop(() => Shown().OfType<Button>().First(b => b.HasCssClass("ory-paneledit")).Activate());
        Assert.Equal("brain", DeskApp.OnLoop(modes.GetVisibleChildName));   // "edit the panel": the full page
        DeskProgram.Action("go-chat");
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-tab") && DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "nav.kits")).Activate);
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-side-item") && DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "Services")).Activate);
        Assert.DoesNotContain("[GO:", DeskProgram.WaitLabel(l => l.Contains("“cm.pg.kits: Services”")));   // a section's intro: its page tag on its button
        // A button leading to the kits page is shown with the intro.
        DeskApp.Button("chat.go.kits");
    }

    [Fact]
    public async Task J36_ALeadsRouteShowsItsRecordedConversation()
    {
        var (api, email) = await desk.SignedInAsync();
        lock (Telronex.Server.Store.Lock)                                  // the lead's conversation, as it arrives from outside
            Telronex.Server.Store.ByEmail[email].Col("conversations").Add(new System.Text.Json.Nodes.JsonObject { ["phone"] = "+351914444444", ["name"] = "Eva",
                ["messages"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject { ["role"] = "user", ["content"] = "Do you open on Sundays?", ["ts"] = 1765400000 }) });
        // The lead has the same phone number as the stored conversation.
        var lead = (await new Telronex.Core.Crm.CrmA(api, () => "").CreateLeadAsync(new System.Text.Json.Nodes.JsonObject { ["name"] = "Eva", ["phone"] = "+351914444444" })).Id;
        await Kept(api, "Other", "Newest other words");                  // the account's newest chat, of no page
        DeskApp.OnLoop(() => Gio.Application.GetDefault()!.Open([Gio.FileHelper.NewForUri("telronex://activity/leads/" + lead)], ""));
        DeskProgram.WaitLabel(l => l == "Do you open on Sundays?");
        // The account's newest chat, unrelated to the lead, is not what gets shown.
        Assert.DoesNotContain(DeskProgram.Labels(), l => l.Contains("Newest other words"));
    }

    [Fact]
    public async Task J28_VoiceCallOpensMinimisesAndEnds()
    {
        await desk.SignedInAsync();
        var mic = DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "cm.talk");
        DeskApp.OnLoop(mic.Activate);                                     // the composer's microphone: the call screen
        // connected to the live session, then listening, or the microphone's help where no recorder runs
        DeskProgram.WaitLabel(l => l is "voice.mic" or "voice.listen");
        var min = DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "voice.min");
        DeskApp.OnLoop(min.Activate);                                     // down to the mini-player
        var end = DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "voice.end");
        DeskApp.OnLoop(end.Activate);
        // Up to 50 polls until no visible end button remains.
        for (var i = 0; i < 50 && DeskApp.OnLoop(() => Shown().Any(w => w.GetTooltipText() == "voice.end" && w.GetVisible())); i++) Thread.Sleep(100);
        Assert.False(DeskApp.OnLoop(() => Shown().Any(w => w.GetTooltipText() == "voice.end" && w.GetVisible())));
    }
}
