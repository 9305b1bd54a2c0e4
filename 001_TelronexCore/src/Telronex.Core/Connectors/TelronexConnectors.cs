// Connectors.
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

/// <summary>
/// brand_color_dark may be absent from the reply, in which case it stays null.
/// </summary>
public sealed record CatalogItem(
    [property: JsonPropertyName("slug")] string Slug,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("category")] string? Category,
    [property: JsonPropertyName("category_label")] string? CategoryLabel,
    [property: JsonPropertyName("free")] bool Free,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("logo")] string? Logo,
    [property: JsonPropertyName("type")] string? Type,
    [property: JsonPropertyName("connected")] bool Connected,
    [property: JsonPropertyName("brand_color")] string? BrandColor,
    // Второй token бренда для dark (напр. #E1306C). Backend шлёт только при заполнении — Logos фолбэчит на BrandColor.
    [property: JsonPropertyName("brand_color_dark")] string? BrandColorDark)
{
    // Бэйдж «COMING SOON» (каталожный Coming-Soon, НЕ A2A).
    [JsonInclude, JsonPropertyName("coming_soon")] public bool ComingSoon { get; internal set; }
    // Backend синхронизированно убрал эти поля из
    // публичного catalog response (защита от методички противника). NULL default.
    [System.Text.Json.Serialization.JsonIgnore] public string? ServerDescription { get; set; }
    /// <summary>
    /// JsonIgnore skips ServerDescription and ServerName both ways, so they stay null unless set in
    /// code.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string? ServerName { get; set; }
}
