using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Mailbox;

[JsonSerializable(typeof(MailList))]
[JsonSerializable(typeof(MailItem))]
[JsonSerializable(typeof(MailSignature))]
[JsonSerializable(typeof(MailDraft))]
[JsonSerializable(typeof(MailSend))]
[JsonSerializable(typeof(MailOk))]
[JsonSerializable(typeof(MailHandles))]
[JsonSerializable(typeof(MailPeople))]
[JsonSerializable(typeof(JsonElement))]
internal sealed partial class MailboxJson : JsonSerializerContext;
