/*
 * Declares immutable records that System.Text.Json binds to snake_case JSON objects through
 * JsonPropertyName attributes, so each C# property maps to a fixed JSON key. LeadDetail nests a
 * Lead with four lists, and the other records carry single results.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Crm;

/// <summary>
/// Lead + its 4 data lists.
/// </summary>
public sealed record LeadDetail(
    [property: JsonPropertyName("lead")]     Lead Lead,
    [property: JsonPropertyName("tasks")]    List<LeadTask> Tasks,
    [property: JsonPropertyName("meetings")] List<LeadMeeting> Meetings,
    [property: JsonPropertyName("bookings")] List<LeadBooking> Bookings,
    [property: JsonPropertyName("sales")]    List<LeadSale> Sales);

/// <summary>
/// UpdatedAt stays a raw string, so no date parsing or time-zone conversion happens on
/// deserialization.
/// </summary>
public sealed record LeadMemory(
    [property: JsonPropertyName("memory")]     string Memory,
    [property: JsonPropertyName("updated_at")] string UpdatedAt);

/// <summary>
/// Id is nullable so a payload with a null or absent id still binds.
/// </summary>
public sealed record LeadBySession(
    [property: JsonPropertyName("id")]            long? Id,
    [property: JsonPropertyName("saved")]         bool Saved,
    [property: JsonPropertyName("needs_contact")] bool NeedsContact);

/// <summary>
/// Values are kept as JsonElement, so each changed field keeps its own JSON kind without a fixed
/// type.
/// </summary>
public sealed record LeadEnrich(
    [property: JsonPropertyName("ok")]      bool Ok,
    [property: JsonPropertyName("changed")] Dictionary<string, JsonElement> Changed);

public sealed record LeadPhoto(
    [property: JsonPropertyName("photo")] string Photo);

/// <summary>
/// Extracted field values.
/// </summary>
public sealed record AiFillOut(
    [property: JsonPropertyName("fields")] Dictionary<string, JsonElement> Fields);

/// <summary>
/// Brain rule.
/// </summary>
public sealed record BrainRule(
    [property: JsonPropertyName("id")]           JsonElement Id,
    [property: JsonPropertyName("phone")]        string Phone,
    [property: JsonPropertyName("name")]         string Name,
    [property: JsonPropertyName("instructions")] string Instructions,
    [property: JsonPropertyName("ai_enabled")]   bool? AiEnabled)
{
    /// <summary>
    /// A string Id returns its text without quotes, with null mapped to "". Any other kind returns
    /// its raw JSON text, so a numeric 42 yields "42".
    /// </summary>
    public string IdText => Id.ValueKind == JsonValueKind.String ? Id.GetString() ?? "" : Id.ToString();
}
