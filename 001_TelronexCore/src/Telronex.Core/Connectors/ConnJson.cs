namespace Telronex.Core.Connectors
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(Catalog))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(ConnectorDetail))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(OAuthStartOut))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(ConnectOut))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(TelegramState))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(WhatsAppState))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(PairingOut))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(WidgetTokenOut))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(WidgetStyleOut))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(VisitorCollectOut))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(WpSites))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(AppStores))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(ChannelRulesOut))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Text.Json.JsonElement))]
    internal sealed partial class ConnJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
