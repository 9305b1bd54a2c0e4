/*
 * Drives a remote screen shown in a dialog, and the lead picker for a scheduled meeting. In bcv,
 * kfp connects an RfbClient after a short delay and runs it. Each Updated event sets a pending
 * flag and queues at most one idle paint, and kfe then copies the framebuffer into a texture on
 * the picture. Pointer, scroll and key handlers map widget coordinates to framebuffer pixels
 * through kff and forward them while a client exists. Closing the dialog, or confirming a
 * connected state, runs kfm: it tears the client down and refreshes the stored Google state. In
 * bcy, kgj fills the dropdown, and kgi saves selection changes only after that.
 */
namespace Telronex.Desk.Views;

sealed partial class MeetingsPage : IPanelPage
{
    sealed partial class bcv
    {
        internal void kfe()
        {
            // The flag is cleared before the frame is read, so an update that lands during the
            // copy queues a fresh paint instead of being lost.
            System.Threading.Interlocked.Exchange(ref pending, 0);
            if ((rfb != null))
            {
                Gdk.Texture a = default;
                // The size check and the texture build share one lock, so Width, Height and Frame
                // are read as one consistent frame.
                lock (rfb.Sync)
                {
                    if (((rfb.Width == 0) || (rfb.Height == 0)))
                    {
                        return;
                    }
                    // The row stride is Width * 4 because B8G8R8A8 uses four bytes per pixel; a
                    // 1280-wide frame has 5120-byte rows.
                    a = Gdk.MemoryTexture.New(rfb.Width, rfb.Height, Gdk.MemoryFormat.B8g8r8a8, GLib.Bytes.New(rfb.Frame), (nuint)((rfb.Width * 4)));
                }
                pic.SetPaintable(a);
                wait.SetVisible(false);
            }
        }
        /// <summary>
        /// Maps a point on the picture widget to framebuffer pixels, assuming the image is scaled
        /// uniformly and centred. Returns (0, 0) when there is no client or no frame width yet.
        /// </summary>
        internal (int, int) kff(double x, double y)
        {
            if (((rfb == null) || (rfb.Width == 0)))
            {
                return (0, 0);
            }
            double f = pic.GetWidth();
            double a = pic.GetHeight();
            // Take the smaller ratio so the whole frame fits. With an 800x600 widget and a
            // 1600x900 frame, b = min(0.5, 0.667) = 0.5, c = 0 and e = (600 - 450) / 2 = 75, so
            // widget point (400, 300) maps to (800, 450).
            double b = Math.Min((f / rfb.Width), (a / rfb.Height));
            double c = ((f - (rfb.Width * b)) / 2);
            double e = ((a - (rfb.Height * b)) / 2);
            return ((int)(((x - c) / b)), (int)(((y - e) / b)));
        }
        internal void kfg(Gtk.EventControllerMotion sender, Gtk.EventControllerMotion.MotionSignalArgs e)
        {
            // The last pointer position is kept because scroll events carry no coordinates; kfj
            // reuses it.
            lx = e.X;
            ly = e.Y;
            (int, int) c = kff(e.X, e.Y);
            int a = c.Item1;
            int b = c.Item2;
            rfb?.PointerAsync(buttons, a, b);
        }
        internal void kfh(Gtk.GestureClick g, Gtk.GestureClick.PressedSignalArgs e)
        {
            pic.GrabFocus();
            // The pressed button is added to the running mask, so drags send every button that is
            // still held.
            buttons |= MeetingsPage.cjm(g.GetCurrentButton());
            (int, int) c = kff(e.X, e.Y);
            int a = c.Item1;
            int b = c.Item2;
            rfb?.PointerAsync(buttons, a, b);
        }
        internal void kfi(Gtk.GestureClick g, Gtk.GestureClick.ReleasedSignalArgs e)
        {
            // The released button is cleared from the mask, and the remaining held buttons are
            // still reported.
            buttons &= ~MeetingsPage.cjm(g.GetCurrentButton());
            (int, int) c = kff(e.X, e.Y);
            int a = c.Item1;
            int b = c.Item2;
            rfb?.PointerAsync(buttons, a, b);
        }
        internal bool kfj(Gtk.EventControllerScroll sender, Gtk.EventControllerScroll.ScrollSignalArgs e)
        {
            if ((rfb != null))
            {
                // The client is captured locally, so the background task keeps using it even if
                // rfb is cleared later.
                Telronex.Core.Meetings.RfbClient c = rfb;
                (int, int) b = kff(lx, ly);
                int x = b.Item1;
                int y = b.Item2;
                // In the RFB pointer mask, 8 is wheel up and 16 is wheel down. A wheel step is
                // sent as a press followed by a release.
                int bit = (e.Dy < 0) ? 8 : 16;
                System.Threading.Tasks.Task.Run(async () =>
                {
                    await c.PointerAsync((buttons | bit), x, y);
                    await c.PointerAsync(buttons, x, y);
                });
            }
            // Returning true marks the scroll as handled.
            return true;
        }
        internal bool kfk(Gtk.EventControllerKey sender, Gtk.EventControllerKey.KeyPressedSignalArgs e)
        {
            rfb?.KeyAsync(true, e.Keyval);
            return true;
        }
        internal void kfl(Gtk.EventControllerKey sender, Gtk.EventControllerKey.KeyReleasedSignalArgs e)
        => rfb?.KeyAsync(false, e.Keyval);
        internal async System.Threading.Tasks.Task kfm(bool quiet)
        {
            // Cancelling stops kfp's delay, connect or run loop before the client is disposed.
            // Clearing rfb then turns every input handler into a no-op.
            cts?.Cancel();
            if ((rfb != null))
            {
                await rfb.DisposeAsync();
            }
            rfb = null;
            // The previous Connected value is captured before the finish call, so
            // GoogleChangedAsync can compare old and new.
            bool? was = kez._gst?.Connected;
            try
            {
                Telronex.Core.Meetings.AiGoogleState s = await kez._svc.AiGoogleFinishAsync();
                // Keeps any existing state and overwrites only Connected and Email; if no state
                // was stored yet, the returned one is used as is.
                kez._gst = ((kez._gst ?? s) with { Connected = s.Connected, Email = s.Email });
                if ((!quiet && s.Connected))
                {
                    kez.Toast(kez.G("ok"));
                }
            }
            catch (Telronex.Core.Api.ApiException ex)
            {
                System.Console.Error.WriteLine(("ai google finish: " + ex.Message));
            }
            // Repaint and the change notice run even when the finish call failed.
            kez.PaintGoogle();
            await kez.GoogleChangedAsync(was);
        }
        internal void kfn(Adw.Dialog a, System.EventArgs b)
        {
            // kfo sets closing before it force-closes the dialog, so this handler skips the
            // teardown that kfo runs itself with quiet off.
            if ((!closing))
            {
                kfm(true);
            }
        }
        internal async void kfo(Gtk.Button a, System.EventArgs b)
        {
            try
            {
                Telronex.Core.Meetings.AiGoogleState s = await kez._svc.AiGoogleAsync();
                if (s.Connected)
                {
                    closing = true;
                    // The flag must be set before ForceClose, or the close handler would start a
                    // second kfm.
                    d.ForceClose();
                    await kfm(false);
                }
                else
                {
                    kez.Toast(kez.G("fail"));
                }
            }
            catch (Exception ex)
            {
                System.Console.Error.WriteLine(("ai google state: " + ex.Message));
            }
        }
        internal async System.Threading.Tasks.Task kfp()
        {
            try
            {
                // The 1.5-second wait can be cancelled through cts like the rest of the session.
                await System.Threading.Tasks.Task.Delay(1500, cts.Token);
                Telronex.Core.Meetings.RfbClient c = await Telronex.Core.Meetings.RfbClient.ConnectAsync(socket, password, cts.Token);
                rfb = c;
                // The delegate is cached in kfb, so the same instance is reused each time.
                c.Updated += (kfb ??= new System.Action(OnUpdated));
                await c.RunAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex) when ((ex is System.IO.IOException) || (ex is System.Net.WebSockets.WebSocketException))
            {
                System.Console.Error.WriteLine(("ai google screen: " + ex.Message));
                // The lost-connection message is shown only for failures that were not caused by
                // our own cancellation, and it is posted to the main loop through an idle
                // callback.
                if ((!cts.IsCancellationRequested))
                {
                    GLib.Functions.IdleAdd(0, (kfc ??= new GLib.SourceFunc(ShowLost)));
                }
            }
        }
        internal void OnUpdated()
        {
            // Only the first update since the last paint queues an idle callback; later ones merge
            // into it until kfe resets the flag.
            if ((System.Threading.Interlocked.Exchange(ref pending, 1) == 0))
            {
                GLib.Functions.IdleAdd(0, (kfa ??= new GLib.SourceFunc(PaintIdle)));
            }
        }
        internal bool PaintIdle()
        {
            kfe();
            // Returning false removes the idle source after one run.
            return false;
        }
        internal bool ShowLost()
        {
            sp.Stop();
            waitText.SetText(MeetingsPage.T("vnc_lost"));
            wait.SetVisible(true);
            return false;
        }
    }
    sealed class bcy
    {
        /// <summary>
        /// Stays false until kgj has filled the lists and set the first selection, so that setup
        /// does not trigger a save.
        /// </summary>
        public bool ready;
        public Gtk.DropDown box;
        /// <summary>
        /// Kept index-aligned with names; a null entry clears the lead.
        /// </summary>
        public System.Collections.Generic.List<long?> ids;
        public MeetingsPage kgh;
        public Telronex.Core.Meetings.ScheduledMeeting m;
        public Gtk.StringList names;
        internal async void kgi(GObject.Object sender, GObject.Object.NotifySignalArgs e)
        {
            // The bounds check skips selections that have no matching id.
            if (((e.Pspec.GetName() == "selected") && (ready && ((long)(box.GetSelected()) < ids.Count))))
            {
                long? id = ids[((int)(box.GetSelected()))];
                await kgh.SaveFieldAsync(m.Id, "lead_id", id.HasValue ? ((long)(id.GetValueOrDefault())) : null);
            }
        }
        internal async System.Threading.Tasks.Task kgj()
        {
            try
            {
                foreach (Telronex.Core.Meetings.MeetingLead x in await kgh._svc.LeadsAsync())
                {
                    names.Append(x.Label);
                    ids.Add(x.Id);
                }
            }
            catch (Exception ex) when ((ex is Telronex.Core.Api.ApiException) || (ex is System.Net.Http.HttpRequestException) || (ex is System.Threading.Tasks.TaskCanceledException))
            {
                System.Console.Error.WriteLine(("meeting leads: " + ex.Message));
            }
            // If LeadId is not in the list, for example when loading failed, the first entry is
            // selected.
            int i = ids.IndexOf(m.LeadId);
            box.SetSelected((uint)((i < 0) ? 0 : i));
            ready = true;
        }
    }
}
