namespace Telronex.Core.Chat;

/// <summary>What one <see cref="RichPart"/> of a reply is.</summary>
public enum RichKind
{
    Text,
    Card,
    Game,
    File,
    Media,
}
