/*
 * Builds the GTK controls for several sections of the integrations page: the shop widget's look
 * settings, a searchable knowledge list with a box to try a question, and the automation
 * workspace's overview, move drawer, template gallery, template setup drawer and API links. Each
 * method appends its widgets to the Box it is given and wires their signals to local closures that
 * capture the widgets and any mutable locals. Changes go out through _svc, and the automation
 * views also read and write the state held in _n8, such as Days, Cat, Tq, filters and Ov. After a
 * create or a move, the drawer closes and N8nOverviewAsync refetches so the page repaints from
 * fresh data.
 */
using System.Globalization;
using System.Net;
using Gtk;
using Telronex.Core;
using Telronex.Core.Api;
using Telronex.Core.Connectors;

namespace Telronex.Desk.Views;

using Svc = ConnectorsService;
using U = Ui;

/// Integrations – the embedded page.
internal sealed partial class ConnectorsPage : IPanelPage, IEmbeddable
{
    // ── Shopify ───────── //

    /// The look the widget is sent – where it goes (right/left), the colour scheme
    /// (light/dark), the brand colour, dragging, and the bubble or the pill – and which
    /// visitor details it asks for.
    void ShopifyLook(Box b, CheckButton on, Action<WidgetStyle>? paint)
    {
        // With nothing stored yet, a fresh ShopifyLook supplies the starting values for every
        // control below.
        var s = s_.Get<TelronexSettings.ShopifyLook>() ?? new TelronexSettings.ShopifyLook();

        // While quiet is true, Save returns at once, so a batch of programmatic control changes
        // does not trigger one save per change.
        var quiet = false;
        // Holds the GLib source id of the pending debounced colour save, or 0 when none is
        // pending.
        uint timer = 0;

        var side = DropDown.NewFromStrings(["right", "left"]);
        // Any stored Position other than exactly "left" selects index 0, "right".
        side.SetSelected(s.Position == "left" ? 1u : 0u);
        var theme = DropDown.NewFromStrings([T("cmb_widget_light"), T("cmb_widget_dark")]);
        theme.SetSelected(s.Theme == "dark" ? 1u : 0u);

        // The accent starts from the stored hex colour or the default, and the colour handler
        // below overwrites it as the user picks.
        var accent = s.Accent ?? "#5b57e0";
        var picker = ColorDialog.New();
        picker.SetTitle(T("cmb_widget_theme"));
        picker.SetWithAlpha(false);
        var shown = new Gdk.RGBA();
        shown.Parse(accent);
        var colors = ColorDialogButton.New(picker);
        colors.SetRgba(shown);
        var design = PanelKit.Row(8, PanelKit.Muted(T("integ_theme_color")), colors);
        design.SetMarginTop(8);

        var drag = CheckButton.NewWithLabel(T("integ_draggable"));
        drag.SetActive(s.Draggable);
        var bubble = CheckButton.NewWithLabel(T("integ_bubble"));
        // Only a stored Shape of exactly "bubble" checks the box, and anything else is shown as
        // the pill.
        bubble.SetActive(s.Shape == "bubble");

        // Which details the widget asks the visitor for.
        var collect = VisitorCollect.Read(s.CollectDetails);
        var cn = CheckButton.NewWithLabel(T("integ_collect_name"));
        cn.SetActive(collect.Names);
        var ce = CheckButton.NewWithLabel(T("integ_collect_email"));
        ce.SetActive(collect.Email);
        var cp = CheckButton.NewWithLabel(T("integ_collect_phone"));
        cp.SetActive(collect.Phone);
        var collecting = PanelKit.VBox(2);
        collecting.SetMarginTop(8);
        collecting.Append(PanelKit.Muted(T("integ_collect")));
        collecting.Append(cn);
        collecting.Append(ce);
        collecting.Append(cp);

        var reset = Button.NewWithLabel(T("integ_reset_look"));
        var saved = Ui.Label(T("integ_saved"), "ory-cmb-muted", false);
        saved.SetVisible(false);

        var fieldRow = PanelKit.VBox(2);
        fieldRow.Append(side);
        fieldRow.Append(theme);
        fieldRow.Append(design);
        fieldRow.Append(drag);
        fieldRow.Append(bubble);
        fieldRow.Append(collecting);
        fieldRow.Append(reset);
        fieldRow.Append(saved);
        b.Append(fieldRow);

        // Reads the current state of every control rather than a cached copy, so a save always
        // sends the whole look and the visitor-detail choices together.
        async Task Save()
        {
            if (quiet) return;
            var look = new WidgetStyle(
                Position: side.GetSelected() == 1 ? "left" : "right",
                Theme: theme.GetSelected() == 1 ? "dark" : "light",
                Accent: accent,
                Draggable: drag.GetActive(),
                Shape: bubble.GetActive() ? "bubble" : "pill");
            // The preview callback runs before the network call, so the preview updates even if
            // the save later fails.
            paint?.Invoke(look);
            try
            {
                await _svc.SaveShopifyLookAsync(look, on.GetActive(),
                    new VisitorCollect(cn.GetActive(), ce.GetActive(), cp.GetActive()), default);
                // The saved note becomes visible after the first successful save and stays
                // visible, since nothing shown hides it again.
                saved.SetVisible(true);
            }
            catch (ApiException e)
            {
                // An ApiException is logged to stderr and shown as a toast, and the note is left
                // as it was.
                Console.Error.WriteLine("shopify look save: " + e.Message);
                Toast(T("integ_ch_error"));
            }
        }

        // Dims the fields to 45% opacity and makes them insensitive while the enable switch is
        // off, so they are visible but cannot be edited.
        void Gate()
        {
            var a = on.GetActive();
            fieldRow.SetOpacity(a ? 1 : 0.45);
            fieldRow.SetSensitive(a);
        }

        // The colour is saved once the picking has settled for half a second.
        colors.OnNotify += (_, e) =>
        {
            // Notify fires for every property change, so only changes to "rgba" go on to reformat
            // and save.
            if (e.Pspec.GetName() != "rgba") return;
            var c = colors.GetRgba();
            // Each channel is scaled to 0–255, truncated and written as two lowercase hex digits,
            // for example red 1.0, green 0.5 and blue 0.0 give "#ff7f00".
            accent = $"#{(int)(c.Red * 255):x2}{(int)(c.Green * 255):x2}{(int)(c.Blue * 255):x2}";
            // Every new colour cancels the pending save, so only the last colour, held for 500 ms,
            // is sent.
            if (timer != 0) GLib.Functions.SourceRemove(timer);
            timer = GLib.Functions.TimeoutAdd(0, 500, () =>
            {
                // Reset to 0 first so the next colour change does not try to remove a source that
                // has already run.
                timer = 0;
                Save();
                // Returning false makes the timeout fire once and then end.
                return false;
            });
        };

        side.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") Save(); };
        theme.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") Save(); };
        foreach (var c in new[] { drag, bubble, cn, ce, cp })
            c.OnToggled += (_, _) => Save();

        // Toggling the switch both re-gates the fields and saves, because the enabled flag is sent
        // along with the look.
        on.OnToggled += (_, _) =>
        {
            Gate(); Save();
        };

        reset.OnClicked += (_, _) =>
        {
            var def = new WidgetStyle("right", "light", "#5b57e0", true, "pill");
            // Setting the controls below raises their notify and toggled handlers, and quiet turns
            // those saves into no-ops until the single Save at the end.
            quiet = true;
            side.SetSelected(0);
            theme.SetSelected(0);
            accent = def.Accent;
            var rgba = new Gdk.RGBA();
            rgba.Parse(def.Accent);
            colors.SetRgba(rgba);
            drag.SetActive(true);
            bubble.SetActive(false);
            quiet = false;
            Save();
        };

        // Applies the starting enabled state once, since Gate otherwise runs only when the switch
        // is toggled.
        Gate();
    }

    // ── Knowledge ───────── //

    /// <summary>The shop's knowledge as a searchable list of sources, with a box to try a
    /// question against it.</summary>
    void KnowledgeSources(Box b)
    {
        // With no knowledge loaded, the section adds nothing at all.
        if (knowledge is not { } k) return;

        var q = SearchEntry.New();
        var list = PanelKit.VBox(4);

        void Rows()
        {
            while (list.GetFirstChild() is { } old) list.Remove(old);
            foreach (var f in k.Find(q.GetText()))
            {
                var col = PanelKit.VBox(2);
                col.AddCssClass("ory-cmb-topline");
                // The title and URL are HTML-encoded because SetMarkup parses Pango markup, where
                // a raw & or < would break the label.
                var title = WebUtility.HtmlEncode(f.Title);
                var fact = Label.New(null);
                fact.SetMarkup(f.Url is { } u ? $"<a href=\"{WebUtility.HtmlEncode(u)}\">{title}</a>" : title);
                fact.SetXalign(0);
                var head = PanelKit.Row(8, Ui.Fa(f.Glyph, 12, false), fact);
                // Price and snippet lines are added only when the source has them.
                if (f.Price is { } p) head.Append(PanelKit.Muted("· " + p, "ory-cmb-muted"));
                col.Append(head);
                if (f.Snippet is { } s) { var sn = Ui.Label(s, "ory-small", true); sn.SetXalign(0); col.Append(sn); }
                list.Append(col);
            }
        }
        q.OnSearchChanged += (_, _) => Rows();
        Rows();

        var ask = Entry.New();
        var go = Button.NewWithLabel(T("integ_try"));
        var answer = Ui.Label("", "ory-small", true);
        go.OnClicked += async (_, _) =>
        {
            var text = ask.GetText().Trim();
            // A blank or whitespace-only question does nothing.
            if (text.Length == 0) return;
            go.SetSensitive(false);
            answer.SetText("...");
            // While the request runs, the button is disabled and "..." is shown, and a null reply
            // shows the load-failed text instead.
            answer.SetText(await _svc.TryAsync(text, default) ?? T("integ_detail_load_failed"));
            go.SetSensitive(true);
        };

        b.Append(q);
        b.Append(list);
        b.Append(PanelKit.Row(8, ask, go));
        b.Append(answer);
    }

    // ── N8n workspace ───────────────────────────────────────────────

    /// <summary>A section header whose button opens the N8n tab it summarises.</summary>
    Widget N8nGroupHead(string title, string tab)
    {
        var head = PanelKit.Header(title);
        // The button's handler calls N8nGo with the tab passed in, so each header opens its own
        // tab.
        PanelKit.Hook(head, PanelKit.Button(T("see_all"), (_, _) => N8nGo(tab)));
        return head;
    }

    void N8nOverview(Box b)
    {
        // Until the overview has loaded, only a loading note is shown, and this method is expected
        // to run again once data arrives.
        if (_n8.Ov is not { } ov) { b.Append(PanelKit.Muted(T("loading"))); return; }
        var mass = U.UsageMass(ov.Usage, ov.Quota, ov.Flows);

        var kpis = U.KpiGrid();

        // Each KPI stacks label, number, an optional extra widget and a sub-line, then goes into
        // the grid inside its own Block.
        void Kpi(string label, string num, string sub, string subCss = "ory-cmb-muted", Widget? extra = null)
        {
            var c = PanelKit.VBox(4);
            c.Append(PanelKit.Muted(label));
            c.Append(Ui.Label(num, "ory-cmb-kpinum"));
            if (extra != null) c.Append(extra);
            c.Append(Ui.Label(sub, subCss, true));
            kpis.Append(Block(c));
        }

        // The one control every metric on the page is bound to, in words rather than days.
        var windows = PanelKit.Row(8);
        foreach (var days in Svc.N8nWindows)
        {
            // Windows under 30 days are labelled in days, and the others in whole months, for
            // example 7 shows as days with 7, 30 as 1 month and 90 as 3 months.
            var w = PanelKit.Button(
                days < 30 ? string.Format(L.T("n8n_window_d"), days) : string.Format(L.T("n8n_window_mo"), days / 30),
                (_, _) => { _n8.Days = days; N8nPaint(); N8nOverviewAsync(); });
            // Only the button whose days match the loaded overview is highlighted.
            if (days == ov.Days) w.AddCssClass("ory-cmb-window-on");
            windows.Append(w);
        }
        kpis.Append(Block(windows));
        Kpi(T("n8n_mass"), Svc.N8nMassUnit(mass, L), T("n8n_ops_sub"), "ory-cmb-muted", U.Bar(mass, out _));
        // When no countdown value is present, an em dash is shown.
        Kpi(T("n8n_next"), ov.In is { } ms ? U.Countdown(ms) : "—", T("n8n_next_sub"));
        Kpi(T("n8n_sync_today"), Svc.N8nRatio(ov.Fl, ov.Sa), T("n8n_sync_sub"));
        // The leak KPI, styled as a risk, appears only when Leak is above zero.
        if (ov.Leak > 0)
            Kpi(T("n8n_leak_today"), Svc.N8nRatio(ov.Er, ov.Fl), T("n8n_leak_sub"), "ory-cmb-kpirisk");
        b.Append(kpis);

        var jump = PanelKit.Row(12,
            PanelKit.Link(T("integ_automations"), () => N8nGo("automations")),
            PanelKit.Link(T("n8n_other_flows"), () =>
            {
                // Clears the status and query filters and collapses "more" before opening the
                // automations tab filtered to "other".
                _n8.Org = "other";
                _n8.St = _n8.Q = "";
                _n8.More = false;
                N8nGo("automations");
            }),
            PanelKit.Link(T("n8n_statement"), () => OpenStatement(null)),
            PanelKit.Button(T("n8n_api"), (_, _) => N8nGo("api")));
        if (ov.Url is { } url) jump.Append(PanelKit.Link(T("n8n_open_instance"), () => Browse(url)));
        b.Append(jump);

        b.Append(U.Verdict(ov, false, N8nButton));
        // Matches only an empty feed, and then offers to apply a 7-day window.
        if (ov.Feed is [])
        {
            b.Append(Ui.Label(string.Format(L.T("n8n_empty_window"), ov.Days), "ory-cmb-muted"));
            b.Append(PanelKit.Button(T("integ_n8n_try"), (_, _) => N8nApply(7)));
        }

        // Each workflow's share of the usage, opening its own statement.
        var top = PanelKit.Card();
        top.Append(N8nGroupHead(T("n8n_dash_feed"), "feed"));
        foreach (var f in ov.Top)
        {
            // Copies the id, colour and share into locals so each row's link and draw callback
            // keep their own workflow's values.
            var wid = f.Id;
            var color = f.Color;
            var frac = f.Share;
            var bar = DrawingArea.New();
            bar.SetContentHeight(6);
            bar.SetHexpand(true);
            // The bar is filled to its share of the width with a 2-pixel minimum, for example 300
            // px at 0.25 gives 75 px and a share of 0 still gives 2 px.
            bar.SetDrawFunc((_, cr, bw, bh) => PanelKit.Fill(cr, color, 0, 0, System.Math.Max(2, bw * frac), bh, 3));
            top.Append(PanelKit.Row(8, PanelKit.Link(f.Name, () => OpenStatement(wid)), bar));
        }
        b.Append(Block(top));

        var props = PanelKit.VBox(4);
        props.SetHexpand(true);
        props.Append(U.Column(T("n8n_timezone"), ov.Tz));
        var d = U.Column(T("n8n_errors_stored"), ov.Pruning);
        // The pruning change date is shown as yyyy-MM-dd under the pruning value, and only when
        // PruneAt is set.
        if (ov.PruneAt is { } at) d.Append(Ui.Label(string.Format(L.T("stored_change"), at.ToString("yyyy-MM-dd")), "ory-cmb-muted", true));
        props.Append(d);
        props.Append(U.Column($"{T("n8n_runner")} · {T("n8n_channels")}", $"{ov.Runners.Length} · {ov.Mcp}"));
        var infra = PanelKit.Row(16, TinyBar(T("n8n_api_budget"), ov.ReqUsed, ov.ReqCap),
            TinyBar(T("n8n_mcp_sessions"), ov.AgentUsed, ov.AgentCap));
        // Homogeneous layout gives the two tiny bars equal widths.
        infra.SetHomogeneous(true);
        props.Append(infra);
        // The expander's label shows total and then active workflow counts, and opening it reveals
        // the card.
        b.Append(Block(PanelKit.Row(16, new Expander { Label = $"{T("connection")} · {ov.TotalWorkflows} / {ov.ActiveWorkflows} {T("integ_automations")}", Child = PanelKit.Card(props) })));

        var leaksCard = PanelKit.Card();
        leaksCard.Append(PanelKit.Header($"{T("leaks")}  ·  {ov.Leaks.Length}"));
        if (ov.Leaks.Length == 0) leaksCard.Append(PanelKit.Muted(T("n8n_leaks_none")));
        else foreach (var l in ov.Leaks)
        {
            var row = PanelKit.VBox(2);
            row.Append(PanelKit.Link(l.Name, () => N8nGo("automations")));
            // A cause of "policy" or "retention" picks its own message, and any other cause shows
            // the unknown-cause text.
            row.Append(PanelKit.Muted(L.T(l.Cause == "policy" ? "n8n_leak_policy" : l.Cause == "retention" ? "n8n_leak_retention" : "n8n_leak_unknown")));
            // A fix button is added only when the leak carries a URL, which it opens in the
            // browser.
            if (l.Url is { } u) row.Append(PanelKit.Button(T("n8n_leak_fix"), (_, _) => Browse(u)));
            leaksCard.Append(row);
        }
        b.Append(Block(leaksCard));

        b.Append(PanelKit.Muted(string.Format(L.T("n8n_footnote"), ov.AccountFlows.Length)));
    }

    /// <summary>The drawer for one automation that can be moved, or whose move can be undone.</summary>
    void N8nMoveDrawer(Box b, string id, bool moved, string? docs)
    {
        // Disables the pressed button while the request runs, and on success toasts, closes the
        // drawer and refreshes the overview.
        async Task Move(Button btn, bool undo)
        {
            btn.SetSensitive(false);
            try
            {
                await _svc.N8nSwitchAsync(id, undo, default);
                Toast(N8(undo ? "undo_ok" : "mv_ok"));
                CloseDrawer();
                N8nOverviewAsync();
            }
            catch (ApiException e)
            {
                // On failure the error is mapped to a message, and the button is enabled again so
                // the user can retry.
                Toast(Svc.N8nError(e, L));
                btn.SetSensitive(true);
            }
        }

        var close = Button.NewWithLabel(T("close"));
        close.OnClicked += (_, _) => CloseDrawer();
        b.Append(close);

        if (docs is { } u)
        {
            var read = Button.NewWithLabel(N8("docs"));
            read.OnClicked += (_, _) => Browse(u);
            b.Append(read);
        }

        // A drawer shows either the move button or the undo button, chosen by moved.
        if (!moved)
        {
            var go = Button.NewWithLabel(N8("mv"));
            go.OnClicked += async (_, _) => await Move(go, false);
            b.Append(go);
        }
        else
        {
            var un = Button.NewWithLabel(N8("undo"));
            un.OnClicked += async (_, _) =>
            {
                // Only undo asks for confirmation first, and moving starts right away.
                if (await AskAsync(N8("undo_q"), N8("undo"))) await Move(un, true);
            };
            b.Append(un);
        }
    }

    /// <summary>The template gallery, filtered by category chip and by a search query.</summary>
    void N8nTemplates(Box b, List<N8nTemplate> tpl)
    {
        var search = SearchEntry.New();
        search.SetText(_n8.Tq);
        var chips = PanelKit.Row(6);
        var chipList = new List<Button>();
        var gallery = PanelKit.VBox(0);

        // Rebuilds the gallery from scratch each time the category or the query changes.
        void Render()
        {
            PanelKit.Clear(gallery);
            var wrap = Wrap.New();
            wrap.SetChildSpacing(12);
            wrap.SetLineSpacing(12);
            wrap.SetAlign(0);
            var q = _n8.Tq.Trim();
            // An empty category or an empty trimmed query matches everything; otherwise the query
            // is looked for in the name plus description, ignoring case in the current culture.
            foreach (var t in tpl.Where(x =>
                         (_n8.Cat.Length == 0 || Svc.N8nTemplateLook(x.Slug).Item3 == _n8.Cat)
                         && (q.Length == 0 || (x.Name + " " + x.Description).Contains(q, StringComparison.CurrentCultureIgnoreCase))))
                wrap.Append(TemplateCard(t));
            gallery.Append(wrap);
        }

        // An empty category is prepended so the first chip is "all", followed by each distinct
        // category taken from the template slugs.
        foreach (var v in tpl.Select(t => Svc.N8nTemplateLook(t.Slug).Item3).Distinct().Prepend(""))
        {
            var c = Button.NewWithLabel(v.Length == 0 ? T("pages_all") : v);
            PanelKit.Paint(c, v == _n8.Cat);
            c.OnClicked += (_, _) =>
            {
                _n8.Cat = v;
                // Repaints every chip so that only the clicked one is marked as selected.
                foreach (var e in chipList) PanelKit.Paint(e, e == c);
                Render();
            };
            chipList.Add(c);
            chips.Append(c);
        }

        search.OnSearchChanged += (_, _) =>
        {
            _n8.Tq = search.GetText();
            Render();
        };

        b.Append(search);
        b.Append(chips);
        b.Append(gallery);
        Render();
    }

    /// <summary>One template's setup drawer: its fields, the running cost they come to, and
    /// either the create button or the connector that is still missing.</summary>
    void TemplateDrawer(Box b, N8nTemplate t, string? miss)
    {
        // Pairs each field key with a getter that is read when create is clicked, so the values
        // sent are the controls' current state.
        var values = new List<(string, Func<string>)>();
        var calc = Ui.Label("", "ory-cmb-muted", true);

        void Cost(string v)
        {
            // When N8nCost yields a pair, its two numbers fill the {d} and {m} placeholders in
            // invariant culture, and otherwise the label is emptied.
            calc.SetText(Svc.N8nCost(t.CostCalc, v) is { } c
                ? T("").Replace("{d}", c.Item1.ToString(CultureInfo.InvariantCulture))
                       .Replace("{m}", c.Item2.ToString(CultureInfo.InvariantCulture))
                : "");
        }

        foreach (var f in t.Fields)
        {
            b.Append(PanelKit.Muted(f.Label));
            if (f.Options is { Count: > 0 })
            {
                var opts = f.Options.ToList();
                var dd = DropDown.NewFromStrings(opts.Select(o => o.Label).ToArray());
                // The default option is selected only when a key equals DefaultText, and otherwise
                // nothing is preselected.
                var at = opts.FindIndex(o => o.Key == f.DefaultText);
                if (at >= 0) dd.SetSelected((uint)at);
                string Picked()
                {
                    var i = (int)dd.GetSelected();
                    // GetSelected returns GTK_INVALID_LIST_POSITION when nothing is selected,
                    // which casts to -1, so the range check returns an empty key.
                    if (i < 0 || i >= opts.Count) return "";
                    return opts[i].Key;
                }
                dd.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") Cost(Picked()); };
                values.Add((f.Key, Picked));
                b.Append(dd);
            }
            else
            {
                // The field is kept to 0 through 1,000,000 in steps of 1, and a DefaultText that
                // does not parse leaves it at 0.
                var sp = SpinButton.NewWithRange(0, 1000000, 1);
                if (double.TryParse(f.DefaultText, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) sp.SetValue(n);
                // The number is formatted in invariant culture so the service always receives "."
                // as the decimal separator.
                string Amount() => sp.GetValue().ToString(CultureInfo.InvariantCulture);
                sp.OnValueChanged += (_, _) => Cost(Amount());
                values.Add((f.Key, Amount));
                b.Append(sp);
            }
        }
        b.Append(calc);

        var close = Button.NewWithLabel(T("close"));
        close.OnClicked += (_, _) => CloseDrawer();
        b.Append(close);

        if (miss is null)
        {
            var create = Button.NewWithLabel(T("n8n_tpl_create"));
            create.OnClicked += async (_, _) =>
            {
                create.SetSensitive(false);
                try
                {
                    // Field keys must be distinct, because ToDictionary throws on a repeated key.
                    var made = await _svc.N8nCreateAsync(t.Slug, values.ToDictionary(v => v.Item1, v => v.Item2()), L, default);
                    // Active picks the created message, otherwise NeedsSetup picks the setup
                    // message, and otherwise the created-but-off message is shown.
                    Toast(T(made.Active ? "n8n_tpl_created" : made.NeedsSetup ? "n8n_tpl_created_setup" : "n8n_tpl_created_off"));
                    CloseDrawer();
                    // Clearing Ov makes the overview show loading until N8nOverviewAsync brings
                    // fresh data.
                    _n8.Ov = null;
                    N8nGo("automations");
                    N8nOverviewAsync();
                }
                catch (ApiException e)
                {
                    Toast(Svc.N8nError(e, L));
                    create.SetSensitive(true);
                }
            };
            b.Append(create);
        }
        else
        {
            var connect = Button.NewWithLabel(T("n8n_tpl_connect"));
            connect.OnClicked += (_, _) =>
            {
                CloseDrawer();
                // A missing value of "x" opens the twitter connector, and any other value opens
                // the gmail one.
                ShowDetailAsync(miss == "x" ? "twitter" : "gmail", true);
            };
            b.Append(connect);
        }
    }

    /// <summary>The address to copy into the automation service, and the developer docs.</summary>
    void N8nApiLinks(Box b, Entry url)
    {
        var copy = Button.NewWithLabel(T("n8n_copy"));
        copy.OnClicked += (_, _) =>
        {
            // The entry is read when the button is clicked, so whatever text it holds at that
            // moment is what gets copied.
            PanelKit.Copy(_page, url.GetText());
            Toast(T("n8n_copied"));
        };
        b.Append(PanelKit.Row(8, url, copy));
        b.Append(PanelKit.Link(T("n8n_developer_docs"), () => Browse("https://developer.telronex.com")));
    }
}
