using Gtk;
using Pango;
using Telronex.Core.I18n;
using Telronex.Core.Chat;
using Telronex.Core.Api;
using Telronex.Core.Voice;
using GObject;

namespace Telronex.Desk.Views;

/// <summary>The Quick Bar: a small assistant surface, summoned over any screen.</summary>
sealed partial class QuickBar
{
    /// <summary>Only one Quick Bar at a time; asking again closes it.</summary>
    static QuickBar? _open;

    public static bool IsOpen => _open is not null;

    /// <summary>Closes the Quick Bar if one is open.</summary>
    public static void CloseIfOpen() => _open?.Close();

    /// <param name="time">The gesture's event time, honoured for focus on Wayland.</param>
    /// <param name="token">An XDG activation token from a launcher, if any.</param>
    public static void Toggle(uint time = 0, string? token = null)
    {
        // A second summons closes the open bar instead of stacking another one.
        if (_open is { } open)
        {
            open.Close();
            return;
        }
        _open = new QuickBar(time, token);
    }

    static Lang L => TelronexApp.Lang;
    static string T(string key) => Strings.Get(L, key);

    /// <summary>
    /// Widths are in logical pixels. Place and Fit multiply them by the monitor scale, so the 656
    /// px bar is 1312 device pixels at scale 2.
    /// </summary>
    const int BarW = 656, VoiceW = 420, VoiceH = 620, PrivW = 480;
    /// <summary>
    /// 12 MiB, that is 12,582,912 bytes, per staged file, checked before and after reading.
    /// </summary>
    const long MaxBytes = 12 * 1024 * 1024;

    /// <summary>The assistant's name and face, from the signed-in account.</summary>
    readonly string _ai;
    readonly Uri? _av;

    readonly Window _w = Window.New();
    readonly Overlay _root = Overlay.New();
    readonly Box _wrap = Box.New(Orientation.Horizontal, 12);
    readonly Box _bar = Box.New(Orientation.Vertical, 0);
    readonly Adw.Clamp _barClamp = Adw.Clamp.New();
    readonly TextView _in = TextView.New();
    readonly Label _ph = Label.New("");
    readonly Button _send = Button.New();
    readonly Box _atts = Box.New(Orientation.Vertical, 8);
    readonly Box _msgs = Box.New(Orientation.Vertical, 10);
    readonly ScrolledWindow _msgsScroll = ScrolledWindow.New();
    readonly Box _foot = Box.New(Orientation.Horizontal, 0);
    readonly Box _voice = Box.New(Orientation.Vertical, 0);
    readonly Adw.Clamp _voiceClamp = Adw.Clamp.New();
    readonly Box _priv = Box.New(Orientation.Vertical, 0);
    readonly Box _panel = Box.New(Orientation.Vertical, 0);
    readonly Box _glow = Box.New(Orientation.Vertical, 0);
    readonly Label _vstate = Label.New("");
    readonly ScrolledWindow _vemptyBox = ScrolledWindow.New();
    readonly Box _vlog = Box.New(Orientation.Vertical, 12);
    readonly ScrolledWindow _vlogScroll = ScrolledWindow.New();
    readonly Box _vwarn = Box.New(Orientation.Horizontal, 10);
    readonly Button _vmic = Button.New();

    readonly ChatThread _thread = new(new ChatService(Services.Api), TelronexApp.Lang) { QuickBar = true };
    readonly List<Attachment> _pend = [];
    bool _busy;

    /// <summary>Picking a file fires an activation loss, which must not close us.</summary>
    bool _picking;

    /// <summary>Whether the owner dragged the window (its spot is then remembered on
    /// close), and whether it is already closed.</summary>
    bool _moved, _closed;
    bool _voiceMode;

    /// <summary>The monitor rectangle (X, Y, W, H, scale) the window is kept inside.</summary>
    (int X, int Y, int W, int H, int Scale)? _area;
    /// <summary>
    /// Start of the 800 ms grace period in OnActiveChanged.
    /// </summary>
    readonly DateTime _openedAt = DateTime.UtcNow;
    HelpPanel? _help;

    VoiceSession? _session;
    DateTime _listenSince;
    /// <summary>
    /// Volatile because the audio frame callback sets it and the 500 ms UI timer reads it.
    /// </summary>
    volatile bool _heard;

    QuickBar(uint time, string? token)
    {
        var me = Services.Session.Me;
        // A blank or missing assistant name falls back to "TELRONEX", here and in every "{n}"
        // text.
        _ai = string.IsNullOrWhiteSpace(me?.AiName) ? "TELRONEX" : me!.AiName!;
        // The avatar URL may be relative, so it is resolved against the API base.
        _av = string.IsNullOrEmpty(me?.AiAvatarUrl) ? null : new Uri(TelronexApi.BaseUri, me!.AiAvatarUrl);

        _w.SetTitle("TELRONEX");
        _w.SetIconName("com.telronex.desktop");
        _w.SetDecorated(false);  // anchored chrome; close by ✕/Esc
        _w.SetResizable(false);
        _w.AddCssClass("ory");
        _w.AddCssClass("ory-qb");
        ContextMenus.Attach(_w);

        _wrap.SetHalign(Align.Start);
        _wrap.SetValign(Align.Start);
        _wrap.Append(BuildBar());
        _wrap.Append(BuildVoice());

        _wrap.Append(_priv);
        _priv.SetVisible(false);
        _voice.AddCssClass("ory-qb-panel");
        _priv.AddCssClass("ory-qb-panel");

        Shape();

        _root.SetChild(_wrap);
        _w.SetChild(_root);

        var esc = EventControllerKey.New();
        esc.OnKeyPressed += (_, e) =>
        {
            if (e.Keyval != Gdk.Constants.KEY_Escape) return false;
            if (_help?.IsOpen == true) Privacy(false); else Close();
            return true;
        };
        _w.AddController(esc);
        AttachDrop();

        // Returning false lets the default close go ahead. Close is guarded by _closed, so running
        // it twice does nothing.
        _w.OnCloseRequest += (_, _) => { Close(); return false; };

        // Losing focus closes it (a popup), except during a call or while the file
        // picker is open.
        _w.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "is-active") OnActiveChanged();
        };

        // X11 calls and focus wait for an idle after mapping, and are skipped if the bar was
        // closed in between.
        _w.OnMap += (_, _) => GLib.Functions.IdleAdd(0, () =>
        {
            if (_closed) return false;
            X11.KeepAbove(_w);
            Place(BarW);
            _in.GrabFocus();
            return false;
        });

        // Keep the window on its monitor for as long as it is open.
        GLib.Functions.TimeoutAdd(0, 250, () =>
        {
            // Returning false ends the 250 ms watch once the bar is closed.
            if (_closed) return false;
            Fit();
            return true;
        });

        if (token is not null) _w.SetStartupId(token);
        // A time of 0 means no gesture time is known, so plain Present is used.
        if (time != 0) _w.PresentWithTime(time); else _w.Present();

        SignedInCheck();
    }

    /// <summary>Anchor the bar: its last spot if the owner moved it, else centred at 22%
    /// of the height of the monitor the pointer is on. GTK4 has no window positioning,
    /// so X11 does it.</summary>
    void Place(int width)
    {
        // With no monitor found, _area stays null and Fit never moves the window.
        if (X11.MouseMonitor() is not (var mx, var my, var mw, var mh, var sc)) return;
        _area = (mx, my, mw, mh, sc);

        // The saved spot only applies to the bar width. The voice card is always centred. Example:
        // mx=0, mw=1920, mh=1080, width 420, scale 1 puts it at x=750, y=237.
        if (width == BarW && Services.Prefs.QuickBarPos is { Length: 2 } p)
            X11.Move(_w, p[0], p[1]);
        else
            // The default spot: the voice card, or a bar with no saved position.
            X11.Move(_w, mx + (mw - width * sc) / 2, my + (int)(mh * 0.22));
    }

    void Shape()
    {
        _panel.SetVisible(_msgsScroll.GetVisible()
            || _atts.GetVisible() || _foot.GetVisible());
    }

    /// <summary>Keep the window wholly on its monitor; X11 doesn't clamp.</summary>
    void Fit()
    {
        // Example: a 1920-wide monitor at 0 and a 700-wide window at x=1500 moves it to x=1220.
        // The Max is applied last, so a window wider than the monitor is pinned to its left edge.
        if (_area is not (var mx, var my, var mw, var mh, var sc)) return;
        if (X11.Position(_w) is not (var x, var y)) return;
        var w = _w.GetWidth() * sc;
        var h = _w.GetHeight() * sc;
        var nx = Math.Max(mx, Math.Min(x, mx + mw - w));
        var ny = Math.Max(my, Math.Min(y, my + mh - h));
        if (nx != x || ny != y) X11.Move(_w, nx, ny);
    }

    void OnActiveChanged()
    {
        // Focus loss is ignored in the first 800 ms, during a call, and while the file dialog is
        // open.
        if (_w.IsActive || (DateTime.UtcNow - _openedAt).TotalMilliseconds < 800 || _voiceMode || _picking) return;
        // Re-checked 150 ms later, so focus that returns within that time keeps the bar open.
        GLib.Functions.TimeoutAdd(0, 150, () =>
        {
            if (!_closed && !_voiceMode && !_picking && !_w.IsActive) Close();
            return false;
        });
    }

    /// <summary>
    /// GLib source ids. 0 means no timer is running.
    /// </summary>
    uint _warnTimer, _reveal;

    void Close()
    {
        // Close can be reached from Esc, ✕, end call, focus loss and the close request. Only the
        // first call does anything.
        if (_closed) return;
        _closed = true;
        // A position is saved only after a drag in bar mode, because the voice card is never
        // placed at the saved spot.
        if (_moved && !_voiceMode && X11.Position(_w) is (var px, var py))
        {
            Services.Prefs.QuickBarPos = [px, py];
            Services.Prefs.Save();
        }
        // Both run without being awaited, because the window is destroyed right after.
        _ = StopVoiceAsync();
        _ = SaveAsync();
        // Cleared only if this is still the registered bar, so a newer bar is never forgotten.
        if (ReferenceEquals(_open, this)) _open = null;
        _w.Destroy();
    }

    async Task SaveAsync()
    {
        // Only API, HTTP and cancellation errors are logged. Any other exception stays on the
        // discarded task.
        try { await _thread.SaveAsync(); }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
        { Console.Error.WriteLine("qb save: " + e.Message); }
    }

    /// <summary>The bar pill itself. Kept TRANSPARENT (no fill, no border, no shadow of
    /// its own): only the grey edit field is the visible bar, and every chip around it
    /// sits directly on the dim backdrop.</summary>
    Widget BuildBar()
    {
        _bar.AddCssClass("ory-qb-bar");
        _bar.SetSizeRequest(BarW, -1);

        var row = Box.New(Orientation.Horizontal, 6);
        row.AddCssClass("ory-qb-row");

        var me = Photo(34);
        me.SetValign(Align.Center);
        Drag(me);            // the face is a handle: the bar is draggable by holding it
        row.Append(me);

        _in.SetWrapMode(Gtk.WrapMode.WordChar);
        _in.AddCssClass("ory-qb-in");
        _in.SetTopMargin(8);
        _in.SetBottomMargin(8);
        _in.SetLeftMargin(6);
        _in.SetRightMargin(6);
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetPropagateNaturalHeight(true);
        // The input grows with its text up to 120 px, then scrolls.
        scroll.SetMaxContentHeight(120);
        scroll.SetChild(_in);

        var over = Overlay.New();
        over.SetChild(scroll);
        over.SetHexpand(true);
        over.SetValign(Align.Center);

        // The editor is a TextView, so GTK4 will not draw its placeholder; a label over
        // it is the known workaround.
        _ph.SetText(T("qb.ask").Replace("{n}", _ai));
        _ph.AddCssClass("ory-qb-ph");
        _ph.SetHalign(Align.Start);
        _ph.SetValign(Align.Center);
        _ph.SetMarginStart(6);
        _ph.SetEllipsize(EllipsizeMode.End);
        _ph.SetCanTarget(false);   // clicks must reach the editor BEHIND it
        over.AddOverlay(_ph);

        // Placeholder follows the usual rule (shown only while the field is empty), and
        // Enter sends while Shift+Enter is left alone to mean a new line.
        _in.GetBuffer().OnChanged += (_, _) =>
        {
            _ph.SetVisible(_in.GetBuffer().GetCharCount() == 0);
            Typing();
        };
        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            // Either Enter key sends. With Shift held, the key falls through to the TextView as a
            // newline.
            if ((e.Keyval == Gdk.Constants.KEY_Return || e.Keyval == Gdk.Constants.KEY_KP_Enter)
                && (e.State & Gdk.ModifierType.ShiftMask) == 0)
            {
                SendAsync(null);
                return true;
            }
            return false;
        };
        _in.AddController(keys);
        AttachPaste();

        row.Append(over);
        row.Append(Round("\uF067", T("qb.attach"), () => _ = PickAsync()));
        row.Append(Round("\uF130", T("qb.mic"), () => _ = StartVoiceAsync()));

        _send.SetChild(Ui.Fa("\uF062", 15));
        _send.AddCssClass("ory-qb-send");
        _send.SetValign(Align.Center);
        _send.SetTooltipText(T("cm.send"));
        _send.SetVisible(false);
        _send.OnClicked += (_, _) => _ = SendAsync(null);
        row.Append(_send);

        row.Append(Shield());
        row.Append(CloseX());

        _bar.SetSpacing(8);
        row.AddCssClass("ory-qb-pillcard"); // its own card; the edit inside stays flat
        _bar.Append(row);

        // The answer shows in a panel under the pill, and scrolls once it is taller
        // than 470 px.
        _panel.AddCssClass("ory-qb-panel");
        _panel.SetVisible(false);
        _bar.Append(_panel);

        Ui.Margins(_atts, 0, 14, 10, 14);
        _atts.SetVisible(false);
        _panel.Append(_atts);

        Ui.Margins(_msgs, 14, 16, 6, 16);
        _msgsScroll.AddCssClass("ory-qb-msgs");
        _msgsScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _msgsScroll.SetPropagateNaturalHeight(true);
        _msgsScroll.SetMaxContentHeight(470);
        _msgsScroll.SetChild(_msgs);
        _msgsScroll.SetVisible(false);
        _panel.Append(_msgsScroll);

        var open = Button.NewWithLabel(T("qb.open"));
        open.AddCssClass("ory-qb-open");
        open.SetHalign(Align.Center);
        open.SetHexpand(true);
        open.OnClicked += (_, _) => _ = OpenInAppAsync(null);
        Ui.Margins(_foot, 0, 12, 12, 0);
        _foot.Append(open);
        _foot.SetVisible(false);
        _panel.Append(_foot);

        // The panel shows only while one of its parts does.
        foreach (var piece in new Widget[] { _atts, _msgsScroll, _foot })
            piece.OnNotify += (_, e) => { if (e.Pspec.GetName() == "visible") Shape(); };

        // Maximum size and tightening threshold are both BarW, so the clamp never narrows the bar
        // below 656.
        _barClamp.SetMaximumSize(BarW);
        _barClamp.SetTighteningThreshold(BarW);
        _barClamp.SetChild(_bar);
        _barClamp.SetValign(Align.Start);
        return _barClamp;
    }

    /// <summary>A flat round button (attach / microphone), on the dim backdrop.</summary>
    static Button Round(string glyph, string name, Action click)
    {
        var b = Button.New();
        b.SetChild(Ui.Fa(glyph, 16));
        b.AddCssClass("ory-qb-ib");
        b.SetValign(Align.Center);
        b.SetTooltipText(name);
        b.OnClicked += (_, _) => click();
        return b;
    }

    /// <summary>The close button, in the pill's own header.</summary>
    Button CloseX()
    {
        var glyph = Ui.Fa("\uF00D", 12);
        glyph.AddCssClass("ory-qb-x-ic");
        var b = Button.New();
        b.SetChild(glyph);
        b.AddCssClass("ory-qb-x");
        b.SetValign(Align.Center);
        b.SetTooltipText(T("dp.close"));
        b.OnClicked += (_, _) => Close();
        return b;
    }

    /// <summary>Hold a handle to carry the window; the spot it lands on is remembered
    /// on close.</summary>
    void Drag(Widget handle)
    {
        var g = GestureClick.New();
        g.SetButton(1);     // left button only, so right-click menus still work
        g.OnPressed += (gesture, e) =>
        {
            if (_w.GetSurface() is not Gdk.Toplevel top) return;
            var d = gesture.GetDevice();
            if (d is null) return;
            handle.TranslateCoordinates(_w, e.X, e.Y, out var wx, out var wy);
            // Button 1 matches the gesture's SetButton(1). The move starts from the press point
            // translated into window coordinates.
            top.BeginMove(d, 1, wx, wy, gesture.GetCurrentEventTime());
            _moved = true;  // remember the spot on the next close
        };
        handle.AddController(g);
    }

    /// <summary>The privacy control, a shield, opening the privacy panel beside the bar.</summary>
    Button Shield()
    {
        // The shield toggles: it opens the panel unless it is already open.
        var b = Round("\uF3ED", T("qb.priv"), () => Privacy(_help?.IsOpen != true));
        b.SetChild(Ui.Icon("shield.svg", 19));
        return b;
    }

    Image Photo(int size)
    {
        var img = Ui.Avatar(size);
        if (_av is not null) Ui.LoadAsync(_av, t => img.SetFromPaintable(t));
        return img;
    }

    string Text()
    {
        var buf = _in.GetBuffer();
        buf.GetBounds(out var a, out var b);
        return buf.GetText(a, b, false);
    }

    /// <summary>Send only exists while there is something to send, like a search field.</summary>
    void Typing() => _send.SetVisible(Text().Trim().Length > 0 || _pend.Count > 0);

    /// <summary>
    /// Showing the messages also shows the footer. Each visibility change re-runs Shape through the
    /// notify handlers.
    /// </summary>
    void ShowMsgs()
    {
        _msgsScroll.SetVisible(true);
        Shape();
        _foot.SetVisible(true);
    }

    /// <summary>
    /// Priority 200 is GLib's default idle priority, which runs after GTK's layout pass, so
    /// GetUpper already counts the new content.
    /// </summary>
    void ScrollEnd() => GLib.Functions.IdleAdd(200, () =>
    {
        var v = _msgsScroll.GetVadjustment();
        v.SetValue(v.GetUpper());
        return false;
    });

    static void Clear(Box box)
    {
        while (box.GetFirstChild() is { } c) box.Remove(c);
    }

    /// <summary>Strip the machine markers, and pull out a [GO:page] so the bar can offer
    /// to open it.</summary>
    static (string Text, string? Go) Clean(string? s)
    {
        // Example: "Done [GO:Billing] [TOOL_CALL:x]" gives ("Done", "billing"). If several GO
        // markers appear, the last one wins.
        string? go = null;
        var t = System.Text.RegularExpressions.Regex.Replace(s ?? "", @"\[GO:([a-z]+)\]",
                m => { go = m.Groups[1].Value.ToLowerInvariant(); return ""; },
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Case-sensitive, and it needs at least three capitals or underscores, so "[OK]" and "[a]"
        // stay in the text.
        t = System.Text.RegularExpressions.Regex.Replace(t, @"\[[A-Z_]{3,}(:[^\]]*)?\]", "");
        return (t.Trim(), go);
    }

    /// <summary>An assistant block, aligned left and scrolled into view.</summary>
    Widget AddBot(Widget content)
    {
        content.SetHalign(Align.Start);
        _msgs.Append(content);
        ScrollEnd();
        return content;
    }

    void AddBotText(string text)
    {
        var body = ChatMarkdownGtk.Blocks(text, out var images);
        AddBot(body);
        foreach (var url in images) AddPicture(url);
    }

    void AddPicture(string url)
    {
        if (Uri.TryCreate(TelronexApi.BaseUri, url, out var uri))
            AddBot(Ui.ReplyPicture(uri));
    }

    /// <summary>Files staged during a call: sent to the assistant, its answer shown in
    /// the call and handed to the voice session as context.</summary>
    async Task VoiceFilesAsync()
    {
        // Nothing staged means no request.
        if (_pend.Count == 0) return;
        // The list is copied and cleared before the await, so files staged during the request go
        // into the next send, not this one.
        var files = _pend.ToList();
        _pend.Clear();
        RenderPend();
        var names = string.Join(", ", files.Select(f => f.Name));
        VLine(true, names);
        try
        {
            // An empty message, so only the files are sent.
            var reply = await _thread.SendAsync("", files, default, false, null, null);
            var said = Clean(reply.Reply).Text;
            if (said.Length > 0 && !_closed)
            {
                VLine(false, said);
                RevealAll();
                // The session hears the file names and the written answer, so it can speak about
                // them.
                _session?.ContextUpdate("The owner sent files: " + names + ". You already answered: " + said);
            }
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
        {
            Console.Error.WriteLine("qb voice files: " + e.Message);
        }
    }

    /// <summary>Sends <paramref name="text"/>, or what is typed, with the staged files: the owner's
    /// message on the right, dots while the answer streams in, then the answer with its
    /// pictures and an 'open in app' for a page it pointed to.</summary>
    async Task SendAsync(string? text)
    {
        // Null means the typed text. A caller can pass its own text instead.
        text ??= Text().Trim();
        // _busy allows one send at a time. Empty text with no files does nothing.
        if (_busy || (text.Length == 0 && _pend.Count == 0)) return;
        // Without a token, the sign-in notice shows and the typed text stays in the field.
        if (!Services.Session.HasToken) { SignedInCheck(); return; }
        var files = _pend.ToList();
        _pend.Clear();
        RenderPend();
        // Clearing the buffer runs Typing through OnChanged, which hides Send.
        _in.GetBuffer().SetText("", 0);
        _busy = true;
        Typing();
        ShowMsgs();
        AddMe(text, files);
        var wait = AddBot(Dots());
        Label? live = null;
        try
        {
            // Streamed text comes back on the main loop. The first chunk swaps the dots for a live
            // label, and later chunks replace its text.
            var reply = await _thread.SendAsync(text, files, default, false, null, shown => Ui0(() =>
            {
                if (_closed) return;
                if (live is null)
                {
                    _msgs.Remove(wait);
                    live = Ui.Label("", "ory-bot-text", true);
                    live.SetXalign(0);
                    AddBot(live);
                }
                live.SetText(shown);
                ScrollEnd();
            }));
            // The bar may have closed while the request was running, and its widgets are then
            // gone.
            if (_closed) return;
            // The plain streamed label is replaced by the markdown rendering of the final reply.
            if (live is not null) _msgs.Remove(live);
            if (wait.GetParent() is not null) _msgs.Remove(wait);
            var (said, go) = Clean(reply.Reply);
            // A GO marker found in the text takes precedence over the reply's own Go field.
            go ??= reply.Go;
            if (said.Length > 0) AddBotText(said);
            foreach (var url in reply.Images ?? []) AddPicture(url);
            // A page key not found in GoPaths gets no button.
            if (go is not null && ChatText.GoPaths.TryGetValue(go, out var page)) Offer(page);
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
        {
            Console.Error.WriteLine("qb send: " + e.Message);
            if (_closed) return;
            if (live is not null) _msgs.Remove(live);
            if (wait.GetParent() is not null) _msgs.Remove(wait);
            AddBotText(T("qb.error"));
        }
        finally
        {
            // _busy is cleared on every path, including errors and a closed bar.
            _busy = false;
            if (!_closed) Typing();
        }
    }

    /// <summary>An 'open in app' button for the page a reply pointed to.</summary>
    void Offer(string path)
    {
        var go = Button.NewWithLabel(T("qb.open"));
        go.AddCssClass("ory-qb-pill");
        go.SetHalign(Align.Start);
        go.OnClicked += (_, _) => _ = OpenInAppAsync(path);
        _msgs.Append(go);
        ScrollEnd();
    }

    async Task OpenInAppAsync(string? url)
    {
        // Opening the conversation saves it first and passes its id; a page opens alone.
        if (url is null) await SaveAsync();
        // Only the conversation passes its thread id. A page URL opens with a null id.
        var id = url is null ? _thread.Id : null;
        // The bar closes before the app opens, so focus can move to the app.
        Close();
        TelronexApp.OpenFromBar(id, url);
    }

    /// <summary>The privacy help, in a panel beside the bar or the call.</summary>
    void Privacy(bool on)
    {
        if (_help is null)
        {
            // Created on first use. Its own close hides the side column.
            _help = new HelpPanel(_root, false);
            _help.Closed += () => _priv.SetVisible(false);
        }
        // The panel is 620 tall during a call. In bar mode it is at least 420 or the bar's height.
        _priv.SetSizeRequest(PrivW, _voiceMode ? VoiceH : Math.Max(VoiceW, _bar.GetHeight()));
        // Turning on an already open panel does nothing. Turning it off always hides the column.
        if (on && !_help.IsOpen)
        {
            _priv.SetVisible(true);
            Shape();
            _help.Toggle("data-protection");
        }
        else if (!on)
        {
            _help.Close();
            _priv.SetVisible(false);
            Shape();
        }
    }

    // ----- Voice: one of the assistant's channels, in the same frame ---------------------

    string _curText = "";
    /// <summary>
    /// How many characters of _curText are revealed.
    /// </summary>
    int _shown;

    /// <summary>The call card: the assistant's face and name, its state, the transcript
    /// and the call controls.</summary>
    Widget BuildVoice()
    {
        _voice.SetSizeRequest(VoiceW, VoiceH);

        var strip = Box.New(Orientation.Horizontal, 0);
        strip.SetSizeRequest(-1, 56);
        Ui.Margins(strip, 10, 12, 10, 12);
        var shield = Shield();
        shield.SetHalign(Align.End);
        shield.SetHexpand(true);
        strip.Append(shield);
        _voice.Append(strip);

        // The pulse lives in its own layer, BEHIND the photo, so the face never shrinks:
        // a ring that grows into empty space rather than one that changes its shape.
        var stage = Overlay.New();
        stage.SetHalign(Align.Center);

        _glow.AddCssClass("ory-qb-glow");
        _glow.SetSizeRequest(160, 160);
        _glow.SetCanTarget(false);
        stage.SetChild(_glow);
        var ring = Box.New(Orientation.Vertical, 0);
        ring.AddCssClass("ory-qb-ring");
        ring.SetHalign(Align.Center);
        ring.SetValign(Align.Center);
        ring.SetCanTarget(false);
        stage.AddOverlay(ring);

        var faceBox = Box.New(Orientation.Vertical, 0);
        faceBox.AddCssClass("ory-qb-photo");
        faceBox.SetHalign(Align.Center);
        faceBox.SetValign(Align.Center);
        faceBox.SetOverflow(Overflow.Hidden);
        faceBox.Append(Photo(116));
        stage.AddOverlay(faceBox);

        _voice.Append(stage);

        var name = Ui.Label(_ai, "ory-qb-vname");
        name.SetXalign(0.5f);
        name.SetMarginTop(4);
        _voice.Append(name);

        _vstate.AddCssClass("ory-qb-vstate");
        _voice.Append(_vstate);

        // Before anyone speaks: a title and three suggestions. The transcript replaces
        // it once someone has spoken.
        _vemptyBox.SetPolicy(PolicyType.Never, PolicyType.External);
        _vemptyBox.SetVexpand(true);

        var empty = Box.New(Orientation.Vertical, 10);
        empty.SetValign(Align.Center);
        empty.SetVexpand(true);
        Ui.Margins(empty, 0, 22, 0, 22);
        var title = Label.New(T("qb.vtitle"));
        title.AddCssClass("ory-qb-vtitle");
        title.SetWrap(true);
        title.SetJustify(Justification.Center);
        title.SetMaxWidthChars(28);
        title.SetMarginBottom(6);
        empty.Append(title);
        // Three suggestions, each a pill you click to send.
        foreach (var key in new[] { "qb.sug1", "qb.sug2", "qb.sug3" })
        {
            var text = T(key);
            var lab = Label.New(text);
            lab.SetWrap(true);
            lab.SetJustify(Justification.Center);
            lab.SetMaxWidthChars(40);
            var pill = Button.New();
            pill.SetChild(lab);
            pill.AddCssClass("ory-qb-sug");
            pill.SetHalign(Align.Center);
            pill.OnClicked += (_, _) => Say(text);
            empty.Append(pill);
        }
        _vemptyBox.SetChild(empty);
        _voice.Append(_vemptyBox);

        Ui.Margins(_vlog, 12, 20, 12, 20);
        _vlogScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _vlogScroll.SetVexpand(true);
        _vlogScroll.SetChild(_vlog);
        _vlogScroll.SetVisible(false);
        _voice.Append(_vlogScroll);

        // The microphone warning, with a link to switch devices.
        _vwarn.AddCssClass("ory-qb-warn");
        var warnText = Ui.Label(T("qb.nomic"), "ory-qb-warn-text", true);
        warnText.SetHexpand(true);
        warnText.SetValign(Align.Center);
        _vwarn.Append(warnText);
        var sw = Button.NewWithLabel(T("qb.switch"));
        sw.AddCssClass("ory-qb-switch");
        sw.SetValign(Align.Center);
        sw.OnClicked += (_, _) => ShowDevicesAsync(sw);
        _vwarn.Append(sw);
        _vwarn.SetVisible(false);
        _voice.Append(_vwarn);

        // The voice pill: attach, mute, device and end, centred.
        var vpill = Box.New(Orientation.Horizontal, 4);
        vpill.AddCssClass("ory-qb-vpill");
        vpill.SetHalign(Align.Center);
        Ui.Margins(vpill, 6, 0, 18, 0);
        vpill.Append(Round("\uF067", T("qb.attach"), () => _ = PickAsync()));
        _vmic.SetChild(Ui.Fa("\uF130", 16));
        _vmic.AddCssClass("ory-qb-ib");
        _vmic.SetValign(Align.Center);
        _vmic.SetTooltipText(T("qb.mute"));
        _vmic.OnClicked += (_, _) => ToggleMute();
        vpill.Append(_vmic);
        var caret = Button.New();
        caret.SetChild(Ui.Fa("\uF077", 11));
        caret.AddCssClass("ory-qb-caret");
        caret.SetValign(Align.Center);
        caret.SetTooltipText(T("qb.switch"));
        caret.OnClicked += (_, _) => ShowDevicesAsync(caret);
        vpill.Append(caret);
        var end = Button.New();
        end.SetChild(Ui.Fa("\uF00D", 15));
        end.AddCssClass("ory-qb-end");
        end.SetValign(Align.Center);
        end.SetTooltipText(T("qb.end"));
        end.OnClicked += (_, _) => Close();
        vpill.Append(end);
        _voice.Append(vpill);

        _voiceClamp.SetMaximumSize(VoiceW);
        _voiceClamp.SetTighteningThreshold(VoiceW);
        _voiceClamp.SetChild(_voice);
        _voiceClamp.SetValign(Align.Start);
        _voiceClamp.SetVisible(false);   // the bar view is shown first
        return _voiceClamp;
    }

    /// <summary>Shows the whole of the current answer at once.</summary>
    void RevealAll()
    {
        if (_curBot is not { } l) return;
        if (_reveal != 0) { GLib.Functions.SourceRemove(_reveal); _reveal = 0; }
        _shown = _curText!.Length;
        Paint(l, _curText!, _shown);
    }

    Label? _curBot;

    /// <summary>
    /// Runs the action on the GLib main loop. Session and streaming callbacks go through it before
    /// touching widgets.
    /// </summary>
    static void Ui0(Action a) => GLib.Functions.IdleAdd(0, () => { a(); return false; });

    void VLine(bool owner, string text)
    {
        _vemptyBox.SetVisible(false);
        _vlogScroll.SetVisible(true);
        if (owner)
        {
            var l = Label.New(text);
            l.AddCssClass("ory-qb-me");
            l.SetWrap(true);
            l.SetWrapMode(Pango.WrapMode.WordChar);
            l.SetMaxWidthChars(36);
            l.SetXalign(0);
            l.SetSelectable(true);
            l.SetHalign(Align.End);
            _vlog.Append(l);
        }
        else
        {
            RevealAll();   // an earlier answer will not still be revealing under a new one
            var l = Label.New("");
            l.AddCssClass("ory-qb-vb");
            l.SetWrap(true);
            l.SetWrapMode(Pango.WrapMode.WordChar);
            l.SetMaxWidthChars(40);
            l.SetXalign(0);
            l.SetSelectable(true);
            l.SetHalign(Align.Start);
            _vlog.Append(l);
            _curBot = l;
            _curText = text;
            _shown = 0;
            Paint(l, text, 0);
            // One more character every 66 ms, advancing only while the assistant speaks.
            if (_reveal != 0) GLib.Functions.SourceRemove(_reveal);
            _reveal = GLib.Functions.TimeoutAdd(0, 66, () =>
            {
                // The timer stops once a newer answer has replaced this line, or the bar has
                // closed.
                if (!ReferenceEquals(_curBot, l) || _closed) { _reveal = 0; return false; }
                // Not speaking: hold here (once the first character is shown).
                if (_session is not { } s || s.State != VoiceState.Speaking)
                {
                    // The first character is always shown. After that, the reveal pauses unless
                    // the session is Speaking.
                    if (_shown > 0) return true;
                }
                 // At 66 ms per character, a 120-character answer takes about 7.9 s to reveal
                 // fully.
                 _shown = Math.Min(text.Length, _shown + 1);
                Paint(l, text, _shown);
                if (_shown < text.Length) return true;
                _reveal = 0; return false;
            });
        }
        // The transcript scrolls to its end after layout, as in ScrollEnd.
        GLib.Functions.IdleAdd(200, () =>
        {
            var v = _vlogScroll.GetVadjustment();
            v.SetValue(v.GetUpper());
            return false;
        });
    }

    /// <summary>The revealed part shows plainly; the rest of the line, dimmed.</summary>
    static void Paint(Label l, string text, int shown)
    {
        // The text is escaped so that "<" or "&" in a transcript are not read as Pango markup.
        static string Esc(string s) => GLib.Functions.MarkupEscapeText(s, -1);
        l.SetMarkup(shown >= text.Length
            ? Esc(text)
            : Esc(text[..shown]) + "<span fgalpha=\"35%\">" + Esc(text[shown..]) + "</span>");
    }

    /// <summary>One typed question, into the call: shown as asked, kept in the thread,
    /// then said to the session.</summary>
    void Say(string text)
    {
        // Only during a call. Outside a call, a suggestion click does nothing.
        if (_session is null) return;
        VLine(true, text);
        _thread.AddLine(true, text);
        _session.SayText(text);
    }

    void ToggleMute()
    {
        if (_session is not { } s) return;
        // The new state is read back from the session, not assumed.
        s.SetMuted(!s.Muted);
        var off = s.Muted;
        // Icon, plate and state word all say it.
        if (off) _vmic.AddCssClass("off"); else _vmic.RemoveCssClass("off");
        _vmic.SetChild(Ui.Fa(off ? "\uF131" : "\uF130", 16));
        _vmic.SetTooltipText(T(off ? "qb.unmute" : "qb.mute"));
        SetVoiceState(off ? T("qb.muted") : T("qb.listen"));
    }

    /// <summary>Which mic we wanted, so a reconnect keeps it.</summary>
    string? _micId;

    /// <summary>The microphones, as a radio group in a popover.</summary>
    async Task ShowDevicesAsync(Widget anchor)
    {
        // The list is awaited, and the bar may have closed by then. No microphones means no
        // popover.
        var (mics, current) = await VoiceAudio.MicsAsync();
        if (mics.Count == 0 || _closed) return;
        // The mic chosen earlier wins over the system's current one.
        var current2 = _micId ?? current;
        var pop = Popover.New();
        var box = Box.New(Orientation.Vertical, 2);
        Ui.Margins(box, 6, 6, 6, 6);
        // A RADIO group, not a bare toggle each: the control must SHOW what is selected.
        CheckButton? first = null;
        int n = 0;
        foreach (var (id, name) in mics)
        {
            n++;
            var item = CheckButton.NewWithLabel(string.IsNullOrWhiteSpace(name) ? $"Microphone {n}" : name);
            if (first is null) first = item; else item.SetGroup(first);
            item.SetActive(id == current2);
            // The id is captured per item for the toggle handler.
            var pick = id;
            item.OnToggled += (_, _) =>
            {
                if (!item.GetActive() || pick == current2) return;  // the off half fires too
                pop.Popdown();
                SwitchMicAsync(pick);
            };
            box.Append(item);
        }
        pop.SetChild(box);
        pop.SetParent(anchor);
        // The popover is unparented on idle, after its closed signal has finished, so it does not
        // stay attached to the anchor.
        pop.OnClosed += (_, _) => GLib.Functions.IdleAdd(0, () => { pop.Unparent(); return false; });
        pop.Popup();
    }

    /// <summary>Reconnect with the chosen input: the voice session is stopped and
    /// connected again.</summary>
    async Task SwitchMicAsync(string id)
    {
        // Stored before stopping, so ConnectAsync opens the chosen input.
        _micId = id;
        _vwarn.SetVisible(false);
        await StopVoiceAsync();
        if (!_closed) await ConnectAsync();
    }

    async Task StopVoiceAsync()
    {
        // Timers are removed first so they cannot fire on a session being torn down.
        if (_warnTimer != 0) GLib.Functions.SourceRemove(_warnTimer);
        _warnTimer = 0;
        if (_reveal != 0) GLib.Functions.SourceRemove(_reveal);
        _reveal = 0;
        // _session is nulled before disposing, so callbacks from the old session fail their
        // ReferenceEquals checks.
        var s = _session; _session = null;
        _audio?.Dispose();
        _audio = null;
        if (s is not null) await s.DisposeAsync();
    }

    async Task StartVoiceAsync()
    {
        if (!Services.Session.HasToken)
        {
            ShowMsgs();
            AddBotText(T("qb.signin").Replace("{n}", _ai));
            return;
        }
        // Voice mode is set first, so focus loss while connecting does not close the bar.
        _voiceMode = true;
        Shape();
        Privacy(false);
        _barClamp.SetVisible(false);
        _voiceClamp.SetVisible(true);
        Place(VoiceW);
        SetVoiceState(T("qb.connecting"));
        _vwarn.SetVisible(false);
        await ConnectAsync();
    }

    /// <summary>The status line under the name.</summary>
    void SetVoiceState(string text) => _vstate.SetText(text);
    VoiceAudio? _audio;

    async Task ConnectAsync()
    {
        // A fresh VoiceAudio is created for each connect. StopVoiceAsync disposes the previous
        // one.
        _audio = new VoiceAudio();
        // State changes from a superseded session are ignored.
        var session = new VoiceSession(Services.Api, _audio, L, _thread.Id,
            () => _thread.Lines);
        _session = session;
        // Events from a session that has since been replaced are dropped.
        session.StateChanged += st => Ui0(() => { if (ReferenceEquals(_session, session)) OnState(st); });
        session.Line += (owner, text) => Ui0(() =>
        {
            // Punctuation and stray symbols are not a 'line': a bare '.' or '…' would
            // read as if the assistant had actually said something.
            if (_closed || text.Trim().Trim('.', '…').Length == 0) return;
            _thread.AddLine(owner, text);
            VLine(owner, text);
            // Each answer saves the conversation.
            if (!owner) _ = SaveAsync();
        });
        session.Diagnostic += m => Console.Error.WriteLine("qb voice: " + m);
        // The assistant can open a page by voice, which closes the bar.
        session.Go += path => Ui0(() => OpenInAppAsync(path));
        session.Ended += () => Ui0(() => SetVoiceState(""));
        await session.StartAsync();
        // The connect may land after a Close (walking away mid-connect): nothing may proceed.
        if (!ReferenceEquals(_session, session)) return;
        // The audio start takes the stored mic id. A null id leaves the choice to VoiceAudio.
        var began = await _audio.StartAsync(frame =>
        {
            // A frame loud enough counts as heard, which clears the no-sound warning.
            if (!_heard)
            {
                // Mean absolute amplitude over 120 counts as heard. Example: 480 samples summing
                // 72,000 give a mean of 150.
                long sum = 0; foreach (var s in frame) sum += Math.Abs((int)s);
                if (frame.Length > 0 && sum / frame.Length > 120) _heard = true;
            }
            session.Mic(frame);
        }, _micId);
        // The session may have been replaced or closed during the audio start.
        if (!ReferenceEquals(_session, session)) return;
        if (!began)
        {
            session.MicFailed();
            SetVoiceState(T("qb.micblocked"));
            _vwarn.SetVisible(true);
            return;
        }
        // Reset after the audio start succeeds, so the four-second window begins now.
        _heard = false;
        _listenSince = DateTime.UtcNow;
        if (_warnTimer != 0) GLib.Functions.SourceRemove(_warnTimer);
        // Checks every 500 ms until sound is heard or the session changes.
        _warnTimer = GLib.Functions.TimeoutAdd(0, 500, () =>
        {
            if (_closed || _session is not { } s || !ReferenceEquals(_session, session))
            { _warnTimer = 0; return false; }
            if (_heard) { _vwarn.SetVisible(false); _warnTimer = 0; return false; }
            // No sound for more than four seconds while unmuted: the mic is open but
            // delivering nothing, so say so instead of leaving a 'working' look.
            if (s is not null && !s.Muted && (DateTime.UtcNow - _listenSince).TotalSeconds > 4)
                _vwarn.SetVisible(true);
            return true;
        });
    }

    void OnState(VoiceState st)
    {
        var speaking = st == VoiceState.Speaking;
        SetVoiceState(st switch
        {
            VoiceState.Muted => T("qb.muted"),
            VoiceState.Speaking => T("qb.speak"),
            VoiceState.Thinking => T("qb.think"),
            VoiceState.Connecting => T("qb.connecting"),
            VoiceState.MicBlocked => T("qb.micblocked"),
            VoiceState.Failed => T("qb.vfail"),
            _ => T("qb.listen"),
        });
        // Owner speech over the assistant proves the mic delivers sound.
        if (st == VoiceState.StillSpeaking) _heard = true;
        if (speaking)
        {
            _glow.AddCssClass("speaking");
        }
        else
        {
            _glow.RemoveCssClass("speaking");
            // The assistant stopped: the words finish at once.
            RevealAll();
        }
    }

    /// <summary>What kind of file the chip SAYS it is: the extension and the tile colour
    /// carry it as well as the shape does.</summary>
    static (string Glyph, string Color) Kind(string name, bool image)
    {
        // The extension is lowercased without its dot. The image flag forces IMG regardless of
        // name.
        var e = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
        if (image || e is "png" or "jpg" or "gif" or "bmp" or "jpeg" or "webp" or "heic")
            return ("IMG", "#0ea5e9");
        return e switch
        {
            "pdf" => ("PDF", "#e11d48"),
            "odt" or "doc" or "rtf" or "docx" => ("W", "#2563eb"),
            "ods" or "xls" or "csv" or "xlsx" => ("X", "#16a34a"),
            "odp" or "ppt" or "pptx" => ("P", "#ea580c"),
            _ => (e.Length == 0 ? "FILE" : e[..Math.Min(4, e.Length)].ToUpperInvariant(), "#64748b")
        };
    }

    static Widget Chip(string name, bool image, string? dataUrl, Action? remove)
    {
        var (glyph, color) = Kind(name, image);
        // An image chip shows the picture itself.
        Widget icon;
        // A thumbnail is used only when there is data and the kind is IMG. Otherwise a lettered
        // tile.
        if (dataUrl is not null && glyph == "IMG")
        {
            icon = ChatImages.Thumb(dataUrl, 30);
        }
        else
        {
            var ic = Label.New(glyph);
            ic.AddCssClass("ory-qb-ic");
            // The tile's CSS class comes from the colour: "#e11d48" becomes "ft-e11d48".
            ic.AddCssClass("ft-" + color.TrimStart('#'));
            ic.SetSizeRequest(30, 30);
            ic.SetValign(Align.Center);
            icon = ic;
        }
        var box = Box.New(Orientation.Horizontal, 8);
        box.AddCssClass("ory-qb-chip");
        box.SetHalign(Align.Start);
        box.Append(icon);
        var n = Ui.Label(name, "ory-qb-chip-name");
        n.SetEllipsize(EllipsizeMode.End);
        n.SetMaxWidthChars(22);
        n.SetValign(Align.Center);
        box.Append(n);
        if (remove is not null)
        {
            // An explicit close control on the chip removes the file, for any file type.
            var x = Button.New();
            x.SetChild(Ui.Fa("\uF00D", 10));   // Font Awesome xmark
            x.AddCssClass("ory-qb-chip-x");
            x.SetValign(Align.Center);
            x.SetTooltipText("✕ " + name);
            x.OnClicked += (_, _) => remove();
            box.Append(x);
        }
        return box;
    }

    void RenderPend()
    {
        Clear(_atts);
        Box? row = null;
        for (int i = 0; i < _pend.Count; i++)
        {
            // Three chips per row, so five files make rows of 3 and 2.
            if (i % 3 == 0)
            {
                row = Box.New(Orientation.Horizontal, 8);
                _atts.Append(row);
            }
            var f = _pend[i];
            // The remove closure captures this attachment and removes it by reference, then
            // redraws the chips.
            row!.Append(Chip(f.Name, f.IsImage, f.IsImage ? f.DataUrl : null,
                () => { _pend.Remove(f); RenderPend(); }));
        }
        _atts.SetVisible(_pend.Count > 0);
        Shape();
        Typing();
    }

    async Task StageAsync(string path)
    {
        // At most five staged files. Further ones are dropped without notice.
        if (_pend.Count >= 5) return;
        var name = Path.GetFileName(path);
        // Whether a file is a picture is decided by its extension alone.
        var image = Kind(name, false).Glyph == "IMG";
        byte[]? bytes; string mime;
        if (image)
        {
            // Every picture is shrunk to 1600 px and re-stored as JPEG.
            bytes = ActivityAUi.Shrink(path, 1600);
            mime = "image/jpeg";
            name = Path.GetFileNameWithoutExtension(name) + ".jpg";
        }
        else
        {
            var fi = new FileInfo(path);
            // Files over the limit, or missing, are never read. Both give null and so the same
            // "too big" message.
            bytes = fi.Exists && fi.Length <= MaxBytes ? await File.ReadAllBytesAsync(path) : null;
            mime = Attachments.MimeOf(name);
        }
        // Checked again because a shrunk picture is not size-checked before this point.
        if (bytes is null || bytes.Length > MaxBytes)
        {
            // Too big to send: said in the panel.
            ShowMsgs();
            AddBotText(T("qb.big"));
            return;
        }
        // Stored as a base64 data URL, about 4/3 of the byte size: 12 MiB becomes about 16 MiB of
        // text.
        _pend.Add(new Attachment(image ? "image" : "file",
            "data:" + mime + ";base64," + Convert.ToBase64String(bytes), name));
        RenderPend();
    }

    /// <summary>Stage up to five files; during a call they are sent at once.</summary>
    async Task StagePathsAsync(IReadOnlyList<string> paths)
    {
        // Take(5) caps a single drop. StageAsync also caps the total at five.
        foreach (var p in paths.Take(5)) await StageAsync(p);   // 5 chips maximum
        if (_voiceMode) await VoiceFilesAsync();   // live context plus an answer
    }

    /// <summary>Files dropped anywhere on the bar stage exactly like an attach-button pick.</summary>
    void AttachDrop()
    {
        var target = DropTarget.New(Gdk.FileList.GetGType(), Gdk.DragAction.Copy);
        target.OnEnter += (_, _) => { _bar.AddCssClass("drag"); return Gdk.DragAction.Copy; };
        target.OnMotion += (_, _) => Gdk.DragAction.Copy;
        target.OnLeave += (_, _) => _bar.RemoveCssClass("drag");
        target.OnDrop += (t, e) =>
        {
            _bar.RemoveCssClass("drag");
            var paths = ChatPage.FileListPaths(e.Value.GetBoxed());   // the shared unwrapping
            _ = StagePathsAsync(paths);
            // Reports a drop as accepted only when it held at least one path.
            return paths.Count > 0;   // say whether anything travelled
        };
        _root.AddController(target);
    }

    /// <summary>Ctrl+V a file or picture. Gdk.FileList is a boxed list and Texture a raw
    /// pixel buffer, so both the read and the write-out happen in native glue (ChatPage)
    /// and only plain paths and a real PNG cross into managed code.</summary>
    void AttachPaste()
    {
        _in.OnPasteClipboard += Paste;
    }

    void Paste(Gtk.TextView view, EventArgs args)
    {
        var cb = view.GetClipboard();
        var types = cb.GetFormats();
        // File lists are checked before pictures, so copied files are staged as files even when
        // the clipboard also offers an image.
        var gtypeFiles = types.ContainGtype(Gdk.FileList.GetGType())
            || types.ContainMimeType("text/uri-list");
        var gtypePic = types.ContainGtype(Gdk.Texture.GetGType())
            || new[] { "image/png", "image/jpeg", "image/bmp", "image/gif", "image/webp", "image/tiff" }.Any(types.ContainMimeType);
        if (gtypeFiles)
        {
            // Stopping the signal keeps the TextView from also pasting the URIs as text.
            ChatPage.Native.g_signal_stop_emission_by_name(view.Handle.DangerousGetHandle(), "paste-clipboard");
            ChatPage.Native.ReadFiles(cb.Handle.DangerousGetHandle(), p => _ = StagePathsAsync(p));
        }
        else if (gtypePic)
        {
            ChatPage.Native.g_signal_stop_emission_by_name(view.Handle.DangerousGetHandle(), "paste-clipboard");
            // A unique temp name, so two pastes never share a file.
            var tmp = Path.Combine(Path.GetTempPath(), $"telronex-paste-{Guid.NewGuid():N}.png");
            ChatPage.Native.ReadPicture(cb.Handle.DangerousGetHandle(), tmp, ok =>
            {
                if (ok) _ = StagePastedAsync(tmp);
            });
        }
    }

    async Task StagePastedAsync(string path)
    {
        await StageAsync(path);
        // Deleted even when staging refused the file, for example at the five-file cap.
        File.Delete(path);   // our own temp copy, useless after the bytes are staged
        if (_voiceMode) await VoiceFilesAsync();   // context plus an answer
    }

    async Task PickAsync()
    {
        // Set before the dialog opens, since its focus change would otherwise close the bar.
        _picking = true;
        var dlg = FileDialog.New();
        var paths = new List<string>();
        try
        {
            if (await dlg.OpenMultipleAsync(_w) is { } files)
                for (uint i = 0; i < files.GetNItems(); i++)
                    if (files.GetObject(i) is Gio.File f && f.GetPath() is { } p) paths.Add(p);
        }
        catch (GLib.GException) { /* cancelled */ }
        finally { _picking = false; if (!_closed) _w.Present(); }
        await StagePathsAsync(paths);
    }

    void SignedInCheck()
    {
        if (Services.Session.HasToken) return;
        ShowMsgs();
        AddBotText(T("qb.signin").Replace("{n}", _ai));
    }

    /// <summary>The user's own message, on the right: its text, then a chip per file.</summary>
    void AddMe(string text, IReadOnlyList<Attachment> files)
    {
        var me = Box.New(Orientation.Vertical, 6);
        me.AddCssClass("ory-qb-me");
        me.SetHalign(Align.End);
        // A files-only message gets no text label.
        if (text.Length > 0)
        {
            var l = Label.New(text);
            l.SetWrap(true);
            l.SetWrapMode(Pango.WrapMode.WordChar);
            l.SetMaxWidthChars(64);
            l.SetXalign(0);
            l.SetSelectable(true);
            me.Append(l);
        }
        // Each file its own chip (a picture shows itself).
        foreach (var f in files) me.Append(Chip(f.Name, f.IsImage, f.IsImage ? f.DataUrl : null, null));
        _msgs.Append(me);
        ScrollEnd();
    }

    /// <summary>Three dots shown while the answer is on its way.</summary>
    static Widget Dots()
    {
        var row = Box.New(Orientation.Horizontal, 4);
        Ui.Margins(row, 6, 0, 6, 0);
        foreach (var d in new[] { "d1", "d2", "d3" })
        {
            var dot = Box.New(Orientation.Horizontal, 0);
            dot.AddCssClass("ory-qb-dot");
            dot.AddCssClass(d);
            dot.SetValign(Align.Center);
            row.Append(dot);
        }
        return row;
    }
}
