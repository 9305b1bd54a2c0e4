using System.Text.Json.Serialization;

namespace Telronex.Core.Brain;

/// <summary>The AI's knowledge: the free text, the links it reads and the documents.</summary>
public sealed record BrainKnowledge(
    [property: JsonPropertyName("text")] string? Text,
    [property: JsonPropertyName("links")] List<BrainLink>? Links,
    [property: JsonPropertyName("documents")] List<BrainDocument>? Documents);

/// <summary>The links after adding or removing some; <c>Added</c> counts the new ones.</summary>
public sealed record BrainLinks(
    [property: JsonPropertyName("links")] List<BrainLink>? Links,
    [property: JsonPropertyName("added")] int? Added = null);

/// <summary>The documents after an upload or a removal.</summary>
public sealed record BrainDocuments(
    [property: JsonPropertyName("documents")] List<BrainDocument>? Documents);

/// <summary>A page found on a site, to pick before adding it as a link.</summary>
public sealed record DiscoveredUrl(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("label")] string? Label);

/// <summary>The pages found on a site and how (<c>sitemap</c> or <c>scrape</c>).</summary>
public sealed record Discovery(
    [property: JsonPropertyName("urls")] List<DiscoveredUrl>? Urls,
    [property: JsonPropertyName("source")] string? Source,
    [property: JsonPropertyName("sitemap_url")] string? SitemapUrl);

/// <summary>An image of a product.</summary>
public sealed record ProductImage(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("url")] string Url);

/// <summary>A product or service the AI can offer.</summary>
public sealed record Product(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("price")] double? Price,
    [property: JsonPropertyName("currency")] string? Currency,
    [property: JsonPropertyName("payment_link")] string? PaymentLink,
    [property: JsonPropertyName("category")] string? Category,
    [property: JsonPropertyName("ai_auto_offer")] bool? AiAutoOffer,
    [property: JsonPropertyName("image_url")] string? ImageUrl,
    [property: JsonPropertyName("images")] List<ProductImage>? Images,
    [property: JsonPropertyName("video_url")] string? VideoUrl)
{
    /// <summary>The images; a product saved before there were several shows its one <c>image_url</c>.</summary>
    public List<ProductImage> Gallery => Images is { Count: > 0 } images ? images
        : string.IsNullOrEmpty(ImageUrl) ? [] : [new ProductImage("", ImageUrl)];
}

/// <summary>Body to create or change a product.</summary>
public sealed record ProductIn(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("price")] double? Price,
    [property: JsonPropertyName("currency")] string? Currency,
    [property: JsonPropertyName("payment_link")] string? PaymentLink,
    [property: JsonPropertyName("category")] string? Category,
    [property: JsonPropertyName("ai_auto_offer")] bool AiAutoOffer);

/// <summary>A field the AI asks for in a form.</summary>
public sealed record FormField(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("required")] bool Required);

/// <summary>A form the AI fills in a conversation when its trigger is met.</summary>
public sealed record BrainForm(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("trigger_description")] string? TriggerDescription,
    [property: JsonPropertyName("fields")] List<FormField>? Fields);

/// <summary>Body to create or change a form.</summary>
public sealed record FormIn(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("trigger_description")] string TriggerDescription,
    [property: JsonPropertyName("fields")] List<FormField> Fields);
