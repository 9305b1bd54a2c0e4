using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Billing;

// Billing value types shared across surfaces. They are records, so that servings compare by value.
// Coupon applied to a Quote.
public sealed record QuoteCoupon(
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("off")] double Off,
    [property: JsonPropertyName("free_days")] int FreeDays);

/// <summary>
/// Renewal price for a Quote. It is optional, so Quote.Renew is null when the payload has no
/// `renew` object, and callers must check for null before reading Amount. If a `renew` object
/// arrives without `amount`, Amount deserializes as 0, which looks the same as a renewal priced at
/// zero.
/// </summary>
public sealed record QuoteRenew(
    [property: JsonPropertyName("amount")] double Amount);

// Price quote payload. `coupon_error` rides along with the quote; `renew`, `number` and `shared`
// are optional.
public sealed record Quote(
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("vat_pct")] double VatPct,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("interactions")] JsonElement? Interactions,
    [property: JsonPropertyName("size")] int Size,
    [property: JsonPropertyName("price")] double Price,
    [property: JsonPropertyName("subtotal")] double Subtotal,
    [property: JsonPropertyName("tax")] double Tax,
    [property: JsonPropertyName("total")] double Total,
    [property: JsonPropertyName("trial_days")] int TrialDays,
    [property: JsonPropertyName("first_pct")] double FirstPct,
    [property: JsonPropertyName("first_off")] double FirstOff,
    [property: JsonPropertyName("coupon")] QuoteCoupon? Coupon,
    [property: JsonPropertyName("coupon_error")] string? CouponError,
    [property: JsonPropertyName("renew")] QuoteRenew? Renew,
    [property: JsonPropertyName("detail")] string? Detail,
    [property: JsonPropertyName("number")] string? Number = null,
    [property: JsonPropertyName("shared")] string? Shared = null)
{
    // `interactions` rides as an int-or-string on the wire; normalise to int (0 if unknown).
    public int InteractionsN =>
        Interactions is not { } el ? 0
        : el.ValueKind == JsonValueKind.Number ? el.GetInt32()
        : int.TryParse(el.GetString(), out var n) ? n : 0;
}

// Checkout payload: the delegated checkout url, or the payment entity, reference and amount.
public sealed record CheckoutOut(
    [property: JsonPropertyName("url")] string? Url,
    [property: JsonPropertyName("delegate")] string Delegate,
    [property: JsonPropertyName("detail")] string? Detail,
    [property: JsonPropertyName("order")] string Order,
    [property: JsonPropertyName("entity")] JsonElement? Entity,
    [property: JsonPropertyName("reference")] JsonElement? Reference,
    [property: JsonPropertyName("amount")] JsonElement? Amount,
    [property: JsonPropertyName("expiry")] string? Expiry);
