/*
 * Runs round trips through several core services against the test server, each on newly signed-in
 * accounts: Telegram connect and disconnect, account name and handle, newsletters, scheduled
 * meetings, and direct messages between two accounts. Further classes cover Brain knowledge, links
 * and products, and applying a kit, which the server refuses with PaymentRequired until the test
 * posts a paid plan for the account.
 */
using System.Net.Http.Json;
using Telronex.Core.Account;
using Telronex.Core.Connectors;
using Telronex.Core.Dm;
using Telronex.Core.I18n;
using Telronex.Core.Meetings;
using Telronex.Core.Newsletters;
using Telronex.Tests.Support;

namespace Telronex.Tests.Core;

// More areas, one round trip each, through the core's services against the stand-in server.
public class ServerRoundTrip2Tests
{
    [Fact]
    public async Task TelegramConnectsAndDisconnects()
    {
        var (api, _, _) = await TestServer.SignedInAsync();
        var svc = new ConnectorsService(api);
        // A new account starts disconnected; a malformed token throws and a well-formed one
        // connects.
        Assert.False((await svc.TelegramAsync()).Connected);
        await Assert.ThrowsAsync<Telronex.Core.Api.ApiException>(() => svc.TelegramConnectAsync("not-a-token"));
        await svc.TelegramConnectAsync("123456789:AAE3xk-q9JdT0o2bG7mZ_WfL1cY8uVn4RpA");
        Assert.True((await svc.TelegramAsync()).Connected);
        await svc.TelegramDisconnectAsync();
        Assert.False((await svc.TelegramAsync()).Connected);
        // The English catalogue must list at least one connector.
        Assert.NotEmpty((await svc.CatalogAsync(Lang.En)).Connectors!);
    }

    [Fact]
    public async Task AccountNameAndHandleAreSaved()
    {
        var (api, _, token) = await TestServer.SignedInAsync();
        // AccountService takes the token getter, and its third argument is null here.
        var acc = new AccountService(api, () => token, null);
        await acc.SaveNameAsync("Ana Lima");
        Assert.Equal("Ana Lima", (await acc.MeAsync()).Profile!.RealName);
        // A GUID suffix keeps the handle unique across runs.
        var handle = "ana" + Guid.NewGuid().ToString("N")[..8];
        Assert.True((await acc.SaveHandleAsync(handle, Lang.En)).Ok);
        // HandlesAsync reports the saved handle as Owner.
        Assert.Equal(handle, (await acc.HandlesAsync()).Owner);
    }

    [Fact]
    public async Task NewslettersAreWrittenChangedDeleted()
    {
        var (api, _, _) = await TestServer.SignedInAsync();
        var nl = new NewsletterService(api, null, Lang.En);
        // The generated HTML is expected to contain the prompt text.
        var first = await nl.CreateAsync("spring sale on shoes");
        Assert.Contains("spring sale on shoes", first.Html);
        // ChangeAsync keeps the same id, so the list then holds only that one newsletter.
        var changed = await nl.ChangeAsync(first.Id, "add a line about free shipping");
        Assert.Contains("free shipping", changed.Html);
        Assert.Equal([first.Id], (await nl.ListAsync()).Select(n => n.Id));
        await nl.DeleteAsync(first.Id);
        Assert.Empty(await nl.ListAsync());
    }

    [Fact]
    public async Task ScheduledMeetingsAreCreatedListedDeleted()
    {
        var (api, _, _) = await TestServer.SignedInAsync();
        var meet = new MeetingsService(api);
        // The start is a day ahead, so it counts as upcoming from now.
        var start = DateTime.Now.AddDays(1);
        // The second part of the returned tuple is the created meeting, whose id is used later for
        // the delete.
        var (_, created) = await meet.CreateAsync("Kick-off", start, 30, null, "agenda", true, 2, "meet", "https://meet.example/abc");
        var up = Assert.Single(await meet.UpcomingAsync(DateTime.Now));
        Assert.Equal("Kick-off", up.Title);
        // Id is nullable; the ! relies on the create having returned one.
        await meet.DeleteScheduledAsync(created.Id!.Value);
        Assert.Empty(await meet.UpcomingAsync(DateTime.Now));
    }

    [Fact]
    public async Task DirectMessagesReachTheOtherAccount()
    {
        var (ana, _, anaToken) = await TestServer.SignedInAsync();
        var (rui, _, ruiToken) = await TestServer.SignedInAsync();
        var ruiHandle = "rui" + Guid.NewGuid().ToString("N")[..8];
        // The second account needs a handle so the first can address it with @.
        Assert.True((await new AccountService(rui, () => ruiToken, null).SaveHandleAsync(ruiHandle, Lang.En)).Ok);

        // started.Error is the message shown if Ok is false.
        var started = await new DmService(ana).StartAsync("@" + ruiHandle, "Hello Rui");
        Assert.True(started.Ok, started.Error);
        var inbox = await new DmService(rui).ThreadsAsync();
        // The receiver sees exactly one thread, marked as incoming.
        var thread = Assert.Single(inbox.Threads);
        Assert.True(thread.Incoming);
        var page = await new DmService(rui).MessagesAsync(thread.Id);
        Assert.Equal("Hello Rui", Assert.Single(page.Messages).Text);
        // A handle nobody holds gives Ok false rather than throwing.
        Assert.False((await new DmService(ana).StartAsync("@nobody-here-" + Guid.NewGuid().ToString("N")[..6], "hi")).Ok);
    }
}

// The Brain (knowledge text, links, products) through the core's BrainService as the program builds it.
public class BrainRoundTripTests
{
    [Fact]
    public async Task KnowledgeLinksAndProductsAreKept()
    {
        var (api, _, token) = await TestServer.SignedInAsync();
        // The Brain types are written in full because their namespace is not imported in this
        // file.
        var brain = new Telronex.Core.Brain.BrainService(api, new Telronex.Core.Brain.BrainHttp(() => token, "linux", "1.2.99"));
        await brain.SaveTextAsync("We open at nine.");
        Assert.Equal("We open at nine.", (await brain.KnowledgeAsync()).Text);

        await brain.AddLinkAsync("https://shop.example/prices");
        // AddLinkAsync returns the full list after the add, so the second call sees both links.
        var links = await brain.AddLinkAsync("https://shop.example/about");
        Assert.Equal(2, links.Count);
        // RemoveLinkAsync returns the links that remain.
        Assert.Equal(["https://shop.example/about"], (await brain.RemoveLinkAsync("https://shop.example/prices")).Select(l => l.Url));

        // A null id creates a product; passing shoes.Id later updates it, so the count stays at
        // two and the price becomes 45.
        var shoes = await brain.SaveProductAsync(null, new Telronex.Core.Brain.ProductIn("Shoes", "Red", 40, "EUR", null, null, true));
        await brain.SaveProductAsync(null, new Telronex.Core.Brain.ProductIn("Hat", null, 10, "EUR", null, null, false));
        await brain.SaveProductAsync(shoes.Id, new Telronex.Core.Brain.ProductIn("Shoes", "Blue", 45, "EUR", null, null, true));
        var all = await brain.ProductsAsync();
        Assert.Equal(2, all.Count);
        Assert.Equal(45, all.Single(p => p.Id == shoes.Id).Price);
        // Deleting by id leaves only the other product.
        await brain.DeleteProductAsync(shoes.Id);
        Assert.Equal(["Hat"], (await brain.ProductsAsync()).Select(p => p.Name));
    }
}

// Kits: listed from the server; applying one stays refused on the free plan until the plan is paid.
public class KitsRoundTripTests
{
    [Fact]
    public async Task KitApplyIsRefusedOnTheFreePlan()
    {
        var (_, email, token) = await TestServer.SignedInAsync();
        // Kits go through BrainHttp with the token, not through the API client.
        var kits = new Telronex.Core.Kits.KitsService(new Telronex.Core.Brain.BrainHttp(() => token, "linux", "1.2.99"), Lang.En);
        var list = await kits.ListAsync();
        Assert.True(list.Count > 1);
        var kit = list[0];
        // Every question gets the same answer so none is missing; a null Questions list gives no
        // answers at all.
        var answers = (kit.Questions ?? []).ToDictionary(q => q.Key, _ => "Ana Lda");
        Assert.Null(Telronex.Core.Kits.KitsService.FirstMissing(kit, answers));
        Assert.False(Telronex.Core.Kits.KitsService.PlanAllows("free"));
        // On the free plan the server refuses the apply with 402 PaymentRequired.
        var refused = await Assert.ThrowsAsync<Telronex.Core.Api.ApiException>(() => kits.ApplyAsync(kit, answers));
        Assert.Equal(System.Net.HttpStatusCode.PaymentRequired, refused.Status);

        using var http = new HttpClient { BaseAddress = TestServer.Url };      // the test's own call: the plan is paid
        (await http.PostAsJsonAsync("__test/plan", new { email, plan = "pro" })).EnsureSuccessStatusCode();
        // After the plan is paid, the same apply must succeed without throwing.
        await kits.ApplyAsync(kit, answers);
    }
}
