/*
 * Records for the MCP clients and Alexa links tied to the account, as read from JSON; each Alexa
 * link stays a raw JsonElement.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Account;

/// <summary>An MCP client linked to the account.</summary>
public sealed record McpLink(
    [property: JsonPropertyName("id")] JsonElement Id,
    [property: JsonPropertyName("client")] string? Client,
    [property: JsonPropertyName("created_at")] string? CreatedAt,
    [property: JsonPropertyName("last_used")] string? LastUsed)
{
    /// <summary>
    /// A string id gives its text, and any other kind gives its JSON text, so a numeric id 42
    /// becomes "42".
    /// </summary>
    public string IdText => Id.ValueKind == JsonValueKind.String ? Id.GetString() ?? "" : Id.ToString();
}

public sealed record McpLinks([property: JsonPropertyName("links")] List<McpLink>? Links);

public sealed record AlexaLinks([property: JsonPropertyName("links")] List<JsonElement>? Links);
