using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// <summary>The public link of a shared conversation.</summary>
public sealed record ConvShare([property: JsonPropertyName("url")] string Url);

/// <summary>The files a conversation produced.</summary>
public sealed record ConvFiles([property: JsonPropertyName("files")] List<ConvFile>? Files);

/// <summary>One file of a conversation: a document, a sheet or a game.</summary>
public sealed record ConvFile(
    [property: JsonPropertyName("kind")] string? Kind,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("url")] string? Url);
