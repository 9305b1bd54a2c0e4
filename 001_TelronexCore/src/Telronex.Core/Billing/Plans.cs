/*
 * Plan and price shapes are bound from JSON through attribute-mapped property names.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Billing;

/// <summary>
/// Holds separate monthly and yearly figures, unlike the single Price on Plan.
/// </summary>
public sealed record PlanPrice(
    [property: JsonPropertyName("monthly")] double Monthly,
    [property: JsonPropertyName("yearly")] double Yearly);

public sealed record Plan(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("price")] double Price,
    [property: JsonPropertyName("interactions")] int Interactions,
    [property: JsonPropertyName("card_trial")] bool CardTrial,
    [property: JsonPropertyName("trial_days")] int TrialDays);
