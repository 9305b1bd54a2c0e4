using System.Net;
using System.Text.RegularExpressions;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Help;

/// <summary>One run of an article's text: plain, bold, or a link.</summary>
public sealed record HelpRun(string Text, string? Link = null, bool Bold = false);

/// <summary>One block of an article: a "heading" (level 2 or 3), a paragraph "p" or a list item "li".</summary>
public sealed record HelpBlock(string Kind, int Level, IReadOnlyList<HelpRun> Runs)
{
    /// <summary>
    /// Runs are joined with nothing between them, so any spacing has to be inside the runs.
    /// </summary>
    public string Text => string.Concat(Runs.Select(r => r.Text));
}

/// <summary>
/// A policy or help document of the site (<c>{site}/{lang}/{slug}</c>), read from its HTML as the site has it:
/// the h1 is the title, a paragraph right under it the subtitle, then its headings, paragraphs and list items with
/// their bold and links.
/// </summary>
public sealed partial class HelpArticle
{
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public IReadOnlyList<HelpBlock> Blocks { get; init; } = [];

    /// <summary>The site; with a loopback test server the pages come from it.</summary>
    public static Uri Site => TelronexApi.IsLocalTest ? TelronexApi.BaseUri : new Uri("https://site.example/");

    /// <summary>The site has its pages in pt, es and en.</summary>
    public static string SiteLang(Lang lang) => lang.Code switch { "pt" or "br" => "pt", "es" => "es", _ => "en" };

    /// <summary>
    /// The slug is escaped as one path segment: "a/b" becomes "a%2Fb".
    /// </summary>
    public static Uri Url(string slug, Lang lang) => new(Site, SiteLang(lang) + "/" + Uri.EscapeDataString(slug));

    public static async Task<HelpArticle> LoadAsync(HttpClient http, string slug, Lang lang, CancellationToken ct = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 20-second cap is added to the caller's ct, and whichever comes first cancels.
        cts.CancelAfter(TimeSpan.FromSeconds(20));
        var html = await http.GetStringAsync(Url(slug, lang), cts.Token).ConfigureAwait(false);
        return Parse(html);
    }

    /// <summary>
    /// The backreference makes an element end at a closing tag of its own name. Being lazy, a
    /// nested element of the same name ends at the first close.
    /// </summary>
    [GeneratedRegex(@"<(script|style|nav|header|footer)\b.*?</\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Noise();

    /// <summary>
    /// Greedy, so it runs to the last closing tag of the same name.
    /// </summary>
    [GeneratedRegex(@"<(main|article)\b[^>]*>(.*)</\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Body();

    /// <summary>
    /// Lazy, so an li nested inside an li ends at the first &lt;/li&gt;.
    /// </summary>
    [GeneratedRegex(@"<(h1|h2|h3|p|li)\b[^>]*>(.*?)</\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Block();

    /// <summary>
    /// Group 1 is the href and 2 the link text; group 3 is strong or b and 4 its text.
    /// </summary>
    [GeneratedRegex(@"<a\b[^>]*\bhref\s*=\s*[""']([^""']*)[""'][^>]*>(.*?)</a\s*>|<(strong|b)\b[^>]*>(.*?)</\3\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Inline();

    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex Tag();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Space();

    /// <summary>Reads the article out of the page's HTML.</summary>
    public static HelpArticle Parse(string html)
    {
        // Noise goes first, so headings and links in a nav or footer never become blocks. A page
        // with neither main nor article keeps all of what is left.
        html = Noise().Replace(html, "");
        if (Body().Match(html) is { Success: true } body) html = body.Groups[2].Value;
        string title = "", subtitle = "";
        var blocks = new List<HelpBlock>();
        foreach (Match m in Block().Matches(html))
        {
            var tag = m.Groups[1].Value.ToLowerInvariant();
            var runs = Runs(m.Groups[2].Value);
            var text = string.Concat(runs.Select(r => r.Text)).Trim();
            if (text.Length == 0) continue;
            // Only the first non-empty h1 becomes the title, and later h1s are dropped.
            if (tag == "h1") { if (title.Length == 0) title = text; continue; }
            // A p is the subtitle only if no block came before it. A p before the h1 becomes a
            // block and leaves the subtitle empty.
            if (tag == "p" && title.Length > 0 && subtitle.Length == 0 && blocks.Count == 0) { subtitle = text; continue; }
            blocks.Add(tag switch
            {
                "h2" => new HelpBlock("heading", 2, runs),
                "h3" => new HelpBlock("heading", 3, runs),
                _ => new HelpBlock(tag, 0, runs),
            });
        }
        return new HelpArticle { Title = title, Subtitle = subtitle, Blocks = blocks };
    }

    private static List<HelpRun> Runs(string inner)
    {
        var runs = new List<HelpRun>();
        var at = 0;
        foreach (Match m in Inline().Matches(inner))
        {
            // The plain text between the previous match and this one.
            Add(runs, inner[at..m.Index], null, false);
            // The href is HTML-decoded, so "&amp;" in it becomes "&".
            if (m.Groups[1].Success) Add(runs, m.Groups[2].Value, WebUtility.HtmlDecode(m.Groups[1].Value), false);
            else Add(runs, m.Groups[4].Value, null, true);
            at = m.Index + m.Length;
        }
        Add(runs, inner[at..], null, false);
        // Only the outer ends of the block are trimmed. Spaces between runs stay, so words do not
        // run together.
        if (runs.Count > 0) runs[0] = runs[0] with { Text = runs[0].Text.TrimStart() };
        if (runs.Count > 0) runs[^1] = runs[^1] with { Text = runs[^1].Text.TrimEnd() };
        return runs;
    }

    private static void Add(List<HelpRun> runs, string html, string? link, bool bold)
    {
        // Only the exact lowercase "<br>" becomes a space. Tags are stripped before decoding, so
        // "&lt;b&gt;" stays as the visible text "<b>". Whitespace runs collapse to one space.
        var text = Space().Replace(WebUtility.HtmlDecode(Tag().Replace(html.Replace("<br>", " "), "")), " ");
        if (text.Length > 0) runs.Add(new HelpRun(text, link, bold));
    }
}
