using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Telronex.Core;

public static partial class MarkdownRenderer
{
    public static string ToHtml(string? src)
    {
        if (string.IsNullOrEmpty(src)) return "";
        var esc = WebUtility.HtmlEncode(src);

        // C-4: Balanced code blocks (```)
        var sb = new StringBuilder();
        var codeBlockStart = 0;
        var searchFrom = 0;
        while (searchFrom < esc.Length)
        {
            var fenceIdx = esc.IndexOf("```", searchFrom, StringComparison.Ordinal);
            if (fenceIdx < 0) break;
            var fenceEnd = esc.IndexOf("```", fenceIdx + 3, StringComparison.Ordinal);
            if (fenceEnd < 0) break;
            // append text before fence
            sb.Append(esc, codeBlockStart, fenceIdx - codeBlockStart);
            // extract content
            var content = esc.Substring(fenceIdx + 3, fenceEnd - fenceIdx - 3);
            // optional language hint: first line before newline
            var nlIdx = content.IndexOf('\n');
            var lang = "";
            if (nlIdx > 0 && nlIdx < 32 && content[..nlIdx].All(c => char.IsLetterOrDigit(c) || c == '-'))
            {
                lang = $" class=\"language-{WebUtility.HtmlEncode(content[..nlIdx])}\"";
                content = content[(nlIdx + 1)..];
            }
            sb.Append($"<pre><code{lang}>{content}</code></pre>");
            codeBlockStart = fenceEnd + 3;
            searchFrom = fenceEnd + 3;
        }
        sb.Append(esc, codeBlockStart, esc.Length - codeBlockStart);

        // Inline code, bold, italic, markdown links [text](url) and bare URLs in one pass;
        // a code block built above, then inline code, come first in the alternation so
        // their content is protected.
        esc = MarkdownInlineRx().Replace(sb.ToString(), m =>
        {
            if (m.Value.StartsWith("<pre>", StringComparison.Ordinal)) return m.Value;
            if (m.Groups[1].Success) return $"<code>{m.Groups[1].Value}</code>";
            if (m.Groups[2].Success) return $"<strong>{m.Groups[2].Value}</strong>";
            if (m.Groups[3].Success) return $"<em>{m.Groups[3].Value}</em>";
            if (m.Groups[4].Success)
                return $"<a href=\"{m.Groups[5].Value}\" target=\"_blank\" rel=\"noopener\">{m.Groups[4].Value}</a>";
            // Auto-link bare URLs — H-NEW-12: explicit target + rel
            return $"<a href=\"{m.Groups[6].Value}\" target=\"_blank\" rel=\"noopener\">{m.Groups[6].Value}</a>";
        });
        return esc;
    }

    [GeneratedRegex(@"<pre><code[^>]*>[\s\S]*?</code></pre>|`([^`]+)`|\*\*(.+?)\*\*|(?<=^|[\s(])\*(?!\s)([^*]+?)\*(?=[\s).,!?:;]|$)|\[([^\]]+)\]\((https?://[^\s)<>]+)\)|(?<=^|[\s(])(https?://[^\s<>)]+)")]
    private static partial Regex MarkdownInlineRx();

    // H-1: Bound [CARD:...] content to 3-900 chars so a malformed `[CARD:` with no `]`
    // can't scan to the end of the text.
    [GeneratedRegex(@"\[CARD:\s*(?<card>[^\]]{3,900})\]|(?:🎮\s*|📎\s*|📷\s*)?\[(?<l>[^\]]{1,90})\]\((?<u1>https://app\.telronex\.com/(?:api/files/[A-Za-z0-9_-]{10,64}/[^\s""<>)]+|static/games/[^\s""<>)]+|static/gen/[^\s""<>)]+))\)|(?:🎮\s*|📎\s*|📷\s*)?(?<u2>https://app\.telronex\.com/(?:api/files/[A-Za-z0-9_-]{10,64}/[^\s""<>)]+|static/games/[^\s""<>)]+|static/gen/[^\s""<>)]+))")]
    internal static partial Regex CardOrFileRx();

    // M-9: Validate generated-doc links against the expected shape.
    [GeneratedRegex(@"^/static/gen/[A-Za-z0-9_-]+/[A-Za-z0-9_.-]+$")]
    private static partial Regex GenDocUrlValid();

    static Func<string?, (string Id, string Title)?>? _resolveCard;
    public static void RegisterResolveCard(Func<string?, (string Id, string Title)?> fn) => _resolveCard = fn;

    public static string WithGameCardLinks(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var esc = WebUtility.HtmlEncode(text);
        // Capturing groups (the emoji prefix is non-capturing):
        //   m.Groups[1] = [CARD:id]    → card group
        //   m.Groups[2] = displayLabel → l group
        //   m.Groups[3] = linkUri      → u1 group (markdown form)
        //   m.Groups[4] = linkUri      → u2 group (bare form)
        return CardOrFileRx().Replace(esc, m => {
            if (!string.IsNullOrEmpty(m.Groups[1].Value))
            {
                if (_resolveCard is null) return m.Value;
                var card = _resolveCard(m.Groups[1].Value);
                if (card == null) return m.Value;
                // C-1: HTML-encode resolved card Title before injecting into markup.
                var safeTitle = WebUtility.HtmlEncode(card.Value.Title);
                return $"<a href=\"/cards/{card.Value.Id}\" class=\"card-ref\">🎮 {safeTitle}</a>";
            }
            var uriGroup = m.Groups[3].Success ? m.Groups[3] : m.Groups[4];
            if (!uriGroup.Success) return m.Value;
            var uri = new Uri(uriGroup.Value);
            if (uri.Host != "app.telronex.com") return m.Value;
            if (!uri.IsDefaultPort) return m.Value;
            if (uri.UserInfo.Length > 0) return m.Value;
            // H-2: Only allow the paths the chat actually links to.
            // Decode first so crafted encodings (`%3f`, `%00`, `\\`) can't sneak past prefix check.
            // Decoding twice catches double encoding (H-NEW-2).
            var decodedPath = Uri.UnescapeDataString(uri.AbsolutePath);
            var doubleDecoded = Uri.UnescapeDataString(decodedPath);
            if (decodedPath != doubleDecoded) return m.Value; // Reject if double encoding detected
            var isApiFile = uri.AbsolutePath.StartsWith("/api/files/", StringComparison.Ordinal);
            var isStaticGame = uri.AbsolutePath.StartsWith("/static/games/", StringComparison.Ordinal);
            // M-9: Generated-doc URLs also live on app.telronex.com.
            var decodedFull = decodedPath + (uri.Fragment ?? "") + (uri.Query ?? "");
            var isGenDoc = GenDocUrlValid().IsMatch(decodedFull);
            if ((!isApiFile && !isStaticGame && !isGenDoc) || decodedFull.IndexOf("..", StringComparison.Ordinal) >= 0)
                return m.Value;
            // H-1: Reject any path segment with line-separators / control chars / null bytes.
            foreach (var c in decodedFull)
            {
                if (char.IsControl(c) || c == '\0') return m.Value;
            }

            // Take the [label] text, if any, and keep only safe characters of it.
            var labelMatch = System.Text.RegularExpressions.Regex.Match(m.Value, @"\[([^\]]*)\]\(");
            var suppliedLabel = labelMatch.Success ? labelMatch.Groups[1].Value : "";
            var safeLabel = System.Text.RegularExpressions.Regex.Replace(suppliedLabel, "[^a-zA-Z0-9_]", "");
            var isHtmlFile = Regex.IsMatch(uri.AbsolutePath, @"\.(html?)$", RegexOptions.IgnoreCase);
            var isJs  = Regex.IsMatch(uri.AbsolutePath, @"\.(js)$", RegexOptions.IgnoreCase);
            var isCss = Regex.IsMatch(uri.AbsolutePath, @"\.(css)$", RegexOptions.IgnoreCase);
            var emoji = isHtmlFile ? "🎮" : (isJs || isCss) ? "📎" : "📎";
            var href = WebUtility.HtmlEncode(uri.AbsoluteUri);
            // H-2/H-3: Every file type opens in the in-app /static/play/ viewer in a new window.
            var srcLiteral = isHtmlFile
                ? $"const u='/static/play/{safeLabel}?u=' + encodeURIComponent(this.href);window.open(u, '_blank', 'noopener,noreferrer');"
                : $"window.open('/static/play/{safeLabel}?u=' + encodeURIComponent(this.href),'_blank','noopener,noreferrer');";
            var attrs = isHtmlFile
                ? $" onclick=\"{srcLiteral}\""
                : $" onclick=\"{srcLiteral}\"";
            return $"<a href=\"{href}\" class=\"file-link\"{attrs}>{emoji} <em>{safeLabel}</em></a>";
        });
    }
}
