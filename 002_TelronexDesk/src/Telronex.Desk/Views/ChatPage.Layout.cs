/*
 * Builds the chat window's widgets (sidebar, top bar, welcome home, conversation and one shared
 * composer) and routes between the chat view and panel pages. SetPanelMode is the one place that
 * switches the _modes stack. It creates panel pages on first use and caches them, and it records
 * back/forward history unless Move is replaying it through the _moving flag. LoadAsync starts
 * StartNoticesAsync without awaiting it, then fills the hero text, usage, conversations and
 * dashboard data, logging API errors from each block separately. The clock and direct-message
 * loops end once the widget leaves its window, and the GLib timers only do work while the window
 * is active.
 */
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.I18n;
using Telronex.Core.Panel;
using Gdk;
using Adw;
using Gtk;

namespace Telronex.Desk.Views;

/// <summary>
/// The chat workspace: sidebar, hero, welcome tiles, conversation and composer.
/// </summary>
internal sealed partial class ChatPage
{
    /// <summary>Sidebar: AI identity, new chat, recent conversations and a usage footer.</summary>

    private Widget SideBar()
    {
        var box = Box.New(Orientation.Vertical, 10); _sideBar = box; box.AddCssClass("ory-sidebar");
        // 272 is a minimum width request; -1 leaves the height at its natural size.
        box.SetSizeRequest(272, -1);
        box.SetHexpand(false); // shrink rather than bulge when a long title has to wrap
        // AI identity — the chat window is with this companion
        var who = Box.New(Orientation.Horizontal, 10); Ui.Margins(who, 0, 0, 4, 7);
        var av = Ui.Avatar(40); av.AddCssClass("ory-side-av"); av.SetValign(Align.Center);
        LoadAvatar(av);
        TapToTalk(av);
        who.Append(av);
        var names = Box.New(Orientation.Vertical, 1); names.SetValign(Align.Center); // status stays centred beside the avatar
        names.Append(Ui.Label(_ai, "ory-ai-name"));
        var status = Box.New(Orientation.Horizontal, 6);
        var dot = Box.New(Orientation.Horizontal, 0); dot.AddCssClass("ory-online"); dot.SetValign(Align.Center);
        status.Append(dot); status.Append(Ui.Label(T("cm.roleF"), "ory-small"));
        names.Append(status);
        who.Append(names);
        box.Append(who);
        // New chat
        var newChat = Button.New(); newChat.AddCssClass("ory-newchat");
        var nrow = Box.New(Orientation.Horizontal, 10);
        var pen = Ui.Fa("\uF044", 14); pen.AddCssClass("ory-accent");
        nrow.Append(pen); nrow.Append(Label.New(T("cm.newChat")));
        newChat.SetChild(nrow);
        newChat.OnClicked += (_, _) => NewChat();
        box.Append(newChat);
        // Scrollable middle: side panel, direct messages, recent chats, then tools.
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetVexpand(true);
        var midB = Box.New(Orientation.Vertical, 0);
        midB.Append(_side);
        _dmHost.AddCssClass("ory-dm-sec");
        midB.Append(_dmHost);
        midB.Append(_sideConvs);
        // Tools: code entry and the media library — codes first.
        var sep2 = Separator.New(Orientation.Horizontal); sep2.AddCssClass("ory-cm-tools");
        _sideTools.Append(sep2);
        _sideTools.Append(_codeEntryHost);
        _sideTools.Append(SideRow("\uF87C", T("cm.lib.title"), null, false, false, _ => OpenMediaGallery(), false));
        midB.Append(_sideTools);
        scroll.SetChild(midB);
        box.Append(scroll);
        // Called here before any data has arrived; LoadAsync later calls the overload with the
        // dashboard result.
        BuildSide();
        // Footer: usage meter and the way to the dashboard.
        var foot = Box.New(Orientation.Vertical, 8); foot.AddCssClass("ory-sidefoot");
        var interRow = Box.New(Orientation.Horizontal, 0);
        var interLabel = Ui.Label(T("cm.inter"), "ory-small"); interLabel.SetHexpand(true);
        interRow.Append(interLabel);
        _interValue.AddCssClass("ory-inter-value");
        interRow.Append(_interValue);
        foot.Append(interRow);
        // The bar runs from 0 to 1 because ShowUsage feeds it a used/limit ratio capped at 1.
        _interBar.SetMinValue(0); _interBar.SetMaxValue(1);
        _interBar.AddCssClass("ory-interbar");
        foot.Append(_interBar);
        var brow = Box.New(Orientation.Horizontal, 10);
        brow.Append(Ui.Fa("\uF0DB", 13.5)); brow.Append(Ui.Label(T("cm.back"), "ory-side-text"));
        var toDashboard = Button.New(); toDashboard.SetChild(brow); toDashboard.AddCssClass("ory-side-item"); toDashboard.SetMarginTop(8);
        // "dashboard" goes through SetPanelMode's page lookup like any other name, and ends in the
        // dashboard branch when no registered page has that name.
        toDashboard.OnClicked += (_, _) => SetPanelMode(true, "dashboard");
        foot.Append(toDashboard);
        box.Append(foot);
        return box;
    }

    // ---------- Main ----------

    private Widget Main()
    {
        var col = Box.New(Orientation.Vertical, 0);
        col.SetHexpand(true);
        Ui.Margins(col, 12, 16, 16, 16);
        // Top bar: panel switch on the left, panel-edit on the right.
        var bar = Box.New(Orientation.Horizontal, 0);
        _collapseBtn.AddCssClass("flat"); _collapseBtn.AddCssClass("ory-muted-icon"); _collapseBtn.SetSizeRequest(36, 36);
        _collapseBtn.OnClicked += (_, _) => OnCollapse();
        bar.Append(_collapseBtn);
        var history = Button.New(); history.SetChild(Ui.Fa("\uF1DA", 16)); history.AddCssClass("flat"); history.AddCssClass("ory-muted-icon"); history.SetMarginStart(19);
        history.OnClicked += (_, _) => HistoryAsync(history);
        bar.Append(history);
        var shield = Button.New(); shield.SetChild(Ui.Icon("shield.svg", 18)); shield.AddCssClass("flat"); shield.SetMarginStart(14); shield.SetTooltipText(T("dp.title"));
        shield.OnClicked += (_, _) => _help.Toggle("data-protection");
        bar.Append(shield);
        var spacer = Box.New(Orientation.Horizontal, 0);
        spacer.SetHexpand(true);
        bar.Append(spacer);
        var edit = Button.New();
        edit.AddCssClass("ory-paneledit");
        var erow = Box.New(Orientation.Horizontal, 7);
        erow.Append(Ui.Fa("\uF044", 13, true));
        _panelEditText.SetText(T("cm.panelEdit"));
        erow.Append(_panelEditText);
        edit.SetChild(erow);
        // Opens the panel on the page named by the current chat tab, _tab.
        edit.OnClicked += (_, _) => SetPanelMode(true, _tab);
        bar.Append(edit);
        col.Append(bar);
        // Composer — chat home and conversation share this instance.
        BuildComposer();
        // Home (welcome)
        var home = Box.New(Orientation.Vertical, 0);
        home.SetMarginTop(16);
        // The avatar sits over a gradient ring — the same AI dot as the rail and the call screen.
        var ring = Box.New(Orientation.Vertical, 0);
        ring.AddCssClass("ory-hero-ring");
        ring.SetSizeRequest(90, 90);
        var heroOverlay = Overlay.New();
        heroOverlay.SetChild(ring);
        var heroAvatar = Ui.Avatar(82);
        heroAvatar.AddCssClass("ory-hero-img");
        heroAvatar.SetHalign(Align.Center); heroAvatar.SetValign(Align.Center);
        LoadAvatar(heroAvatar);
        TapToTalk(heroAvatar);
        heroOverlay.AddOverlay(heroAvatar);
        var heroGreen = Box.New(Orientation.Horizontal, 0);
        heroGreen.AddCssClass("ory-online-big");
        heroGreen.SetHalign(Align.End); heroGreen.SetValign(Align.End);
        Ui.Margins(heroGreen, 0, 5, 7, 0);
        heroOverlay.AddOverlay(heroGreen);
        heroOverlay.AddCssClass("ory-hero-av");
        heroOverlay.SetHalign(Align.Center);
        home.Append(heroOverlay);
        var name = Ui.Label(string.Format(T("chat.hello"), _ai), "ory-title");
        name.SetHalign(Align.Center);
        Ui.Margins(name, 14, 0, 8, 0);
        home.Append(name);
        _heroText.AddCssClass("ory-hero-text");
        Ui.OpenLinks(_heroText);
        _heroText.SetWrap(true);
        _heroText.SetJustify(Justification.Center);
        _heroText.SetMaxWidthChars(80);
        _heroText.SetMarginBottom(20);
        home.Append(_heroText);
        // A GTK widget has one parent, so _composeWrap sits in only one slot at a time; the bottom
        // slot added further down starts empty.
        _homeComposerSlot.SetMaximumSize(728); _homeComposerSlot.SetChild(_composeWrap); home.Append(_homeComposerSlot);
        home.Append(_chipsRow = Chips());
        _tiles.SetHomogeneous(true); // equal widths, even when titles wrap differently
        home.Append(_tiles);
        var homeClamp = Clamp.New();
        homeClamp.SetMaximumSize(728);
        homeClamp.SetChild(home);
        var homeScroll = ScrolledWindow.New();
        homeScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        homeScroll.SetChild(homeClamp);
        _stack.AddNamed(homeScroll, "home");
        // Conversation — narrow strip and composer both centre on 728px.
        Ui.Margins(_messages, 20, 0, 20, 0);
        // The message strip and the composer slots share the 728px maximum, so bubbles and input
        // line up on one centre line.
        _convClamp.SetMaximumSize(728); _convClamp.SetChild(_messages); _convScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _convScroll.SetChild(_convClamp);
        _stack.AddNamed(_convScroll, "conv");
        _stack.SetVexpand(true);
        col.Append(_stack);
        _bottomComposerSlot.SetMaximumSize(728); col.Append(_bottomComposerSlot);
        var over = Overlay.New();
        over.SetChild(col);
        // The drop frame overlays the whole column, so it covers both the home and conversation
        // views.
        over.AddOverlay(DropFrame());
        return over;
    }

    // ---------- Composer ----------

    private void BuildComposer()
    {
        // Both composer slots refer to _composeWrap, so there is one input buffer and draft text
        // survives switching between home and conversation.
        _composeWrap.Append(_composer); // both layout slots reference this single instance
        _disc.AddCssClass("ory-disc"); _disc.SetWrap(true); _disc.SetJustify(Justification.Center); _disc.SetMaxWidthChars(110);
        Ui.Margins(_disc, 9, 10, 10, 10);
        // Builds a link with an escaped label, so the translated label text cannot inject markup.
        string L(string url, string key) => $"<a href=\"{url}\">{GLib.Functions.MarkupEscapeText(T(key), -1)}</a>";
        // The AI name is put in before escaping, so it is escaped with the rest of the text; the
        // link tags are put in after escaping, so they stay live markup instead of becoming
        // literal text.
        _disc.SetMarkup(GLib.Functions.MarkupEscapeText(T("cm.disc").Replace("{n}", _ai), -1).Replace("{t}", L("https://service.example/terms", "cm.discT")).Replace("{p}", L("https://service.example/privacy", "cm.discP")));
        _composeWrap.Append(_disc);
        _composer.AddCssClass("ory-composer");
        _pendingBox.SetVisible(false); _composer.Append(_pendingBox);
        _input.SetWrapMode(WrapMode.WordChar);
        _input.SetSizeRequest(-1, 44);
        _input.AddCssClass("ory-input");
        var overlay = Overlay.New();
        overlay.SetChild(_input);
        _placeholder.SetText(T("cm.typeMsg").Replace("{ai}", _ai));
        _placeholder.AddCssClass("ory-placeholder");
        _placeholder.SetHalign(Align.Start);
        _placeholder.SetValign(Align.Start);
        // The placeholder lies over the text view; turning off targeting lets clicks reach the
        // input underneath.
        _placeholder.SetCanTarget(false);
        overlay.AddOverlay(_placeholder);
        // Shown only while the buffer has zero characters, so it disappears on the first keystroke
        // and comes back when the text is cleared.
        _input.GetBuffer().OnChanged += (_, _) => _placeholder.SetVisible(_input.GetBuffer().GetCharCount() == 0);
        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            // Enter sends only when the lowest modifier bit (GDK's Shift mask) is clear. Returning
            // true stops the newline from being inserted; Shift+Enter returns false, so the text
            // view inserts a line break.
            if ((e.Keyval == 65293 || e.Keyval == 65421 /* Return/Enter */) && ((int)e.State & 1) == 0)
            { SendAsync(); return true; }
            return false;
        };
        _input.AddController(keys);
        _composer.Append(overlay);
        var bottom = Box.New(Orientation.Horizontal, 8);
        var attach = Button.New(); attach.SetChild(Ui.Fa("\uF067", 16)); attach.AddCssClass("ory-composer-icon"); attach.SetTooltipText(T("cm.attach"));
        attach.OnClicked += (_, _) => PlusMenu(attach);
        bottom.Append(attach);
        var spacer = Box.New(Orientation.Horizontal, 0);
        spacer.SetHexpand(true);
        bottom.Append(spacer);
        var mic = Button.New(); mic.SetChild(Ui.Fa("\uF130", 16)); mic.AddCssClass("ory-composer-icon"); mic.SetTooltipText(T("cm.talk"));
        mic.OnClicked += (_, _) => StartVoice();
        bottom.Append(mic);
        _send.SetChild(Ui.Fa("\uF1D8", 16));
        _send.AddCssClass("ory-send");
        _send.SetTooltipText(T("cm.send"));
        // The send button also works as a stop button: while a send is busy it cancels the current
        // token instead of sending again.
        _send.OnClicked += (_, _) => { if (_busy) _sendCts?.Cancel(); else SendAsync(); };
        bottom.Append(_send);
        _composer.Append(bottom);
    }

    // ---------- Home content ----------

    private Widget Chips()
    {
        var row = Wrap.New();
        row.SetChildSpacing(10);
        row.SetLineSpacing(10);
        row.SetAlign(0.5f);
        Ui.Margins(row, 22, 0, 22, 0);
        // Each pair is a key and an icon glyph. For example, "talk" shows T("chip.talk") and
        // clicking it calls IntentAsync("talk").
        foreach (var (key, diamond) in new[] { ("talk", "\uF075"), ("create", "\uF304"), ("analyse", "\uE473"), ("automate", "\uF2F1"), ("search", "\uF002"), ("plan", "\uF073") })
        {
            var box = Box.New(Orientation.Horizontal, 8);
            var icon = Ui.Fa(diamond, 13.5); icon.AddCssClass("ory-accent");
            box.Append(icon);
            box.Append(Label.New(T("chip." + key)));
            var b = Button.New();
            b.SetChild(box);
            b.AddCssClass("ory-chip-pill");
            var k = key;
            b.OnClicked += (_, _) => IntentAsync(k);
            row.Append(b);
        }
        return row;
    }

    private async Task IntentAsync(string key)
    {
        // Records the chosen intent on the thread and clears any section, so the next exchange is
        // plain AI chat.
        _thread.Intent = key;
        _thread.Section = null; // back to AI chat
        ShowConversation();
        var typing = AddTyping();
        Greeting? g = null;
        // Asks the server for an intent greeting at "/intent/<key>". API, HTTP and JSON failures
        // are logged and leave g null, so the flow continues.
        try { g = await _chat.GreetingAsync(L, "/intent/" + key); }
        catch (Exception e) when (e is ApiException or HttpRequestException or System.Text.Json.JsonException)
        { Console.Error.WriteLine($"intent {key}: {e.Message}"); }
        // Runs on success and on failure, because the catch above swallows the listed errors.
        _messages.Remove(typing);
        // Falls back to the local "chip.<key>.ask" text when the server gave no greeting or only
        // whitespace.
        var line = string.IsNullOrWhiteSpace(g?.Text) ? T("chip." + key + ".ask") : g!.Text;
        AddBot(line);
        // The thread note keeps the line with its "**" bold markers removed.
        _thread.AddNote(line.Replace("**", ""));
        AddGreetChips(g?.Chips ?? []);
        _input.GrabFocus();
    }

    private async Task ClockAsync()
    {
        // The condition is checked after each one-second delay, so at least one tick always runs;
        // the loop ends on the first check after the widget is detached from its root.
        do { _clock.SetText(DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)); await Task.Delay(1000); }
        while (Widget.GetRoot() != null); // stop when the chat view is gone
    }

    /// <summary>The AI's portrait changed in Edit — swap it live everywhere.</summary>
    private void AvatarChanged(Uri? photo)
    {
        // Stored so avatars created later pick up the new picture.
        _aiAvatar = photo;
        foreach (var r in _avatars)
        {
            // _avatars holds weak references, so images that were already freed are skipped.
            if (!r.TryGetTarget(out var img)) continue;
            // A null photo means the portrait was removed, so the bundled avatar.png is shown
            // again.
            if (photo is null) img.SetFromFile(Ui.Asset("avatar.png"));
            else Ui.LoadAsync(photo, img.SetFromPaintable);
        }
        // An open voice panel is kept; a closed one is dropped so the next open builds it with the
        // new picture.
        if (_voicePanel is { Open: false }) _voicePanel = null; // re-raised with the new picture (only when closed)
    }

    /// <summary>Links to another page route here. Known sections and chat routes are tried first;
    /// any other page opens as a panel. A chat link with a path sends that path as a message.</summary>
    private void OpenPage(string page, string? path = null)
    {
        // A non-chat page tries a section first, then a chat route, and only then opens as a
        // panel. For example, NoCredits' ("billing", "/billing") becomes a billing panel unless
        // one of the first two handles it.
        if (page != "chat") { if (!TrySection(page, path) && !ChatRoute(page, path)) SetPanelMode(true, page, path); return; }
        SetPanelMode(false); // AI chat page
        if (string.IsNullOrWhiteSpace(path)) return;
        // The path goes into the input and is sent exactly as if the user had typed it.
        _input.GetBuffer().SetText(path, -1);
        SendAsync();
    }

    // Navigation history — back/forward leave panels one at a time, web-browser style.
    private void SetPanelMode(bool panel, string? page = null, string? path = null)
    {
        // The state being left: whether a panel is showing and which panel page is current.
        var prev = (Panel: _modes.GetVisibleChildName() != "chat", Page: _panelPage);
        // When returning to chat the page stays _panelPage, so going back restores the last panel
        // that was open.
        var cur = (Panel: panel, Page: panel ? page ?? _panelPage : _panelPage);
        // History is recorded only outside Back/Forward replays, only when the state changes, and
        // only if a panel is involved, so chat-to-chat moves leave no entry. As in a browser, a
        // new move clears forward history. For example, chat → billing pushes (false, oldPage).
        if (!_moving && prev != cur && (prev.Panel || cur.Panel)) { _backStack.Add(prev); _forwardStack.Clear(); }
        var kit = false;
        if (panel)
        {
            CloseCode();
            _panelPage = page ?? _panelPage;
            if (_panelPage == "ai")
            {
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
                // Each page is built and added to _modes once; after that it is only reopened.
                if (!_pages.TryGetValue(_panelPage, out var pg)) // cached — built once, reopened in place
                {
                    _pages[_panelPage] = pg = Pages.Create(_panelPage, OpenPage);
                    // Sign-out from the account page is passed up through this page's own event.
                    if (pg is AccountPage ac) ac.SignOutRequested += () => SignOutRequested?.Invoke();
                    _modes.AddNamed(pg.Widget, _panelPage);
                }
                // Open runs on every visit, the first included, so the path always takes effect.
                pg.Open(path);
            }
            else
            {
                // Anything else: the dashboard — the kit layout when available, otherwise the older dashboard page.
                _panelPage = "dashboard";
                // Reports whether the kit dashboard layout is used; the fallback DashboardPage is
                // built only when it is not and none exists yet.
                kit = KitDashboard();
                if (!kit && _dashboard is null)
                {
                    _dashboard = new DashboardPage { OpenPage = OpenPage };
                    _modes.AddNamed(_dashboard.Widget, "dashboard");
                }
            }
        }
        // Shows "chat" when no panel is requested, otherwise "kitdash" for the kit layout or the
        // page's own name.
        _modes.SetVisibleChildName(panel ? kit ? "kitdash" : _panelPage : "chat");
        // Array.IndexOf gives -1 when the page is not a tab.
        MarkTab(Array.IndexOf(TabPages, panel ? _panelPage : _tab)); MarkRail(panel ? _panelPage : _tab);
        _glow.SetTooltipText(T(panel ? "cm.bar" : "cm.back")); // tooltip follows the open mode
    }

    /// <summary>Go to a rail/menu section — router hook; reuses the chat window's router.</summary>
    public void Navigate(string page)
    {
        if (page == "chat") { SetPanelMode(false); return; }
        SetPanelMode(true, page);
    }

    public void Back() => Move(_backStack, _forwardStack);
    public void Forward() => Move(_forwardStack, _backStack);

    private void Move(List<(bool Panel, string Page)> from, List<(bool Panel, string Page)> to)
    {
        if (from.Count == 0) return;
        var last = from[^1]; from.RemoveAt(from.Count - 1);
        // Saves the state being left on the opposite stack, so Back followed by Forward returns to
        // it.
        to.Add((_modes.GetVisibleChildName() != "chat", _panelPage));
        _moving = true;
        // _moving keeps SetPanelMode from pushing history or clearing the forward stack; the
        // finally resets it even if navigation throws.
        try { SetPanelMode(last.Panel, last.Page); } finally { _moving = false; }
    }

    /// <summary>Open the conversation search when the search row is a button.</summary>
    public void Find()
    {
        // Does nothing unless the search row was built as a button.
        if (_searchRow is Button b) SearchAsync(b);
    }

    /// <summary>Dark ⇄ light, remembered in the preferences.</summary>
    public static void ToggleTheme()
    {
        var m = Adw.StyleManager.GetDefault();
        // "light" is true while the app is currently dark, which means the next scheme is light.
        var light = m.Dark;
        m.SetColorScheme(light ? Adw.ColorScheme.ForceLight : Adw.ColorScheme.ForceDark);
        Services.Prefs.Theme = light ? "light" : "dark";
        Services.Prefs.Save();
    }

    private async Task DmRefreshAsync()
    {
        // stop once this view is gone — otherwise every sign-in stacks another refresher
        do { await _dmSection.LoadAsync(); await Task.Delay(30000); }
        while (Widget.GetRoot() != null);
    }

    // ---------- Behind-the-panel background work ----------

    /// <summary>Refresh the AI-suggestions badge.</summary>
    private async Task SuggBadgeAsync()
    {
        var n = await new AiSuggestionsService(Services.Api).PendingAsync();
        // An empty badge text hides the badge instead of showing an empty pill.
        var text = AiSuggestionsService.Badge(n);
        _suggBadge.SetText(text);
        _suggBadge.SetVisible(text.Length > 0);
    }

    /// <summary>Mirror lines added on the server into the open AI thread.</summary>
    private async Task ServerLinesAsync()
    {
        // The 15-second timer checks this flag, so a slow fetch is never overlapped by another
        // one.
        _serverBusy = true;
        try
        {
            // Keeps a reference to the thread that started the fetch, for the comparison after the
            // await.
            var thread = _thread;
            var lines = await thread.ServerLinesAsync();
            // the customer may have reset/switched while this was in flight — never write the old reply into the new chat
            if (!ReferenceEquals(thread, _thread)) return;
            // Lines from the owner are shown on the owner's side; all others are shown as bot
            // lines.
            foreach (var line in lines) if (line.FromOwner) AddStoredOwner(line.Content); else AddStoredBot(line.Content);
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException) { }
        finally { _serverBusy = false; }
    }

    /// <summary>After sign-in: page-link routing, word filter, timezone, badge and server-line polling,
    /// a first-time nudge, and following replies that are still being generated.</summary>
    private async Task StartNoticesAsync()
    {
        // Guard flags keep repeated sign-ins from adding another link handler or timer to the same
        // page.
        if (!_pageLinks)
        {
            _pageLinks = true;
            Ui.PageLink += Route; // link to another page → its window, not the browser
        }
        // Started without awaiting, so the filter list loads in the background.
        Profanity.LoadAsync(Services.Api, L); // the word filter list

        new PanelService(Services.Api).EnsureTimezoneAsync(); // saves the account's timezone
        if (!_suggPolling) // AI-suggestions badge
        {
            _suggPolling = true;
            _suggBadge.AddCssClass("ory-badge"); _suggBadge.SetValign(Align.Center); _suggBadge.SetVisible(false);
            SuggBadgeAsync();
            // Returning true keeps the 25-second GLib timer running; it only refreshes while the
            // window is active.
            GLib.Functions.TimeoutAdd(0, 25000, () =>
            {
                if (Widget.GetRoot() is Gtk.Window w && w.IsActive) SuggBadgeAsync();
                return true;
            });
        }
        if (!_serverLines)
        {
            _serverLines = true;
            GLib.Functions.TimeoutAdd(0, 15000, () =>
            {
                // Skipped while a fetch is in flight, before the thread has a server id, or while
                // the window is inactive.
                if (!_serverBusy && _thread.Id != null && Widget.GetRoot() is Gtk.Window w && w.IsActive) ServerLinesAsync();
                return true;
            });
        }
        var start = new ChatStart(Services.Api);
        var nudge = await start.NudgeAsync();
        // The first-time nudge appears only when the server marks it new and the local thread has
        // no content yet.
        if (nudge is { New: true } && _thread.IsEmpty)
        {
            ShowConversation();
            AddBot(nudge.Message);
            _thread.AddNote(nudge.Message);
            if (nudge.Chips.Count > 0) AddPills([.. nudge.Chips]);
        }
        var pending = await start.AwaitingAsync(); // replies still being generated
        if (pending.Count == 0) return;
        ShowConversation();
        // Follows at most the first three pending replies, started together without awaiting.
        foreach (var id in pending.Take(3)) FollowAsync(id);
    }

    private async Task LoadAsync()
    {
        // Not awaited, so the notices run alongside the greeting, usage and dashboard loading.
        _ = StartNoticesAsync();
        try
        {
            var g = await _chat.GreetingAsync(L, "/dashboard");
            // A missing greeting text is rendered as empty markup.
            _heroText.SetMarkup(Ui.Markdown(g.Text ?? ""));
        }
        catch (ApiException e) { Console.Error.WriteLine("greeting: " + e.Message); }
        try { var u = await _chat.UsageAsync(); ShowUsage(u); }
        catch (ApiException e) { Console.Error.WriteLine("usage: " + e.Message); }
        await LoadConvsAsync();
        // The sidebar and tiles are rebuilt from the same dashboard result.
        try { var d = await _chat.DashboardAsync(); BuildSide(d); BuildTiles(d); }
        catch (ApiException e) { Console.Error.WriteLine("dashboard: " + e.Message); }
    }

    private void NoCredits()
    {
        // Guarded so the dialog appears at most once per page instance.
        if (_noCreditsShown) return;
        _noCreditsShown = true;
        var d = Adw.AlertDialog.New(T("chat.nocred.t"), T("chat.nocred.d"));
        d.AddResponse("x", T("chat.nocred.x"));
        d.AddResponse("go", T("chat.nocred.go"));
        d.SetResponseAppearance("go", ResponseAppearance.Suggested);
        // Escape or closing counts as "x", while pressing Enter picks "go".
        d.SetCloseResponse("x");
        d.SetDefaultResponse("go");
        d.OnResponse += (_, e) => { if (e.Response == "go") OpenPage("billing", "/billing"); };
        d.Present(Widget);
    }

    private void ShowUsage(Usage u)
    {
        // Handles the out-of-credits case first, so the dialog appears even as the meter updates.
        if (u.Out) NoCredits(); // out of credits → one prompt to buy a pack per session
        _interValue.SetText($"{u.Used} / {u.Limit}");
        // The ratio is capped at 1: Used 150 with Limit 100 fills the bar. A limit of 0 gives 0,
        // which avoids dividing by zero; Used 30 with Limit 120 gives 0.25.
        _interBar.SetValue(u.Limit > 0 ? Math.Min(1, (double)u.Used / u.Limit) : 0);
        _credits.SetText(u.LeftText);
    }
}
