/*
 * Describes the JSON messages of an in-app purchase exchange: a product catalog, an order and a
 * completion result, each with snake_case field names. IapProduct sorts each entry into a plan or
 * credits using its kind, plan and interactions fields. The IapJson source-generated context
 * covers the three top-level records, so products are read as part of a catalog.
 */
using System.Text.Json.Serialization;
namespace Telronex.Core.Billing;
public sealed record IapProduct([property: JsonPropertyName("product_id")] string ProductId,
                                [property: JsonPropertyName("kind")] string? Kind,
                                [property: JsonPropertyName("plan")] string? Plan,
                                [property: JsonPropertyName("period")] string? Period,
                                [property: JsonPropertyName("interactions")] int? Interactions,
                                [property: JsonPropertyName("period_label")] string? PeriodLabel,
                                [property: JsonPropertyName("per_label")] string? PerLabel,
                                [property: JsonPropertyName("size")] int? Size,
                                [property: JsonPropertyName("pack_id")] string? PackId)
{
    /// <summary>
    /// Either a case-insensitive "subscription" kind or any non-empty Plan counts as a plan,
    /// whatever Kind says.
    /// </summary>
    public bool IsPlan => string.Equals(Kind, "subscription", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty(Plan);
    /// <summary>
    /// A product with Kind null, no Plan and Interactions 5 counts as credits. With Kind
    /// "consumable" and Plan set, IsPlan and IsCredits are both true.
    /// </summary>
    public bool IsCredits => string.Equals(Kind, "consumable", StringComparison.OrdinalIgnoreCase) || (!IsPlan && Interactions is > 0);
}
public sealed record IapCatalog([property: JsonPropertyName("products")] List<IapProduct> Products,
                                [property: JsonPropertyName("lang")] string? Lang,
                                [property: JsonPropertyName("app_account_token")] string? AppAccountToken);
public sealed record IapOrder([property: JsonPropertyName("order_id")] string? OrderId,
                              [property: JsonPropertyName("product_id")] string? ProductId,
                              [property: JsonPropertyName("app_account_token")] string? AppAccountToken);
/// <summary>
/// Ok and Already are non-nullable, so absent fields read as false.
/// </summary>
public sealed record IapDone([property: JsonPropertyName("ok")] bool Ok,
                             [property: JsonPropertyName("already")] bool Already,
                             [property: JsonPropertyName("order_id")] string? OrderId,
                             [property: JsonPropertyName("product_id")] string? ProductId,
                             [property: JsonPropertyName("kind")] string? Kind,
                             [property: JsonPropertyName("expires")] string? Expires);
[JsonSerializable(typeof(IapCatalog))]
[JsonSerializable(typeof(IapOrder))]
[JsonSerializable(typeof(IapDone))]
internal sealed partial class IapJson : JsonSerializerContext;
