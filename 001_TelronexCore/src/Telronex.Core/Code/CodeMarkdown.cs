using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Telronex.Core.Code;

/// <summary>One block of a chat answer: a paragraph ("p"), a heading ("h"), a list item ("li") or a fenced
/// code block ("code", with its language and text).</summary>
public sealed record CodeBlock(
    string Kind,
    List<CodeSpan> Runs,
    string? Lang = null,
    string? CodeText = null,
    bool Ordered = false,
    int Number = 0);

/// <summary>The small markdown the coding chat writes: fenced code, headings, lists, and inline code,
/// bold and links; plus the reading of unified diffs.</summary>
public static partial class CodeMarkdown
{
    public static List<CodeBlock> Parse(string text)
    {
        var blocks = new List<CodeBlock>();
        var para = new List<string>();
        void Flush()
        {
            if (para.Count > 0) blocks.Add(new CodeBlock("p", Inline(string.Join("\n", para))));
            para.Clear();
        }

        var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var t = line.TrimStart();
            if (t.StartsWith("```", StringComparison.Ordinal))
            {
                Flush();
                var lang = t[3..].Trim();
                var code = new List<string>();
                for (i++; i < lines.Length && !lines[i].TrimStart().StartsWith("```", StringComparison.Ordinal); i++)
                    code.Add(lines[i]);
                blocks.Add(new CodeBlock("code", [], lang, string.Join("\n", code)));
                continue;
            }
            if (t.Length == 0) { Flush(); continue; }
            if (Heading().Match(t) is { Success: true } h)
            {
                Flush();
                blocks.Add(new CodeBlock("h", Inline(h.Groups[1].Value.Trim())));
                continue;
            }
            if (Bullet().Match(t) is { Success: true } b)
            {
                Flush();
                blocks.Add(new CodeBlock("li", Inline(b.Groups[1].Value)));
                continue;
            }
            if (Numbered().Match(t) is { Success: true } n)
            {
                Flush();
                blocks.Add(new CodeBlock("li", Inline(n.Groups[2].Value), Ordered: true,
                    Number: int.TryParse(n.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var k) ? k : 1));
                continue;
            }
            para.Add(line.TrimEnd());
        }
        Flush();
        return blocks;
    }

    /// <summary>The runs of one line: `code`, **bold**, [text](url) and bare http(s) links.</summary>
    public static List<CodeSpan> Inline(string text)
    {
        var runs = new List<CodeSpan>();
        var plain = new StringBuilder();
        void Plain()
        {
            if (plain.Length > 0) runs.Add(new CodeSpan(plain.ToString()));
            plain.Clear();
        }
        var at = 0;
        foreach (Match m in InlineRx().Matches(text ?? ""))
        {
            plain.Append(text![at..m.Index]);
            Plain();
            if (m.Groups["code"].Success) runs.Add(new CodeSpan(m.Groups["code"].Value, Code: true));
            else if (m.Groups["bold"].Success) runs.Add(new CodeSpan(m.Groups["bold"].Value, Bold: true));
            else if (m.Groups["label"].Success) runs.Add(new CodeSpan(m.Groups["label"].Value, Link: m.Groups["href"].Value));
            else runs.Add(new CodeSpan(m.Value, Link: m.Value));
            at = m.Index + m.Length;
        }
        plain.Append((text ?? "")[at..]);
        Plain();
        return runs;
    }

    /// <summary>How a unified-diff line is painted: "a" added, "r" removed, "h" a header, "" context.</summary>
    public static string DiffKind(string line) =>
        line.StartsWith("+++", StringComparison.Ordinal) || line.StartsWith("---", StringComparison.Ordinal) || line.StartsWith("@@", StringComparison.Ordinal) ? "h"
        : line.StartsWith('+') ? "a"
        : line.StartsWith('-') ? "r"
        : "";

    /// <summary>The lines (0-based, in the new file) a unified diff added or changed, and the first of them;
    /// a hunk that only removes marks the line where it removed. (-1 when there is none.)</summary>
    public static (List<int> Changed, int First) Changed(string diff)
    {
        var changed = new SortedSet<int>();
        var line = -1;
        foreach (var raw in (diff ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            if (Hunk().Match(raw) is { Success: true } h)
            {
                line = Math.Max(0, int.Parse(h.Groups[1].Value, CultureInfo.InvariantCulture) - 1);
                continue;
            }
            if (line < 0 || raw.StartsWith("+++", StringComparison.Ordinal) || raw.StartsWith("---", StringComparison.Ordinal)) continue;
            if (raw.StartsWith('+')) changed.Add(line++);
            else if (raw.StartsWith('-')) changed.Add(line);
            else if (raw.StartsWith(' ') || raw.Length == 0) line++;
        }
        var list = changed.ToList();
        return (list, list.Count > 0 ? list[0] : -1);
    }

    [GeneratedRegex(@"^#{1,6}\s+(.*)$")]
    private static partial Regex Heading();

    [GeneratedRegex(@"^[-*+]\s+(.*)$")]
    private static partial Regex Bullet();

    [GeneratedRegex(@"^(\d{1,4})[.)]\s+(.*)$")]
    private static partial Regex Numbered();

    [GeneratedRegex(@"^@@ -\d+(?:,\d+)? \+(\d+)(?:,\d+)? @@")]
    private static partial Regex Hunk();

    [GeneratedRegex(@"`(?<code>[^`\n]+)`|\*\*(?<bold>[^*\n]+)\*\*|\[(?<label>[^\]\n]+)\]\((?<href>https?://[^)\s]+)\)|https?://[^\s<>()\[\]`]+[^\s<>()\[\]`.,;:!?'""]")]
    private static partial Regex InlineRx();
}
