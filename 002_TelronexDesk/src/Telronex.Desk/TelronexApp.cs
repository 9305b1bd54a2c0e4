using System;
using System.Collections.Generic;
using System.Diagnostics;
using Tmds.DBus.Protocol;
using Gio;
using Graphene;
using Gsk;
using GdkPixbuf;
using Gdk;
using Pango;
using PangoCairo;
using Cairo;
using GWindow = Gtk.Window;
using GLib;
using Adw;
using Gtk;
using Application = Gio.Application;
using GWidget = Gtk.Widget;
using GApp = Gtk.Application;
using DateTime = System.DateTime;
using Telronex.Core.Panel;
using Telronex.Core.Session;
using Telronex.Core.Chat;
using Telronex.Core.I18n;
using Telronex.Core.Design;
using Telronex.Core.Account;
using Telronex.Desk.Views;
using Telronex.Core.Api;
using Telronex.Core.Nano;

namespace Telronex.Desk;

static class TelronexApp
{
    public const string BackgroundArg = "--tray";

    static MainWindow? _main;
    static TrayIcon? _tray;
    static string? _pendingPage;
    static bool _feedReset;
    static bool _signinSaid;
    static PushFilter _push = new PushFilter(Services.Api);
    static readonly string AiPhotoPath = System.IO.Path.Combine(Services.DataDir, "ai-avatar.png");
    static string? _aiPhotoUrl;
    static string? _aiPhoto;

    // what went to the drawer, by id — the click handler reads the link back from it, since GNotification keeps only title and body
    static readonly Dictionary<string, NotifItem> Shown = new();
    static readonly HashSet<string> Own = new(); // ours from Say — never withdrawn when an account changes

    public static Lang Lang { get; private set; } = Core.I18n.Strings.System();
    static DateTime _langAsked;

    static string Region()
    {
        foreach (var f in new[] { "LC_ALL", "LC_MESSAGES", "LANG" }) {
            var l = Environment.GetEnvironmentVariable(f);
            if (l is { Length: > 0 } && l.Split('.', '@')[0].Split('_') is [_, var r])
                return r;
        }
        return "";
    }

    // the account's own option wins once it has spoken, so the desktop shows what the panels show
    public static void UseAccountLang(string lang)
    {
        // A language picked here always wins over the account's.
        if (string.IsNullOrEmpty(lang) || Services.Prefs.LangPicked)
            return;
        Lang = Core.I18n.Strings.Parse(lang);
        Services.Prefs.Lang = Core.I18n.Strings.Code(Lang);
        Services.Prefs.Save();
        // when no bundle of ours carries this language the text still has to find its way here
        if (!Lang.Bundled && !Core.I18n.Strings.Catalog.HasTexts(Lang.Code))
            _ = TextsArrivedAsync(Lang);
    }

    static async Task TextsArrivedAsync(Lang lang)
    {
        await Core.I18n.Strings.EnsureAsync(lang, TimeSpan.FromSeconds(20));
        // The user may have switched language during the wait. Priority 200 is GLib's default idle
        // priority, and returning false runs the callback once.
        if (Core.I18n.Strings.Catalog.HasTexts(lang.Code) && Lang == lang)
            GLib.Functions.IdleAdd(200, () => {
                MainWindow.LangChangedAll();
                return false;
            });
    }

    public static async Task PickLangAsync(Lang lang)
    {
        await Core.I18n.Strings.EnsureAsync(lang);
        PickLang(lang);
    }

    // saved and pushed to the account
    public static void PickLang(Lang lang)
    {
        Lang = lang;
        Services.Prefs.Lang = Core.I18n.Strings.Code(lang);
        Services.Prefs.LangPicked = true;
        Services.Prefs.Save();
        _ = Services.Api.SetAccountLangAsync(Core.I18n.Strings.Code(lang));
    }

    public static int Run(string[] args)
    {
        X11.InitThreads();
        // A zero config means fontconfig's current configuration.
        try { FcConfigAppFontAddDir(IntPtr.Zero, System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "fonts")); }
        catch (DllNotFoundException) { } // no fontconfig here: the system's fonts stand
        Adw.Module.Initialize();

        var app = Adw.Application.New("com.telronex.desktop", ApplicationFlags.HandlesOpen);
        var background = AppSettings.StartHidden(Array.Exists(args, a => a == BackgroundArg), autostart: false, trayOn: Services.Prefs.StartInTray);
        RegionalFormats.PcCountry = FormatRegion();
        app.OnStartup += (_, _) => {
            if (Services.Prefs.Theme == "light" || Services.Prefs.Theme == "dark")
                Adw.StyleManager.GetDefault().SetColorScheme(Services.Prefs.Theme == "light" ? ColorScheme.ForceLight : ColorScheme.ForceDark);
            Theming.Apply(DesignTokens.Load());
            // Held so the app keeps running with no window open, for the tray and the background
            // start.
            app.Hold();
            PollNotificationsAsync(app);
            Device.Start(app);
            _ = StartTrayAsync(app);
            StartShortcuts();
            DeepLinks.Register();
            _ = AccountLangLoopAsync();
            Updater.RunAsync(() => ActiveWindow, () => _main?.Busy == true || QuickBar.IsOpen);
            // TELRONEX_DESKNOTIF_FAKE points at a notification as the panel serves it — shown once, shortly after startup
            var fake = Environment.GetEnvironmentVariable("TELRONEX_DESKNOTIF_FAKE");
            if (fake is { Length: > 0 }) {
                var item = NotifRoute.FromJson(System.IO.File.ReadAllText(fake));
                // Runs once, 3000 ms after startup, at default priority.
                GLib.Functions.TimeoutAdd(0, 3000, () => { Notify(app, item); return false; });
            }
        };
        app.OnActivate += (_, _) => {
            _main ??= MainWindow.Create(app);
            // Only the first activation is swallowed. Later ones, and any Open, show the window.
            if (background) { background = false; return; } // started in the background — the tray icon carries it
            _main.Window.Present();
        };
        // the desktop hands an TELRONEX link here instead of a second window
        app.OnOpen += (_, e) => {
            // A link always shows the window, even on a start with --tray.
            background = false;
            _main ??= MainWindow.Create(app);
            var page = e.Files
                .Select(f => DeepLink.Page(f.GetUri()))
                .FirstOrDefault(p => p != null);
            BringToFront();
            if (page is { Length: > 0 })
                Goto(page);
        };
        Core.Chat.ChatThread.Offline = new NanoOffline(Services.Nano, () => Services.Prefs.NanoOffline, () => Services.Session.Me?.AiName)
            { Log = m => Console.Error.WriteLine(m) };
        app.OnShutdown += (_, _) => {
            _main?.SaveGeometry();
            Device.Stop();
            Services.Nano.Dispose();
        };

        AddAction(app, "quit", () => app.Quit());
        AddAction(app, "show", () => _main?.Window.Present());
        // a desktop notification — straight to it, not just the app window; its link is in the drawer
        var openNotif = SimpleAction.New("open-notif", GLib.VariantType.New("s"));
        openNotif.OnActivate += (__, e) => {
            _main?.Window.Present();
            // The target is the notification id given in Notify. Ids that are no longer in Shown
            // only present the window.
            if (e.Parameter?.GetString(out _) is { } id && Shown.TryGetValue(id, out var n))
                _main?.OpenNotification(n);
        };
        app.AddAction(openNotif);

        // the args go on to the application so a link arrives as an Open; --tray is for us alone
        return app.RunWithSynchronizationContext(args.Where(a => a != BackgroundArg).ToArray());
    }

    static async Task StartTrayAsync(Adw.Application app)
    {
        var tray = new TrayIcon {
            // a left click hides a visible window and brings it up otherwise
            Clicked = () => {
                if (_main?.Window is { } w && w.IsVisible()) w.SetVisible(false);
                else BringToFront();
            },
            CtrlClicked = () => QuickBar.Toggle(),
            Menu = () => [
                new(T("tray.open"), () => BringToFront()),
                new(T("menu.newChat"), () => { BringToFront(); app.ActivateAction("new-chat", null); }),
                new(T("tray.quickbar"), () => QuickBar.Toggle()),
                new(T("tray.voice"), () => Talk()),
                new(T("tray.notif"), () => { BringToFront(); _main?.OpenNotificationSettings(); }),
                new(T("tray.settings"), (System.Action)OpenSettings),
                new("", () => { }, Separator: true),
                new(T("tray.shortcut"), () => { }, Sub: [.. Core.Session.Shortcuts.WindowChoices
                    .Select(k => new TrayIcon.Item(
                        k.Length == 0 ? T("qb.k_off") : Core.Session.Shortcuts.Label(k, T("qb.k_space")).Replace("+", " + "),
                        () => _ = SetVoiceShortcutAsync(k), Checked: Core.Session.Shortcuts.Same(k, Services.Prefs.Shortcut) || (k.Length == 0 && Services.Prefs.Shortcut.Length == 0)))]),
                new(T("tray.autostartLinux"), () => Autostart.Set(!Autostart.IsOn), Checked: Autostart.IsOn),
                new("", () => { }, Separator: true),
                new(T("menu.quit"), () => app.Quit()),
            ],
        };
        if (await tray.StartAsync())
            _tray = tray;
        // no tray on this desktop — the app still runs without it
    }

    // the desktop may hand over a timestamp or an activation token when it raises us
    public static void BringToFront(uint time = 0, string? token = null)
    {
        var w = _main?.Window;
        if (w == null) return;
        if (token != null) w.SetStartupId(token);
        // A nonzero timestamp from the desktop is passed on so the raise counts as user-requested.
        if (time != 0) w.PresentWithTime(time); else w.Present();
    }

    // brings the window up and starts voice input
    public static void Talk(uint time = 0, string? token = null)
    {
        BringToFront(time, token);
        _main?.StartVoice();
    }

    public static void OpenSettings() { BringToFront(); SettingsWindow.Open(_main?.Window); }
    public static bool HasChat => _main?.HasChat == true;
    public static void OpenNotificationSettings() { BringToFront(); _main?.OpenNotificationSettings(); }

    // restart in place
    public static void Restart()
    {
        // under an AppImage the process path points into the temporary mount, but AppImage has handed the .AppImage path over
        var exe = Environment.GetEnvironmentVariable("APPIMAGE") is { Length: > 0 } p ? p : Environment.ProcessPath;
        // With no executable path there is no restart, and the app still quits below.
        if (exe != null) try {
            // exec only after we have gone — otherwise the new instance would just hand over to this one
            Process.Start(new ProcessStartInfo("/bin/sh") {
                UseShellExecute = false,
                ArgumentList = { "-c", "while kill -0 \"$1\" 2>/dev/null; do sleep 0.2; done; exec \"$0\"", exe, Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) },
            });
        } catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        { Console.Error.WriteLine("restart: " + e.Message); }
        // Quits whether or not the shell could be started, so a failed spawn leaves the app
        // closed.
        Application.GetDefault()?.Quit();
    }

    // an TELRONEX link from the desktop, with its conversation — this window and not another when one is already open
    public static void OpenFromBar(string? conversationId, string url)
    {
        BringToFront();
        _main?.OpenFromBar(conversationId, url);
    }

    // a link's page goes to the chat when it is up, otherwise it waits until the chat takes it
    static void Goto(string page)
    {
        // One slot only: a later link replaces a page that has not been taken yet.
        if (_main?.HasChat == true)
            _main.OpenFromBar(null, page);
        else
            _pendingPage = page;
    }

    public static string? TakePendingPage()
    {
        // Taken once; the slot empties so the page opens a single time.
        var page = _pendingPage;
        _pendingPage = null;
        return page;
    }

    /// <summary>
    /// Falls back to the main window when GTK reports no active window, such as before the app
    /// runs.
    /// </summary>
    public static GWindow? ActiveWindow => (Gio.Application.GetDefault() as GApp)?.GetActiveWindow()
        ?? (_main == null ? null : _main.Window);

    static void StartShortcuts()
    {
        GlobalShortcuts.Pressed += (id, time, token) => {
            switch (id) {
                case 1: case 2: QuickBar.Toggle(time, token); break;
                case 3: Talk(time, token); break;
            }
        };
        _ = ApplyShortcutsAsync(Services.Prefs.QuickBar, Services.Prefs.Shortcut);
    }

    // the quick bar, its fallback and the voice binding, applied together
    public static Task<(bool Bar, bool Voice)> ApplyShortcutsAsync(string bar, string window)
        => GlobalShortcuts.ApplyAsync(Shortcuts.Parse(bar), Shortcuts.Same(bar, "Alt+Shift+O") ? null : Shortcuts.Parse("Alt+Shift+O"), Shortcuts.Parse(Shortcuts.WindowEffective(window, bar)));

    // a shortcut already held by another application keeps our old one in place
    static async Task SetVoiceShortcutAsync(string key)
    {
        var before = Services.Prefs.Shortcut;
        // The preference changes only when the voice binding actually took.
        if ((await ApplyShortcutsAsync(Services.Prefs.QuickBar, key)).Voice) {
            Services.Prefs.Shortcut = key;
            Services.Prefs.Save();
        } else {
            // The failed attempt may have changed the live bindings, so the previous key is
            // applied again.
            await ApplyShortcutsAsync(Services.Prefs.QuickBar, before);
            Say("voice-shortcut", T("qb.k_voice_busy").Replace("{k}", Shortcuts.Label(key, T("qb.k_space"))));
        }
    }

    static string T(string key) => Strings.Get(Lang, key);

    // polls the panel's notifications every ten seconds; at most the three newest become heads-ups
    static async Task PollNotificationsAsync(Adw.Application app)
    {
        NotificationFeed? feed = null;
        while (true) {
            // ForgetAccount asks for this; the next feed starts from NotifSeen, which it has set
            // to 0.
            if (_feedReset) { _feedReset = false; feed = null; }
            if (Services.Session.HasToken) {
                feed ??= new NotificationFeed(Services.Api, Services.Prefs.NotifSeen);
                try {
                    var fresh = await feed.PollAsync();
                    UnreadChanged?.Invoke(feed.Unread);
                    if (_tray != null) // the tray tooltip carries the unread count
                        _tray.SetTip(feed.Unread > 0 ? T("tray.news").Replace("{n}", feed.Unread.ToString(System.Globalization.CultureInfo.InvariantCulture)) : "TELRONEX");
                    if (Services.Prefs.DesktopNotifs) {
                        await _push.RefreshAsync();
                        // The three newest are taken first and filtered after, so fewer than three
                        // may show even when older allowed ones came in.
                        foreach (var n in fresh.TakeLast(3).Where(_push.Allowed))
                            Notify(app, n);
                    }
                    // the user did it on the phone or the web too, not just here
                    if (feed.SeenUntil != Services.Prefs.NotifSeen) {
                        Services.Prefs.NotifSeen = feed.SeenUntil;
                        Services.Prefs.Save();
                    }
                } catch (ApiException e) {
                    Console.Error.WriteLine("notif poll: " + e.Message);
                    // The sign-in notice goes out once per sign-out. It stays quiet while signed
                    // out because feed stays null.
                    if (e.SignedOut) { feed = null; if (!_signinSaid) { _signinSaid = true; Say("signin", T("nt.signin")); } }
                } catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
                { Console.Error.WriteLine("notif poll: " + e.Message); }
                // Rearmed once polling works again, so a later sign-out is announced again.
                if (feed != null) _signinSaid = false;
                // Not awaited: the poll loop carries on while the photo downloads.
                _ = AiPhotoAsync();
            } else
                feed = null;
            await Task.Delay(TimeSpan.FromSeconds(10));
        }
    }

    // fetched once per URL
    static async Task AiPhotoAsync()
    {
        var u = Services.Session.Me?.AiAvatarUrl;
        // The URL is claimed before the download, so the next poll does not fetch it again while
        // it is still in flight. A failure clears it so a later poll retries.
        if (string.IsNullOrEmpty(u) || u == _aiPhotoUrl) return;
        _aiPhotoUrl = u;
        try {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var bytes = await http.GetByteArrayAsync(new System.Uri(TelronexApi.BaseUri, u));
            Directory.CreateDirectory(Services.DataDir);
            await System.IO.File.WriteAllBytesAsync(AiPhotoPath, bytes);
            // Set only after the file is written, so Photo never points at a half-written file.
            _aiPhoto = AiPhotoPath; // heads-ups afterwards have the photo — until then they keep the app icon
        } catch (Exception e) when (e is System.Net.Http.HttpRequestException or TaskCanceledException or System.IO.IOException or UriFormatException or UnauthorizedAccessException)
        { Console.Error.WriteLine("ai photo: " + e.Message); _aiPhotoUrl = null; }
    }

    // one desktop notification — the drawer title and body with no raw record codes, the whole item kept for the click
    static void Notify(Adw.Application app, NotifItem n)
    {
        var note = Gio.Notification.New(NotifText.NoRawIds(n.Title ?? "TELRONEX"));
        if (!string.IsNullOrWhiteSpace(n.Body))
        {
            var b = NotifText.NoRawIds(n.Body);
            // Cut to 240 characters plus an ellipsis: a 300-character body shows as 241.
            note.SetBody(b.Length > 240 ? b[..240] + "…" : b);
        }
        Photo(note);
        // Recorded before sending so a click can always find it. Sending again with the same id
        // replaces the earlier notification.
        Shown[n.Id] = n;
        note.SetDefaultActionAndTarget("app.open-notif", GLib.Variant.NewString(n.Id));
        app.SendNotification(n.Id, note);
    }

    // the assistant's avatar once it has been fetched, the app icon otherwise
    static void Photo(Gio.Notification note)
    {
        // The file may have been deleted by ForgetAccount, and then the icon is left unset.
        if (_aiPhoto is { } p && System.IO.File.Exists(p))
            note.SetIcon(Gio.FileIcon.New(Gio.FileHelper.NewForPath(p)));
    }

    // our own notices, apart from the panel's
    public static void Say(string id, string body)
    {
        var app = Application.GetDefault();
        if (app == null) return;
        var note = Gio.Notification.New("TELRONEX");
        note.SetBody(body);
        Photo(note);
        Own.Add(id);
        app.SendNotification(id, note);
    }

    // withdraw when the account changes
    public static void ForgetAccount()
    {
        var app = Application.GetDefault();
        if (app != null)
            foreach (var id in Shown.Keys.Concat(Own).ToList()) // our own notices too
                app.WithdrawNotification(id);
        Shown.Clear();
        Own.Clear();
        _feedReset = true;
        // The filter is replaced rather than reused, so the next account's push preferences are
        // loaded on its first refresh.
        _push = new PushFilter(Services.Api); // the next account's push preferences, not this one's
        _signinSaid = false;
        UnreadChanged?.Invoke(0);
        _tray?.SetTip("TELRONEX");
        Services.Prefs.NotifSeen = 0;
        // A language the user chose here survives the account change; one taken from the account
        // does not.
        if (!Services.Prefs.LangPicked)
            Services.Prefs.Lang = null;
        Services.Prefs.Save();
        // Cleared so the next AccountLangAsync loads the new account's format.
        RegionalFormats.Current = null;
        _aiPhotoUrl = null;
        _aiPhoto = null;
        try { System.IO.File.Delete(AiPhotoPath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Console.Error.WriteLine("forget ai photo: " + e.Message); }
        QuickBar.CloseIfOpen();
    }

    static async Task AccountLangLoopAsync()
    {
        while (true) {
            await AccountLangAsync();
            await Task.Delay(TimeSpan.FromSeconds(30));
        }
    }

    // follows the account's language until the user has chosen one here
    public static async Task AccountLangAsync()
    {
        if (!Services.Session.HasToken || Services.Prefs.LangPicked
            || (DateTime.UtcNow - _langAsked).TotalSeconds < 5) return;
        // Stamped before the await, so overlapping calls are throttled while the request is
        // pending.
        _langAsked = DateTime.UtcNow;
        var lang = await Services.Api.AccountLangAsync();
        // the account's regional format, loaded once
        if (RegionalFormats.Current == null)
            await RegionalFormats.LoadAsync(Services.Api);
        if (lang == null || Core.I18n.Strings.Parse(lang) == Lang) return;
        // The texts are made ready before the switch, so the windows do not redraw in a language
        // that has no texts yet.
        await Core.I18n.Strings.EnsureAsync(Core.I18n.Strings.Parse(lang));
        UseAccountLang(lang);
        MainWindow.LangChangedAll();
    }

    // regional format's country

    static string? FormatRegion()
    {
        foreach (var f in new[] { "LC_ALL", "LC_TIME", "LANG" }) {
            var v = Environment.GetEnvironmentVariable(f);
            // The first set variable decides even when it has no usable country. "en_us.UTF-8"
            // gives "US"; "en", "C" or "es_419" give null.
            if (v is { Length: > 0 })
                return v.Split('.', '@')[0].Split('_') is [_, var r] && r.Length == 2 ? r.ToUpperInvariant() : null;
        }
        return null; // C / POSIX — unknown
    }

    static void AddAction(Adw.Application app, string name, System.Action run)
    {
        var a = SimpleAction.New(name, null);
        a.OnActivate += (_, _) => run();
        app.AddAction(a);
    }

    [System.Runtime.InteropServices.DllImport("libfontconfig.so.1", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    static extern int FcConfigAppFontAddDir(nint config, [System.Runtime.InteropServices.MarshalAs(
        System.Runtime.InteropServices.UnmanagedType.LPUTF8Str)] string dir);

    public static event System.Action<int>? UnreadChanged;    // unread count — 0 after an account change
}
