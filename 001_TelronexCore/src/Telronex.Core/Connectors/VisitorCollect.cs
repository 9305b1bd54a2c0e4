using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

/// <summary>What the site widget asks the visitor before the chat: name, email, phone.</summary>
public sealed record VisitorCollect(
    [property: JsonPropertyName("name")] bool Name,
    [property: JsonPropertyName("email")] bool Email,
    [property: JsonPropertyName("phone")] bool Phone)
{
    public VisitorCollect() : this(false, false, false) { }
}

/// <summary><c>GET widget/collect</c>.</summary>
public sealed record VisitorCollectOut([property: JsonPropertyName("collect")] VisitorCollect? Collect);
