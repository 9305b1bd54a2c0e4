/*
 * Declares the JSON shapes for scheduled meetings, each property mapped to a snake_case name: a
 * meeting row, the list wrapper holding meetings under "items", per-platform provider flags, a
 * meeting-creation result and a bare "ok" reply. ScheduledMeeting derives its guest list from
 * Attendees and, when LeadId is positive, its contact name from Title, both through
 * MeetingsService helpers.
 */
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Meetings;

// ---- DTOs -------------------------------------------------------------------
public sealed record ScheduledMeeting(
    [property: JsonPropertyName("id")]              long    Id,
    [property: JsonPropertyName("kind")]            string  Kind,
    [property: JsonPropertyName("title")]           string  Title,
    [property: JsonPropertyName("start")]           string  Start,
    [property: JsonPropertyName("minutes")]         int?    Minutes,
    [property: JsonPropertyName("mode")]            string  Mode,
    [property: JsonPropertyName("platform")]        string  Platform,
    [property: JsonPropertyName("status")]          string  Status,
    [property: JsonPropertyName("attendees")]       string  Attendees,
    [property: JsonPropertyName("link")]            string  Link,
    [property: JsonPropertyName("notes")]           string  Notes,
    [property: JsonPropertyName("ai_join")]         bool    AiJoin,
    [property: JsonPropertyName("ai_lead_min")]     int?    AiLeadMin,
    [property: JsonPropertyName("location")]        string? Location = null,
    [property: JsonPropertyName("category")]        string? Category = null,
    [property: JsonPropertyName("lead_id")]         long?   LeadId   = null)
{
    /// <summary>
    /// Recomputed on every read from the Attendees string, so a copy made with a with-expression
    /// that changes Attendees yields the matching guests.
    /// </summary>
    public IReadOnlyList<string> Guests => MeetingsService.Guests(Attendees);

    /// <summary>The lead's name when the meeting belongs to a lead (its title is
    /// "Name" or "Name · Company").</summary>
    public string? Contact => LeadId is > 0 ? MeetingsService.LeadName(Title).Name : null;
}

public sealed record MeetingLead(
    long   Id,
    string Name,
    string Company)
{
    /// <summary>
    /// The separator is added only when Company is non-empty: Name "X" with Company "Y" gives "X ·
    /// Y", while an empty or null Company gives just "X".
    /// </summary>
    public string Label => string.IsNullOrEmpty(Company) ? Name : Name + " · " + Company;
}

internal sealed record ScheduledOut(
    [property: JsonPropertyName("items")] List<ScheduledMeeting> Items);

public sealed record Providers(
    [property: JsonPropertyName("google_meet")] bool GoogleMeet,
    [property: JsonPropertyName("zoom")]        bool Zoom,
    [property: JsonPropertyName("teams")]       bool Teams)
{
    /// <summary>
    /// The keys match the JSON names of the flags exactly; any other string, a different casing or
    /// null falls to false.
    /// </summary>
    public bool Has(string platform) => platform switch
    {
        "google_meet" => GoogleMeet,
        "zoom"        => Zoom,
        "teams"       => Teams,
        _             => false,
    };
}

/// <summary>
/// Link is read from "meet_link", not "link"; Id and MeetingId stay null when the reply omits them.
/// </summary>
public sealed record MeetCreated(
    [property: JsonPropertyName("meet_link")]      string Link,
    [property: JsonPropertyName("invited")]        int    Invited,
    [property: JsonPropertyName("calendar_link")]  string CalendarLink,
    [property: JsonPropertyName("need_google")]    bool   NeedGoogle,
    [property: JsonPropertyName("id")]             long?  Id = null,
    [property: JsonPropertyName("meeting_id")]     long?  MeetingId = null);

internal sealed record OkOut([property: JsonPropertyName("ok")] bool Ok);
