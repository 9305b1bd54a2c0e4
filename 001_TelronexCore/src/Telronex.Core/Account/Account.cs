/*
 * Immutable records that map snake_case JSON payloads to C# properties through System.Text.Json
 * attributes: device and app-session listings, TV devices, an access token and format preferences.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Account;

public sealed record ExtDevice(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("browser")] string Browser,
    [property: JsonPropertyName("last_seen")] string LastSeen,
    [property: JsonPropertyName("online")] bool Online,
    [property: JsonPropertyName("preferred")] bool Preferred);

/// <summary>
/// Carries both a single Id and an Ids list; the JSON key "this" is mapped to This.
/// </summary>
public sealed record AppSession(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("ids")] List<string> Ids,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("browser")] string Browser,
    [property: JsonPropertyName("os")] string Os,
    [property: JsonPropertyName("last_seen")] string LastSeen,
    [property: JsonPropertyName("created_at")] string CreatedAt,
    [property: JsonPropertyName("this")] bool This);

public sealed record DevicesOut(
    [property: JsonPropertyName("devices")] List<ExtDevice> Devices,
    [property: JsonPropertyName("apps")] List<AppSession> Apps);

public sealed record TvDevice(
    [property: JsonPropertyName("id")] System.Text.Json.JsonElement Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("last_seen")] string LastSeen)
{
    /// <summary>
    /// A string id yields its text, with null becoming ""; any other kind yields its raw JSON text,
    /// so a numeric id of 42 gives "42".
    /// </summary>
    public string IdText => Id.ValueKind == System.Text.Json.JsonValueKind.String ? Id.GetString() ?? "" : Id.ToString();
}

public sealed record TvDevices(
    [property: JsonPropertyName("devices")] List<TvDevice> Devices);

public sealed record AccessTokenOut(
    [property: JsonPropertyName("access_token")] string AccessToken);

/// <summary>
/// Country defaults to null, so a payload without a "country" key still deserializes.
/// </summary>
public sealed record Formats(
    [property: JsonPropertyName("prefs")] Dictionary<string, string> Prefs,
    [property: JsonPropertyName("auto")] Dictionary<string, string> Auto,
    [property: JsonPropertyName("country")] string? Country = null);
