using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Panel;

/// <summary>Guided first-use service: the canonical steps + the resolved state
/// (<c>GET /api/ui/first-steps</c>).</summary>
public sealed class FirstStepsService
{
    /// <summary>Canonical step keys, in order.</summary>
    public static readonly string[] Keys = { "interview", "brain", "channel", "try" };

    private readonly TelronexApi _api;
    public FirstStepsService(TelronexApi api) => _api = api;

    /// <summary>The step state; the caller treats null as "hide".</summary>
    public Task<FirstStepsState?> LoadAsync(CancellationToken ct = default)
        => _api.GetAsync("api/ui/first-steps", FirstStepsJson.Default.FirstStepsState, ct);

    /// <summary>Show rule on the canonical fields only: never show on zero steps and
    /// never when the state is missing.</summary>
    public static bool Show(FirstStepsState? s)
        => s is { Steps.Count: > 0 } && s.Done < s.Total;

    /// <summary>The AI's name: owner's first; else the business name (capitalised
    /// when it came back ALL CAPS); else "TELRONEX".</summary>
    public static string AiName(string? me, string? steps)
    {
        // Empty strings count as missing just like null, so an empty owner name falls through to
        // the business name.
        var n = !string.IsNullOrEmpty(me) ? me : !string.IsNullOrEmpty(steps) ? steps : "TELRONEX";
        // A name with no lowercase letters counts as all caps: "ACME" becomes "Acme". One-letter
        // names and the "TELRONEX" fallback stay as they are.
        if (n == n.ToUpperInvariant() && n.Length > 1 && n != "TELRONEX")
            n = n[..1] + n[1..].ToLowerInvariant();
        return n;
    }

    /// <summary>Fill the catalog macros the step title / description carry: {ai} + the
    /// article/pronoun macros. An unrecognised gender takes the feminine forms.</summary>
    public static string Fill(Lang lang, string text, string ai, string gender)
    {
        // Replaces only the first occurrence; later copies of the same macro stay in the text.
        static string First(string s, string what, string with)
        {
            int i = s.IndexOf(what, StringComparison.Ordinal);
            return i >= 0 ? s[..i] + with + s[(i + what.Length)..] : s;
        }
        var g = (gender ?? "").ToLowerInvariant();
        bool p2 = g is "male" or "masculino" or "homem", p3 = g is "neutral" or "neutro";
        // Neutral has its own forms only for pt and br; en and es fall to the feminine. Any other
        // language blanks every macro.
        var (art, ela, ela2, lhe) = Strings.Code(lang) switch
        {
            "pt" when p2 => ("o ", "ele", "", "lhe"),
            "pt" when p3 => ("", "", "", "lhe"),
            "pt" => ("a ", "ela", "", "lhe"),
            "br" when p2 => ("o ", "ele", "", ""),
            "br" when p3 => ("", "", "", ""),
            "br" => ("a ", "ela", "", ""),
            "en" when p2 => ("", "him", "he", ""),
            "en" => ("", "her", "she", ""),
            "es" when p2 => ("", "él", "", ""),
            "es" => ("", "ella", "", ""),
            _ => ("", "", "", ""),
        };
        // {ai}, {art} and {lhe} are filled once each; {ela2} and {ela} are replaced everywhere.
        return First(First(First(text, "{ai}", ai), "{art}", art).Replace("{ela2}", ela2).Replace("{ela}", ela), "{lhe}", lhe);
    }
}
