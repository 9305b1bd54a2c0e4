using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Billing;

// /v1/bill/plans + quote contract. Loosely typed like the portal (the billing
// schema is evolving): raw JsonElement for items, doubles for money.

public sealed record Plans(JsonElement Items);
/// <summary>
/// Like Plans, Packs keeps Items as a single raw element, and callers read each pack field by
/// field. A server-side shape change therefore can't break deserialization here, only the code that
/// reads Items. A JSON null gives an element of kind Null, and a missing key leaves a default
/// element of kind Undefined, so check ValueKind before enumerating. Packs must stay listed on
/// BillJson, or the source-generated context has no metadata for it.
/// </summary>
public sealed record Packs(JsonElement Items);

// Mirrors PortalUI.PayOption from /v1/bill/pay-options/{id} (Sprint 4b.1).
public sealed record PayOptionsOut(
    [property: JsonPropertyName("mycred_wallet_label_dd")] string MycredWalletLabelDd,
    [property: JsonPropertyName("paytr_card_label_dd")]    string PaytrCardLabelDd);

// Wire names off the quote JSON (snake_case). Money a 2-dp double.
public sealed record Quote(
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("vat_pct")] double VatPct,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("interactions")] JsonElement? Interactions,
    [property: JsonPropertyName("size")] int Size,
    [property: JsonPropertyName("price")] double Price,
    [property: JsonPropertyName("subtotal")] double Subtotal,
    [property: JsonPropertyName("tax")] double Tax,
    [property: JsonPropertyName("total")] double Total,
    [property: JsonPropertyName("trial_days")]    int TrialDays,
    [property: JsonPropertyName("first_pct")]     double FirstPct,
    [property: JsonPropertyName("first_off")]     double FirstOff,
    [property: JsonPropertyName("coupon")] QuoteCoupon? Coupon,
    [property: JsonPropertyName("coupon_error")]  string CouponError,
    [property: JsonPropertyName("renew")]         QuoteRenew? Renew,
    [property: JsonPropertyName("detail")] string Detail,
    [property: JsonPropertyName("number")] string? Number,
    [property: JsonPropertyName("shared")] string? Shared) {
    /// <summary>Basket unit count — Size for meta quotes, else len(items)
    /// (mirror of PortalUI.quote_qty). Not deserialized: derived on demand so
    /// JSON steps (the follower basket) don't reconstruct it.</summary>
    public int InteractionsN => Interactions is { ValueKind: JsonValueKind.Array } a ? a.GetArrayLength() : Size;
}

// Renewal hint — only rides /v1/bill/quote BEFORE an order exists (never in
// /v1/checkout — that ships a redeemed coupon). Mirror of PortalUI.QuoteRenew
// (Sprint 4b.2); Text/Window are neutral server drafts clients compose with.
public sealed record QuoteRenew(
    string Text,
    string? Next,
    [property: JsonPropertyName("next_dd")]        string NextDd,
    [property: JsonPropertyName("next_day")]       string NextDay,
    string Window,
    [property: JsonPropertyName("window_label_dd")] string WindowLabelDd) {
    /// <summary>The sellable "Plan value per year" badge label (dd). Empty until
    /// the live self-serve promo flow sets it. JSON key snake_case (not
    /// deserialized — derived on demand).</summary>
    [JsonIgnore] public string? YearPriceLabelDd { get; init; }
}
