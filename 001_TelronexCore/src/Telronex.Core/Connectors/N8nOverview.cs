/*
 * Describes one JSON payload for System.Text.Json, mapping each positional property to a fixed
 * key; two flags sit beside nested records for figures, chart data, lists and health.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

public sealed record N8nOverview(
    [property: JsonPropertyName("connected")] bool Connected,
    [property: JsonPropertyName("empty")] bool Empty,
    [property: JsonPropertyName("kpi")] N8nKpi Kpi,
    [property: JsonPropertyName("chart")] N8nChart Chart,
    [property: JsonPropertyName("workflows")] List<N8nFlow> Workflows,
    [property: JsonPropertyName("recent")] List<N8nRecent> Recent,
    [property: JsonPropertyName("alerts")] List<N8nAlert> Alerts,
    [property: JsonPropertyName("n8n")] N8nHealth N8n);
