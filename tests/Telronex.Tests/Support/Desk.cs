using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Auth;
using Telronex.Core.I18n;

namespace Telronex.Tests.Support;

// One running program for all the desk tests (it can run once per process): started when the collection starts,
// quit through app.quit when it ends (the run must end with exit code 0). Each test brings it to the state it needs.
[CollectionDefinition("desk")]
public sealed class DeskCollection : ICollectionFixture<DeskProgram>;

/// <summary>
/// Started once for the whole collection; tests share it and bring it to the state they need.
/// </summary>
public sealed class DeskProgram : IDisposable
{
    /// <summary>The labels the intro showed when the program came up (it shows once per run).</summary>
    public List<string> IntroLabels { get; }

    /// <summary>Whether no window showed when the program came up with --tray (start in tray is on by default).</summary>
    public bool StartedHidden { get; }

    public DeskProgram()
    {
        DeskApp.Start("--tray");
        // Read before "show" runs: this is what --tray alone left on screen.
        StartedHidden = DeskApp.OnLoop(() => !Window.ListToplevels().Any(w => w.GetVisible()));
        Action("show");
        // Waiting for the welcome button makes sure the intro is on screen before its labels are
        // collected.
        var go = DeskApp.Button("welcome.go");
        IntroLabels = DeskApp.OnLoop(() => Window.ListToplevels().Where(w => w.GetVisible()).SelectMany(DeskApp.All)
            .OfType<Label>().Select(l => l.GetLabel()).ToList());
        DeskApp.OnLoop(go.Activate);
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-login-card"));
    }

    public void Dispose()
    {
        // Quitting through the app's own action lets its shutdown write the prefs checked below;
        // Join fails the run if the thread has not ended within 20 s.
        DeskApp.OnLoop(() => Gio.Application.GetDefault()!.ActivateAction("quit", null));
        Assert.True(DeskApp.Join(TimeSpan.FromSeconds(20)), "app.quit did not end the run");
        // J09: quitting saved the main window's geometry
        var prefs = System.Text.Json.JsonDocument.Parse(PrefsText()).RootElement;
        // The key is matched whatever its casing, and its value must be an object.
        Assert.Contains(prefs.EnumerateObject(), p => p.Name.Equals("window", StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == System.Text.Json.JsonValueKind.Object);
    }

    public static void Action(string name) => DeskApp.OnLoop(() => Gio.Application.GetDefault()!.ActivateAction(name, null));

    static bool Shows(string css) => DeskApp.OnLoop(() => Window.ListToplevels().Where(w => w.GetVisible())
        .SelectMany(DeskApp.All).Any(w => w.HasCssClass(css) && w.GetVisible()));

    /// <summary>Signed out through the program's own sign-out action; the login card shows.</summary>
    public Widget SignedOut()
    {
        // The action only fires when the login card is not already showing.
        if (!Shows("ory-login-card")) Action("sign-out");
        return DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-login-card"));
    }

    /// <summary>Fills the sign-in form and submits it (from the sign-in mode of the login card).</summary>
    public void SubmitSignIn(string email, string password)
    {
        var card = SignedOut();
        DeskApp.OnLoop(() =>
        {
            DeskApp.All(card).OfType<Entry>().First().SetText(email);
            DeskApp.All(card).OfType<PasswordEntry>().First().SetText(password);
            DeskApp.All(card).OfType<Button>().First(b => b.GetLabel() == "login.submit").Activate();
        });
    }

    /// <summary>A new account with its onboarding done, signed in through the login page: the chat page shows.</summary>
    public async Task<(TelronexApi Api, string Email)> SignedInAsync()
    {
        var (api, email) = await OnboardedAsync();
        SubmitSignIn(email, "secret-pass-1");
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody"));
        return (api, email);
    }

    /// <summary>A new account with its onboarding done through the core (not signed in in the program).</summary>
    public static async Task<(TelronexApi Api, string Email)> OnboardedAsync()
    {
        var (api, email, _) = await TestServer.SignedInAsync();
        var onboarding = new OnboardingService(api);
        Assert.Null(await onboarding.CompleteAsync(await onboarding.StepsAsync(), "Ana", "Ana Lda", true, Lang.En));
        await onboarding.FinishAsync("services", null, Lang.En);
        return (api, email);
    }

    /// <summary>The labels shown in the program's windows.</summary>
    public static List<string> Labels() => DeskApp.OnLoop(() => Window.ListToplevels().Where(w => w.GetVisible())
        .SelectMany(DeskApp.All).Where(w => w.GetVisible()).OfType<Label>().Select(l => l.GetLabel() ?? "").ToList());

    public static string WaitLabel(Func<string, bool> match) => DeskApp.WaitFor<Label>(l => l.GetVisible() && match(l.GetLabel() ?? "")).GetLabel()!;

    /// <summary>A core API signed in as <paramref name="email"/> (to read what the program stored on the server).</summary>
    public static async Task<TelronexApi> ApiAsAsync(string email, string password)
    {
        // An API without a token is used only to log in; the one returned carries the token.
        var login = await new AuthService(new TelronexApi(() => null, "linux", "1.2.99")).LoginAsync(email, password);
        Assert.NotNull(login.Token);
        return new TelronexApi(() => login.Token, "linux", "1.2.99");
    }

    /// <summary>The prefs file as the program last wrote it whole (it may be caught mid-write: read again).</summary>
    public static string PrefsText()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "telronex", "prefs.json");
        // A half-written file fails to read or parse and is tried again every 50 ms; from the 51st
        // try on, the error is no longer caught and goes to the caller.
        for (var i = 0; ; i++)
        {
            try
            {
                var text = File.ReadAllText(path);
                using var _ = System.Text.Json.JsonDocument.Parse(text);
                return text;
            }
            catch (Exception e) when (i < 50 && e is IOException or System.Text.Json.JsonException) { Thread.Sleep(50); }
        }
    }
}
