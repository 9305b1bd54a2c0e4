using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Telronex.Core.Panel;

/// <summary>One conversation in `/panel`'s activity list — already shaped for display.</summary>
public sealed record ActivityItem(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("push_name")] string PushName,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("when_local")] string WhenLocal,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("sale")] string Sale,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("phone_display")] string PhoneDisplay);

/// <summary>`/api/activity` — the assistant's recent conversations.</summary>
public sealed record Activity(
    [property: JsonPropertyName("today_count")] int TodayCount,
    [property: JsonPropertyName("items")] List<ActivityItem> Items);

/// <summary>
/// One scheduling request picked up from the WhatsApp chat (`/panel?tab=agendamentos`). This is
/// the salon's inbox — someone's day waiting on a "pode" — so treat the phone and the client's
/// own name as first-class, not decoration.
/// </summary>
public sealed record Booking(
    [property: JsonPropertyName("created_at")] DateTimeOffset? CreatedAt,
    [property: JsonPropertyName("id")] long Id = 0,
    [property: JsonPropertyName("data")] string? Date = null,
    [property: JsonPropertyName("hora")] string? Time = null,
    [property: JsonPropertyName("duracao")] string? Duration = null,
    [property: JsonPropertyName("lido")] int Read = 0,
    [property: JsonPropertyName("client_name")] string? ClientName = null,
    [property: JsonPropertyName("phone_display")] string? PhoneDisplay = null)
{
    /// <summary>Just the digits of the number the client wrote from.</summary>
    private string Digits => string.Concat((PhoneDisplay ?? "").Where(char.IsAsciiDigit));

    /// <summary>Whether the panel has already shown this one — an unread one keeps its accent border.</summary>
    public bool Seen => Read != 0;

    /// <summary>Who asked — their own name, or the number when the chat has none.</summary>
    public string Who => string.IsNullOrWhiteSpace(ClientName)
        ? (Digits.Length > 0 ? $"+{Digits}" : PhoneDisplay ?? "")
        : ClientName!;

    /// <summary>
    /// Their number, shown separately — but not when it *is* the headline already (no name, so
    /// `Who` fell back to it), because printing it twice just looks broken.
    /// </summary>
    public string? Number => Digits.Length > 8 && string.Concat(Who.Where(char.IsAsciiDigit)) != Digits
        ? $"+{Digits}" : null;

    /// <summary>Opens their WhatsApp (`wa.me` wants the bare number). Null off a real mobile.</summary>
    public string? WhatsApp => Digits.Length > 8 ? $"https://wa.me/{Digits}" : null;

    /// <summary>What they're asking for, as one line — date, time, how long.</summary>
    public string Facts => string.Join(" · ", new[] { Date, Time, Duration }.Where(x => !string.IsNullOrWhiteSpace(x)));
}
