using Gtk;
using Telronex.Core.Newsletters;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// J68: newsletters, reached by link (telronex://newsletters): written from a brief, previewed, changed by
// instruction, a test sent, saved as .html, deleted.
[Collection("desk")]
public class NewslettersTests(DeskProgram desk)
{
    static void Toasted(string title)
    {
        // Searches every top-level window for a toast overlay holding a toast with this title.
        // Tries 200 times, 100 ms apart.
        for (var i = 0; i < 200; i++, Thread.Sleep(100))
            if (DeskApp.OnLoop(() => Window.ListToplevels().SelectMany(DeskApp.All)
                .OfType<Adw.ToastOverlay>().Any(o => o.Toasts.Any(t => t.GetTitle() == title)))) return;
        throw new TimeoutException("no toast " + title);
    }

    [Fact]
    public async Task J68_WritePreviewChangeTestSaveDelete()
    {
        var (_, email) = await desk.SignedInAsync();
        var svc = new NewsletterService(await DeskProgram.ApiAsAsync(email, "secret-pass-1"), null, Telronex.Core.I18n.Lang.En);
        DeskProgram.Action("go-dashboard");                              // a link met on a panel page (on the chat, it is the chat's section card)
        DeskApp.OnLoop(() => Gio.Application.GetDefault()!.Open([Gio.FileHelper.NewForUri("telronex://newsletters")], ""));
        var page = Pages.Of("newsletters");
        // Sets the brief, which is the first TextView on the page.
        void Brief(string text) => DeskApp.OnLoop(() => DeskApp.All(page).OfType<TextView>().First().GetBuffer().SetText(text, -1));
        Brief("ab");                                                      // too short: not sent
        Pages.Click(page, "news.create");
        Brief("Spring sale on garden chairs");
        Pages.Click(page, "news.create");
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-mail") && DeskApp.All(page).Contains(w));
        // Single also proves that the too-short brief created nothing.
        var made = Assert.Single(await svc.ListAsync());
        Assert.Contains("garden chairs", (await svc.GetAsync(made.Id)).Html);

        DeskApp.OnLoop(() => DeskApp.All(page).OfType<Entry>().First(e => e.GetPlaceholderText() == "news.instr").SetText("Add the code SPRING10"));
        Pages.Click(page, "news.apply");
        Toasted("news.updated");
        Assert.Contains("SPRING10", (await svc.GetAsync(made.Id)).Html);

        Pages.Click(page, "news.test");
        Toasted("news.test_ok");

        var path = Path.Combine(Directory.CreateTempSubdirectory("nl").FullName, "spring.html");
        // Only a save dialog gets the path. Any other dialog is answered as cancelled.
        FileDialog.Answer = (_, kind) => kind == FileDialog.Kind.Save ? [path] : null;
        try
        {
            Pages.Click(page, "news.dl");
            Toasted("news.saved");
        }
        finally { FileDialog.Answer = null; }
        Assert.Contains("SPRING10", File.ReadAllText(path));

        Pages.Click(page, "news.del");
        var ask = Pages.Asked();
        DeskApp.OnLoop(() => ask.Response("yes"));
        DeskProgram.WaitLabel(l => l == "news.empty");
        // After the deletion the server lists no newsletters for this account.
        Assert.Empty(await svc.ListAsync());
    }
}
