/*
 * Rebuilds a newsletter preview from stored HTML in one left-to-right pass over regex tokens,
 * returning blocks plus an accent color. Parse strips the head, then keeps two stacks: open leaf
 * elements (Frame) that gather decoded text, and open td cells that mark the footer region or
 * gather product fields into a Cell. Blocks are emitted when a leaf or a product cell closes, and
 * inline style substrings decide their kind. Attrs parses attribute text and Clean normalizes
 * whitespace.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Telronex.Core.Newsletters;

// Turns stored newsletter HTML back into blocks.
public static partial class NewsletterHtml
{
    /// <summary>
    /// Group 1 is the closing slash, 2 the tag name, 3 the attribute text (quoted values may
    /// contain &gt;), and 4 a run of text between tags.
    /// </summary>
    [GeneratedRegex(@"<(/?)([a-zA-Z0-9]+)((?:[^>""']|""[^""]*""|'[^']*')*)>|([^<]+)", RegexOptions.Singleline)]
    private static partial Regex Tokens();

    /// <summary>
    /// The lazy match stops at the first closing head tag, and the head is removed before
    /// tokenizing so none of its content is parsed.
    /// </summary>
    [GeneratedRegex(@"<head.*?</head>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Head();

    /// <summary>
    /// Captures the attribute name, then its value as double-quoted (group 3), single-quoted (4) or
    /// unquoted (5).
    /// </summary>
    [GeneratedRegex(@"([a-zA-Z-]+)\s*=\s*(""([^""]*)""|'([^']*)'|([^\s>]+))")]
    private static partial Regex Attr();

    // Containers whose text is the element's own text; everything else
    // (table, tr, td, html, body...) is transparent structure
    static readonly HashSet<string> Leaf = ["h1", "h2", "p", "a", "div"];

    public static NlPreview Parse(string html)
    {
        html = Head().Replace(html ?? "", "");
        var blocks = new List<NlBlock>();
        var frames = new List<Frame>();
        // (hero, product awaiting name/price/desc)
        var cells = new List<(bool Hero, Cell? Product)>();
        // Kept unless a qualifying td appears; the last qualifying td wins.
        var color = "#4f46e5";

        foreach (Match m in Tokens().Matches(html))
        {
            // Text goes only to the innermost open leaf; text outside any leaf is dropped.
            if (m.Groups[4].Success)
            {
                if (frames.Count > 0)
                    frames[^1].Text.Append(System.Net.WebUtility.HtmlDecode(m.Groups[4].Value));
                continue;
            }
            var closing = m.Groups[1].Value == "/";
            var tag = m.Groups[2].Value.ToLowerInvariant();
            var attrs = closing ? new Dictionary<string, string>() : Attrs(m.Groups[3].Value);
            // Both values are read from the stacks before the current tag changes them. inProducts
            // is true while any open td has the light gray background, and cellProduct is the
            // innermost open td with class col.
            var inProducts = cells.Any(t => t.Hero);
            var cellProduct = cells.LastOrDefault(t => t.Product != null).Product;

            if (tag == "br")
            {
                if (frames.Count > 0)
                    frames[^1].Text.Append('\n');
            }
            else if (tag == "td")
            {
                if (!closing)
                {
                    // Removing spaces and lowercasing lets "Border-Radius: 8px" match the same as
                    // "border-radius:8px".
                    var style = attrs.GetValueOrDefault("style", "").Replace(" ", "").ToLowerInvariant();
                    if (attrs.TryGetValue("bgcolor", out var c) &&
                        Regex.IsMatch(c, "^#[0-9a-fA-F]{6}$") &&
                        style.Contains("border-radius:8px"))
                        color = c;
                    // Every opening td pushes an entry, so each closing td pops its own cell.
                    cells.Add((
                        style.Contains("background:#f9fafb"),
                        attrs.GetValueOrDefault("class") == "col" ? new Cell() : null));
                }
                else if (cells.Count > 0)
                {
                    var (_, product) = cells[^1];
                    cells.RemoveAt(cells.Count - 1);
                    // A product cell without a collected name yields no block, and its other
                    // fields are discarded.
                    if (product?.Name is { Length: > 0 } name)
                    {
                        blocks.Add(new NlBlock(NlKind.Product, name, product.Url,
                            product.Image, product.Price, product.Desc, null, product.Label));
                    }
                }
            }
            else if (tag == "img" && !closing)
            {
                // Images inside a hidden frame are skipped. Outside a product cell, height 48
                // marks a logo.
                if (!frames.Any(f => f.Hidden) && attrs.TryGetValue("src", out var src))
                {
                    if (cellProduct != null)
                        cellProduct.Image = src;
                    else
                        blocks.Add(new NlBlock(attrs.GetValueOrDefault("height") == "48" ? NlKind.Logo : NlKind.Image,
                            attrs.GetValueOrDefault("alt", ""), null, src, null, null, null, null));
                }
            }
            else if (Leaf.Contains(tag))
            {
                if (!closing)
                {
                    frames.Add(new Frame(tag, attrs));
                    continue;
                }
                // Pops to the latest frame with the same tag, discarding any unclosed frames above
                // it; a stray closing tag is ignored.
                var i = frames.FindLastIndex(f => f.Tag == tag);
                if (i < 0)
                    continue;
                var frame = frames[i];
                frames.RemoveRange(i, frames.Count - i);
                // A frame is skipped if it or any ancestor is hidden.
                if (frames.Any(f => f.Hidden) || frame.Hidden)
                    continue;
                var content = Clean(frame.Text.ToString());
                var style = frame.Style;
                // The divider and quote checks come before the empty check because those divs
                // carry no own text. A non-empty leaf directly inside a quote div overwrites that
                // div's Author rather than becoming a block, so the last one wins.
                if (tag == "div" && style.Contains("height:1px"))
                    blocks.Add(new NlBlock(NlKind.Divider, "", null, null, null, null, null, null));
                else if (tag == "div" && style.Contains("border-left:4px"))
                    blocks.Add(new NlBlock(NlKind.Quote, content, null, null, null, null, frame.Author, null));
                else if (content.Length == 0)
                {
                    // empty is no block
                }
                else if (frames.Count > 0 && frames[^1].Style.Contains("border-left:4px"))
                    frames[^1].Author = content;
                else if (tag == "a")
                {
                    // May be null when the link has no href.
                    var href = frame.Attrs.GetValueOrDefault("href");
                    if (cellProduct != null)
                    {
                        cellProduct.Url = href;
                        cellProduct.Label = content;
                    }
                    else if (inProducts)
                        blocks.Add(new NlBlock(NlKind.FooterLink, content, href, null, null, null, null, null));
                    else
                        blocks.Add(new NlBlock(NlKind.Button, content, href, null, null, null, null, null));
                }
                else if (cellProduct != null && tag == "div")
                {
                    // A product div is classed by style, and anything unmatched is taken as the
                    // price.
                    if (style.Contains("font-size:14px"))
                        cellProduct.Desc = content;
                    else if (style.Contains("color:#111827"))
                        cellProduct.Name = content;
                    else
                        cellProduct.Price = content;
                }
                else if (inProducts)
                    blocks.Add(new NlBlock(
                        style.Contains("font-weight:bold") ? NlKind.FooterBrand : NlKind.FooterText,
                        content, null, null, null, null, null, null));
                else
                    blocks.Add(new NlBlock(
                        tag switch
                        {
                            "h1" => NlKind.Title,
                            "h2" => NlKind.Heading,
                            "div" when style.Contains("font-size:22px") => NlKind.Brand,
                            "div" when style.Contains("font-size:13px") => NlKind.Small,
                            _ => NlKind.Text,
                        },
                        content, null, null, null, null, null, null));
            }
        }
        return new NlPreview(color, blocks);
    }

    /// <summary>
    /// Keys are case-insensitive, and a repeated attribute overwrites the earlier one.
    /// </summary>
    static Dictionary<string, string> Attrs(string s)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in Attr().Matches(s))
            d[m.Groups[1].Value] = System.Net.WebUtility.HtmlDecode(
                m.Groups[3].Success ? m.Groups[3].Value :
                m.Groups[4].Success ? m.Groups[4].Value : m.Groups[5].Value);
        return d;
    }

    /// <summary>
    /// Collapses whitespace per line but keeps the line breaks. For example, " a  b \n\n c " gives
    /// "a b\n\nc".
    /// </summary>
    static string Clean(string s) =>
        string.Join('\n', s.Replace('\u00A0', ' ').Split('\n').Select(l =>
            Regex.Replace(l, @"\s+", " ").Trim())).Trim('\n', ' ');

    /// <summary>
    /// Style is recomputed on each access, normalized the same way as td styles.
    /// </summary>
    private sealed class Frame(string tag, Dictionary<string, string> attrs)
    {
        public string Tag => tag;
        public Dictionary<string, string> Attrs => attrs;
        public string Style => attrs.GetValueOrDefault("style", "").Replace(" ", "").ToLowerInvariant();
        public StringBuilder Text { get; } = new();
        /// <summary>
        /// Filled in by a child leaf when this frame is a quote div.
        /// </summary>
        public string? Author { get; set; }
        public bool Hidden => Style.Contains("display:none");
    }

    /// <summary>
    /// Collects product fields while its td is open.
    /// </summary>
    private sealed class Cell
    {
        public string? Image, Name, Price, Desc, Url, Label;
    }
}
