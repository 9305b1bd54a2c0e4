/*
 * Runs the program's start-up, sign-in and shell jobs as steps on the shared running program.
 * These cover the tray start, a second launch, sign-in, sign-up, password reset and pairing
 * sign-in. They also cover onboarding, the offline screen, accounts, navigation, edit, zoom,
 * theme, updates and settings. Steps are sent as program actions or as widget presses on the loop.
 * Results are read from widgets, from the prefs file's JSON, or from the server store under
 * Store.Lock. Any server value a test changes is put back in a finally block, because the later
 * tests see the same server and program.
 */
using System.Text.Json;
using Gtk;
using Telronex.Core.Auth;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// The program's start-up, sign-in and shell jobs, as steps on the one running program (see DeskProgram).
[Collection("desk")]
public class ShellTests(DeskProgram desk)
{
    /// <summary>
    /// Waits for a Stack holding a child with this name. "chat" finds the mode stack, and "home"
    /// finds the stack inside the chat page.
    /// </summary>
    static Stack StackWith(string name) => DeskApp.WaitFor<Stack>(s => s.GetChildByName(name) is not null);

    /// <summary>
    /// First button in the card with this label. First throws if the card has none.
    /// </summary>
    static Button CardButton(Widget card, string label) => DeskApp.All(card).OfType<Button>().First(b => b.GetLabel() == label);

    static List<Widget> Shown() => Window.ListToplevels().Where(w => w.GetVisible()).SelectMany(DeskApp.All).ToList();

    [Fact]
    public void J01_StartedInTheTrayThenClosingOnlyHides()
    {
        Assert.True(desk.StartedHidden);
        // The main window is the one set to hide on close.
        var main = DeskApp.WaitFor<Window>(w => w.GetHideOnClose());
        DeskApp.OnLoop(main.Close);
        // After Close the window is hidden but still exists, so the same object can be shown
        // again.
        Assert.False(DeskApp.OnLoop(main.GetVisible));
        DeskProgram.Action("show");                                 // the running program brings it back
        Assert.True(DeskApp.OnLoop(main.GetVisible));
    }

    [Fact]
    public async Task J01_ASecondLaunchHandsItsLinkToTheRunningProgram()
    {
        await desk.SignedInAsync();
        var modes = StackWith("chat");
        // Starts a second copy of the program with a mailbox link. It must hand the link to the
        // running copy and exit.
        using var second = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet",
            [Path.Combine(AppContext.BaseDirectory, "Telronex.Desk.dll"), "telronex://panel/mailbox"]))!;
        Assert.True(second.WaitForExit(60_000));
        Assert.Equal(0, second.ExitCode);                           // it ended, having handed the link over
        // Polls up to 100 × 100 ms for the running program to switch to the mailbox page.
        for (var i = 0; i < 100 && DeskApp.OnLoop(modes.GetVisibleChildName) != "mailbox"; i++) Thread.Sleep(100);
        Assert.Equal("mailbox", DeskApp.OnLoop(modes.GetVisibleChildName));
        // Goes back to the chat so the next test starts there.
        DeskProgram.Action("go-chat");
    }

    [Fact]
    public void J02_IntroShowsOnceThenTheSignIn()
    {
        Assert.NotEmpty(desk.IntroLabels);
        desk.SignedOut();
        Assert.Contains("login.title", DeskProgram.Labels());
        // The prefs file records that the intro was seen, so it is not shown at the next start.
        Assert.True(JsonDocument.Parse(DeskProgram.PrefsText()).RootElement.GetProperty("welcome_seen").GetBoolean());
    }

    [Fact]
    public async Task J03_WrongPasswordShowsTheError()
    {
        var (_, email, _) = await TestServer.SignedInAsync();
        desk.SubmitSignIn(email, "not-the-password");
        DeskProgram.WaitLabel(l => l == "login.bad");
        // Empty fields are refused by the form with su.fill_all.
        desk.SubmitSignIn("", "");
        DeskProgram.WaitLabel(l => l == "su.fill_all");
    }

    [Fact]
    public void J03_SignUpWithTheEmailedCode()
    {
        var card = desk.SignedOut();
        DeskApp.OnLoop(() => CardButton(card, "login.no_account").Activate());
        var submit = DeskApp.Button("su.submit");
        // A new address for each run, so sign-up never meets an existing account.
        var email = $"u{Guid.NewGuid():N}@example.com";
        DeskApp.OnLoop(() =>
        {
            DeskApp.All(card).OfType<Entry>().First().SetText(email);
            DeskApp.All(card).OfType<PasswordEntry>().First().SetText("secret-pass-2");
            submit.Activate();
        });
        DeskApp.Button("su.verify");
        // The code the server sent for this address, read from the test server.
        var code = TestServer.CodeFor(email);
        DeskApp.OnLoop(() =>
        {
            // A wrong code guaranteed to differ from the real one: 000000, or 111111 when the real
            // code is 000000.
            DeskApp.All(card).OfType<Entry>().First().SetText(code == "000000" ? "111111" : "000000");
            CardButton(card, "su.verify").Activate();
        });
        DeskProgram.WaitLabel(l => l == "su.code_invalid");
        DeskApp.OnLoop(() =>
        {
            DeskApp.All(card).OfType<Entry>().First().SetText(code);
            CardButton(card, "su.verify").Activate();
        });
        DeskApp.Button("onb.next");                                    // signed in: a new account goes to onboarding
    }

    [Fact]
    public async Task J03_ForgotThenResetThenSignInWithTheNewPassword()
    {
        var (_, email) = await desk.SignedInAsync();                    // an onboarded account
        var card = desk.SignedOut();
        DeskApp.OnLoop(() =>
        {
            DeskApp.All(card).OfType<Entry>().First().SetText(email);
            CardButton(card, "login.forgot").Activate();
        });
        // Waits for su.reset_submit to appear, which shows the form has moved on to the
        // code-and-new-password step.
        var send = DeskApp.Button("su.forgot_send");
        DeskApp.OnLoop(send.Activate);
        DeskApp.Button("su.reset_submit");
        var code = TestServer.CodeFor(email);
        DeskApp.OnLoop(() =>
        {
            DeskApp.All(card).OfType<Entry>().First().SetText(code);
            // The two password entries are the new password and its repeat. Different values give
            // su.reset_mismatch.
            var pws = DeskApp.All(card).OfType<PasswordEntry>().ToList();
            pws[0].SetText("new-pass-3");
            pws[1].SetText("new-pass-4");
            CardButton(card, "su.reset_submit").Activate();
        });
        DeskProgram.WaitLabel(l => l == "su.reset_mismatch");
        DeskApp.OnLoop(() =>
        {
            DeskApp.All(card).OfType<Entry>().First().SetText(code);
            foreach (var pw in DeskApp.All(card).OfType<PasswordEntry>()) pw.SetText("new-pass-3");
            CardButton(card, "su.reset_submit").Activate();
        });
        // Either the chat or the reset-done label is accepted here. The sign-in below is what has
        // to succeed.
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody") || w is Label l && l.GetLabel() == "su.reset_done");
        desk.SubmitSignIn(email, "new-pass-3");
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody"));
        // The old password no longer yields a token.
        Assert.Null((await new AuthService(new Telronex.Core.Api.TelronexApi(() => null, "linux", "1.2.99")).LoginAsync(email, "secret-pass-1")).Token);
    }

    [Fact]
    public async Task J03_SocialSignInByPairingCode()
    {
        var (_, email) = await DeskProgram.OnboardedAsync();
        var card = desk.SignedOut();
        // Count of launched URIs before the social button, so the pairing page is the only new
        // one.
        var launched = DeskApp.OnLoop(() => { lock (Gio.AppInfoHelper.Launched) return Gio.AppInfoHelper.Launched.Count; });
        DeskApp.OnLoop(() => DeskApp.All(card).OfType<Button>().First(b => b.HasCssClass("ory-social")).Activate());
        DeskProgram.WaitLabel(l => l == "login.pair_wait");
        var page = DeskApp.OnLoop(() => { lock (Gio.AppInfoHelper.Launched) return Gio.AppInfoHelper.Launched.Skip(launched).Single(); });
        Assert.Contains("/auth/pair/", page);
        // the browser's part: the stand-in server's pairing page, first with a wrong password, then the right one
        using var http = new HttpClient();
        // The form is posted to the pairing page's address without its query string.
        var form = new Uri(new Uri(page).GetLeftPart(UriPartial.Path));
        var wrong = await http.PostAsync(form, new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = email, ["password"] = "nope" }));
        Assert.Contains("Wrong", await wrong.Content.ReadAsStringAsync());
        var right = await http.PostAsync(form, new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = email, ["password"] = "secret-pass-1" }));
        Assert.Contains("Signed in", await right.Content.ReadAsStringAsync());
        // Once the browser side is signed in, the program leaves the pairing wait for the chat.
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody"));
    }

    [Fact]
    public async Task J04_OfflineScreenThenRetryOnceTheServerIsBack()
    {
        await desk.SignedInAsync();
        using var http = new HttpClient();
        // Same down switch as in DeviceTests: posts {"on":true|false} and throws on a failed
        // response.
        async Task Down(bool on) => (await http.PostAsync(new Uri(TestServer.Url, "__test/down"),
            new StringContent($"{{\"on\":{(on ? "true" : "false")}}}", System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
        var before = DeskApp.OnLoop(Window.ListToplevels);
        Window? win = null;
        try
        {
            await Down(true);
            // The new window starts signed in while the server is unreachable, so it shows the
            // offline screen.
            DeskProgram.Action("new-window");                            // a window comes up signed in: the server can't be reached
            win = DeskApp.OnLoop(() => Window.ListToplevels().Except(before).Single());
            // Waits up to 30 s for the retry button in the new window only.
            var retry = DeskApp.WaitFor<Button>(b => b.GetLabel() == "off.retry" && ReferenceEquals(b.GetRoot(), win), 30);
            Assert.Contains("off.title", DeskProgram.Labels());
            await Down(false);
            DeskApp.OnLoop(retry.Activate);
            DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody") && ReferenceEquals(w.GetRoot(), win));
        }
        finally
        {
            // Brings the server back even on failure. The extra window is closed if it was found.
            await Down(false);
            if (win is not null) DeskApp.OnLoop(() => win.Close());
        }
    }

    [Fact]
    public async Task J05_OnboardingProfileTermsSegment()
    {
        // A signed-in account that is not yet onboarded, so signing in leads to onboarding.
        var (api, email, _) = await TestServer.SignedInAsync();
        desk.SubmitSignIn(email, "secret-pass-1");
        var next = DeskApp.Button("onb.next");
        DeskApp.OnLoop(() =>
        {
            // The first two onboarding fields are the real name and the company name.
            var fields = Shown().OfType<Entry>().Where(e => e.HasCssClass("ory-onb-field")).ToList();
            fields[0].SetText("Rita");
            fields[1].SetText("Rita Lda");
            next.Activate();                                             // terms not accepted: refused
        });
        DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-onb-err") && (l.GetLabel() ?? "").Length > 0);
        DeskApp.OnLoop(() =>
        {
            // The first visible check button is the terms box. The first visible onb.next is
            // pressed again once it is ticked.
            Shown().OfType<CheckButton>().First().SetActive(true);
            Shown().OfType<Button>().First(b => b.GetLabel() == "onb.next").Activate();
        });
        DeskProgram.WaitLabel(l => l == "onb.p2_title");
        var seg = DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-onb-card"));
        DeskApp.OnLoop(seg.Activate);
        // then the subtype (when the segment has some) and next until the chat page
        for (var i = 0; i < 4 && !DeskApp.OnLoop(() => Shown().Any(w => w.HasCssClass("ory-chatbody"))); i++)
        {
            DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody") || w is Button b && b.GetLabel() == "onb.next" && b.GetSensitive()
                || w is Button c && c.HasCssClass("small") && c.HasCssClass("ory-onb-card"));
            DeskApp.OnLoop(() =>
            {
                var all = Shown().OfType<Button>().ToList();
                if (all.FirstOrDefault(b => b.GetLabel() == "onb.next" && b.GetSensitive()) is { } go) go.Activate();
                else all.FirstOrDefault(b => b.HasCssClass("small") && b.HasCssClass("ory-onb-card"))?.Activate();
            });
            DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody") || w is Label l && l.GetLabel() is "onb.p3_title" or "onb.kit_wait");
        }
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody"));
        // The server's onboarding record must hold the finished flag, accepted terms and both
        // typed names.
        var steps = await new OnboardingService(api).StepsAsync();
        Assert.True(steps.OnboardingDone);
        Assert.True(steps.TermsAccepted);
        Assert.Equal("Rita", steps.RealName);
        Assert.Equal("Rita Lda", steps.CompanyName);
    }

    [Fact]
    public async Task J05_RelayAccountConfirmsItsContactEmailByCode()
    {
        // An account on a relay mail domain, which is asked to confirm a separate contact address.
        var (api, email, _) = await TestServer.SignedInAsync(domain: "privaterelay.appleid.com");
        desk.SubmitSignIn(email, "secret-pass-1");
        var send = DeskApp.Button("onb.send");
        var contact = $"c{Guid.NewGuid():N}@example.com";
        // Field order as used here: index 0 is the name, 2 the contact address, and 3 the code.
        List<Entry> Fields() => Shown().OfType<Entry>().Where(e => e.HasCssClass("ory-onb-field")).ToList();
        DeskApp.OnLoop(() =>
        {
            var f = Fields();
            f[0].SetText("Rui");
            f[2].SetText("no-at-sign");
            send.Activate();                                             // not an address: refused here
        });
        DeskProgram.WaitLabel(l => l == "onb.err_email");
        DeskApp.OnLoop(() => { Fields()[2].SetText(contact); send.Activate(); });
        DeskProgram.WaitLabel(l => l == "onb.sent");
        var code = TestServer.CodeFor(contact);
        // Fills the code, ticks the terms box and presses next, all in one loop call.
        void Next(string typed) => DeskApp.OnLoop(() =>
        {
            Fields()[3].SetText(typed);
            Shown().OfType<CheckButton>().First().SetActive(true);
            Shown().OfType<Button>().First(b => b.GetLabel() == "onb.next").Activate();
        });
        // The same wrong-code pick as in sign-up: it never equals the real code.
        Next(code == "000000" ? "111111" : "000000");
        DeskProgram.WaitLabel(l => l == "onb.err_code");
        Next(code);
        DeskProgram.WaitLabel(l => l == "onb.p2_title");
        Assert.Equal("Rui", (await new OnboardingService(api).StepsAsync()).RealName);
        // The confirmed contact address is stored in the account's profile on the server.
        lock (Telronex.Server.Store.Lock) Assert.Equal(contact, Telronex.Server.Req.Str(Telronex.Server.Store.ByEmail[email].Profile["contact_email"]));   // the address is kept
    }

    [Fact]
    public async Task J06_SignOutReturnsToTheSignIn()
    {
        var (_, email) = await desk.SignedInAsync();
        // Counts the server tokens that belong to this email, read under the store's lock.
        int Tokens() { lock (Telronex.Server.Store.Lock) return Telronex.Server.Store.ByToken.Values.Count(a => a.Email == email); }
        var signedIn = Tokens();                                        // the core's sign-up and the program's sign-in
        DeskProgram.Action("sign-out");
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-login-card"));
        // Exactly one token fewer after signing out.
        Assert.Equal(signedIn - 1, Tokens());                           // the program's token was ended on the server
        Assert.DoesNotContain(DeskApp.OnLoop(Shown), w => w.HasCssClass("ory-chatbody"));
    }

    /// <summary>Opens the top bar's account menu and runs <paramref name="pick"/> on its rows (on the loop).</summary>
    static T AccountMenu<T>(Func<List<Widget>, T> pick)
    {
        // Opens the menu through its chevron, found by the cm.menu tooltip. The popover is the
        // visible one holding top.addAccount.
        var chevron = DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "cm.menu");
        DeskApp.OnLoop(chevron.Activate);
        var pop = DeskApp.WaitFor<Popover>(p => p.GetVisible() && DeskApp.All(p).OfType<Label>().Any(l => l.GetLabel() == "top.addAccount"));
        // pick runs on the loop over every widget in the popover. Its return value lets a caller
        // read the rows as well as press one.
        return DeskApp.OnLoop(() => pick(DeskApp.All(pop).ToList()));
    }

    /// <summary>
    /// The last menu-row button holding a label with this text. Last throws when no such row
    /// exists.
    /// </summary>
    static Button RowWith(List<Widget> rows, string text) => rows.OfType<Button>().Where(b => b.HasCssClass("ory-menu-row"))
        .Last(b => DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == text));

    /// <summary>
    /// Emails of the accounts saved in the prefs file, in file order.
    /// </summary>
    static List<string> SavedEmails() => JsonDocument.Parse(DeskProgram.PrefsText()).RootElement.GetProperty("accounts")
        .EnumerateArray().Select(a => a.GetProperty("email").GetString()!).ToList();

    [Fact]
    public async Task J06_AddSwitchAndSignOutFromTheAccountMenu()
    {
        var (_, a) = await desk.SignedInAsync();
        AccountMenu(rows => { RowWith(rows, "top.addAccount").Activate(); return 0; });
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-login-card"));
        var (_, b) = await DeskProgram.OnboardedAsync();
        desk.SubmitSignIn(b, "secret-pass-1");
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody"));
        Assert.Contains(a, SavedEmails());
        Assert.Contains(b, SavedEmails());

        // The current chat body, kept so that the rebuilt one after switching can be told apart by
        // reference.
        var before = DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody"));
        AccountMenu(rows => { RowWith(rows, a).Activate(); return 0; });   // switch back to the first account
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody") && !ReferenceEquals(w, before));
        // the current account is marked, not offered as a switch
        Assert.True(AccountMenu(rows => rows.OfType<Label>().Any(l => l.GetLabel() == b)
            && !rows.OfType<Button>().Any(r => r.HasCssClass("ory-menu-row") && DeskApp.All(r).OfType<Label>().Any(l => l.GetLabel() == a))));
        AccountMenu(rows => { RowWith(rows, "top.logout").Activate(); return 0; });
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-login-card"));
        // Signing out from the menu forgets the current account only. The other account stays
        // saved.
        Assert.DoesNotContain(a, SavedEmails());
        Assert.Contains(b, SavedEmails());
    }

    [Fact]
    public async Task J07_NewChatLeavesThePanelForAnEmptyChat()
    {
        await desk.SignedInAsync();
        var modes = StackWith("chat");
        DeskProgram.Action("go-dashboard");
        // go-dashboard leaves the chat mode, so new-chat has something to switch back from.
        Assert.NotEqual("chat", DeskApp.OnLoop(modes.GetVisibleChildName));
        DeskProgram.Action("new-chat");
        Assert.Equal("chat", DeskApp.OnLoop(modes.GetVisibleChildName));
        // New chat lands on the chat's empty home view.
        Assert.Equal("home", DeskApp.OnLoop(StackWith("home").GetVisibleChildName));
        DeskProgram.Action("go-chat");                               // the chat sidebar's own New chat too
        var button = DeskApp.WaitFor<Button>(b => DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "cm.newChat"));
        DeskApp.OnLoop(button.Activate);
        Assert.Equal("chat", DeskApp.OnLoop(modes.GetVisibleChildName));
        Assert.Equal("home", DeskApp.OnLoop(StackWith("home").GetVisibleChildName));
    }

    [Fact]
    public async Task J11_ReloadBuildsTheChatPageAgain()
    {
        await desk.SignedInAsync();
        var before = DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody"));
        DeskProgram.Action("reload");
        // Reload counts as done only when a chat body other than the old one appears.
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody") && !ReferenceEquals(w, before));
    }

    [Fact]
    public void J12_ZoomIsKeptInPrefs()
    {
        static double Zoom() => JsonDocument.Parse(DeskProgram.PrefsText()).RootElement.GetProperty("zoom").GetDouble();
        DeskProgram.Action("zoom-reset");
        Assert.Equal(1.0, Zoom());
        // The DPI at zoom 1.0, the base the zoomed value is checked against.
        var dpi = DeskApp.OnLoop(() => Gtk.Settings.GetDefault()!.GtkXftDpi);
        DeskProgram.Action("zoom-in");
        Assert.True(Zoom() > 1.0);
        // The applied value is the base times the zoom, truncated. With a base of 98304 and a zoom
        // of 1.1, (int)108134.4 gives 108134.
        Assert.Equal((int)(dpi * Zoom()), DeskApp.OnLoop(() => Gtk.Settings.GetDefault()!.GtkXftDpi));   // applied too
        DeskProgram.Action("zoom-out");
        // Two steps down from a zoom above 1 take it below 1.
        DeskProgram.Action("zoom-out");
        Assert.True(Zoom() < 1.0);
        DeskProgram.Action("zoom-reset");
        Assert.Equal(1.0, Zoom());
    }

    [Fact]
    public void J14_ThemeIsKeptInPrefs()
    {
        static string? Theme() => JsonDocument.Parse(DeskProgram.PrefsText()).RootElement.GetProperty("theme").GetString();
        DeskProgram.Action("dark-theme");
        var first = Theme();
        Assert.Contains(first, new[] { "dark", "light" });
        DeskProgram.Action("dark-theme");
        // Each toggle flips the saved theme, whichever theme it started from.
        Assert.Equal(first == "dark" ? "light" : "dark", Theme());
        // The saved theme and the style manager's dark flag must agree.
        Assert.Equal(Theme() == "dark", DeskApp.OnLoop(() => Adw.StyleManager.GetDefault().Dark));
    }

    [Fact]
    public async Task J14_TheTopBarsSunMoonToo()
    {
        static string? Theme() => JsonDocument.Parse(DeskProgram.PrefsText()).RootElement.GetProperty("theme").GetString();
        await desk.SignedInAsync();
        var sun = DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "top.theme");
        DeskApp.OnLoop(sun.Activate);
        var first = Theme();
        DeskApp.OnLoop(sun.Activate);
        Assert.Equal(first == "dark" ? "light" : "dark", Theme());
        Assert.Equal(Theme() == "dark", DeskApp.OnLoop(() => Adw.StyleManager.GetDefault().Dark));
    }

    [Fact]
    public async Task J15_GoMenuBackAndForward()
    {
        await desk.SignedInAsync();
        var modes = StackWith("chat");
        // The name of the visible page in the mode stack.
        string? Page() => DeskApp.OnLoop(modes.GetVisibleChildName);
        DeskProgram.Action("go-chat");
        Assert.Equal("chat", Page());
        DeskProgram.Action("go-dashboard");
        string[] dashboard = ["dashboard", "kitdash"];              // the kit layout once it has loaded, the older page before
        Assert.Contains(Page(), dashboard);
        DeskProgram.Action("go-back");
        Assert.Equal("chat", Page());
        DeskProgram.Action("go-forward");
        Assert.Contains(Page(), dashboard);
        DeskProgram.Action("go-back");
        // Only one back step is possible from the dashboard. The second back leaves the chat where
        // it is.
        DeskProgram.Action("go-back");                              // nothing further back: stays
        Assert.Equal("chat", Page());
        string[] pages = ["activity", "brain", "integrations", "billing", "collections", "tickets"];
        foreach (var page in pages)                                 // every page of the Go menu opens under its key
        {
            DeskProgram.Action("go-" + page);
            Assert.Equal(page, Page());
        }
        // The last page opened is the current one, so the loop skips it. Reversed, the list starts
        // tickets, collections, …, and the first back lands on collections.
        foreach (var page in pages.Reverse().Skip(1))               // and back through them, one at a time
        {
            DeskProgram.Action("go-back");
            Assert.Equal(page, Page());
        }
        DeskProgram.Action("go-chat");
        Assert.Equal("chat", Page());
    }

    [Fact]
    public void J08_NewWindowThenCloseWindow()
    {
        var before = DeskApp.OnLoop(Window.ListToplevels);
        DeskProgram.Action("new-window");
        // The new window is the only top-level window not in the snapshot. Single throws
        // otherwise.
        var win = DeskApp.OnLoop(() => Window.ListToplevels().Except(before).Single());
        Assert.True(DeskApp.OnLoop(() => win.GetVisible() && win.IsActive));
        DeskProgram.Action("close-window");                          // the focused (extra) window closes for real
        Assert.True(DeskApp.OnLoop(() => win.IsDestroyed));
        Assert.DoesNotContain(win, DeskApp.OnLoop(Window.ListToplevels));
        // None of the windows that existed before was destroyed.
        Assert.All(before, w => Assert.False(DeskApp.OnLoop(() => w.IsDestroyed)));
    }

    [Fact]
    public void J10_EditMenuOnTheFocusedField()
    {
        var card = desk.SignedOut();
        // The first Entry on the sign-in card. Focus is given without selecting, so copy has
        // nothing to copy.
        var field = DeskApp.OnLoop(() => DeskApp.All(card).OfType<Entry>().First());
        DeskApp.OnLoop(() => { field.SetText("copied@example.com"); field.GrabFocusWithoutSelecting(); });
        DeskProgram.Action("edit-copy");                             // nothing selected: the clipboard stays
        DeskProgram.Action("edit-select-all");
        DeskProgram.Action("edit-cut");
        // Select-all then cut puts the whole text on the clipboard and empties the field.
        Assert.Equal("copied@example.com", DeskApp.OnLoop(() => field.GetClipboard().Text));
        Assert.Equal("", DeskApp.OnLoop(field.GetText));
        DeskProgram.Action("edit-paste");
        DeskProgram.Action("edit-paste");
        // Two pastes give the text twice.
        Assert.Equal("copied@example.comcopied@example.com", DeskApp.OnLoop(field.GetText));
        DeskProgram.Action("edit-undo");                             // the pastes (one run, as typing on is)
        DeskProgram.Action("edit-undo");                             // the cut
        // Two undo steps bring back the text as it was before the cut.
        Assert.Equal("copied@example.com", DeskApp.OnLoop(field.GetText));
        DeskProgram.Action("edit-redo");
        // Redo repeats the cut, so the field is empty again. It is cleared afterwards for later
        // tests.
        Assert.Equal("", DeskApp.OnLoop(field.GetText));
        DeskApp.OnLoop(() => field.SetText(""));
    }

    [Fact]
    public async Task J10_RightClickMenuOnTheComposer()
    {
        await desk.SignedInAsync();
        // The composer is the editable TextView whose root is a window.
        var view = DeskApp.WaitFor<TextView>(t => t.GetEditable() && t.GetRoot() is Window);
        var win = DeskApp.OnLoop(() => (Window)view.GetRoot()!);
        // the window catches the secondary click before its widgets (the stand-in has no picking: the menu is opened for the field)
        Assert.True(DeskApp.OnLoop(() => win.Controllers.OfType<GestureClick>().Any(g => g.Button == 3 && g.PropagationPhase == PropagationPhase.Capture)));
        // ContextMenus.Show is private and static, so it is reached through reflection and invoked
        // with the view and a point.
        var show = System.Reflection.Assembly.Load("Telronex.Desk").GetType("Telronex.Desk.ContextMenus")!
            .GetMethod("Show", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        // Each call opens the menu again at (10, 10). It returns the single button with this label
        // from the last visible ory-cm-pop popover.
        Button Item(string label) => DeskApp.OnLoop(() =>
        {
            show.Invoke(null, [view, 10, 10]);
            var pop = DeskApp.All(view).OfType<Popover>().Last(p => p.HasCssClass("ory-cm-pop") && p.GetVisible());
            return DeskApp.All(pop).OfType<Button>().Single(b => b.GetLabel() == label);
        });
        DeskApp.OnLoop(() => view.GetBuffer().SetText("right-click text", -1));
        // Copy is disabled while nothing is selected.
        Assert.False(DeskApp.OnLoop(Item("am.copy").GetSensitive));  // nothing selected yet
        var all = Item("am.select_all");
        DeskApp.OnLoop(all.Activate);
        var copy = Item("am.copy");
        DeskApp.OnLoop(copy.Activate);
        Assert.Equal("right-click text", DeskApp.OnLoop(() => view.GetClipboard().Text));
        // Types at the end of the text, so undo can be checked against the text before the typing.
        DeskApp.OnLoop(() => { var b = view.GetBuffer(); view.GrabFocus(); b.GetEndIter(out var end); b.PlaceCursor(end); b.InsertAtCursor(" typed", -1); });
        DeskProgram.Action("edit-undo");                             // Edit › Undo in the composer
        Assert.Equal("right-click text", DeskApp.OnLoop(() => view.GetBuffer().Text));
        DeskProgram.Action("edit-redo");
        Assert.Equal("right-click text typed", DeskApp.OnLoop(() => view.GetBuffer().Text));
        // Empties the composer so no text is left for later tests.
        DeskApp.OnLoop(() => view.GetBuffer().SetText("", -1));
    }

    [Fact]
    public void J13_FullScreenToggles()
    {
        // The full-screen flag of each visible window.
        static List<bool> States() => DeskApp.OnLoop(() => Window.ListToplevels().Where(w => w.GetVisible()).Select(w => w.IsFullscreen()).ToList());
        var before = States();
        Assert.DoesNotContain(true, before);
        DeskProgram.Action("full-screen");
        // Exactly one visible window is full screen after the first toggle.
        Assert.Single(States(), on => on);                           // the focused window, only
        DeskProgram.Action("full-screen");
        // After the second toggle every flag matches the flags from before.
        Assert.Equal(before, States());
    }

    /// <summary>
    /// A copy of the launched URIs taken under the list's lock, so later launches do not change it.
    /// </summary>
    static List<string> Launched() => DeskApp.OnLoop(() => { lock (Gio.AppInfoHelper.Launched) return Gio.AppInfoHelper.Launched.ToList(); });

    [Fact]
    public async Task J16_HelpReportAffiliatesAndDeveloperGoToTheUriOpener()
    {
        await desk.SignedInAsync();
        var n = Launched().Count;
        DeskProgram.Action("help-center");
        DeskProgram.Action("help-report");
        DeskProgram.Action("affiliates");
        var dev = DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-rail-item") && b.GetTooltipText() == "Developer");
        DeskApp.OnLoop(dev.Activate);
        // The four URIs opened by these steps, in the order they were requested.
        var uris = Launched().Skip(n).ToList();
        Assert.Equal(4, uris.Count);
        Assert.StartsWith("https://help.assistant.example/", uris[0]);
        Assert.Equal("https://help.assistant.example/contact", uris[1]);
        Assert.StartsWith("https://affiliate.partner.example/", uris[2]);
        // The developer page's path starts with one of three language codes: en, pt or es.
        Assert.Matches("^https://developer\\.telronex\\.example/(en|pt|es)/keys$", uris[3]);
    }

    static Adw.AlertDialog Dialog(Func<Adw.AlertDialog, bool> match)
    {
        // Polls for about 20 s. It returns the latest open alert that matches.
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; Thread.Sleep(100))
            if (DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().OfType<Adw.AlertDialog>().LastOrDefault(match)) is { } d) return d;
        throw new TimeoutException("no such dialog");
    }

    [Fact]
    public void J18_UpdateCheckOnRequestTheServerDecides()
    {
        // The server's latest version is this program's version, so the check reports up to date.
        DeskProgram.Action("check-updates");                         // the server's latest is this version
        var latest = Dialog(d => (d.GetBody() ?? "").StartsWith("up.latest"));
        Assert.Contains("1.2.99", DeskApp.OnLoop(latest.GetBody));
        DeskApp.OnLoop(latest.ForceClose);
        // The server now announces a newer version. The finally block restores the original value.
        Telronex.Server.Misc.LatestVersion = "1.3.0";
        try
        {
            DeskProgram.Action("check-updates");
            var offer = Dialog(d => d.GetHeading() == "up.title");
            Assert.DoesNotContain("up.must", DeskApp.OnLoop(offer.GetBody));     // ({c}, {l} come with a catalogue)
            Assert.True(DeskApp.OnLoop(() => offer.HasResponse("later")));   // not mandatory: it can wait
            var n = Launched().Count;
            DeskApp.OnLoop(() => offer.Response("go"));
            // Choosing go opens exactly one URI, the Linux download.
            Assert.Contains("/download/linux-", Launched().Skip(n).Single());
        }
        finally { Telronex.Server.Misc.LatestVersion = "1.2.99"; }
    }

    [Fact]
    public void J18_AutomaticCheckOffersAMandatoryUpdateThatCannotWait()
    {
        // Both the latest and the minimum version are above this program's version, which makes
        // the update mandatory.
        Telronex.Server.Misc.LatestVersion = Telronex.Server.Misc.MinVersion = "1.3.0";
        try
        {
            // the background loop's check (8 s after start, then every 6 h), run once now
            var updater = System.Reflection.Assembly.Load("Telronex.Desk").GetType("Telronex.Desk.Updater")!;
            Func<Window?> main = () => Window.ListToplevels().FirstOrDefault(w => w.GetVisible());
            // Updater.CheckAsync is reached through reflection and called once on the loop. Its
            // task is not awaited; the test waits for the dialog it shows instead.
            DeskApp.OnLoop(() => updater.GetMethod("CheckAsync")!.Invoke(null, [main, (Func<bool>)(() => false), false]));
            var offer = Dialog(d => d.GetHeading() == "up.title");
            Assert.Contains("up.must", DeskApp.OnLoop(offer.GetBody));
            // A mandatory offer has no "later" response.
            Assert.False(DeskApp.OnLoop(() => offer.HasResponse("later")));
            var n = Launched().Count;
            DeskApp.OnLoop(() => offer.Response("go"));
            Assert.Contains("/download/linux-", Launched().Skip(n).Single());
        }
        finally { (Telronex.Server.Misc.LatestVersion, Telronex.Server.Misc.MinVersion) = ("1.2.99", "0.0.0"); }
    }

    [Fact]
    public void J17_AboutShowsVersionAndBuild()
    {
        DeskProgram.Action("about");
        var about = DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().OfType<Adw.AlertDialog>().Last(d => d.GetHeading() == "ab.about"));
        var body = DeskApp.OnLoop(() => about.GetBody()) ?? "";
        // The dialog is closed before the asserts, so a failure does not leave it open.
        DeskApp.OnLoop(about.ForceClose);
        Assert.Contains("1.2.99", body);
        Assert.Contains("build ", body);
    }

    [Fact]
    public async Task J19_SettingsWindowEverySection()
    {
        var (_, email) = await desk.SignedInAsync();
        DeskProgram.Action("go-settings");
        var win = DeskApp.WaitFor<Window>(w => w.GetTitle() == "ds.title · TELRONEX");
        var list = DeskApp.WaitFor<ListBox>(l => l.HasCssClass("navigation-sidebar") && ReferenceEquals(l.GetRoot(), win));
        List<string> about = [];
        var titles = DeskApp.OnLoop(() =>
        {
            var seen = new List<string>();
            // Selects each sidebar row in turn until GetRowAtIndex returns null. After each
            // selection it records the last navigation page's title.
            for (var i = 0; list.GetRowAtIndex(i) is { } row; i++)
            {
                list.SelectRow(row);
                seen.Add(DeskApp.All(win).OfType<Adw.NavigationPage>().Last().GetTitle());
                if (seen[^1] == "set.appearance")
                {
                    // In the appearance section the theme and text-size combo rows are set, so
                    // their effect can be read back from the prefs file.
                    var combos = DeskApp.All(win).OfType<Adw.ComboRow>().ToList();
                    combos.First(c => c.GetTitle() == "set.theme").SetSelected(1);        // dark
                    combos.First(c => c.GetTitle() == "set.textsize").SetSelected(7);     // 125 %
                }
                if (seen[^1] == "set.about") about = DeskApp.All(win).OfType<Label>().Select(l => l.GetLabel() ?? "").ToList();
            }
            return seen;
        });
        var prefs = JsonDocument.Parse(DeskProgram.PrefsText()).RootElement;
        Assert.Equal("dark", prefs.GetProperty("theme").GetString());
        // Text-size index 7 is saved as a zoom of 1.25.
        Assert.Equal(1.25, prefs.GetProperty("zoom").GetDouble());
        Assert.Contains("set.ver", about);                          // the version line's key ({v}, {b} come with a catalogue)
        // Resets the zoom set above so that later tests start at 1.0.
        DeskProgram.Action("zoom-reset");
        // The sections in sidebar order, nine in all.
        Assert.Equal(["set.account", "set.appearance", "set.shortcuts", "set.startup", "set.notifications", "set.nano", "set.thispcLinux", "set.privacy", "set.about"], titles);
        DeskApp.OnLoop(() => list.SelectRow(list.GetRowAtIndex(0)));
        // The account section shows the signed-in email as the server reports it.
        DeskApp.WaitFor<Label>(l => l.GetLabel() == email && ReferenceEquals(l.GetRoot(), win));   // the account, as the server has it
        DeskApp.OnLoop(() => win.Close());
    }
}
