using Telronex.Core.I18n;

namespace Telronex.Core.Api;

/// <summary>The names of the tools a chat turn runs while it streams ("search_web: …").</summary>
public static class RunKeys
{
    /// <summary>The tool's name in the language's own words ("run.&lt;tool&gt;" in the catalogue);
    /// null when the catalogue names no such tool, so the caller shows the step's own text.</summary>
    public static string? NameFor(string tool, Lang lang) =>
        tool.Length > 0 && Strings.Has(lang, "run." + tool) ? Strings.Get(lang, "run." + tool) : null;
}
