/*
 * Carries a usage count against a limit with per-channel breakdowns, each property serialized
 * under a snake_case JSON key.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// <summary>
/// Remaining is stored as given, not computed from Used and Limit; ByChannel and ChannelLabels are
/// separate string-keyed dictionaries.
/// </summary>
public sealed record UsageDetail(
    [property: JsonPropertyName("used")] int Used,
    [property: JsonPropertyName("limit")] int Limit,
    [property: JsonPropertyName("remaining")] int Remaining,
    [property: JsonPropertyName("plan_label")] string PlanLabel,
    [property: JsonPropertyName("renews_text")] string RenewsText,
    [property: JsonPropertyName("by_channel")] Dictionary<string, int> ByChannel,
    [property: JsonPropertyName("channel_labels")] Dictionary<string, string> ChannelLabels);
