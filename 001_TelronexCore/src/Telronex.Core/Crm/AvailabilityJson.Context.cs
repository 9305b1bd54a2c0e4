using System.Text.Json.Serialization;

namespace Telronex.Core.Crm;

// AOT-safe + fast: avoids reflection-based JSON serialization.
[JsonSourceGenerationOptions(
	NumberHandling = JsonNumberHandling.AllowReadingFromString,
	PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower
)]
[JsonSerializable(typeof(AvState))]
[JsonSerializable(typeof(AvCfg))]
[JsonSerializable(typeof(AvPut))]
[JsonSerializable(typeof(AvPreview))]
[JsonSerializable(typeof(EventType))]
[JsonSerializable(typeof(EventTypesOut))]
[JsonSerializable(typeof(EventTypeBody))]
[JsonSerializable(typeof(AvOk))]
internal sealed partial class AvailabilityJson : JsonSerializerContext
{
	// Intentionally empty: source generator fills in serialization metadata.
}
