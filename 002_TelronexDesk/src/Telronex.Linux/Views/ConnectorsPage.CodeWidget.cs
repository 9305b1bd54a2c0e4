/*
 * Drives the connector detail actions: messenger options, a Meta link flow that polls until
 * connected, notification toggles, activating and deactivating the code connector, and a live
 * widget preview. Each action calls _svc, writes API failures to stderr, and then either shows a
 * toast or message, reloads, or rebuilds the detail view. WidgetPreview holds the style, the
 * fetched info, the avatar photo and the open flag, and Apply rebuilds the whole preview from
 * them. LoginForm holds the login inputs and the message label that Say restyles.
 */
using Gtk;
using Telronex.Core;
using Telronex.Core.Api;
using Telronex.Core.Connectors;
using Telronex.Core.I18n;
using Pango;

namespace Telronex.Linux.Views;

internal sealed partial class ConnectorsPage : IPanelPage
{
    /// <summary>
    /// Returns true after the option is saved and the label flashed; on ApiException it logs, shows
    /// a toast and returns false, while other exceptions propagate to the caller.
    /// </summary>
    async System.Threading.Tasks.Task<bool> MsgrOptAsync(string key, bool v, Gtk.Label saved)
    {
        try
        {
            await _svc.MsgrOptionAsync(key, v);
            Flash(saved);
            return true;
        }
        catch (ApiException e)
        {
            System.Console.Error.WriteLine("msgr option: " + e.Message);
            Toast(T("mm_fail"));
            return false;
        }
    }


    /// <summary>
    /// Rows with a null or empty value are skipped entirely, and the label's fixed 190 width keeps
    /// the values of consecutive rows aligned.
    /// </summary>
    void Row(Box s, string label, string value, string css = "ory-cmb-text")
    {
        if (string.IsNullOrEmpty(value)) return;
        var l = PanelKit.Muted(label, "ory-cmb-muted");
        l.SetSizeRequest(190, -1);
        var v = Ui.Label(value, css, true);
        v.SetHexpand(true);
        var row = PanelKit.Row(10, l, v);
        row.AddCssClass("ory-cmb-topline");
        s.Append(row);
    }


    /// <summary>
    /// Asks for confirmation, opens the browser, then polls the link status every 3000 ms for up to
    /// 10 minutes, calling reload only once a status reports Connected.
    /// </summary>
    async void ConnectAsync(string url, System.Action reload)
    {
        if (!await AskAsync(T("wa_meta_warn_ok"), T("wa_meta_btn"))) return;
        Browse(url);
        Toast(T("x_oauth_browser"));
        System.Threading.CancellationToken ct = NewLive();
        System.DateTime until = System.DateTime.UtcNow.AddMinutes(10);
        async System.Threading.Tasks.Task LoopOnce()
        {
            // Each tick stops polling once the deadline has passed or the page no longer shows the
            // whatsapp slug; a status that is not yet connected leaves the loop running.
            if (System.DateTime.UtcNow > until || _slug != "whatsapp") { StopLive(); return; }
            MetaEsLink poll = await _svc.MetaEsAsync(ct);
            MetaEsStatus? sta = poll.Status;
            if (sta != null && sta.Connected) { StopLive(); Toast(T("wa_meta_ok")); reload(); }
        }
        LoopAsync(LoopOnce, 3000, ct);
    }

    /// <summary>
    /// Errors are only logged, and reload runs in every case so the view reflects whatever state
    /// the server ended in.
    /// </summary>
    async void DisconnectAsync(System.Action reload)
    {
        if (!await AskAsync(T("wa_meta_off_confirm"), T("wa_meta_off"))) return;
        try { await _svc.MetaEsDisconnectAsync(); }
        catch (ApiException e) { System.Console.Error.WriteLine("meta es off: " + e.Message); }
        reload();
    }


    /// <summary>
    /// True when at least one event is configured for this slug and channel.
    /// </summary>
    static bool HasEvents(ConnNotif st, string slug, string ch) => st.Events(slug, ch).Count > 0;

    /// <summary>
    /// Passes null as the event name so the whole channel changes; returning false lets GTK's
    /// default handler apply the new switch state.
    /// </summary>
    bool OnChannelSwitch(string slug, Box sec, Box cards, string channel, Gtk.Switch.StateSetSignalArgs e)
    {
        PutNotifAsync(slug, sec, cards, channel, null, e.State);
        return false;
    }

    void OnEventToggled(string slug, Box sec, Box cards, string channel, string e2, CheckButton cb) =>
        PutNotifAsync(slug, sec, cards, channel, e2, cb.GetActive());


    static void ShowCodeMsg(Gtk.Label msg, string key)
    {
        // Keys already prefixed with "conn." are used as they are, and others are prefixed, so
        // "bad_code" and "conn.bad_code" resolve to the same string.
        msg.SetText(Strings.Get(L, key.StartsWith("conn.", System.StringComparison.Ordinal) ? key : "conn." + key));
        msg.SetVisible(true);
    }

    void OpenChat(Button _1, System.EventArgs _2) => _openPage("chat", null);

    /// <summary>
    /// After confirmation the button is disabled and the disconnect is attempted; whether it
    /// succeeds or fails, the cached catalog is cleared and the code detail is shown again.
    /// </summary>
    async void OffAsync(Button off)
    {
        if (!await AskAsync(T("oc_deactivate_confirm"), T("oc_deactivate"))) return;
        off.SetSensitive(false);
        try
        {
            await _svc.CodeDisconnectAsync();
        }
        catch (ApiException e)
        {
            System.Console.Error.WriteLine("code off: " + e.Message);
        }
        _catalog = null;
        _ = ShowDetailAsync("telronex_code");
    }


    /// <summary>
    /// On success the catalog cache is dropped and the detail reopened, with an early return; on
    /// ApiException the mapped error text is shown and the button is re-enabled for another try.
    /// </summary>
    async void GoAsync(Button go, Gtk.Label msg)
    {
        go.SetSensitive(false);

        try
        {
            await _svc.CodeActivateAsync();
            _catalog = null;
            _ = ShowDetailAsync("telronex_code");
            return;
        }
        catch (ApiException e)
        {
            ShowCodeMsg(msg, ConnectorsService.CodeError(e));
        }
        go.SetSensitive(true);
    }


    private sealed class WidgetPreview
    {
        public Gdk.Texture? photo;
        public Box corner;
        public WidgetStyle style;
        public ConnectorsService.WidgetInfo info;
        /// <summary>
        /// Whether the chat card is expanded above the launcher; both the launcher and the card's
        /// close button flip it and then call Apply.
        /// </summary>
        public bool open;
        public ConnectorsPage page;
        public string token;

        /// <summary>
        /// Returns a placeholder avatar until LoadUserDataAsync has set photo.
        /// </summary>
        internal Gtk.Widget Avatar(int size)
        {
            Image j = Ui.Avatar(size);
            if (photo != null) j.SetFromPaintable(photo);
            return j;
        }

        /// <summary>
        /// Clears the corner and rebuilds every child from the current fields, so any change is
        /// shown by calling this again.
        /// </summary>
        internal void Apply()
        {
            PanelKit.Clear(corner);
            bool left = style.Position == "left";
            corner.SetHalign(left ? Align.Start : Align.End);
            (string Launcher, string Greeting, string Card) t = ConnectorsService.WidgetTexts(info, L);
            string aHot = style.Accent;
            // When the accent equals the accent of a default-constructed style, a fixed second
            // color gives the gradients two tones; any other accent is used for both ends, giving
            // a flat fill.
            string aCool = style.Accent.Equals(new WidgetStyle("right", "light", "#5b57e0", true, "pill").Accent, System.StringComparison.OrdinalIgnoreCase) ? "#574FE0" : style.Accent;

            if (open)
            {
                // Palette slots used here: 0 card text, 1 panel fill, 2 compose pill, 3 border, 4
                // placeholder text, 5 message bubble, so each palette needs at least six entries.
                string[] pl = style.Theme == "dark" ? SiteDark : SitePalette;
                Box cardBox = PanelKit.VBox();
                cardBox.SetSizeRequest(330, 330);
                Box d = PanelKit.VBox();
                d.SetHexpand(true);
                Label n = Label.New("");
                // An empty name falls back to TELRONEX.
                n.SetMarkup("<b>" + P("#ffffff", string.IsNullOrEmpty(info.Name) ? "TELRONEX" : info.Name) + "</b>");
                n.SetXalign(0f);
                Label sub = Label.New("");
                sub.SetMarkup("<small>" + P("#ffffff", t.Greeting) + "</small>");
                sub.SetXalign(0f);
                sub.SetEllipsize(EllipsizeMode.End);
                d.Append(n);
                d.Append(sub);
                Button x = Button.New();
                Label xl = Label.New("");
                xl.SetMarkup(P("#ffffff", "✕"));
                x.SetChild(xl);
                x.AddCssClass("ory-cmb-back");
                x.SetTooltipText(T("x_cancel"));
                x.OnClicked += (_, _) => { open = false; Apply(); };
                Box head = PanelKit.Row(10, Avatar(36), d, x);
                Ui.Margins(head, 12, 12, 12, 14);
                cardBox.Append(PanelKit.Painted(head, (cr, w, h) => PanelKit.Gradient(cr, aHot, aCool, w, h, 18, true)));
                Label msg = Label.New("");
                msg.SetMarkup(P(pl[0], t.Card));
                msg.SetWrap(true);
                msg.SetMaxWidthChars(30);
                msg.SetXalign(0f);
                Ui.Margins(msg, 9, 12, 9, 12);
                Widget bubble = PanelKit.Painted(msg, (cr, w, h) => PanelKit.Fill(cr, pl[5], 0, 0, w, h, 12));
                bubble.SetHalign(Align.Start);
                Ui.Margins(bubble, 14, 14, 14, 14);
                bubble.SetVexpand(true);
                bubble.SetValign(Align.Start);
                cardBox.Append(bubble);
                Label compose = Label.New("");
                compose.SetMarkup(P(pl[4], T("wv_ask")));
                compose.SetXalign(0f);
                compose.SetHexpand(true);
                Ui.Margins(compose, 8, 12, 8, 12);
                // Using h/2 as the corner radius turns the ends into full semicircles.
                Widget pill = PanelKit.Painted(compose, (cr, w, h) => PanelKit.Fill(cr, pl[2], 0, 0, w, h, h / 2));
                pill.SetHexpand(true);
                DrawingArea dot = DrawingArea.New();
                dot.SetContentWidth(34);
                dot.SetContentHeight(34);
                dot.SetDrawFunc((_, cr, w, h) => PanelKit.Fill(cr, aHot, 0, 0, w, h, h / 2));
                Box input = PanelKit.Row(8, pill, dot);
                Ui.Margins(input, 10, 12, 12, 12);
                cardBox.Append(input);
                // Filling pl[3] and then an inset pl[1] shape 1 pixel smaller, with radius 17
                // against 18, leaves a thin border.
                Widget cardPanel = PanelKit.Painted(cardBox, (cr, w, h) =>
                {
                    PanelKit.Fill(cr, pl[3], 0, 0, w, h, 18);
                    PanelKit.Fill(cr, pl[1], 1, 1, w - 2, h - 2, 17);
                });
                cardPanel.SetHalign(left ? Align.Start : Align.End);
                corner.Append(cardPanel);
            }

            Button launcher = Button.New();
            launcher.AddCssClass("ory-cmb-back");
            launcher.SetTooltipText(t.Launcher);
            // Only "bubble" gets the round avatar button; any other launcher value gets the
            // gradient pill with text.
            if (style.Launcher == "bubble")
            {
                Widget face = Avatar(52);
                Ui.Margins(face, 2, 2, 2, 2);
                launcher.SetChild(PanelKit.Painted(face, (cr, w, h) => PanelKit.Fill(cr, "#7C78FF", 0, 0, w, h, h / 2)));
            }
            else
            {
                Label label = Label.New("");
                // Pango letter_spacing is in 1/1024 point, so 2048 adds 2pt between letters.
                label.SetMarkup("<b>" + P("#ffffff", t.Launcher.ToUpper(System.Globalization.CultureInfo.CurrentCulture), " letter_spacing=\"2048\" size=\"8pt\"") + "</b>");
                Box pill = PanelKit.Row(10, Avatar(40), label);
                Ui.Margins(pill, 7, 20, 7, 7);
                launcher.SetChild(PanelKit.Painted(pill, (cr, w, h) => PanelKit.Gradient(cr, aHot, aCool, w, h, h / 2, false)));
            }
            launcher.SetHalign(left ? Align.Start : Align.End);
            launcher.OnClicked += (_, _) => { open = !open; Apply(); };
            corner.Append(launcher);
        }

        /// <summary>
        /// Fetches the widget info, applies it at once so the texts show, then loads the avatar and
        /// applies again when the texture arrives.
        /// </summary>
        internal async System.Threading.Tasks.Task LoadUserDataAsync()
        {
            try
            {
                info = await page._svc.WidgetInfoAsync(token, L);
                // An empty avatar uses the default image, a value starting with http is used as it
                // is, and anything else is treated as a site-relative path and prefixed with the
                // host.
                string avatarUrl = string.IsNullOrEmpty(info.Avatar)
                    ? "https://app.example/static/default_avatar.png"
                    : info.Avatar.StartsWith("http", System.StringComparison.OrdinalIgnoreCase) ? info.Avatar : "https://app.example" + info.Avatar;
                Apply();
                await Ui.LoadAsync(new System.Uri(avatarUrl), (Gdk.Texture tex) => { photo = tex; Apply(); });
            }
            catch (ApiException e)
            {
                // On failure info keeps its previous value and the preview is left unchanged.
                System.Console.Error.WriteLine("widget info: " + e.Message);
            }
        }

        internal void SetStyle(WidgetStyle s)
        {
            style = s;
            Apply();
        }
    }


    private sealed partial class LoginForm
    {
        public Gtk.Label msg;
        public System.Func<string> email;
        public System.Func<string> pass;
        public Button go;
        public ConnectorsPage page;
        public string slug;

        /// <summary>
        /// Both state classes are removed before one is added, so repeated calls never leave the
        /// label styled as saved and as an error at the same time.
        /// </summary>
        internal void Say(string text, bool ok)
        {
            msg.SetText(text);
            msg.RemoveCssClass("ory-cmb-danger");
            msg.RemoveCssClass("ory-cmb-saved");
            msg.AddCssClass(ok ? "ory-cmb-saved" : "ory-cmb-danger");
            msg.SetVisible(true);
        }
    }
}
