/*
 * Drives the chat screen's tabs and their left section menus. Entering a tab starts a new chat and
 * bumps _tabSeq. It then loads the hero greeting and the menu in parallel and opens one of three
 * things: a central card, an embedded page, or an introduction built from the rendered page's
 * text. Each async step takes a sequence number when it starts and drops its result if _tabSeq (or
 * _secSeq for cards) has moved on, so a late reply never lands in a newer tab. Pages read for text
 * are built once and cached in _pages or _aiProfile. A text-message conversation view polls every
 * three seconds, and clipboard pastes of files or images become staged attachments.
 */
using System.IO;

namespace Telronex.Desk.Views;

using Gtk;
using Telronex.Core;
using Telronex.Core.Account;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.Connectors;
using Telronex.Core.Crm;
using Telronex.Core.Kits;
using Telronex.Core.Panel;

/// <summary>
/// The chat screen: the tab pages with their section menus, the starter
/// cards under the hero, the section cards and the conversation column.
/// The menu entries drive the left section list: each tab reveals its
/// own sections, and choosing one opens it in the conversation.
/// </summary>
internal sealed partial class ChatPage
{
    /// <summary>
    /// Tab keys the screen works with; EnterTab gives "dashboard" no intro read, and "ai" is served
    /// by the separate profile page rather than _pages.
    /// </summary>
    private static readonly string[] TabPages =
        ["dashboard", "activity", "ai", "brain", "integrations", "kits"];

    /// <summary>
    /// Each entry pairs a route with a label translation key, an icon glyph and a flag; only the
    /// profile entry sets the flag.
    /// </summary>
    private static readonly (string, string, string, bool)[] MorePages =
    [
        ("/activity", "cm.n_activity", "\uF83E", false),
        ("/reunioes", "cm.n_meetings", "\uF590", false),
        ("/profile", "cm.n_profile", "\uF007", true),
        ("/brain", "cm.n_brain", "\uF2DB", false),
        ("/integrations", "cm.n_integrations", "\uF1E6", false),
        ("/kits", "cm.n_kits", "\uE2CA", false),
        ("/billing", "cm.n_billing", "\uF09D", false),
        ("/account", "cm.n_settings", "\uF013", false),
    ];

    /// <summary>
    /// Chip labels, stored as translation keys.
    /// </summary>
    private static readonly string[] LibChips = ["cm.lib.all", "cm.lib.gen", "cm.lib.up", "cm.lib.sheet"];

    /// <summary>
    /// Matches a single record route, such as "/activity/leads/42": one of eight record kinds, then
    /// a numeric id, anchored and case-sensitive.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RecordPath =
        new(@"^/activity/(contacts|leads|clients|bookings|meetings|sales|tasks|events)/\d+$");

    /// <summary>
    /// Captures a connector slug, such as "/integrations/gmail" giving "gmail"; "/integrations/"
    /// alone fails because the slug needs at least one character.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ConnectorPath =
        new(@"^/integrations/([a-z0-9_-]+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Only a bare tab route such as "/brain" matches; a trailing slash, a sub-path or "/dashboard"
    /// does not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TabPath =
        new(@"^/(account|profile|integrations|activity|brain|billing|kits)$");

    /// <summary>
    /// Two groups, page and sub-key: "/profile/voice" gives "profile" and "voice".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SubPath =
        new(@"^/(profile|brain)/([a-z0-9_-]+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Optional leading slash, a page name, any number of "/segment" parts and an optional
    /// "#anchor": "activity/leads#top" gives "activity", "/leads" and "#top".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PagePath =
        new(@"^/?(dashboard|activity|reunioes|profile|brain|integrations|kits|billing|account|voz|collections|newsletters)((?:/[a-z0-9_\-]+)*)(#[a-z0-9_\-]+)?$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Tab key to the page EnterTab hands to EmbedAsync, plus a second argument that is empty for
    /// every entry; "ai" maps to the profile page.
    /// </summary>
    private static readonly Dictionary<string, (string, string)> EmbedTabs = new()
    {
        ["ai"] = ("profile", ""),
        ["integrations"] = ("integrations", ""),
        ["activity"] = ("activity", ""),
        ["brain"] = ("brain", ""),
        ["kits"] = ("kits", ""),
        ["billing"] = ("billing", ""),
    };

    /// <summary>
    /// Activity section keys that open their page embedded under a fixed opening line, instead of
    /// going through a card.
    /// </summary>
    private static readonly HashSet<string> EmbedSections = ["conversations"];

    /// <summary>
    /// The dashboard's conversations are saved with no project; every other tab files them under
    /// its translated name, so _tab must be set.
    /// </summary>
    private string? TabProject() =>
        _tab == "dashboard" ? null : PageName(_tab!);

    /// <summary>
    /// Records a section click as an opening exchange on the new
    /// conversation (rewriting the title), without sending anything.
    /// </summary>
    private void SaveSection(string label)
    {
        // The thread is captured before Task.Run, so the save goes to the conversation of the
        // click even if NewChat replaces _thread meanwhile.
        var th = _thread;
        var title = PageName(_tab!) + ": " + label;
        var project = TabProject();
        // Fire-and-forget: only API and HTTP failures are caught and logged, and no caller waits
        // on the result.
        _ = Task.Run(async () =>
        {
            try { await th.SaveSectionAsync(title, project); }
            catch (Exception ex) when (ex is ApiException or System.Net.Http.HttpRequestException)
            { Console.Error.WriteLine("section save: " + ex.Message); }
        });
    }

    /// <summary>
    /// Reads one tab's content once it is on screen and records it, so
    /// the chat already knows the section the visitor entered.
    /// </summary>
    private async Task TabIntroAsync(string tab, int seq)
    {
        var text = await PageTextAsync(tab);
        // Reading the page can take up to five seconds; if another tab or section was opened
        // meanwhile, the stale text is discarded.
        if (seq != _tabSeq) return;
        // The tab name serves as both page and label, with the fixed key "overview", the current
        // menu labels as siblings and the page text as content.
        _thread.Section = new PageSection(PageName(tab), ChatSections.Page(tab),
            PageName(tab), "overview", [.. _sec.Select(s => s.Label)], text);
        await IntroAsync(PageName(tab), seq);
    }

    /// <summary>
    /// The opening of a chat about a page, section or connector: its title
    /// is asked with the section the thread carries, the reply shown and the
    /// conversation kept under the tab's project — unless another tab or
    /// section was opened meanwhile.
    /// </summary>
    private async Task IntroAsync(string title, int seq)
    {
        // Kept so that a reply arriving after NewChat swapped the thread can be recognised and
        // dropped.
        var thread = _thread;
        ShowConversation();
        var typing = AddTyping();
        try
        {
            var reply = await thread.OpenSectionAsync(title, TabProject());
            // The typing indicator is removed before the staleness check, so it never lingers even
            // when the reply is thrown away.
            _messages.Remove(typing);
            if (seq != _tabSeq || thread != _thread) return;
            var (said, go) = ChatText.TakeGo(reply.Reply);   // a [GO:page] tag: off the words, onto its button
            // Blank replies add no bubble, but a go button parsed from the reply is still added.
            if (!string.IsNullOrWhiteSpace(reply.Reply)) AddBot(said, reply.Cost, reply.Images);
            if (go is not null) AddGoButton(go);
            Extras(reply);
            if (reply.Usage is { } u) ShowUsage(u);
            // The opening saved a conversation, so the conversation list is reloaded without
            // waiting.
            _ = LoadConvsAsync();
        }
        catch (ApiException ex)
        {
            // Only API errors are handled here; the chat simply stays without an opening.
            Console.Error.WriteLine("intro " + title + ": " + ex.Message);
            _messages.Remove(typing);
        }
    }

    /// <summary>
    /// The visible text of a rendered page or of one section of it,
    /// waiting for the data to settle.
    /// </summary>
    private async Task<string> PageTextAsync(string tab, string? key = null)
    {
        // Builds the tab's page if it isn't built yet; an unknown tab yields empty text.
        var root = BehindPage(tab);
        if (root is null) return "";
        var raw = "";
        var last = -1;
        var still = 0;
        // Polls every 250 ms, at most 20 times (five seconds). It stops once at least six polls
        // have run, the text is non-empty and its length has been unchanged for four polls in a
        // row. Lengths 0,0,120,480,480,480,480,480 stop at the eighth poll, about two seconds in.
        for (var i = 0; i < 20; i++)
        {
            await Task.Delay(250);
            // The section is looked up again on every poll because it may only appear once data
            // arrives; an unknown key falls back to the whole page.
            var target = key is null ? null : Sectioned(tab)?.SectionOf(key);
            var part = target is null ? root : target;
            // Whitespace runs collapse to single spaces, so layout line breaks don't count as
            // content changes.
            raw = System.Text.RegularExpressions.Regex.Replace(VisibleText(part), @"\s+", " ").Trim();
            still = raw.Length == last ? still + 1 : 0;
            last = raw.Length;
            if (i >= 5 && raw.Length > 0 && still >= 4) break;
        }
        Console.Error.WriteLine($"page text {tab}{(key is null ? "" : "/" + key)}: {raw.Length} characters");
        // At most 2400 characters are passed on to the chat.
        return raw.Length > 2400 ? raw[..2400] : raw;
    }

    /// <summary>
    /// Null when the tab isn't built yet or its page has no sections.
    /// </summary>
    private ISectionedPage? Sectioned(string tab) =>
        tab == "ai" ? _aiProfile : _pages.GetValueOrDefault(tab) as ISectionedPage;

    /// <summary>
    /// A tab's rendered page, built at most once, for the comprehension
    /// read before a jump to an embedded section.
    /// </summary>
    private Widget? BehindPage(string tab)
    {
        // The AI profile page lives outside _pages; it is created once, wired to avatar and
        // navigation events, and registered in _modes under "ai".
        if (tab == "ai")
        {
            if (_aiProfile is null)
            {
                _aiProfile = new AiProfilePage();
                _aiProfile.AvatarChanged += AvatarChanged;
                _aiProfile.OpenPage += OpenPage;
                _modes.AddNamed(_aiProfile.Widget, "ai");
            }
            return _aiProfile.Widget;
        }
        // Tabs the page factory doesn't know return null, which callers treat as no text.
        if (!Pages.Keys.Contains(tab)) return null;
        if (!_pages.TryGetValue(tab, out var page))
        {
            // Created, cached, added to the mode stack and opened with no target only on first
            // use; later calls reuse the same widget.
            _pages[tab] = page = Pages.Create(tab, OpenPage);
            if (page is AccountPage acct)
                acct.SignOutRequested += () => SignOutRequested?.Invoke();
            _modes.AddNamed(page.Widget, tab);
            page.Open(null);
        }
        return page.Widget;
    }

    /// <summary>
    /// Labels and link targets of a rendered subtree, flattened in
    /// reading order for that comprehension check.
    /// </summary>
    private static string VisibleText(Widget root)
    {
        var sb = new System.Text.StringBuilder();
        // Depth-first: each widget's text is written before its children's, so the output follows
        // widget tree order. A dropdown contributes only its selected string item.
        void Walk(Widget w)
        {
            if (w is Label l) sb.AppendLine(l.GetText());
            else if (w is LinkButton b) sb.AppendLine(b.Label + " " + b.Uri);
            else if (w is Entry e) sb.AppendLine(e.GetText());
            else if (w is DropDown d && d.GetSelectedItem() is StringObject s)
                sb.AppendLine(s.GetString());
            for (Widget? c = w.GetFirstChild(); c != null; c = c.GetNextSibling()) Walk(c);
        }
        Walk(root);
        return sb.ToString();
    }

    /// <summary>
    /// A tab keeps its name; its menu comes from its section list.
    /// </summary>
    private static string PageName(string tab) => T("cm.pg." + tab);

    private void EnterTab(string tab)
    {
        _tab = tab;
        // Recorded for navigation history before any work starts.
        NavRemember("tab:" + tab);
        SetPanelMode(false);
        _panelEditText.SetText($"{T("cm.pb.pre")} {PageName(tab)} {T("cm.pb.suf")}");
        NewChat();

        // Incrementing the sequence invalidates every greeting, menu or intro still running for
        // the previous tab.
        var seq = ++_tabSeq;
        // The tab's own greeting is its hero sentence, read from the API.
        _ = TabHeroAsync(tab, seq);
        // The menu loads alongside the greeting; neither waits for the other.
        _ = TabMenuAsync(tab, seq);
        // The account tab shows its card only, with no intro or page read.
        if (tab == "account") { AcctCard("", true); return; }
        // A tab with a central section list opens that list's first view as a card with its
        // opening line.
        if (SectionList.Of("/" + tab) is { } central) { _ = SectionCardAsync(central.Item1, true); return; }
        if (EmbedTabs.TryGetValue(tab, out var embed))
        {
            _ = EmbedAsync(ChatSections.Page(tab), embed.Item1, embed.Item2, seq);
            return;
        }

        // Any remaining tab other than the dashboard gets an introduction from its rendered text.
        if (tab != "dashboard") _ = TabIntroAsync(tab, seq);
    }

    /// <summary>
    /// The tab's hero while its chat stays open: the dashboard shows its
    /// stat chips and tiles, the other tabs their starters; the sentence
    /// itself comes from the chat greeting.
    /// </summary>
    private async Task TabHeroAsync(string tab, int seq)
    {
        var dashboard = tab == "dashboard";
        // Stat chips appear only on the dashboard; its tiles are built only once dashboard data is
        // loaded.
        _chipsRow.SetVisible(dashboard);
        if (dashboard)
        {
            if (_dash is { } dash) BuildTiles(dash);
        }
        else BuildStarters(ChatSections.Starters(tab, L));
        try
        {
            var g = await _chat.GreetingAsync(L, ChatSections.Page(tab));
            // A greeting that arrives after the tab changed is ignored; null text renders as
            // empty.
            if (seq == _tabSeq) _heroText.SetMarkup(Ui.Markdown(g.Text ?? ""));
        }
        catch (ApiException ex) { Console.Error.WriteLine("greeting " + tab + ": " + ex.Message); }
    }

    private void BuildStarters(IReadOnlyList<string> starters)
    {
        while (_tiles.GetFirstChild() is { } old) _tiles.Remove(old);
        // Two equal columns, filled row by row: with five starters the rows used are 0, 0, 1, 1
        // and 2.
        var grid = Grid.New();
        grid.SetColumnHomogeneous(true);
        grid.SetColumnSpacing(10);
        grid.SetRowSpacing(10);
        grid.SetHexpand(true);
        grid.SetMarginTop(18);
        for (var i = 0; i < starters.Count; i++)
        {
            // Copied per iteration so each click handler sends its own starter.
            var text = starters[i];
            var tile = new Button();
            var stile = Ui.Label(text, "ory-starter-text", true);
            stile.SetXalign(0f);
            tile.SetChild(stile);
            tile.AddCssClass("ory-starter");
            tile.OnClicked += (_, _) =>
            {
                // Clicks are ignored while a reply is in progress. Clearing the section makes the
                // starter go out as a general question rather than one about a section.
                if (_busy) return;
                _thread.Section = null;
                _input.GetBuffer().SetText(text, -1);
                SendAsync();
            };
            grid.Attach(tile, i % 2, i / 2, 1, 1);
        }
        _tiles.Append(grid);
    }

    /// <summary>
    /// One synthetic left-menu entry: glyph, label, key and an optional
    /// count.
    /// </summary>
    private sealed record SecItem(string Glyph, string Label, string Key,
                                           int? Count);

    private async Task TabMenuAsync(string tab, int seq)
    {
        // On a handled error the menu is still built, but empty.
        List<SecItem> items = [];
        try { items = await SecItemsAsync(tab); }
        catch (Exception ex) when (ex is ApiException or KeyNotFoundException or System.Text.Json.JsonException)
        { Console.Error.WriteLine("tab menu " + tab + ": " + ex.Message); }
        // A menu that arrives late for a tab no longer shown is dropped.
        if (seq != _tabSeq) return;
        _sec = items;
        BuildSide(null);
        // Called after the menu is rebuilt, so a pending sub-section can be resolved against the
        // new entries.
        PendingSub();
    }

    /// <summary>
    /// Tabs without a case get an empty menu. Activity counts may come back null, in which case no
    /// counts are shown. The computer entry on the account tab appears only when the service
    /// reports it available. Kits fall back to their slug when they have no name.
    /// </summary>
    private async Task<List<SecItem>> SecItemsAsync(string tab) => tab switch
    {
        "activity" => (await ActivityNav.CountsAsync(Services.Api))
            .Let(n => ActivityNav.Sections.Select(s => new SecItem(s.Icon, T(s.Label),
                s.Key, n is null ? null : ActivityNav.Count(n, s.Key))).ToList()),
        "ai" => SectionMenus.AiProfile.Select(s =>
            new SecItem(s.I, T("ai.nav." + s.L), s.L, null)).ToList(),
        "brain" => SectionMenus.Brain.Select(s =>
            new SecItem(s.I, T(s.L), s.K, null)).ToList(),
        "account" => (await new ComputerService(Services.Api).AvailableAsync())
            .Let(computer => SectionMenus.Account
                .Where(s => computer || s.K != "sec-computer")
                .Select(s => new SecItem("\uF013", T(s.L), s.K, null))
                .ToList()),
        "integrations" => (await new ConnectorsService(Services.Api).CatalogAsync(L))
            .Let(items => ConnectorsService.Group(items, "")
            .Select(g => new SecItem("\uF192", g.Label, g.Key,
                null)).ToList()),
        "kits" => (await new KitsService(BrainUi.Http, L).ListAsync())
            .Select(k => new SecItem(KitsService.Glyph(k.Icon), k.Name ?? k.Slug,
                k.Slug, null)).ToList(),
        _ => [],
    };

    /// <summary>A synthetic section row opens its card or transcript.</summary>
    private void SecGo(SecItem it)
    {
        // Ignored while a reply is being produced.
        if (_busy) return;
        CloseDrawer();
        if (_tab == "account") { AcctCard(it.Key); return; }
        // An integrations group opens the connectors card, with the group label as its title.
        if (_tab == "integrations")
        {
            NewChat();
            _ = ShowCardAsync("connectors", it.Label, false, it.Label);
            return;
        }
        if (_tab == "activity")
        {
            // The key must be one of ActivityNav.Sections, since First throws otherwise.
            var view = ActivityNav.Sections.First(s => s.Key == it.Key).Page;
            // A section without its own view maps to "/activity/key", so "leads" gives
            // "/activity/leads"; otherwise the route is the view itself.
            var page = view is null ? "/activity/" + it.Key : "/" + view;
            if (EmbedSections.Contains(it.Key))
            {
                NewChat();
                _thread.Section = new(PageName("activity"), page, it.Label, it.Key,
                    [.. _sec.Select(s => s.Label)]);
                _thread.SectionKey = it.Key;
                ShowConversation();
                var opening = SecIntro(page);
                AddBot(opening);
                _thread.AddLine(false, opening.Replace("**", ""));
                SaveSection(it.Label);
                // Without a view, the activity page is opened at "/key"; with one, the view's page
                // is opened at its root.
                ShowPage(view ?? "activity", view is null ? "/" + it.Key : "", "", full: true);
                return;
            }
            if (SectionList.Of(page) is { } card)
            {
                NewChat();
                _thread.Section = new(PageName("activity"), page, it.Label, it.Key,
                    [.. _sec.Select(s => s.Label)]);
                _thread.SectionKey = it.Key;
                TrySection(view ?? "activity", page);
                SaveSection(it.Label);
                return;
            }
            // Sections with no card list fall back to named cards; calendar and dashboard are
            // renamed to "agenda" and "today".
            if (it.Key is "tasks" or "automations" or "calendar" or "dashboard")
            {
                NewChat();
                var key = it.Key switch
                {
                    "calendar" => "agenda",
                    "dashboard" => "today",
                    _ => it.Key,
                };
                _ = ShowCardAsync(key, null, false, "");
                return;
            }
        }

        if (_tab is "ai" or "brain")
        {
            // Bumped so that any intro still pending for the tab is dropped before the page is
            // shown.
            ++_tabSeq;
            NewChat();
            ShowConversation();
            var opening = T("cm.subIntro").Replace("{s}", it.Label);
            AddBot(opening);
            _thread.AddLine(false, opening.Replace("**", ""));
            // The whole page opens in full, restricted to the chosen section.
            ShowPage(_tab == "ai" ? "profile" : "brain", "", "", full: true, only: it.Key);
            return;
        }

        // Kits and activity sections that match no branch above are introduced from the page's
        // text.
        var seq = ++_tabSeq;
        _ = SecIntroAsync(it, seq);
    }

    /// <summary>
    /// Opens one section of the tab and records a comprehension of it for
    /// the chat, opening with a short retelling of the scene.
    /// </summary>
    private async Task SecIntroAsync(SecItem it, int seq)
    {
        var name = PageName(_tab!);
        // Activity sections get their own route; every other tab keeps the tab's page route.
        var page = _tab == "activity" ? "/activity/" + it.Key : ChatSections.Page(_tab!);
        // The chat is cleared before the page-text wait, so the old conversation never shows
        // during the read.
        NewChat();
        // Activity sections skip the page read and are introduced with no content.
        var text = _tab == "activity" ? "" : await PageTextAsync(_tab!, it.Key);
        if (seq != _tabSeq) return;
        _thread.Section = new PageSection(name, page, it.Label, it.Key, [.. _sec.Select(s => s.Label)], text);
        if (_tab == "activity") _thread.SectionKey = it.Key;
        await IntroAsync(name + ": " + it.Label, seq);
    }

    /// <summary>
    /// Opens a text-message conversation straight under the application
    /// chat: a read of the transcript and a reply box, refreshed every
    /// few seconds.
    /// </summary>
    private void ConvThread(string phone, string name)
    {
        // Without a phone number nothing opens.
        if (phone.Length == 0) return;
        CloseDrawer();
        SetPanelMode(false);
        NewChat();
        // A blank name falls back to the phone with any lowercase scheme prefix removed:
        // "sms:+15551234" shows as "+15551234".
        var nm = name.Trim().Length > 0 ? name.Trim()
            : System.Text.RegularExpressions.Regex.Replace(phone, "^[a-z]+:", "");
        var intro = T("cm.convIntro").Replace("{n}", nm);
        ShowConversation();
        AddBot(intro); _thread.AddLine(false, intro);

        // The token is read through a delegate at each call rather than fixed here.
        var crm = new CrmA(Services.Api, () => Services.Session.Token);
        var box = Box.New(Orientation.Vertical, 0);
        box.AddCssClass("ory-conv2");
        box.SetOverflow(Overflow.Hidden);

        var head = Box.New(Orientation.Horizontal, 9);
        head.AddCssClass("ory-conv2-h");
        var hd = Ui.Fa("\uF086", 15, ink: false); hd.AddCssClass("ory-accent");
        head.Append(hd);
        head.Append(Ui.Label(nm, "ory-conv2-who"));
        box.Append(head);

        var msgs = Box.New(Orientation.Vertical, 7);
        Ui.Margins(msgs, 14, 16, 14, 16);
        msgs.Append(Ui.Label("…", "ory-muted2"));
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetPropagateNaturalHeight(true);
        // The transcript grows to 54 percent of the window height, but never less than 240 pixels.
        // Without a window, 900 is assumed, which gives 486.
        scroll.SetMaxContentHeight(Math.Max(240,
            (int)((Widget.GetRoot() is Gtk.Window win ? win.GetHeight() : 900) * 0.54)));
        scroll.SetChild(msgs);
        box.Append(scroll);

        var reply = Box.New(Orientation.Horizontal, 8);
        reply.AddCssClass("ory-conv2-reply");

        Entry input = Entry.New();
        input.AddCssClass("ory-conv2-in");
        input.SetPlaceholderText(T("cm.convReply"));
        input.SetMaxLength(4096);
        input.SetHexpand(true);
        reply.Append(input);
        var send = new Button();
        send.AddCssClass("ory-send");
        send.SetChild(Ui.Fa("\uF1D8", 14));
        send.SetTooltipText(T("cm.send"));
        send.SetValign(Align.Center);
        reply.Append(send);
        box.Append(reply);
        _messages.Append(box);
        SetWide(true);
        ScrollToEnd();
        input.GrabFocus();

        // The count and timestamp of the last message shown, so quiet polls can skip redrawing an
        // unchanged transcript.
        var last = "";

        async Task Load(bool quiet)
        {
            try
            {
                var rows = (await crm.ConversationAsync(phone)).Messages ?? [];
                // An empty transcript gives the key "", and two messages ending at one timestamp
                // give "2|" followed by that timestamp.
                var key = rows is [.., var latest] ? $"{rows.Count}|{latest.Ts}" : "";
                if (quiet && key == last) return;
                last = key;
                while (msgs.GetFirstChild() is { } old) msgs.Remove(old);
                if (rows.Count == 0)
                    msgs.Append(Ui.Label(T("cm.rm.empty"), "ory-muted2"));
                else
                    foreach (var m in rows) msgs.Append(MessageBubble(m));
                ScrollToEnd();
            }
            catch (ApiException ex) { Console.Error.WriteLine("conversation: " + ex.Message); }
        }

        // async void because it runs straight from the button and Enter handlers.
        async void SendNow()
        {
            var text = input.GetText().Trim();
            if (text.Length == 0) return;
            // The box is cleared at once. After a failed send the text comes back only if the user
            // hasn't typed something new.
            input.SetText("");
            try
            {
                await crm.SendAsync(phone, text);
            }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("conversation send: " + ex.Message);
                if (input.GetText().Length == 0) input.SetText(text);
                return;
            }
            // A quiet reload after a successful send shows the sent message without waiting for
            // the timer.
            await Load(true);
        }

        send.OnClicked += (_, _) => SendNow();
        input.OnActivate += (_, _) => SendNow();
        _ = Load(false);
        // Any previous conversation's timer is removed first, so only one poll runs at a time.
        if (_convTimer != 0) GLib.Functions.SourceRemove(_convTimer);
        _convTimer = GLib.Functions.TimeoutAdd(0, 3000, () =>
        {
            // Once the box is detached, the timer clears its id and returns false, which removes
            // it.
            if (box.GetParent() is null) { _convTimer = 0; return false; }   // the chat moved on
            _ = Load(true);
            return true;
        });
    }

    /// <summary>
    /// Mounts a section card, falling back to conversation messages when
    /// the section has no native card family.
    /// </summary>
    private async Task SectionCardAsync(string view, bool intro)
    {
        CloseDrawer();
        CloseCode();
        // Created on first use and reused. Its callbacks open another view without an intro, or
        // send text to the chat.
        _secCards ??= new PanelCardView(v => _ = SectionCardAsync(v, false),
            t => { _input.GetBuffer().SetText(t, -1); SendAsync(); },
            v => _ = SectionCardAsync(v, false), T("code.ed_save"));

        // An intro into a chat that already has messages starts a fresh chat but keeps the section
        // the thread carried.
        if (intro && _messages.GetFirstChild() is not null)
        {
            var keep = _thread.Section;
            NewChat();
            _thread.Section = keep;
        }
        ShowConversation();
        if (intro)
        {
            var opening = SecIntro(view);
            AddBot(opening);
            _thread.AddLine(false, opening.Replace("**", ""));
        }
        // Cards use their own counter, so a newer card request drops an older one independently of
        // tab changes.
        var seq = ++_secSeq;
        var typing = AddTyping();
        try
        {
            var card = await PanelView.CardAsync(Services.Api, L, view);
            _messages.Remove(typing);
            if (seq != _secSeq) return;
            AddBotWidget(_secCards.Build(card, view));
            SetWide(true);
            if (!intro) ScrollToEnd();
        }
        catch (Exception ex) when (ex is ApiException or System.Text.Json.JsonException)
        {
            Console.Error.WriteLine("section card " + view + ": " + ex.Message);
            _messages.Remove(typing);
            // On failure an error line replaces the card, so the section never stays empty.
            AddBotWidget(Ui.Label(T("cm.loadErr"), "ory-cm-intro", wrap: true));
        }
    }

    /// <summary>The opening line that introduces one section.</summary>
    private static string SecIntro(string view)
    {
        // The last path segment names the section: "/activity/leads/" gives "leads", looked up as
        // "cm.sn.leads".
        var parts = view.TrimEnd('/').Split('/');
        var key = parts[^1];
        return T("cm.secIntro").Replace("{s}", T("cm.sn." + key));
    }

    /// <summary>
    /// Pastes files or a clipboard image into the composer as staged
    /// attachments instead of text.
    /// </summary>
    private void PasteClipboard(TextView view, EventArgs args)
    {
        var clipboard = view.GetClipboard();
        var formats = clipboard.GetFormats();
        // File pastes are recognised by the file-list type or a URI list; image pastes by the
        // texture type or common image MIME types.
        var files = formats.ContainGtype(Gdk.FileList.GetGType()) || formats.ContainMimeType("text/uri-list");
        var image = formats.ContainGtype(Gdk.Texture.GetGType())
            || new[] { "image/png", "image/jpeg", "image/bmp", "image/gif", "image/webp", "image/tiff" }
                .Any(formats.ContainMimeType);
        if (files)
        {
            // The default paste is stopped so no file paths are inserted as text; the files are
            // then read asynchronously and staged.
            Native.g_signal_stop_emission_by_name(view.Handle.DangerousGetHandle(), "paste-clipboard");
            Native.ReadFiles(clipboard.Handle.DangerousGetHandle(), paths => StagePathsAsync(paths));
            return;
        }
        if (image)
        {
            Native.g_signal_stop_emission_by_name(view.Handle.DangerousGetHandle(), "paste-clipboard");
            var dir = Path.GetTempPath();
            // The image is written under the temp folder with a millisecond timestamp in its name,
            // and staged only if writing succeeded.
            var path = Path.Combine(dir, $"image-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.png");
            Native.ReadPicture(clipboard.Handle.DangerousGetHandle(), path, ok =>
            {
                if (ok) StageAsync(path);
            });
        }
    }

    /// <summary>
    /// A row holding one fixed-width label; callers append the controls that go beside it.
    /// </summary>
    internal static Box LabelRow(string label)
    {
        var row = Box.New(Orientation.Horizontal, 8);
        row.SetMarginTop(8);
        var text = Ui.Label(label, "ory-wc-b");
        text.SetXalign(0f);
        text.SetSizeRequest(48, -1);
        row.Append(text);
        return row;
    }
}

/// <summary>
/// Lets SecItemsAsync shape an awaited result inside a single switch arm.
/// </summary>
internal static class LetExtension
{
    /// The value handed to a function, to go on in one expression.
    public static TResult Let<T, TResult>(this T value, Func<T, TResult> f) => f(value);
}
