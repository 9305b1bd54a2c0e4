using System.Reflection;
using System.Text.Json;

namespace Telronex.Core.Design;

/// <summary>Light or dark: which column of the palette a color is read from.</summary>
public enum Theme
{
    Light,
    Dark,
}

/// <summary>
/// The shared design tokens: the named palette (one value per theme) and the brand gradient of the chat.
/// The values are the data file <c>tokens.json</c> beside this class, shipped inside the core.
/// </summary>
public sealed class DesignTokens
{
    private readonly Dictionary<string, (string Light, string Dark)> _colors;

    private DesignTokens(List<string> names, Dictionary<string, (string, string)> colors, List<string> gradient)
    {
        ColorNames = names;
        _colors = colors;
        ChatGradient = gradient;
    }

    /// <summary>Every color name, in the file's order ("card-d", "text-strong", ...).</summary>
    public IReadOnlyList<string> ColorNames { get; }

    /// <summary>The chat's brand gradient, first stop to last.</summary>
    public IReadOnlyList<string> ChatGradient { get; }

    /// <summary>The color for the theme; an unknown name is a programming error.</summary>
    public string Color(Theme theme, string name)
    {
        if (!_colors.TryGetValue(name, out var c))
            throw new KeyNotFoundException("design token: no color " + name);
        return theme == Theme.Dark ? c.Dark : c.Light;
    }

    /// <summary>Reads the tokens shipped with the core.</summary>
    public static DesignTokens Load()
    {
        using var stream = typeof(DesignTokens).Assembly.GetManifestResourceStream("Telronex.Core.Design.tokens.json")
            ?? throw new InvalidOperationException("design tokens are missing from the core");
        return Parse(stream);
    }

    public static DesignTokens Parse(Stream json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var names = new List<string>();
        var colors = new Dictionary<string, (string, string)>();
        foreach (var p in root.GetProperty("colors").EnumerateObject())
        {
            names.Add(p.Name);
            colors[p.Name] = (p.Value.GetProperty("light").GetString()!, p.Value.GetProperty("dark").GetString()!);
        }
        var gradient = root.GetProperty("chat-gradient").EnumerateArray().Select(g => g.GetString()!).ToList();
        return new DesignTokens(names, colors, gradient);
    }
}
