/*
 * Declares records that map a JSON bot listing by snake_case property names: an outer record with
 * an allowed flag, an optional limit and the list of bots.
 */
namespace Telronex.Core.Connectors;

using System.Text.Json.Serialization;

public sealed record TgBot(
    [property: JsonPropertyName("key")]
    string Key,
    [property: JsonPropertyName("username")]
    string Username,
    [property: JsonPropertyName("label_custom")]
    string LabelCustom,
    [property: JsonPropertyName("label_default")]
    string LabelDefault);

/// <summary>
/// Max is nullable, so a missing or null "max" deserializes to null rather than zero.
/// </summary>
public sealed record TgBots(
    [property: JsonPropertyName("allowed")]
    bool Allowed,
    [property: JsonPropertyName("max")]
    int? Max,
    [property: JsonPropertyName("bots")]
    List<TgBot> Bots);
