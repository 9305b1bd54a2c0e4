using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Crm;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy    = JsonKnownNamingPolicy.SnakeCaseLower,
    NumberHandling          = JsonNumberHandling.AllowReadingFromString)]
[JsonSerializable(typeof(AvState))]
[JsonSerializable(typeof(AvCfg))]
[JsonSerializable(typeof(AvPut))]
[JsonSerializable(typeof(AvPreview))]
[JsonSerializable(typeof(EventType))]
[JsonSerializable(typeof(EventTypesOut))]
[JsonSerializable(typeof(EventTypeBody))]
[JsonSerializable(typeof(AvOk))]
internal sealed partial class AvailabilityJson : JsonSerializerContext { }
