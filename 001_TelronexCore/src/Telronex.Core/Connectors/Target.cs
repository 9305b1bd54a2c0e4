using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors
{
    /// <summary>
    /// Source-generated <see cref="JsonSerializerContext"/> for the connector types.
    /// </summary>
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
}
