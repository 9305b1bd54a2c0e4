using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Telronex.Core.I18n;

namespace Telronex.Core.Billing;

/// <summary>One row in a checkout: a PLAN, a PHONE RENEWAL, or a PHONE ADD-ONLY
/// (first purchase → the reserved number). Period: monthly | yearly | two_year.</summary>
public sealed record CheckoutItem(
    string   Kind,
    string   Id,
    string   Period  = "monthly",
    bool     Trial   = false,
    string?  Coupon  = null,
    string?  Number  = null,             // phone add: the reserved E.164 number
    string?  Country = null,             // phone add: ISO country code
    bool     Renew   = false,            // phone renewal flag
    bool     Sms     = false,            // phone add: SMS option
    string?  Back    = null,             // return page after checkout
    string?  Shared  = null)             // phone re-share: the shared number
{
    /// <summary>Builds the phone line of a checkout. Null when there is neither a valid
    /// number, a renewal nor a valid shared number.</summary>
    public static CheckoutItem? Phone(string? phone, string? cc, bool renew, bool sms, Lang lang,
                                      string? shared = null)
    {
        // The number must be '+' followed by 8 to 15 digits, e.g. +351912345678. Anything else,
        // null included, is dropped silently rather than rejected.
        string? num = Regex.IsMatch(phone ?? "", @"^\+\d{8,15}$") ? phone : null;
        // A country is kept only as two uppercase letters, so "pt" is dropped.
        string? ctry = Regex.IsMatch(cc ?? "", @"^[A-Z]{2}$") ? cc : null;
        string? sh = Regex.IsMatch(shared ?? "", @"^\+\d{8,15}$") ? shared : null;
        // A line is worth sending only for a new number, a renewal or a re-share. A valid country
        // alone never makes one.
        if (num is null && !renew && sh is null) return null;
        // A phone line is always monthly, with no trial and no coupon, and returns to the page
        // given by BillingService.PhoneBack.
        return new CheckoutItem("phone", "", "monthly", false, null, num, ctry, renew, sms,
                                BillingService.PhoneBack(lang), sh);
    }

    // Per-kind predicates so both surfaces build the right request (team/solo plan, or phone).
    public bool IsPlan  => Kind == "plan";
    public bool IsPhone => Kind == "phone";
    /// <summary>
    /// Team plans are recognised only by the case-sensitive id prefix "teams_". Kind is not
    /// checked, so read this together with IsPlan.
    /// </summary>
    public bool IsTeam  => Id.StartsWith("teams_", StringComparison.Ordinal);
}

/// <summary>Whether a refund is possible, and how much would be sent back.</summary>
public sealed record RefundCheck(
    [property: JsonPropertyName("eligible")] bool Eligible,
    [property: JsonPropertyName("refund")]   double Refund,
    [property: JsonPropertyName("currency")] string? Currency,
    [property: JsonPropertyName("deadline")] string? Deadline,
    [property: JsonPropertyName("method")]   string? Method,
    [property: JsonPropertyName("full")]     bool Full,
    [property: JsonPropertyName("used_pct")] JsonElement? UsedPct,
    [property: JsonPropertyName("reason")]   string? Reason)
{
    // The used percentage with at most one decimal; "0" when it is not a number.
    public string Used => UsedPct is { ValueKind: JsonValueKind.Number }
        ? UsedPct.Value.GetDouble().ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) : "0";
}

/// <summary>What a refund produced: the amount refunded, or whether it went to review
/// or manual handling.</summary>
public sealed record RefundResult(
    [property: JsonPropertyName("ok")]       bool Ok,
    [property: JsonPropertyName("refunded")] double? Refunded,
    [property: JsonPropertyName("review")]   bool Review,
    [property: JsonPropertyName("manual")]   bool Manual,
    [property: JsonPropertyName("reason")]   string? Reason);
