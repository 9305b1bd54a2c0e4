using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Panel;

[JsonSerializable(typeof(AvatarGallery))]
[JsonSerializable(typeof(AvatarSaved))]
[JsonSerializable(typeof(AgentIdentity))]
[JsonSerializable(typeof(PlanOnly))]
[JsonSerializable(typeof(PlansVoice))]
[JsonSerializable(typeof(EmployeeTtsIn))]
[JsonSerializable(typeof(VoiceCloned))]
[JsonSerializable(typeof(JsonElement))]
internal sealed partial class AiExtrasJson : JsonSerializerContext;
