using System.Text.Json;
using Gtk;
using Telronex.Core.Account;
using Telronex.Core.Api;
using Telronex.Core.Auth;
using Telronex.Core.I18n;
using Telronex.Core.Panel;
using Telronex.Tests.Support;
using Tmds.DBus.Protocol;

namespace Telronex.Tests.Desk;

// The desktop integration jobs on the one running program: the tray and the global keys through the desktop shell's
// stand-in on the session bus (stubs/DesktopShell), desktop notifications through the toolkit stand-in's
// application, and the notifications of the seeded accounts (Support/seed.json) from the stand-in server.
[Collection("desk")]
public class DesktopTests(DeskProgram desk)
{
    /// <summary>
    /// The bus name follows the StatusNotifierItem convention of process id plus instance number;
    /// the tray host and these calls address the item by it.
    /// </summary>
    static readonly string Item = "org.kde.StatusNotifierItem-" + Environment.ProcessId + "-1";

    /// <summary>
    /// The `!` assumes the program has registered its default application before any test reads it.
    /// </summary>
    static Gio.Application App => Gio.Application.GetDefault()!;

    /// <summary>
    /// Checks ok every 100 ms. After the deadline, the next false result fails the test with "not
    /// seen: " and the description. An exception thrown by ok is not caught and fails the test at
    /// once.
    /// </summary>
    static void Until(Func<bool> ok, string what, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!ok()) { Assert.True(DateTime.UtcNow < until, "not seen: " + what); Thread.Sleep(100); }
    }

    /// <summary>
    /// Same polling as Until, for checks that must await a bus call or a server request.
    /// </summary>
    static async Task UntilAsync(Func<Task<bool>> ok, string what, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!await ok()) { Assert.True(DateTime.UtcNow < until, "not seen: " + what); await Task.Delay(100); }
    }

    /// <summary>
    /// WaitFor finds the stack that owns a "chat" child, that is the main page stack. The visible
    /// child's name is then read on the UI loop, passed as a method group.
    /// </summary>
    static string? Page() => DeskApp.OnLoop(DeskApp.WaitFor<Stack>(s => s.GetChildByName("chat") is not null).GetVisibleChildName);

    /// <summary>
    /// Polls Page with Until's default 20-second deadline.
    /// </summary>
    static void WaitPage(string name) => Until(() => Page() == name, "the page " + name);

    /// <summary>A page the chat opens as one of its own tabs (account, billing, ...): its prompt names the page.</summary>
    static void WaitTab(string tab) => DeskProgram.WaitLabel(l => l.Contains("cm.pg." + tab));

    /// <summary>
    /// Re-reads and parses the prefs file on every call, so polling sees later writes. GetProperty
    /// throws KeyNotFoundException when the key is absent, which fails a poll immediately instead
    /// of retrying.
    /// </summary>
    static JsonElement Prefs(string name) => JsonDocument.Parse(DeskProgram.PrefsText()).RootElement.GetProperty(name);

    /// <summary>
    /// Counts the quick bar as open only while a toplevel with the "ory-qb" class is visible; a
    /// hidden but still listed window counts as closed.
    /// </summary>
    static bool BarOpen() => DeskApp.OnLoop(() => Window.ListToplevels().Any(w => w.HasCssClass("ory-qb") && w.GetVisible()));

    /// <summary>
    /// First throws when no toplevel holds the chat body, so call this only once the program is
    /// signed in.
    /// </summary>
    static Window Main() => DeskApp.OnLoop(() => Window.ListToplevels().First(w => DeskApp.All(w).Any(x => x.HasCssClass("ory-chatbody"))));

    /// <summary>A seeded account (it has notifications) onboarded through the core, signed in through the login page.</summary>
    async Task<TelronexApi> SeededAsync(string email)
    {
        // Onboarding is finished through the API before the UI signs in, so the login lands
        // straight on the chat body that the method waits for.
        var api = await DeskProgram.ApiAsAsync(email, "secret-pass-1");
        var onboarding = new OnboardingService(api);
        // A null result from CompleteAsync is taken as success; anything else fails here.
        Assert.Null(await onboarding.CompleteAsync(await onboarding.StepsAsync(), "Ana", "Ana Lda", true, Lang.En));
        await onboarding.FinishAsync("services", null, Lang.En);
        desk.SubmitSignIn(email, "secret-pass-1");
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody"));
        return api;
    }

    // ---- the tray item over D-Bus, as the desktop's tray host calls it ----

    delegate void Args(ref MessageWriter w);

    /// <summary>
    /// Opens a new session-bus connection for each call. The header and body go through the Args
    /// delegate, which receives the MessageWriter by ref because the writer is a ref struct. read
    /// turns the reply into the result.
    /// </summary>
    static async Task<T> CallAsync<T>(string dest, string path, string iface, string member, string? signature, Args args, Func<Message, T> read)
    {
        using var bus = new DBusConnection(DBusAddress.Session!);
        await bus.ConnectAsync();
        var w = bus.GetMessageWriter();
        MessageBuffer call;
        // The writer is disposed in finally, so it is released even when args throws before the
        // message is created.
        try { w.WriteMethodCallHeader(dest, path, iface, member, signature); args(ref w); call = w.CreateMessage(); }
        finally { w.Dispose(); }
        return await bus.CallMethodAsync(call, (m, _) => read(m));
    }

    /// <summary>
    /// Strips one variant wrapper; property values and menu properties arrive wrapped, while other
    /// values pass through unchanged.
    /// </summary>
    static VariantValue Un(VariantValue v) => v.Type == VariantValueType.Variant ? v.GetVariantValue() : v;

    /// <summary>
    /// Activate at coordinates 0,0 is what a tray host sends on a left click; the reply is ignored
    /// and 0 returned.
    /// </summary>
    static Task<int> ClickAsync() => CallAsync(Item, "/StatusNotifierItem", "org.kde.StatusNotifierItem", "Activate", "ii",
        (ref MessageWriter w) => { w.WriteInt32(0); w.WriteInt32(0); }, _ => 0);

    /// <summary>
    /// Properties.Get returns a variant holding the ToolTip struct (icon name, pixmaps, title,
    /// text); item 2 is the title.
    /// </summary>
    static Task<string> TipAsync() => CallAsync(Item, "/StatusNotifierItem", "org.freedesktop.DBus.Properties", "Get", "ss",
        (ref MessageWriter w) => { w.WriteString("org.kde.StatusNotifierItem"); w.WriteString("ToolTip"); },
        m => Un(m.GetBodyReader().ReadVariantValue()).GetItem(2).GetString());

    /// <summary>
    /// One dbusmenu item. Label is "" when the item sends none, as the separators in J21 show.
    /// Toggle is null without a toggle-state. Sub holds the children.
    /// </summary>
    sealed record Entry(int Id, string Label, int? Toggle, List<Entry> Sub);

    /// <summary>
    /// Each layout node is a struct of (id, property dict, child variants). Only label and
    /// toggle-state are read, and the children are built recursively in the same way.
    /// </summary>
    static Entry Node(VariantValue v)
    {
        v = Un(v);
        var (label, toggle, props, kids) = ("", (int?)null, v.GetItem(1), v.GetItem(2));
        for (var i = 0; i < props.Count; i++)
            if (props.GetDictionaryEntry(i) is var (k, value))
            {
                if (k.GetString() == "label") label = Un(value).GetString();
                if (k.GetString() == "toggle-state") toggle = Un(value).GetInt32();
            }
        return new Entry(v.GetItem(0).GetInt32(), label, toggle, Enumerable.Range(0, kids.Count).Select(i => Node(kids.GetItem(i))).ToList());
    }

    /// <summary>
    /// GetLayout is called with parent 0 and depth -1 for the whole tree; the empty property list
    /// asks for every property. The reply is (revision, (root id, root props, children)). The
    /// reader skips the revision, aligns to the root struct and skips the root's id and props. The
    /// root's children are returned as the top-level menu.
    /// </summary>
    static Task<List<Entry>> MenuAsync() => CallAsync(Item, "/MenuBar", "com.canonical.dbusmenu", "GetLayout", "iias",
        (ref MessageWriter w) => { w.WriteInt32(0); w.WriteInt32(-1); w.WriteArray(Array.Empty<string>()); },
        m =>
        {
            var r = m.GetBodyReader();
            r.ReadUInt32();
            r.AlignStruct();
            r.ReadInt32();
            r.ReadDictionaryOfStringToVariantValue();
            return r.ReadArrayOfVariantValue().Select(Node).ToList();
        });

    /// <summary>
    /// A dbusmenu "clicked" event on the item id, with int 0 as event data and timestamp 0.
    /// </summary>
    static Task<int> PickAsync(int id) => CallAsync(Item, "/MenuBar", "com.canonical.dbusmenu", "Event", "isvu",
        (ref MessageWriter w) => { w.WriteInt32(id); w.WriteString("clicked"); w.WriteVariantInt32(0); w.WriteUInt32(0); }, _ => 0);

    /// <summary>
    /// Fetches a fresh menu each time, because ids may change between layouts; First throws when no
    /// item has that label.
    /// </summary>
    static async Task PickAsync(string label) => await PickAsync((await MenuAsync()).First(e => e.Label == label).Id);

    // ---- the jobs ----

    [Fact]
    public async Task J20_FirstStartKeyBusyRefusedKeysPressedAndTheTraySubmenu()
    {
        await DesktopShell.CallAsync("Take", "CTRL+space");          // another application holds Ctrl+Space
        await desk.SignedInAsync();
        Adw.Dialog? dialog = null;
        // Polls the open Adwaita dialogs for the first-start key dialog, matched by its title
        // string.
        Until(() => (dialog = DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().FirstOrDefault(d => d.GetTitle() == "qb.k_title"))) is not null, "the first-start dialog");
        // Collects the dropdowns and the confirm button in one UI-loop call. Per the comments
        // below, drops[0] is the quick bar key and drops[1] the window and voice key.
        var (drops, confirm) = DeskApp.OnLoop(() => (DeskApp.All(dialog!).OfType<DropDown>().ToList(),
            DeskApp.All(dialog!).OfType<Button>().First(b => b.GetLabel() == "qb.k_confirm")));
        DeskApp.OnLoop(() =>
        {
            DeskApp.All(dialog!).OfType<Button>().First(b => b.GetLabel() == "qb.k_other").Activate();
            drops[0].SetSelected(1);                                    // the quick bar on Ctrl+Space: busy
            drops[1].SetSelected(2);                                    // the window and voice on Ctrl+Alt+Space
            confirm.Activate();
        });
        Until(() => DeskApp.OnLoop(() => confirm.GetLabel() == "qb.k_retry"
            && DeskApp.All(dialog!).OfType<Label>().Any(l => l.GetLabel() == "qb.k_busyLinux" && l.IsVisible())), "the busy notice");
        // A refused binding must not mark the question as answered.
        Assert.False(Prefs("quickbar_asked").GetBoolean());
        DeskApp.OnLoop(() => { drops[0].SetSelected(0); confirm.Activate(); });   // Alt+Space is free
        Until(() => !DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().Contains(dialog!)), "the dialog closed once the keys were bound");
        Until(() => Prefs("quickbar_asked").GetBoolean(), "the choice kept");
        // The dropdowns' choices are stored as readable key names.
        Assert.Equal(("Alt+Space", "Ctrl+Alt+Space"), (Prefs("quickbar_key").GetString(), Prefs("shortcut").GetString()));

        foreach (var key in new[] { "1", "2" })                         // the quick bar's key and its Alt+Shift+O fallback
        {
            Assert.Contains("in 1 session", await DesktopShell.CallAsync("Activate", key));
            Until(BarOpen, "the quick bar opened by key " + key);
            await DesktopShell.CallAsync("Activate", key);
            Until(() => !BarOpen(), "the quick bar closed by key " + key);
        }

        // the tray's voice-key submenu: a key another application holds is refused with a notice, a free one is kept
        await DesktopShell.CallAsync("Take", "CTRL+SHIFT+space");
        // The voice-key submenu is read from a fresh layout.
        var sub = (await MenuAsync()).First(e => e.Label == "tray.shortcut").Sub;
        // A missing toggle-state is mapped to -1, so the array checks every entry, with the third
        // (Ctrl+Alt+Space) on.
        Assert.Equal(new[] { 0, 0, 1, 0 }, sub.Select(e => e.Toggle ?? -1));   // Ctrl+Alt+Space checked
        await PickAsync(sub[0].Id);                                     // Ctrl+Shift+Space
        Until(() => DeskApp.OnLoop(() => App.Notifications.TryGetValue("voice-shortcut", out var n) && n.Body == "qb.k_voice_busy"), "the busy notice");
        // A refused pick leaves the stored voice key unchanged.
        Assert.Equal("Ctrl+Alt+Space", Prefs("shortcut").GetString());
        await DesktopShell.CallAsync("Free", "CTRL+SHIFT+space");
        await PickAsync(sub[0].Id);
        Until(() => Prefs("shortcut").GetString() == "Ctrl+Shift+Space", "the free key kept");
        // Releases the key taken at the start, so later tests find Ctrl+Space free.
        await DesktopShell.CallAsync("Free", "CTRL+space");
    }

    [Fact]
    public async Task J21_TrayClickMenuAndUnreadTooltip()
    {
        Assert.Contains(Item + "/StatusNotifierItem", await DesktopShell.CallAsync("Items"));
        await SeededAsync("j21-tray@example.com");
        // The tooltip title becomes "tray.news" once the seeded account's unread notifications
        // arrive, so this waits up to 30 s.
        await UntilAsync(async () => await TipAsync() == "tray.news", "the unread count in the tooltip", 30);
        // The main window is captured before the clicks, so its visibility can be polled after it
        // hides.
        var main = Main();
        await ClickAsync();
        Until(() => !DeskApp.OnLoop(main.GetVisible), "a left click hides the window");
        await ClickAsync();
        Until(() => DeskApp.OnLoop(main.GetVisible), "a left click brings it back");

        var menu = await MenuAsync();
        // Empty labels are the two separators; this fixes the top-level order of the tray menu.
        Assert.Equal(new[] { "tray.open", "menu.newChat", "tray.quickbar", "tray.voice", "tray.notif", "tray.settings", "",
            "tray.shortcut", "tray.autostartLinux", "", "menu.quit" }, menu.Select(e => e.Label));
        await PickAsync("tray.quickbar");
        Until(BarOpen, "the quick bar opened from the tray");
        await PickAsync("tray.quickbar");
        Until(() => !BarOpen(), "the quick bar closed from the tray");
        await PickAsync("tray.notif");
        WaitTab("account");
        // Leaves the chat for billing first, so "menu.newChat" is seen to bring the chat page
        // back.
        DeskProgram.Action("go-billing");
        WaitPage("billing");
        await PickAsync("menu.newChat");
        WaitPage("chat");
        await ClickAsync();
        Until(() => !DeskApp.OnLoop(main.GetVisible), "hidden");
        await PickAsync("tray.open");
        Until(() => DeskApp.OnLoop(main.GetVisible), "Open brings the window up");
        await PickAsync("tray.settings");
        // The settings window is found by its title prefix and closed again before the sign-out.
        var settings = DeskApp.WaitFor<Window>(w => w.GetTitle()?.StartsWith("ds.title") == true);
        DeskApp.OnLoop(settings.Close);

        // After signing out, the tooltip falls back to the plain title with no count.
        desk.SignedOut();                                               // the next account starts with no count
        Assert.Equal("TELRONEX", await TipAsync());
    }

    [Fact]
    public async Task J22_StartWithTheComputerFromTheTray()
    {
        // The entry lives under $XDG_CONFIG_HOME/autostart, which the test environment sets.
        var entry = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "autostart", "com.telronex.desktop.desktop");
        Assert.False(File.Exists(entry));
        await PickAsync("tray.autostartLinux");
        // Waiting for the trailing newline keeps the check from reading a file that is only partly
        // written.
        Until(() => File.Exists(entry) && File.ReadAllText(entry).EndsWith("\n"), "the autostart entry written");
        // The entry starts this same executable, path quoted, in tray mode.
        Assert.Contains($"Exec=\"{Environment.ProcessPath}\" --tray\n", File.ReadAllText(entry));
        // The menu toggle reflects the entry: 1 while it exists, 0 once it is removed.
        Assert.Equal(1, (await MenuAsync()).First(e => e.Label == "tray.autostartLinux").Toggle);
        await PickAsync("tray.autostartLinux");
        Until(() => !File.Exists(entry), "the autostart entry removed");
        Assert.Equal(0, (await MenuAsync()).First(e => e.Label == "tray.autostartLinux").Toggle);
    }

    [Fact]
    public async Task J23_TheThreeNewestAllowedAreShownClickedAndWithdrawn()
    {
        var api = await SeededAsync("j23-heads@example.com");
        // Maps titles to server ids; ToDictionary throws if two seeded titles repeat.
        var ids = (await new PanelService(api).NotificationsAsync()).Items.ToDictionary(n => n.Title!, n => n.Id);
        // Only notifications whose key is one of this account's ids count, so heads-ups from other
        // tests' accounts are ignored.
        Dictionary<string, string> Shown() => DeskApp.OnLoop(() => App.Notifications.Where(n => ids.ContainsValue(n.Key))
            .ToDictionary(n => n.Key, n => n.Value.Title));
        Until(() => Shown().Count >= 2, "the heads-ups", 30);
        // of the three newest, the booking is held back by the account's push preferences; the two oldest never show
        Assert.Equal(new[] { "Lead five", "Lead four" }, Shown().Values.Order());

        // "open-notif" is the application action a notification click fires, with the notification
        // id as its string argument.
        DeskApp.OnLoop(() => App.ActivateAction("open-notif", GLib.Variant.NewString(ids["Lead five"])));
        WaitPage("mailbox");                                            // its link's page
        DeskApp.OnLoop(() => App.ActivateAction("open-notif", GLib.Variant.NewString(ids["Lead four"])));
        Adw.AlertDialog? detail = null;                                 // no link: its detail
        // A notification without a link opens an alert dialog, headed by its title, showing its
        // text.
        Until(() => (detail = DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().OfType<Adw.AlertDialog>().FirstOrDefault(d => d.GetHeading() == "Lead four"))) is not null, "the detail");
        Assert.StartsWith("fourth, with no link", DeskApp.OnLoop(detail!.GetBody));
        DeskApp.OnLoop(() => detail!.Close());

        desk.SignedOut();                                               // an account change withdraws them
        Assert.Empty(Shown());
    }

    [Fact]
    public async Task J24_BellLatestAllOpenDismissAndClear()
    {
        var api = await SeededAsync("j24-bell@example.com");
        var bell = DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "top.notifs" && b.IsVisible());
        // Last picks the most recently added visible popover, the bell's list rather than any
        // popover nested above it.
        Popover PopNow() => DeskApp.All(bell).OfType<Popover>().Last(p => p.IsVisible());
        Popover Pop() => DeskApp.OnLoop(PopNow);
        // Only visible labels starting with "Bell " count, so headings and buttons are left out.
        List<string> Titles() => DeskApp.OnLoop(() => DeskApp.All(bell).OfType<Popover>().Where(p => p.IsVisible()).SelectMany(DeskApp.All)
            .OfType<Label>().Where(l => l.IsVisible() && l.GetLabel()?.StartsWith("Bell ") == true).Select(l => l.GetLabel()!).ToList());
        // Matches a button inside the open popover by its tooltip or its label.
        Button In(string tip) => DeskApp.OnLoop(() => DeskApp.All(PopNow()).OfType<Button>().First(b => b.GetTooltipText() == tip || b.GetLabel() == tip));

        DeskApp.OnLoop(bell.Activate);
        // 21 notifications are seeded; the first view shows the 20 newest, Bell 21 down to Bell
        // 02.
        Until(() => Titles().Count == 20, "the 20 latest");
        // Range(2, 20) yields 2..21; reversed and formatted, it gives "Bell 21", "Bell 20", …
        // "Bell 02".
        Assert.Equal(Enumerable.Range(2, 20).Reverse().Select(i => $"Bell {i:D2}"), Titles());   // newest first
        DeskApp.OnLoop(In("top.notifsAll").Activate);
        // Showing all adds Bell 01, for 21 rows.
        Until(() => Titles().Count == 21, "all of them");

        // The rows are newest first, so the second remove button belongs to Bell 20.
        var remove = DeskApp.OnLoop(() => DeskApp.All(PopNow()).OfType<Button>().Where(b => b.GetTooltipText() == "top.notifsRemove").ElementAt(1));
        DeskApp.OnLoop(remove.Activate);                                // dismiss Bell 20
        // The server's list dropping from 21 to 20 confirms the dismiss reached it.
        await UntilAsync(async () => (await new PanelService(api).NotificationsAsync(true)).Items.Count == 20, "dismissed on the server");
        Assert.DoesNotContain("Bell 20", Titles());
        Assert.DoesNotContain((await new PanelService(api).NotificationsAsync(true)).Items, n => n.Title == "Bell 20");

        // Bell 21 has a link, so opening it goes to the billing tab.
        DeskApp.OnLoop(In("Bell 21").Activate);                         // open: its link's page
        WaitTab("billing");

        DeskApp.OnLoop(bell.Activate);
        // With 20 left on the server, the reopened bell shows all of them.
        Until(() => Titles().Count == 20, "the bell again");
        DeskApp.OnLoop(In("top.notifsClear").Activate);
        await UntilAsync(async () => (await new PanelService(api).NotificationsAsync(true)).Items.Count == 0, "all cleared on the server");
        // After clearing, the popover shows the "nothing here" label instead of rows.
        Until(() => DeskApp.OnLoop(() => DeskApp.All(PopNow()).OfType<Label>().Any(l => l.GetLabel() == "top.notifsNone")), "the empty bell");
        DeskApp.OnLoop(Pop().Popdown);
    }

    /// <summary>
    /// Passes the URI to the running application's Open, as a second launch would, with an empty
    /// hint.
    /// </summary>
    static void Open(string uri) => DeskApp.OnLoop(() => App.Open([Gio.FileHelper.NewForUri(uri)], ""));

    [Fact]
    public async Task J25_DeepLinksOpenTheirPageInTheRunningWindow()
    {
        var (_, email) = await desk.SignedInAsync();
        Open("telronex://panel/mailbox");
        WaitPage("mailbox");
        Open("telronex://chat");
        WaitPage("chat");
        // Billing opens as a tab inside the chat, so the stack stays on "chat".
        Open("telronex://panel/billing");                               // a page the chat holds as a tab of its own
        WaitTab("billing");
        Open("https://example.org/mailbox");                           // not ours, and a sign-in's return: no page
        Open("telronex://auth-done?token=x");
        // Neither a foreign URL nor an auth return may move the page, so it is still the chat from
        // the billing link.
        Assert.Equal("chat", Page());

        // A link that arrives while signed out is held and opens after the next sign-in.
        desk.SignedOut();                                               // signed out: the page waits for the chat
        Open("telronex://panel/mailbox");
        desk.SubmitSignIn(email, "secret-pass-1");
        WaitPage("mailbox");
        // Returns to the chat for the tests that follow.
        DeskProgram.Action("go-chat");
    }

    [Fact]
    public async Task J26_FollowsTheAccountLanguageUntilPickedThenPushesThePick()
    {
        // The account's language and date format are set before the program signs in, so it must
        // adopt both from the account.
        var (api, email) = await DeskProgram.OnboardedAsync();
        await api.SetAccountLangAsync("es");
        await new AccountService(api, () => null).SetFormatAsync("fmt_date", "ymd");
        desk.SubmitSignIn(email, "secret-pass-1");
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody"));
        Until(() => Prefs("lang").GetString() == "es", "the account's language followed");
        DeskProgram.WaitLabel(l => l == "ES");                          // the top bar's language
        // The account's regional formats load separately from the language, so this allows up to
        // 40 s.
        Until(() => RegionalFormats.Current?.Prefs.GetValueOrDefault("date") == "ymd", "the account's formats loaded", 40);
        // The account's language is changed while the program is signed in and running.
        await api.SetAccountLangAsync("br");                            // changed on the account while the program runs
        Until(() => Prefs("lang").GetString() == "br", "the account's new language followed", 40);
        DeskProgram.WaitLabel(l => l == "BR");

        // Picks Portuguese by code; the menu button shows the language's native name.
        var pt = Strings.Languages.First(l => l.Code == "pt");
        var button = DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "top.lang" && b.IsVisible());
        DeskApp.OnLoop(button.Activate);
        DeskApp.OnLoop(DeskApp.Button(pt.NativeName).Activate);
        // A manual pick sets "lang_picked" and the language together.
        Until(() => Prefs("lang_picked").GetBoolean() && Prefs("lang").GetString() == "pt", "the pick kept");
        // The pick is then written back to the account.
        await UntilAsync(async () => await api.AccountLangAsync() == "pt", "the pick pushed to the account");
        DeskProgram.WaitLabel(l => l == "PT");

        // back to English, the other accounts' language, for the tests that follow
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "top.lang" && b.IsVisible()).Activate);
        // The pick goes through the same menu, by the native name of "en".
        DeskApp.OnLoop(DeskApp.Button(Strings.Languages.First(l => l.Code == "en").NativeName).Activate);
        Until(() => Prefs("lang").GetString() == "en", "English again");
    }
}
