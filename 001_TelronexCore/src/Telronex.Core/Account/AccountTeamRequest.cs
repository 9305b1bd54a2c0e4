using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Account;

// ==========================================================================
//  Admin team bodies: TeamOverview / TeamReport / TeamReportRow.
// ==========================================================================

/// <summary>
/// One member row in the admin team report.
/// </summary>
public sealed record TeamReportRow(
    [property: JsonPropertyName("name")]     string Name,
    [property: JsonPropertyName("channels")] List<List<JsonElement>> Channels,
    [property: JsonPropertyName("total")]    long Total);

/// <summary>
/// Admin team report envelope — one row per member.
/// </summary>
public sealed record TeamReport(
    [property: JsonPropertyName("members")]        List<TeamReportRow> Members,
    [property: JsonPropertyName("total")]          long Total,
    [property: JsonPropertyName("channel_labels")] Dictionary<string, string>? ChannelLabels = null)
{
    /// <summary>Resolve a channel code to its display label.</summary>
    public string Label(string code)
    {
        // ChannelLabels defaults to null when the body has no "channel_labels", so this null check
        // comes first. A missing key and a null or empty label are all treated as having no label.
        // A null code throws from TryGetValue whenever the map is present.
        if (ChannelLabels is not null
            && ChannelLabels.TryGetValue(code, out var lbl)
            && !string.IsNullOrEmpty(lbl))
        {
            return lbl;
        }
        // The fallback is the code unchanged. For example, "web" with no entry or an empty label
        // renders as "web".
        return code;
    }
}

/// <summary>
/// Manager-level overview for one team row in the admin dashboard.
/// </summary>
public sealed record TeamOverview(
    [property: JsonPropertyName("name")]               string Name,
    [property: JsonPropertyName("ai_name")]            string AiName,
    [property: JsonPropertyName("channels")]           List<string> Channels,
    [property: JsonPropertyName("conversations_30d")]  long Conversations30d,
    [property: JsonPropertyName("leads")]              long Leads,
    [property: JsonPropertyName("bookings_upcoming")]  long BookingsUpcoming,
    [property: JsonPropertyName("tasks_open")]         long TasksOpen,
    [property: JsonPropertyName("interactions_period")] long InteractionsPeriod,
    [property: JsonPropertyName("last_login_at")]      string LastLoginAt);
