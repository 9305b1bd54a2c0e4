/*
 * Builds the n8n part of the connectors page in GTK. It has four parts: an overview with figures,
 * a stacked daily chart, alerts and recent runs; a filterable automations table with per-row
 * actions; a drawer that moves an automation over or back; and a template gallery. The view state
 * lives in _n8: the overview, the search texts, the origin, state and category filters, the More
 * flag, the template list and the gallery box. Filter chips write to _n8 and repaint, while search
 * boxes refill only their own list. Row actions call _svc and then reload the overview through
 * N8nOverviewAsync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Connectors;

namespace Telronex.Desk.Views;

// The n8n block of the connectors page: the 30-day chart, the automations
// with their origin and controls, moving an automation over or back, and the
// template gallery.
internal sealed partial class ConnectorsPage : IPanelPage, IEmbeddable
{
    // One bar per day, segments stacked by series, and every series named
    // below the chart.
    private Widget Chart(N8nChart c)
    {
        // Each series takes its colour by index: bars and legend both use colors[Math.Min(s, 5)],
        // so every series past the sixth shares the sixth colour.
        var colors = N8nColors;
        var labels = c.Labels ?? [];
        var series = c.Series ?? [];
        // buckets holds the stacked total per day, and a series with too few points counts as zero
        // there. For example, series [2,5] and [1,1,4] over three labels give [3,6,4].
        var buckets = labels.Select((_, i) => series.Sum(s =>
            s.Data is { } d && i < d.Count ? d[i] : 0L)).ToList();
        // top is the tallest stack, held at 1 or more so that the height division below never
        // divides by zero on an empty or all-zero chart. For the example it is 6.
        long top = Math.Max(1, buckets.DefaultIfEmpty(0).Max());
        string muted = Adw.StyleManager.GetDefault().GetDark() ? "#b0b0b0" : "#5c6389";
        var area = DrawingArea.New();
        area.SetContentHeight(230);
        area.SetHexpand(true);
        // Thins the day labels: up to 7 days all are drawn, otherwise every ceil(n/8)-th. For 30
        // days that is every 4th, indices 0, 4, …, 28, which gives 8 labels.
        int every = labels.Count <= 7 ? 1 : (int)Math.Ceiling(labels.Count / 8.0);
        area.SetDrawFunc((__, cr, w, h) =>
        {
            // With no labels there is no band width to divide by, so nothing is drawn.
            if (labels.Count == 0) return;
            // Leaves a 22 px strip under the bars for the day labels.
            int bottom = h - 22;
            // Each day gets an equal band of the width. The bar is 70% of the band but never wider
            // than 22 px.
            double band = (double)w / labels.Count, bw = Math.Min(22, band * 0.7);
            for (int i = 0; i < labels.Count; i++)
            {
                // Centres the bar in its band and starts stacking from the baseline upward, so y
                // shrinks as segments are added.
                double x = i * band + (band - bw) / 2, y = bottom;
                for (int s = 0; s < series.Count; s++)
                {
                    long v = series[s].Data is { } d && i < d.Count ? d[i] : 0;
                    if (v <= 0) continue;
                    // Segment height is its share of top over the usable height (bottom − 4), with
                    // at least 2 px so tiny values stay visible. With h = 230, v = 3 and top = 6,
                    // the segment is 3/6 × 204 = 102 px.
                    double sh = Math.Max(2, v / (double)top * (bottom - 4));
                    PanelKit.Fill(cr, colors[Math.Min(s, 5)], x, y - sh, bw, sh, 3);
                    y -= sh;
                }
                // Bars are drawn for every day, but labels only on the thinned indices.
                if (i % every != 0) continue;
                // A label of 10 or more characters in yyyy-MM-dd form is shortened to its day and
                // month as dd/MM. Shorter labels are shown as given.
                string text = labels[i].Length >= 10
                    ? labels[i][8..10] + "/" + labels[i][5..7] : labels[i];
                var l = PangoCairo.Functions.CreateLayout(cr);
                l.SetFontDescription(Pango.FontDescription.FromString("Sans 10.5px"));
                l.SetText(text, -1);
                l.GetPixelSize(out int tw, out _);
                PanelKit.Fill(cr, muted, 0, 0, 0, 0, 0);
                cr.MoveTo(i * band + band / 2 - tw / 2.0, bottom + 6);
                PangoCairo.Functions.ShowLayout(cr, l);
            }
        });
        var column = PanelKit.VBox(6);
        column.Append(area);
        var legend = Wrap.New();
        legend.SetChildSpacing(14);
        legend.SetLineSpacing(6);
        legend.SetAlign(0);
        for (int s = 0; s < series.Count; s++)
        {
            string color = colors[Math.Min(s, 5)];
            var dot = DrawingArea.New();
            dot.SetContentWidth(10);
            dot.SetContentHeight(10);
            dot.SetValign(Align.Center);
            dot.SetDrawFunc((_, cr, w, h) => PanelKit.Fill(cr, color, 0, 0, w, h, 3));
            // Legend text: the grouped remainder series shows the "others" text, and an unnamed
            // series shows the no-name text.
            legend.Append(PanelKit.Row(6, dot, PanelKit.Muted(
                series[s].Others ? N8("others")
                    : string.IsNullOrEmpty(series[s].Name) ? N8("wf_none") : series[s].Name,
                "ory-cmb-muted")));
        }
        column.Append(legend);
        return column;
    }

    // ---- the automations table: name, origin, state, last run, interactions -

    private Widget N8nAutomations()
    {
        // Until the overview has loaded, only a loading placeholder is returned; with no
        // automations at all, the empty state offers the template browse action.
        var o = _n8.Ov;
        if (o == null) return Loading();
        var all = o.Workflows ?? [];
        if (all.Count == 0)
            return Empty("\uF0E7", N8("e_auto"), N8("e_auto_p"), N8("browse"));

        var col = PanelKit.VBox(12);
        var search = SearchEntry.New();
        search.SetText(_n8.Q);
        search.SetProperty("placeholder-text", new GObject.Value(N8("search_auto")));
        search.SetSizeRequest(240, -1);
        var table = PanelKit.VBox(0);
        var foot = PanelKit.Row(10);
        // Typing refills only the table and footer, not the whole page. It also drops the "show
        // all" expansion, so each new search starts again at the first 20 rows.
        search.OnSearchChanged += (_, _) =>
        {
            _n8.Q = search.GetText();
            _n8.More = false;
            FillAutomations(all, table, foot, o);
        };
        var filters = PanelKit.Row(6);
        // Origin filter chips. An empty value means all origins, and each click stores the choice
        // and repaints the whole block so the chip highlight follows.
        foreach (var (value, key) in new[]
        {
            ("", "all"), ("uses", "f_uses"), ("other", "f_other"),
            ("none", "f_none"), ("telronex", "f_ory"),
        })
        {
            var chip = PanelKit.Chip(N8(key), _n8.Org == value);
            chip.OnClicked += (_, _) => { _n8.Org = value; _n8.More = false; N8nPaint(); };
            filters.Append(chip);
        }
        filters.Append(Separator.New(Orientation.Vertical));
        foreach (var (value, key) in new[] { ("active", "s_active"), ("paused", "s_paused") })
        {
            var chip = PanelKit.Chip(N8(key), _n8.St == value);
            chip.OnClicked += (_, _) =>
            {
                // The state chips toggle. Clicking the chip already chosen clears the state filter
                // back to "".
                _n8.St = _n8.St == value ? "" : value;
                _n8.More = false;
                N8nPaint();
            };
            filters.Append(chip);
        }
        col.Append(Flow(search, filters));
        var card = PanelKit.VBox(0);
        card.Append(TableRow(true, N8("c_name"), N8("c_origin"), N8("c_state"),
            N8("c_last"), N8("c_int"), ""));
        card.Append(table);
        card.Append(foot);
        col.Append(Block(card));
        // First fill of the table with the current _n8 filters, which were restored into the
        // search box above.
        FillAutomations(all, table, foot, o);
        return col;
    }

    /// <summary>
    /// Rebuilds the rows and footer in place from the full list. It is called on first build, on
    /// search changes and from the "more rows" link, so both boxes are cleared first to avoid
    /// duplicate rows.
    /// </summary>
    private void FillAutomations(List<N8nFlow> all, Box table, Box foot,
        N8nOverview o)
    {
        PanelKit.Clear(table);
        PanelKit.Clear(foot);
        var vis = ConnectorsService.N8nFilter(all, _n8.Q, _n8.Org, _n8.St, L);
        // total counts every match before the 20-row cut, so the footer can say, for example, "20
        // of 45" and offer the link to show the rest.
        int total = vis.Count;
        if (!_n8.More) vis = vis.Take(20).ToList();
        foreach (var x in vis)
        {
            // Rows created by this app (origin "telronex") are the only ones that get pause/resume
            // and delete buttons.
            bool ours = x.Origin == "telronex";

            var name = PanelKit.VBox(3);
            name.Append(Ui.Label(string.IsNullOrEmpty(x.Name) ? x.Id ?? N8("wf_none") : x.Name,
                "ory-cmb-row-title"));
            if (x.WebhookUrl is { } hook)
                name.Append(PanelKit.Row(6, PanelKit.Muted(T("n8n_flow_webhook"), "ory-cmb-muted"),
                    Link(T("n8n_copy"), () =>
                    {
                        PanelKit.Copy(_page, hook);
                        Toast(T("n8n_copied"));
                    }, "\uF0C5")));

            var acts = PanelKit.Row(4);
            // Only automations from another origin can be moved over, while undo is offered for
            // any origin but "other" when the row allows it. Both open the same drawer, which
            // decides from the server plan what to show.
            if (x.Origin == "other" && x.Id is { } mid)
            {
                var move = PanelKit.Secondary(N8("move"), "\uF074", "solid");
                move.OnClicked += (_, _) => _ = N8nSwitchAsync(mid, x);
                acts.Append(move);
            }
            if (x.CanUndo && x.Origin != "other" && x.Id is { } uid)
            {
                var undo = PanelKit.Secondary("", "\uF2EA", "solid");
                undo.SetTooltipText(N8("undo"));
                undo.OnClicked += (_, _) => _ = N8nSwitchAsync(uid, x);
                acts.Append(undo);
            }
            bool on = x.Active == true;   // null reads as off
            // on is captured when the row is built, so the button sends the opposite of the state
            // shown: an active row is paused and an inactive one resumed.
            if (ours && x.Id is { } pid)
            {
                var pause = PanelKit.Secondary("", on ? "\uF04C" : "\uF04B", "solid");
                pause.SetTooltipText(N8(on ? "pause" : "resume"));
                pause.OnClicked += async (_, _) =>
                {
                    // The button is disabled for the duration of the call. The overview is
                    // reloaded whether the call succeeded or failed, so the row shows the server's
                    // actual state.
                    pause.SetSensitive(false);
                    try
                    {
                        await _svc.N8nPauseAsync(pid, on);
                        Toast(T(on ? "n8n_flow_paused" : "n8n_flow_resumed"));
                    }
                    catch (ApiException ex) { Toast(ConnectorsService.N8nError(ex, L)); }
                    N8nOverviewAsync();
                };
                acts.Append(pause);
            }
            if (x.Url is { } open)
            {
                var b = PanelKit.Secondary("", "\uF35D", "solid");
                b.SetTooltipText(N8("open"));
                b.OnClicked += (_, _) => Browse(open);
                acts.Append(b);
            }
            if (ours && x.Id is { } did)
            {
                var del = PanelKit.Danger("", "\uF2ED", "regular");
                del.SetTooltipText(N8("del"));
                del.OnClicked += async (_, _) =>
                {
                    // Deletion waits for the confirmation dialog; declining returns before the
                    // button is disabled or anything is sent.
                    if (!await AskAsync(T("n8n_flow_delete_q"), N8("del"))) return;
                    del.SetSensitive(false);
                    try
                    {
                        await _svc.N8nDeleteAsync(did);
                        Toast(T("n8n_flow_deleted"));
                    }
                    catch (ApiException ex) { Toast(ConnectorsService.N8nError(ex, L)); }
                    N8nOverviewAsync();
                };
                acts.Append(del);
            }
            // The origin tag is styled as a warning for "other", plain for "none" and accented for
            // every other origin. A missing last run or interaction count shows "-".
            table.Append(TableRow(false, name,
                Tag(ConnectorsService.N8nOrigin(x, L),
                    x.Origin == "other" ? "warn" : x.Origin == "none" ? "" : "accent"),
                N8Pill(x.State),
                PanelKit.Muted(x.LastRun == null ? "-" : ConnectorsService.N8nAgo(x.LastRun, L),
                    "ory-cmb-muted"),
                x.Interactions is long v
                    ? Ui.Label(Num(v), "ory-cmb-row-title") : PanelKit.Muted("-", "ory-cmb-muted"),
                acts));
        }
        foot.Append(PanelKit.Muted(N8("showing", "a", vis.Count.ToString(CultureInfo.InvariantCulture),
            "t", total.ToString(CultureInfo.InvariantCulture)), "ory-cmb-muted"));
        // The link appears only while rows are hidden. It sets More and refills, so the whole
        // filtered list is then shown.
        if (total > vis.Count)
            foot.Append(Link(N8("more_rows"), () =>
            {
                _n8.More = true;
                FillAutomations(all, table, foot, o);
            }));
        // Any n8n health notice from the overview is repeated under the table.
        var notice = NoN8n(o);
        if (!string.IsNullOrEmpty(notice)) foot.Append(PanelKit.Muted(notice!, "ory-cmb-muted"));
    }

    // ---- move an automation over, or put it back ----------------------------

    private async Task N8nSwitchAsync(string id, N8nFlow w)
    {
        // Opens the drawer at once with a loading body, then asks the server for the move plan and
        // replaces the body with what the plan allows.
        var title = Ui.Label(N8("move_title"), "ory-cmb-h3");
        var body = PanelKit.VBox(12);
        body.Append(Loading());
        var foot = PanelKit.Row(10);
        ShowDrawer("\uF074", title, body, foot);
        N8nSwitchPlan p;
        try { p = await _svc.N8nSwitchPlanAsync(id); }
        catch (ApiException ex)
        {
            // If the plan cannot be fetched, the drawer stays open with an error alert and no
            // footer buttons.
            PanelKit.Clear(body);
            body.Append(Alert("\uF071",
                ConnectorsService.N8nError(ex, L), true));
            return;
        }
        PanelKit.Clear(body);
        // Facts drops empty values, so a plan without a provider shows only the name. Provider and
        // node are joined with " · " when both exist.
        body.Append(Facts((N8("c_name"), p.Name ?? ""),
            (N8("mv_now"), string.IsNullOrEmpty(p.Provider) ? ""
                : p.Provider + (string.IsNullOrEmpty(p.Node) ? "" : " · " + p.Node))));
        var close = PanelKit.Secondary(N8("cancel"), null, "solid");
        close.OnClicked += (_, _) => CloseDrawer();
        foot.Append(close);
        // Days the previous setup is kept for undo, 30 when the plan gives none.
        string days = (p.BackupDays ?? 30).ToString(CultureInfo.InvariantCulture);
        // The plan's branches are exclusive, checked in order: node changes to apply, a
        // manual-only move, an undo of an earlier move, or nothing to do.
        if (p.Changes is { Count: > 0 } changes)
        {
            body.Append(PanelKit.Muted(N8("mv_lead"), "ory-cmb-muted"));
            foreach (var c in changes)
            {
                var line = PanelKit.VBox(6);
                line.Append(Ui.Label(c.Node ?? "", "ory-cmb-row-title"));
                line.Append(Facts((N8("mv_from"), c.From ?? ""), (N8("mv_to"), c.To ?? ""),
                    (N8("mv_cred"), (string.IsNullOrEmpty(c.CredentialFrom) ? N8("mv_cred_none")
                        : c.CredentialFrom) + " → " + c.CredentialTo)));
                body.Append(PanelKit.Box("", null, line, "ory-cmb-accent", "solid"));
            }
            // Estimated extra usage is the 7-day runs times the number of changed nodes. For
            // example, 50 runs and 3 changes show 150.
            if (w.Runs7 is int runs && runs > 0)
                body.Append(PanelKit.Muted("⚡ " + N8("mv_cost",
                    "n", Num(runs * changes.Count), "r", Num(runs)), "ory-cmb-muted"));
            body.Append(PanelKit.Muted("↺ " + N8("mv_undo_note", "d", days), "ory-cmb-muted"));
            if (p.Active) body.Append(PanelKit.Muted("ⓘ " + N8("mv_publish"), "ory-cmb-muted"));
            var go = PanelKit.Primary(N8("move"), "\uF074", "solid");
            // The button is disabled and relabelled so the move cannot be started twice while it
            // runs.
            go.OnClicked += async (_, _) =>
            {
                go.SetSensitive(false);
                go.SetLabel(N8("working"));
                // The plan's MakeIds copies are paused before the switch. If the switch fails, the
                // same ids are resumed below, which puts them back as they were before the
                // attempt.
                await N8nReconcileAsync(p.MakeIds ?? [], []);
                try
                {
                    await _svc.N8nSwitchAsync(id);
                    Toast(T("n8n_flows_moved"));
                    CloseDrawer();
                    N8nOverviewAsync();
                }
                catch (ApiException ex)
                {
                    await N8nReconcileAsync([], p.MakeIds ?? []);
                    go.SetLabel(N8("move"));
                    go.SetSensitive(true);
                    Toast(ConnectorsService.N8nError(ex, L));
                }
            };
            foot.Append(go);
        }
        else if (p.Manual)
        {
            // For a manual move, the three steps are shown, plus a button to open the automation
            // in n8n when it has a URL.
            body.Append(PanelKit.Muted(N8("mv_manual"), "ory-cmb-muted"));
            body.Append(PanelKit.Steps(new[] { "mv_m1", "mv_m2", "mv_m3" }.Select(N8)));
            if (w.Url is { } open)
            {
                var go = PanelKit.Primary(N8("open"), "\uF35D", "solid");
                go.OnClicked += (_, _) => Browse(open);
                foot.Append(go);
            }
        }
        else if (p.CanUndo)
        {
            // The automation was already moved, so the drawer offers undo and states the retention
            // days.
            body.Append(PanelKit.Muted(N8("mv_done", "d", days), "ory-cmb-muted"));
            var undo = PanelKit.Secondary(N8("undo"), "\uF2EA", "solid");
            undo.OnClicked += (_, _) => _ = N8nUndoPlanAsync(id, undo);
            foot.Append(undo);
        }
        else body.Append(PanelKit.Muted(N8("mv_nothing"), "ory-cmb-muted"));
    }

    /// <summary>
    /// Builds a stack of label/value pairs and skips any pair whose value is empty; values are
    /// selectable so they can be copied.
    /// </summary>
    private static Box Facts(params (string Label, string Value)[] facts)
    {
        var c = PanelKit.VBox(8);
        foreach (var (label, value) in facts.Where(f => f.Value.Length > 0))
        {
            var cell = PanelKit.VBox(2);
            cell.Append(Ui.Label(label, "ory-cmb-th"));
            var l = Ui.Label(value, "ory-cmb-text", true);
            l.SetSelectable(true);
            cell.Append(l);
            c.Append(cell);
        }
        return c;
    }

    // ---- gallery: search, categories and templates ---------------------------

    private Widget N8nTemplates()
    {
        // Returns a loading placeholder until the template list has loaded.
        var tpl = _n8.Tpl;
        if (tpl == null) return Loading();
        var wrap = PanelKit.VBox(12);
        wrap.Append(PanelKit.Muted(N8("tpl_lead"), "ory-cmb-muted"));
        var search = SearchEntry.New();
        search.SetText(_n8.Tq);
        search.SetProperty("placeholder-text", new GObject.Value(N8("search_tpl")));
        search.SetSizeRequest(240, -1);
        // The gallery box is stored in _n8 so N8nGalleryFill can find it; a fill that runs before
        // this point returns without doing anything.
        var gallery = _n8.Gallery = PanelKit.VBox(0);
        var chipList = new List<Button>();
        search.OnSearchChanged += (_, _) =>
        {
            _n8.Tq = search.GetText();
            N8nGalleryFill();
        };
        var chips = PanelKit.Row(6);
        // Category chips: an empty value shows all categories. A click stores the category and
        // refills only the gallery.
        foreach (var (value, key) in new[]
        {
            ("", "all"), ("content", "cat_content"), ("sales", "cat_sales"),
            ("support", "cat_support"), ("reports", "cat_reports"),
        })
        {
            var chip = PanelKit.Chip(N8(key), _n8.Cat == value);
            chipList.Add(chip);
            chip.OnClicked += (_, _) =>
            {
                _n8.Cat = value;
                N8nGalleryFill();
            };
            chips.Append(chip);
        }
        wrap.Append(Flow(search, chips));
        wrap.Append(gallery);
        N8nGalleryFill();
        return wrap;
    }

    // A template card: a category logo, name and what it needs.
    private Button TemplateCard(N8nTemplate x)
    {
        // The slug decides the icon and style here. Its group is also what the category filter in
        // N8nGalleryFill compares against.
        var (icon, css, _) = ConnectorsService.N8nTemplateLook(x.Slug);
        var col = PanelKit.VBox(8);
        col.SetSizeRequest(250, -1);
        var logo = PanelKit.Icon(icon, 16, "ory-cmb-accent", css);
        logo.SetSizeRequest(40, 40);
        logo.AddCssClass("ory-cmb-logo");
        logo.SetHalign(Align.Start);
        col.Append(logo);
        col.Append(Ui.Label(x.Name ?? x.Slug, "ory-cmb-row-title", true));
        var desc = PanelKit.Muted(x.Description ?? "", "ory-cmb-muted");
        desc.SetLines(4);
        desc.SetEllipsize(Pango.EllipsizeMode.End);
        desc.SetMaxWidthChars(34);
        col.Append(desc);
        var tags = PanelKit.Row(6);
        if (!string.IsNullOrEmpty(x.Cost))
        {
            var l = Tag(x.Cost, "");
            l.SetWrap(true);
            l.SetMaxWidthChars(30);
            tags.Append(l);
        }
        // At most one requirement tag is shown, in this order: a missing item, then approval, then
        // needing n8n accounts.
        if (x.Miss is { } miss) tags.Append(Tag(N8("miss_" + miss), "warn"));
        else if (x.Approval) tags.Append(Tag(N8("tag_approval"), "accent"));
        else if (x.NeedsN8nCredentials) tags.Append(Tag(N8("tag_accounts"), "accent"));
        col.Append(tags);
        var card = Button.New();
        card.SetChild(col);
        card.AddCssClass("ory-cmb-tpl");
        card.SetTooltipText(x.Name ?? x.Slug);
        card.OnClicked += (_, _) => TemplatePanel(x);
        return card;
    }

    // The templates of the chosen category that match the search, as cards.
    private void N8nGalleryFill()
    {
        // Nothing to fill until N8nTemplates has created the gallery box.
        if (_n8.Gallery is not { } gallery) return;
        PanelKit.Clear(gallery);
        // The search is trimmed, so a query of spaces only shows everything.
        var q = _n8.Tq.Trim();
        // A template is kept if its slug's group matches the category, or no category is set. Its
        // name and description are joined with a space and must contain the query, ignoring case,
        // so "sales" matches a description containing "Sales".
        var shown = (_n8.Tpl ?? []).Where(x =>
            (_n8.Cat == "" || ConnectorsService.N8nTemplateLook(x.Slug).Group == _n8.Cat)
            && (q == "" || ((x.Name ?? "") + " " + (x.Description ?? "")).Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
        // With no matches, the count message is shown with n = 0 in place of an empty grid.
        if (shown.Count == 0)
        {
            gallery.Append(PanelKit.Muted(N8("showing", "n", "0"), "ory-cmb-muted"));
            return;
        }
        var cards = Wrap.New();
        cards.SetChildSpacing(12);
        cards.SetLineSpacing(12);
        cards.SetAlign(0);
        foreach (var x in shown) cards.Append(TemplateCard(x));
        gallery.Append(cards);
    }

    // Before a move: the listed copies are paused and the others resumed, so
    // that one copy of each automation runs.
    private async Task N8nReconcileAsync(IReadOnlyList<string> pause, IReadOnlyList<string> resume)
    {
        // Runs all pauses first, then all resumes, one id at a time.
        foreach (var (ids, off) in new[] { (pause, true), (resume, false) })
            foreach (var id in ids)
            {
                // A failure on one id is written to standard error and does not stop the others or
                // the move that follows.
                try { await _svc.N8nPauseAsync(id, off); }
                catch (ApiException e) { Console.Error.WriteLine("n8n reconcile " + id + ": " + e.Message); }
            }
    }

    // Moves an automation back to where it was before the switch.
    private async Task N8nUndoPlanAsync(string id, Button undo)
    {
        // The button is disabled and shows the working text until the server answers, and is
        // restored only on failure.
        undo.SetSensitive(false);
        undo.SetLabel(N8("working"));
        try
        {
            // The second argument asks the server for the reverse switch; on success the drawer
            // closes and the overview reload is awaited.
            await _svc.N8nSwitchAsync(id, true);
            Toast(T("n8n_flows_moved"));
            CloseDrawer();
            await N8nOverviewAsync();
        }
        catch (ApiException ex)
        {
            undo.SetLabel(N8("undo"));
            undo.SetSensitive(true);
            Toast(ConnectorsService.N8nError(ex, L));
        }
    }

    // ---- overview: the health notice, the figures, the chart and the latest runs

    private Widget N8nOverviewView()
    {
        // Shows loading until the overview arrives. The health and "since" notices are added
        // before the empty check, so they still show with no automations.
        var o = _n8.Ov;
        if (o == null) return Loading();
        var col = PanelKit.VBox(16);
        if (NoN8n(o) is { Length: > 0 } down) col.Append(Alert("\uF071", down, true));
        if (Since(o) is { Length: > 0 } since) col.Append(PanelKit.Muted(since, "ory-cmb-muted"));
        if (o.Empty || o.Workflows is not { Count: > 0 })
        {
            col.Append(Empty("\uF0E7", N8("e_auto"), N8("e_auto_p"), N8("browse")));
            return col;
        }
        // Run and failure counts for 7 days show 0 when the server sends none, and every figure
        // gets an equal-width cell.
        var k = o.Kpi;
        var kpis = PanelKit.Row(12);
        kpis.Homogeneous = true;
        foreach (var (key, value) in new[]
        {
            ("k_flows", Num(k.Flows)), ("k_active", Num(k.Active)), ("k_paused", Num(k.Paused)),
            ("k_runs", Num(k.Runs7 ?? 0)), ("k_fails", Num(k.Fails7 ?? 0)), ("k_int", Num(k.Interactions)),
        })
        {
            var c = PanelKit.VBox(4);
            c.Append(PanelKit.Muted(N8(key), "ory-cmb-muted"));
            c.Append(Ui.Label(value, "ory-cmb-kpinum"));
            kpis.Append(Block(c));
        }
        col.Append(kpis);
        col.Append(Block(Chart(o.Chart)));
        // Each alert is flagged as an error only when its kind is "fail", and links to the
        // statement for its automation id.
        foreach (var a in o.Alerts ?? [])
            col.Append(Alert("\uF071", N8("ev_" + a.Kind) + " · " + (a.Name ?? ""), a.Kind == "fail",
                T("n8n_statement"), () => OpenStatement(a.Id ?? "")));
        if (o.Recent is { Count: > 0 } recent)
        {
            var runs = PanelKit.VBox(0);
            runs.Append(TableRow(true, N8("c_name"), N8("c_state"), N8("c_last")));
            foreach (var r in recent)
                runs.Append(TableRow(false, r.Name ?? N8("wf_none"), N8Pill(r.State ?? ""), ConnectorsService.N8nAgo(r.At, L)));
            col.Append(Block(runs));
        }
        // An empty id opens the statement without a chosen automation.
        col.Append(Link(T("n8n_statement"), () => OpenStatement("")));
        return col;
    }
}
