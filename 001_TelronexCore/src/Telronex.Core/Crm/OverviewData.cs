/*
 * Records that System.Text.Json maps to and from a JSON overview payload, each property bound to a
 * lower-case or snake_case key; OverviewData nests the others.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Crm;

/// <summary>
/// Date and Time stay separate strings, so deserializing neither parses nor validates them.
/// </summary>
public sealed record OvUpcoming(
    [property: JsonPropertyName("date")] string Date,
    [property: JsonPropertyName("time")] string Time,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("url")] string Url);

public sealed record OvPipe(
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("amount")] double Amount);

/// <summary>
/// Funnel, Conversations and Pipeline take whatever keys the JSON holds, since the type fixes no
/// key set.
/// </summary>
public sealed record OverviewData(
    [property: JsonPropertyName("kpi")] OvKpi Kpi,
    [property: JsonPropertyName("sales_by_month")] List<OvMonth> SalesByMonth,
    [property: JsonPropertyName("funnel")] Dictionary<string, int> Funnel,
    [property: JsonPropertyName("conversations")] Dictionary<string, int> Conversations,
    [property: JsonPropertyName("pipeline")] Dictionary<string, OvPipe> Pipeline,
    [property: JsonPropertyName("upcoming")] List<OvUpcoming> Upcoming);
