/*
 * Holds a tool invocation with JSON arguments, its result and an optional record of a file change.
 * ToolCall's readers return a fallback, never throwing, when Args is not an object or the property
 * is missing or of another kind.
 */
using System.Text.Json;

namespace Telronex.Core.Code.Local;

public sealed record ToolCall(string Id, string Tool, JsonElement Args,
                              bool NeedsApproval = false, string? ApprovalReason = null)
{
    public string Str(string name, string fallback = "") =>
        Args.ValueKind == JsonValueKind.Object && Args.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : fallback;

    /// <summary>
    /// Values such as 3.5, or numbers beyond int range, fail TryGetInt32 and yield the fallback.
    /// </summary>
    public int Int(string name, int fallback) =>
        Args.ValueKind == JsonValueKind.Object && Args.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : fallback;

    /// <summary>
    /// Only a JSON true gives true, so the string "true" or a missing property gives false.
    /// </summary>
    public bool Bool(string name) =>
        Args.ValueKind == JsonValueKind.Object && Args.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.True;
}

public sealed record ToolAction(string Type, string Path, string Diff, int Added, int Removed, string UndoId);

public sealed record ToolResult(string Id, string Tool, bool Ok, string Output,
                                ToolAction? Action = null);
