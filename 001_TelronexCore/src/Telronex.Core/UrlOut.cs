using System.Text.Json.Serialization;

namespace Telronex.Core;

/// <summary>A link to open in the browser (<c>{url}</c>): Messenger sign-in, team checkout, …</summary>
public sealed record UrlOut([property: JsonPropertyName("url")] string? Url);
