namespace Telronex.Core.Kits;

/// <summary>
//  The shared viewmodel shapes that the adapter's Html* views render and that the cloud's wire mirrors.
//  ONE shape set per kit, defined here once, so the three surfaces (Blazor / HTML / API) never drift. (Invariant 18.)
//  These are presentation data, not host I/O, so they live in Core (which has no System.Web) and the host builds them.
/// </summary>
public sealed record KitChart(string Label, string Total, string Sub, IReadOnlyList<(DateTime Day, double Value)> Bars)
{
    /// <summary>WHY-size context under the chart (a quiet caption, e.g. "of Dropbox: 40.6 GB"). Empty = no caption row.</summary>
    public string Caption { get; init; } = "";
}

public sealed record KitAttentionItem(string Text, string Section, string Id, string Tone);
/// <summary>
/// Record equality compares Items by list reference, not by contents, so two attentions holding
/// equal items differ unless they share one list instance.
/// </summary>
public sealed record KitAttention(string Label, IReadOnlyList<KitAttentionItem> Items);

/// <summary>
/// Average and CountText arrive as preformatted strings that views print as given; Count stays
/// numeric beside its text.
/// </summary>
public sealed record KitRating(string Label, string Average, int Count, string CountText, IReadOnlyList<int> Stars)
{
    /// <summary>Scaled bars (Location label, percent width, count), biggest first. Empty = no bar chart.</summary>
    public IReadOnlyList<(string Location, string Percent, int Count)> Sources { get; init; } = [];
}

public sealed record KitCounts(string Label, IReadOnlyList<(string Text, int Count, string Section)> Lines)
{
    /// <summary>Derived rows (e.g. "91 new tracks", "2 new sources"). Empty = none.</summary>
    public IReadOnlyList<string> Sums { get; init; } = [];
}

public sealed record KitBar(int Start, int Span, string Text, string Tone, string Id);
