using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// <summary>
/// Um anexo: o tipo vem do Content-Type declarado (mime) ou da extensão da URL;
/// o que já está na nuvem não conta como imagem local.
/// </summary>
public sealed record MediaItem(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("mime")] string? Mime,
    [property: JsonPropertyName("size")] long? Size,
    [property: JsonPropertyName("cloud")] string? Cloud,
    [property: JsonPropertyName("created_at")] string CreatedAt)
{
    public bool InCloud => !string.IsNullOrEmpty(Cloud);

    /// <summary>
    /// Cloud items are never local images, even when the mime says image/.
    /// </summary>
    public bool IsImage => !InCloud && ((Mime ?? "").StartsWith("image/", StringComparison.Ordinal)
        || Ext(Url) is "jpg" or "jpeg" or "png" or "webp" or "gif");

    public bool IsSheet => Ext(Url) == "csv";
    public bool IsPdf => Ext(Url) == "pdf";

    private static string Ext(string url)
    {
        // The query and fragment are cut first so "a.png?v=2" yields "png". With no dot the result
        // is empty.
        var q = url.Split('?', '#')[0];
        var i = q.LastIndexOf('.');
        return i < 0 ? "" : q[(i + 1)..].ToLowerInvariant();
    }
}
