/*
 * Builds the GTK views for connector detail pages: a phone pairing flow, a Telegram bot
 * connection, a website widget setup with site lookup, snippet and remote install, widget look and
 * visitor-data settings, and a rules section. Section builders return their container at once and
 * start an async loader that fills it once `_svc` answers, so a slow or failing call only affects
 * its own column. Actions that change server state go through `_svc` and then call
 * `ShowDetailAsync` to rebuild the page from fresh data instead of patching widgets in place.
 * `_live` bounds the pairing code refresh loop, and `_page` is the parent for every dialog shown
 * here.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gtk;
using Telronex.Core;
using Telronex.Core.Api;
using Telronex.Core.Connectors;
using Telronex.Core.I18n;

namespace Telronex.Desk.Views;

internal sealed partial class ConnectorsPage : IPanelPage, IEmbeddable
{
    // ---- Pairing flow ----------------------------------------------------

    void PairForm(Box body, Action back)
    {
        // Each stage of pairing (form, waiting, code or failure) replaces the whole contents of
        // `body`. `back` is the caller's way out and is wired to the back link at every stage.
        PanelKit.Clear(body);
        body.Append(Ui.Label("● " + T("wa_disc"), "ory-cmb-danger", false));
        body.Append(PanelKit.Muted(T("wa_pairNum"), "ory-cmb-muted"));
        // Side by side and narrow: a country code that can carry a name
        // (55, 351, 34...) never needs more, and the number takes the slack.
        Entry cc = PanelKit.Entry("", "+" + (L == Lang.Br ? "55" : L == Lang.Es ? "34" : "351"));
        cc.SetMaxWidthChars(6);
        cc.SetWidthChars(6);
        Entry num = PanelKit.Entry("912 345 678");
        num.SetHexpand(true);
        Box grid = PanelKit.Row(8, cc, num);
        // The row asks for 320 px and is aligned to the start, so it keeps that width instead of
        // stretching across the card.
        grid.SetSizeRequest(320, -1);
        grid.SetHalign(Align.Start);
        body.Append(grid);
        Label err = Ui.Label("", "ory-cmb-danger", true);
        body.Append(err);
        Button generate = PanelKit.Primary(T("wa_pairGen"), "\uF084");
        Button back2 = Button.NewWithLabel(T("wa_pairBack"));
        back2.AddCssClass("ory-cmb-linkbtn");
        back2.OnClicked += (_, _) => back();
        body.Append(PanelKit.Row(14, generate, back2));
        generate.OnClicked += async (_, _) =>
        {
            // Only the digits of the country-code field are passed, so "+351" becomes "351"; the
            // number goes in as typed. A null result from `PairNumber` keeps the form on screen
            // with an error line, and no request is sent.
            string? digits = ConnectorsService.PairNumber(num.GetText(), new string(cc.GetText().Where(char.IsDigit).ToArray()));
            if (digits is null) { err.SetText(T("wa_pairNumErr")); return; }
            // The form is swapped for a waiting message before the request, so it cannot be
            // submitted a second time while the request runs.
            PanelKit.Clear(body);
            body.Append(Ui.Label(T("wa_pairGenning"), "ory-cmb-row-title", false));
            body.Append(PanelKit.Muted(T("wa_pairWait"), "ory-cmb-muted"));
            // The bridge takes its time, so give it longer.
            string? code = null;
            try
            {
                // When the token source fires after 35 seconds, the await throws
                // `OperationCanceledException`. The catch below handles it and leaves `code` null,
                // which leads to the failure stage. `using` disposes the source once the await
                // finishes.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(35));
                code = await _svc.PairingCodeAsync(digits, cts.Token);
            }
            catch (Exception e) when (e is ApiException or OperationCanceledException)
            {
                // Only API errors and cancellations are caught. Any other exception leaves this
                // async event handler unhandled.
                Console.Error.WriteLine("wa pair: " + e.Message);
            }
            PanelKit.Clear(body);
            // A null or empty code counts as failure. Retry calls `PairForm` again with the same
            // `body` and `back`, so the number has to be typed in again.
            if (string.IsNullOrEmpty(code))
            {
                body.Append(Ui.Label(T("wa_pairErr"), "ory-cmb-danger", true));
                Button retry = PanelKit.Primary(T("wa_pairGen"));
                retry.OnClicked += (_, _) => PairForm(body, back);
                Button back3 = Button.NewWithLabel(T("wa_pairBack"));
                back3.AddCssClass("ory-cmb-linkbtn");
                back3.OnClicked += (_, _) => back();
                body.Append(PanelKit.Row(14, retry, back3));
                return;
            }
            // On success the steps text, the selectable code and the copy and back buttons replace
            // the waiting message.
            body.Append(PanelKit.Rich(T("wa_pairSteps")));
            Label codeLabel = Ui.Label(code, "ory-cmb-pair-code", false);
            codeLabel.SetHalign(Align.Start);
            codeLabel.SetSelectable(true);
            body.Append(codeLabel);
            Button copy = PanelKit.Primary(T("wa_pairCopy"), "\uF0C5", "regular");
            // Copy reads the label's current text, so a code refreshed by the loop below is what
            // gets copied. Hyphens are removed: "ABCD-EFGH" is copied as "ABCDEFGH" while the
            // label keeps the hyphens.
            copy.OnClicked += (_, _) => { PanelKit.Copy(copy, codeLabel.GetText().Replace("-", "")); Toast(T("wa_pairCopied")); };
            Button back4 = Button.NewWithLabel(T("wa_pairBack"));
            back4.AddCssClass("ory-cmb-linkbtn");
            back4.OnClicked += (_, _) => back();
            body.Append(PanelKit.Row(14, copy, back4));
            // New codes display on their own as the number is used.
            CancellationToken ct = _live?.Token ?? CancellationToken.None;
            // `LoopAsync` is given the fetch, 3000 and the token. A fetch replaces the shown code
            // only when it returns a non-empty string, so a null or empty answer leaves the last
            // code on screen.
            LoopAsync(async () =>
            {
                string? fresh = await _svc.PairingCodeCurrentAsync(ct);
                if (fresh is { Length: > 0 }) codeLabel.SetText(fresh);
            }, 3000, ct);
        };
    }

    // ---- Shared card pieces ----------------------------------------------

    Box TelegramSection()
    {
        // `left` is filled later by `TelegramAsync`. `form` stacks `left` above the extra box from
        // `TgMoreBox`, and the how-to sits beside it in columns.
        Box left = PanelKit.VBox(14);
        Box form = PanelKit.VBox(14);
        form.Append(left);
        form.Append(TgMoreBox());
        Box help = Help("telegram", "integ_ch_howto_title");
        // The task is discarded so the section can be returned at once; the connection state fills
        // `left` when it arrives.
        _ = TelegramAsync(left, help);
        return PanelKit.Section("\uF1E6", T("integ_detail_connection"), PanelKit.Columns(form, help));
    }

    /// <summary>
    /// Produces one of three views in `left`: an error line when the state cannot be read, the
    /// connected view, or the not-connected view with either an upgrade offer or the token form.
    /// </summary>
    async Task TelegramAsync(Box left, Box help)
    {
        TelegramState state;
        try { state = await _svc.TelegramAsync(); }
        catch (ApiException e)
        {
            Console.Error.WriteLine("telegram: " + e.Message);
            left.Append(Ui.Label(T("integ_ch_error"), "ory-cmb-danger", false));
            return;
        }
        // When connected, the how-to is hidden. The status adds the bot name only when there is
        // one, for example "Connected · @mybot"; otherwise it shows just "Connected".
        if (state.Connected)
        {
            help.SetVisible(false);
            left.Append(PanelKit.Status(true, T("integ_detail_connected") +
                (string.IsNullOrEmpty(state.BotUsername) ? "" : " · @" + state.BotUsername)));
            left.Append(SavedSecretRow("telegram", T("integ_ch_tg_token")));
            Button disconnect = PanelKit.Danger(T("integ_ch_disconnect"), "\uF127", "solid");
            disconnect.SetHalign(Align.Start);
            disconnect.OnClicked += async (_, _) =>
            {
                // Nothing happens unless the user confirms. A failed disconnect is only logged,
                // and the detail is rebuilt either way, so the page shows whatever the server
                // reports afterwards.
                if (!await AskAsync(T("wp_confirm_disconnect"), T("integ_ch_disconnect"))) return;
                try { await _svc.TelegramDisconnectAsync(); }
                catch (ApiException e) { Console.Error.WriteLine("telegram disconnect: " + e.Message); }
                ShowDetailAsync("telegram", false);
            };
            left.Append(disconnect);
            return;
        }
        left.Append(PanelKit.Status(false, T("integ_detail_not_connected")));
        // Only an explicit false shows the upgrade offer. A null `Allowed` falls through to the
        // token form like true does.
        if (state.Allowed == false)
        {
            left.Append(Upgrade(T("integ_ch_upgrade")));
            return;
        }
        left.Append(PanelKit.Muted(T(""), "ory-cmb-muted"));
        // `PanelKit.Field` returns the field widget, a function that reads the current text, and a
        // third value that is ignored here.
        var (field, value, _) = PanelKit.Field(T("integ_ch_tg_token"), "123456789:AA...", true);
        left.Append(field);
        Button go = PanelKit.Primary(T("integ_ch_tg_connect"), "\uF2C6", "brands");
        go.SetHalign(Align.Start);
        go.OnClicked += async (_, _) =>
        {
            string token = value();
            // An empty token does nothing. The text is not trimmed, so a token of only spaces is
            // still sent.
            if (token.Length == 0) return;
            // The button stays disabled while the request runs, so repeated clicks send nothing.
            // It is enabled again only on the failure paths; on success the detail is rebuilt.
            go.SetSensitive(false);
            // The backend can answer with the refusal inside a good response.
            try
            {
                ConnectOut outcome = await _svc.TelegramConnectAsync(token);
                // Either flag being true counts as connected. Otherwise the server's own `Detail`
                // text is shown when present, and the generic error when it is not.
                if (outcome.Ok == true || outcome.Connected == true)
                {
                    Toast(T("integ_ch_connected_ok"));
                    ShowDetailAsync("telegram", false);
                    return;
                }
                Toast(outcome.Detail ?? T("integ_ch_error"));
            }
            catch (ApiException e) { Toast(e.Detail ?? T("integ_ch_error")); }
            go.SetSensitive(true);
        };
        left.Append(go);
    }

    /// <summary>
    /// Lays out the widget card: the status and setup (or on/off card) column sits above the
    /// how-to, and `WidgetAsync` fills that column after the section is returned.
    /// </summary>
    Box WidgetSection(ConnectorDetail d)
    {
        Box left = PanelKit.VBox(14);
        Box right = PanelKit.VBox(14);
        Box help = Help("widget", "integ_ch_howto_title");
        if (d.Connected)
        {
            Widget? first = help.GetFirstChild();
            // When the widget is connected, the first how-to piece is dropped, but only if it is
            // not also the last, so at least one piece remains.
            if (first != null && first != help.GetLastChild()) help.Remove(first);
        }
        // The tips go in before the last piece of the how-to.
        Widget details = help.GetLastChild()!;
        help.Remove(details);
        help.Append(Tips());
        help.Append(details);
        left.Append(right);
        left.Append(help);
        _ = WidgetAsync(right, d.Connected);
        return PanelKit.Section("\uF1E6", T("integ_detail_connection"), left);
    }

    /// <summary>Plugins, MCP and the AI route, beside the how-to.</summary>
    static Box Tips()
    {
        // `lg` is "pt" for any Portuguese language and the language's code otherwise. It becomes a
        // path segment in the plugin and profile links below.
        string lg = L.Portuguese ? "pt" : Strings.Code(L);
        Box body = PanelKit.VBox(10);
        // The first tip joins four platform links with " · " and ends with a period, for example
        // "… WordPress · WooCommerce · Shopify · Nuvemshop.". Each link's path uses `lg` and the
        // platform's slug.
        body.Append(PanelKit.Rich(T("integ_ch_web_tip_plugins") + " " + string.Join(" · ",
            new (string, string)[] { ("wordpress", "WordPress"), ("woocommerce", "WooCommerce"),
                ("shopify", "Shopify"), ("nuvemshop", "Nuvemshop") }
            .Select(p => LinkMarkup($"https://app.vendor.example/{lg}/integrations/{p.Item1}", p.Item2))) + ".",
            "ory-cmb-text"));
        body.Append(PanelKit.Rich(T("") + " " + LinkMarkup("https://mcp.vendor.example", "MCP") + ".", "ory-cmb-text"));
        body.Append(PanelKit.Rich(T("integ_ch_web_tip_ai") + " " +
            LinkMarkup($"https://app.vendor.example/{lg}/profile", T("integ_ch_web_tip_ai_link")) + ".", "ory-cmb-text"));
        body.Append(PanelKit.Rich(T("integ_ch_web_tip_drag"), "ory-cmb-text"));
        // The four tips are wrapped in one titled box that `WidgetSection` places ahead of the
        // how-to's last piece.
        return PanelKit.Box("\uF0EB", T("integ_ch_web_tips_title"), body, "ory-cmb-accent", "regular");
    }

    /// <summary>
    /// The status comes first, so it shows even when the fetches fail. The three fetches run one
    /// after another, and any `ApiException` stops at an error line before the look settings.
    /// </summary>
    async Task WidgetAsync(Box left, bool live)
    {
        left.Append(PanelKit.Status(live, T(live ? "integ_detail_connected" : "integ_detail_not_connected")));
        string token;
        WidgetStyle style;
        VisitorCollect collect;
        try
        {
            token = await _svc.WidgetTokenAsync();
            style = await _svc.WidgetStyleAsync();
            collect = await _svc.CollectAsync();
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("widget: " + e.Message);
            left.Append(Ui.Label(T("integ_ch_error"), "ory-cmb-danger", false));
            return;
        }
        // A live widget gets the on/off card; one not yet connected gets the site lookup and
        // snippet. The look settings follow in both cases.
        if (live) left.Append(await WidgetOnCardAsync());
        else WidgetSetup(left, token);
        WidgetLook(left, token, style, collect);
    }

    /// <summary>The widget's on/off card: the switch turns the widget on
    /// or off on the site.</summary>
    async Task<Box> WidgetOnCardAsync()
    {
        // `on` starts as true and keeps that value when the read fails, so a failed read shows the
        // widget as on.
        bool on = true;
        try { on = await _svc.WidgetActiveAsync(); }
        catch (ApiException e) { Console.Error.WriteLine("widget active: " + e.Message); }
        Label dot = Ui.Label("●", "ory-cmb-dot-on", false);
        Label title = Ui.Label("", "ory-cmb-oncard-title", false);
        Label subLine = PanelKit.Muted("", "ory-cmb-muted");
        // `SetCssClasses` replaces every class on the dot, so switching states never leaves both
        // the on and off classes set.
        void Show(bool on)
        {
            dot.SetCssClasses(on ? new[] { "ory-cmb-dot-on" } : new[] { "ory-cmb-dot-off" });
            title.SetText(T(on ? "x_wgo_on" : "x_wgo_off"));
            subLine.SetText(T(on ? "x_wgo_sub_on" : "x_wgo_sub_off"));
        }
        Show(on);
        // The switch handler repaints the card with the new value before saving it, and returns
        // the save's result to `PanelKit.Switch`.
        Switch sw = PanelKit.Switch(on, T("x_wgo_t"), async v => { Show(v); return await _svc.SetWidgetActiveAsync(v); });
        sw.SetValign(Align.Center);
        Box info = PanelKit.VBox(3);
        info.SetHexpand(true);
        info.Append(PanelKit.Row(8, dot, title));
        info.Append(subLine);
        Box card = PanelKit.Row(14, info, sw);
        card.AddCssClass("ory-cmb-oncard");
        return card;
    }

    /// <summary>
    /// Builds the site lookup, a hidden hand-off note, and a hidden code box holding the help, the
    /// snippet and the copy, regenerate and install buttons. The lookup writes its outcome into
    /// `outBox` and can reveal the code box through `Guide`.
    /// </summary>
    void WidgetSetup(Box left, string token)
    {
        Box find = PanelKit.VBox(10);
        find.Append(Ui.Label(T(""), "ory-cmb-row-title", true));
        Entry url = PanelKit.Entry(T(""));
        url.SetHexpand(true);
        Button findGo = PanelKit.Primary(T(""));
        find.Append(PanelKit.Row(8, url, findGo));
        // Everything the lookup finds lands in one place, after the field.
        Box outBox = PanelKit.VBox(8);
        find.Append(outBox);
        left.Append(find);
        Label hand = PanelKit.Muted(T("x_wgg_hand"), "ory-cmb-muted");
        hand.AddCssClass("ory-cmb-topline");
        hand.SetVisible(false);
        left.Append(hand);
        Box code = PanelKit.VBox(10);
        code.SetVisible(false);
        Button show = Button.NewWithLabel(T("x_wg_show"));
        show.AddCssClass("ory-cmb-linkbtn");
        show.AddCssClass("under");
        show.SetHalign(Align.Start);
        // The link button toggles the code box between shown and hidden.
        show.OnClicked += (_, _) => code.SetVisible(!code.GetVisible());
        void guided(string snippet)
        {
            // Hides the lookup and the hand-off note, then rebuilds the code box around the given
            // snippet.
            find.SetVisible(false);
            hand.SetVisible(false);
            // Replace the help and the snippet below the card, not just add to them.
            for (Widget? stale = code.GetFirstChild(), next; stale is not null; stale = next)
            {
                // The next sibling is read before removing, because a removed widget no longer has
                // one. Only `Label` children are removed, so the button row and other rows in the
                // box stay.
                next = stale.GetNextSibling();
                if (stale is Label) code.Remove(stale);
            }
            code.Prepend(PanelKit.Rich(T("integ_ch_web_help")));
            Label snip = Ui.Label(snippet, "ory-cmb-code", true);
            snip.SetWrapMode(Pango.WrapMode.WordChar);
            snip.SetSelectable(true);
            code.Append(snip);
            code.SetVisible(true);
            left.Append(show);
        }
        // What the API recorded for this connection: the exact line to
        // paste, plus how to get it back anywhere.
        void HasRecorded(string snippet)
        {
            guided(snippet);
            code.Append(PanelKit.Rich(T("x_wg_recorded"), "ory-cmb-text"));
        }
        // The refresh link, when there is one.
        void Guide(string snippet, string? link)
        {
            // With a null or empty link, `Guide` ends after the snippet. Otherwise it adds the
            // refresh text, a button that opens the link in the browser, and a selectable copy of
            // the link.
            guided(snippet);
            if (string.IsNullOrEmpty(link)) return;
            code.Append(PanelKit.Rich(T("x_wg_refresh_page")));
            Button open = PanelKit.Secondary("", "", "solid");
            open.OnClicked += (_, _) => Browse(link);
            Label refreshLink = Ui.Label(link, "ory-cmb-code", true);
            refreshLink.SetWrapMode(Pango.WrapMode.WordChar);
            refreshLink.SetSelectable(true);
            code.Append(PanelKit.Row(10, open, refreshLink));
        }
        // Insert the plugin from here
        Button install = PanelKit.Secondary(T("x_wgd_inst"), "\uE2CA", "solid");
        // The install dialog receives whatever is in the address field as the starting site,
        // without normalising it.
        install.OnClicked += (_, _) => _ = InstallAsync(url.GetText());
        void findGo_Click(object? sender, EventArgs e)
        {
            _ = findAsync(url.GetText());
        }
        findGo.OnClicked += findGo_Click;
        // Pressing Enter in the address field runs the same lookup as the button.
        url.OnActivate += (_, _) => findGo_Click(sender: null, e: EventArgs.Empty);

        async Task findAsync(string raw)
        {
            // Each lookup starts by hiding the note and code box and clearing the last outcome.
            hand.SetVisible(false);
            code.SetVisible(false);
            PanelKit.Clear(outBox);
            code.SetVisible(false);
            // `NormaliseSite` returns null for an address it cannot read, which shows a message
            // and skips the request.
            string? site = ConnectorsService.NormaliseSite(raw);
            // An address that cannot be read says so.
            if (site is null) { Message(outBox, T("integ_ch_web_site_invalid")); return; }
            // The site is read for its platform: one with its own
            // integration is offered that, any other gets the line to paste.
            WidgetDetect? found = null;
            // The find button is disabled during detection. A failed detection is only logged and
            // is then treated like a site where nothing was found.
            findGo.SetSensitive(false);
            try { found = await _svc.WidgetDetectAsync(site); }
            catch (ApiException e) { Console.Error.WriteLine("widget detect: " + e.Message); }
            findGo.SetSensitive(true);
            // Every outcome says something.
            if (found is null || !found.Found)
            {
                Message(outBox, T("integ_ch_web_site_none"));
                return;
            }
            // A non-null `Auto` slug means the platform has its own connector. The card's button
            // opens that connector's detail through `ShowDetailAsync(slug, false)`, and no snippet
            // is shown.
            if (found.Auto is string slug)
            {
                Box row = PanelKit.VBox(8);
                row.AddCssClass("ory-cmb-okcard");
                row.Append(Ui.Label(T("x_wgd_found").Replace("{p}", found.Platform), "ory-cmb-row-title", true));
                Button turnOn = PanelKit.Primary(T("x_wgd_turn_on"), null, "solid");
                turnOn.SetHalign(Align.Start);
                turnOn.OnClicked += (_, _) => _ = ShowDetailAsync(slug, false);
                row.Append(turnOn);
                outBox.Append(row);
                return;
            }
            // Any other platform gets the snippet for the current token with no refresh link, plus
            // a note with `{p}` replaced by the platform name.
            Guide(ConnectorsService.Snippet(token), null);
            Label other = Ui.Label(T("x_wgd_other").Replace("{p}", found.Platform), "ory-cmb-text", true);
            other.AddCssClass("ory-cmb-plaincard");
            code.Append(other);
        }

        left.Append(show);
        code.Append(PanelKit.Rich(T("integ_ch_web_help")));
        // The snippet is built from the token once. The copy button copies this exact string, and
        // the label wraps it at any character so a long line fits.
        string snippet = ConnectorsService.Snippet(token);
        Label snip = Ui.Label(snippet, "ory-cmb-code", true);
        snip.SetWrapMode(Pango.WrapMode.Char);
        snip.SetSelectable(true);
        code.Append(snip);
        Button copy = PanelKit.Primary(T("integ_ch_copy"), "\uF0C5", "regular");
        copy.OnClicked += (_, _) => PanelKit.Copy(copy, snippet);
        Button regen = PanelKit.Secondary(T("integ_ch_regen"), "\uF2F1");
        // Regeneration happens only after confirmation. Success rebuilds the widget detail so the
        // new snippet replaces the old one; failure is logged and shown as a toast.
        regen.OnClicked += async (_, _) =>
        {
            // A fresh token is a fresh broker link: whatever line the site
            // had is gone, so the one that replaces it has to be copied
            // again before the widget comes back.
            if (!await AskAsync(T("integ_ch_web_regen"), T("integ_ch_regen"))) return;
            try
            {
                await _svc.WidgetRegenAsync();
                ShowDetailAsync("widget", false);
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("widget regen: " + e.Message);
                Toast(T("integ_ch_error"));
            }
        };
        // wrap so the three break equally when they do not fit the card
        Wrap buttons = Wrap.New();
        buttons.SetChildSpacing(10);
        buttons.SetLineSpacing(10);
        // `SetAlign(0)` keeps each line of buttons at the start edge.
        buttons.SetAlign(0);
        buttons.Append(copy);
        buttons.Append(regen);
        buttons.Append(install);
        code.Append(buttons);
        left.Append(code);
    }

    /// <summary>
    /// Shows the install dialog and waits until it closes, however that happens. `method`,
    /// `installedLive` and `polling` are shared by the dialog's handlers. A successful install
    /// triggers a rebuild of the widget detail after the dialog closes, and `polling` set to false
    /// stops the progress loop.
    /// </summary>
    async Task InstallAsync(string detected)
    {
        string method = "ssh";
        bool installedLive = false;
        bool polling = false;
        var dialog = Adw.Dialog.New();
        dialog.SetContentWidth(520);
        dialog.SetFollowsContentSize(true);
        Box content = PanelKit.VBox(11);
        content.SetMarginStart(22);
        content.SetMarginEnd(22);
        content.SetMarginBottom(22);
        // 476 is the dialog's 520 content width minus the 22 + 22 side margins.
        content.SetSizeRequest(476, -1);
        // The form scrolls when it grows past a small screen.
        ScrolledWindow scroller = ScrolledWindow.New();
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroller.SetPropagateNaturalHeight(true);
        scroller.SetChild(content);
        Adw.ToolbarView toolbar = Adw.ToolbarView.New();
        Adw.HeaderBar header = Adw.HeaderBar.New();
        toolbar.AddTopBar(header);
        toolbar.SetContent(scroller);
        dialog.SetChild(toolbar);
        content.Append(Ui.Label(T("x_wgi_title"), "ory-cmb-dlg-title", true));
        Label sub = PanelKit.Muted(T("x_wgi_sub"), "ory-cmb-muted");
        content.Append(sub);
        Box form = PanelKit.VBox(11);
        Button ftp = PanelKit.Secondary("FTP", null, "solid");
        Button ssh = PanelKit.Secondary("SSH / SFTP", null, "solid");
        ftp.SetHexpand(true);
        ssh.SetHexpand(true);
        // Full width and centred, so a short title does not sit left
        // of a longer one in the same pair.
        foreach (Button b in new[] { ftp, ssh }) b.GetChild()!.SetHalign(Align.Center);
        Box picker = PanelKit.Row(8, ftp, ssh);
        picker.SetHomogeneous(true);
        form.Append(picker);
        Entry host = PanelKit.Entry("");
        // The port starts with the default for `method`, which begins as "ssh".
        Entry port = PanelKit.Entry("", WidgetInstallIn.DefaultPort(method));
        Entry user = PanelKit.Entry("");
        PasswordEntry pw = PasswordEntry.New();
        pw.SetShowPeekIcon(true);
        pw.AddCssClass("ory-cmb-entry");
        Entry path = PanelKit.Entry("/public_html");
        // The site field starts with the text passed in from the lookup field.
        Entry site = PanelKit.Entry("https://example.com", detected);
        form.Append(Field(T("x_wgi_host"), true, host));
        // These two share a row.
        Box portCell = Field(T("x_wgi_port"), false, port);
        Box userCell = Field(T("x_wgi_user"), true, user);
        portCell.SetHexpand(true);
        userCell.SetHexpand(true);
        port.SetWidthChars(6);
        form.Append(PanelKit.Row(10, portCell, userCell));
        form.Append(Field(T("x_wgi_pw"), true, pw));
        form.Append(Field(T("x_wgi_path"), false, path));
        form.Append(Field(T("x_wgi_site"), true, site));
        content.Append(form);
        // The port follows the method unless the user changes it.
        void Pick(string chosen)
        {
            // `Go_Click` reads `method` when the form is sent. Every pick writes that method's
            // default port into the field.
            method = chosen;
            port.SetText(WidgetInstallIn.DefaultPort(chosen));
        }
        ftp.OnClicked += (_, _) => Pick(WidgetInstallIn.Ftp);
        ssh.OnClicked += (_, _) => Pick(WidgetInstallIn.Ssh);
        Pick("ssh");
        // Where each step is so far, not a bare spinner.
        Box phases = PanelKit.VBox(7);
        phases.SetVisible(false);
        content.Append(phases);
        Label outText = Ui.Label("", "ory-cmb-muted", true);
        outText.SetVisible(false);
        content.Append(outText);
        Button go = PanelKit.Primary(T("x_wgi_go"), null, "solid");
        go.SetHexpand(true);
        go.GetChild()!.SetHalign(Align.Center);
        void Go_Click(object? sender, EventArgs e)
        {
            // A method other than SSH or FTP sends nothing. Otherwise the go and method buttons
            // are disabled, the previous result is hidden, and two muted phase labels are shown
            // for `InstallInAsync` to mark.
            if (method != WidgetInstallIn.Ssh && method != WidgetInstallIn.Ftp) return;
            go.SetSensitive(false);
            ftp.SetSensitive(false);
            ssh.SetSensitive(false);
            phases.SetVisible(true);
            outText.SetVisible(false);
            PanelKit.Clear(phases);
            Label first = PanelKit.Muted(T("x_wgi_phase_connect"), "ory-cmb-muted");
            phases.Append(first);
            Label second = PanelKit.Muted(T("x_wgi_phase_write"), "ory-cmb-muted");
            phases.Append(second);
            string? siteUrl = ConnectorsService.NormaliseSite(site.GetText());
            // The port is trimmed and parsed: "22 " becomes 22, while "abc" or an empty field
            // becomes null. The site is normalised, and when normalising fails the raw text is
            // sent instead.
            _ = InstallInAsync(new WidgetInstallIn(
                method, host.GetText(), int.TryParse(port.GetText().Trim(), out int n) ? n : null,
                user.GetText(), pw.GetText(), path.GetText(), siteUrl ?? site.GetText()), first, second, outText);
        }
        Label done = Ui.Label("✓ " + T("x_wgi_done"), "ory-cmb-done", true);
        done.SetHexpand(true);
        done.SetJustify(Justification.Center);
        done.SetXalign(0.5f); // the label centres its own lines, not just its slot
        done.SetVisible(false);
        Button cancel = PanelKit.Secondary(T("x_wgi_cancel"), null, "solid");
        content.Append(PanelKit.Row(10, go, done, cancel));
        content.Append(PanelKit.Rich(
            T("x_wgi_note").Replace("{n}", 10.ToString(CultureInfo.InvariantCulture)), "ory-cmb-muted"));
        // Confirm before losing what was typed.
        void Cancel_Click(object? sender, EventArgs e)
        {
            // The dialog closes right away only when host, user and password are all empty; path
            // and site are not checked. Otherwise a confirm dialog asks first, and only the
            // discard answer closes.
            if (host.GetText().Length == 0 && user.GetText().Length == 0 && pw.GetText().Length == 0)
            {
                dialog.Close();
                return;
            }
            Ask(T("x_wgi_discard_title"), T("x_wgi_discard"), T("x_wgi_keep"), T("x_wgi_discard_go"), choice =>
            {
                if (choice) dialog.Close();
            });
        }
        // Send the access, then follow the server's phases: the first step
        // is done once it is past the connection, the second when the
        // widget is in; a failure marks the step it stopped at.
        async Task InstallInAsync(WidgetInstallIn input, Label connect, Label write, Label result)
        {
            // Each of the three state classes is removed before one is added, so a step label
            // carries exactly one state.
            void Mark(Label step, string css)
            {
                foreach (string c in new[] { "ory-cmb-muted", "ory-cmb-danger", "ory-cmb-ok" }) step.RemoveCssClass(c);
                step.AddCssClass(css);
            }
            // Finish always makes the dialog closable again. On success it hides go, shows the
            // done mark and renames cancel to close. On failure it re-enables the form buttons
            // and, when an error text is given, shows it with `css`, which defaults to the danger
            // style.
            void Finish(bool installed, string? error, string css = "ory-cmb-danger")
            {
                dialog.SetCanClose(true);
                header.SetShowEndTitleButtons(true);
                if (installed)
                {
                    installedLive = true;
                    go.SetVisible(false);
                    done.SetVisible(true);
                    PanelKit.SetText(cancel, T("x_wgi_close"));
                    return;
                }
                go.SetSensitive(true);
                ftp.SetSensitive(true);
                ssh.SetSensitive(true);
                if (error is null) return;
                result.SetText(error);
                Mark(result, css);
                result.SetVisible(true);
            }
            // An incomplete form sends no request. The phases are hidden and the generic error is
            // shown.
            if (!input.Complete)
            {
                phases.SetVisible(false);
                Finish(false, T("x_wgi_err"));
                return;
            }
            WidgetInstallOut? got = null;
            try { got = await _svc.WidgetInstallAsync(input); }
            catch (ApiException e) { Console.Error.WriteLine("widget install: " + e.Message); }
            // A response that did not start a remote job has three outcomes. Ok together with
            // Installed means it finished at once. Ok without NoCredits means the server recorded
            // a request, shown as a ticket in the ok style. Anything else, including a null
            // response after a caught error, marks the connect step failed and shows either the
            // no-credits text with `{n}` set to 10 or the generic error.
            if (got is not { Started: true })
            {
                if (got is { Ok: true, Installed: true })
                {
                    Mark(connect, "ory-cmb-ok");
                    Mark(write, "ory-cmb-ok");
                    Finish(true, null);
                    return;
                }
                // Not installed from here: the server took it as a request.
                if (got is { Ok: true, NoCredits: false })
                {
                    phases.SetVisible(false);
                    Finish(false, "✓ " + T("x_wgi_ticket"), "ory-cmb-ok");
                    return;
                }
                Mark(connect, "ory-cmb-danger");
                Finish(false, got is { NoCredits: true }
                    ? T("x_wgi_nocred").Replace("{n}", 10.ToString(CultureInfo.InvariantCulture)) : T("x_wgi_err"));
                return;
            }
            // While it runs the dialog stays open.
            dialog.SetCanClose(false);
            header.SetShowEndTitleButtons(false);
            polling = true;
            while (polling)
            {
                WidgetInstallProgress? p = null;
                // The next wait is chosen per round: `AfterError` after a failed call, `Every`
                // after progress that is not finished, and `AfterEmpty` when the call returns
                // null.
                TimeSpan wait = WidgetInstallProgress.AfterEmpty;
                try { p = await _svc.WidgetInstallProgressAsync(); }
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
                    var passed = p.Phases ?? Array.Empty<string>();
                    // Any phase key other than connecting, access or fail means the connection
                    // succeeded and writing has begun. For example, ["connecting","access"] gives
                    // false, while ["connecting","upload"] gives true and marks the connect step
                    // ok.
                    bool writing = passed.Any(k => k is not ("connecting" or "access" or "fail"));
                    if (writing) Mark(connect, "ory-cmb-ok");
                    if (p.Done)
                    {
                        polling = false;
                        if (p.Installed) Mark(write, "ory-cmb-ok");
                        else Mark(writing ? write : connect, "ory-cmb-danger");
                        Finish(p.Installed, p.Installed ? null : T("x_wgi_err"));
                        return;
                    }
                    wait = WidgetInstallProgress.Every;
                }
                await Task.Delay(wait);
            }
        }
        cancel.OnClicked += Cancel_Click;
        go.OnClicked += Go_Click;
        // Every way of closing ends the wait.
        TaskCompletionSource closed = new();
        dialog.OnClosed += (_, _) => closed.TrySetResult();
        dialog.Present(_page);
        await closed.Task;
        // Clearing `polling` stops a loop still waiting between rounds once its delay ends.
        polling = false;
        if (installedLive) ShowDetailAsync("widget", false);
    }

    /// <summary>
    /// Builds the look island (side, theme, accent, drag, launcher and reset, above a live preview)
    /// and the visitor-data box. Look changes repaint the preview at once and save after a 500 ms
    /// pause; each visitor-data toggle saves right away.
    /// </summary>
    void WidgetLook(Box left, string token, WidgetStyle style, VisitorCollect collect)
    {
        Box island = PanelKit.VBox(12);
        island.AddCssClass("ory-cmb-topline");
        Label islandSaved = Ui.Label("✓ " + T("integ_ch_web_saved"), "ory-cmb-saved", false);
        islandSaved.SetVisible(false);
        island.Append(PanelKit.Row(10, Ui.Label(T("x_wg_look"), "ory-cmb-row-title", false), islandSaved));
        island.Append(PanelKit.Muted(T("x_wg_look_sub"), "ory-cmb-muted"));
        DropDown side = DropDown.NewFromStrings(new[] { T("integ_ch_web_right"), T("integ_ch_web_left") });
        // A position of "left" selects index 1; any other value selects 0, which is right. Theme
        // works the same way with "dark" and light.
        side.SetSelected(style.Position == "left" ? 1u : 0u);
        DropDown theme = DropDown.NewFromStrings(new[] { T("integ_ch_web_light"), T("integ_ch_web_dark") });
        theme.SetSelected(style.Theme == "dark" ? 1u : 0u);
        string accent = style.Accent;
        ColorDialogButton colors = ColorDialogButton.New(ColorDialog.New());
        Gdk.RGBA rgba = new();
        rgba.Parse(accent);
        colors.SetRgba(rgba);
        colors.SetTooltipText(T("integ_ch_web_accent"));
        CheckButton drag = CheckButton.NewWithLabel(T("integ_ch_web_drag"));
        drag.SetActive(style.Drag);
        CheckButton bubble = CheckButton.NewWithLabel(T("x_wg_bubble"));
        bubble.SetActive(style.Launcher == "bubble");
        Button reset = PanelKit.Secondary(T("integ_ch_web_reset"));
        Wrap settings = Wrap.New();
        settings.SetChildSpacing(18);
        settings.SetLineSpacing(10);
        settings.SetAlign(0);
        settings.Append(PanelKit.Row(8, Ui.Label(T("integ_ch_web_side"), "ory-cmb-text", false), side));
        settings.Append(PanelKit.Row(8, Ui.Label(T("integ_ch_web_theme"), "ory-cmb-text", false), theme));
        settings.Append(PanelKit.Row(8, Ui.Label(T("integ_ch_web_accent"), "ory-cmb-text", false), colors));
        settings.Append(drag);
        settings.Append(bubble);
        settings.Append(reset);
        island.Append(settings);
        // `WidgetPreview` returns the preview widget and a function that repaints it. It is
        // painted once with the loaded style before any change.
        var (preview, paint) = WidgetPreview(token);
        paint(style);
        island.Append(preview);
        // `quiet` stops the change handlers while reset sets every control. `timer` holds the
        // pending save's source id, with 0 meaning none is pending.
        bool quiet = false;
        uint timer = 0;
        // Maps the controls back to the style strings, the reverse of the selections above. The
        // accent comes from the `accent` variable and not from the button.
        WidgetStyle Current() => new()
        {
            Position = side.GetSelected() == 1 ? "left" : "right",
            Theme = theme.GetSelected() == 1 ? "dark" : "light",
            Accent = accent,
            Drag = drag.GetActive(),
            Launcher = bubble.GetActive() ? "bubble" : "button",
        };
        async Task SaveStyleAsync(WidgetStyle next)
        {
            try
            {
                await _svc.SetWidgetStyleAsync(next);
                ShowSaved(islandSaved);
            }
            catch (ApiException e) { Console.Error.WriteLine("widget style: " + e.Message); }
        }
        // The preview follows at once; the save waits for a pause.
        void Changed()
        {
            if (quiet) return;
            WidgetStyle next = Current();
            paint(next);
            // Each change cancels the pending save and starts a new 500 ms one, so only the last
            // style of a burst is saved; three toggles within half a second make one save. The
            // callback resets `timer` to 0, and returning false runs it only once.
            if (timer != 0) GLib.Functions.SourceRemove(timer);
            timer = GLib.Functions.TimeoutAdd(0, 500, () =>
            {
                timer = 0;
                _ = SaveStyleAsync(next);
                return false;
            });
        }
        colors.OnNotify += (_, args) =>
        {
            // Notify fires for every property of the button, so only "rgba" changes update
            // `accent` from the colour's string form.
            if (args.Pspec.GetName() != "rgba") return;
            accent = colors.GetRgba().ToString();
            Changed();
        };
        side.OnNotify += (_, args) => { if (args.Pspec.GetName() == "selected") Changed(); };
        theme.OnNotify += (_, args) => { if (args.Pspec.GetName() == "selected") Changed(); };
        drag.OnToggled += (_, _) => Changed();
        bubble.OnToggled += (_, _) => Changed();
        reset.OnClicked += (_, _) =>
        {
            // Defaults come from a new `WidgetStyle`. With `quiet` set, the setters below do not
            // each trigger a save; the single `Changed` afterwards paints and saves the defaults
            // once.
            WidgetStyle fresh = new();
            quiet = true;
            side.SetSelected(fresh.Position == "left" ? 1u : 0u);
            theme.SetSelected(fresh.Theme == "dark" ? 1u : 0u);
            Gdk.RGBA freshRgba = new();
            freshRgba.Parse(fresh.Accent);
            colors.SetRgba(freshRgba);
            accent = fresh.Accent;
            drag.SetActive(fresh.Drag);
            bubble.SetActive(fresh.Launcher == "bubble");
            quiet = false;
            Changed();
        };
        // What someone clicks the bubble into typing is about them.
        Box identity = PanelKit.VBox(8);
        identity.AddCssClass("ory-cmb-box");
        Label identitySaved = Ui.Label("✓ " + T("integ_ch_web_saved"), "ory-cmb-saved", false);
        identitySaved.SetVisible(false);
        identity.Append(PanelKit.Row(10, Ui.Label(T(""), "ory-cmb-row-title", false), identitySaved));
        identity.Append(PanelKit.Muted(T(""), "ory-cmb-muted"));
        CheckButton cn = CheckButton.NewWithLabel(T("x_wgc_name"));
        cn.SetActive(collect.Name);
        CheckButton ce = CheckButton.NewWithLabel(T("x_wgc_email"));
        ce.SetActive(collect.Email);
        CheckButton cp = CheckButton.NewWithLabel(T("x_wgc_phone"));
        cp.SetActive(collect.Phone);
        async Task SaveCollectAsync(VisitorCollect next)
        {
            try
            {
                await _svc.SetCollectAsync(next);
                ShowSaved(identitySaved);
            }
            catch (ApiException e) { Console.Error.WriteLine("widget collect: " + e.Message); }
        }
        void OnIdentity()
        {
            // Each toggle saves all three choices at once, without the look's debounce.
            if (quiet) return;
            VisitorCollect next = new() { Name = cn.GetActive(), Email = ce.GetActive(), Phone = cp.GetActive() };
            _ = SaveCollectAsync(next);
        }
        foreach (CheckButton c in new[] { cn, ce, cp }) c.OnToggled += (_, _) => OnIdentity();
        identity.Append(PanelKit.Row(22, cn, ce, cp));
        left.Append(island);
        // The identity box goes in just before the preview.
        island.InsertChildAfter(identity, preview.GetPrevSibling());
        left.Append(PanelKit.Rich($"{T("integ_ch_web_dev")} <a href=\"https://developer.vendor.example\">developer.vendor.example</a>", "ory-cmb-muted"));
    }

    /// <summary>A message in place of what a lookup found.</summary>
    static void Message(Box box, string text) => box.Append(Ui.Label(text, "ory-cmb-danger", true));

    /// <summary>Asks before something is lost: <paramref name="keep"/> answers no, <paramref name="go"/> yes.</summary>
    void Ask(string title, string text, string keep, string go, Action<bool> answer)
    {
        // "keep" is both the close and the default response, so Escape or closing the alert counts
        // as no. `answer` gets true only for "go", which is styled as destructive.
        var d = Adw.AlertDialog.New(title, text);
        d.AddResponse("keep", keep);
        d.AddResponse("go", go);
        d.SetResponseAppearance("go", Adw.ResponseAppearance.Destructive);
        d.SetCloseResponse("keep");
        d.SetDefaultResponse("keep");
        d.OnResponse += (_, e) => answer(e.Response == "go");
        d.Present(_page);
    }

    /// <summary>Shows a "saved" mark for a moment.</summary>
    static void ShowSaved(Label saved)
    {
        // The mark is shown and then hidden by a one-shot timer 2400 ms later.
        saved.SetVisible(true);
        GLib.Functions.TimeoutAdd(0, 2400, () => { saved.SetVisible(false); return false; });
    }

    Box RulesSection(bool whatsapp)
    {
        Box box = PanelKit.VBox(12);
        // The box is returned at once, and `RulesAsync` fills it later with the `whatsapp` flag
        // passed through.
        _ = RulesAsync(box, whatsapp);
        return PanelKit.Section("\uF1DE", T("wr_title"), box);
    }

    /// <summary>A form field: its label (marked when it must be filled) over the input.</summary>
    static Box Field(string label, bool required, Widget input)
    {
        Box b = PanelKit.VBox(6);
        // A required field's label gets " *" appended, so "Host" becomes "Host *".
        b.Append(Ui.Label(required ? label + " *" : label, "ory-cmb-label"));
        b.Append(input);
        return b;
    }
}
