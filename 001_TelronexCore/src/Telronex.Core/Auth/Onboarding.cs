using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Auth;

/// <summary>What the account still owes us, read from the /auth/me JSON.</summary>
public sealed record AccountSteps(bool NeedsProfile, bool OnboardingDone, bool IsRelayEmail, bool TermsAccepted,
    string? RealName, string? CompanyName)
{
    /// <summary>
    /// me must be a JSON object, because TryGetProperty throws on other kinds.
    /// </summary>
    public static AccountSteps Of(JsonElement me)
    {
        // Only a JSON true counts. A missing property, null, or the string "true" all read as
        // false.
        bool B(string n) => me.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.True;
        string S(string n) => me.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String
            ? (e.GetString() ?? "") : "";
        return new AccountSteps(
            B("needs_profile"),
            B("onboarding_done"),
            B("is_relay_email"),
            S("terms_accepted_at").Length > 0,
            S("real_name"),
            S("company_name"));
    }
}

/// <summary>A segment or subtype offered during onboarding.</summary>
public sealed record OnbChoice(string Id, string Icon, string Label, string Hint,
    IReadOnlyList<OnbChoice> Subtypes);

public sealed record OnbDone(bool KitApplied);

/// <summary>The onboarding steps, against the /auth/* endpoints.</summary>
public sealed class OnboardingService
{
    private readonly TelronexApi _api;
    public OnboardingService(TelronexApi api) => _api = api;

    public async Task<AccountSteps> StepsAsync(CancellationToken ct = default)
        => AccountSteps.Of(await _api.GetAsync<JsonElement>("auth/me", CoreJson.Default.JsonElement, ct).ConfigureAwait(false));

    /// <summary>The screens this account still owes, in order. The subtype screen follows the segment
    /// screen only when the chosen segment has subtypes.</summary>
    public static List<string> Screens(AccountSteps steps, IReadOnlyList<OnbChoice> segments, string segment)
    {
        var s = new List<string>();
        if (steps.NeedsProfile) s.Add("profile");
        if (!steps.OnboardingDone)
        {
            s.Add("segment");
            var c = segments.FirstOrDefault(g => g.Id == segment);
            // An unknown segment id, or a segment with no subtypes, adds no subtype screen.
            if (c is not null && c.Subtypes is { Count: > 0 }) s.Add("subtype");
        }
        return s;
    }

    /// <summary>Finishes the profile: the chosen name, the optional company, the terms and — when the account
    /// is on a relay address — a confirmed contact email. Returns null on success or a localisation KEY to
    /// show, which keeps strings in the clients and out of the core.</summary>
    public async Task<string?> CompleteAsync(AccountSteps steps, string name, string company, bool terms,
        Telronex.Core.I18n.Lang lang, string? email = null, string? emailCode = null,
        CancellationToken ct = default)
    {
        name = name.Trim();
        if (name.Length == 0) return "onb.err_name";
        // The terms box is required only while the account has not accepted them yet.
        if (!steps.TermsAccepted && !terms) return "onb.err_terms";
        email = email?.Trim() ?? "";
        emailCode = emailCode?.Trim() ?? "";
        // For a relay account the contact email is optional. Left empty, it skips these checks and
        // is not sent.
        if (steps.IsRelayEmail && email.Length > 0)
        {
            if (!email.Contains('@')) return "onb.err_email";
            if (emailCode.Length == 0) return "onb.need_code";
        }
        var body = new System.Text.Json.Nodes.JsonObject
        {
            ["real_name"] = name,
            ["company_name"] = company.Trim(),
            ["lang"] = Strings.Code(lang),
        };
        // accept_terms is sent only when the account has not accepted yet.
        if (!steps.TermsAccepted) body["accept_terms"] = true;
        if (steps.IsRelayEmail && email.Length > 0) { body["contact_email"] = email; body["email_code"] = emailCode; }
        try
        {
            await _api.PostJsonAsync<JsonElement>("auth/complete-profile", body,
                CoreJson.Default.JsonElement, ct).ConfigureAwait(false);
            return null;
        }
        catch (ApiException e)
        {
            var d = e.Detail ?? "";
            // The substrings are tested in order and the first match wins. A detail mentioning
            // both email_code and terms maps to onb.err_code; terms is checked last.
            return d.Contains("email_code", StringComparison.Ordinal) || d.Contains("bad_email", StringComparison.Ordinal) ? "onb.err_code"
                : d.Contains("email_taken", StringComparison.Ordinal) ? "onb.taken"
                : d.Contains("email_required", StringComparison.Ordinal) || d.Contains("invalid_email", StringComparison.Ordinal) ? "onb.err_email"
                : d.Contains("underage", StringComparison.Ordinal) ? "onb.err_underage"
                : d.Contains("terms", StringComparison.Ordinal) ? "onb.err_terms"
                : "onb.err_generic";
        }
    }

    /// <summary>Sends the code for the contact address. A throttled request counts as sent; any other
    /// failure returns false.</summary>
    public async Task<bool> SendEmailCodeAsync(string email, CancellationToken ct = default)
    {
        try
        {
            await _api.PostJsonAsync<JsonElement>("auth/send-email-code",
                new System.Text.Json.Nodes.JsonObject { ["email"] = email.Trim() }, CoreJson.Default.JsonElement, ct)
                .ConfigureAwait(false);
            return true;
        }
        catch (ApiException ex) when (ex.Status == System.Net.HttpStatusCode.TooManyRequests) { return true; }
        catch (ApiException) { return false; }
    }

    /// <summary>The segments and their subtypes to offer, in the given language.</summary>
    public async Task<IReadOnlyList<OnbChoice>> OptionsAsync(Telronex.Core.I18n.Lang lang, CancellationToken ct = default)
    {
        var r = await _api.GetAsync<JsonElement>("auth/onboarding/options?lang="
            + Telronex.Core.I18n.Strings.Code(lang), CoreJson.Default.JsonElement, ct).ConfigureAwait(false);
        // A missing or non-array segments property yields an empty list rather than an error.
        return r.TryGetProperty("segments", out var s) && s.ValueKind == JsonValueKind.Array
            ? Choices(s) : new List<OnbChoice>();
    }

    /// <summary>
    /// Non-object entries are skipped and missing fields become "". Subtypes are parsed recursively
    /// to whatever depth the JSON nests.
    /// </summary>
    internal static List<OnbChoice> Choices(JsonElement list) => list.EnumerateArray()
        .Where(e => e.ValueKind == JsonValueKind.Object)
        .Select(e => new OnbChoice(S(e, "id"), S(e, "icon"), S(e, "label"), S(e, "hint"),
            e.TryGetProperty("subtypes", out var sub) && sub.ValueKind == JsonValueKind.Array
                ? Choices(sub) : new List<OnbChoice>()))
        .ToList();

    /// <summary>Records the answers and applies the segment's starter kit; reports whether the kit was
    /// applied.</summary>
    public async Task<OnbDone> FinishAsync(string segment, string? subtype, Telronex.Core.I18n.Lang lang,
        CancellationToken ct = default)
    {
        var r = await _api.PostJsonAsync<JsonElement>("auth/onboarding", new System.Text.Json.Nodes.JsonObject
        {
            ["segment"] = segment,
            ["subtype"] = string.IsNullOrEmpty(subtype) ? null : subtype,
            ["plan"] = "free",
            ["lang"] = Telronex.Core.I18n.Strings.Code(lang),
        }, CoreJson.Default.JsonElement, ct).ConfigureAwait(false);
        // The kit counts as applied only for a literal true in an object response.
        return new OnbDone(r.ValueKind == JsonValueKind.Object
            && r.TryGetProperty("kit_applied", out var k) && k.ValueKind == JsonValueKind.True);
    }

    /// <summary>
    /// A missing, null or non-string property reads as "".
    /// </summary>
    internal static string S(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
}
