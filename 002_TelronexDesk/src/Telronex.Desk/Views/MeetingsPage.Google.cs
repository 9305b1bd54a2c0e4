/*
 * Runs the page's mail dialog, the browser-extension prompt, the scheduled-meeting dialog and the
 * connection of the AI's Google account. Google state sits in _gst: AiGoogleAsync and
 * GoogleFinishAsync refresh it, and PaintGoogle draws _gacc from it. GoogleChangedAsync reloads
 * upcoming meetings when the connected flag changed, then runs the action NeedGoogleAsync left in
 * _pendingAi. ConnectGoogleAsync opens ShowGoogleWindow, which shows a remote screen from a Vnc
 * session as JPEG frames and sends pointer, wheel and key input back. Closing that window disposes
 * the session and calls GoogleFinishAsync.
 */
using System.Net;
using System.Text.Json.Nodes;
using Adw;
using GObject;
using Gdk;
using Gtk;
using Object = GObject.Object;
using Spinner = Gtk.Spinner;
using Telronex.Core.Api;
using Telronex.Core.I18n;
using Telronex.Core.Meetings;

namespace Telronex.Desk.Views;

internal sealed partial class MeetingsPage : IPanelPage
{
    /// <summary>
    /// The sender line and address hits start hidden. The subject falls back from subjectText to
    /// the meeting title to the 't_h1' text; the body falls back from bodyText to MailText.
    /// </summary>
    private void MailDialog(Meeting m, string? subjectText = null, string? bodyText = null)
    {
        var (dialog, title, body) = Window(600);
        title.SetText(T(""));
        var from = PanelKit.Muted("", "ory-cmb-muted");
        from.SetVisible(false);
        var to = PanelKit.Entry("", "");
        var hits = PanelKit.VBox(2);
        var nop = PanelKit.Muted(T("t_m_nop"), "ory-cmb-muted");
        nop.SetVisible(false);
        var subject = PanelKit.Entry("", subjectText ?? (string.IsNullOrEmpty(m.Title) ? T("t_h1") : m.Title));
        var text = TextView.New();
        text.SetWrapMode(WrapMode.WordChar);
        text.GetBuffer().SetText(bodyText ?? MeetingsService.MailText(m, k => T("t_" + k)), -1);
        text.AddCssClass("ory-cmb-tr");
        text.SetSizeRequest(-1, 200);
        body.Append(from);
        body.Append(Labeled(T("t_m_to"), to));
        body.Append(hits);
        body.Append(nop);
        body.Append(Labeled(T("t_m_subj"), subject));
        body.Append(Labeled(T("t_m_body"), text));
        var copy = PanelKit.Secondary(T("t_copy"), "\uF0C5", "regular");
        copy.OnClicked += delegate
        {
            // Copies the subject and body, each trimmed and separated by a blank line, to the
            // default display's clipboard.
            Display.GetDefault()?.GetClipboard()
                .SetText(subject.GetText().Trim() + "\n\n" + text.GetBuffer().Text.Trim());
            Toast(T("t_copied"));
        };
        var cancel = PanelKit.Secondary(T("t_m_cancel"), null, "solid");
        cancel.OnClicked += delegate { dialog.ForceClose(); };
        var send = PanelKit.Primary(T("t_m_send"), "\uF1D8", "solid");
        var actions = PanelKit.Row(8, copy, cancel, send);
        actions.SetHalign(Align.End);
        body.Append(actions);

        // Filter cancels this source and makes a new one before each lookup, so any older lookup
        // still running holds a cancelled token.
        var cts = new CancellationTokenSource();
        async Task Lookup()
        {
            // The lookup returns the sender, the matching name and email pairs, and a value for
            // '{n}'.
            var (from0, hits0, shown) = await _svc.MailLookupAsync(to.GetText().Trim(), m.Id, cts.Token);
            // Hits are rebuilt only when there are some; when there are none, the list is just
            // hidden.
            hits.SetVisible(hits0.Count > 0);
            if (hits.IsVisible())
            {
                PanelKit.Clear(hits);
                foreach (var (name, email) in hits0)
                {
                    hits.Append(MailLine(name, email));
                }
            }
            // A null shown value replaces '{n}' with nothing. The sender line stays hidden when
            // the sender has no email.
            from.SetText(MeetingsService.FromLine(from0).Replace("{n}", shown ?? ""));
            from.SetVisible(from0.Email.Length > 0);
        }

        // Builds one clickable hit row. Picking it puts the address into To, which fires OnChanged
        // and so runs Filter again.
        Box MailLine(string name, string email)
        {
            var line = PanelKit.Row(6);
            line.AddCssClass("ory-cmb-menu");
            line.Append(PanelKit.Icon("\uF007", 11, "ory-cmb-muted"));
            line.Append(Ui.Label(name, "ory-cmb-text", true));
            line.Append(PanelKit.Icon("\uF1FA", 10, "ory-cmb-muted"));
            line.Append(Ui.Label(email, "ory-cmb-muted", true));
            line.SetMarginStart(18);
            line.SetMarginEnd(18);
            line.SetCanFocus(true);
            var pick = GestureClick.New();
            pick.OnPressed += delegate { to.SetText(email); };
            line.AddController(pick);
            return line;
        }

        void Filter()
        {
            // Hits are hidden on every edit. When AppInfo.CanUseAi is false, nothing is looked up,
            // so they stay hidden.
            hits.SetVisible(false);
            if (!AppInfo.CanUseAi)
            {
                return;
            }
            cts.Cancel();
            cts = new CancellationTokenSource();
            _ = Lookup();
        }

        async Task SendAsync()
        {
            // An empty To only shows a toast. The subject is trimmed, but the body is sent as
            // typed.
            var mail = to.GetText().Trim();
            if (mail.Length == 0)
            {
                Toast(T("t_m_noto"));
                return;
            }
            // The send button is disabled while sending; success closes the dialog, and failure
            // re-enables the button.
            send.SetSensitive(false);
            try
            {
                await _svc.SendMailAsync(mail, subject.GetText().Trim(), text.GetBuffer().Text);
                dialog.ForceClose();
                Toast(T("t_m_sent"));
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("mail: " + e.Message);
                // 502 Bad Gateway gets the 't_m_smtp' message; other failures get 't_m_fail'.
                Toast(e.Status is HttpStatusCode.BadGateway ? T("t_m_smtp") : T("t_m_fail"));
                send.SetSensitive(true);
            }
        }

        void Prefill()
        {
            // Mailings splits the guests against the user's own email. Exactly one candidate fills
            // To; otherwise a known own address becomes the sender line. Without an own address, a
            // lookup runs right away.
            _ = to.GrabFocus();
            var (mine, own) = MeetingsService.Mailings(m.Guests, Services.Session.Me?.Email);
            if (mine.Count == 1)
            {
                to.SetText(mine[0].Email);
            }
            else if (own.Email.Length > 0)
            {
                from.SetText(MeetingsService.FromLine(own));
                from.SetVisible(true);
            }
            if (own.Email.Length == 0)
            {
                _ = Lookup();
            }
        }

        // OnChanged is hooked before Prefill, so filling To inside Prefill also triggers Filter.
        to.OnChanged += (_, _) => Filter();
        send.OnClicked += async (_, _) => await SendAsync();
        Prefill();
        dialog.Present(_page);
    }

    private void PaintExtension()
    {
        PanelKit.Clear(_ext);
        List<BrowserExt> here;
        try
        {
            // Scan errors of the IO or access kind count as no browsers found.
            here = ExtensionScan.Scan(ExtensionScan.Here());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            here = new List<BrowserExt>();
        }
        var have = here.Where(b => b.HasExtension).ToList();
        // If any found browser has the extension, one confirmation line names them all and nothing
        // else is drawn.
        if (have.Count > 0)
        {
            _ext.Append(PanelKit.Row(8,
                PanelKit.Icon("\uF058", 14, "ory-cmb-ok", "solid"),
                Ui.Label(T("ex_here").Replace("{b}", string.Join(", ", have.Select(b => ExtensionScan.Name(b.Browser)))), "ory-cmb-text", true)));
            return;
        }
        var shown = here.Select(b => b.Browser).ToList();
        // When no browsers are found, Chrome and Firefox are offered.
        if (shown.Count == 0)
        {
            shown = ["chrome", "firefox"];
        }
        var row = PanelKit.Row(8);
        var first = true;
        foreach (var browser in shown)
        {
            // 'edge' and 'firefox' have their own store links; every other browser name gets
            // MeetingsService.ChromeStore(L).
            var (glyph, url) = browser switch
            {
                "edge" => ("\uF282", ExtensionScan.EdgeStore),
                "firefox" => ("\uE007", ExtensionScan.FirefoxStore),
                _ => ("\uF268", MeetingsService.ChromeStore(L)),
            };
            // Only the first button is primary.
            var get = first ? PanelKit.Primary(T("ex_" + browser), glyph, "brands") : PanelKit.Secondary(T("ex_" + browser), glyph, "brands");
            first = false;
            get.OnClicked += (_, _) => Browse(url);
            row.Append(get);
        }
        _ext.Append(row);
        _ext.Append(PanelKit.Muted(T("t_ext_how"), "ory-cmb-muted"));
    }

    private string G(string key, AiGoogleState? st = null)
        => T("gt_" + key).Replace("{a}", _ai).Replace("{e}", st?.Email ?? "").Replace("{m}", _gst?.AiEmail ?? "");

    private async Task AiGoogleAsync()
    {
        // The connected flag is taken before the request so GoogleChangedAsync can tell whether it
        // changed. On failure, nothing is repainted.
        var was = _gst?.Connected;
        try
        {
            _gst = await _svc.AiGoogleAsync();
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("ai google: " + e.Message);
            return;
        }
        PaintGoogle();
        await GoogleChangedAsync(was);
    }

    private async Task GoogleChangedAsync(bool? was)
    {
        // Any difference counts, including null before the first load compared with false now.
        if (was != _gst?.Connected)
        {
            await UpcomingAsync();
        }
        if (_gst is { Connected: true } && _pendingAi is { } again)
        {
            // The action is cleared before it runs, so a second call during the await does not run
            // it again.
            _pendingAi = null;
            await again();
        }
    }

    private bool Blocked(string link)
        => MeetingsService.MeetBlocked(_gst, MeetingsService.IsGoogleMeet(link));

    private async Task NeedGoogleAsync(Func<Task> pending)
    {
        // The action is stored before asking. Confirming starts the connection, and the action
        // later runs from GoogleChangedAsync only once _gst reports connected. Declining drops the
        // action.
        _pendingAi = pending;
        if (await PanelKit.ConfirmAsync(_page, T("gblk").Replace("{a}", _ai), G("go"), T("mt_cancel")))
        {
            await ConnectGoogleAsync(null);
        }
        else
        {
            _pendingAi = null;
        }
    }

    private async Task ConnectGoogleAsync(Button? go)
    {
        if (go is not null)
        {
            // The optional button is disabled only for the open request and is re-enabled whatever
            // the answer.
            go.SetSensitive(false);
        }
        var (open, socket) = await _svc.AiGoogleOpenAsync(L);
        if (go is not null)
        {
            go.SetSensitive(true);
        }
        // A busy answer gets the 'busy' toast. A socket answer that MeetingsService.Screen cannot
        // turn into a URI and password gets 'err'.
        if (open is AiGoogleOpen.Busy)
        {
            Toast(G("busy"));
            return;
        }
        var screen = socket is null ? null : MeetingsService.Screen(socket);
        if (screen is not var (uri, password))
        {
            Toast(G("err"));
            return;
        }
        ShowGoogleWindow(uri, password);
    }

    /// <summary>
    /// Same as G for 'ck_' keys, but fills only '{a}'.
    /// </summary>
    private string Ck(string k) => T("ck_" + k).Replace("{a}", _ai);

    private async Task AccCheckAsync(Box line, Action? beforeConnect = null)
    {
        PanelKit.Clear(line);
        // The 'ing' text is shown while the check runs, then cleared.
        line.Append(Ui.Label(Ck("ing"), "ory-cmb-muted", true));
        var c = await _svc.AiGoogleCheckAsync();
        PanelKit.Clear(line);
        // A silent result leaves the line empty and skips the state refresh.
        if (c.Silent)
        {
            return;
        }
        await AiGoogleAsync();
        // Verify shows a warning with a button that runs beforeConnect, if given, and then
        // connects; otherwise an ok line is shown.
        if (c.Verify)
        {
            line.Append(CheckLine("\uF071", Ck("vf"), "ory-cmb-danger"));
            var btn = Button.NewWithLabel(Ck("btn"));
            btn.AddCssClass("destructive-action");
            btn.SetHalign(Align.Start);
            btn.SetMarginStart(18);
            btn.OnClicked += async (_, _) =>
            {
                beforeConnect?.Invoke();
                await ConnectGoogleAsync(null);
            };
            line.Append(btn);
        }
        else
        {
            line.Append(CheckLine("\uF058", Ck("ok"), "ory-cmb-ok"));
        }
    }

    private Box CheckLine(string glyph, string text, string css)
    {
        var l = Box.New(Orientation.Horizontal, 6);
        var icon = PanelKit.Icon(glyph, 12, css, "solid");
        icon.SetValign(Align.Start);
        l.Append(icon);
        var label = Ui.Label(text, css, true);
        label.SetHexpand(true);
        label.SetXalign(0);
        l.Append(label);
        return l;
    }

    private async Task SetAiOnAsync(long id)
    {
        // Turns AI on for one meeting and reloads upcoming meetings whether or not the save
        // worked. This is the action NeedGoogleAsync keeps pending.
        try
        {
            await _svc.SetAiAsync(id, true);
            Toast(T("bt_saved"));
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("meeting ai: " + e.Message);
            Toast(T("mt_fail"));
        }
        await UpcomingAsync();
    }

    private void PaintGoogle()
    {
        PanelKit.Clear(_gacc);
        var st = _gst;
        // The block is hidden unless the state has Bot set.
        if (st is not { Bot: true })
        {
            _gacc.SetVisible(false);
            return;
        }
        _gacc.SetVisible(true);
        // Label order: NeedsVerify takes precedence over connected, which takes precedence over
        // the plain 't' text.
        var name = Ui.Label(st.NeedsVerify ? T("gv").Replace("{a}", _ai)
            : st.Connected ? G("on", st) : G("t"),
            st.NeedsVerify ? "ory-cmb-danger" : "ory-cmb-text", true);
        name.SetHexpand(true);
        var row = PanelKit.Row(10, PanelKit.Icon("\uF1A0", 14, "ory-cmb-muted", "brands"), name);
        // The help link shows only while not connected.
        if (!st.Connected)
        {
            var how = Button.NewWithLabel(G("help"));
            how.AddCssClass("ory-cmb-linkbtn");
            how.OnClicked += (_, _) => Browse(MeetingsService.AiGoogleHelp(L));
            row.Append(how);
        }
        // st is the state captured at paint time, and the click handler uses it rather than a
        // later _gst.
        var go = PanelKit.Secondary(st.NeedsVerify ? T("gv_again") : st.Connected ? G("off") : G("go"), null, "solid");
        go.SetValign(Align.Center);
        go.OnClicked += async (_, _) =>
        {
            // When connected and not Verify, the user confirms and the account is forgotten; a
            // failed forget is logged, and the state is refreshed anyway. Any other state
            // reconnects.
            if (st.Connected && !st.Verify)
            {
                if (!await PanelKit.ConfirmAsync(_page, G("conf"), G("off"), T("mt_cancel")))
                {
                    return;
                }
                try
                {
                    await _svc.AiGoogleForgetAsync();
                }
                catch (ApiException e)
                {
                    Console.Error.WriteLine("ai google forget: " + e.Message);
                }
                await AiGoogleAsync();
                return;
            }
            await ConnectGoogleAsync(go);
        };
        row.Append(go);
        row.AddCssClass("ory-cmb-section");
        _gacc.Append(row);
    }

    private void ShowGoogleWindow(Uri socket, string password)
    {
        // cts stops the session from opening. rfb stays null until OpenAsync returns, and every
        // input handler calls through rfb?., so input before then is dropped.
        var cts = new CancellationTokenSource();
        Vnc? rfb = null;
        // Counts frames queued on the main loop but not yet drawn.
        int pending = 0;
        var (dialog, title, body) = Window(1000);
        title.SetText(G("h"));
        var text = G("d");
        var link = T("");
        // When the link text occurs in the guide, that span becomes an anchor; otherwise the guide
        // is plain text.
        var at = text.IndexOf(link, StringComparison.Ordinal);
        var guide = Label.New("");
        guide.SetMarkup(at >= 0
            ? $"{Esc(text[..at])}<a href=\"telronex:conversations\">{Esc(link)}</a>{Esc(text[(at + link.Length)..])}"
            : Esc(text));
        guide.SetWrap(true);
        guide.SetXalign(0);
        guide.AddCssClass("ory-cmb-text");
        guide.OnActivateLink += delegate
        {
            // Any link click closes the dialog and opens the Google calendar integration page.
            // Returning true marks the link as handled.
            dialog.ForceClose();
            _openPage("integrations", "/integrations/google-calendar");
            return true;
        };
        body.Append(guide);

        var pic = Picture.New();
        pic.SetContentFit(ContentFit.Contain);
        pic.SetCanShrink(true);
        // Uses a 560 px height until the session size is known.
        pic.SetSizeRequest(-1, 560);
        pic.SetFocusable(true);
        pic.SetCanFocus(true);

        // Until the first frame: spinner over the dialog colour, not a black hole.
        var wait = PanelKit.VBox(10);
        wait.SetHalign(Align.Center);
        wait.SetValign(Align.Center);
        var sp = Spinner.New();
        sp.Start();
        wait.Append(sp);
        var waitText = PanelKit.Muted(T("vnc_wait"), "ory-cmb-muted");
        wait.Append(waitText);

        var overlay = Overlay.New();
        overlay.SetChild(pic);
        overlay.AddOverlay(wait);
        overlay.AddCssClass("ory-cmb-vnc");
        body.Append(overlay);
        var done = PanelKit.Primary(G("done"), "\uF00C", "solid");
        done.SetHalign(Align.End);
        body.Append(done);

        // Server RFB numbering (Vnc.cs): 1 left, 2 middle, 4 right.
        var buttons = 0;
        var lx = 0.0;
        var ly = 0.0;
        // The surface point the pointer is on. Motion reports the control's coordinates.
        (double X, double Y) Point(double cx, double cy)
        {
            var w = pic.GetWidth();
            var h = pic.GetHeight();
            // A picture with no size yet keeps the last point.
            if (w <= 0 || h <= 0)
            {
                return (lx, ly);
            }
            var paintable = pic.GetPaintable();
            var iw = paintable?.GetIntrinsicWidth() ?? 0;
            var ih = paintable?.GetIntrinsicHeight() ?? 0;
            if (iw <= 0 || ih <= 0)
            {
                // Without a frame, the same math runs on a fixed 1024×640 size.
                double r = Math.Min(w / 1024.0, h / 640.0);
                return ((cx - (w - 1024 * r) / 2) / r, (cy - (h - 640 * r) / 2) / r);
            }
            // Contain fit: s is the smaller ratio and the image is centred, so the offset is
            // removed and the rest divided by s. For example, a 1000×560 picture showing 1280×720
            // gives s≈0.778 and an x offset of about 2.2, so a pointer at (500, 280) maps to about
            // (640, 360).
            var s = Math.Min(w / (double)iw, h / (double)ih);
            return ((cx - (w - iw * s) / 2) / s, (cy - (h - ih * s) / 2) / s);
        }

        var motion = EventControllerMotion.New();
        motion.OnMotion += delegate (EventControllerMotion _, EventControllerMotion.MotionSignalArgs a)
        {
            (lx, ly) = Point(a.X, a.Y);
            rfb?.Pointer(buttons, lx, ly);
        };
        pic.AddController(motion);
        var click = GestureClick.New();
        // Button 0 makes the gesture report every mouse button.
        click.SetButton(0);
        click.OnPressed += delegate (GestureClick g, GestureClick.PressedSignalArgs a)
        {
            pic.GrabFocus();
            // GDK buttons 1, 2 and 3 map to bits 1, 2 and 4; any other button maps to 0 and leaves
            // the mask unchanged. Pressing ORs the bit in, so holding left and pressing right
            // sends 5.
            int rf = (int)g.GetCurrentButton() switch { 1 => 1, 2 => 2, 3 => 4, _ => 0 };
            buttons |= rf;
            rfb?.Pointer(buttons, lx, ly);
        };
        click.OnReleased += delegate (GestureClick g, GestureClick.ReleasedSignalArgs _)
        {
            int rf = (int)g.GetCurrentButton() switch { 1 => 1, 2 => 2, 3 => 4, _ => 0 };
            // Release clears only that button's bit and resends the current position.
            buttons &= ~rf;
            rfb?.Pointer(buttons, lx, ly);
            pic.GrabFocus();
        };
        pic.AddController(click);
        var scroll = EventControllerScroll.New(EventControllerScrollFlags.Vertical);
        scroll.OnScroll += delegate (EventControllerScroll _, EventControllerScroll.ScrollSignalArgs a)
        {
            // Only vertical scroll is captured; Dy goes to Wheel, and returning true consumes the
            // event.
            rfb?.Wheel(a.Dy);
            return true;
        };
        pic.AddController(scroll);
        var keys = EventControllerKey.New();
        keys.OnKeyPressed += delegate (EventControllerKey _, EventControllerKey.KeyPressedSignalArgs a)
        {
            // The keysym is built from the key's Unicode value and its keyval; returning true
            // marks the key as handled.
            rfb?.Key(true, Vnc.Keysym((long)Gdk.Functions.KeyvalToUnicode(a.Keyval), (long)a.Keyval));
            return true;
        };
        keys.OnKeyReleased += delegate (EventControllerKey _, EventControllerKey.KeyReleasedSignalArgs a)
        {
            rfb?.Key(false, Vnc.Keysym((long)Gdk.Functions.KeyvalToUnicode(a.Keyval), (long)a.Keyval));
        };
        pic.AddController(keys);

        // Close runs from both the done button and OnClosed. closing makes any later call do
        // nothing, and the idle callbacks check it so they leave the widgets alone after close.
        bool closing = false;
        void Close()
        {
            if (!closing)
            {
                closing = true;
                cts.Cancel();
                rfb?.Dispose();
                _ = GoogleFinishAsync();
            }
        }

        // Session callbacks are posted to the main loop with IdleAdd. Width is the frame width
        // plus 30, kept within 480 to 1920, so 1280 gives 1310 and 400 gives 480. Height adds the
        // dialog's space outside the picture and is at least 300.
        Action<int, int> onSize = (w, h) => GLib.Functions.IdleAdd(0, delegate
        {
            if (!closing)
            {
                if (w > 0)
                {
                    dialog.SetContentWidth(Math.Max(480, Math.Min(w + 30, 1920)));
                }
                dialog.SetContentHeight(Math.Max(300, h + (dialog.GetContentHeight() - pic.GetHeight())));
            }
            return false;
        });

        Action<byte[]> onFrame = jpeg =>
        {
            // At most two frames wait in the main loop. A third finds the count above 2, undoes
            // its increment and is dropped.
            if (Interlocked.Increment(ref pending) > 2)
            {
                Interlocked.Decrement(ref pending);
                return;
            }
            GLib.Functions.IdleAdd(0, delegate
            {
                // The count drops as soon as a frame is taken, so the next frame can queue while
                // this one decodes.
                Interlocked.Decrement(ref pending);
                if (!closing)
                {
                    try
                    {
                        // The JPEG bytes become a texture, and the first frame hides the spinner.
                        // A frame that fails to decode is logged and skipped.
                        using var bytes = GLib.Bytes.New(jpeg);
                        pic.SetPaintable(Gdk.Texture.NewFromBytes(bytes));
                        if (wait.IsVisible())
                        {
                            wait.SetVisible(false);
                            sp.Stop();
                        }
                    }
                    catch (Exception e)
                        when (e is GLib.GException or ArgumentException or InvalidOperationException)
                    {
                        Console.Error.WriteLine("ai google frame: " + e.Message);
                    }
                }
                return false;
            });
        };

        Action<string> onEnd = end =>
        {
            // 'done' and any other end reason get different texts. The text shows only while the
            // wait overlay is still up, that is, before any frame has arrived.
            string note = end == "done" ? T("vnc_done") : T("vnc_off");
            GLib.Functions.IdleAdd(0, delegate
            {
                if (!closing)
                {
                    if (wait.IsVisible())
                    {
                        waitText.SetText(note);
                    }
                }
                return false;
            });
        };

        void Copy(string v)
        {
            // Handed to OpenAsync as a callback: the string goes to rfb.Put, and an IO failure is
            // logged with no toast.
            try
            {
                rfb?.Put(v);
            }
            catch (IOException e)
            {
                Console.Error.WriteLine("paste: " + e.Message);
                return;
            }
            Toast(T("vnc_pasted"));
        }

        // Both the dialog's own close and the done button end the session.
        dialog.OnClosed += delegate { Close(); };
        done.OnClicked += delegate
        {
            Close();
            dialog.ForceClose();
        };
        dialog.Present(_page);
        // The session opens off the main thread, and widgets are touched only through IdleAdd.
        _ = Task.Run(async () =>
        {
            try
            {
                var session = await Vnc.OpenAsync(socket, password, onSize, onFrame, onEnd, Copy, cts.Token);
                // If the dialog closed while connecting, the new session is disposed at once and
                // never stored.
                if (closing)
                {
                    session.Dispose();
                    return;
                }
                rfb = session;
                // With autoFit, a session of up to 1900×1700, such as 1280×720, sizes the picture
                // to its own size. A larger one, such as 2560×1440, gets 1000×560 and is scaled
                // down.
                var autoFit = session.Width > 0 && session.Width <= 1900
                    && session.Height > 0 && session.Height <= 1700;
                GLib.Functions.IdleAdd(0, delegate
                {
                    if (!closing)
                    {
                        // The guide is narrower than 1000 px. (-1, height) would make and
                        // keep that width and blur the screen while it loads.
                        pic.SetSizeRequest(autoFit ? session.Width : 1000, autoFit ? session.Height : 560);
                    }
                    return false;
                });
            }
            catch (ApiException e)
            {
                // A connect failure is only logged, and the spinner keeps showing.
                Console.Error.WriteLine($"ai google connect: {(int)e.Status} {e.Message}");
            }
        });
    }

    /// <summary>The screen closed: the server ends it and says whether the AI's account is connected now.</summary>
    private async Task GoogleFinishAsync()
    {
        var was = _gst?.Connected;
        try
        {
            var s = await _svc.AiGoogleFinishAsync();
            // Connected and Email come from the finish answer; when there was no earlier state,
            // the answer itself is used as the base.
            _gst = (_gst ?? s) with { Connected = s.Connected, Email = s.Email };
            if (s.Connected)
            {
                Toast(G("ok"));
            }
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("ai google finish: " + ex.Message);
        }
        // The block is repainted and GoogleChangedAsync runs even when the finish request failed.
        PaintGoogle();
        await GoogleChangedAsync(was);
    }

    private async Task ShowScheduledAsync(long id)
    {
        ScheduledMeeting m;
        try
        {
            // The meeting is loaded fresh; on failure, a toast is shown and no dialog opens.
            m = await _svc.ScheduledAsync(id);
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine($"scheduled {id}: {e.Message}");
            Toast(T("mt_fail"));
            return;
        }
        var (dialog, title, body) = Window(780);
        title.SetText(string.IsNullOrEmpty(m.Title) ? T("crm_meeting") : m.Title);
        var plat = MeetingsService.PlatformKey(m.Platform);
        // Joins the date and platform name, dropping blanks.
        body.Append(PanelKit.Muted(string.Join(" · ", new[] { MeetingsService.When(m.Start), MeetingsService.PlatformName(m.Platform) }.Where(x => x.Length > 0)), "ory-cmb-muted"));
        var act = PanelKit.Row(10);
        // A link gives a join button. A Google Meet meeting without a link gets the integration
        // button instead; other platforms without a link get neither.
        if (!string.IsNullOrEmpty(m.Link))
        {
            var join = PanelKit.Primary(T("crm_join"), "\uF03D", "solid");
            join.OnClicked += (_, _) => Browse(m.Link);
            act.Append(join);
        }
        else if (plat == "google_meet")
        {
            // No link yet, so there is nothing to join: it appears once Google gives one.
            var connect = PanelKit.Secondary(T("sv_con"), "\uF133", "regular");
            connect.OnClicked += delegate
            {
                dialog.ForceClose();
                _openPage("integrations", "/integrations/google-calendar");
            };
            act.Append(connect);
        }
        var extract = PanelKit.Secondary(T("crm_extract"), "\uF0D0", "solid");
        extract.OnClicked += async (_, _) =>
        {
            // The button is disabled during extraction and re-enabled afterwards either way. The
            // toast gives the count, so 3 fills '{n}' with '3', while 0 shows the 'none' text.
            extract.SetSensitive(false);
            try
            {
                int n = await _svc.ExtractAsync(m.Id);
                Toast(n > 0 ? T("crm_extract_done").Replace("{n}", n.ToString(System.Globalization.CultureInfo.InvariantCulture)) : T("crm_extract_none"));
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("extract: " + e.Message);
                Toast(T("mt_fail"));
            }
            extract.SetSensitive(true);
        };
        act.Append(extract);
        var ed = PanelKit.Secondary(T("upt_edit"), "\uF304", "solid");
        ed.OnClicked += async (_, _) =>
        {
            // The dialog closes first, then MeetingDialogAsync reloads the meeting by id.
            dialog.ForceClose();
            await MeetingDialogAsync(m.Id);
        };
        act.Append(ed);
        var go = PanelKit.Danger(T("crm_delete"), "\uF2ED", "regular");
        go.OnClicked += async (_, _) =>
        {
            // A failed delete is only logged, and the dialog stays open; success closes it and
            // reloads upcoming meetings.
            if (!await PanelKit.ConfirmAsync(_page, T("upt_ask"), T("upt_del"), T("mt_cancel")))
            {
                return;
            }
            try
            {
                await _svc.DeleteScheduledAsync(m.Id);
                dialog.ForceClose();
                await UpcomingAsync();
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("meeting delete: " + e.Message);
            }
        };
        act.Append(go);
        body.Append(act);

        // The link is HTML-encoded both in the href and in the shown text; no link goes to
        // Kv(null).
        Widget LinkRow() => string.IsNullOrEmpty(m.Link) ? Kv(null)
            : PanelKit.Rich($"<a href=\"{WebUtility.HtmlEncode(m.Link)}\">{WebUtility.HtmlEncode(m.Link)}</a>", "ory-cmb-text");
        body.Append(Section("\uF590", T("crm_meeting"),
            (T("crm_f_title"), Kv(m.Title)),
            (T("crm_f_date"), Kv(MeetingsService.When(m.Start))),
            (T("crm_f_duration_min"), Kv(m.Minutes > 0 ? m.Minutes + " min" : null)),
            (T("crm_f_platform"), Kv(MeetingsService.PlatformName(m.Platform))),
            (T("crm_f_link"), LinkRow()),
            (T("crm_f_with"), GuestPills(m)),
            (T("crm_f_link_contact"), LeadPicker(m))));

        var ai = DropDown.NewFromStrings([T("sv_yes"), T("sv_no")]);
        // Index 0 is yes and 1 is no.
        ai.SetSelected((uint)(m.AiJoin ? 0 : 1));
        ai.SetHalign(Align.Start);
        // A revert must not look like a user choice and fire the sign-in question again.
        var undo = false;
        ai.OnNotify += async (sender, e) =>
        {
            // Only 'selected' changes count, and none while undo is set.
            if (e.Pspec.GetName() != "selected" | undo)
            {
                return;
            }
            var on = ai.GetSelected() == 0;
            // Turning on a blocked link puts the choice back to no and asks about Google, with
            // SetAiOnAsync left waiting in _pendingAi.
            if (on && Blocked(m.Link))
            {
                undo = true;
                ai.SetSelected(1);
                undo = false;
                await NeedGoogleAsync(() => SetAiOnAsync(m.Id));
                return;
            }
            try
            {
                await _svc.SetAiAsync(m.Id, on);
                Toast(T("bt_saved"));
            }
            catch (ApiException e2)
            {
                Console.Error.WriteLine("meeting ai: " + e2.Message);
                // On a failed save, the previous choice is restored. If it was a switch-on and
                // NeedsGoogle matches the error, the Google question follows; otherwise 'mt_fail'
                // is shown.
                undo = true;
                ai.SetSelected((uint)(on ? 1 : 0));
                undo = false;
                if (on && MeetingsService.NeedsGoogle(e2))
                {
                    await NeedGoogleAsync(() => SetAiOnAsync(m.Id));
                }
                else
                {
                    Toast(T("mt_fail"));
                }
            }
        };
        // Mode and status use the 'meet.' lookup, with the raw value as the fallback.
        string mode = Strings.Has(L, "meet.upt_modes_" + m.Mode) ? T("upt_modes_" + m.Mode) : m.Mode;
        string status = Strings.Has(L, "meet.upt_st_" + m.Status) ? T("upt_st_" + m.Status) : m.Status;
        var when = DropDown.NewFromStrings([T("sv_before"), T("sv_ontime")]);
        // Index 1 stands for an AiLeadMin of 0, and index 0 for any other value. A change saves 0
        // for index 1 and 5 for index 0 into 'ai_lead_min'.
        when.SetSelected((uint)(m.AiLeadMin == 0 ? 1 : 0));
        when.SetHalign(Align.Start);
        when.OnNotify += async delegate (Object _, Object.NotifySignalArgs e2)
        {
            if (e2.Pspec.GetName() is not { } n2 || n2 != "selected")
            {
                return;
            }
            await SaveFieldAsync(m.Id, "ai_lead_min", when.GetSelected() == 1 ? 0 : 5);
        };
        // The AI section holds both dropdowns; the details section below shows the remaining
        // fields.
        body.Append(Section("\uF544", T("sv_ai"),
            (T("sv_join"), ai),
            (T("sv_when"), when)));
        body.Append(Section("\uF05A", T("crm_ev_details"),
            (T("crm_f_mode"), Kv(mode)),
            (T("crm_f_location"), Kv(m.Location)),
            (T("crm_f_category"), Kv(m.Category)),
            (T("crm_col_status"), Kv(status)),
            (T("crm_f_notes"), Kv(m.Notes))));
        dialog.Present(_page);
    }
}
