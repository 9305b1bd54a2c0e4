using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Account;

[JsonSerializable(typeof(AccountMe))]
[JsonSerializable(typeof(BillingDetails))]
[JsonSerializable(typeof(OwnerHandles))]
[JsonSerializable(typeof(HandleCheckOut))]
[JsonSerializable(typeof(HandleSaveIn))]
[JsonSerializable(typeof(HandleSaveOut))]
[JsonSerializable(typeof(EmailOut))]
[JsonSerializable(typeof(SigninMethods))]
[JsonSerializable(typeof(UrlOut))]
[JsonSerializable(typeof(TwoFaStatus))]
[JsonSerializable(typeof(TwoFaSetup))]
[JsonSerializable(typeof(TwoFaVerified))]
[JsonSerializable(typeof(KycStatus))]
[JsonSerializable(typeof(KycResult))]
[JsonSerializable(typeof(NotifPrefs))]
[JsonSerializable(typeof(DevicesOut))]
[JsonSerializable(typeof(AccessTokenOut))]
[JsonSerializable(typeof(TvDevices))]
[JsonSerializable(typeof(Formats))]
[JsonSerializable(typeof(McpLinks))]
[JsonSerializable(typeof(AlexaLinks))]
[JsonSerializable(typeof(TeamState))]
[JsonSerializable(typeof(TeamInviteOut))]
[JsonSerializable(typeof(TeamReport))]
[JsonSerializable(typeof(TeamOverview))]
[JsonSerializable(typeof(JsonElement))]
internal sealed partial class AccountJson : JsonSerializerContext;
