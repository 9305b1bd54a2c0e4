namespace Telronex.Core.Device;

/// <summary>The owner's answer to one destructive step.</summary>
public enum Decision
{
    /// <summary>This step only.</summary>
    Approve,
    /// <summary>This step and every later one of the task: the asking stops.</summary>
    ApproveAll,
    Refuse,
    /// <summary>Nobody answered in time: the step is skipped and the AI re-plans.</summary>
    NoAnswer,
    /// <summary>The window's "always approve": the same answer as <see cref="ApproveAll"/>.</summary>
    AlwaysApprove = ApproveAll,
    /// <summary>Stop asking for this task: the same answer as <see cref="ApproveAll"/>.</summary>
    StopForever = ApproveAll,
}

/// <summary>What the device loop needs from the program around it: the notices it shows and the owner's answer.</summary>
public interface IDeviceHost
{
    /// <summary>The server no longer accepts this device: it was unlinked elsewhere.</summary>
    void Revoked();

    /// <summary>The shared folders are over what the plan counts.</summary>
    void LimitHit(DeviceLimit limit);

    /// <summary>Back within the plan after a <see cref="LimitHit"/>.</summary>
    void LimitCleared();

    /// <summary>The session ended (sign-out or another account): what it showed goes.</summary>
    void SignedOut();

    /// <summary>Ask the owner about one step; cancelled when the server's answer or the deadline came first.</summary>
    Task<Decision> AskAsync(ApprovalAsk ask, CancellationToken ct);
}

/// <summary>The time and the waits of the device loop, so a test can run them without sleeping.</summary>
public interface IDeviceClock
{
    /// <summary>
    /// The device loop reads time only through this, so a test clock decides what "now" is.
    /// </summary>
    DateTimeOffset Now { get; }

    /// <summary>
    /// Must end early with a cancellation when ct fires, as Task.Delay does.
    /// </summary>
    Task Delay(TimeSpan delay, CancellationToken ct);
}

/// <summary>The real clock.</summary>
public sealed class SystemDeviceClock : IDeviceClock
{
    public static readonly SystemDeviceClock Instance = new();

    /// <summary>
    /// Private, so Instance is the only real clock.
    /// </summary>
    private SystemDeviceClock() { }

    public DateTimeOffset Now => DateTimeOffset.Now;

    public Task Delay(TimeSpan delay, CancellationToken ct) => Task.Delay(delay, ct);
}
