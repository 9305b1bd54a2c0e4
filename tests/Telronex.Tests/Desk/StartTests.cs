using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Auth;
using Telronex.Core.I18n;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// J01/J02/J03/J09: the program starts from its own entry, shows the intro, then the sign-in page; signing in opens
// the chat page; app.quit ends the run.
public class StartTests
{
    [Fact]
    public async Task IntroThenSignInThenChatThenQuit()
    {
        var (api, email, _) = await TestServer.SignedInAsync();
        var onboarding = new OnboardingService(api);
        Assert.Null(await onboarding.CompleteAsync(await onboarding.StepsAsync(), "Ana", "Ana Lda", true, Lang.En));
        await onboarding.FinishAsync("services", null, Lang.En);

        DeskApp.Start();
        var go = DeskApp.Button("welcome.go");                              // the intro (texts show their keys)
        DeskApp.OnLoop(go.Activate);

        var card = DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-login-card"));
        var submit = DeskApp.Button("login.submit");
        DeskApp.OnLoop(() =>
        {
            DeskApp.All(card).OfType<Entry>().First().SetText(email);
            DeskApp.All(card).OfType<PasswordEntry>().First().SetText("secret-pass-1");
            submit.Activate();
        });

        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody"));
        DeskApp.OnLoop(() => Gio.Application.GetDefault()!.ActivateAction("quit", null));
        Assert.True(DeskApp.Join(TimeSpan.FromSeconds(20)));
        Assert.Equal(0, DeskApp.ExitCode);
    }
}
