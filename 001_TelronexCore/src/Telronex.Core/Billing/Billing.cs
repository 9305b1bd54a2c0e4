/*
 * Defines the JSON shapes for billing: top-up packs, plans, payment methods, quotes, checkout,
 * order status, cancellation, profile billing, statements and refunds. Most members map to
 * snake_case keys through JsonPropertyName. A few wrapper records carry no attributes and take
 * their keys from the property names. The source-generated BillJson context at the end lists the
 * root types it can serialize without reflection. A new response type must get its own
 * JsonSerializable attribute there before it can be read through that context.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Telronex.Core.Net;
using System.Text.Json.Nodes;
using System.Collections.Generic;

namespace Telronex.Core.Billing;

// ------------------- Models -------------------
public sealed record Pack(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("size")] int Size,
    [property: JsonPropertyName("price")] double Price,
    [property: JsonPropertyName("currency")] string? Currency);
/// <summary>
/// The pack list sits under the "packs" key, and List stays null when that key is absent, so
/// callers must handle null as well as an empty list.
/// </summary>
public sealed record Packs(
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("currency")] string? Currency,
    [property: JsonPropertyName("valid_days")] int ValidDays,
    [property: JsonPropertyName("packs")] List<Pack>? List);

// Bills
public sealed record PayMethod(string Pay_id, string Label, string Direction, string Title, JsonElement? Wallet, bool Is_default);

// Billing models
public class Plan
{
    /// <summary>
    /// Id reads from "plan_id", not "id" as Pack does.
    /// </summary>
    [JsonPropertyName("plan_id")] public string? Id { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("included_bytes")] public long? IncludedBytes { get; set; }
    /// <summary>
    /// Three separate price fields, each nullable; nothing here picks one over another, so a reader
    /// must check which one the payload filled.
    /// </summary>
    [JsonPropertyName("price_cents")] public int? PriceCents { get; set; }
    [JsonPropertyName("price_minor")] public int? PriceMinor { get; set; }
    [JsonPropertyName("price_amount")] public decimal? PriceAmount { get; set; }
    [JsonPropertyName("currency")] public string? Currency { get; set; }
    /// <summary>
    /// Both "billing_period" and "period" are kept, each nullable, with no preference between them.
    /// </summary>
    [JsonPropertyName("billing_period")] public string? BillingPeriod { get; set; }
    [JsonPropertyName("period")] public string? Period { get; set; }
    [JsonPropertyName("valid_days")] public int? ValidDays { get; set; }
    [JsonPropertyName("is_active")] public bool? IsActive { get; set; }
}

public sealed record BillStatus(Quote? Quote);

public sealed record BillUsage(
    [property: JsonPropertyName("usage")] double? Usage
);

/// <summary>
/// Plans, InvoicesOut and PayMethods carry no JsonPropertyName, so their keys are the property
/// names such as "Data" and "Ok", as the context's naming options produce them.
/// </summary>
public sealed record Plans(IList<Plan> Data);
public sealed record InvoicesOut(bool Ok, Quote Data);
public sealed record PayMethods(IList<PayMethod> Data);
/// <summary>
/// Unlike the snake_case records, this one expects the camelCase key "activeMethods".
/// </summary>
public sealed record PayOptionsOut(
    [property: JsonPropertyName("activeMethods")] IList<PayMethod> ActiveMethods,
    [property: JsonPropertyName("fx")] decimal? Fx
);

/// <summary>
/// Sig defaults to null, so a quote built in code without a signature still constructs; the amount
/// arrives both as a Money object and as an integer under "amount_minor".
/// </summary>
public sealed record Quote(
    [property: JsonPropertyName("plan")] Plan? Plan,
    [property: JsonPropertyName("amount")] Money Amount,
    [property: JsonPropertyName("amount_minor")] int AmountMinor,
    [property: JsonPropertyName("currency")] string? Currency,
    [property: JsonPropertyName("items")] IList<CheckoutItem> Items,
    [property: JsonPropertyName("sig")] string? Sig = null
);

public sealed class CheckoutOut
{
    /// <summary>
    /// The null! initializer only satisfies the compiler; if the payload lacks "order", the
    /// property stays null despite its non-nullable type.
    /// </summary>
    [JsonPropertyName("order")] public Order Order { get; set; } = null!;
    [JsonPropertyName("invoice")] public Invoice? Invoice { get; set; }
    [JsonPropertyName("instructions")] public Instructions? Instructions { get; set; }
}

public sealed record OrderStatusOut(
    [property: JsonPropertyName("status")] string? Status
);

public sealed class CancelOut
{
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    /// <summary>
    /// Nullable, so a missing "refund" key stays null and can be told apart from an explicit false.
    /// </summary>
    [JsonPropertyName("refund")] public bool? Refund { get; set; }
}

public sealed class ProfileBillingOut
{
    /// <summary>
    /// As with CheckoutOut.Order, Billing stays null when "billing" is missing.
    /// </summary>
    [JsonPropertyName("billing")] public ProfileBilling Billing { get; set; } = null!;
    [JsonPropertyName("subscription")] public Subscription? Subscription { get; set; }
}

public sealed class Statement
{
    [JsonPropertyName("statement")] public StatementDetails StatementData { get; set; } = null!;
    /// <summary>
    /// Starts as an empty list, so a missing "payments" key yields no payments rather than null; an
    /// explicit JSON null still replaces it.
    /// </summary>
    [JsonPropertyName("payments")] public List<Payment> Payments { get; set; } = new();
    [JsonPropertyName("summary")] public StatementSummary? Summary { get; set; }
}

public sealed class RefundCheck
{
    [JsonPropertyName("eligible")] public bool Eligible { get; set; }
    [JsonPropertyName("method")] public string? Method { get; set; }
    /// <summary>
    /// Kept as a raw JsonElement, leaving the wallet's structure uninterpreted here; it is null
    /// when the key is absent.
    /// </summary>
    [JsonPropertyName("wallet")] public JsonElement? Wallet { get; set; }
}

public sealed class RefundResult
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    /// <summary>
    /// Uses the camelCase key "refundId", unlike the snake_case keys elsewhere.
    /// </summary>
    [JsonPropertyName("refundId")] public string? RefundId { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}


[JsonSerializable(typeof(BillStatus))]
[JsonSerializable(typeof(BillUsage))]
[JsonSerializable(typeof(InvoicesOut))]
[JsonSerializable(typeof(PayMethods))]
[JsonSerializable(typeof(Plans))]
[JsonSerializable(typeof(Packs))]
[JsonSerializable(typeof(PayOptionsOut))]
[JsonSerializable(typeof(Quote))]
[JsonSerializable(typeof(CheckoutOut))]
[JsonSerializable(typeof(OrderStatusOut))]
[JsonSerializable(typeof(CancelOut))]
[JsonSerializable(typeof(ProfileBillingOut))]
[JsonSerializable(typeof(Statement))]
[JsonSerializable(typeof(RefundCheck))]
[JsonSerializable(typeof(RefundResult))]
[JsonSerializable(typeof(JsonElement))]

internal sealed partial class BillJson : JsonSerializerContext { }
