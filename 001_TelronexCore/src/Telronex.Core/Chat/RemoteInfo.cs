/*
 * JSON shape reporting online state and device, with a nullable task id.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

public sealed record RemoteInfo(
    [property: JsonPropertyName("task_id")] int?   TaskId,
    [property: JsonPropertyName("online")]  bool   Online,
    [property: JsonPropertyName("device")]  string Device);
