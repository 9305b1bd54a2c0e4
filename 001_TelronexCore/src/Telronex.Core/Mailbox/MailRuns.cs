// The mail document model — one shape for what a sender wrote, shared by
// both clients.
//
// Formatting is carried per run — bold / italic / underline / strike,
// link, color, scale — and per block.
namespace Telronex.Core.Mailbox;

// A span of text with one set of character properties.
public sealed record MailRun(
    string Text,
    bool Bold = false,
    bool Italic = false,
    bool Underline = false,
    bool Strike = false,
    string? Link = null,
    string? Color = null,
    double Scale = 1.0);

// One body element; its text is the concatenation of its runs.
public sealed record MailBlock(
    string Kind,
    IReadOnlyList<MailRun> Runs,
    string? Src = null,
    int Width = 0,
    int Height = 0,
    int Depth = 0,
    string? Bullet = null)
{
    /// <summary>
    /// Runs are joined with no separator, so any spacing between them must be in the run text; an
    /// empty run list gives an empty string.
    /// </summary>
    public string Text => string.Concat(Runs.Select(r => r.Text));
}
