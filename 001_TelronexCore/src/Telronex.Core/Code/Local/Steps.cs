namespace Telronex.Core.Code.Local;

/// <summary>
/// Who decides the local agent's next step. The server's client (ServerStepClient) sends each step to
/// the TELRONEX API; <see cref="DemoStepClient"/> plays a fixed demo without a network.
/// </summary>
public interface IStepClient
{
    /// <summary>
    /// One round trip per step; the results in the next request answer this reply's Calls by id.
    /// </summary>
    Task<StepReply> StepAsync(StepRequest r, CancellationToken ct);
}

/// <summary>
/// One step asked of the decider: the conversation (null for a new one), this device and its project
/// folder, the owner's message (only on the first step of a turn) and the results of the tools the
/// previous step asked for, with the system the commands run on.
/// </summary>
public sealed record StepRequest(
    string? ConversationId,
    string DeviceId,
    string Folder,
    string? Message,
    IReadOnlyList<ToolResult> Results,
    string Os);

/// <summary>
/// The decider's answer: the conversation it files under, what to say, the tools to run now, whether the
/// turn is over, what the step took from the interactions budget, and — when the turn cannot go on — why
/// ("limit", "read_only", "error"…).
/// </summary>
public sealed record StepReply(
    string? ConversationId,
    string Text,
    IReadOnlyList<ToolCall> Calls,
    bool Done = false,
    int StepBudget = 0,
    string? End = null);
