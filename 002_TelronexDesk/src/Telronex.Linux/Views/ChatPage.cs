/*
 * Builds the desktop client's main dashboard on GTK and libadwaita: a left rail, a top bar and a
 * tab strip above a mode stack. The stack swaps between the chat body and panel pages that are
 * created on first use. The chat body is a sidebar plus a home/conversation column, with an
 * optional code column beside them. The constructor assembles the widgets synchronously, then
 * starts background loops (clock, direct messages, code status) and one-shot loads (greeting,
 * usage, dashboard, account menu) that fill labels in place when replies arrive. SetPanelMode
 * decides which child of the mode stack is visible and keeps the tabs, rail highlight and floating
 * button tooltip in step with it. Sending, cards, sections and voice all append rows to the shared
 * message list, use the current thread, and are guarded by one busy flag.
 */
using System.Globalization;
using Adw;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.I18n;
using Telronex.Core.Panel;
using Telronex.Core.Kits;
using Telronex.Core.Code;
using Task = System.Threading.Tasks.Task;
using Orientation = Gtk.Orientation;

namespace Telronex.Linux.Views;

/// <summary>
/// The TELRONEX panel: the dark dashboard carrying the rail, top bar, KPI tiles and AI home.
/// "New chat" lands on the blank home (avatar hero, suggestion chips); sending or opening a card
/// switches the main column to the conversation, with the shortcuts in the sidebar.
/// </summary>
internal sealed class ChatPage
{
    /// <summary>
    /// The conversation being shown. It is replaced by NewChat and OpenAsync, handed out with
    /// LangPicked, and read lazily by the voice panel.
    /// </summary>
    private ChatThread _thread;
    /// <summary>
    /// Chat API client shared by greeting, usage, dashboard, conversation, speech, charge and
    /// feedback calls.
    /// </summary>
    private readonly ChatService _chat = new(Services.Api);
    /// <summary>
    /// Assistant display name shown in the sidebar, hello line, placeholder and menu. It falls back
    /// to a fixed name when the session has none.
    /// </summary>
    private readonly string _ai;
    /// <summary>
    /// Absolute avatar address, resolved against the API base. Null means every avatar keeps the
    /// bundled default image. AvatarChanged updates it.
    /// </summary>
    private Uri? _aiAvatar;
    /// <summary>
    /// Attachments staged for the next send. StageAsync caps it at five entries, and SendAsync
    /// copies then empties it.
    /// </summary>
    private readonly List<Attachment> _pending = [];
    /// <summary>
    /// Weak references so AvatarChanged can repaint every avatar still alive without keeping
    /// removed message rows in memory.
    /// </summary>
    private readonly List<WeakReference<Gtk.Image>> _avatars = [];
    /// <summary>
    /// Root widget of the page. The direct-message section, help panel and voice panel draw their
    /// layers over it.
    /// </summary>
    private readonly Overlay _overlay = Overlay.New();
    private readonly DmSection _dmSection;
    private readonly HelpPanel _help;
    /// <summary>
    /// Sidebar host filled by the direct-message section. It sits under the shortcut rows in the
    /// same scroller.
    /// </summary>
    private readonly Box _dmHost = Box.New(Orientation.Vertical, 0);
    /// <summary>
    /// Holds "chat" plus children added on demand under page names, "ai", "dashboard" and
    /// "kitdash".
    /// </summary>
    private readonly Stack _modes = Stack.New();
    /// <summary>
    /// Floating button over the mode stack that flips between chat and the last panel page.
    /// </summary>
    private readonly Button _glow = Gtk.Button.New();
    /// <summary>
    /// Plain dashboard page, created only when the kit dashboard is not ready on a dashboard visit.
    /// </summary>
    private DashboardPage? _dashboard;

    public Widget Widget { get; }

    /// <summary>
    /// Interface language, read from the application on every access.
    /// </summary>
    private static Lang L => TelronexApp.Lang;
    /// <summary>
    /// Looks up the localized string for a key in the current language.
    /// </summary>
    private static string T(string key) => Strings.Get(L, key);

    private readonly KitService _kits = new(Services.Api);
    private KitDashboardView? _kitView;
    /// <summary>
    /// Kit load in flight or finished. KitDashboard starts a new one each time the previous has
    /// completed, so every visit refreshes the data for the next.
    /// </summary>
    private Task<(KitLayout, KitWords, KitState)?>? _kitLoad;
    /// <summary>
    /// The kit state object currently rendered. It is compared by reference to tell whether a
    /// finished load brought a new state.
    /// </summary>
    private KitState? _kitShown;
    /// <summary>
    /// Shortcut rows of the sidebar. BuildSide clears and rebuilds them whole.
    /// </summary>
    private readonly Box _side = Gtk.Box.New(Orientation.Vertical, 0);
    /// <summary>
    /// Home-screen KPI tiles, rebuilt by BuildTiles from each dashboard reply.
    /// </summary>
    private readonly Box _tiles = Gtk.Box.New(Orientation.Horizontal, 10);
    private readonly Label _heroText = Gtk.Label.New("");
    private readonly Label _clock = Gtk.Label.New("");
    private readonly Label _credits = Gtk.Label.New("");
    /// <summary>
    /// Account menu data from the last successful load. It stays null until one succeeds.
    /// </summary>
    private AccountMenuInfo? _menu;
    private AiProfilePage? _aiProfile;
    /// <summary>
    /// Whether the sidebar's extra page rows are expanded.
    /// </summary>
    private bool _moreOpen;
    private readonly Label _bellCount = Gtk.Label.New("");
    private readonly Label _interValue = Gtk.Label.New("");
    private readonly LevelBar _interBar = Gtk.LevelBar.New();
    /// <summary>
    /// Main column stack with the children "home" (hero, chips, tiles) and "conv" (the message
    /// list).
    /// </summary>
    private readonly Stack _stack = Gtk.Stack.New();
    private readonly Box _messages = Gtk.Box.New(Orientation.Vertical, 14);
    private readonly ScrolledWindow _convScroll = Gtk.ScrolledWindow.New();
    /// <summary>
    /// The composer lives in this slot while home is visible. ShowConversation and NewChat move it
    /// between the two slots.
    /// </summary>
    private readonly Clamp _homeComposerSlot = Clamp.New();
    private readonly Clamp _bottomComposerSlot = Clamp.New();
    private readonly Box _composer = Gtk.Box.New(Orientation.Vertical, 6);
    private readonly Box _pendingBox = Gtk.Box.New(Orientation.Vertical, 6);
    private readonly TextView _input = Gtk.TextView.New();
    private readonly Label _placeholder = Gtk.Label.New("");
    /// <summary>
    /// Rail buttons that point at in-app pages, paired with the page name MarkRail compares
    /// against.
    /// </summary>
    private readonly List<(Gtk.Button Button, string Page)> _railItems = [];
    private readonly Button _upgrade = Gtk.Button.New();
    private readonly Label _initial = Gtk.Label.New("");
    /// <summary>
    /// Tab buttons in the same order as TabPages, so an index from that array selects the matching
    /// tab.
    /// </summary>
    private readonly List<Button> _tabs = [];
    /// <summary>
    /// Panel pages created so far, keyed by page name. Each is built once and reopened on later
    /// visits.
    /// </summary>
    private readonly Dictionary<string, IPanelPage> _pages = [];
    /// <summary>
    /// Last panel page shown. SetPanelMode reuses it when called with no page, for example from the
    /// floating button.
    /// </summary>
    private string _panelPage = "dashboard";
    /// <summary>
    /// Last dashboard reply. BuildSide(null) reuses it so badges survive rebuilds triggered by
    /// toggles.
    /// </summary>
    private Dashboard? _dash;
    private ChatCards? _cards;
    private CardView? _cardView;
    /// <summary>
    /// Set while a send, card load or follow-up is running. SendAsync, ShowCardAsync and the reply
    /// pills refuse to start while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Player and button of the reply being read aloud. Both are null when nothing plays.
    /// </summary>
    private MediaFile? _voice;
    private Button? _voiceButton;
    private VoicePanel? _voicePanel;

    /// <summary>One layout: the sidebar + conversation row, with the code column inside it — no
    /// second pane for the chat to disappear behind.</summary>
    private readonly Box _codeBody;
    /// <summary>
    /// Code column, created on first use and appended to _codeBody.
    /// </summary>
    private CodeView? _code;
    /// <summary>
    /// Whether the code column is showing in place of the main column.
    /// </summary>
    private bool _codeOn;
    /// <summary>
    /// Whether the code history list under the code entry is expanded.
    /// </summary>
    private bool _codeHist;
    /// <summary>
    /// Set once the one-minute status timer exists, so repeated refreshes never add a second timer.
    /// </summary>
    private bool _codeTimer;
    /// <summary>
    /// Renders section cards in the conversation. It is created on the first section request.
    /// </summary>
    private PanelCardView? _secCards;
    /// <summary>
    /// Counts section requests, so a card that arrives after a newer request can be dropped.
    /// </summary>
    private int _secSeq;

    public ChatPage(ChatThread? thread = null)
    {
        // A thread passed in keeps the conversation, and its lines are replayed at the end of the
        // constructor.
        _thread = thread ?? new ChatThread(_chat, L);
        // Starts the kit load at once, so the first dashboard visit may find it already finished.
        _kitLoad = _kits.LoadAsync();
        var me = Services.Session.Me;
        _ai = string.IsNullOrWhiteSpace(me?.AiName) ? "TELRONEX" : me!.AiName!;
        // The avatar path from the session is relative and is resolved against the API base
        // address.
        if (!string.IsNullOrEmpty(me?.AiAvatarUrl)) _aiAvatar = new Uri(TelronexApi.BaseUri, me!.AiAvatarUrl);

        var root = Gtk.Box.New(Orientation.Horizontal, 0);
        root.AddCssClass("ory-page");
        root.Append(Rail());
        // Marks the home rail item, which represents the chat view.
        MarkRail("dashboard");

        var content = Gtk.Box.New(Orientation.Vertical, 0);
        content.SetHexpand(true);
        content.Append(TopBar(me));
        content.Append(Tabs());

        var body = Gtk.Box.New(Orientation.Horizontal, 0);
        body.SetVexpand(true);
        body.Append(SideBar());
        body.Append(Main());
        // Kept so the code column can later be appended to this same row beside the sidebar and
        // main column.
        _codeBody = body;
        _modes.AddNamed(body, "chat");
        _modes.SetVexpand(true);
        _modes.SetTransitionType(StackTransitionType.Crossfade);
        var main = Gtk.Overlay.New();
        main.SetChild(_modes);
        _glow.AddCssClass("ory-glow");
        _glow.SetHalign(Align.Center);
        _glow.SetValign(Align.End);
        _glow.SetTooltipText(T("cm.back"));
        // If chat is visible this opens the last panel page; otherwise it returns to chat.
        _glow.OnClicked += (_, _) => SetPanelMode(_modes.GetVisibleChildName() == "chat");
        main.AddOverlay(_glow);

        content.Append(main);

        root.Append(content);
        _overlay.SetChild(root);
        Widget = _overlay;
        // Both are created after the overlay has its child, because they add their own layers over
        // it.
        _dmSection = new DmSection(_dmHost, _overlay);
        _help = new HelpPanel(_overlay);

        // These tasks are not awaited: the constructor returns at once and each task updates its
        // widgets when its reply arrives.
        ClockAsync();
        LoadAsync();
        LoadMenuAsync();
        RefreshCodeAsync();
        DmRefreshAsync();

        // A restored thread skips the home screen and redraws its lines without costs or extra
        // images.
        if (!_thread.IsEmpty)
        {
            ShowConversation();
            foreach (var line in _thread.Lines)
            {
                if (line.FromOwner) AddOwner(line.Content, []);
                else AddBot(line.Content, null, null);
            }
        }
    }

    /// <summary>Shows the kit dashboard once its load has landed; a newer load replaces the view.</summary>
    private bool KitDashboard()
    {
        var shown = false;
        // Only a load that finished without error and returned a result counts. A pending, failed
        // or empty load yields false, and the caller shows the plain dashboard.
        if (_kitLoad is { IsCompletedSuccessfully: true } load && load.Result is { } result)
        {
            var (layout, words, state) = result;
            // A new state object from a newer load replaces the old view widget; the same object
            // means the current view is already up to date.
            if (!ReferenceEquals(state, _kitShown))
            {
                if (_kitView is not null) _modes.Remove(_kitView.Widget);
                _kitView = new KitDashboardView(_kits, layout, words, state, L,
                    AiSwitches.Of(new PanelService(Services.Api)));
                _modes.AddNamed(_kitView.Widget, "kitdash");
                _kitShown = state;
            }
            shown = true;
        }
        // Refreshes after every completed load, including the one just shown. The fresh data is
        // therefore used on the next visit, not this one. Example: first visit while loading
        // returns false; a later visit shows the kit and starts another load.
        if (_kitLoad is null || _kitLoad.IsCompleted) _kitLoad = _kits.LoadAsync();
        return shown;
    }

    private Widget Rail()
    {
        var rail = Box.New(Orientation.Vertical, 12);
        rail.AddCssClass("ory-rail");
        // Fixed rail width of 68 pixels with natural height.
        rail.SetSizeRequest(68, -1);

        var logo = Ui.Avatar(46);
        Ui.Margins(logo, 12, 0, 8, 0);
        rail.Append(logo);

        // An empty target means the chat home, a target starting with https opens in the browser,
        // and any other target names a panel page. The developer entry picks its language segment
        // from L, with Portuguese as the default.
        var items = new (string Glyph, string Tip, string Target)[]
        {
            ("\uF015", T("nav.dashboard"), ""),
            ("\uF83E", T("cm.n_activity"), "activity"),
            ("\uF590", T("cm.n_meetings"), "reunioes"),
            ("\uF09D", T("cm.n_billing"), "billing"),
            ("\uF013", T("cm.n_settings"), "account"),
            ("\uF590", T("cm.support"), "https://help.telronex.example"),
            ("\uF121", "Developer", $"https://developer.telronex.example/{(L == Lang.English ? "en" : L == Lang.Spanish ? "es" : "pt")}/keys"),
        };
        foreach (var (glyph, tip, target) in items)
        {
            var btn = Gtk.Button.New();
            btn.SetChild(Ui.Fa(glyph, 16));
            btn.AddCssClass("ory-rail-item");
            btn.SetTooltipText(tip);
            // Browser links are left out of the highlight list because they never become the page
            // in view.
            if (!target.StartsWith("https://", StringComparison.Ordinal))
                _railItems.Add((btn, target.Length == 0 ? "dashboard" : target));
            btn.OnClicked += (_, _) =>
            {
                // The home item returns to chat rather than to the panel dashboard.
                if (target.Length == 0) { SetPanelMode(false); return; }
                if (target.StartsWith("https://", StringComparison.Ordinal)) { Gtk.Functions.ShowUri(btn.GetRoot() as Gtk.Window, target, 0); return; }
                SetPanelMode(true, target);
            };
            btn.SetHalign(Align.Center);
            rail.Append(btn);
        }
        return rail;
    }

    /// <summary>Highlight exactly one rail item: the one for the page in view.</summary>
    private void MarkRail(string page)
    {
        foreach (var (btn, target) in _railItems)
        {
            if (target == page) btn.AddCssClass("active");
            else btn.RemoveCssClass("active");
        }
    }

    /// <summary>
    /// Top bar: the local time at the left, then the theme switch, mailbox, bell, language pill,
    /// upgrade button and the account block (monogram, credits, menu chevron).
    /// </summary>
    private Widget TopBar(Me? me)
    {
        var bar = Gtk.Box.New(Orientation.Horizontal, 10);
        bar.AddCssClass("ory-topbar");

        var scClock = Gtk.Box.New(Orientation.Horizontal, 8);
        var clockIcon = Ui.Fa("\uF017", 14, true);
        clockIcon.AddCssClass("ory-accent");
        scClock.Append(clockIcon);
        // Uses the country from the user's format settings, then the operating system region. With
        // neither, the label text is empty.
        var country = AiProfileService.CountryName(me?.Formats?.Country, L)
            ?? AiProfileService.CountryName(RegionInfo.CurrentRegion.TwoLetterISORegionName, L);
        var clockLabel = Gtk.Label.New(country is null ? "" : T("top.localTime") + " " + country);
        clockLabel.AddCssClass("ory-clock-label");
        scClock.Append(clockLabel);
        _clock.AddCssClass("ory-clock");
        scClock.Append(_clock);
        scClock.SetHexpand(true);
        scClock.SetValign(Align.Center);
        bar.Append(scClock);

        var sun = RoundButton("\uF185", regular: true);
        sun.AddCssClass("ory-sun");
        sun.SetTooltipText(T("top.theme"));
        // Flips from the scheme currently in effect and saves the choice, so the preference
        // outlives the session.
        sun.OnClicked += (_, _) =>
        {
            var sm = Adw.StyleManager.GetDefault()!;
            var dark = sm.Dark;
            sm.SetColorScheme(dark ? ColorScheme.ForceLight : ColorScheme.ForceDark);
            Services.Prefs.Theme = dark ? "light" : "dark";
            Services.Prefs.Save();
        };
        bar.Append(sun);

        var mail = RoundButton("\uF0E0", true);
        mail.SetTooltipText(T("top.mailbox"));
        mail.OnClicked += (_, _) => SetPanelMode(true, "mailbox");
        bar.Append(mail);

        var bellHost = Gtk.Overlay.New();
        var bell = RoundButton("\uF0F3", true);
        bell.SetTooltipText(T("top.notifs"));
        bell.OnClicked += (_, _) => BellAsync(bell);
        bellHost.SetChild(bell);
        _bellCount.AddCssClass("ory-bell-badge");
        _bellCount.SetHalign(Align.End);
        _bellCount.SetValign(Align.Start);
        _bellCount.SetVisible(false);
        bellHost.AddOverlay(_bellCount);
        // Counts above 99 read "99+", and the badge hides at zero or below.
        void Unread(int n)
        {
            _bellCount.SetText(n > 99 ? "99+" : n.ToString(CultureInfo.InvariantCulture));
            _bellCount.SetVisible(n > 0);
        }
        TelronexApp.UnreadChanged += Unread;
        // Unsubscribes when the badge leaves the screen, so the application-wide event stops
        // holding this page's handler.
        _bellCount.OnUnrealize += (_, _) => TelronexApp.UnreadChanged -= Unread;
        bar.Append(bellHost);

        var langBox = Gtk.Box.New(Orientation.Horizontal, 7);
        langBox.Append(Ui.Fa("\uF0AC", 13));
        // Brazilian Portuguese shows "BR"; the other languages show their upper-cased language
        // code.
        langBox.Append(Gtk.Label.New(L == Lang.PortugueseBrasil ? "BR" : Strings.Code(L).ToUpperInvariant()));
        langBox.Append(Ui.Fa("\uF078", 10));
        var lang = Gtk.Button.New();
        lang.SetChild(langBox);
        lang.AddCssClass("ory-pill");
        lang.AddCssClass("ory-pill-btn");
        lang.SetTooltipText(T("top.lang"));
        lang.SetValign(Align.Center);
        lang.OnClicked += (_, _) => LangMenu(lang);
        bar.Append(lang);

        _upgrade.SetLabel(T("top.upgrade"));
        _upgrade.AddCssClass("ory-upgrade");
        _upgrade.SetValign(Align.Center);
        // Opens billing with a path that targets the plans section.
        _upgrade.OnClicked += (_, _) => SetPanelMode(true, "billing", "/billing#plans");
        bar.Append(_upgrade);

        var account = Gtk.Box.New(Orientation.Horizontal, 2);
        account.AddCssClass("ory-account");

        // Provisional initial from the session, replaced by LoadMenuAsync once the account menu
        // loads.
        _initial.SetText((me?.RealName ?? me?.FullName ?? me?.Email ?? "?").Substring(0, 1).ToUpperInvariant());
        _initial.AddCssClass("ory-initial");
        var accountGear = Gtk.Button.New();
        accountGear.SetChild(_initial);
        accountGear.AddCssClass("ory-account-part");
        accountGear.SetTooltipText(T("top.account"));
        accountGear.OnClicked += (_, _) => SetPanelMode(true, "account");
        account.Append(accountGear);

        var credits = Gtk.Box.New(Orientation.Horizontal, 8);
        var bolt = Ui.Fa("\uF0E7", 14);
        bolt.AddCssClass("ory-bolt");
        credits.Append(bolt);
        _credits.AddCssClass("ory-credits");
        credits.Append(_credits);
        var creditsButton = Gtk.Button.New();
        creditsButton.SetChild(credits);
        creditsButton.AddCssClass("ory-account-part");
        creditsButton.SetTooltipText(T("top.billing"));
        creditsButton.OnClicked += (_, _) => SetPanelMode(true, "billing");
        account.Append(creditsButton);

        var chevron = Gtk.Button.New();
        chevron.SetChild(Ui.Fa("\uF078", 11));
        chevron.AddCssClass("ory-account-part");
        chevron.SetTooltipText(T("cm.menu"));
        chevron.OnClicked += (_, _) => AccountMenuAsync(chevron);
        account.Append(chevron);
        account.SetValign(Align.Center);
        bar.Append(account);

        return bar;
    }

    /// <summary>
    /// Raised with the chosen language and the current thread, so the receiver can rebuild the page
    /// without losing the conversation.
    /// </summary>
    public event Action<Lang, ChatThread>? LangPicked;
    /// <summary>
    /// Raised from the account menu and forwarded from the account page.
    /// </summary>
    public event Action? SignOutRequested;

    private void LangMenu(Widget anchor)
    {
        var col = Gtk.Box.New(Orientation.Vertical, 2);
        var pop = Gtk.Popover.New();
        foreach (var (lang, name) in Languages)
        {
            // The current language is marked with a check.
            var btn = Gtk.Button.NewWithLabel(name + (lang == L ? " ✓" : ""));
            btn.AddCssClass("flat");
            var l = lang;
            btn.OnClicked += (_, _) =>
            {
                pop.Popdown();
                // Picking the language already in use only closes the menu.
                if (l != L) LangPicked?.Invoke(l, _thread);
            };
            col.Append(btn);
        }
        pop.SetChild(col);
        pop.SetParent(anchor);
        // A new popover is built on each open. After closing, it is detached from the anchor on an
        // idle callback at default idle priority, once close handling is done; returning false
        // runs that callback once.
        pop.OnClosed += (_, _) => GLib.Functions.IdleAdd(200, () => { pop.Unparent(); return false; });
        pop.Popup();
    }

    private async Task LoadMenuAsync()
    {
        try
        {
            var info = await AccountMenu.LoadAsync(Services.Api, Services.Session.Me);
            _menu = info;
            // Hides the upgrade button when the account has no upgrade to offer.
            _upgrade.SetVisible(_menu.Upgrade);
            _initial.SetText(_menu.Name.Substring(0, 1).ToUpperInvariant());
        }
        catch (ApiException e) { Console.Error.WriteLine("account menu: " + e.Message); }
    }

    /// <summary>
    /// The account menu: owner header (monogram · name · plan), the AI header (avatar · name · ID),
    /// the credits line with "get more", Usage, Team, Settings, Help and Log out.
    /// </summary>
    private async Task AccountMenuAsync(Widget anchor)
    {
        // The first open waits for the menu data. Later opens show the cached data and refresh it
        // in the background for next time.
        if (_menu is null) await LoadMenuAsync();
        else _ = LoadMenuAsync();
        // Still null if the load failed, so every field below has a fallback.
        var info = _menu;
        var col = Gtk.Box.New(Orientation.Vertical, 2);
        col.SetSizeRequest(290, -1);
        var pop = Gtk.Popover.New();

        // Builds one menu row. A click closes the popover before running its action.
        Gtk.Button AccountMenuRowChat(Widget left, Widget middle, bool chevron, Action click)
        {
            var line = Gtk.Box.New(Orientation.Horizontal, 10);
            line.Append(left);
            middle.SetHexpand(true);
            line.Append(middle);
            if (chevron) line.Append(Ui.Fa("\uF054", 10));
            var btn = Gtk.Button.New();
            btn.SetChild(line);
            btn.AddCssClass("flat");
            btn.AddCssClass("ory-menu-row");
            btn.OnClicked += (_, _) => { pop.Popdown(); click(); };
            return btn;
        }

        Gtk.Button AccountMenuRow(string glyph, string text, Action click, bool regular = false) =>
            AccountMenuRowChat(Ui.Fa(glyph, 13, regular), Ui.Label(text, "ory-menu-text"), false, click);

        // The name falls back to the session email, then to empty text, which gives the "?"
        // monogram.
        var name = info?.Name ?? Services.Session.Me?.Email ?? "";
        var monogram = Gtk.Label.New(name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?");
        monogram.AddCssClass("ory-initial");
        var owner = Gtk.Box.New(Orientation.Vertical, 0);
        owner.Append(Ui.Label(name, "ory-ai-vname"));
        owner.Append(Ui.Label(info?.Plan ?? "", "ory-small"));
        col.Append(AccountMenuRowChat(monogram, owner, true, () => SetPanelMode(true, "account")));

        var avatar = Ui.Avatar(34);
        LoadAvatar(avatar);
        var aiBox = Gtk.Box.New(Orientation.Vertical, 0);
        aiBox.Append(Ui.Label(T("nav.ai"), "ory-small"));
        // The assistant ID, when present, is appended after a separator.
        var aiName = Ui.Label((info?.AiName ?? _ai)
            + (string.IsNullOrEmpty(info?.OryId) ? "" : "  ·  " + info!.OryId), "ory-ai-vname");
        aiName.SetEllipsize(Pango.EllipsizeMode.End);
        aiName.SetMaxWidthChars(28);
        aiBox.Append(aiName);
        col.Append(AccountMenuRowChat(avatar, aiBox, true, () => SetPanelMode(true, "ai")));

        var credits = Gtk.Box.New(Orientation.Horizontal, 6);
        credits.AddCssClass("ory-menu-credits");
        var bolt = Ui.Fa("\uF0E7", 12);
        bolt.AddCssClass("ory-bolt");
        credits.Append(bolt);
        // Culture used to group the credit count; for example en-GB formats 12345 as "12,345".
        var culture = L switch
        {
            Lang.Portuguese => "pt-PT",
            Lang.PortugueseBrasil => "pt-BR",
            Lang.Spanish => "es-ES",
            _ => "en-GB",
        };
        credits.Append(Ui.Label((info?.Credits ?? 0).ToString("N0", CultureInfo.GetCultureInfo(culture)), "ory-ai-vname"));
        // A missing or unknown period is shown as per month.
        var period = Ui.Label(T(info?.Period switch
        {
            "weekly" => "top.perWeek",
            "daily" => "top.perDay",
            _ => "top.perMonth",
        }), "ory-small");
        period.SetHexpand(true);
        credits.Append(period);
        var more = Gtk.Button.NewWithLabel(T("top.getmore"));
        more.AddCssClass("ory-cm-link");
        more.OnClicked += (_, _) =>
        {
            pop.Popdown();
            SetPanelMode(true, "billing", "/billing#plans");
        };
        credits.Append(more);
        col.Append(credits);

        col.Append(AccountMenuRow("\uE0E3", T("top.usage"), () => SetPanelMode(true, "billing")));
        // The team row appears only when the account reports a team.
        if (info?.Team == true)
            col.Append(AccountMenuRow("\uF500", T("top.team"), () => SetPanelMode(true, "account", "/account#team")));
        col.Append(AccountMenuRow("\uF013", T("top.setting"), () => SetPanelMode(true, "account")));
        // Opens help in the browser, using a language path that matches the interface language.
        col.Append(AccountMenuRow("\uF059", T("top.help"), () =>
            Gtk.Functions.ShowUri(anchor.GetRoot() as Gtk.Window,
                "https://help.telronex.example/" + (L == Lang.PortugueseBrasil ? "pt?lang=br" : Strings.Code(L)), 0), true));
        col.Append(Ui.Line());
        // Log out is passed to the owner of this page through SignOutRequested.
        col.Append(AccountMenuRow("\uF2F5", T("top.logout"), () => SignOutRequested?.Invoke()));

        pop.SetChild(col);
        pop.SetParent(anchor);
        pop.OnClosed += (_, _) => GLib.Functions.IdleAdd(200, () => { pop.Unparent(); return false; });
        pop.Popup();
    }

    /// <summary>The notification list: up to the 20 newest, each with when it was posted.</summary>
    private static async Task BellAsync(Widget anchor)
    {
        // Fetches the list before opening, so the popover appears only after the reply or error.
        var list = Gtk.Box.New(Orientation.Vertical, 2);
        Ui.Margins(list, 8, 8, 8, 8);
        list.SetSizeRequest(360, -1);
        list.Append(Ui.Label(T("top.notifs"), "ory-dash-title"));
        try
        {
            var summary = await new PanelService(Services.Api).NotificationsAsync();
            // Sorts by timestamp, newest first, and keeps 20 items.
            foreach (var item in summary.Items.OrderByDescending(i => i.Ts).Take(20))
            {
                var row = Gtk.Box.New(Orientation.Vertical, 2);
                Ui.Margins(row, 8, 0, 8, 0);
                row.Append(Ui.Label(item.Title ?? "", "ory-ai-vname", true));
                if (!string.IsNullOrWhiteSpace(item.Body))
                {
                    var body = Ui.Label(item.Body, "ory-ai-hint", true);
                    body.SetLines(3);
                    body.SetEllipsize(Pango.EllipsizeMode.End);
                    row.Append(body);
                }
                // Timestamps are Unix seconds, converted to local time for display.
                var when = DateTimeOffset.FromUnixTimeSeconds(item.Ts).ToLocalTime();
                row.Append(Ui.Label(when.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture), "ory-tiny"));
                list.Append(row);
            }
            // The empty message appears only when the server sent no items.
            if (summary.Items.Count == 0) list.Append(Ui.Label(T("top.notifsNone"), "ory-ai-hint"));
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("bell: " + e.Message);
            // A failed fetch still opens the popover, with a no-network line.
            list.Append(Ui.Label(T("chat.noNet"), "ory-error"));
        }
        var scroll = Gtk.ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetMaxContentHeight(460);
        scroll.SetPropagateNaturalHeight(true);
        scroll.SetChild(list);
        var pop = Gtk.Popover.New();
        pop.SetChild(scroll);
        pop.SetParent(anchor);
        pop.Popup();
    }

    private static Button RoundButton(string glyph, bool regular = false)
    {
        var btn = Gtk.Button.New();
        btn.SetChild(Ui.Fa(glyph, 15, regular));
        btn.AddCssClass("ory-round");
        btn.SetValign(Align.Center);
        return btn;
    }

    private Widget Tabs()
    {
        var strip = Gtk.Box.New(Orientation.Horizontal, 0);
        // Gives every tab the same width.
        strip.SetHomogeneous(true);
        strip.AddCssClass("ory-tabs");
        var tabs = new (string Glyph, string Key, bool Regular, string Page)[]
        {
            ("\uF015", "nav.dashboard", false, "dashboard"),
            ("\uF83E", "nav.activity", false, "activity"),
            ("\uF007", "nav.ai", true, "ai"),
            ("\uF2DB", "nav.brain", false, "brain"),
            ("\uF1E6", "nav.connectors", false, "integrations"),
            ("\uE2CA", "nav.kits", false, "kits"),
        };
        foreach (var (glyph, key, regular, page) in tabs)
        {
            var inner = Gtk.Box.New(Orientation.Horizontal, 7);
            inner.SetHalign(Align.Center);
            inner.Append(Ui.Fa(glyph, 13, regular));
            inner.Append(Gtk.Label.New(T(key)));
            var tab = Gtk.Button.New();
            tab.SetChild(inner);
            tab.AddCssClass("ory-tab");
            tab.OnClicked += (_, _) =>
            {
                // Clicking the dashboard tab while chat is showing does nothing, because chat
                // already counts as that tab. Every other click opens the tab's panel page.
                if (page != "dashboard" || _modes.GetVisibleChildName() != "chat")
                    SetPanelMode(true, page);
            };
            strip.Append(tab);
            _tabs.Add(tab);
        }
        // Starts with the first tab marked, matching the chat view.
        MarkTab(0);
        return strip;
    }

    private void MarkTab(int active)
    {
        // An index of -1, which SetPanelMode passes for pages without a tab, clears every tab.
        for (var i = 0; i < _tabs.Count; i++)
        {
            if (i == active) _tabs[i].AddCssClass("active");
            else _tabs[i].RemoveCssClass("active");
        }
    }

    private Widget SideBar()
    {
        var side = Gtk.Box.New(Orientation.Vertical, 10);
        side.AddCssClass("ory-sidebar");
        // Fixed sidebar width of 272 pixels that never expands.
        side.SetSizeRequest(272, -1);
        side.SetHexpand(false);

        var head = Gtk.Box.New(Orientation.Horizontal, 10);
        Ui.Margins(head, 0, 0, 4, 7);
        var avatar = Ui.Avatar(40);
        avatar.AddCssClass("ory-side-av");
        avatar.SetValign(Align.Center);
        LoadAvatar(avatar);
        // Tapping the sidebar avatar opens the voice panel.
        TapToTalk(avatar);
        head.Append(avatar);
        var who = Gtk.Box.New(Orientation.Vertical, 1);
        who.SetValign(Align.Center);
        who.Append(Ui.Label(_ai, "ory-ai-name"));
        var status = Gtk.Box.New(Orientation.Horizontal, 6);
        var online = Gtk.Box.New(Orientation.Horizontal, 0);
        online.AddCssClass("ory-online");
        online.SetValign(Align.Center);
        status.Append(online);
        status.Append(Ui.Label(T("cm.roleF"), "ory-small"));
        who.Append(status);
        head.Append(who);
        side.Append(head);

        var newChat = Gtk.Button.New();
        newChat.AddCssClass("ory-newchat");
        var newBox = Gtk.Box.New(Orientation.Horizontal, 10);
        var pen = Ui.Fa("\uF044", 14);
        pen.AddCssClass("ory-accent");
        newBox.Append(pen);
        newBox.Append(Gtk.Label.New(T("cm.newChat")));
        newChat.SetChild(newBox);
        newChat.OnClicked += (_, _) => NewChat();
        side.Append(newChat);

        var scroll = Gtk.ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetVexpand(true);
        var items = Gtk.Box.New(Orientation.Vertical, 0);
        // The shortcut rows and the direct-message section scroll together.
        items.Append(_side);
        _dmHost.AddCssClass("ory-dm-sec");
        items.Append(_dmHost);
        scroll.SetChild(items);
        side.Append(scroll);
        // First build without a dashboard, so no row shows a badge until LoadAsync returns.
        BuildSide(null);

        var foot = Gtk.Box.New(Orientation.Vertical, 8);
        foot.AddCssClass("ory-sidefoot");
        var interRow = Gtk.Box.New(Orientation.Horizontal, 0);
        var interLabel = Ui.Label(T("cm.inter"), "ory-small");
        interLabel.SetHexpand(true);
        interRow.Append(interLabel);
        _interValue.AddCssClass("ory-inter-value");
        interRow.Append(_interValue);
        foot.Append(interRow);
        // The bar runs from 0 to 1 to match the ratio ShowUsage computes.
        _interBar.SetMinValue(0);
        _interBar.SetMaxValue(1);
        _interBar.AddCssClass("ory-interbar");
        foot.Append(_interBar);
        var backBox = Gtk.Box.New(Orientation.Horizontal, 10);
        backBox.Append(Ui.Fa("\uF0DB", 13.5));
        backBox.Append(Ui.Label(T("cm.back"), "ory-side-text"));
        var back = Gtk.Button.New();
        back.SetChild(backBox);
        back.AddCssClass("ory-side-item");
        back.SetMarginTop(8);
        // Opens the panel dashboard, unlike the rail's home item, which stays in chat.
        back.OnClicked += (_, _) => SetPanelMode(true, "dashboard");
        foot.Append(back);
        side.Append(foot);
        return side;
    }

    private Widget Main()
    {
        var col = Gtk.Box.New(Orientation.Vertical, 0);
        col.SetHexpand(true);
        Ui.Margins(col, 12, 16, 16, 16);

        var head = Gtk.Box.New(Orientation.Horizontal, 0);
        var history = Gtk.Button.New();
        history.SetChild(Ui.Fa("\uF1DA", 16));
        history.AddCssClass("flat");
        history.AddCssClass("ory-muted-icon");
        history.SetMarginStart(55);
        history.OnClicked += (_, _) => HistoryAsync(history);
        head.Append(history);
        var shield = Gtk.Button.New();
        shield.SetChild(Ui.Icon("shield.svg", 18));
        shield.AddCssClass("flat");
        shield.SetMarginStart(14);
        shield.SetTooltipText(T("dp.title"));
        // Toggles the help panel on its data-protection section.
        shield.OnClicked += (_, _) => _help.Toggle("data-protection");
        head.Append(shield);
        var spacer = Gtk.Box.New(Orientation.Horizontal, 0);
        spacer.SetHexpand(true);
        head.Append(spacer);
        var edit = Gtk.Button.New();
        edit.AddCssClass("ory-paneledit");
        var editBox = Gtk.Box.New(Orientation.Horizontal, 7);
        editBox.Append(Ui.Fa("\uF044", 13, true));
        editBox.Append(Gtk.Label.New(T("cm.panelEdit")));
        edit.SetChild(editBox);
        edit.OnClicked += (_, _) => SetPanelMode(true, "dashboard");
        head.Append(edit);
        col.Append(head);

        // Built first so the composer exists when it is put into the home slot below.
        BuildComposer();

        var home = Gtk.Box.New(Orientation.Vertical, 0);
        home.SetMarginTop(16);
        var ring = Gtk.Box.New(Orientation.Vertical, 0);
        ring.AddCssClass("ory-hero-ring");
        ring.SetSizeRequest(90, 90);
        var hero = Gtk.Overlay.New();
        hero.SetChild(ring);
        var heroImage = Ui.Avatar(82);
        heroImage.AddCssClass("ory-hero-img");
        heroImage.SetHalign(Align.Center);
        heroImage.SetValign(Align.Center);
        LoadAvatar(heroImage);
        TapToTalk(heroImage);
        hero.AddOverlay(heroImage);
        var onlineBig = Gtk.Box.New(Orientation.Horizontal, 0);
        onlineBig.AddCssClass("ory-online-big");
        onlineBig.SetHalign(Align.End);
        onlineBig.SetValign(Align.End);
        Ui.Margins(onlineBig, 0, 5, 7, 0);
        hero.AddOverlay(onlineBig);
        hero.AddCssClass("ory-hero-av");
        hero.SetHalign(Align.Center);
        home.Append(hero);
        // The localized hello text takes the assistant name as its format argument.
        var hello = Ui.Label(string.Format(T("chat.hello"), _ai), "ory-title");
        hello.SetHalign(Align.Center);
        Ui.Margins(hello, 14, 0, 8, 0);
        home.Append(hello);
        _heroText.AddCssClass("ory-hero-text");
        // Links in the greeting can be opened.
        Ui.OpenLinks(_heroText);
        _heroText.SetWrap(true);
        _heroText.SetJustify(Justification.Center);
        _heroText.SetMaxWidthChars(80);
        _heroText.SetMarginBottom(20);
        home.Append(_heroText);
        _homeComposerSlot.SetMaximumSize(728);
        // The composer starts here and moves to the bottom slot once the conversation shows.
        _homeComposerSlot.SetChild(_composer);
        home.Append(_homeComposerSlot);
        home.Append(Chips());
        _tiles.SetHomogeneous(true);
        home.Append(_tiles);
        var homeClamp = Adw.Clamp.New();
        homeClamp.SetMaximumSize(728);
        homeClamp.SetChild(home);
        var homeScroll = Gtk.ScrolledWindow.New();
        homeScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        homeScroll.SetChild(homeClamp);
        _stack.AddNamed(homeScroll, "home");

        Ui.Margins(_messages, 20, 0, 20, 0);
        var convClamp = Adw.Clamp.New();
        convClamp.SetMaximumSize(728);
        convClamp.SetChild(_messages);
        _convScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _convScroll.SetChild(convClamp);
        // The conversation scroller is kept in a field so ScrollToEnd can move its adjustment.
        _stack.AddNamed(_convScroll, "conv");
        _stack.SetVexpand(true);
        col.Append(_stack);
        _bottomComposerSlot.SetMaximumSize(728);
        // Stays empty until ShowConversation moves the composer here.
        col.Append(_bottomComposerSlot);
        return col;
    }

    private void BuildComposer()
    {
        _composer.AddCssClass("ory-composer");
        // Hidden until StageAsync adds a file card.
        _pendingBox.SetVisible(false);
        _composer.Append(_pendingBox);
        _input.SetWrapMode(Gtk.WrapMode.WordChar);
        _input.SetSizeRequest(-1, 44);
        _input.AddCssClass("ory-input");
        var field = Gtk.Overlay.New();
        field.SetChild(_input);
        // Any "{ai}" token in the placeholder text is replaced with the assistant name.
        _placeholder.SetText(T("").Replace("{ai}", _ai));
        _placeholder.AddCssClass("ory-placeholder");
        _placeholder.SetHalign(Align.Start);
        _placeholder.SetValign(Align.Start);
        _placeholder.SetCanTarget(false);
        field.AddOverlay(_placeholder);
        // The placeholder shows only while the buffer is empty. Because it is not a click target,
        // clicks reach the text view beneath it.
        _input.GetBuffer().OnChanged += (_, _) =>
            _placeholder.SetVisible(_input.GetBuffer().GetCharCount() == 0);
        var keys = Gtk.EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            // Return or keypad Enter sends; Shift+Enter makes a new line.
            if ((e.Keyval == 65293u || e.Keyval == 65421u) && (e.State & Gdk.ModifierType.ShiftMask) == 0)
            {
                SendAsync();
                // Returning true consumes the key so the text view inserts no newline. Shift+Enter
                // and every other key return false and are handled normally.
                return true;
            }
            return false;
        };
        _input.AddController(keys);
        _composer.Append(field);

        var row = Gtk.Box.New(Orientation.Horizontal, 8);
        var attach = Gtk.Button.New();
        attach.SetChild(Ui.Fa("\uF067", 16));
        attach.AddCssClass("ory-composer-icon");
        attach.SetTooltipText(T("cm.attach"));
        // The attach, talk and send handlers start their tasks without waiting for them.
        attach.OnClicked += (_, _) => AttachAsync();
        row.Append(attach);
        var gap = Gtk.Box.New(Orientation.Horizontal, 0);
        gap.SetHexpand(true);
        row.Append(gap);
        var talk = Gtk.Button.New();
        talk.SetChild(Ui.Fa("\uF130", 16));
        talk.AddCssClass("ory-composer-icon");
        talk.SetTooltipText(T("cm.talk"));
        talk.OnClicked += (_, _) => StartVoice();
        row.Append(talk);
        var send = Gtk.Button.New();
        send.SetChild(Ui.Fa("\uF1D8", 16));
        send.AddCssClass("ory-send");
        send.SetTooltipText(T("cm.send"));
        send.OnClicked += (_, _) => SendAsync();
        row.Append(send);
        _composer.Append(row);
    }

    private Widget Chips()
    {
        var chips = Wrap.New();
        chips.SetChildSpacing(10);
        chips.SetLineSpacing(10);
        // Centres each line of chips.
        chips.SetAlign(0.5f);
        Ui.Margins((Gtk.Widget)chips, 22, 0, 22, 0);
        foreach (var (key, glyph) in new (string Key, string Glyph)[]
        {
            ("talk", "\uF075"), ("create", "\uF304"), ("analyse", "\uE473"),
            ("automate", "\uF2F1"), ("search", "\uF002"), ("plan", "\uF073"),
        })
        {
            var inner = Gtk.Box.New(Orientation.Horizontal, 8);
            var icon = Ui.Fa(glyph, 13.5);
            icon.AddCssClass("ory-accent");
            inner.Append(icon);
            inner.Append(Gtk.Label.New(T("chip." + key)));
            var chip = Gtk.Button.New();
            chip.SetChild(inner);
            chip.AddCssClass("ory-chip-pill");
            // The prompt text is looked up once, when the chip is built.
            var ask = T("chip." + key + ".ask");
            chip.OnClicked += (_, _) =>
            {
                // The chip's prompt is only shown as an assistant line. Nothing is sent to the
                // server or recorded in the thread, and focus moves to the input for the reply.
                ShowConversation();
                AddBot(ask, null, null);
                _input.GrabFocus();
            };
            chips.Append(chip);
        }
        return (Gtk.Widget)chips;
    }

    private async Task ClockAsync()
    {
        do
        {
            // Checks for the window after each one-second wait, so the loop stops once the page is
            // no longer attached to one.
            _clock.SetText(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
            await Task.Delay(1000);
        } while (Widget.GetRoot() is not null);
    }

    private void AvatarChanged(Uri? photo)
    {
        _aiAvatar = photo;
        foreach (var weak in _avatars)
        {
            // Avatars already collected are skipped.
            if (!weak.TryGetTarget(out var image)) continue;
            // A null photo restores the bundled image; otherwise the photo is loaded into each
            // image.
            if (photo is null) image.SetFromFile(Ui.Asset("avatar.png"));
            else Ui.LoadAsync(photo, image.SetFromPaintable);
        }
        // A closed voice panel is dropped so the next StartVoice creates one with the new avatar.
        if (_voicePanel is { Open: false }) _voicePanel = null;
    }

    private void OpenPage(string page, string? path)
    {
        // Every other page opens as a section card when possible and falls back to the panel.
        if (page != "chat")
        {
            if (!TrySection(page, path)) SetPanelMode(true, page, path);
            return;
        }
        SetPanelMode(false);
        if (string.IsNullOrWhiteSpace(path)) return;
        // For "chat", the path text is sent as a message.
        _input.GetBuffer().SetText(path, -1);
        SendAsync();
    }

    private void SetPanelMode(bool panel, string? page = null, string? path = null)
    {
        var kit = false;
        if (panel)
        {
            // The code column is closed whenever a panel page is shown.
            CloseCode();
            // A null page keeps the last panel page.
            _panelPage = page ?? _panelPage;
            if (_panelPage == "ai")
            {
                // The AI profile page is created once and wired for avatar changes and page
                // requests.
                if (_aiProfile is null)
                {
                    _aiProfile = new AiProfilePage();
                    _aiProfile.AvatarChanged += AvatarChanged;
                    _aiProfile.OpenPage += OpenPage;
                    _modes.AddNamed(_aiProfile.Widget, "ai");
                }
            }
            else if (Pages.Keys.Contains(_panelPage))
            {
                // Known pages are built by the factory on first visit. Every visit calls Open with
                // the path, so a deep path like the billing plans section is honoured each time.
                if (!_pages.TryGetValue(_panelPage, out var p))
                {
                    _pages[_panelPage] = p = Pages.Create(_panelPage, OpenPage);
                    // The account page's sign-out is forwarded through this page's own event.
                    if (p is AccountPage accountPage)
                        accountPage.SignOutRequested += () => SignOutRequested?.Invoke();
                    _modes.AddNamed(p.Widget, _panelPage);
                }
                p.Open(path);
            }
            else
            {
                // Any page not handled above, including names no page knows, ends on the
                // dashboard, either the kit view or the plain page.
                _panelPage = "dashboard";
                kit = KitDashboard();
                // The plain dashboard is built only if the kit view could not be shown.
                if (!kit && _dashboard is null)
                {
                    _dashboard = new DashboardPage();
                    _modes.AddNamed(_dashboard.Widget, "dashboard");
                }
            }
        }
        // Example: SetPanelMode(true, "billing") shows "billing"; it has no tab, so IndexOf gives
        // -1 and no tab is marked, while the billing rail item lights up.
        _modes.SetVisibleChildName(panel ? kit ? "kitdash" : _panelPage : "chat");
        MarkTab(panel ? Array.IndexOf(TabPages, _panelPage) : 0);
        MarkRail(panel ? _panelPage : "dashboard");
        // The floating button's tooltip names where a click would go next.
        _glow.SetTooltipText(T(panel ? "cm.bar" : "cm.back"));
    }

    private async Task DmRefreshAsync()
    {
        do
        {
            // The first load runs at once. After that it repeats every 30 seconds while the page
            // is attached to a window.
            await _dmSection.LoadAsync();
            await Task.Delay(30_000);
        } while (Widget.GetRoot() is not null);
    }

    private async Task LoadAsync()
    {
        // Three separate tries run one after another, so a failure in one still lets the others
        // fill their widgets.
        try
        {
            var greeting = await _chat.GreetingAsync(L, "/dashboard");
            _heroText.SetMarkup(Ui.Markdown(greeting.Text ?? ""));
        }
        catch (ApiException e) { Console.Error.WriteLine("greeting: " + e.Message); }
        try
        {
            var usage = await _chat.UsageAsync();
            ShowUsage(usage);
        }
        catch (ApiException e) { Console.Error.WriteLine("usage: " + e.Message); }
        try
        {
            var dash = await _chat.DashboardAsync();
            BuildSide(dash);
            BuildTiles(dash);
        }
        catch (ApiException e) { Console.Error.WriteLine("dashboard: " + e.Message); }
    }

    private void ShowUsage(Usage u)
    {
        // Example: Used 30 and Limit 120 give "30 / 120" and a bar at 0.25. Usage above the limit
        // fills the bar to 1, and a limit of zero leaves it empty.
        _interValue.SetText($"{u.Used} / {u.Limit}");
        _interBar.SetValue(u.Limit > 0 ? Math.Min(1d, (double)u.Used / u.Limit) : 0d);
        _credits.SetText(u.Remaining.ToString(CultureInfo.InvariantCulture));
    }

    private void BuildSide(Dashboard? d)
    {
        // A null argument keeps the last dashboard, so toggles can rebuild the list without losing
        // badges.
        _dash = d ?? _dash;
        d = _dash;
        while (_side.GetFirstChild() is { } child) _side.Remove(child);
        var kpi = d?.Kpi;
        var counts = d?.Counts;
        // The search row passes its own button as the popover anchor.
        _side.Append(SideRow("\uF002", T("cm.search"), null, false, false, b => SearchAsync(b)));
        // The code entry, when enabled, comes right after search.
        AddCodeEntry();
        _side.Append(SideRow("\uF185", T("cm.today"), null, false, false, _ => ShowCardAsync("today")));
        _side.Append(SideRow("\uF073", T("cm.agenda"), counts?.Agenda, false, false, _ => ShowCardAsync("agenda")));
        // The open-task badge turns to the alert style when any task is overdue.
        _side.Append(SideRow("\uF0AE", T("cm.tasks"), kpi?.TasksOpen, (kpi?.TasksOverdue ?? 0) > 0, false, _ => ShowCardAsync("tasks")));
        _side.Append(SideRow("\uF544", T("cm.automations"), counts?.Automations, false, false, _ => ShowCardAsync("automations")));
        _side.Append(SideRow("\uF234", T("cm.leads"), kpi?.LeadsNew, false, false, _ => ShowCardAsync("leads")));
        _side.Append(SideRow("\uF201", T("cm.sales"), null, false, false, _ => ShowCardAsync("sales")));
        _side.Append(SideRow("\uF625", T("cm.usage"), null, false, false, _ => ShowCardAsync("usage")));
        // The more row flips the expanded state and rebuilds the list so the extra rows appear or
        // disappear.
        _side.Append(SideRow("\uF141", T(_moreOpen ? "cm.less" : "cm.more"), null, false, true, _ =>
        {
            _moreOpen = !_moreOpen;
            BuildSide(null);
        }));
        if (!_moreOpen) return;
        // Extra rows route through Go, so they open as section cards while chat is in view and as
        // panel pages otherwise.
        foreach (var (path, key, glyph, regular) in MorePages)
            _side.Append(SideRow(glyph, T(key), null, false, false, _ => Go(path), regular));
    }

    private Widget SideRow(string glyph, string text, int? badge, bool alert, bool chevron = false,
        Action<Button>? click = null, bool regular = false)
    {
        var line = Gtk.Box.New(Orientation.Horizontal, 10);
        var icon = Ui.Fa(glyph, 13.5, regular);
        icon.SetSizeRequest(16, -1);
        line.Append(icon);
        var label = Ui.Label(text, "ory-side-text");
        label.SetHexpand(true);
        line.Append(label);
        // A badge appears only for positive counts, and counts above 99 read "99+". The chevron
        // shows only on rows without a badge.
        if (badge is > 0)
        {
            var count = Gtk.Label.New(badge.Value > 99 ? "99+" : badge.Value.ToString(CultureInfo.InvariantCulture));
            count.AddCssClass(alert ? "ory-badge-alert" : "ory-badge");
            count.SetValign(Align.Center);
            line.Append(count);
        }
        else if (chevron)
        {
            // The chevron direction follows the expanded state of the more rows.
            line.Append(Ui.Fa(_moreOpen ? "\uF077" : "\uF078", 11));
        }
        var button = Gtk.Button.New();
        button.SetChild(line);
        button.AddCssClass("ory-side-item");
        // The handler receives the button itself, for use as a popover anchor.
        if (click is not null) button.OnClicked += (_, _) => click(button);
        return button;
    }

    private async Task ShowCardAsync(string kind)
    {
        // Ignored while another request is running.
        if (_busy) return;
        CloseCode();
        _busy = true;
        // Both are created on first use. The card view calls back to open other cards, navigate,
        // post notes and refresh the sidebar.
        _cards ??= new ChatCards(Services.Api, L);
        _cardView ??= new CardView(_cards, L, k => ShowCardAsync(k), Go, Note, () => RefreshSideAsync());
        SetPanelMode(false);
        ShowConversation();
        // The card's localized name is posted as the owner's line, as if the user had asked for
        // it.
        var label = T("cm." + kind);
        AddOwner(label, []);
        var typing = AddTyping();
        try
        {
            var card = await _cards.LoadAsync(kind);
            _messages.Remove(typing);
            // A cost of 1 shows one interaction under the card.
            AddBotWidget(_cardView.Build(card), 1);
            _thread.AddCard(label, card.Text);
            // Failures to charge or save are only logged, so the card already shown stays.
            try
            {
                var usage = await _cards.ChargeAsync("card:" + kind);
                if (usage is not null) ShowUsage(usage);
                await _thread.SaveAsync();
            }
            catch (ApiException e) { Console.Error.WriteLine("card save: " + e.Message); }
            // The follow-up runs inside this try, so _busy stays set until it ends. The usage card
            // gets no follow-up.
            if (kind != "usage") await FollowUpAsync(kind, card.Text);
        }
        catch (Exception e) when (e is ApiException or KeyNotFoundException or System.Text.Json.JsonException)
        {
            Console.Error.WriteLine("card " + kind + ": " + e.Message);
            _messages.Remove(typing);
            var box = Gtk.Box.New(Orientation.Vertical, 8);
            box.Append(Ui.Label(T("cm.loadErr"), "ory-bot-text", true));
            var retry = Gtk.Button.NewWithLabel(T("cm.retry"));
            retry.AddCssClass("ory-cm-choice");
            retry.SetHalign(Align.Start);
            box.Append(retry);
            var row = AddBotWidget(box, null);
            retry.OnClicked += (_, _) =>
            {
                _messages.Remove(row);
                // By the time retry is clicked, the finally block has cleared _busy, so the new
                // attempt can start.
                ShowCardAsync(kind);
            };
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task FollowUpAsync(string kind, string text)
    {
        var typing = AddTyping();
        try
        {
            var reply = await _thread.FollowUpAsync(kind, text);
            _messages.Remove(typing);
            if (reply.Usage is { } usage) ShowUsage(usage);
            // An empty reply leaves only the removed typing row.
            if (string.IsNullOrEmpty(reply.Reply)) return;
            AddBot(reply.Reply, reply.Cost, null);
            if (reply.Choices is { Count: > 0 } choices) AddPills(choices);
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("follow-up " + kind + ": " + e.Message);
            _messages.Remove(typing);
        }
    }

    private void AddPills(IReadOnlyList<string> choices)
    {
        var wrap = Wrap.New();
        wrap.SetChildSpacing(8);
        wrap.SetLineSpacing(8);
        wrap.SetAlign(0f);
        // The 48-pixel indent equals the 36-pixel bot avatar plus the 12-pixel row spacing, lining
        // pills up with reply text.
        wrap.Widget.SetMarginStart(48);
        // Shows at most six choices.
        foreach (var choice in choices.Take(6))
        {
            var pill = Gtk.Button.NewWithLabel(choice);
            pill.AddCssClass("ory-cm-choice");
            pill.OnClicked += (_, _) =>
            {
                if (_busy) return;
                // The pill set is removed on use, so only one choice per set can be sent.
                _messages.Remove(wrap.Widget);
                _input.GetBuffer().SetText(choice, -1);
                SendAsync();
            };
            wrap.Append(pill);
        }
        _messages.Append(wrap.Widget);
        ScrollToEnd();
    }

    private void Note(string text)
    {
        // Notes from a card are shown, recorded in the thread and saved without waiting.
        AddBot(text, null, null);
        _thread.AddNote(text);
        SaveQuietlyAsync();
    }

    private async Task SaveQuietlyAsync()
    {
        try { await _thread.SaveAsync(); }
        catch (ApiException e) { Console.Error.WriteLine("save: " + e.Message); }
    }

    private async Task RefreshSideAsync()
    {
        try
        {
            // The same refresh as the end of LoadAsync, used by the card view after it changes
            // data.
            var dash = await _chat.DashboardAsync();
            BuildSide(dash);
            BuildTiles(dash);
        }
        catch (ApiException e) { Console.Error.WriteLine("dashboard: " + e.Message); }
    }

    /// <summary>Search over the saved conversations by title, snippet and project.</summary>
    private async Task SearchAsync(Widget anchor)
    {
        // The popover opens before the fetch, so the entry is ready at once; results fill in when
        // the list arrives.
        var entry = Gtk.SearchEntry.New();
        entry.SetPlaceholderText(T("cm.search"));
        var list = Gtk.Box.New(Orientation.Vertical, 2);
        var scrollLimit = Gtk.ScrolledWindow.New();
        scrollLimit.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scrollLimit.SetMaxContentHeight(380);
        scrollLimit.SetPropagateNaturalHeight(true);
        scrollLimit.SetChild(list);
        var col = Gtk.Box.New(Orientation.Vertical, 8);
        col.SetSizeRequest(300, -1);
        col.Append(entry);
        col.Append(scrollLimit);
        var pop = Gtk.Popover.New();
        pop.SetChild(col);
        pop.SetPosition(PositionType.Right);
        pop.SetParent(anchor);
        pop.OnClosed += (_, _) => GLib.Functions.IdleAdd(200, () => { pop.Unparent(); return false; });
        IReadOnlyList<ConversationSummary> all = [];
        void Fill()
        {
            while (list.GetFirstChild() is { } child) list.Remove(child);
            var q = entry.GetText().Trim();
            // Matching is a case-insensitive substring test over title, snippet and project joined
            // by spaces, capped at 40 results. Example: the query "acme" matches a chat whose
            // project is "ACME".
            var shown = all.Where(c => q.Length == 0
                || $"{c.Title} {c.Snippet} {c.Project}".Contains(q, StringComparison.CurrentCultureIgnoreCase)).Take(40).ToList();
            // Distinguishes having no saved chats from having no matches for the query.
            if (shown.Count == 0) list.Append(Ui.Label(T(all.Count == 0 ? "cm.noChats" : "cm.noMatch"), "ory-small"));
            foreach (var c in shown)
            {
                var info = Box.New(Orientation.Vertical, 0);
                // A blank title or the literal "New chat" is shown as the localized new-chat
                // label.
                var label = Ui.Label(string.IsNullOrWhiteSpace(c.Title) || c.Title == "New chat" ? T("cm.newChat") : c.Title,
                    "ory-side-text");
                label.SetEllipsize(Pango.EllipsizeMode.End);
                info.Append(label);
                if (!string.IsNullOrWhiteSpace(c.Snippet))
                {
                    var snippet = Ui.Label(c.Snippet, "ory-small");
                    snippet.SetEllipsize(Pango.EllipsizeMode.End);
                    info.Append(snippet);
                }
                var btn = Gtk.Button.New();
                btn.SetChild(info);
                btn.AddCssClass("flat");
                var id = c.Id;
                // Returns to chat before opening, so the conversation is visible.
                btn.OnClicked += (_, _) => { pop.Popdown(); SetPanelMode(false); OpenAsync(id); };
                list.Append(btn);
            }
        }
        entry.OnSearchChanged += (_, _) => Fill();
        pop.Popup();
        entry.GrabFocus();
        // Typing before this finishes searches an empty list and shows the no-chats label. Up to
        // 200 conversations are fetched once and filtered locally on each keystroke.
        try { all = await _chat.ConversationsAsync(200); }
        catch (ApiException e) { Console.Error.WriteLine("search: " + e.Message); }
        Fill();
    }

    private void Go(string path)
    {
        // Uses the first path segment: "/activity/leads" gives "activity".
        var section = path.TrimStart('/').Split('/')[0];
        if (TrySection(section, path)) return;
        // "profile" maps to the AI page. Other sections keep their name, and names no page knows
        // end on the dashboard inside SetPanelMode.
        var page = section switch
        {
            "profile" => "ai",
            "dashboard" => "dashboard",
            _ => section,
        };
        SetPanelMode(true, page, path);
    }

    private void BuildTiles(Dashboard d)
    {
        while (_tiles.GetFirstChild() is { } child) _tiles.Remove(child);
        // The euro sign is used when the dashboard reports no currency symbol.
        var currency = d.Kpi.CurrencySymbol ?? "€";
        var inv = CultureInfo.InvariantCulture;
        // Example: an open-task count of 7 with 2 overdue shows "7" plus the overdue line with {n}
        // set to 2. Sales30 at 1234.5 shows "1234.5 €", with at most two decimals.
        var tiles = new (string Glyph, string Value, string Key, string? Alert)[]
        {
            ("\uF073", d.Counts.Calendar7.ToString(inv), "cm.kWeek", null),
            ("\uF0AE", d.Kpi.TasksOpen.ToString(inv), "cm.kTasks",
                d.Kpi.TasksOverdue <= 0 ? null : T("cm.kOverdue").Replace("{n}", d.Kpi.TasksOverdue.ToString(inv))),
            ("\uF234", d.Kpi.LeadsNew.ToString(inv), "cm.kLeads", null),
            ("\uF201", d.Kpi.Sales30.ToString("0.##", inv) + " " + currency, "cm.kSales", null),
        };
        foreach (var (glyph, value, key, alert) in tiles)
        {
            var tile = Gtk.Box.New(Orientation.Vertical, 3);
            tile.AddCssClass("ory-tile");
            var icon = Ui.Fa(glyph, 14);
            icon.AddCssClass("ory-accent");
            icon.SetHalign(Align.Start);
            tile.Append(icon);
            tile.Append(Ui.Label(value, "ory-tile-value"));
            tile.Append(Ui.Label(T(key), "ory-small"));
            if (alert is not null) tile.Append(Ui.Label(alert, "ory-tile-alert"));
            _tiles.Append(tile);
        }
    }

    private void ShowConversation()
    {
        // Returns early if the conversation is already showing, so repeated calls are harmless.
        if (_stack.GetVisibleChildName() == "conv") return;
        _stack.SetVisibleChildName("conv");
        // The composer is taken out of the home slot before it goes into the bottom slot, because
        // a widget can have only one parent.
        _homeComposerSlot.SetChild(null);
        _bottomComposerSlot.SetChild(_composer);
    }

    public void StartNewChat()
    {
        // Returns to chat first, in case a panel page is in view.
        SetPanelMode(false);
        NewChat();
    }

    private void NewChat()
    {
        CloseCode();
        // A fresh thread, so the next send starts a new conversation.
        _thread = new ChatThread(_chat, L);
        while (_messages.GetFirstChild() is { } child) _messages.Remove(child);
        // Back to the home screen, with the composer in the hero position.
        _stack.SetVisibleChildName("home");
        _bottomComposerSlot.SetChild(null);
        _homeComposerSlot.SetChild(_composer);
    }

    private async Task SendAsync()
    {
        var buffer = _input.GetBuffer();
        buffer.GetBounds(out var start, out var end);
        var text = buffer.GetText(start, end, false).Trim();
        // Refuses while busy, or when there is neither text nor an attachment; attachments alone
        // can be sent.
        if (_busy || text.Length == 0 && _pending.Count == 0) return;
        _busy = true;
        // Takes a copy before clearing, so the request keeps the files while the staging area
        // empties at once.
        var files = _pending.ToList();
        _pending.Clear();
        while (_pendingBox.GetFirstChild() is { } child) _pendingBox.Remove(child);
        _pendingBox.SetVisible(false);
        buffer.SetText("", 0);
        ShowConversation();
        AddOwner(text, files);
        var typing = AddTyping();
        try
        {
            var reply = await _thread.SendAsync(text, files);
            _messages.Remove(typing);
            // A silent reply shows nothing.
            if (reply.Silent) return;
            // When credits run out, the localized notice replaces any reply text.
            if (reply.NoCredits) AddBot(T("chat.noCredits"), null, null);
            else AddBot(reply.Reply ?? T("chat.sorry"), reply.Cost, reply.Images);
            if (reply.Usage is { } usage) ShowUsage(usage);
        }
        catch (ApiException e)
        {
            _messages.Remove(typing);
            // An error without an HTTP status is treated as no network; any status shows the
            // generic apology.
            AddBot(e.Status is null ? T("chat.noNet") : T("chat.sorry"), null, null);
        }
        finally
        {
            _busy = false;
            // Focus returns to the input after success or failure.
            _input.GrabFocus();
        }
    }

    private void AddOwner(string text, IReadOnlyList<Attachment> files)
    {
        var col = Gtk.Box.New(Orientation.Vertical, 6);
        col.SetHalign(Align.End);
        // File cards sit above the text. With empty text only the cards and the time are shown.
        foreach (var file in files) col.Append(FileCard(file.Name, file.IsImage));
        if (text.Length > 0)
        {
            var bubble = Gtk.Label.New(text);
            bubble.SetWrap(true);
            bubble.SetWrapMode(Pango.WrapMode.WordChar);
            bubble.SetMaxWidthChars(60);
            bubble.SetXalign(0f);
            bubble.SetSelectable(true);
            bubble.AddCssClass("ory-owner-bubble");
            bubble.SetHalign(Align.End);
            col.Append(bubble);
        }
        var time = Ui.Label(DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture), "ory-tiny");
        time.SetHalign(Align.End);
        col.Append(time);
        _messages.Append(col);
        ScrollToEnd();
    }

    private Widget AddTyping()
    {
        var dots = Gtk.Box.New(Orientation.Horizontal, 5);
        // Indented 48 pixels to line up with bot text past the avatar column.
        Ui.Margins(dots, 8, 0, 8, 48);
        for (var i = 0; i < 3; i++)
        {
            var dot = Gtk.Box.New(Orientation.Horizontal, 0);
            dot.AddCssClass("ory-dot");
            dots.Append(dot);
        }
        _messages.Append(dots);
        ScrollToEnd();
        // Returned so the caller can remove it when the reply or error arrives.
        return dots;
    }

    private Widget AddBotWidget(Widget content, int? cost)
    {
        // For cards and other widgets: shows time and cost only, without the copy, share, rating
        // and listen actions that AddBot adds.
        var col = Gtk.Box.New(Orientation.Vertical, 6);
        col.SetHexpand(true);
        col.Append(content);
        var actions = Gtk.Box.New(Orientation.Horizontal, 12);
        actions.AddCssClass("ory-actions");
        actions.Append(Ui.Label(DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture), "ory-tiny"));
        if (cost is > 0) actions.Append(CostLabel(cost.Value));
        col.Append(actions);
        return AddBotRow(col);
    }

    private Widget CostLabel(int cost)
    {
        var box = Gtk.Box.New(Orientation.Horizontal, 4);
        var bolt = Ui.Fa("\uF0E7", 11);
        bolt.AddCssClass("ory-bolt");
        box.Append(bolt);
        // A cost of 1 uses the singular key; other costs use the plural key with {n} replaced, for
        // example "3".
        box.Append(Ui.Label(T(cost == 1 ? "chat.interaction" : "chat.interactions")
            .Replace("{n}", cost.ToString(CultureInfo.InvariantCulture)), "ory-tiny"));
        return box;
    }

    private Box AddBotRow(Box col)
    {
        var row = Gtk.Box.New(Orientation.Horizontal, 12);
        var avatar = Ui.Avatar(36);
        // The avatar is registered so a later avatar change repaints it.
        LoadAvatar(avatar);
        avatar.SetValign(Align.Start);
        row.Append(avatar);
        row.Append(col);
        _messages.Append(row);
        ScrollToEnd();
        return row;
    }

    private void AddBot(string text, int? cost, List<string>? images)
    {
        var col = Gtk.Box.New(Orientation.Vertical, 6);
        col.SetHexpand(true);
        var label = Gtk.Label.New("");
        // Converting to markup also returns image references found in the text.
        label.SetMarkup(Ui.Markdown(text, out var found));
        Ui.OpenLinks(label);
        // Images from the reply and those found in the text are merged, with duplicates removed.
        images = (images ?? []).Concat(found).Distinct().ToList();
        label.SetWrap(true);
        label.SetWrapMode(Pango.WrapMode.WordChar);
        label.SetXalign(0f);
        label.SetSelectable(true);
        label.AddCssClass("ory-bot-text");
        col.Append(label);
        // Image paths are resolved against the API base address.
        foreach (var image in images) col.Append(Ui.ReplyPicture(new Uri(TelronexApi.BaseUri, image)));
        col.Append(Actions(text, cost));
        AddBotRow(col);
    }

    private Widget Actions(string text, int? cost)
    {
        var row = Gtk.Box.New(Orientation.Horizontal, 12);
        row.AddCssClass("ory-actions");
        row.Append(Ui.Label(DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture), "ory-tiny"));
        // Only the double-asterisk bold markers are removed from the copied, shared, rated and
        // spoken text.
        var plain = text.Replace("**", "");

        var copy = ActionButton("\uF0C5", true, T("chat.act.copy"));
        copy.OnClicked += (_, _) =>
        {
            Widget.GetClipboard().SetText(plain);
            Flash(copy, "\uF0C5", true);
            // Copy and share put the same text on the clipboard but are charged under different
            // reasons.
            Charge("copy");
        };
        row.Append(copy);

        var share = ActionButton("\uF1E0", false, T("chat.act.share"));
        share.OnClicked += (_, _) =>
        {
            Widget.GetClipboard().SetText(plain);
            Flash(share, "\uF1E0", false);
            Charge("share");
        };
        row.Append(share);

        var up = ActionButton("\uF164", true, T("chat.act.good"));
        var down = ActionButton("\uF165", true, T("chat.act.bad"));
        // Each message keeps its own rating.
        var rating = "none";
        void Rate(string v)
        {
            // Clicking the active direction clears it. Example: up, then up again, gives "none";
            // up, then down, gives "down".
            rating = rating == v ? "none" : v;
            // The selected direction shows the solid glyph and the other the regular one.
            up.SetChild(Ui.Fa("\uF164", 12, rating != "up"));
            down.SetChild(Ui.Fa("\uF165", 12, rating != "down"));
            if (rating == "up") up.AddCssClass("on");
            else up.RemoveCssClass("on");
            if (rating == "down") down.AddCssClass("on");
            else down.RemoveCssClass("on");
            // Every change is sent, including a return to "none".
            FeedbackAsync(rating, plain);
        }
        up.OnClicked += (_, _) => Rate("up");
        down.OnClicked += (_, _) => Rate("down");
        row.Append(up);
        row.Append(down);

        var listen = ActionButton("\uF028", false, T("chat.act.listen"));
        listen.OnClicked += (_, _) => ListenAsync(listen, plain);
        row.Append(listen);
        if (cost is > 0) row.Append(CostLabel(cost.Value));
        return row;
    }

    private static Button ActionButton(string glyph, bool regular, string? name = null)
    {
        var btn = Gtk.Button.New();
        btn.SetChild(Ui.Fa(glyph, 12, regular));
        btn.AddCssClass("ory-action");
        if (name is not null) btn.SetTooltipText(name);
        return btn;
    }

    private static void Flash(Button b, string glyph, bool regular)
    {
        b.SetChild(Ui.Fa("\uF00C", 12));
        // Shows the check glyph for 1400 milliseconds at default priority, then restores the
        // original glyph; returning false makes it run once.
        GLib.Functions.TimeoutAdd(0, 1400, () =>
        {
            b.SetChild(Ui.Fa(glyph, 12, regular));
            return false;
        });
    }

    /// <summary>
    /// Starts the charge without waiting, so button handlers stay synchronous.
    /// </summary>
    private void Charge(string reason) => ChargeAsync(reason);

    private async Task ChargeAsync(string reason)
    {
        try
        {
            var usage = await _chat.ChargeAsync(reason);
            if (usage is not null) ShowUsage(usage);
        }
        catch (ApiException e) { Console.Error.WriteLine("charge " + reason + ": " + e.Message); }
    }

    private async Task FeedbackAsync(string rating, string text)
    {
        try
        {
            // Sent with the current thread ID.
            var usage = await _chat.FeedbackAsync(rating, text, _thread.Id);
            if (usage is not null) ShowUsage(usage);
        }
        catch (ApiException e) { Console.Error.WriteLine("feedback: " + e.Message); }
    }

    private async Task ListenAsync(Button b, string text)
    {
        // Only one reply plays at a time. Any playing reply is stopped first, and pressing its own
        // button again acts as stop.
        if (_voice is not null)
        {
            _voice.SetPlaying(false);
            _voice = null;
            _voiceButton?.SetChild(Ui.Fa("\uF028", 12));
            var playing = _voiceButton;
            _voiceButton = null;
            if (playing == b) return;
        }
        // A different glyph shows while the audio is fetched.
        b.SetChild(Ui.Fa("\uF110", 12));
        try
        {
            var audio = await _chat.SpeakAsync(text, L, false);
            // The audio bytes are played from memory; no file is written.
            var player = Gtk.MediaFile.NewForInputStream(Gio.MemoryInputStream.NewFromBytes(GLib.Bytes.New(audio)));
            _voice = player;
            _voiceButton = b;
            b.SetChild(Ui.Fa("\uF04D", 12));
            player.OnNotify += (_, e) =>
            {
                // Resets only when the "ended" property turns true for the player that is still
                // current, so a stopped or replaced player does not reset the button.
                if (e.Pspec.GetName() != "ended" || !player.GetEnded() || _voice != player) return;
                b.SetChild(Ui.Fa("\uF028", 12));
                _voice = null;
                _voiceButton = null;
            };
            player.Play();
            // Each replay is charged.
            Charge("voice replay");
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("listen: " + e.Message);
            b.SetChild(Ui.Fa("\uF028", 12));
        }
    }

    private static Widget FileCard(string name, bool image)
    {
        var ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
        // Images are tagged IMG. Known office formats get a fixed tag. Any other extension shows
        // up to four letters, for example "markdown" gives "MARK", and a file without an extension
        // shows "FILE".
        var (tag, colour) = image ? ("IMG", "#0ea5e9") : ext switch
        {
            "pdf" => ("PDF", "#e11d48"),
            "odt" or "doc" or "rtf" or "docx" => ("W", "#2563eb"),
            "ods" or "xls" or "csv" or "xlsx" => ("X", "#16a34a"),
            "odp" or "ppt" or "pptx" => ("P", "#ea580c"),
            _ => (ext.Length > 0 ? ext.Substring(0, Math.Min(4, ext.Length)).ToUpperInvariant() : "FILE", "#64748b"),
        };
        var card = Gtk.Box.New(Orientation.Horizontal, 12);
        card.AddCssClass("ory-filecard");
        card.SetHalign(Align.End);
        var icon = Gtk.Label.New("");
        // The tag is escaped before it goes into the markup.
        icon.SetMarkup("<span foreground='#ffffff' weight='bold'>" + GLib.Functions.MarkupEscapeText(tag, -1) + "</span>");
        icon.AddCssClass("ory-fileicon");
        // The colour becomes a style class name, for example pdf gives "ft-e11d48".
        icon.AddCssClass("ft-" + colour.TrimStart('#'));
        icon.SetSizeRequest(46, 46);
        card.Append(icon);
        var info = Gtk.Box.New(Orientation.Vertical, 0);
        info.SetValign(Align.Center);
        info.Append(Ui.Label(name, "ory-file-name"));
        info.Append(Ui.Label(image ? "IMG" : ext.ToUpperInvariant(), "ory-small"));
        card.Append(info);
        return card;
    }

    private void ScrollToEnd()
    {
        // Deferred to idle so the new row has been laid out and the upper bound includes it.
        GLib.Functions.IdleAdd(200, () =>
        {
            var adj = _convScroll.GetVadjustment();
            adj.SetValue(adj.GetUpper());
            return false;
        });
    }

    private void StartVoice()
    {
        // One voice panel is reused. It gets callbacks to post lines, update usage and navigate.
        _voicePanel ??= new VoicePanel(_overlay, _aiAvatar, VoiceLine, ShowUsage, Go);
        // Lines are passed as a function, so the panel reads the thread's lines when it needs
        // them.
        _voicePanel.StartAsync(_thread.Id, () => _thread.Lines);
    }

    private void TapToTalk(Widget photo)
    {
        var click = Gtk.GestureClick.New();
        // Reacts on release, so a press and drag away from the avatar does not start voice.
        click.OnReleased += (_, _) => StartVoice();
        photo.AddController(click);
        photo.SetCursorFromName("pointer");
    }

    private void VoiceLine(bool owner, string text)
    {
        // Voice lines force the chat view, appear like typed messages and are added to the thread.
        SetPanelMode(false);
        ShowConversation();
        if (owner) AddOwner(text, []);
        else AddBot(text, null, null);
        _thread.AddLine(owner, text);
    }

    private void LoadAvatar(Gtk.Image image)
    {
        _avatars.Add(new WeakReference<Gtk.Image>(image));
        // Without a custom avatar, the image keeps its default content.
        if (_aiAvatar is not null) Ui.LoadAsync(_aiAvatar, image.SetFromPaintable);
    }

    private async Task HistoryAsync(Widget anchor)
    {
        var list = Gtk.Box.New(Orientation.Vertical, 2);
        var pop = Gtk.Popover.New();
        try
        {
            // Fetches 30 and also caps at 30. Each row shows the title, else the snippet, else an
            // ellipsis.
            foreach (var c in (await _chat.ConversationsAsync(30)).Take(30))
            {
                var btn = Gtk.Button.NewWithLabel(!string.IsNullOrWhiteSpace(c.Title) ? c.Title : c.Snippet ?? "…");
                btn.AddCssClass("flat");
                var id = c.Id;
                btn.OnClicked += (_, _) =>
                {
                    pop.Popdown();
                    OpenAsync(id);
                };
                list.Append(btn);
            }
        }
        catch (ApiException e) { Console.Error.WriteLine("history: " + e.Message); }
        // Empty after a failure or when there are no chats.
        if (list.GetFirstChild() is null) list.Append(Ui.Label(T("cm.noChats"), "ory-small"));
        var scroll = Gtk.ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetMaxContentHeight(420);
        scroll.SetPropagateNaturalHeight(true);
        scroll.SetChild(list);
        pop.SetChild(scroll);
        pop.SetParent(anchor);
        pop.Popup();
    }

    private async Task OpenAsync(string id)
    {
        // Closes the code column so the opened conversation is visible.
        CloseCode();
        var conversation = await _chat.ConversationAsync(id);
        // The thread is rebuilt from the loaded conversation, so further sends continue it.
        _thread = ChatThread.Open(_chat, L, conversation);
        while (_messages.GetFirstChild() is { } child) _messages.Remove(child);
        ShowConversation();
        foreach (var m in conversation.Messages)
        {
            // Messages are redrawn without cost labels; images still appear when their text
            // contains image references.
            if (m.FromOwner) AddOwner(m.Content, []);
            else AddBot(m.Content, null, null);
        }
    }

    private async Task AttachAsync()
    {
        var dialog = Gtk.FileDialog.New();
        try
        {
            // Every file chosen is staged in order until the five-file cap is reached.
            var files = await dialog.OpenMultipleAsync((Gtk.Window)Widget.GetRoot()!);
            if (files is null) return;
            for (uint i = 0; i < files.GetNItems(); i++)
            {
                // Only files with a local path are read.
                if (files.GetObject(i) is Gio.File file && file.GetPath() is { } path)
                    await StageAsync(path);
            }
        }
        catch (GLib.GException) { }   // dialog dismissed
    }

    private async Task StageAsync(string path)
    {
        // Past five staged files, more are dropped silently. Example: with 3 staged and 4 picked,
        // only the first 2 are added.
        if (_pending.Count >= 5) return;
        var attachment = await Attachments.ReadAsync(path);
        // A file the reader could not turn into an attachment is skipped.
        if (attachment is null) return;
        _pending.Add(attachment);
        _pendingBox.Append(FileCard(attachment.Name, attachment.IsImage));
        _pendingBox.SetVisible(true);
    }

    private CodeView Code()
    {
        if (_code is not null) return _code;
        // The name and avatar are passed as functions, so the code column always sees the current
        // values.
        _code = new CodeView(L, () => _ai, () => _aiAvatar, OpenPage);
        _code.Widget.SetVisible(false);
        // Appended after the sidebar and main column, and hidden until OpenCodeAsync shows it.
        _codeBody.Append(_code.Widget);
        return _code;
    }

    private async Task RefreshCodeAsync()
    {
        // The first call installs a timer that returns true and so repeats every 60 seconds; each
        // tick calls this method again.
        if (!_codeTimer)
        {
            _codeTimer = true;
            GLib.Functions.TimeoutAdd(0, 60_000, () =>
            {
                RefreshCodeAsync();
                return true;
            });
        }
        // Activation before this refresh; false before the first status arrives.
        var was = _code?.Status?.Activated ?? false;
        var status = await Code().RefreshStatusAsync();
        if (status is null) return;
        // If the service is no longer active, an open code column is closed.
        if (!status.Activated && _codeOn) CloseCode();
        // A change in activation rebuilds the sidebar, which adds or removes the code entry.
        if (status.Activated != was) BuildSide(null);
    }

    private void AddCodeEntry()
    {
        // The entry appears only when one of the release flags is set and the status reports
        // activation.
        if (!(CodeService.EntryReleased || CodeService.LocalReleased) || _code?.Status?.Activated != true) return;
        var line = Gtk.Box.New(Orientation.Horizontal, 0);
        var entry = (Gtk.Button)SideRow("\uF121", "TELRONEX Code", null, false, false, _ => OpenCodeAsync(null));
        entry.SetHexpand(true);
        // Styled as on while the code column is open.
        if (_codeOn) entry.AddCssClass("on");
        line.Append(entry);
        var toggle = Gtk.Button.New();
        toggle.SetChild(Ui.Fa(_codeHist ? "\uF077" : "\uF078", 10));
        toggle.AddCssClass("ory-code-ib");
        toggle.SetValign(Align.Center);
        toggle.SetTooltipText(T("code.n_hist"));
        toggle.OnClicked += (_, _) =>
        {
            _codeHist = !_codeHist;
            BuildSide(null);
        };
        line.Append(toggle);
        _side.Append(line);
        if (_codeHist)
        {
            var list = Gtk.Box.New(Orientation.Vertical, 2);
            Ui.Margins(list, 2, 0, 6, 14);
            _side.Append(list);
            // The list is placed now and filled when the archive reply arrives, so each rebuild
            // with history open fetches again.
            FillCodeHistoryAsync(list);
        }
    }

    private async Task FillCodeHistoryAsync(Box list)
    {
        try
        {
            var archived = await Code().ArchivedAsync();
            // With no archived chats, only the empty notice is shown.
            if (archived.Count == 0) list.Append(Ui.Label(T("code.n_none"), "ory-code-sub"));
            foreach (var chat in archived)
            {
                var info = Gtk.Box.New(Orientation.Vertical, 0);
                var title = Ui.Label(Code().ArchivedTitle(chat), "ory-side-text");
                title.SetEllipsize(Pango.EllipsizeMode.End);
                info.Append(title);
                info.Append(Ui.Label(Code().ArchivedWhen(chat), "ory-code-sub"));
                var btn = Gtk.Button.New();
                btn.SetChild(info);
                btn.AddCssClass("ory-side-item");
                btn.SetTooltipText(Code().ArchivedTitle(chat));
                var id = chat.Id;
                btn.OnClicked += (_, _) => OpenCodeAsync(id);
                list.Append(btn);
            }
        }
        catch (CodeException e) { Console.Error.WriteLine("code chats: " + e.Message); }
    }

    private async Task OpenCodeAsync(long? archived)
    {
        var code = Code();
        // Returns to chat mode first, because the code column lives in the chat row.
        SetPanelMode(false);
        if (!_codeOn)
        {
            _codeOn = true;
            // Every child after the sidebar is hidden except the code column, so the sidebar stays
            // while the main column gives way.
            for (var w = _codeBody.GetFirstChild()?.GetNextSibling(); w is not null; w = w.GetNextSibling())
                w.SetVisible(w == code.Widget);
            // Rebuilt so the code entry shows as on.
            BuildSide(null);
        }
        await code.RefreshStatusAsync();
        // An ID reopens that archived chat; null starts a new one.
        if (archived is { } id) await code.OpenArchivedAsync(id);
        else await code.OpenNewAsync();
    }

    private void CloseCode()
    {
        // Does nothing unless the code column is open.
        if (!_codeOn || _code is null) return;
        _codeOn = false;
        // Shows everything after the sidebar except the code column, restoring the main column.
        for (var w = _codeBody.GetFirstChild()?.GetNextSibling(); w is not null; w = w.GetNextSibling())
            w.SetVisible(w != _code.Widget);
        BuildSide(null);
    }

    /// <summary>While the chat is in view, a page with a section card opens as that card in the
    /// conversation instead of switching to the panel.</summary>
    private bool TrySection(string page, string? path)
    {
        // In panel mode the caller opens the panel page instead.
        if (_modes.GetVisibleChildName() != "chat") return false;
        // Without a path, the page name becomes the path; a bare "/activity" goes to its leads
        // section.
        var target = path ?? "/" + page;
        if (target.TrimEnd('/') == "/activity") target = "/activity/leads";
        // Pages without a section card return false, and the caller falls back to the panel.
        if (SectionList.Of(target) is not { } section) return false;
        var (view, greet) = section;
        SectionCardAsync(view, greet);
        return true;
    }

    private async Task SectionCardAsync(string view, string? greet)
    {
        CloseCode();
        // The two view callbacks open another section card in the conversation; the text callback
        // sends its text as a message.
        _secCards ??= new PanelCardView(
            v => SectionCardAsync(v, null),
            text =>
            {
                _input.GetBuffer().SetText(text, -1);
                SendAsync();
            },
            v => SectionCardAsync(v, null),
            T("code.ed_save"));
        ShowConversation();
        // Numbers this request so a newer one can supersede it.
        var seq = ++_secSeq;
        var typing = AddTyping();
        try
        {
            // The intro greeting starts before the card fetch, so both requests run at the same
            // time.
            var intro = greet is null ? Task.FromResult<string?>(null) : IntroAsync(greet);
            var card = await Telronex.Core.Chat.PanelView.CardAsync(Services.Api, L, view, null);
            var introText = await intro;
            _messages.Remove(typing);
            // The typing row is removed either way, but a superseded card is not shown.
            if (seq != _secSeq) return;   // a newer section was asked for meanwhile
            // A missing intro becomes an empty string on the card.
            AddBotWidget(_secCards.Build(card with { Intro = introText ?? "" }, view), null);
        }
        catch (Exception e) when (e is ApiException or System.Text.Json.JsonException)
        {
            Console.Error.WriteLine("section card " + view + ": " + e.Message);
            _messages.Remove(typing);
            // The error line is shown without the sequence check.
            AddBotWidget(Ui.Label(T("cm.loadErr"), "ory-cm-intro", true), null);
        }
    }

    private async Task<string?> IntroAsync(string greet)
    {
        try
        {
            var greeting = await _chat.GreetingAsync(L, SectionList.GreetingPage(L, greet));
            // Prefers the plain-text greeting, falling back to the formatted text.
            return SectionList.Context(greeting.TextPlain ?? greeting.Text);
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("section greeting: " + e.Message);
            // A failed greeting yields null, so the card shows without an intro.
            return null;
        }
    }

    /// <summary>
    /// Languages offered in the language menu, with their display names.
    /// </summary>
    private static readonly (Lang Lang, string Name)[] Languages =
    {
        (Lang.Portuguese, "Português"), (Lang.PortugueseBrasil, "Português (Brasil)"),
        (Lang.English, "English"), (Lang.Spanish, "Español"),
    };

    /// <summary>
    /// Must stay in the same order as the tab list in Tabs, because SetPanelMode maps a page to a
    /// tab by index.
    /// </summary>
    private static readonly string[] TabPages = ["dashboard", "activity", "ai", "brain", "integrations", "kits"];

    /// <summary>
    /// Extra sidebar rows shown when the more row is expanded. Each path goes through Go.
    /// </summary>
    private static readonly (string Path, string Key, string Glyph, bool Regular)[] MorePages =
    {
        ("/activity", "cm.n_activity", "\uF83E", false),
        ("/reunioes", "cm.n_meetings", "\uF590", false),
        ("/profile", "cm.n_profile", "\uF007", true),
        ("/brain", "cm.n_brain", "\uF2DB", false),
        ("/integrations", "cm.n_integrations", "\uF1E6", false),
        ("/kits", "cm.n_kits", "\uE2CA", false),
        ("/billing", "cm.n_billing", "\uF09D", false),
        ("/account", "cm.n_settings", "\uF013", false),
    };
}
