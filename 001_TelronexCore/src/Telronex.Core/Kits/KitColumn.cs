/*
 * Immutable column description; positional values set identity and reference source, with Priority
 * defaulting to 1 and RefKey to "id".
 */
namespace Telronex.Core.Kits;

public sealed record KitColumn(string Key, string LabelKey, string Type, string Enum,
    string RefCollection, string RefField, int Priority = 1, string RefKey = "id")
{
    public string? Expr { get; init; }
    public int? Dec { get; init; }
    public string? Format { get; init; }
    public string? Tone { get; init; }
}
