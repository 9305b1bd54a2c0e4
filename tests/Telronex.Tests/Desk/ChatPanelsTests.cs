using Gtk;
using Telronex.Core.Chat;
using Telronex.Core.I18n;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// The panels and app actions a chat reply carries (J37), on the one running program (see DeskProgram).
[Collection("desk")]
public class ChatPanelsTests(DeskProgram desk)
{
    /// <summary>
    /// Only visible toplevels are walked, so widgets left in hidden windows never match.
    /// </summary>
    static List<Widget> Shown() => Window.ListToplevels().Where(w => w.GetVisible()).SelectMany(DeskApp.All).ToList();

    /// <summary>Types into the composer, presses send and waits for the stand-in AI's reply naming what it opens.</summary>
    static void Ask(string text, string? opens)
    {
        // The send button reads "cm.send" only when no reply is in flight, so text is never typed
        // while it acts as stop.
        DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-send") && b.GetTooltipText() == "cm.send");
        DeskApp.OnLoop(() =>
        {
            Shown().OfType<TextView>().First(t => t.HasCssClass("ory-input")).GetBuffer().SetText(text, -1);
            Shown().OfType<Button>().First(b => b.HasCssClass("ory-send")).Activate();
        });
        // With null, the reply isn't awaited. Otherwise the reply must quote the question and end
        // with "Opening {opens}.".
        if (opens is not null) DeskProgram.WaitLabel(l => l.Contains(text) && l.EndsWith($"Opening {opens}."));
    }

    static bool Dark() => DeskApp.OnLoop(() => Adw.StyleManager.GetDefault().Dark);

    [Fact]
    public async Task J37_AReplyOpensTheVoicePickerAndSwitchesDarkMode()
    {
        var (_, email) = await desk.SignedInAsync();
        Ask("Show the voices", "voices");
        DeskApp.WaitFor<Box>(b => b.HasCssClass("ory-vi"));
        var rows = DeskApp.OnLoop(() => Shown().OfType<Box>().Where(b => b.HasCssClass("ory-vi")).ToList());
        Assert.True(rows.Count > 1);
        var second = rows[1];
        var name = DeskApp.OnLoop(() => DeskApp.All(second).OfType<Label>().First(l => l.HasCssClass("ory-vn-b")).GetLabel());
        DeskApp.OnLoop(() => DeskApp.All(second).OfType<Button>().First(b => b.GetLabel() == "cp.vo.pick").Activate());
        var panels = new ChatPanels(await DeskProgram.ApiAsAsync(email, "secret-pass-1"));
        // The part before the first '-' is parsed as a language. A name with no '-' throws here.
        var lang = Strings.Parse(name![..name.IndexOf('-')]);            // the voices offered in the program's language
        // The pick is saved asynchronously: poll up to 100 times, 100 ms apart (about 10 s).
        for (var i = 0; i < 100 && (await panels.VoicesAsync(lang)).Voices!.SingleOrDefault(v => v.Current)?.Name != name; i++) await Task.Delay(100);
        Assert.Equal(name, (await panels.VoicesAsync(lang)).Voices!.Single(v => v.Current).Name);   // kept on the server
        DeskApp.WaitFor<Button>(b => b.GetLabel() == "cp.vo.mine" && DeskApp.All(second).Contains(b));

        Ask("Dark mode on", "dark_on");
        Assert.True(Dark());
        Ask("Turn on dark mode again", "dark_on");                        // already dark: it stays dark
        Assert.True(Dark());
        Ask("Dark mode off", "dark_off");
        Assert.False(Dark());
        Ask("Open the gallery screen", null);                           // open=gallery: the library, in a new chat
        DeskApp.WaitFor<Box>(b => b.HasCssClass("ory-lib"));
    }
}
