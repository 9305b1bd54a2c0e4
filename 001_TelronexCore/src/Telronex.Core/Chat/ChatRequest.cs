using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// <summary>One turn asked of the assistant (<c>assistant/chat</c> and its stream).</summary>
public sealed record ChatRequest(
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("attachments")] List<Attachment>? Attachments,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("history")] List<ChatMessage> History,
    [property: JsonPropertyName("lang")] string Lang,
    [property: JsonPropertyName("intent")] string Intent,
    [property: JsonPropertyName("context")] ChatContext? Context);

/// <summary>The page context a turn carries: what this client can show, the language variant, the
/// conversation, the card asked about, the page section, and the screens the AI may open.</summary>
public sealed record ChatContext(
    [property: JsonPropertyName("choices")] bool Choices,
    [property: JsonPropertyName("panels")] bool Panels,
    [property: JsonPropertyName("app")] bool App,
    [property: JsonPropertyName("variant")] string Variant,
    [property: JsonPropertyName("conversation_id")] string ConversationId,
    [property: JsonPropertyName("card")] string? Card,
    [property: JsonPropertyName("card_text")] string? CardText,
    [property: JsonPropertyName("section")] PageSection? Section,
    [property: JsonPropertyName("section_key")] string? SectionKey,
    [property: JsonPropertyName("quick_bar")] bool QuickBar,
    [property: JsonPropertyName("navigate")] bool Navigate,
    [property: JsonPropertyName("screens")] List<string>? Screens);

/// <summary>The app's own model, answering a turn when the server cannot be reached.</summary>
public interface IOfflineChat
{
    /// <summary>The offline answer to <paramref name="text"/>, or null when the offline model does not take this turn.</summary>
    Task<ChatReply?> AnswerAsync(string text, int files, IReadOnlyList<ChatMessage> history, I18n.Lang lang,
        Action<string>? partial, CancellationToken ct);
}
