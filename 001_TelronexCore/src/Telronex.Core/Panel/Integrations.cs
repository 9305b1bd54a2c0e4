using System.Text.Json.Serialization;

namespace Telronex.Core.Panel;

/// <summary>
/// One pill on the panel's Integrations page, with whether its account is connected.
/// </summary>
public sealed record Integration(
    [property: JsonPropertyName("slug")] string Slug,
    [property: JsonPropertyName("connected")] bool Connected);

/// <summary>The Evolution instance behind the WhatsApp pill.</summary>
public sealed record EvolutionInstance([property: JsonPropertyName("state")] string State);
