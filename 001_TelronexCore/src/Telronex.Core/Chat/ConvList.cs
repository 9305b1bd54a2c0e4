/*
 * Sorts chat conversations into project folders and day buckets, and formats their titles and
 * timestamps for a list. A project name that matches a localized navigation-section label in any
 * supported language gets the key "@" plus the section key, so that section forms one folder
 * whatever the language. Timestamps are read as UTC unless they carry an offset, and are shown in
 * local time. Folders are ordered by their timestamps compared as fixed 19-character strings.
 */
using System.Globalization;
using Telronex.Core.I18n;

namespace Telronex.Core.Chat;

/// <summary>
/// Key is the grouping key from ProjKey and Raw is the name as received. At is the newest known
/// timestamp, cut or padded to 19 characters, and it decides the folder order.
/// </summary>
public sealed record ListProject(string Key, string Raw, string Label,
    List<ConversationSummary> Convs, string At);

/// <summary>Paridade do agrupamento puro de desktop/src/app/chat-list.ts.</summary>
public static class ConvList
{
    /// <summary>
    /// The lookup uses the trimmed, lowercased name, but a name with no match is returned
    /// untrimmed, so names that differ only in spacing or case stay in separate folders.
    /// </summary>
    public static string ProjKey(string name)
        => SecRev.Value.TryGetValue((name ?? "").Trim().ToLowerInvariant(), out var s) ? "@" + s : name ?? "";

    public static string ProjLabel(string name, Lang lang)
        => SecRev.Value.TryGetValue((name ?? "").Trim().ToLowerInvariant(), out var s)
            ? Strings.Get(lang, s) : name ?? "";

    public static readonly string[] Groups = ["gToday", "gYday", "gWeek", "gOld"];

    /// <summary>Ordem exata de <c>cm.n_*</c> na navegação do web.</summary>
    private static readonly Lazy<Dictionary<string, string>> SecRev = new(() =>
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        string[] secs = ["cm.n_activity", "cm.n_meetings", "cm.n_profile", "cm.n_brain",
            "cm.n_integrations", "cm.n_kits", "cm.n_billing", "cm.n_settings"];
        // TryAdd keeps the first section for a label, so when sections or languages share a text,
        // the one earlier in this loop order wins.
        foreach (var s in secs)
            foreach (var lang in new[] { Lang.Pt, Lang.Br, Lang.En, Lang.Es })
                map.TryAdd(Strings.Get(lang, s).Trim().ToLowerInvariant(), s);
        return map;
    });

    public static string Title(ConversationSummary c, Lang lang)
        => !string.IsNullOrWhiteSpace(c.Title) && c.Title.Trim() != "New chat"
            ? c.Title.Trim() : Strings.Get(lang, "cm.newChat");

    /// <summary>Instantes do DB são UTC sem sufixo (datetime('now')).</summary>
    public static DateTime? Local(string? iso)
    {
        if (string.IsNullOrEmpty(iso)) return null;
        // A plain "yyyy-MM-dd HH:mm:ss" value has its last '-' at index 7, so it gets "Z". A
        // trailing "-03:00" offset lies past index 9 and is left as it is.
        var s = iso.Contains('Z') || iso.Contains('+') || iso.LastIndexOf('-') > 9 ? iso : iso + "Z";
        return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var d) ? d.LocalDateTime : null;
    }

    /// <summary>DD/MM · HH:MM na hora local (igual ao live do site).</summary>
    public static string When(string? iso)
        => Local(iso) is { } d ? d.ToString("dd/MM", CultureInfo.InvariantCulture) + " · " +
            d.ToString("HH:mm", CultureInfo.InvariantCulture) : "";

    /// <summary>Hoje/Ontem/Semana/Antigas, como `groups()` do chat-list.ts.</summary>
    public static string GroupOf(string? iso, DateTime now)
    {
        // Missing or unparsable input becomes DateTime.MinValue and lands in "gOld". Future
        // timestamps give negative days and count as "gToday".
        var d = Local(iso) ?? DateTime.MinValue;
        var days = (now.Date - d.Date).Days;
        return days <= 0 ? "gToday" : days == 1 ? "gYday" : days < 7 ? "gWeek" : "gOld";
    }

    public static bool Match(ConversationSummary c, string q, Lang lang)
        => q.Length == 0 ||
           $"{Title(c, lang)} {c.Snippet} {c.Project}".Contains(q, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Pastas do API primeiro (família/obra mesmo vazias); depois as do histórico ("Geral").</summary>
    public static List<ListProject> Projects(IEnumerable<ChatProject> made,
        IEnumerable<ConversationSummary> convs, Lang lang)
    {
        var map = new Dictionary<string, ListProject>(StringComparer.Ordinal);
        foreach (var p in made)
            map.TryAdd(ProjKey(p.Name),
                new ListProject(ProjKey(p.Name), p.Name, ProjLabel(p.Name, lang), [],
                (p.CreatedAt ?? "").PadRight(19)[..19]));
        foreach (var c in convs)
        {
            if (string.IsNullOrEmpty(c.Project)) continue;
            var key = ProjKey(c.Project);
            // A folder found only in the history starts with an empty At, which any padded
            // timestamp beats in the ordinal comparison below.
            if (!map.TryGetValue(key, out var g))
                map[key] = g = new ListProject(key, c.Project, ProjLabel(c.Project, lang), [], "");
            g.Convs.Add(c);
            var t = (c.UpdatedAt ?? "").PadRight(19)[..19];
            // The with-copy replaces the entry in the map but shares the same Convs list, so
            // conversations added earlier stay in it.
            if (string.CompareOrdinal(t, g.At) > 0) map[key] = g with { At = t };
        }
        return map.Values.OrderByDescending(p => p.At, StringComparer.Ordinal)
            .ThenBy(p => p.Label, StringComparer.CurrentCulture).ToList();
    }
}
