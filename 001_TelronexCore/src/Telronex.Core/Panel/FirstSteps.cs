using System.Text.Json.Serialization;

namespace Telronex.Core.Panel;

/// <summary>«Primeiros passos da IA» — o bloco que o painel esconde de quem já
/// concluiu e Assistente NUNCA mostra (a verdade vem de /api/first-steps, não
/// de passou-nasce-concluído).</summary>
public sealed record FirstStepsState(
    [property: JsonPropertyName("steps")] List<FirstStep> Steps,
    [property: JsonPropertyName("done")] int Done,
    [property: JsonPropertyName("total")] int Total,
    [property: JsonPropertyName("ai_name")] string AiName);

/// <summary>
/// Done here is a per-step flag, unlike the integer Done count on FirstStepsState.
/// </summary>
public sealed record FirstStep(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("done")] bool Done);
