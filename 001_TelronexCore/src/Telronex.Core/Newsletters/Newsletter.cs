/*
 * Records that map the newsletter API's snake_case JSON fields. Every property is nullable, so a
 * field missing from the payload deserializes to null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Newsletters;

/// <summary>Comms — bulletins externes.</summary>
public sealed record Newsletter(
    [property: JsonPropertyName("id")]         string? Id,
    [property: JsonPropertyName("title")]      string? Title,
    [property: JsonPropertyName("subject")]    string? Subject,
    [property: JsonPropertyName("preheader")]  string? Preheader,
    [property: JsonPropertyName("web_url")]    string? WebUrl,
    [property: JsonPropertyName("updated_at")] string? UpdatedAt,
    [property: JsonPropertyName("html")]       string? Html = null);

/// <summary>
/// Envelope for a list response whose newsletters sit under "items".
/// </summary>
public sealed record NewsletterList(
    [property: JsonPropertyName("items")] List<Newsletter>? Items);

/// <summary>
/// Body that carries only the recipient under "to".
/// </summary>
public sealed record NewsletterTest(
    [property: JsonPropertyName("to")] string? To);
