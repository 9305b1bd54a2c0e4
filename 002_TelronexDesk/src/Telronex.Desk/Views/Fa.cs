namespace Telronex.Desk.Views;

/// <summary>Font Awesome 6 glyphs named as in the icon set, for the pages that name them.</summary>
internal static class Fa
{
    /// <summary>
    /// Private Use Area code points, so these render as icons only in the Font Awesome font.
    /// </summary>
    public const string Plus = "\uF067";
    public const string Trash = "\uF1F8";
    public const string FloppyDisk = "\uF0C7";
    public const string Forward = "\uF04E";
    public const string Bullseye = "\uF140";
    public const string CircleCheck = "\uF058";
}
