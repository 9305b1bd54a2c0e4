using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

/// <summary>One n8n workflow in the overview.</summary>
public sealed record N8nFlow(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("active")] bool? Active,
    [property: JsonPropertyName("state")] string? State,
    [property: JsonPropertyName("origin")] string? Origin,
    [property: JsonPropertyName("provider")] string? Provider,
    [property: JsonPropertyName("url")] string? Url,
    [property: JsonPropertyName("webhook_url")] string? WebhookUrl,
    [property: JsonPropertyName("last_run")] string? LastRun,
    [property: JsonPropertyName("interactions")] long? Interactions,
    [property: JsonPropertyName("runs7")] int? Runs7,
    [property: JsonPropertyName("can_undo")] bool CanUndo);

/// <summary>A recent run of a workflow.</summary>
public sealed record N8nRecent(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("state")] string? State,
    [property: JsonPropertyName("at")] string? At);

/// <summary>An alert on a workflow (failing, waiting, paused).</summary>
public sealed record N8nAlert(
    [property: JsonPropertyName("kind")] string? Kind,
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("at")] string? At);

/// <summary>Whether the n8n instance answers: when it was last seen and since when it is up.</summary>
public sealed record N8nHealth(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("at")] string? At,
    [property: JsonPropertyName("since")] string? Since);
