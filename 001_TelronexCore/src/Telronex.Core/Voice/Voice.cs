/*
 * Declares the JSON message shapes for the voice features as immutable positional records.
 * System.Text.Json reads and writes each property under the snake_case key named in its
 * JsonPropertyName attribute, so renaming a C# property leaves the wire format unchanged.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
 
namespace Telronex.Core.Voice;
 
/// <summary>
/// DynamicVariables and Overrides are typed as JsonObject, so arbitrary nested JSON passes through
/// without a fixed schema.
/// </summary>
internal sealed record LiveSessionOut(
    [property: JsonPropertyName("signed_url")] string SignedUrl,
    [property: JsonPropertyName("dynamic_variables")] JsonObject DynamicVariables,
    [property: JsonPropertyName("overrides")] JsonObject Overrides);
 
internal sealed record TranscribeOut([property: JsonPropertyName("text")] string Text);
 
/// <summary>
/// History reuses Chat.ChatMessage, and Context is a free-form JsonObject. Under default serializer
/// settings, a missing key leaves its constructor parameter at default: null for references, false
/// for bools.
/// </summary>
internal sealed record OwnerIn(
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("lang")] string Lang,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("voice")] bool Voice,
    [property: JsonPropertyName("whisper")] bool Whisper,
    [property: JsonPropertyName("history")] List<Chat.ChatMessage> History,
    [property: JsonPropertyName("conversation_id")] string ConversationId,
    [property: JsonPropertyName("intent")] string Intent,
    [property: JsonPropertyName("context")] JsonObject Context);
 
/// <summary>
/// Usage is typed as Chat.Usage, so its JSON shape follows that type.
/// </summary>
internal sealed record OwnerOut(
    [property: JsonPropertyName("reply")] string Reply,
    [property: JsonPropertyName("reply_full")] string ReplyFull,
    [property: JsonPropertyName("silent")] bool Silent,
    [property: JsonPropertyName("voice_block")] bool VoiceBlock,
    [property: JsonPropertyName("no_credits")] bool NoCredits,
    [property: JsonPropertyName("whisper")] bool Whisper,
    [property: JsonPropertyName("end")] bool End,
    [property: JsonPropertyName("go")] string Go,
    [property: JsonPropertyName("images")] List<string> Images,
    [property: JsonPropertyName("conversation_id")] string ConversationId,
    [property: JsonPropertyName("usage")] Chat.Usage Usage);
