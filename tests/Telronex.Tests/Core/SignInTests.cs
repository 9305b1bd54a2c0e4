/*
 * Checks sign-up, verification, sign-in and session validation by driving AuthService,
 * SignUpService and Session against the test server. Verification codes are read back through
 * TestServer.CodeFor. The first test signs in a second time by password and validates a Session
 * holding that token, backed by MemorySecrets. The second walks through the refusals: a wrong
 * code, a repeated verification, an e-mail already taken, a wrong password and an unknown token.
 */
using Telronex.Core.Api;
using Telronex.Core.Auth;
using Telronex.Core.I18n;
using Telronex.Core.Session;
using Telronex.Tests.Support;

namespace Telronex.Tests.Core;

// Sign-up, sign-in and the session, through the core's services against the stand-in server.
public class SignInTests
{
    [Fact]
    public async Task SignUpThenSignInThenMe()
    {
        var (api, email, _) = await TestServer.SignedInAsync();
        var me = await api.GetMeAsync();
        Assert.Equal(email, me.Email);

        // The password login runs on an API without a token. Its token goes into the Session, and
        // ValidateAsync then loads Me through an API that reads the token from that session.
        var login = await new AuthService(new TelronexApi(() => null, "linux", "1.2.99")).LoginAsync(email, "secret-pass-1");
        var session = new Session(new MemorySecrets());
        session.SignIn(login.Token!);
        Assert.True(await session.ValidateAsync(new TelronexApi(() => session.Token, "linux", "1.2.99")));
        Assert.Equal(email, session.Me!.Email);
    }

    [Fact]
    public async Task WrongCodeAndWrongPasswordAreRefused()
    {
        TestServer.EnsureStarted();
        var email = $"u{Guid.NewGuid():N}@example.com";
        var api = new TelronexApi(() => null, "linux", "1.2.99");
        var signUp = new SignUpService(api);
        Assert.True((await signUp.RegisterAsync(email, "secret-pass-1", Lang.En)).Ok);
        var code = TestServer.CodeFor(email);
        // Picks a six-digit code certain to differ from the real one, so the refusal is tested for
        // sure.
        var wrong = code == "000000" ? "111111" : "000000";
        Assert.Equal("su.code_invalid", (await signUp.VerifyAsync(email, wrong)).ErrorKey);
        Assert.True((await signUp.VerifyAsync(email, code)).Ok);
        Assert.Equal("su.already_verified", (await signUp.VerifyAsync(email, code)).ErrorKey);
        Assert.Equal("su.taken", (await signUp.RegisterAsync(email, "secret-pass-1", Lang.En)).ErrorKey);

        var login = await new AuthService(api).LoginAsync(email, "not-the-password");
        // A wrong password gives a login result with a null token rather than an exception.
        Assert.Null(login.Token);

        var signedOut = new Session(new MemorySecrets());
        signedOut.SignIn("no-such-token");
        Assert.False(await signedOut.ValidateAsync(new TelronexApi(() => signedOut.Token, "linux", "1.2.99")));
    }
}
