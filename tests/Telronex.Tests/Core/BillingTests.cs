/*
 * Runs the core's billing services and the computer service against the test server. Each
 * server-backed test signs in through TestServer.SignedInAsync and builds its services on the api
 * client that call returns. Nothing on the server side pays by itself: checkouts stay pending and
 * the plan stays "free" until a test posts to __test/paid with its own HttpClient. The pure rules,
 * AppleIap.Retryable and the FreePlan text helpers, are checked without the server. Refusals
 * arrive as ApiException, whose Detail holds the server's reason.
 */
using System.Net.Http.Json;
using Telronex.Core.Account;
using Telronex.Core.Api;
using Telronex.Core.Billing;
using Telronex.Core.I18n;
using Telronex.Tests.Support;

namespace Telronex.Tests.Core;

// J66's rules and error paths through the core's billing services, and J67's computer service, against the stand-in server.
public class BillingTests
{
    /// <summary>
    /// The catalog must offer at least one plan product and one credits product. The first credits
    /// product is then ordered and completed with transaction "tx-1". CompleteAsync returns Later
    /// without calling the wait callback even once, and the account stays on "free".
    /// </summary>
    [Fact]
    public async Task AppleIapListsOrdersAndCompletesUnpaid()
    {
        var (api, _, _) = await TestServer.SignedInAsync();
        var iap = new AppleIap(api);
        var catalog = await iap.CatalogAsync("en");
        Assert.Contains(catalog.Products, p => p.IsPlan);
        Assert.Contains(catalog.Products, p => p.IsCredits);
        var order = await iap.OrderAsync(catalog.Products.First(p => p.IsCredits).ProductId);
        Assert.False(string.IsNullOrEmpty(order.OrderId));
        var waited = 0;
        var (result, _, _) = await iap.CompleteAsync("tx-1", order.OrderId!, (_, _) => { waited++; return Task.CompletedTask; });
        Assert.Equal(IapResult.Later, result);                       // the app store stand-in never pays
        Assert.Equal(0, waited);
        Assert.Equal("free", (await new BillingService(api).StatusAsync()).Plan);
    }

    /// <summary>
    /// Only the server error (500 with no detail) and the two 400 details transaction_not_found and
    /// apple_http_503 count as worth retrying. A 400 with bad_signature is final. The int status is
    /// cast to HttpStatusCode to build the exception.
    /// </summary>
    [Theory]
    [InlineData(500, null, true)]
    [InlineData(400, "transaction_not_found", true)]
    [InlineData(400, "apple_http_503", true)]
    [InlineData(400, "bad_signature", false)]
    public void AppleIapRetriesOnlyWhatMaySucceedLater(int status, string? detail, bool retry) =>
        Assert.Equal(retry, AppleIap.Retryable(new ApiException((System.Net.HttpStatusCode)status, "refused", detail)));

    /// <summary>
    /// The {{free_n}} placeholder is replaced by n, so 50 gives "Up to 50 free". A plain number
    /// already in the text is replaced as well, so 30 becomes 50. When n is null, a text with the
    /// placeholder gives the fallback "none", and a text with no number comes back unchanged.
    /// </summary>
    [Theory]
    [InlineData("Up to {{free_n}} free", 50, "Up to 50 free")]
    [InlineData("Up to 30 free per month", 50, "Up to 50 free per month")]
    [InlineData("Up to {{free_n}} free", null, "none")]
    [InlineData("Free forever", null, "Free forever")]
    public void FreePlanLineFillsTheNumber(string text, int? n, string expected) => Assert.Equal(expected, FreePlan.Line(text, n, "none"));

    /// <summary>
    /// Expected values are read through Strings.Get, so a change of wording doesn't break the test;
    /// only the key that is chosen matters. A trial of 0 picks the "nonum" label, "weekly" picks
    /// the week footer, and a null period picks the plain one.
    /// </summary>
    [Fact]
    public void FreePlanLabelsByTrialAndPeriod()
    {
        Assert.Equal(Strings.Get(Lang.En, "bill.bt_bill_try_nonum"), FreePlan.TryLabel(Lang.En, 0));
        Assert.Equal(Strings.Get(Lang.En, "bill.foot_wait_week"), FreePlan.RenewsWait(Lang.En, "weekly"));
        Assert.Equal(Strings.Get(Lang.En, "bill.foot_wait"), FreePlan.RenewsWait(Lang.En, null));
    }

    /// <summary>
    /// Plan checkouts buy "growth" and top-ups buy "pack_500". For every provider the order id
    /// comes back with status "pending", and neither the plan nor the extra usage moves, so an
    /// unpaid top-up adds no credits.
    /// </summary>
    [Theory]
    [InlineData("plan", "stripe")]
    [InlineData("plan", "paypal")]
    [InlineData("topup", "ifthenpay:multibanco")]
    [InlineData("topup", "mercadopago")]
    [InlineData("topup", "revolutpay")]
    [InlineData("plan", "binancepay")]
    public async Task EveryCheckoutStaysUnpaid(string kind, string via)
    {
        var (api, _, _) = await TestServer.SignedInAsync();
        var bill = new BillingService(api);
        var item = new CheckoutItem(kind, kind == "plan" ? "growth" : "pack_500");
        var r = await bill.PayAsync(item, via, "EUR", null);
        Assert.False(string.IsNullOrEmpty(r.Order));
        Assert.Equal("pending", await bill.OrderStatusAsync(r.Order));
        Assert.Equal("free", (await bill.StatusAsync()).Plan);
        Assert.Equal(0, (await bill.UsageAsync()).Extra);
    }

    /// <summary>
    /// On a free account, cancelling throws no_subscription, while the refund check answers with a
    /// result, Eligible false and Reason no_payment, instead of throwing.
    /// </summary>
    [Fact]
    public async Task FreeAccountCannotCancelNorGetARefund()
    {
        var (api, _, _) = await TestServer.SignedInAsync();
        var bill = new BillingService(api);
        var e = await Assert.ThrowsAsync<ApiException>(() => bill.CancelAsync());
        Assert.Equal("no_subscription", e.Detail);
        var check = await bill.RefundCheckAsync();
        Assert.False(check.Eligible);
        Assert.Equal("no_payment", check.Reason);
    }

    /// <summary>
    /// The invoice list is read before the payment so that it proves nothing is invoiced while the
    /// order is unpaid. The paid post carries both the account's email and the order id.
    /// </summary>
    [Fact]
    public async Task APaidTeamCheckoutListsTheInvoiceAndPaysTheTeam()
    {
        var (api, email, _) = await TestServer.SignedInAsync();
        var bill = new BillingService(api);
        var r = await bill.PayAsync(new CheckoutItem("plan", "teams_5"), "stripe", "EUR", null);
        Assert.Empty(await bill.InvoicesAsync());
        using (var http = new HttpClient())                            // the test's own call: the order is paid
            (await http.PostAsJsonAsync(new Uri(TestServer.Url, "__test/paid"), new { email, order = r.Order })).EnsureSuccessStatusCode();
        var invoice = Assert.Single(await bill.InvoicesAsync());
        Assert.Equal(99 * 100, invoice.Amount);                         // cents, as the page divides them
        Assert.Equal("teams_5", (await bill.StatusAsync()).Plan);
    }

    /// <summary>
    /// Both messages were sent just before, so the month view on the "app" channel holds 2 items
    /// and its total equals the app channel count. A custom range from 40 to 35 days ago holds
    /// nothing.
    /// </summary>
    [Fact]
    public async Task StatementListsWhatWasUsedByChannelAndDates()
    {
        var (api, _, _) = await TestServer.SignedInAsync();
        var thread = new Telronex.Core.Chat.ChatThread(new Telronex.Core.Chat.ChatService(api), Lang.En);
        await thread.SendAsync("first question");
        await thread.SendAsync("second question");
        var bill = new BillingService(api);
        var month = await bill.StatementAsync("month", 1, "app", null, null);
        Assert.Equal(2, month.Items.Count);
        Assert.Equal(month.TotalN, month.ByChannel["app"]);
        Assert.Empty((await bill.StatementAsync("month", 1, "whatsapp", null, null)).Items);
        var before = DateTime.UtcNow.AddDays(-40);
        Assert.Empty((await bill.StatementAsync("custom", 1, null, before, before.AddDays(5))).Items);
    }

    /// <summary>
    /// McpAddAsync returns null on success and a reason on refusal; the header name and value may
    /// be empty. The names are sorted before comparing, so the server's order doesn't matter.
    /// Deleting the first server leaves exactly one.
    /// </summary>
    [Fact]
    public async Task ComputerStatusTasksAndMcpServers()
    {
        var (api, _, _) = await TestServer.SignedInAsync();
        var comp = new ComputerService(api);
        var st = await comp.StatusAsync();
        Assert.False(st.Running);
        Assert.Null(await comp.McpAddAsync("Docs", "https://mcp.example/docs", "", "", default));
        Assert.Null(await comp.McpAddAsync("Files", "https://mcp.example/files", "X-Key", "k1", default));
        var servers = await comp.McpServersAsync();
        Assert.Equal(["Docs", "Files"], servers.Select(s => s.Name).Order());
        Assert.NotNull(await comp.McpAddAsync("", "", "", "", default));   // no name nor address: refused, with the reason
        await comp.McpDeleteAsync(servers[0].Id);
        Assert.Single(await comp.McpServersAsync());
    }
}
