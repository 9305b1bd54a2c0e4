using System.Text.Json.Serialization;

namespace Telronex.Core.Crm;

/// Source-gen'd context — NativeAOT-safe, no reflection. `snake_case` matches
/// the server's field names; `NumberHandling` tolerates string-numbers.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    NumberHandling = JsonNumberHandling.AllowReadingFromString)]

// Booking-page config
[JsonSerializable(typeof(AvState))]
[JsonSerializable(typeof(AvCfg))]
[JsonSerializable(typeof(AvPut))]
[JsonSerializable(typeof(AvPreview))]

// Event types
[JsonSerializable(typeof(EventType))]
[JsonSerializable(typeof(EventTypesOut))]
[JsonSerializable(typeof(EventTypeBody))]
[JsonSerializable(typeof(AvOk))]
internal sealed partial class AvailabilityJson : JsonSerializerContext
{
}
