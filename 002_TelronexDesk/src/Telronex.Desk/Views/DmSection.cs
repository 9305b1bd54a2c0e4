/*
 * Builds the direct-message list in a sidebar box and a conversation panel laid over an Overlay.
 * LoadAsync pulls threads and the unread total from DmService, and Render rebuilds the sidebar
 * from those fields. Clicking a row calls Open, which removes any earlier panel, builds the panel
 * widgets into fields, paints them, runs a full fetch and starts a 3-second poll loop tagged with
 * a generation number. FetchAsync merges messages newer than _lastId, then either repaints or
 * appends bubbles, and marks the thread read. SendAsync, ActAsync and the game buttons all call
 * DmService and then refetch, while Close bumps the generation so stale polls stop.
 */
using System.Globalization;
using System.Text.Json;
using Adw;
using GLib;
using Gdk;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Dm;
using Telronex.Core.I18n;
using Action = System.Action;
using Uri = System.Uri;

namespace Telronex.Desk.Views;

/// <summary>
/// 私信列表与会话面板。
/// </summary>
internal sealed class DmSection
{
    /// <summary>
    /// The language is read at call time, so a language change shows up on the next Render or
    /// Paint.
    /// </summary>
    static Lang L => TelronexApp.Lang;
    static string T(string key) => Strings.Get(L, key);
    /// <summary>
    /// Gives null for a key the current language lacks, so DmService.ErrorText can tell a missing
    /// translation from a real one.
    /// </summary>
    static string Maybe(string key) => Strings.Has(L, key) ? Strings.Get(L, key) : null;
    static string T(string key, string h) => T(key).Replace("{h}", h);

    /// <summary>
    /// One service instance serves the list, the panel and the game buttons.
    /// </summary>
    readonly DmService _dm = new(Services.Api);
    readonly Box _host;
    readonly Overlay _overlay;

    /// <summary>
    /// Holds the threads from the last successful LoadAsync. A failed load leaves the previous list
    /// in place.
    /// </summary>
    List<DmThread> _threads = [];
    int _unread;
    /// <summary>
    /// _loaded hides the empty hint until the first load succeeds. _newOpen says whether the
    /// new-conversation form is shown.
    /// </summary>
    bool _loaded, _newOpen;
    /// <summary>
    /// Caches the form so that Render, which clears the host, re-appends the same widgets with
    /// their typed text and error intact.
    /// </summary>
    Widget _form;

    public DmSection(Box host, Overlay overlay)
    {
        _host = host;
        _overlay = overlay;
        // Draws the header with an empty list straight away, before any load has run.
        Render();
    }

    /// <summary>重拉会话列表，只更新角标与列表，不惊动正开着的会话。</summary>
    public async Task LoadAsync()
    {
        try
        {
            var result = await _dm.ThreadsAsync();
            _threads = result.Threads;
            _unread = result.Unread;
            _loaded = true;
            // Render rebuilds only the sidebar host. The panel lives in the overlay, so an open
            // conversation is left alone.
            Render();
        }
        catch (ApiException e)
        {
            // 打不开列表不该把左栏拖坏；留空、下次刷新再试。
            Console.Error.WriteLine("dm threads: " + e.Message);
        }
    }

    /// <summary>
    /// Detaches the first child repeatedly until none remain.
    /// </summary>
    static void Clear(Box box)
    {
        while (box.GetFirstChild() is { } w) box.Remove(w);
    }

    void Render()
    {
        // Every call is a full rebuild, and row buttons are recreated each time. That is how the
        // "on" highlight follows _cur.
        Clear(_host);

        // 顶栏：标题、未读角标与「+」。
        var head = Box.New(Orientation.Horizontal, 8);
        Ui.Margins(head, 0, 4, 8, 12);
        head.Append(Ui.Label(T("dm.sec"), "ory-dm-title"));
        if (_unread > 0) head.Append(Badge(_unread));
        var spacer = Box.New(Orientation.Horizontal, 0);
        spacer.SetHexpand(true);
        head.Append(spacer);
        var add = Button.NewWithLabel("+");
        add.AddCssClass("ory-dm-add");
        add.SetTooltipText(T("dm.add"));
        // The "+" button toggles the form and re-renders. When the form closes, the else branch
        // below drops the cached form.
        add.OnClicked += (_, _) => { _newOpen = !_newOpen; Render(); };
        head.Append(add);
        _host.Append(head);

        if (_newOpen)
        {
            // Reuses the cached form when one exists. A LoadAsync re-render while the form is open
            // therefore keeps what the user typed.
            _form ??= NewForm();
            _host.Append(_form);
        }
        else _form = null;     // 关掉时一并丢掉，下次打开是空白的而非残留的错误

        foreach (var thread in _threads) _host.Append(Row(thread));

        // The hint needs three things: a successful load, zero threads and a closed form. This
        // keeps it from flashing at startup or under the form.
        if (_threads.Count == 0 && _loaded && !_newOpen)
        {
            var empty = Ui.Label(T("dm.empty"), "ory-dm-empty", wrap: true);
            Ui.Margins(empty, 0, 12, 0, 12);
            _host.Append(empty);
        }
    }

    static Label Badge(int n)
    {
        // Invariant culture formats the count the same way in every locale.
        var badge = Label.New(n.ToString(CultureInfo.InvariantCulture));
        badge.AddCssClass("ory-badge");
        badge.SetValign(Align.Center);
        return badge;
    }

    Widget NewForm()
    {
        var form = Box.New(Orientation.Vertical, 8);
        Ui.Margins(form, 0, 8, 10, 8);

        var handle = Entry.New();
        handle.SetPlaceholderText(T("dm.handle"));
        handle.SetMaxLength(31);
        handle.AddCssClass("ory-field");
        var first = Entry.New();
        first.SetPlaceholderText(T("dm.first"));
        first.SetMaxLength(2000);
        first.AddCssClass("ory-field");
        var error = Ui.Label("", "ory-error", wrap: true);
        error.SetVisible(false);

        var row = Box.New(Orientation.Horizontal, 6);
        row.SetHalign(Align.End);
        var cancel = Button.NewWithLabel(T("dm.cancel"));
        var go = Button.NewWithLabel(T("dm.send"));
        go.AddCssClass("suggested-action");

        // A local function bound to this form instance's entries, error label and button.
        async Task StartAsync()
        {
            // Trims first, then strips leading "@", so " @Ann " becomes "Ann". An empty handle
            // only moves focus to that field.
            var peer = handle.GetText().Trim().TrimStart('@');
            if (peer.Length == 0) { handle.GrabFocus(); return; }
            // The emptiness check uses the trimmed message, but the untrimmed text is what gets
            // sent.
            if (first.GetText().Trim().Length == 0) { first.GrabFocus(); return; }

            // The button stays disabled while the request runs, so repeated clicks cannot start
            // duplicates. The finally block re-enables it on every path.
            go.SetSensitive(false);
            error.SetVisible(false);
            try
            {
                var result = await _dm.StartAsync(peer, first.GetText());
                if (!result.Ok || result.Thread is null)
                {
                    // Errors name the peer as "@" plus the lowercased handle, so "Ann" appears as
                    // "@ann".
                    error.SetText(DmService.ErrorText(result.Error, "@" + peer.ToLowerInvariant(), Maybe));
                    error.SetVisible(true);
                    return;
                }
                // _newOpen is cleared before LoadAsync, so the Render inside it drops the form and
                // lists the new thread. If that load fails, it only logs, and Open still runs.
                _newOpen = false;
                await LoadAsync();
                Open(result.Thread);
            }
            catch (ApiException)
            {
                error.SetText(T("dm.e_gen"));
                error.SetVisible(true);
            }
            finally { go.SetSensitive(true); }
        }

        cancel.OnClicked += (_, _) => { _newOpen = false; Render(); };
        go.OnClicked += (_, _) => _ = StartAsync();
        // 两个输入框都是「回车即用」。
        handle.OnActivate += (_, _) => first.GrabFocus();
        first.OnActivate += (_, _) => _ = StartAsync();

        row.Append(cancel);
        row.Append(go);
        form.Append(handle);
        form.Append(first);
        form.Append(error);
        form.Append(row);
        return form;
    }

    Widget Row(DmThread t)
    {
        // A missing counterpart is replaced by an all-null person so the row still renders. Its At
        // supplies the display text.
        var who = t.With ?? new DmPerson(null, null, null);
        var row = Box.New(Orientation.Horizontal, 10);
        row.Append(Avatar(who, 34));

        var text = Box.New(Orientation.Vertical, 0);
        text.SetHexpand(true);
        text.SetValign(Align.Center);
        var name = Label.New("");
        // The display name is added as secondary text only when both name and handle are
        // non-empty. Everything is markup-escaped because SetMarkup parses Pango markup.
        var full = !string.IsNullOrEmpty(who.Name) && !string.IsNullOrEmpty(who.Handle)
            ? $"  <span size='small' weight='normal' alpha='70%'>{GLib.Functions.MarkupEscapeText(who.Name, -1)}</span>"
            : "";
        name.SetMarkup($"<b>{GLib.Functions.MarkupEscapeText(who.At, -1)}</b>{full}");
        name.SetXalign(0);
        name.SetEllipsize(Pango.EllipsizeMode.End);
        name.AddCssClass("ory-dm-name");
        text.Append(name);
        // Incoming threads get their own subtitle style class.
        var sub = Ui.Label(DmService.Subtitle(t, T), t.Incoming ? "ory-dm-sub-req" : "ory-dm-sub");
        sub.SetEllipsize(Pango.EllipsizeMode.End);
        text.Append(sub);
        row.Append(text);

        var right = Box.New(Orientation.Vertical, 3);
        // The time column appears only when UpdatedAt is set. It is formatted relative to the
        // current local time.
        if (t.UpdatedAt is { } at) right.Append(Ui.Label(DmService.When(at, DateTimeOffset.Now), "ory-tiny"));
        if (t.Unread > 0)
        {
            var badge = Badge(t.Unread);
            badge.SetHalign(Align.End);
            right.Append(badge);
        }
        row.Append(right);

        var rowButton = Button.New();
        rowButton.SetChild(row);
        rowButton.AddCssClass("ory-side-item");
        rowButton.AddCssClass("ory-dm-row");
        // _cur is null while no panel is open, so no row is highlighted then.
        if (_cur?.Id == t.Id) rowButton.AddCssClass("on");
        // Passes this row's thread snapshot to Open. FetchAsync later swaps it for the server
        // copy.
        rowButton.OnClicked += (_, _) => Open(t);
        return rowButton;
    }

    static Widget Avatar(DmPerson w, int size)
    {
        // 相对路径按站点地址补全，完整 URL 原样使用。
        if (w.Avatar is { Length: > 0 } a && (a.StartsWith('/') || a.StartsWith("http", StringComparison.Ordinal)))
        {
            var image = Ui.Avatar(size);
            // Uri(base, a) resolves "/x" against the base address, while an absolute "http…" value
            // replaces the base entirely.
            Ui.LoadAsync(new Uri(TelronexApi.BaseUri, a), image.SetFromPaintable);
            image.SetValign(Align.Center);
            return image;
        }
        // 无头像时退回名字首字母。
        var letter = Label.New((w.Handle is { Length: > 0 } h ? h : w.Name is { Length: > 0 } n ? n : "?")[..1].ToUpperInvariant());
        letter.AddCssClass("ory-dm-letter");
        letter.SetSizeRequest(size, size);
        letter.SetValign(Align.Center);
        return letter;
    }

    // ---------------------------------------------------------- 会话面板 --

    Box _panel, _body;
    Box _headSlot, _bannerSlot;   // 页头/提示条各自一格，刷新时只换这两格，不动正在打字的输入框
    ScrolledWindow _bodyScroll;
    Entry _write;
    Button _send;
    Label _sendError;
    DmThread _cur;
    /// <summary>
    /// Messages of the open thread in the order they were appended. _lastId is the Id of the last
    /// one appended and serves as the cursor for incremental fetches.
    /// </summary>
    readonly List<DmMessage> _msgs = [];
    long _lastId;
    Widget _backdrop;
    int _polling;              // 每次开关自增：指向旧会话的轮询靠它自己把自己看死

    void Open(DmThread t)
    {
        // Close bumps _polling and removes any earlier panel and backdrop, so at most one panel
        // exists at a time.
        Close();
        _cur = t;
        _msgs.Clear();
        // A zero cursor means nothing has been shown yet. The full fetch below sets it.
        _lastId = 0;

        // 面板外点一下即关闭。
        var backdrop = Box.New(Orientation.Vertical, 0);
        backdrop.AddCssClass("ory-dm-backdrop");
        var dismiss = GestureClick.New();
        dismiss.OnReleased += delegate { Close(); };
        backdrop.AddController(dismiss);
        _backdrop = backdrop;
        // The backdrop is added before the panel, so the panel sits above it and only clicks
        // outside the panel reach the dismiss gesture.
        _overlay.AddOverlay(backdrop);

        _panel = Box.New(Orientation.Vertical, 0);
        _panel.AddCssClass("ory-dm-panel");
        // Asks for 460 px width with natural height, pinned to the right edge.
        _panel.SetSizeRequest(460, -1);
        _panel.SetHalign(Align.End);
        _headSlot = Box.New(Orientation.Vertical, 0);
        _panel.Append(_headSlot);
        _bannerSlot = Box.New(Orientation.Vertical, 0);
        _panel.Append(_bannerSlot);

        _body = Box.New(Orientation.Vertical, 6);
        Ui.Margins(_body, 12, 12, 12, 12);
        _bodyScroll = ScrolledWindow.New();
        _bodyScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _bodyScroll.SetVexpand(true);
        _bodyScroll.SetChild(_body);
        _panel.Append(_bodyScroll);

        _sendError = Ui.Label("", "ory-error", wrap: true);
        Ui.Margins(_sendError, 0, 12, 6, 12);
        _sendError.SetVisible(false);
        _panel.Append(_sendError);

        var foot = Box.New(Orientation.Horizontal, 8);
        foot.AddCssClass("ory-dm-foot");
        _write = Entry.New();
        _write.SetPlaceholderText(T("dm.write"));
        _write.SetMaxLength(2000);
        _write.SetHexpand(true);
        _write.AddCssClass("ory-dm-write");
        _write.OnActivate += (_, _) => SendAsync();
        var key = EventControllerKey.New();
        // Only the one keyval checked here closes the panel, and returning true consumes it. Every
        // other key returns false and reaches the entry.
        key.OnKeyPressed += (_, e) => { if (e.Keyval != 0xff1b) return false; Close(); return true; };
        _write.AddController(key);
        foot.Append(_write);
        _send = Button.New();
        _send.SetChild(Ui.Fa("\uF1D8", 15));
        _send.AddCssClass("ory-send");
        _send.SetTooltipText(T("dm.send"));
        _send.OnClicked += (_, _) => SendAsync();
        foot.Append(_send);
        _panel.Append(foot);

        _overlay.AddOverlay(_panel);
        // Paints the header and an empty body right away, before the messages arrive from the full
        // fetch.
        Paint(full: true);
        // Re-renders the list so the opened thread's row gets the "on" class.
        Render();
        _ = FetchAsync(full: true);

        // Sets this session's generation. Any later Open or Close bumps _polling, and this loop
        // exits on its next tick.
        var run = ++_polling;
        _ = PollAsync(run);
        _write.GrabFocus();
    }

    async Task PollAsync(int run)
    {
        while (true)
        {
            // The check follows the delay, so a stale loop may sleep up to 3 seconds before it
            // ends.
            await Task.Delay(3000);
            // 换了会话、关了面板、登出了 —— 任一发生轮询手动收线，
            // 不能让一个迟到的 tick 把已经不是当前心向的会话写回去。
            if (run != _polling || _cur is null) return;
            // Awaiting the fetch keeps ticks from overlapping. The next delay starts only after
            // this fetch finishes.
            await FetchAsync(full: false);
        }
    }

    void Close()
    {
        // Bumps the generation even when nothing is open, so any running poll loop ends.
        _polling++;
        if (_panel is not null) _overlay.RemoveOverlay(_panel);
        if (_backdrop is not null) _overlay.RemoveOverlay(_backdrop);
        _panel = null;
        _backdrop = null;
        // Re-renders only when a conversation was open, to drop the row highlight. Open calls
        // Close every time, so with nothing open this costs nothing.
        if (_cur is not null)
        {
            _cur = null;
            Render();
        }
    }

    /// <summary>
    /// 换掉页头与提示条；<paramref name="full"/> 时连消息列表一起重画 ——
    /// 轮询那条路专门只动提示条，输入框正打到一半不能被刷掉。
    /// </summary>
    void Paint(bool full)
    {
        // Returns when no conversation is current or the slots were never built.
        if (_cur is null || _headSlot is null || _bannerSlot is null || _body is null) return;
        var who = _cur.With ?? new DmPerson(null, null, null);

        // The header is rebuilt on every call, so the person and the block/unblock label follow
        // the latest _cur.
        Clear(_headSlot);
        var head = Box.New(Orientation.Horizontal, 10);
        head.AddCssClass("ory-dm-head");
        var back = IconButton("\uF060", T("dm.close"));
        back.OnClicked += delegate { Close(); };
        head.Append(back);
        head.Append(Avatar(who, 38));
        var who2 = Box.New(Orientation.Vertical, 0);
        who2.SetValign(Align.Center);
        who2.SetHexpand(true);
        who2.Append(Ui.Label(who.At, "ory-dm-head-name"));
        if (!string.IsNullOrEmpty(who.Handle) && !string.IsNullOrEmpty(who.Name)) who2.Append(Ui.Label(who.Name, "ory-small"));
        head.Append(who2);
        // 拉黑与删除收进「⋯」菜单。
        var more = MenuButton.New();
        more.SetChild(Ui.Fa("\uF142", 16));
        more.AddCssClass("flat");
        more.SetTooltipText(T("dm.more"));
        var pop = Popover.New();
        var menu = Box.New(Orientation.Vertical, 2);
        var blockH = Button.NewWithLabel(T(_cur.BlockedByMe ? "dm.unblock" : "dm.block"));
        blockH.AddCssClass("flat");
        // Reads _cur when clicked rather than when painted, so the action matches the current
        // block state.
        blockH.OnClicked += (_, _) => { pop.Popdown(); _ = ActAsync(_cur is { BlockedByMe: true } ? "unblock" : "block"); };
        var delH = Button.NewWithLabel(T("dm.del"));
        delH.AddCssClass("flat");
        delH.AddCssClass("destructive-action");
        delH.OnClicked += (_, _) => { pop.Popdown(); _ = ActAsync("delete"); };
        menu.Append(blockH);
        menu.Append(delH);
        pop.SetChild(menu);
        more.SetPopover(pop);
        head.Append(more);
        _headSlot.Append(head);

        Clear(_bannerSlot);
        if (Banner(_cur) is { } banner) _bannerSlot.Append(banner);

        // Blocking disables typing and sending. The repaint after an unblock fetch turns them back
        // on.
        _write?.SetSensitive(!_cur.BlockedByMe);
        _send?.SetSensitive(!_cur.BlockedByMe);

        // A partial paint stops here. FetchAsync appends new bubbles itself in that case.
        if (!full) return;
        Clear(_body);
        foreach (var m in _msgs) _body.Append(Message(m));
        ScrollToEnd();
    }

    /// <summary>
    /// 按会话状态给出提示条：收到的请求、已发出的请求、已拉黑；其余情况没有提示条。
    /// </summary>
    Widget Banner(DmThread t)
    {
        var with = (t.With ?? new DmPerson(null, null, null)).At;
        string text;
        var row = Box.New(Orientation.Horizontal, 6);
        row.SetMarginTop(8);
        // Checks run in order Incoming, Outgoing, BlockedByMe, and only the first true state
        // produces a banner. Any other state returns null.
        if (t.Incoming)
        {
            text = T("dm.in_banner", with);
            // Each tuple gives the label key, the action word sent to ActAsync, and whether the
            // button is styled as the suggested action.
            foreach (var (key, what, accent) in new[] { ("dm.accept", "accept", true), ("dm.decline", "decline", false), ("dm.block", "block", false) })
            {
                var b = Button.NewWithLabel(T(key));
                if (accent) b.AddCssClass("suggested-action");
                var handler = what;
                b.OnClicked += (_, _) => _ = ActAsync(handler);
                row.Append(b);
            }
        }
        else if (t.Outgoing) text = T("dm.out_banner", with);
        else if (t.BlockedByMe)
        {
            text = T("dm.blk_banner", with);
            var b = Button.NewWithLabel(T("dm.unblock"));
            b.OnClicked += (_, _) => _ = ActAsync("unblock");
            row.Append(b);
        }
        else return null;

        var box = Box.New(Orientation.Vertical, 0);
        box.AddCssClass("ory-dm-banner");
        box.Append(Ui.Label(text, "ory-dm-banner-text", wrap: true));
        // Appends the button row only when it holds buttons, which leaves the outgoing banner as
        // text alone.
        if (row.GetFirstChild() is not null) box.Append(row);
        return box;
    }

    Widget Message(DmMessage m)
    {
        var wrap = Box.New(Orientation.Vertical, 3);
        wrap.AddCssClass(m.Mine ? "ory-dm-me" : "ory-dm-them");
        wrap.SetHalign(m.Mine ? Align.End : Align.Start);

        // A null text shows as an empty label.
        var text = Label.New(m.Text ?? "");
        text.SetWrap(true);
        text.SetWrapMode(Pango.WrapMode.WordChar);   // 中文没有空格，Word 会把一串字横向撑破
        text.SetMaxWidthChars(44);
        text.SetXalign(0);
        text.SetSelectable(true);
        wrap.Append(text);

        // Adds a game line only for "game" messages whose Meta is a JSON object. Other kinds show
        // text and time only.
        if (m.Kind == "game" && m.Meta is { } meta && meta.ValueKind == JsonValueKind.Object)
            wrap.Append(GameLine(m, meta));

        // Own non-game messages add " · " and a seen or sent label after the relative time.
        var time = Label.New(DmService.When(m.At, DateTimeOffset.Now) + (m.Mine && m.Kind != "game" ? " · " + T(m.Seen ? "dm.seen" : "dm.sent") : ""));
        time.AddCssClass("ory-dm-time");
        time.SetHalign(Align.End);
        wrap.Append(time);
        return wrap;
    }

    Widget GameLine(DmMessage m, JsonElement meta)
    {
        // A missing "status" or "room" property yields null.
        var status = meta.TryGetProperty("status", out var s) ? s.GetString() : null;
        var room = meta.TryGetProperty("room", out var r) ? r.GetString() : null;

        // Accept and refuse buttons appear only for a pending invite from the other side that
        // carries a room. Every other case shows a status note.
        if (status == "pending" && !m.Mine && !string.IsNullOrEmpty(room))
        {
            var row = Box.New(Orientation.Horizontal, 6);
            row.SetMarginTop(6);
            foreach (var (key, ok) in new[] { ("dm.g_ok", true), ("dm.g_no", false) })
            {
                var b = Button.NewWithLabel(T(key));
                b.OnClicked += async (_, _) =>
                {
                    // The button stays disabled during the request and is re-enabled only on
                    // failure. On success the full refetch redraws the body, replacing these
                    // buttons.
                    b.SetSensitive(false);
                    try
                    {
                        await _dm.AuthorizeGameAsync(room, ok);
                        await FetchAsync(full: true);
                    }
                    catch (ApiException ex) { Console.Error.WriteLine("dm game: " + ex.Message); b.SetSensitive(true); }
                };
                row.Append(b);
            }
            return row;
        }

        // "ok" and "no" map to localized notes. Any other status, including null, gives an empty
        // label.
        var note = Label.New(status switch
        {
            "ok" => "✓ " + T("dm.g_okd"),
            "no" => T("dm.g_nod"),
            _ => "",
        });
        note.AddCssClass("ory-dm-time");
        note.SetHalign(Align.Start);
        return note;
    }

    static Button IconButton(string glyph, string name)
    {
        var b = Button.New();
        b.SetChild(Ui.Fa(glyph, 16));
        b.AddCssClass("flat");
        b.AddCssClass("ory-muted-icon");
        b.SetTooltipText(name);
        return b;
    }

    async Task FetchAsync(bool full)
    {
        if (_cur is null) return;
        // Keeps the id from before the await, so a switched or closed conversation can be detected
        // afterwards.
        var id = _cur.Id;
        try
        {
            // Passes 0 for a full load and the _lastId cursor otherwise.
            var page = await _dm.MessagesAsync(id, full ? 0 : _lastId);
            if (_cur is null || _cur.Id != id) return;   // 响应回来前面板已关、或已是别的会话

            // Compares against the old thread before _cur is replaced by the server copy.
            var stateChanged = page.Thread.State != _cur.State;
            _cur = page.Thread;
            if (full) _msgs.Clear();
            // The Id filter drops anything already shown. With _lastId 41 and page ids 40, 41 and
            // 42, only 42 is appended.
            var fresh = page.Messages.Where(m => full || m.Id > _lastId).ToList();
            _msgs.AddRange(fresh);
            // The cursor moves to the Id of the last fresh item in page order.
            if (fresh.Count > 0) _lastId = fresh[^1].Id;

            // A changed state needs a full repaint, because the banner, menu label and input
            // sensitivity all depend on it.
            if (full || stateChanged) Paint(full: true);          // 状态变过 → 提示条要换句子
            else if (_body is not null && fresh.Count > 0)
            {
                foreach (var m in fresh) _body.Append(Message(m));
                ScrollToEnd();
            }

            // 拿到对方的消息 → 立刻标记已读，不等轮询周期。
            if (full || page.Messages.Any(m => !m.Mine))
            {
                await _dm.ActAsync(id, "read");
                await LoadAsync();
            }
        }
        catch (ApiException e)
        {
            // 失败只记日志，下一个 tick 会再试。
            Console.Error.WriteLine("dm messages: " + e.Message);
        }
    }

    async Task SendAsync()
    {
        if (_cur is null || _write is null || _sendError is null) return;
        // Trimmed text is what gets sent, and blank input does nothing.
        var text = _write.GetText().Trim();
        if (text.Length == 0) return;
        _sendError.SetVisible(false);
        _write.SetText("");            // 先清，避免一发一改成了重复发送

        try
        {
            var result = await _dm.SendAsync(_cur.Id, text);
            if (!result.Ok)
            {
                _write.SetText(text);  // 让人改完再发，不能把一整句话丢了
                _sendError.SetText(DmService.ErrorText(result.Error, (_cur.With ?? new DmPerson(null, null, null)).At, Maybe));
                _sendError.SetVisible(true);
                return;
            }
            // An incremental fetch appends the just-sent message. The list reload refreshes
            // subtitles and time.
            await FetchAsync(false);
            await LoadAsync();
        }
        catch (ApiException)
        {
            _write.SetText(text);
            _sendError.SetText(T("dm.e_gen"));
            _sendError.SetVisible(true);
        }
    }

    async Task ActAsync(string what)
    {
        // Acts only while a panel is open, since the menu and banner buttons exist only inside it.
        if (_cur is null || _panel is null) return;
        var id = _cur.Id;
        var who = (_cur.With ?? new DmPerson(null, null, null)).At;

        // 拉黑与删除先问一声；婉拒与解除不问
        if (what is "block" or "delete" && !await ConfirmAsync(what == "block" ? T("dm.blk_sure", who) : T("dm.del_sure"), T(what == "block" ? "dm.block" : "dm.del"))) return;

        try
        {
            await _dm.ActAsync(id, what);
            // Decline and delete close the panel and refresh the list. Other actions refetch fully
            // so the banner and menu show the new state.
            if (what is "decline" or "delete") { Close(); await LoadAsync(); return; }
            await FetchAsync(full: true);
            await LoadAsync();
        }
        catch (ApiException e) { Console.Error.WriteLine($"dm {what}: " + e.Message); }
    }

    Task<bool> ConfirmAsync(string text, string yes)
    {
        // The task completes with the first response. TrySetResult ignores any later one.
        var done = new TaskCompletionSource<bool>();
        var dialog = Adw.AlertDialog.New(null, text);
        dialog.AddResponse("cancel", T("dm.cancel"));
        dialog.AddResponse("yes", yes);
        dialog.SetResponseAppearance("yes", ResponseAppearance.Destructive);
        // Closing the dialog without choosing counts as "cancel" and resolves to false.
        dialog.SetCloseResponse("cancel");
        dialog.OnResponse += (_, e) => done.TrySetResult(e.Response == "yes");
        dialog.Present(_overlay);
        return done.Task;
    }

    /// <summary>
    /// Runs on an idle callback with priority 200, after pending work such as layout has run, so
    /// the upper bound already includes the newly appended bubbles.
    /// </summary>
    void ScrollToEnd() => GLib.Functions.IdleAdd(200, () =>
    {
        if (_bodyScroll is not null)
        {
            var adj = _bodyScroll.GetVadjustment();
            // Setting the value to upper lands at the bottom, because the adjustment clamps it to
            // upper minus the page size.
            adj.SetValue(adj.GetUpper());
        }
        return false;     // 只跑一次
    });
}
