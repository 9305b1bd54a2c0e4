/*
 * Turns composer paragraphs into an HTML body and a plain-text alternative. Html walks the
 * paragraphs once and groups consecutive list or quote paragraphs into one ul, ol or blockquote.
 * Runs escapes each text run and wraps it in its formatting tags, and Line puts a br in a
 * paragraph with no text so it still shows as a line.
 */
using System.Text;

namespace Telronex.Core.Mailbox;

/// <summary>The editor-composer document -> HTML / text. One shared implementation.</summary>
public static class MailCompose
{
    /// <summary>Paragraphs to minimal HTML (div blocks, coalesced lists/quotes).</summary>
    public static string Html(IReadOnlyList<ComposePara> paras)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < paras.Count; i++)
        {
            var p = paras[i];
            if (p.Kind is "ul" or "ol")
            {
                sb.Append('<').Append(p.Kind).Append('>');
                // This loop moves i past every following paragraph of the same kind. For kinds ul,
                // ul, div it stops at 2, and the trailing i-- brings i back to 1 so the outer i++
                // lands on the div.
                for (; i < paras.Count && paras[i].Kind == p.Kind; i++)
                    sb.Append("<li>").Append(Runs(paras[i].Runs)).Append("</li>");
                sb.Append("</").Append(p.Kind).Append('>'); i--;
            }
            else if (p.Kind == "quote")
            {
                sb.Append("<blockquote>");
                for (; i < paras.Count && paras[i].Kind == "quote"; i++)
                    sb.Append("<div>").Append(Line(paras[i].Runs)).Append("</div>");
                sb.Append("</blockquote>"); i--;
            }
            else sb.Append("<div>").Append(Line(p.Runs)).Append("</div>");
        }
        return sb.ToString();
    }

    public static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>Plain text for the alternative part of a multipart message.</summary>
    public static string Text(IReadOnlyList<ComposePara> paras) => string.Join("\n", paras.Select(p => p.Text)).Trim();

    private static string Line(IReadOnlyList<MailRun> runs) => runs.All(r => r.Text.Length == 0) ? "<br>" : Runs(runs);

    private static string Runs(IReadOnlyList<MailRun> runs)
    {
        var sb = new StringBuilder();
        foreach (var r in runs)
        {
            if (r.Text.Length == 0) continue;
            // Escaping comes before the br swap so the inserted tags are not escaped themselves.
            string t = Esc(r.Text).Replace("\n", "<br>");
            if (r.Color is not null) t = $"<span style=\"color:{r.Color}\">{t}</span>";
            if (r.Underline) t = "<u>" + t + "</u>";
            if (r.Italic) t = "<i>" + t + "</i>";
            if (r.Bold) t = "<b>" + t + "</b>";
            // The link wraps outermost, and its href goes through Esc, which also escapes double
            // quotes inside the attribute.
            if (r.Link is not null) t = $"<a href=\"{Esc(r.Link)}\">{t}</a>";
            sb.Append(t);
        }
        return sb.ToString();
    }
}
