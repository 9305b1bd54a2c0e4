/*
 * Checks the input cleaners for the AI profile and the Brain directly, then sends bad input to the
 * server to confirm that it answers with BadRequest or a refusal reason. The kit rules cover the
 * plan gate, the first unanswered question and the demo links, with no server involved.
 */
using Telronex.Core.Api;
using Telronex.Core.Brain;
using Telronex.Core.I18n;
using Telronex.Core.Kits;
using Telronex.Core.Panel;
using Telronex.Tests.Support;

namespace Telronex.Tests.Core;

// The rules the AI profile (J54), the Brain (J55) and the kits (J64) rest on, and their error paths on the server.
public class ProfileBrainKitsRulesTests
{
    /// <summary>
    /// The @ and ! are dropped, letters are lowercased, and dots, underscores and digits are kept,
    /// while spaces and hyphens are removed.
    /// </summary>
    [Theory]
    [InlineData("@Ana.Lopes_1!", "ana.lopes_1")]
    [InlineData("a b-c", "abc")]
    public void AHandleKeepsOnlyWhatItsRuleAllows(string typed, string clean) => Assert.Equal(clean, AiProfileService.CleanHandle(typed));

    /// <summary>
    /// Spaces are removed and the result is cut to twelve characters.
    /// </summary>
    [Theory]
    [InlineData("Lia Maria", "LiaMaria")]
    [InlineData("abcdefghijklmnop", "abcdefghijkl")]
    public void TheAiNameHasNoSpacesAndTwelveCharactersAtMost(string typed, string clean) => Assert.Equal(clean, AiProfileService.CleanName(typed));

    [Fact]
    public async Task TheHandleCheckRefusesShortInvalidAndTakenOnesAndAcceptsTheOwn()
    {
        var (api, _, _) = await TestServer.SignedInAsync();
        // A second account claims a handle first, so the first account sees that handle as taken.
        var (other, _, _) = await TestServer.SignedInAsync();
        var svc = new AiProfileService(api);
        // A random suffix keeps handles unique across runs against the same server.
        var taken = "t" + Guid.NewGuid().ToString("N")[..10];
        Assert.True((await new AiProfileService(other).SaveHandleAsync(taken, Lang.En)).Ok);
        // Two characters is too short and hyphens are invalid, each with its own reason.
        Assert.Equal("too_short", (await svc.CheckHandleAsync("ab", Lang.En)).Reason);
        Assert.Equal("invalid", (await svc.CheckHandleAsync("a-b-c", Lang.En)).Reason);
        Assert.Equal("taken", (await svc.CheckHandleAsync(taken, Lang.En)).Reason);
        Assert.False((await svc.SaveHandleAsync(taken, Lang.En)).Ok);
        var mine = "m" + Guid.NewGuid().ToString("N")[..10];
        Assert.True((await svc.SaveHandleAsync(mine, Lang.En)).Ok);
        // The account's own saved handle still checks as available to it.
        Assert.True((await svc.CheckHandleAsync(mine, Lang.En)).Available);
    }

    /// <summary>
    /// Parts are trimmed; 9 is out of range and x is not a number, so both are dropped.
    /// </summary>
    [Theory]
    [InlineData("1, 5,9,x", "1,5")]
    [InlineData("", "1,2,3,4,5,6,7")]                       // none named: every day
    public void ASlotsDaysAreWeekdaysOneToSeven(string days, string stored) => Assert.Equal(stored, BrainService.DaysText(BrainService.DaysOf(days)));

    /// <summary>
    /// A comma decimal and surrounding spaces are accepted; non-numbers and negatives give null.
    /// </summary>
    [Theory]
    [InlineData("19,90", 19.9)]
    [InlineData(" 7 ", 7.0)]
    [InlineData("abc", null)]
    [InlineData("-3", null)]
    public void APriceIsReadWithACommaOrADot(string typed, double? price) => Assert.Equal(price, BrainService.ParsePrice(typed));

    [Fact]
    public async Task TheBrainRefusesALinkThatIsNoUrlAFormWithoutNameAndAnEmptyTry()
    {
        var (api, _, token) = await TestServer.SignedInAsync();
        // BrainHttp takes the token getter, a platform name and a version string.
        var brain = new BrainService(api, new BrainHttp(() => token, "linux", "1.2.99"));
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, (await Assert.ThrowsAsync<ApiException>(() => brain.AddLinkAsync("not a link"))).Status);
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, (await Assert.ThrowsAsync<ApiException>(() => brain.SaveFormAsync(null, new FormIn(" ", "", [])))).Status);
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, (await Assert.ThrowsAsync<ApiException>(() => brain.TryAsync(" ", []))).Status);
        // After the refused link, the knowledge holds no links.
        Assert.Empty((await brain.KnowledgeAsync()).Links!);
    }

    [Theory]
    [InlineData("free", false)]
    [InlineData("trial", false)]
    [InlineData("pro", true)]
    [InlineData(null, true)]                                 // unknown: left to the server
    public void KitsAreAppliedOnAPaidPlan(string? plan, bool allowed) => Assert.Equal(allowed, KitsService.PlanAllows(plan));

    [Fact]
    public void AKitAsksForEachQuestionAndItsSiteFollowsLanguageAndStyle()
    {
        // A kit with two questions and with demo and site paths.
        var kit = new Kit("shop", "Shop", null, null, [new("company_name", "Business", null), new("real_name", "Name", null)], "kits/shop/demo", "kits/shop/site");
        // A blank answer counts as missing, so real_name is returned.
        Assert.Equal("real_name", KitsService.FirstMissing(kit, new Dictionary<string, string> { ["company_name"] = "Ana Lda", ["real_name"] = " " })?.Key);
        Assert.Null(KitsService.FirstMissing(kit, new Dictionary<string, string> { ["company_name"] = "Ana Lda", ["real_name"] = "Ana" }));
        // The language and the dark theme become query parameters on the site path.
        Assert.EndsWith("kits/shop/site?lang=es&theme=dark", new KitsService(new BrainHttp(() => null, "linux", "1.2.99"), Lang.Es).DemoSite(kit, true).ToString());
        // Without a demo path there is no dashboard link.
        Assert.Null(KitsService.DemoDashboard(kit with { Demo = null }));
    }
}
