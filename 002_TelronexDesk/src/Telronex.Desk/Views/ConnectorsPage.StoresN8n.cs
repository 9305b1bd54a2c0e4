/*
 * Builds two parts of the connectors page with GTK and Adwaita widgets: the store-app section, and
 * the n8n integration panel. The store section loads the stores linked to the Nuvemshop or Shopify
 * app from `_svc` and adds one status row per store. Shopify rows also get a hidden knowledge
 * panel with search and a free-form question box. The n8n panel keeps its state in `_n8` and
 * redraws the whole `_n8Root` box through `N8nPaint`. Each async loader stores its result in `_n8`
 * and repaints when it finishes, so the panel first shows what is known and fills in as data
 * arrives. Small builders such as `Block`, `H2`, `Link`, `Alert`, `TableRow` and `Empty` supply
 * the shared layout pieces.
 */
using System.Globalization;
using Adw;
using Gdk;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Connectors;
using Telronex.Core.I18n;

namespace Telronex.Desk.Views;

internal sealed partial class ConnectorsPage : IPanelPage, IEmbeddable
{
    /// <summary>
    /// Left column holds the install button and the store list; right column holds setup steps and
    /// a cost notice. The store fetch is started without awaiting, so the section returns at once
    /// and store rows are added to `stores` when the fetch ends.
    /// </summary>
    Box NuvemshopAppSection()
    {
        var left = PanelKit.VBox(12);
        left.Append(PanelKit.Muted(T("nvs_app_desc"), "ory-cmb-sub"));
        var install = PanelKit.Primary(T("nvs_app_install"), "\uF0C2");
        install.Halign = Align.Start;
        install.OnClicked += (_, _) => Browse(ConnectorsService.NuvemshopInstallUrl);
        left.Append(install);
        left.Append(Ui.Label(T("nvs_app_stores"), "ory-cmb-row-title"));
        var stores = PanelKit.VBox(6);
        left.Append(stores);
        StoresAsync(stores, false);
        var right = PanelKit.VBox(12);
        right.Append(PanelKit.Box("\uF1E6", T("nvs_howto_title"),
            PanelKit.Steps(Enumerable.Range(1, 3).Select(i => T($"howto_nuvemshop_{i}"))), "ory-cmb-accent"));
        right.Append(PanelKit.Box("\uF0E7", T("integ_cost_title"),
            PanelKit.Muted(T("integ_cost_desc").Replace("{n}", "1")), "ory-cmb-warn"));
        return PanelKit.Section("\uF0C2", T("nvs_app_title"), PanelKit.Columns(left, right));
    }

    /// <summary>Lojas ligadas ao app, com status do chat e ações por loja.</summary>
    async Task StoresAsync(Box box, bool shopify)
    {
        // The prefix picks the key family, so `shopify` true turns `p + "none"` into
        // `shp_app_none`.
        string p = shopify ? "shp_app_" : "nvs_app_";
        AppStores res;
        try
        {
            // Only `ApiException` is handled here; a failed fetch shows the same "none" text as an
            // empty list.
            res = shopify ? await _svc.ShopifyStoresAsync() : await _svc.NuvemshopStoresAsync();
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("stores: " + e.Message);
            box.Append(PanelKit.Muted(T(p + "none")));
            return;
        }
        // A null store list is treated like an empty one.
        var stores = res.Stores ?? new List<AppStore>();
        if (stores.Count == 0)
        {
            box.Append(PanelKit.Muted(T(p + "none")));
            return;
        }
        foreach (var s in stores)
        {
            var last = s.LastSync;
            // Precedence: an uninstalled store wins, then `plan_required` from the last sync.
            // After that Shopify uses `ChatInstalled` and Nuvemshop uses the last sync's chat
            // value. For example, an active Nuvemshop store with no `LastSync` gets
            // `nvs_app_pending`.
            string chat = s.Status == "uninstalled" ? T(p + "uninstalled")
                : last?.Chat == "plan_required" ? T(p + "chat_plan")
                : shopify ? T(s.ChatInstalled ? "shp_app_chat_on" : "shp_app_chat_off")
                : T(last?.Chat == "installed" ? "nvs_app_chat_on" : "nvs_app_pending");
            // A null `LastSync` makes the comparison false, so the suffix appears only when pages
            // were synced. With 12 pages it reads " · synced: 12 pages" in the account language;
            // it already starts with its own separator.
            string pages = last?.Pages > 0 ? $" · {T(p + "synced")}: {last.Pages} {T(p + "pages")}" : "";
            // The row shows as healthy only for an active store whose chat is installed, judged
            // the same way as the label above.
            bool ok = s.Status == "active" && (shopify ? s.ChatInstalled : last?.Chat == "installed");
            Widget? action = null;
            // Active Nuvemshop stores get one resync button; other Nuvemshop stores get no action.
            if (!shopify && s.Status == "active")
            {
                var sync = PanelKit.Secondary(T("nvs_app_resync"));
                string id = s.Key;
                sync.OnClicked += async (_, _) =>
                {
                    // The button is disabled during the call and for 60 seconds after it, whether
                    // the call succeeded or not.
                    sync.Sensitive = false;
                    try
                    {
                        await _svc.NuvemshopSyncAsync(id);
                        Toast(T("nvs_app_resync_ok"));
                    }
                    catch (ApiException) { Toast(T("integ_detail_load_failed")); }
                    await Task.Delay(60000);
                    sync.Sensitive = true;
                };
                action = sync;
            }
            Box? brain = null;
            if (shopify && s.Status == "active")
            {
                string id = s.Key;
                // The knowledge box starts hidden and is appended under the store row further
                // down; the toggle button shows or hides it.
                brain = PanelKit.VBox();
                brain.Visible = false;
                var host = brain;
                var mem = PanelKit.Secondary(T(""), "\uF5DC");
                mem.OnClicked += (_, _) =>
                {
                    bool show = !host.Visible;
                    host.Visible = show;
                    PanelKit.SetText(mem, T(show ? "shp_mb_hide" : "shp_mb_show"));
                    // The knowledge is fetched again, without awaiting, every time the panel is
                    // opened.
                    if (show) MiniBrainAsync(id, host);
                };
                var sync = PanelKit.Secondary(T("shp_app_resync"));
                sync.OnClicked += async (_, _) =>
                {
                    sync.Sensitive = false;
                    try
                    {
                        await _svc.ShopifySyncAsync(id);
                        Toast(T("shp_app_resync_ok"));
                    }
                    catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
                    {
                        Toast(T("integ_detail_load_failed"));
                    }
                    await Task.Delay(60000);
                    sync.Sensitive = true;
                };
                var unlink = PanelKit.Secondary(T("shp_app_unlink"));
                unlink.OnClicked += async (_, _) =>
                {
                    // There is no re-enable step: after the call, whatever its outcome, the whole
                    // list is cleared and rebuilt with fresh buttons.
                    unlink.Sensitive = false;
                    try
                    {
                        await _svc.ShopifyUnlinkAsync(id);
                        Toast(T("shp_app_unlink_ok"));
                    }
                    catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
                    {
                        Toast(T("integ_detail_load_failed"));
                    }
                    while (box.GetFirstChild() is { } w) box.Remove(w);
                    await StoresAsync(box, shopify);
                };
                var acts = Box.New(Orientation.Horizontal, 6);
                acts.Append(mem);
                acts.Append(sync);
                acts.Append(unlink);
                action = acts;
            }
            // Uses the first non-null of `Name`, `Shop` and `Key`, then domain and chat label,
            // skipping empty parts. The pages suffix is appended after the join.
            string line = string.Join(" · ",
                new[] { s.Name ?? s.Shop ?? s.Key, s.Domain, chat }.Where(x => !string.IsNullOrEmpty(x))) + pages;
            box.Append(PanelKit.Status(ok, line, action));
            // A null sales line means no sales row for this store.
            string? sales = s.SalesLine(T("shp_sales"));
            if (sales != null)
                box.Append(PanelKit.Row(6, PanelKit.Icon("\uF81D", 12, "ory-cmb-ok"), Ui.Label(sales, "ory-cmb-ok")));
            if (brain != null) box.Append(brain);
        }
    }

    /// <summary>O que o assistente aprendeu da loja: resumo, itens e pergunta livre.</summary>
    async Task MiniBrainAsync(string id, Box host)
    {
        while (host.GetFirstChild() is { } old) host.Remove(old);
        // A "..." placeholder stays until the knowledge call returns; the host is then cleared
        // again before real content is added.
        host.Append(PanelKit.Muted("..."));
        var k = await _svc.ShopifyKnowledgeAsync(id);
        while (host.GetFirstChild() is { } w) host.Remove(w);
        // With no items the panel shows only the empty message and builds no card.
        if (k.Items.Count == 0)
        {
            host.Append(PanelKit.Muted(T("shp_mb_empty")));
            return;
        }
        var card = PanelKit.VBox(10);
        card.AddCssClass("ory-cmb-card");
        card.Append(PanelKit.Row(6, Ui.Fa("\uF5DC", 13, false), Ui.Label(T("shp_mb_title"), "ory-cmb-row-title")));
        card.Append(PanelKit.Muted(
            $"{k.Count("product")} {T("shp_mb_products")} · {k.Count("page")} {T("shp_mb_pages")} · {k.Count("policy")} {T("shp_mb_policies")}"));
        // The summary expander appears only when the summary has text.
        if (k.Summary.Length > 0)
        {
            var exp = Expander.New(T("shp_mb_summary"));
            var sum = Ui.Label(k.Summary, "ory-small", true);
            sum.Selectable = true;
            sum.Xalign = 0f;
            exp.SetChild(sum);
            card.Append(exp);
        }
        var q = SearchEntry.New();
        q.SetPlaceholderText(T("shp_mb_search"));
        card.Append(q);
        var list = PanelKit.VBox();
        var scroll = ScrolledWindow.New();
        scroll.SetChild(list);
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.MaxContentHeight = 320;
        scroll.PropagateNaturalHeight = true;
        card.Append(scroll);
        // The list is filled once with the current search text and refilled on every search
        // change, always from the same loaded `k`.
        KnowledgeList(k, q, list);
        q.OnSearchChanged += (_, _) => KnowledgeList(k, q, list);
        card.Append(Ui.Label(T(""), "ory-cmb-row-title"));
        var ask = Entry.New();
        ask.SetPlaceholderText(T(""));
        ask.Hexpand = true;
        var go = PanelKit.Primary(T(""), null);
        var answer = Ui.Label("", "ory-cmb-row-title", true);
        answer.Xalign = 0f;
        answer.Selectable = true;
        // Questions go through `KnowledgeAsk`, which uses its own entry, button and answer label.
        go.OnClicked += (_, _) => KnowledgeAsk(k, ask, go, answer);
        card.Append(PanelKit.Row(8, ask, go));
        card.Append(answer);
        card.Append(PanelKit.Muted(T("")));
        host.Append(card);
    }

    /// <summary>The shop's knowledge that matches the search, one source a row.</summary>
    static void KnowledgeList(StoreKnowledge k, SearchEntry q, Box list)
    {
        while (list.GetFirstChild() is { } old) list.Remove(old);
        // Rebuilds the rows from scratch with the items `Find` returns for the current query.
        foreach (var f in k.Find(q.GetText()))
        {
            var col = PanelKit.VBox(2);
            col.AddCssClass("ory-cmb-topline");
            // The title is HTML-escaped because `SetMarkup` parses Pango markup; the URL is
            // escaped as well before it goes into `href`.
            var title = System.Net.WebUtility.HtmlEncode(f.Title);
            var fact = Gtk.Label.New(null);
            fact.SetMarkup(f.Url is { } u ? $"<a href=\"{System.Net.WebUtility.HtmlEncode(u)}\">{title}</a>" : title);
            fact.SetXalign(0);
            var head = PanelKit.Row(8, Ui.Fa(f.Glyph, 12, false), fact);
            // Price and snippet are shown only when present.
            if (f.Price is { } p) head.Append(PanelKit.Muted("· " + p, "ory-cmb-muted"));
            col.Append(head);
            if (f.Snippet is { } sn) { var l = Ui.Label(sn, "ory-small", true); l.SetXalign(0); col.Append(l); }
            list.Append(col);
        }
    }

    /// <summary>Tries a question against the AI that knows the shop.</summary>
    async void KnowledgeAsk(StoreKnowledge k, Entry ask, Button go, Label answer)
    {
        // A blank question or one made only of spaces does nothing.
        var text = ask.GetText().Trim();
        if (text.Length == 0) return;
        go.SetSensitive(false);
        answer.SetText("...");
        // A null reply shows the failure text. The button is re-enabled after a reply or an
        // `ApiException`.
        try { answer.SetText(await _svc.TryAsync(text) ?? T("integ_detail_load_failed")); }
        catch (ApiException e) { answer.SetText(T("integ_detail_load_failed")); Console.Error.WriteLine("knowledge try: " + e.Message); }
        go.SetSensitive(true);
    }

    /// <summary>Cor legível na luz e na escuridão.</summary>
    private static string[] N8nColors =>
        StyleManager.GetDefault().GetDark() ? N8nDarkColors : N8nLightColors;

    /// <summary>Campo do catálogo na língua da conta.</summary>
    string N8(string key) => T("n8d_" + key);

    /// <summary>Campo do catálogo com os marcadores preenchidos aqui.</summary>
    string N8(string key, string a, string va, string? b = null, string? vb = null)
    {
        // Fills up to two `{name}` markers. For example `N8("no_n8n_since", "t", "14:05")`
        // replaces `{t}`; with `b` null only the first marker is filled.
        string s = T("n8d_" + key).Replace("{" + a + "}", va);
        return b == null ? s : s.Replace("{" + b + "}", vb);
    }

    /// <summary>
    /// Formats with group separators and no decimals in the culture for `L`; 12345.6 becomes
    /// "12,346" under an English culture.
    /// </summary>
    static string Num(double n) =>
        n.ToString("N0", ConnectorsService.Culture(L));

    /// <summary>API ligada: conectado e no modo api.</summary>
    bool N8nApiOn => _n8.D.Connected && ConnectorDetail.Str(_n8.D.SiteInfo, "mode") == "api";

    // ---------- Seção de Integrações do n8n ----------

    Widget N8nSection(ConnectorDetail d)
    {
        // Each build starts fresh state. A pending `_n8nNext` tab is used once and then cleared;
        // otherwise the panel opens on the overview.
        _n8 = new N8nState { D = d, Tab = _n8nNext ?? "overview" };
        _n8nNext = null;
        (_n8Root.GetParent() as Box)?.Remove(_n8Root);
        N8nPaint();
        // Costs always load. Overview and templates load only in API mode, and none of the loaders
        // is awaited.
        N8nCostsAsync();
        if (N8nApiOn)
        {
            N8nOverviewAsync();
            N8nTemplatesAsync();
        }
        return _n8Root;
    }

    async Task N8nCostsAsync()
    {
        try
        {
            _n8.Costs = await _svc.N8nCostsAsync();
            // Costs are only shown on the start screen or the API tab, so other tabs are not
            // repainted.
            if (!N8nApiOn || _n8.Tab == "api") N8nPaint();
        }
        catch (ApiException e) { Console.Error.WriteLine("n8n costs: " + e.Message); }
    }

    async Task N8nOverviewAsync()
    {
        try { _n8.Ov = await _svc.N8nOverviewAsync(_n8.Days); }
        catch (ApiException e)
        {
            Console.Error.WriteLine("n8n overview: " + e.Message);
            // A failure keeps any earlier overview. If there is none, an all-zero one with empty
            // lists is used so the views still have data.
            _n8.Ov ??= new N8nOverview(true, false,
                new N8nKpi(0, 0, 0, 0, null, null, 0, 0, 0, 0, null, null),
                new N8nChart(new(), new()), new(), new(),
                new(),
                new N8nHealth(false, null, null));
        }
        // Repaints only if the page is still showing n8n when the load ends.
        if (_slug == "n8n") N8nPaint();
    }

    async Task N8nTemplatesAsync()
    {
        try { _n8.Tpl = await _svc.N8nTemplatesAsync(L); }
        catch (ApiException e)
        {
            Console.Error.WriteLine("n8n templates: " + e.Message);
            // A failed template load leaves an empty list, so the templates tab shows no count.
            _n8.Tpl = new();
        }
        if (_slug == "n8n") N8nPaint();
    }

    void N8nGo(string tab)
    {
        // Switching tabs closes any open drawer, redraws the panel and calls `Top`.
        _n8.Tab = tab;
        CloseDrawer();
        N8nPaint();
        Top();
    }

    /// <summary>Cabeçalho, abas, conteúdo.</summary>
    void N8nPaint()
    {
        // Every paint rebuilds the panel. Without API mode it shows only the header and the start
        // view, with no tabs.
        PanelKit.Clear(_n8Root);
        _n8Root.Append(N8nHead());
        if (!N8nApiOn) { _n8Root.Append(N8nStart()); return; }
        _n8Root.Append(N8nTabBar());
        // An unknown tab name falls back to the overview.
        switch (_n8.Tab)
        {
            case "automations": _n8Root.Append(N8nAutomations()); break;
            case "templates": _n8Root.Append(N8nTemplates()); break;
            case "api": _n8Root.Append(N8nApi()); break;
            case "settings": _n8Root.Append(N8nSettings()); break;
            default: _n8Root.Append(N8nOverviewView()); break;
        }
    }

    static Box Block(Widget content)
    {
        var b = PanelKit.VBox(); b.AddCssClass("ory-cmb-section"); b.Append(content); return b;
    }

    static Box H2(string title, Widget? right = null)
    {
        // The title expands so any right-hand widget is pushed to the end of the row.
        var l = Ui.Label(title, "ory-cmb-h3"); l.Hexpand = true;
        var row = PanelKit.Row(10, l);
        if (right != null) { right.Valign = Align.Center; row.Append(right); }
        return row;
    }

    /// <summary>Ação discreta com cara de link.</summary>
    static Button Link(string text, Action go, string? glyph = null)
    {
        // A plain button styled as a link; the text doubles as its tooltip and the optional glyph
        // goes after it.
        var b = Button.New();
        var row = PanelKit.Row(6, Ui.Label(text, "ory-cmb-link"));
        if (glyph != null) row.Append(PanelKit.Icon(glyph, 10, "ory-cmb-accent"));
        b.SetChild(row); b.AddCssClass("ory-cmb-linkbtn");
        b.TooltipText = text;
        b.OnClicked += (_, _) => go();
        return b;
    }

    Label N8Pill(string kind)
    {
        var (text, tone) = ConnectorsService.N8nPill(kind, L);
        // Maps service tones to pill styles: `ok` to `ok`, `fail` to `bad`, `wait` to `warn`, and
        // anything else to no style.
        return PanelKit.Pill(text, tone == "ok" ? "ok" : tone == "fail" ? "bad" : tone == "wait" ? "warn" : "");
    }

    private static Label Tag(string text, string tone = "") => PanelKit.Pill(text, tone);

    Box N8nHead()
    {
        bool api = N8nApiOn;
        var info = _n8.D.SiteInfo;
        string host = ConnectorDetail.Str(info, "host") ?? "";
        var logo = PanelKit.Icon("\uF542", 20, "ory-cmb-accent");
        logo.SetSizeRequest(48, 48);
        logo.AddCssClass("ory-cmb-logo");
        var titleCol = PanelKit.VBox(4);
        titleCol.Hexpand = true;
        titleCol.Append(Ui.Label("n8n", "ory-cmb-h1"));
        var sub = Gtk.Label.New("");
        // Translated text is escaped for markup; the host is shown in bold only in API mode.
        sub.SetMarkup(PanelKit.Esc(api ? N8("on") + " " : N8("off"))
                      + (api ? "<b>" + PanelKit.Esc(host) + "</b>" : ""));
        sub.AddCssClass("ory-cmb-muted");
        titleCol.Append(PanelKit.Row(8, Dot(api), sub));
        var head = PanelKit.Row(14, logo, titleCol);
        if (api)
        {
            var go = PanelKit.Primary(N8("new_auto"), "+");
            go.OnClicked += (_, _) => N8nGo("templates");
            var more = MenuButton.New();
            more.SetChild(Ui.Fa("\uF141", 13, false));
            more.TooltipText = N8("more");
            more.AddCssClass("ory-cmb-btn"); more.AddCssClass("secondary");
            var pop = Popover.New();
            var menu = PanelKit.VBox(4);
            var open = Button.NewWithLabel(N8("open_n8n"));
            open.AddCssClass("ory-cmb-linkbtn");
            // The menu closes first, then the n8n host opens over https.
            open.OnClicked += (_, _) => { pop.Popdown(); Browse("https://" + host); };
            var disc = Button.NewWithLabel(T("n8n_disconnect"));
            disc.AddCssClass("ory-cmb-linkbtn"); disc.AddCssClass("ory-cmb-danger");
            disc.OnClicked += (_, _) => { pop.Popdown(); N8nDisconnectAsync(); };
            menu.Append(open); menu.Append(PanelKit.Line()); menu.Append(disc);
            Ui.Margins(menu, 8, 10, 8, 10);
            pop.SetChild(menu); more.SetPopover(pop);
            var acts = PanelKit.Row(8, go, more);
            acts.Valign = Align.Center;
            head.Append(acts);
        }
        return head;
    }

    Box N8nTabBar()
    {
        var row = PanelKit.Row(6);
        var glyphs = new Dictionary<string, string>
            { ["overview"] = "\uE0E3", ["automations"] = "\uF0E7", ["templates"] = "\uF61F", ["api"] = "\uF084", ["settings"] = "\uF1DE" };
        foreach (var key in N8nTabs)
        {
            // Only the automations and templates tabs show a count: workflows from the overview
            // and loaded templates. A null or zero count shows no pill.
            int count = key == "automations" ? _n8.Ov?.Workflows?.Count ?? 0
                      : key == "templates" ? _n8.Tpl?.Count ?? 0 : 0;
            var inner = PanelKit.Row(7, Ui.Fa(glyphs[key], 11, false), Gtk.Label.New(N8("tab_" + key)));
            if (count > 0)
                inner.Append(PanelKit.Pill(count.ToString(CultureInfo.InvariantCulture)));
            var b = Button.New();
            b.SetChild(inner); b.AddCssClass("ory-cmb-tab");
            if (key == _n8.Tab) b.AddCssClass("on");
            b.TooltipText = N8("tab_" + key);
            // The key is copied into a local variable so each button's handler gets its own tab
            // name.
            string tab = key;
            b.OnClicked += (_, _) => N8nGo(tab);
            row.Append(b);
        }
        return row;
    }

    Box Empty(string glyph, string title, string text, string? btn)
    {
        var col = PanelKit.VBox(10);
        col.Halign = Align.Center;
        Ui.Margins(col, 24, 0, 24, 0);
        var mark = PanelKit.Icon(glyph, 18, "ory-cmb-accent");
        mark.SetSizeRequest(52, 52); mark.AddCssClass("ory-cmb-logo"); mark.Halign = Align.Center;
        col.Append(mark);
        var t = Ui.Label(title, "ory-cmb-h3"); t.Halign = Align.Center; col.Append(t);
        var m = PanelKit.Muted(text);
        m.Justify = Justification.Center; m.Xalign = 0.5f;
        col.Append(m);
        if (btn != null)
        {
            var go = PanelKit.Primary(btn, "+");
            go.Halign = Align.Center;
            // The empty-state button always leads to the templates tab.
            go.OnClicked += (_, _) => N8nGo("templates");
            col.Append(go);
        }
        return Block(col);
    }

    static Label Loading() => PanelKit.Muted(Strings.Get(L, "conn.integ_detail_loading"));

    string NoN8n(N8nOverview ov)
    {
        var n = ov.N8n;
        // Returns an empty string when there is no n8n health data or it is fine. Otherwise it
        // returns a message, with the local time "HH:mm" when the date can be read.
        if (n == null || n.Ok) return "";
        var at = ConnectorsService.N8nDate(n.At);
        return at is not { } t ? N8("no_n8n")
            : N8("no_n8n_since", "t", t.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture));
    }

    string Since(N8nOverview ov)
    {
        var st = ConnectorsService.N8nDate(ov.N8n?.Since);
        // Shows the since-time only when it is less than 7 days old; something 3 days old is
        // shown, 8 days old gives "".
        return st is { } at && DateTimeOffset.UtcNow - at < TimeSpan.FromDays(7)
            ? N8("since", "d", at.ToLocalTime().ToString("dd/MM HH:mm", CultureInfo.InvariantCulture)) : "";
    }

    /// <summary>O extrato do consumo, já no recorte do fluxo.</summary>
    void OpenStatement(string workflow)
    {
        // Workflow "wf 1" gives `/billing?channel=n8n&workflow_id=wf%201#extrato`; an empty
        // workflow drops the `workflow_id` part.
        _openPage("billing", "/billing?channel=n8n" + (string.IsNullOrEmpty(workflow) ? "" : "&workflow_id=" + Uri.EscapeDataString(workflow)) + "#extrato");
    }

    Box Alert(string glyph, string text, bool bad, string? action = null, Action? go = null)
    {
        var t = Ui.Label(text, "ory-cmb-text", true);
        t.Hexpand = true;
        var row = PanelKit.Row(10, PanelKit.Icon(glyph, 13, bad ? "ory-cmb-danger" : "ory-cmb-warn"), t);
        // The action button is added only when both its text and its callback are given.
        if (action != null && go != null)
        {
            var b = PanelKit.Secondary(action);
            b.OnClicked += (_, _) => go();
            b.Valign = Align.Center;
            row.Append(b);
        }
        row.AddCssClass("ory-cmb-alert");
        if (bad) row.AddCssClass("bad");
        return row;
    }

    static Box TableRow(bool head, params object[] cells)
    {
        var row = PanelKit.Row(12);
        row.Homogeneous = false;
        for (int i = 0; i < cells.Length; i++)
        {
            // Cells can be widgets or plain values; values become labels, and a null becomes an
            // empty label.
            var w = cells[i] as Widget ?? Ui.Label(cells[i]?.ToString() ?? "", head ? "ory-cmb-th" : "ory-cmb-text");
            var cell = PanelKit.VBox();
            cell.Append(w);
            // The first column is 260 wide and takes spare space; the others are fixed at 110 so
            // rows line up like table columns.
            cell.SetSizeRequest(i == 0 ? 260 : 110, -1);
            cell.Hexpand = i == 0;
            cell.Valign = Align.Center;
            row.Append(cell);
        }
        // Header rows and body rows get different CSS classes.
        row.AddCssClass(head ? "ory-cmb-thead" : "ory-cmb-topline");
        return row;
    }
}
