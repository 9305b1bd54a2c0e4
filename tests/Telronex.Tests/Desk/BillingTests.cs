/*
 * Drives the billing flows of the running desktop program through its widgets and checks each
 * result on the server through BillingService or a test-only plan endpoint. Page and In look for
 * the newest visible widget with the ory-pagepanel class, which is where pages opened from the top
 * bar are embedded. In polls every 100 ms for up to 20 seconds, and on timeout it lists the page's
 * labels and button labels so the failure shows what was there instead. Launched takes a copy of
 * the URIs recorded by Gio.AppInfoHelper, so a test can compare the list before and after an
 * action.
 */
using System.Net.Http.Json;
using Gtk;
using Telronex.Core.Billing;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// J66 billing, reached from the top bar, on the one running program (see DeskProgram).
[Collection("desk")]
public class BillingTests(DeskProgram desk)
{
    /// <summary>The newest page the chat shows embedded (a page opened from the top bar or a route).</summary>
    internal static Widget Page() => DeskApp.OnLoop(() => Window.ListToplevels().Where(w => w.GetVisible()).SelectMany(DeskApp.All)
        .LastOrDefault(w => w.HasCssClass("ory-pagepanel"))?.GetFirstChild()) ?? throw new InvalidOperationException("no page shown");

    /// <summary>Waits for a widget inside the newest embedded page.</summary>
    internal static T In<T>(Func<T, bool> match) where T : Widget
    {
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; Thread.Sleep(100))
        {
            // The page is looked up again on every pass, so a page that replaces another between
            // polls is still found. The match runs inside the same OnLoop call as the widget
            // reads.
            var hit = DeskApp.OnLoop(() => Window.ListToplevels().Where(w => w.GetVisible()).SelectMany(DeskApp.All)
                .LastOrDefault(w => w.HasCssClass("ory-pagepanel")) is { } p ? DeskApp.All(p).OfType<T>().FirstOrDefault(w => match(w)) : null);
            if (hit is not null) return hit;
        }
        // In the timeout message, labels are quoted as 'text' and buttons as [text]. Any other
        // widget adds an empty string, which is why extra spaces appear between entries.
        var page = Page();
        throw new TimeoutException("nothing as asked on the page: " + DeskApp.OnLoop(() =>
            string.Join(" ", DeskApp.All(page).Select(w => w is Label l ? "'" + l.GetLabel() + "'" : w is Button b ? "[" + b.GetLabel() + "]" : ""))));
    }

    /// <summary>
    /// Needs an exact label match anywhere below w. It is used to tell the plan tiles apart by
    /// their names.
    /// </summary>
    static bool Has(Widget w, string label) => DeskApp.All(w).OfType<Label>().Any(l => l.GetLabel() == label);

    /// <summary>
    /// The list is copied while holding its lock, so a launch recorded during the copy can't change
    /// it mid-enumeration.
    /// </summary>
    static List<string> Launched() => DeskApp.OnLoop(() => { lock (Gio.AppInfoHelper.Launched) return Gio.AppInfoHelper.Launched.ToList(); });

    [Fact]
    public async Task J66_UpgradeShowsThePlansAndACheckoutThatStaysUnpaid()
    {
        var (api, _) = await desk.SignedInAsync();
        var bill = new BillingService(api);
        await bill.SaveDetailsAsync(new BillingDetails("individual", "", "", "", "", "", "", "PT"));   // the account's country
        DeskApp.OnLoop(DeskApp.Button("top.upgrade").Activate);
        In<Label>(l => l.GetLabel() == "Growth");                       // the plans, from the server
        var page = Page();
        // The tiles are collected once. The first button inside the Growth tile is the one pressed
        // to start that plan's checkout.
        var tiles = DeskApp.OnLoop(() => DeskApp.All(page).Where(w => w.HasCssClass("ory-cmb-tile")).ToList());
        Assert.True(DeskApp.OnLoop(() => new[] { "Starter", "Growth", "Pro" }.All(n => tiles.Any(t => Has(t, n)))));
        DeskApp.OnLoop(() => DeskApp.All(tiles.First(t => Has(t, "Growth"))).OfType<Button>().First().Activate());

        // the checkout: quote and the payment options; a coupon the server refuses shows its message
        In<Label>(l => l.HasCssClass("ory-cmb-order-name") && l.GetLabel() == "Growth");
        In<Button>(b => b.HasCssClass("ory-cmb-paytile") && b.GetTooltipText() == "MB WAY");
        // The coupon field is taken as the first Entry under the apply button's parent, so the
        // field and the button must stay in the same container.
        var apply = In<Button>(b => b.GetTooltipText() == "bill.x_apply");
        DeskApp.OnLoop(() =>
        {
            DeskApp.All(apply.GetParent()!).OfType<Entry>().First().SetText("NOPE1");
            apply.Activate();
        });
        In<Label>(l => l.GetLabel() == "bill.cpe_invalid");

        // the billing details, filled in on the checkout, then the card: the hosted page opens and nothing is paid
        var go = In<Button>(b => b.GetTooltipText() == "bill.x_pay" && b.GetSensitive());
        // The launch count is read before paying, so that Skip(before).Single() later picks out
        // the one URI this checkout opened.
        var before = Launched().Count;
        DeskApp.OnLoop(() =>
        {
            // The billing form is found through the parent Box of its heading label. Zip fills the
            // entries in their widget order and stops at the shorter list, so any further entries
            // stay empty.
            var box = (Box)DeskApp.All(page).OfType<Label>().First(l => l.GetLabel() == "BILL.X_BILL").GetParent()!;
            var fields = DeskApp.All(box).OfType<Entry>().ToList();
            foreach (var (f, v) in fields.Zip(new[] { "Ana Sousa", "123456789", "Rua 1", "1000-001", "Lisboa" })) f.SetText(v);
            go.Activate();
        });
        In<Label>(l => l.GetLabel() == "bill.x_wait_browser");
        var url = Launched().Skip(before).Single();
        Assert.Contains("/billing/checkout/", url);
        Assert.Equal("123456789", (await bill.DetailsAsync()).Profile.TaxId);
        // The order id is the last path segment of the launched URL: for .../billing/checkout/abc,
        // LastIndexOf('/') + 1 starts the slice at abc.
        Assert.Equal("pending", await bill.OrderStatusAsync(url[(url.LastIndexOf('/') + 1)..]));

        // MB WAY: the order is polled and stays unpaid
        DeskApp.OnLoop(() =>
        {
            DeskApp.All(page).OfType<Button>().First(b => b.GetTooltipText() == "MB WAY").Activate();
            DeskApp.All(page).OfType<Entry>().First(e => e.GetPlaceholderText() == "9XX XXX XXX").SetText("912345678");
            go.Activate();
        });
        In<Label>(l => l.GetLabel() == "bill.x_wait");
        Thread.Sleep(3500);                                                           // one poll later: still waiting
        // No bill.x_nook label may appear, and the plan read from the server below must still be
        // free: the order stays unpaid.
        Assert.DoesNotContain(DeskApp.OnLoop(() => DeskApp.All(page).OfType<Label>().Select(l => l.GetLabel()).ToList()), l => l == "bill.x_nook");
        Assert.Equal("free", (await bill.StatusAsync()).Plan);
    }

    [Fact]
    public async Task J66_CreditsGetMoreAndTeamOpenTheirPages()
    {
        // The billing and account pages are each opened once from the top bar before the plan
        // changes on the server.
        var (_, email) = await desk.SignedInAsync();
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "top.billing").Activate);
        In<Label>(l => l.GetLabel() == "bill.bt_bill_title");
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "top.account").Activate);
        In<Label>(l => l.HasCssClass("ory-acct-email") && l.GetLabel() == email);
        using (var http = new HttpClient())
            (await http.PostAsJsonAsync(new Uri(TestServer.Url, "__test/plan"), new { email, plan = "teams_5" })).EnsureSuccessStatusCode();
        // Each call opens the main menu again and waits for its popover, recognised by its
        // top.addAccount label.
        Popover Menu()
        {
            DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "cm.menu").Activate);
            return DeskApp.WaitFor<Popover>(p => p.GetVisible() && DeskApp.All(p).OfType<Label>().Any(l => l.GetLabel() == "top.addAccount"));
        }
        DeskApp.OnLoop(DeskApp.All(Menu()).OfType<Button>().First(b => b.GetLabel() == "top.getmore").Activate);
        In<Label>(l => l.GetLabel() == "bill.bt_bill_title");
        for (var i = 0; i < 50; i++)                                                  // the menu reads the plan again when it opens
        {
            var pop = Menu();
            // The team row appears only after a reopened menu has read the new plan. Up to 50
            // tries are made, 100 ms apart, and the popover is closed between tries.
            var team = DeskApp.OnLoop(() => DeskApp.All(pop).OfType<Button>().FirstOrDefault(b => b.HasCssClass("ory-menu-row") && Has(b, "top.team")));
            if (team is not null) { DeskApp.OnLoop(team.Activate); break; }
            DeskApp.OnLoop(pop.Popdown);
            Thread.Sleep(100);
        }
        // The team entry leads to the account page, which shows the signed-in email.
        In<Label>(l => l.HasCssClass("ory-acct-email") && l.GetLabel() == email);
    }
}
