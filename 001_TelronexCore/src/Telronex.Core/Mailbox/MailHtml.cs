/*
 * Turns an email into a flat list of MailBlock paragraphs made of styled MailRun text, for a
 * reading pane that draws runs rather than a DOM. Parse splits the HTML into comment, tag and text
 * tokens with one regex. Open inline elements sit on a Frame stack, and each text token becomes a
 * run whose style is folded from that stack. Block tags flush the runs gathered so far into a
 * block. List, blockquote and pre counters decide each block's kind, depth and whitespace
 * handling. Source instead returns HTML for display, wrapping a plain body in a styled div with
 * anchors, and both paths rewrite a fixed set of cid: image references to absolute URLs.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace Telronex.Core.Mailbox;

/// <summary>HTML email → blocks. Because the reading pane is a native control we need runs out, not a DOM.</summary>
public static partial class MailHtml
{
    /// <summary>
    /// Tags with no closing form; they never push a frame and never change the skip depth.
    /// </summary>
    static readonly HashSet<string> Void = new(["br", "img", "hr", "meta", "link", "input", "col", "area", "base", "wbr", "source", "param", "track", "embed"]);
    /// <summary>
    /// Elements whose whole content is dropped; opening one starts skipping mode until its matching
    /// close.
    /// </summary>
    static readonly HashSet<string> Skip = new(["head", "style", "script", "title", "noscript", "template", "object", "iframe", "svg", "select", "textarea", "button", "video", "audio", "map"]);
    /// <summary>
    /// Opening or closing any of these ends the current paragraph through Flush.
    /// </summary>
    static readonly HashSet<string> Blocks = new(["p", "div", "table", "tbody", "thead", "tfoot", "tr", "h1", "h2", "h3", "h4", "h5", "h6", "blockquote", "ul", "ol", "li", "center", "section", "article", "header", "footer", "pre", "dl", "dt", "dd", "address", "form", "main", "nav", "aside", "figure", "figcaption", "body", "html"]);

    public static string Source(MailItem m)
    {
        var html = m.Html ?? "";
        // The plain body is HTML-encoded before Linkify, so URLs become anchors while any markup
        // in the text stays literal.
        if (html.Length == 0)
            html = $"<div style=\"font-family:Arial,sans-serif;font-size:14px;white-space:pre-wrap;color:#1f2937\">{Linkify(WebUtility.HtmlEncode(m.Body ?? ""))}</div>";
        return CidRx().Replace(html, "https://app.telronex.example/static/$1.png");
    }

    public static List<MailBlock> Of(MailItem m)
    {
        // A whitespace-only Html counts as absent here, while Source only falls back on a truly
        // empty string.
        if (!string.IsNullOrWhiteSpace(m.Html))
            return Parse(CidRx().Replace(m.Html, "https://app.telronex.example/static/$1.png"));
        return FromText(m.Body ?? "");
    }

    /// <summary>Quoted/plain body as runs so the link colour comes from <b>Theme</b>.</summary>
    public static List<MailBlock> FromText(string text)
    {
        var blocks = new List<MailBlock>();
        // Removing CR makes CRLF and LF split alike. Each line becomes one "p" block, and an empty
        // line keeps a single empty run so blank lines survive as spacing.
        foreach (var line in text.Replace("\r", "").Split('\n'))
        {
            var runs = new List<MailRun>();
            var i = 0;
            foreach (Match m in UrlRx().Matches(line))
            {
                if (m.Index > i) runs.Add(new MailRun(line[i..m.Index]));
                runs.Add(new MailRun(m.Value, Link: m.Value));
                i = m.Index + m.Length;
            }
            if (i < line.Length) runs.Add(new MailRun(line[i..]));
            blocks.Add(new("p", runs.Count > 0 ? runs : [new MailRun("")]));
        }
        while (blocks.Count > 0 && blocks[^1].Text.Trim().Length == 0) blocks.RemoveAt(blocks.Count - 1);
        return blocks;
    }

    /// <summary>
    /// Forgiving; never throws on real-world mail. LinkedIn/Outlook email is tag-soup - sometimes
    /// worse. Lost styling degrades to plain text rather than failing.
    /// </summary>
    public static List<MailBlock> Parse(string html)
    {
        // runs is the paragraph being built; inline holds small images until that paragraph
        // flushes, so they land right after it.
        var blocks = new List<MailBlock>();
        var runs = new List<MailRun>();
        var inline = new List<MailBlock>();
        var stack = new List<Frame>();
        // One entry per open ul/ol, with whether it is ordered and how many li it has numbered so
        // far.
        var lists = new List<(bool Ordered, int N)>();
        var quote = 0; var pre = 0;
        string kind = "p"; string? bullet = null; int depth = 0;
        // skipping names the element whose content is being dropped; skipDepth counts nested opens
        // of that same name.
        string? skipping = null; var skipDepth = 0;

        // The last two alternatives match any text and a lone "<", so a stray bracket becomes text
        // instead of stalling the scan.
        foreach (Match t in TokenRx().Matches(html))
        {
            var tag = t.Groups["tag"].Value.ToLowerInvariant();
            var closing = t.Groups["close"].Success && t.Groups["close"].Value == "/";
            var isTag = tag.Length > 0;

            if (skipping != null)
            {
                if (isTag && tag == skipping && !Void.Contains(tag))
                {
                    // For <div hidden><div></div></div> the depth goes 1, 2, 1, 0. Other tag names
                    // inside are ignored, and a self-closing form adds nothing.
                    skipDepth += closing ? -1 : (t.Value.EndsWith("/>") ? 0 : 1);
                    if (skipDepth == 0) skipping = null;
                }
                continue;
            }
            if (!isTag)
            {
                // Comments, CDATA, doctypes and processing instructions all begin "<!" or "<?" and
                // produce no output.
                if (!t.Value.StartsWith("<!", StringComparison.Ordinal) && !t.Value.StartsWith("<?", StringComparison.Ordinal))
                    Text(t.Value);
                continue;
            }

            var attrs = t.Groups["attrs"].Value;
            var style = Attr(attrs, "style")?.ToLowerInvariant() ?? "";

            // Only opening tags start a skip; a hidden void or self-closing tag has no content, so
            // it is just ignored.
            if (!closing && (Skip.Contains(tag) || Hidden(style, attrs)))
            {
                if (!Void.Contains(tag) && !t.Value.EndsWith("/>")) { skipping = tag; skipDepth = 1; }
                continue;
            }

            switch (tag)
            {
                case "br": runs.Add(Run("\n")); break;

                case "hr":
                    Flush(); blocks.Add(new("hr", [])); break;

                case "img":
                {
                    var src = Attr(attrs, "src") ?? "";
                    // The width attribute wins over CSS width; a percentage or "auto" gives null.
                    var w = Px(Attr(attrs, "width")) ?? Px(CssValue(style, "width"));
                    var h = Px(Attr(attrs, "height")) ?? Px(CssValue(style, "height"));
                    // 1px tracking pixel.
                    if (w <= 2 && h <= 2) break;
                    if (!src.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                        !src.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                        !src.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) break;
                    // The image takes the innermost enclosing link and carries it on an empty-text
                    // run.
                    var link = stack.LastOrDefault(f => f.Link != null)?.Link;
                    // An image gets its own block when either side is unknown or over 64, or when
                    // the line has no visible text yet. A 40x40 icon after "Follow us" instead
                    // waits in inline and follows that paragraph.
                    var own = w is > 64 or null || h is > 64 or null ||
                        !runs.Any(r => r.Text.Trim().Length > 0);
                    if (own) Flush();
                    // An inline logo belongs to the line it's on, and follows it; anything bigger is its own block.
                    (own ? blocks : inline).Add(new("img", link == null ? [] : [new MailRun("", Link: link)], Src: src, Width: w ?? 0, Height: h ?? 0, Depth: quote));
                    break;
                }

                case var t2 when t2 is "td" or "th":
                    // Cells don't flush, so the cells of a row read as one line; th adds a bold
                    // frame.
                    if (!closing)
                    {
                        if (tag == "th") stack.Add(new Frame { Tag = tag, Bold = true });
                    }
                    else
                    {
                        // Adds a two-space separator unless the text already ends in a space or
                        // newline.
                        if (runs.Count > 0 && !runs[^1].Text.EndsWith(' ') && !runs[^1].Text.EndsWith('\n'))
                            runs.Add(Run("  "));
                        if (tag == "th") Pop(stack, tag);
                    }
                    break;

                case var t2 when Blocks.Contains(t2):
                    Flush();
                    switch (tag)
                    {
                        case "ul": case "ol":
                            // A close with no open list is ignored.
                            if (closing) { if (lists.Count > 0) lists.RemoveAt(lists.Count - 1); }
                            else lists.Add((tag == "ol", 0));
                            break;
                        case "li":
                            if (!closing)
                            {
                                // Depth is at least 1, so an li outside any list still indents. In
                                // an ordered list the counter rises per item, so the third li gets
                                // "3.".
                                kind = "li"; depth = Math.Max(1, lists.Count);
                                if (lists.Count > 0 && lists[^1].Ordered) { lists[^1] = (true, lists[^1].N + 1); bullet = $"{lists[^1].N}."; }
                                else bullet = "•";
                            }
                            else { kind = "p"; bullet = null; depth = 0; }
                            break;
                        case "blockquote":
                            // Clamped at zero so extra closing tags can't drive the count
                            // negative.
                            quote += closing ? -1 : 1; quote = Math.Max(0, quote); break;
                        case "pre":
                            pre += closing ? -1 : 1; pre = Math.Max(0, pre); break;
                        // Headings push their own bold frame with a size scale; Run takes the
                        // innermost scale that isn't 1.
                        case var h when h is "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                            if (closing) Pop(stack, tag);
                            else stack.Add(new Frame { Tag = tag, Bold = true, Scale = tag switch
                            {
                                "h1" => 1.5, "h2" => 1.3, "h3" => 1.15, _ => 1.05,
                            }});
                            break;
                    }
                    // Headings already pushed or popped above. Other block tags push an Inline
                    // frame, so a styled div can still carry colour or weight.
                    if (tag is not ("h1" or "h2" or "h3" or "h4" or "h5" or "h6"))
                    {
                        if (!closing && !Void.Contains(tag)) stack.Add(Inline(tag, attrs, style));
                        else if (closing) Pop(stack, tag);
                    }
                    break;

                default:
                    if (!Void.Contains(tag))
                    {
                        // Unknown inline tags push frames too, even without formatting, so that
                        // Pop by name still finds them.
                        if (closing) Pop(stack, tag);
                        else if (!t.Value.EndsWith("/>")) stack.Add(Inline(tag, attrs, style));
                    }
                    break;
            }
        }
        Flush();
        return blocks;

        void Flush()
        {
            // A block is emitted only when the runs hold visible text. kind is reset only then, so
            // in <li><p>x</p></li> the li kind survives the empty flush at <p> and applies to x.
            if (string.Concat(runs.Select(r => r.Text)).Trim().Length > 0)
            {
                // Inside a blockquote, plain paragraphs become "quote" with the quote level as
                // depth; list items keep "li" and use the list depth.
                blocks.Add(new(quote > 0 && kind == "p" ? "quote" : kind,
                    Trimmed(runs), Depth: kind == "li" ? depth : quote, Bullet: bullet));
                kind = "p"; bullet = null; depth = 0;
            }
            // Pending inline images are always appended, even when no paragraph was emitted.
            blocks.AddRange(inline);
            inline.Clear();
            runs = [];
        }

        MailRun Run(string text)
        {
            bool bold = false, italic = false, underline = false, strike = false;
            string? link = null, color = null;
            var scale = 1.0;
            // Folds from outer to inner, and an inner frame overrides only what it sets, so
            // <b><span style="font-weight:normal"> turns bold off.
            foreach (var fr in stack)
            {
                bold = fr.Bold ?? bold;
                italic = fr.Italic ?? italic;
                underline = fr.Underline ?? underline;
                strike = fr.Strike ?? strike;
                link = fr.Link ?? link;
                color = fr.Color ?? color;
                if (fr.Scale != 1) scale = fr.Scale;
            }
            return new MailRun(text, bold, italic, underline, strike, link, color, scale);
        }

        void Text(string raw)
        {
            var s = WebUtility.HtmlDecode(raw);
            if (pre == 0)
            {
                // Outside pre, whitespace runs, including no-break spaces, collapse to one space.
                // A leading space is dropped when there is no previous run or it already ends in a
                // space or newline.
                s = SpaceRx().Replace(s, " ");
                var last = runs.Count > 0 ? runs[^1].Text : "";
                if (last.Length == 0 || last.EndsWith(' ') || last.EndsWith('\n')) s = s.TrimStart();
            }
            else s = s.Replace("\r", "");
            if (s.Length == 0) return;
            var run = Run(s);
            // Record equality with the text blanked compares only styling; an equal neighbour
            // absorbs the text, which keeps the run count low.
            if (runs.Count > 0 && runs[^1] with { Text = "" } == run with { Text = "" })
                runs[^1] = runs[^1] with { Text = runs[^1].Text + s };
            else runs.Add(run);
        }
    }

    static Frame Inline(string tag, string attrs, string style)
    {
        var f = new Frame { Tag = tag };
        switch (tag)
        {
            case "strong" or "b": f.Bold = true; break;
            case "em" or "i" or "cite": f.Italic = true; break;
            case "u" or "ins": f.Underline = true; break;
            case "s" or "strike" or "del": f.Strike = true; break;
            case "a":
                var href = WebUtility.HtmlDecode(Attr(attrs, "href") ?? "").Trim();
                // Only http, https, mailto and tel targets become links; any other href leaves the
                // text unlinked.
                if (href.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                    href.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ||
                    href.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
                    f.Link = href;
                break;
            case "font":
                f.Color = Color(Attr(attrs, "color"));
                break;
        }
        var fw = CssValue(style, "font-weight");
        // bold, bolder or a number of 600 and up sets bold; normal, lighter or a lower number
        // clears it; anything else keeps the tag's value, so <b style="font-weight:400"> is not
        // bold.
        if (fw != null) f.Bold = fw is "bold" or "bolder" || (int.TryParse(fw, out var w) && w >= 600)
            ? true : fw is "normal" or "lighter" || (int.TryParse(fw, out var nw) && nw < 600) ? false : f.Bold;
        var fs = CssValue(style, "font-style");
        if (fs != null) f.Italic = fs is "italic" or "oblique" ? true : fs == "normal" ? false : f.Italic;
        var td = CssValue(style, "text-decoration");
        // This is a substring test, so a value containing "underline" wins even when "none" also
        // appears.
        if (td != null) f.Underline = td.Contains("underline") ? true : td.Contains("none") ? false : f.Underline;
        var col = CssValue(style, "color");
        // An unparseable colour leaves whatever a font tag set.
        if (col != null && Color(col) is { } c) f.Color = c;
        return f;
    }

    static void Pop(List<Frame> stack, string tag)
    {
        // Removes the innermost frame with this tag and everything above it, closing unclosed
        // inner tags; a close with no match changes nothing.
        for (var i = stack.Count - 1; i >= 0; i--)
            if (stack[i].Tag == tag) { stack.RemoveRange(i, stack.Count - i); return; }
    }

    static List<MailRun> Trimmed(List<MailRun> runs)
    {
        // Drops empty runs, then whitespace-only unlinked runs at either end. It then trims the
        // outer edges and collapses three or more newlines to one blank line.
        var all = runs.Where(r => r.Text.Length > 0).ToList();
        while (all.Count > 0 && all[0].Text.Trim().Length == 0 && all[0].Link == null) all.RemoveAt(0);
        while (all.Count > 0 && all[^1].Text.Trim().Length == 0 && all[^1].Link == null) all.RemoveAt(all.Count - 1);
        if (all.Count > 0)
        {
            all[0] = all[0] with { Text = all[0].Text.TrimStart(' ', '\n') };
            all[^1] = all[^1] with { Text = all[^1].Text.TrimEnd(' ', '\n') };
        }
        for (var i = 0; i < all.Count; i++) all[i] = all[i] with { Text = BlankRx().Replace(all[i].Text, "\n\n") };
        return all;
    }

    static bool Hidden(string style, string attrs)
    {
        // Spaces are removed so "display: none" matches. max-height:0 alone is not enough;
        // overflow:hidden must also appear. A hidden attribute must be a whole word.
        var s = style.Replace(" ", "");
        return s.Contains("display:none") || s.Contains("visibility:hidden") ||
               (s.Contains("max-height:0") && s.Contains("overflow:hidden")) || s.Contains("mso-hide:all") ||
               attrs.Contains("hidden", StringComparison.OrdinalIgnoreCase) && HiddenAttrRx().IsMatch(attrs);
    }

    static string? Attr(string attrs, string name)
    {
        // Returns the first attribute with that name, matched case-insensitively, taking its
        // double-quoted, single-quoted or bare value and entity-decoding it.
        foreach (Match a in AttrRx().Matches(attrs))
            if (a.Groups["n"].Value.Equals(name, StringComparison.OrdinalIgnoreCase))
                return WebUtility.HtmlDecode(a.Groups["v1"].Success ? a.Groups["v1"].Value
                     : a.Groups["v2"].Success ? a.Groups["v2"].Value : a.Groups["v3"].Value);
        return null;
    }

    static string? CssValue(string style, string prop)
    {
        foreach (var part in style.Split(';'))
        {
            var i = part.IndexOf(':');
            // The property name must match exactly after trimming, so callers pass lowercased
            // style text; "!important" is stripped from the value.
            if (i > 0 && part[..i].Trim() == prop)
                return part[(i + 1)..].Replace("!important", "").Trim();
        }
        return null;
    }

    /// <summary>
    /// Accepts "120" or "120px" and yields 120; anything else yields null.
    /// </summary>
    static int? Px(string? v) => v != null && PxRx().Match(v) is { Success: true } m &&
        int.TryParse(m.Groups[1].Value, out var n) && !v.Contains('%') ? n : null;

    /// <summary>#hex / #hex3 / rgb() / named colours.</summary>
    public static string? Color(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        v = v.Trim().ToLowerInvariant();
        // A three-digit hex is doubled, so "#abc" gives "#aabbcc".
        if (HexRx().Match(v) is { Success: true } h)
        {
            var s = h.Groups[1].Value;
            return "#" + (s.Length == 3 ? string.Concat(s.Select(c => $"{c}{c}")) : s);
        }
        // Channels are clamped and alpha is ignored, so rgb(300,0,16) gives "#ff0010".
        if (RgbRx().Match(v) is { Success: true } r)
            return "#" + string.Concat(Enumerable.Range(1, 3).Select(i => Math.Clamp(int.Parse(r.Groups[i].Value, CultureInfo.InvariantCulture), 0, 255).ToString("x2", CultureInfo.InvariantCulture)));
        return v switch
        {
            "black" => "#000000", "white" => "#ffffff", "red" => "#ff0000", "green" => "#008000",
            "blue" => "#0000ff", "gray" or "grey" => "#808080", "navy" => "#000080", "purple" => "#800080",
            "orange" => "#ffa500", "maroon" => "#800000", "teal" => "#008080", _ => null,
        };
    }

    /// <summary>
    /// Expects text that is already HTML-encoded; each URL becomes an anchor to itself.
    /// </summary>
    public static string Linkify(string encoded) => UrlRx().Replace(encoded, m => $"<a href=\"{m.Value}\">{m.Value}</a>");

    /// <summary>
    /// Quoted attribute values may contain "&gt;" without ending the tag.
    /// </summary>
    [GeneratedRegex(@"<!--[\s\S]*?-->|<!\[CDATA\[[\s\S]*?\]\]>|<[!?][^>]*>|<(?<close>/?)(?<tag>[a-zA-Z][a-zA-Z0-9:-]*)(?<attrs>(?:[^>""']|""[^""]*""|'[^']*')*)>|[^<]+|<")]
    private static partial Regex TokenRx();
    [GeneratedRegex("""(?<n>[a-zA-Z_:][-a-zA-Z0-9_:.]*)\s*=\s*(?:"(?<v1>[^"]*)"|'(?<v2>[^']*)'|(?<v3>[^\s"'>]+))""")]
    private static partial Regex AttrRx();
    [GeneratedRegex(@"(?:^|\s)hidden(?:\s|=|$)", RegexOptions.IgnoreCase)]
    private static partial Regex HiddenAttrRx();
    /// <summary>
    /// Only these fixed cid names are rewritten; the captured name is reused as the image file
    /// name.
    /// </summary>
    [GeneratedRegex(@"cid:(telronex_logo|social_instagram|social_linkedin|social_youtube|social_x)\b")]
    private static partial Regex CidRx();
    [GeneratedRegex(@"https?://[^\s<]+")]
    private static partial Regex UrlRx();
    [GeneratedRegex(@"[ \t\r\n\f\u00A0]+")]
    private static partial Regex SpaceRx();
    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex BlankRx();
    [GeneratedRegex(@"^\s*(\d+)(?:px)?\s*$")]
    private static partial Regex PxRx();
    [GeneratedRegex(@"^#([0-9a-f]{6}|[0-9a-f]{3})$")]
    private static partial Regex HexRx();
    [GeneratedRegex(@"^rgba?\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)")]
    private static partial Regex RgbRx();

    /// <summary>
    /// A null property means the element didn't set it, so the value from outer frames is kept.
    /// </summary>
    sealed class Frame
    {
        public string Tag = "";
        public bool? Bold, Italic, Underline, Strike;
        public string? Link, Color;
        public double Scale = 1;
    }
}
