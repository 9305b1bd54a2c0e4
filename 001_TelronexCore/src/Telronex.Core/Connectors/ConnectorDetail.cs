/*
 * Defines the data shapes for connectors as read and written with System.Text.Json: a set of sites
 * grouped under a slug and icon, and a connector's detail record. ConnectorDetail maps snake_case
 * JSON names onto its positional properties. It keeps the free-form groups (site_info,
 * permissions, ai_usage, credentials) as raw JsonElement values, which callers read through Flag
 * and Str rather than through typed properties.
 */
#pragma warning disable CS0618 // Type or member is obsolete
namespace Telronex.Core.Connectors;

using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System;
using System.Text.Json.Serialization;
using System.Collections.Generic;

public sealed class WpSites

{

    public string? Slug { get; set; }

    public string? Icon { get; set; }

    /// <summary>
    /// Starts as an empty list, so a payload without sites still yields a collection to enumerate.
    /// </summary>
    public System.Collections.Generic.List<WpSite> Sites { get; set; } = [];

}



public sealed class WpSite

{

    public string? Name { get; set; }

    public string? Url { get; set; }

    public bool Connected { get; set; }

    public string? Network { get; set; }

    public string? Site { get; set; }

    public bool Woo { get; set; }

}

/// <summary>
/// Str answers only when the value is a JSON object holding the key: a string gives its text, a
/// number its raw JSON text (42 becomes "42", 1.50 stays "1.50"), and any other kind or a missing
/// key gives null.
/// </summary>
public sealed record ConnectorDetail(

    [property: JsonPropertyName("slug")] string Slug,

    [property: JsonPropertyName("name")] string? Name,

    [property: JsonPropertyName("category")] string? Category,

    [property: JsonPropertyName("description")] string? Description,

    [property: JsonPropertyName("logo")] string? Logo,

    [property: JsonPropertyName("type")] string? Type,

    [property: JsonPropertyName("free")] bool Free,

    [property: JsonPropertyName("connected")] bool Connected,

    [property: JsonPropertyName("last_checked")] string? LastChecked,

    [property: JsonPropertyName("site_info")] JsonElement? SiteInfo,

    [property: JsonPropertyName("permissions")] JsonElement? Permissions,

    [property: JsonPropertyName("ai_usage")] JsonElement? AiUsage,

    [property: JsonPropertyName("email_error")] bool EmailError,

    [property: JsonPropertyName("credentials")] JsonElement? Credentials = null)

{

    /// <summary>
    /// Declared outside the positional parameters, so it is filled through its setter rather than
    /// passed at construction.
    /// </summary>
    [JsonPropertyName("email")] public string? Email { get; set; }

    /// <summary>
    /// Unlike its neighbours it has no explicit JSON name, so its name in JSON depends on the
    /// serializer options in use.
    /// </summary>
    public string? SiteChecked { get; set; }

    /// <summary>The calendars the email connector manages (each one triples the inbox check cost).</summary>
    [JsonPropertyName("managed_calendars")] public List<JsonElement> ManagedCalendars { get => _managedCalendars; init => _managedCalendars = value ?? []; }
    /// <summary>
    /// The init accessor replaces a null with an empty list, so a JSON null or an omitted
    /// managed_calendars both leave an empty, non-null list.
    /// </summary>
    private readonly List<JsonElement> _managedCalendars = [];

    /// <summary>Whether a switch of a settings group (<c>permissions</c>, <c>ai_usage</c>) is on.</summary>
    public bool Flag(string group, string key) => ConnectorsService.IsOn(group switch
    {
        "permissions" => Permissions,
        "ai_usage" => AiUsage,
        _ => null,
    }, key);

    /// <summary>A text or number field of a JSON object (<c>site_info</c>, …); null when absent.</summary>
    public static string? Str(JsonElement? obj, string key)
        => obj is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(key, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Number => v.GetRawText(),
                _ => null,
            }
            : null;

}
