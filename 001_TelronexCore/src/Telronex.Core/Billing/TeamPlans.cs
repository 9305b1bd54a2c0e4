/*
 * Describes the JSON shape of team plans and of the public plan catalog that groups them with
 * plans and an optional free-interactions tier, whose count and period stay null when absent.
 * TeamPlan keeps its prices in a map keyed by currency code and reads them through Monthly.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Billing;

/// <summary>A team plan (bundle of agents + monthly interactions) with a price per currency.</summary>
public sealed record TeamPlan(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("custom")] bool Custom,
    [property: JsonPropertyName("active")] bool? Active,
    [property: JsonPropertyName("agents")] int Agents,
    [property: JsonPropertyName("interactions")] int Interactions,
    [property: JsonPropertyName("prices")] Dictionary<string, PlanPrice>? Prices)
{
    /// <summary>
    /// The code is lowercased before lookup, so "EUR" reads the "eur" entry. The result is 0 when
    /// Prices is null or has no entry for that currency, so a 0 is not always a real price.
    /// </summary>
    public double Monthly(string currency)
        => Prices?.GetValueOrDefault(currency.ToLowerInvariant())?.Monthly ?? 0;
}

/// <summary>The public catalog: plans + team plans + free-interactions tier.</summary>
public sealed record Plans(
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("plans")] List<Plan> List,
    [property: JsonPropertyName("teams")] List<TeamPlan> Teams,
    [property: JsonPropertyName("free_interactions")] int? FreeInteractions = null,
    [property: JsonPropertyName("free_period")] string? FreePeriod = null);
