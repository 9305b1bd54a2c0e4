/*
 * Records that carry agent and handle data as JSON, each property bound to a fixed snake_case key
 * through JsonPropertyName, so renaming a C# parameter leaves the wire format unchanged.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Panel;

public sealed record AgentInfo([property: JsonPropertyName("ory_id")] string OryId);
public sealed record Handles([property: JsonPropertyName("ai")] string Ai, [property: JsonPropertyName("owner")] string Owner);
/// <summary>
/// Reason is nullable, so a missing or null reason deserializes without error.
/// </summary>
public sealed record HandleCheck([property: JsonPropertyName("available")] bool Available, [property: JsonPropertyName("reason")] string? Reason);
public sealed record HandleSaved([property: JsonPropertyName("ok")] bool Ok, [property: JsonPropertyName("handle")] string Handle, [property: JsonPropertyName("reason")] string? Reason);
internal sealed record HandleIn([property: JsonPropertyName("kind")] string Kind, [property: JsonPropertyName("handle")] string Handle, [property: JsonPropertyName("lang")] string Lang);
