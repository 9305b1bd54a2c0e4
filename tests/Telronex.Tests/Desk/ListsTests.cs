/*
 * Opens the collections page for an account seeded with two lists and filters it with the search
 * entry. It then opens one list's detail, fetches its CSV link with a plain client that sends no
 * token, and copies the list to the clipboard.
 */
using Gtk;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// J71: the lists the AI built (seeded: they arrive from outside), from the Go menu: list, detail, CSV, copy.
[Collection("desk")]
public class ListsTests(DeskProgram desk)
{
    [Fact]
    public async Task J71_ListDetailCsvAndCopy()
    {
        await Pages.SignedInSeededAsync(desk, "lists-seed@example.com");
        DeskProgram.Action("go-collections");
        var page = Pages.Of("collections");
        DeskProgram.WaitLabel(l => l == "Suppliers");
        DeskProgram.WaitLabel(l => l == "Leads");
        // A filter that matches no list shows col.none_match. Clearing the filter brings the lists
        // back before one is opened.
        DeskApp.OnLoop(() => DeskApp.All(page).OfType<SearchEntry>().First().SetText("no such list"));
        DeskProgram.WaitLabel(l => l == "col.none_match");
        DeskApp.OnLoop(() => DeskApp.All(page).OfType<SearchEntry>().First().SetText(""));
        Pages.Click(page, "Suppliers");
        DeskProgram.WaitLabel(l => l == "Bolt");
        Assert.Contains("Braga", DeskProgram.Labels());
        Pages.Click(page, "CSV");
        // The CSV link is the last launched URI on the test server whose path contains /csv.
        var csv = DeskApp.OnLoop(() => { lock (Gio.AppInfoHelper.Launched) return Gio.AppInfoHelper.Launched.Last(u => u.StartsWith(TestServer.Url.ToString()) && u.Contains("/csv")); });
        using (var browser = new HttpClient())                               // a browser sends no token: the link opens by itself
            Assert.Contains("\"Bolt\",\"Braga\"", await browser.GetStringAsync(csv));
        Pages.Click(page, "col.copy");
        DeskApp.WaitFor<Button>(b => b.GetLabel() == "col.copied");
        // The clipboard must hold rows from the list, not only the detail's first row.
        var copied = DeskApp.OnLoop(() => page.GetClipboard().Text);
        Assert.Contains("Acme", copied);
        Assert.Contains("Bolt", copied);
    }
}
