using System.Text.Json.Serialization;

namespace Telronex.Core.Code;

/// <summary>A call that only succeeds or fails.</summary>
public sealed record CodeOk(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("error")] string? Error = null);

/// <summary>One terminal command on the server: its output and where it left the shell, or the guard's
/// request for consent first.</summary>
public sealed record CodeRun(
    [property: JsonPropertyName("needs_confirm")] bool NeedsConfirm,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("stdout")] string? Stdout,
    [property: JsonPropertyName("stderr")] string? Stderr,
    [property: JsonPropertyName("exit_code")] int? ExitCode,
    [property: JsonPropertyName("cwd")] string Cwd);

/// <summary>One entry of a folder listing.</summary>
public sealed record CodeFile(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("dir")] bool Dir,
    [property: JsonPropertyName("size")] long Size);

/// <summary>A folder listing.</summary>
public sealed record CodeLs(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("path")] string? Path,
    [property: JsonPropertyName("items")] List<CodeFile>? Items);

/// <summary>A file's text, or why there is none (binary, missing, refused).</summary>
public sealed record CodeRead(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("path")] string? Path,
    [property: JsonPropertyName("content")] string? Content,
    [property: JsonPropertyName("binary")] bool Binary = false);

/// <summary>The turn a conversation stopped in, with what it waits for.</summary>
public sealed record CodePending(
    [property: JsonPropertyName("turn")] CodeTurn? Turn,
    [property: JsonPropertyName("pause")] CodePause? Pause);

/// <summary>Where a conversation's steps run: this device's folder ("local") or a server over SSH.</summary>
public sealed record CodeTargetDto(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("device_id")] string? DeviceId,
    [property: JsonPropertyName("folder")] string? Folder,
    [property: JsonPropertyName("label")] string? Label);

/// <summary>The conversation as saved: the turns to show, a paused turn, the shell's folder and the target.</summary>
public sealed record CodeHistory(
    [property: JsonPropertyName("display")] List<CodeTurn>? Display,
    [property: JsonPropertyName("pending")] CodePending? Pending,
    [property: JsonPropertyName("cwd")] string? Cwd,
    [property: JsonPropertyName("target")] CodeTargetDto? Target = null);

/// <summary>One archived conversation of the drawer.</summary>
public sealed record CodeArchived(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("at")] string? At);

public sealed record CodeChats([property: JsonPropertyName("chats")] List<CodeArchived>? Chats);

/// <summary>A server connected before, offered again on the start screen.</summary>
public sealed record CodeRecent(
    [property: JsonPropertyName("host")] string? Host,
    [property: JsonPropertyName("username")] string? Username,
    [property: JsonPropertyName("workdir")] string? Workdir,
    [property: JsonPropertyName("port")] int? Port);

/// <summary>A local project folder and the conversation last held on it.</summary>
public sealed record CodeProject(
    [property: JsonPropertyName("folder")] string Folder,
    [property: JsonPropertyName("conversation_id")] string? ConversationId,
    [property: JsonPropertyName("at")] DateTimeOffset At);

/// <summary>What the code view keeps on this computer: the layout, the browser's page, the folders opened
/// in the editor and the local projects.</summary>
public sealed class CodeLocalPrefs
{
    /// <summary>The side panel's width in pixels; 0 = the default.</summary>
    [JsonPropertyName("panel_width")] public int PanelWidth { get; set; }

    /// <summary>The built-in browser's last page.</summary>
    [JsonPropertyName("url")] public string? Url { get; set; }

    /// <summary>Previews open in the system browser instead of the panel.</summary>
    [JsonPropertyName("preview_in_browser")] public bool PreviewInBrowser { get; set; }

    [JsonPropertyName("folders")] public List<string> Folders { get; set; } = [];

    /// <summary>Most recent first.</summary>
    [JsonPropertyName("projects")] public List<CodeProject> Projects { get; set; } = [];
}
