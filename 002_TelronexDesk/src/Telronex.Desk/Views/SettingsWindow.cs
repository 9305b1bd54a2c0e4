/*
 * Builds and runs the application's single settings window: a sidebar of sections from
 * AppSettings.Sections and a detail page rebuilt on every selection. Open creates the window or
 * reuses the live one, and Refresh schedules a full Build on idle so that language or theme
 * changes redraw every label. Build replaces the whole split view, and its Select call makes the
 * list raise OnRowSelected, which routes to Show. Show creates a fresh PreferencesPage and fills
 * it through the matching section builder. The _gen counter and the _closed flag let the
 * asynchronous account load and the update check notice that the page or window they started from
 * has gone.
 */
using System.Net.Http;
using System.Text.Json;
using Adw;
using Gdk;
using Gio;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.I18n;
using Telronex.Core.Panel;
using Telronex.Core.Session;
using static Telronex.Core.Session.AppSettings;
using Window = Adw.Window;
using GtkWidget = Gtk.Widget;

namespace Telronex.Desk.Views;

/// <summary>
/// Settings: a sidebar of sections and the selected section's page.
/// The sidebar order and titles come from Core.
/// </summary>
internal sealed class SettingsWindow
{
    /// <summary>
    /// Read on every call rather than cached, so a rebuild after a language switch picks up the new
    /// strings.
    /// </summary>
    private static Lang L => TelronexApp.Lang;
    private static string T(string key) => Strings.Get(L, key);
    private static string Label(string key) => ShortcutsDialog.Label(key);

    /// <summary>
    /// Holds the one live window; Open reuses it, and the close-request handler clears it.
    /// </summary>
    private static SettingsWindow? _open;

    private SettingsSection _section;
    private ListBox? _list;
    private ToolbarView? _content;   // the detail page's own header
    private NavigationPage? _contentPage;
    private HelpPanel? _help;
    private bool _closed;
    /// <summary>
    /// Incremented by each Show; AccountAsync compares its captured value against this before
    /// touching the page.
    /// </summary>
    private int _gen;                // a slow account load that lost the race

    public static void Open(Gtk.Window parent, SettingsSection? section = null)
    {
        // A second Open on a live window only switches the tab, when one is requested and differs,
        // and then raises the window.
        if (_open is { } open)
        {
            if (section is { } tab && tab != open._section) open.Select(tab);
            open._w.Present();
            return;
        }
        // The constructor already builds and presents, so assigning the instance is all that is
        // left.
        _open = new SettingsWindow(parent, section ?? SettingsSection.Account);
    }

    /// <summary>
    /// Redraws after a preference flipped from outside — language or theme.
    /// </summary>
    public static void Refresh(SettingsSection? only = null)
    {
        // With a section filter, a window showing a different section is left alone, because its
        // page holds nothing that needs redrawing.
        if (_open is not { } window || only is { } s && s != window._section) return;
        // Deferred to idle so the handler that asked for the refresh, such as the language combo,
        // finishes before Build replaces the widgets it belongs to.
        GLib.Functions.IdleAdd(200, () =>   // G_PRIORITY_DEFAULT_IDLE
        {
            window.Build();
            return false;
        });
    }

    /// <summary>
    /// Created once and kept across rebuilds; only the overlay's child is swapped.
    /// </summary>
    private readonly Window _w = Adw.Window.New();
    private readonly Overlay _overlay = Overlay.New();    // hosts the help panel over the pages
    /// <summary>
    /// Fixed for the window's lifetime; sidebar row indexes map straight into this list.
    /// </summary>
    private readonly IReadOnlyList<SettingsSection> _sections = AppSettings.Sections(false);

    /// <summary>
    /// parent is checked for null even though its type is non-nullable, so a missing parent just
    /// gives a free-standing window.
    /// </summary>
    private SettingsWindow(Gtk.Window parent, SettingsSection section)
    {
        _section = section;
        if (parent is not null)
        {
            _w.SetTransientFor(parent);
            if (parent.GetApplication() is { } app) _w.SetApplication(app);
        }
        _w.SetDefaultSize(980, 700);
        _w.SetSizeRequest(640, 480);
        _w.AddCssClass("ory");
        _w.SetContent(_overlay);
        // Returning false lets the close go ahead; the flag stops later rebuilds and async
        // completions from touching the window.
        _w.OnCloseRequest += (_, _) =>
        {
            _closed = true;
            if (ReferenceEquals(_open, this)) _open = null;
            return false;
        };
        // Build runs Select, which shows the initial section before the window appears.
        Build();
        _w.Present();
    }

    /// <summary>
    /// Rebuilds the sidebar, the detail header and the help panel from scratch, so fresh strings
    /// from T reach every widget.
    /// </summary>
    private void Build()
    {
        // A Refresh queued before the window closed can still run, and this check makes it do
        // nothing.
        if (_closed) return;
        // The old panel is attached to the overlay whose child is about to change, so it is closed
        // before a new one is created.
        _help?.Close();
        _w.SetTitle(T("ds.title") + " · TELRONEX");

        var split = Adw.NavigationSplitView.New();
        split.SetMinSidebarWidth(230);
        split.SetMaxSidebarWidth(290);

        _list = ListBox.New();
        _list.AddCssClass("navigation-sidebar");
        _list.SetSelectionMode(SelectionMode.Single);
        foreach (var s in _sections)
        {
            var row = Box.New(Orientation.Horizontal, 12);
            Ui.Margins(row, 8, 6, 8, 6);
            var icon = Ui.Fa(Glyph(s), 14, false);
            icon.SetSizeRequest(20, -1);
            row.Append(icon);
            row.Append(Gtk.Label.New(Title(s)));
            var item = ListBoxRow.New();
            item.SetChild(row);
            item.SetTooltipText(Title(s));
            _list.Append(item);
        }
        // The row index is the section's position in _sections, because rows were appended in that
        // same order.
        _list.OnRowSelected += (_, e) =>
        {
            // A deselection arrives with no row, and this check ignores it.
            if (e.Row is { } row && row.GetIndex() is var i and >= 0 && i < _sections.Count)
                Show(_sections[i]);
        };
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetChild(_list);
        var sideBar = ToolbarView.New();
        sideBar.AddTopBar(Adw.HeaderBar.New());
        sideBar.SetContent(scroll);
        split.SetSidebar(Adw.NavigationPage.New(sideBar, T("ds.title")));

        // Kept in fields so Show can swap the page content and retitle the header without
        // rebuilding the split.
        _content = ToolbarView.New();
        _content.AddTopBar(Adw.HeaderBar.New());
        _contentPage = Adw.NavigationPage.New(_content, T(AppSettings.TitleKey(_section)));
        split.SetContent(_contentPage);
        _overlay.SetChild(split);

        // A new panel for the new split; Privacy's data-protection link toggles this instance.
        _help = new HelpPanel(_overlay, true);
        // A saved section that is not in the list falls back to Account.
        Select(_sections.Contains(_section) ? _section : SettingsSection.Account);
    }

    /// <summary>
    /// Selects a section's row, which leads to Show through OnRowSelected.
    /// </summary>
    private void Select(SettingsSection s)
    {
        // An unknown section gives -1 from IndexOf, which is raised to 0, the first row.
        var i = Math.Max(0, _sections.ToList().IndexOf(s));
        if (_list?.GetRowAtIndex(i) is not { } row) return;
        var selected = _list.GetSelectedRow();
        // When the row is already selected, Show is called directly so the page is still rebuilt
        // even though the selection does not change.
        if (selected is not null && selected.GetIndex() == i) Show(s);
        else _list.SelectRow(row);
    }

    /// <summary>
    /// Sections not listed, including the one that About serves, get the fallback glyph.
    /// </summary>
    private static string Glyph(SettingsSection s) => s switch
    {
        SettingsSection.Account => "\uF007",
        SettingsSection.Appearance => "\uF53F",
        SettingsSection.Shortcuts => "\uF11C",
        SettingsSection.General => "\uF011",
        SettingsSection.Notifications => "\uF0F3",
        SettingsSection.LocalAi => "\uF2DB",
        SettingsSection.ThisPc => "\uF390",
        SettingsSection.Privacy => "\uF3ED",
        _ => "\uF05A",
    };

    // The "this PC" section has a Linux-specific title.
    private static string Title(SettingsSection s) =>
        s == SettingsSection.ThisPc ? T("set.thispcLinux") : T(AppSettings.TitleKey(s));

    // ---- content

    private void Show(SettingsSection s)
    {
        // Both fields are set only by Build, so Show does nothing until the first Build has run.
        if (_content is null || _contentPage is null) return;
        _section = s;
        // Invalidates any account load still running. For example, Account starts with gen 1, the
        // user picks Appearance and _gen becomes 2, and the finished load sees 1 ≠ 2 and drops its
        // result.
        ++_gen;
        _contentPage.SetTitle(Title(s));

        var page = PreferencesPage.New();
        switch (s)
        {
            // The task is discarded, and the page gets its spinner straight away while data loads
            // in the background.
            case SettingsSection.Account: _ = AccountAsync(page, _gen); break;
            case SettingsSection.Appearance: Appearance(page); break;
            case SettingsSection.Shortcuts: ShortcutsPage(page); break;
            case SettingsSection.General: Startup(page); break;
            case SettingsSection.Notifications: Notifications(page); break;
            // The local AI section has no builder here; its box is filled by NanoUi and wrapped in
            // a single group.
            case SettingsSection.LocalAi: var ai = Box.New(Orientation.Vertical, 10); NanoUi.AddTo(ai); page.Add(Group(ai)); break;
            case SettingsSection.ThisPc: ThisPc(page); break;
            case SettingsSection.Privacy: Privacy(page); break;
            default: About(page); break;
        }
        _content.SetContent(page);
    }

    // ---- account — loaded afresh every visit

    private async System.Threading.Tasks.Task AccountAsync(PreferencesPage page, int gen)
    {
        // A signed-out user gets a hint only, and no network call is made.
        if (!Services.Session.HasToken)
        {
            page.Add(Group(Ui.Label(T("set.signedout"), "ory-ds-hint", true)));
            return;
        }
        var spinner = Adw.Spinner.New();
        spinner.SetSizeRequest(28, 28);
        var loading = Group(spinner);
        // The spinner group is kept so it can be removed once the loads end.
        page.Add(loading);

        AccountMenuInfo? info = null;
        // Only the listed exception types are caught and logged, leaving info or usage null. The
        // page then shows an error line or leaves out the usage row.
        try { info = await AccountMenu.LoadAsync(Services.Api, Services.Session.Me); }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException or KeyNotFoundException or JsonException)
        { Console.Error.WriteLine($"settings account: {ex.Message}"); }

        Usage? usage = null;
        try { usage = await new ChatService(Services.Api).UsageAsync(); }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException or KeyNotFoundException or JsonException)
        { Console.Error.WriteLine($"settings usage: {ex.Message}"); }

        // The page may already be detached from the window; returning here leaves the spinner on
        // that orphaned page.
        if (gen != _gen || _closed) return;             // the user switched sections while it loaded
        page.Remove(loading);
        var me = Services.Session.Me;
        // Name fallback order: the account name, then the session email, then an empty string for
        // the avatar and label.
        var name = info?.Name ?? me?.Email ?? "";

        var header = Box.New(Orientation.Horizontal, 18);
        var avatar = Adw.Avatar.New(72, name, true);
        if (!string.IsNullOrEmpty(info?.AvatarUrl))
            Ui.LoadAsync(new Uri(TelronexApi.BaseUri, info!.AvatarUrl), avatar.SetCustomImage);
        header.Append(avatar);
        var who = Box.New(Orientation.Vertical, 4);
        who.SetValign(Align.Center);
        var nameLabel = Gtk.Label.New(name);
        nameLabel.AddCssClass("title-2");
        nameLabel.SetXalign(0);
        nameLabel.SetSelectable(true);
        nameLabel.SetEllipsize(Pango.EllipsizeMode.End);
        who.Append(nameLabel);
        // The email is shown separately only when it differs from the displayed name, so it is not
        // printed twice when it served as the fallback name.
        if (!string.IsNullOrEmpty(me?.Email) && me.Email != name)
        {
            var email = Gtk.Label.New(me.Email);
            email.AddCssClass("dim-label");
            email.SetXalign(0);
            email.SetSelectable(true);
            who.Append(email);
        }
        if (info is not null)
        {
            var plan = Gtk.Label.New(T("set.plan") + " " + info.Plan);
            plan.AddCssClass("ory-set-plan");
            plan.SetHalign(Align.Start);
            who.Append(plan);
        }
        header.Append(who);
        page.Add(Group(header));
        if (info is null) page.Add(Group(Ui.Label(T("set.loadfail"), "ory-error", true)));

        var g = PreferencesGroup.New();
        if (usage is not null)
        {
            var fmt = L.Culture;
            var use = Box.New(Orientation.Vertical, 6);
            // With a limit of 1000 and 1500 used, the text reads "1,500 / 1,000" in an English
            // culture. With a limit of 0, only "1,500" is shown and no bar is drawn, which also
            // avoids dividing by zero.
            var num = Gtk.Label.New(usage.Limit > 0
                ? usage.Used.ToString("N0", fmt) + " / " + usage.Limit.ToString("N0", fmt)
                : usage.Used.ToString("N0", fmt));
            num.AddCssClass("heading");
            num.SetXalign(1);
            use.Append(num);
            if (usage.Limit > 0)
            {
                var bar = ProgressBar.New();
                // Overuse is clamped, so 1500/1000 = 1.5 shows as a full bar.
                bar.SetFraction(Math.Min(1, (double)usage.Used / usage.Limit));
                bar.SetSizeRequest(200, -1);
                use.Append(bar);
            }
            g.Add(Row("\uF0E7", T(UsageKey(info?.Period)), null, use));
        }
        var billing = Link("\uF013", T("set.manage"), T("set.manage_sub"), external: false,
            () => TelronexApp.OpenFromBar(null, "/account"));
        // The billing link stays visible but inactive when there is no chat window to open it in.
        billing.SetSensitive(TelronexApp.HasChat);
        g.Add(billing);

        var signOut = Button.NewWithLabel(T("menu.signOut"));
        signOut.AddCssClass("destructive-action");
        // The settings window closes after sign-out because its account page no longer matches the
        // session.
        signOut.OnClicked += (_, _) => { MainWindow.SignOut(); _w.Close(); };
        g.Add(Row("\uF2F5", T("menu.signOut"), T("set.signout_sub"), signOut));
        page.Add(g);
    }

    // ---- appearance / language / text size

    private void Appearance(PreferencesPage page)
    {
        // Each combo writes its preference in its callback, and the theme is also applied at once
        // through the style manager.
        var combos = Group();
        var themes = new[] { ThemeChoice.Light, ThemeChoice.Dark, ThemeChoice.System };
        // If the stored theme maps to none of the three choices, IndexOf gives -1 and Combo shows
        // the first item.
        combos.Add(Combo("\uF53F", T("set.theme"), T("set.theme_sub"),
            [T("set.light"), T("set.dark"), T("set.system")],
            Array.IndexOf(themes, ThemeOf(Services.Prefs.Theme)), i =>
            {
                Services.Prefs.Theme = ThemePref(themes[i]);
                Services.Prefs.Save();
                // Anything other than an explicit light or dark choice lets the system decide.
                Adw.StyleManager.GetDefault().SetColorScheme(themes[i] switch
                {
                    ThemeChoice.Dark => ColorScheme.ForceDark,
                    ThemeChoice.Light => ColorScheme.ForceLight,
                    _ => ColorScheme.Default,
                });
            }));
        combos.Add(Combo("\uF031", T("set.textsize"), T("set.textsize_sub"),
            ZoomSteps.Select(ZoomLabel).ToArray(), ZoomIndex(Services.Prefs.Zoom),
            i => MainWindow.SetZoom(ZoomSteps[i])));
        var langs = Strings.Languages;
        combos.Add(Combo("\uF1AB", T("set.lang"), T("set.lang_sub"),
            LangPicker.Names(langs), LangPicker.IndexOf(langs, L), async i =>
            {
                // Picking the current language again does nothing.
                if (langs[i].Lang == L) return;
                await MainWindow.PickLangAllAsync(langs[i].Lang);
                // After every window has switched language, this window is rebuilt so its own
                // labels change too.
                Refresh();
            }));
        page.Add(combos);
    }

    // ---- keyboard — remap the quick bar and the voice window shortcut

    private static void ShortcutsPage(PreferencesPage page)
    {
        // All recording state lives in locals captured by the closures below, so each visit to the
        // page starts fresh.
        var prefs = Services.Prefs;
        var bar = Group();
        Button? keyBtn = null;
        Label? msg = null;
        var recording = false;
        var applying = false;   // re-entrancy guard while a voice shortcut is applied

        void SetBtn() => keyBtn!.SetLabel(Label(prefs.QuickBar));
        void Say(string? text) { msg!.SetText(text ?? ""); msg.SetVisible(!string.IsNullOrEmpty(text)); }

        // Applies a new quick-bar chord together with the current voice shortcut. Item1 of the
        // result reports whether the quick bar took it.
        async System.Threading.Tasks.Task ApplyAsync(string key)
        {
            // A quick-bar chord equal to the voice shortcut takes priority, and the voice shortcut
            // is cleared.
            if (key.Length > 0 && Telronex.Core.Session.Shortcuts.Same(key, prefs.Shortcut)) prefs.Shortcut = "";
            if (!(await TelronexApp.ApplyShortcutsAsync(key, prefs.Shortcut)).Item1)
            {
                // On failure the previous pair is applied again, and the warning names the chord
                // that could not be taken.
                await TelronexApp.ApplyShortcutsAsync(prefs.QuickBar, prefs.Shortcut);
                Say(T("qb.k_busyLinux").Replace("{k}", Label(key)));
                return;
            }
            // Preferences are saved only after the system accepted the chord.
            prefs.QuickBar = key;
            prefs.QuickBarAsked = true;   // manual choice — no first-launch prompt
            prefs.Save();
            Say(null);
            SetBtn();
        }

        keyBtn = Button.New();
        keyBtn.AddCssClass("ory-ds-key");
        keyBtn.SetTooltipText(T("ds.record"));
        var resetBtn = Button.NewWithLabel(T("ds.reset"));
        resetBtn.AddCssClass("flat");
        var offBtn = Button.NewWithLabel(T("ds.off"));
        offBtn.AddCssClass("flat");
        var buttons = Box.New(Orientation.Vertical, 2);
        buttons.Append(keyBtn);
        var buttonRow = Box.New(Orientation.Horizontal, 0);
        buttonRow.SetHalign(Align.End);
        buttonRow.Append(resetBtn);
        buttonRow.Append(offBtn);
        buttons.Append(buttonRow);
        var barRow = Row("\uF11C", T("ds.bar"), T("ds.barhintLinux"), buttons);
        barRow.SetSubtitleLines(0);
        bar.Add(barRow);
        msg = Ui.Label("", "ory-ds-warn", true);
        msg.SetVisible(false);
        Ui.Margins(msg, 8, 4, 0, 4);
        SetBtn();
        // Clicking arms recording. The next key press, caught by the controller below, is taken as
        // the binding.
        keyBtn.OnClicked += (_, _) => { recording = true; keyBtn.SetLabel(T("ds.press")); Say(null); };
        var keys = EventControllerKey.New();
        // Capture phase lets the controller see the key before the button handles it, for example
        // Space, which would otherwise click the button again.
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += (__, e) =>
        {
            if (!recording) return false;
            var keyval = (uint)e.Keyval;
            if (keyval is >= 0xffe1 and <= 0xffee or 0xfe03)
                return true;                              // a bare modifier is not a binding yet
            if (keyval == 0xff1b) { recording = false; SetBtn(); return true; }   // Escape cancels
            // Ctrl held with Shift and a lowercase k builds "Ctrl+Shift+K". Lowercase keyvals are
            // lifted by 32 to their capitals.
            var parts = new List<string>();
            var state = (int)e.State;
            if ((state & 4) != 0) parts.Add("Ctrl");
            if ((state & 8) != 0) parts.Add("Alt");
            if ((state & 1) != 0) parts.Add("Shift");
            if ((state & (1 << 26)) != 0) parts.Add("Win");   // Super
            string? name = keyval switch
            {
                >= 'a' and <= 'z' => ((char)(keyval - 32)).ToString(),
                >= 'A' and <= 'Z' => ((char)keyval).ToString(),
                >= '0' and <= '9' => ((char)keyval).ToString(),
                >= 0xffbe and <= 0xffd5 => "F" + (keyval - 0xffbe + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                0x20 => "Space",
                _ => null,
            };
            // Recording ends on any non-modifier key, whether the chord turns out valid or not.
            recording = false;
            var chord = name is null ? null : string.Join("+", parts.Append(name));
            // Keys outside the handled set give a null chord, which Parse rejects the same way as
            // a chord it does not accept.
            if (!Telronex.Core.Session.Shortcuts.Parse(chord).HasValue)
            {
                SetBtn();
                Say(T("ds.invalid"));
                return true;
            }
            _ = ApplyAsync(chord!);
            return true;
        };
        keyBtn.AddController(keys);
        // Reset applies Alt+Space and Off applies an empty chord; both go through the same
        // conflict and failure handling.
        resetBtn.OnClicked += (_, _) => _ = ApplyAsync("Alt+Space");
        offBtn.OnClicked += (_, _) => _ = ApplyAsync("");

        // The voice shortcut is picked from a fixed list, not recorded.
        var voice = ShortcutsDialog.Choices(Telronex.Core.Session.Shortcuts.WindowChoices, prefs.Shortcut);
        voice.SetTooltipText(T("qb.k_window"));
        voice.SetValign(Align.Center);
        voice.SetSizeRequest(200, -1);
        applying = false;
        // The handler awaits, and applying keeps a second selection change from starting a
        // parallel apply.
        voice.OnNotify += async (_, e) =>
        {
            if (e.Pspec.GetName() != "selected" || applying) return;
            var key = Telronex.Core.Session.Shortcuts.WindowChoices[(int)voice.GetSelected()];
            // Choosing the chord already in use, or "none" while none is set, changes nothing.
            if (Telronex.Core.Session.Shortcuts.Same(key, prefs.Shortcut) ||
                (key.Length == 0 && prefs.Shortcut.Length == 0)) return;
            // A voice chord may not equal the quick-bar chord or the fixed Alt+Shift+O chord. It
            // is refused before anything is registered.
            if (key.Length > 0 && (Telronex.Core.Session.Shortcuts.Same(key, prefs.QuickBar) ||
                Telronex.Core.Session.Shortcuts.Same(key, "Alt+Shift+O")))
            { Say(T("qb.k_voice_busy").Replace("{k}", Label(key))); return; }
            applying = true;
            try
            {
                // Item2 reports whether the voice shortcut was accepted; on failure the previous
                // pair is restored.
                if (!(await TelronexApp.ApplyShortcutsAsync(prefs.QuickBar, key)).Item2)
                { await TelronexApp.ApplyShortcutsAsync(prefs.QuickBar, prefs.Shortcut); Say(T("qb.k_voice_busy").Replace("{k}", Label(key))); return; }
                prefs.Shortcut = key;
                prefs.Save();
                Say(null);
            }
            finally { applying = false; }
        };
        bar.Add(Row("\uF130", T("set.voice"), T("set.voice_sub"), voice));
        bar.Add(msg);
        page.Add(bar);
    }

    // ---- start & run

    private static void Startup(PreferencesPage page)
    {
        // tray is declared first because the autostart callback refers to it. That callback runs
        // only on later toggles, after tray is assigned.
        var run = Group();
        SwitchRow? tray = null;
        run.Add(Switch("\uF011", T("set.autoLinux"), T("set.auto_sub"), Autostart.IsOn, on =>
        {
            Autostart.Set(on);
            // Turning autostart off greys out the tray switch but leaves its stored value as it
            // is.
            tray?.SetSensitive(on);   // launching into the tray only applies at login
        }));
        tray = Switch("\uF2D2", T("set.tray"), T("set.tray_sub"), Services.Prefs.StartInTray, on =>
        {
            Services.Prefs.StartInTray = on;
            Services.Prefs.Save();
        });
        tray.SetSensitive(Autostart.IsOn);
        run.Add(tray);
        page.Add(run);
    }

    /// <summary>
    /// Only the on/off switch is stored here; the detailed choices open elsewhere through the app
    /// and need a chat window.
    /// </summary>
    private static void Notifications(PreferencesPage page)
    {
        var all = Group();
        all.Add(Switch("\uF0F3", T("set.notif_on"), T("set.notif_on_sub"), Services.Prefs.DesktopNotifs,
            on =>
            {
                Services.Prefs.DesktopNotifs = on;
                Services.Prefs.Save();
            }));
        var detail = Link("\uF0AE", T("set.notif_what"), T("set.notif_what_sub"), external: false, TelronexApp.OpenNotificationSettings);
        detail.SetSensitive(TelronexApp.HasChat);
        all.Add(detail);
        page.Add(all);
    }

    /// <summary>
    /// The machine name is selectable so it can be copied; folder access comes from FolderAccessUi
    /// as one group.
    /// </summary>
    private static void ThisPc(PreferencesPage page)
    {
        var name = Group();
        var machine = Gtk.Label.New(Environment.MachineName);
        machine.AddCssClass("heading");
        machine.SetSelectable(true);
        name.Add(Row("\uF390", T("set.pcnameLinux"), T("set.pcname_sub"), machine));
        page.Add(name);
        page.Add(Group(FolderAccessUi.Build()));
    }

    /// <summary>
    /// The data-protection link toggles the help panel that Build placed over the pages, rather
    /// than opening a browser.
    /// </summary>
    private void Privacy(PreferencesPage page)
    {
        var g = Group();
        g.Add(Link("\uF505", T("footer.privacy"), T("set.privacy_sub"), external: true,
            () => Ui.OpenUri(PrivacyUri(L).ToString())));
        g.Add(Link("\uF3ED", T("dp.title"), T("set.dp_sub"), external: false,
            () => _help?.Toggle("data-protection")));
        var clear = Button.NewWithLabel(T("set.clear_btn"));
        clear.AddCssClass("destructive-action");
        clear.OnClicked += (_, _) => Clear();
        g.Add(Row("\uF1F8", T("set.clear"), T("set.clear_sub"), clear));
        page.Add(g);
    }

    /// <summary>
    /// Asks, then erases this device's local data and restarts the app.
    /// </summary>
    private void Clear()
    {
        // Both the close response and the default response are "no", so dismissing the dialog or
        // pressing Enter cancels.
        var ask = Adw.AlertDialog.New(T("set.clear_q"), T("set.clear_body"));
        ask.AddResponse("no", T("set.cancel"));
        ask.AddResponse("yes", T("set.clear_btn"));
        ask.SetResponseAppearance("yes", ResponseAppearance.Destructive);
        ask.SetCloseResponse("no");
        ask.SetDefaultResponse("no");
        ask.OnResponse += (_, e) =>
        {
            // Preferences are detached before the data directory is cleared, and the app restarts
            // only after that; the logged number is what LocalData.Clear returned.
            if (e.Response != "yes") return;
            Services.Prefs.Detach();
            var n = LocalData.Clear(Services.DataDir);
            Console.Error.WriteLine($"local data cleared: {n}");
            TelronexApp.Restart();
        };
        ask.Present(_w);
    }

    // ---- about

    private void About(PreferencesPage page)
    {
        // Builds a header with logo, name, version line and tagline, then the update, help and
        // report links.
        var head = Box.New(Orientation.Horizontal, 16);
        var logo = Ui.Avatar(56);
        logo.SetValign(Align.Center);
        head.Append(logo);
        var text = Box.New(Orientation.Vertical, 2);
        text.SetValign(Align.Center);
        var name = Gtk.Label.New("TELRONEX");
        name.AddCssClass("title-2");
        name.SetXalign(0);
        text.Append(name);
        var version = Gtk.Label.New(AppSettings.VersionLine(L, "1.2.99"));
        version.SetXalign(0);
        version.SetSelectable(true);
        text.Append(version);
        var tag = Gtk.Label.New(T("app.tagline"));
        tag.AddCssClass("dim-label");
        tag.SetXalign(0);
        text.Append(tag);
        head.Append(text);
        page.Add(Group(head));

        var links = Group();
        var check = Button.NewWithLabel(T("am.check_updates"));
        // The window that called is free to close while a manual check is still working.
        check.OnClicked += async (_, _) =>
        {
            check.SetSensitive(false);
            // The window provider is called during the check and gives null once this window has
            // closed, so dialogs do not attach to a closed parent.
            try { await Updater.CheckAsync(() => _closed ? null : _w, () => false, true); }
            finally { check.SetSensitive(true); }
        };
        links.Add(Row("\uF021", T("am.check_updates"), T("set.updates_sub"), check));
        links.Add(Link("\uF059", T("am.help_center"), T("set.help_sub"), external: true, () => Ui.OpenUri(HelpUri(L).ToString())));
        links.Add(Link("\uF188", T("am.report"), T("set.report_sub"), external: true, () => Ui.OpenUri(ReportUri.ToString())));
        page.Add(links);

        var copy = Gtk.Label.New("© 2026 GaldaNo");
        copy.AddCssClass("dim-label");
        copy.SetXalign(0);
        page.Add(Group(copy));
    }

    // ---- building blocks

    private static PreferencesGroup Group(GtkWidget? child = null)
    {
        // Returns an empty group when no child is passed, for callers that add rows themselves.
        var g = PreferencesGroup.New();
        if (child is not null) g.Add(child);
        return g;
    }

    /// <summary>
    /// A fixed 20-pixel width lines up glyphs of different widths across rows.
    /// </summary>
    private static Label Icon(string glyph)
    {
        var i = Ui.Fa(glyph, 14, false);
        i.AddCssClass("dim-label");
        i.SetSizeRequest(20, -1);
        return i;
    }

    // The glyph in the prefix is the row's only icon.
    private static T Titled<T>(T row, string glyph, string title, string? sub) where T : ActionRow
    {
        // Markup is off, so titles containing & or < show as written instead of being parsed.
        row.SetUseMarkup(false);
        row.SetTitle(title);
        if (!string.IsNullOrEmpty(sub)) row.SetSubtitle(sub);
        row.AddPrefix(Icon(glyph));
        return row;
    }

    /// <summary>
    /// The suffix is centred vertically so taller widgets such as button stacks line up with the
    /// title.
    /// </summary>
    private static ActionRow Row(string glyph, string title, string? sub, GtkWidget? suffix)
    {
        var row = Titled(ActionRow.New(), glyph, title, sub);
        if (suffix is not null)
        {
            suffix.SetValign(Align.Center);
            row.AddSuffix(suffix);
        }
        return row;
    }

    /// <summary>
    /// The trailing icon marks an external target or an in-app one. Activation runs the action
    /// given by the caller.
    /// </summary>
    private static ActionRow Link(string glyph, string title, string? sub, bool external, System.Action run)
    {
        var row = Row(glyph, title, sub, Image.NewFromIconName(external ? "adw-external-link-symbolic" : "go-next-symbolic"));
        row.SetActivatable(true);
        row.OnActivated += (_, _) => run();
        return row;
    }

    /// <summary>
    /// The initial state is set before the handler is attached, so building the row does not fire
    /// changed.
    /// </summary>
    private static SwitchRow Switch(string glyph, string title, string? sub, bool on, System.Action<bool> changed)
    {
        var row = Titled(SwitchRow.New(), glyph, title, sub);
        row.SetActive(on);
        row.OnNotify += (_, e) => { if (e.Pspec.GetName() == "active") changed(row.GetActive()); };
        return row;
    }

    /// <summary>
    /// Any selected value below zero becomes 0. The selection is set before OnNotify is attached,
    /// so the initial value does not call picked.
    /// </summary>
    private static ComboRow Combo(string glyph, string title, string? sub, string[] items, int selected, System.Action<int> picked)
    {
        var row = Titled(ComboRow.New(), glyph, title, sub);
        row.SetModel(StringList.New(items));
        row.SetSelected((uint)Math.Max(0, selected));
        row.OnNotify += (_, e) =>
        {
            // Range-checked against the items.
            if (e.Pspec.GetName() == "selected" && row.GetSelected() < items.Length)
                picked((int)row.GetSelected());
        };
        return row;
    }
}
