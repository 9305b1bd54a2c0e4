using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

/// <summary>
/// Each property serializes under its lowercase JSON key, and every parameter has a default, so
/// `new WidgetStyle()` gives right, light, pill and dragging on.
/// </summary>
public sealed record WidgetStyle(
    [property: JsonPropertyName("position")] string Position = "right",
    [property: JsonPropertyName("theme")] string Theme = "light",
    [property: JsonPropertyName("accent")] string Accent = "#5b57e0",
    [property: JsonPropertyName("drag")] bool Drag = true,
    [property: JsonPropertyName("launcher")] string Launcher = "pill");
