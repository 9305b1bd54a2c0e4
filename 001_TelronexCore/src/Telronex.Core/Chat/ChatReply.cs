/*
 * Describes a chat reply as System.Text.Json writes it: each constructor parameter becomes a JSON
 * member under the name in its JsonPropertyName attribute. The trailing parameters from Choices
 * onward default to null, so callers may omit them. The init-only properties in the body are not
 * constructor parameters, so they are set with an object initializer or a with expression, and the
 * serializer skips them.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// <summary>
/// Record equality compares members by value, but each List member is compared by reference, so two
/// replies whose lists have equal contents are still unequal.
/// </summary>
public sealed record ChatReply(
    [property: JsonPropertyName("reply")] string Reply,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("images")] List<string> Images,
    [property: JsonPropertyName("files")] List<FileRef> Files,
    [property: JsonPropertyName("reply_after")] string? ReplyAfter,
    [property: JsonPropertyName("go")] string? Go,
    [property: JsonPropertyName("silent")] bool Silent,
    [property: JsonPropertyName("no_credits")] bool NoCredits,
    [property: JsonPropertyName("usage")] Usage Usage,
    [property: JsonPropertyName("cost")] int? Cost,
    [property: JsonPropertyName("toast")] string? Toast,
    [property: JsonPropertyName("choices")] List<string>? Choices          = null,
    [property: JsonPropertyName("panels")]  List<string>? Panels           = null,
    [property: JsonPropertyName("app")]     List<string>? App              = null,
    [property: JsonPropertyName("remote")]  RemoteInfo?   Remote           = null,
    [property: JsonPropertyName("crm")]     List<CrmChip>? Crm             = null,
    [property: JsonPropertyName("offer")]   string?       Offer            = null)
{
    // everything below is internal wiring, never sent to the client
    [JsonIgnore] public string?   GoKind     { get; init; }
    [JsonIgnore] public bool      Nano       { get; init; }
    [JsonIgnore] public string?   NanoNotice { get; init; }
    [JsonIgnore] public Telronex.Core.Nano.NanoAnswer? NanoStats { get; init; }
    [JsonIgnore] public string?   Live       { get; init; }
    [JsonIgnore] public bool      KeepLive   { get; init; }
}
