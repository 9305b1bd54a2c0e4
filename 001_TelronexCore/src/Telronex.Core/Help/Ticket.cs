using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Help;

/// <summary>A support ticket: the opening message, its state and, when read alone, its replies.</summary>
public sealed record Ticket(
    [property: JsonPropertyName("id")]            string Id,
    [property: JsonPropertyName("subject")]       string? Subject,
    [property: JsonPropertyName("body")]          string Body,
    [property: JsonPropertyName("category")]      string Category,
    [property: JsonPropertyName("priority")]      string Priority,
    [property: JsonPropertyName("status")]        string Status,
    [property: JsonPropertyName("created_at")]    string CreatedAt,
    [property: JsonPropertyName("updated_at")]    string UpdatedAt,
    [property: JsonPropertyName("reply_count")]   int ReplyCount,
    [property: JsonPropertyName("last_reply_by")] string? LastReplyBy,
    [property: JsonPropertyName("replies")]       List<TicketReply>? Replies = null)
{
    /// <summary>The id as shown to a person: its first 8 characters.</summary>
    [JsonIgnore] public string ShortId => Id.Length > 8 ? Id[..8] : Id;
}

/// <summary>One message after the opening one; <see cref="FromSupport"/> when support wrote it.</summary>
public sealed record TicketReply(
    [property: JsonPropertyName("body")]         string Body,
    [property: JsonPropertyName("created_at")]   string CreatedAt,
    [property: JsonPropertyName("from_support")] bool FromSupport);
