using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Meetings;

[JsonSerializable(typeof(List<MeetingSummary>))]
[JsonSerializable(typeof(Meeting))]
[JsonSerializable(typeof(Participants))]
[JsonSerializable(typeof(PeopleOut))]
[JsonSerializable(typeof(BotLive))]
[JsonSerializable(typeof(ScheduledOut))]
[JsonSerializable(typeof(ScheduledMeeting))]
[JsonSerializable(typeof(Providers))]
[JsonSerializable(typeof(MeetCreated))]
[JsonSerializable(typeof(OkOut))]
[JsonSerializable(typeof(JsonElement))]
internal sealed partial class MeetJson : JsonSerializerContext;
