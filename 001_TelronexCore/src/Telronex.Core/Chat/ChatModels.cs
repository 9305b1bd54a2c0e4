/*
 * Defines the chat data shapes exchanged as JSON: conversation summaries and lists, full
 * conversations with their messages, and attachments. System.Text.Json attributes map each
 * property to its snake_case key.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// <summary>
/// UpdatedAt stays a raw string and is never parsed as a date here; Named is nullable and defaults
/// to null when left out.
/// </summary>
public sealed record ConversationSummary(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("project")] string Project,
    [property: JsonPropertyName("snippet")] string Snippet,
    [property: JsonPropertyName("pinned")] bool Pinned,
    [property: JsonPropertyName("shared")] bool Shared,
    [property: JsonPropertyName("updated_at")] string UpdatedAt,
    [property: JsonPropertyName("named")] bool? Named = null);

public sealed record ConversationList(
    [property: JsonPropertyName("conversations")] List<ConversationSummary> Conversations);

public sealed record Conversation(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("project")] string Project,
    [property: JsonPropertyName("messages")] List<ChatMessage> Messages);

public sealed record Attachment(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("data_url")] string DataUrl,
    [property: JsonPropertyName("name")] string Name)
{
    /// <summary>
    /// Case-sensitive exact match, so a Type of "Image" gives false.
    /// </summary>
    public bool IsImage => Type == "image";
}
