using System.Text;
using System.Text.RegularExpressions;
using Telronex.Core.Chat;
using Telronex.Core.I18n;

namespace Telronex.Core.Nano;

public static partial class NanoPrompt
{
    /// <summary>
    /// Characters of the knowledge pack that go into the system prompt.
    /// </summary>
    public const int Budget = 7000;

    private const int Small = 1400;

    /// <summary>
    /// The name of the language the answer must be written in, as its speakers write it.
    /// </summary>
    public static string LanguageName(Lang lang) => lang.Code switch
    {
        "pt" => "português de Portugal",
        "br" => "português do Brasil",
        "es" => "español",
        "en" => "English",
        _ => Strings.NativeName(lang),
    };

    /// <summary>
    /// The day is in the prompt because the model has no clock.
    /// </summary>
    public static string System(Lang lang, string name, string? pack, string question, DateTime now)
    {
        var sb = new StringBuilder(Strings.Get(lang, "nano.sys").Replace("{n}", name));
        var kept = Fit(pack ?? "", question, Budget);
        sb.Append("\n\n").Append(kept.Length > 0 ? kept : Strings.Get(lang, "nano.sys_empty"));
        sb.Append("\n\n").Append(Strings.Get(lang, "nano.sys_now").Replace("{d}", now.ToString("dddd, d MMMM yyyy, HH:mm", Culture(lang))));
        sb.Append("\n\n").Append(Strings.Get(lang, "nano.sys_rules").Replace("{lang}", LanguageName(lang)));
        return sb.ToString();
    }

    static System.Globalization.CultureInfo Culture(Lang lang) => lang.Culture;

    /// <summary>
    /// Every small section whole; the large ones share what is left of the budget, each keeping
    /// the pieces most relevant to the question, in their original order.
    ///
    /// Paragraphs are not a unit — the pack is bullet lines, so pieces are built from lines.
    /// </summary>
    public static string Fit(string markdown, string question, int budget)
    {
        List<Section> sect = Sections(markdown);
        List<Section> small = sect.Where(s => s.Body.Length <= Small).ToList(), big = sect.Where(s => s.Body.Length > Small).ToList();
        // The 4 covers the separators around each section. For example, with a budget of 7000 and
        // small sections using 2500, 4500 is left; three big sections then get 1500 each. If the
        // small sections alone pass the budget, left is 0 and no big section gets in.
        int used = small.Sum(s => s.Title.Length + s.Body.Length + 4), left = Math.Max(0, budget - used);
        HashSet<string> words = Words(question);
        var chosen = new List<(int, string)> { };
        foreach (var s in small) chosen.Add((s.Order, (s.Title + "\n" + s.Body).Trim()));
        if (big.Count > 0 && left > 0)
        {
            int share = left / big.Count;
            foreach (var s in big)
            {
                var pieces = Pieces(s.Body).Select((p, i) => (p, i, score: Score(p, words))).OrderByDescending(x => x.score).ThenBy(x => x.i);
                // This is greedy by score, with ties kept in original order. A piece that does not
                // fit is skipped, but a smaller one after it can still fit. The +1 counts the
                // joining newline. Kept pieces are then put back in their original order.
                var keep = pieces.Aggregate((list: new List<(string, int)>(), size: 0), (acc, x) => { if (acc.size + x.p.Length + 1 <= share) { acc.list.Add((x.p, x.i)); acc.size += x.p.Length + 1; } return acc; }).list.OrderBy(x => x.Item2).Select(x => x.Item1).ToList();
                // A big section with no piece fitting its share is dropped whole, title included.
                if (keep.Count > 0) chosen.Add((s.Order, (s.Title + "\n" + string.Join("\n", keep)).Trim()));
            }
        }
        var text = string.Join("\n\n", chosen.OrderBy(p => p.Item1).Select(p => p.Item2));
        // The small sections alone can exceed the budget, so the joined text is cut hard and may
        // end mid-piece.
        return text.Length <= budget ? text : text[..budget];
    }

    private sealed record Section(int Order, string Title, string Body);
    static List<Section> Sections(string md)
    {
        var list = new List<Section>();
        string title = ""; var body = new StringBuilder();
        int order = 0;
        // A section with an empty body is not kept, and order counts only kept sections.
        void Flush() { var t = body.ToString().Trim(); if (t.Length > 0) list.Add(new Section(order++, title, t)); body.Clear(); }
        // Lines starting with "# " are dropped and "## " starts a new section. Text before the
        // first "## " forms a section with an empty title.
        foreach (var line in md.Replace("\r", "").Split('\n')) if (!line.StartsWith("# ", StringComparison.Ordinal))
        {
            if (line.StartsWith("## ", StringComparison.Ordinal)) { Flush(); title = line.Trim(); }
            else body.Append(line).Append('\n');
        }
        Flush();
        return list;
    }
    static List<string> Pieces(string body)
    {
        var parts = new List<string>(); var cur = new StringBuilder();
        foreach (var raw in body.Split('\n'))
        {
            var line = raw.TrimEnd();
            // A line too long to share a piece is cut into pieces of its own.
            if (line.Length > 600)
            {
                if (cur.Length > 0) { parts.Add(cur.ToString().Trim()); cur.Clear(); }
                // A 1100-character line becomes pieces of 500, 500 and 100.
                for (int i = 0; i < line.Length; i += 500) parts.Add(line.Substring(i, Math.Min(500, line.Length - i)));
                continue;
            }
            // Lines gather until the next one would pass 400 characters. A single line of up to
            // 600 still forms one piece.
            if (cur.Length + line.Length > 400 && cur.Length > 0) { parts.Add(cur.ToString().Trim()); cur.Clear(); }
            cur.Append(line).Append('\n');
        }
        if (cur.ToString().Trim().Length > 0) parts.Add(cur.ToString().Trim());
        return parts.Where(p => p.Length > 0).ToList();
    }

    private static readonly HashSet<string> Stop = new() { "que", "qual", "quais", "como", "quando", "onde", "quem", "para", "por", "com", "sem", "uma", "uns", "umas", "dos", "das", "nos", "nas", "the", "what", "which", "how", "when", "where", "who", "for", "with", "and", "are", "you", "your", "does", "this", "that", "cual", "cuales", "donde", "quien", "con", "los", "las", "del", "una", "unos", "esta", "este", "isso", "essa", "esse", "voce", "tem", "tens", "temos", "sao", "esta", "estao", "hay", "tiene", "tienen", "can", "have", "has", "mim", "meu", "minha", "mis", "mio" };
    /// <summary>
    /// Plain strips accents first, so the stop words are listed without them. Words under three
    /// letters are dropped too.
    /// </summary>
    static HashSet<string> Words(string text) => WordRx().Matches(NanoRoute.Plain(text)).Select(m => m.Value).Where(w => w.Length >= 3 && !Stop.Contains(w)).ToHashSet();
    static int Score(string piece, HashSet<string> words)
    {
        if (words.Count == 0) return 0;
        var have = WordRx().Matches(NanoRoute.Plain(piece)).Select(m => m.Value).ToHashSet();
        // This counts the question words found in the piece, or sharing their first four letters
        // with a piece word, so "reservas" matches "reserva". With no question words every piece
        // scores 0 and order alone decides.
        return words.Count(w => have.Contains(w) || (w.Length >= 4 && have.Any(h => h.StartsWith(w[..4], StringComparison.Ordinal))));
    }
    [GeneratedRegex(@"[a-z0-9]+")] private static partial Regex WordRx();

    /// <summary>
    /// The last turns of the conversation, ending on the question, with the system text leading
    /// the first turn. Roles alternate and start with the user: turns of the same role are joined.
    /// </summary>
    public static List<NanoTurn> Turns(string system, IReadOnlyList<ChatMessage> history, string question, int keep = 6)
    {
        var out_ = new List<NanoTurn>();
        // keep is applied before empty messages are skipped, so fewer than six turns may remain.
        foreach (var m in history.TakeLast(keep))
        {
            var role = m.Role == "user" ? "user" : "assistant";
            // The offline notice is removed, not shortened, so the model never reads it back.
            var text = StripNotice(m.Content ?? "").Trim();
            if (text.Length == 0) continue;
            // Each message is capped at 1200 characters before turns of the same role are joined.
            if (text.Length > 1200) text = text[..1200];
            if (out_.Count > 0 && out_[^1].Role == role) out_[^1] = out_[^1] with { Content = out_[^1].Content + "\n\n" + text };
            else out_.Add(new NanoTurn(role, text));
        }
        while (out_.Count > 0 && out_[0].Role != "user") out_.RemoveAt(0);
        // The question joins a trailing user turn so the roles still alternate.
        if (out_.Count > 0 && out_[^1].Role == "user") out_[^1] = out_[^1] with { Content = out_[^1].Content + "\n\n" + question };
        else out_.Add(new NanoTurn("user", question));
        // The system text has no role of its own; it leads the first user turn.
        out_[0] = out_[0] with { Content = system + "\n\n" + out_[0].Content };
        return out_;
    }

    public static string StripNotice(string content)
    {
        foreach (var l in Lang.Builtin.Concat(Strings.Languages.Select(l => l.Lang)).Distinct())
        {
            var n = Strings.Get(l, "nano.notice");
            // Only the first language whose notice prefixes the message is stripped.
            if (content.StartsWith(n, StringComparison.Ordinal)) return content[n.Length..].TrimStart();
        }
        return content;
    }
}
