/*
 * Builds the GTK widgets for the connector detail page: per-channel notification cards, the code
 * channel card, a live preview of the site widget, the OAuth connection area with its IMAP
 * alternative, and the virtual-key box. Each user action calls `_svc`, reports the outcome with
 * `Toast` or an inline label, and repaints. After a state change it clears `_catalog` and calls
 * `ShowDetailAsync`, so the page is rebuilt from the server's answer. `_slug` is the slug
 * currently on screen; the OAuth poll reads it to decide whether a finished login should repaint.
 */
using System.Diagnostics;
using System.Globalization;
using Telronex.Core.Api;
using Telronex.Core.Auth;
using Telronex.Core.Billing;
using Telronex.Core.Connectors;
using Telronex.Core.I18n;

namespace Telronex.Desk.Views;

/// Canais — catálogo de integrações.
internal sealed partial class ConnectorsPage : IPanelPage
{
    private void DrawNotif(string slug, Gtk.Box sec, Gtk.Box cards, ConnNotif st)
    {
        // The cards are rebuilt from scratch each time. `PutNotifAsync` calls this again with the
        // server's reply, so old cards must be removed first or they would pile up.
        PanelKit.Clear(cards);
        // Only channels with at least one event for this slug get a card. If none have events, the
        // whole section is hidden.
        var shown = ConnectorsService.NotifChannels
            .Where(ch => st.Events(slug, ch).Count > 0).ToList();
        sec.SetVisible(shown.Count > 0);
        foreach (var chan in shown)
        {
            var c = st.Channel(chan);
            var box = PanelKit.VBox(8);
            box.AddCssClass("ory-cmb-box");
            // Picks the header icon and its style per channel; any channel other than email and
            // push falls to the last arm.
            var (ico, style) = chan switch
            {
                "email" => ("\uF0E0", "regular"),
                "push" => ("\uF3CF", "solid"),
                _ => ("\uF7CD", "solid"),
            };

            var title = Ui.Label(Strings.Get(L, "acct.nt." + chan), "ory-cmb-row-title");
            title.SetHexpand(true);
            var chan2 = chan;
            // The switch shows the server's `On` state for this channel, with the title text as
            // its label.
            var toggle = PanelKit.Switch(c.On, title.GetText(), null);
            // Returning false leaves GTK's default handler free to move the switch at once. The
            // server call runs without being awaited, and its reply (or the reload on error)
            // redraws the cards with the real state.
            toggle.OnStateSet += (s, e) => { _ = PutNotifAsync(slug, sec, cards, chan2, null, e.State); return false; };
            box.Append(PanelKit.Row(10, PanelKit.Icon(ico, 13, "ory-cmb-accent", style), title, toggle));

            // A muted line saying where notifications go. The email address falls back to "-". The
            // push count fills `{n}` with invariant digits, or the zero-device text is used when
            // the count is 0.
            var info = chan switch
            {
                "email" => Strings.Get(L, "acct.nt.to_email").Replace("{e}", st.Email ?? "-"),
                "push" => Strings.Get(L, "acct.nt.to_push") + " " + (st.PushDevices > 0
                    ? Strings.Get(L, "acct.nt.dev_n").Replace("{n}", st.PushDevices.ToString(CultureInfo.InvariantCulture))
                    : Strings.Get(L, "acct.nt.dev_0")),
                _ => Strings.Get(L, "acct.nt.to_sms"),
            };
            box.Append(PanelKit.Muted(info));

            foreach (var ev in st.Events(slug, chan))
            {
                // One checkbox per event the channel offers for this slug; its label comes from
                // `ConnectorsService.NotifLabel`.
                var check = Gtk.CheckButton.NewWithLabel(ConnectorsService.NotifLabel(st, chan, ev, L));
                // An event missing from the map, or a null map, shows as unchecked.
                check.SetActive(c.Events?.GetValueOrDefault(ev, false) ?? false);
                // Event boxes can only be changed while the channel itself is on.
                check.SetSensitive(c.On);
                var ev2 = ev;
                // Toggling sends the new value for this one event, with the channel captured for
                // this card.
                check.OnToggled += (_, _) =>
                    _ = PutNotifAsync(slug, sec, cards, chan2, ev2, check.GetActive());
                box.Append(check);
            }
            // For sms, the "not ready" warning wins. The missing-phone warning only shows when sms
            // is ready, the channel is on and no phone is stored.
            if (chan == "sms" && !st.SmsReady)
                box.Append(Ui.Label(Strings.Get(L, "acct.nt.sms_off"), "ory-cmb-warntext", true));
            else if (chan == "sms" && c.On == true && string.IsNullOrEmpty(st.SmsPhone))
                box.Append(Ui.Label(Strings.Get(L, "acct.nt.sms_need"), "ory-cmb-warntext", true));

            cards.Append(box);
        }
    }

    /// Troca os estados no servidor e repinta com a resposta.
    private async Task PutNotifAsync(string slug, Gtk.Box sec, Gtk.Box cards,
        string channel, string? ev, bool on)
    {
        try
        {
            // The server returns the full notification state after the change, and that state is
            // what gets drawn.
            var st = await _svc.SetNotifAsync(channel, ev, on);
            // The repaint runs from the GLib idle queue so the widgets are changed on the main
            // loop. Returning false runs it once.
            GLib.Functions.IdleAdd(0, () => { DrawNotif(slug, sec, cards, st); return false; });
            Toast(Strings.Get(L, "acct.nt.saved"));
        }
        catch (ApiException e)
        {
            // Known error details map to their own messages, for example "bad_phone" to
            // "acct.nt.bad_phone"; any other detail, including null, gives the generic error.
            Toast(Strings.Get(L, e.Detail switch
            {
                "bad_phone" => "acct.nt.bad_phone",
                "need_consent" => "acct.nc.need",
                _ => "acct.nt.err",
            }));
            // The reload is not awaited. It redraws from the server so a switch or box that moved
            // locally goes back to its stored value.
            NotifLoadAsync(slug, sec, cards); // o toggle reverte ao estado real
        }
    }

    // ---------- Código Telronex — o canal app↔cliente ----------

    /// O cartão do canal `code`: activar ou desactivar o canal; desactivar pede confirmação.
    /// O estado do servidor e as regras do canal são lidos do servidor ao montar.
    private Gtk.Box CodeSection(ConnectorDetail d)
    {
        // Every branch below depends on this one flag: when connected it offers chat and
        // deactivation, otherwise activation.
        bool on = d.Connected;

        // Coluna da esquerda: o estado do canal, o servidor ligado, o aviso e as acções.
        var left = PanelKit.VBox(12);
        // Shows the on or off status, with text that matches the flag.
        left.Append(PanelKit.Status(on, T(on ? "oc_card_on" : "oc_card_off")));
        // O servidor ligado (`user@host`); só aparece quando o servidor o devolve.
        var server = PanelKit.Muted("");
        server.SetVisible(false);
        left.Append(server);
        left.Append(PanelKit.Muted(T(on ? "oc_active_hint" : "oc_consent")));
        // A shared error label for activation, deactivation and status blockers. It stays hidden
        // until one of them writes to it.
        var msg = Ui.Label("", "ory-cmb-danger", true);
        msg.AddCssClass("ory-cmb-alert");
        msg.AddCssClass("bad");
        msg.SetVisible(false);
        var actions = PanelKit.Row(10);
        if (on)
        {
            // Opens the chat page through the `_openPage` callback.
            var go = PanelKit.Primary(T("oc_go_chat"), "\uF086", "regular");
            go.OnClicked += (_, _) => _openPage("chat", null);
            actions.Append(go);
            var off = PanelKit.Secondary(T("oc_deactivate"), "\uF011");
            off.OnClicked += async (_, _) =>
            {
                // Nothing is sent unless the user confirms.
                if (!await AskAsync(T("oc_toggle_confirm"), T("x_disconnect"))) return;
                try
                {
                    // On success the cached `_catalog` is dropped before the page reloads, so the
                    // changed state is not read from an older copy.
                    await _svc.DeactivateCodeAsync();
                    Toast(T("oc_toggled_off"));
                    _catalog = null;
                    _ = ShowDetailAsync(_slug!); // a repintar esta página, com o estado «desligado»
                }
                catch (ApiException e) { msg.SetText(e.Detail ?? T("oc_fail")); msg.SetVisible(true); }
            };
            actions.Append(off);
        }
        else
        {
            var act = PanelKit.Primary(T("oc_activate"), "\uF011", "solid");
            act.OnClicked += async (_, _) =>
            {
                // The button is disabled during the request so repeated clicks don't send repeated
                // activations. It is enabled again whether the call worked or failed.
                act.SetSensitive(false);
                try { await _svc.ActivateCodeAsync(); Toast(T("oc_toggled_on")); _ = ShowDetailAsync(_slug!); }
                catch (ApiException e) { msg.SetText(e.Detail ?? T("oc_fail")); msg.SetVisible(true); }
                act.SetSensitive(true);
            };
            actions.Append(act);
        }
        left.Append(actions);
        left.Append(msg);
        // Runs in the background while the card is already on screen. The callback turns a message
        // key into visible text in `msg`.
        _ = CodeStatusAsync(server, code => { msg.SetText(T(code)); msg.SetVisible(true); });

        // "Como funciona" fica à direita.
        var how = PanelKit.Box("\uF059", T("oc_how_title"),
            PanelKit.Steps(Enumerable.Range(1, 4).Select(i => T("oc_how_" + i)), null, null),
            "ory-cmb-accent");
        return PanelKit.Section("\uF0C1", T("integ_detail_connection"),
            PanelKit.Columns(left, how), "solid");
    }

    /// O estado do canal de código: o servidor ligado e as regras que impedem a activação.
    private async Task CodeStatusAsync(Gtk.Label server, Action<string> say)
    {
        CodeStatus st;
        // If the status can't be read, the error is written to stderr and the card stays as built,
        // with no server line and no warning.
        try { st = await _svc.CodeStatusAsync(); }
        catch (ApiException e) { Console.Error.WriteLine("code status: " + e.Message); return; }

        // The server line appears only when a host came back, as `user@host`.
        if (!string.IsNullOrEmpty(st.Host))
        {
            server.SetText(T("oc_server_connected").Replace("{x}", st.Username + "@" + st.Host));
            server.SetVisible(true);
        }
        // A block takes precedence. Unavailability is reported only when the reason is "plan"; any
        // other reason shows nothing.
        if (st.Blocked)
            say("oc_blocked");
        else if (!st.Available && st.Reason == "plan")
            say("oc_unavail_plan");
    }


    /// A pré-visualização do widget do site: uma página de exemplo com o widget no canto.
    ///
    /// Devolve (o cartão, a função que aplica um estilo à pré-visualização).
    private (Gtk.Widget Card, Action<WidgetStyle> Apply) WidgetPreview(string token)
    {
        // Starts with empty widget info so the first paint has something to use. `LoadInfoAsync`
        // replaces it when the server answers.
        var info = new ConnectorsService.WidgetInfo(null, null, null, null);
        // The style the preview starts with until the caller applies one through the returned
        // action.
        WidgetStyle style = new("right", "light", "#5b57e0", true, "pill");

        var overlay = Gtk.Overlay.New();
        // Fixed height of 470 with free width, which leaves room for the fake page and the corner.
        overlay.SetSizeRequest(-1, 470);
        overlay.AddCssClass("ory-cmb-preview");

        // A página de exemplo: a barra do site e umas linhas a fazer de conteúdo.
        var site = PanelKit.VBox(0);
        var bar = Ui.Label(T("wv_site"), "ory-cmb-site-bar");
        // The site bar is painted on a white background.
        site.Append(PanelKit.Painted(bar,
            (cr, w, h) => PanelKit.Fill(cr, "#ffffff", 0, 0, w, h)));

        var doc = PanelKit.VBox(12);
        Ui.Margins(doc, 22, 22, 22, 22);
        var note = Gtk.Label.New("");
        note.SetMarkup($"<span foreground=\"#6b7280\">{PanelKit.Esc(T("wv_hint"))}</span>");
        note.SetWrap(true);
        note.SetXalign(0);
        doc.Append(note);
        // Four placeholder content lines, each drawn as a fraction of the available width. For
        // example, at 300 px wide the first line is 0.62 × 300 = 186 px long.
        foreach (var w in new[] { 0.62, 0.84, 0.47, 0.70 })
        {
            var bar2 = Gtk.DrawingArea.New();
            bar2.SetContentHeight(12);
            bar2.SetHexpand(true);
            bar2.SetDrawFunc((_, cr, ww, hh) => PanelKit.Fill(cr, "#e5e7eb", 0, 0, ww * w, hh, 6));
            doc.Append(bar2);
        }
        site.Append(doc);
        site.SetVexpand(true);

        // The whole sample page sits on a light, rounded background as the overlay's base child.
        overlay.SetChild(PanelKit.Painted(site,
            (cr, w, h) => PanelKit.Fill(cr, "#f4f5fb", 0, 0, w, h, 12)));

        // O canto do widget, pregado à página de exemplo.
        var corner = PanelKit.VBox(12);
        // Pins the corner to the bottom, over the sample page.
        corner.SetValign(Gtk.Align.End);
        Ui.Margins(corner, 16, 16, 16, 16);
        overlay.AddOverlay(corner);

        // The greeting over the launcher, in the corner and theme of the style, named as the server says.
        void Repaint()
        {
            // Each repaint clears the corner, so changing the style or loading the info never
            // duplicates the bubble or the launcher.
            PanelKit.Clear(corner);
            var (talk, _, hello) = ConnectorsService.WidgetTexts(info, L);
            // Only "left" moves the widget to the start side; any other position goes to the end.
            var side = style.Position == "left" ? Gtk.Align.Start : Gtk.Align.End;
            var bubble = Ui.Label(hello, style.Theme == "dark" ? "ory-cmb-wv-bubble-dark" : "ory-cmb-wv-bubble", true);
            bubble.SetHalign(side);
            corner.Append(bubble);
            // A "bubble" launcher shows an icon with no text. Any other launcher shows the talk
            // text and no icon.
            var chip = PanelKit.Primary(style.Launcher == "bubble" ? "" : talk, style.Launcher == "bubble" ? "\uF27A" : null);
            chip.SetHalign(side);
            corner.Append(chip);
        }
        Repaint();
        // Not awaited; the preview shows the defaults first and repaints once the info arrives. On
        // failure it keeps the defaults and logs to stderr.
        _ = LoadInfoAsync();
        async Task LoadInfoAsync()
        {
            try { info = await _svc.WidgetInfoAsync(token, L); Repaint(); }
            catch (ApiException e) { Console.Error.WriteLine("widget info: " + e.Message); }
        }

        // The caller gets the overlay and an action. The action swaps the captured `style` and
        // repaints, sharing the same `info` that `LoadInfoAsync` updates.
        return (overlay, s => { style = s; Repaint(); });
    }

    /// <summary>
    /// Only text starting with "conn." is treated as a translation key, for example "conn.x" is
    /// looked up; anything else is shown as is.
    /// </summary>
    private static string Label(string raw) =>
        raw.StartsWith("conn.", StringComparison.Ordinal) ? Strings.Get(L, raw) : raw;

    // ---------- detalhe ----------

    /// O nome de ecrã por canal.
    private static string Kind(string slug) => slug switch
    {
        "google-calendar" => "Google Calendar",
        "google-sheets" => "Google Sheets",
        "google-drive" => "Google Drive",
        "google-docs" => "Google Docs",
        "youtube" => "YouTube",
        "outlook" => "Outlook (Microsoft 365)",
        "outlook-calendar" => T("x_outlook_calendar"),
        "onedrive" => "OneDrive",
        "microsoft-excel" => "Microsoft Excel",
        "microsoft-word" => "Microsoft Word",
        "microsoft-todo" => "Microsoft To Do",
        "microsoft-teams" => "Microsoft Teams",
        "salesforce" => "Salesforce",
        "tesla" => T("x_tesla_cars"),
        "zoom" => "Zoom",
        "dropbox" => "Dropbox",
        _ => "Gmail",
    };

    /// A página do fornecedor com o artigo certo («da Microsoft», «do Google») nas línguas que o pedem.
    private static string PageOf(string provider) => L.Portuguese
        ? (provider is "Microsoft" or "Salesforce" or "Tesla" ? "da " : "do ") + provider
        : provider;

    /// <summary>
    /// Text of the test button for each slug; unlisted slugs get the generic connection-test label.
    /// </summary>
    private static string TestLabel(string slug) => slug switch
    {
        "google-calendar" or "outlook-calendar" => T("x_test_events"),
        "microsoft-excel" or "google-sheets" => T("x_test_sheets"),
        "salesforce" => T("x_test_leads"),
        "tesla" => T("x_test_cars"),
        "onedrive" or "google-drive" => T("x_test_files"),
        "google-docs" or "microsoft-word" => T("x_test_docs"),
        "youtube" => T("x_test_channel"),
        "microsoft-todo" => T("x_test_lists"),
        _ => T("x_test_conn"),
    };

    /// A área de ligação dos canais por OAuth (Microsoft, Google, Dropbox, Zoom, Salesforce, Tesla).
    private Gtk.Box OAuthSection(ConnectorDetail d)
    {
        // The provider name comes from the slug and fills the `{p}` and `{pg}` placeholders in the
        // texts below.
        var provider = ConnectorsService.Provider(d.Slug);
        var body = PanelKit.VBox(14);

        if (!d.Connected)
        {
            // Dropbox has its own text. The two meeting slugs use the meeting intro, and every
            // other slug uses the general intro; both fill `{k}`, `{p}` and `{pg}`.
            var intro = d.Slug switch
            {
                "dropbox" => T("x_oauth_dropbox"),
                "zoom" or "microsoft-teams" => T("x_oauth_meet").Replace("{k}", Kind(d.Slug))
                    .Replace("{p}", provider).Replace("{pg}", PageOf(provider)),
                _ => T("x_oauth_intro").Replace("{k}", Kind(d.Slug))
                    .Replace("{p}", provider).Replace("{pg}", PageOf(provider)),
            };
            body.Append(PanelKit.Box("\uF05A", null, PanelKit.Muted(intro), "ory-cmb-accent"));
            body.Append(PanelKit.Status(false, T("integ_detail_not_connected")));
            // Three providers use brand icons; the rest use solid ones, with a fallback icon for
            // providers not named.
            var brand = provider is "Microsoft" or "Google" or "Dropbox";
            var go = PanelKit.Primary(
                T("x_oauth_btn").Replace("{p}", provider),
                provider == "Microsoft" ? "\uF3CA" : provider == "Google" ? "\uF1A0"
                : provider == "Dropbox" ? "\uF16B" : provider == "Tesla" ? "\uF1B9" : "\uF03D",
                brand ? "brands" : "solid");
            go.SetHalign(Gtk.Align.Start);
            // The same login flow serves both connecting and, further down, reconnecting.
            go.OnClicked += async (_, _) => await StartOAuthAsync(d.Slug, go);
            body.Append(go);
            // Only the two mail slugs offer the IMAP alternative, and only while not connected.
            if (d.Slug is "gmail" or "outlook")
                body.Append(ImapBox(d.Slug));
        }
        else
        {
            // Because of operator precedence, a mail error shows only the error text with a
            // warning dot. Otherwise the connected text shows, followed by " · " and the email
            // when there is one.
            body.Append(PanelKit.Status(true,
                d.EmailError ? T("x_mail_error") : T("integ_detail_connected")
                + (string.IsNullOrEmpty(d.Email) ? "" : " · " + d.Email),
                dotClass: d.EmailError ? "ory-cmb-dot-warn" : null));
            // The last-check time is shown only when `When` returns a value, formatted in the UI
            // culture.
            var when = Telronex.Core.Billing.BillingService.When(d.SiteChecked);
            if (when is { } wt)
                body.Append(PanelKit.Muted(
                    T("integ_detail_last_checked") + ": " + wt.ToString("g", Telronex.Core.Billing.BillingService.Culture(L)),
                    "ory-cmb-muted"));
            // The test output area stays hidden until the first test.
            var result = PanelKit.VBox(4);
            result.AddCssClass("ory-cmb-code");
            result.SetVisible(false);

            var test = PanelKit.Primary(TestLabel(d.Slug), "\uF0C3");
            test.OnClicked += async (_, _) =>
            {
                // While testing, the button is disabled and the result area shows a "testing"
                // line, which is replaced by the outcome.
                test.SetSensitive(false);
                result.SetVisible(true);
                PanelKit.Clear(result);
                result.Append(PanelKit.Muted(T("x_testing")));
                try
                {
                    // `TestLines` turns the test reply into a total for the header line and the
                    // detail lines listed under it.
                    var (total, lines) = ConnectorsService.TestLines(
                        await _svc.TestAsync(d.Slug));
                    PanelKit.Clear(result);
                    result.Append(Ui.Label("✓ " + provider + " OK · " + total, "ory-cmb-saved"));
                    foreach (var line in lines) result.Append(PanelKit.Muted(line, "ory-cmb-text"));
                }
                catch (ApiException e)
                {
                    PanelKit.Clear(result);
                    result.Append(Ui.Label(e.Detail ?? T("x_test_failed"), "ory-cmb-danger", true));
                }
                test.SetSensitive(true);
            };

            var again = PanelKit.Secondary(T("x_reconnect"), "\uF2F1");
            again.OnClicked += async (_, _) => await StartOAuthAsync(d.Slug, again);
            var drop = PanelKit.Danger(T("x_disconnect"), "\uF127");
            drop.OnClicked += async (_, _) => await DisconnectAsync(d.Slug,
                T("x_oauth_disc_q").Replace("{p}", provider));

            // Nos canais IMAP: a palavra-passe de app guardada e as outras contas de e-mail.
            if (d.Slug is "gmail" or "outlook")
            {
                // On mail slugs, the stored app password and the extra accounts are shown above
                // the buttons.
                body.Append(SavedSecretRow(d.Slug, T("saved_app_password")));
                body.Append(MultiAccBox(d.Slug));
            }

            // A wrapping row so the three buttons move to a new line on narrow widths.
            var buttons = Wrap.New();
            buttons.SetChildSpacing(10);
            buttons.SetLineSpacing(10);
            buttons.SetAlign(0);
            buttons.Append(test);
            buttons.Append(again);
            buttons.Append(drop);
            body.Append(buttons);
            body.Append(result);
        }

        // Tesla: a chave virtual que o carro tem de aceitar.
        if (d.Slug == "tesla")
            body.Append(TeslaKeyBox());

        // Only the tesla slug gets a side column; for others `side` stays null and is passed to
        // `Columns` as such.
        Gtk.Box? side = null;
        if (d.Slug == "tesla")
        {
            side = PanelKit.VBox(12);
            side.Append(PanelKit.Box("\uF059", T("integ_ch_howto_title"),
                PanelKit.Steps(new[] { 1, 2, 3 }.Select(i => T($"howto_tesla_{i}")),
                    T("integ_ch_help_center"), ConnectorsService.Help(L, "tesla-connector")),
                "ory-cmb-accent"));
            side.Append(PanelKit.Box("\uF0E7", T("integ_cost_title"),
                PanelKit.Muted(T("integ_tesla_cost_desc")), "ory-cmb-warn"));
        }

        // The section icon repeats the provider mark for two providers and uses a generic link
        // icon otherwise.
        var sectionIcon = provider == "Microsoft" ? "\uF3CA" : provider == "Google" ? "\uF1A0" : "\uF0C1";
        var sectionTitle = T("integ_detail_connection");
        Gtk.Widget left = PanelKit.Columns(body, side);
        var brandIcon = provider is "Microsoft" or "Google";
        return PanelKit.Section(sectionIcon, sectionTitle, left, brandIcon ? "brands" : "solid");
    }

    /// Abre o login do fornecedor no navegador e verifica a cada 3 s, no máximo 10 min,
    /// se a ligação ficou feita.
    private async Task StartOAuthAsync(string slug, Gtk.Button b)
    {
        // The button is disabled only until the login URL is opened and polling starts, not for
        // the whole wait.
        b.SetSensitive(false);
        try
        {
            var url = await _svc.OAuthStartAsync(slug);
            Browse(url);
            Toast(T("x_oauth_browser"));
            // The poll is tied to the live token from `NewLive`. `StopLive` ends it, both on
            // timeout and on success.
            var ct = NewLive();
            // The deadline is set once, so polls every 3000 ms stop after at most about 200 checks
            // in ten minutes.
            var until = DateTime.UtcNow.AddMinutes(10);
            _ = LoopAsync(async () =>
            {
                if (DateTime.UtcNow > until) { StopLive(); return; }
                var now = await _svc.DetailAsync(slug, ct);
                // Repaints only if this slug is still on screen. If the user has moved to another
                // page, polling goes on until the deadline.
                if (now.Connected && _slug == slug)
                {
                    StopLive();
                    // Clears `_catalog` before reloading so the new connection is not hidden by an
                    // older copy.
                    _catalog = null;
                    Toast(T("x_oauth_ok").Replace("{p}", ConnectorsService.Provider(slug)));
                    _ = ShowDetailAsync(slug);
                }
            }, 3000, ct);
        }
        catch (ApiException e)
        {
            // Login-start errors are logged and shown as a toast; the button is enabled again
            // either way.
            await Console.Error.WriteLineAsync("oauth " + slug + ": " + e.Message);
            Toast(e.Detail ?? T("x_oauth_fail"));
        }
        b.SetSensitive(true);
    }

    /// A alternativa por IMAP do Gmail/Outlook: o e-mail e uma palavra-passe de aplicação.
    private Gtk.Box ImapBox(string slug)
    {
        var box = PanelKit.VBox(10);
        box.AddCssClass("ory-cmb-box");
        var head = PanelKit.Row(8, Ui.Label(T("x_imap_title"), "ory-cmb-row-title"));
        // Only gmail gets the recommended pill.
        if (slug == "gmail") head.Append(PanelKit.Pill(T("x_recommended"), "ok"));
        box.Append(head);
        // The help link points to the provider's app-password page, chosen by slug.
        var help = slug == "outlook"
            ? "https://account.live.com/proofs/AppPassword"
            : "https://myaccount.google.com/apppasswords";
        // O texto traz um `<a href>`, por isso passa por `PanelKit.Rich`.
        box.Append(PanelKit.Rich(
            $"{T("integ_imap_help_1")} <a href=\"{help}\">{T("integ_imap_help_link")}</a> "
            + $"{T(slug == "outlook" ? "integ_imap_help_2_ms" : "integ_imap_help_2")}",
            "ory-cmb-muted"));
        // `Field` returns a row and a getter; the getter is called at click time to read the
        // current text.
        var (eRow, email, _) = PanelKit.Field(T("x_imap_email"),
            slug == "outlook" ? "you@outlook.com" : "you@gmail.com");
        var (pRow, pass, _) = PanelKit.Field(T("x_imap_pass"), T("x_imap_pass_ph"), secret: true);
        box.Append(eRow);
        box.Append(pRow);
        var msg = Ui.Label("", "ory-cmb-text", true);
        msg.SetVisible(false);
        var go = PanelKit.Primary(T("integ_imap_connect"), "\uF084");
        go.SetHalign(Gtk.Align.Start);
        go.OnClicked += async (_, _) =>
        {
            var e = email().Trim();
            // Spaces are removed because app passwords are often pasted in groups. For example,
            // "abcd efgh ijkl mnop" becomes 16 characters, while fewer than 6 after removal is
            // rejected before any request is made.
            var p = pass().Replace(" ", "");
            if (p.Length < 6)
            {
                msg.SetText(T("x_imap_pass_short"));
                msg.SetVisible(true);
                return;
            }
            go.SetSensitive(false);
            try
            {
                // A refusal comes back as `ok` false with a message shown inline. Only a thrown
                // `ApiException` uses the detail or the fallback text.
                var (ok, msgErr) = await _svc.ImapConnectAsync(slug, e, p);
                if (ok)
                {
                    Toast(T("connector_config_success"));
                    _catalog = null;
                    // On success the page is rebuilt, and the connected branch replaces this box.
                    _ = ShowDetailAsync(slug);
                }
                else
                {
                    msg.SetText(msgErr);
                    msg.SetVisible(true);
                }
            }
            catch (ApiException ex) { msg.SetText(ex.Detail ?? T("x_imap_fail")); msg.SetVisible(true); }
            go.SetSensitive(true);
        };
        box.Append(go);
        box.Append(msg);
        // O separador «ou» por cima da alternativa IMAP.
        var side = PanelKit.VBox(8);
        var l1 = PanelKit.Line();
        l1.SetHexpand(true);
        l1.SetValign(Gtk.Align.Center);
        var l2 = PanelKit.Line();
        l2.SetHexpand(true);
        l2.SetValign(Gtk.Align.Center);
        side.Append(PanelKit.Row(12, l1, Ui.Label(T("x_or"), "ory-cmb-or"), l2));
        side.Append(box);
        return side;
    }

    /// A chave virtual da Tesla: o QR e o link para a aprovar no carro.
    private Gtk.Box TeslaKeyBox()
    {
        var qr = Gtk.Picture.New();
        qr.SetSizeRequest(112, 112);
        qr.AddCssClass("ory-qr");
        // The QR image is loaded in the background from a path relative to the API base, then set
        // into the picture when it arrives.
        Ui.LoadAsync(new Uri(TelronexApi.BaseUri, "api/integrations/tesla/virtual-key.svg"),
            tex => qr.SetPaintable(tex));

        var text = PanelKit.VBox(10);
        text.SetHexpand(true);
        text.Append(PanelKit.Muted(T("integ_tesla_vkey_text")));
        var open = PanelKit.Secondary(T("integ_tesla_vkey_btn"), "\uF3CD");
        open.SetHalign(Gtk.Align.Start);
        // The approval link is built from `ConnectorsService.WebDomain`.
        open.OnClicked += (_, _) => Browse("https://tesla.com/_ak/" + ConnectorsService.WebDomain);
        text.Append(open);
        text.Append(PanelKit.Muted(T("integ_tesla_vkey_note")));
        qr.SetValign(Gtk.Align.Start);

        return PanelKit.Box("\uF084", T("integ_tesla_vkey_title"),
            PanelKit.Row(16, qr, text), "ory-cmb-accent");
    }

    /// <summary>
    /// Shared disconnect flow: confirm, call the server, toast, then rebuild the page. The toast
    /// text depends on whether the slug is OAuth; the error path logs and shows the detail or a
    /// fallback.
    /// </summary>
    private async Task DisconnectAsync(string slug, string question)
    {
        if (!await AskAsync(question, T("x_disconnect"))) return;
        try
        {
            await _svc.DisconnectAsync(slug);
            Toast(T(ConnectorsService.IsOAuth(slug) ? "x_disconnected" : "integ_config_cleared"));
            _catalog = null;
            _ = ShowDetailAsync(slug);
        }
        catch (ApiException e) { await Console.Error.WriteLineAsync("disconnect " + slug + ": " + e.Message); Toast(e.Detail ?? T("x_disconnect_fail")); }
    }
}
