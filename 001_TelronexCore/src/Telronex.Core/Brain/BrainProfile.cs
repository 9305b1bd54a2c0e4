namespace Telronex.Core.Brain;

using System.Text.Json.Serialization;

/// <summary>
/// Representa um perfil de processamento do brain.
/// </summary>
/// <param name="Id">Identificador único do perfil.</param>
/// <param name="Plan">Pacote ao qual o perfil pertence.</param>
/// <param name="Profile">Campos detalhados do perfil.</param>
public sealed record BrainProfile(
    [property: JsonPropertyName("id")]
    string Id,
    [property: JsonPropertyName("pacote")]
    string Plan,
    [property: JsonPropertyName("profile")]
    BrainProfileFields Profile
);
