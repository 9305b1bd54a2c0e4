using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Telronex.Core.Api;

namespace Telronex.Core.Code.Local;

/// <summary>
/// TELRONEX Code working on this computer: the decider (<see cref="IStepClient"/>) chooses each step, and
/// the tools run here, in the project folder — files through <see cref="Changes"/> (so they can be
/// undone), commands through <see cref="Shell"/>, pages through <see cref="Preview"/>. A risky command, or
/// a step the decider marks, waits for <see cref="Approve"/>.
/// </summary>
public sealed class LocalAgent : IDisposable
{
    /// <summary>Steps one message may take before the turn stops and says so.</summary>
    public const int MaxSteps = 40;

    /// <summary>Characters of one tool's output sent back to the decider.</summary>
    public const int OutputMax = 60_000;

    private readonly IStepClient _client;
    private readonly string _device;
    private CancellationTokenSource? _run;

    /// <exception cref="DirectoryNotFoundException">The folder is not there.</exception>
    public LocalAgent(string folder, IStepClient client, string deviceId)
    {
        Workspace = new Workspace(folder);
        Shell = new Shell(Workspace);
        Changes = new Changes(Workspace);
        Preview = new Preview(Workspace);
        _client = client;
        _device = deviceId;
    }

    /// <summary>This computer's id for the conversations' targets: the one the device bridge keeps.</summary>
    public static string DeviceIdIn(string dataDir) => Device.DeviceInfo.LoadId(dataDir);

    public Workspace Workspace { get; }
    public Shell Shell { get; }
    public Changes Changes { get; }
    public Preview Preview { get; }

    /// <summary>The conversation the steps file under; set by the first answer of a new one.</summary>
    public string? ConversationId { get; set; }

    /// <summary>Asks the owner about one call, with the reason it is asked; no answer = not run.</summary>
    public Func<ToolCall, string, Task<bool>>? Approve { get; set; }

    public bool Running => _run is not null;

    /// <summary>What the AI says, one piece per step.</summary>
    public event Action<string>? Said;
    /// <summary>A tool starts, with the reason it was asked about ("" when it was not).</summary>
    public event Action<ToolCall, string>? ToolStarted;
    /// <summary>One line a running command printed.</summary>
    public event Action<ToolCall, string>? ToolOutput;
    public event Action<ToolCall, ToolResult>? ToolFinished;
    /// <summary>Interactions a step took.</summary>
    public event Action<int>? Charged;
    /// <summary>The turn is over: null when it finished, else why it stopped ("stopped", "limit",
    /// "max_steps", "read_only", "error" or the server's own words).</summary>
    public event Action<string?>? Ended;

    /// <summary>Runs one message to the end of its turn; <see cref="Ended"/> says how it ended.</summary>
    public async Task SendAsync(string message)
    {
        if (_run is not null) throw new InvalidOperationException("a turn is already running");
        using var run = new CancellationTokenSource();
        _run = run;
        string? end = null;
        try { end = await RunAsync(message, run.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (run.IsCancellationRequested) { end = "stopped"; }
        catch (ApiException ex) { end = EndOf(ex); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException) { end = "error"; }
        finally { _run = null; }
        Ended?.Invoke(end);
    }

    private static string EndOf(ApiException ex) =>
        ex.Status == HttpStatusCode.PaymentRequired || ex.Detail is "limit" or "no_credits" ? "limit"
        : ex.Status == HttpStatusCode.Conflict || ex.Detail == "read_only" ? "read_only"
        : ex.Status is null ? "error"
        : string.IsNullOrEmpty(ex.Detail) ? "error" : ex.Detail!;

    private static string Os => RuntimeInformation.OSDescription + "; " + RuntimeInformation.OSArchitecture
        + "; shell: " + (OperatingSystem.IsWindows() ? "powershell" : "bash");

    private async Task<string?> RunAsync(string message, CancellationToken ct)
    {
        string? said = message;
        IReadOnlyList<ToolResult> results = [];
        for (var step = 0; step < MaxSteps; step++)
        {
            ct.ThrowIfCancellationRequested();
            var reply = await _client.StepAsync(
                new StepRequest(ConversationId, _device, Workspace.Root, said, results, Os), ct).ConfigureAwait(false);
            said = null;
            if (!string.IsNullOrEmpty(reply.ConversationId)) ConversationId = reply.ConversationId;
            if (reply.StepBudget > 0) Charged?.Invoke(reply.StepBudget);
            if (!string.IsNullOrWhiteSpace(reply.Text)) Said?.Invoke(reply.Text);
            if (reply.End is { Length: > 0 } stop) return stop;
            if (reply.Done || reply.Calls.Count == 0) return null;

            var done = new List<ToolResult>();
            foreach (var call in reply.Calls)
            {
                ct.ThrowIfCancellationRequested();
                var r = await CallAsync(call, ct).ConfigureAwait(false);
                done.Add(r);
                ToolFinished?.Invoke(call, r);
            }
            results = done;
        }
        return "max_steps";
    }

    /// <summary>Why a call is asked about first, or null: the decider's own mark, a risky command, or a
    /// command that names a path outside the project.</summary>
    public string? Why(ToolCall call)
    {
        if (call.NeedsApproval) return string.IsNullOrWhiteSpace(call.ApprovalReason) ? "ask" : call.ApprovalReason!;
        if (call.Tool == "run_command")
        {
            var cmd = call.Str("command");
            return Risk.Command(cmd) ?? (Risk.LeavesFolder(cmd, Workspace) ? "outside" : null);
        }
        return null;
    }

    private async Task<ToolResult> CallAsync(ToolCall call, CancellationToken ct)
    {
        var why = Why(call);
        if (why is not null && !(Approve is { } ask && await ask(call, why).ConfigureAwait(false)))
            return new ToolResult(call.Id, call.Tool, false, "declined by the owner",
                new ToolAction("declined", call.Str("path"), "", 0, 0, ""));
        ToolStarted?.Invoke(call, why ?? "");
        try
        {
            return await ExecAsync(call, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return Fail(call, ex.Message);
        }
    }

    private static ToolResult Fail(ToolCall call, string error) => new(call.Id, call.Tool, false, error);

    private static string Cap(string s) => s.Length <= OutputMax ? s : s[..OutputMax] + "\n[… " + (s.Length - OutputMax) + " more characters]";

    private string Inside(ToolCall call, string fallback = ".") =>
        Workspace.Resolve(call.Str("path", fallback)) ?? throw new UnauthorizedAccessException("outside the project: " + call.Str("path", fallback));

    private async Task<ToolResult> ExecAsync(ToolCall call, CancellationToken ct)
    {
        switch (call.Tool)
        {
            case "list_dir":
            {
                var entries = Workspace.List(call.Str("path", "."));
                var text = string.Join("\n", entries.Select(e => e.Dir ? e.Path + "/" : e.Path + " (" + e.Size + " B)"));
                return new ToolResult(call.Id, call.Tool, true, text.Length > 0 ? text : "(empty)");
            }
            case "read_file":
            {
                var full = Inside(call, "");
                if (!File.Exists(full)) return Fail(call, "no such file: " + call.Str("path"));
                var t = Workspace.ReadText(full);
                if (t.Binary) return Fail(call, "binary file (" + t.Size + " bytes)");
                var lines = t.Text.Replace("\r\n", "\n").Split('\n');
                var from = Math.Max(1, call.Int("offset", 1));
                var count = call.Int("limit", 0);
                var take = lines.Skip(from - 1).Take(count > 0 ? count : int.MaxValue);
                return new ToolResult(call.Id, call.Tool, true, Cap(string.Join("\n", take)));
            }
            case "search":
            {
                var query = call.Str("query", call.Str("pattern"));
                var hits = Workspace.Search(query, call.Str("path", "."));
                var text = string.Join("\n", hits.Select(h => h.Line == 0 ? h.Path : $"{h.Path}:{h.Line}: {h.Text}"));
                return new ToolResult(call.Id, call.Tool, true, text.Length > 0 ? Cap(text) : "no matches");
            }
            case "write_file":
            {
                var full = Inside(call, "");
                if (Directory.Exists(full)) return Fail(call, "is a folder: " + call.Str("path"));
                var content = call.Str("content");
                return Wrote(call, full, File.Exists(full) ? Workspace.ReadText(full).Text : null, content);
            }
            case "edit_file":
            {
                var full = Inside(call, "");
                if (!File.Exists(full)) return Fail(call, "no such file: " + call.Str("path"));
                var before = Workspace.ReadText(full).Text;
                var old = call.Str("old_string");
                var @new = call.Str("new_string");
                if (old.Length == 0) return Fail(call, "old_string is empty");
                var n = Count(before, old);
                if (n == 0)
                {
                    // The model often loses the file's line ends: try again with its own.
                    var crlf = before.Contains("\r\n", StringComparison.Ordinal);
                    if (crlf && Count(before, old.Replace("\r\n", "\n").Replace("\n", "\r\n")) is var m and > 0)
                    {
                        old = old.Replace("\r\n", "\n").Replace("\n", "\r\n");
                        @new = @new.Replace("\r\n", "\n").Replace("\n", "\r\n");
                        n = m;
                    }
                    else return Fail(call, "old_string not found in " + call.Str("path"));
                }
                if (n > 1 && !call.Bool("replace_all"))
                    return Fail(call, $"old_string matches {n} places in {call.Str("path")}: give more context or replace_all");
                var after = call.Bool("replace_all") ? before.Replace(old, @new, StringComparison.Ordinal)
                    : ReplaceOnce(before, old, @new);
                return Wrote(call, full, before, after);
            }
            case "run_command":
            {
                var command = call.Str("command");
                if (command.Trim().Length == 0) return Fail(call, "no command");
                var r = await Shell.RunAsync(command, call.Int("timeout", 120), line => ToolOutput?.Invoke(call, line), ct).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                var text = new StringBuilder(Cap(r.Output.TrimEnd()));
                if (r.TimedOut) text.Append("\n[timed out]");
                text.Append("\n[exit ").Append(r.ExitCode).Append(']');
                text.Append("\n[cwd ").Append(r.Cwd).Append(']');
                return new ToolResult(call.Id, call.Tool, r.ExitCode == 0 && !r.TimedOut, text.ToString().TrimStart('\n'));
            }
            case "open_preview":
            {
                var url = call.Str("url");
                string? opened = url.Length > 0 ? Preview.OpenUrl(url) : Preview.Open(Inside(call));
                return opened is null
                    ? Fail(call, url.Length > 0 ? "only a localhost address opens in the preview" : "no HTML page there to preview")
                    : new ToolResult(call.Id, call.Tool, true, opened, new ToolAction("preview", call.Str("path", url), "", 0, 0, ""));
            }
            default:
                return Fail(call, "unknown tool: " + call.Tool);
        }
    }

    private static int Count(string text, string part)
    {
        int n = 0, at = 0;
        while ((at = text.IndexOf(part, at, StringComparison.Ordinal)) >= 0) { n++; at += part.Length; }
        return n;
    }

    private static string ReplaceOnce(string text, string old, string @new)
    {
        var at = text.IndexOf(old, StringComparison.Ordinal);
        return text[..at] + @new + text[(at + old.Length)..];
    }

    /// <summary>A write through <see cref="Changes"/>: undoable, diffed, and the preview told.</summary>
    private ToolResult Wrote(ToolCall call, string full, string? before, string after)
    {
        Changes.Write(full, after);
        Preview.Touched(full);
        var rel = Workspace.Relative(full);
        var (added, removed) = Changes.Count(before, after);
        var diff = Changes.Diff(rel, before, after);
        var kind = before is null ? "create" : call.Tool == "edit_file" ? "edit" : "write";
        return new ToolResult(call.Id, call.Tool, true, $"{(before is null ? "created" : "changed")} {rel} (+{added} -{removed})",
            new ToolAction(kind, rel, diff, added, removed, rel));
    }

    /// <summary>Stops the turn: the running command and the wait for the next step.</summary>
    public void Stop()
    {
        try { _run?.Cancel(); }
        catch (ObjectDisposedException) { }
        Shell.Stop();
    }

    public void Dispose()
    {
        Stop();
        Preview.Dispose();
    }
}

/// <summary>A local tool call as the conversation shows it: the same <see cref="CodeAction"/> the server
/// writes for its own steps, and the words of an approval question.</summary>
public static partial class LocalTurn
{
    public static CodeAction ToAction(ToolCall call, ToolResult r)
    {
        var a = r.Action;
        var type = a?.Type == "declined" ? "declined" : call.Tool switch
        {
            "list_dir" => "list",
            "read_file" => "read",
            "write_file" => "write",
            "edit_file" => "edit",
            "run_command" => "command",
            "open_preview" => "preview",
            "search" => "search",
            _ => call.Tool,
        };
        var command = call.Tool == "run_command" ? call.Str("command") : null;
        int? exit = null;
        string? output = null;
        if (type == "command")
        {
            var m = ExitRx().Match(r.Output);
            if (m.Success) exit = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            output = ExitRx().Replace(TailRx().Replace(r.Output, ""), "").TrimEnd();
        }
        var path = a is { Path.Length: > 0 } ? a.Path : call.Str("path") is { Length: > 0 } p ? p : null;
        return new CodeAction(
            type,
            r.Ok,
            null, null, null,
            r.Ok || type is "command" or "declined" ? null : r.Output,
            path,
            a?.Type == "create",
            a is { Type: "create" or "write" or "edit" } ? a.Added : null,
            a is { Type: "create" or "write" or "edit" } ? a.Removed : null,
            a is { Diff.Length: > 0 } ? a.Diff : null,
            a is { UndoId.Length: > 0 } ? a.UndoId : null,
            command,
            exit,
            output,
            call.Tool == "search" ? call.Str("query", call.Str("pattern")) : null);
    }

    /// <summary>What a call would do, in its own words: the command, the path, the page or the query.</summary>
    public static string Words(ToolCall call) => call.Tool switch
    {
        "run_command" => call.Str("command"),
        "open_preview" => call.Str("url", call.Str("path", ".")),
        "search" => call.Str("query", call.Str("pattern")),
        _ when call.Str("path") is { Length: > 0 } p => p,
        _ => call.Args.ValueKind == System.Text.Json.JsonValueKind.Undefined ? "" : call.Args.GetRawText(),
    };

    [GeneratedRegex(@"\n?\[exit (-?\d+)\]")]
    private static partial Regex ExitRx();

    [GeneratedRegex(@"\n?\[(cwd [^\]\n]*|timed out)\]")]
    private static partial Regex TailRx();
}
