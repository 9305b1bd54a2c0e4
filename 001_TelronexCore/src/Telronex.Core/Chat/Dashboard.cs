/*
 * JSON shape pairing a kpi object with a counts object.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

public sealed record Dashboard(
    [property: JsonPropertyName("kpi")]    Kpi    Kpi,
    [property: JsonPropertyName("counts")] Counts Counts);
