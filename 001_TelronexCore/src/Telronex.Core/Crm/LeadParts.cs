/*
 * JSON shapes of the lead screens, each property bound to its snake_case field by
 * JsonPropertyName: a paged lead list with its per-stage and per-type chip counts, and the task,
 * meeting, booking and sale rows of a lead's history. Times and dates stay as the raw strings the
 * server sends, and counts may be null when the answer leaves them out.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Crm;

/// <summary>
/// A page of leads/contacts, with the per-stage and per-type counts the chips show.
/// </summary>
public sealed record LeadList(
    [property: JsonPropertyName("items")]  List<Lead> Items,
    [property: JsonPropertyName("total")]  int Total,
    [property: JsonPropertyName("page")]   int Page,
    [property: JsonPropertyName("pages")]  int Pages,
    [property: JsonPropertyName("counts")] Dictionary<string, int>? Counts,
    [property: JsonPropertyName("types")]  Dictionary<string, int>? Types);

/// <summary>
/// The lead's history rows (<see cref="LeadDetail"/>).
/// </summary>
public sealed record LeadTask(
    [property: JsonPropertyName("id")]     long Id,
    [property: JsonPropertyName("title")]  string? Title,
    [property: JsonPropertyName("due_at")] string? DueAt,
    [property: JsonPropertyName("done")]   bool Done);

/// <summary>
/// Start is kept as the server's string, not parsed into a date, so its format is whatever the
/// answer carries.
/// </summary>
public sealed record LeadMeeting(
    [property: JsonPropertyName("id")]    long Id,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("start")] string? Start);

/// <summary>
/// Status holds the raw key, the kind CrmWords.BookingStatus turns into words; date and time arrive
/// as separate strings.
/// </summary>
public sealed record LeadBooking(
    [property: JsonPropertyName("id")]      long Id,
    [property: JsonPropertyName("service")] string? Service,
    [property: JsonPropertyName("tipo")]    string? Tipo,
    [property: JsonPropertyName("date")]    string? Date,
    [property: JsonPropertyName("time")]    string? Time,
    [property: JsonPropertyName("status")]  string? Status);

/// <summary>
/// Amount and Currency come apart, as KitIntl.Money takes them; an answer without "amount" binds as
/// 0, and Stage is the key CrmWords.SaleStage labels.
/// </summary>
public sealed record LeadSale(
    [property: JsonPropertyName("id")]       long Id,
    [property: JsonPropertyName("title")]    string? Title,
    [property: JsonPropertyName("amount")]   double Amount,
    [property: JsonPropertyName("currency")] string? Currency,
    [property: JsonPropertyName("stage")]    string? Stage);
