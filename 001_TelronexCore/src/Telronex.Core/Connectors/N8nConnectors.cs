/*
 * Carries the optional site_info JSON value, kept unparsed, during deserialization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors
{
    /// <summary>
    /// SiteInfo stays null when site_info is absent from the JSON.
    /// </summary>
    internal sealed record N8nConnectOut([property: JsonPropertyName("site_info")] JsonElement? SiteInfo);
}
