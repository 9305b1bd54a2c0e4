using System.Net.Mail;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Resources;
using System.Security.Cryptography;
using Telronex.Core;

namespace Telronex.Core.Crm;

    // ─── JSON source-gen context (AOT-safe serialization) ─────
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
        NumberHandling = JsonNumberHandling.AllowReadingFromString)]
    [JsonSerializable(typeof(AvState))]
    [JsonSerializable(typeof(AvCfg))]
    [JsonSerializable(typeof(AvPut))]
    [JsonSerializable(typeof(AvPreview))]
    [JsonSerializable(typeof(EventType))]
    [JsonSerializable(typeof(EventTypesOut))]
    [JsonSerializable(typeof(EventTypeBody))]
    [JsonSerializable(typeof(AvOk))]
    internal sealed partial class AvailabilityJson : JsonSerializerContext { }
