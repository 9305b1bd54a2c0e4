using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

/// <summary>The connector catalogue (<c>GET api/integrations/catalog</c>): the connectors, the
/// category labels and the Meta (WhatsApp Business) connection state.</summary>
public sealed record Catalog(
    [property: JsonPropertyName("connectors")] List<CatalogItem>? Connectors,
    [property: JsonPropertyName("categories")] List<CatalogCategory>? Categories,
    [property: JsonPropertyName("meta")] MetaEsStatus? Meta = null);

/// <summary>A catalogue category: its key (as in <see cref="CatalogItem.Category"/>) and label.</summary>
public sealed record CatalogCategory(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("label")] string? Label);
