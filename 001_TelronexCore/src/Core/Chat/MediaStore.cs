using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// <summary>
/// Source-generated JSON metadata for the chat media shapes.
/// </summary>
[JsonSerializable(typeof(MediaPage))]
[JsonSerializable(typeof(MediaItem))]
[JsonSerializable(typeof(CloudSaved))]
internal sealed partial class MediaJson : JsonSerializerContext { }

/// <summary>
/// One media item — a chat attachment the user has staged or sent.
/// Snake-case wire keys, matching the chat's own payloads.
/// </summary>
public sealed record MediaItem(
    [property: JsonPropertyName("id")]         long Id,
    [property: JsonPropertyName("kind")]       string? Kind,
    [property: JsonPropertyName("url")]        string Url,
    [property: JsonPropertyName("name")]       string? Name,
    [property: JsonPropertyName("mime")]       string? Mime,
    [property: JsonPropertyName("size")]       long? Size,
    [property: JsonPropertyName("cloud")]      string? Cloud,
    [property: JsonPropertyName("created_at")] string? CreatedAt)
{
    /// <summary>True if the item's cloud is one the caller owns. Not read from the wire.</summary>
    public bool InCloud { get; internal set; }

    /// <summary>True for <c>kind:'image'</c> rows. Matched case-insensitively.</summary>
    public bool IsImage => string.Equals(Kind, "image", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>True for <c>kind:'sheet'</c> rows — chat sticker sheets.</summary>
    public bool IsSheet => string.Equals(Kind, "sheet", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>True for PDF media (mime application/pdf).</summary>
    public bool IsPdf => string.Equals(Mime, "application/pdf", System.StringComparison.OrdinalIgnoreCase);
}

/// <summary>One page of media rows + the account's byte usage. <see cref="Clouds"/> =
/// the visible collections' labels.</summary>
public sealed record MediaPage(
    [property: JsonPropertyName("items")]  List<MediaItem> Items,
    [property: JsonPropertyName("total")]  int Total,
    [property: JsonPropertyName("used")]   long Used,
    [property: JsonPropertyName("quota")]  long Quota,
    [property: JsonPropertyName("clouds")] List<string>? Clouds);

/// <summary>
/// One cloud's minimal descriptor: its label, display name and web address.
/// </summary>
public sealed record CloudSaved(
    [property: JsonPropertyName("cloud")]   string? Cloud,
    [property: JsonPropertyName("name")]    string? Name,
    [property: JsonPropertyName("web_url")] string? WebUrl);
