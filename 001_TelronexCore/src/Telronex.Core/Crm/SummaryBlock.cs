namespace Telronex.Core.Crm;

/// One block of the summary as it is written (label / point / text) — the page maps
/// the kind to its colour and draws the text.
public sealed record SummaryBlock(string Kind, string Text);
