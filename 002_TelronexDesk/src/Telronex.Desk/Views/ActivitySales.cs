/*
 * Shows the sales section either as a paged, filterable list of sales or as a single sale sheet,
 * depending on the route given to Open. ShowList builds the page once and leaves empty slots for
 * the KPIs, stage chips and footer. A local Reload then fetches sales and leads and refills those
 * slots and the table. The page, search, stage and period filters live in fields that every
 * callback shares. Rows and the add button send control back through Open with an id or "new".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Crm;
using static Telronex.Desk.Views.Ui;
using static Telronex.Core.I18n.Strings;
using L = Telronex.Core.I18n.Lang;

namespace Telronex.Desk.Views;

/// <summary>Activity → Sales: a filtered, paged list of sales. List rows and
///  "new" open the sale sheet.</summary>
internal sealed class ActivitySales : IActivitySection
{
    /// <summary>
    /// The toast overlay is the root widget; it wraps _holder, whose content Show swaps between the
    /// list and a sheet.
    /// </summary>
    public Widget Widget => _toasts;
    private static ActivityBText Tx => ActivityBUi.Words;

    private readonly Action<string, string> _openPage;
    private readonly Adw.ToastOverlay _toasts = Adw.ToastOverlay.New();
    private readonly Box _holder = ActivityBUi.Holder();
    private readonly ActivityBData _data = new(Services.Api, TelronexApp.Lang);
    private readonly ActivityBSheets _sheets;
    private int _page = 1;
    /// <summary>
    /// _stage and _period persist across calls to Open, unlike _page and _q.
    /// </summary>
    private string _q = "", _stage = "";
    private string _period = "30";

    public ActivitySales(Action<string, string> openPage)
    {
        _openPage = openPage;
        _sheets = new(Tx, _data);
        _toasts.SetChild(_holder);
    }

    public void Open(string? rest)
    {
        var (sub, _, qs) = ActivityBUi.Route(rest);
        // Any other sub, such as null or non-numeric text, falls through to the list view.
        if (sub == "new" || long.TryParse(sub, out var id))
        {
            // "new" maps to id 0 and "17" maps to 17. The sheet's first callback returns to the
            // list, and the second reopens the sheet for the given id.
            var nid = sub == "new" ? 0L : long.Parse(sub, System.Globalization.CultureInfo.InvariantCulture);
            ActivityBUi.Show(_holder, new ActivityBSheet(_toasts, _data, _sheets,
                _sheets.Sales(qs.GetValueOrDefault("lead")), nid,
                () => Open(null),
                nid2 => Open(nid2.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                _openPage).Widget);
            return;
        }
        // Coming back to the list resets paging and search, but the stage and period filters stay.
        _page = 1; _q = "";
        ShowList();
    }

    private void ShowList()
    {
        var (page, box) = ActivityBUi.Page();
        ActivityBUi.Show(_holder, page);

        var kpis = ActivityBUi.Slot();
        var chips = ActivityBUi.Slot();
        var table = new ActivityBUi.Table(
            new[] { Tx.W("crm_f_title"), Tx.W("crm_f_client"), Tx.W("crm_f_amount"),
                    Tx.W("crm_f_stage"), Tx.W("crm_f_payment"), Tx.W("crm_col_source"), Tx.W("crm_f_date") },
            new double[] { 2.0, 1.3, 1.0, 1.2, 0.9, 0.9, 0.9 });
        var foot = ActivityBUi.Slot();

        // Changing the period resets to page 1 before reloading, because the page count may
        // shrink.
        box.Append(ActivityBUi.Head("\uF81D", Tx.W("crm_sales"), Tx.W("crm_sales_sub2"),
            ActivityBUi.Combo(Tx.Period, _period, v => { _period = v; _page = 1; _ = Reload(); }, Tx.W("crm_period_30")),
            ActivityBUi.Btn("CSV", "\uF6DD", "ghost", () => ActivityBUi.ExportAsync(_toasts, _data, "sales")),
            ActivityBUi.Btn(Tx.W("crm_add_sale"), "\uF067", "primary", () => Open("new"))));
        box.Append(kpis);
        var toolbar = Box.New(Orientation.Vertical, 10);
        toolbar.Append(ActivityBUi.Search(Tx.W("crm_search_sales"), q => { _q = q; _page = 1; _ = Reload(); }));
        toolbar.Append(chips);
        box.Append(toolbar);
        box.Append(table.Root);
        box.Append(foot);

        // Reload captures the slots and table created above. Chip, search and footer callbacks can
        // therefore refresh the data in place without rebuilding the page.
        async Task Reload()
        {
            try
            {
                // lead-for names resolve from the leads, loaded alongside
                JsonObject list;
                // The leads request starts before the sales await so both run concurrently. It is
                // awaited before the rows are built, so LeadName can resolve each lead_id.
                var leadsTask = _data.LeadsAsync();
                list = await _data.SalesAsync(_page, _period, _stage, _q);
                await leadsTask;
                var counts = list["counts"] as JsonObject;
                var bar = ActivityBUi.Chips();
                bar.Append(ActivityBUi.Chip(Tx.W("crm_all"), _stage == "", () => { _stage = ""; _page = 1; _ = Reload(); }));
                bar.Append(ActivityBUi.Chip(Tx.W("crm_sale_open"), _stage == "open", () => { _stage = "open"; _page = 1; _ = Reload(); }));
                // Each stage chip shows its count from "counts"; a stage missing there shows
                // "label · 0".
                foreach (var (k, l) in Tx.SaleStage)
                    bar.Append(ActivityBUi.Chip(l + " · " + (ActivityBData.Int(counts, k) ?? 0),
                        _stage == k, () => { _stage = k; _page = 1; _ = Reload(); }));
                ActivityBUi.Put(chips, bar);
                ActivityBUi.Put(kpis, ActivityBUi.KpiRow(
                    ActivityBUi.Kpi(Amounts("sums"), Tx.W("crm_sales_total")),
                    ActivityBUi.Kpi(Amounts("pipeline"), Tx.W("crm_kpi_pipeline")),
                    ActivityBUi.Kpi((ActivityBData.Int(list, "total") ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture), Tx.W("crm_records"))));
                // The table is cleared on each reload, so rows from the previous filter do not
                // pile up.
                table.Clear();
                foreach (var sl in ActivityBData.Objects(list["items"]))
                {
                    var id = ActivityBData.Long(sl, "id") ?? 0L;
                    var str = ActivityBData.Str(sl, "stage");
                    var stc = Box.New(Orientation.Horizontal, 6);
                    stc.Append(ActivityBUi.Tag(ActivityBText.Label(Tx.SaleStage, str), ActivityBText.Tone(str)));
                    // Closed stages (won or lost) show only the tag, while open stages also show
                    // their probability, e.g. "60%".
                    if (str != "won" && str != "lost") stc.Append(ActivityBUi.Cell(ActivityBData.Str(sl, "probability") + "%", "m"));
                    // Clicking a row routes through Open with the sale id. The date column uses
                    // closed_at when it is non-empty and created_at otherwise.
                    table.Add(() => Open(id.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                        ActivityBUi.Cell2(ActivityBData.Str(sl, "title").Length > 0 ? ActivityBData.Str(sl, "title") : Tx.W("crm_sale"),
                            ActivityBData.Str(sl, "invoice_no")),
                        ActivityBUi.Cell(_data.LeadName(ActivityBData.Str(sl, "lead_id")), "m"),
                        ActivityBUi.Cell(Tx.Money(ActivityBData.Num(sl, "amount") ?? 0, ActivityBData.Str(sl, "currency")), "b"),
                        stc,
                        ActivityBUi.Cell(ActivityBData.Str(sl, "payment_method"), "m"),
                        ActivityBUi.Cell(Tx.Source(ActivityBData.Str(sl, "source")), "m"),
                        ActivityBUi.Cell(ActivityBText.DmyFromIso(ActivityBData.Str(sl, "closed_at").Length > 0 ? ActivityBData.Str(sl, "closed_at") : ActivityBData.Str(sl, "created_at")), "m"));
                }
                // An empty items list shows the placeholder text instead of leaving a blank table.
                if (ActivityBData.Objects(list["items"]).Count == 0) table.Empty(Tx.W("crm_sales_empty"));
                // A missing "total" falls back to 0 and missing "pages" to 1; a page change keeps
                // the other filters.
                ActivityBUi.Put(foot, ActivityBUi.Foot(ActivityBData.Int(list, "total") ?? 0,
                    _page, ActivityBData.Int(list, "pages") ?? 1, p => { _page = p; _ = Reload(); }));

                // per-currency dict → amounts joined by " · "; missing or empty → 0 EUR
                string Amounts(string key)
                {
                    // For example, {"EUR": 100, "USD": 50} yields two money strings in the
                    // dictionary's order.
                    if (list[key] is not JsonObject d || d.Count == 0) return Tx.Money(0, "EUR");
                    return string.Join(" · ", d.Select(kv => Tx.Money(ActivityBData.NumOf(kv.Value), kv.Key)));
                }
            }
            catch (ApiException ex) { ActivityBUi.Failed(_toasts, ex); }
        }

        // The first load is started without awaiting; ApiException failures end up as a toast
        // through Failed.
        _ = Reload();
    }
}
