using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

/// <summary>One extra WhatsApp number.</summary>
public sealed record WaNumber(
    [property: JsonPropertyName("instance")] string Instance,
    [property: JsonPropertyName("n")] int N,
    [property: JsonPropertyName("phone")] string? Phone,
    [property: JsonPropertyName("state")] string? State,
    [property: JsonPropertyName("label_custom")] string? LabelCustom,
    [property: JsonPropertyName("label_default")] string? LabelDefault);

/// <summary><c>GET api/integrations/whatsapp/numbers</c>.</summary>
public sealed record WaNumbers(
    [property: JsonPropertyName("allowed")] bool Allowed,
    [property: JsonPropertyName("max")] int? Max,
    [property: JsonPropertyName("numbers")] List<WaNumber>? Numbers);
