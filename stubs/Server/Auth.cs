// Stands in for the TELRONEX web API: sign-in (register, code on the console, verify, login, pairing, me, profile steps).
using System.Text.Json.Nodes;
using static Telronex.Server.Routes;

namespace Telronex.Server;

/// <summary>
/// Keeps sign-in state in the shared Store. Register creates or reuses an unverified account keyed
/// by the lower-cased e-mail, and Mail writes a six-digit code to the console; verify-code, login
/// and reset-password each return a fresh bearer token that NewToken maps to the account. One Code
/// field serves sign-up, reset and the contact e-mail, so each new code replaces the last, and
/// verify and reset clear it once used. Pairing stores a ten-character code with a null token, and
/// the form page fills in that token after a good sign-in, which the app sees by polling. Profile
/// and onboarding routes write into the account's Profile and Docs.
/// </summary>
public static class Auth
{
    static string Email(Req r) => r.S("email").Trim().ToLowerInvariant();

    public static string NewToken(Account a)
    {
        var t = Store.Token();
        Store.ByToken[t] = a;
        return t;
    }

    static object SignIn(Account a)
    {
        var t = NewToken(a);
        return new { access_token = t, token = t, token_type = "bearer" };
    }

    static void Mail(Account a, string why)
    {
        a.Code = Store.SixDigits();
        Console.WriteLine($"code for {a.PendingEmail ?? a.Email} ({why}): {a.Code}");
    }

    public static JsonObject Me(Account a)
    {
        var p = a.Profile;
        string S(string k) => Req.Str(p[k]) ?? "";
        return new JsonObject
        {
            ["id"] = a.Id, ["email"] = a.Email,
            ["full_name"] = S("real_name"), ["real_name"] = S("real_name"), ["company_name"] = S("company_name"),
            ["ai_name"] = S("nome_job") is { Length: > 0 } n ? n : "Telronex",
            ["ai_avatar_url"] = S("ai_avatar_url") is { Length: > 0 } u ? u : "static/telronex_avatar.png",
            ["lang"] = a.Lang, ["pacote"] = a.Plan,
            ["needs_profile"] = S("real_name").Length == 0,
            ["onboarding_done"] = Req.True(p["onboarding_done"], false),
            ["is_relay_email"] = a.Email.EndsWith("privaterelay.appleid.com"),
            ["terms_accepted_at"] = S("terms_accepted_at"),
            ["formats"] = new JsonObject { ["country"] = S("pais"), ["prefs"] = a.Docs.TryGetValue("formats", out var f) ? f.DeepClone() : new JsonObject() },
        };
    }

    public static void Map()
    {
        Post("auth/register", r =>
        {
            var email = Email(r);
            if (!email.Contains('@')) throw new ApiError(400, "invalid_email");
            if (r.S("password").Length < 8) throw new ApiError(400, "password_too_short");
            if (Store.ByEmail.TryGetValue(email, out var old) && old.Verified) throw new ApiError(409, "email_taken");
            var a = old ?? Store.Create(email, r.S("password"), r.S("lang", "en"));
            a.Password = r.S("password");
            Mail(a, "sign-up");
            return new { ok = true, email };
        }, pub: true);
        Post("auth/verify-code", r =>
        {
            if (!Store.ByEmail.TryGetValue(Email(r), out var a)) throw new ApiError(400, "code_invalid");
            if (a.Verified) throw new ApiError(409, "already_verified");
            if (a.Code is null || r.S("code") != a.Code) throw new ApiError(400, "code_invalid");
            a.Verified = true; a.Code = null;
            return SignIn(a);
        }, pub: true);
        Post("auth/resend-code", r =>
        {
            if (Store.ByEmail.TryGetValue(Email(r), out var a) && !a.Verified) Mail(a, "sign-up");
            return new { ok = true };
        }, pub: true);
        Post("auth/login", r =>
        {
            if (!Store.ByEmail.TryGetValue(Email(r), out var a) || a.Password != r.S("password"))
                throw new ApiError(401, "invalid_credentials");
            if (!a.Verified) throw new ApiError(403, "email_not_verified");
            return SignIn(a);
        }, pub: true);
        Post("auth/forgot-password", r =>
        {
            if (Store.ByEmail.TryGetValue(Email(r), out var a)) Mail(a, "password reset");
            return new { ok = true };
        }, pub: true);
        Post("auth/reset-password", r =>
        {
            if (!Store.ByEmail.TryGetValue(Email(r), out var a) || a.Code is null || a.Code != r.S("code"))
                throw new ApiError(400, "reset_invalid");
            if (r.S("new_password").Length < 8) throw new ApiError(400, "password_too_short");
            a.Password = r.S("new_password"); a.Code = null; a.Verified = true;
            return SignIn(a);
        }, pub: true);
        Post("auth/logout", r =>
        {
            var t = r.Http.Request.Headers.Authorization.ToString();
            if (t.Length > 7) Store.ByToken.Remove(t[7..].Trim());
            return new { ok = true };
        });
        Get("auth/me", r => Me(r.Acc));

        // Browser pairing: the URL opens a small sign-in form on this server; the app polls the code.
        Post("auth/pair", r =>
        {
            var code = Store.Token()[..10];
            Store.Pairs[code] = null;
            return new { code, url = "auth/pair/" + code + "/page?provider=" + Uri.EscapeDataString(r.S("provider")) };
        }, pub: true);
        Get("auth/pair/{code}", r => Store.Pairs.TryGetValue(r["code"], out var t)
            ? new { token = t, next = (string?)null } : throw new ApiError(404, "pair_unknown"), pub: true);
        Get("auth/pair/{code}/page", r => Html($"<h3>TELRONEX stand-in: sign in to pair ({System.Net.WebUtility.HtmlEncode(r.Q("provider"))})</h3>" +
            $"<form method=post action=\"/auth/pair/{r["code"]}/page\"><input name=email placeholder=email> " +
            "<input name=password type=password placeholder=password> <button>Sign in</button></form>"), pub: true);
        Post("auth/pair/{code}/page", r =>
        {
            if (!Store.Pairs.ContainsKey(r["code"])) throw new ApiError(404, "pair_unknown");
            if (!Store.ByEmail.TryGetValue(Email(r), out var a) || a.Password != r.S("password") || !a.Verified)
                return Html("<p>Wrong e-mail or password.</p>");
            Store.Pairs[r["code"]] = NewToken(a);
            return Html("<p>Signed in. You can go back to the app.</p>");
        }, pub: true);

        // Profile steps after sign-up.
        Post("auth/complete-profile", r =>
        {
            var a = r.Acc;
            if (r.S("real_name").Trim().Length == 0) throw new ApiError(400, "name_required");
            if (!r.Bool("accept_terms") && (Req.Str(a.Profile["terms_accepted_at"]) ?? "") == "") throw new ApiError(400, "terms");
            if (r.S("contact_email") is { Length: > 0 } ce)
            {
                if (!ce.Contains('@')) throw new ApiError(400, "invalid_email");
                if (r.S("email_code") != a.Code) throw new ApiError(400, "email_code");
                a.Profile["contact_email"] = ce.Trim();
            }
            a.Profile["real_name"] = r.S("real_name").Trim();
            a.Profile["company_name"] = r.S("company_name").Trim();
            a.Profile["terms_accepted_at"] ??= Store.Now();
            if (r.S("lang") is { Length: > 0 } l) a.Lang = l;
            return new { ok = true };
        });
        Post("auth/send-email-code", r => { r.Acc.PendingEmail = r.S("email"); Mail(r.Acc, "contact e-mail"); r.Acc.PendingEmail = null; return new { ok = true }; });
        Get("auth/onboarding/options", r => new { segments = Segments });
        Post("auth/onboarding", r =>
        {
            var a = r.Acc;
            a.Profile["segment"] = r.S("segment");
            a.Profile["subtype"] = r.B["subtype"]?.DeepClone();
            a.Profile["onboarding_done"] = true;
            var known = Segments.Any(s => s.id == r.S("segment"));
            if (known) a.Docs["kit"] = new JsonObject { ["kit"] = r.S("subtype") is { Length: > 0 } st ? st : r.S("segment"), ["ready"] = true };
            return new { ok = true, kit_applied = known };
        });

        // Test-only: POST /__test/plan {email, plan} sets the plan (billing otherwise stays on "free").
        Post("__test/plan", r =>
        {
            if (!Store.ByEmail.TryGetValue(Email(r), out var a)) throw new ApiError(404, "no_account");
            a.Plan = r.S("plan", "free");
            return new { ok = true, pacote = a.Plan };
        }, pub: true);
        Post("__test/down", r => { Store.Down = r.Bool("on"); return new { ok = true }; }, pub: true);
    }

    static Raw Html(string body) => new(System.Text.Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><body style=\"font-family:sans-serif\">" + body), "text/html; charset=utf-8");

    internal record Seg(string id, string icon, string label, string hint, Seg[] subtypes);
    internal static readonly Seg[] Segments =
    [
        new("services", "briefcase", "Services", "Appointments and clients", [new("beauty", "scissors", "Beauty", "Salon, barber, spa", []), new("health", "heart", "Health", "Clinic, therapy", [])]),
        new("shop", "bag", "Shop", "Products and orders", [new("online", "globe", "Online", "Web store", []), new("local", "store", "Local", "Street shop", [])]),
        new("personal", "user", "Personal", "Just for me", []),
    ];
}
