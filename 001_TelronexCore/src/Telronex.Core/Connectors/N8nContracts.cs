/*
 * Declares immutable records that map snake_case JSON names onto C# properties through
 * JsonPropertyName attributes, for System.Text.Json to read and write; the internal records each
 * hold a single field, and Req holds request bodies.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

public sealed record N8nOkey([property: JsonPropertyName("state")] string State, [property: JsonPropertyName("api_url")] string ApiUrl);
/// <summary>
/// Internal, so code outside this assembly cannot name it; it carries only the "key" string.
/// </summary>
internal sealed record KeyOut([property: JsonPropertyName("key")] string Key);

/// <summary>
/// CreditCost is nullable, so a missing or null credit_cost reads as null rather than zero;
/// Channels takes its keys from the property names of the JSON "channels" object.
/// </summary>
public sealed record N8nAlerts([property: JsonPropertyName("settings")] N8nAlertSettings Settings, [property: JsonPropertyName("channels")] Dictionary<string, N8nAlertChannel> Channels, [property: JsonPropertyName("credit_cost")] int? CreditCost);
internal sealed record N8nAutoOut([property: JsonPropertyName("auto_send")] bool AutoSend);

/// <summary>
/// MakeIds defaults to null, so constructor calls may leave it out; BackupDays is nullable like
/// CreditCost.
/// </summary>
public sealed record N8nSwitchPlan([property: JsonPropertyName("name")] string Name, [property: JsonPropertyName("provider")] string Provider, [property: JsonPropertyName("node")] string Node, [property: JsonPropertyName("changes")] List<N8nChange> Changes, [property: JsonPropertyName("backup_days")] int? BackupDays, [property: JsonPropertyName("active")] bool Active, [property: JsonPropertyName("manual")] bool Manual, [property: JsonPropertyName("can_undo")] bool CanUndo, [property: JsonPropertyName("make_ids")] List<string>? MakeIds = null);

public sealed record N8nChange([property: JsonPropertyName("node")] string Node, [property: JsonPropertyName("from")] string From, [property: JsonPropertyName("to")] string To, [property: JsonPropertyName("credential_from")] string CredentialFrom, [property: JsonPropertyName("credential_to")] string CredentialTo);

public sealed record N8nCreatedFlow([property: JsonPropertyName("active")] bool Active, [property: JsonPropertyName("needs_setup")] bool NeedsSetup);
/// <summary>
/// Nests the flow under a "flow" property, so its active and needs_setup fields sit one level down
/// in the JSON.
/// </summary>
internal sealed record N8nCreatedOut([property: JsonPropertyName("flow")] N8nCreatedFlow Flow);

/// <summary>Request bodies of the connectors' calls.</summary>
public static class Req
{
    /// <summary>The changed alert options (<c>{scope}</c>, <c>{fail|wait|pause|summary: bool}</c> or
    /// <c>{channels:{name:{on}}}</c>).</summary>
    public sealed record AlertSettingsReq(System.Text.Json.Nodes.JsonObject Body);
}
