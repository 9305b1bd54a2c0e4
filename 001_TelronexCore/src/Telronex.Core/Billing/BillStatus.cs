using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Billing;

/// <summary>Billing status. Trial/period dates may arrive as a string, an epoch
/// number, or null, so the dates stay raw JsonElements here.</summary>
public sealed record BillStatus(
    [property: JsonPropertyName("pacote")] string? Plan,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("stripe_status")] string? StripeStatus,
    [property: JsonPropertyName("trial_end")] JsonElement? TrialEnd,
    [property: JsonPropertyName("trial_ends_at")] string? TrialEndsAt,
    [property: JsonPropertyName("current_period_end")] JsonElement? PeriodEnd,
    [property: JsonPropertyName("cancel_at_period_end")] bool CancelAtPeriodEnd,
    [property: JsonPropertyName("provider")] string? Provider);
