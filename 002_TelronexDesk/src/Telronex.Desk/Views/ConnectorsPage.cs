/*
 * Renders the connectors catalog and each service's detail page inside one scrolled page, with an
 * optional category rail and a toast overlay. Open and RouteLink choose between ShowList and
 * ShowDetailAsync. ShowList draws the header and search box, then LoadListAsync fetches the plan
 * and catalog before DrawList fills the grouped sections and the rail. ShowDetailAsync fetches one
 * service and DrawDetail builds a header plus a body chosen by slug. _slug marks the current view
 * and lets late async answers be dropped, while _live cancels the WhatsApp poll loop whenever
 * another view is drawn.
 */
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Billing;
using Telronex.Core.Connectors;
using Telronex.Core.Panel;
using Pango;
using static Telronex.Core.Connectors.ConnectorsService;

namespace Telronex.Desk.Views;

/// <summary>
/// The Connectors/Integrations page — 1:1 port of the Android app (design v5). Replaces
/// the pre-v5 catalog with the group → icon-card grid (brand-coloured deterministic icons,
/// free/coming-soon badges, and the "All" active summary), and keeps the per-service detail
/// forms (WhatsApp QR/phone-code, Telegram, WordPress, Telronex Code, n8n corporate provider,
/// OAuth, website widget).
/// </summary>
internal sealed partial class ConnectorsPage : IPanelPage, IEmbeddable
{
    /// <summary>
    /// Read on every access, so strings follow a language change without rebuilding the page.
    /// </summary>
    private static Telronex.Core.I18n.Lang L => TelronexApp.Lang;
    /// <summary>
    /// Prefixes every key with "conn.", so T("integ_title") looks up "conn.integ_title"; Help's
    /// step keys bypass this and call Strings.Get with full keys.
    /// </summary>
    private static string T(string key) => Telronex.Core.I18n.Strings.Get(L, "conn." + key);

    /// <summary>
    /// The toast overlay is the root, wrapping both the rail and the scroller, so toasts float
    /// above the whole page.
    /// </summary>
    public Widget Widget => _toasts;

    /// <summary>Category section to scroll to once the list is laid out.</summary>
    private string? _jump;

    /// <summary>Embedded in the conversation's right panel: no own action rail, smaller in-panel header.</summary>
    private bool _embedded;

    /// <summary>
    /// FillRail returns early once _embedded is set, so the rail stays hidden for the life of an
    /// embedded page.
    /// </summary>
    public void Embed()
    {
        _embedded = true;
        _railBox.Visible = false;
    }

    private readonly Action<string, string> _openPage;
    /// <summary>
    /// Both services share the app-wide API client.
    /// </summary>
    private readonly ConnectorsService _svc = new(Services.Api);
    private readonly Adw.ToastOverlay _toasts = Adw.ToastOverlay.New();
    private readonly ScrolledWindow _scroll;
    private readonly Box _page = PanelKit.VBox(16);
    private Catalog? _catalog;
    /// <summary>
    /// Kept across list renders so the search box is refilled with the last query; a rail jump
    /// clears it so the target section is not filtered out.
    /// </summary>
    private string _query = "";
    /// <summary>
    /// Compared after each await in ShowDetailAsync, LoadListAsync and the sign-in poll so that an
    /// answer for a view the reader has left is dropped.
    /// </summary>
    private string? _slug;                       // non-null → detail view of that service
    private readonly PanelService _panel = new(Services.Api);
    private string? _n8nNext;
    private N8nState _n8 = new();
    private readonly Box _n8Root = PanelKit.VBox(18);
    private PhoneStatus? _ph;
    private int _phPaidPolls;
    /// <summary>
    /// Set by Open from the URL query and reset together with _phPaidPolls on every Open call.
    /// </summary>
    private bool _phonePaid;
    private string _phPeriod = "30d";
    private int _phPage = 1;
    private Adw.Dialog? _drawer;

    /// <summary>Cancels the QR live loop when any other page renders (PHP STOP_POLL parity) —
    /// installed lazily on the first QR draw so detail, banners and the custom panels are
    /// covered too. Reset on every list render.</summary>
    private CancellationTokenSource? _live;

    /// <summary>
    /// Cancels any running loop before creating the new source, so at most one live loop holds a
    /// valid token at a time.
    /// </summary>
    private CancellationToken NewLive()
    {
        StopLive();
        _live = new CancellationTokenSource();
        return _live.Token;
    }

    /// <summary>
    /// Does nothing when no loop is live; clearing the field lets a later NewLive start fresh.
    /// </summary>
    private void StopLive()
    {
        _live?.Cancel();
        _live = null;
    }

    /// <summary>Floating activity rail — the catalog's category groups as icon buttons that
    /// scroll the list to each section (the v5 activity-rail, from the Android NavigationRail).</summary>
    private readonly Box _rail = Box.New(Orientation.Vertical, 6);
    /// <summary>
    /// Hidden until FillRail finds at least two category groups.
    /// </summary>
    private readonly ScrolledWindow _railBox = ScrolledWindow.New();
    /// <summary>
    /// Maps a category key to its section widget; rebuilt on every DrawList and used as the scroll
    /// target for rail clicks and pending jumps.
    /// </summary>
    private readonly Dictionary<string, Widget> _sectionEls = [];
    /// <summary>
    /// Category of the last rail button clicked; FillRail gives that button the "active" class.
    /// </summary>
    private string _railOn = "";

    /// <summary>
    /// Lays out a horizontal box of rail then scroller inside the toast overlay.
    /// </summary>
    public ConnectorsPage(Action<string, string> openPage)
    {
        _openPage = openPage;
        Ui.Margins(_page, 28, 32, 40, 40);
        _scroll = PanelKit.Scroller(_page, 1180);
        _scroll.Hexpand = true;
        _rail.AddCssClass("ory-act-rail");
        _railBox.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _railBox.SetChild(_rail);
        _railBox.AddCssClass("ory-act-railbox");
        _railBox.Visible = false;
        var hg = Box.New(Orientation.Horizontal, 0);
        hg.Append(_railBox);
        hg.Append(_scroll);
        _toasts.SetChild(hg);
        // Route is assigned on the shared PanelKit, so link routing goes to the most recently
        // constructed page.
        PanelKit.Route = RouteLink;
    }

    /// <summary>Cross-page handoff: drill straight into a service's detail settings.</summary>
    public void Open(string path)
    {
        // Example: "/integrations/whatsapp?status=paid" sets _phonePaid, keeps
        // "/integrations/whatsapp", splits it into ["integrations", "whatsapp"] and opens that
        // detail; "/integrations", a null path or any other prefix shows the list.
        var q = (path ?? "").IndexOf('?', StringComparison.Ordinal);
        // A plain substring test on everything from the '?' onward; with no '?' the flag is false.
        _phonePaid = q >= 0 && (path ?? "")[q..].Contains("status=paid", StringComparison.Ordinal);
        _phPaidPolls = 0;
        var seg = (q < 0 ? path ?? "" : path![..q])
            .Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // A slug is taken only when the first segment is exactly "integrations" and a second
        // segment exists; further segments are ignored.
        var slug = seg.Length > 1 && seg[0] == "integrations" ? seg[1] : null;
        if (slug == null) ShowList();
        else _ = ShowDetailAsync(slug);
    }

    /// <summary>Own catalog/integration URL → drill in natively instead of a browser handoff;
    /// the other own pages cross to that page. Everything ELSE is declined (left to the browser).</summary>
    private bool RouteLink(string url)
    {
        // Only https links to the app's own host match, with an optional panel/ or chat/ prefix,
        // one of four language codes, a namespace and an optional lowercase slug of letters,
        // digits, '_' or '-'; the pattern is not anchored at the end, so trailing paths or queries
        // are ignored.
        var m = System.Text.RegularExpressions.Regex.Match(url,
            @"^https://app\.telronex\.com/(?:(?:panel|chat)/)?(?:pt|br|en|es)/(integrations|profile|billing|activity)(?:/([a-z0-9_-]+))?");
        if (!m.Success) return false;
        var ns = m.Groups[1].Value;
        if (ns == "integrations")
        {
            // Example: a link ending in "/pt/integrations/gmail" opens the gmail detail; one
            // ending in "/pt/integrations" shows the list.
            if (m.Groups[2].Success) _ = ShowDetailAsync(m.Groups[2].Value);
            else ShowList();
        }
        else
        {
            // profile(web) = app Configurações; the other engine pages honour their URL prefix
            // (/billing#plans, /activity) — only the body is web-rendered.
            _openPage(ns == "profile" ? "ai" : ns, m.Groups[2].Success ? "/" + ns + "/" + m.Groups[2].Value : null);
        }
        // True marks the link as handled even though the navigation it starts finishes
        // asynchronously.
        return true;
    }

    private void Toast(string text)
    {
        var t = Adw.Toast.New(text);
        // Timeout is in seconds.
        t.Timeout = 3;
        _toasts.AddToast(t);
    }

    /// <summary>
    /// Tolerates a missing adjustment, as happens before the scroller has been realised.
    /// </summary>
    private void Top() => _scroll.GetVadjustment()?.SetValue(0);

    private void Browse(string url) => PanelKit.OpenUrl(_page, url);

    // ── catalog list (v5) ──────────────────────────────────────

    private void ShowList()
    {
        // The poll loop is stopped first so it does not keep drawing into widgets about to be
        // removed; a null _slug tells LoadListAsync and the rail that the list is showing.
        StopLive();
        _slug = null;
        PanelKit.Clear(_page);
        var head = PanelKit.VBox(6);
        head.Append(PanelKit.Row(10, PanelKit.Icon("\uF1E6", 20, "ory-cmb-accent", "solid"),
            Ui.Label(T("integ_title"), "ory-cmb-h1")));
        head.Append(PanelKit.Muted(T("integ_subtitle"), "ory-cmb-sub"));
        _page.Append(head);
        while (_bannerSlot.GetFirstChild() is { } c) _bannerSlot.Remove(c);
        _page.Append(_bannerSlot); // card-level banners, like Android's banners footer

        var search = SearchEntry.New();
        search.PlaceholderText = T("integ_search_ph");
        search.Text = _query;
        search.AddCssClass("ory-cmb-entry");
        _page.Append(search);

        var body = PanelKit.VBox(16);
        _page.Append(body);
        // Each change redraws only the results body from the cached catalog, without a network
        // call, so the search box keeps focus.
        search.OnSearchChanged += (_, _) =>
        {
            _query = search.GetText();
            DrawList(body);
        };
        Top();
        // The loading line appears only before the first catalog arrives; later visits refetch in
        // the background.
        if (_catalog == null) body.Append(PanelKit.Muted(T("integ_loading"), "ory-cmb-muted"));
        _ = LoadListAsync(body);
    }

    /// <summary>
    /// Stays at its previous value when the usage call fails, so a first failure shows no Free-plan
    /// banner or badges.
    /// </summary>
    private bool _freePlan;

    private async Task PlanAsync()
    {
        try
        {
            // Only the exact plan string "free" counts as the Free plan.
            _freePlan = (await new BillingService(Services.Api).UsageAsync()).Plan == "free";
        }
        catch (ApiException e) { Console.Error.WriteLine("connectors plan: " + e.Message); }
    }

    /// <summary>The Free-plan promo banner (Android's banners prepend).</summary>
    private Box FreeBanner(string text)
    {
        var b = Box.New(Orientation.Horizontal, 12);
        b.AddCssClass("ory-free-banner");
        var lock_ = Ui.Fa("\uF023", 14);
        lock_.AddCssClass("ory-free-lock");
        b.Append(lock_);
        var l = Ui.Label(text, "ory-free-text", true);
        l.Hexpand = true;
        l.Xalign = 0;
        b.Append(l);
        var cta = Button.NewWithLabel(T("fg_cta"));
        cta.AddCssClass("suggested-action");
        cta.Valign = Align.Center;
        // Opens the billing page at its plans anchor.
        cta.OnClicked += (_, _) => _openPage("billing", "/billing#plans");
        b.Append(cta);
        return b;
    }

    private readonly Box _bannerSlot = PanelKit.VBox();

    private async Task LoadListAsync(Box body)
    {
        // The plan is fetched first so the banner and badges drawn by DrawList reflect it.
        await PlanAsync();
        try
        {
            _catalog = await _svc.CatalogAsync(L);
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("connectors: " + e.Message);
            // Only a first-ever failure replaces the body with an error; with a cached catalog the
            // old one is redrawn below.
            if (_catalog == null)
            {
                PanelKit.Clear(body);
                body.Append(PanelKit.Muted(T("integ_load_failed"), "ory-cmb-muted"));
                return;
            }
            // a parked background-refresh failure (detail → back must stay quiet offline)
        }
        // Skipped when the reader drilled into a detail while loading, since this body is no
        // longer on the page.
        if (_slug == null) DrawList(body);
    }

    private void DrawList(Box body)
    {
        PanelKit.Clear(body);
        if (_catalog == null) return;
        while (_bannerSlot.GetFirstChild() is { } c) _bannerSlot.Remove(c);
        if (_freePlan) _bannerSlot.Append(FreeBanner(T("fg_banner")));
        // Group filters by the query, while FillRail groups with an empty query, so the rail
        // always lists every category whatever is typed.
        var groups = Group(_catalog, _query);
        _sectionEls.Clear();
        FillRail();

        // The active chips are shown only while the search is blank; a null connector list counts
        // as none connected.
        var active = (_catalog.Connectors ?? []).Where(i => i.Connected).ToList();
        if (active.Count > 0 && _query.Trim().Length == 0)
        {
            var chips = Wrap.New();
            chips.ChildSpacing = 8;
            chips.LineSpacing = 8;
            chips.Align = 0;
            foreach (var it in active)
            {
                var (g, accent) = Icon(it.Logo);
                var chip = Button.New();
                chip.SetChild(PanelKit.Row(7, PanelKit.Icon(g, 12, "ory-cmb-ok", accent), Gtk.Label.New(it.Name ?? it.Slug)));
                chip.AddCssClass("ory-cmb-active-tag");
                // Copied into a local so each chip's handler keeps its own slug.
                var slug = it.Slug;
                chip.OnClicked += (_, _) => _ = ShowDetailAsync(slug);
                chips.Append(chip);
            }
            body.Append(PanelKit.Section("\uF058", T("integ_active"), chips, "solid",
                Ui.Label(active.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), "ory-badge")));
        }

        // With no matching groups the message follows the active chips, which can still be present
        // when the search is blank.
        if (groups.Count == 0)
        {
            body.Append(PanelKit.Muted(T("integ_no_results"), "ory-cmb-muted"));
            return;
        }
        foreach (var (cat, label, items) in groups)
        {
            var wrap = Wrap.New();
            wrap.ChildSpacing = 12;
            wrap.LineSpacing = 12;
            wrap.Align = 0;
            foreach (var it in items)
                wrap.Append(Card(it));
            var section = PanelKit.Section("\uF5FD", label, wrap, "solid", null);
            // Recorded so rail clicks and pending jumps can scroll to the section.
            _sectionEls[cat] = section;
            body.Append(section);
        }

        // Rail jump — scroll to the target section once it's laid out.
        if (_jump is { } target && _sectionEls.TryGetValue(target, out var el))
        {
            _jump = null;
            GLib.Functions.TimeoutAdd(0, 150, () =>
            {
                ScrollTo(el);
                return false;
            });
        }
    }

    /// <summary>Rail buttons per category group — scroll to the section (or route to it).</summary>
    private void FillRail()
    {
        // Embedded pages never fill or show the rail; with no catalog yet, nothing can be grouped.
        if (_embedded || _catalog == null) return;
        while (_rail.GetFirstChild() is { } c) _rail.Remove(c);
        int n = 0;
        foreach (var (cat, label, _) in Group(_catalog, ""))
        {
            var icon = Ui.Fa(CategoryGlyph(cat, label), 17);
            icon.SetSizeRequest(40, 40);
            var b = Button.New();
            b.SetChild(icon);
            b.AddCssClass("ory-act-item");
            if (cat == _railOn) b.AddCssClass("active");
            b.SetTooltipText(label);
            // Rebuilding the rail moves the active class. In list view with the section drawn, it
            // scrolls at once; otherwise, in a detail or when the section is missing, the target
            // is saved, the search is cleared and the list redrawn, and DrawList performs the jump
            // after loading.
            b.OnClicked += (_, _) =>
            {
                _railOn = cat;
                FillRail(); // move the .active dot
                if (_slug == null && _sectionEls.TryGetValue(cat, out var el)) ScrollTo(el);
                else { _jump = cat; _query = ""; ShowList(); }
            };
            _rail.Append(b);
            n++;
        }
        // A single category gets no rail.
        _railBox.Visible = n > 1;
    }

    private void ScrollTo(Widget el)
    {
        // Map the section's y into the page's coordinates.
        if (el.ComputePoint(_page, new Graphene.Point(), out var p))
            _scroll.GetVadjustment()?.SetValue(p.Y);
    }

    /// <summary>v5 icon card: brand-coloured glyph tile (cooler when connected), name, description,
    /// status dot + free/coming-soon badge + settings link. Coming-soon cards show
    /// a "coming soon" toast instead of opening (PHP/Android parity — no 404 detail pages).</summary>
    private Button Card(CatalogItem it)
    {
        var box = PanelKit.VBox(8);
        // Fixed width, natural height, so cards line up in the wrap grid.
        box.SetSizeRequest(178, -1);
        box.Append(PanelKit.Logo(it.Logo, 42, it.Connected));
        var name = Ui.Label(it.Name ?? it.Slug, "ory-cmb-card-name", true);
        name.Xalign = 0.5f;
        name.Justify = Justification.Center;
        box.Append(name);
        var desc = Ui.Label(it.Description ?? "", "ory-cmb-card-desc", true);
        desc.Xalign = 0.5f;
        desc.Justify = Justification.Center;
        // Long descriptions stop at five lines of about 24 characters, ending in an ellipsis.
        desc.Lines = 5;
        desc.Ellipsize = EllipsizeMode.End;
        desc.MaxWidthChars = 24;
        desc.Vexpand = true;
        desc.Valign = Align.Start;
        box.Append(desc);
        // Badge choice: coming soon first; then the live badge on any non-Free plan; on the Free
        // plan "free" for free items and website-reader, else the paid badge. Example: Free plan,
        // gmail not free, gives the paid badge.
        var status = PanelKit.Row(8,
            Ui.Label("●", it.Connected ? "ory-cmb-dot-on" : "ory-cmb-dot-off"),
            PanelKit.Pill(it.ComingSoon ? T("integ_badge_placeholder")
                : !_freePlan ? T("integ_badge_live") // Android/PHP: Free badges only on the Free plan
                : it.Free || it.Slug == "website-reader" ? T("fg_free") : T("fg_badge"), ""),
            Ui.Label(it.Connected ? T("integ_btn_manage") : T("integ_btn_view"), "ory-cmb-link"));
        status.SetHalign(Align.Center);
        box.Append(status);
        var b = Button.New();
        b.SetChild(box);
        b.AddCssClass("ory-cmb-card");
        // The "on" and "soon" classes style connected and coming-soon cards.
        if (it.Connected) b.AddCssClass("on");
        if (it.ComingSoon) b.AddCssClass("soon");
        b.SetTooltipText(it.Name ?? it.Slug);
        var slug = it.Slug;
        b.OnClicked += (_, _) =>
        {
            // Coming-soon cards never open a detail page.
            if (it.ComingSoon) Toast(T("integ_coming_soon_toast"));
            else _ = ShowDetailAsync(slug);
        };
        return b;
    }

    // ── detail (per service) — v5 flat form, then the unchanged flows ────────

    /// <summary>A service's detail: a way back to the catalog, then the server's detail drawn;
    /// a later drill (or the list) wins over a slow answer. A redraw after a change of the
    /// service (<paramref name="top"/> false) keeps the page where the reader was.</summary>
    private async Task ShowDetailAsync(string slug, bool top = true)
    {
        // _slug is set before any await so a list load or older detail still in flight sees it has
        // gone stale.
        StopLive();
        _slug = slug;
        PanelKit.Clear(_page);
        var back = Button.New();
        back.SetChild(PanelKit.Row(8, Ui.Fa("\uF060", 11), Gtk.Label.New(T("integ_title"))));
        back.AddCssClass("ory-cmb-back");
        back.SetHalign(Align.Start);
        back.OnClicked += (_, _) => ShowList();
        _page.Append(back);
        var loading = PanelKit.Muted(T("integ_detail_loading"), "ory-cmb-muted");
        _page.Append(loading);
        if (top) Top();
        ConnectorDetail d;
        try
        {
            // A cross-page drill can arrive before any catalog, so the plan is fetched here for
            // Free-plan gating; the item lookup below then yields null and names fall back to the
            // service helpers.
            if (_catalog == null) await PlanAsync();
            d = await _svc.DetailAsync(slug);
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("connector " + slug + ": " + e.Message);
            // The error replaces the loading line only if the reader is still on this service.
            if (_slug == slug) loading.SetText(T("integ_detail_load_failed"));
            return;
        }
        if (_slug != slug) return;
        _page.Remove(loading);
        // The catalog item carries the localised name, description and category label when cached.
        DrawDetail(d, _catalog?.Connectors?.FirstOrDefault(i => i.Slug == slug), slug);
    }

    private void DrawDetail(ConnectorDetail d, CatalogItem? item, string slug)
    {
        if (slug != "n8n") _page.Append(Header(d, item)); // n8n renders its own bar
        // On the Free plan a non-free service still renders its forms, but dimmed and insensitive
        // below the upgrade banner.
        if (_freePlan && !d.Free)
        {
            _page.Append(FreeBanner(T("fg_detail")));
            var dim = PanelKit.VBox(16);
            dim.Sensitive = false;
            dim.Opacity = 0.55; // .integ-dim: body only, banner on top
            foreach (var w in Body(d, item)) dim.Append(w);
            _page.Append(dim);
        }
        else foreach (var w in Body(d, item)) _page.Append(w);
    }

    /// <summary>
    /// Set by Header and updated by HeaderConnected as polls report the connection.
    /// </summary>
    private Label? _hdrBadge;
    private Box? _hdrRight;
    private bool _hdrOn;
    /// <summary>
    /// Null means not yet loaded; reset with every header.
    /// </summary>
    private bool? _waAi;
    /// <summary>
    /// Drops toggles while a save is in flight.
    /// </summary>
    private bool _waAiBusy;
    private CancellationTokenSource? _wmPoll;
    private Box? _wmQrBox;

    /// <summary>Detail header status labels follow Settings polling (Android detailConnected).</summary>
    private void HeaderConnected(bool on, string slug)
    {
        // The badge is only restyled when the state flips, not on every poll.
        if (_hdrBadge != null && on != _hdrOn)
        {
            _hdrBadge.SetText(T(on ? "integ_detail_connected" : "integ_detail_not_connected"));
            if (on) _hdrBadge.AddCssClass("ok");
            else _hdrBadge.RemoveCssClass("ok");
        }
        _hdrOn = on;
        if (_hdrRight == null) return;
        // The right slot is emptied for any service other than WhatsApp and while disconnected.
        if (!on || slug != "whatsapp") { PanelKit.Clear(_hdrRight); return; }
        // Loaded only while the slot is empty, so repeated polls do not refetch the profile; a
        // failed load leaves it empty and the next call retries.
        if (_hdrRight.GetFirstChild() == null) _ = WaAiSwitchAsync(_hdrRight);
    }

    /// <summary>Detail header (v5): logo tile + name/description/category/live-pill/status rail.</summary>
    private Box Header(ConnectorDetail d, CatalogItem? item)
    {
        // Resets the shared header state so a previous service's values do not carry over.
        _hdrOn = d.Connected;
        _waAi = null;
        var mid = PanelKit.VBox(6);
        mid.Hexpand = true;
        // Name falls back from the catalog item to the localised service name, then to the raw
        // slug.
        mid.Append(Ui.Label(item?.Name ?? ConnectorsService.Named(L, d.Slug, d.Name) ?? d.Slug, "ory-cmb-h2"));
        mid.Append(PanelKit.Muted(item?.Description ?? ConnectorsService.Describe(L, d.Slug, d.Description) ?? "", "ory-cmb-sub"));
        var meta = Wrap.New();
        meta.ChildSpacing = 8;
        meta.LineSpacing = 6;
        meta.Align = 0;
        meta.Append(PanelKit.Pill("• " + (item?.CategoryLabel ?? d.Category ?? ""), ""));
        meta.Append(PanelKit.Pill(T("integ_badge_live_full"), "accent")); // Android detailLiveBadge (no plan gate on the detail)
        // Kept in _hdrBadge so HeaderConnected can relabel it later.
        meta.Append(_hdrBadge = PanelKit.Pill(T(d.Connected ? "integ_detail_connected" : "integ_detail_not_connected"),
            d.Connected ? "ok" : ""));
        mid.Append(meta);
        // The WhatsApp channel's AI enable/disable, right in the header once connected
        // (Android ConnectorManageHeader's aiEnableRow).
        _hdrRight = Box.New(Orientation.Horizontal, 0);
        _hdrRight.Valign = Align.Center;
        var row = PanelKit.Row(18,
            PanelKit.Logo(d.Logo, 56, d.Connected),
            mid,
            _hdrRight);
        row.AddCssClass("ory-cmb-section");
        return row;
    }

    /// <summary>
    /// Lazy: sections, including the WhatsApp one that starts the poll loop, are built only as
    /// DrawDetail enumerates, which it does once.
    /// </summary>
    private IEnumerable<Widget> Body(ConnectorDetail d, CatalogItem? item)
    {
        foreach (var w in Main(d, item)) yield return w;
        foreach (var w in Tail(d.Slug)) yield return w;
    }

    private IEnumerable<Widget> Main(ConnectorDetail d, CatalogItem? item)
    {
        // Used only by the settings section of key-based services.
        var name = item?.Name ?? ConnectorsService.Named(L, d.Slug, d.Name) ?? d.Slug;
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
                if (d.Connected) yield return WpSettingsSection(d);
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
                // Order matters in the default case: open-agent services first, then OAuth
                // services, then key-based ones.
                if (OpenAgentsService.Is(d.Slug))
                {
                    foreach (var w in OpenAgent(d)) yield return w;
                    break;
                }
                if (IsOAuth(d.Slug))
                {
                    yield return OAuthSection(d);
                    // The email auto-settings appear only for a connected gmail, outlook or email
                    // service.
                    if (d.Connected && (d.Slug is "gmail" or "outlook" or "email"))
                        yield return EmailAutoSection(d); // Android popup_email_settings
                }
                else
                {
                    if (d.Slug == "shopify") { yield return ShopifyAppSection(); yield return ShopifyLookSection(); }
                    if (d.Slug == "nuvemshop") yield return NuvemshopAppSection();
                    if (d.Slug is "instagram" or "facebook") yield return MsgrSection(d);
                    yield return KeysSection(d);
                    if (d.Slug is not ("instagram" or "facebook")) // the messenger behaviour moved to popup_msgr_settings
                        yield return SettingsSection(d, name);
                }
                break;
        }
    }

    /// <summary>"How to connect" (a help-center article) + "Costs" tip card — Android connectInfoSections.</summary>
    private static Box Help(string slug, string titleKey = "integ_ch_howto_title",
        string? article = null, bool channel = false, string[]? stepKeys = null, bool noSteps = false)
    {
        var col = PanelKit.VBox(12);
        // Steps come from stepKeys or the slug's HowTo list; they are skipped when noSteps is set
        // or none exist, leaving only the cost card.
        if (!noSteps && (stepKeys ?? HowTo(slug)) is { } steps)
        {
            // An explicit article wins; channels fall back to the shared channel article;
            // otherwise no help-center link is shown.
            var art = article ?? (channel ? "channels-as-connectors" : null);
            col.Append(PanelKit.Box(channel ? "\uF059" : "\uF084", T(titleKey),
                PanelKit.Steps(steps.Select(k => Telronex.Core.I18n.Strings.Get(L, k)),
                    art == null ? null : T("integ_ch_help_center"), art == null ? null : ConnectorsService.Help(L, art)),
                "ory-cmb-accent", "solid"));
        }
        col.Append(PanelKit.Box("\uF0E7", T("integ_cost_title"),
            PanelKit.Muted(T("integ_cost_desc").Replace("{n}", "1"), "ory-cmb-muted"), "ory-cmb-warn", "solid"));
        return col;
    }

    /// <summary>AlertDialog Yes/Cancel over the detail page.</summary>
    private Task<bool> AskAsync(string question, string ok) => PanelKit.ConfirmAsync(_page, question, ok, T("x_cancel"));

    /// <summary>The "Upgrade to use this" card (Android channelsSection gating, verbatim).</summary>
    private Box Upgrade(string text)
    {
        var box = PanelKit.VBox(12);
        box.Append(PanelKit.Row(8, PanelKit.Icon("\uF023", 13, "ory-cmb-warn", "solid"), PanelKit.Muted(text, "ory-cmb-warntext")));
        var b = PanelKit.Primary(T("integ_ch_see_plans"), null, "solid");
        b.SetHalign(Align.Start);
        b.OnClicked += (_, _) => _openPage("billing", "/billing#plans");
        box.Append(b);
        return box;
    }

    private static async Task LoopAsync(Func<Task> step, int ms, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await step(); }
            catch (ApiException e) { Console.Error.WriteLine("connector poll: " + e.Message); }
            try { await Task.Delay(ms, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    // ── WhatsApp: status + QR/phone + copy + test (+ disconnect) ─────────────

    private Box WhatsAppSection()
    {
        var ct = NewLive(); // polled by LoopAsync below; cancelled on any other render (STOP_POLL parity)
        // Cleared so the first poll always draws its body.
        _waShown = null;
        var status = PanelKit.VBox(0);
        var body = PanelKit.VBox(12);
        var qa = PanelKit.VBox(14);
        var tabsBar = Box.New(Orientation.Horizontal, 8);
        var metaHost = PanelKit.VBox(0);
        // Fetched once per detail render, separately from the poll loop.
        _ = WaMetaAsync(metaHost);   // linking through Meta, above the QR
        qa.Append(status);
        qa.Append(tabsBar);
        qa.Append(metaHost);
        qa.Append(body);
        qa.Append(WaMoreBox());
        var help = PanelKit.VBox(0);
        help.Append(Help("whatsapp", channel: true));
        // Polls every 3000 ms until another view renders and cancels the token.
        _ = LoopAsync(() => WaPollStepAsync(status, body, tabsBar, metaHost, help, ct), 3000, ct);
        return PanelKit.Section("\uF1E6", T("integ_detail_connection"),
            PanelKit.Columns((Widget)qa, help), "solid", null);
    }

    /// <summary>The Meta box (WaMetaBox) from the Meta link's state; a change redraws the detail.</summary>
    private async Task WaMetaAsync(Box host)
    {
        // The box is appended only when WaMetaBox returns one; its callback redraws the detail
        // without scrolling to the top.
        try { if (WaMetaBox(await _svc.MetaEsAsync(), () => _ = ShowDetailAsync("whatsapp", false)) is { } box) host.Append(box); }
        catch (ApiException e) { Console.Error.WriteLine("wa meta: " + e.Message); }
    }

    /// <summary>What the WhatsApp poll last drew: the QR shown, or "open", or "pair" while the code form is up.</summary>
    private string? _waShown;

    /// <summary>One poll of the WhatsApp connection: the status line, then the QR to scan (or the pairing-code
    /// form), or the linked number with Disconnect once open.</summary>
    private async Task WaPollStepAsync(Box status, Box body, Box tabsBar, Box metaHost, Box help, CancellationToken ct)
    {
        var f = await _svc.WhatsAppAsync(ct);
        // A poll answered after cancellation draws nothing into a page that has been replaced.
        if (ct.IsCancellationRequested) return;
        PanelKit.Clear(status);
        status.Append(PanelKit.Status(f.Open, f.Open
            ? T("wa_conn") + (f.LinkedNumber is { Length: > 0 } n ? " · " + ConnectorsService.PhoneFormat("+" + n) : "")
            : T("wa_disc")));
        HeaderConnected(f.Open, "whatsapp");
        // The how-to column is hidden while the number is connected.
        help.SetVisible(!f.Open);
        // Only an explicit false gates the channel; a null Allowed is treated as allowed.
        if (f.Allowed == false)
        {
            if (_waShown == "plan") return;
            _waShown = "plan";
            PanelKit.Clear(body);
            body.Append(Upgrade(T("integ_ch_upgrade")));
            return;
        }
        if (f.Open)
        {
            // Each branch returns when _waShown already matches, so the body is rebuilt only when
            // the state changes, not every three seconds.
            if (_waShown == "open") return;
            _waShown = "open";
            PanelKit.Clear(body);
            var disc = PanelKit.Danger(T("wa_discBtn"));
            disc.SetHalign(Align.Start);
            disc.OnClicked += async (_, _) =>
            {
                if (!await AskAsync(T("wa_discConfirm"), T("wa_discBtn"))) return;
                try { await _svc.WhatsAppDisconnectAsync(); }
                catch (ApiException e) { Console.Error.WriteLine("wa disconnect: " + e.Message); }
                // The detail is redrawn even when the call failed, which stops this loop and
                // starts a new one.
                _waShown = null;
                _ = ShowDetailAsync("whatsapp", false);
            };
            body.Append(disc);
            return;
        }
        // While the pairing form is up, QR changes are ignored. Example: two polls with the same
        // QR string redraw once; a new string redraws. Closing the form resets _waShown so the
        // next poll draws the QR again.
        if (_waShown == "pair" || (f.Base64 ?? "") == _waShown) return;
        _waShown = f.Base64 ?? "";
        PanelKit.Clear(body);
        var qr = PanelKit.VBox(8);
        DrawQr(qr, f.Base64 ?? "");
        body.Append(qr);
        var pair = Button.NewWithLabel(T("wa_pairBtn"));
        pair.AddCssClass("ory-cmb-linkbtn");
        pair.SetHalign(Align.Start);
        pair.OnClicked += (_, _) =>
        {
            _waShown = "pair";
            PairForm(body, () => { _waShown = null; PanelKit.Clear(body); });
        };
        body.Append(pair);
    }

    /// <summary>The WhatsApp AI on/off switch in the detail header (the profile's <c>ia_ativa_wa</c>).</summary>
    private async Task WaAiSwitchAsync(Box host)
    {
        // On failure nothing is drawn and the slot stays empty, so a later HeaderConnected call
        // retries.
        try { _waAi = (await _panel.ProfileAsync()).Profile?.IaWa ?? false; }
        catch (ApiException e) { Console.Error.WriteLine("wa ai: " + e.Message); return; }
        var state = Ui.Label("", "ory-cmb-wa-ai", false);
        Switch? sw = null;
        // Keeps the label, its "on" class and the switch tooltip in step with _waAi.
        void Refresh()
        {
            var on = _waAi.GetValueOrDefault();
            state.SetText(T(on ? "wa_ui_on" : "wa_ui_off"));
            if (on) state.AddCssClass("on"); else state.RemoveCssClass("on");
            sw?.SetTooltipText(state.GetText());
        }
        // The callback returns false when a save is already running or fails, and true once the
        // value is stored.
        sw = PanelKit.Switch(_waAi.GetValueOrDefault(), T("wa_ui_on"), async want =>
        {
            if (_waAiBusy) return false;
            _waAiBusy = true;
            try
            {
                await _panel.SetAsync("ia_ativa_wa", System.Text.Json.Nodes.JsonValue.Create(want));
                _waAi = want;
                Toast(T("wa_ui_saved") + " ✓");
                return true;
            }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("wa ai save: " + ex.Message);
                Toast(T("wa_ui_err"));
                return false;
            }
            finally { _waAiBusy = false; Refresh(); }
        });
        // The host is cleared first so a repeated call does not add a second switch.
        PanelKit.Clear(host);
        host.Append(PanelKit.Row(8, state, sw));
        Refresh();
    }

    /// <summary>OpenClaw / OpenTelronex: connected, what was declared and Disconnect (joined from the left-out
    /// app-gtk <c>amt</c> and ConnectorsPage.3 <c>WireOpenTelronexConnect</c>); not connected, the OpenClaw form
    /// or the OpenTelronex sign-in.</summary>
    private IEnumerable<Widget> OpenAgent(ConnectorDetail d)
    {
        var oa = new OpenAgentsService(Services.Api);
        var col = PanelKit.VBox(12);
        if (d.Connected)
        {
            var (manager, instance, owner, email) = OpenAgentsService.Info(d.Credentials, d.Slug);
            // Empty values are skipped, so only the details present are listed.
            foreach (var v in new[] { manager, instance, owner, email }.Where(v => v.Length > 0))
                col.Append(PanelKit.Muted(v, "ory-cmb-muted"));
            var contacts = PanelKit.Secondary(T("oa_contacts"), "\uF0C0", "solid");
            contacts.OnClicked += (_, _) => _openPage("brain", "/brain#contacts");
            var disc = PanelKit.Danger(T("oa_disconnect"));
            disc.OnClicked += async (_, _) =>
            {
                if (!await AskAsync(T("oa_disc_q"), T("oa_disconnect"))) return;
                try
                {
                    await oa.DisconnectAsync(d.Slug);
                    Toast(T("oa_disc_ok"));
                    _ = ShowDetailAsync(d.Slug, false);
                }
                catch (ApiException ex) { Toast(ex.Detail ?? T("oa_failed")); }
            };
            col.Append(PanelKit.Row(10, contacts, disc));
        }
        else if (d.Slug == "openclaw")
        {
            // Each Field returns its row and a getter for the current text, read when Connect is
            // clicked.
            var (urlRow, url, _) = PanelKit.Field(T("oc_url"), "https://");
            var (secretRow, secret, _) = PanelKit.Field(T("oc_secret"), "", true);
            var (agentRow, agent, _) = PanelKit.Field(T("oc_agent"), "");
            var (ownRow, own, _) = PanelKit.Field(T("oc_owner"), "+351 912 345 678");
            foreach (var r in new[] { urlRow, secretRow, agentRow, ownRow }) col.Append(r);
            var connect = PanelKit.Primary(T("oa_connect"), "\uF0C1", "solid");
            connect.SetHalign(Align.Start);
            connect.OnClicked += async (_, _) =>
            {
                // Only URL, secret and agent are checked; the owner phone may be blank.
                if (OpenAgentsService.Missing(url(), secret(), agent()) is { } missing) { Toast(T(missing)); return; }
                // Disabled during the request and re-enabled only on failure, since success
                // redraws the detail.
                connect.SetSensitive(false);
                try
                {
                    await oa.OpenClawConnectAsync(url(), secret(), agent(), own());
                    Toast(T("oc_ok"));
                    _ = ShowDetailAsync("openclaw", false);
                }
                catch (ApiException ex)
                {
                    Toast(ex.Detail ?? T("oa_failed"));
                    connect.SetSensitive(true);
                }
            };
            col.Append(connect);
        }
        else
        {
            var go = PanelKit.Primary(T("oo_connect"), "\uF1A0", "brands");
            go.SetHalign(Align.Start);
            var wait = PanelKit.Muted("", "ory-cmb-muted");
            go.OnClicked += async (_, _) =>
            {
                go.SetSensitive(false);
                try
                {
                    // A missing URL is turned into an ApiException so it takes the same toast path
                    // as a failed request.
                    var popup = await oa.OAuthStartAsync() ?? throw new ApiException(null, "no url", null, null);
                    Browse(popup);
                    wait.SetText(T("oo_wait"));
                    // Polls at most 200 times, 1.5 s apart, about five minutes, and stops as soon
                    // as the reader leaves this detail.
                    for (int i = 0; i < 200; i++)
                    {
                        await Task.Delay(1500);
                        if (_slug != d.Slug) return;
                        if (await oa.ConnectedAsync("openoryksa"))
                        {
                            Toast(T("oo_ok"));
                            _ = ShowDetailAsync("openoryksa", false);
                            return;
                        }
                    }
                    // After the time runs out, the wait text is cleared and the button re-enabled.
                    wait.SetText("");
                }
                catch (ApiException ex) { Toast(ex.Detail ?? T("oa_failed")); }
                go.SetSensitive(true);
            };
            col.Append(go);
            col.Append(wait);
        }
        // The connection column sits beside the default how-to and cost help for the slug.
        yield return PanelKit.Section("\uF544", T("integ_detail_connection"), PanelKit.Columns(col, Help(d.Slug)));
    }
}
