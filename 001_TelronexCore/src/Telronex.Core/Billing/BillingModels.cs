/*
 * Immutable record shapes for billing: a plan catalog with a built-in FREE/PRO default,
 * purchasable packs, status and usage snapshots, a billing profile with a completeness check, and
 * the responses for checkout, order status, cancellation, statements, refunds and invoices. Only
 * BillStatus fixes its JSON key names; the other records decode under whatever serializer options
 * the caller applies. BillJson is a source-generated serializer context over the types listed on
 * it. Bill supplies two ready-made fallback values: a FREE status and an all-zero usage.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Billing;

public sealed record Plan(string Name, string Label, decimal ConversationPrice, decimal KnowledgePrice, string Currency = "BRL", int ConversationsPerMonth = 0, int KnowledgeObjectsPerMonth = 0)
{
    /// <summary>
    /// True only when both unit prices are zero; currency and monthly quotas are ignored, so the
    /// default FREE plan counts as free even though it carries quotas of 100 and 50.
    /// </summary>
    [JsonIgnore] public bool IsFree => ConversationPrice == 0 && KnowledgePrice == 0;
}

public sealed record Plans(IReadOnlyList<Plan> All)
{
    /// <summary>
    /// Built-in catalog, both in BRL: FREE has zero prices with 100 conversations and 50 knowledge
    /// objects per month, and PRO has ConversationPrice 2890 and KnowledgePrice 990 with quotas of
    /// 3000 and 1500.
    /// </summary>
    public static readonly Plans Default = new(new[]
    {
        new Plan("FREE", "Grátis", 0, 0, "BRL", 100, 50),
        new Plan("PRO", "PRO", 2890, 990, "BRL", 3000, 1500),
    });
}

/// <summary>
/// Two pack lists plus the minimum top-up amount (decimal) and the minimum knowledge pack size
/// (int).
/// </summary>
public sealed record Packs(
    IReadOnlyList<Pack> Conversations,
    IReadOnlyList<Pack> Knowledge,
    decimal MinTopup,
    int MinKnowledgePack);

public sealed record Pack(int Conversations, int KnowledgeObjects, decimal Price);

/// <summary>
/// TrialEnd and PeriodEnd stay as raw JsonElement values so they decode whatever JSON kind the
/// server sends; TrialEndsAt arrives separately as a string.
/// </summary>
public sealed record BillStatus(
    [property: JsonPropertyName("pacote")] string? Plan,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("stripe_status")] string? StripeStatus,
    [property: JsonPropertyName("trial_end")] JsonElement? TrialEnd,
    [property: JsonPropertyName("trial_ends_at")] string? TrialEndsAt,
    [property: JsonPropertyName("current_period_end")] JsonElement? PeriodEnd,
    [property: JsonPropertyName("cancel_at_period_end")] bool CancelAtPeriodEnd,
    [property: JsonPropertyName("provider")] string? Provider);

public sealed record BillUsage(
    int ConversationsThisCycle,
    int KnowledgeObjectsThisCycle,
    int MonthlyConversationsIncluded,
    string? CycleStart,
    string? CycleEnd,
    string? LastActive,
    string? Plan,
    int? MonthlyKnowledgeObjectsIncluded,
    int? Storage);

/// <summary>Billing profile — data shape. Server fields nullable for safe decode.</summary>
public sealed record BillingDetails(
    string? Type,          // "individual" | "business"
    string? Name,
    string? Company,
    string? TaxId,
    string? Address,
    string? Postal,
    string? City,
    string? Country)
{
    /// <summary>
    /// Delegates to the static overload, which also accepts a null reference.
    /// </summary>
    public bool IsComplete() => IsComplete(this);

    /// <summary>
    /// A null profile is incomplete. Type and Name are always required, and so are Address, Postal,
    /// City and Country. Company and TaxId are required only when Type equals "business" under an
    /// ordinal, case-sensitive match. For example, a "business" profile with a full address but no
    /// TaxId returns false, while the same profile with Type "Business" returns true.
    /// </summary>
    public static bool IsComplete(BillingDetails? p)
    {
        if (p is null) return false;
        if (string.IsNullOrWhiteSpace(p.Type) || string.IsNullOrWhiteSpace(p.Name)) return false;
        if (p.Type == "business" && (string.IsNullOrWhiteSpace(p.Company) || string.IsNullOrWhiteSpace(p.TaxId))) return false;
        if (string.IsNullOrWhiteSpace(p.Address) || string.IsNullOrWhiteSpace(p.Postal) ||
            string.IsNullOrWhiteSpace(p.City) || string.IsNullOrWhiteSpace(p.Country)) return false;
        return true;
    }
}

public sealed record BillingDetailsOut(BillingDetails? Detalhes);

public sealed record Quote(
    decimal Amount,
    decimal Tax,
    decimal Total,
    string Currency,
    string? BillingName,
    string? BillingTaxId,
    bool TaxIdValid,
    bool Live = false);

public sealed record CheckoutOptions(bool UseSaved, string? Method)
{
    /// <summary>
    /// Use the saved payment method, with no explicit method named.
    /// </summary>
    public static readonly CheckoutOptions Default = new(true, null);
}

public sealed record PayMethods(IReadOnlyList<string> Items)
{
    /// <summary>
    /// Linear scan with exact, case-sensitive string equality; an empty Items list always yields
    /// false.
    /// </summary>
    public bool Has(string m)
    {
        foreach (var v in Items) if (v == m) return true;
        return false;
    }
}

public sealed record PayOptionsOut(
    string? Tipo,
    string? Cartao,
    string? Marca,
    string? Final,
    bool PixDisponivel,
    bool BoletoDisponivel);

/// <summary>Response of /checkout and /invoice-order.</summary>
public sealed record CheckoutOut(
    string? Status,
    string? Provider,
    string? Metodo,
    string? Id,
    string? InvoiceId,
    string? InvoicePdf,
    string? HostedInvoiceUrl,
    string? RedirectTo,
    long ClientSecret,
    string? PixQrcode,
    string? PixCode,
    string? BoletoCode,
    string? BoletoPdf,
    long ExpiresAt,
    string? Instructions,
    string? Error);

public sealed record OrderStatusOut(
    string? Status,
    string? Metodo,
    string? InvoiceId,
    string? InvoicePdf,
    long ExpiresAt,
    string? Error);

public sealed record CancelOut(bool Cancelled, string? Status, string? Error);

public sealed record ProfileBillingOut(
    string? Plan,
    string? Email,
    string? StripeSubID);

public sealed record Statement(long From, long To, string Plan, int InvoicesCount, string? Error);

public sealed record RefundPeriodOut(long From, long To, int InvoicesCount);

public sealed record RefundCheck(
    bool CanRefund,
    string Reason,
    int Days,
    decimal AmountPaid,
    decimal AmountKeep,
    decimal AmountBack,
    int DaysUsed,
    decimal AmountIncluded,
    long PeriodStart,
    long PeriodEnd,
    bool PlanCharged);

public sealed record RefundResult(
    bool Refunded,
    string Reason,
    int Days,
    decimal AmountPaid,
    decimal AmountKeep,
    decimal AmountBack,
    int DaysUsed,
    decimal AmountIncluded,
    DateTimeOffset? Ran,
    string? Error);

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

public static class Bill
{
    /// <summary>
    /// Plan "FREE", every other nullable field null, and CancelAtPeriodEnd false.
    /// </summary>
    public static readonly BillStatus FreeStatus = new("FREE", null, null, null, null, null, false, null);

    /// <summary>
    /// Zero counts for the cycle and included conversations, with every nullable field null.
    /// </summary>
    public static readonly BillUsage EmptyUsage = new(0, 0, 0, null, null, null, null, null, null);
}

/// <summary>
/// Per the field comments, a quota of 0 means unlimited, and overage prices are per unit in the
/// plan's Currency.
/// </summary>
public sealed record PlanInfo(
    string Name,
    string Label,
    decimal MonthlyPrice,
    int ConversationsPerMonth,      // 0 = unlimited
    int KnowledgeObjectsPerMonth,   // 0 = unlimited
    decimal OverageConversationPrice, // per unit, in Price, Currency
    decimal OverageKnowledgePrice,    // per unit, in Price, Currency
    string Currency,
    string[] Features)
{
    /// <summary>
    /// Depends on MonthlyPrice alone, unlike Plan.IsFree, so a plan with no monthly fee but nonzero
    /// overage prices still counts as free.
    /// </summary>
    public bool IsFree => MonthlyPrice == 0;
}

public sealed record InvoiceItem(
    string? Type,
    string? Description,
    double Quantity,
    double UnitPrice,
    double Total);

/// <summary>
/// Start and End of the prorated span, kept as long values.
/// </summary>
public sealed record InvoiceProrated(long Start, long End);

/// <summary>Normalized invoice across Stripe and Nowpayments.</summary>
public sealed record InvoiceInfo(
    string Id,
    string Provider,
    string? Status,
    long Created,
    long DueDate,
    long PaidAt,
    decimal Total,
    decimal Tax,
    decimal Subtotal,
    string? Currency,
    string? Description,
    IReadOnlyList<InvoiceItem> Items,
    string? Customer,
    string? CustomerName,
    string? PdfUrl,
    string? HostedUrl,
    string? Payment,
    string? BillingReason,
    InvoiceProrated? Prorated);

/// <summary>
/// One page of invoices; HasMore and the nullable NextCursor carry the paging state.
/// </summary>
public sealed record InvoicesOut(
    IReadOnlyList<InvoiceInfo> Items,
    bool HasMore,
    string? NextCursor);
