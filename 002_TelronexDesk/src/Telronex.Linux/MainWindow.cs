/*
 * Builds the main window, with a header menu button and app-level actions for signing out,
 * starting a new chat and showing the about dialog. Create builds the window and starts StartAsync
 * without awaiting it. StartAsync either renders a preview page chosen by environment variables,
 * or validates the stored session and shows the chat or login page. Every page change goes through
 * SetPage, which swaps the toolbar view's content. _chat holds the current chat page so the
 * new-chat action can reach it. Picking a language rebuilds both the menu and the chat page.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Adw;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Auth;
using Telronex.Core.Chat;
using Telronex.Core.I18n;
using Telronex.Linux.Views;

namespace Telronex.Linux;

/// <summary>Main window.</summary>
internal sealed class MainWindow
{
    private readonly Adw.ApplicationWindow _win;
    /// <summary>
    /// Null while the login or a preview page is showing, so the new-chat action does nothing then;
    /// ShowChat replaces it with a fresh page each time.
    /// </summary>
    private ChatPage? _chat;
    private readonly ToolbarView _view = ToolbarView.New();
    private readonly MenuButton _menuButton = MenuButton.New();

    /// <summary>
    /// Reads TelronexApp.Lang at each call, so text built later follows a language change but text
    /// already built keeps its old language.
    /// </summary>
    private static string T(string key) => Strings.Get(TelronexApp.Lang, key);

    private MainWindow(Adw.Application app)
    {
        _win = Adw.ApplicationWindow.New((Gtk.Application)app);
        _win.SetTitle("TELRONEX");
        _win.SetDefaultSize(1100, 780);
        // The size request is the smallest the window can be shrunk to; the default size only sets
        // how large it first opens.
        _win.SetSizeRequest(420, 560);
        _win.AddCssClass("ory");

        var header = Adw.HeaderBar.New();
        _menuButton.SetMenuModel(Menu());
        _menuButton.SetChild(Ui.Icon("avatar.png", 24));
        _menuButton.AddCssClass("flat");
        header.PackStart(_menuButton);
        _view.AddTopBar(header);
        _win.SetContent(_view);

        // Actions are registered on the application rather than the window, so menu items name
        // them with the app. prefix and the tray can activate them by name.
        var signOut = Gio.SimpleAction.New("sign-out", null);
        signOut.OnActivate += (_, _) =>
        {
            // The session is cleared first, then the chat page is dropped so a later new-chat
            // activation finds nothing, and the login page replaces it.
            Services.Session.SignOut();
            _chat = null;
            ShowLogin();
        };
        app.AddAction(signOut);

        var newChat = Gio.SimpleAction.New("new-chat", null);
        newChat.OnActivate += (_, _) => _chat?.StartNewChat();
        app.AddAction(newChat);
        app.SetAccelsForAction("app.new-chat", ["<Control>n"]);

        var about = Gio.SimpleAction.New("about", null);
        about.OnActivate += (_, _) =>
        {
            var dialog = Adw.AboutDialog.New();
            dialog.SetApplicationName("TELRONEX");
            dialog.SetVersion(Services.Version);
            dialog.SetDeveloperName("TELRONEX AI · GaldaNo");
            dialog.SetComments(T("app.tagline"));
            dialog.SetWebsite("https://telronex.example");
            dialog.SetCopyright("© 2026 TELRONEX AI");
            dialog.Present(_win);
        };
        app.AddAction(about);

        // The tray app keeps running with the window hidden.
        _win.SetHideOnClose(true);
    }

    /// <summary>The labels are fixed when the menu is built, so a language pick
    /// has to rebuild it.</summary>
    private static Gio.Menu Menu()
    {
        var menu = Gio.Menu.New();
        menu.Append(T("menu.newChat"), "app.new-chat");
        var session = Gio.Menu.New();
        session.Append(T("menu.signOut"), "app.sign-out");
        session.Append(T("menu.about"), "app.about");
        session.Append(T("menu.quit"), "app.quit");
        menu.AppendSection(null, session);
        return menu;
    }

    public Adw.ApplicationWindow Window => _win;

    /// <summary>
    /// The window is returned with empty content; StartAsync fills it with its first SetPage call.
    /// </summary>
    public static MainWindow Create(Adw.Application app)
    {
        var window = new MainWindow(app);
        _ = window.StartAsync();
        return window;
    }

    private async Task StartAsync()
    {
        // Dev/preview mode: render the KIT dashboard from fixtures instead of
        // the normal flow. Nothing in the real path reads these variables.
        var kitDir = Environment.GetEnvironmentVariable("TELRONEX_KIT_FAKE");
        // Each preview branch returns after setting its page, so at most one runs, checked in this
        // order: kit, panel, markdown, code.
        if (!string.IsNullOrEmpty(kitDir))
        {
            // The profile file is optional; without it the dashboard receives null for that
            // argument.
            var dash = new KitDashboardView(
                new Core.Kits.KitService(Services.Api),
                Core.Kits.KitLayout.Parse(Fixture(kitDir, "layout.json")),
                Core.Kits.KitWords.Parse(Fixture(kitDir, "kit-i18n.json")),
                Core.Kits.KitState.Parse(Fixture(kitDir, "state.json")),
                TelronexApp.Lang,
                File.Exists(Path.Combine(kitDir, "profile.json"))
                    ? Core.Panel.AiSwitches.Fake(File.ReadAllText(Path.Combine(kitDir, "profile.json"))) : null);
            var section = Environment.GetEnvironmentVariable("TELRONEX_KIT_SECTION");
            if (!string.IsNullOrEmpty(section)) dash.Show(section);
            SetPage(dash.Widget, null);
            return;
        }

        var panelFake = Environment.GetEnvironmentVariable("TELRONEX_PANEL_FAKE");
        if (!string.IsNullOrEmpty(panelFake))
        {
            var card = new PanelCardView(
                _ => { }, _ => { }, _ => { }, "Guardar");
            var page = Box.New(Orientation.Vertical, 18);
            Ui.Margins(page, 24, 24, 24, 24);
            var i = 0;
            // The fixture is a JSON array and each element becomes one card; only the first gets
            // the sample summary text, since i starts at 0 and i++ == 0 holds once.
            var document = JsonDocument.Parse(File.ReadAllText(panelFake));
            foreach (var item in document.RootElement.EnumerateArray())
                page.Append(card.Build(
                    Core.Chat.PanelView.Parse(item, i++ == 0
                        ? "Tens 3 leads novos esta semana e 2 à espera de resposta." : null), ""));
            // The clamp caps the column at 728 pixels so cards don't stretch across a wide window,
            // and the scrolled window around it handles overflow.
            var clamp = Clamp.New();
            clamp.SetMaximumSize(728);
            clamp.SetChild(page);
            var scrolled = ScrolledWindow.New();
            scrolled.SetChild(clamp);
            SetPage(scrolled, null);
            return;
        }

        var mdFake = Environment.GetEnvironmentVariable("TELRONEX_MD_FAKE");
        if (!string.IsNullOrEmpty(mdFake))
        {
            var md = Box.New(Orientation.Vertical, 6);
            Ui.Margins(md, 24, 24, 24, 24);
            var rendered = Label.New("");
            // The conversion returns Pango markup and, through the out parameter, the picture
            // paths it found; each path is resolved against the API base URI and shown below the
            // text.
            rendered.SetMarkup(Ui.Markdown(File.ReadAllText(mdFake), out var pictures));
            Ui.OpenLinks(rendered);
            rendered.SetWrap(true);
            rendered.SetXalign(0);
            rendered.AddCssClass("ory-bot-text");
            md.Append(rendered);
            foreach (var path in pictures)
                md.Append(Ui.ReplyPicture(new Uri(TelronexApi.BaseUri, path)));
            SetPage(md, null);
            return;
        }

        // Dev/preview mode: render the code view without signing in.
        if (Core.Code.Local.DemoStepClient.On)
        {
            // The code view gets a fixed name, no token and a no-op callback, so nothing in it
            // needs a session.
            var code = new CodeView(TelronexApp.Lang, () => "TELRONEX", () => null, (_, _) => { });
            SetPage(code.Widget, null);
            await code.OpenNewAsync();
            var folder = Environment.GetEnvironmentVariable("TELRONEX_CODE_FOLDER");
            if (!string.IsNullOrEmpty(folder)) await code.OpenFolderAsync(folder);
            return;
        }

        // ValidateAsync returning true means the stored session still holds and the chat opens;
        // otherwise login.
        if (await Services.Session.ValidateAsync(Services.Api))
            ShowChat();
        else
            ShowLogin();
    }

    private void ShowLogin()
    {
        var login = new LoginPage();
        // The token is stored, then validation is awaited before ShowChat, which reads Session.Me
        // for the account language.
        login.SignedIn += async token =>
        {
            Services.Session.SignIn(token);
            await Services.Session.ValidateAsync(Services.Api);
            ShowChat();
        };
        SetPage(login.Widget, login.Breakpoint);
        // The welcome dialog shows over login until the WelcomeSeen preference is set.
        if (!Services.Prefs.WelcomeSeen) Welcome.Show(_win);
    }

    private void ShowChat(Core.Chat.ChatThread? thread = null)
    {
        TelronexApp.UseAccountLang(Services.Session.Me?.Lang);
        _chat = new ChatPage(thread);
        // A pick saves the language, rebuilds the menu because its labels are fixed, and replaces
        // the chat page with one carrying the current thread so the conversation survives.
        _chat.LangPicked += (lang, current) =>
        {
            TelronexApp.PickLang(lang);
            _menuButton.SetMenuModel(Menu());
            ShowChat(current);
        };
        // Goes through the same app action as the menu item, so both paths clear the session and
        // return to login the same way.
        _chat.SignOutRequested += () =>
            _win.GetApplication()?.ActivateAction("sign-out", null);
        SetPage(_chat.Widget, null);
    }

    private void SetPage(Gtk.Widget page, Breakpoint? breakpoint)
    {
        // Only the login page comes with a breakpoint.
        if (breakpoint != null) _win.AddBreakpoint(breakpoint);
        _view.SetContent(page);
    }

    /// <summary>
    /// Parses the whole file and returns its root; a missing file or invalid JSON throws.
    /// </summary>
    private static JsonElement Fixture(string dir, string name) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, name))).RootElement;
}
