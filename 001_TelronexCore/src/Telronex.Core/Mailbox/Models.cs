using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Mailbox;

/// <summary>
/// EMail-Autocomplete-Eintrag.
///
/// JSON-Felder:
///   ``{ handle, kind, name, email }``
/// </summary>
public sealed record MailHandle(
    [property: JsonPropertyName("handle")] string Handle,
    [property: JsonPropertyName("kind")]   string Kind,
    [property: JsonPropertyName("name")]   string Name,
    [property: JsonPropertyName("email")]  string Email);

/// <summary>
/// Rückgabe-Record für die Handle-Liste.
/// JSON-Vertrag: ``{ items: [ {handle,kind,name,email}, … ] }``.
/// </summary>
public sealed record MailHandles(
    [property: JsonPropertyName("items")] List<MailHandle> Items);

/// <summary>
/// Rückgabe-Record für die Signatur. JSON-Vertrag:
/// ``{ html: <Signatur-Text> }``.
/// </summary>
public sealed record MailSignature(
    [property: JsonPropertyName("html")] string Html);

/// <summary>
/// Rückgabe-Record für einen gespeicherten Entwurf. JSON-Vertrag
/// ``{ 'text','subject' }`` – beide als String.
/// </summary>
public sealed record MailDraft(
    [property: JsonPropertyName("text")]    string Text,
    [property: JsonPropertyName("subject")] string Subject);

/// <summary>
/// Einfache Erfolgsrückmeldung. JSON-Vertrag:
/// ``{ ok: <bool> }``.
/// </summary>
public sealed record MailOk(
    [property: JsonPropertyName("ok")] bool Ok);

/// <summary>
/// Eine angehängte Datei (Base64-kodiert) – JSON-Vertrag:
/// ``{ name, mime, b64 }``. Eintrag in
/// :class:`MailSend.Attachments`.
/// </summary>
public sealed record MailAttachment(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("mime")] string Mime,
    [property: JsonPropertyName("b64")]  string B64)
{
    /// <summary>
    /// Nur client-seitige Anzeigegröße – wird nicht serialisiert.
    /// </summary>
    [JsonIgnore] public long Size { get; init; }
}

/// <summary>
/// Payload zum Senden bzw. Speichern einer Mail: Empfänger, Betreff,
/// Text/HTML, Signatur-Flag, Anhänge sowie optionale
/// reply_id/forward_id (nur geschrieben, wenn gesetzt).
/// </summary>
public sealed record MailSend(
    [property: JsonPropertyName("to")]          string To,
    [property: JsonPropertyName("cc")]          string Cc,
    [property: JsonPropertyName("bcc")]         string Bcc,
    [property: JsonPropertyName("subject")]     string Subject,
    [property: JsonPropertyName("text")]        string Text,
    [property: JsonPropertyName("html")]        string Html,
    [property: JsonPropertyName("signature")]   bool   Signature,
    [property: JsonPropertyName("attachments")] List<MailAttachment> Attachments,
    [property: JsonPropertyName("reply_id")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? ReplyId = null,
    [property: JsonPropertyName("forward_id")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? ForwardId = null);
