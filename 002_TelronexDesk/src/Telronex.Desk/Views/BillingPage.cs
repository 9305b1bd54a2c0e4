/*
 * Renders the billing area (plan, transactions, billing data, payment methods, plans, top-up packs
 * and a usage statement) and an embedded checkout, swapping between them by clearing and refilling
 * one vertical box inside a scroller under a toast overlay. Open parses the route and either goes
 * straight to ShowCheckout or calls ShowMainAsync, which fetches seven resources in parallel and
 * then fills placeholder cards. The checkout keeps its state in local closures: Refresh requests a
 * quote and then the payment options, LoadFormAsync loads the billing form, and Gate alone decides
 * whether the pay button is enabled. Paying either shows an in-panel reference and polls the
 * order, or opens a hosted page in the browser and watches account state for a change. The single
 * _watch token source is shared by every poller, so starting one view or watcher cancels the
 * previous one, and Paid moves to the success state.
 */
using Adw;
using GLib;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Billing;
using Telronex.Core.Connectors;
using Telronex.Core.I18n;
using Telronex.Core.Panel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Web = System.Web.HttpUtility;

namespace Telronex.Desk.Views;

/// <summary>
/// Billing portal embedded in the native UI.
/// Manages: plans and top-up, payment details, billing data (invoicing),
/// methods, statement and full transaction history.
/// </summary>
internal sealed class BillingPage : IPanelPage
{
    /// <summary>
    /// The overlay is the root handed to the host; it wraps the scroller, which wraps _page, so
    /// toasts float over whichever view is currently drawn.
    /// </summary>
    public Widget Widget => _toasts;

    /// <summary>
    /// Navigation callback taking a page key and a route; used to leave billing for the phone
    /// numbers page after phone checkouts.
    /// </summary>
    private readonly System.Action<string, string> _openPage;
    /// <summary>
    /// Both services share the application's Services.Api client; _phone is only used to read phone
    /// status while watching for a payment.
    /// </summary>
    private readonly BillingService _svc = new(Services.Api);
    private readonly ConnectorsService _phone = new(Services.Api);
    private readonly ToastOverlay _toasts = ToastOverlay.New();
    private readonly Box _page = PanelKit.VBox(16);
    /// <summary>
    /// Assigned in the constructor; Bring and ShowCheckout move its vertical adjustment to scroll
    /// the page.
    /// </summary>
    private readonly ScrolledWindow _scroll;
    /// <summary>
    /// Lower-cased plan id of the account, set by ShowMainAsync before any card is drawn; other
    /// methods compare it with "free", "free_trial", "lifetime" and "admin".
    /// </summary>
    private string _plan = "";
    /// <summary>
    /// Static, so one choice is shared by every BillingPage instance and survives the page being
    /// rebuilt; the constructor only fills it when it is still null, and the header picker
    /// overwrites it.
    /// </summary>
    private static string? _currency;

    /// <summary>
    /// Cleared after a successful refund request, so the reload that follows does not show the
    /// refund offer again.
    /// </summary>
    private bool _refundAsk;    // panel opened with ?refund=1
    /// <summary>
    /// Consumed once: ShowMainAsync resets it after scrolling, so later reloads leave the statement
    /// collapsed.
    /// </summary>
    private bool _stmtOpen;     // expands the usage statement on load (deep link)
    private string? _stmtChannel;  //   ?channel= / ?workflow_id= statement filters
    private string? _stmtWf;

    // Plans card position — to scroll to it on upgrade requests.
    private Widget? _plansAnchor;

    // While a payment is pending we keep checking if it went through
    // to take us to the success state.
    private System.Threading.CancellationTokenSource? _watch;

    /// <summary>
    /// Read on every call, so strings built later follow a language switch.
    /// </summary>
    private static Lang L => TelronexApp.Lang;
    /// <summary>
    /// Every key is looked up under the "bill." prefix, so callers pass short keys such as "cur".
    /// </summary>
    private static string T(string key) => Strings.Get(L, "bill." + key);
    /// <summary>
    /// Looks up the text, then replaces each "{name}" placeholder with its value in the order
    /// given; T("rf_part", ("u", "3")) turns "{u}" into "3", and placeholders with no matching pair
    /// stay as literal text.
    /// </summary>
    private static string T(string key, params (string, string)[] v)
    {
        var s = T(key);
        foreach (var (k, val) in v) s = s.Replace("{" + k + "}", val);
        return s;
    }

    /// <summary>
    /// Builds only the frame; nothing is fetched or drawn until the host calls Open.
    /// </summary>
    public BillingPage(System.Action<string, string> openPage)
    {
        _openPage = openPage;
        Ui.Margins(_page, 28, 32, 40, 40);
        // Wraps _page in the scroller, and the overlay in turn gets the scroller as its only
        // child.
        _scroll = PanelKit.Scroller(_page, 1180);
        _toasts.SetChild(_scroll);
        // Default currency from the locale's country (not the interface language) — local in PT-BR.
        _currency ??= DefaultCurrency();
    }

    /// <summary>
    /// Maps the account's formatting country to a currency; when that yields nothing, a
    /// Brazilian-Portuguese interface falls back to BRL and any other language to an empty string,
    /// which Money then renders as EUR.
    /// </summary>
    private static string DefaultCurrency()
    {
        var c = BillingService.CurrencyOf(Services.Session.Me?.Formats?.Country);
        return c.Length > 0 ? c : L == Lang.Br ? "BRL" : "";
    }

    /// <summary>
    /// Never null; an empty string means no currency has been picked or derived.
    /// </summary>
    private string Cur => _currency ?? "";
    /// <summary>
    /// An explicit currency wins, then the selected one, then EUR; the language decides number and
    /// symbol formatting.
    /// </summary>
    private string Money(double v, string? currency = null)
        => BillingService.Money(v, currency ?? (Cur.Length > 0 ? Cur : "EUR"), L);

    /// <summary>
    /// Toasts last three seconds and go to the overlay, so they show over both the main view and
    /// the checkout.
    /// </summary>
    private void Toast(string text)
    {
        var toast = Adw.Toast.New(text);
        toast.SetTimeout(3);
        _toasts.AddToast(toast);
    }

    /// <summary>
    /// Opens the URL outside the app, using _page to find the window it belongs to.
    /// </summary>
    private void Browse(string url) => PanelKit.OpenUrl(_page, url);

    /// <summary>
    /// Called each time a route inside billing is opened from the sidebar or from the
    /// 'panel:' protocol — /billing, /billing#plans, /billing#extrato (which expands the
    /// usage statement), /billing?refund=1 (which asks for the refund after loading),
    /// /billing/checkout?... (keeps going into checkout).
    /// </summary>
    public void Open(string path)
    {
        // A null path is treated as an empty route and leads to the main view.
        var route = path ?? "";

        // Payment checkout embedded — with the data already decided (plan/currency/coupon).
        if (route.Contains("/checkout", System.StringComparison.Ordinal))
        {
            // Takes everything after the first '?', or an empty string when there is none;
            // ParseQueryString then decodes it and returns null for absent keys.
            var q = route.Contains('?') ? route[(route.IndexOf('?') + 1)..] : "";
            var nv = Web.ParseQueryString(q);
            CheckoutItem item;
            // A pack id takes precedence over every other parameter and produces a top-up item.
            var pack = nv["pack"];
            // Without a pack, the phone factory gets the first chance; only when it returns null
            // does the route become a plan item, defaulting to "starter", monthly unless
            // period=yearly, a trial for trial=1, card or true, and a cleaned coupon. For
            // "?plan=pro&period=yearly" that gives plan "pro", yearly, no trial, empty coupon.
            if (!string.IsNullOrEmpty(pack))
            {
                item = new CheckoutItem("topup", pack);
            }
            else
            {
                // Number of the phone assistant — renews (1st rental month) or an add-on SMS.
                item = CheckoutItem.Phone(nv["phone"], nv["cc"], nv["renew"] == "1", nv["sms"] == "1", L)
                       ?? new CheckoutItem("plan", nv["plan"] ?? "starter", nv["period"] == "yearly" ? "yearly" : "monthly",
                                nv["trial"] is "1" or "card" or "true",
                                BillingService.CleanCoupon(nv["coupon"] ?? ""));
            }
            // The checkout replaces the whole page, so the method returns before any main-view
            // state is touched.
            ShowCheckout(item);
            return;
        }

        // Strips the fragment from the query: "/billing?channel=sms#extrato" yields "channel=sms".
        var query = route.Contains('?') ? route[(route.IndexOf('?') + 1)..].Split('#')[0] : "";
        var q0 = Web.ParseQueryString(query);
        // Only the exact value "1" asks for the refund.
        _refundAsk = q0["refund"] == "1";
        // A channel filter is kept only when it is 1 to 24 lowercase letters, digits or
        // underscores; "Web" fails on the capital and means no filter.
        _stmtChannel = Regex.IsMatch(q0["channel"] ?? "", "^[a-z0-9_]{1,24}$") ? q0["channel"] : null;
        // Workflow ids are accepted only as 1 to 64 letters, digits, underscores or hyphens;
        // anything else drops the filter.
        _stmtWf = Regex.IsMatch(q0["workflow_id"] ?? "", "^[A-Za-z0-9_-]{1,64}$") ? q0["workflow_id"] : null;
        // Either fragment opens the statement, and both must sit at the very end of the route.
        _stmtOpen = route.EndsWith("#extrato", System.StringComparison.Ordinal)
                    || route.EndsWith("#bl-usage", System.StringComparison.Ordinal);
        // "#packs" and "#plans" become a scroll target; the task is not awaited, so the skeleton
        // appears at once and the cards fill when the fetches finish.
        ShowMainAsync(route.EndsWith("#packs", System.StringComparison.Ordinal) ? "packs"
                      : route.EndsWith("#plans", System.StringComparison.Ordinal) ? "plans" : null);
    }

    // ─────────────────── primitive components ───────────────────

    private void StopWatch()
    {
        // Cancels whichever order poll or paid watch is running, so at most one watcher can
        // navigate; every view rebuild calls this first.
        _watch?.Cancel();
        _watch = null;
    }

    /// <summary>Title row, optionally with the currency picker.</summary>
    private Box Header(string title, string sub, bool currency)
    {
        // Builds the title and subtitle column and, when asked, a currency picker beside it; only
        // the main view asks.
        var head = PanelKit.VBox(4);
        head.SetHexpand(true);
        head.Append(Ui.Label(title, "ory-cmb-h1"));
        head.Append(PanelKit.Muted(sub, "ory-cmb-sub"));
        var bar = PanelKit.Row(12, head);
        if (currency)
        {
            // The picker's index maps by position into BillingService.Currencies in both
            // directions, so the four labels must stay in the same order as that array.
            var names = BillingService.Currencies;
            var drop = DropDown.NewFromStrings(new[] { "€ EUR", "$ USD", "£ GBP", "R$ BRL" });
            // IndexOf gives -1 for an unknown currency, and Max turns that into the first entry;
            // an empty Cur is looked up as "EUR".
            drop.SetSelected((uint)System.Math.Max(0, System.Array.IndexOf(names,
                Cur.Length > 0 ? Cur : "EUR")));
            drop.SetTooltipText(T("cur"));
            drop.SetValign(Align.Start);
            // Subscribed after the initial SetSelected, so showing the header does not trigger a
            // reload; GTK notifies for any property, hence the "selected" filter.
            drop.OnNotify += (__, e) =>
            {
                if (e.Pspec.GetName() != "selected") return;
                // Writing the static field makes the whole page rebuild, with plans and packs
                // requested again in the new currency.
                _currency = BillingService.Currencies[(int)drop.GetSelected()];
                _ = ShowMainAsync(null);
            };
            var cur = PanelKit.Row(8, Ui.Label(T("cur"), "ory-cmb-muted"), drop);
            cur.SetValign(Align.Start);
            bar.Append(cur);
        }
        return bar;
    }

    private static Box Card(string? title, Widget content, Widget? action = null, bool accent = false)
    {
        // A title row is drawn only when a title or an action exists; with only an action, the
        // label is empty but still expands to push the action right.
        var box = PanelKit.VBox(12);
        box.AddCssClass("ory-cmb-section");
        if (accent) box.AddCssClass("ory-cmb-accentcard");
        if (title != null || action != null)
        {
            var lbl = Ui.Label(title ?? "", "ory-cmb-h3");
            lbl.SetHexpand(true);
            var head = PanelKit.Row(10, lbl);
            if (action != null) head.Append(action);
            box.Append(head);
        }
        box.Append(content);
        return box;
    }

    /// <summary>Discreet pill action for repeated rows.</summary>
    private static Button Pill(string text, string? glyph = null, bool danger = false)
    {
        // Top alignment keeps the pill from stretching to the height of the row it sits in.
        var b = danger ? PanelKit.Danger(text, glyph) : PanelKit.Secondary(text, glyph);
        b.AddCssClass("ory-cmb-roundpill");
        b.SetValign(Align.Start);
        return b;
    }

    /// <summary>A single bordered container with rows divided by lines.</summary>
    private static Box List(IEnumerable<Widget> rows)
    {
        // Adds CSS classes to each row and appends it, and every row after the first gets "line"
        // for its divider; a widget passed here becomes a child of this list.
        var box = PanelKit.VBox(0);
        box.AddCssClass("ory-cmb-listbox");
        var first = true;
        foreach (var row in rows)
        {
            row.AddCssClass("ory-cmb-listrow");
            if (!first) row.AddCssClass("line");
            box.Append(row);
            first = false;
        }
        return box;
    }

    /// <summary>
    /// Turns an API failure into null after logging it, so Task.WhenAll in ShowMainAsync never
    /// faults for that reason; any other exception type still propagates.
    /// </summary>
    private static async Task<T?> Safe<T>(Task<T> t) where T : class
    {
        try { return await t; }
        catch (ApiException e) { Console.Error.WriteLine("billing: " + e.Message); return null; }
    }

    /// <summary>
    /// Same as Safe, but for the details tuple, which is a value type and so needs a nullable
    /// wrapper to express failure.
    /// </summary>
    private static async Task<(string?, BillingDetails)?> SafeDetails(Task<(string?, BillingDetails)> t)
    {
        try { return await t; }
        catch (ApiException e) { Console.Error.WriteLine("billing details: " + e.Message); return null; }
    }

    // ─────────────────── main view (active plan) ───────────────────

    private async Task ShowMainAsync(string? scrollTo)
    {
        // Stops any payment watcher first, because ShowMainAsync is also the destination of back
        // buttons and successful payments.
        StopWatch();
        // The empty boxes are appended before any data arrives, which fixes the order of the cards
        // regardless of which fetch finishes first.
        PanelKit.Clear(_page);
        _page.Append(Header(Strings.Get(L, "bill.bt_bill_title"), Strings.Get(L, "bill.bt_bill_sub"), true));

        var planCard = PanelKit.VBox(6);
        var txBox = PanelKit.VBox(10);
        var infoBox = PanelKit.VBox(0);
        var pmBox = PanelKit.VBox(0);
        var cancelBox = PanelKit.VBox(0);
        // Hidden until CancelPlan finds a paid subscription to show.
        cancelBox.SetVisible(false);
        var plansCol = PanelKit.VBox(16);
        var packsCol = PanelKit.VBox(16);

        _page.Append(Card(null, planCard));
        _page.Append(Card(T("t1_tx"), txBox));
        var editBtn = Pill(T("t1_edit"));
        editBtn.OnClicked += (_, _) => EditDetailsAsync();
        _page.Append(Card(T("t1_bi"), infoBox, editBtn));
        var pmAdd = Pill(T("t1_add"));
        // Hidden unless Methods learns that the provider portal is available.
        pmAdd.SetVisible(false);
        var pmSec = PanelKit.VBox(16);
        var refundBox = PanelKit.VBox(0);
        // Stays hidden unless RefundAsync gets an answer from the refund check.
        refundBox.SetVisible(false);
        pmSec.Append(pmBox);
        pmSec.Append(refundBox);
        pmSec.Append(cancelBox);
        _page.Append(Card(T("t1_pm"), pmSec, pmAdd));
        _page.Append(plansCol);
        _page.Append(packsCol);
        // Built now with the deep-link filters, because those fields are cleared at the end of
        // this method.
        var stmt = Statement(_stmtChannel, _stmtWf, _stmtOpen);
        _page.Append(stmt);
        // Upgrade pills on a free plan scroll to this column.
        _plansAnchor = plansCol;

        // status/usage/invoices/details/pay in parallel — the main view
        // waits for all of them.
        var statusT = Safe(_svc.StatusAsync());
        var usageT = Safe(_svc.UsageAsync());
        var invoicesT = Safe(_svc.InvoicesAsync());
        var detailsT = SafeDetails(_svc.DetailsAsync());
        var methodsT = Safe(_svc.MethodsAsync());
        var plansT = Safe(_svc.PlansAsync(Cur));
        var packsT = Safe(_svc.PacksAsync(Cur));
        // Each fetch is wrapped by Safe or SafeDetails, so after this await every Result is either
        // data or null and can be read without blocking.
        await Task.WhenAll(statusT, usageT, invoicesT, detailsT, methodsT, plansT, packsT);

        var st = statusT.Result;
        var usage = usageT.Result;
        // Missing invoices become an empty list, so the cards below never see null.
        var invoices = invoicesT.Result ?? new List<Invoice>();

        // Falls back from status to usage to "free" and lower-cases the result; with no status and
        // a usage plan "Pro", _plan becomes "pro".
        _plan = (st?.Plan ?? usage?.Plan ?? "free").ToLowerInvariant();
        PlanCard(planCard, st, usage, invoices);
        Transactions(txBox, invoices);
        // When the details fetch failed, the billing data card stays empty; a missing email in the
        // details falls back to the status email.
        if (detailsT.Result is { } det)
            Details(infoBox, det.Item1 ?? st?.Email, det.Item2);
        Methods(pmBox, pmAdd, methodsT.Result);
        CancelPlan(cancelBox, st);
        // Not awaited; it fills and reveals refundBox on its own once the refund check answers.
        if (_refundAsk) _ = RefundAsync(refundBox);

        // "free_trial" counts as free here, while "lifetime" and "admin" get no plans card at all.
        var isFree = _plan is "free" or "free_trial";
        var isLifetime = _plan is "lifetime" or "admin";
        if (!isLifetime)
        {
            var plans = plansT.Result;
            if (plans != null) Plans(plansCol, plans, isFree);
        }
        var packs = packsT.Result;
        // Packs are drawn only when the offer is active and non-empty, which Packs relies on when
        // it picks the highlighted pack.
        if (packs is { Active: true, List.Count: > 0 }) Packs(packsCol, packs);

        // The plan card's parent is the Card box that wraps it, so on a free account the plans
        // column moves to second position.
        if (isFree)
            _page.ReorderChildAfter(plansCol, planCard.GetParent());   // on free the plans go second

        // An explicit section target wins over the statement deep link.
        if (scrollTo != null)
            Bring(scrollTo == "packs" ? packsCol : plansCol);
        else if (_stmtOpen) Bring(stmt);
        // Deep-link state is used once, so currency changes and later reloads do not reopen or
        // refilter the statement.
        _stmtOpen = false;
        _stmtChannel = _stmtWf = null;
    }

    // ─── refund (panel `?refund=1`) ───

    private async Task RefundAsync(Box box)
    {
        // A failed check leaves refundBox hidden and shows nothing to the user.
        RefundCheck check;
        try { check = await _svc.RefundCheckAsync(); }
        catch (ApiException e) { Console.Error.WriteLine("refund check: " + e.Message); return; }

        // The deadline becomes a long date, or an empty string when the server gave none.
        var deadline = BillingService.When(check.Deadline);
        var dl = deadline is { } dd ? BillingService.LongDate(dd, L) : "";
        var meth = BillingService.RefundMethod(check.Method, L);

        var text = PanelKit.VBox(3);
        text.SetHexpand(true);
        text.Append(Ui.Label(T("rf_t"), "ory-cmb-row-title"));
        var sub = PanelKit.Muted("", "ory-cmb-muted");
        text.Append(sub);
        var row = PanelKit.Row(12, text);

        // Eligible checks show amount, method and deadline, with a note on what was used when the
        // refund is only partial; otherwise the reason is shown and no button is offered.
        if (check.Eligible)
        {
            // Uses the currency of the refund check, with EUR as fallback, not the currency picked
            // on the page.
            var val = BillingService.Money(check.Refund, check.Currency ?? "EUR", L);
            sub.SetText(T("rf_ok", ("v", val), ("m", meth), ("d", dl))
                        + (check.Full ? "" : T("rf_part", ("u", check.Used))));
            var yes = Pill(T("y"));
            yes.OnClicked += async (_, _) =>
            {
                // Declining the confirmation leaves the button active and does nothing else.
                if (!await PanelKit.ConfirmAsync(_page, T("rf_q", ("v", val), ("m", meth)), T("y"), T("x_close"))) return;
                // Disabled during the request so a second click cannot send a duplicate.
                yes.SetSensitive(false);
                try
                {
                    var res = await _svc.RefundRequestAsync();
                    if (res.Ok)
                    {
                        Toast(T("rf_done", ("v", BillingService.Money(res.Refunded ?? check.Refund, check.Currency ?? "EUR", L)), ("m", meth)));
                        // The delay lets the toast be read before the whole view is rebuilt.
                        await Task.Delay(2200);
                        _refundAsk = false;
                        _ = ShowMainAsync(null);
                        return;
                    }
                    // Out of the automatic rule — review or manual request.
                    var msg = res.Review ? T("rf_rev")
                              : res.Manual ? T("rf_man")
                              : T("rf_no", ("r", BillingService.RefundReason(res.Reason, dl, check.Used, L)));
                    // The text under the row and the toast carry the same message.
                    sub.SetText(msg);
                    Toast(msg);
                    // The button survives only a plain refusal; review and manual outcomes remove
                    // it, since retrying cannot change them.
                    yes.SetSensitive(!res.Review && !res.Manual);
                    yes.SetVisible(!res.Review && !res.Manual);
                }
                catch (ApiException e)
                {
                    Console.Error.WriteLine("refund: " + e.Message);
                    // After an API error the button comes back so the user can try again.
                    yes.SetSensitive(true);
                    Toast(T("rf_err"));
                }
            };
            row.Append(yes);
        }
        else
            sub.SetText(T("rf_no", ("r", BillingService.RefundReason(check.Reason, dl, check.Used, L))));

        // The single row is wrapped as a list and highlighted with the accent class.
        var list = List(new[] { row });
        list.AddCssClass("ory-cmb-accentcard");
        box.Append(list);
        box.SetVisible(true);
        Bring(box);
    }

    /// <summary>Scroll so the section stays visible (e.g. plans when coming from plan upgrade or the back button from the checkout).</summary>
    private void Bring(Widget w)
    {
        // Waits 300 ms so the widget has a layout position, then maps its origin into _page
        // coordinates and scrolls to that y; returning false runs the timeout once, and a failed
        // mapping leaves the scroll alone.
        GLib.Functions.TimeoutAdd(0, 300, () =>
        {
            if (w.ComputePoint(_page, new Graphene.Point(), out var p))
                _scroll.GetVadjustment()?.SetValue(p.Y);
            return false;
        });
    }

    // ─── active plan ───

    private string PlanName(string plan)
    {
        // Capitalises the first letter of the id, so "growth" is shown as "Growth"; it needs a
        // non-empty id, which ShowMainAsync guarantees by falling back to "free".
        if (plan is "free" or "free_trial") return T("plan_word", ("n", Strings.Get(L, "bill.bt_plan_free")));
        return T("plan_word", ("n", char.ToUpperInvariant(plan[0]) + plan[1..]));
    }

    /// <summary>
    /// Draws the plan header with an optional upgrade pill, then, only when usage is known, the
    /// used/limit figure, a level bar and the reset and extra-credit notes.
    /// </summary>
    private void PlanCard(Box c, BillStatus? st, BillUsage? u, List<Invoice> invoices)
    {
        var head = PanelKit.VBox(4);
        head.SetHexpand(true);
        head.Append(Ui.Label(PlanName(_plan), "ory-cmb-h3"));
        var line = PlanLine(st, invoices);
        if (line.Length > 0) head.Append(PanelKit.Muted(line, "ory-cmb-muted"));
        var bar = PanelKit.Row(10, head);

        // Upgrade offer while there is a higher plan.
        var rank = BillingService.Rank(_plan);
        // An offer appears below rank 3; rank 1 or more is labelled as an upgrade and rank 0 or
        // less as a plan list.
        if (rank < 3)
        {
            var up = Pill(rank >= 1 ? T("t1_up") : T("t1_plans"), "\uE2CA");
            // Paid plans go straight to the next plan's checkout; free goes to the plans.
            var next = rank <= 0 ? null : rank == 1 ? "growth" : "pro";
            // Ranks 1 and 2 open the checkout for "growth" or "pro" directly; lower ranks have no
            // next plan and scroll to the plans column instead.
            up.OnClicked += (_, _) =>
            {
                if (next != null)
                    ShowCheckout(new CheckoutItem("plan", next));
                else if (_plansAnchor != null)
                    Bring(_plansAnchor);
            };
            bar.Append(up);
        }
        c.Append(bar);
        // Without usage the card ends after the header.
        if (u == null) return;

        // Fallback limits when usage omits one: free=50, paid → 3000.
        var limit = u.Limit > 0 ? u.Limit : _plan == "free" ? 50 : 3000;
        // Pango markup with the used count large and bold; only the translated unit is escaped,
        // the two numbers are inserted as they are.
        var wmarkup = $"<span size='x-large' weight='bold'>{u.Used}</span>" +
                      $"<span foreground='#8a8f9e'>/{limit} {PanelKit.Esc(T("tx_unit"))}</span>";
        var head2 = Gtk.Label.New("");
        head2.SetMarkup(wmarkup);
        head2.SetXalign(0);
        head2.SetMarginTop(10);
        head2.AddCssClass("ory-cmb-big");
        c.Append(head2);

        var bar2 = Gtk.LevelBar.New();
        // The limit is never zero thanks to the fallback, and the fraction is capped at 1, so 80
        // used of 50 shows a full bar.
        bar2.SetValue(System.Math.Min(1.0, (double)u.Used / limit));
        bar2.AddCssClass("ory-interbar");
        c.Append(bar2);

        if (_plan == "free")
        {
            // Only the exact "free" plan shows the reset date, in "d MMMM" for English and with
            // "de" for other languages; a missing date shows a waiting text.
            var rn = BillingService.When(u.RenewsAt);
            c.Append(PanelKit.Muted(rn is { } d
                ? T("foot", ("d", d.ToString(L == Lang.En ? "d MMMM" : "d 'de' MMMM", BillingService.Culture(L))))
                : T("foot_wait"), "ory-cmb-muted"));
        }
        // Extra credits show their count and expiry, and the expiry is left empty when the server
        // gives no date.
        if (u.Extra > 0)
        {
            var ex = BillingService.When(u.ExtraExpiresAt);
            var exp = ex is { } e ? BillingService.LongDate(e, L) : "";
            c.Append(PanelKit.Muted(T("tx_extra", ("n", BillingService.Num(u.Extra, L)), ("d", exp)), "ory-cmb-muted"));
        }
    }

    private string PlanLine(BillStatus? st, List<Invoice> invoices)
    {
        // No line for a missing status or for free, lifetime and admin plans.
        if (st == null || _plan is "" or "free" or "free_trial" or "lifetime" or "admin") return "";
        var parts = new List<string>();
        var end = BillingService.When(st.PeriodEnd);
        var endStr = end is { } e ? BillingService.LongDate(e, L) : "";
        // The trial end may come in either of two fields; the first one that parses is used.
        var trial = BillingService.When(st.TrialEnd) ?? BillingService.When(st.TrialEndsAt);
        // A trialing subscription with a known end shows the trial date; otherwise the period end
        // decides between "ends" with a provider set, "ends" without one, and "renews".
        if (st.StripeStatus == "trialing" && trial is { } tr)
            parts.Add(T("t1_trial", ("d", BillingService.LongDate(tr, L))));
        else if (endStr.Length > 0)
            parts.Add(T(st.Provider != null && st.CancelAtPeriodEnd ? "t1_ends"
                        : st.CancelAtPeriodEnd ? "t1_endsc" : "t1_renew", ("d", endStr)));
        // Takes the first invoice in list order whose kind is "plan" or missing.
        var last = invoices.FirstOrDefault(x => x.Kind is "plan" or null);
        // Only an invoice with a method adds the payment line; amounts are in hundredths, so 1900
        // prints as 19.00, and a coupon code is appended when present.
        if (last is { Method.Length: > 0 })
            parts.Add(T("t1_via", ("v", Money(last.Amount / 100.0, last.Currency)), ("m", last.Method!))
                      + (string.IsNullOrEmpty(last.Coupon) ? "" : T("t1_withc", ("c", last.Coupon!))) + ".");
        // Parts are joined with single spaces, so an empty list gives an empty line that PlanCard
        // skips.
        return string.Join(" ", parts);
    }

    /// <summary>Collapsible list — the most recent transactions open at once, the rest under "All transactions".</summary>
    private void Transactions(Box box, List<Invoice> all)
    {
        // An empty list shows a single placeholder row and no toggle.
        if (all.Count == 0)
        {
            box.Append(List(new[] { PanelKit.Muted(T("t1_none"), "ory-cmb-muted") }));
            return;
        }
        // shown toggles between 4 and the full count, and Draw rebuilds the list and toggle from
        // it each time.
        var shown = 4;
        void Draw()
        {
            PanelKit.Clear(box);
            box.Append(List(all.Take(shown).Select(InvoiceRow)));
            if (all.Count > 4)
            {
                var more = Pill(T(shown > 4 ? "t1_less" : "t1_all"));
                more.SetHalign(Align.End);
                // With 9 invoices the first draw shows 4 and an "all" pill; clicking sets shown to
                // 9 and relabels it "less", and clicking again goes back to 4.
                more.OnClicked += (_, _) => { shown = shown > 4 ? 4 : all.Count; Draw(); };
                box.Append(more);
            }
        }
        Draw();
    }

    private Widget InvoiceRow(Invoice iv)
    {
        var col = PanelKit.VBox(2);
        col.SetHexpand(true);
        // A missing description falls back to a fixed title.
        col.Append(Ui.Label(iv.Description ?? "TELRONEX AI", "ory-cmb-row-title", true));
        // The subtitle joins method and coupon with " · ", leaving out empty pieces, and
        // disappears when both are empty.
        var sub = string.Join(" · ", new[] { iv.Method, string.IsNullOrEmpty(iv.Coupon) ? null : T("t1_coupon") + " " + iv.Coupon }
                                            .Where(x => !string.IsNullOrEmpty(x)));
        if (sub.Length > 0) col.Append(PanelKit.Muted(sub, "ory-cmb-muted"));

        // The creation time is preferred over the date field.
        var d = BillingService.When(iv.Created) ?? BillingService.When(iv.Date);
        // A missing status counts as paid; anything other than paid, refunded or void is shown as
        // open.
        var status = iv.Status ?? "paid";
        var st = Ui.Label(T(status switch { "paid" => "t1_paid", "refunded" => "t1_refunded", "void" => "t1_void", _ => "t1_open" }), "ory-cmb-chipbox");
        if (status == "paid") st.AddCssClass("ok");
        st.SetValign(Align.Center);
        var dateLbl = PanelKit.Muted(d is { } dt ? BillingService.ShortDate(dt, L) : "", "ory-cmb-muted");
        dateLbl.SetValign(Align.Center);
        var money = Ui.Label(Money(iv.Amount / 100.0, iv.Currency), "ory-cmb-row-title");
        money.SetValign(Align.Center);
        var left = PanelKit.Row(14, col, dateLbl, st, money);

        var link = iv.Link;
        // Invoices without a link stay plain rows; with a link the row becomes a borderless button
        // that opens it outside the app.
        if (link == null) return left;

        left.Append(Ui.Fa("\uF054", 10));   // caret-right — row navigates out
        var row = Button.New();
        row.SetChild(left);
        row.AddCssClass("ory-cmb-back");   // borderless button with hover
        row.SetTooltipText(iv.Description ?? "TELRONEX AI");
        row.OnClicked += (_, _) => Browse(link);
        return row;
    }

    // ─── payment details ───

    /// <summary>Country is required (it fixes the VAT the plan gets) and non-editable; company row only if business.</summary>
    private void Details(Box box, string? email, BillingDetails p)
    {
        // Clears first because Details may repaint the same box.
        PanelKit.Clear(box);
        var country = (p.Country ?? "").Trim();
        // Falls back to the raw code when no country name is known.
        var countryName = AiProfileService.CountryName(country, L) ?? country;
        // Address, "postal city" and country name each get their own line, and empty pieces are
        // dropped; address "Rua 1", postal "1000", no city and country "PT" give three lines
        // ending in the country's name.
        var addr2 = string.Join("\n", new[]
        {
            p.Address,
            string.Join(" ", new[] { p.Postal, p.City }.Where(x => !string.IsNullOrEmpty(x))),
            countryName,
        }.Where(x => !string.IsNullOrEmpty(x)));
        var rows = new List<(string, string)> { (T("t1_bemail"), email ?? "") };
        // A company row appears only for company profiles that actually have a company name.
        if (p.IsCompany && !string.IsNullOrEmpty(p.Company)) rows.Add((T("t1_company"), p.Company!));
        rows.Add((T("t1_name"), p.Name ?? ""));
        // The tax id label depends on the country, and the row is omitted when there is no tax id.
        if (!string.IsNullOrEmpty(p.TaxId)) rows.Add((BillingService.TaxIdName(country, L), p.TaxId!));
        rows.Add((T("t1_addr"), addr2));
        box.Append(List(rows.Select(r =>
        {
            var n = Ui.Label(r.Item1, "ory-cmb-row-title");
            // Empty values are shown as "-".
            var v = PanelKit.Muted(r.Item2.Length > 0 ? r.Item2 : "-", "ory-cmb-muted");
            var col = PanelKit.VBox(2);
            col.Append(n); col.Append(v);
            return col;
        })));
    }

    private void Methods(Box box, Button add, PayMethods? d)
    {
        // The portal button is revealed only when the server reports a portal; ShowMainAsync makes
        // a fresh button on each rebuild, so the handler is attached once per button.
        if (d?.Portal == true)
        {
            add.SetVisible(true);
            add.OnClicked += async (_, _) =>
            {
                try
                {
                    // The session is carried in the URL — the page opens already signed in.
                    var u = await _svc.PortalAsync();
                    // A null URL falls through to the same error toast as an API failure.
                    if (u != null) { Browse(u); return; }
                }
                catch (ApiException e) { Console.Error.WriteLine("portal: " + e.Message); }
                Toast(Strings.Get(L, "bill.bt_bill_portal_err"));
            };
        }
        var methods = d?.Methods ?? new List<PayMethod>();
        // No methods gives a single placeholder row.
        if (methods.Count == 0)
        {
            box.Append(List(new[] { PanelKit.Muted(T("t1_nopm"), "ory-cmb-muted") }));
            return;
        }
        box.Append(List(methods.Select(m =>
        {
            // Method icon; fallback card.
            var (glyph, ifam) = m.Kind switch
            {
                "mbway" => ("\uF3CD", "solid"),
                "multibanco" => ("\uF19C", "solid"),
                "paypal" => ("\uF1ED", "brands"),
                "googlepay" => ("\uF1A0", "brands"),
                "applepay" => ("\uF179", "brands"),
                "pix" => ("\uE43A", "brands"),
                _ => ("\uF09D", "regular"),
            };
            // revolutpay has no icon in the set → the letter.
            var icon = m.Kind == "revolutpay"
                ? Ui.Label("R", "ory-cmb-row-title") : PanelKit.Icon(glyph, 16, "ory-cmb-muted", ifam);
            // A fixed icon width keeps the labels aligned across rows.
            icon.SetSizeRequest(24, -1);
            var col = PanelKit.VBox(2);
            col.SetHexpand(true);
            col.Append(Ui.Label(m.Label ?? "", "ory-cmb-row-title"));
            // The subtitle is the method detail plus either the expiry or, when there is none, the
            // last-used date.
            var num = string.Join(" · ", new[] { m.Detail, m.Exp ?? (BillingService.When(m.LastUsed) is { } lu ? T("t1_last", ("d", BillingService.ShortDate(lu, L))) : null) }
                                          .Where(x => !string.IsNullOrEmpty(x)));
            if (num.Length > 0) col.Append(PanelKit.Muted(num, "ory-cmb-muted"));
            var row = PanelKit.Row(14, icon, col);
            if (m.Default)
            {
                var def = Ui.Label(T("t1_default"), "ory-cmb-chipbox");
                row.Append(def);
            }
            return row;
        })));
    }

    // ─── end subscription (until when it stays, auto-renewal off) ───

    private void CancelPlan(Box box, BillStatus? st)
    {
        // Shown only for paid subscriptions; the three branches below cover a provider-side
        // cancellation, auto-renewal already off, and an active subscription that can still be
        // cancelled.
        if (st == null || _plan is "" or "free" or "free_trial" or "lifetime" or "admin") return;
        box.SetVisible(true);
        var end = BillingService.When(st.PeriodEnd);
        var endStr = end is { } d ? BillingService.LongDate(d, L) : "";

        var col = PanelKit.VBox(3);
        col.SetHexpand(true);
        col.Append(Ui.Label(T("t1_cancel"), "ory-cmb-row-title"));
        var row = PanelKit.Row(12, col);
        // With a provider set and cancellation already scheduled, only the end date is shown and
        // no button is offered.
        if (st.Provider != null && st.CancelAtPeriodEnd)
        {
            col.Append(PanelKit.Muted(T("t1_cpre", ("d", endStr)), "ory-cmb-muted"));
        }
        else if (st.CancelAtPeriodEnd)
        {
            // Auto-renewal already off, stays until end — no repeated confirmation.
            col.Append(PanelKit.Muted(T("t1_endsc", ("d", endStr)), "ory-cmb-muted"));
        }
        else
        {
            col.Append(PanelKit.Muted(T("t1_csub"), "ory-cmb-muted"));
            var yes = Pill(T("t1_cpay"), null, danger: true);
            yes.OnClicked += async (_, _) =>
            {
                // Declining the confirmation does nothing; otherwise CancelAsync returns the new
                // end date or null, and null falls back to the period end already known.
                if (!await PanelKit.ConfirmAsync(_page, T("t1_cq"), T("t1_cpay"), T("x_close"))) return;
                try
                {
                    var end2 = await _svc.CancelAsync();
                    Toast(T("t1_cok", ("d", end2 is { } e ? BillingService.LongDate(e, L) : endStr)));
                    // The short delay lets the toast be read before the view is rebuilt.
                    await Task.Delay(1500);
                    _ = ShowMainAsync(null);
                }
                catch (ApiException e) { Console.Error.WriteLine("cancel plan: " + e.Message); Toast(T("t1_cerr")); }
            };
            row.Append(yes);
        }
        box.Append(List(new[] { row }));
    }

    // ─── top-up packs / plans ───

    /// <summary>Bordered sub-tile.</summary>
    private static Box Tile(Widget content, bool accent = false)
    {
        // Horizontal expansion lets tiles fill the homogeneous grid columns.
        var box = PanelKit.VBox(0);
        box.AddCssClass("ory-cmb-tile");
        if (accent) box.AddCssClass("accent");
        box.Append(content);
        box.SetHexpand(true);
        return box;
    }

    /// <summary>Grid of homogeneous tiles.</summary>
    private static Grid Grid(IEnumerable<Widget> tiles, int cols = 3)
    {
        // Places tiles row by row; with 3 columns the fifth tile (i = 4) goes to column 1 of row
        // 1.
        var grid = Gtk.Grid.New();
        grid.SetColumnSpacing(10);
        grid.SetRowSpacing(10);
        grid.SetColumnHomogeneous(true);
        var i = 0;
        foreach (var t in tiles)
        {
            grid.Attach(t, i % cols, i / cols, 1, 1);
            i++;
        }
        return grid;
    }

    /// <summary>Price in the selected currency with the Pango formatting — the plan figures.</summary>
    private Label Price(double v, string cur, string suffix)
    {
        // The money text is escaped, then followed by a small grey suffix such as "per month".
        var head = Gtk.Label.New("");
        head.SetMarkup(PanelKit.Esc(Money(v, cur)) + " <span size='small' weight='normal' foreground='#8a8f9e'>"
                       + PanelKit.Esc(suffix) + "</span>");
        head.SetXalign(0);
        head.AddCssClass("ory-cmb-price");
        head.SetMarginTop(6);
        return head;
    }

    /// <summary>Plans + team plans.</summary>
    private void Plans(Box col, Plans d, bool free)
    {
        // Prefers the currency the plans response reports, falling back to the page's, and
        // upper-cases it.
        var cur = (d.Currency ?? Cur).ToUpperInvariant();
        // The free plan is never offered as a tile.
        var plans = (d.List ?? new List<Plan>()).Where(p => p.Id != "free").ToList();
        var rank = BillingService.Rank(_plan);

        // Free users see the Starter trial offer first.
        if (free)
        {
            var st = plans.FirstOrDefault(p => p.Id == "starter");
            if (st != null)
            {
                var offer = PanelKit.VBox(6);
                var nameLbl = Gtk.Label.New("");
                var priceMarkup = st.CardTrial ? "<s>" + PanelKit.Esc(Money(st.Price, cur)) + "</s> " + PanelKit.Esc(Money(0, cur))
                                               : PanelKit.Esc(Money(st.Price, cur));
                nameLbl.SetMarkup($"<b>{PanelKit.Esc(st.Name ?? "Starter")} - {priceMarkup}</b> <span size='small'>{PanelKit.Esc(T("mo"))}</span>");
                nameLbl.SetXalign(0);
                nameLbl.SetWrap(true);
                nameLbl.AddCssClass("ory-cmb-row-title");
                offer.Append(nameLbl);
                if (st.Interactions > 0)
                    offer.Append(Ui.Label(T("x_inter", ("n", BillingService.Num(st.Interactions, L))), "ory-cmb-accent-text"));
                var tbtn = PanelKit.Primary(Strings.Get(L, "bill.bt_bill_try"));
                tbtn.SetHalign(Align.Start);
                // The trial button opens the checkout with Trial set, and Refresh drops it again
                // if the quote has no trial days.
                tbtn.OnClicked += (_, _) => ShowCheckout(new CheckoutItem("plan", "starter", Trial: true));
                offer.Append(tbtn);
                offer.Append(PanelKit.Muted(Strings.Get(L, "bill.bill_card_req"), "ory-cmb-muted"));
                col.Append(Card(null, offer, accent: true));
            }
        }

        // Every plan on one grid; the Starter tile carries its trial line for free users.
        var all = Grid(plans.Select(p =>
        {
            var t = PanelKit.VBox(3);
            t.Append(Ui.Label(p.Name ?? p.Id, "ory-cmb-tile-name"));
            if (p.Interactions > 0)
            {
                t.Append(PanelKit.Row(5, PanelKit.Icon("\uF0E7", 10, "ory-cmb-warn"),
                    PanelKit.Muted(BillingService.Num(p.Interactions, L) + " " + T("x1_unit"),
                        "ory-cmb-muted")));
            }
            t.Append(Price(p.Price, cur, T("mo")));
            // The trial line appears only for free users on a card-trial Starter tile; a trial
            // length of 0 from the server is shown as 7 days.
            if (free && p.Id == "starter" && p.CardTrial)
                t.Append(PanelKit.Muted(T("trial_then",
                    ("d", (p.TrialDays > 0 ? p.TrialDays : 7).ToString(CultureInfo.InvariantCulture)),
                    ("v", Money(p.Price, cur))), "ory-cmb-muted"));

            // Without a paid plan (rank below 1) every tile says "choose"; otherwise a higher rank
            // is a primary upgrade, the same rank is a disabled "current" button, and a lower rank
            // reads as a downgrade.
            var rk = BillingService.Rank(p.Id);
            var hasPlan = rank >= 1;
            var lbl = !hasPlan ? Strings.Get(L, "bill.bt_bill_choose") : rk == rank ? T("w_cur") : rk < rank ? T("w_down") : T("t1_up");
            var b = hasPlan && rk > rank ? PanelKit.Primary(lbl) : PanelKit.Secondary(lbl);
            b.SetMarginTop(10);
            if (hasPlan && rk == rank) b.SetSensitive(false);
            var id = p.Id;
            // Every enabled button, downgrades included, opens the checkout for that plan id.
            b.OnClicked += (_, _) => ShowCheckout(new CheckoutItem("plan", id));
            t.Append(b);
            return Tile(t);
        }));
        col.Append(Card(Strings.Get(L, "bill.bt_bill_all_plans"), all));

        // Team plans are kept unless marked inactive (a null flag counts as active), and only when
        // they are custom or have a monthly price in this currency.
        var teams = (d.Teams ?? new List<TeamPlan>())
            .Where(p => p.Active != false && (p.Custom || p.Monthly(cur) > 0)).ToList();
        if (teams.Count > 0)
        {
            var tg = Grid(teams.Select<TeamPlan, Widget>(p =>
            {
                var t = PanelKit.VBox(3);
                t.Append(Ui.Label(p.Name ?? p.Id, "ory-cmb-tile-name"));

                // Custom team plans have no price and no checkout; their button opens an external
                // contact page.
                if (p.Custom)
                {
                    t.Append(PanelKit.Muted(T("x1_cdesc"), "ory-cmb-muted"));
                    var talk = Ui.Label(T("x1_custom"), "ory-cmb-price");
                    talk.SetMarginTop(6);
                    t.Append(talk);
                    var b = PanelKit.Secondary(T("x1_talk"));
                    b.SetMarginTop(10);
                    b.OnClicked += (_, _) => Browse("https://help.vendor.example/contact");
                    t.Append(b);
                    return Tile(t);
                }

                t.Append(PanelKit.Row(5, PanelKit.Icon("\uF500", 10, "ory-cmb-muted"),
                    PanelKit.Muted(T("x1_upto", ("n", BillingService.Num(p.Agents, L))), "ory-cmb-muted")));
                if (p.Interactions > 0)
                    t.Append(PanelKit.Row(5, PanelKit.Icon("\uF0E7", 10, "ory-cmb-warn"),
                        PanelKit.Muted(BillingService.Num(p.Interactions, L) + " " + T("x1_unit") + " " + T("x1_shared"), "ory-cmb-muted")));
                // The price comes from the plan's monthly figure for the chosen currency.
                t.Append(Price(p.Monthly(cur), cur, T("mo")));
                var btn = PanelKit.Secondary(Strings.Get(L, "bill.bt_bill_choose"));
                btn.SetMarginTop(10);
                var id = p.Id;
                btn.OnClicked += (_, _) => ShowCheckout(new CheckoutItem("plan", id));
                t.Append(btn);
                return Tile(t);
            }));
            var tcard = PanelKit.VBox(12);
            tcard.Append(PanelKit.Row(8, PanelKit.Icon("\uF500", 13, "ory-cmb-accent"),
                Ui.Label(T("x1_title"), "ory-cmb-h3")));
            tcard.Append(tg);
            col.Append(Card(null, tcard));
        }
    }

    private void Packs(Box col, Packs d)
    {
        // Validity becomes months when it divides by 365 or 30, else days: 365 gives 12 months,
        // 730 gives 24, 90 gives 3, 45 gives 45 days, and 0 falls back to 365.
        var validDays = d.ValidDays > 0 ? d.ValidDays : 365;
        var vlabel = validDays % 365 == 0 ? T("tx_months", ("n", (12 * validDays / 365).ToString(CultureInfo.InvariantCulture)))
            : validDays % 30 == 0 ? T("tx_months", ("n", (validDays / 30).ToString(CultureInfo.InvariantCulture)))
            : T("tx_days", ("n", validDays.ToString(CultureInfo.InvariantCulture)));
        var list = d.List;
        // The highlighted pack is the one of size 1000, else the second item, or the only item
        // when the list has one; ShowMainAsync only calls this with a non-empty list.
        var best = list.FirstOrDefault(x => x.Size == 1000)?.Id
                   ?? list[System.Math.Min(1, list.Count - 1)].Id;

        // The packs as tiles — 4-column grid.
        var tiles = Grid(list.Select(p =>
        {
            var hit = p.Id == best;
            var t = PanelKit.VBox(2);
            var size = PanelKit.Row(5, PanelKit.Icon("\uF0E7", 12, "ory-cmb-warn"),
                Ui.Label(BillingService.Num(p.Size, L), "ory-cmb-tile-name"));
            if (hit)
            {
                var tag = Ui.Label(T("tx_best"), "ory-cmb-best");
                tag.SetHexpand(true);
                tag.SetHalign(Align.End);
                size.Append(tag);
            }
            t.Append(size);
            t.Append(PanelKit.Muted(T("tx_unit"), "ory-cmb-muted"));
            // Each pack is priced in its own currency, not the page's.
            t.Append(Price(p.Price, p.Currency, T("tx_tax")));
            // The highlighted pack gets a primary button and an accent tile.
            var b = hit ? PanelKit.Primary(T("tx_buy")) : PanelKit.Secondary(T("tx_buy"));
            b.SetMarginTop(10);
            var id = p.Id;
            b.OnClicked += (_, _) => ShowCheckout(new CheckoutItem("topup", id));
            t.Append(b);
            return Tile(t, accent: hit);
        }), 4);

        var box = PanelKit.VBox(10);
        box.Append(PanelKit.Row(8, PanelKit.Icon("\uF0E7", 13, "ory-cmb-warn"),
            Ui.Label(T("tx_title"), "ory-cmb-h3")));
        box.Append(PanelKit.Muted(T("tx_sub", ("v", vlabel)), "ory-cmb-muted"));
        box.Append(tiles);
        box.Append(PanelKit.Muted(T("tx_hint"), "ory-cmb-muted"));
        col.Append(Card(null, box));
    }

    // ─── payment details dialog ───

    private async Task EditDetailsAsync()
    {
        (string? email, BillingDetails d) r;
        // Fetches fresh details each time the dialog opens; on an API error nothing opens.
        try { r = await _svc.DetailsAsync(); }
        catch (ApiException e) { Console.Error.WriteLine("billing details: " + e.Message); return; }

        var form = new DetailsForm(r.d);
        var dialog = Adw.AlertDialog.New(T("x_bill"), null);
        dialog.SetExtraChild(form.Root);
        dialog.AddResponse("close", T("x_close"));
        dialog.AddResponse("save", T("x_save"));
        dialog.SetResponseAppearance("save", ResponseAppearance.Suggested);
        // Closing the dialog maps to "close" and the default response is "save".
        dialog.SetCloseResponse("close");
        dialog.SetDefaultResponse("save");
        // Only "save" acts; success reloads the main view so the details card shows the new data,
        // and a failure only shows a toast because the dialog has already closed.
        dialog.OnResponse += async (__, e) =>
        {
            if (e.Response != "save") return;
            try
            {
                await _svc.SaveDetailsAsync(form.Read());
                Toast(T("x_saved"));
                _ = ShowMainAsync(null);
            }
            catch (ApiException ex) { Console.Error.WriteLine("billing details save: " + ex.Message); Toast(T("x_err")); }
        };
        dialog.Present(_page);
    }

    /// <summary>Inline form: type chip, name, tax ID, address, postal, city.</summary>
    private sealed class DetailsForm
    {
        /// <summary>
        /// Keeps the same entries for its whole life; Draw only rearranges them, so typed text
        /// survives switching between individual and company.
        /// </summary>
        public Widget Root => _box;
        /// <summary>
        /// Raised on every field edit, country change and type switch; the checkout subscribes Gate
        /// to it.
        /// </summary>
        public event System.Action? Changed;

        private readonly Box _box = PanelKit.VBox(10);
        private bool _company;
        private readonly Entry _name, _companyName, _tax, _addr, _postal, _city;
        private readonly DropDown _country;
        private readonly List<string> _codes;   // ISO code per drop-down item — `selected` indexes it, not the name

        public DetailsForm(BillingDetails d)
        {
            _company = d.IsCompany;
            _name = PanelKit.Entry("", d.Name ?? "");
            _companyName = PanelKit.Entry("", d.Company ?? "");
            _tax = PanelKit.Entry("", d.TaxId ?? "");
            _addr = PanelKit.Entry("", d.Address ?? "");
            _postal = PanelKit.Entry("", d.Postal ?? "");
            _city = PanelKit.Entry("", d.City ?? "");
            // An empty search returns the full country list, which fills the picker in the same
            // order as _codes.
            var countries = AiProfileService.Search("", L).ToList();
            _codes = countries.Select(c => c.Code).ToList();
            _country = DropDown.NewFromStrings(countries.Select(c => c.Name(L)).ToArray());
            _country.SetEnableSearch(true);
            // Matches the stored country against the codes case-insensitively after trimming.
            var ci = _codes.FindIndex(c => c.Equals((d.Country ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase));
            // Casting -1 to uint gives uint.MaxValue, which is past the end of _codes, so Country
            // reads as "" until a country is picked.
            _country.SetSelected((uint)(ci >= 0 ? ci : -1));

            // Subscribed once here because the entries are reused by every Draw.
            foreach (var e in new[] { _name, _companyName, _tax, _addr, _postal, _city })
                e.OnChanged += (_, _) => Changed?.Invoke();
            // A country change redraws the form because the tax id and postal labels depend on it.
            _country.OnNotify += (_, e) =>
            {
                if (e.Pspec.GetName() != "selected") return;
                Draw();
                Changed?.Invoke();
            };
            Draw();
        }

        /// <summary>ISO code of the selected country ("" while the user hasn't picked one).</summary>
        private string Country
        {
            get
            {
                // Any selection past the end of _codes, including the no-selection value, reads as
                // "".
                var sel = _country.GetSelected();
                return sel < (uint)_codes.Count ? _codes[(int)sel] : "";
            }
        }

        /// <summary>
        /// Builds the record from the current widget state; both name and company name are passed
        /// whatever the type, with "company" or "individual" as the type.
        /// </summary>
        public BillingDetails Read() => new(
            _company ? "company" : "individual", _name.GetText(), _companyName.GetText(),
            _tax.GetText(), _addr.GetText(), _postal.GetText(), _city.GetText(), Country);

        /// <summary>
        /// Wraps a widget with a caption; the previous wrapper from an earlier Draw is removed
        /// first, since a GTK widget can have only one parent.
        /// </summary>
        private static Box Labeled(string label, Widget w)
        {
            if (w.GetParent() is Box old) old.Remove(w);
            var box = PanelKit.VBox(4);
            box.Append(Ui.Label(label, "ory-cmb-muted"));
            box.Append(w);
            w.SetHexpand(true);
            return box;
        }

        /// <summary>
        /// Clears and rebuilds the layout; only the name field for the chosen type is shown, while
        /// the other keeps its text for Read.
        /// </summary>
        private void Draw()
        {
            PanelKit.Clear(_box);
            var indiv = PanelKit.Chip(T("x_indiv"), !_company);
            var comp = PanelKit.Chip(T("x_comp"), _company);
            indiv.OnClicked += (_, _) => { _company = false; Draw(); Changed?.Invoke(); };
            comp.OnClicked += (_, _) => { _company = true; Draw(); Changed?.Invoke(); };
            _box.Append(PanelKit.Row(6, indiv, comp));
            _box.Append(_company ? Labeled(T("x_cname"), _companyName) : Labeled(T("x_bname"), _name));
            var row = PanelKit.Row(8,
                Labeled(BillingService.TaxIdName(Country, L), _tax),
                Labeled(T("x_country"), _country));
            row.SetHomogeneous(true);
            _box.Append(row);
            _box.Append(Labeled(T("x_addr"), _addr));
            // Brazilian addresses get the fixed "CEP" label for the postal code.
            var row2 = PanelKit.Row(8,
                Labeled(Country == "BR" ? "CEP" : T("x_postal"), _postal),
                Labeled(T("x_city"), _city));
            row2.SetHomogeneous(true);
            _box.Append(row2);
        }
    }

    // ─── checkout — quote + payment method + MB WAY/polling, all embedded ───

    /// <summary>Icon for each payment method.</summary>
    private static (string, string) PayIcon(string via) => via switch
    {
        "stripe" => ("\uF09D", "regular"),
        "paypal" => ("\uF1ED", "brands"),
        "ifthenpay:multibanco" => ("\uF19C", "solid"),
        "ifthenpay:mbway" => ("\uF3CD", "solid"),
        "ifthenpay:googlepay" => ("\uF1A0", "brands"),
        "ifthenpay:applepay" => ("\uF179", "brands"),
        "ifthenpay:pix" => ("\uE43A", "brands"),
        "mercadopago" => ("\uF2B5", "solid"),
        "binancepay" => ("\uF51E", "solid"),
        "nowpayments" => ("\uF379", "brands"),
        _ => ("\uF555", "solid"),
    };

    /// <summary>
    /// Display names for payment method ids; unknown ids are shown as they are.
    /// </summary>
    private static string PayName(string via) => via switch
    {
        "stripe" => T("x_card"),
        "paypal" => "PayPal",
        "ifthenpay:multibanco" => "Multibanco",
        "ifthenpay:mbway" => "MB WAY",
        "ifthenpay:googlepay" => "Google Pay",
        "ifthenpay:applepay" => "Apple Pay",
        "ifthenpay:pix" => "PIX",
        "revolutpay" => "Revolut Pay",
        "mercadopago" => "Mercado Pago",
        "binancepay" => "Binance Pay",
        "nowpayments" => "NOWPayments",
        _ => via,
    };

    /// <summary>
    /// Maps the server's exact English coupon messages to translated ones; any other text passes
    /// through unchanged.
    /// </summary>
    private static string CouponError(string m) => m switch
    {
        "Invalid coupon code." => T("cpe_invalid"),
        "This coupon is not active." => T("cpe_inactive"),
        "This coupon has expired." => T("cpe_expired"),
        "This coupon has reached its usage limit." => T("cpe_limit"),
        "This coupon is not valid for this plan." => T("cpe_plan"),
        "This coupon is only for the monthly plans." => T("cpe_monthly"),
        "This coupon is only for the yearly plans." => T("cpe_yearly"),
        "You have already used this coupon on this account." => T("cpe_used"),
        _ => m,
    };

    /// <summary>
    /// Builds the checkout for one item, with all state held in local variables captured by the
    /// nested functions below; Refresh and LoadFormAsync start at the end and may finish in either
    /// order.
    /// </summary>
    private void ShowCheckout(CheckoutItem start)
    {
        StopWatch();
        // A local copy, replaced through "with" whenever period, coupon or trial change, so every
        // later quote and payment uses the latest choices.
        var item = start;
        PanelKit.Clear(_page);
        // A new checkout always opens at the top of the scroller.
        _scroll.GetVadjustment()?.SetValue(0);   // a new checkout always opens at the top
        var back = Button.New();
        back.SetChild(PanelKit.Row(8, Ui.Fa("\uF060", 11), Label.New(T("x_back"))));
        back.AddCssClass("ory-cmb-back");
        back.SetHalign(Align.Start);
        if (item.IsPhone) back.SetChild(PanelKit.Row(8, Ui.Fa("\uF060", 11), Label.New(T("x_phback"))));
        back.OnClicked += (_, _) =>
        {
            // Phone items go back to the numbers page; other items go to the main view, scrolled
            // to plans or packs according to the current item.
            if (item.IsPhone) _openPage("integrations", "/integrations/phone");   // back to My numbers, where it started
            else _ = ShowMainAsync(item.IsPlan ? "plans" : "packs");
        };
        _page.Append(back);
        _page.Append(Header(T("x_title"), T("x_sub"), false));

        // Left — order summary.
        var name = Ui.Label("-", "ory-cmb-order-name", true);
        var feat = PanelKit.Muted("", "ory-cmb-muted");
        var period = PanelKit.Row(4);
        var lines = PanelKit.VBox(2);
        var totalV = Ui.Label("-", "ory-cmb-total");
        var total = Ui.Label(T("x_total"), "ory-cmb-total");
        total.SetHexpand(true);
        var totalRow = PanelKit.Row(10, total, totalV);
        totalRow.AddCssClass("ory-cmb-topline");
        var note = PanelKit.Muted("");
        // Prefilled with any coupon from the route and limited to 40 characters.
        var coupon = PanelKit.Entry("", item.Coupon ?? "");
        coupon.SetMaxLength(40);
        coupon.SetHexpand(true);
        var apply = PanelKit.Secondary(T("x_apply"));
        var cmsg = Ui.Label("", "ory-cmb-text", true);
        var couponBox = PanelKit.VBox(6);
        couponBox.AddCssClass("ory-cmb-topline");
        couponBox.Append(PanelKit.Muted(T("x_coupon"), "ory-cmb-muted"));
        couponBox.Append(PanelKit.Row(8, coupon, apply));
        couponBox.Append(cmsg);
        var left = PanelKit.VBox(8);
        left.Append(Ui.Label(T("x_order").ToUpper(System.Globalization.CultureInfo.CurrentCulture), "ory-cmb-k"));
        left.Append(name);
        left.Append(feat);
        // The period chips and the coupon box appear only for plan items.
        if (item.IsPlan) left.Append(period);
        left.Append(lines);
        left.Append(totalRow);
        left.Append(note);
        if (item.IsPlan) left.Append(couponBox);

        // Right — payment method + data + pay.
        Wrap? tiles = Wrap.New();
        // PaintMethods swaps this Wrap for a new one on every options load, so later code must
        // read the tiles variable, not hold on to the first widget.
        tiles.SetChildSpacing(10);
        tiles.SetLineSpacing(10);
        tiles.SetAlign(0);
        var detail = PanelKit.VBox(8);
        var phone = PanelKit.Entry("9XX XXX XXX", "");
        var billBox = PanelKit.VBox(8);
        billBox.AddCssClass("ory-cmb-topline");
        // Stays disabled until Gate has a usable quote and loaded billing data.
        var go = PanelKit.Primary("-");
        go.SetSensitive(false);
        var safe = PanelKit.Muted("", "ory-cmb-muted");
        safe.SetXalign(0.5f);
        var right = PanelKit.VBox(12);
        right.Append(Ui.Label(T("x_how").ToUpper(System.Globalization.CultureInfo.CurrentCulture), "ory-cmb-k"));
        right.Append(tiles);
        right.Append(detail);
        right.Append(billBox);
        right.Append(go);
        right.Append(safe);

        var leftCard = Card(null, left);
        var rightCard = Card(null, right);
        // 2-col row: left summary, right method context.
        leftCard.SetHexpand(true);
        rightCard.SetHexpand(true);
        var outerRow = PanelKit.Row(16, leftCard, rightCard);
        outerRow.SetHomogeneous(true);
        _page.Append(outerRow);

        // Null until the first quote arrives; a failed quote request keeps the previous value.
        Quote? quote = null;
        var via = "";
        // Filled by LoadOpts; an empty via means no method is selected.
        var opts = new List<PayOption>();
        DetailsForm? form = null;      // in-panel data form
        var open = true;               // form shown as editable (already-complete saved data keeps collapsed)
        // Set once LoadFormAsync finishes, even after a failed fetch, and required before Gate
        // enables paying.
        var detailsLoaded = false;
        // Pairs each method tile with its id so SelectVia can highlight one; rebuilt by
        // PaintMethods.
        var buttons = new List<(Button btn, string via)>();

        if (item.IsPlan)
        {
            var pbs = new List<Button>();
            foreach (var p in new[] { "monthly", "yearly" })
            {
                // The chip for the item's current period starts highlighted.
                var b = PanelKit.Chip(T("x_" + p), item.Period == p);
                pbs.Add(b);
                b.OnClicked += (_, _) =>
                {
                    item = item with { Period = p };
                    foreach (var g in pbs)
                        PanelKit.Paint(g, ReferenceEquals(g, b));
                    // A period change needs a new quote, which also reloads the payment options.
                    _ = Refresh();
                };
                period.Append(b);
            }
        }

        // Complete — any missing piece means the billing form stays open (never ambiguous data).
        bool Complete() => form?.Read().Complete ?? false;
        // A coupon with free days makes the start free.
        bool Complimentary() => item.IsPlan && quote?.Coupon is { } cc && cc.FreeDays > 0;

        void Gate()
        {
            // No quote, or a quote carrying an error detail, keeps the button disabled.
            if (quote == null || quote.Detail != null) { go.SetSensitive(false); return; }
            // The label prefers coupon free days, then plan trial days, then "pay" with the total.
            PanelKit.SetText(go, Complimentary() ? T("x_start", ("d", quote.Coupon!.FreeDays.ToString(CultureInfo.InvariantCulture)))
                : item.IsPlan && quote.TrialDays > 0 ? T("x_start", ("d", quote.TrialDays.ToString(CultureInfo.InvariantCulture))) : T("x_pay", ("v", Money(quote.Total))));
            // Needs a method or a complimentary start, plus loaded billing data; incomplete data
            // still enables it, and the click handler then reopens the form.
            go.SetSensitive((via.Length > 0 || Complimentary()) && detailsLoaded);
            // The note under the button asks for missing data first, then explains a free start, a
            // card-only trial or a normal payment.
            if (detailsLoaded) safe.SetText(!Complete() ? T("x_need")
                : Complimentary() ? T("x_cpfreesafe")
                : item.IsPlan && quote.TrialDays > 0 ? T("x_trialonly") + " " + T("x_safe") : T("x_safe"));
        }

        void PaintQuote()
        {
            // Lines are rebuilt on each repaint; without a quote nothing else changes.
            PanelKit.Clear(lines);
            if (quote == null) return;
            // An error detail replaces the order name, and the rest of the summary keeps its
            // previous text.
            if (quote.Detail != null) { name.SetText(quote.Detail); return; }

            if (item.IsPlan)
            {
                name.SetText(quote.Name ?? item.Id);
                feat.SetText(quote.InteractionsN > 0 ? T("x_inter", ("n", BillingService.Num(quote.InteractionsN, L))) : "");
                Row(T("x_plan", ("n", quote.Name ?? item.Id)), Money(quote.Price) + Per());
                var c0 = quote.Coupon;
                // A free-days coupon with no amount off shows the full price as the saving; price
                // 19 with 14 free days and Off 0 prints "−19.00".
                if (c0 != null)
                    Row(c0.FreeDays > 0 ? T("x_cpfree", ("c", c0.Code ?? ""), ("d", c0.FreeDays.ToString(CultureInfo.InvariantCulture)))
                                        : T("x_cpline", ("c", c0.Code ?? "")),
                        "−" + Money(c0.FreeDays > 0 && c0.Off == 0 ? quote.Price : c0.Off), true);
                // First-month discount as its own savings line.
                if (quote.FirstPct > 0)
                    Row(T("x_first", ("p", System.Math.Round(quote.FirstPct).ToString(CultureInfo.InvariantCulture))),
                        "−" + Money(quote.FirstOff), true);
                // A trial line subtracts the renewal amount, or the price when the quote has no
                // renewal.
                if (quote.TrialDays > 0)
                    Row(T("x_trial", ("d", quote.TrialDays.ToString(CultureInfo.InvariantCulture))), "−" + Money(quote.Renew?.Amount ?? quote.Price), true);
            }
            else if (item.IsPhone)
            {
                // The phone number comes from the quote, else from the item, else stays empty.
                name.SetText(T("x_phn", ("n", quote.Number ?? item.Number ?? "")));
                feat.SetText(T("x_phsub"));
                Row(T("x_phrow"), Money(quote.Price) + T("x_mo"));
            }
            else
            {
                name.SetText(T("x_packn", ("n", BillingService.Num(quote.Size, L))));
                feat.SetText(T("x_packsub"));
                Row(T("x_pack"), Money(quote.Price));
            }
            Row(T("x_sub2"), Money(quote.Subtotal));
            // VAT is rounded to one decimal: 23.04 becomes Round(230.4)/10 = 23, and 22.96 becomes
            // 23 as well.
            Row(T("x_vat", ("p", (System.Math.Round(quote.VatPct * 10) / 10).ToString(System.Globalization.CultureInfo.CurrentCulture))), Money(quote.Tax));
            totalV.SetText(Money(quote.Total));
            // The note covers the phone monthly charge, nothing for packs, and for plans a
            // free-days note, a trial note, or the renewal amount with its period.
            note.SetText(item.IsPhone ? T("x_phnote", ("v", Money(quote.Price)))
                : !item.IsPlan ? ""
                : quote.Coupon is { FreeDays: > 0 } nc ? T("x_cpfreenote", ("d", nc.FreeDays.ToString(CultureInfo.InvariantCulture)))
                : quote.TrialDays > 0
                    ? T("x_trialnote", ("d", quote.TrialDays.ToString(CultureInfo.InvariantCulture)), ("v", Money(quote.Renew?.Amount ?? quote.Price)), ("per", Per()))
                    : T("x_renew", ("v", Money(quote.Renew?.Amount ?? quote.Price)), ("per", Per())));
            // Both state classes are removed before the coupon state is painted again.
            cmsg.RemoveCssClass("ory-cmb-saved");
            cmsg.RemoveCssClass("ory-cmb-danger");
            // An applied coupon turns the button into "remove" and rewrites the entry with the
            // code the quote returned.
            if (quote.Coupon is { } c)
            {
                cmsg.AddCssClass("ory-cmb-saved");
                cmsg.SetText(T("x_cpok", ("c", c.Code ?? "")));
                PanelKit.SetText(apply, T("x_remove"));
                coupon.SetText(c.Code ?? "");
            }
            else if (quote.CouponError is { Length: > 0 } ce)
            {
                cmsg.AddCssClass("ory-cmb-danger");
                cmsg.SetText(CouponError(ce));
                PanelKit.SetText(apply, T("x_apply"));
            }
            else { cmsg.SetText(""); PanelKit.SetText(apply, T("x_apply")); }

            // Adds one label/value row; saving rows use the "saved" style.
            void Row(string a, string b, bool minus = false)
            {
                var l1 = Ui.Label(a, "ory-cmb-text", true);
                l1.SetHexpand(true);
                var v = Ui.Label(b, minus ? "ory-cmb-saved" : "ory-cmb-text");
                var r = PanelKit.Row(12, l1, v);
                Ui.Margins(r, 4, 0, 4, 0);
                lines.Append(r);
            }
        }

        // Rebuilds the method tiles from opts and reselects a method, then lets SelectVia or Gate
        // update the button.
        void PaintMethods()
        {
            // Creates one method tile and registers it in buttons for highlighting; the
            // "revolutpay" id gets the letter "R" instead of an icon.
            Button Chip(string v, string label)
            {
                var box = PanelKit.VBox(10);
                // Method icon.
                var (glyph, ifam) = PayIcon(v);
                var iconW = v == "revolutpay" ? (Widget)Ui.Label("R", "ory-cmb-tile-name") : PanelKit.Icon(glyph, 20, "ory-cmb-text", ifam);
                iconW.SetHalign(Align.Start);
                box.Append(iconW);
                box.Append(Ui.Label(label, "ory-cmb-row-title"));
                var b = Button.New();
                b.SetChild(box);
                b.AddCssClass("ory-cmb-paytile");
                b.SetTooltipText(label);
                b.OnClicked += (_, _) => SelectVia(v);
                buttons.Add((b, v));
                return b;
            }

            var wrapped = tiles.Widget;
            // The tiles Wrap sits directly in the right column box.
            var parent = (Box)wrapped.GetParent();
            tiles = Wrap.New();
            tiles.SetChildSpacing(10);
            tiles.SetLineSpacing(10);
            tiles.SetAlign(0);
            // The new Wrap is inserted next to the old one before the old one is removed, so it
            // takes the same position in the column.
            parent.InsertChildAfter(tiles.Widget, wrapped);
            parent.Remove(wrapped);
            buttons.Clear();
            foreach (var o in opts)
                tiles.Append(Chip(o.Via, PayName(o.Via)));
            // Keeps the current method if it is still offered, else takes the first option: with
            // via "paypal" and options card and MB WAY, the card is selected.
            if (!opts.Any(o => o.Via == via))
                via = opts.FirstOrDefault()?.Via ?? "";
            // With no options at all, the detail area is cleared and Gate disables paying.
            if (via.Length > 0)
                SelectVia(via);
            else
            {
                via = "";
                PanelKit.Clear(detail);
                Gate();
            }
        }

        async Task Refresh()
        {
            // A failed quote request is only logged, leaving the previous quote in place.
            try { quote = await _svc.QuoteAsync(item, Cur); } catch (ApiException e) { Console.Error.WriteLine("quote: " + e.Message); }
            // A trial that doesn't exist for the chosen plan is dropped.
            if (item.IsPlan && item.Trial && quote?.TrialDays == 0)
                item = item with { Trial = false };
            // Repaints first and loads options after, because the options depend on whether the
            // quote has trial days.
            PaintQuote();
            await LoadOpts();
        }

        // Payment methods for the current item.
        async Task LoadOpts()
        {
            // A plan trial asks the server for card-only options.
            try
            {
                // A plan trial is card-only.
                var trialCard = item.IsPlan && quote?.TrialDays > 0;
                // A failed request becomes an empty list, which leaves no method selected.
                opts = await _svc.PayOptionsAsync(item, Cur, trialCard);
            }
            catch (ApiException e) { Console.Error.WriteLine("pay options: " + e.Message); opts = new List<PayOption>(); }

            // Options have changed, so the tiles and selection are rebuilt.
            PaintMethods();
        }

        void SelectVia(string v)
        {
            via = v;
            foreach (var (btn, bv) in buttons)
                if (bv == v) btn.AddCssClass("on");
                else btn.RemoveCssClass("on");
            PanelKit.Clear(detail);
            // Plans paid with anything but card or PayPal get an extra note appended to the
            // description.
            var legal = item.IsPlan ? (v is "stripe" or "paypal" ? "" : " " + T("x_pre")) : "";
            string d = v switch
            {
                "stripe" => T("x_d_card"),
                "paypal" => T("x_d_paypal"),
                "ifthenpay:mbway" => T("x_d_mbway") + legal,
                "ifthenpay:multibanco" => T("x_d_multibanco") + legal,
                "ifthenpay:pix" => T("x_d_pix") + legal,
                "ifthenpay:googlepay" or "ifthenpay:applepay" => T("x_d_wallet") + legal,
                "revolutpay" => T("x_d_revolut") + legal,
                "mercadopago" => T("x_d_mp") + legal,
                _ => T("x_d_crypto") + legal,
            };
            detail.Append(PanelKit.Muted(d, "ory-cmb-text"));
            if (v == "ifthenpay:mbway")
            {
                // The single phone entry is moved into the detail area, keeping what was already
                // typed.
                if (phone.GetParent() is Box old) old.Remove(phone);
                detail.Append(phone);
            }
            var opt = opts.FirstOrDefault(o => o.Via == v);
            // When the option charges in another currency, the converted total is fetched; the
            // callback checks the method is still selected when the answer arrives.
            if (opt?.Charge is { Length: > 0 } chg)
            {
                _ = ChargeNoteAsync(detail, item, chg, () => via == v);
            }

            Gate();
        }

        // ── In-panel billing data ──

        void PaintForm()
        {
            // Clears the section and repaints its caption; without a form yet, the caption is all
            // that shows until LoadFormAsync finishes.
            PanelKit.Clear(billBox);
            billBox.Append(Ui.Label(T("x_bill").ToUpper(System.Globalization.CultureInfo.CurrentCulture), "ory-cmb-k"));
            if (form == null) return;   // loads right after
            var d = form.Read();
            // Complete saved data starts collapsed as a two-line summary with an edit link;
            // editing opens the full form.
            if (!open && d.Complete)
            {
                billBox.Append(PanelKit.Muted((d.IsCompany ? d.Company : d.Name) + " · " + BillingService.TaxIdName(d.Country, L) + " " + d.TaxId, "ory-cmb-text"));
                billBox.Append(PanelKit.Muted($"{d.Address}, {d.Postal} {d.City}, {AiProfileService.CountryName(d.Country, L) ?? d.Country}", "ory-cmb-text"));
                var edit = Button.NewWithLabel(T("x_edit"));
                edit.AddCssClass("ory-cmb-linkbtn");
                edit.SetHalign(Align.Start);
                edit.OnClicked += (_, _) => { open = true; PaintForm(); Gate(); };
                billBox.Append(edit);
                return;
            }
            // The form root is detached from any previous parent before it is appended again.
            if (form.Root.GetParent() is Box old) old.Remove(form.Root);
            billBox.Append(form.Root);
        }

        async Task LoadFormAsync()
        {
            BillingDetails d;
            // On an API error an all-null profile is used, so the form still opens empty.
            try { d = (await _svc.DetailsAsync()).Profile; }
            catch (ApiException e) { Console.Error.WriteLine("billing details: " + e.Message); d = new BillingDetails(null, null, null, null, null, null, null, null); }
            // New data defaults to the user's own account country.
            if (string.IsNullOrEmpty(d.Country) && Services.Session.Me?.Formats?.Country is { Length: 2 } c)
                d = d with { Country = c };
            form = new DetailsForm(d);
            form.Changed += Gate;
            // The form opens expanded only when the loaded data is incomplete.
            open = !d.Complete;
            detailsLoaded = true;
            PaintForm();
            Gate();
        }

        // Toggles: with a coupon already on the quote it clears both item and entry, otherwise it
        // applies the cleaned entry text; either way a new quote is requested.
        apply.OnClicked += (_, _) =>
        {
            if (quote?.Coupon != null)
            {
                item = item with { Coupon = null };
                coupon.SetText("");
            }
            else item = item with { Coupon = BillingService.CleanCoupon(coupon.GetText()) };
            _ = Refresh();
        };
        // Pressing Enter in the coupon entry always applies, never removes.
        coupon.OnActivate += (_, _) =>
        {
            item = item with { Coupon = BillingService.CleanCoupon(coupon.GetText()) };
            _ = Refresh();
        };

        go.OnClicked += async (_, _) =>
        {
            // Both a quote and a form are needed; clicks before they exist do nothing.
            if (quote == null || form == null) return;
            // A complimentary start is sent through the card method, because nothing is charged.
            var chosen = Complimentary() ? "stripe" : via;   // zero-charge item: the card validates it
            if (chosen.Length == 0) return;
            // Incomplete data reopens the form and stops before anything is saved.
            if (!Complete()) { open = true; PaintForm(); Toast(T("x_need")); return; }
            go.SetSensitive(false);
            // Given to Inline as its failure callback; it unlocks the method tiles, shows the
            // button again and reevaluates it.
            System.Action finishToTop = () =>
            {
                tiles.Widget.SetSensitive(true);
                go.SetVisible(true);
                Gate();
            };
            try
            {
                // Billing data is saved before paying; if saving throws, no payment is attempted.
                await _svc.SaveDetailsAsync(form.Read());   // saves what was typed here
                var r = await _svc.PayAsync(item, chosen, Cur, chosen == "ifthenpay:mbway" ? phone.GetText() : null);
                // An error detail with no URL and no order is a rejection such as a coupon
                // message, so the checkout stays as it is.
                if (r.Detail != null && r.Url == null && r.Order == null)
                {
                    Toast(CouponError(r.Detail));     // coupon message — stays on the checkout
                    Gate();
                    return;
                }
                // MB WAY and Multibanco orders stay in the panel; method tiles are locked and the
                // button hidden until polling fails.
                if (r.Order != null && chosen is "ifthenpay:mbway" or "ifthenpay:multibanco")
                {
                    tiles.Widget.SetSensitive(false);
                    go.SetVisible(false);
                    Inline(detail, r, chosen == "ifthenpay:mbway", item, finishToTop);
                    return;
                }
                else if (r.Url is { } url)
                {
                    // Other methods open a hosted page outside the app while WatchPaid looks for
                    // the resulting change.
                    Browse(url);   // hosted checkout in the browser
                    PanelKit.Clear(detail);
                    detail.Append(PanelKit.Muted(T("x_wait_browser"), "ory-cmb-text"));
                    WatchPaid(item);
                    Gate();
                    return;
                }
                else Toast(T("x_err"));
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("pay: " + e.Message);
                Toast(T("x_err"));
            }
            // Reached after the error paths, so the button state is recomputed.
            Gate();
        };

        // Shadows the member Money and uses the quote's currency, so every figure matches the
        // quote; "this." reaches the member.
        string Money(double v) => this.Money(v, quote?.Currency);
        string Per() => item.Period == "yearly" ? T("x_yr") : T("x_mo");

        // Both loads start without awaiting; Gate checks both the quote and detailsLoaded, so
        // their order does not matter.
        _ = Refresh();
        _ = LoadFormAsync();
    }

    /// <summary>Amount in the method's charge currency. Does nothing if the user changed method in the meantime.</summary>
    private async Task ChargeNoteAsync(Box detail, CheckoutItem item, string charge, System.Func<bool> still)
    {
        // Writes a line only when a total comes back and the same method is still selected; USD
        // shows as "US$", EUR as "€", and other codes as they are.
        try
        {
            var total = await _svc.ChargeTotalAsync(item, charge);
            if (total != null && still())
                detail.Append(Ui.Label(
                    T("chg").Replace("{c}", charge == "USD" ? "US$" : charge == "EUR" ? "€" : charge)
                        .Replace("{v}", BillingService.Money(total.Value, charge, L)),
                    "ory-cmb-row-title", true));
        }
        catch (ApiException e) { Console.Error.WriteLine("charge quote: " + e.Message); }
    }

    private void Inline(Box detail, CheckoutOut r, bool mbway, CheckoutItem item, System.Action failed)
    {
        PanelKit.Clear(detail);
        // The amount is printed as the server gave it, followed by a euro sign.
        var val = r.Amount?.ToString() ?? "";
        StopWatch();
        // A fresh token replaces any earlier watcher, so only this order is polled.
        _watch = new System.Threading.CancellationTokenSource();
        var ct = _watch.Token;
        if (mbway)
        {
            var spin = Gtk.Spinner.New();
            spin.Start();
            detail.Append(PanelKit.Row(10, spin, PanelKit.Muted(T("x_wait", ("v", val + " €")), "ory-cmb-text")));
            // MB WAY polls every 3 seconds for up to 5 minutes; any final status other than paid
            // shows an error and calls failed.
            _ = PollOrderAsync(r.Order!, 3000, System.TimeSpan.FromMinutes(5), item,
                st => { PanelKit.Clear(detail); detail.Append(Ui.Label(T("x_nook", ("s", st)), "ory-cmb-danger", true)); failed(); }, ct);
            return;
        }
        var grid = Gtk.Grid.New();
        grid.SetColumnSpacing(14);
        grid.SetRowSpacing(6);
        // Entity, reference (split into groups), amount and expiry are shown for the user to pay
        // at a machine or bank.
        var rows = new[] { (T("x_ent"), r.Entity?.ToString() ?? ""), (T("x_ref"), BillingService.Groups(r.Reference?.ToString() ?? "")), (T("x_val"), val + " €"), (T("x_until"), r.Expiry ?? "-") };
        for (var i = 0; i < rows.Length; i++)
        {
            grid.Attach(PanelKit.Muted(rows[i].Item1, "ory-cmb-muted"), 0, i, 1, 1);
            var v = Ui.Label(rows[i].Item2, "ory-cmb-tile-name");
            // Values are selectable so the reference can be copied.
            v.SetSelectable(true);
            grid.Attach(v, 1, i, 1, 1);
        }
        detail.Append(grid);
        detail.Append(PanelKit.Muted(T("x_what"), "ory-cmb-muted"));
        // Multibanco references are polled every 10 seconds for up to 30 minutes.
        _ = PollOrderAsync(r.Order!, 10000, System.TimeSpan.FromMinutes(30), item,
            st => { PanelKit.Clear(detail); detail.Append(Ui.Label(T("x_nook", ("s", st)), "ory-cmb-danger", true)); failed(); }, ct);
    }

    /// <summary>Keeps checking the order until it's paid/expired — it doesn't renew by itself.</summary>
    private async Task PollOrderAsync(string order, int ms, System.TimeSpan max, CheckoutItem item, System.Action<string>? ended, System.Threading.CancellationToken ct)
    {
        // The deadline is fixed at the start; reaching it ends polling silently and leaves the
        // view as it is.
        var until = System.DateTime.UtcNow + max;
        while (!ct.IsCancellationRequested && System.DateTime.UtcNow < until)
        {
            try
            {
                // Waits before each request, so the first check happens one interval after the
                // order is made.
                await Task.Delay(ms, ct);
                var st = await _svc.OrderStatusAsync(order, ct);
                if (st == "paid") { Paid(item); break; }
                // "paid" moves to the success state, a null or "pending" answer keeps polling, and
                // any other status ends it through the callback; API errors are logged and polling
                // continues.
                if (st is not null and not "pending") { ended?.Invoke(st); break; }
            }
            catch (System.OperationCanceledException) { break; }
            catch (ApiException e) { Console.Error.WriteLine("order status: " + e.Message); }
        }
    }

    /// <summary>After opening the checkout externally, detects when the payment state
    /// changes (item paid) and navigates to the success state; gives up after 15 minutes.</summary>
    private void WatchPaid(CheckoutItem item)
    {
        // Replaces any running watcher with this one.
        StopWatch();
        _watch = new System.Threading.CancellationTokenSource();
        var ct = _watch.Token;
        _ = WatchAsync();

        async Task WatchAsync()
        {
            // Baselines are taken before polling; a failed fetch leaves a baseline null.
            BillStatus? st0 = null; BillUsage? u0 = null; PhoneStatus? ph0 = null;
            // The phone baseline is fetched for every item type.
            try { ph0 = await _phone.PhoneStatusAsync(L, ct); }
            catch (System.Exception ex) when (ex is ApiException or System.OperationCanceledException) { }
            // Usage is fetched only after status succeeds, so a status failure leaves both
            // baselines null.
            try { st0 = await _svc.StatusAsync(ct); u0 = await _svc.UsageAsync(ct); }
            catch (System.Exception ex) when (ex is ApiException or System.OperationCanceledException) { }
            // Gives up after 15 minutes, checking every 10 seconds.
            var deadline = System.DateTime.UtcNow.AddMinutes(15);
            while (!ct.IsCancellationRequested && System.DateTime.UtcNow < deadline)
            {
                try
                {
                    await Task.Delay(10000, ct);
                    if (item.IsPhone)
                    {
                        // Number turned on — jump to the success state (after → My numbers).
                        var ph = await _phone.PhoneStatusAsync(L, ct);
                        // A phone purchase counts as paid when the number is enabled and its
                        // paid-until value differs from the baseline.
                        if (ph is { Enabled: true } && (ph.PaidUntil != ph0?.PaidUntil))
                        {
                            Paid(item);
                            break;
                        }
                    }
                    else if (item.IsPlan)
                    {
                        var st = await _svc.StatusAsync(ct);
                        // A plan counts as paid when plan id, provider status or period end
                        // differs; the period end is compared through its string form.
                        if (st != null && (st.Plan != st0?.Plan || st.StripeStatus != st0?.StripeStatus
                                           || st.PeriodEnd?.ToString() != st0?.PeriodEnd?.ToString()))
                        { Paid(item); break; }
                    }
                    else
                    {
                        var u = await _svc.UsageAsync(ct);
                        // A top-up counts as paid when extra credits or the limit differ from the
                        // baseline.
                        if (u != null && (u.Extra != u0?.Extra || u.Limit != u0?.Limit))
                        { Paid(item); break; }
                    }
                }
                catch (System.OperationCanceledException) { break; }
                catch (ApiException e) { Console.Error.WriteLine("paid watch: " + e.Message); }
            }
        }
    }

    private void Paid(CheckoutItem item)
    {
        // Stops any watcher first, because this can be reached from polling and from the paid
        // watch.
        StopWatch();
        // Phone purchases leave billing for the numbers page with a paid status; plans reload the
        // main view at the top and packs reload it scrolled to packs.
        if (item.IsPhone)
        {
            Toast(T("x_paid"));
            _openPage("integrations", "/integrations/phone?status=paid");
            return;
        }
        Toast(item.IsPlan ? T("x_paid") : T("tx_paid"));
        _ = ShowMainAsync(item.IsPlan ? null : "packs");
    }

    // ─────────────────── Statement + transactions (filter, channels, pagination) ───────────────────

    /// <summary>Usage grouped by day + range, channel and workflow filters, with pagination.</summary>
    private Widget Statement(string? channel0 = null, string? workflow0 = null, bool open0 = false)
    {
        // An expander whose body is fetched on first open; range, page, channel, workflow and
        // dates live in this closure, and each Load rebuilds the whole body from them.
        var exp = Expander.New("");
        exp.SetLabelWidget(PanelKit.Row(8, PanelKit.Icon("\uF0E7", 13, "ory-cmb-warn"), Ui.Label(T("tx1_title"), "ory-cmb-row-title")));
        var body = PanelKit.VBox(10);
        exp.SetChild(body);
        exp.AddCssClass("ory-cmb-section");
        // "period" is the default range and, unlike the others, shows used against limit.
        string range = "period";
        int page = 1;
        string? channel = channel0, wfId = workflow0, wfName = null;
        bool wfAll = false;
        // The custom range starts as the last seven days including today.
        var from = System.DateTime.Today.AddDays(-6); var to = System.DateTime.Today;
        // Loaded lazily on the first expand.
        var loaded = false;
        // Loads only on the first expand; collapsing and reopening keeps the drawn body.
        exp.OnNotify += (s, e) =>
        {
            if (e.Pspec.GetName() == "expanded" && exp.GetExpanded() && !loaded)
            {
                loaded = true;
                _ = Load();
            }
        };
        // loaded is set before SetExpanded, so the notify handler does not start a second load.
        if (open0)
        {
            loaded = true;
            exp.SetExpanded(true);
            _ = Load();   // deep link — body fills as soon as it opens
        }

        async Task Load()
        {
            // A loading text replaces the body, and on an API error an error text replaces it in
            // turn.
            PanelKit.Clear(body);
            body.Append(PanelKit.Muted(T("tx1_loading"), "ory-cmb-muted"));

            Statement d;
            try { d = await _svc.StatementAsync(range, page, channel, from, to, wfId, wfName); }
            catch (ApiException e)
            {
                Console.Error.WriteLine("statement: " + e.Message);
                PanelKit.Clear(body);
                body.Append(PanelKit.Muted(T("tx1_err"), "ory-cmb-muted"));
                return;
            }

            PanelKit.Clear(body);
            var u = T("tx1_unit");
            // The period range shows used of limit, other ranges a plain total count.
            body.Append(Ui.Label(range == "period"
                ? T("tx1_total_period", ("u", d.Used.ToString(CultureInfo.InvariantCulture)), ("l", d.Limit.ToString(CultureInfo.InvariantCulture)), ("unit", u))
                : T("tx1_total_range", ("n", d.TotalN.ToString(CultureInfo.InvariantCulture)), ("unit", u)),
                "ory-cmb-row-title", true));
            body.Append(PanelKit.Muted(T("tx1_rule")));

            var probe = Wrap.New();
            probe.SetChildSpacing(6);
            probe.SetLineSpacing(6);
            probe.SetAlign(0);
            // A range chip resets the page and the workflow filter but keeps the channel filter.
            foreach (var (key, lk) in new[] { ("period", "tx1_r_period"), ("today", "tx1_r_today"), ("7d", "tx1_r_7d"), ("month", "tx1_r_month"), ("custom", "tx1_r_custom") })
            {
                var rk = key;
                var b = PanelKit.Chip(T(lk), range == rk);
                b.OnClicked += (_, _) => { range = rk; page = 1; wfId = wfName = null; _ = Load(); };
                probe.Append(b);
            }
            // Custom ranges add two date pickers; the apply chip reads both dates and reloads from
            // page 1.
            if (range == "custom")
            {
                var (fb, fget) = PanelKit.DateButton(from);
                var (tb, tget) = PanelKit.DateButton(to);
                var apply = PanelKit.Chip(T("tx1_apply"), true);
                apply.OnClicked += (_, _) => { from = fget(); to = tget(); page = 1; _ = Load(); };
                probe.Append(PanelKit.Row(6, fb, Ui.Label("→", "ory-cmb-muted"), tb, apply));
            }
            body.Append(probe);

            // A missing channel map counts as empty, and the "all" chip shows the sum of its
            // values.
            var bych = d.ByChannel ?? new System.Collections.Generic.Dictionary<string, int>();
            var chips = Wrap.New();
            chips.SetChildSpacing(6);
            chips.SetLineSpacing(6);
            chips.SetAlign(0);
            var all = PanelKit.Chip($"{T("tx1_all")} {bych.Values.Sum()}", channel == null);
            all.OnClicked += (_, _) => { channel = null; page = 1; _ = Load(); };
            chips.Append(all);
            // Channels sharing a display name merge into one chip whose key joins the raw keys
            // with commas: "a1" with 5 and "a2" with 2 both named "Web" give "Web 7" with key
            // "a1,a2"; sorting by count first puts groups in order of their largest member.
            foreach (var grp in bych.OrderByDescending(x => x.Value).GroupBy(
                         x => ChannelName(x.Key)))
            {
                var key = string.Join(",", grp.Select(x => x.Key));
                var c = PanelKit.Chip($"{grp.Key} {grp.Sum(x => x.Value)}", channel == key);
                // Clicking the active channel chip clears the channel filter.
                c.OnClicked += (_, _) => { channel = channel == key ? null : key; page = 1; _ = Load(); };
                chips.Append(c);
            }
            body.Append(chips);

            // Workflows — one chip per workflow; named ones filter the list.
            var wfl = d.ByWorkflow;
            if (wfl != null && wfl.Count > 0)
            {
                body.Append(Ui.Label(T("tx1_wf_title"), "ory-cmb-row-title"));
                body.Append(PanelKit.Muted(T("tx1_wf_hint")));
                var wflChips = Wrap.New();
                wflChips.SetChildSpacing(6);
                wflChips.SetLineSpacing(6);
                wflChips.SetAlign(0);
                // Shows the first six workflows unless the list has been expanded.
                var shown = wfAll ? wfl : wfl.Take(6);
                foreach (var wf in shown)
                {
                    // A chip is on when its id matches, or, for workflows without an id, when no
                    // id filter is set and the name matches.
                    var isOn = wf.Named && (!string.IsNullOrEmpty(wf.WorkflowId)
                        ? wfId == wf.WorkflowId
                        : wfId == null && wfName == wf.Workflow);
                    var runs = wf.Runs > 0 ? " · " + T(wf.Runs == 1 ? "tx1_wf_run" : "tx1_wf_runs", ("n", wf.Runs.ToString(CultureInfo.InvariantCulture))) : "";
                    var chip = PanelKit.Chip($"{ChannelName(wf.Source ?? "api")} · {(string.IsNullOrEmpty(wf.Workflow) ? wf.WorkflowId ?? T("tx1_wf_none") : wf.Workflow)} {wf.N}{runs}", isOn);
                    // Unnamed workflows are shown for their counts but cannot be clicked.
                    chip.SetSensitive(wf.Named);
                    var w2 = wf;
                    chip.OnClicked += (_, _) =>
                    {
                        var toggleOff = !string.IsNullOrEmpty(w2.WorkflowId)
                            ? wfId == w2.WorkflowId
                            : wfId == null && wfName == w2.Workflow;
                        // Selecting sets either the id or the name, never both; clicking the
                        // active chip clears both.
                        wfId = toggleOff ? null : (string.IsNullOrEmpty(w2.WorkflowId) ? null : w2.WorkflowId);
                        wfName = toggleOff || !string.IsNullOrEmpty(w2.WorkflowId) ? null : w2.Workflow;
                        page = 1;
                        _ = Load();
                    };
                    wflChips.Append(chip);
                }
                if (wfl.Count > 6)
                {
                    var moreWf = PanelKit.Chip(T(wfAll ? "tx1_wf_less" : "tx1_wf_more"), false);
                    // Expanding or collapsing the workflow list reloads the statement.
                    moreWf.OnClicked += (_, _) => { wfAll = !wfAll; _ = Load(); };
                    wflChips.Append(moreWf);
                }
                body.Append(wflChips);
            }

            var items = d.Items ?? new List<StatementItem>();
            if (items.Count == 0)
            {
                body.Append(PanelKit.Muted(T("tx1_empty"), "ory-cmb-muted"));
                return;
            }

            body.Append(PanelKit.Muted(T("tx1_hint")));
            // Items are grouped by the local date of their timestamp, and unreadable timestamps
            // fall into one DateTime.MinValue group.
            foreach (var day in items.GroupBy(i =>
                BillingService.When(i.Ts)?.Date ?? System.DateTime.MinValue))
            {
                // The server's per-day count, keyed "yyyy-MM-dd", is used when positive; otherwise
                // item counts are summed with zero or less counted as 1, so N values 3, 0 and 2
                // give 6.
                var dayCount = d.ByDay?.GetValueOrDefault(day.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) is int bd && bd > 0
                    ? bd : day.Sum(i => i.N > 0 ? i.N : 1);
                var dh = Ui.Label(day.Key.ToString("ddd, dd/MM/yyyy", BillingService.Culture(L)), "ory-cmb-row-title");
                dh.SetHexpand(true);
                var dhRow = PanelKit.Row(10, dh, Ui.Label($"{dayCount} {u}", "ory-cmb-accent-text"));
                dhRow.AddCssClass("ory-cmb-topline");
                body.Append(dhRow);
                foreach (var it in day)
                {
                    var ts = BillingService.When(it.Ts);
                    var time = PanelKit.Muted(ts?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "", "ory-cmb-muted");
                    time.SetSizeRequest(48, -1);
                    var act = Gtk.Label.New("");
                    // Channel, kind and workflow name are escaped before going into markup.
                    act.SetMarkup($"<b>{PanelKit.Esc(ChannelName(it.Channel ?? "other"))}</b> · "
                                  + PanelKit.Esc(T("kind_" + BillingService.KindOf(it)))
                                  + (string.IsNullOrEmpty(it.Workflow) ? "" : " · " + PanelKit.Esc(it.Workflow!)));
                    act.SetXalign(0);
                    act.SetWrap(true);
                    act.SetHexpand(true);
                    act.AddCssClass("ory-cmb-text");
                    body.Append(PanelKit.Row(10, time, act, Ui.Label((it.N > 0 ? it.N : 1).ToString(CultureInfo.InvariantCulture), "ory-cmb-accent-text")));
                }
            }

            // The pager appears only above 20 rows; page 3 of size 20 with 47 rows shows 41 to 47.
            if (d.TotalRows > 20)
            {
                var from2 = (d.Page - 1) * d.PageSize + 1;
                var to2 = System.Math.Min(d.TotalRows, d.Page * d.PageSize);
                var prev = PanelKit.Chip("‹", false);
                var next = PanelKit.Chip("›", false);
                prev.SetSensitive(d.Page > 1);
                next.SetSensitive(d.Page < d.Pages);
                // Buttons step the page by one and are disabled on the first and last pages.
                prev.OnClicked += (_, _) => { page--; _ = Load(); };
                next.OnClicked += (_, _) => { page++; _ = Load(); };
                var info = PanelKit.Muted(T("tx1_showing", ("a", from2.ToString(CultureInfo.InvariantCulture)), ("b", to2.ToString(CultureInfo.InvariantCulture)), ("t", d.TotalRows.ToString(CultureInfo.InvariantCulture))), "ory-cmb-muted");
                info.SetHexpand(true);
                body.Append(PanelKit.Row(6, info, prev, PanelKit.Muted(T("tx1_page", ("p", d.Page.ToString(CultureInfo.InvariantCulture)), ("n", d.Pages.ToString(CultureInfo.InvariantCulture))), "ory-cmb-muted"), next));
            }
        }

        return exp;
    }

    /// <summary>
    /// Uses a translated channel name when a string exists, else capitalises the key, so "sms"
    /// without a translation shows as "Sms" and an empty key stays empty.
    /// </summary>
    private static string ChannelName(string ch)
        => Strings.Has(L, "bill.ch_" + ch) ? T("ch_" + ch)
           : ch.Length > 0 ? char.ToUpperInvariant(ch[0]) + ch[1..] : ch;
}
