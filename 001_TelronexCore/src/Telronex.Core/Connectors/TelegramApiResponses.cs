using System;
using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

// Connector API "out" response shapes, one record per (channel, action).
//
// JSON property names carry the wire's exact mixed snake/camel casing.

// ------------------------------------------------------------- oauth (start)

/// <summary>OAuth start response — `{ "oauth_url": "…" }`.</summary>
internal sealed record OAuthStartOut(
    [property: JsonPropertyName("oauth_url")] string OAuthUrl);

// ------------------------------------------------------------------- connect

/// <summary>Connect response.</summary>
public sealed record ConnectOut(
    [property: JsonPropertyName("success")] bool? Success,
    [property: JsonPropertyName("ok")] bool? Ok,
    [property: JsonPropertyName("connected")] bool? Connected,
    [property: JsonPropertyName("detail")] string? Detail,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("message")] string? Message)
{
    /// <summary>Whether it went through, and the server's words when it did not.</summary>
    public void Deconstruct(out bool ok, out string? message)
    {
        // The first flag present wins, in the order Success, Ok, Connected. So
        // {"success":false,"ok":true} counts as failed, and no flag at all counts as failed.
        ok = Success ?? Ok ?? Connected ?? false;
        // Detail is preferred when both Detail and Message are set.
        message = Detail ?? Message;
    }
}

// --------------------------------------------------------- telegram (state)

/// <summary>
/// Telegram state — `{ "connected", "allowed", "bot_username" }`.
/// </summary>
public sealed record TelegramState(
    [property: JsonPropertyName("connected")] bool Connected,
    [property: JsonPropertyName("allowed")] bool? Allowed,
    [property: JsonPropertyName("bot_username")] string? BotUsername);

// --------------------------------------------------------- whatsapp (state)

/// <summary>WhatsApp instance.</summary>
public sealed record WhatsAppInstance(
    [property: JsonPropertyName("state")] string? State,
    [property: JsonPropertyName("ownerJid")] string? OwnerJid,
    [property: JsonPropertyName("owner")] string? Owner);

/// <summary>
/// WhatsApp state — `{ "instance", "phone", "base64", "allowed" }`.
/// </summary>
public sealed record WhatsAppState(
    [property: JsonPropertyName("instance")] WhatsAppInstance? Instance,
    [property: JsonPropertyName("phone")] string? Phone,
    [property: JsonPropertyName("base64")] string? Base64,
    [property: JsonPropertyName("allowed")] bool? Allowed)
{
    /// <summary>Whether the instance state is "open".</summary>
    public bool Open => Instance?.State == "open";

    /// <summary>
    /// The linked number ("12345@s.whatsapp.net" → "12345"), from the
    /// explicit phone or failing that the instance owner JID.
    /// </summary>
    public string? LinkedNumber => (Phone ?? Instance?.OwnerJid ?? Instance?.Owner ?? "")
        .Split('@')[0].TrimStart('+'); // "" when nothing linked

    /// <summary>
    /// The QR bitmap as PNG bytes, or <c>null</c> when no data URL is there.
    /// `Base64` is a "data:image/png;base64,…" data URL; a raw base64
    /// payload is tolerated too.
    /// </summary>
    public byte[]? QrPng()
    {
        // Null or empty data gives null before any parsing.
        if (string.IsNullOrEmpty(Base64)) return null;
        // Everything after ";base64," is taken as the payload; 8 is that marker's length. Without
        // the marker the whole string is treated as raw base64.
        var payload = Base64.Contains(";base64,", StringComparison.Ordinal)
            ? Base64[(Base64.IndexOf(";base64,", StringComparison.Ordinal) + 8)..]
            : Base64;
        // Malformed base64 gives null instead of throwing.
        try { return Convert.FromBase64String(payload); }
        catch (FormatException) { return null; }
    }
}

/// <summary>Pairing-code response.</summary>
internal sealed record PairingOut(
    [property: JsonPropertyName("pairingCode")] string? PairingCode);

/// <summary>Chat-widget token response.</summary>
internal sealed record WidgetTokenOut(
    [property: JsonPropertyName("token")] string? Token,
    [property: JsonPropertyName("widget_token")] string? WidgetToken);
