using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors
{
    // ── models ────────────────────────────────────────────────────────────

    public sealed record ProviderConfig(
        string? AppId, string? AppSecret, string? RedirectUrl,
        string? PageId, string? BotUsername, string? BotToken, string? Data);

    public sealed record OAuthStartOut(string Url);

    public sealed record ConnectOut(bool Ok, string Url);

    public sealed record TelegramState(
        ProviderConfig? Config, bool? Allowed, bool Open, string Url);

    public sealed record WhatsAppState(
        [property: JsonPropertyName("instance")] WhatsAppInstance? Instance,
        [property: JsonPropertyName("phone")] string? Phone,
        [property: JsonPropertyName("base64")] string? Base64,
        [property: JsonPropertyName("allowed")] bool? Allowed)
    {
        public bool Open => Instance?.State == "open";

        public string LinkedNumber => Instance?.PhoneNumber ?? "";
    }

    public sealed record WidgetTokenOut(string Token, long Exp);

    public sealed record WidgetStyleOut(
        [property: JsonPropertyName("style")] WidgetStyleRaw? Style);

    public sealed record WidgetStyleRaw(
        [property: JsonPropertyName("position")] string? Position,
        [property: JsonPropertyName("theme")] string? Theme,
        [property: JsonPropertyName("accent")] string? Accent,
        [property: JsonPropertyName("drag")] bool? Drag,
        [property: JsonPropertyName("launcher")] string? Launcher);

    public sealed record VisitorCollectOut(bool Ok, string Status);

    public sealed record WhatsAppInstance(
        string State, string? PhoneNumber, string? PairingQrData,
        WSpaceAdmin? Admin, string? Error, string? Name,
        string? BusinessAccountId, string? PhoneNumberId,
        bool? TokenValid, string? VerificationCode, string? Display,
        string WSpaceUrl, string WebhookUrl, WSpaceBridge? WSpace);

    public sealed record WSpaceAdmin(string Id, string Name);
    public sealed record WSpaceBridge(bool Connected, long? LastActivityMs);

    public sealed record ChannelRulesOut(
        string Channel, int ConnectorCount, string? LinkUrl, bool MessageChannel);

    public sealed record PairingOut(string BackendQr);
}
