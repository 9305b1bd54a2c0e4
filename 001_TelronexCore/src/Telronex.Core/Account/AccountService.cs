/*
 * Wraps the account-related HTTP endpoints and a set of static helpers that turn server values and
 * error codes into display text or translation keys. Most calls go through the shared TelronexApi
 * using source-generated AccountJson type info. PATCH, DELETE, multipart upload, and calls that
 * must read the body of a failed response go through a private HttpClient via RawAsync, which
 * attaches a Bearer token from the token delegate on each request. The static helpers need no
 * instance. A static identity-verification cache is shared by every instance and keyed by token.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Account;

/// <summary>
/// Authenticated account endpoints: GET profile/me, PUT profile/me (display name or
/// billing details), owner handles, security, notifications, devices, formats,
/// integrations, teams and account deletion.
/// </summary>
public sealed class AccountService {
    /// <summary>
    /// Typed JSON client that most endpoint methods delegate to; it handles serialization with the
    /// AccountJson type info passed alongside each call.
    /// </summary>
    private readonly TelronexApi _api;
    /// <summary>
    /// Invoked on every RawAsync call rather than captured once, so a token replaced in the session
    /// (for example after DisconnectAllAsync) is used by the next raw request.
    /// </summary>
    private readonly Func<string?> _token;
    /// <summary>
    /// Separate client for the requests RawAsync sends, with its own base address, timeout and user
    /// agent.
    /// </summary>
    private readonly HttpClient _raw;

    /// <summary>
    /// Equals 5 × 1024 × 1024 bytes, the 5 MB avatar limit named in the upload summary.
    /// </summary>
    public const int AvatarMaxBytes = 5242880;

    public AccountService(TelronexApi api, Func<string?> token, HttpMessageHandler? handler = null) {
        _api = api;
        _token = token;
        // When a handler is supplied, disposeHandler is false, so disposing this client leaves the
        // caller's handler usable.
        _raw = handler is null ? new HttpClient() : new HttpClient(handler, false);
        // Relative paths such as "profile/avatar" or "api/devices/x" resolve against this base
        // address.
        _raw.BaseAddress = TelronexApi.BaseUri;
        // Raw requests give up after 60 seconds; the resulting cancellation is not a
        // HttpRequestException, so RawAsync does not convert it to ApiException.
        _raw.Timeout = TimeSpan.FromSeconds(60);
        _raw.DefaultRequestHeaders.UserAgent.Add(new("TelronexNative", "2"));
    }

    /// <summary>Display label of a plan id.</summary>
    public static string PlanLabel(string plan) => plan switch {
        null or "" => "-",
        "free" => "FREE",
        "free_trial" => "FREE TRIAL",
        "starter" or "basic" => "STARTER",
        "growth" => "GROWTH",
        "pro" => "PRO",
        "lifetime" => "LIFETIME",
        "test" => "TEST",
        "admin" => "ADMIN",
        _ => char.ToUpperInvariant(plan[0]) + plan[1..],
    };

    /// <summary>Language code of the account — sent on every request that accepts lang.</summary>
    public static string Code(Lang lang) => Strings.Code(lang);

    /// <summary>Country → tax ID name. VAT label only where VAT exists.</summary>
    public static string TaxIdName(string? country, Lang lang) {
        // Null becomes "" and input is trimmed and uppercased, so " pt " matches "PT"; an empty
        // code falls to the generic tax-ID arm.
        var cc = (country ?? "").Trim().ToUpperInvariant();
        // EU member codes that get the VAT label; GB is checked separately in the switch guard
        // below.
        string[] vatEu = ["AT","BE","BG","HR","CY","CZ","DK","EE","FI","FR","DE","GR","HU","IE","IT",
                          "LV","LT","LU","MT","NL","PL","RO","SK","SI","SE"];
        // Language code decides the wording: "en" gets English, "br" gets a Brazilian variant for
        // VAT, and every other code gets the Spanish-style text.
        var l = Code(lang);
        // Country-specific names win over the VAT rule; for example "gb" with a non-English,
        // non-"br" language yields "número de IVA", and an unknown country in English yields "tax
        // ID".
        string v = cc switch {
            "PT" => "NIF",
            "BR" => "CPF/CNPJ",
            "ES" => "NIF/CIF",
            "US" => l == "en" ? "Tax ID (EIN)" : "número fiscal (EIN)",
            _ when cc == "GB" || vatEu.Contains(cc) => l == "en" ? "VAT number" : l == "br" ? "número de IVA (VAT)" : "número de IVA",
            _ => l == "en" ? "tax ID" : "número fiscal",
        };
        // Capitalizes only the first character: "tax ID" becomes "Tax ID" and "número fiscal"
        // becomes "Número fiscal". Every switch arm is non-empty, so indexing [0] is valid.
        return char.ToUpperInvariant(v[0]) + v[1..];
    }

    /// <summary>"5 min" / "3h" / "2d" relative label (devices list, TV list).</summary>
    public static string Ago(string? iso, Lang lang, DateTimeOffset? now = null) {
        // Null or unparseable input returns an empty label. Strings without an offset are read as
        // UTC because of AssumeUniversal.
        if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when)) return "";
        // Elapsed minutes are rounded to the nearest whole minute; a timestamp in the future gives
        // a negative value and falls into the "now" branch.
        var min = (int)Math.Round(((now ?? DateTimeOffset.Now) - when).TotalMinutes);
        // Anything under one rounded minute shows the localized "now" text from acct.dev.now.
        if (min < 1) return Strings.Get(lang, "acct.dev.now");
        if (min < 60) return min + " min";
        // Math.Round uses banker's rounding: 90 minutes gives 1.5, which rounds to 2h, while 150
        // minutes gives 2.5, which rounds to 2h.
        var h = (int)Math.Round(min / 60.0);
        // Hours are rounded before the day check, so 1430 minutes gives 23.83, which rounds to 24,
        // and the result moves on to days.
        if (h < 24) return h + "h";
        // Days are derived from the already-rounded hours; continuing the example, 24 / 24.0 gives
        // "1d".
        return (int)Math.Round(h / 24.0) + "d";
    }

    /// <summary>A storage date rendered in the language's culture, or "-".</summary>
    public static string Date(string? iso, Lang lang) {
        // Null or unparseable input shows "-", matching the placeholder PlanLabel uses for an
        // empty plan.
        if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when)) return "-";
        var culture = lang.Culture;
        // Converts to the machine's local time first, then applies the short-date pattern "d" of
        // the culture that the language supplies.
        return when.LocalDateTime.ToString("d", culture);
    }

    /// <summary>
    /// Formats with invariant grouping, then swaps the separator for non-English languages: 1234567
    /// becomes "1,234,567" in English and "1.234.567" otherwise. The minus sign of a negative value
    /// is kept.
    /// </summary>
    public static string Num(long v, Lang lang) =>
        v.ToString("#,0", CultureInfo.InvariantCulture).Replace(",", lang == Lang.En ? "," : ".");

    /// <summary>First 4 + ••• + last 3 (SMS masking).</summary>
    public static string MaskPhone(string? phone) =>
        string.IsNullOrEmpty(phone) || phone!.Length < 7 ? (phone ?? "") : phone[..4] + "•••" + phone[^3..];

    /// <summary>The handle as it will be stored: lowercase, "@" stripped, only <c>a-z 0-9 . _</c>.</summary>
    public static string CleanHandle(string handle) =>
        new(handle.TrimStart('@').ToLowerInvariant().Where(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '.').ToArray());

    /// Base64 inside the <c>data:image/png;base64,</c> URI (<see langword="null"/> when absent or malformed).
    public static byte[]? QrBytes(TwoFaSetup s) {
        var u = s.QrDataUri;
        // Position of the first comma, which ends the data-URI header; a null URI yields -1.
        var i = u?.IndexOf(',') ?? -1;
        // Returns null when there is no URI, no comma, or no "data:" prefix. The media type in the
        // header is not checked.
        if (u is null || i < 0 || !u.StartsWith("data:", StringComparison.Ordinal)) return null;
        // Decodes everything after the comma; malformed base64 throws FormatException, which is
        // turned into null.
        try { return Convert.FromBase64String(u[(i + 1)..]); } catch (FormatException) { return null; }
    }

    public static string DeleteWord(Lang lang) => Strings.Get(lang, "acct.del.word");

    /// <summary>
    /// Fetches the profile that the save methods below update through PUT on the same path.
    /// </summary>
    public Task<AccountMe> MeAsync(CancellationToken ct = default)
        => _api.GetAsync<AccountMe>("profile/me", AccountJson.Default.AccountMe, ct);

    /// Display name only (PUT profile/me).
    public Task SaveNameAsync(string name, CancellationToken ct = default)
        => _api.PutJsonAsync("profile/me", new JsonObject { ["real_name"] = name }, AccountJson.Default.JsonElement, ct);

    /// <summary>
    /// Same PUT endpoint as SaveNameAsync, but the body is the serialized BillingDetails. The
    /// response is read as a JsonElement and not returned.
    /// </summary>
    public Task SaveBillingAsync(BillingDetails b, CancellationToken ct = default)
        => _api.PutAsync("profile/me", b, AccountJson.Default.BillingDetails, AccountJson.Default.JsonElement, ct);

    /// <summary>
    /// Reads the current owner handles of the signed-in account.
    /// </summary>
    public Task<OwnerHandles> HandlesAsync(CancellationToken ct = default)
        => _api.GetAsync<OwnerHandles>("api/handles/me", AccountJson.Default.OwnerHandles, ct);

    /// <summary>
    /// The handle is percent-escaped before going into the query, so a value containing "&amp;" or
    /// a space cannot break the query string; CleanHandle can be applied first to match the stored
    /// form.
    /// </summary>
    public Task<HandleCheckOut> CheckHandleAsync(string handle, Lang lang, CancellationToken ct = default)
        => _api.GetAsync<HandleCheckOut>("api/handles/check?lang=" + Code(lang) + "&h=" + Uri.EscapeDataString(handle),
            AccountJson.Default.HandleCheckOut, ct);

    /// <summary>
    /// Body carries the kind "owner", the handle and the language code, and the typed save result
    /// is returned.
    /// </summary>
    public Task<HandleSaveOut> SaveHandleAsync(string handle, Lang lang, CancellationToken ct = default)
        => _api.PostAsync("api/handles", new HandleSaveIn("owner", handle, Code(lang)),
            AccountJson.Default.HandleSaveIn, AccountJson.Default.HandleSaveOut, ct);

    /// <summary>
    /// Photo upload (multipart "file", ≤ 5 MB). Returns the stored avatar URL.
    /// </summary>
    public async Task<string?> UploadAvatarAsync(byte[] bytes, string fileName, CancellationToken ct = default) {
        // Extension is compared case-insensitively, so "PHOTO.PNG" is treated like ".png".
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        // Only .png and .webp get their own type; every other extension, including none, is
        // labeled image/jpeg.
        var mime = ext == ".png" ? "image/png" : ext == ".webp" ? "image/webp" : "image/jpeg";
        // Disposing the form after the request also disposes the byte content added to it.
        using var form = new MultipartFormDataContent();
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new(mime);
        // Field name is "file"; only the file name without its directory is sent.
        form.Add(content, "file", Path.GetFileName(fileName));
        // A non-2xx status throws ApiException carrying the server detail, so reaching the next
        // line means the upload succeeded.
        using var doc = await RawAsync(HttpMethod.Post, "profile/avatar", form, ct).ConfigureAwait(false);
        // Returns null when the response has no avatar_url property.
        return doc.RootElement.TryGetProperty("avatar_url", out var u) ? u.GetString() : null;
    }

    /// <summary>
    /// Starts the e-mail change with the current password; the new address is confirmed with the
    /// code passed to VerifyNewEmailAsync.
    /// </summary>
    public Task ChangeEmailAsync(string newEmail, string password, CancellationToken ct = default)
        => _api.PostJsonAsync("auth/change-email",
            new JsonObject { ["new_email"] = newEmail, ["password"] = password },
            AccountJson.Default.JsonElement, ct);

    /// <summary>
    /// Returns the confirmed address from the response, or null if the server sent none.
    /// </summary>
    public async Task<string?> VerifyNewEmailAsync(string code, CancellationToken ct = default)
        => (await _api.PostJsonAsync("auth/verify-new-email", new JsonObject { ["code"] = code },
            AccountJson.Default.EmailOut, ct).ConfigureAwait(false)).Email;

    /// <summary>API detail of change-email (current_password_invalid / email_already_in_use / …) →
    /// t() key of the message.</summary>
    public static string EmailError(ApiException e) => e.Detail switch {
        "current_password_invalid" => "acct.m.errpw",
        "email_already_in_use" => "acct.m.errinuse",
        _ => "acct.m.erremail",
    };

    /// <summary>
    /// Server call only; PasswordProblem is the local check for length and confirmation.
    /// </summary>
    public Task ChangePasswordAsync(string current, string next, CancellationToken ct = default)
        => _api.PostJsonAsync("auth/change-password",
            new JsonObject { ["current_password"] = current, ["new_password"] = next },
            AccountJson.Default.JsonElement, ct);

    /// <summary>t() key for a new password shorter than 8 characters or not matching its confirmation;
    /// <see langword="null"/> when both are valid.</summary>
    public static string? PasswordProblem(string next, string confirm) {
        // Length is checked first, so a short password that also mismatches reports pwshort.
        // Length counts UTF-16 units, not visible characters.
        if (next.Length < 8) return "acct.m.pwshort";
        if (next != confirm) return "acct.m.pwmismatch";
        return null;
    }

    /// <summary>
    /// Returns linked sign-in providers; ids correspond to the SocialProviders list at the end of
    /// the class.
    /// </summary>
    public Task<SigninMethods> SigninMethodsAsync(CancellationToken ct = default)
        => _api.GetAsync<SigninMethods>("auth/signin-methods", AccountJson.Default.SigninMethods, ct);

    /// <summary>Returns the authorization URL to open in the browser.</summary>
    public async Task<string?> LinkUrlAsync(string provider, CancellationToken ct = default)
        => (await _api.PostJsonAsync("auth/link-ticket", new JsonObject { ["provider"] = provider },
            AccountJson.Default.UrlOut, ct).ConfigureAwait(false)).Url;

    /// <summary>
    /// Returns the updated sign-in methods, so no separate reload is needed after unlinking.
    /// </summary>
    public Task<SigninMethods> UnlinkAsync(string provider, CancellationToken ct = default)
        => _api.PostJsonAsync("auth/social/unlink", new JsonObject { ["provider"] = provider },
            AccountJson.Default.SigninMethods, ct);

    /// <summary>
    /// Reads whether two-factor authentication is on.
    /// </summary>
    public Task<TwoFaStatus> TwoFaStatusAsync(CancellationToken ct = default)
        => _api.GetAsync<TwoFaStatus>("auth/2fa/status", AccountJson.Default.TwoFaStatus, ct);

    /// <summary>
    /// Posts an empty JSON object; the returned setup's QrDataUri is what QrBytes decodes into an
    /// image.
    /// </summary>
    public Task<TwoFaSetup> TwoFaSetupAsync(CancellationToken ct = default)
        => _api.PostJsonAsync("auth/2fa/setup", new JsonObject(), AccountJson.Default.TwoFaSetup, ct);

    /// <summary>Confirms with the first 6-digit code; the returned backup codes are shown ONCE.</summary>
    public Task<TwoFaVerified> TwoFaVerifyAsync(string code, CancellationToken ct = default)
        => _api.PostJsonAsync("auth/2fa/verify", new JsonObject { ["code"] = code },
            AccountJson.Default.TwoFaVerified, ct);

    /// <summary>
    /// Turning two-factor off requires both the password and a current code in one request.
    /// </summary>
    public Task TwoFaDisableAsync(string password, string code, CancellationToken ct = default)
        => _api.PostJsonAsync("auth/2fa/disable",
            new JsonObject { ["password"] = password, ["code"] = code },
            AccountJson.Default.JsonElement, ct);

    /// <summary>
    /// Static, so it is shared by every AccountService and every TelronexApi passed to
    /// VerifiedAsync. Its default has a minimum timestamp, so the first call always misses even for
    /// a null token.
    /// </summary>
    private static (DateTime At, string? Token, bool Ok) _verified;

    /// <summary>Identity confirmed? (GET api/kyc, cached for 10 minutes per token).</summary>
    public static async Task<bool> VerifiedAsync(TelronexApi api, string? token, CancellationToken ct = default) {
        // A cached answer is reused only for the same token and only within 10 minutes of when it
        // was stored.
        if (_verified.Token == token && DateTime.UtcNow - _verified.At < TimeSpan.FromMinutes(10)) return _verified.Ok;
        // If this call throws, the cache is left as it was.
        var k = await api.GetAsync<KycStatus>("api/kyc", AccountJson.Default.KycStatus, ct).ConfigureAwait(false);
        _verified = (DateTime.UtcNow, token, k.Verified);
        return k.Verified;
    }

    /// <summary>
    /// refreshIdentity switches to the refresh path; both paths return the same KycStatus shape.
    /// </summary>
    public Task<KycStatus> KycAsync(bool refreshIdentity = false, CancellationToken ct = default)
        => _api.GetAsync<KycStatus>(refreshIdentity ? "api/kyc/identity/refresh" : "api/kyc",
            AccountJson.Default.KycStatus, ct);

    /// <summary>
    /// Starts phone verification with the number and language code; the server result comes back as
    /// a KycResult even on a non-2xx status.
    /// </summary>
    public Task<KycResult> KycPhoneStartAsync(string phone, Lang lang, CancellationToken ct = default)
        => KycPostAsync("api/kyc/phone/start", new JsonObject { ["phone"] = phone, ["lang"] = Code(lang) }, ct);

    /// <summary>
    /// Submits the code received for the phone started above.
    /// </summary>
    public Task<KycResult> KycPhoneVerifyAsync(string code, CancellationToken ct = default)
        => KycPostAsync("api/kyc/phone/verify", new JsonObject { ["code"] = code }, ct);

    /// <summary>
    /// Starts the identity check in the given language.
    /// </summary>
    public Task<KycResult> KycIdentityStartAsync(Lang lang, CancellationToken ct = default)
        => KycPostAsync("api/kyc/identity/start", new JsonObject { ["lang"] = Code(lang) }, ct);

    /// <summary>Raw POST reading the body even on a non-2xx status.</summary>
    private async Task<KycResult> KycPostAsync(string path, JsonObject body, CancellationToken ct) {
        // Serializes the JsonObject to UTF-8 JSON text for the raw client.
        using var content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        // acceptAnyStatus makes an error response return its body instead of throwing, so failure
        // details reach the caller inside KycResult. Transport failures still throw ApiException.
        using var doc = await RawAsync(HttpMethod.Post, path, content, ct, acceptAnyStatus: true).ConfigureAwait(false);
        // A body of JSON null deserializes to null and is replaced by a not-ok result with no
        // further data.
        return JsonSerializer.Deserialize(doc.RootElement, AccountJson.Default.KycResult) ?? new KycResult(false, null, null);
    }

    /// <summary>Notification preferences, read from and written to the same endpoint.</summary>
    public Task<NotifPrefs> NotificationsAsync(CancellationToken ct = default)
        => _api.GetAsync<NotifPrefs>("api/ui/notification-prefs", AccountJson.Default.NotifPrefs, ct);

    /// <summary>
    /// Sends only the changed fields and returns the full preference state the server reports
    /// afterwards.
    /// </summary>
    public Task<NotifPrefs> SetNotificationAsync(JsonObject change, CancellationToken ct = default)
        => PutJson("api/ui/notification-prefs", change, ct);

    /// <summary>
    /// Typed PUT whose response is always read as NotifPrefs.
    /// </summary>
    private async Task<NotifPrefs> PutJson(string path, JsonObject body, CancellationToken ct) {
        return await _api.PutJsonAsync(path, body, AccountJson.Default.NotifPrefs, ct).ConfigureAwait(false);
    }

    /// <summary>API detail → t() key (phone/consent); other failures → generic message.</summary>
    public static string NotifError(ApiException e) => e.Detail switch {
        "bad_phone" => "acct.nt.bad_phone",
        "need_consent" => "acct.nc.need",
        _ => "acct.nt.err",
    };

    /// <summary>"1 credit" / "2 credits" (credit-deducting notifications).</summary>
    public static string Credits(int? cost, Lang lang) {
        // A missing cost counts as one credit.
        var n = cost ?? 1;
        // Singular key only for exactly 1: 1 gives "1 " plus acct.nt.credit1, while 0 or 3 use
        // acct.nt.creditN.
        return n + " " + Strings.Get(lang, n == 1 ? "acct.nt.credit1" : "acct.nt.creditN");
    }

    /// <summary>t() per-event key or server label (`labels` has per-language overrides).</summary>
    public static string EventLabel(NotifPrefs st, string channel, string ev, Lang lang) {
        // The SMS reminder has its own wording and is checked before the general per-event key.
        if (channel == "sms" && ev == "reminder") return Strings.Get(lang, "acct.nt.ev_reminder_sms");
        // A local translation for the event wins over any server label.
        if (Strings.Has(lang, "acct.nt.ev_" + ev)) return Strings.Get(lang, "acct.nt.ev_" + ev);
        // Server labels are looked up by language code first, then by event id; both maps must
        // contain the entries.
        if (st.Labels is { } l && l.TryGetValue(Strings.Code(lang), out var m) && m.TryGetValue(ev, out var s)) return s;
        // Last resort is the raw event id.
        return ev;
    }

    // ------------------------------------------------------------------
    // Devices + Formats + access
    // ------------------------------------------------------------------

    public Task<DevicesOut> DevicesAsync(CancellationToken ct = default)
        => _api.GetAsync<DevicesOut>("api/devices", AccountJson.Default.DevicesOut, ct);

    /// <summary>
    /// Sends PATCH through RawAsync; the returned document is disposed at once, because only
    /// success or the thrown ApiException matters.
    /// </summary>
    public async Task RenameDeviceAsync(string id, string name, CancellationToken ct = default) {
        using var content = new StringContent(new JsonObject { ["name"] = name }.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        (await RawAsync(new HttpMethod("PATCH"), "api/devices/" + Uri.EscapeDataString(id), content, ct).ConfigureAwait(false)).Dispose();
    }

    /// <summary>
    /// Marks the device as preferred by posting an empty object to its preferred path.
    /// </summary>
    public Task PreferDeviceAsync(string id, CancellationToken ct = default)
        => _api.PostJsonAsync("api/devices/" + Uri.EscapeDataString(id) + "/preferred",
            new JsonObject(), AccountJson.Default.JsonElement, ct);

    /// <summary>
    /// Device id is escaped into the path; a non-2xx status throws.
    /// </summary>
    public async Task RevokeDeviceAsync(string id, CancellationToken ct = default)
        => (await RawAsync(HttpMethod.Delete, "api/devices/" + Uri.EscapeDataString(id), null, ct).ConfigureAwait(false)).Dispose();

    /// <summary>Signs out every session of the app (the Sign out app action).</summary>
    public async Task SignOutAppAsync(AppSession app, CancellationToken ct = default) {
        // Uses the app's Ids list when it has at least one entry; otherwise falls back to the
        // single Id.
        foreach (var id in app.Ids is { Count: > 0 } ids ? ids : [app.Id]) {
            // Each session is deleted separately and ApiException is swallowed, so one failed
            // delete does not stop the rest. Cancellation still propagates.
            try { (await RawAsync(HttpMethod.Delete, "api/devices/apps/" + Uri.EscapeDataString(id), null, ct).ConfigureAwait(false)).Dispose(); }
            catch (ApiException) { }
        }
    }

    /// <summary>Returns the NEW access token (the old one is revoked). The caller swaps it into the session.</summary>
    public async Task<string?> DisconnectAllAsync(CancellationToken ct = default)
        => (await _api.PostJsonAsync("api/devices/disconnect-all", new JsonObject(), AccountJson.Default.AccessTokenOut, ct).ConfigureAwait(false)).AccessToken;

    /// <summary>
    /// A response without a device list yields an empty list instead of null.
    /// </summary>
    public async Task<List<TvDevice>> TvsAsync(CancellationToken ct = default)
        => (await _api.GetAsync<TvDevices>("tv/devices", AccountJson.Default.TvDevices, ct).ConfigureAwait(false)).Devices ?? [];

    /// <summary>
    /// Removes one TV device by escaped id.
    /// </summary>
    public async Task RevokeTvAsync(string id, CancellationToken ct = default)
        => (await RawAsync(HttpMethod.Delete, "tv/devices/" + Uri.EscapeDataString(id), null, ct).ConfigureAwait(false)).Dispose();

    /// <summary>
    /// Current format preferences, including the server's Auto map that FormatLabel falls back on.
    /// </summary>
    public Task<Formats> FormatsAsync(CancellationToken ct = default)
        => _api.GetAsync<Formats>("api/ui/formats", AccountJson.Default.Formats, ct);

    /// <summary>
    /// prefKey corresponds to the Key column of FormatRows, such as "fmt_date", and value to one of
    /// that row's options.
    /// </summary>
    public Task SetFormatAsync(string prefKey, string value, CancellationToken ct = default)
        => _api.PostJsonAsync("api/ui/prefs", new JsonObject { ["key"] = prefKey, ["value"] = value },
            AccountJson.Default.JsonElement, ct);

    /// <summary>The value as SHOWN on the row (explicit → its own label; auto → the resolved one appended).</summary>
    public static string FormatLabel(string row, string value, Formats? cur, Lang lang, DateTime? today = null) {
        // today is injectable so the example date rendered by Ex is predictable.
        var now = today ?? DateTime.Today;
        // Renders an option as shown to the user. Date patterns quote their separators so the
        // output keeps "/" or "-" regardless of culture, and unknown options are shown unchanged.
        string Ex(string v) => v switch {
            "dmy" => now.ToString("dd'/'MM'/'yyyy", CultureInfo.InvariantCulture),
            "mdy" => now.ToString("MM'/'dd'/'yyyy", CultureInfo.InvariantCulture),
            "ymd" => now.ToString("yyyy'-'MM'-'dd", CultureInfo.InvariantCulture),
            "c" => "°C",
            "f" => "°F",
            "metric" => Strings.Get(lang, "acct.fm.metric"),
            "imperial" => Strings.Get(lang, "acct.fm.imperial"),
            _ => v
        };
        // Explicit choices show their own label without any resolution.
        if (value != "auto") {
            // Temperature uses full names; any value other than "f" is shown as Celsius.
            if (row == "temp") return value == "f" ? "Fahrenheit (°F)" : "Celsius (°C)";
            return Ex(value);
        }
        // A country known from the PC's regional settings takes priority over the server's Auto
        // map.
        var c = RegionalFormats.PcCountry;
        // Picks the resolved option for the row from the country's defaults; rows other than date
        // and temp use Units.
        var derived = c is not null
            ? row switch { "date" => RegionalFormats.ByCountry(c).Date, "temp" => RegionalFormats.ByCountry(c).Temp, _ => RegionalFormats.ByCountry(c).Units }
            : cur?.Auto is { } m && m.TryGetValue(row, out var s) ? s : "";
        // Example: units on auto resolving to "imperial" shows the auto label plus " · mi, lb".
        // When nothing resolves, only the auto label is shown.
        return Strings.Get(lang, "acct.fm.auto") + (derived.Length > 0 ? " · " + (row == "units" ? (derived == "imperial" ? "mi, lb" : "km, kg") : Ex(derived)) : "");
    }

    // ------------------------------------------------------------------
    // Agents & TV — MCP, Alexa, developer keys
    // ------------------------------------------------------------------

    public async Task<List<McpLink>> McpLinksAsync(CancellationToken ct = default)
        => (await _api.GetAsync<McpLinks>("mcp/links", AccountJson.Default.McpLinks, ct).ConfigureAwait(false)).Links ?? [];

    /// <summary>
    /// A null id deletes the collection path itself; otherwise only the link with that escaped id
    /// is removed.
    /// </summary>
    public async Task McpUnlinkAsync(string? id, CancellationToken ct = default)
        => (await RawAsync(HttpMethod.Delete, id is null ? "mcp/links" : "mcp/links/" + Uri.EscapeDataString(id), null, ct).ConfigureAwait(false)).Dispose();

    /// <summary>
    /// Returns just the number of links, treating a missing list as 0.
    /// </summary>
    public async Task<int> AlexaLinksAsync(CancellationToken ct = default)
        => (await _api.GetAsync<AlexaLinks>("alexa/links", AccountJson.Default.AlexaLinks, ct).ConfigureAwait(false)).Links?.Count ?? 0;

    /// <summary>
    /// Deletes on the collection path, with no id.
    /// </summary>
    public async Task AlexaUnlinkAsync(CancellationToken ct = default)
        => (await RawAsync(HttpMethod.Delete, "alexa/links", null, ct).ConfigureAwait(false)).Dispose();

    /// <summary>
    /// Absolute URI built from the API base address and the language code.
    /// </summary>
    public static Uri AlexaConnectUrl(Lang lang) => new(TelronexApi.BaseUri, "alexa/connect?lang=" + Code(lang));

    /// <summary>Developer portal keys page in the reader's language (pt / es / en).</summary>
    public static Uri DeveloperUrl(Lang lang)
        => new("https://developer.telronex.com/" + (lang.Portuguese ? "pt" : lang == Lang.Es ? "es" : "en") + "/keys");

    /// <summary>
    /// Team endpoints send the same language code as the rest of the account calls.
    /// </summary>
    private string TeamLang(Lang lang) => Code(lang);

    // ------------------------------------------------------------------
    // Teams & seats. Everything lives under /api/team except the seat
    // checkout, which is a billing endpoint.
    // ------------------------------------------------------------------

    /// <summary>GET /api/team?lang= — the shared state payload.</summary>
    public Task<TeamState> TeamAsync(Lang lang, CancellationToken ct = default)
        => _api.GetAsync<TeamState>("api/team?lang=" + TeamLang(lang), AccountJson.Default.TeamState, ct);

    /// <summary>POST /api/team + <paramref name="path"/>?lang= (leave, roster, invite, seat-own, cancel-invite).</summary>
    public Task<TeamState> TeamPostAsync(string path, JsonObject body, Lang lang, CancellationToken ct = default)
        => _api.PostJsonAsync("api/team" + path + "?lang=" + TeamLang(lang), body, AccountJson.Default.TeamState, ct);

    /// <summary>POST /api/team/invite?lang=.</summary>
    public Task<TeamInviteOut> TeamInviteAsync(string email, string title, Lang lang, CancellationToken ct = default)
        => _api.PostJsonAsync("api/team/invite?lang=" + TeamLang(lang), new JsonObject { ["email"] = email, ["title"] = title },
            AccountJson.Default.TeamInviteOut, ct);

    /// <summary>GET /api/team/report?lang=.</summary>
    public Task<TeamReport> TeamReportAsync(Lang lang, CancellationToken ct = default)
        => _api.GetAsync<TeamReport>("api/team/report?lang=" + TeamLang(lang), AccountJson.Default.TeamReport, ct);

    /// <summary>GET /api/team/members/&lt;user_id&gt;/overview?lang= — per-member detail.</summary>
    public Task<TeamOverview> TeamOverviewAsync(string userId, Lang lang, CancellationToken ct = default)
        => _api.GetAsync<TeamOverview>("api/team/members/" + Uri.EscapeDataString(userId) + "/overview?lang=" + TeamLang(lang),
            AccountJson.Default.TeamOverview, ct);

    /// <summary>POST /billing/teams/checkout → checkout URL.</summary>
    public async Task<string?> TeamCheckoutAsync(string planId, string currency, string coupon, CancellationToken ct = default)
        => (await _api.PostJsonAsync("billing/teams/checkout", new JsonObject {
            ["plan_id"] = planId, ["period"] = "monthly", ["currency"] = currency,
            ["coupon_code"] = coupon.Trim().ToUpperInvariant()
        }, AccountJson.Default.UrlOut, ct).ConfigureAwait(false)).Url;

    /// <summary>pt-BR → brl / everything else eur.</summary>
    public static string TeamCurrency(Lang lang) => lang == Lang.Br ? "brl" : "eur";

    /// <summary>Server <c>detail</c> code of an ApiException (same extraction as EmailError).</summary>
    public static string ErrorText(ApiException e) => e.Detail ?? "";

    /// <summary>Deletion code by e-mail; returns the address it was sent to.</summary>
    public async Task<string?> DeleteCodeAsync(Lang lang, CancellationToken ct = default)
        => (await _api.PostJsonAsync("auth/delete-account/code", new JsonObject { ["lang"] = Code(lang) },
            AccountJson.Default.EmailOut, ct).ConfigureAwait(false)).Email;

    /// <summary>Deletes the account, confirmed by password or, without one, by the e-mailed code.</summary>
    public Task DeleteAccountAsync(string? password, string? emailCode, CancellationToken ct = default)
        => _api.PostJsonAsync("auth/delete-account",
            password is not null ? new JsonObject { ["password"] = password } : new JsonObject { ["email_code"] = emailCode ?? "" },
            AccountJson.Default.JsonElement, ct);

    /// <summary>API detail of delete-account → t() key.</summary>
    public static string DeleteError(ApiException e) => e.Detail switch {
        "auth_failed" or "code_invalid" or "code_expired" or "admin_account" or "wait" => "acct.del." + e.Detail,
        _ => "acct.del.fail",
    };

    /// <summary>
    /// Raw JSON request with the Bearer token. A non-2xx status throws <see cref="ApiException"/>
    /// with the server's <c>detail</c>, unless <paramref name="acceptAnyStatus"/> is set.
    /// </summary>
    private async Task<JsonDocument> RawAsync(HttpMethod method, string path, HttpContent? content, CancellationToken ct, bool acceptAnyStatus = false) {
        // Disposing the request also disposes the supplied content, which callers dispose again
        // through their own using statements.
        using var req = new HttpRequestMessage(method, path) { Content = content };
        // Token is read at send time; a null or empty token sends the request without
        // authorization.
        var token = _token();
        if (!string.IsNullOrEmpty(token)) req.Headers.Authorization = new("Bearer", token);
        HttpResponseMessage resp;
        try {
            // Network-level failures become ApiException with no status code, so callers handle
            // one exception type.
            resp = await _raw.SendAsync(req, ct).ConfigureAwait(false);
        } catch (HttpRequestException ex) {
            throw new ApiException(null, ex.Message);
        }
        // The response is disposed on every path; the JsonDocument parsed from its text does not
        // depend on it.
        using (resp) {
            // Body is read as text even for error statuses, so the server detail can be extracted.
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonDocument doc;
            // An empty or whitespace body, or text that is not valid JSON, becomes an empty object
            // instead of an error.
            try { doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text); }
            catch (JsonException) { doc = JsonDocument.Parse("{}"); }
            // On success or with acceptAnyStatus the caller owns the document and must dispose it.
            if (resp.IsSuccessStatusCode || acceptAnyStatus) return doc;
            // On failure the document is disposed once the detail has been copied out, before the
            // exception is thrown.
            using (doc) {
                string? detail = null;
                // detail is taken either as a string or from detail.message when it is an object;
                // any other shape leaves it null.
                if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("detail", out var d))
                    detail = d.ValueKind == JsonValueKind.String ? d.GetString() : d.ValueKind == JsonValueKind.Object && d.TryGetProperty("message", out var m) ? m.GetString() : null;
                // The message names method, path and numeric status, for example "DELETE
                // api/devices/x: 404", while the detail travels separately for the mapping
                // helpers.
                throw new ApiException(resp.StatusCode, $"{method} {path}: {(int)resp.StatusCode}", detail);
            }
        }
    }

    /// <summary>Provider list + label.</summary>
    public static readonly (string Id, string Name)[] SocialProviders = [
        ("google", "Google"), ("apple", "Apple"), ("microsoft", "Microsoft"), ("amazon", "Amazon")
    ];

    /// <summary>Format rows (Date / Temperature / Units).</summary>
    public static readonly (string Row, string Key, string[] Options)[] FormatRows =
    [
        ("date", "fmt_date", ["auto", "dmy", "mdy", "ymd"]),
        ("temp", "fmt_temp", ["auto", "c", "f"]),
        ("units", "fmt_units", ["auto", "metric", "imperial"]),
    ];
}
