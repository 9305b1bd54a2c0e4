using Telronex.Core.I18n;

namespace Telronex.Core.Chat;

/// <summary>Un trozo de una respuesta rica — mismo formato del panel y la app.</summary>
public sealed record RichPart(
    RichKind Kind, string Text, string? Sub = null, string? Image = null,
    IReadOnlyList<(string Name, string Id)>? Buttons = null, string? Url = null, string? Tag = null);
