using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Telronex.Core.Api;
using Telronex.Core.Connectors;
using Telronex.Core.I18n;

namespace Telronex.Core.Code;

/// <summary>A server or local-machine request failed, either offline or server-reported.</summary>
public sealed class CodeException(string message, bool offline) : Exception(message)
{
    /// <summary>True when the transport failed rather than the server answering with an error.</summary>
    public bool Offline { get; } = offline;
}

/// <summary>The AI coding side of the companion: coding through the AI, server files and
/// commands. Every endpoint is one JSON call through the same API client.</summary>
public sealed class CodeService(TelronexApi api, Lang lang)
{
    private readonly TelronexApi _api = api;
    private readonly Lang _lang = lang;

    /// <summary>True when the TELRONEX_CODE_LOCAL environment variable is set to 1.</summary>
    public static bool LocalReleased =>
        System.Environment.GetEnvironmentVariable("TELRONEX_CODE_LOCAL") == "1";

    /// <summary>
    /// This is the language value sent with each chat request so the server can reply in the page's
    /// language.
    /// </summary>
    private string L => Strings.Code(_lang);

    public Task<CodeStatus> StatusAsync(CancellationToken ct = default) =>
        _api.GetAsync("api/code/status", CodeJson.Default.CodeStatus, ct);

    private async Task<T> Post<T>(string path, JsonObject body,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type, CancellationToken ct)
    {
        try
        {
            return await _api.PostJsonAsync(path, body, type, ct).ConfigureAwait(false);
        }
        catch (ApiException ex)
        {
            // A request that never completed is the server being unreachable, which is what
            // the notices say; a completed failure keeps its own message.
            throw new CodeException(ex.Detail ?? ex.Message, offline: ex.Status == null);
        }
    }

    private async Task<T> Get<T>(string path,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type, CancellationToken ct)
    {
        try
        {
            return await _api.GetAsync(path, type, ct).ConfigureAwait(false);
        }
        catch (ApiException ex)
        {
            throw new CodeException(ex.Detail ?? ex.Message, offline: ex.Status == null);
        }
    }

    public Task<CodeHistory> HistoryAsync(CancellationToken ct = default) =>
        Get("api/code/chat", CodeJson.Default.CodeHistory, ct);

    /// <summary>
    /// A null id reads the current chat. Any other id is escaped so slashes or spaces in it stay
    /// one path segment.
    /// </summary>
    public Task<CodeHistory> HistoryAsync(string? conversationId, CancellationToken ct = default) =>
        conversationId is null
            ? HistoryAsync(ct)
            : Get("api/code/local/conversations/" + Uri.EscapeDataString(conversationId),
                CodeJson.Default.CodeHistory, ct);

    public Task<CodeReply> SendAsync(string message, CancellationToken ct = default) =>
        Post("api/code/chat", new JsonObject { ["message"] = message, ["lang"] = L }, CodeJson.Default.CodeReply, ct);

    public Task<CodeReply> ContinueAsync(CancellationToken ct = default) =>
        Post("api/code/chat/continue", new JsonObject { ["lang"] = L }, CodeJson.Default.CodeReply, ct);

    public Task<CodeReply> ConfirmAsync(bool approve, CancellationToken ct = default) =>
        Post("api/code/chat/confirm", new JsonObject { ["approve"] = approve, ["lang"] = L }, CodeJson.Default.CodeReply, ct);

    public Task<CodeOk> NewChatAsync(CancellationToken ct = default) =>
        Post("api/code/chat/new", [], CodeJson.Default.CodeOk, ct);

    /// <summary>
    /// A reply without a chats array yields an empty list, never null.
    /// </summary>
    public async Task<List<CodeArchived>> ChatsAsync(CancellationToken ct = default) =>
        (await Get("api/code/chats", CodeJson.Default.CodeChats, ct).ConfigureAwait(false)).Chats ?? [];

    public Task<CodeOk> OpenChatAsync(long id, CancellationToken ct = default) =>
        Post($"api/code/chats/{id}/open", [], CodeJson.Default.CodeOk, ct);

    public Task<CodeRun> RunAsync(string command, string? cwd, bool confirm, CancellationToken ct = default) =>
        Post("api/code/run", new JsonObject { ["command"] = command, ["cwd"] = cwd ?? "", ["confirm"] = confirm },
            CodeJson.Default.CodeRun, ct);

    public Task<CodeLs> ListAsync(string path, CancellationToken ct = default) =>
        Post("api/code/ls", new JsonObject { ["path"] = path }, CodeJson.Default.CodeLs, ct);

    public Task<CodeRead> ReadAsync(string path, CancellationToken ct = default) =>
        Post("api/code/read", new JsonObject { ["path"] = path }, CodeJson.Default.CodeRead, ct);

    public Task<CodeOk> WriteAsync(string path, string content, CancellationToken ct = default) =>
        Post("api/code/write", new JsonObject { ["path"] = path, ["content"] = content }, CodeJson.Default.CodeOk, ct);

    public Task<CodeOk> UndoAsync(string undoId, CancellationToken ct = default) =>
        Post("api/code/undo", new JsonObject { ["undo_id"] = undoId }, CodeJson.Default.CodeOk, ct);

    // --- copy and pure client-side logic ------------------------------------------------

    public string T(string key) => Strings.Get(_lang, "code." + key);
    /// <summary>
    /// Only the "{x}" placeholder is filled, at every place it occurs.
    /// </summary>
    public string T(string key, string x) => T(key).Replace("{x}", x);

    /// <summary>The chat's own terse server labels: "user@host:/path" on the title bar and
    /// the prompt lead.</summary>
    public static string Server(CodeStatus st) =>
        string.IsNullOrEmpty(st?.Host) ? "" : st!.Username + "@" + st.Host;

    public static string Prompt(CodeStatus st, string cwd)
    {
        var s = Server(st);
        // Without a host the prompt is a bare "$". An empty cwd falls back to the saved workdir,
        // and then to "~".
        return s.Length == 0 ? "$"
            : s + ":" + (string.IsNullOrEmpty(cwd) ? (string.IsNullOrEmpty(st.Workdir) ? "~" : st.Workdir) : cwd) + " $";
    }

    public static string TopLabel(CodeStatus st, string cwd)
    {
        var s = Server(st);
        return s.Length == 0 ? "" : s + (string.IsNullOrEmpty(cwd) ? "" : ":" + cwd);
    }

    /// <summary>The start screen's saved-server summary: last folder name and full endpoint.</summary>
    public static (string Name, string Endpoint) Recent(CodeRecent r)
    {
        var path = r.Workdir ?? "";
        // The trailing slash is trimmed first, so "/srv/app/" names "app". An empty workdir or "/"
        // leaves an empty name, and the host is shown instead.
        var name = path.TrimEnd('/').Split('/').LastOrDefault();
        return (string.IsNullOrEmpty(name) ? r.Host ?? "" : name!,
            $"{r.Username}@{r.Host}:{(string.IsNullOrEmpty(r.Workdir) ? "~" : r.Workdir)}");
    }

    /// <summary>The resume prompt with its endpoint: the OS account and the host exactly as
    /// they were saved, port only when not 22.</summary>
    public string RecentMessage(CodeRecent r)
    {
        // The port is omitted when unknown or 22, so 2222 renders as "user@host:2222" and 22 as
        // "user@host".
        var port = r.Port is { } p && p != 22 ? ":" + p.ToString(CultureInfo.InvariantCulture) : "";
        return T("start_msg_recent",
            (string.IsNullOrEmpty(r.Workdir) ? "~" : r.Workdir)
            + " (" + r.Username + "@" + r.Host + port + ")");
    }

    /// <summary>A settled tool action as status text.</summary>
    public string ActionText(CodeAction a)
    {
        var file = (a.Path ?? "").Split('/').LastOrDefault() ?? "";
        // Unrecognised action types fall through to the generic failure text.
        return a.Type switch
        {
            "connect" => T(a.Ok == true ? "act_connect_ok" : "act_connect_fail", a.Username + "@" + a.Host),
            "list" => T("act_list", a.Path ?? ""),
            "read" => T("act_read", file),
            "edit" or "write" => T(a.New ? "act_write_new" : "act_write", file),
            "command" => T("act_cmd"),
            "declined" => T("act_declined"),
            "search" => T("act_search", a.Text ?? ""),
            "preview" => T("act_preview"),
            _ => T("act_fail"),
        };
    }

    /// <summary>The compact notice under an unfinished turn, or null once it is complete.</summary>
    public string? StopText(string? stopped) => stopped switch
    {
        "limit" => T("stop_limit"),
        "max_steps" => T("stop_steps"),
        "error" => T("stop_error"),
        "interrupted" => T("stop_interrupted"),
        _ => null,
    };

    /// <summary>A turn's cost as received — never converted, estimated or guessed.</summary>
    public static string Cost(double cost) => "⚡ " + cost.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>What the Ask-AI button sends: page-locale wording, the exact path, an optional
    /// span with its absolute line numbers, and the unsaved-changes caveat.</summary>
    public string EditorQuestion(string kind, string path, string selection, int fromLine, int toLine, bool dirty)
    {
        // The line span appears only when there is a selection, so a whole-file question names
        // just the path.
        var at = path + (string.IsNullOrEmpty(selection) ? "" : " (" + T("ed_lines", $"{fromLine}-{toLine}") + ")");
        var q = T("ed_q_" + kind, at);
        // A selection over 6000 characters is left out of the message, but the line span added
        // above still points at it.
        if (!string.IsNullOrEmpty(selection) && selection.Length <= 6000)
            q += "\n```\n" + selection + "\n```";
        if (dirty) q += "\n" + T("ed_q_unsaved");
        return q;
    }

    /// <summary>
    /// The thresholds are binary: 1023 gives "1023 B", 1536 gives "1.5 KB", and 1048576 gives "1.0
    /// MB". Invariant culture keeps the decimal point a dot.
    /// </summary>
    public static string Size(long b) =>
        b < 1024 ? b + " B"
        : b < 1048576 ? (b / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB"
        : (b / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";

    /// <summary>A conversation timestamp in the viewer's culture, timestamps without an
    /// offset taken as UTC and converted to local time.</summary>
    public string When(string? at)
    {
        if (string.IsNullOrEmpty(at)) return "";
        // Any string with neither 'Z' nor '+' gets "Z" appended, so a bare value such as
        // "…T14:05:00" is read as UTC before being shifted to local time. Text that still fails to
        // parse yields an empty string rather than throwing.
        if (!DateTimeOffset.TryParse(at.Contains('Z') || at.Contains('+') ? at : at + "Z",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            return "";
        var culture = _lang.Culture;
        var local = parsed.ToLocalTime();
        // In a custom format, '/' and ':' become the culture's own date and time separators, so
        // only the day-month and hour-minute order is fixed. A culture whose date separator is '.'
        // shows "dd.MM".
        return local.ToString("dd/MM", culture) + " · " + local.ToString("HH:mm", culture);
    }

    /// <summary>The browser's start location: the saved one, else the server over https, or
    /// blank for an address literal.</summary>
    public static string BrowserStart(string? saved, CodeStatus st)
    {
        if (!string.IsNullOrWhiteSpace(saved)) return saved!;
        var host = st?.Host ?? "";
        // Only a dotted four-number address returns blank. Any other host gets an https start
        // page.
        return host.Length == 0 || System.Text.RegularExpressions.Regex.IsMatch(host, @"^\d+\.\d+\.\d+\.\d+$")
            ? "" : "https://" + host;
    }

    public static string Url(string typed)
    {
        var t = typed.Trim();
        return t.Length == 0 || System.Text.RegularExpressions.Regex.IsMatch(t, @"^https?://", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            ? t : "https://" + t;
    }

    public static readonly bool EntryReleased = true;
}

// --- minimal markdown -------------------------------------------------------------------

/// <summary>One inline run of chat markdown.</summary>
public sealed record CodeSpan(string Text, bool Code = false, bool Bold = false, string? Link = null);
