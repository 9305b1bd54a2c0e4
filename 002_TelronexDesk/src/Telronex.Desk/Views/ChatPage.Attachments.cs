using System.Runtime.InteropServices;
using Gdk;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.Code;

namespace Telronex.Desk.Views;

/// <summary>The chat — an LLM, never a bot. Named; the owner's typing in
/// the owner's voice;  the same words, written down, never answered until sent.</summary>
internal sealed partial class ChatPage
{
    private async Task ListenAsync(Button b, string text)
    {
        // one voice at a time
        if (_voice != null)
        {
            _voice.SetPlaying(false);
            _voice = null;
            _voiceButton?.SetChild(Ui.Fa("\uF028", 12));            // volume-up
            var same = _voiceButton;
            _voiceButton = null;
            // Pressing the button that is already playing only stops it. A different button stops
            // the other voice and starts its own.
            if (same == b) return;
        }
        b.SetChild(Ui.Fa("\uF110", 12));                            // spinner
        try
        {
            var bytes = await _chat.SpeakAsync(text, L);
            var player = AudioFiles.Media(bytes);
            _voice = player;
            _voiceButton = b;
            b.SetChild(Ui.Fa("\uF04D", 12));                        // stop

            player.OnNotify += (_, e) =>
            {
                // Notify fires for every property change, so only "ended" on the player still
                // current resets the button. A player that was replaced must not clear the newer
                // one's state.
                if (e.Pspec.GetName() != "ended" || !player.GetEnded() || _voice != player)
                    return;
                b.SetChild(Ui.Fa("\uF028", 12));
                _voice = null;
                _voiceButton = null;
            };

            player.Play();
            // Reached only after speech was fetched and playback started. A failed request throws
            // before this and charges nothing.
            Charge("voice replay");
        }
        catch (ApiException ex)
        {
            // On failure the spinner is put back to the speaker icon, so the button can be pressed
            // again.
            Console.Error.WriteLine("listen: " + ex.Message);
            b.SetChild(Ui.Fa("\uF028", 12));
        }
    }

    // A file, as the card it is — name and kind, the daemon's and the web's alike.
    private static Widget FileCard(string name, bool image)
    {
        var ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
        var row = Box.New(Orientation.Horizontal, 12);
        row.AddCssClass("ory-filecard");
        row.SetHalign(Align.Start);
        row.Append(FileIcon(name, 46, image));
        var t = Box.New(Orientation.Vertical, 0);
        t.SetValign(Align.Center);
        t.Append(Ui.Label(name, "ory-file-name"));
        // A name without an extension shows an empty kind label.
        t.Append(Ui.Label(image ? "IMG" : ext.ToUpperInvariant(), "ory-small"));
        row.Append(t);
        return row;
    }

    // The file's face — the badge the web draws for each kind (app.css .ory-fileicon).
    private static Widget FileIcon(string name, int size, bool image)
    {
        var ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
        // Image overrides the extension. An unknown extension shows up to its first four letters,
        // e.g. "x.jpeg2000" → "JPEG"; no extension shows "FILE".
        var (badge, hex) = image ? ("IMG", "#0ea5e9") : ext switch
        {
            "pdf" => ("PDF", "#e11d48"),
            "doc" or "docx" or "rtf" or "odt" => ("W", "#2563eb"),
            "xls" or "xlsx" or "csv" or "ods" => ("X", "#16a34a"),
            "ppt" or "pptx" or "odp" => ("P", "#ea580c"),
            _ => (ext.Length > 0 ? ext[..Math.Min(4, ext.Length)].ToUpperInvariant() : "FILE", "#64748b"),
        };
        var l = Label.New("");
        l.SetMarkup("<span foreground='#ffffff' weight='bold'>" + GLib.Functions.MarkupEscapeText(badge, -1) + "</span>");
        l.AddCssClass("ory-fileicon");
        // The colour reaches the badge only through this class name, e.g. "ft-e11d48".
        l.AddCssClass("ft-" + hex.TrimStart('#'));
        l.SetSizeRequest(size, size);
        l.SetValign(Align.Center);
        return l;
    }
    private void ScrollToEnd()
    {
        // Runs once at idle priority (200), after higher-priority work, so the upper bound can
        // include rows just appended.
        GLib.Functions.IdleAdd(200, () =>
        {
            var adj = _convScroll.GetVadjustment();
            adj.SetValue(adj.GetUpper());
            return false;
        });
    }

    // Past the page, past the deck — the hold is over, and the top is all there is.
    private void ScrollToStart()
    {
        // Two one-shot resets to the top, at 120 and 700 ms, so content that grows late still ends
        // up scrolled to the top.
        foreach (var ms in new uint[] { 120, 700 })
            GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT, ms, () =>
            {
                _convScroll.GetVadjustment().SetValue(0);
                return false;
            });
    }

    // The voice conversation, in its panel over the chat — its lines join the thread.
    public void StartVoice()
    {
        // Created on first use and reused afterwards. The lines are read through a delegate, so
        // the current thread's lines are seen when the panel asks.
        _voicePanel ??= new VoicePanel(_overlay, _aiAvatar, _ai, VoiceLine, ShowUsage, Go);
        _ = _voicePanel.StartAsync(_thread.Id, () => _thread.Lines);
    }

    // Mid-thought: the voice panel open, or something typed and not yet sent.
    public bool Busy => (_voicePanel?.Open ?? false) || _input.GetBuffer().GetCharCount() > 0;

    // The lines said so far.
    public ChatThread Thread => _thread;

    // Files arriving from outside the window — the same row as a file dragged in.
    public async Task AttachFilesAsync(IEnumerable<string> paths)
    {
        // Only the first five paths are tried, and StageAsync still refuses once five are staged
        // overall.
        foreach (var path in paths.Take(5)) await StageAsync(path);
    }

    // A click on the photo starts the voice.
    private void TapToTalk(Widget photo)
    {
        var tap = GestureClick.New();
        tap.OnReleased += (_, _) => StartVoice();
        photo.AddController(tap);
        photo.SetCursorFromName("pointer");
    }

    // A line of the voice conversation, folded into the thread — written,
    // like everything else, where voice and text are the same conversation.
    private void VoiceLine(bool owner, string text)
    {
        // The panel mode is cleared and the conversation shown before the row is added. The line
        // is also recorded in the thread.
        SetPanelMode(false);                               // code, the page and the phone stand down (voice-code.js)
        ShowConversation();
        if (owner) AddOwner(text, []); else AddBot(text);
        _thread.AddLine(owner, text);
    }

    // Track an avatar so it's repainted on a theme flip (the same texture
    // retint MainWindow does for itself).
    private void LoadAvatar(Image image)
    {
        // Weak references, so tracking an avatar never keeps its image alive.
        _avatars.Add(new WeakReference<Image>(image));
        if (_aiAvatar != null)
            Ui.LoadAsync(_aiAvatar, image.SetFromPaintable!);
    }
    // The panel's history drawer — a popover over the past, right on the one page.
    private async Task HistoryAsync(Widget anchor)
    {
        var list = Box.New(Orientation.Vertical, 2);
        var pop = Popover.New();
        try
        {
            // No more than 30 entries, whatever the service returns.
            foreach (var c in (await _chat.ConversationsAsync(30)).Take(30))
            {
                var title = !string.IsNullOrWhiteSpace(c.Title) ? c.Title : (c.Snippet ?? "…");
                var b = Button.NewWithLabel(title);
                b.AddCssClass("flat");
                var id = c.Id;
                b.OnClicked += (_, _) => { pop.Popdown(); _ = OpenAsync(id); };
                list.Append(b);
            }
        }
        catch (ApiException ex) { Console.Error.WriteLine("history: " + ex.Message); }
        // An empty list means either no chats or a failed request; both show the same placeholder.
        if (list.GetFirstChild() == null)
            list.Append(Ui.Label(T("cm.noChats"), "ory-small"));
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetMaxContentHeight(420);
        scroll.SetPropagateNaturalHeight(true);
        scroll.SetChild(list);
        pop.SetChild(scroll);
        pop.SetParent(anchor);
        pop.Popup();
    }

    // Open a conversation from the drawer.
    private async Task OpenAsync(string id)
    {
        CloseDrawer();
        CloseCode();
        var a = await _chat.ConversationAsync(id);
        _thread = ChatThread.Open(_chat, L, a);
        SetWide(false);
        // Clear the stream.
        for (var child = _messages.GetFirstChild(); child != null; child = _messages.GetFirstChild())
            _messages.Remove(child);
        ShowConversation();
        foreach (var m in a.Messages)
        {
            // Keep each line's own time.
            _lineTs = m.Ts;
            if (m.FromOwner) AddStoredOwner(m.Content);
            else AddStoredBot(m.Content);
            _lineTs = null;
        }
    }

    // The + opens the same share menu as the composer's attach button.
    private void PlusMenu(Button anchor)
    {
        var pop = Popover.New();
        pop.AddCssClass("ory-plusmenu");
        pop.SetHasArrow(false);
        pop.SetPosition(PositionType.Bottom);
        var list = Box.New(Orientation.Vertical, 0);
        foreach (var (what, icon, solid) in new[]
        {
            ("img", "\uF03E", true),
            ("doc", "\uF15C", true),
            ("vid", "\uF03D", false),
        })
        {
            var row = Box.New(Orientation.Horizontal, 12);
            var l = Ui.Fa(icon, 16, solid);   // the FA solid/regular the web uses
            l.AddCssClass("ory-plus-icon");
            l.SetSizeRequest(20, -1);
            row.Append(l);
            row.Append(Label.New(T("plus." + what)));
            var b = Button.New();
            b.SetChild(row);
            b.AddCssClass("flat");
            b.AddCssClass("ory-plus-item");
            var w = what;
            b.OnClicked += (_, _) => { pop.Popdown(); _ = AttachAsync(w); };
            list.Append(b);
        }
        pop.SetChild(list);
        pop.SetParent(anchor);
        // Unparented on close, so repeated menus do not pile up on the anchor.
        pop.OnClosed += (_, _) => pop.Unparent();
        pop.Popup();
    }
    /// <summary>
    /// An empty kind opens the dialog with no filter.
    /// </summary>
    private async Task AttachAsync(string what = "")
    {
        var dialog = FileDialog.New();
        // same pickers as the web: images / documents / video, filtered by kind
        if (what.Length > 0)
        {
            var filter = FileFilter.New();
            filter.SetName(T("plus." + what));
            // Anything other than img or doc gets the video suffixes.
            string[] suffixes = what switch
            {
                "img" => ["png", "jpg", "jpeg", "gif", "webp", "heic", "bmp"],
                "doc" => ["pdf", "txt", "csv", "md", "doc", "docx", "xls", "xlsx", "ppt", "pptx"],
                _ => ["mp4", "mov", "webm", "m4v", "avi"],
            };
            foreach (var s in suffixes) filter.AddSuffix(s);
            var filters = Gio.ListStore.New(FileFilter.GetGType());
            filters.Append(filter);
            dialog.SetFilters(filters);
            dialog.SetDefaultFilter(filter);
        }
        try
        {
            var files = await dialog.OpenMultipleAsync(Widget.GetRoot() as Gtk.Window);
            if (files == null) return;
            for (uint i = 0; i < files.GetNItems(); i++)
                if (files.GetObject(i) is Gio.File f && f.GetPath() is string path)
                    await StageAsync(path);
        }
        catch (GLib.GException) { /* cancelled */ }
    }
    private async Task StageAsync(string path)
    {
        // At most 5 staged files; any further path is dropped without notice, as is a file that
        // ReadAsync returns null for.
        if (_pending.Count >= 5) return;
        var att = await Attachments.ReadAsync(path);
        if (att == null) return;
        _pending.Add(att);
        RenderPending();
    }

    // The staged files, a row each above the input (app.js renderAttThumbs + app.css).
    private void RenderPending()
    {
        // Every row is rebuilt from _pending on each call, so the view always matches the list.
        for (var child = _pendingBox.GetFirstChild(); child != null;
             child = _pendingBox.GetFirstChild())
            _pendingBox.Remove(child);
        foreach (var att in _pending)
        {
            var row = Box.New(Orientation.Horizontal, 10);
            row.AddCssClass("ory-pend-row");
            row.SetTooltipText(T("chat.pend.hint"));
            // The web's thumbnail: for an image the picture itself, for a
            // file the coloured badge — never just the name
            row.Append(att.IsImage
                ? ChatImages.Thumb(att.DataUrl, 40)
                : FileIcon(att.Name, 40, false));
            var label = Ui.Label(att.Name, "ory-pend-name");
            label.SetEllipsize(Pango.EllipsizeMode.End);
            label.SetHexpand(true);
            label.SetXalign(0);
            row.Append(label);
            var x = Button.NewWithLabel("✕");
            x.AddCssClass("ory-pend-x");
            x.SetValign(Align.Center);
            x.SetTooltipText(T("chat.pend.remove"));
            var captured = att;
            // Removes this exact attachment instance, then redraws.
            x.OnClicked += (_, _) => { _pending.Remove(captured); RenderPending(); };
            row.Append(x);
            _pendingBox.Append(row);
        }
        _pendingBox.SetVisible(_pending.Count > 0);
    }

    // The demonstration holds no bytes back — every file in the folder.
    internal async Task FakeImagesAsync(string dir)
    {
        var files = new List<Attachment>();
        // Ordinal order keeps the sequence the same under any culture.
        foreach (var f in Directory.GetFiles(dir).Order(StringComparer.Ordinal))
            if (await Attachments.ReadAsync(f) is { } a) files.Add(a);
        ShowConversation();
        AddStoredOwner("Uma guardada sem endereço [file: proposta.pdf] [image]");
        // One message per count from 1 up to min(4, image count). With 6 images that gives
        // messages of 1, 2, 3 and 4 images; with no images, no messages.
        for (var n = 1; n <= Math.Min(4, files.Count(f => f.IsImage)); n++)
        {
            var note = n == 1 ? "Vê esta" : $"{n} imagens";
            List<Attachment> shown = [.. files.Where(f => f.IsImage).Take(n)];
            AddOwner(note, [.. shown]);
        }
        AddOwner("Tudo junto", files);
        // The folder is read again for staging, and the cap of 5 in StageAsync keeps only the
        // first five.
        foreach (var f in Directory.GetFiles(dir).Order(StringComparer.Ordinal))
            await StageAsync(f);
    }

    // The code page, built on first use — each switch rebinds it to the thread in view.
    private CodeView Code()
    {
        // Built once; later calls return the same view.
        if (_code != null) return _code;
        _code = new CodeView(L, () => _ai, () => _aiAvatar, OpenPage);
        _code.SideToggled += () => CodeSide(!_codeSide);
        _code.HistoryRequested += a => { _ = HistoryAsync(a); };
        _code.ShieldRequested += () => _help.Toggle("data-protection");
        _code.PanelRequested += () => SetPanelMode(true, _tab);  // code's panel: the app's, the page's, the phone's (voice-code.js)
        _code.Widget.SetVisible(false);
        _codeBody.Append(_code.Widget);
        return _code;
    }

    // Code's status on the sidebar — once checked, a minute's timer keeps
    // it fresh, so an activation that lapses switches it off by itself.
    private async Task RefreshCodeAsync()
    {
        // The flag starts the 60-second timer only once, however often this runs. The callback
        // returns true, so the timer keeps repeating.
        if (!_codeTimer)
        {
            _codeTimer = true;
            GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT, 60000, () =>
            { _ = RefreshCodeAsync(); return true; });
        }
        // Read before the refresh, so an activation change can be detected and the sidebar
        // rebuilt.
        var was = _code?.Status?.Activated ?? false;
        var s = await Code().RefreshStatusAsync();
        if (s == null)
            return;                                 // no verdict this time — keep showing what we have
        // A lapsed activation closes an open builder before the sidebar drops its row.
        if (!s.Activated && _codeOn)
            CloseCode();
        if (s.Activated != was)
            BuildSide(null);         // the same page, with the code row there or not
    }
    // TELRONEX Code — the entrance on the chat's own spine, as the web's app.js
    // (code_entry): one row to open the builder, and its own chats in the drawer.
    private void AddCodeEntry()
    {
        while (_codeEntryHost.GetFirstChild() is { } c)
            _codeEntryHost.Remove(c);
        // The entry appears only when Code is released in some form and the status says activated.
        // Otherwise the host is left empty.
        if (!(CodeService.EntryReleased || CodeService.LocalReleased) || _code?.Status?.Activated != true)
            return;
        var row = Box.New(Orientation.Horizontal, 0);
        var open = (Button)SideRow("\uF121", "TELRONEX Code", null, false, click: __ => _ = OpenCodeAsync());
        open.SetHexpand(true);
        if (_codeOn) open.AddCssClass("on");
        row.Append(open);
        var expand = Button.New();
        expand.SetChild(Ui.Fa(_codeHist ? "\uF077" : "\uF078", 10));
        expand.AddCssClass("ory-code-ib");
        expand.SetValign(Align.Center);
        expand.SetTooltipText(T("code.n_hist"));
        expand.OnClicked += (_, _) => { _codeHist = !_codeHist; BuildSide(null); };
        row.Append(expand);
        _codeEntryHost.Append(row);
        if (_codeHist)
        {
            var list = Box.New(Orientation.Vertical, 2);
            Ui.Margins(list, 2, 0, 6, 14);
            _codeEntryHost.Append(list);
            _ = FillCodeHistoryAsync(list);
        }
    }
    private async Task FillCodeHistoryAsync(Box list)
    {
        try
        {
            var archived = await Code().ArchivedAsync();
            if (archived.Count == 0)
                list.Append(Ui.Label(T("code.n_none"), "ory-code-sub"));
            foreach (var c in archived)
            {
                var col = Box.New(Orientation.Vertical, 0);
                var title = Ui.Label(Code().ArchivedTitle(c), "ory-side-text");
                title.SetEllipsize(Pango.EllipsizeMode.End);
                col.Append(title);
                col.Append(Ui.Label(Code().ArchivedWhen(c), "ory-code-sub"));
                var b = Button.New();
                b.SetChild(col);
                b.AddCssClass("ory-side-item");
                b.SetTooltipText(Code().ArchivedTitle(c));
                var id = c.Id;
                b.OnClicked += (_, _) => _ = OpenCodeAsync(id);
                list.Append(b);
            }
        }
        catch (CodeException ex) { Console.Error.WriteLine("code chats: " + ex.Message); }
    }

    // Open the builder in the body, beside the chat — its own panes, one refresh
    // (the web's openAiBuilder).
    private async Task OpenCodeAsync(long? archived = null)
    {
        var code = Code();
        SetPanelMode(false);                 // anything open meets code (voice-code.js)
        if (!_codeOn)
        {
            _codeOn = true;
            // Every child but the sidebar is hidden except the builder; CloseCode does the
            // reverse.
            for (var w = _codeBody.GetFirstChild(); w != null; w = w.GetNextSibling())
                if (w != _sideBar) w.SetVisible(w == code.Widget);
            BuildSide();
            CodeSide(false);                 // the builder opens with the sidebar shut, as the web's does
        }
        code.SetPanelLabel(_panelEditText.GetText());
        await code.RefreshStatusAsync();
        if (archived != null) await code.OpenArchivedAsync(archived.Value);
        else await code.OpenNewAsync();
    }

    // Back to the chat (the web's closeAiBuilder).
    private void CloseCode()
    {
        // Nothing to undo if the builder was never opened or built.
        if (!_codeOn || _code == null) return;
        _codeOn = false;
        for (var w = _codeBody.GetFirstChild(); w != null; w = w.GetNextSibling())
            if (w != _sideBar) w.SetVisible(w != _code.Widget);
        CodeSide(true);                      // back to the chat, the sidebar where it was
        BuildSide();
    }

    // The builder's own sidebar (inside code.js) — shut and open, the chat's own.
    private void CodeSide(bool show)
    {
        _codeSide = show;
        ApplySide();
    }

    // The drop, as the web's HTML5 drop zone: the whole chat area, a dashed tint while
    // something hovers over it, the cloud lifting, and the files staged as if picked.
    private Widget DropFrame()
    {
        _drop.AddCssClass("ory-drop");
        _drop.SetCanTarget(false);   // a tinted view never steals the drag from the zone beneath
        _drop.SetVisible(false);
        var inner = Box.New(Orientation.Vertical, 10);
        inner.SetHalign(Align.Center);
        inner.SetValign(Align.Center);
        inner.SetVexpand(true);
        var ic = Ui.Fa("\uF574", 34);  // FA cloud-upload
        ic.AddCssClass("ory-drop-text");
        inner.Append(ic);
        inner.Append(Ui.Label(T("cm.drop"), "ory-drop-text"));
        _drop.Append(inner);
        return _drop;
    }

    private void AttachDrop(Widget chat)
    {
        // Only file lists are accepted, and only as a copy.
        var target = DropTarget.New(Gdk.FileList.GetGType(), Gdk.DragAction.Copy);
        target.OnEnter += (_, _) => { _drop.SetVisible(true); return Gdk.DragAction.Copy; };
        target.OnMotion += (_, _) => Gdk.DragAction.Copy;
        target.OnLeave += (_, _) => _drop.SetVisible(false);
        target.OnDrop += (t, e) =>
        {
            _drop.SetVisible(false);
            var paths = FileListPaths(e.Value.GetBoxed());   // in the signal — the transfer is valid only here
            _ = StagePathsAsync(paths);
            // The drop is reported as accepted only when at least one path was read; staging
            // continues after the signal returns.
            return paths.Count > 0;
        };
        chat.AddController(target);
        // Ctrl+V with a copied image (a screenshot, the web's clipboard paste):
        // the clipboard is the transfer — read it here, in its own signal
        _input.OnPasteClipboard += (view, _) =>
        {
            if (!view.GetEditable() || view.GetSensitive() == false) return;  // the deck's view is not the input
            PasteClipboard(view, EventArgs.Empty);                           // pasting so is the web's (app.js handlePaste)
        };
    }

    private async Task StagePathsAsync(IReadOnlyList<string> paths)
    {
        foreach (var path in paths.Take(5))
            await StageAsync(path);
    }

    // GTK4 has no property for a drop's payload — the files live in the
    // boxed value as C GSList<GFile*>; read them through the natives.
    internal static List<string> FileListPaths(nint fileList)
    {
        var paths = new List<string>();
        // A missing payload yields an empty list, and the drop then reports false.
        if (fileList == nint.Zero) return paths;
        var list = Native.gdk_file_list_get_files(fileList);
        // A GSList node holds its data pointer at offset 0 and its next pointer one pointer-width
        // later. The walk ends at a null next.
        for (var cur = list; cur != nint.Zero; cur = Marshal.ReadIntPtr(cur, nint.Size))
        {
            var gfile = Marshal.ReadIntPtr(cur);
            var cp = Native.g_file_get_path(gfile);
            if (cp != nint.Zero)
            {
                if (Marshal.PtrToStringUTF8(cp) is { } p) paths.Add(p);
                Native.g_free(cp);
            }
        }
        // Only the list nodes are freed here; the GFile objects stay with the boxed file list.
        // Each path string from g_file_get_path is freed once it has been copied.
        Native.g_slist_free(list);
        return paths;
    }

    // The image while it renders, the typing dots until then (base.js addImageWait).
    private Widget AddWaiting(string text)
        => _imgWait.Wait(text) ? AddBotRow(ImageCard()) : AddTyping();
}
