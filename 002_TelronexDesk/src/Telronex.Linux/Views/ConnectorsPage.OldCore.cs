/*
 * Runs the integrations page. It shows a searchable catalog of connectors grouped by category,
 * plus a detail view for one connector. The detail view is built from sections chosen by the
 * connector's slug, followed by a shared footer. Navigation comes in through Open (a path) or
 * RouteLink (an in-app web link), and both end in ShowList or ShowDetailAsync. Background work for
 * the current view runs under the _live token: NewLive cancels the previous token before handing
 * out a new one, and ShowList stops it. The WhatsApp section polls every three seconds and redraws
 * only when its visible state changes; Telegram loads once and reloads the detail after each
 * action.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Adw;
using Gtk;
using GObject;
using Telronex.Core.Api;
using Telronex.Core.Connectors;
using Telronex.Core.I18n;
using Telronex.Core.Panel;
using static Telronex.Desk.Views.PanelKit;

namespace Telronex.Linux.Views;

// Integrações + canais — catálogo, detalhe e fluxos de ligação.
internal sealed partial class ConnectorsPage : IPanelPage
{
    /// <summary>
    /// Service for catalog, connector state and connect/disconnect calls; every network call on
    /// this page goes through it.
    /// </summary>
    private readonly ConnectorsService _svc = new(Services.Api);
    /// <summary>
    /// Root widget returned by Widget, so toasts float above the scrolled content.
    /// </summary>
    private readonly Adw.ToastOverlay _toasts = Adw.ToastOverlay.New();
    /// <summary>
    /// Content box that ShowList clears and refills; it is also the coordinate reference for scroll
    /// targets and the parent for dialogs and URL opening.
    /// </summary>
    private readonly Box _page = VBox(16);
    private readonly ScrolledWindow _scroll;
    /// <summary>
    /// Callback into the shell that takes a page id and an optional path, used to leave this page
    /// for billing, profile or activity.
    /// </summary>
    private readonly Action<string, string> _openPage;
    private readonly PanelService _panel = new(Services.Api);
    private N8nState _n8 = new();
    private readonly Box _n8Root = VBox(18);

    /// <summary>
    /// Last catalog loaded successfully; it is kept when a reload fails so the list can still be
    /// drawn.
    /// </summary>
    private Catalog? _catalog;
    /// <summary>
    /// Slug of the open detail, or null while the list is showing; LoadListAsync checks it so a
    /// late load does not overwrite a detail view.
    /// </summary>
    private string? _slug;
    /// <summary>
    /// Search text, kept across ShowList calls so returning to the list restores the filter.
    /// </summary>
    private string _query = "";

    // Trabalho vivo da página atual — cancelado ao trocar de ligação (slug/voltar).
    private CancellationTokenSource? _live;
    /// <summary>
    /// Extra per-page state read and written outside the code shown here; Open resets only the
    /// paid-poll counter and the paid flag.
    /// </summary>
    private CancellationTokenSource? _wmPoll;
    private Box? _wmQrBox;
    private PhoneStatus? _ph;
    private int _phPaidPolls;
    private bool _phonePaid;
    private Adw.Dialog? _drawer;
    private string _phPeriod = "30d";
    private int _phPage = 1;

    private static Lang L => TelronexApp.Lang;
    /// <summary>
    /// All strings of this page live under the "conn." prefix, so T("integ_title") reads
    /// "conn.integ_title" in the current language.
    /// </summary>
    private static string T(string key) => Strings.Get(L, "conn." + key);

    public Widget Widget => _toasts;

    /// <summary>
    /// The constructor only builds the widget frame; no content appears until Open is called.
    /// </summary>
    public ConnectorsPage(Action<string, string> openPage)
    {
        _openPage = openPage;
        Ui.Margins(_page, 28, 32, 40, 40);
        _scroll = PanelKit.Scroller(_page, 1180);
        _toasts.SetChild(_scroll);
        // Registers RouteLink as PanelKit's link router, so links in assistant replies are handled
        // by this page instead of opening a browser.
        PanelKit.Route = RouteLink;
    }

    public void Open(string path)
    {
        // O retorno do pagamento do telefone chega como /integrations?status=paid.
        _phonePaid = (path ?? "").IndexOf('?') is var qs and >= 0
                    && (path ?? "")[qs..].Contains("status=paid");
        // Every navigation resets the counter of polls spent waiting for the payment result.
        _phPaidPolls = 0;

        // The query is dropped before splitting: "/integrations/telegram?status=paid" becomes
        // ["integrations","telegram"] and opens the telegram detail, while "/integrations" alone
        // has one part and shows the list.
        var parts = (path?.Split('?')[0] ?? "").Trim('/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        var slug = parts.Length > 1 && parts[0] == "integrations" ? parts[1] : null;
        if (slug is null) { ShowList(); return; }
        // The detail loads asynchronously; the discarded task means Open returns at once.
        _ = ShowDetailAsync(slug);
    }

    // Links web nas respostas do assistente abrem dentro do app, na seção certa do menu.
    private bool RouteLink(string url)
    {
        // Group 1 is the section and optional group 2 a lower-case slug; the optional panel/chat
        // prefix and the language segment are matched but not used.
        var m = Regex.Match(
            url,
            @"^https://app\.telronex\.com/(?:(?:panel|chat)/)?(?:pt|br|en|es)/(integrations|profile|billing|activity)(?:/([a-z0-9_-]+))?");
        // Returning false leaves non-matching links to the default handling.
        if (!m.Success) return false;
        var section = m.Groups[1].Value;
        if (section == "integrations")
        {
            if (m.Groups[2].Success) _ = ShowDetailAsync(m.Groups[2].Value);
            else ShowList();
            return true;
        }
        // The profile section maps to the "ai" page; a slug becomes a path, so
        // ".../en/billing/invoices" opens "billing" with "/billing/invoices", and ".../en/profile"
        // opens "ai" with a null path.
        _openPage(section == "profile" ? "ai" : section,
                  m.Groups[2].Success ? "/" + section + "/" + m.Groups[2].Value : null);
        return true;
    }

    private void StopLive()
    {
        // Cancelling ends any LoopAsync polls and pair-code refreshes started with this token at
        // their next delay.
        _live?.Cancel();
        _live = null;
    }

    /// <summary>
    /// Cancels the previous view's work before creating the new token, so at most one live token
    /// exists at a time.
    /// </summary>
    private CancellationToken NewLive()
    {
        StopLive();
        _live = new CancellationTokenSource();
        return _live.Token;
    }

    private void Toast(string text)
    {
        var t = Adw.Toast.New(text);
        // Toasts dismiss themselves after three seconds.
        t.SetTimeout(3);
        _toasts.AddToast(t);
    }

    // Ligação nova/atualizada no status → página volta ao topo.
    private void Top()
    {
        var a = _scroll.GetVadjustment();
        a?.SetValue(0d);
    }

    private void Browse(string url) => PanelKit.OpenUrl(_page, url);

    #region Lista

    private void ShowList()
    {
        // Leaving a detail stops its polls, and clearing _slug lets a pending LoadListAsync draw
        // the list.
        StopLive();
        _slug = null;
        Clear(_page);

        var head = VBox(6);
        head.Append(Row(10,
            Icon("\uf1e6", 20, "ory-cmb-accent"),
            Ui.Label(T("integ_title"), "ory-cmb-h1")));
        head.Append(Muted(T("integ_subtitle"), "ory-cmb-sub"));
        _page.Append(head);

        var search = SearchEntry.New();
        search.SetPlaceholderText(T("integ_search_ph"));
        search.SetText(_query);
        search.AddCssClass("ory-cmb-entry");
        _page.Append(search);

        var body = VBox(16);
        _page.Append(body);

        // Each keystroke redraws only the body below the search entry, so the entry keeps focus
        // and its text.
        search.OnSearchChanged += (_, _) =>
        {
            _query = search.GetText();
            DrawList(body);
        };

        Top();
        // The loading text is shown only on the first visit; with a cached catalog the old list
        // stays until the new one arrives.
        if (_catalog is null) body.Append(Muted(T("integ_loading")));
        // The catalog is fetched again on every visit to the list, even when one is cached.
        _ = LoadListAsync(body);
    }

    private async Task LoadListAsync(Box body)
    {
        // On ApiException with a cached catalog, execution falls through and the list is drawn
        // from the old data.
        try { _catalog = await _svc.CatalogAsync(L); }
        catch (ApiException e)
        {
            Console.Error.WriteLine("connectors: " + e.Message);
            if (_catalog is null)
            {
                Clear(body);
                body.Append(Muted(T("integ_load_failed")));
                return;
            }
        }
        // Skipped if the user opened a detail while the catalog was loading.
        if (_slug is null) DrawList(body);
    }

    private void DrawList(Box body)
    {
        Clear(body);
        if (_catalog is null) return;
        // Group returns (key, label, items) tuples filtered by the query; an empty result means
        // nothing matched.
        var groups = ConnectorsService.Group(_catalog, _query);

        // Filled only after the chip handlers are attached; the handlers look it up when clicked,
        // so the sections exist by then.
        var sections = new List<(string Key, Widget Widget)>();

        // Com mais de uma categoria, os chips levam direto à seção.
        if (groups.Count > 1)
        {
            var chips = Wrap.New();
            chips.SetChildSpacing(8);
            chips.SetLineSpacing(8);
            chips.SetAlign(0);
            foreach (var (key, label, _) in groups)
            {
                var chip = Chip(label);
                chip.OnClicked += (_, _) =>
                {
                    // An unknown key returns the default tuple, whose Widget is null, so the click
                    // does nothing.
                    var target = sections.FirstOrDefault(x => x.Key == key).Widget;
                    // Converts the section's top-left corner into _page coordinates and scrolls
                    // the window there; if the point cannot be computed, the scroll stays
                    // unchanged.
                    if (target?.ComputePoint(_page, new Graphene.Point(), out var pt) == true)
                        _scroll.GetVadjustment()?.SetValue(pt.Y);
                };
                chips.Append(chip);
            }
            body.Append(chips);
        }

        // A null connector list is treated as empty.
        var connected = (_catalog.Connectors ?? new List<CatalogItem>()).Where(i => i.Connected).ToList();
        // The "active" strip appears only with an empty (or blank) search, so filtering shows only
        // category matches.
        if (connected.Count > 0 && _query.Trim().Length == 0)
        {
            var activeChips = Wrap.New();
            activeChips.SetChildSpacing(8);
            activeChips.SetLineSpacing(8);
            activeChips.SetAlign(0);
            foreach (var item in connected)
            {
                var (icon, color) = ConnectorsService.Icon(item.Logo);
                var chip = Button.New();
                chip.SetChild(Row(7, Icon(icon, 12, "ory-cmb-ok", color), Gtk.Label.New(item.Name ?? item.Slug)));
                chip.AddCssClass("ory-cmb-active-tag");
                // The slug is copied into a local so each chip's handler opens its own connector.
                var slug = item.Slug;
                chip.OnClicked += (_, _) => _ = ShowDetailAsync(slug);
                activeChips.Append(chip);
            }
            // The badge shows the number of connected items, formatted with the invariant culture.
            body.Append(Section("\uf058", T("integ_active"), activeChips, "solid", Ui.Label(connected.Count.ToString(CultureInfo.InvariantCulture), "ory-badge")));
        }

        // Returns before building categories, but after the active strip, which can still show
        // when no category matches.
        if (groups.Count == 0)
        {
            body.Append(Muted(T("integ_no_results")));
            return;
        }
        foreach (var (key, label, items) in groups)
        {
            var mason = Wrap.New();
            mason.SetChildSpacing(12);
            mason.SetLineSpacing(12);
            mason.SetAlign(0);
            foreach (var item in items) mason.Append(Card(item));
            var section = Section("\uf5fd", label, mason);
            // Registers the section so the chips above can scroll to it.
            sections.Add((key, section));
            body.Append(section);
        }
    }

    private Button Card(CatalogItem it)
    {
        var v = VBox(8);
        // Fixed width of 178 with natural height, so the cards line up in the wrap layout.
        v.SetSizeRequest(178, -1);
        v.Append(Logo(it.Logo, 42, it.Connected));
        var name = Ui.Label(it.Name ?? it.Slug, "ory-cmb-card-name", true);
        name.SetXalign(0.5f);
        name.SetJustify(Justification.Center);
        v.Append(name);
        var desc = Ui.Label(it.Description ?? "", "ory-cmb-card-desc", true);
        desc.SetXalign(0.5f);
        desc.SetJustify(Justification.Center);
        // Descriptions are capped at five lines with an ellipsis, and vexpand pushes the footer to
        // the bottom.
        desc.SetLines(5);
        desc.SetEllipsize(Pango.EllipsizeMode.End);
        desc.SetMaxWidthChars(24);
        desc.SetVexpand(true);
        desc.SetValign(Align.Start);
        v.Append(desc);

        // Footer: a status dot, a live/soon pill, and a manage/view label chosen by Connected.
        var foot = Row(8, Ui.Label("●", it.Connected ? "ory-cmb-dot-on" : "ory-cmb-dot-off"),
            Pill(it.ComingSoon ? T("integ_badge_placeholder") : T("integ_badge_live")),
            Ui.Label(it.Connected ? T("integ_btn_manage") : T("integ_btn_view"), "ory-cmb-link"));
        foot.SetHalign(Align.Center);
        v.Append(foot);

        var b = Button.New();
        b.SetChild(v);
        b.AddCssClass("ory-cmb-card");
        // The "on" and "soon" CSS classes let styling mark connected and upcoming cards.
        if (it.Connected) b.AddCssClass("on");
        if (it.ComingSoon) b.AddCssClass("soon");
        b.SetTooltipText(it.Name ?? it.Slug);
        var slug = it.Slug;
        b.OnClicked += (_, _) =>
        {
            // "Em breve": o catálogo lista, mas ainda não dá para ligar — só avisa.
            if (it.ComingSoon) { Toast(T("integ_coming_soon_toast")); return; }
            _ = ShowDetailAsync(slug);
        };
        return b;
    }

    #endregion

    #region Detalhe

    /// <summary>
    /// Catalog item fields win over detail fields for name, description and category; the detail's
    /// Connected flag drives the badge and logo state.
    /// </summary>
    private static Box Header(ConnectorDetail d, CatalogItem? item)
    {
        var text = VBox(6);
        text.SetHexpand(true);
        text.Append(Ui.Label(item?.Name ?? d.Name ?? d.Slug, "ory-cmb-h2"));
        text.Append(Muted(item?.Description ?? d.Description ?? "", "ory-cmb-sub"));
        var meta = Wrap.New();
        meta.SetChildSpacing(8);
        meta.SetLineSpacing(6);
        meta.SetAlign(0);
        // With no category on either side, the pill shows only the bullet.
        meta.Append(Pill("• " + (item?.CategoryLabel ?? d.Category ?? "")));
        meta.Append(Pill(T("integ_badge_live_full"), "accent"));
        meta.Append(Pill(T(d.Connected ? "integ_detail_connected" : "integ_detail_not_connected"),
                         d.Connected ? "ok" : ""));
        text.Append(meta);
        var row = Row(18, Logo(d.Logo, 56, d.Connected), text);
        row.AddCssClass("ory-cmb-section");
        return row;
    }

    // A página de detalhe: as seções próprias do slug e depois o rodapé comum.
    private IEnumerable<Widget> Body(ConnectorDetail d, CatalogItem? item)
    {
        foreach (var w in Main(d, item)) yield return w;
        foreach (var w in Tail(d.Slug)) yield return w;
    }

    private IEnumerable<Widget> Main(ConnectorDetail d, CatalogItem? item)
    {
        // Display name for SettingsSection, with the same fallback order as Header.
        var name = item?.Name ?? d.Name ?? d.Slug;
        switch (d.Slug)
        {
            case "whatsapp":
                yield return WhatsAppSection();
                yield return RulesSection(true);
                break;
            case "telegram":
                yield return TelegramSection();
                yield return RulesSection(false);
                break;
            case "widget":
                yield return WidgetSection(d);
                break;
            case "phone":
                yield return PhoneSection(d);
                break;
            case "wordpress":
                yield return PluginSection(d);
                yield return WordPressSection(d);
                break;
            case "woocommerce":
                yield return PluginSection(d);
                break;
            case "telronex_code":
                yield return CodeSection(d);
                break;
            case "n8n":
                yield return N8nSection(d);
                break;
            default:
                // OAuth slugs get only the OAuth section. Shopify gets its app section and then
                // falls through to keys and settings; nuvemshop stops after its app section.
                if (ConnectorsService.IsOAuth(d.Slug)) { yield return OAuthSection(d); break; }
                if (d.Slug == "shopify") yield return ShopifyAppSection();
                if (d.Slug == "nuvemshop") { yield return NuvemshopAppSection(); break; }
                // Instagram and Facebook get the messenger section and keys but no settings
                // section; every other slug that reaches this point gets keys and settings.
                if (d.Slug is "instagram" or "facebook")
                    yield return MsgrSection(d);
                yield return KeysSection(d);
                if (d.Slug is not ("instagram" or "facebook"))
                    yield return SettingsSection(d, name);
                break;
        }
    }

    // Seção "Como conectar" (com link para a Central quando há guia) + "Custo por mensagem".
    private static Box Help(string slug, string titleKey = "integ_ch_howto_title",
        string? article = null, bool channel = false)
    {
        var column = VBox(12);
        // A null HowTo result means there is no guide, so only the cost box is shown.
        var steps = ConnectorsService.HowTo(slug);
        if (steps is not null)
        {
            // An explicit article wins; channel pages default to the shared channels article;
            // otherwise there is no help-center link.
            var articleUrl = article ?? (channel ? "channels-as-connectors" : null);
            column.Append(Box(channel ? "\uf059" : "\uf084", T(titleKey),
                Steps(steps.Select(k => Strings.Get(L, k)),
                    articleUrl is null ? null : T("integ_ch_help_center"),
                    articleUrl is null ? null : ConnectorsService.Help(L, articleUrl)), "ory-cmb-accent"));
        }
        // The cost text's {n} placeholder is always filled with 1.
        column.Append(Box("\uf0e7", T("integ_cost_title"),
            Muted(T("integ_cost_desc").Replace("{n}", "1")), "ory-cmb-warn"));
        return column;
    }

    /// <summary>
    /// Resolves to the user's choice in PanelKit's confirm dialog, with the localized cancel label.
    /// </summary>
    private Task<bool> AskAsync(string question, string ok) =>
        PanelKit.ConfirmAsync(_page, question, ok, T("x_cancel"));

    // Teto do plano: aviso + botão que leva aos planos.
    private Box Upgrade(string text)
    {
        var box = VBox(12);
        box.Append(Row(8, Icon("\uf023", 13, "ory-cmb-warn"), Muted(text, "ory-cmb-warntext")));
        var plans = PanelKit.Primary(T("integ_ch_see_plans"), null, "solid");
        plans.SetHalign(Align.Start);
        // Opens billing scrolled to its plans anchor.
        plans.OnClicked += (_, _) => _openPage("billing", "/billing#plans");
        box.Append(plans);
        return box;
    }

    // Repete o passo até a página trocar; erro de rede só vai para o log.
    private static async Task LoopAsync(Func<Task> step, int ms, CancellationToken ct)
    {
        // The step runs right away and then every ms milliseconds; a token that is already
        // cancelled skips it entirely.
        while (!ct.IsCancellationRequested)
        {
            try { await step(); }
            catch (ApiException e) { Console.Error.WriteLine("connector poll: " + e.Message); }
            try { await Task.Delay(ms, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    #endregion

    #region Canais de mensagem (WhatsApp)

    // Estado + QR/pareamento à esquerda, "Como conectar" à direita.
    private Box WhatsAppSection()
    {
        var status = VBox(0);
        var body = VBox(12);
        var left = VBox(14);
        left.Append(status);
        left.Append(body);
        // Status, body and the extra box stack in the left column; status and body are refilled by
        // the poll below.
        left.Append(WaMoreBox());

        var help = Help("whatsapp", "integ_ch_howto_title", null, true);
        // Starts a new live token, which also cancels the previous view's polls.
        var page = NewLive();
        // Mode is kept between polls: it changes only when the server response shows a QR, Meta
        // pairing or give-up state, or when a helper callback resets it.
        var mode = "qr";
        (bool, int?)? shown = null;
        PairingMeta? meta = null;

        _ = LoopAsync(async () =>
        {
            var f = await _svc.WhatsAppAsync();
            // Drops responses that arrive after the user left this view.
            if (!IsCurrent(page)) return;
            meta = f.Meta;

            // While a retry countdown is active, the body is cleared and only the stopped-instance
            // status is shown.
            if (f.RetryIn is { } secs && secs > 0)
            {
                // Instância parada: mostra quanto falta para tentar de novo.
                ReplaceChild(status, () => Gtk.Box.New(Orientation.Vertical, 0), Status(false,
                    FormatWaRetry(T("wa_retry"), secs, T("wa_retry_mmss"), CultureInfo.InvariantCulture),
                    label: T("wa_instanceStopped"), live: true));
                Clear(body);
                return;
            }

            // Status text: connected; "scan" while a QR or Meta pairing exists; otherwise
            // disconnected. The number is added only when connected and known.
            ReplaceChild(status, () => Gtk.Box.New(Orientation.Vertical, 0), Status(f.Connected,
                T(f.Connected ? "wa_conn" : f.Qr is not null || f.Meta is not null ? "wa_scan" : "wa_disc"),
                label: f.Connected && f.Number is not null
                    ? T("wa_connectedNumber") + ConnectorsService.FormatNumber(f.Number) : null));
            // Precedence: the server's "nowa" mode, then a QR, then Meta data; with none of these
            // the previous mode stays.
            mode = f.WaMode == "nowa" ? "nowa" : f.Qr is not null ? "qr" : f.Meta is not null ? "meta" : mode;

            var r = await _svc.WhatsAppRulesAsync();
            if (r.Ok == true) rules = r;

            // The hash stands for the QR string, so a new QR triggers a redraw while an unchanged
            // one does not.
            var showQr = f.Qr?.GetHashCode();
            // Mesmo estado → o laço não refaz o corpo.
            if (mode != "meta" && shown == (f.Connected, showQr)) return;
            shown = (f.Connected, showQr);
            Clear(body);
            if (f.Connected)
            {
                // Connected but with no number and no pairing in progress: the only action offered
                // is a restart back to QR mode.
                if (f.Number is null && mode == "qr" && !f.QrGenerated && f.Qr is null && f.Meta is null)
                {
                    body.Append(Ui.Label(T("wa_connectedNoNumber"), "ory-cmb-muted"));
                    body.Append(Button(T("wa_reconnect"),
                        () => _ = WaRestartAsync(body, () => mode = "qr")));
                }
                else
                {
                    body.Append(SavedSecretRow("whatsapp", T("wa_secret")));
                    var disc = Button(T("wa_disc"), () => _ = WaDisconnectAsync(body));
                    disc.AddCssClass("destructive-action");
                    body.Append(disc);
                }
                return;
            }

            if (mode == "nowa")
            {
                body.Append(Rich(T("wa_giveupDetail"), "ory-cmb-muted"));
                body.Append(Button(T("wa_giveupReset"),
                    () => _ = WaResetAsync(body, () => mode = "qr"), suggested: true));
                return;
            }

            if (mode == "qr")
            {
                if (f.Qr is { } url)
                {
                    body.Append(WaQrImage(url));
                    var free = Button(T("wa_reuse"), () => _ = WaRestartAsync(body, () => mode = "qr"));
                    free.SetHalign(Align.Center);
                    body.Append(free);
                }
                else if (f.QrGenerated) body.Append(Spinner(T("wa_waiting")));
                else
                {
                    body.Append(Rich(T("wa_pairDetail"), "ory-cmb-muted"));
                    body.Append(Button(T("wa_pairQr"), () => _ = WaStartFreeAsync(body, () => mode = "qr"),
                        suggested: true));
                    // Sem número guardado, "Novo número" só troca por outro QR.
                    if (f.Number is not null)
                        body.Append(Button(T("wa_pairOther"),
                            () => _ = WaResetAsync(body, () => mode = "meta")));
                }
                return;
            }

            if (mode == "meta")
            {
                // A Meta QR takes priority over the other Meta sub-states.
                if (meta?.Qr is { } surl)
                {
                    body.Append(WaQrImage(surl));
                    body.Append(Row(8, Message("\uf128", T("wa_reg_wait"), "ory-cmb-muted")));
                    body.Append(Button(T("wa_reg_reset"), () => _ = MetaCancelAsync(body, () => mode = "qr")));
                    return;
                }
                body.Append(Rich(T("wa_reg_detail"), "ory-cmb-muted"));
                // Código de verificação numa tela própria.
                if (meta?.CodeMethod is not null)
                {
                    body.Append(MetaVerifyCard(body, () => mode = "qr"));
                    return;
                }
                // When not waiting for email, shows the verified name or phone, then either the
                // retry text or the acknowledgement with start.
                if (meta?.AwaitingEmail != true)
                {
                    var phoneLabel = meta?.VerifiedName ?? meta?.DisplayPhoneNumber;
                    if (phoneLabel is not null) body.Append(Muted(phoneLabel));
                    if (meta?.RetryIn is not null)
                        body.Append(Ui.Label(MetaRetryText(meta, body), "ory-cmb-danger"));
                    else
                    {
                        // The compliance date, when present, is appended to the acknowledgement
                        // text; otherwise the text stands alone.
                        var date = meta?.CompliantDate is { } d ? ConnectorsService.FormatDate(d, CultureInfo.InvariantCulture) : null;
                        body.Append(Ui.Label(string.IsNullOrEmpty(date) ? T("wa_reg_ack") : T("wa_reg_ack") + " " + date, "ory-cmb-muted"));
                        body.Append(Button(T("wa_reg_start"), () => _ = MetaStartAsync(body, () => mode = "qr"), suggested: true));
                    }
                    return;
                }
                // Waiting for email: the verify area is built and its submit action runs right
                // away.
                var (area, email, submit) = BuildMetaVerifyArea(body, () => mode = "qr");
                body.Append(area);
                submit();
            }
        }, 3000, page);

        // The poll keeps running after this returns; it stops when the live token is cancelled.
        return Section("\uf1e6", T("integ_detail_connection"), Columns(left, help));
    }

    // Pareamento por número: gera o código para digitar no WhatsApp do aparelho.
    private void PairForm(Box body, Action back)
    {
        Clear(body);
        body.Append(Ui.Label("● " + T("wa_disc"), "ory-cmb-danger"));
        body.Append(Muted(T("wa_pairNum")));
        // The country-code entry is prefilled from the UI language: Br and Es each have their own
        // prefix, and every other language gets the third.
        var cc = PanelKit.Entry("", "+" + (L == Lang.Br ? "55" : L == Lang.Es ? "34" : "351"));
        cc.SetMaxWidthChars(6);
        cc.SetWidthChars(6);
        var num = PanelKit.Entry("912 345 678", "");
        num.SetHexpand(true);
        var row = Row(8, cc, num);
        row.SetSizeRequest(320, -1);
        row.SetHalign(Align.Start);
        body.Append(row);
        var err = Ui.Label("", "ory-cmb-danger", true);
        body.Append(err);

        var gen = PanelKit.Primary(T("wa_pairGen"), "\uf084", "solid");
        var backBtn = Button.NewWithLabel(T("wa_pairBack"));
        backBtn.AddCssClass("ory-cmb-linkbtn");
        backBtn.OnClicked += (_, _) => back();
        body.Append(Row(14, gen, backBtn));

        gen.OnClicked += async (_, _) =>
        {
            // Only digits from the country code are kept, so "+55" becomes "55"; a null result
            // from PairNumber means invalid input.
            var number = ConnectorsService.PairNumber(num.GetText(),
                new string(cc.GetText().Where(char.IsDigit).ToArray()));
            if (number is null) { err.SetText(T("wa_pairNumErr")); return; }

            Clear(body);
            body.Append(Ui.Label(T("wa_pairGenning"), "ory-cmb-row-title"));
            body.Append(Muted(T("wa_pairWait")));
            string? code = null;
            try
            {
                // The code request is given up after 35 seconds, and the timeout is handled like
                // an API error.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(35));
                code = await _svc.PairingCodeAsync(number, cts.Token);
            }
            catch (Exception e) when (e is ApiException or OperationCanceledException)
            {
                Console.Error.WriteLine("wa pair: " + e.Message);
            }

            Clear(body);
            // An empty or missing code shows an error with a retry that rebuilds the whole form.
            if (string.IsNullOrEmpty(code))
            {
                body.Append(Ui.Label(T("wa_pairErr"), "ory-cmb-danger", true));
                var retry = PanelKit.Primary(T("wa_pairGen"), null, "solid");
                retry.OnClicked += (_, _) => PairForm(body, back);
                var again = Button.NewWithLabel(T("wa_pairBack"));
                again.AddCssClass("ory-cmb-linkbtn");
                again.OnClicked += (_, _) => back();
                body.Append(Row(14, retry, again));
                return;
            }

            body.Append(Rich(T("wa_pairSteps"), "ory-cmb-text"));
            var codeLabel = Ui.Label(code, "ory-cmb-pair-code");
            codeLabel.SetHalign(Align.Start);
            codeLabel.SetSelectable(true);
            body.Append(codeLabel);
            var copy = PanelKit.Primary(T("wa_pairCopy"), "\uf0c5", "regular");
            copy.OnClicked += (_, _) =>
            {
                // Dashes are removed when copying, so "ABCD-1234" is copied as "ABCD1234".
                PanelKit.Copy(copy, codeLabel.GetText().Replace("-", ""));
                Toast(T("wa_pairCopied"));
            };
            var done = Button.NewWithLabel(T("wa_pairBack"));
            done.AddCssClass("ory-cmb-linkbtn");
            done.OnClicked += (_, _) => back();
            body.Append(Row(14, copy, done));

            // O código pode ser renovado enquanto o dono não digita — segue o atual.
            var ct = _live?.Token ?? CancellationToken.None;
            _ = LoopAsync(async () =>
            {
                var current = await _svc.PairingCodeCurrentAsync(ct);
                // Empty answers keep the code already shown.
                if (!string.IsNullOrEmpty(current)) codeLabel.SetText(current);
            }, 3000, ct);
        };
    }

    #endregion

    #region Telegram

    private Box TelegramSection()
    {
        var left = VBox(14);
        // The async loader fills left; the extra box stays below it in lefts.
        var lefts = VBox(14);
        lefts.Append(left);
        lefts.Append(TgMoreBox());
        var help = Help("telegram", "integ_ch_howto_title", null, true);
        // The section returns at once and fills in when TelegramAsync completes; help is passed in
        // so it can be hidden.
        _ = TelegramAsync(left, help);
        return Section("\uf1e6", T("integ_detail_connection"), Columns(lefts, help));
    }

    private async Task TelegramAsync(Box left, Box help)
    {
        TelegramState st;
        // A failed load leaves only an error label, with no retry.
        try { st = await _svc.TelegramAsync(); }
        catch (ApiException e)
        {
            Console.Error.WriteLine("telegram: " + e.Message);
            left.Append(Ui.Label(T("integ_ch_error"), "ory-cmb-danger"));
            return;
        }
        if (st.Connected)
        {
            // Ligado, a coluna da direita não dá mais nada.
            help.SetVisible(false);
            left.Append(Status(true, T("integ_detail_connected")
                + (string.IsNullOrEmpty(st.BotUsername) ? "" : " · @" + st.BotUsername)));
            left.Append(SavedSecretRow("telegram", T("integ_ch_tg_token")));
            var disc = PanelKit.Danger(T("integ_ch_disconnect"), "\uf127", "solid");
            disc.SetHalign(Align.Start);
            disc.OnClicked += async (_, _) =>
            {
                // The disconnect needs confirmation; the detail is reloaded even if the call
                // fails, so the view shows the server's actual state.
                if (!await AskAsync(T("wp_confirm_disconnect"), T("integ_ch_disconnect"))) return;
                try { await _svc.TelegramDisconnectAsync(); }
                catch (ApiException e) { Console.Error.WriteLine("telegram disconnect: " + e.Message); }
                _ = ShowDetailAsync("telegram");
            };
            left.Append(disc);
            return;
        }
        left.Append(Status(false, T("integ_detail_not_connected")));
        // Teto do plano atingido: em vez do campo do token, o convite para trocar de plano.
        if (st.Allowed == false)
        { left.Append(Upgrade(T("integ_ch_upgrade"))); return; }

        left.Append(Muted(T("integ_ch_tg_how")));
        var (wrap, value, _) = Field(T("integ_ch_tg_token"), "123456789:AA...", true);
        left.Append(wrap);
        var go = PanelKit.Primary(T("integ_ch_tg_connect"), "\uf2c6", "brands");
        go.SetHalign(Align.Start);
        go.OnClicked += async (_, _) =>
        {
            var token = value();
            // An empty token is ignored without a message.
            if (token.Length == 0) return;
            // The button is disabled during the request to stop duplicate submits.
            go.SetSensitive(false);
            try
            {
                var res = await _svc.TelegramConnectAsync(token);
                // Either Ok or Connected counts as success; the detail is reloaded, so the button
                // is not re-enabled.
                if (res.Ok == true || res.Connected == true)
                {
                    Toast(T("integ_ch_connected_ok"));
                    _ = ShowDetailAsync("telegram");
                    return;
                }
                // On failure, the server's detail message is shown if present, and the button is
                // enabled again.
                Toast(res.Detail ?? T("integ_ch_error"));
            }
            catch (ApiException e) { Toast(e.Detail ?? T("integ_ch_error")); }
            go.SetSensitive(true);
        };
        left.Append(go);
    }

    #endregion
}
