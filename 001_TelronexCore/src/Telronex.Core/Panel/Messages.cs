using System.Text.Json.Serialization;

namespace Telronex.Core.Panel;

/// <summary>Minimal DTO for selecting the active plan.</summary>
/// <param name="Plan">Plan name.</param>
internal sealed record PlanOnly([property: JsonPropertyName("pacote")] string Plan);

/// <summary>Reception TTS request DTO.</summary>
/// <param name="Text">Text to be synthesized.</param>
/// <param name="Mode">TTS mode.</param>
internal sealed record EmployeeTtsIn([property: JsonPropertyName("text")] string Text, [property: JsonPropertyName("mode")] string Mode);
