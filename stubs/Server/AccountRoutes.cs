// Stands in for the TELRONEX web API: the account (profile/me, handles, e-mail and password, 2FA, KYC, formats, devices, team).
using System.Text.Json;
using System.Text.Json.Nodes;
using static Telronex.Server.Routes;

namespace Telronex.Server;

public static class AccountRoutes
{
    static readonly string[] Social = ["google", "apple", "microsoft", "amazon"];
    const string B32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>The 6-digit code of a base32 secret for a 30-second step (RFC 6238, HMAC-SHA1).</summary>
    static string Totp(string secret, long step)
    {
        var bits = string.Concat(secret.ToUpperInvariant().Where(c => B32.Contains(c)).Select(c => Convert.ToString(B32.IndexOf(c), 2).PadLeft(5, '0')));
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        var h = System.Security.Cryptography.HMACSHA1.HashData(key, BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(step)));
        var o = h[^1] & 15;
        return ((((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3]) % 1_000_000).ToString("D6");
    }

    /// <summary>Whether the sent "code" is the account's authenticator code now (a step either side allowed for clock drift).</summary>
    static bool CodeOk(Req r)
    {
        var code = new string(r.S("code").Where(char.IsDigit).ToArray());
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        return code.Length == 6 && new[] { step - 1, step, step + 1 }.Any(t => Totp(Req.Str(r.Doc("2fa")["secret"]) ?? "", t) == code);
    }

    public static JsonObject ProfileMe(Req r)
    {
        var a = r.Acc;
        return new JsonObject
        {
            ["email"] = a.Email, ["pacote"] = a.Plan, ["has_password"] = a.Password.Length > 0,
            ["wa_allowed"] = a.Plan != "free", ["profile"] = a.Profile.DeepClone(),
        };
    }

    static JsonObject Signin(Req r)
    {
        var linked = r.Doc("signin_linked");
        var on = Social.Count(p => Req.True(linked[p])) + (r.Acc.Password.Length > 0 ? 1 : 0);
        return new JsonObject
        {
            ["has_password"] = r.Acc.Password.Length > 0, ["email"] = r.Acc.Email,
            ["linked"] = new JsonObject(Social.Select(p => KeyValuePair.Create(p, (JsonNode?)(Req.True(linked[p]))))),
            ["can_unlink"] = new JsonObject(Social.Select(p => KeyValuePair.Create(p, (JsonNode?)(Req.True(linked[p]) && on > 1)))),
        };
    }

    static JsonObject Handles(Req r) => r.Doc("handles", new JsonObject { ["owner"] = null, ["ai"] = null });

    static string? HandleProblem(string h)
    {
        if (h.Length < 3) return "too_short";
        if (h.Length > 30) return "too_long";
        if (h.Any(c => !(c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '.'))) return "invalid";
        var taken = Store.ByEmail.Values.Any(a => a.Docs.TryGetValue("handles", out var d) && (Req.Str(d["owner"]) == h || Req.Str(d["ai"]) == h));
        return taken ? "taken" : null;
    }

    static JsonObject Team(Req r)
    {
        var t = r.Doc("team", new JsonObject { ["team"] = null });
        if (t["team"] is not JsonObject team) return new JsonObject { ["team"] = null, ["me"] = null, ["members"] = new JsonArray(), ["invites"] = new JsonArray() };
        team["used"] = r.Col("team_members").Count + 1;
        team["paid"] = r.Acc.Plan.StartsWith("teams_");
        team["pool"] = new JsonObject { ["used"] = Billing.Usage(r.Acc).Used, ["limit"] = Billing.Usage(r.Acc).Limit };
        return new JsonObject
        {
            ["team"] = team.DeepClone(),
            ["me"] = new JsonObject { ["user_id"] = r.Acc.Id, ["name"] = r.Acc.Profile["real_name"]?.DeepClone(), ["email"] = r.Acc.Email, ["role"] = "owner" },
            ["members"] = new JsonArray(new JsonNode[] { new JsonObject { ["user_id"] = r.Acc.Id, ["id"] = r.Acc.Id, ["email"] = r.Acc.Email, ["name"] = r.Acc.Profile["real_name"]?.DeepClone(), ["role"] = "owner", ["title"] = "" } }
                .Concat(r.Col("team_members").Select(m => m.DeepClone())).ToArray()),
            ["invites"] = r.List("team_invites"),
            ["plans"] = JsonSerializer.SerializeToNode(Billing.TeamPlans(r.Q("lang") == "br" ? "brl" : "eur")),
        };
    }

    public static void Map()
    {
        Get("profile/me", ProfileMe);
        Put("profile/me", r =>
        {
            foreach (var (k, v) in r.B) r.Acc.Profile[k] = v?.DeepClone();
            return ProfileMe(r);
        });
        Post("profile/avatar", r =>
        {
            var f = r.Files.FirstOrDefault() ?? throw new ApiError(400, "file_required");
            if (f.Data.Length > 5 * 1024 * 1024) throw new ApiError(413, "too_large");
            r.Acc.Profile["avatar_url"] = r.Keep(f, "avatar");
            return new { avatar_url = r.Acc.Profile["avatar_url"]!.ToString() };
        });
        Del("profile/avatar", r => { r.Acc.Profile["avatar_url"] = ""; return null; });
        Post("profile/fotos", r =>
        {
            var f = r.Files.FirstOrDefault() ?? throw new ApiError(400, "file_required");
            var fotos = r.Acc.Profile["fotos"] as JsonArray ?? (JsonArray)(r.Acc.Profile["fotos"] = new JsonArray());
            var url = r.Keep(f, "");
            fotos.Add(url[(url.LastIndexOf('/') + 1)..]);
            return new { ok = true, url, fotos = fotos.DeepClone() };
        });
        Del("profile/fotos/{id}", r =>
        {
            if (r.Acc.Profile["fotos"] is JsonArray fotos)
                foreach (var n in fotos.Where(n => n!.ToString() == r["id"]).ToList()) fotos.Remove(n);
            return null;
        });
        Get("api/ui/lang", r => new { lang = r.Acc.Lang });
        Put("api/ui/lang", r => { r.Acc.Lang = r.S("lang", r.Acc.Lang); return new { lang = r.Acc.Lang }; });

        Get("api/handles/me", Handles);
        Get("api/handles/check", r =>
        {
            var h = r.Q("h").TrimStart('@').ToLowerInvariant();
            var own = Handles(r);
            var problem = Req.Str(own["owner"]) == h || Req.Str(own["ai"]) == h ? null : HandleProblem(h);
            return new { available = problem is null, reason = problem };
        });
        Post("api/handles", r =>
        {
            var h = r.S("handle").TrimStart('@').ToLowerInvariant();
            var kind = r.S("kind", "owner");
            if (Req.Str(Handles(r)[kind]) != h && HandleProblem(h) is { } why) return new { ok = false, handle = (string?)null, reason = (string?)why };
            r.SetDoc("handles", new JsonObject { [kind] = h });
            return new { ok = true, handle = (string?)h, reason = (string?)null };
        });
        Get("api/handles/suggest", r =>
        {
            var q = r.Q("q").TrimStart('@').ToLowerInvariant();
            return new
            {
                items = Store.ByEmail.Values.SelectMany(a => a.Docs.TryGetValue("handles", out var d)
                        ? new[] { ("owner", Req.Str(d["owner"])), ("ai", Req.Str(d["ai"])) }.Where(x => x.Item2 is { Length: > 0 } && x.Item2.StartsWith(q))
                            .Select(x => new { handle = x.Item2, kind = x.Item1, name = Req.Str(a.Profile["real_name"]) ?? "", email = a.Email })
                        : []).Take(10),
            };
        });

        Post("auth/change-email", r =>
        {
            if (r.S("password") != r.Acc.Password) throw new ApiError(400, "current_password_invalid");
            var e = r.S("new_email").Trim().ToLowerInvariant();
            if (!e.Contains('@')) throw new ApiError(400, "invalid_email");
            if (Store.ByEmail.ContainsKey(e)) throw new ApiError(409, "email_already_in_use");
            r.Acc.PendingEmail = e;
            r.Acc.Code = Store.SixDigits();
            // The stub delivers no message to the new address. The code is only printed on the
            // console, and verify-new-email compares what the client sends against the copy kept
            // on the account. The phone and delete-account codes below are handled the same way.
            Console.WriteLine($"code for {e} (new e-mail): {r.Acc.Code}");
            return new { ok = true };
        });
        Post("auth/verify-new-email", r =>
        {
            var a = r.Acc;
            if (a.PendingEmail is null || r.S("code") != a.Code) throw new ApiError(400, "code_invalid");
            Store.ByEmail.Remove(a.Email);
            a.Email = a.PendingEmail; a.PendingEmail = null; a.Code = null;
            Store.ByEmail[a.Email] = a;
            return new { email = a.Email };
        });
        Post("auth/change-password", r =>
        {
            if (r.Acc.Password.Length > 0 && r.S("current_password") != r.Acc.Password) throw new ApiError(400, "current_password_invalid");
            if (r.S("new_password").Length < 8) throw new ApiError(400, "password_too_short");
            r.Acc.Password = r.S("new_password");
            return new { ok = true };
        });
        Get("auth/signin-methods", Signin);
        Post("auth/link-ticket", r => new { url = r.Base + "auth/link/" + Uri.EscapeDataString(r.S("provider")) + "?ticket=" + Store.Token()[..12] });
        Post("auth/social/unlink", r =>
        {
            var s = Signin(r);
            if (!Req.True(s["can_unlink"]?[r.S("provider")])) throw new ApiError(400, "last_method");
            r.SetDoc("signin_linked", new JsonObject { [r.S("provider")] = false });
            return Signin(r);
        });
        Get("auth/2fa/status", r => new { enabled = Req.True(r.Doc("2fa")["enabled"]) });
        Post("auth/2fa/setup", r =>
        {
            var secret = string.Concat(System.Security.Cryptography.RandomNumberGenerator.GetBytes(20).Chunk(5)   // base32, as authenticator apps read it
                .Select(c => { var v = c.Aggregate(0L, (n, b) => n << 8 | b); return string.Concat(Enumerable.Range(0, 8).Select(i => B32[(int)(v >> (35 - 5 * i)) & 31])); }));
            r.SetDoc("2fa", new JsonObject { ["secret"] = secret, ["enabled"] = false });
            var url = $"otpauth://totp/TELRONEX:{Uri.EscapeDataString(r.Acc.Email)}?secret={secret}&issuer=TELRONEX";
            return new { secret, otpauth_url = url, qr_data_uri = "data:image/png;base64," + Convert.ToBase64String(Misc.Qr(url)) };
        });
        Post("auth/2fa/verify", r =>
        {
            if (!CodeOk(r)) throw new ApiError(400, "code_invalid");
            var backup = Enumerable.Range(0, 8).Select(_ => Store.Token()[..10]).ToList();
            r.SetDoc("2fa", new JsonObject { ["enabled"] = true, ["backup"] = new JsonArray(backup.Select(b => (JsonNode?)b).ToArray()) });
            return new { ok = true, enabled = true, backup_codes = backup };
        });
        Post("auth/2fa/disable", r =>
        {
            if (r.S("password") != r.Acc.Password && !CodeOk(r)) throw new ApiError(400, "auth_failed");   // the password or the authenticator's code
            r.SetDoc("2fa", new JsonObject { ["enabled"] = false });
            return new { ok = true };
        });

        Get("api/kyc", Kyc);
        Get("api/kyc/identity/refresh", Kyc);
        Post("api/kyc/phone/start", r =>
        {
            var phone = new string(r.S("phone").Where(c => char.IsDigit(c) || c == '+').ToArray());
            if (phone.Count(char.IsDigit) < 7) return new { ok = false, error = "bad_phone" };
            var code = Store.SixDigits();
            Console.WriteLine($"code for {phone} (phone check): {code}");
            r.SetDoc("kyc", new JsonObject { ["phone"] = phone, ["code"] = code });
            return new { ok = true, error = (string?)null };
        });
        Post("api/kyc/phone/verify", r =>
        {
            var k = r.Doc("kyc");
            if (Req.Str(k["code"]) is not { } c || c != r.S("code").Trim()) return new { ok = false, error = "wrong" };
            r.SetDoc("kyc", new JsonObject { ["phone_verified"] = true, ["level"] = 1 });
            return new { ok = true, error = (string?)null };
        });
        Post("api/kyc/identity/start", r =>
        {
            r.SetDoc("kyc", new JsonObject { ["id_status"] = "pending" });
            return new { ok = true, url = r.Base + "kyc/identity?ref=" + r.Acc.Id };
        });
        // This stub never checks identity. The page only says so, and no route here sets
        // id_verified to true or moves id_status past pending, so a caller of identity/start
        // always sees an unverified account.
        Get("kyc/identity", r => new Raw("<!doctype html><p>TELRONEX stand-in: identity checks are not done here; the account stays unverified.</p>"u8.ToArray(), "text/html"), pub: true);
        // No Alexa account gets linked through this stub. Nothing here ever adds to alexa_links,
        // so the list stays empty until something else fills it.
        Get("alexa/connect", r => new Raw("<!doctype html><p>TELRONEX stand-in: no Alexa account is linked from here.</p>"u8.ToArray(), "text/html"), pub: true);
        Get("api/ui/formats", r => new JsonObject
        {
            ["prefs"] = r.Doc("formats"), ["country"] = r.Acc.Profile["pais"]?.DeepClone(),
            ["auto"] = new JsonObject { ["date"] = "dmy", ["temp"] = "c", ["units"] = "metric" },
        });
        Post("api/ui/prefs", r => r.SetDoc("formats", new JsonObject { [r.S("key").Replace("fmt_", "")] = r.S("value") }));

        Get("tv/devices", r => new { devices = r.List("tv_devices") });
        Del("tv/devices/{id}", r => { r.Remove("tv_devices", r["id"]); return null; });
        Get("mcp/links", r => new { links = r.List("mcp_links") });
        Del("mcp/links", r => { r.Col("mcp_links").Clear(); return null; });
        Del("mcp/links/{id}", r => { r.Remove("mcp_links", r["id"]); return null; });
        Get("alexa/links", r => new { links = r.List("alexa_links") });
        Del("alexa/links", r => { r.Col("alexa_links").Clear(); return null; });

        Get("api/team", Team);
        Post("api/team/leave", r => { r.Acc.Docs.Remove("team"); r.Col("team_members").Clear(); return Team(r); });
        Post("api/team/invite", r =>
        {
            if (r.Doc("team")["team"] is not JsonObject) throw new ApiError(402, "no_team");
            var inv = r.Add("team_invites", new JsonObject { ["email"] = r.S("email"), ["title"] = r.S("title") });
            inv["link"] = r.Base + "team/join/" + Store.Token()[..16];
            // No invite mail is sent here, so emailed is always false. The join link is only
            // returned to the caller.
            return new JsonObject { ["ok"] = true, ["invite"] = inv.DeepClone(), ["link"] = inv["link"]!.DeepClone(), ["emailed"] = false, ["state"] = Team(r) };
        });
        Post("api/team/invite/{id}/revoke", r => { r.Remove("team_invites", r["id"]); return Team(r); });
        Post("api/team/members/{id}/remove", r => { r.Col("team_members").RemoveAll(m => Req.Str(m["id"]) == r["id"] || Req.Str(m["user_id"]) == r["id"]); return Team(r); });
        Post("api/team/members/{id}", r =>
        {
            var m = r.Col("team_members").FirstOrDefault(m => Req.Str(m["id"]) == r["id"] || Req.Str(m["user_id"]) == r["id"]) ?? throw new ApiError(404, "not_found");
            Req.Merge(m, r.B);
            return Team(r);
        });
        Get("api/team/report", r =>
        {
            var members = Team(r)["members"]!.AsArray();
            var usage = r.Col("usage");
            return new JsonObject
            {
                ["members"] = new JsonArray(members.Select(m => (JsonNode?)new JsonObject
                {
                    ["name"] = m!["name"]?.DeepClone() ?? m["email"]?.DeepClone(),
                    ["channels"] = new JsonArray(usage.GroupBy(u => Req.Str(u["channel"]) ?? "app").Select(g => (JsonNode?)new JsonArray(g.Key, (int)g.Sum(u => Req.Num(u["n"])))).ToArray()),
                    ["total"] = Req.Str(m["id"]) == r.Acc.Id ? (int)usage.Sum(u => Req.Num(u["n"])) : 0,
                }).ToArray()),
                ["total"] = (int)usage.Sum(u => Req.Num(u["n"])),
            };
        });
        Get("api/team/members/{id}/overview", r => new
        {
            name = Req.Str(r.Acc.Profile["real_name"]) ?? "", ai_name = Req.Str(r.Acc.Profile["nome_job"]) ?? "",
            channels = r.Col("integrations").Where(i => Req.True(i["connected"])).Select(i => Req.Str(i["slug"]) ?? Req.Str(i["id"]) ?? "").ToList(), conversations_30d = r.Col("conversations").Count,
            leads = r.Col("leads").Count, bookings_upcoming = r.Col("bookings").Count(b => Req.When(b["date"]) >= DateTime.UtcNow.Date),
            tasks_open = r.Col("tasks").Count(t => Req.Str(t["status"]) != "done"), interactions_period = (int)r.Col("usage").Sum(u => Req.Num(u["n"])),
            last_login_at = Store.Now(),
        });
        Post("auth/delete-account/code", r =>
        {
            r.Acc.Code = Store.SixDigits();
            Console.WriteLine($"code for {r.Acc.Email} (delete account): {r.Acc.Code}");
            return new { email = r.Acc.Email };
        });
        Post("auth/delete-account", r =>
        {
            var a = r.Acc;
            if (r.B["password"] is not null ? r.S("password") != a.Password : r.S("email_code") != a.Code)
                throw new ApiError(400, r.B["password"] is not null ? "auth_failed" : "code_invalid");
            Store.ByEmail.Remove(a.Email);
            foreach (var t in Store.ByToken.Where(kv => kv.Value == a).Select(kv => kv.Key).ToList()) Store.ByToken.Remove(t);
            return new { ok = true };
        });
    }

    static object Kyc(Req r)
    {
        var k = r.Doc("kyc", new JsonObject { ["exempt"] = false, ["phone"] = "", ["phone_verified"] = false, ["id_verified"] = false, ["id_status"] = "none", ["level"] = 0 });
        k.Remove("code");
        return k;
    }
}
