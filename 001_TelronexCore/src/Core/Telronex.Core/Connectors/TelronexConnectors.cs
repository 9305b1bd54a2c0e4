// Connectors (W2.7 cont.).
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

public sealed class Catalog { public CatalogItem[] Items { get; set; } = []; }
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
    // CHANGE#8: второй token бренда для dark (напр. #E1306C). Backend шлёт только при заполнении — Logos фолбэчит на BrandColor.
    [property: JsonPropertyName("brand_color_dark")] string? BrandColorDark)
{
    // CHANGE_REQ_7 P1 — бэйдж «COMING SOON» (каталожный Coming-Soon, НЕ A2A).
    public bool ComingSoon { get; private set; }
    // SECURITY 2026-05-05 — backend (3688d23) синхронизированно убрал эти поля из
    // публичного catalog response (защита от методички противника). NULL default.
    [System.Text.Json.Serialization.JsonIgnore] public string? ServerDescription { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public string? ServerName { get; set; }
}
public sealed class ConnectorDetail { public string? Slug { get; set; } public string? Name { get; set; } public bool Connected { get; set; } public JsonElement State { get; set; } }
public sealed class OAuthStartOut { public string? Url { get; set; } }
public sealed class ConnectOut { public bool? Ok { get; set; } }
public sealed class TelegramState { public string? Bot_username { get; set; } public int? Bot_id { get; set; } public string? Created_at { get; set; } }
public sealed class WhatsAppState { public int? Number { get; set; } public string? Created_at { get; set; } }
public sealed class PairingOut { public bool? Ok { get; set; } public bool? Already_active { get; set; } public string? Status { get; set; } public string? Message { get; set; } public string? Qr { get; set; } public string? Pairing_id { get; set; } }
public sealed class WidgetTokenOut { public string? Token { get; set; } public string? Message { get; set; } }
public sealed class WidgetStyleOut { public JsonElement Settings { get; set; } }
// 26.06: /go order-link
public sealed class VisitorCollectOut { public string? Site_id { get; set; } public string? Widget_token { get; set; } public JsonElement? Branding { get; set; }
}
public sealed class WpSites { public object[]? Items { get; set; } }
public sealed class AppStores { public JsonElement? Store { get; set; } public JsonElement? Play { get; set; } }

// CHANGE#1 P1 — GET/POST /v1/connectors/{site_id}/rules. Все поля nullable, чтобы частичный
// PATCH (бэк мёржит с существующим) корректно парсился: отсутствующее поле = null = не менять.
public sealed class ChannelRulesOut
{
    public string? Site_id { get; set; }
    public ChannelRules? Value { get; set; }
}

// Self-contained: source-generated metadata без зависимости от Telronex.Core.Platform.Json (W1).
[JsonSerializable(typeof(Catalog))]
[JsonSerializable(typeof(ConnectorDetail))]
[JsonSerializable(typeof(OAuthStartOut))]
[JsonSerializable(typeof(ConnectOut))]
[JsonSerializable(typeof(TelegramState))]
[JsonSerializable(typeof(WhatsAppState))]
[JsonSerializable(typeof(PairingOut))]
[JsonSerializable(typeof(WidgetTokenOut))]
[JsonSerializable(typeof(WidgetStyleOut))]
[JsonSerializable(typeof(VisitorCollectOut))]
[JsonSerializable(typeof(WpSites))]
[JsonSerializable(typeof(AppStores))]
[JsonSerializable(typeof(ChannelRulesOut))]
[JsonSerializable(typeof(JsonElement))]
internal sealed partial class ConnJson : JsonSerializerContext { }
