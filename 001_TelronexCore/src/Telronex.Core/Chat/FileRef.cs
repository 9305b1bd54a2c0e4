using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// <summary>A file a reply links to: its name and where it is fetched from.</summary>
public sealed record FileRef(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("url")] string Url);
