/*
 * Builds and runs the app's top-level windows and the route each one takes from startup to the
 * chat page. Every open window is kept in a shared static list, and the first one created is the
 * main window: it registers the application-wide menu actions, hides rather than closes, and saves
 * its geometry. Startup checks a series of environment variables for stand-alone preview pages,
 * then may show an intro, validate the stored login with retries, and lead to the offline, login,
 * onboarding or chat page. Account switches, sign-out and language changes reach every window
 * through the shared list.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Adw;
using Gio;
using GLib;
using Gtk;
using Telronex.Core.Account;
using Telronex.Core.Api;
using Telronex.Core.Billing;
using Telronex.Core.Chat;
using Telronex.Core.I18n;
using Telronex.Core.Panel;
using Telronex.Core.Session;
using Telronex.Desk.Views;
using Application = Adw.Application;
using Window = Gtk.Window;
using File = System.IO.File;
using Task = System.Threading.Tasks.Task;

namespace Telronex.Desk;

/// <summary>
/// One top-level window; the static members hold state shared by all windows: the window list, the
/// current zoom, the base DPI and whether the intro has already run.
/// </summary>
internal sealed class MainWindow {
    static string T(string key) => Strings.Get(TelronexApp.Lang, key);

    /// <summary>
    /// Added to in the constructor and removed from when a secondary window closes; the main window
    /// is never removed because it only hides.
    /// </summary>
    static readonly List<MainWindow> All = [];
    readonly Adw.ApplicationWindow _win;
    readonly bool _isMain;
    readonly ToolbarView _view = ToolbarView.New();
    readonly MenuButton _menuButton = MenuButton.New();
    uint _geoTimer;
    ChatPage? _chat;
    static readonly double[] Zooms = AppSettings.ZoomSteps.ToArray();
    static double _zoom = 1.0;
    static int _baseDpi;
    static bool _introShown;
    /// <summary>
    /// Menu actions are registered on the application, not on a window, so they run against the
    /// active window, falling back to the main one when no window has focus.
    /// </summary>
    static MainWindow? Focused => All.FirstOrDefault(m => m._win.IsActive) ?? All.FirstOrDefault(m => m._isMain);

    public Adw.ApplicationWindow Window => _win;

    MainWindow(Application app) {
        // Only the first window ever created gets the main role; later windows are secondary even
        // if the main one is hidden.
        _isMain = All.Count == 0;
        All.Add(this);
        _win = Adw.ApplicationWindow.New(app);
        _win.SetTitle("TELRONEX");
        _win.SetSizeRequest(420, 560);
        _win.AddCssClass("ory");
        // Restored before content is set so the default size is in place when the window is first
        // presented.
        RestoreGeometry();
        ContextMenus.Attach(_win);
        _win.OnNotify += (_, e) => {
            // Each time the window becomes active, the account language is refreshed.
            if (e.Pspec.GetName() == "is-active" && _win.IsActive) TelronexApp.AccountLangAsync();
        };
        var header = Adw.HeaderBar.New();
        _menuButton.SetMenuModel(Menu());
        var content = Box.New(Orientation.Horizontal, 8);
        content.Append(Ui.Icon("avatar.png", 24));
        content.Append(Gtk.Image.NewFromIconName("open-menu-symbolic"));
        _menuButton.SetChild(content);
        _menuButton.SetTooltipText("Menu");
        _menuButton.AddCssClass("flat");
        header.PackStart(_menuButton);
        _view.AddTopBar(header);
        _win.SetContent(_view);
        // The main window hides on close so the application and its state keep running; returning
        // false lets the close proceed.
        if (_isMain) {
            MenuActions(app);
            _win.SetHideOnClose(true);
            _win.OnCloseRequest += (_, _) => { SaveGeometry(); return false; };
        } else _win.OnCloseRequest += (_, _) => { All.Remove(this); return false; };
    }

    /// <summary>
    /// Stores the current user and token in the saved accounts only when both are known.
    /// </summary>
    static void Remember() {
        var me = Services.Session.Me;
        var token = Services.Session.Token;
        if (me != null && token != null) Services.Accounts.Remember(me, token);
    }

    /// <summary>
    /// Gives up quietly when no token is saved for the id. Otherwise it drops the current account
    /// and signs in with the stored token. If validation returns false or fails with a network or
    /// API error, the saved account is forgotten and the login page is shown.
    /// </summary>
    async Task SwitchAccountAsync(string id) {
        var token = Services.Accounts.Token(id);
        if (token == null) return;
        TelronexApp.ForgetAccount();
        Services.Session.SignIn(token);
        try {
            if (await Services.Session.ValidateAsync(Services.Api)) {
                Remember();
                // Chat references in every window are cleared so a later language change or reload
                // does not rebuild a page of the previous account; only this window opens the new
                // one.
                foreach (var m in All) m._chat = null;
                await OpenAsync();
                return;
            }
        } catch (Exception e) when (e is HttpRequestException or TaskCanceledException or ApiException)
        { Console.Error.WriteLine("switch account: " + e.Message); }
        Services.Accounts.Forget(id);
        ShowLogin();
    }

    /// <summary>
    /// Signs out locally without contacting the server and sends every window to the login page,
    /// where the next login is added as another account.
    /// </summary>
    void AddAccount() {
        TelronexApp.ForgetAccount();
        Services.Session.SignOut();
        foreach (var m in All) { m._chat = null; m.ShowLogin(); }
    }

    internal static void SignOut() => _ = SignOutAsync();

    /// <summary>
    /// The id is read before sign-out clears the session. The server call's result is logged, or
    /// "unreachable" when it returns null, and local cleanup runs either way.
    /// </summary>
    static async Task SignOutAsync() {
        var id = Services.Session.Me?.Id;
        Console.Error.WriteLine("sign-out: server " + ((await Services.Session.SignOutAsync(Services.Api))?.ToString(CultureInfo.InvariantCulture) ?? "unreachable"));
        if (id != null) Services.Accounts.Forget(id);
        TelronexApp.ForgetAccount();
        foreach (var m in All) { m._chat = null; m.ShowLogin(); }
    }

    void About() {
        var about = Adw.AlertDialog.New(T("ab.about"), $"TELRONEX\n{T("ab.version")} {"1.2.99"} (build {Telronex.Core.Update.UpdateFeed.Build("1.2.99")})\n\n{T("app.tagline")}\n\n© 2026 Example Labs");
        about.AddResponse("ok", "OK");
        about.Present(_win);
    }

    /// <summary>
    /// Only the main window restores saved geometry. A saved size below the 420 by 560 size request
    /// counts as invalid and falls back to 1100 by 780.
    /// </summary>
    void RestoreGeometry() {
        var g = _isMain ? Services.Prefs.Window : null;
        if (g == null || g.W < 420 || g.H < 560) _win.SetDefaultSize(1100, 780);
        else {
            _win.SetDefaultSize(g.W, g.H);
            if (g.Max) _win.Maximize();
            // Position is applied only on X11 and only when the saved point lands on a connected
            // monitor, so the window cannot be placed off-screen.
            if (!g.Max && X11.Active && OnScreen(g.X, g.Y)) {
                var placed = false;
                _win.OnMap += (_, _) => {
                    // OnMap fires again each time the hidden main window is shown again, so the
                    // flag limits the move to the first map. The move is deferred to idle so the
                    // window manager has placed the window first.
                    if (placed) return;
                    placed = true;
                    GLib.Functions.IdleAdd(0, () => { X11.Move(_win, g.X, g.Y); return false; });
                };
            }
        }
        if (_isMain) _win.OnNotify += (_, e) => {
            if (e.Pspec.GetName() is "default-width" or "default-height" or "maximized") SaveGeometrySoon();
        };
    }

    /// <summary>
    /// The test point is 60 pixels right of and 20 pixels below the saved corner, roughly inside
    /// the title bar. For example, a 1920 by 1080 monitor at scale 1 and a saved x of -50 gives a
    /// test x of 10, which counts as on screen. Monitor bounds are multiplied by the scale factor
    /// to match the stored coordinates.
    /// </summary>
    static bool OnScreen(int x, int y) {
        var monitors = Gdk.Display.GetDefault()?.GetMonitors();
        if (monitors == null) return false;
        for (uint i = 0; i < monitors.GetNItems(); i++) {
            if (monitors.GetObject(i) is not Gdk.Monitor m) continue;
            m.GetGeometry(out var geo);
            var s = m.GetScaleFactor();
            if (x + 60 >= geo.X * s && x + 60 < (geo.X + geo.Width) * s && y + 20 >= geo.Y * s && y + 20 < (geo.Y + geo.Height) * s) return true;
        }
        return false;
    }

    // resize/move arrive every few ms while dragging — write the file once it settles
    void SaveGeometrySoon() {
        // Each new event cancels the pending timer, so only the last event followed by one quiet
        // second writes the file.
        if (_geoTimer != 0) GLib.Functions.SourceRemove(_geoTimer);
        _geoTimer = GLib.Functions.TimeoutAdd(0, 1000, () => { _geoTimer = 0; SaveGeometry(); return false; });
    }

    public void SaveGeometry() {
        // Hidden, unmapped or fullscreen states are not saved, so a fullscreen size never becomes
        // the restored size.
        if (!_isMain || !_win.GetMapped() || _win.IsFullscreen()) return;
        var wasMax = _win.IsMaximized();
        var prev = Services.Prefs.Window;
        _win.GetDefaultSize(out var w, out var h);
        // When the default size is below the minimum, the real allocated size is used instead.
        if (w < 420 || h < 560) { (w, h) = (_win.GetWidth(), _win.GetHeight()); }
        var pos = wasMax ? null : X11.Position(_win);
        // When maximized and a previous entry exists, the earlier normal size and position are
        // kept and only the Max flag is set, so un-maximizing after a restart returns to the old
        // bounds. Otherwise the position comes from X11, then the previous entry, then 0.
        Services.Prefs.Window = wasMax && prev != null ? prev with { Max = true } : new WindowGeo(pos?.X ?? prev?.X ?? 0, pos?.Y ?? prev?.Y ?? 0, w, h, wasMax);
        Services.Prefs.Save();
    }

    public void OpenNotification(NotifItem n) {
        // Without a chat page the notification opens as a stand-alone detail dialog for the
        // window.
        if (_chat == null) Views.NotificationDetail.Show(Window, TelronexApp.Lang, n, NotifRoute.Map(n.Url).Url);
        else _chat.OpenNotification(n);
    }

    public void StartVoice() => _chat?.StartVoice();
    public void OpenNotificationSettings() => _chat?.OpenNotificationSettings();
    public void OpenFromBar(string conversationId, string url) => _chat?.OpenFromBar(conversationId, url);
    public bool HasChat => _chat != null;
    public bool Busy => _chat?.Busy ?? false;

    public static void LangChangedAll() { foreach (var m in All.ToList()) m.LangChanged(); }

    /// <summary>
    /// Menu labels are translated when built, so the model is rebuilt. The chat page is rebuilt on
    /// the same thread only when it is not busy, to avoid interrupting work in progress.
    /// </summary>
    void LangChanged() {
        _menuButton.SetMenuModel(Menu());
        var chat = _chat;
        if (chat is { Busy: false }) ShowChat(chat.Thread);
    }

    /// <summary>
    /// The labels are resolved through T at build time, which is why every language change calls
    /// this again. Each submenu is a set of sections, so separators appear between the groups.
    /// </summary>
    static Gio.Menu Menu() {
        var menu = Gio.Menu.New();
        menu.AppendSubmenu(T("am.file"), Menu(Plain(("am.new_chat", "app.new-chat"), ("am.new_window", "app.new-window"), ("am.open_file", "app.open-file")),
            Plain(("am.settings", "app.go-settings"), ("am.shortcuts", "app.go-shortcuts")),
            Plain(("menu.signOut", "app.sign-out"), ("am.close_window", "app.close-window"), ("am.exit", "app.quit"))));
        menu.AppendSubmenu(T("am.edit"), Menu(Plain(("am.undo", "app.edit-undo"), ("am.redo", "app.edit-redo")),
            Plain(("am.cut", "app.edit-cut"), ("am.copy", "app.edit-copy"), ("am.paste", "app.edit-paste")),
            Plain(("am.select_all", "app.edit-select-all")),
            Plain(("am.find", "app.find"))));
        menu.AppendSubmenu(T("am.view"), Menu(Plain(("am.reload", "app.reload")),
            Plain(("am.zoom_in", "app.zoom-in"), ("am.zoom_out", "app.zoom-out"), ("am.actual_size", "app.zoom-reset")),
            Plain(("am.full_screen", "app.full-screen"), ("am.dark_theme", "app.dark-theme"))));
        menu.AppendSubmenu(T("am.go"), Menu(Plain(("am.chat", "app.go-chat"), ("am.home", "app.go-dashboard"), ("am.activity", "app.go-activity"), ("am.brain", "app.go-brain"), ("am.connectors", "app.go-integrations"), ("am.billing", "app.go-billing"), ("am.lists", "app.go-collections")),
            Plain(("am.back", "app.go-back"), ("am.forward", "app.go-forward"))));
        menu.AppendSubmenu(T("am.help"), Menu(Plain(("am.help_center", "app.help-center"), ("am.report", "app.help-report"), ("am.tickets", "app.go-tickets"), ("am.affiliates", "app.affiliates")),
            Plain(("am.check_updates", "app.check-updates"), ("am.about", "app.about"))));
        return menu;
    }

    internal static Gio.Menu Plain(params (string key, string action)[] items) {
        var m = Gio.Menu.New();
        foreach (var (key, action) in items) m.Append(T(key), action);
        return m;
    }

    internal static Gio.Menu Menu(params Gio.Menu[] sections) {
        var m = Gio.Menu.New();
        foreach (var s in sections) m.AppendSection(null, s);
        return m;
    }

    public static void ZoomStep(int step) => Zoom(step);

    /// <summary>
    /// Finds the current zoom among the steps within 0.001; if it is not a step, index 5 is used as
    /// the starting point. A step of 0 resets to 1. Other steps move one place, clamped at both
    /// ends: at the last index, +1 stays there.
    /// </summary>
    static void Zoom(int step) {
        var i = Array.FindIndex(Zooms, z => Math.Abs(z - _zoom) < 0.001);
        if (i < 0) i = 5;
        SetZoom(step == 0 ? 1 : Zooms[Math.Clamp(i + step, 0, Zooms.Length - 1)]);
        SettingsWindow.Refresh(SettingsSection.Appearance);
    }

    /// <summary>
    /// The zoom is saved to preferences before being applied, so it persists for the next start.
    /// </summary>
    public static void SetZoom(double zoom) {
        _zoom = zoom;
        Services.Prefs.Zoom = _zoom;
        Services.Prefs.Save();
        ApplyZoom();
    }

    public static async Task PickLangAllAsync(Lang lang) {
        await TelronexApp.PickLangAsync(lang);
        // Unlike LangChanged, this rebuilds every window's chat even while busy.
        foreach (var m in All.ToList()) { m._menuButton.SetMenuModel(Menu()); if (m._chat is { } chat) m.ShowChat(chat.Thread); }
    }

    static void ApplyZoom() {
        var set = Gtk.Settings.GetDefault();
        if (set == null) return;
        // The base DPI is captured once, from the first value seen. GTK keeps Xft DPI in 1024ths,
        // so the fallback of 96 * 1024 is 98304. A zoom of 1.25 then sets 122880, and reset
        // returns to the captured base.
        if (_baseDpi == 0) _baseDpi = set.GtkXftDpi > 0 ? set.GtkXftDpi : 96 * 1024;
        set.GtkXftDpi = (int)(_baseDpi * _zoom);
    }

    /// <summary>
    /// Forwards to the focused widget's built-in action; nothing happens when no widget has focus
    /// or the widget lacks the action.
    /// </summary>
    void Edit(string action) => _win.GetFocus()?.ActivateAction(action, null);

    async Task OpenFilesAsync() {
        var chat = _chat;
        if (chat == null) return;
        try {
            // Cancelling the dialog throws GException, which is caught below; only files with a
            // local path are attached.
            var files = await FileDialog.New().OpenMultipleAsync(_win);
            if (files == null) return;
            var paths = new List<string>();
            for (uint i = 0; i < files.GetNItems(); i++)
                if (files.GetObject(i) is Gio.File f && f.GetPath() is { } p) paths.Add(p);
            await chat.AttachFilesAsync(paths);
        } catch (GException) {
            // dismissed
        }
    }

    static void NewWindow(Application app) => Create(app).Window.Present();

    /// <summary>
    /// Runs only for the main window, so each action and shortcut is registered once per
    /// application.
    /// </summary>
    static void MenuActions(Application app) {
        // Registers an application action that resolves its target window at activation time
        // through Focused.
        void Action(string name, Action<MainWindow> run, params string[] accels) {
            var action = SimpleAction.New(name, null);
            action.OnActivate += (_, _) => {
                var m = Focused;
                if (m != null) run(m);
            };
            app.AddAction(action);
            if (accels.Length != 0) app.SetAccelsForAction("app." + name, accels);
        }

        // restore the saved zoom once; later changes reapply on their own
        var saved = Services.Prefs.Zoom;
        // Values outside 0.5 to 3 fall back to 1, and a zoom of 1 needs no DPI change.
        _zoom = saved is >= 0.5 and <= 3 ? Services.Prefs.Zoom : 1.0;
        if (Math.Abs(_zoom - 1.0) > 0.001) ApplyZoom();
        Action("sign-out", _ => SignOut());
        Action("new-chat", m => m._chat?.StartNewChat(), "<Control>n");
        Action("new-window", m => NewWindow(app), "<Control><Shift>n");
        Action("open-file", m => _ = m.OpenFilesAsync(), "<Control>o");
        Action("about", m => m.About());
        Action("go-settings", m => SettingsWindow.Open(m._win), "<Control>comma");
        Action("go-shortcuts", m => SettingsWindow.Open(m._win, SettingsSection.Shortcuts));
        Action("close-window", m => m._win.Close(), "<Control>w");
        Action("edit-undo", m => m.Edit("text.undo"));
        Action("edit-redo", m => m.Edit("text.redo"));
        Action("edit-cut", m => m.Edit("clipboard.cut"));
        Action("edit-copy", m => m.Edit("clipboard.copy"));
        Action("edit-paste", m => m.Edit("clipboard.paste"));
        Action("edit-select-all", m => m.Edit("selection.select-all"));
        Action("find", m => m._chat?.Find(), "<Control>f");
        Action("reload", m => { if (m._chat != null) m.ShowChat(); }, "<Control>r", "F5");
        Action("app-menu", m => m._menuButton.Popup(), "F10");
        Action("zoom-in", _ => Zoom(1), "<Control>equal", "<Control>plus", "<Control>KP_Add");
        Action("zoom-out", _ => Zoom(-1), "<Control>minus", "<Control>KP_Subtract");
        Action("zoom-reset", _ => Zoom(0), "<Control>0", "<Control>KP_0");
        Action("full-screen", m => { if (m._win.IsFullscreen()) m._win.Unfullscreen(); else m._win.Fullscreen(); }, "F11");
        Action("dark-theme", _ => { ChatPage.ToggleTheme(); SettingsWindow.Refresh(SettingsSection.Appearance); });
        string[] pages = ["chat", "dashboard", "activity", "brain", "integrations", "billing", "collections", "tickets"];
        // Each iteration's closure captures its own page name, so every action navigates to its
        // own page.
        foreach (var page in pages) Action("go-" + page, m => m._chat?.Navigate(page));
        Action("go-back", m => m._chat?.Back(), "<Alt>Left");
        Action("go-forward", m => m._chat?.Forward(), "<Alt>Right");
        Action("help-center", _ => Ui.OpenUri(TelronexApp.Lang == Lang.Br ? "https://help.assistant.example/pt?lang=br" : $"https://help.assistant.example/{Strings.Code(TelronexApp.Lang)}"), "F1");
        Action("help-report", _ => Ui.OpenUri("https://help.assistant.example/contact"));
        Action("affiliates", _ => Ui.OpenUri(Telronex.Core.Panel.PanelService.AffiliatesUrl(TelronexApp.Lang)));
        Action("check-updates", m => Updater.CheckAsync(() => m._win, () => false, interactive: true));
    }

    /// <summary>
    /// Construction is synchronous; startup runs without being awaited, and its exceptions are not
    /// observed here.
    /// </summary>
    public static MainWindow Create(Application app) {
        var w = new MainWindow(app);
        _ = w.StartAsync();
        return w;
    }

    /// <summary>
    /// Environment variables select preview pages in a fixed order, and the first non-empty one
    /// wins and returns. Each reads its files directly, so a missing or malformed file throws out
    /// of this fire-and-forget task.
    /// </summary>
    async Task StartAsync() {
        var kitDir = Environment.GetEnvironmentVariable("TELRONEX_KIT_FAKE");
        if (kitDir is { Length: > 0 }) {
            static JsonElement F(string d, string f) => JsonDocument.Parse(File.ReadAllText(Path.Combine(d, f))).RootElement;
            var view = new KitDashboardView(new Telronex.Core.Kits.KitService(Services.Api),
                Telronex.Core.Kits.KitLayout.Parse(F(kitDir, "layout.json")),
                Telronex.Core.Kits.KitWords.Parse(F(kitDir, "kit-i18n.json")),
                Telronex.Core.Kits.KitState.Parse(F(kitDir, "state.json")),
                TelronexApp.Lang, File.Exists(Path.Combine(kitDir, "profile.json")) ? Telronex.Core.Panel.AiSwitches.Fake(File.ReadAllText(Path.Combine(kitDir, "profile.json"))) : null);
            var section = Environment.GetEnvironmentVariable("TELRONEX_KIT_SECTION");
            if (section is { Length: > 0 }) view.Show(section);
            SetPage(view.Widget);
            return;
        }
        var panelFake = Environment.GetEnvironmentVariable("TELRONEX_PANEL_FAKE");
        if (panelFake is { Length: > 0 }) {
            // The three callbacks do nothing, so the cards can be viewed but not acted on.
            var card = new PanelCardView(_ => {}, _ => {}, _ => {}, "Guardar");
            var content = Box.New(Orientation.Vertical, 18);
            Ui.Margins(content, 24, 24, 24, 24);
            var i = 0;
            foreach (var card0 in JsonDocument.Parse(File.ReadAllText(panelFake)).RootElement.EnumerateArray())
                content.Append(card.Build(Telronex.Core.Chat.PanelView.Parse(card0, i++ == 0 ? "Tens 3 leads novos esta semana e 2 à espera de resposta." : null),
                    card0.TryGetProperty("page", out var page) && page.ValueKind == JsonValueKind.String ? page.GetString()! : ""));
            var clamp = Adw.Clamp.New();
            clamp.SetMaximumSize(728);
            clamp.SetChild(content);
            var scroll = ScrolledWindow.New();
            scroll.SetChild(clamp);
            SetPage(scroll);
            return;
        }
        var notifFake = Environment.GetEnvironmentVariable("TELRONEX_NOTIF_FAKE");
        if (notifFake is { Length: > 0 }) {
            var nf = Telronex.Core.Panel.NotifRoute.FromJson(File.ReadAllText(notifFake));
            SetPage(Box.New(Orientation.Vertical, 0));
            // The detail dialog is opened after a delay of 800 ms rather than immediately.
            GLib.Functions.TimeoutAdd(0, 800, () => { Views.NotificationDetail.Show(Window, TelronexApp.Lang, nf, Telronex.Core.Panel.NotifRoute.Map(nf.Url).Url); return false; });
            return;
        }
        var mdFake = Environment.GetEnvironmentVariable("TELRONEX_MD_FAKE");
        if (mdFake is { Length: > 0 }) {
            var box = Box.New(Orientation.Vertical, 6);
            Ui.Margins(box, 24, 24, 24, 24);
            box.Append(ChatMarkdownGtk.Blocks(File.ReadAllText(mdFake), out var media));
            foreach (var m in media) box.Append(Ui.ReplyPicture(new System.Uri(TelronexApi.BaseUri, m)));
            SetPage(box);
            return;
        }
        var chatDir = Environment.GetEnvironmentVariable("TELRONEX_CHAT_FAKE");
        if (chatDir is { Length: > 0 }) {
            ShowChat();
            await Task.Delay(1500);
            // The delay gives the new chat page time to build before images are injected; ShowChat
            // has just set _chat, hence the non-null assertion.
            await _chat!.FakeImagesAsync(chatDir);
            return;
        }
        if (Telronex.Core.Code.Local.DemoStepClient.On) {
            var code = new CodeView(TelronexApp.Lang, () => "TELRONEX", () => null, (_, _) => { });
            SetPage(code.Widget);
            await code.OpenNewAsync();
            var fold = Environment.GetEnvironmentVariable("TELRONEX_CODE_FOLDER");
            if (fold is { Length: > 0 }) await code.OpenFolderAsync(fold);
            return;
        }
        // The intro is static state, so it plays once per process and not for windows opened
        // later.
        if (!_introShown) {
            _introShown = true;
            await IntroAsync();
        }
        await OpenOrSignInAsync();
    }

    /// <summary>
    /// A stored login is validated up to three times, waiting 0, 2 and 5 seconds before each
    /// attempt. Only network failures and API errors without a status lead to a retry. Any answer
    /// from the server ends the loop, and a false result leads to the login page.
    /// </summary>
    async Task OpenOrSignInAsync() {
        BootStore.Read();
        var networkDown = false;
        if (Services.Session.IsSignedIn) {
            foreach (var wait in new[] { 0, 2000, 5000 }) {
                if (wait > 0) await Task.Delay(wait);
                try {
                    if (await Services.Session.ValidateAsync(Services.Api)) {
                        await OpenAsync();
                        return;
                    }
                    break;  // the server answered: the login is really bad
                } catch (Exception e) when (e is HttpRequestException or TaskCanceledException or ApiException { Status: null }) {
                    Console.Error.WriteLine("validate: server unreachable");
                    // Records that at least one attempt could not reach the server; nothing resets
                    // it within this call.
                    networkDown = true;
                } catch (ApiException e) {
                    Console.Error.WriteLine("validate: server error " + e.Status);
                    break;
                }
            }
            // with no network, a login screen is a dead end — keep the window up and retry
            if (networkDown) { ShowOffline(); return; }
        }
        // Compares against the token held at startup, so this log line means a stored login was
        // refused, not that the user signed out.
        if (BootStore.Token != null) Console.Error.WriteLine("auth: stored login refused");
        ShowLogin();
    }

    /// <summary>The login the store held when the app came up, told apart from one signed out since.</summary>
    static class BootStore {
        public static string? Token { get; private set; }
        static bool _read;
        /// <summary>
        /// Runs its body only once per process; later calls, such as from the offline retry button,
        /// keep the first snapshot.
        /// </summary>
        public static void Read() { if (_read) return; _read = true; Token = Services.Session.Token; }
    }

    /// <summary>Runs one step of the UI; if it throws, the step's name and the error go to the log instead of taking the window down.</summary>
    internal static void Traced(string what, System.Action run) {
        try { run(); }
        catch (Exception e) { Console.Error.WriteLine(what + ": " + e); }
    }

    void ShowOffline() {
        var box = Box.New(Orientation.Vertical, 10);
        box.SetHalign(Align.Center);
        box.SetValign(Align.Center);
        var icon = Ui.Fa("\uF1EB", 34, regular: true);
        icon.AddCssClass("ory-offline-icon");
        box.Append(icon);
        var title = Ui.Label(T("off.title"), "ory-offline-title");
        title.SetXalign(0.5f);
        box.Append(title);
        var text = Ui.Label(T("off.body"), "ory-offline-body", wrap: true);
        text.SetXalign(0.5f);
        text.SetJustify(Justification.Center);
        text.SetMaxWidthChars(46);
        box.Append(text);
        var retry = Button.NewWithLabel(T("off.retry"));
        retry.AddCssClass("ory-offline-retry");
        retry.SetHalign(Align.Center);
        retry.SetMarginTop(10);
        // Disabled during the attempt so repeated clicks do not start parallel validations; a
        // successful attempt replaces this page anyway.
        retry.OnClicked += async (_, _) => { retry.SetSensitive(false); await OpenOrSignInAsync(); retry.SetSensitive(true); };
        box.Append(retry);
        // The offline chat entry appears only when the local assistant is usable and the user
        // enabled it for offline use.
        if (Services.Nano.IsUsable && Services.Prefs.NanoOffline) {
            var nano = Button.NewWithLabel(T("nano.offline_open"));
            nano.AddCssClass("flat");
            nano.AddCssClass("ory-link");
            nano.SetHalign(Align.Center);
            nano.OnClicked += (_, _) => ShowChat();
            box.Append(nano);
        }
        var center = Box.New(Orientation.Vertical, 0);
        center.AddCssClass("ory-page");
        center.SetVexpand(true);
        box.SetVexpand(true);
        center.Append(box);
        SetPage(center);
    }

    /// <summary>
    /// Completes when the intro raises Done; TrySetResult makes repeated Done events harmless.
    /// </summary>
    Task IntroAsync() {
        var done = new TaskCompletionSource();
        var intro = new IntroPage();
        intro.Done += () => done.TrySetResult();
        SetPage(intro.Widget);
        return done.Task;
    }

    /// <summary>
    /// The assistant and cost data are started without awaiting. When the account still needs a
    /// profile or onboarding, the wizard is shown and leads to chat when it finishes. Any failure
    /// other than out-of-memory while loading the steps skips onboarding and opens chat directly.
    /// </summary>
    async Task OpenAsync() {
        Services.Nano.OnlineAsync();
        Costs.LoadAsync(Services.Api);
        try {
            var steps = await Services.Onboarding.StepsAsync();
            if (steps.NeedsProfile || !steps.OnboardingDone) {
                TelronexApp.UseAccountLang(Services.Session.Me?.Lang);
                var wizard = new OnboardingPage(steps);
                wizard.Done += async () => {
                    try {
                        // Revalidation refreshes the session after onboarding changes; failures
                        // are only logged, and chat opens either way.
                        await Services.Session.ValidateAsync(Services.Api);
                    } catch (Exception e) when (e is HttpRequestException or TaskCanceledException or ApiException)
                    { Console.Error.WriteLine("onboarding validate: " + e.Message); }
                    ShowChat();
                };
                SetPage(wizard.Widget);
                wizard.LoadAsync();
                return;
            }
        } catch (Exception e) when (e is not OutOfMemoryException) {
            Console.Error.WriteLine("account steps: " + e.Message);
        }
        ShowChat();
    }

    void ShowLogin() {
        var login = new LoginPage();
        // A refused token shows a fresh login page. On success the login is remembered and
        // regional formats are loaded before opening; a network or API error at either step also
        // returns to login.
        login.SignedIn += async token => {
            Services.Session.SignIn(token);
            try {
                if (!await Services.Session.ValidateAsync(Services.Api)) { ShowLogin(); return; }
                Remember();
                await RegionalFormats.LoadAsync(Services.Api);
            } catch (Exception e) when (e is HttpRequestException or TaskCanceledException or ApiException) {
                Console.Error.WriteLine("sign in: " + e.Message);
                ShowLogin();
                return;
            }
            await OpenAsync();
        };
        SetPage(login.Widget, login.Breakpoint);
    }

    /// <summary>
    /// Each call creates a new chat page, optionally on the given thread, and replaces the window
    /// content. The account language is applied only when the window had no chat yet.
    /// </summary>
    void ShowChat(ChatThread? thread = null) {
        if (_chat == null) TelronexApp.UseAccountLang(Services.Session.Me?.Lang);   // first shown: the language kept at sign-in
        _chat = new ChatPage(thread);
        _chat.LangPicked += async (lang, current) => {
            await TelronexApp.PickLangAsync(lang);
            _menuButton.SetMenuModel(Menu());
            ShowChat(current);
            SettingsWindow.Refresh();
        };
        // Sign-out goes through the application action so every window is updated the same way as
        // from the menu.
        _chat.SignOutRequested += () => _win.GetApplication()?.ActivateAction("sign-out", null);
        _chat.SwitchAccountRequested += id => _ = SwitchAccountAsync(id);
        _chat.AddAccountRequested += AddAccount;
        SetPage(_chat.Widget);
        var opened = _chat;
        // After 1.2 seconds, the check returns early when another ShowChat replaced this page
        // meanwhile. Only the main window takes the pending page, so it is opened once, and the
        // first-start shortcuts dialog needs the window to be visible.
        GLib.Functions.TimeoutAdd(0, 1200, () => {
            if (!ReferenceEquals(_chat, opened)) return false;
            if (_isMain) {
                var page = TelronexApp.TakePendingPage();
                if (page != null) opened.OpenFromBar(null, page);
            }
            if (_win.IsVisible()) ShortcutsDialog.FirstStartAsync(_win);
            return false;
        });
    }

    /// <summary>
    /// The breakpoint is added to the window, while the page replaces the toolbar view's content
    /// below the header bar.
    /// </summary>
    void SetPage(Gtk.Widget page, Breakpoint? breakpoint = null) {
        if (breakpoint != null) _win.AddBreakpoint(breakpoint);
        _view.SetContent(page);
    }
}
