/*
 * Turns a store JSON payload into a summary plus a uniform list of facts, then lets callers count
 * those facts by kind or search their text. It also declares records that map sales totals and a
 * store list with an install link from snake_case JSON names.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Telronex.Core.Connectors;

/// <summary>The normalised store model the agent reasons over — one shape, however the source's data arrived.</summary>
public sealed record StoreFact(string Kind, string Title, string? Url, string? Price, string? Snippet)
{
    /// <summary>
    /// Product and policy kinds each get their own icon character, and every other kind gets a
    /// third.
    /// </summary>
    public string Glyph => Kind == "product" ? "\uF02B" : Kind == "policy" ? "\uF24E" : "\uF15C";
}

public sealed record StoreKnowledge(string Summary, IReadOnlyList<StoreFact> Items)
{
    public int Count(string kind) => Items.Count(i => i.Kind == kind);
    /// <summary>
    /// A blank query matches everything. Otherwise the trimmed query is matched case-insensitively
    /// against the title and snippet joined by a space, and at most 300 results are returned.
    /// </summary>
    public IEnumerable<StoreFact> Find(string q) => Items.Where(i => string.IsNullOrWhiteSpace(q)
        || (i.Title + " " + i.Snippet).Contains(q.Trim(), StringComparison.OrdinalIgnoreCase)).Take(300);

    public static StoreKnowledge From(JsonElement d)
    {
        // Input that is not an object yields an empty summary and no items, rather than throwing.
        if (d.ValueKind != JsonValueKind.Object) return new("", Array.Empty<StoreFact>());
        var items = new List<StoreFact>();
        // Non-object array entries are skipped. A missing kind defaults to "page", and empty url,
        // price or snippet values become null.
        if (d.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var x in arr.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object))
                items.Add(new StoreFact(S(x, "kind") ?? "page", S(x, "title") ?? "", S(x, "url") is { Length: > 0 } u ? u : null,
                    S(x, "price") is { Length: > 0 } p ? p : null, S(x, "snippet") is { Length: > 0 } snip ? snip : null));
        return new(S(d, "summary") ?? "", items);
    }
    /// <summary>
    /// Strings and numbers come back as text, so a numeric price of 9.5 reads as "9.5". Any other
    /// type, or a missing key, gives null.
    /// </summary>
    internal static string? S(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind is JsonValueKind.String or JsonValueKind.Number ? v.ToString() : null;
}

/// <summary>Aggregate sales over the source's orders.</summary>
public sealed record StoreSales(
    [property: System.Text.Json.Serialization.JsonPropertyName("count")] int Count,
    [property: System.Text.Json.Serialization.JsonPropertyName("total")] JsonElement? Total,
    [property: System.Text.Json.Serialization.JsonPropertyName("currency")] string? Currency);

/// <summary>The platform logos for the new-URL dialog plus the shared desktop-app install link.</summary>
public sealed record AppStores(
    [property: System.Text.Json.Serialization.JsonPropertyName("stores")] List<AppStore> Stores,
    [property: System.Text.Json.Serialization.JsonPropertyName("install_url")] string InstallUrl);
