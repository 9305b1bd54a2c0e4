#pragma warning disable CS0618 // Type or member is obsolete
namespace Telronex.Core.Connectors;

using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System;
using System.Text.Json.Serialization;
using System.Collections.Generic;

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
internal sealed partial class ConnJson : JsonSerializerContext;

public sealed class AppStores

{

    public bool Ios { get; set; }

    public string? IosUrl { get; set; }

    public bool Android { get; set; }

    public string? AndroidUrl { get; set; }

}



public sealed class WpSites

{

    public string? Slug { get; set; }

    public string? Icon { get; set; }

    public System.Collections.Generic.List<WpSite> Sites { get; set; } = [];

}



public sealed class WpSite

{

    public string? Name { get; set; }

    public string? Url { get; set; }

    public bool Connected { get; set; }

    public string? Network { get; set; }

}

public sealed record ConnectorDetail(

    [property: JsonPropertyName("slug")] string Slug,

    [property: JsonPropertyName("name")] string? Name,

    [property: JsonPropertyName("category")] string? Category,

    [property: JsonPropertyName("description")] string? Description,

    [property: JsonPropertyName("logo")] string? Logo,

    [property: JsonPropertyName("type")] string? Type,

    [property: JsonPropertyName("free")] bool Free,

    [property: JsonPropertyName("connected")] bool Connected,

    [property: JsonPropertyName("last_checked")] string? LastChecked,

    [property: JsonPropertyName("site_info")] JsonElement? SiteInfo,

    [property: JsonPropertyName("permissions")] JsonElement? Permissions,

    [property: JsonPropertyName("ai_usage")] JsonElement? AiUsage,

    [property: JsonPropertyName("email_error")] bool EmailError,

    [property: JsonPropertyName("credentials")] JsonElement? Credentials = null)

{

    public string? Email { get; set; }

    public string? SiteChecked { get; set; }

}



public sealed record ConnectOut(

    [property: JsonPropertyName("success")] bool? Success,

    [property: JsonPropertyName("ok")] bool? Ok,

    [property: JsonPropertyName("connected")] bool? Connected,

    [property: JsonPropertyName("detail")] string? Detail,

    [property: JsonPropertyName("email")] string? Email,

    [property: JsonPropertyName("message")] string? Message);



public sealed record OAuthStartOut(

    [property: JsonPropertyName("oauth_url")] string? OAuthUrl);



public sealed class TelegramState

{

    public string? Username { get; init; }

    public string? BotName { get; init; }

    public string? Slug { get; init; }

    public string? Token { get; init; }

    public string? Icon { get; init; }

    public bool Connected { get; init; }

    public bool Running { get; init; }

}



public sealed class WhatsAppState

{

    public bool Connected { get; init; }

    public string? Phones { get; init; }

    public string? Slug { get; init; }

    public string? Icon { get; init; }

    public bool Running { get; init; }

    public bool Paired { get; init; }

}



public sealed record PairingOut(

    [property: JsonPropertyName("pairingCode")] string? PairingCode);



public sealed class WidgetTokenOut

{

    public string? Token { get; set; }

}



public sealed class WidgetStyleOut

{

    public int BtnSize { get; set; } = 60;

    public string? BtnColor { get; set; }

    public string? BtnIcon { get; set; }

    public string? BtnPosition { get; set; }

    public int SpaceX { get; set; }

    public int SpaceY { get; set; }

}



public sealed class VisitorCollectOut

{

    public int Rebroadcast { get; set; }

    public string? Token { get; set; }

}



public sealed class ChannelRulesOut

{

    public int TgActive { get; set; }

    public int WaActive { get; set; }

    public int MailActive { get; set; }

    public int WidgetActive { get; set; }

}
