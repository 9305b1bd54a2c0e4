/*
 * Immutable records for connector settings, widget styling and workspace status; the two widget
 * style records pin their JSON property names.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors
{
    // ── models ────────────────────────────────────────────────────────────

    public sealed record ProviderConfig(
        string? AppId, string? AppSecret, string? RedirectUrl,
        string? PageId, string? BotUsername, string? BotToken, string? Data);

    /// <summary>
    /// Wraps the settings under a "style" key, so JSON such as {"style":{"theme":...}} binds here
    /// and Style stays null when that key is absent.
    /// </summary>
    public sealed record WidgetStyleOut(
        [property: JsonPropertyName("style")] WidgetStyleRaw? Style);

    /// <summary>
    /// Every member is nullable, so a partial style object still binds, with omitted entries left
    /// null.
    /// </summary>
    public sealed record WidgetStyleRaw(
        [property: JsonPropertyName("position")] string? Position,
        [property: JsonPropertyName("theme")] string? Theme,
        [property: JsonPropertyName("accent")] string? Accent,
        [property: JsonPropertyName("drag")] bool? Drag,
        [property: JsonPropertyName("launcher")] string? Launcher);
    public sealed record WSpaceAdmin(string Id, string Name);
    public sealed record WSpaceBridge(bool Connected, long? LastActivityMs);
}
