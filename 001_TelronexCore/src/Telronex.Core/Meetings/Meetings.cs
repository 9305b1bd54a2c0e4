using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Meetings;

// Meetings helper DTOs for people search and bot sessions.

/// <summary>A person hit from people search.</summary>
public sealed record PersonHit([property: JsonPropertyName("name")] string Name,
                               [property: JsonPropertyName("email")] string? Email);

// Wire shape: {"items":[PersonHit...]}.
internal sealed record PeopleOut([property: JsonPropertyName("items")] List<PersonHit> Items);

/// <summary>A live bot session. Id is kept verbatim as a JsonElement to
/// preserve number-vs-string fidelity; callers treat it as an opaque key.</summary>
public sealed record BotSession(
    [property: JsonPropertyName("id")] System.Text.Json.JsonElement Id,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("admitted_at")] double? AdmittedAt,
    [property: JsonPropertyName("url")] string? Url = null,
    [property: JsonPropertyName("title")] string? Title = null,
    [property: JsonPropertyName("human")] bool? Human = null)
{
    /// <summary>Stable string key for the session id.</summary>
    public string Key => Id.ValueKind == System.Text.Json.JsonValueKind.String
        ? Id.GetString() ?? ""
        : Id.ToString();

    /// <summary>Recording, and a person is present or not yet ruled out.</summary>
    public bool WithPerson => State == "recording" && Human != false;
}

/// <summary>The Now row: a title with its meeting, link and bot session.</summary>
public sealed record NowRow(string Title, ScheduledMeeting Meeting,
                            string Link, BotSession Session);

// Wire shape: {"ai_name": str, "sessions": [BotSession...]}.
public sealed record BotLive(
    [property: JsonPropertyName("ai_name")] string AiName,
    [property: JsonPropertyName("sessions")] List<BotSession> Sessions);
