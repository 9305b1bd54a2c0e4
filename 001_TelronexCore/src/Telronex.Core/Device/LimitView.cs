using System.Collections.Generic;

namespace Telronex.Core.Device;

/// <summary>State shown in the device limit display.</summary>
public sealed record LimitView(
    bool Ok,
    int Limit,
    int Used,
    bool Free,
    List<LimitRow> Rows,
    string DateFormat);
