/*
 * Exercises one signed-in round trip per core area (chat, CRM leads, support tickets, billing and
 * mailbox folders). Each test builds the area's service on the API handle from
 * TestServer.SignedInAsync and checks what the server sends back. The exact counts asserted (one
 * conversation, two leads, one ticket) hold only while the signed-in account starts with none of
 * these. The leads test alone also uses the token from the sign-in tuple, handing it to CrmA
 * through a closure that is read on each call.
 */
using System.Text.Json.Nodes;
using Telronex.Core.Billing;
using Telronex.Core.Chat;
using Telronex.Core.Crm;
using Telronex.Core.Help;
using Telronex.Core.I18n;
using Telronex.Core.Mailbox;
using Telronex.Tests.Support;

namespace Telronex.Tests.Core;

// One round trip per area through the core's own services against the stand-in server.
public class ServerRoundTripTests
{
    [Fact]
    public async Task ChatTurnStreamsThenIsKept()
    {
        var (api, _, _) = await TestServer.SignedInAsync();
        var chat = new ChatService(api);
        var thread = new ChatThread(chat, Lang.En);
        var shown = new List<string>();
        // SendAsync hands each streamed piece to live, so shown fills while the reply arrives. One
        // turn must leave two lines in the thread, and a change in how a turn is recorded breaks
        // the count below.
        var reply = await thread.SendAsync("what are my open tasks", live: shown.Add);
        Assert.Contains("open tasks", reply.Reply);
        Assert.NotEmpty(shown);                                 // the words arrived while the reply streamed
        Assert.Equal(2, thread.Lines.Count);

        // The turn is kept on the server under the thread's Id, so the list holds exactly that
        // conversation, and deleting it by Id empties the list again.
        var list = await chat.ConversationsAsync();
        var kept = Assert.Single(list);
        Assert.Equal(thread.Id, kept.Id);
        await chat.DeleteConversationAsync(kept.Id);
        Assert.Empty(await chat.ConversationsAsync());
    }

    [Fact]
    public async Task LeadsAreCreatedListedUpdatedDeleted()
    {
        var (api, _, token) = await TestServer.SignedInAsync();
        var crm = new CrmA(api, () => token);
        var ana = await crm.CreateLeadAsync(new JsonObject { ["name"] = "Ana", ["stage"] = "new" });
        await crm.CreateLeadAsync(new JsonObject { ["name"] = "Rui", ["stage"] = "won" });
        // In LeadsAsync the second argument filters by stage: null matches both leads, while "new"
        // matches only the first one created. The last argument is the page, 1 here. The other
        // arguments are passed as shown.
        var all = await crm.LeadsAsync(false, null, null, "all", null, 1);
        Assert.Equal(2, all.Total);
        Assert.Equal(["Ana"], (await crm.LeadsAsync(false, "new", null, "all", null, 1)).Items.Select(l => l.Name));

        // The update answers with the lead as stored, so its stage already reads won. The delete
        // reports true, and a list without a filter then holds only the second lead.
        var moved = await crm.UpdateLeadAsync(ana.Id, new JsonObject { ["stage"] = "won" });
        Assert.Equal("won", moved.Stage);
        Assert.True(await crm.DeleteLeadAsync(ana.Id));
        Assert.Equal(["Rui"], (await crm.LeadsAsync(false, null, null, "all", null, 1)).Items.Select(l => l.Name));
    }

    [Fact]
    public async Task TicketsAreOpenedReadAndAnswered()
    {
        var (api, _, _) = await TestServer.SignedInAsync();
        var tickets = new TicketsService(api);
        // The last argument is not kept as given: the listed ticket comes back with priority
        // normal, as the tuple check asserts.
        await tickets.CreateAsync("Invoice", "Where is my invoice?", "billing", "whatever");
        var t = Assert.Single(await tickets.ListAsync());
        Assert.Equal(("Invoice", "billing", "normal"), (t.Subject, t.Category, t.Priority));
        await tickets.ReplyAsync(t.Id, "Any news?");
        // Reading the ticket back shows the one reply just sent; the null-forgiving operators rely
        // on a known id returning a ticket with replies.
        var read = await tickets.GetAsync(t.Id);
        Assert.Equal("Any news?", Assert.Single(read!.Replies!).Body);
        // An unknown id yields null rather than throwing.
        Assert.Null(await tickets.GetAsync("no-such-ticket"));
    }

    [Fact]
    public async Task BillingAnswersTheFreePlan()
    {
        var (api, email, _) = await TestServer.SignedInAsync();
        var billing = new BillingService(api);
        // A new account's status reports its own e-mail and the free plan, and its usage carries a
        // positive limit.
        var status = await billing.StatusAsync();
        Assert.Equal(email, status.Email);
        Assert.Equal("free", status.Plan);
        var usage = await billing.UsageAsync();
        Assert.True(usage.Limit > 0);
    }

    [Fact]
    public async Task MailFoldersAreAddedAndDeleted()
    {
        var (api, _, _) = await TestServer.SignedInAsync();
        var mail = new MailboxService(api);
        // A folder name added to the account must appear among the Folders of an inbox listing
        // (page 1, empty query), and must be gone from the same listing after the delete.
        await mail.AddFolderAsync("Suppliers");
        Assert.Contains("Suppliers", (await mail.ListAsync("inbox", 1, "")).Folders);
        await mail.DeleteFolderAsync("Suppliers");
        Assert.DoesNotContain("Suppliers", (await mail.ListAsync("inbox", 1, "")).Folders);
    }
}
