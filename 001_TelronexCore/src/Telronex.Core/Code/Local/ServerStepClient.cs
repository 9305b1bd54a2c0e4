using System.Text.Json;
using System.Text.Json.Nodes;
using Telronex.Core.Api;
using Telronex.Core.Code;

namespace Telronex.Core.Code.Local;

/// <summary>One of the account's local code conversations, with the filesystem it last ran on.</summary>
public sealed record CodeLocalConversation(string Id, string? Title, string? UpdatedAt, CodeTargetDto? Target);

/// <summary>
/// The TELRONEX API decides each step of the local agent: <c>POST api/code/local/step</c> takes the turn's
/// message or the results of the tools run here and answers what to say and which tools to run next. It also
/// lists the local conversations (to adopt their folders on this device) and moves a conversation onto this
/// device's folder.
/// </summary>
public sealed class ServerStepClient : IStepClient
{
    private readonly TelronexApi _api;
    private readonly string _lang;

    public ServerStepClient(TelronexApi api, string lang)
    {
        _api = api;
        _lang = lang;
    }

    public async Task<StepReply> StepAsync(StepRequest r, CancellationToken ct)
    {
        var results = new JsonArray();
        foreach (var x in r.Results)
        {
            // Each result carries the id and tool of the call it answers.
            var o = new JsonObject { ["id"] = x.Id, ["tool"] = x.Tool, ["ok"] = x.Ok, ["output"] = x.Output };
            if (x.Action is { } a)
                o["action"] = new JsonObject
                {
                    ["type"] = a.Type, ["path"] = a.Path, ["diff"] = a.Diff,
                    ["added"] = a.Added, ["removed"] = a.Removed, ["undo_id"] = a.UndoId,
                };
            results.Add(o);
        }
        var body = new JsonObject
        {
            ["conversation_id"] = r.ConversationId,
            ["device_id"] = r.DeviceId,
            ["folder"] = r.Folder,
            ["message"] = r.Message,
            ["results"] = results,
            ["os"] = r.Os,
            ["lang"] = _lang,
        };
        var e = await _api.PostJsonAsync("api/code/local/step", body, CoreJson.Default.JsonElement, ct).ConfigureAwait(false);
        var calls = new List<ToolCall>();
        // A reply without a "calls" array means no tools run this step.
        if (e.TryGetProperty("calls", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var c in list.EnumerateArray())
                calls.Add(new ToolCall(
                    Str(c, "id") ?? "",
                    Str(c, "tool") ?? "",
                    c.TryGetProperty("args", out var args) ? args.Clone() : JsonDocument.Parse("{}").RootElement.Clone(),
                    c.TryGetProperty("needs_approval", out var ask) && ask.ValueKind == JsonValueKind.True,
                    Str(c, "approval_reason")));
        return new StepReply(
            Str(e, "conversation_id") ?? r.ConversationId,
            Str(e, "text") ?? "",
            calls,
            e.TryGetProperty("done", out var done) && done.ValueKind == JsonValueKind.True,
            e.TryGetProperty("step_budget", out var b) && b.TryGetInt32(out var n) ? n : 0,
            Str(e, "end"));
    }

    /// <summary>The account's local conversations, latest first.</summary>
    public async Task<IReadOnlyList<CodeLocalConversation>> ConversationsAsync(CancellationToken ct = default)
    {
        var e = await _api.GetAsync("api/code/local/conversations", CoreJson.Default.JsonElement, ct).ConfigureAwait(false);
        var all = new List<CodeLocalConversation>();
        if (!e.TryGetProperty("conversations", out var list) || list.ValueKind != JsonValueKind.Array) return all;
        foreach (var c in list.EnumerateArray())
        {
            CodeTargetDto? target = null;
            if (c.TryGetProperty("target", out var t) && t.ValueKind == JsonValueKind.Object)
                target = new CodeTargetDto(Str(t, "kind") ?? "", Str(t, "device_id"), Str(t, "folder"), Str(t, "label"));
            all.Add(new CodeLocalConversation(
                c.TryGetProperty("id", out var id) ? id.ValueKind == JsonValueKind.Number ? id.GetRawText() : id.GetString() ?? "" : "",
                Str(c, "title"), Str(c, "updated_at"), target));
        }
        // Dates are compared as plain text, so newest-first holds only for a format that sorts
        // lexically, such as ISO 8601; missing dates go last.
        return all.OrderByDescending(c => c.UpdatedAt ?? "", StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The folders of this device's local conversations, each with its conversations' ids (latest first, comma
    /// separated) — what <see cref="CodeLocal.Adopt"/> takes.
    /// </summary>
    public static IEnumerable<(string Folder, string Ids)> ProjectsOf(IReadOnlyList<CodeLocalConversation> conversations, string device) =>
        conversations
            .Where(c => c.Target is { Kind: "local", Folder.Length: > 0 } t && t.DeviceId == device && c.Id.Length > 0)
            .GroupBy(c => c.Target!.Folder!)
            .Select(g => (g.Key, string.Join(",", g.Select(c => c.Id))));

    /// <summary>The conversation now runs on this device's <paramref name="folder"/>.</summary>
    public async Task TargetAsync(string? conversationId, string device, string folder, string label, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(conversationId)) return; // a new conversation takes its folder from its first step
        await _api.PostJsonAsync("api/code/local/conversations/" + Uri.EscapeDataString(conversationId) + "/target",
            new JsonObject { ["kind"] = "local", ["device_id"] = device, ["folder"] = folder, ["label"] = label },
            CoreJson.Default.JsonElement, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Anything that is not a JSON string, JSON null included, reads as null.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
