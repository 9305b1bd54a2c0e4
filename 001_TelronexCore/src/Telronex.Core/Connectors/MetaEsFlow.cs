namespace Telronex.Core.Connectors;

/// <summary>Meta Business connection state.</summary>
public sealed record MetaEsStatus(
    [property: System.Text.Json.Serialization.JsonPropertyName("connected")] bool Connected,
    [property: System.Text.Json.Serialization.JsonPropertyName("display_phone")] string DisplayPhone,
    [property: System.Text.Json.Serialization.JsonPropertyName("business_name")] string BusinessName,
    [property: System.Text.Json.Serialization.JsonPropertyName("business_id")] string BusinessId,
    [property: System.Text.Json.Serialization.JsonPropertyName("business_verification")] string BusinessVerification,
    [property: System.Text.Json.Serialization.JsonPropertyName("waba_id")] string WabaId,
    [property: System.Text.Json.Serialization.JsonPropertyName("verified_name")] string VerifiedName,
    [property: System.Text.Json.Serialization.JsonPropertyName("coexist")] bool Coexist = false);
