/*
 * Four nested helpers drive parts of the connectors page against page._svc, and for pace against
 * page._panel. WidgetFinder checks a public address and either offers a known platform's
 * integration or shows the embed snippet. InstallDialog sends FTP or SSH credentials and, when the
 * server starts a background install, polls progress until it finishes, blocking the dialog from
 * closing meanwhile. StyleEditor's handlers save the widget look, with colour changes debounced
 * and the quiet flag muting saves during a reset. PaceCard debounces the pace slider and writes
 * single fields with a toast for success or failure.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Connectors;
using Telronex.Core.Panel;

namespace Telronex.Desk.Views;

internal sealed partial class ConnectorsPage : IPanelPage, IEmbeddable
{
    private sealed partial class WidgetFinder
    {
        // Read the public page, say what's there, and where a platform is known offer its integration.
        internal async Task DetectAsync()
        {
            // The old result is cleared first, so a blank or failed lookup never leaves a stale
            // card behind.
            ClearOut();
            var address = url.GetText().Trim();
            // An empty address only shows a prompt and never reaches the server.
            if (address.Length == 0)
            {
                SetOut(T("x_wgd_need"), "ory-cmb-muted");
                return;
            }
            SetOut(T("x_wgd_wait"), "ory-cmb-muted");
            // The find button stays disabled while the request runs, so a second detect can't
            // overlap the first.
            find.SetSensitive(false);
            WidgetDetect? d = null;
            try { d = await page._svc.WidgetDetectAsync(address); }
            catch (ApiException e) { Console.Error.WriteLine("widget detect: " + e.Message); }
            find.SetSensitive(true);
            ClearOut();
            // A null result means an ApiException was logged; it and a not-found page end with the
            // same message.
            if (d is null || !d.Found)
            {
                SetOut(T("x_detect_none"), "ory-cmb-danger");
                return;
            }
            // A non-null Auto holds the slug of a platform with its own integration; any other
            // detected platform falls through to the snippet.
            var slug = d.Auto;
            if (slug is not null)
            {
                var row = PanelKit.VBox(8);
                row.AddCssClass("ory-cmb-okcard");
                row.Append(Ui.Label(T("x_wgd_found").Replace("{p}", d.Platform), "ory-cmb-row-title", true));
                var go = PanelKit.Primary(T("x_wgd_turn_on"), null, "solid");
                go.SetHalign(Align.Start);
                // The detail page is opened without awaiting, so the click handler returns at
                // once.
                go.OnClicked += (_, _) => _ = page.ShowDetailAsync(slug, false);
                row.Append(go);
                outBox.Append(row);
                return;
            }
            ShowSnippet();
            // The "{p}" placeholder in the text is replaced with the detected platform's name.
            var other = Ui.Label(T("x_wgd_other").Replace("{p}", d.Platform), "ory-cmb-text", true);
            other.AddCssClass("ory-cmb-plaincard");
            outBox.Append(other);
        }
    }

    /// <summary>
    /// Holds the install dialog's widgets and state; the constructor sets nothing, so every field
    /// must be assigned before any handler runs.
    /// </summary>
    private sealed class InstallDialog
    {
        public string method;
        public Button ftp;
        public Button ssh;
        public Entry port;
        public Entry host;
        public Label outText;
        public Button cancel;
        public Adw.Dialog dialog;
        public Adw.HeaderBar header;
        public Box form;
        public Label sub;
        public Button go;
        public Box phases;
        public ConnectorsPage page;
        /// <summary>
        /// True only while a background install is being polled; PollProgressAsync stops once this
        /// is false.
        /// </summary>
        public bool polling;
        public bool installedLive;
        public Label done;
        public Entry user;
        public PasswordEntry pw;
        public Entry path;
        public Entry site;
        /// <summary>
        /// Completed by OnDialogClosed, so code awaiting it learns when the dialog has gone.
        /// </summary>
        public TaskCompletionSource closed;

        public InstallDialog()
        {
        }

        internal void Pick(string m)
        {
            method = m;
            // The chosen method's button gets the primary style and the other one the secondary
            // style.
            foreach (var (b, on) in new (Button, bool)[] { (ftp, m == "ftp"), (ssh, m == "ssh") })
            {
                b.RemoveCssClass(on ? "secondary" : "primary");
                b.AddCssClass(on ? "primary" : "secondary");
            }
            // The port is replaced only when empty or still a default, so a custom port survives
            // switching: "21" becomes DefaultPort("ssh") on switching to SSH, while "2222" is
            // kept.
            if (port.GetText().Trim() is "" or "21" or "22")
            {
                port.SetText(WidgetInstallIn.DefaultPort(m));
            }
            host.SetPlaceholderText(m == "ssh" ? "ssh.example.com or 203.0.113.5" : "ftp.example.com");
        }

        internal void OnFtpClicked(Button sender, EventArgs args)
        {
            Pick("ftp");
        }

        internal void OnSshClicked(Button sender, EventArgs args)
        {
            Pick("ssh");
        }

        internal void SetOut(string text, string css)
        {
            outText.SetText(text);
            // All three state classes are removed first, so only the new one applies.
            foreach (var c in new[] { "ory-cmb-muted", "ory-cmb-danger", "ory-cmb-ok" }) outText.RemoveCssClass(c);
            outText.AddCssClass(css);
            outText.SetVisible(true);
        }

        internal void ShowCloseLabel()
        {
            PanelKit.SetText(cancel, T("x_wgi_close"));
            cancel.SetTooltipText(T("x_wgi_close"));
        }

        // While the install runs the dialog can't be closed and the form steps aside.
        internal void SetInstallBusy(bool on)
        {
            dialog.SetCanClose(!on);
            header.SetShowEndTitleButtons(!on);
            form.SetVisible(!on);
            sub.SetVisible(!on);
            cancel.SetVisible(!on);
            go.SetSensitive(!on);
        }

        internal void RenderPhases(IReadOnlyList<string> keys, bool finished)
        {
            // Every call rebuilds the list from scratch with the full set of keys.
            while (phases.GetFirstChild() is { } child)
            {
                phases.Remove(child);
            }
            phases.SetVisible(true);
            for (var i = 0; i < keys.Count; i++)
            {
                var key = keys[i];
                // Only the last key can spin, and only while unfinished and not done or fail: keys
                // ["connecting","upload"] unfinished show a check and a spinner, and finished show
                // two checks.
                var running = i == keys.Count - 1 && !finished && key is not ("done" or "fail");
                Widget icon;
                if (running)
                {
                    var spin = Spinner.New();
                    spin.Start();
                    icon = spin;
                }
                else
                {
                    icon = PanelKit.Icon(key == "fail" ? "\uF057" : "\uF058", 13, key == "fail" ? "ory-cmb-danger" : "ory-cmb-ok", "solid");
                }
                // Known keys are translated through the "x_wgp_" prefix; unknown keys are shown as
                // sent.
                var text = WidgetInstallProgress.Known.Contains(key) ? T("x_wgp_" + key) : key;
                phases.Append(PanelKit.Row(8, icon, Ui.Label(text, "ory-cmb-text", true)));
            }
        }

        internal async Task PollProgressAsync()
        {
            while (polling)
            {
                WidgetInstallProgress? p = null;
                // AfterEmpty is used when the call returns null, AfterError after a failure, and
                // Every after a normal progress report.
                var wait = WidgetInstallProgress.AfterEmpty;
                try { p = await page._svc.WidgetInstallProgressAsync(); }
                catch (Exception e) when (e is ApiException or TaskCanceledException)
                {
                    Console.Error.WriteLine("widget install progress: " + e.Message);
                    wait = WidgetInstallProgress.AfterError;
                    // With no word from the server the user may close it, which ends the wait.
                    dialog.SetCanClose(true);
                    header.SetShowEndTitleButtons(true);
                }
                if (p is not null)
                {
                    RenderPhases(p.Phases ?? Array.Empty<string>(), p.Done);
                    if (p.Done)
                    {
                        // Polling is cleared before returning, so the loop stays ended if this
                        // method is called again.
                        polling = false;
                        dialog.SetCanClose(true);
                        header.SetShowEndTitleButtons(true);
                        // On success the form stays hidden and the cancel button becomes a close
                        // button; on failure SetInstallBusy(false) brings the form back so the
                        // user can retry.
                        if (p.Installed)
                        {
                            installedLive = true;
                            go.SetVisible(false);
                            done.SetVisible(true);
                            cancel.SetVisible(true);
                            ShowCloseLabel();
                        }
                        else
                        {
                            SetInstallBusy(false);
                            SetOut(T("x_wgi_err"), "ory-cmb-danger");
                        }

                        return;
                    }
                    wait = WidgetInstallProgress.Every;
                }
                await Task.Delay(wait);
            }
        }

        internal void OnCancelClicked(Button sender, EventArgs args)
        {
            dialog.Close();
        }

        internal async void OnGoClicked(Button sender, EventArgs args)
        {
            // A port that isn't a whole number is sent as null rather than rejected here.
            var input = new WidgetInstallIn(
                method,
                host.GetText(),
                int.TryParse(port.GetText().Trim(), out var n) ? n : (int?)null,
                user.GetText(),
                pw.GetText(),
                path.GetText(),
                site.GetText());
            // An incomplete input shows the error and sends nothing.
            if (!input.Complete)
            {
                SetOut(T("x_wgi_err"), "ory-cmb-danger");
                return;
            }
            go.SetSensitive(false);
            // Phases from an earlier attempt are hidden until a new install starts.
            phases.SetVisible(false);
            SetOut(T("x_wgi_sending"), "ory-cmb-muted");
            WidgetInstallOut? got = null;
            try { got = await page._svc.WidgetInstallAsync(input); }
            catch (ApiException e) { Console.Error.WriteLine("widget install: " + e.Message); }
            // Started means the server runs the install in the background: the dialog locks, shows
            // a first "connecting" phase and polls without awaiting.
            if (got is { Started: true })
            {
                outText.SetVisible(false);
                SetInstallBusy(true);
                RenderPhases(["connecting"], false);
                polling = true;
                _ = PollProgressAsync();
                return;
            }
            // Otherwise the reply is final and go is enabled again; the checks run in order:
            // failed call, no credits (with "{n}" set to 10), installed at once, else a ticket was
            // opened.
            go.SetSensitive(true);
            if (got is not { Ok: true }) SetOut(T("x_wgi_err"), "ory-cmb-danger");
            else if (got.NoCredits) SetOut(T("x_wgi_nocred").Replace("{n}", 10.ToString(CultureInfo.InvariantCulture)), "ory-cmb-danger");
            else if (got.Installed) { outText.SetVisible(false); go.SetVisible(false); done.SetVisible(true); ShowCloseLabel(); }
            else SetOut("✓ " + T("x_wgi_ticket"), "ory-cmb-ok");
        }

        internal void OnDialogClosed(Adw.Dialog sender, EventArgs args)
        {
            // TrySetResult means a second close event does nothing instead of throwing.
            closed.TrySetResult();
        }
    }

    private sealed class StyleEditor
    {
        /// <summary>
        /// Set while OnResetClicked moves several controls, each of which would otherwise trigger
        /// its own save; one save follows at the end.
        /// </summary>
        public bool quiet;
        public DropDown side;
        public DropDown theme;
        public string accent;
        public CheckButton drag;
        public CheckButton bubble;
        public Action<WidgetStyle> paint;
        public ConnectorsPage page;
        public Label saved;
        public ColorDialogButton colors;
        /// <summary>
        /// Id of the pending accent save timeout, or 0 when none is pending.
        /// </summary>
        public uint timer;
        public CheckButton cn;
        public CheckButton ce;
        public CheckButton cp;
        public Label csaved;
        /// <summary>
        /// Cached so that every debounce reuses one delegate instance.
        /// </summary>
        public GLib.SourceFunc settleFunc;
        public GObject.SignalHandler<CheckButton> collectHandler;
        public StyleEditor()
        {
        }
        internal async Task SaveStyleAsync()
        {
            if (quiet) return;
            // Selected index 1 maps to "left" and "dark"; any other index gives "right" and
            // "light".
            var s = new WidgetStyle(side.GetSelected() == 1 ? "left" : "right", theme.GetSelected() == 1 ? "dark" : "light", accent, drag.GetActive(), bubble.GetActive() ? "bubble" : "pill");
            // The preview is painted before the server call, so it updates even if saving fails.
            paint(s);
            try
            {
                await page._svc.SaveWidgetStyleAsync(s);
                saved.SetVisible(true);
                // Returning false makes the timeout run once, hiding the saved note after 2.4
                // seconds.
                GLib.Functions.TimeoutAdd(0, 2400, () => { saved.SetVisible(false); return false; });
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("widget style: " + e.Message);
                page.Toast(T("integ_ch_error"));
            }
        }
        internal bool HideSaved()
        {
            saved.SetVisible(false);
            return false;
        }
        internal void OnAccentNotify(GObject.Object o, GObject.Object.NotifySignalArgs e)
        {
            if (e.Pspec.GetName() != "rgba") return;
            var c = colors.GetRgba();
            // Each channel from 0 to 1 is scaled by 255, truncated and written as two lowercase
            // hex digits: red 1.0, green 0.5, blue 0 gives "#ff7f00".
            accent = $"#{(int)(c.Red * 255):x2}{(int)(c.Green * 255):x2}{(int)(c.Blue * 255):x2}";
            // Any pending save is cancelled, so only the last colour within 500 ms is saved.
            if (timer != 0)
            {
                GLib.Functions.SourceRemove(timer);
            }
            timer = GLib.Functions.TimeoutAdd(0, 500, settleFunc ??= OnAccentSettled);
        }
        internal bool OnAccentSettled()
        {
            // The id is cleared before saving, so the next colour change won't try to remove a
            // source that has already run.
            timer = 0;
            _ = SaveStyleAsync();
            return false;
        }
        internal void OnSideNotify(GObject.Object o, GObject.Object.NotifySignalArgs e)
        {
            if (e.Pspec.GetName() == "selected") _ = SaveStyleAsync();
        }
        internal void OnThemeNotify(GObject.Object o, GObject.Object.NotifySignalArgs e)
        {
            if (e.Pspec.GetName() == "selected") _ = SaveStyleAsync();
        }
        internal void OnDragToggled(CheckButton a, EventArgs b)
        {
            _ = SaveStyleAsync();
        }
        internal void OnBubbleToggled(CheckButton a, EventArgs b)
        {
            _ = SaveStyleAsync();
        }
        internal void OnResetClicked(Button a, EventArgs b)
        {
            // These defaults match selected index 0 for side and theme, which maps to "right" and
            // "light".
            var d = new WidgetStyle("right", "light", "#5b57e0", true, "pill");
            quiet = true;
            side.SetSelected(0);
            theme.SetSelected(0);
            accent = d.Accent;
            var rgba = new Gdk.RGBA();
            rgba.Parse(d.Accent);
            colors.SetRgba(rgba);
            drag.SetActive(true);
            bubble.SetActive(false); // back to the classic pill
            quiet = false;
            _ = SaveStyleAsync();
        }
        internal async void OnCollectToggled(CheckButton a, EventArgs b)
        {
            try
            {
                // All three checkbox states are sent together whichever box changed, and the saved
                // note then stays visible.
                await page._svc.SaveCollectAsync(new VisitorCollect(cn.GetActive(), ce.GetActive(), cp.GetActive()));
                csaved.SetVisible(true);
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("widget collect: " + e.Message);
                page.Toast(T("integ_ch_error"));
            }
        }
    }

    private sealed class PaceCard
    {
        public ConnectorsPage page;
        public List<(Button Chip, int Value)> chips;
        public Scale scale;
        public Label paceLabel;
        public uint settle;
        public Switch tr;
        public List<(Button Btn, string Mode)> modeChips;
        public SpinButton limit;
        public GLib.SourceFunc settleFunc;
        public PaceCard()
        {
        }
        /// <summary>
        /// Returns whether the write succeeded, so a caller such as a switch can tell; a toast is
        /// shown in both cases.
        /// </summary>
        internal async Task<bool> PutAsync(string field, JsonNode? value)
        {
            try
            {
                await page._svc.PutAsync(field, value);
                page.Toast(T("integ_ch_saved"));
                return true;
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("connectors: " + e.Message);
                page.Toast(T("integ_ch_error"));
                return false;
            }
        }
        internal Switch Toggle(string field, bool on, string name)
        {
            var sw = PanelKit.Switch(on, name, v => PutAsync(field, v));
            return sw;
        }
        internal async Task<bool> SaveSilenceAsync(bool v)
        {
            // Turning silence on needs confirmation, and a refusal returns false without saving;
            // turning it off saves directly.
            if (v && !await page.SilenceConfirmAsync())
            {
                return false;
            }
            return await PutAsync("smart_silence", (JsonNode?)v);
        }
        internal void UpdatePaceLabel()
        {
            // The slider value is rounded to an index into Paces, e.g. 2.4 gives index 2; paces of
            // 10 s or less are labelled fast, longer ones calm.
            var s = Telronex.Core.Panel.PanelService.Paces[(int)Math.Round(scale.GetValue())];
            paceLabel.SetText((s <= 10 ? T("wr_fast") : T("wr_calm")) + " · " + s + "s");
        }
        internal void OnPaceChanged(Gtk.Range a, EventArgs b)
        {
            UpdatePaceLabel();
            // Each move restarts the 600 ms timeout, so only the position where the slider rests
            // is saved.
            if (settle != 0)
            {
                GLib.Functions.SourceRemove(settle);
            }
            settle = GLib.Functions.TimeoutAdd(0, 600, settleFunc ??= OnPaceSettled);
        }
        internal bool OnPaceSettled()
        {
            settle = 0;
            _ = SavePaceAsync();
            return false;
        }
        internal async Task SavePaceAsync()
        {
            // The pace is read again from the slider when the save runs, not taken from the event
            // that scheduled it.
            var v = Telronex.Core.Panel.PanelService.Paces[(int)Math.Round(scale.GetValue())];
            try
            {
                await page._panel.SetPaceAsync(v);
                page.Toast(T("wr_saved"));
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("pace: " + e.Message);
                page.Toast("!");
            }
        }
        internal async void OnLimitChanged(SpinButton a, EventArgs b)
        {
            // The spin value is truncated to an integer, formatted invariantly and passed through
            // SpamLimit before being written.
            await PutAsync("spam_guard_limit", Telronex.Core.Connectors.ConnectorsService.SpamLimit(((int)limit.GetValue()).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
    }
}
