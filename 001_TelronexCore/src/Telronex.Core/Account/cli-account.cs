using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Account;

/// One delivery channel's preferences — master switch + per-event selection.
public sealed record NotifChannel(
    [property: JsonPropertyName("on")]     bool On,
    [property: JsonPropertyName("events")] Dictionary<string, bool> Events);

/// Notification preferences (GET /account/notification-preferences).
public sealed record NotifPrefs(
    [property: JsonPropertyName("channels")]       Dictionary<string, NotifChannel> Channels,
    [property: JsonPropertyName("available")]      Dictionary<string, List<string>> Available,
    [property: JsonPropertyName("sms_phone")]      string SmsPhone,
    [property: JsonPropertyName("sms_consent")]    bool SmsConsent,
    [property: JsonPropertyName("sms_ready")]      bool SmsReady,
    [property: JsonPropertyName("sms_us")]         bool SmsUs,
    [property: JsonPropertyName("email")]          string Email,
    [property: JsonPropertyName("push_devices")]   int PushDevices,
    [property: JsonPropertyName("credit_cost")]    int? CreditCost,
    [property: JsonPropertyName("credits_out")]    bool CreditsOut,
    [property: JsonPropertyName("message_gap_min")] int? MessageGapMin,
    [property: JsonPropertyName("from_connectors")] List<string> FromConnectors,
    [property: JsonPropertyName("labels")]         Dictionary<string, Dictionary<string, string>> Labels);

/// The team pool on GET /account/team.
public sealed record TeamPool(
    [property: JsonPropertyName("used")]  long Used,
    [property: JsonPropertyName("limit")] long Limit);

/// Team summary (GET /account/team).
public sealed record TeamInfo(
    [property: JsonPropertyName("name")]      string Name,
    [property: JsonPropertyName("plan_name")] string PlanName,
    [property: JsonPropertyName("seats")]     int Seats,
    [property: JsonPropertyName("used")]      int Used,
    [property: JsonPropertyName("paid")]      bool Paid,
    [property: JsonPropertyName("pool")]      TeamPool Pool);

/// The signed-in member's identity inside the team — id + team role.
public sealed record TeamMe([property: JsonPropertyName("user_id")] JsonElement UserId, [property: JsonPropertyName("role")] string Role)
{
    /// Plain-string form of the id, whether it arrived as a number or string.
    public string Id => UserId.ValueKind == JsonValueKind.String ? UserId.GetString() ?? "" : UserId.ToString();
}
