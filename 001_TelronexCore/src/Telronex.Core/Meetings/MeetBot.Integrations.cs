/*
 * Records that System.Text.Json maps to and from the JSON keys named in their attributes, with one
 * record convertible to an AiGoogleOpen value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Meetings;

public sealed record AiGoogleState(
    [property: JsonPropertyName("connected")] bool Connected,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("open")] bool Open,
    [property: JsonPropertyName("ai_email")] string AiEmail,
    [property: JsonPropertyName("bot")] bool Bot,
    [property: JsonPropertyName("verify")] bool Verify = false)
{
    /// <summary>
    /// True only when Connected and Verify are both true, so a disconnected state never needs
    /// verification.
    /// </summary>
    public bool NeedsVerify => Connected && Verify;
}

sealed record ScreenOut(
    [property: JsonPropertyName("screen")] string Screen,
    [property: JsonPropertyName("tunnel")] JsonElement? Tunnel = null,
    [property: JsonPropertyName("busy")] bool Busy = false)
{
    /// <summary>
    /// Only Busy decides the result: true gives AiGoogleOpen.Busy, anything else gives Ready, and
    /// Screen and Tunnel are ignored.
    /// </summary>
    public static implicit operator AiGoogleOpen(ScreenOut o) => o.Busy ? AiGoogleOpen.Busy : AiGoogleOpen.Ready;
}
sealed record ExtractOut([property: JsonPropertyName("created")] JsonElement? Created);
