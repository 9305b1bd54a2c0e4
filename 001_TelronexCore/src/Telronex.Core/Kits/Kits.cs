/*
 * Holds kit data as named JSON arrays and objects, and a write's outcome: success, an error key
 * with variables, touched and marked names, the record and an optional toast.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Telronex.Core.Kits;

public sealed record KitSnapshot(
    Dictionary<string, JsonArray?> Lists,
    Dictionary<string, JsonObject?> Objects);

public sealed record KitWriteResult(
    bool Ok,
    string? ErrorKey,
    IReadOnlyCollection<string> Touched,
    JsonObject? Record)
{
    public IReadOnlyDictionary<string, string> ErrorVars { get; init; } =
        new Dictionary<string, string>();
    public IReadOnlyCollection<string> Marked { get; init; } = Array.Empty<string>();
    public string? Toast { get; init; }

    /// <summary>
    /// Builds a failed result with nothing touched and no record; null vars become an empty
    /// dictionary.
    /// </summary>
    public static KitWriteResult Refused(string key,
        IReadOnlyDictionary<string, string>? vars = null) =>
        new(false, key, Array.Empty<string>(), null) { ErrorVars = vars ?? new Dictionary<string, string>() };
}
