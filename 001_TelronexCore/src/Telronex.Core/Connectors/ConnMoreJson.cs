using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

[JsonSerializable(typeof(PhoneStatus))]
[JsonSerializable(typeof(PhoneAvailable))]
[JsonSerializable(typeof(PhoneRing))]
[JsonSerializable(typeof(PhoneCall))]
[JsonSerializable(typeof(PhoneCalls))]
[JsonSerializable(typeof(WaNumbers))]
[JsonSerializable(typeof(WaNumberQr))]
[JsonSerializable(typeof(TgBots))]
[JsonSerializable(typeof(UsernameOut))]
[JsonSerializable(typeof(LabelOut))]
[JsonSerializable(typeof(ConnAccounts))]
[JsonSerializable(typeof(MetaPages))]
[JsonSerializable(typeof(MsgrStatus))]
[JsonSerializable(typeof(UrlOut))]
[JsonSerializable(typeof(MetaEsLink))]
[JsonSerializable(typeof(ChannelCollect))]
[JsonSerializable(typeof(ConnNotif))]
[JsonSerializable(typeof(SavedOut))]
[JsonSerializable(typeof(RevealOut))]
[JsonSerializable(typeof(CodeStatus))]
[JsonSerializable(typeof(N8nOverview))]
[JsonSerializable(typeof(N8nTemplatesOut))]
[JsonSerializable(typeof(N8nCosts))]
[JsonSerializable(typeof(N8nAlerts))]
[JsonSerializable(typeof(N8nAutoOut))]
[JsonSerializable(typeof(N8nOkey))]
[JsonSerializable(typeof(KeyOut))]
[JsonSerializable(typeof(N8nSwitchPlan))]
[JsonSerializable(typeof(N8nCreatedOut))]
[JsonSerializable(typeof(N8nConnectOut))]
[JsonSerializable(typeof(OAuthStartOut))]
[JsonSerializable(typeof(JsonElement))]
internal sealed partial class ConnMoreJson : JsonSerializerContext { }
