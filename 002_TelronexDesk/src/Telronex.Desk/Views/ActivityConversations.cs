using Adw;
using Gsk;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Crm;

namespace Telronex.Desk.Views;

internal sealed class ActivityConversations : IActivitySection
{
    readonly Action<string, string> _openPage;
    string? _pendingOpen;
    ConvItem? _sel;
    ConvPane? _pane;
    uint _live;
    public Gtk.Widget Widget => _toasts;
    uint _searchT;
    Action? _closeDrawer;

    /// <summary>Drawer mode: the right pane is hidden, the list takes the whole area,
    /// and a selected conversation opens in an overlay drawer.</summary>
    bool _drawer;

    /// <summary>
    /// Only sets the mode and layout. OpenItem checks _drawer on every call, so this affects
    /// conversations opened afterwards.
    /// </summary>
    public void AsDrawer()
    {
        _drawer = true;
        _left.SetHexpand(true);
        _right.SetVisible(false);
    }

    readonly CrmA _crm = new(Services.Api, () => Services.Session.Token);
    readonly ToastOverlay _toasts = ToastOverlay.New();
    readonly Box _root = Box.New(Orientation.Horizontal, 14);
    readonly Label _n = ActivityAUi.Label("", "ory-aa-muted");
    readonly Box _sub = Box.New(Orientation.Horizontal, 10);
    readonly SearchEntry _search = SearchEntry.New();
    readonly Box _chips = Box.New(Orientation.Horizontal, 6);
    readonly Box _list = Box.New(Orientation.Vertical, 5);
    readonly Box _left;
    readonly Box _right = Box.New(Orientation.Vertical, 0);

    List<ConvItem> _all = [];
    List<ConvItem> _items = [];
    Dictionary<string, int> _counts = [];
    string _ch = "";
    string _sig = "";  // list signature; the live refresh redraws only when it changes
    bool _consent = true;

    public ActivityConversations(Action<string, string> openPage)
    {
        _openPage = openPage;
        Ui.Margins(_root, 24, 26, 20, 26);

        var left = _left = Box.New(Orientation.Vertical, 10);
        left.SetSizeRequest(360, -1);
        var head = Box.New(Orientation.Horizontal, 10);
        var icon = Ui.Fa("\uf83e", 19); icon.AddCssClass("ory-aa-cyan");
        head.Append(icon);
        head.Append(ActivityAUi.Label(ActivityAUi.T("act.conv.title"), "ory-aa-h1"));
        _n.SetValign(Align.End);
        head.Append(_n);
        left.Append(head);
        left.Append(_sub);
        _search.SetPlaceholderText(ActivityAUi.T("act.conv.ph"));
        left.Append(_search);
        var scr = ScrolledWindow.New(); scr.SetPolicy(PolicyType.Automatic, PolicyType.Never);
        scr.SetChild(_chips);
        left.Append(scr);
        var scroll = ScrolledWindow.New(); scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetVexpand(true);
        scroll.SetChild(_list);
        left.Append(scroll);
        _root.Append(left);

        _right.SetHexpand(true); _right.SetVexpand(true);
        _root.Append(_right);
        _toasts.SetChild(_root);
        Pick();
        _search.OnSearchChanged += (_, _) => Filter();
        // Poll the list while the view is shown and stop when it is hidden.
        _root.OnMap += (_, _) =>
        {
            // The guard keeps repeated map signals from starting a second timer. Returning true
            // keeps the 2000 ms source alive until unmap removes it.
            if (_live == 0)
                _live = GLib.Functions.TimeoutAdd(0, 2000, () => { _ = LiveAsync(); return true; });
        };
        _root.OnUnmap += (_, _) =>
        {
            // Zeroing the id lets the next map start a fresh timer. The open pane is paused rather
            // than discarded.
            if (_live != 0) GLib.Functions.SourceRemove(_live);
            _live = 0;
            _pane?.Stop(paused: true);
        };
    }

    // Open: optionally a record to be selected at opening.
    public void Open(string rest)
    {
        // Drops any query part, then reverses the escaping done by callers such as the overview.
        // For example, "a%2B12?x=1" becomes "+12".
        if (!string.IsNullOrEmpty(rest)) _pendingOpen = Uri.UnescapeDataString(rest.Split('?')[0]);
        _ = LoadAsync();
    }

    static void Clear(Box b)
    {
        Widget? c;
        while ((c = b.GetFirstChild()) != null) b.Remove(c);
    }

    /// <summary>Placeholder in the right pane when no record is selected.</summary>
    void Pick()
    {
        Clear(_right);
        var pick = ActivityAUi.Label(ActivityAUi.T("act.conv.pick"), "ory-aa-pick");
        pick.SetXalign(0.5f); pick.SetHexpand(true); pick.SetVexpand(true);
        _right.Append(pick);
    }

    async Task LoadAsync()
    {
        try
        {
            var data = await _crm.ConversationsAsync();
            // Returns before touching _all, so Consent shows the card instead of the loaded data.
            if (data.ConsentRequired) { Consent(data.TodayCount); return; }
            _consent = true;
            _all = data.Items ?? [];
            _items = [.. _all];
            _counts = data.Counts ?? [];
            // Storing the signature here stops the next live poll from redrawing a list it just
            // loaded.
            _sig = Sig(_all);
            HeaderCount();
            // Consent given: show the link that withdraws it.
            SubLine(hideLink: true);
            Render();
            // Runs after Render and may replace _items with the selected channel's server page.
            _ = LoadChannelAsync();
            OpenPending();
        } catch (ApiException e) { Console.Error.WriteLine($"conversations: {e.Message}"); }
    }

    /// <summary>Opens the record requested through Open, matched by the number or its last nine digits.</summary>
    void OpenPending()
    {
        var raw = _pendingOpen;
        if (raw == null) return;
        _pendingOpen = null;
        // Tries an exact match first, then compares the last nine digits. For example, "+34 600
        // 111 222" and "600111222" both end in "600111222". Numbers shorter than nine digits are
        // compared whole.
        var it = _all.FirstOrDefault(x => x.PhoneRaw == raw);
        if (it == null)
        {
            var d = CrmFormat.Digits(raw);
            var tail = d is { Length: > 0 } ? d[Math.Max(0, d.Length - 9)..] : "";
            it = tail.Length > 0
                ? _all.FirstOrDefault(x =>
                    CrmFormat.Digits(x.PhoneRaw) is { Length: > 0 } pd
                    && pd[Math.Max(0, pd.Length - 9)..] == tail)
                : null;
        }
        // No conversation with this number yet: open an empty one.
        it ??= new ConvItem(raw, null, null, null, null, false, 0, raw, null, null, null, CrmFormat.ChannelOf(raw), false);
        OpenItem(it);
    }

    void HeaderCount()
    {
        // A positive server "all" count wins; a missing or zero count falls back to the number
        // loaded locally.
        var all = _counts.TryGetValue("all", out var a) && a > 0 ? a : _all.Count;
        _n.SetText(all > 0 ? $"({all})" : "");
    }

    /// <summary>When the selected channel has more conversations on the server than are loaded
    /// locally, loads that channel's page from the server.</summary>
    async Task LoadChannelAsync()
    {
        // The channel is captured before the await, so a reply for an older channel can be
        // recognised and dropped.
        var want = _ch;
        if (want.Length == 0) return;
        var local = _all.Count(x => x.Channel == want);
        // A channel missing from _counts counts as 0 and is never fetched.
        if (_counts.GetValueOrDefault(want) <= local) return;
        try
        {
            var data = await _crm.ConversationsAsync(ch: want, limit: 200);
            // Drops the reply if the channel changed or a search was typed meanwhile, so it cannot
            // overwrite newer results.
            if (_ch != want || _search.GetText().Trim().Length > 0) return;
            _items = data.Items ?? [];
            Render();
        }
        catch (ApiException) { /* local data remains */ }
    }

    /// <summary>List signature: the shown fields of each item.</summary>
    static string Sig(List<ConvItem> l) =>
        string.Join('|', l.Select(x => $"{x.PhoneRaw}~{x.Name}~{x.Text}~{x.When}~{x.Status}~{x.Msgs}"));

    /// <summary>Refreshes the list in the background while no search is typed. Nothing is redrawn
    /// until the list changes (otherwise the scroll position would be lost); the counts are also refreshed.</summary>
    async Task LiveAsync()
    {
        // Skipped while searching so that search results are not replaced by the plain list.
        if (!_consent || _search.GetText().Trim().Length > 0) return;
        try
        {
            var data = await _crm.ConversationsAsync();
            // Checked again after the await because the user may have typed during the request.
            if (data.ConsentRequired || _search.GetText().Trim().Length > 0) return;
            var sig = Sig(data.Items ?? []);
            // Counts and the header are refreshed only when the signature changes.
            if (sig == _sig) return;        // unchanged: does not touch the list
            _sig = sig;
            _all = data.Items ?? [];
            _items = [.. _all];
            _counts = data.Counts ?? [];
            HeaderCount();
            Render();
            _ = LoadChannelAsync();
        }
        catch (ApiException e) when (e.SignedOut)
        { if (_live != 0) GLib.Functions.SourceRemove(_live); _live = 0; }
        catch (ApiException) { /* a network blip: try again next round */ }
    }

    /// <summary>The subtitle, optionally followed by a link that withdraws consent.</summary>
    void SubLine(bool hideLink)
    {
        Clear(_sub);
        var sub = ActivityAUi.Label(ActivityAUi.T("act.conv.sub"), "ory-aa-sub", markup: true);
        sub.SetMaxWidthChars(34);
        _sub.Append(sub);
        // When hideLink is true, the withdraw-consent button is added; when false, only the
        // subtitle is shown.
        if (!hideLink) return;
        var hide = Button.New();
        var hl = Label.New("");
        // The translated text is escaped before being wrapped in markup, so characters such as &
        // or < do not break parsing.
        hl.SetMarkup("<u>" + GLib.Functions.MarkupEscapeText(ActivityAUi.T("act.conv.c_hide"), -1) + "</u>");
        hide.SetChild(hl);
        hide.AddCssClass("ory-aa-hide");
        hide.SetValign(Align.End);
        hide.OnClicked += async (_, _) => await SetConsentAsync(false);
        _sub.Append(hide);
    }
    
    void Consent(int today)
    {
        // With _consent false, both Filter and LiveAsync return early.
        _consent = false;
        _n.SetText("");
        SubLine(hideLink: false);
        Clear(_chips); Clear(_list);
        var card = Box.New(Orientation.Vertical, 8);
        card.AddCssClass("ory-aa-consent");
        var top = Box.New(Orientation.Horizontal, 8);
        var icon = Ui.Fa("\uf3ed", 15); icon.AddCssClass("ory-aa-cyan");
        top.Append(icon);
        top.Append(ActivityAUi.Label(ActivityAUi.T("act.conv.c_title"), "ory-aa-consent-t", markup: true));
        card.Append(top);
        card.Append(ActivityAUi.Label(ActivityAUi.T("act.conv.c_body"), "ory-aa-muted", markup: true));
        if (today > 0)
            card.Append(ActivityAUi.Label($"{today} {ActivityAUi.T("act.conv.c_today")}", "ory-aa-tiny"));
        var acc = Button.NewWithLabel(ActivityAUi.T("act.conv.c_accept"));
        acc.AddCssClass("ory-aa-consent-btn");
        acc.SetHalign(Align.Start);
        acc.OnClicked += async (_, _) => await SetConsentAsync(true);
        card.Append(acc);
        _list.Append(card);
        // No record stays open behind the consent card.
        _pane?.Stop(); _pane = null;
        Pick();
    }

    async Task SetConsentAsync(bool on)
    {
        // Reloads after the change so the server decides whether the list or the consent card
        // appears.
        try { await _crm.ConsentAsync(on); await LoadAsync(); }
        catch (ApiException e) { Console.Error.WriteLine($"consent: {e.Message}"); }
    }

    /// <summary>
    /// Local filtering by name and phone digits, followed by a delayed server search
    /// once at least two characters are typed, since only the latest conversations are in memory.
    /// </summary>
    void Filter()
    {
        if (!_consent) return;
        var q = _search.GetText().Trim().ToLowerInvariant();
        // Each keystroke cancels any server search that has not started yet.
        if (_searchT != 0) GLib.Functions.SourceRemove(_searchT);
        _searchT = 0;
        // An empty query restores the full loaded list and schedules no server search.
        if (q.Length == 0) { _items = [.. _all]; Render(); return; }
        // Phone digits are matched only when the query contains digits; otherwise only names are
        // matched.
        var qd = CrmFormat.Digits(q);
        _items = _all.Where(x =>
            (x.Name ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
            (qd.Length > 0 && CrmFormat.Digits(x.PhoneRaw).Contains(qd, StringComparison.Ordinal))).ToList();
        Render();
        // The server search runs only after at least two characters and 300 ms without typing.
        if (q.Length >= 2)
            _searchT = GLib.Functions.TimeoutAdd(0, 300, () =>
            {
                _searchT = 0;        // the source ends itself, so the next keystroke must not remove it
                _ = ServerSearchAsync();
                return false;
            });
    }

    async Task ServerSearchAsync()
    {
        var q = _search.GetText().Trim();
        try
        {
            var data = await _crm.ConversationsAsync(q, limit: 50);
            if (_search.GetText().Trim() != q) return;     // the text changed while searching
            // An empty server reply does not clear what the local filter found.
            if ((data.Items ?? []).Count == 0) return;     // keep the locally filtered items
            _items = data.Items;
            Render();
        }
        // Failure: the local result remains.
        catch (ApiException) { }
    }



    void Render()
    {
        Clear(_chips);
        // Chips only for the channels that have conversations, plus "all" and the selected one.
        foreach (var ch in CrmWords.Channels.Where(c => c.Length == 0 || _counts.GetValueOrDefault(c) > 0 || c == _ch))
        {
            var cnt = ch.Length == 0
                ? (_counts.TryGetValue("all", out var a) ? a : _all.Count)
                : _counts.GetValueOrDefault(ch);
            var chbox = Box.New(Orientation.Horizontal, 6);
            chbox.Append(ActivityAUi.Icon(CrmWords.ChannelIcon(ch), 11.5));
            chbox.Append(Label.New(ActivityAUi.W.Channel(ch)));
            var cl = Label.New(cnt.ToString(System.Globalization.CultureInfo.InvariantCulture));
            cl.SetOpacity(0.85);
            chbox.Append(cl);
            var b = Button.New();
            b.SetChild(chbox);
            b.AddCssClass("ory-aa-chch");
            if (ch == _ch) b.AddCssClass("on");
            var code = ch;
            b.OnClicked += (_, _) =>
            {
                _ch = code;
                // Starting again from _all keeps a previous channel page or search result from
                // leaking into the new channel.
                _items = [.. _all]; // start from the loaded list again
                Render();
                _ = LoadChannelAsync(); // if the channel is not fully loaded, the server provides its page
            };
            _chips.Append(b);
        }

        Clear(_list);
        var items = (_ch.Length > 0 ? _items.Where(x => x.Channel == _ch) : _items)
            .Where(x => !ConvPane.Deleted.Contains(x.PhoneRaw ?? "")).ToList();
        if (items.Count == 0)
        {
            // The "none" text means filters hid everything; the coach row appears only when
            // nothing is loaded at all.
            if (_all.Count > 0)
            {
                _list.Append(ActivityAUi.Label(ActivityAUi.T("act.conv.none"), "ory-aa-empty"));
                return;
            }
            _list.Append(CoachRow());
            return;
        }
        foreach (var it in items)
            _list.Append(Item(it));
    }

    /// <summary>Empty-state hint with a button that opens the chat with a prepared prompt.</summary>
    Widget CoachRow()
    {
        var (text, prompt) = ActivityAUi.W.Coach("conversations", Services.Session.Me?.RealName);
        var row = Box.New(Orientation.Horizontal, 12);
        Ui.Margins(row, 14, 4, 14, 4);
        var ava = ActivityAUi.AiPhoto(40); ava.SetValign(Align.Start);
        row.Append(ava);
        var col = Box.New(Orientation.Vertical, 8);
        col.Append(ActivityAUi.Label(text, "ory-aa-coach", markup: true));
        var btn = ActivityAUi.Btn(ActivityAUi.T("act.lead.coach_btn"), "\uf086", "ok");
        btn.SetHalign(Align.Start);
        btn.OnClicked += (_, _) => _openPage("chat", prompt);
        col.Append(btn);
        row.Append(col);
        return row;
    }

    /// <summary>Contact shown beside the name: the phone number if any,
    /// otherwise the email, if any.</summary>
    static string PhoneText(ConvItem it) => it.PhoneHidden ? "" :
        !string.IsNullOrEmpty(it.PhoneDisplay) ? "+" + CrmFormat.Digits(it.PhoneDisplay)
        : !string.IsNullOrEmpty(it.Email) ? it.Email! : "";

    Widget Item(ConvItem it)
    {
        var row = Box.New(Orientation.Horizontal, 10);
        row.Append(ActivityAUi.Avatar(CrmFormat.Initials(it.Name), 38, true));
        var col = Box.New(Orientation.Vertical, 2) ;col.SetHexpand(true);
        var top = Box.New(Orientation.Horizontal, 8);
        var who = Label.New("");
        var ph = PhoneText(it);
        // Both the name and the contact are escaped because they are placed inside Pango markup.
        who.SetMarkup(GLib.Functions.MarkupEscapeText(it.Name ?? "", -1) +
            (ph.Length > 0 ? "  <span size='small' weight='normal' foreground='#00d4e8'>"
                + GLib.Functions.MarkupEscapeText(ph, -1) + "</span>" : ""));
        who.AddCssClass("ory-aa-who");
        who.SetXalign(0); who.SetEllipsize(Pango.EllipsizeMode.End); who.SetHexpand(true);
        top.Append(who);
        top.Append(ActivityAUi.Label(it.WhenLocal ?? it.When ?? "", "ory-aa-when"));
        col.Append(top);
        var bot = Box.New(Orientation.Horizontal, 8);
        var content = Box.New(Orientation.Horizontal, 5);
        content.SetHexpand(true);
        var chIcon = ActivityAUi.Icon(CrmWords.ChannelIcon(it.Channel), 11.5);
        chIcon.AddCssClass("ory-aa-tiny");
        content.Append(chIcon);
        var msg = ((string.IsNullOrEmpty(it.Sale) ? "" : it.Sale + " | ") + it.Text).Trim();
        var prev = ActivityAUi.Label(msg.Length > 0 ? msg : "-", "ory-aa-muted-s");
        prev.SetEllipsize(Pango.EllipsizeMode.End); prev.SetMaxWidthChars(30);
        content.Append(prev);
        bot.Append(content);
        var stLabel = Label.New(ActivityAUi.W.ConvStatus(it.Status));
        stLabel.AddCssClass("ory-aa-pill");
        // Only these three statuses add a CSS class of the same name.
        if (it.Status is "sold" or "booked" or "pending") stLabel.AddCssClass(it.Status);
        stLabel.SetValign(Align.Center);
        bot.Append(stLabel);
        col.Append(bot);
        row.Append(col);
        var b = Button.New();
        b.SetChild(row); b.AddCssClass("ory-aa-conv");
        // Selection is compared by PhoneRaw because Render rebuilds the buttons, and records may
        // be replaced, for example after a rename.
        if (_sel != null && _sel.PhoneRaw == it.PhoneRaw) b.AddCssClass("sel");
        b.SetTooltipText(it.Name + " " + msg);
        b.OnClicked += (_, _) => OpenItem(it);
        return b;
    }





    void OpenItem(ConvItem it)
    {
        _sel = it;
        Render();
        // Stop the previous pane so that it does not keep running behind the new one.
        _pane?.Stop();
        // Closes the drawer of the previously opened pane, if any.
        _closeDrawer?.Invoke();
        // Captured by the close callback and assigned only after the pane exists (see the drawer
        // branch). Outside drawer mode it stays null.
        Action? closeDrawer = null;
        _pane = new ConvPane(_crm, _toasts, _openPage, it,
            () => 
            {
                _sel = null; _pane = null;
                closeDrawer?.Invoke();    // close the drawer so the old pane is not left behind
                Pick();
                _ = LoadAsync();  // reload the list to reflect the change
            },
            // The name was changed: update the local lists so the list shows it immediately,
            // without waiting for the next reload.
            name =>
            {
                // Both lists are patched because _items may hold a server page or search result
                // that is not part of _all.
                _all = [.. _all.Select(x => x.PhoneRaw == it.PhoneRaw ? x with { Name = name } : x)];
                _items = [.. _items.Select(x => x.PhoneRaw == it.PhoneRaw ? x with { Name = name } : x)];
                Render();
            });
        if (_drawer) { closeDrawer = _closeDrawer = OpenDrawer(_pane); return; }
        Clear(_right);
        _right.Append(_pane.Widget);
    }

    /// <summary>
    /// Shows the conversation pane as a drawer on the outermost overlay, with a dimmed area
    /// on the left. Returns the action that closes it, or null when there is no overlay.
    /// </summary>
    Action? OpenDrawer(ConvPane pane)
    {
        Overlay? top = null;
        // Walks every ancestor and keeps the last overlay found, which is the outermost one.
        for (Widget? p = _root.GetParent(); p != null; p = p.GetParent())
            if (p is Overlay ov) top = ov;
        if (top == null) return null;

        var layer = Box.New(Orientation.Horizontal, 0);
        // The dimmed area on the left: clicking it closes the drawer.
        var dim = Box.New(Orientation.Horizontal, 0);
        dim.AddCssClass("ory-dw-dim");
        dim.SetHexpand(true);
        layer.Append(dim);
        var card = Box.New(Orientation.Vertical, 0);
        card.AddCssClass("ory-dw");
        // The drawer is 92% of the overlay width, clamped to 320–560. For example, 500 gives 460,
        // 800 gives 560, and 300 gives 320.
        card.SetSizeRequest(Math.Min(560, Math.Max(320, (int)(top.GetWidth() * 0.92))), -1);
        pane.Widget.SetVexpand(true);
        card.Append(pane.Widget);
        layer.Append(card);
        top.AddOverlay(layer);
        bool open = true;
        // Removes the drawer layer once.
        void Close()
        {
            // The open flag makes Close safe to call more than once, from both the dim click and
            // the closeDrawer callers.
            if (!open) return;
            open = false;
            top.RemoveOverlay(layer);
        }
        var click = GestureClick.New();
        // Unlike the pane's own close callback, this clears the selection without reloading the
        // list.
        click.OnPressed += (_, _) => { pane.Stop(); Close(); _sel = null; _pane = null; Render(); };
        dim.AddController(click);
        return Close;
    }
}
