using Telronex.Core.Api;

namespace Telronex.Core.Account;

/// <summary>
/// The account's regional formats (date order, temperature, units), kept for the whole app.
/// <see cref="PcCountry"/> is the machine's region (from the locale), which decides what "auto" means.
/// </summary>
public static class RegionalFormats
{
    /// <summary>Region of this computer's locale (e.g. "PT"), or null when unknown (C / POSIX).</summary>
    public static string? PcCountry { get; set; }

    /// <summary>The formats last read from or saved to <c>api/ui/formats</c>; null until loaded.</summary>
    public static Formats? Current { get; set; }

    /// <summary>The country that decides regional defaults: the machine's, else the account's.</summary>
    public static string? Country => PcCountry ?? (Current?.Country is { Length: > 0 } c ? c.ToUpperInvariant() : null);

    // Year-first and month-first countries; everywhere else day/month/year.
    private static readonly HashSet<string> Ymd = ["CN", "JP", "KR", "TW", "HU", "LT", "MN", "IR", "SE"];
    /// <summary>
    /// A country may appear in several sets; each set decides only its own field. For example, "US"
    /// gives (mdy, f, imperial) and "LR" gives (dmy, f, imperial).
    /// </summary>
    private static readonly HashSet<string> Mdy = ["US", "PH", "FM", "MH", "PW"];
    private static readonly HashSet<string> Fahrenheit = ["US", "BS", "BZ", "KY", "PW", "LR", "FM", "MH"];
    private static readonly HashSet<string> Imperial = ["US", "LR", "MM"];

    /// <summary>The "auto" values for a country: date (dmy / mdy / ymd), temp (c / f), units (metric / imperial).</summary>
    public static (string Date, string Temp, string Units) ByCountry(string country)
    {
        // Trimmed and upper-cased, so "us " matches "US". An unknown code or "" gives (dmy, c,
        // metric).
        var c = country.Trim().ToUpperInvariant();
        return (Ymd.Contains(c) ? "ymd" : Mdy.Contains(c) ? "mdy" : "dmy",
            Fahrenheit.Contains(c) ? "f" : "c",
            Imperial.Contains(c) ? "imperial" : "metric");
    }

    /// <summary>Keeps <paramref name="formats"/> as the current ones.</summary>
    public static void Apply(Formats? formats) => Current = formats;

    /// <summary>Reads the account's formats; a failure leaves the current ones.</summary>
    public static async Task LoadAsync(TelronexApi api, CancellationToken ct = default)
    {
        // Server errors, network errors and cancellation are all swallowed, so Current keeps its
        // last value (null if nothing was loaded yet).
        try
        {
            Apply(await api.GetAsync("api/ui/formats", AccountJson.Default.Formats, ct).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { }
    }
}
