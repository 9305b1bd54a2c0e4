using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Billing;

// ———— public DTOs ————
// JsonElement for last_used: the backend's canonical form varies
// (ISO string vs epoch vs object bridge result), so we keep it
// opaque and let the UI render a relative label.

/// <summary>One saved payment method in a <see cref="PayMethods"/> list.</summary>
public sealed record PayMethod(
    [property: JsonPropertyName("kind")] string? Kind,
    [property: JsonPropertyName("label")] string? Label,
    [property: JsonPropertyName("detail")] string? Detail,
    [property: JsonPropertyName("exp")] string? Exp,
    [property: JsonPropertyName("last_used")] JsonElement? LastUsed,
    [property: JsonPropertyName("default")] bool Default);

/// <summary>Grouped list of saved payment methods (<c>bill/pay_methods</c>).</summary>
public sealed record PayMethods(
    [property: JsonPropertyName("methods")] List<PayMethod>? Methods,
    [property: JsonPropertyName("portal")] bool Portal);

/// <summary>A payment option available for a given quote.</summary>
public sealed partial record PayOption(
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("method")] string? Method,
    [property: JsonPropertyName("prepaid")] bool Prepaid,
    [property: JsonPropertyName("charge")] string? Charge);

/// <summary>
/// Source-generation context for the public JSON DTOs above, so the
/// trimmed single-file clients never fall back to the reflection
/// serializer. Nested lists / value types referenced by these DTOs are
/// discovered transitively.
/// </summary>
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
