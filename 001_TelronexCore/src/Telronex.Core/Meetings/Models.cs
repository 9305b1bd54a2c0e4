using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Meetings;

/// <summary>Reunião do índice — id pode ser string ou número.</summary>
public sealed record MeetingSummary(
    [property: JsonPropertyName("id")] JsonElement Id,
    [property: JsonPropertyName("titulo")] string? Title,
    [property: JsonPropertyName("inicio")] string? Start,
    [property: JsonPropertyName("duracao_seg")] double? Seconds,
    [property: JsonPropertyName("estado")] string? State,
    [property: JsonPropertyName("resumo")] string? Summary)
{
    /// <summary>Chave estável — id de DB é número (vira string), id de conta é string pura.</summary>
    public string Key => Id.ValueKind == JsonValueKind.String ? (Id.GetString() ?? "") : Id.ToString();
}

/// <summary>Tarefa gerada na ata (action item).</summary>
public sealed record MeetingTask(
    [property: JsonPropertyName("text")] string? Text,
    [property: JsonPropertyName("who")] string? Who,
    [property: JsonPropertyName("due")] string? Due,
    [property: JsonPropertyName("done")] bool Done);

/// <summary>Reunião completa com metadados de acompanhamento + gate de pagamento.</summary>
public sealed record Meeting(
    [property: JsonPropertyName("id")] JsonElement Id,
    [property: JsonPropertyName("titulo")] string? Title,
    [property: JsonPropertyName("inicio")] string? Start,
    [property: JsonPropertyName("duracao_seg")] double? Seconds,
    [property: JsonPropertyName("plataforma")] string? Platform,
    [property: JsonPropertyName("estado")] string? State,
    [property: JsonPropertyName("resumo")] string? Summary,
    [property: JsonPropertyName("decisoes")] List<string> Decisions,
    [property: JsonPropertyName("tarefas")] List<MeetingTask> Tasks,
    [property: JsonPropertyName("avaliacao")] string? Evaluation,
    [property: JsonPropertyName("proximo_passo")] string? NextStep,
    [property: JsonPropertyName("notas")] string? Notes,
    [property: JsonPropertyName("transcricao")] string? Transcript,
    [property: JsonPropertyName("no_brain")] bool InBrain,
    [property: JsonPropertyName("pay_required")] int? PayRequired = null,
    [property: JsonPropertyName("lead_id")] long? LeadId = null)
{
    /// <summary>
    /// A null, zero or negative PayRequired means no payment gate.
    /// </summary>
    public bool NeedsPay => PayRequired is > 0;
    /// <summary>
    /// A string id is used as-is, with null becoming empty; any other id uses its JSON text, e.g.
    /// number 42 gives "42".
    /// </summary>
    public string Key => Id.ValueKind == JsonValueKind.String ? (Id.GetString() ?? "") : Id.ToString();

    /// <summary>The mail addresses named in the meeting (its notes and transcript), as the
    /// participants are found.</summary>
    public IReadOnlyList<string> Guests =>
        [.. System.Text.RegularExpressions.Regex.Matches(Notes + "\n" + Transcript, @"[\w.+-]+@[\w-]+\.[\w.]+")
            .Select(x => x.Value.TrimEnd('.')).Distinct(StringComparer.OrdinalIgnoreCase)];
}

/// <summary>Participantes da conferência.</summary>
public sealed record Participants(
    [property: JsonPropertyName("emails")] List<string> Emails,
    [property: JsonPropertyName("from")] string? From);
