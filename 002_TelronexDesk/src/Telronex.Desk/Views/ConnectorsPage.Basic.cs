/*
 * Shows the connectors page's phone-call list with paging, a detail drawer for each call that
 * holds its transcript, and shared layout helpers and tables for other sections. CallsAsync
 * fetches one page using the _phPeriod and _phPage fields, refills the list and pager boxes, and
 * calls itself again after a page change or a delete. Row clicks and the view button go to
 * CallDrawerAsync, which opens a placeholder dialog through ShowDrawer and fills it once the call
 * loads. The _drawer field holds the open dialog: ShowDrawer closes the previous one first, and
 * CloseDrawer clears the field before force-closing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Connectors;
using Telronex.Core.I18n;

namespace Telronex.Desk.Views;

internal sealed partial class ConnectorsPage : IPanelPage
{
    private async Task CallsAsync(Box list, Box pager) {
        PhoneCalls page;
        try {
            page = await _svc.PhoneCallsAsync(_phPeriod, _phPage);
        } catch (Telronex.Core.Api.ApiException ex) {
            Console.Error.WriteLine("phone calls: " + ex.Message);
            page = new PhoneCalls(new List<PhoneCall>(), 1, 1);
        }

        // Both boxes are cleared first because this method runs again with the same boxes after
        // pager clicks and deletes, and old rows would otherwise pile up.
        PanelKit.Clear(list);
        PanelKit.Clear(pager);
        var items = page.Items ?? new List<PhoneCall>();
        if (items.Count == 0) {
            list.Append(PanelKit.Muted(PhT("ph_calls_empty"), "ory-cmb-muted"));
        } else {
            foreach (PhoneCall c in items)
                list.Append(CallRow(c, list, pager));
            // The pager appears only when there is more than one page. For page 1 of 3, prev is
            // disabled and next is enabled.
            if (page.Pages > 1) {
                var prev = PanelKit.Chip(PhT("ph_prev"), false);
                prev.SetSensitive(page.Page > 1);
                prev.OnClicked += (_, _) => {
                    // Math.Max keeps the page at 1 or above. The next handler has no clamp of its
                    // own and relies on that button being insensitive on the last page.
                    _phPage = Math.Max(1, _phPage - 1);
                    _ = CallsAsync(list, pager);
                };
                var next = PanelKit.Chip(PhT("ph_next"), false);
                next.SetSensitive(page.Page < page.Pages);
                next.OnClicked += (_, _) => {
                    _phPage++;
                    _ = CallsAsync(list, pager);
                };
                pager.Append(prev);
                // The {p} and {n} placeholders are filled with invariant digits, so page 2 of 5
                // renders the template with "2" and "5".
                pager.Append(PanelKit.Muted(PhT("ph_page_of").Replace("{p}", page.Page.ToString(System.Globalization.CultureInfo.InvariantCulture)).Replace("{n}",
                        page.Pages.ToString(System.Globalization.CultureInfo.InvariantCulture))));
                pager.Append(next);
            }
        }
    }

    /// <summary>
    /// Joins four parts with " · ": direction, time, the by-text with {ai} replaced by Ai, and
    /// duration. The drawer subtitle uses it, while CallRow builds the same text without direction
    /// because the pill shows that.
    /// </summary>
    private string CallMeta(PhoneCall c)
        => string.Join(" · ", T(c.Out ? "phl_out" : "phl_in"), ConnectorsService.PhoneWhen(c.At, L),
            T(c.Out ? "phl_byout" : "phl_by").Replace("{ai}", Ai), ConnectorsService.Duration
                (c.DurationSecs,
                    PhT("ph_sec")));

    private Widget CallRow(PhoneCall c, Box list, Box pager) {
        var meta = PanelKit.VBox(4);
        meta.SetHexpand(true);
        // Outgoing calls get an "accent" pill and incoming calls an "ok" pill.
        meta.Append(PanelKit.Row(10, PanelKit.Pill(T(c.Out ? "phl_out" : "phl_in"), c.Out ? "accent" : "ok"), PanelKit.Muted(string.Join(" · ",
                    ConnectorsService
                        .PhoneWhen(c.At, L),
                    T(c.Out ? "phl_byout" : "phl_by").Replace("{ai}", Ai), ConnectorsService.Duration(c.DurationSecs,
                    PhT("ph_sec")))))
            );
        // An empty name falls back to the generic contact label, and a null caller shows as an
        // empty string.
        meta.Append(PanelKit.Row(8, Ui.Label(string.IsNullOrEmpty(c.Name) ? T("phl_contact") : c.Name, "ory-cmb-row-title"),
            PanelKit.Muted(c.Caller ?? "")));
        if (!string.IsNullOrEmpty(c.Summary))
            meta.Append(Ui.Label(c.Summary, "ory-cmb-text", true));
        var btnView = PanelKit.Secondary("", "\uF06E", "regular");
        btnView.SetTooltipText(T("phl_view"));
        btnView.OnClicked += (_, _) => _ = CallDrawerAsync(c.Id);
        var btnDel = PanelKit.Secondary("", "\uF2ED", "regular");
        btnDel.SetTooltipText(T("phl_del"));
        // Nothing happens unless the user confirms. A successful delete closes any open drawer,
        // which may show this call, and reloads the current page. A failed delete is only logged.
        btnDel.OnClicked += async (_, _) => {
            if (!await AskAsync(T("phl_delq"), T("phl_del"))) return;
            try {
                await _svc.PhoneDeleteCallAsync(c.Id);
                CloseDrawer();
                _ = CallsAsync(list, pager);
            } catch (Telronex.Core.Api.ApiException ex) {
                Console.Error.WriteLine("phone call delete: " + ex.Message);
            }
        };
        var acts = PanelKit.Row(6, btnView, btnDel);
        acts.SetValign(Align.Start);
        Widget rowBox = PanelKit.Row(10, meta, acts);
        rowBox.AddCssClass("ory-cmb-callrow");
        // The gesture sits on the meta column rather than the whole row, so clicks on the sibling
        // action buttons do not also open the drawer.
        var click = GestureClick.New();
        click.OnReleased += (_, _) => _ = CallDrawerAsync(c.Id);
        meta.AddController(click);
        return rowBox;
    }

    /// <summary>
    /// The dialog appears at once with a "…" title and a hidden summary, then is filled after the
    /// fetch. On failure a warning goes into the messages area and the header stays as the
    /// placeholder.
    /// </summary>
    private async Task CallDrawerAsync(long id) {
        var title = Ui.Label("…", "ory-cmb-h3");
        var sub = PanelKit.Muted("");
        var msgs = PanelKit.VBox(6);
        var sum = Ui.Label("", "ory-cmb-text", true);
        sum.SetVisible(false);
        var head = PanelKit.VBox(2);
        head.Append(title);
        head.Append(sub);
        ShowDrawer("\uF095", head, sum, msgs);
        PhoneCall c;
        try {
            c = await _svc.PhoneCallAsync(id);
        } catch (Telronex.Core.Api.ApiException ex) {
            Console.Error.WriteLine("phone call: " + ex.Message);
            msgs.Append(Ui.Label(T("ph_err_load"), "ory-cmb-warntext", true));
            return;
        }

        // The name is followed by " · " only when present. With no name and no caller the title is
        // just "-".
        title.SetText((string.IsNullOrEmpty(c.Name) ? "" : c.Name + " · ") + (string.IsNullOrEmpty(c.Caller) ? "-" : c.Caller));
        sub.SetText(CallMeta(c));
        if (!string.IsNullOrEmpty(c.Summary)) {
            sum.SetText(c.Summary);
            sum.SetVisible(true);
        }

        // Lines whose text is blank are dropped before rendering. If none remain, the empty
        // message is shown instead.
        var lines = (c.Messages ?? new List<PhoneLine>()).Where(m
            => !string.IsNullOrWhiteSpace(m.Text)).ToList();
        if (lines.Count == 0)
            msgs.Append(PanelKit.Muted(PhT("ph_calls_empty"), "ory-cmb-muted"));
        foreach (PhoneLine m in lines) {
            // Only the role "ai" is treated as the assistant, right-aligned and labelled with Ai.
            // Every other role is drawn as the contact, left-aligned.
            bool ai = m.Role == "ai";
            var W = PanelKit.VBox(2);
            W.Append(Ui.Label(ai ? Ai : (string.IsNullOrEmpty(c.Name) ? T("phl_contact") : c.Name), "ory-cmb-th"));
            Label body = Ui.Label(m.Text ?? "", "ory-cmb-text", true);
            body.SetSelectable(true);
            W.Append(body);
            W.AddCssClass(ai ? "ory-cmb-bubble-ai" : "ory-cmb-bubble-in");
            W.SetHalign(ai ? Align.End : Align.Start);
            W.SetSizeRequest(-1, -1);
            body.SetMaxWidthChars(44);
            msgs.Append(W);
        }
    }

    /// <summary>
    /// Closing first keeps at most one dialog in _drawer. The OnClosed handler clears the field
    /// only if it still points at this dialog, so a stale dialog closing cannot drop a newer one.
    /// </summary>
    private void ShowDrawer(string glyph, Widget head, params Widget[] content) {
        CloseDrawer();
        var d = Adw.Dialog.New();
        d.SetContentWidth(460);
        head.SetHexpand(true);
        var close = Button.New();
        close.SetChild(Ui.Fa("\uF00D", 13, false));
        close.AddCssClass("ory-cmb-back");
        close.SetTooltipText(T("x_cancel"));
        close.SetValign(Align.Start);
        close.OnClicked += (_, _) => CloseDrawer();
        var box = PanelKit.VBox(14);
        Ui.Margins(box, 18, 18, 18, 18);
        box.Append(PanelKit.Row(10, PanelKit.Icon(glyph, 14, "ory-cmb-accent"), head, close));
        foreach (var w in content) box.Append(w);
        var scroller = ScrolledWindow.New();
        // Scrolling is vertical only. The dialog grows with its content up to 680 and scrolls
        // beyond that.
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroller.SetPropagateNaturalHeight(true);
        scroller.SetMaxContentHeight(680);
        scroller.SetChild(box);
        d.SetChild(scroller);
        d.OnClosed += (_, _) => {
            if (ReferenceEquals(_drawer, d)) _drawer = null;
        };
        _drawer = d;
        d.Present(_page);
    }

    /// <summary>
    /// The field is cleared before ForceClose, so the dialog's OnClosed check finds no match and
    /// does nothing. A second call sees null and returns.
    /// </summary>
    private void CloseDrawer() {
        var d = _drawer;
        _drawer = null;
        if (d == null) return;
        MainWindow.Traced("connectors:close-drawer", () => d.ForceClose());
    }

    /// <summary>
    /// Two site palettes of six entries each.
    /// </summary>
    private static readonly string[] SitePalette = ["#161B3D", "#FFFFFF", "#F4F4FA", "#ECECF6", "#7C84A8", "#EEEBFB"];

    private static readonly string[] SiteDark = ["#F4F4FA", "#161B3D", "#1F2552", "#2C3470", "#A9B0D6", "#2A2F66"];

    /// <summary>
    /// Tab keys for the n8n section. N8nState.Tab starts at the first one, "overview".
    /// </summary>
    private static readonly string[] N8nTabs = ["overview", "automations", "templates", "api", "settings"];

    private static readonly string[] N8nDarkColors = ["#7e98ff", "#00d4e8", "#4ade80", "#fbbf24", "#c084fc", "#64748b"];

    private static readonly string[] N8nLightColors = ["#574fe0", "#0c8aa8", "#15803d", "#b45309", "#9333ea", "#94a3b8"];

    internal static string LinkMarkup(string href, string text) => $"<a href=\"{href}\">{text}</a>";

    /// <summary>
    /// The key label gets a fixed width of 190 so values line up across stacked rows, and the value
    /// takes the remaining width.
    /// </summary>
    internal static Box LabeledRow(string label, Widget value) {
        Label key = PanelKit.Muted(label, "ory-cmb-muted");
        key.SetSizeRequest(190, -1);
        value.SetHexpand(true);
        Box row = PanelKit.Row(10, key, value);
        row.AddCssClass("ory-cmb-topline");
        return row;
    }

    internal static Label RowTitle(string text, string css = "ory-cmb-row-title") => Ui.Label(text, css, true);

    /// <summary>
    /// A parseable time is rendered as dd/MM/yyyy HH:mm. Otherwise the raw string comes back
    /// unchanged, or "" for null.
    /// </summary>
    internal static string FormatWhen(string? iso) {
        DateTime? when = Telronex.Core.Billing.BillingService.When(iso);
        if (when.HasValue)
            return when.Value.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
        return iso ?? "";
    }

    /// <summary>
    /// Only the text is escaped; color and extra are inserted as given. extra must start with a
    /// space to form a valid attribute, for example " weight=\"bold\"".
    /// </summary>
    internal static string SpanMarkup(string color, string text, string extra = "")
        => $"<span foreground=\"{color}\"{extra}>{PanelKit.Esc(text)}</span>";

    private void OnTeslaKeyClicked(Button sender, EventArgs e) {
        Browse("https://tesla.com/_ak/telronex.example");
    }

    /// <summary>
    /// Puts the number and title on one row, with the content stacked in a body that has a 34
    /// margin so it sits offset from the number.
    /// </summary>
    internal static Box NumberedStep(int n, string title, params Widget[] content) {
        Box step = PanelKit.VBox(8);
        step.Append(PanelKit.Row(10, Ui.Label(n.ToString(CultureInfo.InvariantCulture), "ory-cmb-num"), Ui.Label(title, "ory-cmb-row-title")));
        Box body = PanelKit.VBox(10);
        Ui.Margins(body, 0, 0, 0, 34);
        foreach (Widget w in content) body.Append(w);
        step.Append(body);
        return step;
    }

    /// <summary>
    /// Holds n8n view state: nullable loaded data, empty filter strings, a 30-day range, "http" as
    /// the code choice and "overview" as the active tab.
    /// </summary>
    private sealed class N8nState
    {
        public ConnectorDetail? D;

        public N8nOverview? Ov;

        public List<N8nTemplate>? Tpl;

        public N8nAlerts? Al;

        public bool? Auto;

        public N8nOkey? Okey;

        public N8nCosts? Costs;

        public bool More;

        public int Days = 30;

        public string Q = "";

        public string St = "";

        public string Org = "";

        public string Cat = "";

        public string Tq = "";

        public string Code = "http";

        public string Tab = "overview";

        public Gtk.Box? Gallery;
    }
}
