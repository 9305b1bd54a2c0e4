/*
 * Maps a JSON reply onto records through System.Text.Json property names; every reply member is
 * nullable, so any absent key reads as null.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Code;

public sealed record CodeReply(
    [property: JsonPropertyName("ok")] bool? Ok,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("turn")] CodeTurn? Turn,
    [property: JsonPropertyName("pending")] CodePause? Pending,
    [property: JsonPropertyName("cwd")] string? Cwd);

/// <summary>
/// Shape of the object under the reply's "pending" key.
/// </summary>
public sealed record CodePause(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("command")] string Command,
    [property: JsonPropertyName("reason")] string Reason);
