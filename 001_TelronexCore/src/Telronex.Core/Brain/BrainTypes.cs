using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Brain;

/// <summary>
/// Shape of one user-managed calendar slot exposed to BrainService. Each field carries
/// an explicit snake_case JSON name.
/// </summary>
public sealed record Slot(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("start_time")] string StartTime,
    [property: JsonPropertyName("end_time")] string EndTime,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("ai_instruction")] string AiInstruction,
    [property: JsonPropertyName("days")] string Days);

/// <summary>
/// POST body for adding a slot. The caller cannot choose the slot <c>Id</c>.
/// </summary>
public sealed record SlotIn(
    [property: JsonPropertyName("start_time")] string StartTime,
    [property: JsonPropertyName("end_time")] string EndTime,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("ai_instruction")] string AiInstruction,
    [property: JsonPropertyName("days")] string Days);

/// <summary>
/// One previous conversation turn handed to BrainService as optional context for the
/// "Try it now" reply.
/// </summary>
public sealed record TryLine(
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("content")] string Content);

/// <summary>
/// POST body for BrainService's "Try it now" gateway. History is optional conversation
/// context for that single reply.
/// </summary>
internal sealed record TryIn(
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("history")] List<TryLine>? History = null);

/// <summary>
/// Result of one "Try it now" reply.
/// </summary>
public sealed record TryOut([property: JsonPropertyName("reply")] string Reply);

/// <summary>
/// POST body for BrainService's "Improve this text" gateway.
/// </summary>
internal sealed record ImproveIn(
    [property: JsonPropertyName("lang")] string Lang,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("agent_name")] string AgentName,
    [property: JsonPropertyName("business")] string Business,
    [property: JsonPropertyName("kind")] string Kind);

/// <summary>
/// The rewritten text produced by one "Improve this text" reply.
/// </summary>
internal sealed record ImproveOut([property: JsonPropertyName("text")] string Text);

/// <summary>
/// POST body for BrainService's profile upsert. Field names are wire-stable
/// (nome_job / company_name / real_name).
/// </summary>
public sealed record BrainProfileFields(
    [property: JsonPropertyName("nome_job")] string AiName,
    [property: JsonPropertyName("company_name")] string CompanyName,
    [property: JsonPropertyName("real_name")] string RealName);
