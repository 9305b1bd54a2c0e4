using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Billing;

// Account & subscription state (Sprint 4 — console parity with the portal's
// account.html / bill-service AccountService). Mixed convention like Quote:
// snake_case wire keys explicit, camelCase bodies mapped the same way, so each
// model states its own truth rather than leaning on global naming. JsonElement
// only for the two genuinely open-shaped payloads (plan items, credit ledger),
// exactly as the portal's QuoteResult/PlansResult.

public sealed record BillStatus(
    [property: JsonPropertyName("status")] string St,
    [property: JsonPropertyName("ends_at")] string? EndsAt,
    [property: JsonPropertyName("cookie_ver")] int CookieVer,
    [property: JsonPropertyName("disabled_reason")] string? DisabledReason);

/// <summary>
/// ApiTotal and Api24h have no JsonPropertyName, so they bind through BillJson's naming rather than
/// to snake_case keys like the other three. StorageQuotaGb is an int while StorageUsedGb is a
/// double, so a fractional quota on the wire makes deserialization throw.
/// </summary>
public sealed record BillUsage(
    long ApiTotal,
    long Api24h,
    [property: JsonPropertyName("last_api_at")] string? LastApiAt,
    [property: JsonPropertyName("storage_used_gb")] double StorageUsedGb,
    [property: JsonPropertyName("storage_quota_gb")] int StorageQuotaGb);

// invoices.items is a raw JSONB snapshot whose lines already carry valueDd
// (the server enriches at invoice creation) — render as-is.
public sealed record InvoicesOut(
    JsonElement Invoices,
    int Total);

/// <summary>
/// fx_stale and fx_live are plain bools, so a JSON null there throws, while a missing key reads as
/// false. The rate and its timestamp are nullable, so a null or absent rate arrives as null instead
/// of failing.
/// </summary>
public sealed record PayMethods(
    [property: JsonPropertyName("cur_mode")]   string CurMode,
    [property: JsonPropertyName("mycred_token")] long MycredToken,
    [property: JsonPropertyName("fx_usd_try")]   double? FxUsdTry,
    [property: JsonPropertyName("fx_stale")]     bool FxStale,
    [property: JsonPropertyName("fx_live")]      bool FxLive,
    [property: JsonPropertyName("fx_ts")]        double? FxTs);

// Postpaid statement — mirror of bill-service /v1/bill/statement/{id} (UTC,
// charge-line = one nf_record_usage row). Liability-wise owner CORP.
public sealed record Statement(
    string Month,
    [property: JsonPropertyName("scope_type")] string ScopeType,
    [property: JsonPropertyName("scope_id")] long ScopeId,
    string Currency,
    double Total,
    int Charges,
    [property: JsonPropertyName("by_date")] JsonElement ByDate,
    [property: JsonPropertyName("by_event_type")] JsonElement ByEventType,
    [property: JsonPropertyName("by_product")] JsonElement ByProduct,
    JsonElement Lines,
    [property: JsonPropertyName("owned_charges")] int OwnedCharges);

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
internal sealed partial class BillJson : JsonSerializerContext;
