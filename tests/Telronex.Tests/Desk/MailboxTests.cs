/*
 * Works the mailbox page for an account with seeded mail, through the widgets only. It searches,
 * reads one message, replies with an attachment, archives that message, rejects a draft with no
 * recipient, adds a folder and stars the inbox. It then checks the server through a MailboxService
 * signed in as the same account, and deletes the folder again. Each dialog answer set here is
 * cleared in a finally block.
 */
using Gtk;
using Telronex.Core.Mailbox;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// J69: the AI's mailbox from the top bar's envelope, over mail seeded from outside: the list, search, reading a
// message, archiving it, an own folder.
[Collection("desk")]
public class MailboxTests(DeskProgram desk)
{
    [Fact]
    public async Task J69_ListSearchReadActAndFolder()
    {
        await Pages.SignedInSeededAsync(desk, "mail-seed@example.com");
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "top.mailbox").Activate);
        var page = Pages.Of("mailbox");
        DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "Rui: Invoice");
        DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "Ana: Meeting");
        var q = DeskApp.WaitFor<SearchEntry>(e => e.GetPlaceholderText() == "mail.q");
        DeskApp.OnLoop(() => q.SetText("nothing like this"));
        // A search that matches nothing shows the ory-mx-empty widget inside this page.
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-mx-empty") && DeskApp.All(page).Contains(w));
        DeskApp.OnLoop(() => q.SetText("invoice"));
        DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "Rui: Invoice");
        // With the filter applied, the other seeded message must be absent from the page's
        // buttons.
        Assert.DoesNotContain(DeskApp.OnLoop(() => DeskApp.All(page).OfType<Button>().Select(b => b.GetTooltipText()).ToList()), t => t == "Ana: Meeting");

        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "Rui: Invoice").Activate);
        DeskProgram.WaitLabel(l => l.Contains("Please send the invoice."));
        Pages.Click(page, "mail.reply");                                 // a reply: the AI drafts it, a file goes with it
        var cmp = DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-mx-cmp"));
        Pages.Click(cmp, "mail.x.write");
        var editor = DeskApp.WaitFor<TextView>(t => t.HasCssClass("ory-mx-ed"));
        // The drafted reply arrives asynchronously, so the same editor is awaited until its text
        // holds the greeting.
        DeskApp.WaitFor<TextView>(t => t == editor && Pages.Text(t).Contains("Hello Rui"));
        var file = Path.Combine(Directory.CreateTempSubdirectory("att").FullName, "quote.txt");
        File.WriteAllText(file, "42 EUR");
        // Any file dialog answers with the quote file, until the finally block clears it.
        FileDialog.Answer = (_, _) => [file];
        try { Pages.ClickTip(cmp, "mail.x.attach"); DeskProgram.WaitLabel(l => l.Contains("quote.txt")); }
        finally { FileDialog.Answer = null; }
        Pages.Click(cmp, "mail.send");
        // The composer leaves the page once sending is done.
        DeskApp.WaitFor<Widget>(_ => !DeskApp.All(page).Contains(cmp));
        Pages.ClickTip(page, "mail.archiveA");

        Pages.Click(page, "mail.manual");                                // a new message with no recipient: told so
        var blank = DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-mx-cmp"));
        Pages.Click(blank, "mail.send");
        DeskProgram.WaitLabel(l => l == "mail.need_to");
        Pages.ClickTip(page, "mail.discard");

        Pages.ClickTip(page, "mail.newf");
        // The prompt's extra child is the Entry for the new folder's name.
        var ask = Pages.Asked();
        DeskApp.OnLoop(() => { ((Entry)ask.GetExtraChild()!).SetText("Suppliers"); ask.Response("ok"); });
        DeskProgram.WaitLabel(l => l == "Suppliers");
        // The search is cleared so that the whole inbox lists again before select-all.
        DeskApp.OnLoop(() => q.SetText(""));
        DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "Ana: Meeting");
        var all = DeskApp.WaitFor<CheckButton>(c => c.GetTooltipText() == "mail.all");
        DeskApp.OnLoop(() => all.SetActive(true));                      // select all, then star them
        Pages.ClickTip(page, "mail.star");
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-mx-star"));

        var mail = new MailboxService(await DeskProgram.ApiAsAsync("mail-seed@example.com", "secret-pass-1"));
        // The replied message was archived, so the inbox holds only the other one. Select-all
        // therefore starred only that one.
        Assert.Equal(["Ana"], (await mail.ListAsync("inbox", 1, "")).Items.Select(m => m.FromName));
        Assert.Equal(["Rui"], (await mail.ListAsync("archive", 1, "")).Items.Select(m => m.FromName));
        Assert.Contains("Suppliers", (await mail.ListAsync("inbox", 1, "")).Folders);
        Assert.Equal(["Ana"], (await mail.ListAsync("starred", 1, "")).Items.Select(m => m.FromName));
        Pages.ClickTip(page, "mail.delf");                               // the own folder deleted again
        var sure = Pages.Asked();
        DeskApp.OnLoop(() => sure.Response("yes"));
        // Polls up to 100 × 100 ms until the deleted folder is gone from the server.
        for (var i = 0; (await mail.ListAsync("inbox", 1, "")).Folders.Count > 0; i++) { Assert.True(i < 100); await Task.Delay(100); }
        var sent = Assert.Single((await mail.ListAsync("sent", 1, "")).Items);
        // The sent reply goes to the original sender, with "Re: " in front of the original
        // subject.
        Assert.Equal(("rui@example.org", "Re: Invoice"), (sent.ToAddr, sent.Subject));
        Assert.Contains("Hello Rui", (await mail.OpenAsync(sent.Id)).Body);
    }
}
