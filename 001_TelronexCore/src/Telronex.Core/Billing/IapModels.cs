using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace Telronex.Core.Billing;

/// <summary>One sellable IAP, snake_cased on the wire. Kind is
/// plan | topup | pack; the rest are display + purchase labels.
/// </summary>
public sealed record IapProduct(
    [property: JsonPropertyName("product_id")] string ProductId,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("plan")] string? Plan,
    [property: JsonPropertyName("period")] string Period,
    [property: JsonPropertyName("interactions")] int? Interactions,
    [property: JsonPropertyName("period_label")] string PeriodLabel,
    [property: JsonPropertyName("per_label")] string PerLabel,
    [property: JsonPropertyName("size")] int? Size,
    [property: JsonPropertyName("pack_id")] string? PackId)
{
    /// <summary>
    /// This is an exact, case-sensitive match on the wire value, so "Plan" or any unknown kind
    /// reads as not a plan.
    /// </summary>
    public bool IsPlan => Kind == "plan";
    /// <summary>
    /// Only kind "topup" counts as credits. A "pack" product leaves both flags false, so code that
    /// branches on these two alone treats a pack as neither a plan nor credits.
    /// </summary>
    public bool IsCredits => Kind == "topup";
}

/// <summary>The full product list plus the per-user
/// app account token the client sets on its purchase.
/// </summary>
public sealed record IapCatalog(
    [property: JsonPropertyName("products")] List<IapProduct> Products,
    [property: JsonPropertyName("lang")] string Lang,
    [property: JsonPropertyName("app_account_token")] string AppAccountToken);

/// <summary>A placed order for one product.
/// </summary>
public sealed record IapOrder(
    [property: JsonPropertyName("order_id")] string OrderId,
    [property: JsonPropertyName("product_id")] string ProductId,
    [property: JsonPropertyName("app_account_token")] string AppAccountToken);

/// <summary>Result of a purchase verify or restore. already=true marks
/// a replay; kind is the product kind.
/// </summary>
public sealed record IapDone(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("already")] bool Already,
    [property: JsonPropertyName("order_id")] string OrderId,
    [property: JsonPropertyName("product_id")] string ProductId,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("expires")] string? Expires);
