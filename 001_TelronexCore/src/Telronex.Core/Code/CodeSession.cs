using System.Text.Json.Serialization;
namespace Telronex.Core.Code;
/// <summary>One thing that actually happened on a connected system during a
/// turn: a file edit with its diff and undo id, or a command with its exit
/// code and output.</summary>
public sealed record CodeAction(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("ok")] bool? Ok,
    [property: JsonPropertyName("host")] string? Host,
    [property: JsonPropertyName("username")] string? Username,
    [property: JsonPropertyName("system")] string? System,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("path")] string? Path,
    [property: JsonPropertyName("new")] bool New,
    [property: JsonPropertyName("added")] int? Added,
    [property: JsonPropertyName("removed")] int? Removed,
    [property: JsonPropertyName("diff")] string? Diff,
    [property: JsonPropertyName("undo_id")] string? UndoId,
    [property: JsonPropertyName("command")] string? Command,
    [property: JsonPropertyName("exit_code")] int? ExitCode,
    [property: JsonPropertyName("output")] string? Output,
    [property: JsonPropertyName("text")] string? Text);
/// <summary>One turn of the conversation, in the saved order: who spoke, what
/// was said, the actions it carried, its cost and why it stopped.</summary>
public sealed record CodeTurn(
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("actions")] List<CodeAction> Actions,
    [property: JsonPropertyName("cost")] double? Cost,
    [property: JsonPropertyName("stopped")] string? Stopped)
{
    /// <summary>
    /// True only for the exact, case-sensitive role string "user". Any other role, including "User"
    /// or a null Role, counts as not from the owner. String == compares ordinally, so culture
    /// settings never change the result.
    /// </summary>
    public bool FromOwner => Role == "user";
}
