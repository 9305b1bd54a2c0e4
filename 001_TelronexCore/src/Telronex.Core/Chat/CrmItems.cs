/*
 * Records that System.Text.Json fills from the server's snake_case JSON. Each JsonPropertyName
 * attribute maps a JSON field onto a constructor parameter, and through it onto a property of the
 * same name. Text fields are nullable, so an absent field reads as null. Numeric and bool fields
 * fall back to 0 or false when the field is missing. Nothing here validates or converts values:
 * dates, statuses and kinds stay the raw strings the server sent.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// Items of the CRM cards (dashboard, tasks, leads, sales) and the chips a reply leaves.
public sealed record AgendaEntry(
    [property: JsonPropertyName("kind")]
    string? Kind,
    [property: JsonPropertyName("title")]
    string? Title,
    [property: JsonPropertyName("date")]
    string? Date,
    [property: JsonPropertyName("time")]
    string? Time,
    [property: JsonPropertyName("sub")]
    string? Sub,
    [property: JsonPropertyName("status")]
    string? Status,
    [property: JsonPropertyName("url")]
    string? Url);

/// <summary>
/// Task ids are int, whereas leads and sales use long. DueAt and Priority are not parsed here, and
/// a missing "done" field reads as false.
/// </summary>
public sealed record CrmTask(
    [property: JsonPropertyName("id")]
    int Id,
    [property: JsonPropertyName("title")]
    string? Title,
    [property: JsonPropertyName("due_at")]
    string? DueAt,
    [property: JsonPropertyName("priority")]
    string? Priority,
    [property: JsonPropertyName("done")]
    bool Done);

/// <summary>
/// Phone, WhatsApp and PhoneDisplay are separate fields taken as sent. None is derived from
/// another, and a missing "phone_hidden" reads as false.
/// </summary>
public sealed record CrmLead(
    [property: JsonPropertyName("id")]
    long Id,
    [property: JsonPropertyName("name")]
    string? Name,
    [property: JsonPropertyName("phone")]
    string? Phone,
    [property: JsonPropertyName("whatsapp")]
    string? WhatsApp,
    [property: JsonPropertyName("email")]
    string? Email,
    [property: JsonPropertyName("company")]
    string? Company,
    [property: JsonPropertyName("source")]
    string? Source,
    [property: JsonPropertyName("interest")]
    string? Interest,
    [property: JsonPropertyName("next_action")]
    string? NextAction,
    [property: JsonPropertyName("phone_display")]
    string? PhoneDisplay,
    [property: JsonPropertyName("phone_hidden")]
    bool PhoneHidden);

/// <summary>
/// Amount is a double with its currency code kept beside it, so a missing "amount" reads as 0.
/// CreatedAt stays an unparsed string.
/// </summary>
public sealed record CrmSale(
    [property: JsonPropertyName("id")]
    long Id,
    [property: JsonPropertyName("title")]
    string? Title,
    [property: JsonPropertyName("amount")]
    double Amount,
    [property: JsonPropertyName("currency")]
    string? Currency,
    [property: JsonPropertyName("stage")]
    string? Stage,
    [property: JsonPropertyName("source")]
    string? Source,
    [property: JsonPropertyName("created_at")]
    string? CreatedAt);

/// A record the assistant touched while answering: its kind, its title and where it opens.
public sealed record CrmChip(
    [property: JsonPropertyName("kind")]
    string? Kind,
    [property: JsonPropertyName("title")]
    string? Title,
    [property: JsonPropertyName("path")]
    string? Path);
