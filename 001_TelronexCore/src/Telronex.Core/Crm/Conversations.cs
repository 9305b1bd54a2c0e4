/*
 * Defines records that System.Text.Json binds to snake_case JSON keys through JsonPropertyName
 * attributes. ConvList wraps a list of ConvItem rows with a today count, a string-keyed count map
 * and a consent flag. ConvMessage holds one message of a conversation, and ConvVisitor holds
 * optional details about the visitor.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Crm;

/// <summary>
/// Each property maps to the JSON key in its attribute. The nullable strings are the fields a row
/// may lack.
/// </summary>
public sealed record ConvItem(
    [property: JsonPropertyName("name")]          string  Name,
    [property: JsonPropertyName("text")]          string  Text,
    [property: JsonPropertyName("when")]          string  When,
    [property: JsonPropertyName("when_local")]    string  WhenLocal,
    [property: JsonPropertyName("status")]        string  Status,
    [property: JsonPropertyName("needs")]         bool    Needs,
    [property: JsonPropertyName("msgs")]          int     Msgs,
    [property: JsonPropertyName("phone_raw")]     string? PhoneRaw,
    [property: JsonPropertyName("phone_display")] string? PhoneDisplay,
    [property: JsonPropertyName("email")]         string? Email,
    [property: JsonPropertyName("sale")]          string? Sale,
    [property: JsonPropertyName("channel")]       string? Channel,
    [property: JsonPropertyName("phone_hidden")]  bool    PhoneHidden);

/// <summary>
/// Counts maps string keys to integers. Its keys are whatever the JSON object carries.
/// </summary>
public sealed record ConvList(
    [property: JsonPropertyName("today_count")]      int                  TodayCount,
    [property: JsonPropertyName("items")]            List<ConvItem>       Items,
    [property: JsonPropertyName("counts")]           Dictionary<string,int> Counts,
    [property: JsonPropertyName("consent_required")] bool                 ConsentRequired);

/// <summary>
/// Kind, Mid, Thumb, Name and Size are nullable, so a plain text message can leave them out.
/// </summary>
public sealed record ConvMessage(
    [property: JsonPropertyName("role")]    string  Role,
    [property: JsonPropertyName("content")] string  Content,
    [property: JsonPropertyName("ts")]      long    Ts,
    [property: JsonPropertyName("kind")]    string? Kind,
    [property: JsonPropertyName("mid")]     string? Mid,
    [property: JsonPropertyName("thumb")]   string? Thumb,
    [property: JsonPropertyName("name")]    string? Name,
    [property: JsonPropertyName("size")]    long?   Size,
    [property: JsonPropertyName("channel")] string? Channel,
    [property: JsonPropertyName("by")]      string? By)
{
    /// <summary>
    /// Uses ordinal, case-sensitive comparison, and a null By counts as mine. For example, Role
    /// "assistant" with By null gives true, By "clair" gives false, and Role "user" always gives
    /// false.
    /// </summary>
    public bool Mine => Role == "assistant" && By != "clair";
}

/// <summary>
/// Every field is nullable, so a JSON object missing any of these keys still binds.
/// </summary>
public sealed record ConvVisitor(
    [property: JsonPropertyName("country")]  string? Country,
    [property: JsonPropertyName("ip")]       string? Ip,
    [property: JsonPropertyName("origin")]   string? Origin,
    [property: JsonPropertyName("page")]     string? Page,
    [property: JsonPropertyName("customer")] string? Customer,
    [property: JsonPropertyName("plan")]     string? Plan);
