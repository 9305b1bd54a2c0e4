using System.Text.Json.Serialization;

namespace Telronex.Core.Meetings;

/// <summary>
/// A missing "connected" key leaves Connected null, which, unlike false, keeps a successful check
/// from being silent.
/// </summary>
public sealed record AiGoogleCheck(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("connected")] bool? Connected,
    [property: JsonPropertyName("verify")] bool Verify)
{
    // A failed check is always silent; a successful one only when the
    // account is explicitly reported as not connected.
    public bool Silent => !Ok || Connected == false;
}

/// <summary>
/// A missing or null "message" deserializes to a null Message.
/// </summary>
internal sealed record NudgeOut([property: JsonPropertyName("message")] string? Message);

// Source-generated JSON context.
[JsonSerializable(typeof(AiGoogleCheck))]
[JsonSerializable(typeof(NudgeOut))]
internal sealed partial class MeetNudgeJson : JsonSerializerContext;
