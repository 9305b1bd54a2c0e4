/*
 * Declares immutable result records for billing queries and refund calls, plus a source-generated
 * System.Text.Json context listing them and other billing types for serialization. RefundCheck and
 * RefundResult pin explicit lowercase or snake_case JSON names, so their wire format stays fixed
 * even if property names change.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Billing;
/// <summary>
/// Tokens and Cost are nullable, so a missing figure can be told apart from a real zero.
/// </summary>
public sealed record BillUsage(long? Tokens, double? Cost, bool AtCap, bool ExtraUsage);
/// <summary>
/// Error is the last positional parameter and defaults to null, so a success result can be built
/// without naming it.
/// </summary>
public sealed record InvoicesOut(int Count, int Open, int Closed, int Throttled, int Cancelled, string Currency, string? NextDue, TelronexHttpResult? Error = null);
public sealed record PayMethods(string? Current, string? Source, bool Synced, IReadOnlyList<PayOption> Options, string? Moved, TelronexHttpResult? Error = null);
public sealed record Plans(bool Available, double? Price, string? Note, TelronexHttpResult? Error = null);
public sealed record Packs(bool Available, double? Commit, double? Discount, string? Note, TelronexHttpResult? Error = null);
/// <summary>
/// Total is a plain double and Source a non-null string, so a statement always carries them even
/// when Rows is empty.
/// </summary>
public sealed record Statement(IReadOnlyList<StatementRow> Rows, double Total, string Source, TelronexHttpResult? Error = null);
public sealed partial record RefundCheck([property: JsonPropertyName("eligible")] bool Eligible, [property: JsonPropertyName("refund")] double Refund, [property: JsonPropertyName("currency")] string? Currency, [property: JsonPropertyName("deadline")] string? Deadline, [property: JsonPropertyName("method")] string? Method, [property: JsonPropertyName("full")] bool Full, [property: JsonPropertyName("used_pct")] JsonElement? UsedPct, [property: JsonPropertyName("reason")] string? Reason);
/// <summary>
/// Refunded is nullable, unlike RefundCheck's Refund, so an absent amount stays null instead of
/// reading as zero.
/// </summary>
public sealed record RefundResult([property: JsonPropertyName("ok")] bool Ok, [property: JsonPropertyName("refunded")] double? Refunded, [property: JsonPropertyName("review")] bool Review, [property: JsonPropertyName("manual")] bool Manual, [property: JsonPropertyName("reason")] string? Reason);

[JsonSerializable(typeof(BillStatus))][JsonSerializable(typeof(BillUsage))][JsonSerializable(typeof(InvoicesOut))][JsonSerializable(typeof(PayMethods))][JsonSerializable(typeof(Plans))][JsonSerializable(typeof(Packs))][JsonSerializable(typeof(PayOptionsOut))][JsonSerializable(typeof(Quote))][JsonSerializable(typeof(CheckoutOut))][JsonSerializable(typeof(OrderStatusOut))][JsonSerializable(typeof(CancelOut))][JsonSerializable(typeof(ProfileBillingOut))][JsonSerializable(typeof(Statement))][JsonSerializable(typeof(RefundCheck))][JsonSerializable(typeof(RefundResult))][JsonSerializable(typeof(JsonElement))]
internal sealed partial class BillJson : JsonSerializerContext;
