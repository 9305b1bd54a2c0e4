/*
 * Product entries and their images as JSON shapes with fixed lowercase keys, plus a
 * source-generated System.Text.Json context that registers these and other types so they serialize
 * without runtime reflection.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

public sealed class PanelProduct
{
    public PanelProduct(JsonElement id, string? name, List<PanelProductImage>? images)
    {
        Id = id;
        Name = name;
        Images = images;
    }
    /// <summary>
    /// Kept as a raw JsonElement, so the id can be any JSON kind, such as a number or a string,
    /// without conversion.
    /// </summary>
    [JsonPropertyName("id")] public JsonElement Id { get; init; }
    [JsonPropertyName("name")] public string? Name { get; init; }
    /// <summary>
    /// Null rather than empty when the key is absent.
    /// </summary>
    [JsonPropertyName("images")] public List<PanelProductImage>? Images { get; init; }
}

public sealed class PanelProductImage
{
    public PanelProductImage(string? id, string? url)
    {
        Id = id;
        Url = url;
    }
    [JsonPropertyName("id")] public string? Id { get; init; }
    [JsonPropertyName("url")] public string? Url { get; init; }
}

[JsonSerializable(typeof(RemoteInfo))]
[JsonSerializable(typeof(VoiceOptions))]
[JsonSerializable(typeof(LangPanel))]
[JsonSerializable(typeof(RemoteTask))]
[JsonSerializable(typeof(ApprovalOut))]
[JsonSerializable(typeof(ProfileFotosMe))]
[JsonSerializable(typeof(KnowledgeDocs))]
[JsonSerializable(typeof(List<PanelProduct>))]
[JsonSerializable(typeof(JsonElement))]
internal sealed partial class PanelJson : JsonSerializerContext
{
}
