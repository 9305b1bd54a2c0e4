namespace Telronex.Core.Kits;

// ── Timeline: values over days, one or several named lines under a section.
/// <summary>Time series with per-day values and named lines of bars.</summary>
public sealed record KitTimeline(string Label,
    IReadOnlyList<(DateTime Day, string Value)> Days,
    IReadOnlyList<(string Key, IReadOnlyList<KitBar> Bars)> Lines,
    string? Section)
{
    /// <summary>
    /// Empty unless the timeline asks for a per-day count; then it holds one text per entry of
    /// Days, in the same order.
    /// </summary>
    public IReadOnlyList<string> Counts { get; init; } = [];
    /// <summary>
    /// One key per entry of Lines at the same index. Timeline puts null where the lane spec names
    /// no key.
    /// </summary>
    public IReadOnlyList<string> LineKeys { get; init; } = [];
}

// ── Table: multi-column entity list ──────────────────────────────────────
/// <summary>A small row/header table for dense operational inventories.</summary>
public sealed record KitTable(string Label,
    IReadOnlyList<string> Heads,
    IReadOnlyList<(IReadOnlyList<string> Cells, string Value)> Rows,
    string? Section)
{
    /// <summary>
    /// Empty when the table spec has no `sub`.
    /// </summary>
    public string Sub { get; init; } = "";
}

// ── Month: calendar heatmap ──────────────────────────────────────────────
/// <summary>Month calendar / heatmap, laid out as weeks of day cells.</summary>
public sealed record KitMonth(string Label,
    IReadOnlyList<IReadOnlyList<(DateTime? Day, IReadOnlyList<(string Top, string? Bot, string Tone)> Cells)>> Weeks,
    string? Section);

// ── Strip: compact horizontal row of day cells (used as a section) ───────
/// <summary>A single day cell with a label and a count.</summary>
public sealed record KitStripDay(DateTime Day, string Label, int Count);
