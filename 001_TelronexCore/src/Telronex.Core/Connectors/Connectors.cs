using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Telronex.Core.Connectors;

[System.Text.Json.Serialization.JsonSerializable(typeof(Catalog))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ConnectorDetail))]
[System.Text.Json.Serialization.JsonSerializable(typeof(OAuthStartOut))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ConnectOut))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TelegramState))]
[System.Text.Json.Serialization.JsonSerializable(typeof(WhatsAppState))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PairingOut))]
[System.Text.Json.Serialization.JsonSerializable(typeof(WidgetTokenOut))]
[System.Text.Json.Serialization.JsonSerializable(typeof(WidgetStyleOut))]
[System.Text.Json.Serialization.JsonSerializable(typeof(VisitorCollectOut))]
[System.Text.Json.Serialization.JsonSerializable(typeof(WpSites))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AppStores))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ChannelRulesOut))]
[System.Text.Json.Serialization.JsonSerializable(typeof(JsonElement))]
internal sealed partial class ConnJson : JsonSerializerContext { }
