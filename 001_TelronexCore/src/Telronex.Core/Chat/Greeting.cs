/*
 * Serializes a greeting to JSON under the given member names; Chips and History are optional and
 * default to null.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

public sealed record Greeting(
    [property: JsonPropertyName("text")]       string Text,
    [property: JsonPropertyName("text_plain")] string TextPlain,
    [property: JsonPropertyName("chips")]      List<GreetingChip>? Chips = null,
    [property: JsonPropertyName("history")]    List<ChatMessage>?  History = null);
