/*
 * Exposes the server's assistant, billing and CRM dashboard routes as typed async calls. Each call
 * builds a path, escaping ids and names, and hands it with a JSON body and a generated serializer
 * type to the shared TelronexApi held in _api. Most calls return the deserialized object or one
 * field of it, and list results fall back to an empty list when the server sends none. Chat goes
 * through AskLiveAsync: it streams frames into a reply when a callback is given, and asks again
 * over the plain AskAsync route when no stream is had.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Chat;

/// <summary>
/// The assistant on the server — chat, history, projects, billing.
/// </summary>
public sealed class ChatService
{
    /// <summary>
    /// The only state; every call goes through this client, so nothing is kept between calls.
    /// </summary>
    private readonly TelronexApi _api;

    public ChatService(TelronexApi api) => this._api = api;

    /// <summary>The language the API knows — every Portuguese variant goes as "pt".</summary>
    public static string ApiLang(Lang lang) => lang.Portuguese ? "pt" : lang.Code;

    /// <summary>
    /// Only the page is escaped; the language goes in exactly as Strings.Code returns it, not
    /// through ApiLang.
    /// </summary>
    public Task<Greeting> GreetingAsync(Lang lang, string page = "/dashboard", CancellationToken ct = default)
        => this._api.GetAsync("assistant/greeting?lang=" + Strings.Code(lang) + "&page=" + Uri.EscapeDataString(page), CoreJson.Default.Greeting, ct);

    /// <summary>
    /// The limit goes into the query as given; the caller gets the list inside the returned
    /// wrapper.
    /// </summary>
    public async Task<IReadOnlyList<ConversationSummary>> ConversationsAsync(int limit = 60, CancellationToken ct = default)
        => (await this._api.GetAsync($"assistant/conversations?limit={limit}", CoreJson.Default.ConversationList, ct).ConfigureAwait(false)).Conversations;

    public Task<Conversation> ConversationAsync(string id, CancellationToken ct = default)
        => this._api.GetAsync("assistant/conversations/" + Uri.EscapeDataString(id), CoreJson.Default.Conversation, ct);

    public Task<Usage> UsageAsync(CancellationToken ct = default)
        => this._api.GetAsync("billing/usage", CoreJson.Default.Usage, ct);

    public Task<Dashboard> DashboardAsync(CancellationToken ct = default)
        => this._api.GetAsync("api/crm/dashboard", CoreJson.Default.Dashboard, ct);

    /// <summary>
    /// A missing Projects list becomes an empty one, so callers can loop without a null check.
    /// </summary>
    public async Task<List<ChatProject>> ProjectsAsync(CancellationToken ct = default)
        => (await this._api.GetAsync("assistant/projects", ConvListJson.Default.ChatProjects, ct).ConfigureAwait(false)).Projects ?? new List<ChatProject>();

    public Task CreateProjectAsync(string name, CancellationToken ct = default)
        => this._api.PostJsonAsync("assistant/projects", new JsonObject { ["name"] = name }, CoreJson.Default.JsonElement, ct);

    /// <summary>
    /// The project to rename is named by its old name in the body, not in the path.
    /// </summary>
    public Task RenameProjectAsync(string old, string name, CancellationToken ct = default)
        => this._api.PatchJsonAsync("assistant/projects", new JsonObject { ["old"] = old, ["name"] = name }, CoreJson.Default.JsonElement, ct);

    /// <summary>
    /// Projects are addressed by name in the query string, escaped, since the route takes no id.
    /// </summary>
    public Task DeleteProjectAsync(string name, CancellationToken ct = default)
        => this._api.DeleteAsync("assistant/projects?name=" + Uri.EscapeDataString(name), ct);

    public Task ArchiveAsync(string id, bool archived = true, CancellationToken ct = default)
        => this._api.PostJsonAsync("assistant/conversations/" + Uri.EscapeDataString(id) + "/archive",
            new JsonObject { ["archived"] = archived }, CoreJson.Default.JsonElement, ct);

    public Task DeleteConversationAsync(string id, CancellationToken ct = default)
        => this._api.DeleteAsync("assistant/conversations/" + Uri.EscapeDataString(id), ct);

    /// <summary>
    /// An empty object is posted; only the Url of the share response is returned.
    /// </summary>
    public async Task<string> ShareAsync(string id, CancellationToken ct = default)
        => (await this._api.PostJsonAsync("assistant/conversations/" + Uri.EscapeDataString(id) + "/share",
            new JsonObject(), ConvListJson.Default.ConvShare, ct).ConfigureAwait(false)).Url;

    public Task UnshareAsync(string id, CancellationToken ct = default)
        => this._api.DeleteAsync("assistant/conversations/" + Uri.EscapeDataString(id) + "/share", ct);

    /// <summary>
    /// As with projects, a missing Files list comes back empty.
    /// </summary>
    public async Task<List<ConvFile>> FilesAsync(string id, CancellationToken ct = default)
        => (await this._api.GetAsync("assistant/conversations/" + Uri.EscapeDataString(id) + "/files", ConvListJson.Default.ConvFiles, ct).ConfigureAwait(false)).Files ?? new List<ConvFile>();

    public Task PatchConversationAsync(string id, JsonObject body, CancellationToken ct = default)
        => this._api.PatchJsonAsync("assistant/conversations/" + Uri.EscapeDataString(id), body, CoreJson.Default.JsonElement, ct);

    /// <summary>
    /// Every charge is tagged with channel "app", and the usage after the charge is returned.
    /// </summary>
    public async Task<Usage> ChargeAsync(string reason, CancellationToken ct = default)
        => (await this._api.PostJsonAsync("assistant/charge", new JsonObject { ["reason"] = reason, ["channel"] = "app" }, CoreJson.Default.ChargeOut, ct).ConfigureAwait(false)).Usage;

    public async Task<Usage> FeedbackAsync(string rating, string text, string conversationId, CancellationToken ct = default)
    {
        // Text over 4000 characters is clipped, so 5000 characters send the first 4000; a null
        // conversation id goes as an empty string.
        var body = new JsonObject
        {
            ["rating"] = rating,
            ["text"] = text.Length > 4000 ? text[..4000] : text,
            ["conversation_id"] = conversationId ?? "",
            ["channel"] = "app",
        };
        // Feedback answers in the same shape as a charge, so the caller gets the usage after it.
        return (await this._api.PostJsonAsync("assistant/feedback", body, CoreJson.Default.ChargeOut, ct).ConfigureAwait(false)).Usage;
    }

    /// <summary>The reply, read out.</summary>
    public Task<byte[]> SpeakAsync(string text, Lang lang, bool whisper = false, CancellationToken ct = default)
        => this._api.PostForBytesAsync("assistant/tts",
            new TtsIn(text.Length > 2500 ? text[..2500] : text, ApiLang(lang), whisper), CoreJson.Default.TtsIn, ct);

    /// <summary>A picture taken in the app, kept where the rest of the CRM's uploads live.</summary>
    public async Task<string?> KeepImageAsync(string dataUrl, CancellationToken ct = default)
    {
        // An ApiException yields null, so the caller can still keep the line with its plain image
        // mark; other exceptions propagate.
        try
        {
            var r = await this._api.PostJsonAsync("api/ui/chat-image", new JsonObject { ["data_url"] = dataUrl }, CoreJson.Default.JsonElement, ct).ConfigureAwait(false);
            // A URL comes back only when the response is an object with a string "url"; anything
            // else gives null.
            return r.ValueKind == JsonValueKind.Object && r.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null;
        }
        catch (ApiException)
        {
            return null;
        }
    }

    public async Task<bool> RetitleAsync(CancellationToken ct = default)
    {
        var r = await this._api.PostJsonAsync("assistant/conversations/retitle", new JsonObject(), CoreJson.Default.JsonElement, ct).ConfigureAwait(false);
        // "done" counts unless it is false or the number 0, so true, 1, a string or JSON null all
        // give true; a missing "done" gives false.
        return r.ValueKind == JsonValueKind.Object && r.TryGetProperty("done", out var dn) && dn.ValueKind is not JsonValueKind.False &&
               (dn.ValueKind != JsonValueKind.Number || dn.GetInt32() != 0);
    }

    /// <summary>
    /// The plain, unstreamed route, also used as the fallback when streaming fails.
    /// </summary>
    internal Task<ChatReply> AskAsync(ChatRequest request, CancellationToken ct)
        => this._api.PostNoLimitAsync("assistant/chat", request, CoreJson.Default.ChatRequest, CoreJson.Default.ChatReply, ct);

    /// <summary>
    /// The reply as it is spoken, one frame at a time — the same chat, streamed. If the stream can't be had, the
    /// whole thing is asked again over the plain route.
    /// </summary>
    internal async Task<ChatReply> AskLiveAsync(ChatRequest request, Action<string>? live, CancellationToken ct)
    {
        // With no callback there is nothing to show while the reply forms, so the plain route is
        // used.
        if (live is null)
            return await this.AskAsync(request, ct).ConfigureAwait(false);

        // Filled in by Frame as events arrive: words gathers the delta text, final the finished
        // reply, error the reported status.
        var words = new StringBuilder();
        ChatReply? final = null;
        int? error = null;

        void Frame(string ev, string data)
        {
            JsonElement j;
            // Cloned so the element outlives the disposed document; a frame that is not valid JSON
            // is dropped.
            try { using var doc = JsonDocument.Parse(data); j = doc.RootElement.Clone(); }
            catch (JsonException) { return; }

            switch (ev)
            {
                case "delta":
                    if (j.ValueKind == JsonValueKind.Object && j.TryGetProperty("t", out var t) && t.ValueKind == JsonValueKind.String)
                        words.Append(t.GetString());
                    // The callback gets the whole text so far after ChatText.Live, not just the
                    // new piece, and only when that is non-empty.
                    if (ChatText.Live(words.ToString()) is { Length: > 0 } shown) live(shown);
                    break;
                case "reset":
                    // Drops what was gathered, so later deltas build the text from the start.
                    words.Clear();
                    break;
                case "final":
                    final = JsonSerializer.Deserialize(j, CoreJson.Default.ChatReply);
                    break;
                case "error":
                    // The status comes from "status" when it is an integer; otherwise error is 0.
                    error = j.ValueKind == JsonValueKind.Object && j.TryGetProperty("status", out var s) && s.TryGetInt32(out var st) ? st : 0;
                    break;
            }
        }

        bool streamed;
        // Frame runs once per event; the result says whether a stream was had at all.
        try { streamed = await this._api.PostEventsAsync("assistant/chat/stream", request, CoreJson.Default.ChatRequest, Frame, ct).ConfigureAwait(false); }
        catch (ApiException e) when (e.Status is not null && !e.SignedOut) { streamed = false; }   // the server answered, but no stream
        // Frames gathered before this point are dropped and the whole request is sent again.
        if (!streamed)
            return await this.AskAsync(request, ct).ConfigureAwait(false);
        // A final reply wins even when an error frame also came.
        if (final is not null)
            // what reached the phone is what is kept
            return words.Length > 0 ? final with { Live = ChatText.LiveKept(words.ToString()) } : final;

        // Cancellation surfaces first; otherwise error 503 gives status 503 and "chat 503", 0
        // gives no status and "chat 0", and no error frame gives "chat stream".
        ct.ThrowIfCancellationRequested();
        throw new ApiException(error is > 0 ? (HttpStatusCode)error.Value : null, "chat " + (error?.ToString() ?? "stream"));
    }

    /// <summary>
    /// Returns the id the server filed the conversation under, which can be null.
    /// </summary>
    internal async Task<string?> SaveAsync(SaveRequest request, CancellationToken ct)
        => (await this._api.PostAsync("assistant/conversations", request, CoreJson.Default.SaveRequest, CoreJson.Default.SaveResponse, ct).ConfigureAwait(false)).Id;
}
