using System.Net.Http.Json;
using Gtk;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// J64 the kits gallery, reached from the chat page's Kits tab.
[Collection("desk")]
public class KitsTests(DeskProgram desk)
{
    /// <summary>
    /// Every widget under a visible top-level window, so cards in hidden windows are not counted.
    /// </summary>
    static List<Widget> Shown() => Window.ListToplevels().Where(w => w.GetVisible()).SelectMany(DeskApp.All).ToList();

    /// <summary>
    /// Waits for a visible button by tooltip. Hidden copies with the same tooltip are skipped.
    /// </summary>
    static Button Tip(string tip) => DeskApp.WaitFor<Button>(b => b.GetTooltipText() == tip && b.GetVisible());

    static List<Button> OpenKitsTab()
    {
        // The Kits tab is the ory-tab button that holds the nav.kits label.
        var tab = DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-tab") && DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "nav.kits"));
        DeskApp.OnLoop(tab.Activate);
        // Waits for at least one card before collecting them, so the list is never read while the
        // gallery is still empty.
        DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-bk-kit"));
        return DeskApp.OnLoop(() => Shown().OfType<Button>().Where(b => b.HasCssClass("ory-bk-kit")).ToList());
    }

    static string Launched(Button b)
    {
        var before = DeskApp.OnLoop(() => { lock (Gio.AppInfoHelper.Launched) return Gio.AppInfoHelper.Launched.Count; });
        DeskApp.OnLoop(b.Activate);
        // Single throws unless the press opened exactly one new URI.
        return DeskApp.OnLoop(() => { lock (Gio.AppInfoHelper.Launched) return Gio.AppInfoHelper.Launched.Skip(before).Single(); });
    }

    [Fact]
    public async Task J64_BrowseDemoThenApplyAfterConfirmingOncePaidThenTry()
    {
        var (_, email) = await desk.SignedInAsync();
        var cards = OpenKitsTab();
        // At least two cards are needed because the second card is used throughout.
        Assert.True(cards.Count > 1);
        DeskApp.OnLoop(cards[1].Activate);
        var apply = Tip("kits.apply");
        Assert.False(DeskApp.OnLoop(apply.GetSensitive));                // the free plan: refused until paid
        Assert.Contains("kits.plan", DeskProgram.Labels());

        var dash = Launched(Tip("kits.demo_dash"));                      // the demo dashboard and site in the browser
        var site = Launched(Tip("kits.demo_site"));
        Assert.EndsWith("/demo", dash);
        Assert.Contains("/site?lang=en&theme=", site);
        using var http = new HttpClient();
        // The demo site page must contain the card's tooltip, HTML-encoded as it would appear in
        // the page's markup.
        Assert.Contains(System.Net.WebUtility.HtmlEncode(DeskApp.OnLoop(() => cards[1].GetTooltipText())), await http.GetStringAsync(site));
        // The slug is the second-to-last path segment of the dashboard link. For a path /a/b/demo,
        // the Segments are "/", "a/", "b/", "demo", so [^2] is "b/", which trims to "b".
        var slug = new Uri(dash).Segments[^2].TrimEnd('/');

        using var test = new HttpClient { BaseAddress = TestServer.Url };  // the test's own call pays the plan
        (await test.PostAsJsonAsync("__test/plan", new { email, plan = "pro" })).EnsureSuccessStatusCode();
        // The tab and card are opened again so the detail is rebuilt after the plan change. Apply
        // is then awaited until it is enabled.
        DeskApp.OnLoop(OpenKitsTab()[1].Activate);
        apply = DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "kits.apply" && b.GetSensitive());
        var answer = DeskApp.WaitFor<Entry>(e => e.HasCssClass("ory-bk-field"));
        DeskApp.OnLoop(apply.Activate);                                   // the question left empty: asked for
        // Applying with the question empty marks the field with the miss class and asks for no
        // confirmation, as the next assert checks.
        DeskApp.WaitFor<Entry>(e => e.HasCssClass("ory-bk-field") && e.HasCssClass("miss"));
        Assert.DoesNotContain(DeskApp.OnLoop(Adw.Dialog.OpenDialogs).OfType<Adw.AlertDialog>(), d => d.GetBody() == "kits.confirm");
        DeskApp.OnLoop(() => { answer.SetText("Rita Lda"); apply.Activate(); });
        var confirm = WaitDialog();
        DeskApp.OnLoop(() => confirm.Response("yes"));

        var input = DeskApp.WaitFor<Entry>(e => e.HasCssClass("ory-bk-chatinput"));    // then try it in a chat
        DeskApp.OnLoop(() => { input.SetText("What do you offer?"); input.Activate(); });
        var reply = DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-bk-in") && (l.GetLabel() ?? "").Length > 0).GetLabel()!;
        Assert.Contains("What do you offer", reply);
        // Reads the server store directly under its lock: the account's kit document holds the
        // demo's slug, and the profile holds the typed company name.
        lock (Telronex.Server.Store.Lock)
        {
            var acc = Telronex.Server.Store.ByEmail[email];
            Assert.Equal(slug, acc.Docs["kit"]["kit"]!.GetValue<string>());
            Assert.Equal("Rita Lda", acc.Profile["company_name"]!.GetValue<string>());
        }
    }

    // The route /kits/<slug>, as a telronex:// link brings it, opens that kit's detail.
    [Fact]
    public async Task J64_TheKitsRouteOpensThatKit()
    {
        await desk.SignedInAsync();
        var (_, _, token) = await TestServer.SignedInAsync();
        // The kits are listed through the core service with a fresh token, so the links below use
        // real slugs and names.
        var kits = await new Telronex.Core.Kits.KitsService(new Telronex.Core.Brain.BrainHttp(() => token, "linux", "1.2.99"), Telronex.Core.I18n.Lang.En).ListAsync();
        foreach (var kit in new[] { kits[2], kits[^1] })
        {
            DeskApp.OnLoop(() => Gio.Application.GetDefault()!.Open([Gio.FileHelper.NewForUri("telronex://kits/" + kit.Slug)], ""));
            // The kit counts as open only when its name label is mapped and sits two levels under
            // an ory-bk-kitpanel, the detail panel.
            DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-bk-kitname") && l.GetLabel() == kit.Name && l.GetMapped() && l.GetParent()?.GetParent() is { } p && p.HasCssClass("ory-bk-kitpanel"));
        }
        // Goes back to the chat so the next test starts there.
        DeskProgram.Action("go-chat");
    }

    static Adw.AlertDialog WaitDialog()
    {
        // Up to 200 tries, 100 ms apart, about 20 s. The latest open alert whose body is
        // kits.confirm is returned.
        for (var i = 0; i < 200; i++)
        {
            if (DeskApp.OnLoop(Adw.Dialog.OpenDialogs).OfType<Adw.AlertDialog>().LastOrDefault(d => d.GetBody() == "kits.confirm") is { } d) return d;
            Thread.Sleep(100);
        }
        throw new TimeoutException("no confirmation");
    }
}
