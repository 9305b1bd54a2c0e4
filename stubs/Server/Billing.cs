// Stands in for the TELRONEX web API: billing. Usage is counted from what the account does; payments never happen
// (a checkout URL on this server that never pays), so every account stays on the free plan unless a test calls
// POST /__test/plan {email, plan} or POST /__test/paid {email, order}.
using System.Text.Json.Nodes;
using static Telronex.Server.Routes;

namespace Telronex.Server;

/// <summary>
/// Counts interactions as rows in the account's usage collection: Usage sums their n since the
/// first of the current UTC month, takes the limit from the account's plan (an unknown id counts as
/// free) and adds the sizes of paid top-up orders as extra. Use prepends a row and, only when check
/// is set, first throws 402 if fewer than n remain. Each checkout route goes through Checkout,
/// which prices the item through PriceOf (yearly is ten monthly prices) and adds a pending order;
/// only __test/paid marks one paid, setting the plan or a month-long phone doc. Statement passes
/// the filtered usage rows to r.Page with a page size of 20 and totals them by channel, day and
/// workflow.
/// </summary>
public static class Billing
{
    public record PlanRow(string Id, string Name, double Price, int Interactions, int TrialDays);
    public static readonly PlanRow[] Plans =
    [
        new("free", "Free", 0, 50, 0), new("starter", "Starter", 19, 1000, 7),
        new("growth", "Growth", 49, 3000, 7), new("pro", "Pro", 99, 10000, 0),
    ];
    static readonly (string Id, int Size, double Price)[] Packs = [("pack_100", 100, 5), ("pack_500", 500, 20), ("pack_2000", 2000, 70)];
    static readonly Dictionary<string, string> Symbols = new() { ["eur"] = "€", ["usd"] = "$", ["brl"] = "R$", ["gbp"] = "£" };
    public static readonly Dictionary<string, int> Costs = new()
    {
        ["reply_text"] = 1, ["reply_media"] = 3, ["booking"] = 3, ["event_type_create"] = 90, ["event_type_edit"] = 1, ["availability_save"] = 1,
        ["crm_create"] = 3, ["crm_edit"] = 1, ["crm_delete"] = 1, ["automation_create"] = 90, ["automation_edit"] = 1, ["meeting_report"] = 30,
        ["brain_knowledge"] = 1, ["brain_link"] = 1, ["brain_document"] = 1, ["brain_product"] = 9, ["brain_time_message"] = 3, ["ai_improve"] = 9, ["voice_dictate"] = 9,
    };

    static PlanRow PlanOf(Account a) => Plans.FirstOrDefault(p => p.Id == a.Plan) ?? Plans[0];
    static DateTime PeriodStart => new(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);

    public record Use_(int Used, int Limit, int Extra) { public int Remaining => Limit + Extra - Used; }

    /// <summary>What the account used this month, its plan's limit and the extra bought in packs.</summary>
    public static Use_ Usage(Account a)
    {
        var used = (int)a.Col("usage").Where(u => Req.When(u["ts"]) >= PeriodStart).Sum(u => Req.Num(u["n"]));
        var extra = (int)a.Col("orders").Where(o => Req.Str(o["status"]) == "paid" && Req.Str(o["kind"]) == "topup").Sum(o => Req.Num(o["size"]));
        return new Use_(used, PlanOf(a).Interactions, extra);
    }

    /// <summary>Counts one interaction (or n); 402 when the account has none left.</summary>
    public static void Use(Account a, string channel, string kind, string detail, int n = 1, bool check = false)
    {
        if (check && Usage(a).Remaining < n) throw new ApiError(402, "no_interactions");
        a.Col("usage").Insert(0, Store.NewId(a, "usage", new JsonObject
        {
            ["ts"] = Store.Now(), ["channel"] = channel, ["n"] = n, ["kind"] = kind, ["detail"] = detail, ["workflow"] = "",
        }));
    }

    public static JsonObject UsageJson(Account a)
    {
        var u = Usage(a);
        var renews = PeriodStart.AddMonths(1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        var byChannel = new JsonObject();
        foreach (var g in a.Col("usage").Where(x => Req.When(x["ts"]) >= PeriodStart).GroupBy(x => Req.Str(x["channel"]) ?? "app"))
            byChannel[g.Key] = (int)g.Sum(x => Req.Num(x["n"]));
        return new JsonObject
        {
            ["used"] = u.Used, ["limit"] = u.Limit, ["remaining"] = Math.Max(0, u.Remaining), ["extra"] = u.Extra,
            ["extra_expires_at"] = u.Extra > 0 ? DateTime.UtcNow.AddDays(90).ToString("yyyy-MM-dd") : "",
            ["renews_at"] = renews, ["renews_text"] = renews[..10], ["plan"] = a.Plan, ["plan_label"] = PlanOf(a).Name,
            ["period"] = "monthly", ["starter_n"] = Plans[1].Interactions, ["trial_days"] = Plans[1].TrialDays,
            ["out"] = u.Remaining <= 0, ["by_channel"] = byChannel,
            ["channel_labels"] = new JsonObject(byChannel.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Key))),
        };
    }

    static double PriceOf(Req r, string kind, string id, string period)
    {
        if (kind == "topup") return Packs.FirstOrDefault(p => p.Id == id) is { Id: not null } p ? p.Price : throw new ApiError(400, "unknown_pack");
        if (kind == "phone") return 6;
        var plan = Plans.FirstOrDefault(p => p.Id == id) ?? (id.StartsWith("teams_") ? new PlanRow(id, "Team", 99, 20000, 0) : throw new ApiError(400, "unknown_plan"));
        return period == "yearly" ? plan.Price * 10 : plan.Price;
    }

    /// <summary>Every checkout: an order on this server, with a URL that shows it and never pays.</summary>
    static object Checkout(Req r, string provider, string? kindOverride = null)
    {
        var kind = kindOverride ?? r.S("kind", "plan");
        var id = kind == "topup" ? r.S("pack_id") : kind == "phone" ? r.S("number", r.S("shared")) : r.S("plan_id");
        var amount = PriceOf(r, kind, id, r.S("period", "monthly"));
        var size = kind == "topup" ? Packs.First(p => p.Id == id).Size : 0;
        var order = r.Add("orders", new JsonObject
        {
            ["order"] = "o" + Store.Token()[..10], ["kind"] = kind, ["item"] = id, ["size"] = size, ["amount"] = amount,
            ["currency"] = r.S("currency", "eur"), ["provider"] = provider, ["method"] = r.S("method", provider), ["status"] = "pending", ["country"] = r.S("country"),
        });
        var ord = Req.Str(order["order"])!;
        return new
        {
            url = r.Base + "billing/checkout/" + ord, @delegate = "", detail = (string?)null, order = ord,
            entity = provider == "ifthenpay" ? "12345" : null, reference = provider == "ifthenpay" ? ord[1..10] : null,
            amount, expiry = DateTime.UtcNow.AddDays(3).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
        };
    }

    /// <summary>The team plans on offer, priced in <paramref name="cur"/> (billing/plans and the team's checkout).</summary>
    public static object[] TeamPlans(string cur) =>
        [new { id = "teams_5", name = "Team 5", custom = false, active = (bool?)true, agents = 5, interactions = 20000, prices = new Dictionary<string, object> { [cur] = new { monthly = 99.0, yearly = 990.0 } } }];

    public static void Map()
    {
        Get("billing/usage", r => UsageJson(r.Acc));
        Get("billing/status", r =>
        {
            var paid = r.Col("orders").FirstOrDefault(o => Req.Str(o["status"]) == "paid" && Req.Str(o["kind"]) == "plan");
            var sub = r.Doc("subscription");
            return new
            {
                pacote = r.Acc.Plan, email = r.Acc.Email, stripe_status = r.Acc.Plan == "free" ? "" : "active",
                trial_end = (string?)null, trial_ends_at = (string?)null,
                current_period_end = r.Acc.Plan == "free" ? null : PeriodStart.AddMonths(1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                cancel_at_period_end = Req.True(sub["cancel_at_period_end"], false),
                provider = paid is null ? null : Req.Str(paid["provider"]),
            };
        });
        Get("billing/invoices", r => new
        {
            invoices = r.Col("orders").Where(o => Req.Str(o["status"]) == "paid").Select(o => new
            {
                description = $"{Req.Str(o["kind"])} {Req.Str(o["item"])}", method = Req.Str(o["method"]), coupon = (string?)null,
                created = Req.Str(o["created_at"]), date = Req.Str(o["created_at"]), status = "paid", amount = Req.Num(o["amount"]) * 100,
                currency = Req.Str(o["currency"]), hosted_invoice_url = r.Base + "billing/checkout/" + Req.Str(o["order"]), pdf = (string?)null, kind = Req.Str(o["kind"]),
            }),
        });
        Get("billing/my-methods", r => new { methods = Array.Empty<object>(), portal = false });
        Get("billing/plans", r =>
        {
            var cur = r.Q("currency", "eur").ToLowerInvariant();
            return new
            {
                currency = cur, free_interactions = Plans[0].Interactions, free_period = "monthly", free_voice = false,
                plans = Plans.Skip(1).Select(p => new { id = p.Id, name = p.Name, price = p.Price, interactions = p.Interactions, card_trial = p.TrialDays > 0, trial_days = p.TrialDays }),
                teams = TeamPlans(cur),
            };
        });
        Get("billing/topups", r => new
        {
            active = r.Acc.Plan != "free", currency = r.Q("currency", "eur"), valid_days = 90,
            packs = Packs.Select(p => new { id = p.Id, size = p.Size, price = p.Price, currency = r.Q("currency", "eur") }),
        });
        Get("billing/quote", r =>
        {
            var kind = r.Q("kind", "plan");
            var id = kind == "topup" ? r.Q("pack_id") : kind == "phone" ? r.Q("number") : r.Q("plan_id");
            var price = PriceOf(r, kind, id, r.Q("period", "monthly"));
            var coupon = r.Q("coupon_code");
            var plan = Plans.FirstOrDefault(p => p.Id == id);
            var vat = 23.0;
            return new
            {
                currency = r.Q("currency", "eur"), vat_pct = vat, name = plan?.Name ?? id, interactions = plan?.Interactions ?? (kind == "topup" ? Packs.First(p => p.Id == id).Size : 0),
                size = kind == "topup" ? Packs.First(p => p.Id == id).Size : 0, price, subtotal = price, tax = Math.Round(price * vat / 100, 2),
                total = Math.Round(price * (1 + vat / 100), 2), trial_days = r.Q("trial") == "1" ? plan?.TrialDays ?? 0 : 0, first_pct = 0.0, first_off = 0.0,
                coupon = (object?)null, coupon_error = coupon.Length > 0 ? "Invalid coupon code." : null, renew = new { amount = price }, detail = (string?)null,
                number = kind == "phone" ? id : null, shared = kind == "phone" && r.Q("shared").Length > 0 ? r.Q("shared") : null,
            };
        });
        Post("billing/cancel-subscription", r =>
        {
            if (r.Acc.Plan == "free") throw new ApiError(400, "no_subscription");
            r.SetDoc("subscription", new JsonObject { ["cancel_at_period_end"] = true });
            return new { cancel_at = PeriodStart.AddMonths(1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") };
        });
        Post("billing/create-portal-session", r => new { url = r.Base + "billing/portal/" + r.Acc.Id, @delegate = "", order = "" });
        Get("billing/statement", Statement);
        Get("billing/refund-check", r =>
        {
            var paid = r.Col("orders").FirstOrDefault(o => Req.Str(o["status"]) == "paid" && Req.Str(o["kind"]) == "plan");
            var deadline = paid is null ? "" : (Req.When(paid["created_at"]) ?? DateTime.UtcNow).AddDays(14).ToString("yyyy-MM-dd");
            var u = Usage(r.Acc);
            var pct = u.Limit > 0 ? Math.Round(100.0 * u.Used / u.Limit, 1) : 0;
            var ok = paid is not null && DateTime.UtcNow <= DateTime.Parse(deadline).AddDays(1) && pct < 20;
            return new
            {
                eligible = ok, refund = ok ? Req.Num(paid!["amount"]) : 0, currency = paid is null ? null : Req.Str(paid["currency"]), deadline,
                method = paid is null ? null : Req.Str(paid["method"]), full = ok, used_pct = pct,
                reason = ok ? null : paid is null ? "no_payment" : pct >= 20 ? "usage" : "window",
            };
        });
        Post("billing/refund-request", r => new { ok = false, refunded = (double?)null, review = true, manual = true, reason = "review" });
        Get("billing/pay-options", r => new
        {
            options = new[]
            {
                new { provider = "stripe", method = (string?)"card", prepaid = false, charge = r.Q("currency", "eur") },
                new { provider = "paypal", method = (string?)null, prepaid = false, charge = r.Q("currency", "eur") },
                new { provider = "ifthenpay", method = (string?)"multibanco", prepaid = true, charge = "eur" },
                new { provider = "ifthenpay", method = (string?)"mbway", prepaid = true, charge = "eur" },
            },
        });
        Get("billing/ifthenpay/status", r => new { status = Req.Str(r.Col("orders").FirstOrDefault(o => Req.Str(o["order"]) == r.Q("order"))?["status"]) ?? "unknown" });
        foreach (var p in new[] { "ifthenpay", "paypal", "crypto", "mercadopago", "revolut" })
            Post($"billing/{p}/checkout", r => Checkout(r, p == "crypto" ? r.S("provider", "crypto") : p));
        Post("billing/create-checkout-session", r => Checkout(r, "stripe", "plan"));
        Post("billing/topup-checkout", r => Checkout(r, "stripe", "topup"));
        Post("billing/phone/stripe-checkout", r => Checkout(r, "stripe", "phone"));
        Post("billing/teams/checkout", r => Checkout(r, "stripe", "plan"));
        Get("billing/checkout/{order}", r => new Raw(System.Text.Encoding.UTF8.GetBytes(
            $"<!doctype html><meta charset=utf-8><p>TELRONEX stand-in: order {System.Net.WebUtility.HtmlEncode(r["order"])} is waiting for a payment that this server never takes.</p>"), "text/html; charset=utf-8"), pub: true);
        Get("billing/portal/{id}", r => new Raw("<!doctype html><p>TELRONEX stand-in: no payment methods are kept here.</p>"u8.ToArray(), "text/html"), pub: true);

        Get("api/apple/iap/catalog", r => new
        {
            products = Plans.Skip(1).Select(p => new { product_id = "plan." + p.Id, kind = "subscription", plan = (string?)p.Id, period = (string?)"monthly", interactions = (int?)p.Interactions, period_label = "month", per_label = "/month", size = (int?)null, pack_id = (string?)null })
                .Concat(Packs.Select(p => new { product_id = "pack." + p.Id, kind = "consumable", plan = (string?)null, period = (string?)null, interactions = (int?)p.Size, period_label = "", per_label = "", size = (int?)p.Size, pack_id = (string?)p.Id })),
            lang = r.Q("lang", "en"), app_account_token = r.Acc.Id,
        });
        Post("api/apple/iap/order", r =>
        {
            var o = r.Add("orders", new JsonObject { ["order"] = "o" + Store.Token()[..10], ["kind"] = "iap", ["item"] = r.S("product_id"), ["status"] = "pending", ["provider"] = "apple" });
            return new { order_id = Req.Str(o["order"]), product_id = r.S("product_id"), app_account_token = r.Acc.Id };
        });
        Post("api/apple/iap/complete", r => new { ok = false, already = false, order_id = r.S("order_id"), product_id = (string?)null, kind = (string?)null, expires = (string?)null });
        Get("api/ui/costs.js", r => new Raw(System.Text.Encoding.UTF8.GetBytes("window.TELRONEX_COSTS = " + System.Text.Json.JsonSerializer.Serialize(Costs) + ";"), "application/javascript"), pub: true);

        // Test-only: POST /__test/paid {email, order} marks a checkout order paid (a plan order also sets the plan, a
        // phone number's order provisions the number for a month).
        Post("__test/paid", r =>
        {
            if (!Store.ByEmail.TryGetValue(r.S("email"), out var a)) throw new ApiError(404, "no_account");
            var o = a.Col("orders").FirstOrDefault(o => Req.Str(o["order"]) == r.S("order")) ?? throw new ApiError(404, "no_order");
            o["status"] = "paid";
            if (Req.Str(o["kind"]) == "plan") a.Plan = Req.Str(o["item"])!;
            r.Signed = a;
            if (Req.Str(o["kind"]) == "phone") r.SetDoc("phone", new JsonObject { ["enabled"] = true, ["mode"] = "own", ["number"] = o["item"]?.DeepClone(), ["country"] = o["country"]?.DeepClone(), ["paid_until"] = DateTime.UtcNow.AddMonths(1).ToString("yyyy-MM-dd") });
            return o;
        }, pub: true);
    }

    static object Statement(Req r)
    {
        var range = r.Q("range", "month");
        var now = DateTime.UtcNow;
        DateTime from = range switch
        {
            "today" => now.Date, "week" => now.Date.AddDays(-6), "month" => PeriodStart, "total" => DateTime.MinValue,
            _ => Req.When(r.Q("from_date")) ?? PeriodStart,
        };
        var to = range == "custom" && Req.When(r.Q("to_date")) is { } t ? t.AddDays(1) : DateTime.MaxValue;
        var rows = r.Col("usage").Where(u => Req.When(u["ts"]) is { } d && d >= from && d < to)
            .Where(u => Req.Is(u, "channel", r.Q("channel")))
            .Where(u => r.Q("workflow_id") == "" || Req.Str(u["workflow_id"]) == r.Q("workflow_id"))
            .Where(u => r.Q("workflow") == "" || Req.Str(u["workflow"]) == r.Q("workflow")).ToList();
        var page = r.Page(rows, 20);
        var items = page["items"]!.AsArray();
        foreach (var i in items.OfType<JsonObject>()) foreach (var k in new[] { "id", "created_at", "workflow_id" }) i.Remove(k);
        var u = Usage(r.Acc);
        return new JsonObject
        {
            ["items"] = items.DeepClone(), ["range"] = range, ["page"] = page["page"]!.DeepClone(), ["page_size"] = page["page_size"]!.DeepClone(),
            ["pages"] = page["pages"]!.DeepClone(), ["total_rows"] = rows.Count, ["total_n"] = (int)rows.Sum(x => Req.Num(x["n"])),
            ["used"] = u.Used, ["limit"] = u.Limit,
            ["by_channel"] = Group(rows, x => Req.Str(x["channel"]) ?? "app"),
            ["by_day"] = Group(rows, x => (Req.Str(x["ts"]) ?? "")[..Math.Min(10, (Req.Str(x["ts"]) ?? "").Length)]),
            ["by_workflow"] = new JsonArray(rows.Where(x => (Req.Str(x["workflow"]) ?? "") != "").GroupBy(x => (Req.Str(x["workflow"]), Req.Str(x["workflow_id"]) ?? ""))
                .Select(g => (JsonNode?)new JsonObject { ["source"] = Req.Str(g.First()["channel"]), ["workflow"] = g.Key.Item1, ["workflow_id"] = g.Key.Item2, ["n"] = (int)g.Sum(x => Req.Num(x["n"])), ["runs"] = g.Count() }).ToArray()),
        };
    }

    static JsonObject Group(IEnumerable<JsonObject> rows, Func<JsonObject, string> key)
        => new(rows.GroupBy(key).Select(g => KeyValuePair.Create(g.Key, (JsonNode?)(int)g.Sum(x => Req.Num(x["n"])))));
}
