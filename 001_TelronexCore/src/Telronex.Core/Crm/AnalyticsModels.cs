/*
 * Immutable records that System.Text.Json binds to snake_case JSON keys through JsonPropertyName
 * attributes; they carry data only, and the single computed member is Paused.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Crm;
/// <summary>
/// The property: target puts each JsonPropertyName on the generated property instead of the
/// constructor parameter, so the snake_case key applies on both read and write.
/// </summary>
public sealed record ConvDetail([property: JsonPropertyName("messages")] List<ConvMessage> Messages, [property: JsonPropertyName("phone_display")] string PhoneDisplay, [property: JsonPropertyName("visitor")] ConvVisitor Visitor);
public sealed record ConvMedia([property: JsonPropertyName("mimetype")] string MimeType, [property: JsonPropertyName("base64")] string Base64);
public sealed record OkOut([property: JsonPropertyName("ok")] bool Ok);
/// <summary>
/// Id is nullable, so a JSON null or missing id binds as null rather than 0.
/// </summary>
public sealed record EmailAutopilotOf([property: JsonPropertyName("id")] long? Id, [property: JsonPropertyName("status")] string Status)
{ public bool Paused => Status == "paused"; }
/// <summary>
/// Keys missing from the JSON leave numeric properties at 0 and Currency at null, since these init
/// properties declare no other defaults.
/// </summary>
public sealed record OvKpi
{
    [JsonPropertyName("sales_30")] public double Sales30 { get; init; }
    [JsonPropertyName("sales_prev_30")] public double SalesPrev30 { get; init; }
    [JsonPropertyName("sales_count_30")] public int SalesCount30 { get; init; }
    [JsonPropertyName("pipeline_value")] public double PipelineValue { get; init; }
    [JsonPropertyName("pipeline_count")] public int PipelineCount { get; init; }
    [JsonPropertyName("leads_new")] public int LeadsNew { get; init; }
    [JsonPropertyName("leads_30")] public int Leads30 { get; init; }
    [JsonPropertyName("contacts_total")] public int ContactsTotal { get; init; }
    [JsonPropertyName("clients")] public int Clients { get; init; }
    [JsonPropertyName("tasks_open")] public int TasksOpen { get; init; }
    [JsonPropertyName("tasks_overdue")] public int TasksOverdue { get; init; }
    [JsonPropertyName("meetings_7")] public int Meetings7 { get; init; }
    [JsonPropertyName("bookings_unseen")] public int BookingsUnseen { get; init; }
    [JsonPropertyName("currency")] public string Currency { get; init; }
}
public sealed record OvMonth([property: JsonPropertyName("month")] string Month, [property: JsonPropertyName("amount")] double Amount, [property: JsonPropertyName("count")] int Count, [property: JsonPropertyName("leads")] int Leads);
