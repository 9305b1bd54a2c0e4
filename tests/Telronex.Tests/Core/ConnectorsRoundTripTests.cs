/*
 * Exercises the connectors service end to end against the test server. Each server test signs in a
 * new account, lifts it to a paid plan when it needs one, and drives one connector area through
 * add, read, change and remove calls, checking what the server returns. Two theories test the
 * input parsers directly, with no server. Because every async test builds its own account through
 * SignedInAsync, the tests share no account state and can run in any order.
 */
using System.Net.Http.Json;
using Telronex.Core.Api;
using Telronex.Core.Connectors;
using Telronex.Core.I18n;
using Telronex.Tests.Support;

namespace Telronex.Tests.Core;

// The rules and round trips the connectors jobs (J56-J63) rest on, through ConnectorsService against the server.
public class ConnectorsRoundTripTests
{
    /// <summary>
    /// Signs in a new account. For any plan other than "free", it posts the email and plan to the
    /// server's __test/plan endpoint before wrapping the API client, and EnsureSuccessStatusCode
    /// fails the test right there if that post is refused.
    /// </summary>
    static async Task<(ConnectorsService Svc, string Email)> SignedInAsync(string plan = "free")
    {
        var (api, email, _) = await TestServer.SignedInAsync();
        if (plan != "free")
        {
            // The plan switch goes through its own unauthenticated HttpClient, which the using
            // declaration disposes when the if block ends.
            using var http = new HttpClient();
            (await http.PostAsJsonAsync(new Uri(TestServer.Url, "__test/plan"), new { email, plan })).EnsureSuccessStatusCode();
        }
        return (new ConnectorsService(api), email);
    }

    /// <summary>
    /// Surrounding spaces and a trailing slash are trimmed, and https is added when no scheme is
    /// typed. A bare localhost, an ftp scheme and empty input each give null.
    /// </summary>
    [Theory]                                                           // J59: the site typed to detect
    [InlineData("shop.example.com", "https://shop.example.com")]
    [InlineData(" http://a.example/path/ ", "http://a.example/path")]
    [InlineData("localhost", null)]
    [InlineData("ftp://a.example", null)]
    [InlineData("", null)]
    public void SiteIsNormalised(string typed, string? site) => Assert.Equal(site, ConnectorsService.NormaliseSite(typed));

    /// <summary>
    /// A bare name gains the myshopify.com suffix, and a full admin URL is cut down to its
    /// lowercased host. Text with spaces or punctuation, or a domain outside myshopify.com, gives
    /// null.
    /// </summary>
    [Theory]                                                           // J61: the Shopify shop typed to install
    [InlineData("lisboa", "lisboa.myshopify.com")]
    [InlineData("https://Lisboa.myshopify.com/admin", "lisboa.myshopify.com")]
    [InlineData("not a shop!", null)]
    [InlineData("shop.example.com", null)]
    public void ShopDomainIsRead(string typed, string? shop) => Assert.Equal(shop, ConnectorsService.ShopDomain(typed));

    [Fact]                                                             // J56: several mail accounts
    public async Task MailAccountsAddPrimaryRemove()
    {
        var (svc, _) = await SignedInAsync("pro");
        await svc.AccountAddImapAsync("gmail", "ana@example.com", "abcd efgh ijkl");
        await svc.AccountAddImapAsync("gmail", "rui@example.com", "mnop qrst uvwx");
        var list = (await svc.AccountsAsync("gmail")).Accounts;
        // Order() sorts the emails, so the check does not depend on the order in which the server
        // lists the accounts.
        Assert.Equal(["ana@example.com", "rui@example.com"], list.Select(a => a.Email).Order());
        var rui = list.Single(a => a.Email == "rui@example.com");
        // The account added second starts as non-primary, so making it primary is a change the
        // next read can observe.
        Assert.False(rui.Primary);
        await svc.AccountPrimaryAsync("gmail", rui.Key);
        Assert.True((await svc.AccountsAsync("gmail")).Accounts.Single(a => a.Email == "rui@example.com").Primary);
        await svc.AccountRemoveAsync("gmail", list.Single(a => a.Email == "ana@example.com").Key);
        Assert.Single((await svc.AccountsAsync("gmail")).Accounts);
        // A key the server never issued must fail with ApiException rather than be ignored.
        await Assert.ThrowsAsync<ApiException>(() => svc.AccountRemoveAsync("gmail", "999999"));
    }

    [Fact]                                                             // J56: saved keys, revealed; the try-it chat
    public async Task SavedKeysRevealAndTry()
    {
        var (svc, _) = await SignedInAsync();
        await svc.ConnectAsync("stripe", new Dictionary<string, string> { ["api_key"] = "sk_test_98765" });
        // Saved lists the stored field names, and the stored value itself comes back through
        // RevealAsync.
        Assert.Contains("api_key", (await svc.SavedAsync("stripe")).Saved);
        Assert.Equal("sk_test_98765", await svc.RevealAsync("stripe", "api_key"));
        // A field that was never saved must throw rather than return an empty value.
        await Assert.ThrowsAsync<ApiException>(() => svc.RevealAsync("stripe", "client_secret"));
        // TryAsync can return null, so ?? "" turns that case into a failed Contains instead of a
        // null argument.
        Assert.Contains("opening hours", await svc.TryAsync("What are your opening hours?") ?? "");
    }

    [Fact]                                                             // J57, J58: extra numbers and bots, named
    public async Task ExtraWhatsAppNumbersAndTelegramBots()
    {
        var (svc, _) = await SignedInAsync("pro");
        await svc.WaNumberAddAsync();
        await svc.WaNumberAddAsync();
        // Numbers is nullable in the result type, hence the !; two adds must give two numbers.
        var numbers = (await svc.WaNumbersAsync()).Numbers!;
        Assert.Equal(2, numbers.Count);
        // Removal goes by the instance id, not by list position, and exactly one number must
        // remain.
        await svc.WaNumberRemoveAsync(numbers[0].Instance);
        Assert.Single((await svc.WaNumbersAsync()).Numbers!);
        await svc.TgBotAddAsync("111111111:AAE3xk-q9JdT0o2bG7mZ_WfL1cY8uVn4RpA");
        await svc.TgBotAddAsync("222222222:AAE3xk-q9JdT0o2bG7mZ_WfL1cY8uVn4RpA");
        // A malformed token must be refused by the server with ApiException.
        await Assert.ThrowsAsync<ApiException>(() => svc.TgBotAddAsync("bad"));
        var bots = (await svc.TgBotsAsync()).Bots!;
        // Each username is expected to be "bot" followed by the digits before the colon of its
        // token, so 111111111 gives bot111111111; sorting makes the check independent of list
        // order.
        Assert.Equal(["bot111111111", "bot222222222"], bots.Select(b => b.Username).Order());
        // The label is saved under the telegram connector by bot key and read back as LabelCustom.
        await svc.SaveLabelAsync("telegram", bots[0].Key, "Sales");
        Assert.Equal("Sales", (await svc.TgBotsAsync()).Bots!.Single(b => b.Key == bots[0].Key).LabelCustom);
    }

    [Fact]                                                             // J59: look, visitor data, on/off, install
    public async Task WidgetLookCollectActiveAndInstall()
    {
        var (svc, _) = await SignedInAsync();
        await svc.SaveWidgetStyleAsync(new WidgetStyle("left", "dark", "#112233"));
        // WidgetStyleAsync is called once for each field, so both values are read from the server
        // after the save.
        Assert.Equal(("left", "dark"), ((await svc.WidgetStyleAsync()).Position, (await svc.WidgetStyleAsync()).Theme));
        await svc.SaveCollectAsync(new VisitorCollect(true, true, false));
        Assert.Equal(new VisitorCollect(true, true, false), await svc.CollectAsync());
        // SetWidgetActiveAsync returns whether the change was saved, not the new state: it returns
        // true while switching the widget off, and WidgetActiveAsync then reads false.
        Assert.True(await svc.SetWidgetActiveAsync(false));                    // saved
        Assert.False(await svc.WidgetActiveAsync());
        // An ssh install with an empty host, user, password and paths returns a result with Ok
        // false instead of throwing.
        var missing = await svc.WidgetInstallAsync(new WidgetInstallIn("ssh", "", 22, "", "", "", ""));
        Assert.False(missing.Ok);
        await svc.WidgetInstallAsync(new WidgetInstallIn("ssh", "site.example", 22, "ana", "pw", "/var/www", "https://site.example"));
        // The install is expected to be done by the first progress poll, with the target host
        // named in its detail.
        var progress = await svc.WidgetInstallProgressAsync();
        Assert.True(progress.Done);
        Assert.Contains("site.example", progress.Detail);
    }

    [Fact]                                                             // J60: ring, greeting, own numbers, calls
    public async Task PhoneSettingsAreKept()
    {
        var (svc, _) = await SignedInAsync("pro");
        // PhoneRingAsync echoes back the stored ring time in seconds.
        Assert.Equal(30, (await svc.PhoneRingAsync(30)).Secs);
        await svc.PhoneGreetingAsync("Hello from Ana Lda");
        // Both numbers go in one comma-separated string with a space after the comma, and the
        // status must then list exactly two own phones.
        await svc.PhoneOwnAsync("+351912345678, +351912345679");
        var s = await svc.PhoneStatusAsync(Lang.En);
        Assert.Equal(2, s.OwnPhones!.Count);
        Assert.Equal("Hello from Ana Lda", s.Greeting);
        // Items may be null when there are no calls, so ?? [] lets Assert.Empty cover both the
        // null and the empty case.
        Assert.Empty((await svc.PhoneCallsAsync("30d", 1)).Items ?? []);
        // An unknown call id must throw ApiException.
        await Assert.ThrowsAsync<ApiException>(() => svc.PhoneCallAsync(424242));
    }

    [Fact]                                                             // J63: provider switch with undo, auto-send, disconnect
    public async Task N8nSwitchUndoAutoSendDisconnect()
    {
        var (svc, _) = await SignedInAsync();
        // Text that is not a URL is refused with ApiException.
        await Assert.ThrowsAsync<ApiException>(() => svc.N8nConnectAsync("not a url", "k"));
        // A successful connect returns the URL's host without its scheme.
        Assert.Equal("n8n.ana.example", await svc.N8nConnectAsync("https://n8n.ana.example", "key-1"));
        // Builds a workflow from a template name plus key-value parameters; the second build
        // passes none.
        await svc.N8nBuildAsync("daily-summary", [("email", "ana@example.com")]);
        await svc.N8nBuildAsync("lead-to-crm", []);
        // The same argument, 7, is passed to every overview call here, and both built workflows
        // must be listed.
        var flows = (await svc.N8nOverviewAsync(7)).Workflows!;
        Assert.Equal(2, flows.Count);
        var id = flows[0].Id!;
        // A switch without the undo flag makes CanUndo true, and passing true afterwards undoes
        // that switch.
        await svc.N8nSwitchAsync(id);
        Assert.True((await svc.N8nOverviewAsync(7)).Workflows!.Single(f => f.Id == id).CanUndo);
        await svc.N8nSwitchAsync(id, true);
        await Assert.ThrowsAsync<ApiException>(() => svc.N8nSwitchAsync(id, true));       // nothing left to undo
        // Setting auto-send returns true and the setting then reads back as true.
        Assert.True(await svc.N8nSetAutoSendAsync(true));
        Assert.True(await svc.N8nAutoSendAsync());
        await svc.N8nDisconnectAsync();
        // After disconnecting, the connector's detail reports it as not connected.
        Assert.False((await svc.DetailAsync("n8n")).Connected);
    }
}
