using System.Text.Json.Nodes;
using Telronex.Core.Auth;
using Telronex.Core.I18n;
using Telronex.Core.Kits;
using Telronex.Tests.Support;

namespace Telronex.Tests.Core;

// J43's rules through the core's kit services against the stand-in server: the kit a new account is given, and
// two writers of one collection (the second one's stale write merged, not lost); and the dataview's where and expressions.
public class KitStateTests
{
    [Fact]
    public async Task AnAccountWithoutAKitHasNoDashboardOneWithTheSalonKitHasItsLayout()
    {
        var (api, _, _) = await TestServer.SignedInAsync();
        var kits = new KitService(api);
        Assert.Null(await kits.LoadAsync());                                  // no onboarding yet: no kit, the classic dashboard
        var onboarding = new OnboardingService(api);
        // Null is the expected result of completing the steps; FinishAsync then picks the business
        // type and area that lead to the salon kit's layout.
        Assert.Null(await onboarding.CompleteAsync(await onboarding.StepsAsync(), "Ana", "Ana Lda", true, Lang.En));
        await onboarding.FinishAsync("services", "beauty", Lang.En);
        // Once a kit exists LoadAsync is no longer null; its first two parts are the layout and
        // the kit's word catalogue.
        var (layout, words, _) = (await kits.LoadAsync())!.Value;
        Assert.Equal(["bookings", "clients", "reviews"], layout.Biz.Select(s => s.Id));
        Assert.Equal("Bookings", words.Get(Lang.En, "nav.bookings"));
    }

    [Fact]
    public async Task AStaleWriteMergesTheOtherWritersChange()
    {
        var (api, _, _) = await TestServer.SignedInAsync();
        await new KitService(api).SaveAsync("clients", new JsonArray(new JsonObject { ["id"] = "c1", ["name"] = "Marta" }));
        KitService one = new(api), two = new(api);
        // Both syncs read the collection before either writes, so each starts from the same
        // revision.
        var a = new KitSync(one, await one.GetAsync());
        var b = new KitSync(two, await two.GetAsync());
        a.State.Of("clients").Add(new JsonObject { ["id"] = "c2", ["name"] = "Joana" });
        Assert.Equal(KitSaveResult.Saved, await a.SaveAsync("clients"));
        ((JsonObject)b.State.Of("clients")[0]!)["name"] = "Marta Silva";       // b still holds the rev before a's write
        // b's write is Merged rather than refused, even though a has already moved the revision
        // on.
        Assert.Equal(KitSaveResult.Merged, await b.SaveAsync("clients"));
        // Both writers' changes survive: b's rename of Marta and a's added Joana, in that order.
        Assert.Equal(["Marta Silva", "Joana"], (await new KitService(api).GetAsync()).Of("clients").Select(c => (string)c!["name"]!));
    }

    [Fact]
    public void AWhereMatchesAccentedWordsAndAnExpressionThatCannotRunIsNoValue()
    {
        var row = new JsonObject { ["status"] = "Concluído" };
        // A where value may be one value or an array of allowed values; both forms match the
        // accented status.
        Assert.True(KitCalc.Matches(row, new JsonObject { ["status"] = "Concluído" }));
        Assert.True(KitCalc.Matches(row, new JsonObject { ["status"] = new JsonArray("Pendente", "Concluído") }));
        var ctx = new KitExprContext(new KitState(), DateTime.Now, row);
        Assert.Null(KitExpr.Eval("total(status)", ctx));                         // no such function, though it parses
        Assert.Null(KitExpr.Eval("matches(status, \"[\")", ctx));                // a pattern that is none
    }
}
