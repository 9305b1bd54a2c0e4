/*
 * Exercises ticket, mailbox, newsletter and connector rules, first as static checks on validation,
 * parsing and formatting, then through a signed-in TestServer. Those server cases follow one
 * order: sign in, act through a service, then read the state back through the same service to see
 * that the change held.
 */
using System.Net.Http.Json;
using Telronex.Core.Api;
using Telronex.Core.Connectors;
using Telronex.Core.Help;
using Telronex.Core.Mailbox;
using Telronex.Core.Newsletters;
using Telronex.Tests.Support;

namespace Telronex.Tests.Core;

// The rules J68-J72 rest on: a ticket's form, completing a recipient, a reply's or forward's prefill, a mail's
// list items, a newsletter's file name; and TELRONEX Code switched on only on a paid plan, as its connector says.
public class InboxRulesTests
{
    /// <summary>
    /// A blank subject fails, and so does a three-character body even when the subject is fine.
    /// </summary>
    [Theory]
    [InlineData("Printer", "It jams.", true)]
    [InlineData("  ", "It jams.", false)]
    [InlineData("Printer", "jam", false)]
    public void TicketFormNeedsASubjectAndABody(string subject, string body, bool ok)
        => Assert.Equal(ok, TicketsService.Valid(subject, body));

    /// <summary>
    /// Only the fragment after the last comma is replaced, by the name with the address in angle
    /// brackets and a trailing comma and space for the next one; a name starting with @ goes in
    /// alone, without an address.
    /// </summary>
    [Theory]
    [InlineData("ana@x.org, ru", "Rui", "rui@y.org", "ana@x.org, Rui <rui@y.org>, ")]
    [InlineData("@ru", "@rui", "rui@y.org", "@rui, ")]
    public void ARecipientCompletesTheLastOneTyped(string typed, string name, string email, string field)
        => Assert.Equal(field, MailboxService.Pick(typed, new MailSuggestion(name, email, "")));

    /// <summary>
    /// A subject that already starts with RE: is kept as it is rather than prefixed twice.
    /// </summary>
    [Theory]
    [InlineData("reply", "Invoice", "rui@example.org", "Re: Invoice")]
    [InlineData("reply", "RE: Invoice", "rui@example.org", "RE: Invoice")]
    [InlineData("forward", "Invoice", "", "Fwd: Invoice")]
    public void ReplyAndForwardArePrefilled(string mode, string subject, string to, string newSubject)
    {
        // The third argument is the sender, which a reply is expected to take as its recipient; a
        // forward leaves the recipient empty.
        var m = new MailItem(1, "in", "rui@example.org", "Rui", "ai@x.org", "", "", subject, "inbox", false, false, "2026-01-10T08:00:00Z");
        Assert.Equal((to, newSubject), MailboxService.Prefill(m, mode));
    }

    /// <summary>
    /// Each block prints as kind, bullet and text, so an empty bullet shows as two spaces in the
    /// expected string.
    /// </summary>
    [Theory]
    [InlineData("<ul><li><p>One</p></li></ul><p>After</p>", "li • One|p  After")]   // an item's paragraph keeps its bullet
    [InlineData("<ul><li></li></ul><p>After</p>", "p  After")]                      // an empty item's goes nowhere
    public void AMailsListItemKeepsItsBullet(string html, string blocks)
        => Assert.Equal(blocks, string.Join("|", MailHtml.Parse(html).Select(b => $"{b.Kind} {b.Bullet} {b.Text}")));

    /// <summary>
    /// A 20 by 20 image inside a paragraph does not split it: the text on both sides joins into one
    /// block and the image follows as its own block with no text.
    /// </summary>
    [Fact]
    public void ASmallLogoFollowsTheTextOfItsLine()
        => Assert.Equal("p Acme more|img ", string.Join("|", MailHtml.Parse(
            "<p>Acme <img src=\"https://x.example/logo.png\" width=\"20\" height=\"20\"> more</p>").Select(b => $"{b.Kind} {b.Text}")));

    /// <summary>
    /// The expected name is lowercased, without accents or punctuation, with hyphens for spaces;
    /// with no newsletter a fixed default name is used.
    /// </summary>
    [Theory]
    [InlineData("Promoção de Verão!", "promocao-de-verao.html")]
    [InlineData(null, "newsletter.html")]
    public void NewsletterIsSavedUnderItsTitle(string? title, string file)
        => Assert.Equal(file, NewsletterService.FileName(title is null ? null : new Newsletter(null, title, null, null, null, null)));

    [Fact]
    public async Task CodeIsSwitchedOnOnlyOnAPaidPlan()
    {
        // A new account has no paid plan, so the first activation must fail with 402 and leave the
        // connector disconnected.
        var (api, email, _) = await TestServer.SignedInAsync();
        var conn = new ConnectorsService(api);
        var refused = await Assert.ThrowsAsync<ApiException>(() => conn.ActivateCodeAsync());
        Assert.Equal(System.Net.HttpStatusCode.PaymentRequired, refused.Status);
        Assert.False((await conn.DetailAsync("telronex_code")).Connected);
        // The server's plan endpoint upgrades this account; only then may activation succeed, and
        // the code service must then report itself activated.
        using (var http = new HttpClient { BaseAddress = TestServer.Url })
            (await http.PostAsJsonAsync("__test/plan", new { email, plan = "pro" })).EnsureSuccessStatusCode();
        await conn.ActivateCodeAsync();
        Assert.True((await conn.DetailAsync("telronex_code")).Connected);
        Assert.True((await new Telronex.Core.Code.CodeService(api, Telronex.Core.I18n.Lang.En).StatusAsync()).Activated);
        // Deactivating must leave the connector disconnected again.
        await conn.DeactivateCodeAsync();
        Assert.False((await conn.DetailAsync("telronex_code")).Connected);
    }

    [Fact]
    public async Task DeletingAnOwnFolderReturnsItsMailToTheInbox()
    {
        var (api, _, _) = await TestServer.SignedInAsync();
        var mail = new MailboxService(api);
        Assert.True(await mail.SendAsync(new MailSend("rui@example.org", "", "", "Quote", "Hello", "", false, [], null, null)));
        var sent = Assert.Single((await mail.ListAsync("sent", 1, "")).Items);
        await mail.AddFolderAsync("Suppliers");
        // Own folders are addressed with the f: prefix; the sent mail is moved there so the test
        // can see where it lands once the folder is gone.
        await mail.ActAsync([sent.Id], "move", "f:Suppliers");
        Assert.Single((await mail.ListAsync("f:Suppliers", 1, "")).Items);
        await mail.DeleteFolderAsync("Suppliers");
        // The mail was sent, yet after the folder is deleted it is expected in the inbox, not back
        // in sent.
        Assert.Equal([sent.Id], (await mail.ListAsync("inbox", 1, "")).Items.Select(m => m.Id));
    }
}
