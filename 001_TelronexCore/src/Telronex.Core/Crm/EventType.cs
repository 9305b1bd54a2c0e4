/*
 * Plain data shapes for event types and availability, carried through System.Text.Json.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Crm;

// ── model: Event Types & Availability ───────────────────────────

public sealed class EventTypesOut
{
    /// <summary>
    /// Both collections start empty rather than null.
    /// </summary>
    public List<EventType> Items { get; set; } = new();
    public Dictionary<string, bool> Calls { get; set; } = new();
}

/// <summary>
/// The last four parameters are nullable, so a body may leave those limits unset.
/// </summary>
public sealed record EventTypeBody(
    string Name, int Minutes, string LocKind, string LocText, string Desc,
    bool OwnHours, Dictionary<string, List<List<string>>> Hours, bool AskPhone,
    List<EtQuestion> Questions, string Color, bool Active, string Slug,
    int? MaxDays, string? Until, int? BufferMin, int? NoticeH);

public sealed record AvPut(AvCfg Cfg);
public sealed class AvOk { public bool Ok { get; set; } }
