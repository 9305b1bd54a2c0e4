using System.Text.Json;
using System.Text.Json.Nodes;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Auth;

/// <summary>
/// The password/code leg of sign-in over the REST API: register an account,
/// verify the code, resend it, and the forgot -> reset-by-code flow. Business rules live
/// here so the clients stay thin over this shared core; the service only returns a structured result.
/// </summary>
public sealed class SignUpService
{
    private readonly TelronexApi api;

    public SignUpService(TelronexApi api) => this.api = api;

    /// <summary>
    /// Pre-flight password validation, or null when it's OK: 8..200 characters and not
    /// equal to the email.
    /// </summary>
    public static string? PasswordProblem(string email, string password)
    {
        if (password.Length < 8) return "su.pw_short";
        if (password.Length > 200) return "su.pw_long";
        return string.Equals(password, email.Trim(), StringComparison.OrdinalIgnoreCase) ? "su.pw_email" : null;
    }

    /// <summary>
    /// The two language fields we send: the UI code (the REST <c>lang</c>, "br" for Brazil)
    /// and a plain language tag (<c>language</c>, "pt" in place of "br").
    /// </summary>
    public static (string Lang, string Language) Langs(Lang lang)
    {
        var lang2 = Strings.Code(lang);
        // Only "br" is rewritten; every other code is sent unchanged in both fields.
        return (lang2, lang2 == "br" ? "pt" : lang2);
    }

    /// <summary>
    /// Open the sign-up flow: create the account + send the code. An already-registered
    /// email (409) fails with the "taken" key.
    /// </summary>
    public async Task<SignUpResult> RegisterAsync(string email, string password, Lang lang, CancellationToken ct = default)
    {
        email = email.Trim();
        // Email is trimmed first, so whitespace-only counts as empty. This runs before
        // PasswordProblem, so an empty password gives su.fill_all, not su.pw_short.
        if (email.Length == 0 || password.Length == 0) return SignUpResult.Fail("su.fill_all");
        if (PasswordProblem(email, password) is { } problem) return SignUpResult.Fail(problem);
        var (lang2, language) = Langs(lang);
        return await CallAsync("auth/register", new JsonObject
        {
            ["email"] = email, ["password"] = password,
            // Set BOTH: `lang` is the UI language ("br" for Brazil), `language` a plain
            // language tag ("pt" for Brazil, not "br").
            ["lang"] = lang2, ["language"] = language,
        }, ct, status => status == System.Net.HttpStatusCode.Conflict ? "su.taken" : null).ConfigureAwait(false);
    }

    /// <summary>Verify the 6-digit code emailed at sign-up (non-digits are stripped out).</summary>
    public async Task<SignUpResult> VerifyAsync(string email, string code, CancellationToken ct = default)
    {
        // "123 456" becomes "123456"; char.IsDigit also accepts non-ASCII decimal digits, and
        // those count toward the six.
        code = new string(code.Where(char.IsDigit).ToArray());
        if (code.Length != 6) return SignUpResult.Fail("su.code_invalid");
        return await CallAsync("auth/verify-code", new JsonObject { ["email"] = email.Trim(), ["code"] = code }, ct,
            status => status switch
            {
                System.Net.HttpStatusCode.BadRequest => "su.code_invalid",
                System.Net.HttpStatusCode.Conflict => "su.already_verified",
                _ => null,
            }).ConfigureAwait(false);
    }

    /// <summary>Resend the sign-up code.</summary>
    public Task<SignUpResult> ResendAsync(string email, CancellationToken ct = default)
        => CallAsync("auth/resend-code", new JsonObject { ["email"] = email.Trim() }, ct, _ => null);

    /// <summary>
    /// Forgot password by emailed code.
    /// </summary>
    public async Task<SignUpResult> ForgotAsync(string email, Lang lang, CancellationToken ct = default)
    {
        email = email.Trim();
        if (email.Length == 0) return SignUpResult.Fail("su.forgot_need_email");
        return await CallAsync("auth/forgot-password", new JsonObject
        {
            ["email"] = email, ["lang"] = Strings.Code(lang), ["mode"] = "code",
        }, ct, _ => null).ConfigureAwait(false);
    }

    /// <summary>
    /// Set the new password with the emailed code. The local checks (length, both typings,
    /// digits-only code) run before any round trip.
    /// </summary>
    public async Task<SignUpResult> ResetAsync(string email, string code, string password, string again, CancellationToken ct = default)
    {
        // Length is checked before the match, so a short password reports su.pw_short even when
        // the two typings differ.
        if (password.Length < 8) return SignUpResult.Fail("su.pw_short");
        if (password != again) return SignUpResult.Fail("su.reset_mismatch");
        code = new string(code.Where(char.IsDigit).ToArray());
        if (code.Length != 6) return SignUpResult.Fail("su.reset_invalid");
        return await CallAsync("auth/reset-password", new JsonObject
        {
            ["email"] = email.Trim(), ["code"] = code, ["new_password"] = password,
        }, ct, _ => null).ConfigureAwait(false);
    }

    /// <summary>
    /// One REST call: 2xx → the optional access_token; a problem → the i18n key for a known
    /// detail (password_too_short / reset_invalid) or, per call shape, the matching i18n key;
    /// otherwise the raw Detail, or the generic error key when there is none.
    /// </summary>
    private async Task<SignUpResult> CallAsync(
        string path, JsonObject body, CancellationToken ct, Func<System.Net.HttpStatusCode?, string?> known)
    {
        try
        {
            var response = await api.PostJsonAsync<JsonElement>(path, body, CoreJson.Default.JsonElement, ct).ConfigureAwait(false);
            string? token = null;
            // A 2xx body that is not an object still counts as success, just with no token;
            // access_token is tried before token.
            if (response.ValueKind == JsonValueKind.Object)
                foreach (var name in new[] { "access_token", "token" })
                    if (response.TryGetProperty(name, out var t) && t.ValueKind == JsonValueKind.String)
                    { token = t.GetString(); break; }
            return new SignUpResult(Ok: true, Token: token);
        }
        catch (ApiException ex)
        {
            // No status means no response, so this is reported as a network error before any
            // detail is looked at.
            if (ex.Status is null) return SignUpResult.Fail("su.net_err");
            // 429 is checked before the detail and per-call mappings, and keeps Detail for the
            // caller.
            if (ex.Status == System.Net.HttpStatusCode.TooManyRequests) return SignUpResult.Fail("su.too_many", ex.Detail);
            // Known detail codes win over the status and the per-call mapping. A 400 with detail
            // reset_invalid maps to su.reset_invalid even from VerifyAsync, whose own mapping
            // would give su.code_invalid.
            switch (ex.Detail)
            {
                case "password_too_short": return SignUpResult.Fail("su.pw_short");
                case "reset_invalid": return SignUpResult.Fail("su.reset_invalid");
            }
            if (known(ex.Status) is { } key) return SignUpResult.Fail(key, ex.Detail);
            // An empty key with Detail set tells the caller to show the server's text as is.
            return !string.IsNullOrEmpty(ex.Detail) ? SignUpResult.Fail("", ex.Detail) : SignUpResult.Fail("su.err_generic");
        }
    }
}

/// <summary>
/// The outcome of one sign-up/verify/resend/forgot/reset call over the API. Ok+Token on success;
/// otherwise ErrorKey is an i18n key, or empty with Detail set (the server's reason string).
/// </summary>
public sealed record SignUpResult(bool Ok, string? Token = null, string? ErrorKey = null, string? Detail = null)
{
    /// <summary>
    /// Failures never carry a token.
    /// </summary>
    public static SignUpResult Fail(string key, string? detail = null) => new(false, null, key, detail);
}
