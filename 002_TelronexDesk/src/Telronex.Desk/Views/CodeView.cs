/*
 * Builds the coding-assistant screen: a conversation column with a composer, and a side panel with
 * an editor, a terminal, and either a browser (server mode) or changes and preview tabs (local
 * mode). In server mode each send, continuation and confirmation goes through CodeService, and
 * HandleAsync renders the reply, then chains another continuation or shows a confirm card. In
 * local mode a LocalAgent per project folder runs the steps and raises events that Post replays on
 * the GLib main loop. The shared _busy flag gates sends and project switches, and _seen records
 * per turn box how many actions were already echoed to the terminal. A 400 ms timer re-runs
 * Layout, which acts only when the width changes and turns the panel into an overlay drawer at
 * 1024 px and below.
 */
using System.Web;
using Telronex.Core.I18n;
using Telronex.Core.Code.Local;
using UI = Telronex.Desk.Views.Ui;
using Telronex.Core;
using Telronex.Core.Api;
using Telronex.Core.Mailbox;
using Telronex.Core.Code;
using Telronex.Core.Connectors;
using Adw;
using Gdk;
using Gtk;
using Pango;

namespace Telronex.Desk.Views;

/// <summary>
/// TELRONEX Code — the coding assistant.
/// Web: talks to the server (CodeService).
/// Released local mode: the chat runs on the computer — files, terminal and
/// preview are local tools, the server only decides.
/// </summary>
internal sealed class CodeView
{
    /// <summary>
    /// _svc serves the server-mode chat, terminal, file and history calls and supplies every
    /// localized string through T; _local keeps the preferences, folders and projects on disk, and
    /// Save persists them.
    /// </summary>
    private readonly CodeService _svc;
    private readonly CodeLocal _local;
    private readonly Func<string> _aiName;
    private readonly Func<Uri?> _aiAvatar;
    private readonly Action<string, string> _openPage;

    /// <summary>
    /// The root overlay is what the view exposes: it holds _paned as its child and, on narrow
    /// widths, hosts the panel as an overlay drawer instead.
    /// </summary>
    private readonly Overlay _root = Overlay.New();
    /// <summary>
    /// The start child is the conversation (with the project rail in local mode); the end child is
    /// the panel, attached only in the wide layout while it is not hidden.
    /// </summary>
    private readonly Paned _paned = Paned.New(Orientation.Horizontal);
    private readonly Box _main = Box.New(Orientation.Vertical, 0);
    private readonly Box _panel = Box.New(Orientation.Vertical, 0);
    private readonly ScrolledWindow _scroll = ScrolledWindow.New();
    /// <summary>
    /// The transcript column: the welcome page, user bubbles, one box per assistant turn and the
    /// read-only banner all live here, and ClearMsgs empties it.
    /// </summary>
    private readonly Box _msgs = Box.New(Orientation.Vertical, 16);
    private readonly Label _topServer = Label.New("");
    private readonly TextView _input = TextView.New();
    private readonly Label _placeholder = Label.New("");
    private readonly Button _send = Button.New();

    /// <summary>
    /// The last status the server returned. Its Host decides whether the server terminal, the
    /// server file tree and the source switch can be used, and a failed refresh leaves the previous
    /// value in place.
    /// </summary>
    private CodeStatus? _st;
    /// <summary>
    /// Server-mode working directory reported by replies and terminal runs; SetCwd ignores empty
    /// values so the last known directory survives, and SetProject sets it to "." in local mode.
    /// </summary>
    private string _cwd = "";
    /// <summary>
    /// Set through SetBusy while a turn is in flight. SendAsync, OpenArchivedAsync, the new-chat
    /// button, OpenProjectAsync and UndoAllAsync return early while it is true.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The pause the server attached to its last reply: "time" makes the view continue on its own,
    /// "confirm" shows a confirm card and waits for the user.
    /// </summary>
    private CodePause? _pending;
    /// <summary>
    /// _panelHidden applies only to the wide layout and _drawerOpen only to the narrow one, so each
    /// mode keeps its own open state across the breakpoint; _narrow is recomputed by Layout.
    /// </summary>
    private bool _panelHidden;
    private bool _drawerOpen;
    private bool _narrow;
    /// <summary>
    /// Confirm cards on screen; RemoveCardsAndStart takes them out before the next send so an old
    /// card cannot answer a newer pause.
    /// </summary>
    private readonly HashSet<Widget> _cards = [];
    /// <summary>
    /// Per turn box, the number of actions already echoed to the terminal. AfterTurn skips that
    /// many, so a reply that repeats the whole turn prints only what is new: a first reply with 2
    /// actions prints both and stores 2, a continuation listing 5 prints the last 3 and stores 5.
    /// </summary>
    private readonly Dictionary<Box, int> _seen = new();
    /// <summary>
    /// Starts at -1 so the first tick with a real allocation always lays out.
    /// </summary>
    private int _lastWidth = -1;
    /// <summary>
    /// The right-hand button box of the top bar, captured by BuildMain so LocalBuild can prepend
    /// the stop and palette buttons to it.
    /// </summary>
    private Box? _localTop;

    /// <summary>
    /// The welcome page currently in the transcript, if any; it is removed by the first send.
    /// </summary>
    private Widget? _start;
    /// <summary>
    /// The spinner row of each turn box. Fail uses it to take the row out; HandleAsync only drops
    /// the entry because FillTurn clears the box anyway.
    /// </summary>
    private readonly Dictionary<Box, Widget> _thinking = [];

    public Widget Widget => _root;
    public CodeStatus? Status => _st;

    // The chat's own bar over the builder: its sidebar, its history, the data
    // protection and the way to the panel — the chat page acts on each.
    public event Action? SideToggled;
    public event Action<Widget>? HistoryRequested;
    public event Action? ShieldRequested;
    public event Action? PanelRequested;
    private readonly Button _sideBtn = Button.New();
    private readonly Label _panelLabel = Label.New("");

    /// <summary>The sidebar toggle shows whether the chat's sidebar is open.</summary>
    public void SetSideOpen(bool open)
    {
        _sideBtn.SetChild(UI.Fa(open ? "\uF100" : "\uF101", 15));
        _sideBtn.SetTooltipText(Strings.Get(TelronexApp.Lang, open ? "cm.collapse" : "cm.expand"));
    }

    /// <summary>The panel button's words, as the chat's own.</summary>
    public void SetPanelLabel(string text) => _panelLabel.SetText(text);

    /// <summary>
    /// BuildMain has to run before LocalBuild because it sets _localTop, and BuildPanel picks its
    /// tabs from LocalOn. Both building steps run before the paned is filled and the resize hooks
    /// are added.
    /// </summary>
    public CodeView(Lang lang, Func<string> aiName, Func<Uri?> aiAvatar, Action<string, string> openPage)
    {
        _svc = new CodeService(Services.Api, lang);
        _local = new CodeLocal(Services.DataDir);
        _aiName = aiName;
        _aiAvatar = aiAvatar;
        _openPage = openPage;
        _root.SetHexpand(true);
        _root.SetVexpand(true);

        BuildMain();
        BuildPanel();

        // LocalBuild returns _main alone in server mode and a box holding the project rail and
        // _main in local mode; _localTop is non-null here because BuildMain just set it.
        _paned.SetStartChild(LocalBuild(_localTop!));
        // The conversation side takes the extra width on a window resize and the panel keeps its
        // own. Neither side may shrink below its size request, so the panel never goes under its
        // 300 px.
        _paned.SetResizeStartChild(true);
        _paned.SetShrinkStartChild(false);
        _paned.SetResizeEndChild(false);
        _paned.SetShrinkEndChild(false);
        _paned.SetWideHandle(true);
        _root.SetChild(_paned);

        // A moved handle is remembered as the panel width only in the wide layout with the panel
        // attached. The width is the allocated width minus the handle position, so 1400 wide at
        // position 900 stores 500; results of 200 or less are not stored. A position set by Layout
        // itself also notifies here, so a clamped width is saved back the same way.
        _paned.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() != "position" || _narrow || _panelHidden || _paned.GetEndChild() is null) return;
            int w = _paned.GetAllocatedWidth() - _paned.GetPosition();
            if (w > 200) { _local.Prefs.PanelWidth = w; _local.Save(); }
        };
        // A double click on the paned resets the stored width to 0, which makes Layout fall back
        // to its default of 500 px in local mode or 400 px in server mode.
        GestureClick drag = GestureClick.New();
        drag.OnPressed += (_, e) =>
        {
            if (e.NPress != 2) return;
            _local.Prefs.PanelWidth = 0;
            _local.Save();
            Layout(force: true);
        };
        _paned.AddController(drag);

        // The tick repeats every 400 ms for the life of the view because it always returns true.
        // It does nothing while the view is not inside a window, and Layout returns at once when
        // the width is unchanged.
        GLib.Functions.TimeoutAdd(0, 400, () =>
        {
            if (_root.GetRoot() is null) return true;
            Layout(false);
            return true;
        });
    }

    /// <summary>
    /// Both helpers forward to the service's string lookup; the two-argument form passes x for the
    /// string's placeholder.
    /// </summary>
    private string T(string key) => _svc.T(key);
    private string T(string key, string x) => _svc.T(key, x);

    /// <summary>
    /// Every piece of text placed into a SetMarkup call goes through this Pango escape first; -1
    /// lets GLib measure the whole string.
    /// </summary>
    private static string Esc(string s) => GLib.Functions.MarkupEscapeText(s, -1);

    /// <summary>
    /// The settled sizes: the panel takes its width out of the conversation (the
    /// conversation never gets narrower than 380px). Narrow screens turn it into a
    /// drawer over the conversation instead. GTK only re-allocates on resize, so a
    /// tick retries until the sizes are real; only changes re-paint, never every tick.
    /// </summary>
    private void Layout(bool force)
    {
        // Nothing is allocated yet when the width is 0 or less. Toggling passes force because it
        // changes the placement without changing the width.
        int w = _root.GetAllocatedWidth();
        if (w <= 0 || (!force && w == _lastWidth)) return;
        _lastWidth = w;
        LocalLayout(w);

        // 1024 px is the breakpoint: at or below it the panel becomes a drawer over the
        // conversation.
        _narrow = w <= 1024;
        // A widget can have only one parent, so the panel is detached from the paned or the
        // overlay before it is placed again.
        Widget? parent = _panel.GetParent();
        // A panel that is already a paned child is removed through the paned itself.
        if (parent is not null)
        {
            if (parent == _paned) _paned.SetEndChild(null);
            else _root.RemoveOverlay(_panel);
        }

        if (_narrow)
        {
            if (_drawerOpen)
            {
                _panel.SetHalign(Align.End);
                // The drawer takes 94% of the width, capped at 560 px: at 800 px wide 752 is
                // capped to 560, at 500 px wide it is 470.
                _panel.SetSizeRequest((int)Math.Min(w * 0.94, 560), -1);
                _panel.AddCssClass("ory-code-drawer");
                _root.AddOverlay(_panel);
            }
            // A closed drawer leaves the panel detached and the paned without an end child, so the
            // conversation gets the full width.
            return;
        }

        _panel.RemoveCssClass("ory-code-drawer");
        _panel.SetHalign(Align.Fill);
        _panel.SetSizeRequest(300, -1);
        // The size request is reset for the wide layout even while hidden, so a later ShowPanel
        // starts from the 300 px minimum.
        if (_panelHidden) return;
        _paned.SetEndChild(_panel);
        // The stored width wins when positive; otherwise local mode gets a wider default than
        // server mode.
        double want = _local.Prefs.PanelWidth > 0 ? _local.Prefs.PanelWidth : (LocalOn ? 500.0 : 400.0);
        // The upper bound keeps the conversation at 380 px or more. At 1200 px wide a wanted 500
        // stays 500 and the handle goes to 700; at 1100 px a wanted 900 is cut to 720 and the
        // handle goes to 380. Wide mode only starts above 1024 px, so w - 380 always exceeds 320
        // here.
        double pw = Math.Clamp(want, 300, Math.Max(320, w - 380));
        _paned.SetPosition((int)(w - pw));
    }

    private void TogglePanel()
    {
        // Only the current mode's flag flips; the other mode keeps its own state until the width
        // crosses the breakpoint.
        if (_narrow) _drawerOpen = !_drawerOpen; else _panelHidden = !_panelHidden;
        Layout(force: true);
    }

    private void ShowPanel()
    {
        if (_narrow) _drawerOpen = true; else _panelHidden = false;
        Layout(force: true);
    }

    private void HidePanel()
    {
        // Both flags are set, so the panel stays hidden whichever side of the breakpoint the
        // window ends up on.
        _drawerOpen = false;
        _panelHidden = true;
        Layout(force: true);
    }

    /// <summary>
    /// Builds the small icon buttons used in the top bar, the panel tabs bar and the browser bar;
    /// the name doubles as the tooltip.
    /// </summary>
    private static Button IconBtn(string glyph, string name, Action click, bool regular = false)
    {
        Button b = Button.New();
        b.SetChild(UI.Fa(glyph, 13, regular));
        b.AddCssClass("ory-code-ib");
        b.SetTooltipText(name);
        b.SetValign(Align.Center);
        b.OnClicked += (_, _) => click();
        return b;
    }

    // --- Main area -----------------------------------------------------------

    private void BuildMain()
    {
        // The top bar is a CenterBox: navigation buttons at the start, the title and server label
        // in the centre, and the new-chat and panel toggles at the end.
        _main.SetHexpand(true);

        // TELRONEX Code + the server.
        CenterBox top = CenterBox.New();
        top.AddCssClass("ory-code-top");
        Box left = Box.New(Orientation.Horizontal, 8);
        Label ico = UI.Fa("\uF121", 14);
        ico.AddCssClass("ory-accent");
        left.Append(ico);
        left.Append(UI.Label("TELRONEX Code", "ory-code-title"));
        // This label shows the server line in server mode and the open project in local mode;
        // PaintServer and PaintLocalTop write it, and the palette popover hangs off it.
        _topServer.AddCssClass("ory-code-server");
        _topServer.SetEllipsize(EllipsizeMode.End);
        _topServer.SetMaxWidthChars(48);
        left.Append(_topServer);
        top.SetCenterWidget(left);

        Box start = Box.New(Orientation.Horizontal, 8);
        _sideBtn.AddCssClass("flat");
        _sideBtn.AddCssClass("ory-muted-icon");
        // The side, history, shield and panel buttons only raise events for the hosting page to
        // act on. History passes its own button so the handler can anchor a popup to it.
        _sideBtn.OnClicked += (_, _) => SideToggled?.Invoke();
        SetSideOpen(false);
        start.Append(_sideBtn);
        Button history = Button.New();
        history.SetChild(UI.Fa("\uF1DA", 16));
        history.AddCssClass("flat");
        history.AddCssClass("ory-muted-icon");
        history.OnClicked += (_, _) => HistoryRequested?.Invoke(history);
        start.Append(history);
        Button shield = Button.New();
        shield.SetChild(UI.Icon("shield.svg", 18));
        shield.AddCssClass("flat");
        shield.SetTooltipText(Strings.Get(TelronexApp.Lang, "dp.title"));
        shield.OnClicked += (_, _) => ShieldRequested?.Invoke();
        start.Append(shield);
        Box panelRow = Box.New(Orientation.Horizontal, 7);
        panelRow.Append(UI.Fa("\uF044", 13, true));
        panelRow.Append(_panelLabel);
        Button panel = Button.New();
        panel.SetChild(panelRow);
        panel.AddCssClass("ory-paneledit");
        panel.OnClicked += (_, _) => PanelRequested?.Invoke();
        start.Append(panel);
        top.SetStartWidget(start);

        Box right = Box.New(Orientation.Horizontal, 8);
        // A new chat is ignored while a turn is running; the task is started and not awaited.
        right.Append(IconBtn("\uF067", T("ai_new"), () => { if (!_busy) _ = FreshChatAsync(); }));
        right.Append(IconBtn("\uF120", T("panel_toggle"), TogglePanel));
        top.SetEndWidget(right);
        _main.Append(top);
        _localTop = right;

        Adw.Clamp clamp = Adw.Clamp.New();
        clamp.SetMaximumSize(800);
        _msgs.AddCssClass("ory-code-msgs");
        clamp.SetChild(_msgs);
        // No horizontal scrolling; the 800 px clamp keeps the transcript column readable on wide
        // windows.
        _scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _scroll.SetChild(clamp);
        _scroll.SetVexpand(true);
        _main.Append(_scroll);

        Box composer = Box.New(Orientation.Horizontal, 8);
        composer.AddCssClass("ory-code-composer");
        Overlay overlay = Overlay.New();
        _input.SetWrapMode(Gtk.WrapMode.WordChar);
        _input.SetAcceptsTab(false);
        _input.AddCssClass("ory-code-input");
        _input.SetHexpand(true);
        ScrolledWindow inputScroll = ScrolledWindow.New();
        inputScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        // The composer grows with its text up to 200 px and scrolls past that.
        inputScroll.SetMaxContentHeight(200);
        inputScroll.SetPropagateNaturalHeight(true);
        inputScroll.SetChild(_input);
        overlay.SetChild(inputScroll);
        _placeholder.SetText(T("ai_ph"));
        _placeholder.AddCssClass("ory-code-ph");
        _placeholder.SetHalign(Align.Start);
        _placeholder.SetValign(Align.Start);
        // The placeholder cannot take pointer events, so clicks on it reach the text view
        // underneath.
        _placeholder.SetCanTarget(false);
        overlay.AddOverlay(_placeholder);
        overlay.SetHexpand(true);
        // The placeholder shows only while the buffer is empty, whatever the text is.
        _input.GetBuffer().OnChanged += (_, _) => _placeholder.SetVisible(InputText().Length == 0);
        // Enter sends (Shift+Enter inserts a line).
        EventControllerKey keys = EventControllerKey.New();
        keys.OnKeyPressed += (__, e) =>
        {
            // Returning false for Shift+Enter lets the text view insert the newline itself;
            // returning true for plain Enter stops the text view from inserting one.
            bool enter = e.Keyval is 0xff0dU or 0xff8dU;
            if (!enter || (e.State & ModifierType.ShiftMask) != 0) return false;
            _ = SendAsync();
            return true;
        };
        _input.AddController(keys);
        composer.Append(overlay);
        _send.SetChild(UI.Fa("\uf1d8", 15));
        _send.AddCssClass("ory-send");
        _send.SetValign(Align.End);
        _send.SetTooltipText(T("send"));
        _send.OnClicked += (_, _) => _ = SendAsync();
        composer.Append(_send);

        Adw.Clamp foot = Adw.Clamp.New();
        foot.SetMaximumSize(800);
        foot.SetChild(composer);
        _main.Append(foot);
    }

    private string InputText()
    {
        // Reads the whole composer buffer; false leaves out hidden characters.
        TextBuffer b = _input.GetBuffer();
        b.GetBounds(out TextIter s, out TextIter e);
        return b.GetText(s, e, false);
    }

    /// <summary>Which server the chat and the terminal serve (empty until connected).</summary>
    public async Task<CodeStatus?> RefreshStatusAsync()
    {
        // Only an ApiException is caught: it returns null and keeps the earlier _st and labels.
        // Any other exception reaches the caller.
        try
        {
            _st = await _svc.StatusAsync();
            PaintServer();
            return _st;
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("code status: " + ex.Message);
            return null; // connected stays as it was
        }
    }

    public async Task OpenNewAsync()
    {
        // Focus goes to the composer first, so it is ready once the fresh chat has loaded.
        _input.GrabFocus();
        await FreshChatAsync();
    }

    public async Task OpenArchivedAsync(long id)
    {
        // Switching chats is refused mid-turn. The pending pause is cleared because
        // LoadHistoryAsync sets it again from the reopened chat's history; a CodeException is only
        // logged and leaves the transcript as it was.
        if (_busy) return;
        try
        {
            await _svc.OpenChatAsync(id);
            _pending = null;
            await LoadHistoryAsync();
        }
        catch (CodeException ex) { Console.Error.WriteLine("code open chat: " + ex.Message); }
    }

    public Task<List<CodeArchived>> ArchivedAsync() => _svc.ChatsAsync();
    /// <summary>
    /// An archived chat without a usable title gets the localized untitled label.
    /// </summary>
    public string ArchivedTitle(CodeArchived c) => !string.IsNullOrWhiteSpace(c.Title) ? c.Title! : T("n_untitled");
    public string ArchivedWhen(CodeArchived c) => _svc.When(c.At);

    /// <summary>
    /// Empties the transcript together with the card and seen bookkeeping that refers to its boxes.
    /// </summary>
    private void ClearMsgs()
    {
        Widget? child;
        while ((child = _msgs.GetFirstChild()) is not null) _msgs.Remove(child);
        _cards.Clear();
        _seen.Clear();
    }

    private async Task FreshChatAsync()
    {
        // Local mode starts a new conversation on the device without a server call; the status is
        // still refreshed first.
        if (LocalOn)
        {
            await RefreshStatusAsync();
            LocalFresh();
            return;
        }
        try
        {
            // The status is refreshed after the new chat so the welcome's recent list is built
            // from current data. On failure the view shows whatever history the server still has.
            await _svc.NewChatAsync();
            _pending = null;
            ClearMsgs();
            await RefreshStatusAsync();
            StartScreen();
        }
        catch (CodeException ex)
        {
            Console.Error.WriteLine("code new chat: " + ex.Message);
            await LoadHistoryAsync();
        }
    }

    private async Task LoadHistoryAsync()
    {
        // The transcript is cleared before the request, so an error leaves only the welcome page.
        ClearMsgs();
        try
        {
            CodeHistory h = await _svc.HistoryAsync();
            List<CodeTurn> shown = h.Display ?? [];
            // The welcome appears only when there are no stored turns and no paused turn.
            if (shown.Count == 0 && h.Pending is null) StartScreen();
            foreach (CodeTurn t in shown)
                if (t.FromOwner) AddUser(t.Text ?? "");
                else AddTurn(t);
            if (!string.IsNullOrEmpty(h.Cwd)) SetCwd(h.Cwd!);

            // A paused turn is drawn after the finished ones. Its action count goes into _seen so
            // a continuation does not echo those actions to the terminal again; a "time" pause
            // resumes at once and a "confirm" pause shows its card.
            CodeTurn? paused = h.Pending?.Turn;
            if (paused is null) return;
            Box el = AddTurn(paused);
            _seen[el] = (paused.Actions ?? []).Count;
            _pending = h.Pending!.Pause;
            if (_pending?.Type == "time")
            {
                Thinking(el);
                await ContinueAsync(el);
            }
            else if (_pending?.Type == "confirm") ConfirmCard(el, _pending);
        }
        catch (CodeException ex)
        {
            Console.Error.WriteLine("code history: " + ex.Message);
            StartScreen();
        }
    }

    /// <summary>
    /// Idle priority 200 runs after GTK has laid out the newly added children, so the upper bound
    /// already includes them; returning false makes it run once.
    /// </summary>
    private void ScrollEnd() => GLib.Functions.IdleAdd(200, () =>
    {
        Adjustment adj = _scroll.GetVadjustment()!;
        adj.SetValue(adj.GetUpper());
        return false;
    });

    private void AddUser(string text)
    {
        // User messages are right-aligned, selectable and wrapped at 60 characters.
        Label l = Label.New(text);
        l.SetWrap(true);
        l.SetWrapMode(Pango.WrapMode.WordChar);
        l.SetXalign(0);
        l.SetSelectable(true);
        l.SetMaxWidthChars(60);
        l.AddCssClass("ory-code-u");
        l.SetHalign(Align.End);
        _msgs.Append(l);
        ScrollEnd();
    }

    // --- Welcome -------------------------------------------------------------

    private void StartScreen()
    {
        // Local mode has its own welcome, built around project folders.
        if (LocalOn)
        {
            LocalStartScreen();
            return;
        }
        Box page = Box.New(Orientation.Vertical, 16);
        page.AddCssClass("ory-code-start");
        Box brand = Box.New(Orientation.Horizontal, 12);
        brand.SetHalign(Align.Center);
        Label ico = UI.Fa("\uF121", 24);
        ico.AddCssClass("ory-accent");
        brand.Append(ico);
        brand.Append(UI.Label("TELRONEX Code", "ory-code-brand"));
        page.Append(brand);
        Label sub = UI.Label(T("start_sub"), "ory-code-sub", wrap: true);
        sub.SetJustify(Justification.Center);
        sub.SetXalign(0.5f);
        page.Append(sub);

        // Each suggestion card sends its localized canned message, the key "start_msg_" plus the
        // card's key, as if typed.
        Wrap row = Wrap.New();
        row.SetChildSpacing(8);
        row.SetLineSpacing(8);
        row.SetAlign(0.5f);
        foreach ((string key, string glyph, bool regular) in new[]
        {
            ("open", "\uF07C", true), ("clone", "\uF126", false), ("ssh", "\uF120", false),
        })
        {
            Box cell = Box.New(Orientation.Vertical, 8);
            Label ic = UI.Fa(glyph, 15, regular);
            ic.SetHalign(Align.Start);
            cell.Append(ic);
            cell.Append(UI.Label(T("start_" + key), "ory-code-card-t", wrap: true));
            Button b = Button.New();
            b.SetChild(cell);
            b.AddCssClass("ory-code-card");
            string k = key;
            b.OnClicked += (_, _) => _ = SendAsync(T("start_msg_" + k));
            row.Append(b);
        }
        page.Append(row);

        // Up to six recent entries from the last status; each sends the message the service builds
        // for that entry.
        List<CodeRecent> recents = (_st?.Recent ?? []).Take(6).ToList();
        if (recents.Count > 0)
        {
            page.Append(UI.Label(T("start_recent"), "ory-code-sub"));
            foreach (CodeRecent r in recents)
            {
                (string name, string loc) = CodeService.Recent(r);
                Box line = Box.New(Orientation.Horizontal, 12);
                Label n = UI.Label(name, "ory-code-recent");
                n.SetHexpand(true);
                line.Append(n);
                Label l = UI.Label(loc, "ory-code-mono-dim");
                l.SetEllipsize(EllipsizeMode.End);
                l.SetMaxWidthChars(40);
                line.Append(l);
                Button b = Button.New();
                b.SetChild(line);
                b.AddCssClass("flat");
                CodeRecent rr = r;
                b.OnClicked += (_, _) => _ = SendAsync(_svc.RecentMessage(rr));
                page.Append(b);
            }
        }
        _msgs.Append(page);
        _start = page;
    }

    /// <summary>Picking a suggestion replaces the welcome with the conversation.</summary>
    private void RemoveCardsAndStart()
    {
        // The welcome is removed only while it is still in the transcript; _start is cleared
        // either way.
        if (_start?.GetParent() is not null) _msgs.Remove(_start);
        _start = null;
        // Clear the confirm cards too so a second send cannot drive a stale one.
        foreach (Widget card in _cards.ToList())
            if (card.GetParent() is Box parent) parent.Remove(card);
        _cards.Clear();
    }

    // --- Turns ---------------------------------------------------------------

    private Box AddTurn(CodeTurn turn)
    {
        // Every assistant turn gets its own box, which later replies refill in place through
        // FillTurn.
        Box el = Box.New(Orientation.Vertical, 6);
        FillTurn(el, turn);
        _msgs.Append(el);
        ScrollEnd();
        return el;
    }

    private Widget Who()
    {
        Box row = Box.New(Orientation.Horizontal, 8);
        // The avatar starts as a placeholder and is replaced when the image arrives; without an
        // avatar URI it stays as is.
        Image av = UI.Avatar(22);
        if (_aiAvatar() is { } u)
            UI.LoadAsync(u, tex => av.SetFromPaintable(tex));
        row.Append(av);
        row.Append(UI.Label(_aiName(), "ory-code-who"));
        return row;
    }

    private void FillTurn(Box el, CodeTurn turn)
    {
        // The box is rebuilt from scratch on every call, which is how a growing turn is redrawn.
        // This also removes its spinner row and any confirm card in it. The order is name,
        // actions, text, stop note, cost.
        Widget? child;
        while ((child = el.GetFirstChild()) is not null) el.Remove(child);
        el.Append(Who());

        List<CodeAction> acts = turn.Actions ?? [];
        if (acts.Count > 0)
        {
            Box wrap = Box.New(Orientation.Vertical, 6);
            foreach (CodeAction a in acts) wrap.Append(ActionRow(a));
            el.Append(wrap);
        }
        if (!string.IsNullOrEmpty(turn.Text)) el.Append(Markdown(turn.Text!));

        // StopText turns the stop reason into a note; a "limit" stop adds a link to the billing
        // page.
        if (_svc.StopText(turn.Stopped) is { } note)
        {
            Box line = Box.New(Orientation.Horizontal, 8);
            line.AddCssClass("ory-code-stop");
            line.Append(UI.Label(note, "ory-code-warn", wrap: true));
            if (turn.Stopped == "limit")
            {
                Button buy = Button.NewWithLabel(T("buy"));
                buy.AddCssClass("ory-cm-link");
                buy.OnClicked += (_, _) => _openPage("billing", "/billing#packs");
                line.Append(buy);
            }
            el.Append(line);
        }
        // The cost line appears only for a positive cost.
        if (turn.Cost is > 0) el.Append(UI.Label(CodeService.Cost(turn.Cost.Value), "ory-code-cost"));
    }

    /// <summary>
    /// Each run becomes one markup fragment, with link before code before bold, so a bold code run
    /// is drawn only as code. Both the text and the URL are escaped.
    /// </summary>
    private static string SpanMarkup(IEnumerable<CodeSpan> spans) => string.Concat(
        spans.Select(r => r.Link is { } url ? $"<a href=\"{Esc(url)}\">{Esc(r.Text)}</a>"
            : r.Code ? $"<tt>{Esc(r.Text)}</tt>"
            : r.Bold ? $"<b>{Esc(r.Text)}</b>" : Esc(r.Text)));

    /// <summary>
    /// CodeMarkdown splits the text into blocks: code blocks get a framed view, everything else
    /// becomes a selectable wrapped label.
    /// </summary>
    private Widget Markdown(string text)
    {
        Box el = Box.New(Orientation.Vertical, 6);
        foreach (CodeBlock block in CodeMarkdown.Parse(text))
        {
            if (block.Kind == "code")
            {
                el.Append(CodeBlockView(block.Lang ?? "", block.CodeText ?? ""));
                continue;
            }
            string markup = SpanMarkup(block.Runs);
            // List items get "3. " for ordered items or a bullet otherwise, and a 14 px indent;
            // headings are bolded and take their own CSS class.
            if (block.Kind == "li") markup = (block.Ordered ? $"{block.Number}. " : "•  ") + markup;
            if (block.Kind == "h") markup = "<b>" + markup + "</b>";
            Label l = Label.New("");
            l.SetMarkup(markup);
            l.SetWrap(true);
            l.SetWrapMode(Pango.WrapMode.WordChar);
            l.SetXalign(0);
            l.SetSelectable(true);
            l.AddCssClass(block.Kind == "h" ? "ory-code-h" : "ory-code-a");
            if (block.Kind == "li") l.SetMarginStart(14);
            el.Append(l);
        }
        return el;
    }

    private Widget CodeBlockView(string lang, string code)
    {
        Box box = Box.New(Orientation.Vertical, 0);
        box.AddCssClass("ory-code-block");
        Box head = Box.New(Orientation.Horizontal, 0);
        head.AddCssClass("ory-code-block-h");
        Label ln = UI.Label(lang, "ory-code-term-dim");
        ln.SetHexpand(true);
        head.Append(ln);
        Button copy = Button.New();
        copy.SetChild(UI.Fa("\uf0c5", 11, true));
        copy.AddCssClass("ory-code-term-btn");
        copy.SetTooltipText("Copy");
        // Copy puts the raw code on the clipboard, not the label's text.
        copy.OnClicked += (_, _) => _root.GetClipboard().SetText(code);
        head.Append(copy);
        box.Append(head);

        Label l = UI.Label(code, "ory-code-term-text");
        l.SetSelectable(true);
        ScrolledWindow sc = ScrolledWindow.New();
        sc.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
        // Long code blocks scroll inside a box of at most 360 px.
        sc.SetMaxContentHeight(360);
        sc.SetPropagateNaturalHeight(true);
        sc.SetChild(l);
        box.Append(sc);
        return box;
    }

    private static Label Pill(string text, bool ok)
    {
        Label l = Label.New(text);
        l.AddCssClass("ory-code-pill");
        l.AddCssClass(ok ? "ok" : "bad");
        l.SetValign(Align.Center);
        return l;
    }

    private static Button SmallBtn(string text, Action click)
    {
        Button b = Button.NewWithLabel(text);
        b.AddCssClass("ory-code-small");
        b.SetValign(Align.Center);
        b.OnClicked += (_, _) => click();
        return b;
    }

    private Widget ActionRow(CodeAction a)
    {
        // Notes are italic inline markup with no head row or buttons.
        if (a.Type == "note")
        {
            Label n = Label.New("");
            n.SetMarkup("<i>" + SpanMarkup(CodeMarkdown.Inline(a.Text ?? "")) + "</i>");
            n.SetWrap(true);
            n.SetXalign(0);
            n.AddCssClass("ory-code-note");
            return n;
        }
        // The head row holds the type icon, the action text with extras, and the type's pills and
        // buttons; unknown types get the fallback icon.
        Box head = Box.New(Orientation.Horizontal, 8);
        head.AddCssClass("ory-code-act-h");
        (string glyph, bool regular) = a.Type switch
        {
            "list" => ("\uF07C", true),
            "read" => ("\uF15C", true),
            "edit" or "write" => ("\uF304", false),
            "command" => ("\uF120", false),
            "declined" => ("\uF05E", false),
            "search" => ("\uF002", false),
            "preview" => ("\uF06E", false),
            "connect" => ("\uF1E6", false),
            _ => ("\uF071", false),
        };
        head.Append(UI.Fa(glyph, 12, regular));

        // The extra text depends on the type: a successful connect shows the system, a failed
        // connect its error, command and declined show the command, and types outside the listed
        // ones (search, preview and unknown) show their error. A search with error "x" ends up as
        // " x"; list, read, edit and write never get extra here.
        string extra = "";
        if (a.Type == "connect" && a.Ok == true && !string.IsNullOrEmpty(a.System))
            extra = $" <tt>{Esc(a.System!)}</tt>";
        else if (a.Type == "connect" && !string.IsNullOrEmpty(a.Error))
            extra = $" · {Esc(a.Error!)}";
        else if (a.Type is "command" or "declined" && !string.IsNullOrEmpty(a.Command))
            extra = $" <tt>{Esc(a.Command!)}</tt>";
        else if (a.Type is not ("list" or "read" or "edit" or "write" or "command" or "declined" or "connect")
            && !string.IsNullOrEmpty(a.Error))
            extra = $" {Esc(a.Error!)}";

        Label t = Label.New("");
        // The action text is escaped, then the already escaped extra is appended, so the whole
        // label is valid markup.
        t.SetMarkup(Esc(_svc.ActionText(a)) + extra);
        t.SetEllipsize(EllipsizeMode.End);
        t.SetXalign(0);
        t.SetHexpand(true);
        t.AddCssClass("ory-code-act-t");
        if (!string.IsNullOrEmpty(a.Path)) t.SetTooltipText(a.Path);
        head.Append(t);

        // The toggle buttons capture body as a variable, so they see the widget assigned a few
        // lines later.
        Widget? body = null;
        switch (a.Type)
        {
            case "connect":
                head.Append(Pill(a.Ok == true ? "✓" : "✗", a.Ok == true));
                break;
            case "read":
                if (!string.IsNullOrEmpty(a.Path))
                    head.Append(SmallBtn(T("ed_open"), () => _ = EditorOpenAsync(a.Path!, null, true)));
                break;
            case "edit" or "write":
                if (a.Ok == true)
                {
                    // A missing added or removed count shows as 0.
                    head.Append(Pill("+" + (a.Added ?? 0), true));
                    head.Append(Pill("-" + (a.Removed ?? 0), false));
                }
                else head.Append(Pill(T("act_fail"), false));
                if (!string.IsNullOrEmpty(a.Diff))
                {
                    head.Append(SmallBtn(T("diff"), () => body?.SetVisible(!body.GetVisible())));
                    // The diff is split into lines that DiffKind tags for colouring; empty lines
                    // become a single space.
                    body = TermBody(a.Diff!.Split('\n').Select(l =>
                        (l.Length == 0 ? " " : l, CodeMarkdown.DiffKind(l))));
                }
                if (a.Ok == true && !string.IsNullOrEmpty(a.UndoId))
                {
                    // undo is declared before the call so the click handler can pass the button
                    // itself to UndoAsync.
                    Button? undo = null;
                    undo = SmallBtn(T("undo"), () => _ = UndoAsync(undo!, a.UndoId!));
                    head.Append(undo);
                }
                if (a.Ok == true && !string.IsNullOrEmpty(a.Path))
                    head.Append(SmallBtn(T("ed_open"), () => _ = EditorOpenAsync(a.Path!, a.Diff, true)));
                break;
            case "command":
                // The exit code pill shows "?" when there is none, and only exit code 0 counts as
                // ok.
                head.Append(Pill(a.ExitCode?.ToString() ?? "?", a.ExitCode == 0));
                if (!string.IsNullOrEmpty(a.Output))
                {
                    head.Append(SmallBtn(T("output"), () => body?.SetVisible(!body.GetVisible())));
                    body = TermBody([(a.Output!, "")]);
                }
                break;
        }

        Box box = Box.New(Orientation.Vertical, 0);
        box.AddCssClass("ory-code-act");
        box.Append(head);
        if (body is not null)
        {
            // Diff and output bodies start collapsed and are opened by their toggle buttons.
            body.SetVisible(false);
            box.Append(body);
        }
        return box;
    }

    /// <summary>A monospace block.</summary>
    private static Widget TermBody(IEnumerable<(string text, string kind)> lines)
    {
        // Lines tagged "a", "r" and "h" are coloured and any other kind is plain; every line is
        // escaped before it is wrapped.
        string markup = string.Join("\n", lines.Select(x => x.kind switch
        {
            "a" => "<span foreground='#8ee6ae'>" + Esc(x.text) + "</span>",
            "r" => "<span foreground='#ffa4a4'>" + Esc(x.text) + "</span>",
            "h" => "<span foreground='#7d8bb0'>" + Esc(x.text) + "</span>",
            _ => Esc(x.text),
        }));
        Label l = Label.New("");
        l.SetMarkup(markup);
        l.SetXalign(0);
        l.SetSelectable(true);
        l.AddCssClass("ory-code-term-text");
        ScrolledWindow sc = ScrolledWindow.New();
        sc.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
        sc.SetMaxContentHeight(280);
        sc.SetPropagateNaturalHeight(true);
        sc.SetChild(l);
        sc.AddCssClass("ory-code-act-b");
        return sc;
    }

    private async Task UndoAsync(Button b, string undoId)
    {
        // With a local agent the undo goes to its change list, and the button stays active when
        // Undo returns false.
        if (_agent is { } local)
        {
            if (local.Changes.Undo(undoId))
            {
                b.SetSensitive(false);
                b.SetLabel(T("undone"));
            }
            return;
        }
        // In server mode the button is disabled during the request and enabled again when the
        // server reports failure or the call throws.
        b.SetSensitive(false);
        try
        {
            CodeOk r = await _svc.UndoAsync(undoId);
            if (!r.Ok) { b.SetSensitive(true); return; }
            b.SetLabel(T("undone"));
        }
        catch (CodeException) { b.SetSensitive(true); }
    }

    // --- Work and continuation -----------------------------------------------

    private void Thinking(Box el)
    {
        // The spinner row is appended to the turn and registered in _thinking so Fail can find and
        // remove it.
        Box row = Box.New(Orientation.Horizontal, 6);
        row.AddCssClass("ory-code-think");
        Gtk.Spinner sp = Gtk.Spinner.New();
        sp.Start();
        row.Append(sp);
        row.Append(UI.Label(T("ai_thinking"), "ory-code-sub"));
        el.Append(row);
        _thinking[el] = row;
        ScrollEnd();
    }

    private void SetBusy(bool busy)
    {
        // Only the send button is disabled; the composer stays editable while a turn runs.
        _busy = busy;
        _send.SetSensitive(!busy);
    }

    /// <summary>
    /// Terminal lines and status news for the actions the chat ran since the last
    /// step.
    /// </summary>
    private void AfterTurn(Box el, CodeReply r)
    {
        // Echoes to the terminal only the actions past the count in _seen. Commands print the
        // assistant's name, the command, the output without trailing newlines and any non-zero
        // exit code.
        List<CodeAction> acts = r.Turn?.Actions ?? [];
        int done = _seen.GetValueOrDefault(el);
        foreach (CodeAction a in acts.Skip(done))
        {
            if (a.Type == "command")
            {
                TPrint("# " + _aiName(), "d");
                TPrint("$ " + a.Command, "c");
                if (!string.IsNullOrEmpty(a.Output)) TPrint(a.Output!.TrimEnd('\n'), "");
                if (a.ExitCode is { } ec and not 0) TPrint("exit " + ec, "d");
            }
            // A successful connect refreshes the status so the labels show the new server; writes
            // and edits let the editor reload the file.
            if (a.Type == "connect" && a.Ok == true) RefreshStatusAsync();
            if (a.Type is "write" or "edit" && a.Ok == true && !string.IsNullOrEmpty(a.Path))
                EditorAiChanged(a.Path!, a.Diff);
        }
        // The count is stored after the loop, so the next reply for this turn starts past these
        // actions.
        _seen[el] = acts.Count;
        if (!string.IsNullOrEmpty(r.Cwd)) SetCwd(r.Cwd!);
    }

    private async Task HandleAsync(Box el, CodeReply r)
    {
        // Only the bookkeeping entry is dropped here because FillTurn empties the box, spinner row
        // included. A reply without a turn is drawn as an empty assistant turn.
        _thinking.Remove(el);
        FillTurn(el, r.Turn ?? new CodeTurn("assistant", "", [], null, null));
        AfterTurn(el, r);

        _pending = r.Pending;
        // A "time" pause chains straight into ContinueAsync, which comes back here with the next
        // reply, so a run of pauses proceeds one request at a time and _busy stays true until a
        // reply without a "time" pause arrives.
        if (_pending?.Type == "time")
        {
            Thinking(el);
            await ContinueAsync(el);
            return;
        }
        // After a confirm card busy is cleared too, so the user may type instead; the next send
        // takes the card away.
        if (_pending?.Type == "confirm") ConfirmCard(el, _pending!);

        SetBusy(false);
        ScrollEnd();
    }

    private void Fail(Box el, string message)
    {
        // The spinner row is removed only if it is still a child of this turn. A null or empty
        // message shows the localized network error.
        if (_thinking.Remove(el, out Widget? t) && t.GetParent() == el) el.Remove(t);
        Box line = Box.New(Orientation.Horizontal, 0);
        line.AddCssClass("ory-code-stop");
        line.Append(UI.Label(string.IsNullOrEmpty(message) ? T("err_net") : message, "ory-code-warn", wrap: true));
        el.Append(line);
        SetBusy(false);
        ScrollEnd();
    }

    private async Task SendAsync(string? text = null)
    {
        // Text passed in comes from a suggestion or an editor button; only typed text clears the
        // composer.
        if (_busy) return;
        string msg = (text ?? InputText()).Trim();
        if (msg.Length == 0) return;
        if (text is null) _input.GetBuffer().SetText("", 0);
        // Local mode takes over before any busy flag or transcript change.
        if (LocalOn)
        {
            await LocalSendAsync(msg);
            return;
        }
        SetBusy(true);
        RemoveCardsAndStart();
        AddUser(msg);
        // The empty turn is seeded with a seen count of 0 so AfterTurn echoes all of its actions.
        Box el = AddTurn(new CodeTurn("assistant", "", [], null, null));
        _seen[el] = 0;
        Thinking(el);
        try
        {
            CodeReply r = await _svc.SendAsync(msg);
            // A reply with Ok false shows the server's error in the turn. Offline exceptions pass
            // null, which Fail turns into the network message.
            if (r.Ok == false) { Fail(el, r.Error); return; }
            await HandleAsync(el, r);
        }
        catch (CodeException ex) { Fail(el, ex.Offline ? null! : ex.Message); }
    }

    private async Task ContinueAsync(Box el)
    {
        // Busy is set here as well because LoadHistoryAsync can start a continuation while nothing
        // else has set it.
        SetBusy(true);
        try
        {
            CodeReply r = await _svc.ContinueAsync();
            // An Ok false reply ends the wait without an error line, unlike SendAsync.
            if (r.Ok == false) { SetBusy(false); return; }
            await HandleAsync(el, r);
        }
        catch (CodeException ex) { Fail(el, ex.Offline ? null! : ex.Message); }
    }

    /// <summary>
    /// A confirm card under the transcript: approving runs the command on TELRONEX's
    /// own connection and resumes the chat.
    /// </summary>
    private void ConfirmCard(Box el, CodePause p)
    {
        // The card shows the paused command and the server's reason, with run and cancel buttons.
        Box card = Box.New(Orientation.Vertical, 9);
        card.AddCssClass("ory-code-confirm");
        Box header = Box.New(Orientation.Horizontal, 6);
        Label ic = UI.Fa("\uF071", 12);
        ic.AddCssClass("ory-code-warn");
        header.Append(ic);
        header.Append(UI.Label(T("confirm_title"), "ory-code-confirm-t"));
        card.Append(header);
        Label cmd = UI.Label(p.Command ?? "", "ory-code-confirm-cmd", wrap: true);
        cmd.SetSelectable(true);
        card.Append(cmd);
        if (!string.IsNullOrEmpty(p.Reason)) card.Append(UI.Label(p.Reason!, "ory-code-sub", wrap: true));

        Box btns = Box.New(Orientation.Horizontal, 8);
        foreach ((bool run, string lbl) in new[] { (true, "confirm_run"), (false, "confirm_cancel") })
        {
            Button b = Button.NewWithLabel(T(lbl));
            b.AddCssClass(run ? "ory-code-btn" : "ory-code-btn-ghost");
            // Either choice removes the card and sends the answer to the server, so cancel also
            // gets a reply that HandleAsync renders. The spinner is put back while the reply is on
            // its way.
            b.OnClicked += async (_, _) =>
            {
                if (card.GetParent() == el) el.Remove(card);
                _cards.Remove(card);
                SetBusy(true);
                Thinking(el);
                try
                {
                    CodeReply r = await _svc.ConfirmAsync(run);
                    if (r.Ok == false) { Fail(el, r.Error); return; }
                    await HandleAsync(el, r);
                }
                catch (CodeException ex) { Fail(el, ex.Offline ? null! : ex.Message); }
            };
            btns.Append(b);
        }
        card.Append(btns);
        el.Append(card);
        _cards.Add(card);
        ScrollEnd();
    }

    // --- Side panel ----------------------------------------------------------

    private Dictionary<string, Button> _tabs = [];
    /// <summary>
    /// The panel bodies, named like the tab keys in _tabs so ShowTab can switch both by one name.
    /// </summary>
    private Stack _bodies = Stack.New();
    private Box _tout = Box.New(Orientation.Vertical, 0);
    private ScrolledWindow _tscroll = ScrolledWindow.New();
    private Label _tcwd = Label.New("$");
    private Entry _tin = Entry.New();
    /// <summary>
    /// Terminal command history. _thi equal to the count means the entry is past the newest
    /// command, on an empty line.
    /// </summary>
    private List<string> _thist = [];
    private int _thi;

    private Entry _url = Entry.New();
    private ScrolledWindow _webView = ScrolledWindow.New();
    /// <summary>
    /// Null until the browser tab first loads, "" after the example page, otherwise the last real
    /// URL.
    /// </summary>
    private string? _webUrl;
    /// <summary>
    /// Each navigation takes a new number; a response that comes back after a newer navigation is
    /// dropped.
    /// </summary>
    private int _webSeq;

    private TextView _code = TextView.New();
    private Box _tree = Box.New(Orientation.Vertical, 1);
    private ScrolledWindow _treeScroll = ScrolledWindow.New();
    private ScrolledWindow _codeScroll = ScrolledWindow.New();
    private Label _epath = Label.New("");
    private Label _edot = Label.New("●");
    private Button _esave = Button.New();
    private Box _ask = Box.New(Orientation.Horizontal, 6);
    /// <summary>
    /// Path of the open file, or "" when none is open; Dirty, Save and the ask buttons check it.
    /// </summary>
    private string _epathValue = "";
    /// <summary>
    /// Saved content with CRLF turned into LF, to compare with the buffer in Dirty.
    /// </summary>
    private string _esaved = "";
    /// <summary>
    /// The directory the tree shows; "" is the local folder list or, on the server, a fallback
    /// chosen in TreeAsync.
    /// </summary>
    private string _edir = "";
    /// <summary>
    /// Either "files" (the tree) or "file" (the open file); EditorPaint shows one or the other.
    /// </summary>
    private string _view = "files";
    /// <summary>
    /// True while the editor browses this computer, false while it browses the server's filesystem.
    /// </summary>
    private bool _elocal = true;
    private bool _eisNew;
    private bool _eeverSaved;
    /// <summary>
    /// Set false by SetCode so filling the buffer from code does not trigger a repaint.
    /// </summary>
    private bool _elistening = true;

    private void BuildPanel()
    {
        _panel.AddCssClass("ory-code-panel");
        // The editor and terminal tabs always exist; local mode adds changes and preview, server
        // mode adds the browser.
        Box tabs = Box.New(Orientation.Horizontal, 4);
        tabs.AddCssClass("ory-code-ph-bar");
        // The files tab folds into the editor: its icon opens the file tree.
        foreach ((string key, string glyph, string name) in new[]
        {
            ("code", "\uF1C9", T("panel_editor")), ("term", "\uF120", T("panel_term")),
        }.Concat(LocalOn ? new[]
        {
            ("changes", "\uF126", T("l_changes")), ("preview", "\uF06E", T("l_preview")),
        } : new[] { ("web", "\uF0AC", T("panel_browser")) }))
        {
            Box body = Box.New(Orientation.Horizontal, 7);
            body.Append(UI.Fa(glyph, 12));
            body.Append(Label.New(name));
            Button b = Button.New();
            b.SetChild(body);
            b.AddCssClass("ory-code-tab");
            string k = key;
            b.OnClicked += (_, _) => ShowTab(k);
            tabs.Append(b);
            _tabs[key] = b;
        }
        Box corner = Box.New(Orientation.Horizontal, 0);
        corner.SetHexpand(true);
        tabs.Append(corner);
        // The clear button empties the terminal output whatever tab is showing.
        tabs.Append(IconBtn("\uF51A", T("clear"), () =>
        {
            Widget? c;
            while ((c = _tout.GetFirstChild()) is not null) _tout.Remove(c);
        }));
        tabs.Append(IconBtn("\uF00D", T("hide_panel"), HidePanel));
        _panel.Append(tabs);

        _bodies.AddNamed(BuildEditor(), "code");
        _bodies.AddNamed(BuildTerminal(), "term");
        if (LocalOn)
        {
            _bodies.AddNamed(BuildChanges(), "changes");
            _bodies.AddNamed(BuildPreview(), "preview");
        }
        else _bodies.AddNamed(BuildBrowser(), "web");
        _bodies.SetVexpand(true);
        _panel.Append(_bodies);
        // During construction the panel has no parent yet, so this ShowTab also runs ShowPanel and
        // clears _panelHidden; Layout then returns at once because nothing is allocated.
        ShowTab("term");
    }

    private void ShowTab(string tab)
    {
        // The active tab gets the "on" class and every other tab loses it.
        foreach (KeyValuePair<string, Button> kv in _tabs)
            if (kv.Key == tab) kv.Value.AddCssClass("on"); else kv.Value.RemoveCssClass("on");
        _bodies.SetVisibleChildName(tab);
        // The first visit to the browser tab loads the start page chosen from the saved URL and
        // the status.
        if (tab == "web" && _webUrl is null)
            _ = WebGoAsync(CodeService.BrowserStart(_local.Prefs.Url, _st));
        if (tab == "code") EditorShow();
        // Opening a tab reveals a hidden panel (the top toggle still hides it).
        if (_panel.GetParent() is null) ShowPanel();
    }

    // Right panel · terminal

    private Widget BuildTerminal()
    {
        // The terminal is an output column with a prompt label and an entry below it.
        Box box = Box.New(Orientation.Vertical, 0);
        box.AddCssClass("ory-code-term");
        _tout.AddCssClass("ory-code-tout");
        _tscroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _tscroll.SetChild(_tout);
        _tscroll.SetVexpand(true);
        box.Append(_tscroll);

        Box line = Box.New(Orientation.Horizontal, 8);
        line.AddCssClass("ory-code-tin");
        _tcwd.AddCssClass("ory-code-term-cmd");
        _tcwd.SetEllipsize(EllipsizeMode.Middle);
        _tcwd.SetMaxWidthChars(30);
        line.Append(_tcwd);
        _tin.SetPlaceholderText(T("term_ph"));
        _tin.SetHexpand(true);
        _tin.AddCssClass("ory-code-term-in");
        // Empty input is ignored. Each command is recorded and the history index reset to past the
        // newest, and "clear" empties the output locally instead of running.
        _tin.OnActivate += (_, _) =>
        {
            string cmd = _tin.GetText().Trim();
            if (cmd.Length == 0) return;
            _tin.SetText("");
            _thist.Add(cmd);
            _thi = _thist.Count;
            if (cmd == "clear")
            {
                Widget? c;
                while ((c = _tout.GetFirstChild()) is not null) _tout.Remove(c);
                return;
            }
            _ = RunAsync(cmd, false);
        };
        EventControllerKey keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            // Up at index 0 keeps the entry as it is but still consumes the key.
            if (e.Keyval == 0xff52U) // Up: older
            {
                if (_thi > 0) _tin.SetText(_thist[--_thi]);
                return true;
            }
            // With history [a, b] and index 0, Down gives b, the next Down gives an empty entry,
            // and a further Down does nothing because the index already equals the count.
            if (e.Keyval == 0xff54U) // Down: newer, or empty past the last
            {
                if (_thi < _thist.Count) _tin.SetText(++_thi < _thist.Count ? _thist[_thi] : "");
                return true;
            }
            return false;
        };
        _tin.AddController(keys);
        line.Append(_tin);
        box.Append(line);

        // The hint line differs between local and server mode; the prompt is painted right away.
        TPrint(T(LocalOn ? "l_term_hint" : "term_hint"), "d");
        PaintServer();
        return box;
    }

    /// <summary>The terminal lines: the command, the output, before-dots, confirm.</summary>
    private void TPrint(string text, string kind, Widget? extra = null)
    {
        // The kind picks the style: "c" command, "e" error, "d" dim, anything else plain text. An
        // extra widget such as a confirm row follows the line.
        Label l = Label.New(text);
        l.SetWrap(true);
        l.SetWrapMode(Pango.WrapMode.WordChar);
        l.SetXalign(0);
        l.SetSelectable(true);
        l.AddCssClass(kind switch
        {
            "c" => "ory-code-term-cmd",
            "e" => "ory-code-term-err",
            "d" => "ory-code-term-dim",
            _ => "ory-code-term-text",
        });
        _tout.Append(l);
        if (extra is not null) _tout.Append(extra);
        // The scroll is delayed to idle so the new line is already in the upper bound.
        GLib.Functions.IdleAdd(200, () =>
        {
            Adjustment adj = _tscroll.GetVadjustment()!;
            adj.SetValue(adj.GetUpper());
            return false;
        });
    }

    private void SetCwd(string cwd)
    {
        // An empty cwd keeps the old one, but the labels are repainted either way.
        if (!string.IsNullOrEmpty(cwd)) _cwd = cwd;
        PaintServer();
    }

    /// <summary>The server labels — CONNECTED, the cwd and the terminal prompt.</summary>
    private void PaintServer()
    {
        // Local mode paints the project instead of the server.
        if (LocalOn)
        {
            PaintLocalTop();
            return;
        }
        _tcwd.SetText(CodeService.Prompt(_st, _cwd));
        _topServer.SetText(CodeService.TopLabel(_st, _cwd));
    }

    /// <summary>The terminal's run, on the server (or the local shell in local mode).</summary>
    private async Task RunAsync(string cmd, bool confirmed)
    {
        // Whenever a local agent exists the command runs in its shell; otherwise a server host is
        // required.
        if (_agent is not null)
        {
            await LocalRunAsync(cmd, confirmed);
            return;
        }
        if (string.IsNullOrEmpty(_st?.Host))
        {
            TPrint(T("no_server"), "d");
            return;
        }
        TPrint("$ " + cmd, "c");
        // The entry is disabled during the request and enabled again once it returns or fails.
        _tin.SetSensitive(false);
        try
        {
            CodeRun r = await _svc.RunAsync(cmd, _cwd, confirmed);
            _tin.SetSensitive(true);
            _tin.GrabFocus();
            // The server can ask for consent: a warning line with run and cancel buttons is
            // printed. Either click removes the row, so only one answer counts, and run sends the
            // same command again with confirmed set.
            if (r.NeedsConfirm)
            {
                // Confirmed: consent is explicit, so the server's guard is passed.
                Box row = Box.New(Orientation.Horizontal, 6);
                foreach ((bool ok, string key) in new[] { (true, "confirm_run"), (false, "confirm_cancel") })
                {
                    Button b = Button.NewWithLabel(T(key));
                    b.AddCssClass("ory-code-term-btn");
                    b.OnClicked += (_, _) =>
                    {
                        if (row.GetParent() == _tout) _tout.Remove(row);
                        if (ok) _ = RunAsync(cmd, true);
                        else TPrint(T("act_declined"), "d");
                    };
                    row.Append(b);
                }
                TPrint("⚠ " + T("confirm_title") + (string.IsNullOrEmpty(r.Reason) ? "" : " (" + r.Reason + ")"), "e", row);
                return;
            }
            // Output streams are printed without trailing newlines, stderr in the error style, and
            // only a non-zero exit code is shown.
            if (!string.IsNullOrEmpty(r.Stdout)) TPrint(r.Stdout!.TrimEnd('\n'), "");
            if (!string.IsNullOrEmpty(r.Stderr)) TPrint(r.Stderr!.TrimEnd('\n'), "e");
            if (r.ExitCode is { } ec and not 0) TPrint("exit " + ec, "d");
            SetCwd(r.Cwd);
        }
        catch (CodeException ex)
        {
            _tin.SetSensitive(true);
            TPrint(ex.Offline ? T("err_net") : ex.Message, "e");
        }
    }

    // Right panel · browser

    private Widget BuildBrowser()
    {
        // The browser fetches a page itself and draws it with the mailbox renderer, not in an
        // embedded web engine.
        Box box = Box.New(Orientation.Vertical, 0);
        Box bar = Box.New(Orientation.Horizontal, 6);
        bar.AddCssClass("ory-code-urlbar");
        // Refresh reloads the last real URL; after the example page or before any load it uses the
        // typed text.
        bar.Append(IconBtn("\uF2F9", T("refresh"), () => _ = WebGoAsync(string.IsNullOrEmpty(_webUrl) ? _url.GetText() : _webUrl)));
        _url.SetPlaceholderText(T("browser_ph"));
        _url.SetHexpand(true);
        _url.OnActivate += (_, _) => _ = WebGoAsync(_url.GetText());
        bar.Append(_url);
        bar.Append(IconBtn("\uF061", T("send"), () => _ = WebGoAsync(_url.GetText())));
        bar.Append(IconBtn("\uF35D", T("open_new"), () =>
        {
            // Opening externally uses the normalized typed URL and does nothing when it normalizes
            // to empty.
            string u = CodeService.Url(_url.GetText());
            if (u.Length > 0) Gtk.Functions.ShowUri(_root.GetRoot() as Gtk.Window, u, 0);
        }));
        box.Append(bar);
        box.Append(UI.Label(T("n_browser_hint"), "ory-code-hint", wrap: true));
        _webView.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _webView.SetVexpand(true);
        box.Append(_webView);
        return box;
    }

    /// <summary>
    /// Chooses the lang parameter for the example preview page; any interface language not listed
    /// gets "pt".
    /// </summary>
    private static string LangCode() => TelronexApp.Lang.Code switch
    {
        "en" => "en",
        "es" => "es",
        "br" => "br",
        _ => "pt",
    };

    // The browser: a page is fetched here and rendered as mail blocks.

    private static readonly HttpClient Web = new()
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    /// <summary>
    /// The shared HttpClient has a 20 second timeout; a timeout surfaces as the
    /// TaskCanceledException caught below.
    /// </summary>
    private async Task WebGoAsync(string? typed)
    {
        // An input that normalizes to empty loads the example page from the API base URL, which is
        // not saved to the preferences; any other URL is shown in the bar and saved.
        string url = CodeService.Url(typed ?? "");
        bool example = url.Length == 0;
        if (example)
        {
            _url.SetText("");
            url = new Uri(TelronexApi.BaseUri, "static/telronex_code_preview.html?lang=" + LangCode()).ToString();
        }
        else { _url.SetText(url); _local.Prefs.Url = url; _local.Save(); }
        _webUrl = example ? "" : url;
        // The number taken here is compared after the download so an older, slower page does not
        // replace a newer one.
        int seq = ++_webSeq;
        Gtk.Spinner sp = Gtk.Spinner.New();
        sp.Start();
        sp.SetMarginTop(30);
        _webView.SetChild(sp);

        try
        {
            using HttpResponseMessage get = await Web.GetAsync(url);
            string html = await get.Content.ReadAsStringAsync();
            if (seq != _webSeq) return;
            // Relative image sources and links are resolved against the final request URI, which
            // reflects redirects. mailto links are left untouched.
            Uri final = get.RequestMessage?.RequestUri ?? new Uri(url);
            // Absolute URLs: every image is its own request on this client.
            List<MailBlock> blocks = MailHtml.Parse(html)
                .Select(b => b with
                {
                    Src = b.Src is { } src && Uri.TryCreate(final, src, out Uri? s)
                        ? s.ToString() : b.Src,
                })
                .Select(b => b with
                {
                    Runs = b.Runs.Select(r => r with
                    {
                        Link = r.Link is { } l
                                && !l.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
                                && Uri.TryCreate(final, l, out Uri? a)
                            ? a.ToString() : r.Link,
                    }).ToList(),
                })
                .ToList();

            Box column = Box.New(Orientation.Vertical, 8);
            UI.Margins(column, 10, 10, 10, 10);
            // Real pages get a status line with the HTTP code and final address, styled as bad for
            // codes of 400 and up.
            if (!example)
            {
                Label status = UI.Label(
                    $"HTTP {(int)get.StatusCode} · {final}",
                    (int)get.StatusCode < 400 ? "ory-code-ok" : "ory-code-bad");
                status.SetEllipsize(EllipsizeMode.End);
                column.Append(status);
            }
            column.Append(MailboxBody.Sheet(blocks));
            _webView.SetChild(column);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or UriFormatException or InvalidOperationException)
        {
            // A failed stale navigation is ignored as well; otherwise the error replaces the
            // spinner.
            if (seq != _webSeq) return;
            Label error = UI.Label(T("n_page_err", url), "ory-code-sub", wrap: true);
            UI.Margins(error, 12, 8, 8, 8);
            _webView.SetChild(error);
        }
    }

    // Right panel · editor (a file tree and the file open in it)

    private Widget BuildEditor()
    {
        Box box = Box.New(Orientation.Vertical, 0);
        box.AddCssClass("ory-code-edit");

        Box tb = Box.New(Orientation.Horizontal, 6);
        tb.AddCssClass("ory-code-etb");
        // _esrc switches between this computer and the server; it is assigned here, which is why
        // EditorPaint treats a null _esrc as "not built yet".
        _esrc = IconBtn("\uF390", T("ed_to_server"), () => _ = SwapSourceAsync());
        tb.Append(_esrc);
        tb.Append(IconBtn("\uF07C", T("ed_files"), () =>
        {
            // The files button toggles: from the tree back to the open file when there is one,
            // otherwise it reloads the tree of the current directory.
            if (_view == "files" && _epathValue.Length > 0) { _view = "file"; EditorPaint(); }
            else _ = TreeAsync(_edir);
        }, regular: true));
        _epath.AddCssClass("ory-code-mono-dim");
        _epath.SetEllipsize(EllipsizeMode.Start);
        _epath.SetHexpand(true);
        _epath.SetXalign(0);
        tb.Append(_epath);
        _edot.AddCssClass("ory-code-warn");
        tb.Append(_edot);
        _enew = IconBtn("\uE494", T("ed_newfile"), () => _ = NewFileAsync());
        tb.Append(_enew);
        _eext = IconBtn("\uF35D", T("ed_openext"), () =>
        {
            // External opening is only for local files that are open.
            if (_elocal && _epathValue.Length > 0) OpenExternal(_epathValue);
        });
        tb.Append(_eext);
        tb.Append(IconBtn("\uF2F9", T("ed_reload"), () => _ = ReloadAsync()));
        _esave.SetLabel(T("ed_save"));
        _esave.AddCssClass("ory-code-btn");
        _esave.OnClicked += (_, _) => _ = SaveAsync();
        tb.Append(_esave);
        box.Append(tb);

        _treeScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _treeScroll.SetChild(_tree);
        _treeScroll.SetVexpand(true);
        box.Append(_treeScroll);

        _code.SetMonospace(true);
        // No wrap: a file is code, and scrolling sideways is what keeps it readable.
        _code.SetWrapMode(Gtk.WrapMode.None);
        _code.AddCssClass("ory-code-editor");
        // Each edit repaints the dirty dot and the Save state, except while SetCode is filling the
        // buffer.
        _code.GetBuffer().OnChanged += (_, _) =>
        {
            if (_elistening) EditorPaint();
        };
        EventControllerKey keys = EventControllerKey.New();
        keys.OnKeyPressed += (__, e) =>
        {
            // Control with either of the two checked keyvals saves; any other key goes on to the
            // text view.
            bool save = (e.State & ModifierType.ControlMask) != 0 && e.Keyval is 0x73U or 0x53U;
            if (!save) return false;
            _ = SaveAsync();
            return true;
        };
        _code.AddController(keys);
        _codeScroll.SetChild(_code);
        _codeScroll.SetVexpand(true);
        box.Append(_codeScroll);

        _ask.AddCssClass("ory-code-ask");
        // The four ask buttons turn the open file or selection into a canned chat request via
        // EditorAsk.
        foreach ((string kind, string key) in new[]
        {
            ("explain", "ed_explain"), ("fix", "ed_fix"), ("improve", "ed_improve"), ("ask", "ed_ask"),
        })
        {
            Button b = Button.NewWithLabel(T(key));
            b.AddCssClass("ory-code-askbtn");
            string k = kind;
            b.OnClicked += (_, _) => EditorAsk(k);
            _ask.Append(b);
        }
        box.Append(_ask);

        EditorPaint();
        return box;
    }

    private string CodeText()
    {
        TextBuffer b = _code.GetBuffer();
        b.GetBounds(out TextIter s, out TextIter e);
        return b.GetText(s, e, false);
    }

    /// <summary>
    /// Without an open file nothing is dirty. A new file never saved counts as dirty even when
    /// empty, so it can be saved as is; otherwise the buffer is compared with the saved text, both
    /// in LF form.
    /// </summary>
    private bool Dirty => _epathValue.Length > 0 && (_eisNew && !_eeverSaved
        || CodeText() != _esaved.Replace("\r\n", "\n"));

    private void EditorPaint()
    {
        if (_esrc is null) return; // called before the editor's widgets exist
        bool dirty = Dirty;
        // The path label shows the open file in file view, else the current directory, else the
        // "this PC" label for local browsing or nothing for the server.
        _epath.SetText(_view == "file" && _epathValue.Length > 0
            ? _epathValue
            : _edir.Length > 0 ? _edir : _elocal ? T("ed_thispc") : "");
        _epath.SetTooltipText(_epath.GetText());
        _edot.SetVisible(dirty);
        _esave.SetSensitive(dirty);
        // Save is shown only in file view and enabled only when dirty; the new-file button appears
        // only for local browsing, and the source switch only when a server host is known.
        _esave.SetVisible(_view == "file");
        _treeScroll.SetVisible(_view == "files");
        _codeScroll.SetVisible(_view == "file");
        _ask.SetVisible(_view == "file");
        _enew.SetVisible(_elocal);
        _eext.SetVisible(_elocal && _view == "file" && _epathValue.Length > 0);
        _esrc.SetVisible(!string.IsNullOrEmpty(_st?.Host));
        _esrc.SetChild(UI.Fa(_elocal ? "\uF390" : "\uF233", 13));
        _esrc.SetTooltipText(_elocal ? T("ed_to_server") : T("ed_to_pc"));
    }

    private void TreeClear()
    {
        Widget? c;
        while ((c = _tree.GetFirstChild()) is not null) _tree.Remove(c);
    }

    private void EditorMessage(string text)
    {
        // A message forces the tree view and replaces the tree's contents with the text.
        _view = "files";
        EditorPaint();
        TreeClear();
        Label l = UI.Label(text, "ory-code-sub", wrap: true);
        UI.Margins(l, 8, 10, 8, 10);
        _tree.Append(l);
    }

    private void EditorShow()
    {
        // The editor tab reopens the file view when a file is open, otherwise it loads the tree.
        if (_view == "file" && _epathValue.Length > 0) { EditorPaint(); return; }
        _ = TreeAsync(_edir);
    }

    private static Button TreeRow(string glyph, bool regular, string name, string? small, bool dir,
        Action click, string? tip = null)
    {
        // The icon has a fixed 16 px width so names line up across rows; folders get the accent
        // colour and files show their size.
        Box body = Box.New(Orientation.Horizontal, 8);
        Label ic = UI.Fa(glyph, 12, regular);
        ic.SetSizeRequest(16, -1);
        if (dir) ic.AddCssClass("ory-accent");
        body.Append(ic);
        Label n = UI.Label(name, "ory-code-tree-t");
        n.SetEllipsize(EllipsizeMode.End);
        n.SetHexpand(true);
        body.Append(n);
        if (small is not null) body.Append(UI.Label(small, "ory-code-tree-s"));
        Button b = Button.New();
        b.SetChild(body);
        b.AddCssClass("flat");
        b.AddCssClass("ory-code-tree-row");
        if (tip is not null) b.SetTooltipText(tip);
        b.OnClicked += (_, _) => click();
        return b;
    }

    private async Task TreeAsync(string path)
    {
        // Switches to the tree view before loading; local browsing is synchronous and handled by
        // TreeLocal.
        _view = "files";
        EditorPaint();
        if (_elocal)
        {
            TreeLocal(path);
            return;
        }
        if (string.IsNullOrEmpty(_st?.Host))
        {
            EditorMessage(T("no_server"));
            return;
        }
        EditorMessage(T("ed_loading"));
        try
        {
            // The directory falls back in order: the requested path, the current directory, the
            // terminal cwd, the server's workdir, then ".".
            string dir = path.Length > 0 ? path
                : _edir.Length > 0 ? _edir
                : !string.IsNullOrEmpty(_cwd) ? _cwd
                : string.IsNullOrEmpty(_st.Workdir) ? "." : _st.Workdir;
            CodeLs r = await _svc.ListAsync(dir);
            if (!r.Ok) { EditorMessage(string.IsNullOrEmpty(r.Error) ? T("ed_err") : r.Error!); return; }
            // The path the server resolved becomes the current directory, keeping the old one if
            // none came back.
            _edir = r.Path ?? _edir;
            EditorPaint();
            TreeClear();
            // The parent is cut at the last slash: "/srv/app/" becomes "/srv/app" then "/srv";
            // "/srv" leaves "", which becomes "/". The root gets no ".." row.
            string parent = _edir.TrimEnd('/');
            parent = parent.Contains('/') ? parent[..parent.LastIndexOf('/')] : "";
            if (parent.Length == 0) parent = "/";
            if (_edir != "/")
                _tree.Append(TreeRow("\uF148", false, "..", null, true, () => _ = TreeAsync(parent)));
            foreach (CodeFile f in r.Items ?? [])
            {
                CodeFile item = f;
                _tree.Append(TreeRow(
                    f.Dir ? "\uF07B" : "\uF15C", !f.Dir, f.Name,
                    f.Dir ? null : CodeService.Size(f.Size), f.Dir,
                    () => { if (item.Dir) _ = TreeAsync(item.Path); else _ = EditorOpenAsync(item.Path); },
                    f.Path));
            }
            // Only an empty root listing leaves the tree empty, since every other directory has
            // its ".." row; that case shows the pick hint.
            if (_tree.GetFirstChild() is null) EditorMessage(T("ed_pick"));
        }
        catch (CodeException ex) { EditorMessage(ex.Offline ? T("ed_err") : ex.Message); }
    }

    private void TreeLocal(string path)
    {
        // An empty path shows the list of known local folders, with the add-folder row last or a
        // hint when there are none.
        TreeClear();
        Button add = TreeRow("\uF65E", false, T("ed_addfolder"), null, true, () => _ = AddFolderAsync());
        if (path.Length == 0)
        {
            _edir = "";
            EditorPaint();
            if (_local.Folders.Count == 0)
            {
                Label l = UI.Label(T("ed_nofolders"), "ory-code-sub", wrap: true);
                UI.Margins(l, 8, 10, 8, 10);
                _tree.Append(l);
                _tree.Append(add);
                return;
            }
            foreach (string folder in _local.Folders)
            {
                string fo = folder;
                // A folder is labelled by its last segment, or by the whole path when that segment
                // is empty.
                _tree.Append(TreeRow("\uF802", false, Path.GetFileName(folder.TrimEnd('/')) is { Length: > 0 } n
                    ? n : folder, null, true, () => _ = TreeAsync(fo), folder));
            }
            _tree.Append(add);
            return;
        }
        try
        {
            List<CodeFile> items = _local.List(path);
            _edir = path;
            EditorPaint();
            // At a known root the parent is "", so ".." leads back to the folder list instead of
            // leaving the folder.
            string parent = !_local.IsRoot(path) ? Path.GetDirectoryName(path.TrimEnd('/')) ?? "" : "";
            _tree.Append(TreeRow("\uF148", false, "..", null, true, () => _ = TreeAsync(parent)));
            foreach (CodeFile f in items)
            {
                CodeFile item = f;
                _tree.Append(TreeRow(
                    f.Dir ? "\uF07B" : "\uF15C", !f.Dir, f.Name,
                    f.Dir ? null : CodeService.Size(f.Size), f.Dir,
                    () => { if (item.Dir) _ = TreeAsync(item.Path); else _ = EditorOpenAsync(item.Path); },
                    f.Path));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { EditorMessage(ex.Message); }
    }

    private async Task AddFolderAsync()
    {
        // A picked folder is added and opened; dismissing the picker throws a GException, and in
        // that case the folder list is shown again.
        FileDialog picker = FileDialog.New();
        try
        {
            Gio.File? f = await picker.SelectFolderAsync(_root.GetRoot() as Gtk.Window);
            if (f?.GetPath() is { } folder) { _local.AddFolder(folder); await TreeAsync(folder); return; }
        }
        catch (GLib.GException) { /* the picker was dismissed */ }
        TreeLocal("");
    }

    /// <summary>
    /// A yes/no dialog. <paramref name="alertOnly"/> keeps a single close.
    /// </summary>
    private Task<bool> ConfirmAsync(string message, string? ok = null, bool alertOnly = false)
    {
        // The task completes on the first response; only "yes" gives true. With alertOnly there is
        // just the one button, and closing the dialog also counts as "yes".
        TaskCompletionSource<bool> done = new();
        Adw.AlertDialog dialog = Adw.AlertDialog.New(null, message);
        if (!alertOnly) dialog.AddResponse("no", T("confirm_cancel"));
        dialog.AddResponse("yes", ok ?? T("confirm_run"));
        dialog.SetResponseAppearance("yes", ResponseAppearance.Suggested);
        dialog.SetCloseResponse(alertOnly ? "yes" : "no");
        dialog.SetDefaultResponse("yes");
        dialog.OnResponse += (_, e) => done.TrySetResult(e.Response == "yes");
        dialog.Present(_root);
        return done.Task;
    }

    /// <summary>Ask for a line: an AlertDialog with an entry. Null cancels.</summary>
    private Task<string?> PromptAsync(string message)
    {
        // The entry's text is returned on "yes" and null on cancel or close; Enter in the entry
        // triggers the default "yes".
        TaskCompletionSource<string?> done = new();
        Adw.AlertDialog dialog = Adw.AlertDialog.New(null, message);
        Entry entry = Entry.New();
        dialog.SetExtraChild(entry);
        dialog.AddResponse("no", T("confirm_cancel"));
        dialog.AddResponse("yes", T("confirm_run"));
        dialog.SetResponseAppearance("yes", ResponseAppearance.Suggested);
        dialog.SetCloseResponse("no");
        dialog.SetDefaultResponse("yes");
        entry.SetActivatesDefault(true);
        dialog.OnResponse += (_, e) => done.TrySetResult(e.Response == "yes" ? entry.GetText() : null);
        dialog.Present(_root);
        return done.Task;
    }

    /// <summary>
    /// The local path is turned into a file URI for the system's handler.
    /// </summary>
    private void OpenExternal(string path)
        => Gtk.Functions.ShowUri(_root.GetRoot() as Gtk.Window, new Uri(path).AbsoluteUri, 0);

    private void SetCode(string text)
    {
        // Listening is switched off around the buffer fill so that loading a file does not repaint
        // mid-change.
        _elistening = false;
        _code.GetBuffer().SetText(text, -1);
        _elistening = true;
    }

    private async Task EditorOpenAsync(string path, string? diff = null, bool server = false)
    {
        // server marks a path that came from the chat or the change list. With a local agent it is
        // resolved inside the project; a path that does not resolve is ignored and the editor
        // switches to local browsing.
        if (server && _agent is { } local)
        {
            // A path the chat reported resolves inside the open project.
            if (local.Workspace.Resolve(path) is not { } mapped) return;
            path = mapped;
            server = false;
            _elocal = true;
        }
        // In server mode such a path moves the editor to the server filesystem and resets the
        // directory.
        if (server && _elocal) { _elocal = false; _edir = ""; }
        // Local files that are not text open in the system's handler.
        if (_elocal && !CodeLocal.IsText(path)) // a document opens in the OS, never as text
        {
            OpenExternal(path);
            return;
        }
        // Opening a different file over unsaved work asks first; reopening the same path does not.
        if (Dirty && path != _epathValue && !await ConfirmAsync(T("ed_unsaved_q")))
            return;
        ShowTab("code");
        _view = "file";
        EditorPaint();
        _epath.SetText(path);
        CodeRead r;
        // Local reads are synchronous, server reads awaited; a CodeException becomes the tree
        // message.
        try { r = _elocal ? _local.Read(path) : await _svc.ReadAsync(path); }
        catch (CodeException ex) { EditorMessage(ex.Offline ? T("ed_err") : ex.Message); return; }
        if (!r.Ok)
        {
            EditorMessage(r.Binary ? T("ed_binary")
                : string.IsNullOrEmpty(r.Error) ? T("ed_err") : r.Error!);
            return;
        }
        // On success the saved copy is normalized to LF, and the file counts as existing so Dirty
        // compares text only.
        _epathValue = r.Path ?? path;
        _esaved = r.Content ?? "";
        _esaved = _esaved.Replace("\r\n", "\n");
        _eisNew = false;
        _eeverSaved = true;
        int slash = _epathValue.LastIndexOf('/');
        // The directory is everything before the last slash: "/srv/app/a.cs" gives "/srv/app". A
        // slash only at index 0 gives "/" on the server and "" locally.
        _edir = slash > 0 ? _epathValue[..slash] : _elocal ? "" : "/";
        SetCode(_esaved);
        _view = "file";
        EditorPaint();
        // A diff highlights and scrolls to the changed lines.
        if (!string.IsNullOrEmpty(diff)) Flash(diff);
    }

    private void Flash(string diff)
    {
        (List<int> changed, int first) = CodeMarkdown.Changed(diff);
        // Nothing happens when the diff yields no changed lines or no first line.
        if (first < 0 || changed.Count == 0) return;
        TextBuffer buf = _code.GetBuffer();
        int last = changed.Max();
        buf.GetIterAtLine(out TextIter from, first);
        buf.GetIterAtLine(out TextIter to, last + 1);
        buf.SelectRange(from, to);
        // The scroll waits for idle so the view has laid out the freshly loaded text.
        GLib.Functions.IdleAdd(200, () =>
        {
            buf.GetIterAtLine(out TextIter at, first);
            _code.ScrollToIter(at, 0.2, false, 0, 0);
            return false;
        });
    }

    private async Task SaveAsync()
    {
        // Nothing to save without a file or changes; the Save button is disabled during the
        // attempt and EditorPaint enables it again from the dirty state.
        if (_epathValue.Length == 0 || !Dirty) return;
        string content = CodeText();
        _esave.SetSensitive(false);
        if (_elocal)
        {
            // A new, never-saved file is created without asking; writing any other local path
            // needs a grant, asked for once and then remembered.
            bool create = _eisNew && !_eeverSaved;
            if (!create && !_local.Granted(_epathValue))
            {
                if (!await ConfirmAsync(T("n_approve", _epathValue), T("n_allow")))
                {
                    EditorPaint();
                    return;
                }
                _local.Grant(_epathValue);
            }
            // Write returns null on success, "exists" when the file appeared since, "denied", or a
            // message. "exists" asks, grants and writes again as an overwrite.
            string? w = _local.Write(_epathValue, content, create);
            // A file somebody else made since the tree was opened: ask before
            // overwriting it.
            if (w == "exists")
            {
                if (!await ConfirmAsync(T("n_approve", _epathValue), T("n_allow")))
                {
                    EditorPaint();
                    return;
                }
                _local.Grant(_epathValue);
                w = _local.Write(_epathValue, content, create: false);
            }
            if (w is not null)
            {
                // Failures show a one-button alert; "denied" gets the localized save error.
                await ConfirmAsync(w == "denied" ? T("ed_err_save") : w, "OK", alertOnly: true);
                EditorPaint();
                return;
            }
            Saved(content);
            return;
        }
        try
        {
            // Server writes show the server's error or the localized one when the server gives
            // none.
            CodeOk r = await _svc.WriteAsync(_epathValue, content);
            if (!r.Ok)
            {
                await ConfirmAsync(string.IsNullOrEmpty(r.Error) ? T("ed_err_save") : r.Error!,
                    "OK", alertOnly: true);
                EditorPaint();
                return;
            }
            Saved(content);
        }
        catch (CodeException ex)
        {
            await ConfirmAsync(ex.Offline ? T("ed_err_save") : ex.Message, "OK", alertOnly: true);
            EditorPaint();
        }
    }

    private void Saved(string content)
    {
        // The written text becomes the saved copy; the button reads "saved" for 1.6 seconds and
        // then switches back.
        _esaved = content;
        _eisNew = false;
        _eeverSaved = true;
        EditorPaint();
        _esave.SetLabel(T("ed_saved"));
        GLib.Functions.TimeoutAdd(0, 1600, () =>
        {
            _esave.SetLabel(T("ed_save"));
            return false;
        });
    }

    private async Task ReloadAsync()
    {
        // Reload asks about unsaved work first, then clears the path and saved copy so
        // EditorOpenAsync does not ask a second time.
        if (_view == "file" && _epathValue.Length > 0)
        {
            if (Dirty && !await ConfirmAsync(T("ed_unsaved_q"))) return;
            string was = _epathValue;
            _esaved = "";
            _epathValue = "";
            await EditorOpenAsync(was);
        }
        else await TreeAsync(_edir);
    }

    private async Task NewFileAsync()
    {
        // New files are local only. Without a current directory the first known folder is used,
        // and with no folder at all the folder list is shown.
        if (!_elocal) return;
        string dir = !string.IsNullOrEmpty(_edir) ? _edir
            : _local.Folders.FirstOrDefault() ?? "";
        if (dir.Length == 0) { TreeLocal(""); return; }  // nothing open yet: ask for a folder
        if (Dirty && !await ConfirmAsync(T("ed_unsaved_q"))) return;
        // Slashes and backslashes are stripped so the file lands directly in dir: "src/x.cs"
        // becomes "srcx.cs".
        string? name = (await PromptAsync(T("ed_newfile_ph")))?.Replace("/", "").Replace("\\", "").Trim();
        if (string.IsNullOrEmpty(name)) return;
        ShowTab("code");
        _epathValue = Path.Combine(dir, name);
        // Nothing is written until Save; _eisNew with _eeverSaved false keeps the empty file dirty
        // so Save is available.
        _esaved = "";
        _eisNew = true;
        _eeverSaved = false;
        SetCode("");
        _view = "file";
        EditorPaint();
        _code.GrabFocus();
    }

    /// <summary>The free switch: a local copy and the server FS are never the same.</summary>
    private async Task SwapSourceAsync()
    {
        // The switch needs a known server host and asks about unsaved work; every editor path
        // field is reset because local and server paths do not match.
        if (string.IsNullOrEmpty(_st?.Host)) return;
        if (Dirty && !await ConfirmAsync(T("ed_unsaved_q"))) return;
        _elocal = !_elocal;
        _epathValue = "";
        _esaved = "";
        _edir = "";
        _eisNew = false;
        _eeverSaved = false;
        await TreeAsync("");
    }

    /// <summary>AI buttons: the canned chat ask, targeting the file or the selection.</summary>
    private void EditorAsk(string kind)
    {
        if (_epathValue.Length == 0) return;
        TextBuffer b = _code.GetBuffer();
        string sel = "";
        int line = 1, end = 1;
        if (b.GetSelectionBounds(out TextIter s, out TextIter e))
        {
            sel = b.GetText(s, e, false);
            line = s.GetLine() + 1;
            end = e.GetLine() + 1;
        }
        string msg = _svc.EditorQuestion(kind, _epathValue, sel, line, end, Dirty);
        // "ask" puts the question in the composer with a trailing newline for the user to finish;
        // the other kinds send at once.
        if (kind == "ask")
        {
            _input.GetBuffer().SetText(msg + "\n", -1);
            _input.GrabFocus();
        }
        else _ = SendAsync(msg);
    }

    /// <summary>An AI write to the open file: reload when clean, note on unsaved work.</summary>
    private void EditorAiChanged(string path, string? diff)
    {
        // With a local agent the file is reopened only when the reported path resolves to the open
        // file and there is no unsaved work.
        if (_agent is not null)
        {
            string? resolved = _agent.Workspace.Resolve(path);
            if (resolved is not null && SamePath(resolved, _epathValue) && !Dirty)
                _ = EditorOpenAsync(path, diff, true);
            return;
        }
        // In server mode only an open server file with the same path reacts; unsaved work gets a
        // tooltip note instead of a reload.
        if (_elocal || _epathValue.Length == 0 || path != _epathValue) return;
        if (Dirty)
        {
            _epath.SetTooltipText(T("ed_ai_changed_dirty"));
            return;
        }
        _ = EditorOpenAsync(path, diff, true);
    }

    // --- TELRONEX Code · local mode (the AI's home is the computer) ------------

    private static bool LocalOn => CodeService.LocalReleased;

    /// <summary>
    /// Assigned in BuildEditor. LocalOn, read just above, decides once at construction whether the
    /// local tabs, rail and palette exist.
    /// </summary>
    private Button _esrc = null!;
    private Button _enew = null!;
    private Button _eext = null!;
    /// <summary>
    /// The step client is created with the field initializers, before the constructor body runs:
    /// the server client normally, the demo client when DemoStepClient.On is set.
    /// </summary>
    private readonly IStepClient _client = !DemoStepClient.On
        ? new ServerStepClient(Services.Api, Strings.Code(TelronexApp.Lang))
        : new DemoStepClient();
    /// <summary>
    /// This device's id, read from the data directory; it tells this device's conversations and
    /// targets apart from those of other devices.
    /// </summary>
    private readonly string _device = LocalAgent.DeviceIdIn(Services.DataDir);
    private Box _projects = Box.New(Orientation.Vertical, 2);
    private Box _projectsBox = Box.New(Orientation.Vertical, 6);
    private Button _stop = Button.New();
    /// <summary>
    /// The agent for the open project folder; SetProject replaces and disposes it.
    /// </summary>
    private LocalAgent? _agent;
    /// <summary>
    /// The current local conversation id, null until a run returns one.
    /// </summary>
    private string? _conversation;
    /// <summary>
    /// Set when the history shows another device or an SSH host as the target; LocalSendAsync
    /// refuses to run while it is set.
    /// </summary>
    private CodeTargetDto? _readOnly;
    private Box? _askEl;          // the turn a confirmation belongs to
    private Widget? _roBanner;

    private Widget LocalBuild(Box topButtons)
    {
        // Server mode uses the conversation column alone.
        if (!LocalOn) return _main;

        _stop.SetChild(UI.Fa("\uF04D", 12));
        _stop.AddCssClass("ory-code-stopbtn");
        _stop.SetTooltipText(T("l_stop"));
        _stop.SetValign(Align.Center);
        // The stop button is hidden until a local run starts and asks the agent to stop.
        _stop.SetVisible(false);
        _stop.OnClicked += (_, _) => _agent?.Stop();
        // Both are prepended, so the end of the top bar reads stop, palette, new chat, panel
        // toggle.
        topButtons.Prepend(IconBtn("\uF002", "Ctrl+K", ShowPalette));
        topButtons.Prepend(_stop);

        // The project rail beside the chat.
        _projectsBox.AddCssClass("ory-code-projects");
        _projectsBox.SetSizeRequest(210, -1);
        Box head = Box.New(Orientation.Horizontal, 0);
        Label h = UI.Label(T("l_projects"), "ory-code-proj-h");
        h.SetHexpand(true);
        h.SetXalign(0);
        head.Append(h);
        head.Append(IconBtn("\uF067", T("l_cmd_open"), () => _ = PickProjectAsync()));
        _projectsBox.Append(head);
        ScrolledWindow all = ScrolledWindow.New();
        all.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        all.SetVexpand(true);
        all.SetChild(_projects);
        _projectsBox.Append(all);

        Box body = Box.New(Orientation.Horizontal, 0);
        body.Append(_projectsBox);
        body.Append(_main);
        // Capture so the chat's focused input cannot swallow the shortcut.
        EventControllerKey k = EventControllerKey.New();
        k.SetPropagationPhase(PropagationPhase.Capture);
        k.OnKeyPressed += (_, e) =>
        {
            // Control with either of the two checked keyvals opens the palette.
            if ((e.State & ModifierType.ControlMask) == 0 || e.Keyval is not (0x6bU or 0x4bU))
                return false;
            ShowPalette();
            return true;
        };
        _root.AddController(k);
        PaintProjects();
        // Projects are painted from local data first; the server sync runs in the background and
        // repaints only if something changed.
        _ = SyncProjectsAsync();
        return body;
    }

    /// <summary>At 1180px and below the rail gives way.</summary>
    private void LocalLayout(int width)
    {
        // The project rail hides at 1180 px and below.
        if (LocalOn) _projectsBox.SetVisible(width > 1180);
    }

    /// <summary>The server's folders, adopted on this device.</summary>
    private async Task SyncProjectsAsync()
    {
        // Only the server client has conversations to adopt.
        if (_client is not ServerStepClient c) return;
        try
        {
            bool changed = false;
            // Each (folder, ids) pair for this device is adopted; |= does not short-circuit, so
            // every pair is adopted even after one has changed.
            foreach ((string folder, string ids) in ServerStepClient.ProjectsOf(
                         await c.ConversationsAsync(), _device!))
                changed |= _local.Adopt(folder, ids);
            if (changed) PaintProjects();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException
                                       or System.Text.Json.JsonException)
        {
            Console.Error.WriteLine("code local conversations: " + ex.Message);
        }
    }

    private void PaintProjects()
    {
        Widget? c;
        while ((c = _projects.GetFirstChild()) is not null) _projects.Remove(c);
        // The list is rebuilt each time; the open project is highlighted, and a click reopens a
        // project with its stored conversation.
        foreach (CodeProject p in _local.Projects())
        {
            bool on = _agent is not null && SamePath(_agent.Workspace.Root, p.Folder);
            Box line = Box.New(Orientation.Horizontal, 8);
            Label ic = UI.Fa("\uF07B", 12);
            if (on) ic.AddCssClass("ory-accent");
            line.Append(ic);
            Label l = UI.Label(Path.GetFileName(p.Folder.TrimEnd('/')), "ory-code-tree-t");
            l.SetEllipsize(EllipsizeMode.End);
            l.SetHexpand(true);
            l.SetXalign(0);
            line.Append(l);
            Button b = Button.New();
            b.SetChild(line);
            b.AddCssClass("flat");
            b.AddCssClass("ory-code-tree-row");
            if (on) b.AddCssClass("ory-code-proj-on");
            b.SetTooltipText(p.Folder);
            CodeProject proj = p;
            b.OnClicked += (_, _) => _ = OpenProjectAsync(proj.Folder, proj.ConversationId);
            _projects.Append(b);
        }
        if (_projects.GetFirstChild() is null)
            _projects.Append(UI.Label(T("l_pick"), "ory-code-sub", wrap: true));
    }

    /// <summary>
    /// Runs the action once on the GLib main loop at idle priority 200. The agent's events and the
    /// shell's line callback go through it, and an exception other than out-of-memory is logged
    /// instead of escaping into the loop.
    /// </summary>
    private static void Post(Action a) => GLib.Functions.IdleAdd(200, () =>
    {
        try { a(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Console.Error.WriteLine($"code local ui: {ex}");
        }
        return false;
    });

    /// <summary>
    /// Empty paths never match. Both sides are made absolute and lose a trailing slash before an
    /// ordinal compare, so "/home/u/p/" equals "/home/u/p" but case differences count.
    /// </summary>
    private static bool SamePath(string a, string b)
        => a.Length > 0 && b.Length > 0 && string.Equals(
            Path.GetFullPath(a).TrimEnd('/'), Path.GetFullPath(b).TrimEnd('/'),
            StringComparison.Ordinal);

    private async Task<string?> PickFolderAsync()
    {
        FileDialog picker = FileDialog.New();
        picker.SetTitle(T("l_pick"));
        try
        {
            // Dismissing the picker throws a GException, which becomes null.
            Gio.File? f = await picker.SelectFolderAsync(_root.GetRoot() as Gtk.Window);
            return f?.GetPath();
        }
        catch (GLib.GException) { return null; }
    }

    private async Task PickProjectAsync()
    {
        string? folder = await PickFolderAsync();
        if (folder is not null) await OpenProjectAsync(folder, null);
    }

    /// <summary>Another layer (the shell's menus) opens a project folder.</summary>
    public Task OpenFolderAsync(string folder) => OpenProjectAsync(folder, null);

    private async Task OpenProjectAsync(string folder, string? conversation)
    {
        // Switching projects is refused mid-turn or when the folder cannot be opened.
        if (_busy) return;
        if (!SetProject(folder)) return;
        // SetProject has already copied the previous conversation to the new agent; LocalSendAsync
        // sets the agent's id again from this field before each send.
        _conversation = conversation;
        _local.Touch(folder, conversation);
        PaintProjects();
        ClearMsgs();
        if (conversation is null)
            StartScreen();
        else
            await LoadLocalHistoryAsync();
    }

    /// <summary>
    /// Opens the folder and starts a session on it. A missing folder leaves the last
    /// project in place and is forgotten.
    /// </summary>
    private bool SetProject(string folder)
    {
        // The same folder keeps its agent. A missing folder is forgotten and the current agent
        // stays.
        if (_agent is not null && SamePath(_agent.Workspace.Root, folder)) return true;
        LocalAgent next;
        try { next = new LocalAgent(folder, _client!, _device!); }
        catch (DirectoryNotFoundException)
        {
            _local.Forget(folder);
            PaintProjects();
            return false;
        }
        // The old agent is disposed only after the new one was created.
        _agent?.Dispose();
        _agent = next;
        _readOnly = null;
        next.ConversationId = _conversation;
        // Approval requests and the change and preview events are wired to the UI; the events are
        // replayed on the main loop through Post.
        next.Approve = AskAsync;
        next.Changes.Changed += () => Post(PaintChanges);
        next.Preview.OpenRequested += url => Post(() => PreviewShow(url));
        next.Preview.Reloaded += () => Post(() => _ = PreviewShotAsync());
        _input.SetSensitive(true);
        _cwd = ".";
        PaintLocalTop();
        PaintChanges();
        // The editor switches to local browsing rooted at the project; the tree is repainted only
        // when it is showing.
        _elocal = true;
        _edir = folder;
        _epathValue = "";
        if (_view == "files") TreeLocal(folder);
        return true;
    }

    private void PaintLocalTop()
    {
        if (!LocalOn) return;
        // The prompt shows the project name plus the shell's path relative to the root: root
        // /p/app with cwd /p/app/src gives "app/src $".
        _topServer.SetText(_agent is null ? "" : T("l_working", _agent.Workspace.Name));
        _topServer.SetTooltipText(_agent?.Workspace.Root);
        _tcwd.SetText(_agent is null ? "$"
            : _agent.Workspace.Name
              + (_agent.Shell.Cwd == _agent.Workspace.Root ? ""
                 : "/" + _agent.Workspace.Relative(_agent.Shell.Cwd))
              + " $");
    }

    private void LocalStartScreen()
    {
        // The local welcome offers a folder picker, three canned requests once a project is open,
        // and up to six recent projects other than the current one.
        Box page = Box.New(Orientation.Vertical, 16);
        page.AddCssClass("ory-code-start");
        Box brand = Box.New(Orientation.Horizontal, 12);
        brand.SetHalign(Align.Center);
        Label ico = UI.Fa("\uF121", 24);
        ico.AddCssClass("ory-accent");
        brand.Append(ico);
        brand.Append(UI.Label("TELRONEX Code", "ory-code-brand"));
        page.Append(brand);
        Label sub = UI.Label(T("l_sub"), "ory-code-sub", wrap: true);
        sub.SetJustify(Justification.Center);
        sub.SetXalign(0.5f);
        page.Append(sub);

        Button pick = Button.New();
        Box cells = Box.New(Orientation.Horizontal, 10);
        cells.Append(UI.Fa("\uF07C", 14, regular: true));
        // The picker's label changes once a project is open.
        cells.Append(Label.New(_agent is null ? T("start_open") : T("l_cmd_open")));
        pick.SetChild(cells);
        pick.AddCssClass("ory-code-btn");
        pick.SetHalign(Align.Center);
        pick.OnClicked += (_, _) => _ = PickProjectAsync();
        page.Append(pick);

        if (_agent is not null)
        {
            Label now = UI.Label(T("l_working", _agent.Workspace.Root), "ory-code-mono-dim");
            now.SetEllipsize(EllipsizeMode.Start);
            now.SetMaxWidthChars(70);
            page.Append(now);
            Wrap row = Wrap.New();
            row.SetChildSpacing(8);
            row.SetLineSpacing(8);
            row.SetAlign(0.5f);
            foreach (string key in new[] { "start_msg_landing", "start_msg_dashboard", "start_msg_explain" })
            {
                string text = T(key);
                Button b = Button.New();
                Label l = UI.Label(text, "ory-code-card-t", wrap: true);
                l.SetMaxWidthChars(34);
                b.SetChild(l);
                b.AddCssClass("ory-code-card");
                b.OnClicked += (_, _) => _ = SendAsync(text);
                row.Append(b);
            }
            page.Append(row);
        }

        List<CodeProject> recent = _local.Projects()
            .Where(p => _agent is null || !SamePath(p.Folder, _agent.Workspace.Root))
            .Take(6).ToList();
        if (recent.Count > 0)
        {
            page.Append(UI.Label(T("start_recent"), "ory-code-sub"));
            foreach (CodeProject p in recent)
            {
                Box line = Box.New(Orientation.Horizontal, 12);
                Label n = UI.Label(Path.GetFileName(p.Folder.TrimEnd('/')), "ory-code-recent");
                n.SetHexpand(true);
                n.SetXalign(0);
                line.Append(n);
                Label l = UI.Label(p.Folder, "ory-code-mono-dim");
                l.SetEllipsize(EllipsizeMode.Start);
                l.SetMaxWidthChars(40);
                line.Append(l);
                Button b = Button.New();
                b.SetChild(line);
                b.AddCssClass("flat");
                CodeProject proj = p;
                b.OnClicked += (_, _) => _ = OpenProjectAsync(proj.Folder, proj.ConversationId);
                page.Append(b);
            }
        }
        _msgs.Append(page);
        _start = page;
    }

    private void LocalFresh()
    {
        // A new local conversation drops the id on the view and on the agent and calls Keep on the
        // agent's change list; the read-only state is lifted.
        _conversation = null;
        if (_agent is not null)
        {
            _agent.ConversationId = null;
            _agent.Changes.Keep();
        }
        _readOnly = null;
        _input.SetSensitive(true);
        ClearMsgs();
        StartScreen();
    }

    private async Task LoadLocalHistoryAsync()
    {
        try
        {
            // The transcript is cleared only after the history has arrived, so a failed request
            // keeps the old transcript until the catch below clears it.
            CodeHistory h = await _svc.HistoryAsync(_conversation);
            ClearMsgs();
            foreach (CodeTurn t in h.Display ?? [])
                if (t.FromOwner) AddUser(t.Text ?? "");
                else AddTurn(t);
            if ((h.Display ?? []).Count == 0) StartScreen();
            // The target check runs last so the read-only banner ends up above the loaded turns.
            LocalTarget(h.Target);
        }
        catch (CodeException ex)
        {
            Console.Error.WriteLine("code local history: " + ex.Message);
            ClearMsgs();
            StartScreen();
        }
    }

    /// <summary>
    /// Another device ran the last step: review, and adopt THIS filesystem.
    /// </summary>
    private void LocalTarget(CodeTargetDto? target)
    {
        // Nothing changes when there is no target or the target is this device's own local folder.
        if (target is null || (target.Kind == "local" && target.DeviceId == _device)) return;
        _readOnly = target;
        _input.SetSensitive(false);
        Box card = Box.New(Orientation.Vertical, 8);
        card.AddCssClass("ory-code-confirm");
        // SSH targets fall back to "SSH" and anything else to "?" when they have no label.
        string host = target.Kind == "ssh" ? (target.Label ?? "SSH") : (target.Label ?? "?");
        card.Append(UI.Label(T("l_readonly", host), "ory-code-a", wrap: true));
        Button work = Button.NewWithLabel(T("l_work_here"));
        work.AddCssClass("ory-code-btn");
        work.SetHalign(Align.Start);
        work.OnClicked += (_, _) => _ = WorkHereAsync();
        card.Append(work);
        // The banner goes first in the transcript and the composer is disabled until Work here
        // succeeds.
        _msgs.Prepend(card);
        _roBanner = card;
    }

    /// <summary>Work here: this folder becomes this conversation's filesystem.</summary>
    private async Task WorkHereAsync()
    {
        // The open project's folder is used, else the user picks one.
        string? folder = _agent?.Workspace.Root ?? await PickFolderAsync();
        if (folder is null || !SetProject(folder)) return;
        if (_client is ServerStepClient c)
        {
            // The server is told this device and folder are now the target; if that call fails the
            // chat stays read-only.
            try { await c.TargetAsync(_conversation, _device!, folder, Environment.MachineName); }
            catch (Exception ex) when (ex is ApiException or HttpRequestException)
            {
                Console.Error.WriteLine("code target: " + ex.Message);
                return;
            }
        }
        _readOnly = null;
        _input.SetSensitive(true);
        if (_roBanner?.GetParent() == _msgs) _msgs.Remove(_roBanner);
        _roBanner = null;
        _local.Touch(folder, _conversation);
        PaintProjects();
    }

    private async Task LocalSendAsync(string msg)
    {
        // A read-only chat ignores sends without a message.
        if (_readOnly is not null) return;
        // Without a project the user picks a folder first, and it is recorded as a project with no
        // conversation yet.
        if (_agent is null)
        {
            string? folder = await PickFolderAsync();
            if (folder is null || !SetProject(folder)) return;
            _local.Touch(folder, null);
            PaintProjects();
        }
        LocalAgent agent = _agent!;
        SetBusy(true);
        _stop.SetVisible(true);
        RemoveCardsAndStart();
        AddUser(msg);
        // text, acts and cost gather the whole turn. The callbacks below change them only inside
        // Post, on the main loop, and Show redraws the turn from them each time.
        List<CodeAction> acts = [];
        string text = "";
        double cost = 0;
        Box el = AddTurn(new CodeTurn("assistant", "", [], null, null));
        Thinking(el);

        TaskCompletionSource<string?> done = new();

        // The turn as it stands, without the working dots.
        void Show(string? stopped = null)
        {
            // Show drops the spinner entry and redraws the whole turn; the cost is passed only
            // when positive.
            _thinking.Remove(el);
            FillTurn(el, new CodeTurn("assistant", text, [.. acts], cost > 0 ? cost : null, stopped));
            ScrollEnd();
        }
        void OnSaid(string s) => Post(() =>
        {
            // Each new reply text is joined to the previous one by a blank line.
            text = text.Length == 0 ? s : text + "\n\n" + s;
            Show();
            Thinking(el); // the run goes on: the working dots stay
        });
        void OnToolStarted(ToolCall call, string why) => Post(() =>
        {
            // Only shell commands get a header in the terminal; their output lines follow through
            // OnToolOutput.
            if (call.Tool == "run_command")
            {
                TPrint("# " + _aiName(), "d");
                TPrint("$ " + call.Str("command"), "c");
            }
        });
        void OnToolOutput(ToolCall call, string line) => Post(() => TPrint(line, ""));
        void OnToolFinished(ToolCall call, ToolResult r) => Post(() =>
        {
            // A finished tool becomes an action; a non-zero exit code is printed, and writes and
            // edits let the editor reload the open file.
            CodeAction a = LocalTurn.ToAction(call, r);
            acts.Add(a);
            if (a.Type == "command" && a.ExitCode is { } ec and not 0)
                TPrint("exit " + ec, "d");
            if (a.Type is "write" or "edit" && a.Ok == true
                && !string.IsNullOrEmpty(a.Path))
                EditorAiChanged(a.Path!, a.Diff);
            // The prompt is repainted because a command may have changed the shell's directory.
            PaintLocalTop();
            Show();
            Thinking(el);
        });
        void OnCharged(int n) => Post(() => cost += n);
        // The end reason completes the wait directly, without Post.
        void OnEnded(string? end) => done.TrySetResult(end);

        agent.Said += OnSaid;
        agent.ToolStarted += OnToolStarted;
        agent.ToolOutput += OnToolOutput;
        agent.ToolFinished += OnToolFinished;
        agent.Charged += OnCharged;
        agent.Ended += OnEnded;
        // AskAsync places approval cards in this turn while the run lasts.
        _askEl = el;
        agent.ConversationId = _conversation;
        try
        {
            await agent.SendAsync(msg);
            string? end = await done.Task;
            // The end arrives outside the main loop, so a no-op is posted and awaited. It runs
            // after the updates queued before it at the same priority, so the final Show sees
            // every text, action and cost.
            TaskCompletionSource flushed = new();
            Post(() => flushed.TrySetResult());
            await flushed.Task;
            // The conversation id the run ended with.
            if (agent.ConversationId is { } cid && cid != _conversation)
            {
                _conversation = cid;
                _local.Touch(agent.Workspace.Root, cid);
            }
            // null is a normal end. "limit", "max_steps" and "error" become the turn's stop note
            // through FillTurn. "stopped" adds a line, "read_only" shows an error and reloads the
            // history, which brings up the banner, and any other reason is shown as the error
            // text.
            switch (end)
            {
                case null:
                    Show();
                    break;
                case "limit" or "max_steps" or "error":
                    Show(end);
                    break;
                case "stopped":
                    Show();
                    el.Append(UI.Label(T("l_stopped"), "ory-code-sub"));
                    break;
                case "read_only":
                    Show();
                    Fail(el, T("l_end_read_only"));
                    _ = LoadLocalHistoryAsync(); // another device took the chat over
                    break;
                default:
                    Show();
                    Fail(el, end);
                    break;
            }
        }
        finally
        {
            // Handlers are removed even on failure, so a later run on the same agent cannot draw
            // into this turn; the stop button and busy flag are reset here too.
            agent.Said -= OnSaid;
            agent.ToolStarted -= OnToolStarted;
            agent.ToolOutput -= OnToolOutput;
            agent.ToolFinished -= OnToolFinished;
            agent.Charged -= OnCharged;
            agent.Ended -= OnEnded;
            _askEl = null;
            _stop.SetVisible(false);
            SetBusy(false);
            ScrollEnd();
        }
    }

    private string RiskText(string why)
    {
        // A localized text is used when the strings contain "code.risk_" plus the reason;
        // otherwise the raw reason is shown.
        string key = "code.risk_" + why;
        return Strings.Has(TelronexApp.Lang, key) ? T("risk_" + why) : why;
    }

    /// <summary>Allow / deny inside the chat.</summary>
    private Task<bool> AskAsync(ToolCall call, string why)
    {
        // The agent's approval callback. The task completes when the user clicks, and is false
        // right away when no local run is in progress.
        TaskCompletionSource<bool> tcs = new();
        Post(() =>
        {
            Box? el = _askEl;
            if (el is null) { tcs.TrySetResult(false); return; }

            Box cardBox = Box.New(Orientation.Vertical, 9);
            cardBox.AddCssClass("ory-code-confirm");
            Box header = Box.New(Orientation.Horizontal, 6);
            Label ic = UI.Fa("\uF071", 12);
            ic.AddCssClass("ory-code-warn");
            header.Append(ic);
            header.Append(UI.Label(T("l_ask_title"), "ory-code-confirm-t"));
            cardBox.Append(header);
            // The card shows the tool, its arguments as words and the risk explanation.
            Label words = UI.Label(call.Tool + ": " + LocalTurn.Words(call),
                "ory-code-confirm-cmd", wrap: true);
            words.SetSelectable(true);
            cardBox.Append(words);
            cardBox.Append(UI.Label(RiskText(why), "ory-code-sub", wrap: true));

            Box btns = Box.New(Orientation.Horizontal, 8);
            foreach ((bool ok, string key) in new[] { (true, "l_allow"), (false, "l_deny") })
            {
                Button b = Button.NewWithLabel(T(key));
                b.AddCssClass(ok ? "ory-code-btn" : "ory-code-btn-ghost");
                b.OnClicked += (_, _) =>
                {
                    // A click removes the card and answers; allow gives true, deny false.
                    if (cardBox.GetParent() == el) el.Remove(cardBox);
                    _cards.Remove(cardBox);
                    tcs.TrySetResult(ok);
                };
                btns.Append(b);
            }
            cardBox.Append(btns);
            el.Append(cardBox);
            _cards.Add(cardBox);
            ScrollEnd();
        });
        return tcs.Task;
    }

    /// <summary>The terminal's run, through the local shell (never the server's).</summary>
    private async Task LocalRunAsync(string cmd, bool confirmed = false)
    {
        // The caller only comes here when an agent exists. The command is echoed once, not again
        // after confirmation.
        LocalAgent agent = _agent!;
        if (!confirmed) TPrint("$ " + cmd, "c");
        // A risky command, or one that leaves the project folder ("outside"), needs a click first;
        // run repeats the call with confirmed set and cancel prints the declined note.
        string? why = Risk.Command(cmd)
            ?? (Risk.LeavesFolder(cmd, agent.Workspace) ? "outside" : null);
        if (why is not null && !confirmed)
        {
            Box row = Box.New(Orientation.Horizontal, 6);
            foreach ((bool ok, string key) in new[] { (true, "confirm_run"), (false, "confirm_cancel") })
            {
                Button b = Button.NewWithLabel(T(key));
                b.AddCssClass("ory-code-term-btn");
                b.OnClicked += (_, _) =>
                {
                    if (row.GetParent() == _tout) _tout.Remove(row);
                    if (ok) _ = LocalRunAsync(cmd, confirmed: true);
                    else TPrint(T("act_declined"), "d");
                };
                row.Append(b);
            }
            TPrint("⚠ " + T("confirm_title") + " (" + RiskText(why) + ")", "e", row);
            return;
        }
        _tin.SetSensitive(false);
        try
        {
            // Output lines are posted to the terminal as they arrive, and the flush waits for them
            // so the exit code prints after the last line.
            Shell.Result r = await agent.Shell.RunAsync(cmd, 300, line => Post(() => TPrint(line, "")));
            TaskCompletionSource flushed = new();
            Post(() => flushed.TrySetResult());
            await flushed.Task;
            if (r.ExitCode != 0) TPrint("exit " + r.ExitCode, "d");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or IOException) { TPrint(ex.Message, "e"); }
        finally
        {
            // The entry is re-enabled and the prompt repainted even after a failure, since the
            // directory may have changed.
            _tin.SetSensitive(true);
            _tin.GrabFocus();
            PaintLocalTop();
        }
    }

    // --- Right panel · changes -----------------------------------------------

    private Box _changes = Box.New(Orientation.Vertical, 8);
    /// <summary>
    /// The list of changes and the bar holding undo-all and keep; the bar hides when the list is
    /// empty.
    /// </summary>
    private Box _changesBar = Box.New(Orientation.Horizontal, 8);

    private Widget BuildChanges()
    {
        Box box = Box.New(Orientation.Vertical, 0);
        _changes.AddCssClass("ory-code-changes");
        ScrolledWindow all = ScrolledWindow.New();
        all.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        all.SetVexpand(true);
        all.SetChild(_changes);
        box.Append(all);
        _changesBar.AddCssClass("ory-code-ask");
        _changesBar.SetHalign(Align.End);
        _changesBar.Append(SmallBtn(T("l_undo_all"), () => _ = UndoAllAsync()));
        _changesBar.Append(SmallBtn(T("l_keep"), () => _agent?.Changes.Keep()));
        box.Append(_changesBar);
        PaintChanges();
        return box;
    }

    private async Task UndoAllAsync()
    {
        LocalAgent? agent = _agent;
        // Undo-all needs an agent with changes and an idle chat, and asks first.
        if (agent is { Changes.All.Count: > 0 } && !_busy
            && await ConfirmAsync(T("l_undo_all_q"), T("l_undo_all")))
            agent.Changes.UndoAll();
    }

    private void PaintChanges()
    {
        Widget? c;
        while ((c = _changes.GetFirstChild()) is not null) _changes.Remove(c);
        // Rebuilt on every Changed event; without an agent the list is empty.
        IReadOnlyList<Changes.Change> all = _agent?.Changes.All ?? [];
        _changesBar.SetVisible(all.Count > 0);
        if (all.Count == 0)
        {
            _changes.Append(UI.Label(T("l_no_changes"), "ory-code-sub", wrap: true));
            return;
        }
        foreach (Changes.Change ch in all)
        {
            (int added, int removed) = Changes.Count(ch.Before, ch.After);
            // Each change shows its path, a created tag, added and removed counts, a collapsed
            // diff and its buttons.
            Box head = Box.New(Orientation.Horizontal, 8);
            head.AddCssClass("ory-code-act-h");
            Label path = Label.New("");
            path.SetMarkup("<tt>" + Esc(ch.Path) + "</tt>"
                + (ch.Created ? "  <span foreground='#3fbf7f' size='small'>"
                    + Esc(T("l_created")) + "</span>" : ""));
            path.SetEllipsize(EllipsizeMode.Start);
            path.SetHexpand(true);
            path.SetXalign(0);
            path.AddCssClass("ory-code-act-t");
            path.SetTooltipText(ch.Path);
            head.Append(path);
            head.Append(Pill("+" + added, true));
            head.Append(Pill("-" + removed, false));
            Widget body = TermBody(Changes.Diff(ch.Path, ch.Before, ch.After, 3).Split('\n')
                .Select(l => (l.Length == 0 ? " " : l, CodeMarkdown.DiffKind(l))));
            body.SetVisible(false);
            head.Append(SmallBtn(T("diff"), () => body.SetVisible(!body.GetVisible())));
            string path2 = ch.Path;
            // Undo goes by path; open is offered only for files that still exist, and passes
            // server so the path resolves inside the project.
            head.Append(SmallBtn(T("undo"), () => _agent?.Changes.Undo(path2)));
            if (!ch.Deleted)
                head.Append(SmallBtn(T("ed_open"), () => _ = EditorOpenAsync(path2, server: true)));
            Box row = Box.New(Orientation.Vertical, 0);
            row.AddCssClass("ory-code-act");
            row.Append(head);
            row.Append(body);
            _changes.Append(row);
        }
    }

    // --- Right panel · preview -----------------------------------------------

    private Label _purl = Label.New("");
    /// <summary>
    /// _purlValue is the last preview URL and _pseq numbers screenshot requests so late ones can be
    /// dropped.
    /// </summary>
    private Label _phint = Label.New("");
    private Picture _shot = Picture.New();
    private Gtk.Spinner _pring = Gtk.Spinner.New();
    private ScrolledWindow _pscroll = ScrolledWindow.New();
    private string? _purlValue;
    private int _pseq;

    private Widget BuildPreview()
    {
        Box box = Box.New(Orientation.Vertical, 0);
        Box bar = Box.New(Orientation.Horizontal, 6);
        bar.AddCssClass("ory-code-urlbar");
        bar.Append(IconBtn("\uF2F9", T("refresh"), () => _ = PreviewShotAsync()));
        _purl.AddCssClass("ory-code-mono-dim");
        _purl.SetEllipsize(EllipsizeMode.End);
        _purl.SetHexpand(true);
        _purl.SetXalign(0);
        _purl.SetSelectable(true);
        bar.Append(_purl);
        bar.Append(_pring);
        ToggleButton auto = ToggleButton.New();
        auto.SetChild(UI.Fa("\uF0AC", 12));
        auto.AddCssClass("ory-code-ib");
        auto.SetTooltipText(T("l_preview_auto"));
        auto.SetActive(_local.Prefs.PreviewInBrowser);
        // The toggle saves the preference for opening previews in the system browser.
        auto.OnToggled += (_, _) =>
        {
            _local.Prefs.PreviewInBrowser = auto.GetActive();
            _local.Save();
        };
        bar.Append(auto);
        bar.Append(IconBtn("\uF35D", T("l_preview_open"), () =>
        {
            string? u = _purlValue;
            if (u is not null) OpenInBrowser(u);
        }));
        box.Append(bar);
        _phint.SetText(T("l_preview_none"));
        _phint.AddCssClass("ory-code-sub");
        _phint.SetWrap(true);
        _phint.SetXalign(0);
        UI.Margins(_phint, 12, 12, 12, 12);
        box.Append(_phint);
        _shot.SetContentFit(ContentFit.Contain);
        _shot.SetCanShrink(true);
        _shot.SetHalign(Align.Fill);
        _shot.SetValign(Align.Start);
        _pscroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _pscroll.SetVexpand(true);
        _pscroll.SetChild(_shot);
        box.Append(_pscroll);
        return box;
    }

    /// <summary>The default handler for a URL.</summary>
    private static void OpenInBrowser(string url)
    {
        // Launch failures are only logged.
        try { Gio.AppInfoHelper.LaunchDefaultForUri(url, null); }
        catch (GLib.GException ex) { Console.Error.WriteLine("code open browser: " + ex.Message); }
    }

    private void PreviewShow(string url)
    {
        _purlValue = url;
        _purl.SetText(url);
        // The system browser is used when the preference asks for it or when no headless engine
        // exists. Without an engine the hint says so, and the preview tab still opens; with the
        // preference set it stops there.
        if (_local.Prefs.PreviewInBrowser || Headless.Engine is null)
        {
            OpenInBrowser(url);
            if (Headless.Engine is null) _phint.SetText(T("l_preview_engine"));
            if (_local.Prefs.PreviewInBrowser) return;
        }
        ShowTab("preview");
        _ = PreviewShotAsync();
    }

    private async Task PreviewShotAsync()
    {
        string? url = _purlValue;
        if (url is null || Headless.Engine is null) return;
        // The shot is at least 360 by 480 px and uses the window's scale factor, at least 1.
        int seq = ++_pseq;
        _pring.Start();
        int w = Math.Max(360, _pscroll.GetAllocatedWidth());
        int h = Math.Max(480, _pscroll.GetAllocatedHeight());
        byte[]? png = await Headless.ShotAsync(url, w, h, Math.Max(1, _root.GetScaleFactor()));
        // Only the newest request stops the spinner and updates the picture.
        if (seq != _pseq) return; // a newer shot has been requested since
        _pring.Stop();
        // A missing image shows the page error in the hint.
        if (png is null)
        {
            _phint.SetText(T("n_page_err", url));
            _phint.SetVisible(true);
            return;
        }
        _shot.SetPaintable(Texture.NewFromBytes(GLib.Bytes.New(png)));
        _phint.SetVisible(false);
    }

    // --- Ctrl+K --------------------------------------------------------------

    private void ShowPalette()
    {
        // The palette exists only in local mode. It lists a new chat, opening and switching
        // projects, the tabs, the preview URL, and, with a project open, undo-all, opening the
        // folder and stop while busy.
        if (!LocalOn) return;
        List<(string Name, string Glyph, Action Do)> items = new()
        {
            (T(""), "\uF067", () => { if (!_busy) LocalFresh(); }),
            (T("l_cmd_open"), "\uF07C", () => _ = PickProjectAsync()),
        };
        foreach (CodeProject p in _local.Projects())
            items.Add((T("l_cmd_project", Path.GetFileName(p.Folder.TrimEnd('/'))), "\uF07B",
                () => _ = OpenProjectAsync(p.Folder, p.ConversationId)));
        foreach ((string k, string name) in new[]
        {
            ("code", T("l_files")), ("term", T("panel_term")),
            ("changes", T("l_changes")), ("preview", T("l_preview")),
        })
        {
            string key = k;
            items.Add((T("l_cmd_tab", name), "\uF2D0", () => ShowTab(key)));
        }
        if (_purlValue is { } url)
            items.Add((T("l_preview_open"), "\uF35D", () => OpenInBrowser(url)));
        if (_agent is { } a)
        {
            items.Add((T("l_undo_all"), "\uF0E2", () => _ = UndoAllAsync()));
            items.Add((T("l_cmd_folder"), "\uF07C",
                () => OpenInBrowser(new Uri(a.Workspace.Root).AbsoluteUri)));
            if (_busy) items.Add((T("l_stop"), "\uF04D", a.Stop));
        }

        // The popover is parented to the top label and unparented once closed.
        Popover pop = Popover.New();
        pop.SetParent(_topServer);
        pop.SetPosition(PositionType.Bottom);
        Box inner = Box.New(Orientation.Vertical, 8);
        inner.SetSizeRequest(460, -1);
        SearchEntry entry = SearchEntry.New();
        entry.SetPlaceholderText(T("l_palette_ph"));
        inner.Append(entry);
        ListBox list = ListBox.New();
        list.SetSelectionMode(SelectionMode.Single);
        list.AddCssClass("ory-code-palette");
        ScrolledWindow all = ScrolledWindow.New();
        all.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        all.SetMaxContentHeight(360);
        all.SetPropagateNaturalHeight(true);
        all.SetChild(list);
        inner.Append(all);
        pop.SetChild(inner);

        List<Action> shown = [];
        void Fill()
        {
            // Rows and their actions are added in the same order, so a row's index finds its
            // action. The filter is a case-insensitive substring match and the first row is
            // selected.
            list.RemoveAll();
            shown.Clear();
            string q = entry.GetText().Trim();
            foreach ((string name, string glyph, Action doer) in items.Where(
                         i => q.Length == 0 || i.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
            {
                Box line = Box.New(Orientation.Horizontal, 10);
                UI.Margins(line, 6, 8, 6, 8);
                line.Append(UI.Fa(glyph, 12));
                line.Append(UI.Label(name, "ory-code-recent"));
                list.Append(line);
                shown.Add(doer);
            }
            ListBoxRow? first = list.GetRowAtIndex(0);
            if (first is not null) list.SelectRow(first);
        }
        void Pick(int i)
        {
            // An out-of-range index does nothing; the popover closes before the action runs.
            if (i < 0 || i >= shown.Count) return;
            Action doer = shown[i];
            pop.Popdown();
            doer();
        }
        entry.OnSearchChanged += (_, _) => Fill();
        // Enter in the search field runs the selected row, or the first when none is selected.
        entry.OnActivate += (_, _) => Pick(list.GetSelectedRow()?.GetIndex() ?? 0);
        EventControllerKey keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            // Up and Down move the selection while focus stays in the search field, and stop at
            // either end.
            int i = list.GetSelectedRow()?.GetIndex() ?? 0;
            if (e.Keyval == 0xff54U && list.GetRowAtIndex(i + 1) is { } next)
            {
                list.SelectRow(next);
                return true;
            }
            if (e.Keyval == 0xff52U && i > 0 && list.GetRowAtIndex(i - 1) is { } prev)
            {
                list.SelectRow(prev);
                return true;
            }
            return false;
        };
        entry.AddController(keys);
        // Unparenting waits for idle so it happens after the closing has finished.
        list.OnRowActivated += (_, e) => Pick(e.Row.GetIndex());
        // The popover hangs off the top label, not the main window, and is
        // unparented once closed.
        pop.OnClosed += (_, _) => GLib.Functions.IdleAdd(200, () =>
        {
            pop.Unparent();
            return false;
        });
        // The list is filled before showing, and the search field takes focus so typing filters at
        // once.
        Fill();
        pop.Popup();
        entry.GrabFocus();
    }
}
