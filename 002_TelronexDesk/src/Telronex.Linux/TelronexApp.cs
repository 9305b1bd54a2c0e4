/*
 * Starts the Adwaita application and holds process-wide state: the current language, the main
 * window, the tray icon and the shared Services members. Run registers bundled fonts and creates
 * the application. On startup it applies the theme, holds the process open, and starts
 * notification polling and the tray. On each activation it creates the window once and presents
 * it, except for the first activation of a launch with the tray switch. KeyringStore keeps the
 * session token through the secret-tool command, falling back to an owner-only file. Services
 * wires Prefs, Session, Api and Auth together; Api gets its token from Session through a delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Adw;
using Telronex.Core.Api;
using Telronex.Core.Auth;
using Telronex.Core.I18n;
using Telronex.Core.Session;

namespace Telronex.Linux;

/// <summary>Application bootstrap.</summary>
internal static class TelronexApp
{
    /// <summary>Passed by the autostart entry: starts to the tray instead of
    /// popping a window in the middle of the session.</summary>
    public const string BackgroundArg = "--tray";

    private static MainWindow? _main;
    private static TrayIcon? _tray;

    /// <summary>
    /// With no stored language, the LANG environment variable is passed to Strings.Parse, which
    /// receives null when neither is set.
    /// </summary>
    public static Lang Lang { get; private set; } =
        Strings.Parse(Services.Prefs.Lang ?? Environment.GetEnvironmentVariable("LANG"));

    /// <summary>Sets the language from the account when no picker was used.
    /// Saved, so the next launch starts in the right language.</summary>
    public static void UseAccountLang(string? lang)
    {
        // An empty account language or an earlier manual pick leaves Lang unchanged; otherwise the
        // parsed value is stored as its code and saved at once.
        if (string.IsNullOrEmpty(lang) || Services.Prefs.LangPicked) return;
        Lang = Strings.Parse(lang);
        Services.Prefs.Lang = Strings.Code(Lang);
        Services.Prefs.Save();
    }

    /// <summary>A picked language: from here on it wins over the account's.</summary>
    public static void PickLang(Lang lang)
    {
        Lang = lang;
        Services.Prefs.Lang = Strings.Code(lang);
        // From here on every UseAccountLang call returns early.
        Services.Prefs.LangPicked = true;
        Services.Prefs.Save();
    }

    /// <summary>
    /// Raised after every successful poll with the feed's unread count, even when the count has not
    /// changed.
    /// </summary>
    public static event Action<int>? UnreadChanged;

    /// <summary>
    /// IntPtr.Zero as the config makes Fontconfig add the directory to its current configuration.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libfontconfig.so.1")]
    private static extern int FcConfigAppFontAddDir(
        IntPtr config, [System.Runtime.InteropServices.MarshalAs(
            System.Runtime.InteropServices.UnmanagedType.LPUTF8Str)] string dir);

    public static int Run(string[] args)
    {
        // The fonts ship inside the app, so their directory is handed to
        // Fontconfig directly; nothing to install or uninstall.
        FcConfigAppFontAddDir(IntPtr.Zero, Path.Combine(AppContext.BaseDirectory, "Assets", "fonts"));

        Adw.Module.Initialize();
        var app = Adw.Application.New("com.telronex.desktop",
            Gio.ApplicationFlags.DefaultFlags);
        // Marks a launch from autostart; it only suppresses presenting the window on the first
        // activation.
        var background = System.Linq.Enumerable.Contains(args, BackgroundArg);

        app.OnStartup += (_, _) =>
        {
            // A stored light or dark choice is forced here; with none, the
            // colour scheme is left to the system.
            var stored = Services.Prefs.Theme;
            if (stored == "light" || stored == "dark")
                Adw.StyleManager.GetDefault().SetColorScheme(
                    Services.Prefs.Theme == "light"
                        ? Adw.ColorScheme.ForceLight : Adw.ColorScheme.ForceDark);
            Theming.Apply(Core.Design.DesignTokens.Load());
            // Without this the process exits once the window closes and there's
            // nothing for the tray to hold.
            ((Gio.Application)app).Hold();
            // Both tasks start without being awaited; if the tray fails to start, _tray stays
            // null.
            _ = PollNotificationsAsync(app);
            _ = StartTrayAsync(app);
        };
        app.OnActivate += (_, _) =>
        {
            // Later activations, such as launching the app again while it runs, reuse this window.
            _main ??= MainWindow.Create(app);
            // In tray mode the first activation clears the flag and leaves the window hidden; any
            // later activation presents it.
            if (background) { background = false; return; }
            _main.Window.Present();
        };
        // show is also the default action of every notification sent by the poller.
        AddAction(app, "quit", () => app.Quit());
        AddAction(app, "show", () => _main?.Window.Present());

        // The tray switch is ours, so GIO doesn't get it.
        return app.RunWithSynchronizationContext(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(args, a => a != BackgroundArg)));
    }

    private static async Task StartTrayAsync(Adw.Application app)
    {
        // Menu is passed as a function, so labels and the autostart check state are computed each
        // time it is called rather than fixed here. The autostart item flips whether the entry
        // file exists and takes IsOn as its check state.
        var tray = new TrayIcon
        {
            // A click on the icon shows or hides the window.
            Clicked = () =>
            {
                var window = _main?.Window;
                // A visible window is hidden, not closed; otherwise it is presented, and with no
                // window created yet nothing happens.
                if (window is { } w && w.IsVisible()) w.SetVisible(false);
                else _main?.Window.Present();
            },
            Menu = () => new List<TrayIcon.Item>
            {
                new(T("tray.open"), () => _main?.Window.Present(), false, null),
                new(T("menu.newChat"), () =>
                {
                    // The window comes up before new-chat runs, so the fresh conversation is
                    // visible.
                    _main?.Window.Present();
                    app.ActivateAction("new-chat", null);
                }, false, null),
                new("", () => { }, true, null),
                new(T("tray.autostartLinux"), () => Autostart.Set(!Autostart.IsOn), false, Autostart.IsOn),
                new("", () => { }, true, null),
                new(T("menu.quit"), () => app.Quit(), false, null),
            },
        };
        // _tray is set only when StartAsync reports success.
        if (await tray.StartAsync())
            _tray = tray;
    }

    private static string T(string key) => Strings.Get(Lang, key);

    /// <summary>
    /// Loops every 30 seconds for the life of the process and polls only while a token exists. The
    /// feed is rebuilt from the saved seen-marker after a sign-out or a signed-out error, so a new
    /// session starts from that marker.
    /// </summary>
    private static async Task PollNotificationsAsync(Adw.Application app)
    {
        Telronex.Core.Panel.NotificationFeed? feed = null;
        while (true)
        {
            if (Services.Session.HasToken)
            {
                feed ??= new Core.Panel.NotificationFeed(Services.Api, Services.Prefs.NotifSeen);
                try
                {
                    var items = await feed.PollAsync(CancellationToken.None);
                    UnreadChanged?.Invoke(feed.Unread);
                    foreach (var item in items.TakeLast(3)) // don't flood with one tick of a busy day
                    {
                        // Each notification uses the item's Id as its GIO id, so sending the same
                        // item again replaces its earlier notification instead of adding another.
                        var n = Gio.Notification.New(item.Title ?? "TELRONEX");
                        if (!string.IsNullOrWhiteSpace(item.Body))
                            n.SetBody(item.Body.Length > 240 ? item.Body[..240] + "…" : item.Body);
                        n.SetDefaultAction("app.show");
                        app.SendNotification(item.Id, n);
                    }
                    // The marker is saved only when it has moved, so quiet ticks don't rewrite the
                    // prefs file.
                    if (feed.SeenUntil != Services.Prefs.NotifSeen)
                    {
                        Services.Prefs.NotifSeen = feed.SeenUntil;
                        Services.Prefs.Save();
                    }
                }
                catch (Core.Api.ApiException ex)
                {
                    Console.Error.WriteLine("notif poll: " + ex.Message);
                    // Other API errors keep the feed and retry on the next tick; a signed-out
                    // error drops it.
                    if (ex.SignedOut) feed = null;
                }
            }
            else feed = null;
            await Task.Delay(TimeSpan.FromSeconds(30));
        }
    }

    private static void AddAction(Adw.Application app, string name, Action run)
    {
        var action = Gio.SimpleAction.New(name, null);
        action.OnActivate += (_, _) => run();
        app.AddAction(action);
    }
}

/// <summary>Token storage via libsecret's own CLI, with a private file as the
/// fallback when the Secret Service can't be reached.</summary>
internal sealed class KeyringStore : Telronex.Core.Session.ISecretStore
{
    /// <summary>
    /// Name/value pairs that identify the secret; lookup, store and clear all pass the same set, so
    /// they address the same keyring entry.
    /// </summary>
    private static readonly string[] Attrs = ["application", "com.telronex.desktop", "kind", "session"];
    private static readonly string FilePath = Path.Combine(Services.DataDir, "session");

    public string? Load()
    {
        // Non-blank keyring output wins; otherwise the fallback file is read, and with neither the
        // result is null.
        var (ok, stdout) = Tool(["lookup", .. Attrs]);
        if (ok && !string.IsNullOrWhiteSpace(stdout)) return stdout.Trim();
        if (!File.Exists(FilePath)) return null;
        return File.ReadAllText(FilePath).Trim();
    }

    public void Save(string token)
    {
        // After a successful keyring store, any fallback file is deleted so the token isn't kept
        // in two places.
        if (Tool(["store", "--label=TELRONEX", .. Attrs], token).ok)
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
            return;
        }
        Directory.CreateDirectory(Services.DataDir);
        // The file is created empty and limited to owner read/write before the token goes in, so
        // the token is never written under default permissions.
        File.WriteAllText(FilePath, "");
        File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.WriteAllText(FilePath, token);
    }

    public void Clear()
    {
        // Both stores are cleared, whatever the keyring call returns.
        Tool(["clear", .. Attrs]);
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }

    /// <summary>
    /// Runs secret-tool with the given arguments and writes any input to stdin. Stdin is then
    /// closed so the tool stops waiting, and all of stdout is read. Success means exit code 0
    /// within the timeout, and a missing executable raises Win32Exception, reported as failure.
    /// </summary>
    private static (bool ok, string stdout) Tool(string[] args, string? input = null)
    {
        try
        {
            var info = new System.Diagnostics.ProcessStartInfo("secret-tool")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var a in args) info.ArgumentList.Add(a);
            using var process = System.Diagnostics.Process.Start(info)!;
            if (input != null) process.StandardInput.Write(input);
            process.StandardInput.Close();
            var stdout = process.StandardOutput.ReadToEnd();
            // A process still running after 5000 ms is killed and counts as failure with empty
            // output.
            if (!process.WaitForExit(5000)) { process.Kill(); return (false, ""); }
            return (process.ExitCode == 0, stdout);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return (false, "");
        }
    }
}

internal static class Services
{
    /// <summary>
    /// Shown in the about dialog and passed to the API client.
    /// </summary>
    public const string Version = "2.1.6";

    /// <summary>
    /// On Linux, .NET maps LocalApplicationData to XDG_DATA_HOME, or ~/.local/share when that is
    /// unset.
    /// </summary>
    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "telronex");

    public static Prefs Prefs { get; } = Prefs.Load(Path.Combine(DataDir, "prefs.json"));
    /// <summary>
    /// The session uses KeyringStore, and Api reads Session.Token through its delegate at call
    /// time, so it always gets the current token.
    /// </summary>
    public static Session Session { get; } = new(new KeyringStore());
    public static TelronexApi Api { get; } = new(
        () => Session.Token, "linux", Version, null);
    public static AuthService Auth { get; } = new(Api);
}
