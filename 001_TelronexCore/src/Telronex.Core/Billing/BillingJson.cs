using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Billing;

// Source-generated JsonSerializerContext for the billing models, so they
// serialize and deserialize without runtime reflection.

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
