using System.Text.Json.Serialization;

namespace Telronex.Core.Brain;

/// <summary>
/// Link referenced from a brain page.
/// </summary>
public sealed record BrainLink(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("label")] string Label);

/// <summary>
/// Document referenced from a brain page.
/// </summary>
public sealed record BrainDocument(
    [property: JsonPropertyName("filename")] string FileName,
    [property: JsonPropertyName("original_name")] string? OriginalName,
    [property: JsonPropertyName("size")] long? Size);
