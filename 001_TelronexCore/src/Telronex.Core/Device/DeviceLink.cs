using System.Text.Json;
using System.Text.Json.Nodes;
using Telronex.Core.Api;

namespace Telronex.Core.Device;

/// <summary>
/// The server's side of linking - pure protocol over HTTPS, with no platform dependency, so it lives in the portable core. Unpairing a device server-side returns it to the sign-in screen on its next request, which `SignedOut` reports. Transport goes through `TelronexApi` rather than a second HttpClient, so it shares the base URL and authentication the app uses for everything else.
/// </summary>
public sealed class DeviceLink(TelronexApi api)
{
    /// <summary>True once the server stops accepting this device's token - it was unpaired from somewhere else.</summary>
    public bool SignedOut { get; set; }

    /// <summary>A device id is interpolated into a URL path (the unpairing endpoint takes it that way), so it must be confined first or a hostile id becomes a different path.</summary>
    public static bool SafeId(string s) => s.Length is > 0 and <= 128 && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>Run a call, reporting the two ways a link learns something other than its answer: being revoked, and being unreachable. Faults are swallowed rather than surfaced; an unreachable server comes back as null.</summary>
    async Task<JsonElement?> Call(Func<Task<JsonElement>> send)
    {
        // An ApiException is caught first, so a sign-out it carries is recorded before the null
        // comes back. A TaskCanceledException becomes null too, whether it came from a timeout or
        // from the caller's ct.
        try { return await send().ConfigureAwait(false); }
        catch (ApiException ex) { if (ex.SignedOut) SignedOut = true; return null; }
        catch (Exception e) when (e is JsonException or TaskCanceledException or HttpRequestException or InvalidOperationException) { return null; }
    }

    Task<JsonElement?> Get(string path, CancellationToken ct = default) => Call(() => api.GetAsync<JsonElement>(path, CoreJson.Default.JsonElement, ct));

    Task<JsonElement?> Post(string path, JsonObject body, CancellationToken ct = default) => Call(() => api.PostJsonAsync<JsonElement>(path, body, CoreJson.Default.JsonElement, ct));

    /// <summary>
    /// These read false, "" and 0 when the key is missing or of another kind, so an absent field
    /// and a real false, "" or 0 look the same. Int also gives 0 for a number outside the int
    /// range.
    /// </summary>
    static bool True(JsonElement v, string k) => v.ValueKind == JsonValueKind.Object && v.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.True;
    static string Str(JsonElement v, string k) => v.ValueKind == JsonValueKind.Object && v.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
    static int Int(JsonElement v, string k) => v.ValueKind == JsonValueKind.Object && v.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var i) ? i : 0;

    /// <summary>A device reply's limit signal: absent unless the server actually wrote one, in which case a caller can show a number instead of guessing it has been unreachable.</summary>
    public static DeviceLimit? LimitOf(JsonElement v) => True(v, "device_limit")
        ? new DeviceLimit(Int(v, "limit"), Int(v, "used"), True(v, "free"))
        : null;

    /// <summary>Report this device's presence and capability, and return what the server knows about it - whether the owner cut it off, and that quota signal.</summary>
    public async Task<LinkReply?> PresenceAsync(DeviceInfo me, IReadOnlyList<string> roots, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["device_id"] = me.Id, ["name"] = me.Name, ["browser"] = me.Browser, ["ua"] = me.Ua,
            ["caps"] = new JsonArray("files"),
            ["roots"] = new JsonArray([.. roots.Select(r => (JsonNode?)r)]),
        };
        // Null only when the server could not be reached. A reply without "revoked" counts as not
        // revoked.
        var r = await Post("assistant/ext-presence", body, ct).ConfigureAwait(false); if (r is not { } v) return null;
        return new(True(v, "revoked"), LimitOf(v), null);
    }

    /// <summary>Poll for work waiting on this device.</summary>
    public async Task<LinkReply?> PollAsync(string deviceId, CancellationToken ct = default)
    {
        // Only `files` tasks are asked for.
        var r = await Get("assistant/ext-poll?device_id=" + Uri.EscapeDataString(deviceId) + "&kinds=files", ct).ConfigureAwait(false);
        if (r is not { } v) return null;
        // A revoked or over-limit reply carries no task, and both are checked before any task is
        // read.
        if (True(v, "revoked") || LimitOf(v) is not null) return new(True(v, "revoked"), LimitOf(v), null);
        FilesTask? task = null;
        // The id may be a string or a number. It is kept as a JSON node so it goes back in task_id
        // with the same kind it came in.
        if (v.ValueKind == JsonValueKind.Object && v.TryGetProperty("task", out var t) && t.ValueKind == JsonValueKind.Object && t.TryGetProperty("id", out var idEl) && idEl.ValueKind is JsonValueKind.String or JsonValueKind.Number
            && JsonNode.Parse(idEl.GetRawText()) is { } id)
        {
            // A missing payload or lang falls back to "en".
            var lang = t.TryGetProperty("payload", out var pl) ? Str(pl, "lang") : "";
            task = new FilesTask(id, Str(t, "goal"), lang.Length > 0 ? lang : "en");
            // A task whose id text comes out empty is dropped, as if none were waiting.
            if (task.IdText.Length == 0) task = null;
        }
        return new(false, null, task);
    }

    /// <summary>Take the next decision the server has for this task. Null on an unreachable server or a malformed reply - the same "could not ask" the device session relies on to fall back rather than block.</summary>
    public async Task<FilesStep?> StepAsync(JsonObject body, CancellationToken ct = default)
    {
        var r = await Post("assistant/files-step", body, ct).ConfigureAwait(false);
        if (r is not { } v || v.ValueKind != JsonValueKind.Object) return null;
        var act = Str(v, "action");
        // Args that are missing or not an object become an empty object. The parse gives a node of
        // its own, apart from the reply element.
        var args = v.TryGetProperty("args", out var a) && a.ValueKind == JsonValueKind.Object ? (JsonObject)JsonNode.Parse(a.GetRawText())! : [];
        // An empty or missing action reads as "done", so a reply without one ends the task.
        return new(act.Length > 0 ? act : "done", args, Str(v, "say"), True(v, "needs_approval"));
    }

    /// <summary>Report a step done. The caller records it only on the strength of this, so reported progress is what the task remembers.</summary>
    public async Task StepDoneAsync(FilesTask task, string action, string say, CancellationToken ct = default)
    {
        // Unlike the other calls, this throws on failure, so the caller never records a step the
        // server did not take. DeepClone is needed because a JsonNode can have only one parent.
        if (await Post("assistant/remote-task-step", new JsonObject { ["task_id"] = task.Id.DeepClone(), ["step"] = action, ["say"] = say }, ct).ConfigureAwait(false) is null)
            throw new HttpRequestException("The step could not be reported.");
    }

    /// <summary>Report the finished task. Without this the task stays open on the server and counts as one more thing pending, although the device has nothing left to do.</summary>
    public Task FinishAsync(FilesTask task, string result, CancellationToken ct = default)
        => Post("assistant/remote-task-step", new JsonObject { ["task_id"] = task.Id.DeepClone(), ["done"] = true, ["result"] = result }, ct);

    static ServerDecision? DecisionOf(JsonElement v)
    {
        if (v.ValueKind != JsonValueKind.Object || !v.TryGetProperty("decision", out var d) || d.ValueKind != JsonValueKind.Object) return null;
        // A decision without a usable "n" gets -1, apart from the 0 that AskAsync uses for an
        // unreachable server or a missing n.
        return new(d.TryGetProperty("n", out var n) && n.ValueKind == JsonValueKind.Number && n.TryGetInt64(out var num) ? num : -1, True(d, "ok"), True(d, "all"));
    }

    /// <summary>Ask whether a mutating step is allowed. The device is a participant, not the authority: the server decides, and a device with nothing on this task gets an empty decision back.</summary>
    public async Task<(long N, ServerDecision? Decision)> AskAsync(FilesTask task, string action, JsonObject args, string say, CancellationToken ct = default)
    {
        var r = await Post("assistant/remote-task-approval", new JsonObject { ["task_id"] = task.Id.DeepClone(), ["action"] = action, ["args"] = args.DeepClone(), ["say"] = say }, ct).ConfigureAwait(false);
        if (r is not { } v) return (0, null);
        // A reply without a usable "n" gives 0, the same as an unreachable server.
        var n = v.ValueKind == JsonValueKind.Object && v.TryGetProperty("n", out var nn) && nn.ValueKind == JsonValueKind.Number && nn.TryGetInt64(out var num) ? num : 0;
        return (n, DecisionOf(v));
    }

    /// <summary>Read the task's state on the server: whether everything was approved, and the latest decision. Null when the server cannot be reached.</summary>
    public async Task<TaskState?> StateAsync(FilesTask task, CancellationToken ct = default)
    {
        var r = await Get("assistant/remote-task/" + Uri.EscapeDataString(task.IdText), ct).ConfigureAwait(false);
        if (r is not { } v) return null;
        return new(True(v, "approve_all"), DecisionOf(v));
    }

    /// <summary>Answer an approval prompt. A stale answer is reported back so the screen can say it is no longer current. A timeout is answered too, so the server stops waiting.</summary>
    public async Task<bool> AnswerAsync(FilesTask task, Decision d, long n, CancellationToken ct = default)
    {
        // A timeout sends ok=false with no "all", and is marked by "timeout" rather than "device".
        var body = d == Decision.NoAnswer
            ? new JsonObject { ["ok"] = false, ["n"] = n, ["by"] = "timeout" }
            : new JsonObject { ["ok"] = d is Decision.Approve or Decision.ApproveAll, ["all"] = d == Decision.ApproveAll, ["n"] = n, ["by"] = "device" };
        var r = await Post("api/remote-tasks/" + Uri.EscapeDataString(task.IdText) + "/approval", body, ct).ConfigureAwait(false);
        // True only for a "stale" error. A failed post and an accepted answer both return false.
        return r is { } v && Str(v, "error") == "stale";
    }

    /// <summary>Unlink one row of the limit list: a device, every session an app row stands for, a TV, or Alexa. True once every delete went through; a failed one is a "could not", never half a success reported as whole.</summary>
    public async Task<bool> DisconnectAsync(LimitRow row, CancellationToken ct = default)
    {
        // Ids that fail SafeId are left out without a word, an alexa row uses one fixed path and
        // needs no id, and an unknown kind gives no paths.
        IEnumerable<string> paths = row.Kind switch
        {
            "device" => row.Ids.Where(SafeId).Select(id => "api/devices/" + Uri.EscapeDataString(id)),
            "app" => row.Ids.Where(SafeId).Select(id => "api/devices/apps/" + Uri.EscapeDataString(id)),
            "tv" => row.Ids.Where(SafeId).Select(id => "tv/devices/" + Uri.EscapeDataString(id)),
            "alexa" => ["alexa/links"],
            _ => [],
        };
        // Stays false when there was nothing to delete, so a row with no usable id reports "could
        // not" rather than success.
        var any = false;
        foreach (var path in paths)
        {
            // The loop stops at the first failure. Deletes that already went through stay done.
            try { await api.DeleteAsync(path, ct).ConfigureAwait(false); any = true; }
            catch (ApiException ex) { if (ex.SignedOut) SignedOut = true; return false; }
            catch (Exception e) when (e is TaskCanceledException or HttpRequestException) { return false; }
        }
        return any;
    }

    /// <summary>
    /// Numbers come from the limit signal when it has a positive limit, else from the list. The
    /// date preference falls back to "auto" when auth/me fails or has none.
    /// </summary>
    public async Task<LimitView> LimitViewAsync(DeviceLimit? hit, string myId, Func<string, string> t, CancellationToken ct = default)
    {
        var list = await Get("api/devices?all=1", ct).ConfigureAwait(false);
        var me = await Get("auth/me", ct).ConfigureAwait(false);
        var date = me is { ValueKind: JsonValueKind.Object } m && m.TryGetProperty("formats", out var f) && f.ValueKind == JsonValueKind.Object && f.TryGetProperty("prefs", out var pr)
            ? Str(pr, "date") is { Length: > 0 } p ? p : "auto" : "auto";
        // No list at all degrades to the numbers from the limit signal rather than an empty Disconnect column.
        if (list is not { ValueKind: JsonValueKind.Object } v)
            return new(false, hit?.Limit ?? 0, hit?.Used ?? 0, hit?.Free ?? false, [], date);
        // The first value is true only here, when the list was read.
        return new(true, hit is { Limit: > 0 } ? hit.Limit : Int(v, "limit"), hit is { Limit: > 0 } ? hit.Used : Int(v, "used"), hit?.Free ?? false, Rows(v, myId, t), date);
    }

    /// <summary>Flatten `/api/devices?all=1` into the rows the client disconnects from. Apps arrive already merged, so a row carries every id it stands for. Rows are built per kind from named fields, because a generic JSON-to-row mapper is what turns an absent name into a blank button.</summary>
    public static List<LimitRow> Rows(JsonElement l, string myId, Func<string, string> t)
    {
        // A missing or non-array key gives no rows, and entries that are not objects are skipped.
        IEnumerable<JsonElement> Arr(string k) => l.TryGetProperty(k, out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object) : [];
        var r = new List<LimitRow>();
        foreach (var d in Arr("devices"))
        {
            // This device is never listed, and neither is an entry without an id.
            var id = JId(d, "device_id"); if (id is null || id == myId) continue;
            var name = JStr(d, "name") ?? t("dev.lim_pc");
            var browser = JStr(d, "browser");
            // Append the browser only when it adds something the name does not say already.
            var line = browser is not null && browser != JStr(d, "name") ? " · " + browser : "";
            r.Add(new("device", [id], name + line, JStr(d, "last_seen")));
        }
        foreach (var a in Arr("apps"))
        {
            var kind = JStr(a, "kind");
            var name = kind switch
            {
                "android" => t("dev.lim_android"),
                "ios" => t("dev.lim_ios"),
                "web" => string.Join(" · ", new[] { JStr(a, "browser"), JStr(a, "os") }.OfType<string>()) is { Length: > 0 } w ? w : t("dev.lim_browser"),
                _ => JStr(a, "name") ?? t("dev.lim_app"),
            };
            // A non-empty "ids" array wins, and its entries that are neither strings nor numbers
            // are dropped. Otherwise the single "id" is used. The row can end up with no ids,
            // which DisconnectAsync reports as a failure.
            string[] ids = a.TryGetProperty("ids", out var idsEl) && idsEl.ValueKind == JsonValueKind.Array && idsEl.GetArrayLength() > 0
                ? [.. idsEl.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : x.ValueKind == JsonValueKind.Number ? x.GetRawText() : null).OfType<string>()]
                : JId(a, "id") is { } single ? [single] : [];
            // last_seen when present, else created_at.
            r.Add(new("app", ids, name, JStr(a, "last_seen") ?? JStr(a, "created_at")));
        }
        foreach (var s in Arr("tvs"))
            r.Add(new("tv", JId(s, "id") is { } sid ? [sid] : [], JStr(s, "name") ?? t("dev.lim_tv"), JStr(s, "last_seen")));
        if (l.TryGetProperty("alexa", out var ax) && ax.ValueKind == JsonValueKind.Object)
            r.Add(new("alexa", [], t("dev.lim_alexa"), JStr(ax, "last_used")));
        return r;
    }

    /// <summary>An id field, written by the server as a string or a number; null when absent or of any other kind.</summary>
    internal static string? JId(JsonElement x, string k) => x.TryGetProperty(k, out var a)
        ? a.ValueKind switch
        {
            JsonValueKind.String => a.GetString(),
            JsonValueKind.Number => a.GetRawText(),
            _ => null,
        }
        : null;

    /// <summary>A string field, or null when it is absent or empty.</summary>
    internal static string? JStr(JsonElement x, string k) => Str(x, k) is { Length: > 0 } s ? s : null;
}

public sealed record ApprovalAsk(string TaskId, string Action, string Path, string Dst, string Say, string Lang);
