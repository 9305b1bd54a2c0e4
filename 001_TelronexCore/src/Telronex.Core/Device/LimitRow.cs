namespace Telronex.Core.Device;

/// <summary>One row of the limit display.</summary>
public sealed record LimitRow(
    string Kind,
    string[] Ids,
    string Name,
    string LastSeen);
