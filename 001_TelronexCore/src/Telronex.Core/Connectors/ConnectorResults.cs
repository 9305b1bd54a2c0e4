/*
 * Immutable records that carry result data, with no behavior of their own. Most members have
 * explicit JSON names, so the serialized keys stay lowercase and snake_case whatever the C# names
 * are. N8nChart groups N8nSeries entries, and CodeStatus can embed a list of recent entries from
 * the Code namespace.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

/// <summary>
/// Has no JSON attributes, so any serialization uses the serializer's default naming for Saved and
/// Plain.
/// </summary>
public sealed record SavedKeys(IReadOnlyList<string> Saved,
    IReadOnlyDictionary<string, string> Plain);

/// <summary>
/// The last three parameters are optional, defaulting to null, false and null, so a status can be
/// built without them.
/// </summary>
public sealed record CodeStatus(
    [property: JsonPropertyName("connected")] bool Connected,
    [property: JsonPropertyName("blocked")] bool Blocked,
    [property: JsonPropertyName("available")] bool Available,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("workdir")] string? Workdir = null,
    [property: JsonPropertyName("activated")] bool Activated = false,
    [property: JsonPropertyName("recent")] List<Telronex.Core.Code.CodeRecent>? Recent = null);

/// <summary>
/// Runs7, Fails7, PlanLimit and PlanPct are nullable, so a value can be absent rather than reported
/// as zero.
/// </summary>
public sealed record N8nKpi(
    [property: JsonPropertyName("flows")] int Flows,
    [property: JsonPropertyName("active")] int Active,
    [property: JsonPropertyName("paused")] int Paused,
    [property: JsonPropertyName("other_ai")] int OtherAi,
    [property: JsonPropertyName("runs7")] int? Runs7,
    [property: JsonPropertyName("fails7")] int? Fails7,
    [property: JsonPropertyName("failing_flows")] int FailingFlows,
    [property: JsonPropertyName("interactions")] long Interactions,
    [property: JsonPropertyName("unnamed")] long Unnamed,
    [property: JsonPropertyName("elsewhere")] long Elsewhere,
    [property: JsonPropertyName("plan_limit")] long? PlanLimit,
    [property: JsonPropertyName("plan_pct")] double? PlanPct);

public sealed record N8nSeries(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("others")] bool Others,
    [property: JsonPropertyName("data")] List<long> Data);

/// <summary>
/// Labels and each series' Data are separate lists, and nothing here makes their lengths match.
/// </summary>
public sealed record N8nChart(
    [property: JsonPropertyName("labels")] List<string> Labels,
    [property: JsonPropertyName("series")] List<N8nSeries> Series);
