/*
 * Drives the account page of the running desktop program end to end. It finds widgets by tooltip,
 * label or CSS class, acts on them inside DeskApp.OnLoop, and checks each effect on screen and in
 * Telronex.Server.Store, read under Store.Lock. The first test covers the sessions list, the phone
 * check, notification switches, two-step sign-in, and the team invite and checkout. The second
 * deletes an account, confirmed by the e-mailed code. Waits are polling loops in 100 ms steps, and
 * Totp computes the authenticator's codes so they can be typed.
 */
using System.Text.Json.Nodes;
using Gtk;
using Telronex.Core.Account;
using Telronex.Core.I18n;
using Telronex.Tests.Support;
using static Telronex.Tests.Desk.BillingTests;

namespace Telronex.Tests.Desk;

// J67 the account page, reached from the top bar, on the one running program (see DeskProgram).
[Collection("desk")]
public class AccountTests(DeskProgram desk)
{
    /// <summary>
    /// Returns the account rows (class ory-acct-row) that hold a button with the given label, such
    /// as one row per session with its sign-out button.
    /// </summary>
    static List<Widget> Rows(Widget page, string button) => DeskApp.OnLoop(() => DeskApp.All(page).Where(w => w.HasCssClass("ory-acct-row")
        && DeskApp.All(w).OfType<Button>().Any(b => b.GetLabel() == button)).ToList());

    /// <summary>
    /// First throws if no button has that label yet, so callers use it only after the page has
    /// shown the button.
    /// </summary>
    static void Click(Widget within, string label) => DeskApp.OnLoop(() => DeskApp.All(within).OfType<Button>().First(b => b.GetLabel() == label).Activate());

    /// <summary>
    /// Polls the open dialogs for up to 20 s and takes the latest alert whose body equals question.
    /// It answers that alert with the yes response and throws TimeoutException if none appears in
    /// time.
    /// </summary>
    static void Confirm(string question)
    {
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; Thread.Sleep(100))
            if (DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().OfType<Adw.AlertDialog>().LastOrDefault(d => d.GetBody() == question)) is { } d) { DeskApp.OnLoop(() => d.Response("yes")); return; }
        throw new TimeoutException("no confirmation asked");
    }

    /// <summary>The authenticator app's side: the RFC 6238 code (HMAC-SHA1, 30 s steps) of a base32 secret.</summary>
    static string Totp(string secret)
    {
        // Each character becomes its position in the base32 alphabet, written as five binary
        // digits; a 16-character secret gives 80 bits.
        var bits = string.Concat(secret.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        // The bit string is cut into whole bytes and any remainder is dropped: 80 bits give 10 key
        // bytes, and 32 characters (160 bits) give 20.
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        // The counter is the number of whole 30-second steps since the Unix epoch. BitConverter
        // writes the long in host byte order, and the reverse makes it big-endian on a
        // little-endian host.
        var step = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        Array.Reverse(step);
        var h = System.Security.Cryptography.HMACSHA1.HashData(key, step);
        // The low four bits of the last HMAC byte pick an offset from 0 to 15, and the 20-byte
        // SHA-1 result always has four bytes from there.
        var o = h[^1] & 15;
        // The four bytes are read big-endian and the sign bit is cleared; the remainder modulo one
        // million, padded to six digits, is the code. For example, 0x12345678 = 305419896 gives
        // 419896, and 1234 gives 001234.
        return ((System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(o)) & 0x7fffffff) % 1_000_000).ToString("D6");
    }

    [Fact]
    public async Task J67_AccountPageSessionsPhoneCheckTwoStepAndTeam()
    {
        var (_, email) = await desk.SignedInAsync();
        lock (Telronex.Server.Store.Lock)                                  // a team, as the seed file's "team" document gives it
            Telronex.Server.Store.ByEmail[email].Docs["team"] = JsonNode.Parse("""{"team":{"name":"Ana team","plan_name":"Team 5","seats":5,"paid":false}}""")!.AsObject();
        // The page opens from the top-bar button whose tooltip is top.account. The e-mail label
        // shows the page has loaded before Page is called.
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "top.account").Activate);
        In<Label>(l => l.HasCssClass("ory-acct-email") && l.GetLabel() == email);
        var page = Page();

        // app sessions: the core's and the program's; another one than this is signed out
        HashSet<string> Tokens() { lock (Telronex.Server.Store.Lock) return Telronex.Server.Store.ByToken.Where(kv => kv.Value.Email == email).Select(kv => kv.Key).ToHashSet(); }
        // Waits up to 10 s for the page to list n sign-out rows, then returns whatever rows exist,
        // so a timeout still yields a list for the assert to judge.
        List<Widget> Shown(int n) { for (var i = 0; i < 100 && Rows(page, "acct.dev.out").Count != n; i++) Thread.Sleep(100); return Rows(page, "acct.dev.out"); }
        var tokens = Tokens();
        var rows = Shown(tokens.Count);                                     // one row per session the server keeps
        Assert.True(rows.Count >= 2);
        // The row to end is the first one without the this-browser label, so the session the page
        // marks as its own is left alone.
        Click(rows.First(r => !DeskApp.OnLoop(() => DeskApp.All(r).OfType<Label>().Any(l => (l.GetLabel() ?? "").Contains("acct.dev.thisBrowser")))), "acct.dev.out");
        Confirm("acct.dev.appq");
        // Waits up to 10 s for any recorded token to leave the server; the next line then demands
        // exactly one gone.
        for (var i = 0; i < 100 && tokens.IsSubsetOf(Tokens()); i++) Thread.Sleep(100);
        Assert.Single(tokens.Except(Tokens()));                              // that session was ended on the server
        Shown(Tokens().Count);                                              // the list is read again

        // the phone check: a wrong code is refused, the printed one verifies
        DeskApp.OnLoop(() => DeskApp.All(page).OfType<Entry>().First(e => e.GetTooltipText() == "acct.kyc.ph").SetText("+351912345678"));
        Click(page, "acct.kyc.send");
        In<Label>(l => l.GetLabel() == "acct.kyc.sent");
        // TestServer.CodeFor reads the code sent to the number. A differing code must bring up an
        // error label (any acct.kyc.e_ key) before the real code brings acct.kyc.ok.
        var code = TestServer.CodeFor("+351912345678");
        var entry = In<Entry>(e => e.GetTooltipText() == "acct.kyc.code");
        DeskApp.OnLoop(() => entry.SetText(code == "000000" ? "111111" : "000000"));
        Click(page, "acct.kyc.conf");
        In<Label>(l => (l.GetLabel() ?? "").StartsWith("acct.kyc.e_"));
        DeskApp.OnLoop(() => entry.SetText(code));
        Click(page, "acct.kyc.conf");
        In<Label>(l => l.GetLabel() == "acct.kyc.ok");

        // notifications: SMS without consent is refused; an e-mail event turned off reaches the server
        var sms = In<Switch>(w => w.GetTooltipText() == "acct.nt.sms");
        DeskApp.OnLoop(() => sms.SetActive(true));
        // Switching SMS on without consent is refused by a toast titled acct.nc.need, looked up on
        // the page cast to Adw.ToastOverlay.
        for (var i = 0; i < 100 && !DeskApp.OnLoop(() => ((Adw.ToastOverlay)page).Toasts.Any(t => t.GetTitle() == "acct.nc.need")); i++) Thread.Sleep(100);
        Assert.Contains(DeskApp.OnLoop(() => ((Adw.ToastOverlay)page).Toasts.Select(t => t.GetTitle()).ToList()), t => t == "acct.nc.need");
        // The e-mail switch's grandparent is the e-mail channel card, and its first ticked
        // CheckButton is the event to turn off.
        var card = DeskApp.OnLoop(() => DeskApp.All(page).OfType<Switch>().First(w => w.GetTooltipText() == "acct.nt.email").GetParent()!.GetParent()!);
        var ev = DeskApp.OnLoop(() => DeskApp.All(card).OfType<CheckButton>().First(c => c.GetActive()));
        DeskApp.OnLoop(() => ev.SetActive(false));
        // A second AccountService, signed in as the same user, reads the preferences from the
        // server. The read is retried for up to 5 s while every e-mail event is still on.
        var me = new AccountService(await DeskProgram.ApiAsAsync(email, "secret-pass-1"), () => null, null);
        NotifPrefs prefs = await me.NotificationsAsync();
        for (var i = 0; i < 50 && prefs.Channels["email"].Events!.Values.All(v => v); i++) { Thread.Sleep(100); prefs = await me.NotificationsAsync(); }
        // Exactly one e-mail event is off, and the SMS channel stayed off after the refusal.
        Assert.Single(prefs.Channels["email"].Events!, e => !e.Value);
        Assert.False(prefs.Channels["sms"].On);

        // two-step sign-in: a QR code and a base32 secret; a wrong code is refused, the authenticator's code turns it on
        DeskApp.OnLoop(In<Button>(b => b.GetTooltipText() == "acct.m.twofa").Activate);
        var qr = In<Picture>(p => p.GetParent()!.HasCssClass("ory-acct-qr"));
        // An intrinsic width above 100 pixels shows that a real image was painted.
        Assert.True(DeskApp.OnLoop(() => qr.GetPaintable()!.GetIntrinsicWidth()) > 100);                // a QR code, not a dot
        var secret = DeskApp.OnLoop(In<Label>(l => l.HasCssClass("ory-acct-mono")).GetLabel);
        var c6 = In<Entry>(e => e.GetTooltipText() == "acct.m.code6");
        // The code is computed here for the wrong-code branch and again just before each later
        // click, so each typed code belongs to the step current at that moment.
        var totp = Totp(secret);
        DeskApp.OnLoop(() => c6.SetText(totp == "000000" ? "111111" : "000000"));
        Click(page, "acct.m.enable2fa");
        In<Label>(l => l.GetLabel() == "acct.m.errcode");
        DeskApp.OnLoop(() => c6.SetText(Totp(secret)));
        Click(page, "acct.m.enable2fa");
        In<Label>(l => l.GetLabel() == "acct.m.twofaon");
        var twofa = In<Button>(b => b.GetTooltipText() == "acct.m.twofa");  // closed and opened again: off by the authenticator's code alone
        DeskApp.OnLoop(() => { twofa.Activate(); twofa.Activate(); });
        var or6 = In<Entry>(e => e.GetTooltipText() == "acct.m.or6");
        DeskApp.OnLoop(() => or6.SetText(Totp(secret)));
        Click(page, "acct.m.disable2fa");
        // Polls TwoFaStatusAsync for up to 5 s until two-step reports disabled on the server.
        for (var i = 0; i < 50 && (await me.TwoFaStatusAsync(default)).Enabled; i++) await Task.Delay(100);
        Assert.False((await me.TwoFaStatusAsync(default)).Enabled);

        // the team: an invite link, then the team's checkout opens the hosted page and leaves it unpaid
        DeskApp.OnLoop(() => DeskApp.All(page).OfType<Entry>().First(e => e.GetTooltipText() == "acct.team.email").SetText("rui@example.com"));
        Click(page, "acct.team.send");
        // Waits for the link entry to hold a /team/join/ URL; the next line checks that its
        // container is visible.
        var link = In<Entry>(e => e.GetTooltipText() == "acct.team.link" && e.GetText().Contains("/team/join/"));
        Assert.True(DeskApp.OnLoop(() => link.GetParent()!.GetVisible()));
        In<Label>(l => l.GetLabel() == "rui@example.com");                   // listed as pending
        // Gio.AppInfoHelper.Launched lists what the program launched. Counting it before the pay
        // click lets the loop below wait for one new launch, which must be a checkout URL.
        var launched = DeskApp.OnLoop(() => { lock (Gio.AppInfoHelper.Launched) return Gio.AppInfoHelper.Launched.Count; });
        Click(page, "acct.team.pay");
        for (var i = 0; i < 100 && DeskApp.OnLoop(() => { lock (Gio.AppInfoHelper.Launched) return Gio.AppInfoHelper.Launched.Count; }) == launched; i++) Thread.Sleep(100);
        Assert.Contains("/billing/checkout/", DeskApp.OnLoop(() => { lock (Gio.AppInfoHelper.Launched) return Gio.AppInfoHelper.Launched.Last(); }));
        // After checkout has opened, the server still reports the team unpaid and holds the one
        // invite just sent.
        var team = await me.TeamAsync(Lang.En);
        Assert.False(team.Team!.Paid);
        Assert.Equal("rui@example.com", Assert.Single(team.Invites!).Email);
    }

    [Fact]
    public async Task J67_DeleteTheAccountConfirmedByTheEmailedCode()
    {
        var (_, email) = await desk.SignedInAsync();
        // With the stored password empty, the steps below confirm deletion with the delete word
        // and the e-mailed code, and no password is entered.
        lock (Telronex.Server.Store.Lock) Telronex.Server.Store.ByEmail[email].Password = "";   // signed up through a social login
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "top.account").Activate);
        In<Label>(l => l.HasCssClass("ory-acct-email") && l.GetLabel() == email);
        var page = Page();
        Click(page, "acct.del.open");
        // The send button is taken only once its parent is visible, since the delete section has
        // just been opened.
        var send = In<Button>(b => b.GetLabel() == "acct.del.send" && b.GetParent()!.GetVisible());
        DeskApp.OnLoop(send.Activate);
        In<Label>(l => l.GetLabel() == "acct.del.sent");
        var code = TestServer.CodeFor(email);
        // Field walks the page's widgets, so it is called only inside the OnLoop blocks below.
        Entry Field(string name) => DeskApp.All(page).OfType<Entry>().First(e => e.GetTooltipText() == name);   // on the loop
        DeskApp.OnLoop(() =>
        {
            // AccountService.DeleteWord gives the English word to type. Paired with a differing
            // code, it must bring code_invalid, and the real code then deletes the account.
            Field("acct.del.wordl").SetText(AccountService.DeleteWord(Lang.En));
            Field("acct.del.code").SetText(code == "000000" ? "111111" : "000000");
        });
        Click(page, "acct.del.go");
        In<Label>(l => l.GetLabel() == "acct.del.code_invalid");
        DeskApp.OnLoop(() => Field("acct.del.code").SetText(code));
        Click(page, "acct.del.go");
        // The login card showing marks the end. By then the account must be gone from
        // Store.ByEmail.
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-login-card"));          // deleted, then signed out
        lock (Telronex.Server.Store.Lock) Assert.False(Telronex.Server.Store.ByEmail.ContainsKey(email));
    }
}
