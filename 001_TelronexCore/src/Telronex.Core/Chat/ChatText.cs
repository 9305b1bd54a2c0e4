using System.Text.RegularExpressions;

namespace Telronex.Core.Chat;

/// <summary>One unbroken run of text in a content block: prose, a link, or bold emphasis.</summary>
public enum ChatSpanKind
{
    Text,
    Link,
    Bold,
    Code,
    Italic,
}

/// <summary>A run of text — kind, label, and, for links, the destination. Platform code paints these per its own system.</summary>
public sealed record ChatSpan(ChatSpanKind Kind, string Text, string? Url = null);

/// <summary>Reading the pane's text: its escape words, and the markdown links and bold it is allowed to carry.</summary>
public static partial class ChatText
{
    public const string PageScheme = "ory-page:";

    /// <summary>The escape word the guide replies with. It only ever moves the customer where they were going:
    /// every destination is our own page, never the guide's say-so.</summary>
    public static readonly IReadOnlyDictionary<string, string> GoPaths = new Dictionary<string, string>
    {
        ["upgrade"] = "/billing",       // a plan decision is made on the billing page, so an entitlement upgrade lands there too
        ["billing"] = "/billing",
        ["integrations"] = "/integrations",
        ["brain"] = "/brain",
        ["profile"] = "/profile",
        ["activity"] = "/activity",
        ["dashboard"] = "/dashboard",
        ["kits"] = "/kits",
    };

    /// <summary><c>[GO:destination]</c>, matched in any casing.</summary>
    [GeneratedRegex(@"\[GO:(integrations|upgrade|billing|brain|profile|activity|dashboard|kits)\]", RegexOptions.IgnoreCase)]
    private static partial Regex GoTag();

    /// <summary>Splits an escape off the reply — the text shown, and the page it carried.</summary>
    public static (string Text, string? Go) TakeGo(string? reply)
    {
        string? go = null;
        // Every recognised tag is cut from the text, and when several appear the last one decides
        // the page. A [GO:...] naming a word outside the pattern's list is not matched and stays
        // as text.
        var text = GoTag().Replace(reply ?? "", m => { go = m.Groups[1].Value.ToLowerInvariant(); return ""; });
        return (text.Trim(), go);
    }

    /// <summary>The pages a reply can escape to, by the words the guide writes for them — three languages. Lets an
    /// answer that only pointed at a place — "you can do that on your Activity page" with no tag — still open it.</summary>
    static readonly Dictionary<string, string> PageNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["dashboard"] = "/dashboard",
        ["atividades"] = "/activity", ["activities"] = "/activity", ["actividades"] = "/activity",
        ["a tua ia"] = "/profile", ["sua ia"] = "/profile", ["a sua ia"] = "/profile", ["your ai"] = "/profile", ["tu ia"] = "/profile",
        ["brain"] = "/brain",
        ["conectores"] = "/integrations", ["connectors"] = "/integrations",
        ["kits"] = "/kits",
        ["faturação"] = "/billing", ["faturamento"] = "/billing", ["billing"] = "/billing", ["facturación"] = "/billing",
        ["radar web"] = "/integrations/widget",
        ["reuniões"] = "/reunioes", ["meetings"] = "/reunioes", ["reuniones"] = "/reunioes",
    };

    /// <summary>The page a bold name points at — for the reply that names its destination instead of tagging it. Null when the word is no page.</summary>
    public static string? PageOf(string bold) => PageNames.GetValueOrDefault(bold.Trim());

    /// <summary>Inline markdown images.</summary>
    [GeneratedRegex(@"!\[([^\]]*)\]\(\s*(\S+?)\s*\)")]
    private static partial Regex ImageRx();

    /// <summary>Inline markdown links and bold, plus bare URLs. Links and bold are read as markdown; bare
    /// URLs are read too, because a guide that mentions a page a kit lives on should give the customer a
    /// way there even when the markup forgets.</summary>
    [GeneratedRegex(@"\[([^\]]+)\]\(\s*(\S+?)\s*\)|\*\*([^*]+)\*\*|(https?://[^\s<>()\[\]]+|mailto:[^\s<>()\[\]]+)")]
    private static partial Regex SpanRx();

    /// <summary>Breaks an answer's text into spans, in order, and lifts out its images — web addresses or local paths.
    /// A link whose address is no web or mail address is left as the words it was written as.</summary>
    public static (List<ChatSpan> Spans, List<string> Images) Parse(string? text)
    {
        List<string> images = [];
        // Images are lifted before spans are read; otherwise the link pattern would take the
        // [alt](src) part as a link and leave the "!" behind as prose.
        text = ImageRx().Replace(text ?? "", m =>
        {
            // Only an http(s) address or a path starting with a slash is lifted out. Any other
            // image markup stays in the text and is then read by the span pass.
            if (IsWeb(m.Groups[2].Value) || m.Groups[2].Value.StartsWith('/')) { images.Add(m.Groups[2].Value); return ""; }
            return m.Value;
        }).Trim();
        List<ChatSpan> spans = [];
        var at = 0;
        foreach (Match m in SpanRx().Matches(text))
        {
            if (m.Index > at) spans.Add(new ChatSpan(ChatSpanKind.Text, text[at..m.Index]));
            // When the address is not http(s) or mailto, the whole match, brackets and address
            // included, becomes prose.
            if (m.Groups[1].Success) spans.Add(IsLink(m.Groups[2].Value) ? new ChatSpan(ChatSpanKind.Link, m.Groups[1].Value, m.Groups[2].Value) : new ChatSpan(ChatSpanKind.Text, m.Value));
            else if (m.Groups[3].Success) spans.Add(new ChatSpan(ChatSpanKind.Bold, m.Groups[3].Value));
            else
            {
                // A bare URL often ends a sentence, so the sentence's own punctuation stays as prose, not as
                // part of the link — otherwise it would be part of the address.
                var url = m.Groups[4].Value.TrimEnd('.', ',', ';', ':', '!', '?', '\'', '"');
                spans.Add(new ChatSpan(ChatSpanKind.Link, url, url));
                // Whatever was trimmed off the address reads on as prose.
                if (url.Length < m.Length) spans.Add(new ChatSpan(ChatSpanKind.Text, m.Value[url.Length..]));
            }
            // The gap before each match is emitted on the next pass or after the loop, so every
            // character of the text lands in exactly one span.
            at = m.Index + m.Length;
        }
        if (at < text.Length) spans.Add(new ChatSpan(ChatSpanKind.Text, text[at..]));
        return (spans, images);
    }

    /// <summary>The reply's text as it streams: finished tags, a tag still forming at the end, code fences and bold
    /// markers are cut away, so text streaming mid-tag never shows.</summary>
    public static string Live(string words)
    {
        // Tags here must begin with an uppercase letter, unlike TakeGo, which matches [GO:...] in
        // any casing.
        var s = LiveTag().Replace(words, "");        // a finished escape tag, anywhere — `[GO:integrations] …` in the lead
        s = LiveTail().Replace(s, "");               // a tag or escape still forming at the end
        s = LiveFence().Replace(s, "").Replace("**", "");
        // A chunk of only whitespace gives "". Otherwise only the start is trimmed, so trailing
        // whitespace survives.
        return s.Trim().Length == 0 ? "" : s.TrimStart(); // a word mid-split keeps its leading space
    }

    /// <summary>Finished tags and code fences cut away, trimmed; a tag still forming at the end is kept.</summary>
    public static string LiveKept(string words) => LiveFence().Replace(LiveTag().Replace(words, ""), "").Trim();

    /// <summary>Whether the words already on screen should be kept because the reply shares too little of them.
    /// Judged by words of three or more letters.</summary>
    public static bool KeepLive(string live, string reply)
    {
        var s = LiveWords(live);
        if (s.Count < 3) return false;                         // too little on screen to protect
        var r = LiveWords(reply).ToHashSet();
        // Repeated words on screen each count, while the reply's words count once. With 5 screen
        // words of which 2 appear in the reply, 2/5 = 0.4, so the screen is kept.
        return s.Count(r.Contains) / (double)s.Count < 0.6;    // the reply shares under 60% of what's on screen
    }

    /// <summary>Lowercase words a live check can compare — HTML tags and everything but letters and digits cut away.</summary>
    static List<string> LiveWords(string? s) => LiveNonWord().Replace(LiveHtml().Replace((s ?? "").ToLowerInvariant(), " "), " ")
        .Split(' ').Where(w => w.Length > 2).ToList();

    [GeneratedRegex(@"<[^>]+>")] private static partial Regex LiveHtml();
    /// <summary>
    /// The À-ɏ range keeps accented Latin letters inside words, so "faturação" stays one word
    /// rather than splitting at "ç".
    /// </summary>
    [GeneratedRegex(@"[^0-9a-zÀ-ɏ]+", RegexOptions.IgnoreCase)] private static partial Regex LiveNonWord();

    /// <summary>A finished escape tag wherever it sits — `[GO:integrations] …` in the lead shows even while the words still stream.</summary>
    [GeneratedRegex(@"\[[A-Z][A-Z0-9_]*(?::[^\]]*)?\]")]
    private static partial Regex LiveTag();

    /// <summary>A tag or escape still forming at the end of what's streamed — cut so it can't flash.</summary>
    [GeneratedRegex(@"\[[A-Z][^\]]*$")]
    private static partial Regex LiveTail();

    /// <summary>
    /// This cuts opening fences, with a lowercase language name and its newline, as well as closing
    /// fences.
    /// </summary>
    [GeneratedRegex(@"```[a-z]*\n?")]
    private static partial Regex LiveFence();

    /// <summary>The reply's markdown, flattened to plain text — a link whose words differ from its address reads as
    /// its words with the address in parentheses, bold drops its markers.</summary>
    public static string Plain(string? text) => string.Concat(Parse(text).Spans.Select(s =>
        s.Kind == ChatSpanKind.Link && s.Text != s.Url ? $"{s.Text} ({s.Url})" : s.Text));

    /// <summary>Splits the bot's markers off its text: the images it kept, the files it forwarded, and how many
    /// pictures it says it generated.</summary>
    public static (string Text, List<string> Images, List<string> Files, int Pictures) Owner(string content)
    {
        List<string> images = [];
        List<string> files = [];
        var pictures = 0;
        // An [image:...] address outside this exact host and path shape does not match and stays
        // in the returned text.
        var text = KeptImage().Replace(content, m => { images.Add(m.Groups[1].Value); return ""; });
        // A name longer than 160 characters or running past a line break does not match and stays
        // in the text. A matched name is trimmed.
        text = FileMark().Replace(text, m => { files.Add(m.Groups[1].Value.Trim()); return ""; });
        // Only the exact bare [image] marker is counted; an [image:...] that failed the kept
        // pattern is neither counted nor removed.
        text = ImageMark().Replace(text, _ => { pictures++; return ""; });
        return (text.Trim(), images, files, pictures);
    }

    /// <summary>An image the bot finished — its own CDN only, a slash name is refused.</summary>
    [GeneratedRegex(@"\s*\[image:(https://app\.telronex\.example/static/gen/[A-Za-z0-9_-]+/[A-Za-z0-9_.-]+)\]")]
    private static partial Regex KeptImage();

    /// <summary>A file the bot forwarded out, by name.</summary>
    [GeneratedRegex(@"\s*\[file:\s*([^\]\n]{1,160})\]")]
    private static partial Regex FileMark();

    /// <summary>A picture the bot says it generated — only counted, never drawn.</summary>
    [GeneratedRegex(@"\s*\[image\]")]
    private static partial Regex ImageMark();

    /// <summary>The first sentence of a reply, plain — what the quick bar's bubble shows and keeps.</summary>
    public static string Short(string? text)
    {
        // The GO tag is cut first, because Plain would otherwise leave it in the bubble as text.
        var plain = Plain(TakeGo(text).Text).Trim();
        var end = SentenceEnd().Match(plain);
        // The match index points at the punctuation itself, so +1 keeps it: "Done. Next." gives
        // "Done.". A cut at a line break includes the break, which Trim then removes.
        return (end.Success ? plain[..(end.Index + 1)] : plain).Trim();
    }

    /// <summary>A sentence ends at . ! ? or … before a space, or at a line break.</summary>
    [GeneratedRegex(@"[.!?…](?=\s)|\n")]
    private static partial Regex SentenceEnd();

    /// <summary>Words the server streams, as this language shows them: a catalogue key in the language's own
    /// words, anything else with its tags and markers cut away.</summary>
    public static string For(string text, I18n.Lang lang) =>
        I18n.Strings.Has(lang, text) ? I18n.Strings.Get(lang, text) : Live(text).Trim();

    static bool IsWeb(string url) => url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                                     || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Mailto qualifies here, for links only. Images check IsWeb alone.
    /// </summary>
    static bool IsLink(string url) => IsWeb(url) || url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);
}
