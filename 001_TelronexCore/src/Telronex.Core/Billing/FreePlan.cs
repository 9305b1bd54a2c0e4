using System.Globalization;
using System.Text.RegularExpressions;
using Telronex.Core.I18n;

namespace Telronex.Core.Billing;

/// <summary>Free-plan formatting: the one-time trial and the renewing free plan are distinct.</summary>
public static class FreePlan
{
    private static readonly Regex Number = new(@"\d(?:[\d.,]|\u00A0|\u202F)*");

    /// <summary>
    /// Fills the "{{free_n}}" placeholder (or rewrites the quantity on the legacy
    /// "Up to N free per period" wording); noNumber when absent or unsupported.
    /// </summary>
    public static string Line(string text, int? n, string noNumber)
    {
        // Null, zero and negative counts all take the no-number branch.
        if (n is > 0)
        {
            // Invariant culture keeps the count free of culture-specific group separators.
            var v = n.Value.ToString(CultureInfo.InvariantCulture);
            // Only the first number is rewritten; text with no digit comes back unchanged.
            return text.Contains("{{free_n}}", StringComparison.Ordinal)
                ? text.Replace("{{free_n}}", v, StringComparison.Ordinal)
                : Number.Replace(text, v, 1);
        }
        // An unfilled placeholder is never shown raw; plain text without one is kept as is.
        return text.Contains("{{", StringComparison.Ordinal) ? noNumber : text;
    }

    /// <summary>One-time trial label ("2 months free - one time"); number only when known.</summary>
    public static string TryLabel(Lang lang, int trialDays)
        => trialDays > 0
            ? Strings.Get(lang, "bill.bt_bill_try").Replace("{n}",
                trialDays.ToString(CultureInfo.InvariantCulture),
                StringComparison.Ordinal)
            : Strings.Get(lang, "bill.bt_bill_try_nonum");

    /// <summary>"…then renews automatically every month", chosen by the free period.</summary>
    public static string RenewsWait(Lang lang, string? period)
        => Strings.Get(lang, period switch
        {
            "week" or "weekly" => "bill.foot_wait_week",
            "month" or "monthly" => "bill.foot_wait_month",
            "day" or "daily" => "bill.foot_wait_day",
            _ => "bill.foot_wait",
        });
}
