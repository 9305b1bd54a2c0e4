/*
 * Event handlers and helpers for the connector detail views of ConnectorsPage, each small class
 * holding the widgets and values its handlers need. Button, switch and check handlers call the
 * page's _svc or an OpenAgentsService and report results through Toast, a message label or
 * standard error. After a change, several handlers reset _catalog and call ShowDetailAsync to
 * rebuild the detail. alx polls a status call until a deadline passes or a connection appears.
 * WidgetPreview rebuilds a launcher button, plus a chat panel when open, each time its style,
 * info, photo or open state changes.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Desk.Views;

internal sealed partial class ConnectorsPage : IPanelPage, IEmbeddable
{
    private sealed partial class alx
    {
        /// <summary>
        /// One polling step, meant to be called repeatedly. Polling stops once until has passed or
        /// the shown slug is no longer "whatsapp", so it ends even if the user leaves the page.
        /// </summary>
        internal async Task TickAsync()
        {
            if (DateTime.UtcNow > this.until || this.hum.huh._slug != "whatsapp")
            {
                this.hum.huh.StopLive();
                return;
            }
            // A null Status is not treated as final; the next tick asks again.
            var status = (await this.hum.huh._svc.MetaEsAsync(this.ct)).Status;
            if (status != null && status.Connected)
            {
                // Stopping before Toast and reload means a later tick cannot report the same
                // connection twice.
                this.hum.huh.StopLive();
                this.hum.huh.Toast(ConnectorsPage.T("wa_meta_ok"));
                this.hum.reload();
            }
        }
    }

    private sealed class CoexLink
    {
        internal void OnOpenClicked(Button a, EventArgs b)
        {
            // Opens the URL first, then calls huk on the owner.
            this.owner.huh.Browse(this.coexUrl);
            this.owner.huk();
        }

        public ConnectorsPage.alw owner;

        public string coexUrl;
    }

    private sealed class NotifSection
    {
        /// <summary>
        /// True when the settings in st list at least one event for this slug and channel. Zero
        /// events counts as none.
        /// </summary>
        internal bool HasEvents(string ch)
        {
            return this.st.Events(this.slug, ch).Count > 0;
        }

        public global::Telronex.Core.Connectors.ConnNotif st;

        public string slug;

        public ConnectorsPage page;

        public Box sec;

        public Box cards;
    }

    private sealed class NotifChannel
    {
        /// <summary>
        /// The channel switch passes null where NotifEvent passes its own event name. PutNotifAsync
        /// is not awaited. Returning false lets GTK apply the new switch state itself.
        /// </summary>
        internal bool OnStateSet(Switch sender, Switch.StateSetSignalArgs e)
        {
            this.section.page.PutNotifAsync(this.section.slug, this.section.sec, this.section.cards, this.channel, null, e.State);
            return false;
        }

        public ConnectorsPage.NotifSection section;

        public string channel;
    }

    private sealed class NotifEvent
    {
        internal void OnToggled(CheckButton a, EventArgs b)
        {
            // Sends the check button's state as read at the moment of the toggle. The call is not
            // awaited, so quick toggles can overlap.
            this.owner.section.page.PutNotifAsync(this.owner.section.slug, this.owner.section.sec, this.owner.section.cards, this.owner.channel, this.e2, this.cb.GetActive());
        }

        public string e2;

        public CheckButton cb;

        public ConnectorsPage.NotifChannel owner;
    }

    private sealed class CodeMessage
    {
        internal void ShowError(string key)
        {
            // Keys are looked up under the "conn." prefix, which is added only when missing. For
            // example, "bad_code" becomes "conn.bad_code", while "conn.bad_code" stays unchanged.
            this.msg.SetText(Strings.Get(ConnectorsPage.L, key.StartsWith("conn.", StringComparison.Ordinal) ? key : "conn." + key));
            this.msg.SetVisible(true);
        }

        internal void OnChatClicked(Button a, EventArgs b)
        {
            this.page._openPage("chat", null);
        }

        public Label msg;

        public ConnectorsPage page;
    }

    private sealed class CodeDeactivate
    {
        /// <summary>
        /// Runs only after the user confirms. The button stays disabled afterwards, because the
        /// detail view is rebuilt whether or not the call fails.
        /// </summary>
        internal async void OnOffClicked(Button a, EventArgs b)
        {
            if (!await this.owner.page.AskAsync(ConnectorsPage.T("oc_deactivate_confirm"), ConnectorsPage.T("oc_deactivate")))
            {
                return;
            }
            this.off.SetSensitive(false);
            try
            {
                await this.owner.page._svc.CodeDisconnectAsync(default(CancellationToken));
            }
            catch (ApiException ex)
            {
                // An ApiException is only logged; any other exception escapes this async void
                // handler.
                Console.Error.WriteLine("code off: " + ex.Message);
            }
            // _catalog is reset after the server change and before the "telronex_code" detail is
            // shown again.
            this.owner.page._catalog = null;
            this.owner.page.ShowDetailAsync("telronex_code", false);
        }

        public Button off;

        public ConnectorsPage.CodeMessage owner;
    }

    private sealed class CodeActivate
    {
        /// <summary>
        /// The button is re-enabled only on failure; on success the rebuilt detail replaces it.
        /// </summary>
        internal async void OnActivateClicked(Button a, EventArgs b)
        {
            this.act.SetSensitive(false);
            try
            {
                await this.owner.page._svc.CodeActivateAsync(default(CancellationToken));
                this.owner.page._catalog = null;
                this.owner.page.ShowDetailAsync("telronex_code", false);
                return;
            }
            catch (ApiException ex)
            {
                // CodeError maps the exception to a key, and ShowError then adds the "conn."
                // prefix if needed.
                this.owner.ShowError(Telronex.Core.Connectors.ConnectorsService.CodeError(ex));
            }
            this.act.SetSensitive(true);
        }

        public Button act;

        public ConnectorsPage.CodeMessage owner;
    }

    private sealed class WidgetPreview
    {
        /// <summary>
        /// Each call makes a new image of the given size and sets photo on it once the photo has
        /// loaded. Render needs fresh widgets because it clears corner first.
        /// </summary>
        internal Gtk.Widget Avatar(int size)
        {
            Image image = Ui.Avatar(size);
            if (this.photo != null)
            {
                image.SetFromPaintable(this.photo);
            }
            return image;
        }

        internal void Render()
        {
            // Clearing first lets Render run any number of times without stacking widgets.
            PanelKit.Clear(this.corner);
            // When Position is "left", the card and launcher align to Start. Any other value,
            // including null, aligns them to End.
            bool right = this.style.Position == "left";
            this.corner.SetHalign(right ? Align.Start : Align.End);
            var t = Telronex.Core.Connectors.ConnectorsService.WidgetTexts(this.info, ConnectorsPage.L);
            string title = t.Item1;
            string body = t.Item2;
            string help = t.Item3;
            string accent = this.style.Accent;
            var store = new Telronex.Core.Connectors.WidgetStyle("right", "light", "#5b57e0", true, "pill");
            // If the accent equals the default style's accent, ignoring case, the gradient's
            // second stop is a fixed color. Otherwise both stops use the accent, giving a flat
            // fill.
            string accent2 = this.style.Accent.Equals(store.Accent, System.StringComparison.OrdinalIgnoreCase) ? "#574FE0" : accent;
            if (this.open)
            {
                // Only the theme "dark" selects SiteDark; every other value uses SitePalette.
                // Indexes 0 to 5 of the chosen palette are read below.
                var p = this.style.Theme == "dark" ? ConnectorsPage.SiteDark : ConnectorsPage.SitePalette;
                var panel = PanelKit.VBox();
                panel.SetSizeRequest(330, 330);
                var titles = PanelKit.VBox();
                titles.SetHexpand(true);
                var h = Gtk.Label.New("");
                // An empty or null info.Name falls back to the fixed brand title.
                h.SetMarkup("<b>" + ConnectorsPage.cgv("#ffffff", string.IsNullOrEmpty(this.info.Name) ? "TELRONEX" : this.info.Name) + "</b>");
                h.SetXalign(0);
                var sb = Gtk.Label.New("");
                sb.SetMarkup("<small>" + ConnectorsPage.cgv("#ffffff", body) + "</small>");
                sb.SetXalign(0);
                sb.SetEllipsize(Pango.EllipsizeMode.End);
                titles.Append(h);
                titles.Append(sb);
                var xb = Gtk.Button.New();
                var xl = Gtk.Label.New("");
                xl.SetMarkup(ConnectorsPage.cgv("#ffffff", "✕"));
                xb.SetChild(xl);
                xb.AddCssClass("ory-cmb-back");
                xb.SetTooltipText(ConnectorsPage.T("x_cancel"));
                // The close button sets open to false and rebuilds, so only the launcher remains.
                xb.OnClicked += (_, _) => { this.open = false; this.Render(); };
                var head = PanelKit.Row(10, this.Avatar(36), titles, xb);
                Ui.Margins(head, 12, 12, 12, 14);
                panel.Append(PanelKit.Painted(head, (cr, w, h2) => PanelKit.Gradient(cr, accent, accent2, w, h2, 18, true)));
                var bl = Gtk.Label.New("");
                bl.SetMarkup(ConnectorsPage.cgv(p[0], help));
                bl.SetWrap(true);
                bl.SetMaxWidthChars(30);
                bl.SetXalign(0);
                Ui.Margins(bl, 9, 12, 9, 12);
                var bubble = PanelKit.Painted(bl, (cr, w, h2) => PanelKit.Fill(cr, p[5], 0, 0, w, h2, 12));
                bubble.SetHalign(Align.Start);
                Ui.Margins(bubble, 14, 14, 14, 14);
                bubble.SetVexpand(true);
                bubble.SetValign(Align.Start);
                panel.Append(bubble);
                var cl = Gtk.Label.New("");
                cl.SetMarkup(ConnectorsPage.cgv(p[4], ConnectorsPage.T("wv_ask")));
                cl.SetXalign(0);
                cl.SetHexpand(true);
                Ui.Margins(cl, 8, 12, 8, 12);
                // A corner radius of half the height gives pill ends; at a height of 34 the radius
                // is 17.
                var comp = PanelKit.Painted(cl, (cr, w, h2) => PanelKit.Fill(cr, p[2], 0, 0, w, h2, h2 / 2));
                comp.SetHexpand(true);
                var send = Gtk.DrawingArea.New();
                send.SetContentWidth(34);
                send.SetContentHeight(34);
                send.SetDrawFunc((_, cr, w, h2) => PanelKit.Fill(cr, accent, 0, 0, w, h2, h2 / 2));
                var input = PanelKit.Row(8, comp, send);
                Ui.Margins(input, 10, 12, 12, 12);
                panel.Append(input);
                // The fill in p[3] is followed by a fill in p[1] inset by one pixel, leaving a
                // one-pixel p[3] border. At a width of 330 the inner fill is 328 wide.
                var card = PanelKit.Painted(panel, (cr, w, h2) =>
                {
                    PanelKit.Fill(cr, p[3], 0, 0, w, h2, 18);
                    PanelKit.Fill(cr, p[1], 1, 1, w - 2, h2 - 2, 17);
                });
                card.SetHalign(right ? Align.Start : Align.End);
                // The panel is appended before the launcher button, so it comes first in corner.
                this.corner.Append(card);
            }
            var b = Gtk.Button.New();
            b.AddCssClass("ory-cmb-back");
            b.SetTooltipText(title);
            // "bubble" draws the avatar on a round fill. Any other Launcher value draws an
            // avatar-and-title chip on the accent gradient.
            if (this.style.Launcher == "bubble")
            {
                var av = this.Avatar(52);
                Ui.Margins(av, 2, 2, 2, 2);
                b.SetChild(PanelKit.Painted(av, (cr, w, h) => PanelKit.Fill(cr, "#7C78FF", 0, 0, w, h, h / 2)));
            }
            else
            {
                var label = Gtk.Label.New("");
                // The title is upper-cased with the current culture, and markup attributes are
                // passed as the third cgv argument.
                label.SetMarkup("<b>" + ConnectorsPage.cgv("#ffffff", title.ToUpper(System.Globalization.CultureInfo.CurrentCulture), " letter_spacing=\"2048\" size=\"8pt\"") + "</b>");
                var chip = PanelKit.Row(10, this.Avatar(40), label);
                Ui.Margins(chip, 7, 20, 7, 7);
                b.SetChild(PanelKit.Painted(chip, (cr, w, h) => PanelKit.Gradient(cr, accent, accent2, w, h, h / 2, false)));
            }
            b.SetHalign(right ? Align.Start : Align.End);
            // Each click flips open and rebuilds the whole corner.
            b.OnClicked += (_, _) => { this.open = !this.open; this.Render(); };
            this.corner.Append(b);
        }

        internal async global::System.Threading.Tasks.Task LoadInfoAsync()
        {
            try
            {
                global::Telronex.Core.Connectors.ConnectorsService.WidgetInfo widgetInfo = await this.page._svc.WidgetInfoAsync(this.token, ConnectorsPage.L, default(CancellationToken));
                this.info = widgetInfo;
                // An empty Avatar uses a default image address. A value starting with "http" (any
                // case) is used as is. Otherwise, as with "/static/a.png", the path is appended to
                // the site base.
                string text = string.IsNullOrEmpty(this.info.Avatar) ? "https://app.telronex.example/static/telronex_avatar.png" : (this.info.Avatar.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? this.info.Avatar : "https://app.telronex.example" + this.info.Avatar);
                // Renders once with the new info before the photo arrives, then again in the
                // callback when the texture is ready.
                this.Render();
                await Ui.LoadAsync(new Uri(text), delegate (Gdk.Texture tex)
                {
                    this.photo = tex;
                    this.Render();
                });
            }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("widget info: " + ex.Message);
            }
        }

        internal void SetStyle(Telronex.Core.Connectors.WidgetStyle s)
        {
            this.style = s;
            this.Render();
        }

        public Gdk.Texture? photo;

        public Box corner;

        public Telronex.Core.Connectors.WidgetStyle style;

        public Telronex.Core.Connectors.ConnectorsService.WidgetInfo info;

        public bool open;

        public ConnectorsPage page;

        public string token;
    }

    private sealed class ImapForm
    {
        internal async void OnConnectClicked(Button a, EventArgs b)
        {
            // email and pass are read at click time, so empty fields are caught before the button
            // is disabled.
            if (this.email().Length == 0 || this.pass().Length == 0)
            {
                this.Show(ConnectorsPage.T("x_imap_need"), false);
                return;
            }
            this.go.SetSensitive(false);
            try
            {
                Telronex.Core.Connectors.ConnectOut connectOut = await this.page._svc.ImapConnectAsync(this.slug, this.email(), this.pass(), default(CancellationToken));
                // "{e}" is replaced by the email the server returned, or by the typed one when
                // that is null.
                this.Show(ConnectorsPage.T("x_imap_ok").Replace("{e}", connectOut.Email ?? this.email()), true);
                this.page._catalog = null;
                // The success message stays visible for 900 ms before ShowDetailAsync rebuilds the
                // detail.
                await Task.Delay(900);
                this.page.ShowDetailAsync(this.slug, false);
                return;
            }
            catch (ApiException ex)
            {
                // The server's Detail text is preferred over the generic failure text. The button
                // is then re-enabled below.
                this.Show(ex.Detail ?? ConnectorsPage.T("x_imap_fail"), false);
            }
            this.go.SetSensitive(true);
        }

        internal void Show(string text, bool ok)
        {
            this.msg.SetText(text);
            // Both state classes are removed first, so exactly one of them is left after each
            // call.
            this.msg.RemoveCssClass("ory-cmb-danger");
            this.msg.RemoveCssClass("ory-cmb-saved");
            this.msg.AddCssClass(ok ? "ory-cmb-saved" : "ory-cmb-danger");
            this.msg.SetVisible(true);
        }

        public Label msg;

        public Func<string> email;

        public Func<string> pass;

        public Button go;

        public ConnectorsPage page;

        public string slug;
    }

    private sealed partial class amt
    {
        internal bool IsSibling(Telronex.Core.Connectors.CatalogItem c)
        {
            return c.Slug == this.sib;
        }

        internal async void OnDisconnectClicked(Button a, EventArgs b)
        {
            if (!await this.page.AskAsync(ConnectorsPage.T("oa_disc_q"), ConnectorsPage.T("oa_disconnect")))
            {
                return;
            }
            try
            {
                // Disconnects d.Slug. On success it shows a toast and rebuilds that detail; on
                // failure it only shows a toast.
                await this.oa.DisconnectAsync(this.d.Slug, default(CancellationToken));
                this.page.Toast(ConnectorsPage.T("oa_disc_ok"));
                this.page.ShowDetailAsync(this.d.Slug, false);
            }
            catch (ApiException ex)
            {
                this.page.Toast(ex.Detail ?? ConnectorsPage.T("oa_failed"));
            }
        }

        internal void OnContactsClicked(Button a, EventArgs b)
        {
            this.page._openPage("brain", "/brain#contacts");
        }

        internal async void OnConnectClicked(Button a, EventArgs b)
        {
            // Missing returns a text key for the first absent value, or null when url, secret and
            // agent id are all given.
            string missing = Telronex.Core.Connectors.OpenAgentsService.Missing(this.url1(), this.secret(), this.agentId());
            if (missing != null)
            {
                this.page.Toast(ConnectorsPage.T(missing));
                return;
            }
            this.connect.SetSensitive(false);
            try
            {
                // On success the button stays disabled while the "openclaw" detail is rebuilt; it
                // is re-enabled only after an ApiException.
                await this.oa.OpenClawConnectAsync(this.url1(), this.secret(), this.agentId(), this.own(), default(CancellationToken));
                this.page.Toast(ConnectorsPage.T("oc_ok"));
                this.page.ShowDetailAsync("openclaw", false);
            }
            catch (ApiException ex)
            {
                this.page.Toast(ex.Detail ?? ConnectorsPage.T("oa_failed"));
                this.connect.SetSensitive(true);
            }
        }

        public string sib;

        public ConnectorsPage page;

        public Telronex.Core.Connectors.OpenAgentsService oa;

        public Telronex.Core.Connectors.ConnectorDetail d;

        public Func<string> url1;

        public Func<string> secret;

        public Func<string> agentId;

        public Button connect;

        public Func<string> own;
    }
}
