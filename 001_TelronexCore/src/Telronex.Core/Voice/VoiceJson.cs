using System.Text.Json.Serialization;

namespace Telronex.Core.Voice;

[JsonSerializable(typeof(LiveSessionIn))]
[JsonSerializable(typeof(LiveSessionOut))]
[JsonSerializable(typeof(Chat.TtsIn))]
[JsonSerializable(typeof(OwnerIn))]
[JsonSerializable(typeof(OwnerOut))]
[JsonSerializable(typeof(TranscribeOut))]
internal sealed partial class VoiceJson : JsonSerializerContext;
