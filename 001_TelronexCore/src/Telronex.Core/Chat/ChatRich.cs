/*
 * Splits chat message text into an ordered list of RichPart pieces: plain text, cards written as
 * [CARD: ...], and links to hosted files or games, either as [label](url) or as a bare URL. Split
 * walks the matches of one generated regex and passes each to Make, which routes it to Card or
 * FileOrGame, then fills the gaps with trimmed text. Stored works on saved content instead,
 * pulling out lines that are only generated-file URLs. TagColor gives a color for the file tags
 * that FileOrGame produces.
 */
using System.Text.RegularExpressions;
using Telronex.Core.I18n;

namespace Telronex.Core.Chat;

public static partial class ChatRich
{
    /// <summary>
    /// The first form needs a 10–64 character id segment after api/files. The URL tail stops at
    /// whitespace, a double quote, angle brackets or ')', so the closing parenthesis of a markdown
    /// link is not taken into the URL.
    /// </summary>
    private const string RichUrl =
        @"https://app\.crm-portal\.example/(?:api/files/[A-Za-z0-9_-]{10,64}/[^\s""<>)]+" +
        @"|static/games/[^\s""<>)]+)";

    public static List<RichPart> Split(string text)
    {
        var parts = new List<RichPart>();
        var at = 0;

        // When Make rejects a match (a card with no title), at is left unchanged, so the raw text
        // of that match becomes part of the next text piece.
        foreach (Match m in Any().Matches(text))
        {
            var part = Make(m);
            if (part == null) continue;
            if (m.Index > at)
            {
                var before = text[at..m.Index].Trim();
                if (before.Length > 0) parts.Add(new RichPart(RichKind.Text, before, null, null, null, null, null));
            }
            parts.Add(part);
            at = m.Index + m.Length;
        }

        if (at < text.Length)
        {
            var tail = text[at..].Trim();
            // If no match was accepted, at is still 0 and the original text is kept untrimmed as
            // the only piece.
            if (tail.Length > 0) parts.Add(new RichPart(RichKind.Text, at == 0 ? text : text[at..].Trim(), null, null, null, null, null));
        }

        // This is reached only for empty or whitespace-only text, so callers always get at least
        // one part.
        if (parts.Count == 0) parts.Add(new RichPart(RichKind.Text, text, null, null, null, null, null));

        return parts;
    }

    private static RichPart? Make(Match m)
    {
        if (m.Groups["card"].Success) return Card(m.Groups["card"].Value);
        var url = m.Groups["u1"].Success ? m.Groups["u1"].Value : m.Groups["u2"].Value;
        var label = m.Groups["l"].Success ? m.Groups["l"].Value : "";
        return FileOrGame(url, label);
    }

    private static RichPart? Card(string body)
    {
        var bits = body.Split('|').Select(x => x.Trim()).ToArray();
        // A card needs a non-empty title before the first '|'. Returning null makes Split keep the
        // card as plain text.
        if (bits.Length == 0 || bits[0].Length == 0) return null;

        string? link = null;
        var rows = new List<(string L, string V)>();
        // Example: 'Acme | New lead | Open -> url1 | url2' gives title Acme, subtitle New lead,
        // one row (Open, url1) and url2 as the card link.
        foreach (var raw in bits.Skip(2))
        {
            // The arrow may arrive HTML-encoded as -&gt;. A row with an empty label or a rejected
            // URL is dropped and never becomes the card link.
            var kv = Regex.Split(raw, @"\s*-(?:>|&gt;)\s*");
            if (kv.Length > 1)
            {
                if (kv[0].Length > 0)
                {
                    var u = Safe(kv[1], true);
                    if (u != null) rows.Add((Strip(kv[0]), u));
                }
                continue;
            }
            link ??= Safe(kv[0], false);
        }

        return new RichPart(RichKind.Card, Strip(bits[0]),
            bits.Length > 1 && bits[1].Length > 0 ? Strip(bits[1]) : null, link, rows, null, null);
    }

    private static string Strip(string s) => s.Replace("<", "").Replace(">", "");

    /// <summary>
    /// With link true, plain http is also accepted; this is used for rows. The card link itself
    /// needs https. &amp;amp; is decoded before the check, and double quotes are percent-encoded in
    /// the result.
    /// </summary>
    private static string? Safe(string u, bool link)
    {
        u = u.Trim().Replace("&amp;", "&");
        var pat = link ? @"^https?://[^\s""'<>]+$" : @"^https://[^\s""'<>]+$";
        if (!Regex.IsMatch(u, pat)) return null;
        return u.Replace("\"", "%22");
    }

    public static RichPart FileOrGame(string url, string label)
    {
        if (url.Contains("/static/games/", StringComparison.Ordinal) ||
            Regex.IsMatch(url, @"\.html?(\?|$)", RegexOptions.IgnoreCase))
            return new RichPart(RichKind.Game, label.Length > 0 ? label : "Game", null, null, null, url, null);

        var last = url.Split('/').LastOrDefault() ?? "";
        // Example: a URL ending in report%20Q1.PDF?v=2 gives the name 'report Q1.PDF', the
        // extension pdf and the tag PDF. A name without a dot gets the tag FILE.
        var name = Uri.UnescapeDataString(last.Split('?')[0]);
        var ext = name.Contains('.') ? name[(name.LastIndexOf('.') + 1)..].ToLowerInvariant() : "";
        var tag = ext switch
        {
            "pdf" => "PDF", "doc" or "docx" => "DOC", "xls" or "xlsx" => "XLS", "csv" => "CSV",
            "txt" => "TXT", "zip" => "ZIP", "jpg" or "png" or "jpeg" or "webp" => "IMG",
            "ppt" or "pptx" => "PPT", _ => "FILE",
        };
        return new RichPart(RichKind.File, label.Length > 0 && !label.StartsWith("http", StringComparison.Ordinal) ? label : name,
            null, null, null, url, tag);
    }

    public static string TagColor(string tag) => tag switch
    {
        "PDF" => "#dc2626", "DOC" => "#2563eb", "XLS" or "CSV" => "#15803d", "PPT" => "#ea580c",
        "IMG" => "#7c3aed", "ZIP" => "#a16207", _ => "#475569",
    };

    /// <summary>
    /// The card form is tried first. The two link forms accept an optional leading emoji marker, so
    /// the marker is consumed together with the link instead of being left in the text.
    /// </summary>
    [GeneratedRegex("\\[CARD:\\s*(?<card>[^\\]]{3,900})\\]|(?:🎮\\s*|📎\\s*|📷\\s*)?\\[(?<l>[^\\]]{1,90})\\]\\((?<u1>" + RichUrl + ")\\)|(?:🎮\\s*|📎\\s*|📷\\s*)?(?<u2>" + RichUrl + ")")]
    private static partial Regex Any();

    public static (string Text, List<string> Images, List<FileRef> CsvFiles) Stored(string content)
    {
        var text = new List<string>();
        var images = new List<string>();
        var csv = new List<FileRef>();

        // Null content counts as empty. Each line is tested trimmed against a whole-line pattern,
        // but kept lines keep their own whitespace until the joined result is trimmed.
        foreach (var line in (content ?? "").Split('\n'))
        {
            var t = line.Trim();
            if (Gen().IsMatch(t))
            {
                if (t.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                    csv.Add(new FileRef(t.Split('/').Last(), t));
                else
                    images.Add(t);
            }
            else
            {
                text.Add(line);
            }
        }

        return (string.Join('\n', text).Trim(), images, csv);
    }

    [GeneratedRegex(@"^https://app\.crm-portal\.example/static/gen/[A-Za-z0-9_-]+/[A-Za-z0-9_.-]+$")]
    private static partial Regex Gen();
}
