/*
 * Internal JSON input carrying text, a lang string and a whisper flag.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

internal sealed record TtsIn(
    [property: JsonPropertyName("text")]    string Text,
    [property: JsonPropertyName("lang")]    string Lang,
    [property: JsonPropertyName("whisper")] bool   Whisper);
