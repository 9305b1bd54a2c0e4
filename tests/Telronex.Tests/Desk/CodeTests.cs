using System.Net.Http.Json;
using Gtk;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// J72: TELRONEX Code switched on from Connectors (a paid plan: the free one is refused), then opened from the chat
// sidebar's entry and asked something in server mode; its chat is kept in the history.
[Collection("desk")]
public class CodeTests(DeskProgram desk)
{
    [Fact]
    public async Task J72_ActivateFromConnectorsThenAskInServerMode()
    {
        var (_, email) = await desk.SignedInAsync();
        void Card()
        {
            DeskProgram.Action("go-integrations");
            DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-cmb-card") && b.GetTooltipText() == "TELRONEX Code").Activate);
        }
        Card();                                                          // the free plan: shown, but it can't be switched on
        var activate = DeskApp.WaitFor<Button>(b => DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "conn.oc_activate"));
        Assert.False(DeskApp.OnLoop(() => Pages.Usable(activate)));
        using (var http = new HttpClient { BaseAddress = TestServer.Url })
            (await http.PostAsJsonAsync("__test/plan", new { email, plan = "pro" })).EnsureSuccessStatusCode();
        DeskProgram.Action("reload");
        Card();
        var page = Pages.Of("integrations");
        Pages.Click(page, "conn.oc_activate");
        Pages.Click(page, "conn.oc_go_chat");

        DeskProgram.Action("reload");                                    // the chat page reads the code's status as it is built
        var entry = DeskApp.WaitFor<Button>(b => DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "TELRONEX Code" && l.HasCssClass("ory-side-text")));
        DeskApp.OnLoop(entry.Activate);
        var input = DeskApp.WaitFor<TextView>(t => t.HasCssClass("ory-code-input") && t.GetSensitive());
        DeskApp.OnLoop(() =>
        {
            input.GetBuffer().SetText("Make a landing page", -1);
            Widget w = input;
            while (!DeskApp.All(w).OfType<Button>().Any(b => b.HasCssClass("ory-send"))) w = w.GetParent()!;
            DeskApp.All(w).OfType<Button>().First(b => b.HasCssClass("ory-send")).Activate();
        });
        DeskProgram.WaitLabel(l => l.Contains("Make a landing page") && l.Contains("Stand-in coder"));

        var code = new Telronex.Core.Code.CodeService(await DeskProgram.ApiAsAsync(email, "secret-pass-1"), Telronex.Core.I18n.Lang.En);
        Assert.Contains(await code.ChatsAsync(), c => c.Title!.Contains("landing page"));
    }
}
