using System.Globalization;
using System.Text.RegularExpressions;

namespace Telronex.Core.Chat;

/// Bloques por encima del parser inline ChatText: párrafos, listas · •, encabezados, enlace [t](url),
/// **negrita**, *cursiva*, `código` y URLs en texto.
/// Sin parser externo: aquí solo patrones muy acotados de bloque/inline.
public static partial class ChatMarkdown
{
    [GeneratedRegex(@"```([a-zA-Z]*)\n?([\s\S]*?)```")] private static partial Regex FenceRx();   // code o texto (email…)
    [GeneratedRegex(@"^\s*[-*•]\s+(.*)$")] private static partial Regex BulletRx();
    [GeneratedRegex(@"^\s*\d{1,2}[.)]\s+(.*)$")] private static partial Regex NumberRx();
    [GeneratedRegex(@"^\s*#{1,4}\s+(.*)$")] private static partial Regex HeadingRx();
    [GeneratedRegex(@"^(copy|text|txt|email|nota|note|plain)$", RegexOptions.IgnoreCase)] private static partial Regex ProseRx();
    [GeneratedRegex(@"`([^`]+)`|\*\*(.+?)\*\*|(?<=^|[\s(])\*(?!\s)([^*]+?)\*(?=[\s).,!?:;]|$)|\[([^\]]+)\]\((https?://[^\s)<>]+)\)|(?<=^|[\s(])(https?://[^\s<>)]+)")]
    private static partial Regex InlineRx();

    public static (List<ChatBlock> Blocks, List<string> Images) Parse(string text)
    {
        var (_, images) = ChatText.Parse(text ?? "");
        // Only images that ChatText recognised are removed; any other ![alt](url) stays as literal
        // text.
        var head = Regex.Replace(text ?? "", @"!\[([^\]]*)\]\(\s*(\S+?)\s*\)", m => images.Contains(m.Groups[2].Value) ? "" : m.Value);
        var codes = new List<ChatCode>();
        string prep = FenceRx().Replace(head.Replace("\r\n", "\n"),
            m => { codes.Add(new ChatCode(m.Groups[2].Value.TrimEnd('\n'), ProseRx().IsMatch(m.Groups[1].Value))); return "\u0001" + (codes.Count - 1) + "\u0001"; });
        var blocks = new List<ChatBlock>();
        var para = new List<IReadOnlyList<ChatSpan>>();
        List<IReadOnlyList<ChatSpan>>? items = null;
        bool ordered = false;
        void FlushPara() { if (para.Count > 0) blocks.Add(new ChatParagraph([.. para])); para.Clear(); }
        void FlushList() { if (items != null) blocks.Add(new ChatList(ordered, items)); items = null; }

        foreach (string raw in prep.Split('\n'))
        {
            // A blank line ends both the open paragraph and the open list.
            if (string.IsNullOrWhiteSpace(raw)) { FlushPara(); FlushList(); continue; }
            var cm = Regex.Match(raw, @"^\s*\u0001(\d+)\u0001\s*$");
            // A placeholder counts only when it is alone on its line; with other text on the same
            // line, the marker stays inside paragraph text.
            if (cm.Success) { FlushPara(); FlushList(); blocks.Add(codes[int.Parse(cm.Groups[1].Value, CultureInfo.InvariantCulture)]); continue; }
            Match m;
            if ((m = BulletRx().Match(raw)).Success || (m = NumberRx().Match(raw)).Success)
            {
                // The bullet test runs first, so ord is true only when the line failed BulletRx
                // and matched the numbered pattern.
                bool ord = !BulletRx().IsMatch(raw);
                FlushPara();
                // Switching between bullets and numbers closes the current list and opens a new
                // one, while consecutive items of the same kind join it.
                if (items == null || ordered != ord) { FlushList(); items = new(); ordered = ord; }
                items.Add(Inline(m.Groups[1].Value));
            }
            else if ((m = HeadingRx().Match(raw)).Success)
            {
                FlushPara(); FlushList();
                blocks.Add(new ChatHeading(Inline(m.Groups[1].Value)));
            }
            else { FlushList(); para.Add(Inline(raw)); }
        }
        FlushPara(); FlushList();
        return (blocks, images);
    }

    public static List<ChatSpan> Inline(string line)
    {
        var spans = new List<ChatSpan>();
        int last = 0;
        foreach (Match m in InlineRx().Matches(line))
        {
            // Text between matches is kept as plain spans, so no characters of the line are lost.
            if (m.Index > last) spans.Add(new(ChatSpanKind.Text, line[last..m.Index]));
            if (m.Groups[1].Success) spans.Add(new(ChatSpanKind.Code, m.Groups[1].Value));
            else if (m.Groups[2].Success) spans.Add(new(ChatSpanKind.Bold, m.Groups[2].Value));
            else if (m.Groups[3].Success) spans.Add(new(ChatSpanKind.Italic, m.Groups[3].Value));
            else if (m.Groups[4].Success) spans.Add(new(ChatSpanKind.Link, m.Groups[4].Value, m.Groups[5].Value));
            else
            {
                // URL suelto en el texto → enlace, sin la puntuación final.
                string u = m.Groups[6].Value.TrimEnd('.', ',', ';', ':', '!', '?', '\'', '"');
                spans.Add(new(ChatSpanKind.Link, u, u));
                if (u.Length < m.Length) spans.Add(new(ChatSpanKind.Text, m.Value[u.Length..]));
            }
            last = m.Index + m.Length;
        }
        if (last < line.Length) spans.Add(new(ChatSpanKind.Text, line[last..]));
        return spans;
    }
}
