/*
 * An internal five-string request record and a public one-string reply, both bound by
 * JsonPropertyName to fixed JSON keys that stay stable when parameters are renamed.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Panel;

internal sealed record ImproveIn(
    [property: JsonPropertyName("lang")] string Lang,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("agent_name")] string AgentName,
    [property: JsonPropertyName("business")] string Business,
    [property: JsonPropertyName("kind")] string Kind);

public sealed record ImproveOut([property: JsonPropertyName("text")] string Text);
