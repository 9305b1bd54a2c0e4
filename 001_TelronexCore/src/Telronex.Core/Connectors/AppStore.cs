using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

/// <summary>One store linked to the Shopify / Nuvemshop app.</summary>
public sealed record AppStore(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("shop")] string? Shop,
    [property: JsonPropertyName("domain")] string? Domain,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("chat_installed")] bool ChatInstalled,
    [property: JsonPropertyName("last_sync")] AppStoreSync? LastSync,
    [property: JsonPropertyName("sales")] StoreSales? Sales)
{
    /// <summary>The sales line from its text ("{n}" orders, "{total}" with the currency);
    /// null when the store has no sales.</summary>
    public string? SalesLine(string text)
    {
        // A missing sales object or a count of zero gives null, so a store without sales shows no
        // line.
        if (Sales is not { Count: > 0 } s) return null;
        // The total may arrive as a JSON number or a string. Numbers keep at most two decimals:
        // 1234.5 becomes "1234.5" and 10 becomes "10".
        var total = s.Total switch
        {
            { ValueKind: JsonValueKind.Number } t when t.TryGetDecimal(out var d) => d.ToString("0.##", CultureInfo.InvariantCulture),
            { ValueKind: JsonValueKind.String } t => t.GetString() ?? "",
            _ => "",
        };
        // Empty parts are dropped, so a total of "10" with no currency gives "10" with no trailing
        // space.
        var money = string.Join(" ", new[] { total, s.Currency }.Where(x => !string.IsNullOrEmpty(x)));
        return text.Replace("{n}", s.Count.ToString(CultureInfo.InvariantCulture)).Replace("{total}", money);
    }
}

/// <summary>The store's last reading: the chat install state and the pages read.</summary>
public sealed record AppStoreSync(
    [property: JsonPropertyName("chat")] string? Chat,
    [property: JsonPropertyName("pages")] int? Pages);
