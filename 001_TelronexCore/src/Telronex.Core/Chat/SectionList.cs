using System.Text.RegularExpressions;
using Telronex.Core.I18n;

namespace Telronex.Core.Chat;

/// <summary>Client side of /activity/&lt;section&gt; (SectionList.php): on
/// that URL the actual app of the section IS the answer — the same URL as the
/// chat panel state, so it's deep-linkable and quoted in replies
/// (NAV-PROTOCOL §6).</summary>
public static partial class SectionList
{
    /// Section slug + return-path for a section URL; null on any other one
    /// (deep record URLs included — the law quotes ONE canonical route,
    /// PANEL-POLICY §5).
    public static (string Path, string Ret)? Of(string path)
    {
        // Query and trailing slash are dropped first, so "/activity/leads/?x=1" is read as
        // "/activity/leads".
        var p = (path ?? "").Split('?')[0].TrimEnd('/');
        // Any path with a numeric or UUID-like segment, such as "/activity/leads/42", gives null.
        if (DeepRx().IsMatch(p)) return null;
        var m = ActivityRx().Match(p);
        if (m.Success)
        {
            var s = m.Groups[1].Value;
            // Meetings and newsletters return to their localised routes; other sections return to
            // their own URL.
            return s switch
            {
                "meetings" => ("/activity/meetings", "/reunioes"),
                "newsletters" => ("/activity/newsletters", "/newsletters"),
                _ => ("/activity/" + s, "/activity/" + s),
            };
        }
        return p switch
        {
            "/reunioes" => ("/activity/meetings", "/reunioes"),
            "/newsletters" => ("/activity/newsletters", "/newsletters"),
            _ => null,
        };
    }

    [GeneratedRegex(@"^/activity/(leads|contacts|clients|agenda|bookings|services|sales|events|visits|tasks|meetings|newsletters)$")]
    private static partial Regex ActivityRx();

    [GeneratedRegex(@"/(\d+|[0-9a-f]{8}-[0-9a-f-]{20,})(/|$)", RegexOptions.IgnoreCase)]
    private static partial Regex DeepRx();

    /// The greeting without markdown emphasis, cut to its first sentence of
    /// at least 40 chars when there is one.
    public static string Context(string greeting)
    {
        var clean = (greeting ?? "").Replace("**", "").Replace("*", "").Trim();
        var m = SentenceRx().Match(clean);
        return m.Success ? m.Value.Trim() : clean;
    }

    /// <summary>
    /// The lazy quantifier takes the shortest prefix of at least 40 chars that ends in . ! or ?
    /// followed by whitespace or end. Shorter text is returned whole.
    /// </summary>
    [GeneratedRegex(@"^[\s\S]{40,}?[.!?](\s|$)")]
    private static partial Regex SentenceRx();

    /// Localised route for a language code ("br" → "pt").
    public static string GreetingPage(Lang lang, string path)
    {
        var code = Strings.Code(lang);
        return "/" + (code == "br" ? "pt" : code) + path;
    }
}
