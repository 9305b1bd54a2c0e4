using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;
using Telronex.Core.Api;

namespace Telronex.Core.Dm;

public sealed record DmPage(
    [property: JsonPropertyName("thread")]   DmThread         Thread,
    [property: JsonPropertyName("messages")] List<DmMessage> Messages);

public sealed record DmResult(
    [property: JsonPropertyName("ok")]     bool       Ok,
    [property: JsonPropertyName("error")]  string?    Error,
    [property: JsonPropertyName("thread")] DmThread? Thread = null);

// Request bodies — one each so the AOT source generator has a concrete type for every field shape.
internal sealed record DmStart(
    [property: JsonPropertyName("handle")] string Handle,
    [property: JsonPropertyName("text")]   string Text);
internal sealed record DmText(
    [property: JsonPropertyName("text")]   string Text);
/// <summary>
/// Serialises as {}: these calls have nothing to send but still post a body.
/// </summary>
internal sealed record DmEmpty();
internal sealed record DmGameAuth([property: JsonPropertyName("ok")] bool Ok);

/// <summary>Private talk. Opening a conversation asks; the other side has to say yes.</summary>
public sealed class DmService(TelronexApi api)
{
    public Task<DmThreads> ThreadsAsync(CancellationToken ct = default) =>
        api.GetAsync("api/dm/threads", CoreJson.Default.DmThreads, ct);

    public Task<DmPage> MessagesAsync(string id, long after = 0, CancellationToken ct = default) =>
        api.GetAsync($"api/dm/threads/{Uri.EscapeDataString(id)}/messages?after={after}", CoreJson.Default.DmPage, ct);

    public Task<DmResult> StartAsync(string handle, string text, CancellationToken ct = default) =>
        api.PostAsync("api/dm/threads", new DmStart(handle.Trim().TrimStart('@').ToLowerInvariant(), text.Trim()),
            CoreJson.Default.DmStart, CoreJson.Default.DmResult, ct);

    public Task<DmResult> SendAsync(string id, string text, CancellationToken ct = default) =>
        api.PostAsync(
            $"api/dm/threads/{Uri.EscapeDataString(id)}/messages", new DmText(text.Trim()),
            CoreJson.Default.DmText, CoreJson.Default.DmResult, ct);

    /// <summary>accept · decline · block · unblock · read · delete</summary>
    public static readonly string[] Actions = ["accept", "decline", "block", "unblock", "read", "delete"];

    public Task<DmResult> ActAsync(string id, string what, CancellationToken ct = default)
    {
        // The action is written into the URL path unescaped, so only names from Actions may reach
        // it.
        if (!Actions.Contains(what)) throw new ArgumentOutOfRangeException(nameof(what), what, null);
        return api.PostAsync(
            $"api/dm/threads/{Uri.EscapeDataString(id)}/{what}", new DmEmpty(),
            CoreJson.Default.DmEmpty, CoreJson.Default.DmResult, ct);
    }

    /// Game-side admit. `ok=false` is a turn-away.
    public Task<DmResult> AuthorizeGameAsync(string room, bool ok, CancellationToken ct = default) =>
        api.PostAsync($"api/games/{Uri.EscapeDataString(room)}/auth", new DmGameAuth(ok),
            CoreJson.Default.DmGameAuth, CoreJson.Default.DmResult, ct);

    // ─── пользовательский текст ────────────────────────────────────────────────────────────

    /// What the conversation is *about* right now, in one line. A request in either direction outranks the
    /// last message — that's the thing that needs an answer. "me:" rather than a mine/theirs sigil: the
    /// sigil was the same thing written differently; the side isn't why this line says anything at all.
    public static string Subtitle(DmThread t, Func<string, string> text)
    {
        // The order sets priority: an incoming request, then a block, then the last message. An
        // outgoing request shows only when there is no message yet.
        if (t.Incoming)    return text("dm.req_in");
        if (t.BlockedByMe) return text("dm.blocked");
        if (t.Last is { } l) return (l.Mine ? text("dm.you") : "") + l.Text;
        return t.Outgoing ? text("dm.req_out") : "";
    }

    /// Text for a server error code, with {h} filled in; the generic text when the code has none.
    public static string ErrorText(string? code, string at, Func<string, string> text) =>
        (code is null ? null : text("dm.e_" + code)?.Replace("{h}", at))
        ?? text("dm.e_gen") ?? "";

    /// A date when it isn't today, a time when it is. Minute resolution is the whole point of showing it.
    public static string When(DateTimeOffset at, DateTimeOffset now)
    {
        // Both sides are turned to local time, so "today" is the local calendar day. The invariant
        // culture gives the same layout everywhere. Having no year, a message from an earlier year
        // shows only day and month.
        var local = at.ToLocalTime();
        return local.Date == now.ToLocalTime().Date
            ? local.ToString("HH:mm", CultureInfo.InvariantCulture)
            : local.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture);
    }
}
