/*
 * Keeps one compiled profanity pattern for the current language in static fields shared by every
 * caller, and masks text with it. LoadAsync fetches the pattern once per language code, Make
 * compiles it, and Mask uses the loaded pattern unless one is passed in. API, network and
 * cancellation failures keep the previous pattern and language.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Telronex.Core.Api;
using Telronex.Core.Crm;
using Telronex.Core.I18n;

namespace Telronex.Core.Chat;

/// <summary>Client-side profanity mask (mirrors panel.js corePanelMask): fetch
/// the per-language pattern once, mask hits with the captured prefix + one
/// star per non-whitespace char (at least three).</summary>
public static class Profanity
{
    static Regex? _rx;
    static string? _lang;

    public static async Task LoadAsync(TelronexApi api, Lang lang, CancellationToken ct = default)
    {
        var code = Strings.Code(lang);
        // A repeat call for the already loaded language returns without a request.
        if (_lang == code) return;
        try
        {
            var w = await api.GetAsync("widget/profanity.json?lang=" + code,
                ActivityBJson.Default.JsonObject, ct).ConfigureAwait(false);
            // If Make returns null, the language is still recorded, so Mask leaves text unchanged
            // until another language loads.
            _rx = Make(w["pattern"]?.ToString(), w["flags"]?.ToString());
            _lang = code;
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException) { }
    }

    /// Compiles the pattern; case-insensitive when the flags hold 'i'.
    public static Regex? Make(string? pattern, string? flags)
    {
        if (string.IsNullOrEmpty(pattern)) return null;
        var o = RegexOptions.CultureInvariant;
        // When flags are missing, the default "giu" contains 'i', so matching ignores case.
        if ((flags ?? "giu").Contains('i')) o |= RegexOptions.IgnoreCase;
        try { return new Regex(pattern, o, TimeSpan.FromMilliseconds(100)); }
        catch (ArgumentException) { return null; }
    }

    public static string Mask(string? text, Regex? rx = null)
    {
        rx ??= _rx;
        if (rx == null || string.IsNullOrEmpty(text)) return text!;
        try
        {
            return rx.Replace(text, m =>
            {
                // The first group, when it matched, is kept as a prefix. For example, the match
                // "the word" with group "the " becomes "the ****", and "xy" becomes "***".
                var g = m.Groups.Count > 1 && m.Groups[1].Success ? m.Groups[1].Value : "";
                var t = m.Value[g.Length..];
                return g + new string('*', Math.Max(3, t.Count(c => !char.IsWhiteSpace(c))));
            });
        }
        catch (RegexMatchTimeoutException) { return text; }
    }
}
