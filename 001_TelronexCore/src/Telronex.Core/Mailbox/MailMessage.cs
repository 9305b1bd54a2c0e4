namespace Telronex.Core.Mailbox;

/// <summary>A paragraph of the compose body. Same shape as a received block, no quote/image.</summary>
public sealed record ComposePara(string Kind, IReadOnlyList<MailRun> Runs)
{
    /// <summary>
    /// Runs are joined with no separator.
    /// </summary>
    public string Text => string.Concat(Runs.Select(r => r.Text));
}
