using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace Telronex.Core.Api;

// HTTP client for the single app host. Every request carries the app headers
// (see AppHeaders) and, when a token is available, a Bearer token.
//
// Host selection: the app talks to the production host; TELRONEX_API_LOCAL is
// an opt-in override for trying the app against a local server, and it is
// only honoured for a loopback http address. `IsLocalTest` reports when the
// override is active.
public sealed class TelronexApi
{
    private readonly HttpClient _http;
    /// <summary>
    /// Called on every send, so a token that changes or is cleared applies to the next request
    /// without rebuilding the client.
    /// </summary>
    private readonly Func<string?> _token;

    // Default deadline for an ordinary request — SendCheckedAsync applies
    // it and nothing else does. Settable so the host can change it.
    public static TimeSpan Limit { get; set; } = TimeSpan.FromSeconds(60);

    // Marks a request that must not be bounded by Limit (see PostNoLimitAsync).
    private static readonly HttpRequestOptionsKey<bool> NoLimit = new("ory.nolimit");

    public TelronexApi(Func<string?> token, string platform, string version,
        HttpMessageHandler? handler = null)
    {
        _token = token;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // BaseUri is fixed once, at type initialization, so later changes to TELRONEX_API_LOCAL
        // have no effect. It always ends in "/", so a relative path such as "auth/me" resolves
        // under the host root.
        _http.BaseAddress = BaseUri;

        // No client-wide timeout: ordinary calls are bounded by Limit in
        // SendCheckedAsync, and calls marked with NoLimit are not bounded at all.
        _http.Timeout = Timeout.InfiniteTimeSpan;

        // Set once on the shared default headers. Only the Bearer token varies per request.
        AppHeaders(_http, platform, version);
    }

    // True when TELRONEX_API_LOCAL pointed the client at a loopback server.
    public static bool IsLocalTest => BaseUri.IsLoopback;

    // Reads the local override. Returns null unless TELRONEX_API_LOCAL holds an
    // absolute http URL on a loopback host with no path, so a stray value
    // always falls back to the production host.
    private static Uri? LocalTest()
    {
        var raw = Environment.GetEnvironmentVariable("TELRONEX_API_LOCAL");
        return !string.IsNullOrEmpty(raw)
               && Uri.TryCreate(raw, UriKind.Absolute, out var u)
               && u.Scheme == Uri.UriSchemeHttp
               && u.IsLoopback           // http and loopback, or it is ignored
               && u.AbsolutePath == "/"
            ? u
            : null;
    }

    // The local override if present, otherwise the production host.
    public static readonly Uri BaseUri = LocalTest() ?? new Uri("https://app.example/");

    // The web host of the app's own links (widget script, store installs, files): the local server when set.
    public static readonly Uri Web = IsLocalTest ? BaseUri : new Uri("https://app.telronex.com/");

    /// <summary>
    /// Bounded only by ct. The NoLimit flag makes SendCheckedAsync skip Limit, so if the caller
    /// never cancels, this can wait indefinitely.
    /// </summary>
    public async Task<T> PostNoLimitAsync<TBody, T>(string path, TBody body,
        JsonTypeInfo<TBody> bodyType, JsonTypeInfo<T> type, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body, bodyType),
        };
        req.Options.Set(NoLimit, true);
        return await SendAsync(req, type, ct).ConfigureAwait(false);
    }

    // One Server-Sent-Events stream; `onEvent` receives each frame's event
    // name and data as it arrives.
    public async Task<bool> PostEventsAsync<TBody>(string path, TBody body,
        JsonTypeInfo<TBody> bodyType, Action<string, string> onEvent,
        CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body, bodyType),
        };
        // Headers only, so the body is read as a stream while it arrives
        // instead of being buffered until the response ends.
        using var resp = await SendCheckedAsync(req, ct,
            HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        // Limit guarded only the wait for headers. Its source is disposed when SendCheckedAsync
        // returns, so reading the stream is bounded by ct alone.
        using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);

        await ReadEventsAsync(stream, onEvent, ct).ConfigureAwait(false);
        // Reached only when the server closes the stream; every failure before that throws
        // instead.
        return true;
    }

    // Reads a stream frame by frame: each frame is handed to `onEvent` as soon
    // as its terminating blank line arrives. Takes a stream so the framing can
    // be exercised without a server.
    public static async Task ReadEventsAsync(Stream stream,
        Action<string, string> onEvent, CancellationToken ct = default)
    {
        // Disposing the reader also closes the stream passed in.
        using var reader = new StreamReader(stream, Encoding.UTF8);

        // State of the frame being built. Data parts are trimmed and joined with no separator:
        // "data: {"a":" then "data: 1}" gives "{"a":1}".
        string ev = "message", data = "";
        // A frame still open when the stream ends, with no blank line after it, is never handed to
        // onEvent.
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            if (line.Length == 0)
            {
                // The frame's end. A blank line with no data in hand is not a frame.
                if (data.Length > 0)
                {
                    onEvent(ev, data);
                }
                // Reset even when nothing was delivered, so the event name of a data-less frame
                // does not leak into the next one.
                ev = "message";
                data = "";
                continue;
            }

            // SSE comment — a heartbeat some servers send to keep the
            // connection open.
            if (line.StartsWith(':'))
            {
                continue;
            }

            // Prefixes are matched case-sensitively. Any other field, such as id: or retry:, is
            // ignored.
            if (line.StartsWith("event:", StringComparison.Ordinal))
            {
                ev = line[6..].Trim();
            }
            else if (line.StartsWith("data:", StringComparison.Ordinal))
            {
                // Data lines of one frame are appended to each other.
                data += line[5..].Trim();
            }
        }
    }

    /// <summary>
    /// The app's identification headers, applied to every client built over it.
    /// Public so that callers building their own HttpClient can add the same headers.
    /// </summary>
    public static void AppHeaders(HttpClient http, string platform, string version)
    {
        // ProductInfoHeaderValue throws FormatException when version is not a valid header token,
        // for example one containing a space. Calling this twice on one client adds every value a
        // second time.
        http.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("TelronexNative", version));
        http.DefaultRequestHeaders.Add("X-Telronex-App", platform);
        http.DefaultRequestHeaders.Add("X-Telronex-App-Version", version);
    }

    // ---- session ----------------------------------------------------------
    public Task<Me> GetMeAsync(CancellationToken ct = default)
        => GetAsync<Me>("auth/me", CoreJson.Default.Me, ct);

    // ---- per-account UI language ------------------------------------------
    // The language stored on the account. Reading is best-effort: a failed
    // read returns null.
    public async Task<string?> AccountLangAsync(CancellationToken ct = default)
    {
        // The deadline timeout from SendCheckedAsync is a TaskCanceledException, so it also yields
        // null. A JsonException from an unreadable body is not caught and still throws.
        try
        {
            return (await GetAsync("api/ui/lang", CoreJson.Default.AccountLang, ct).ConfigureAwait(false)).Lang;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// A null code is sent as "lang": null rather than leaving the key out. The reply must be JSON,
    /// or reading it throws.
    /// </summary>
    public async Task SetAccountLangAsync(string? code, CancellationToken ct = default)
        => await PutJsonAsync("api/ui/lang", new System.Text.Json.Nodes.JsonObject { ["lang"] = code }, CoreJson.Default.JsonElement, ct).ConfigureAwait(false);

    // ---- generic verbs ----------------------------------------------------
    public async Task<T> GetAsync<T>(string path, JsonTypeInfo<T> type,
        CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, path);
        return await SendAsync(req, type, ct).ConfigureAwait(false);
    }

    public async Task<T> PostAsync<TBody, T>(string path, TBody body,
        JsonTypeInfo<TBody> bodyType, JsonTypeInfo<T> type, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body, bodyType),
        };
        return await SendAsync(req, type, ct).ConfigureAwait(false);
    }

    public async Task<T> PutAsync<TBody, T>(string path, TBody body,
        JsonTypeInfo<TBody> bodyType, JsonTypeInfo<T> type, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Put, path)
        {
            Content = JsonContent.Create(body, bodyType),
        };
        return await SendAsync(req, type, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes a JsonObject so callers can shape a body at call time without a JsonTypeInfo. It is
    /// sent as UTF-8 text.
    /// </summary>
    public async Task<T> PutJsonAsync<T>(string path, JsonObject body,
        JsonTypeInfo<T> type, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Put, path)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        return await SendAsync(req, type, ct).ConfigureAwait(false);
    }



    public async Task<T> PostJsonAsync<T>(string path, JsonObject body,
        JsonTypeInfo<T> type, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        return await SendAsync(req, type, ct).ConfigureAwait(false);
    }

    public async Task<T> PatchJsonAsync<T>(string path, JsonObject body,
        JsonTypeInfo<T> type, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Patch, path)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        return await SendAsync(req, type, ct).ConfigureAwait(false);
    }

    public async Task DeleteJsonAsync(string path, JsonObject body,
        CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Delete, path)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        // Only the status matters here: the response is disposed at once, and a failing status
        // throws ApiException.
        using var response = await SendCheckedAsync(req, ct,
            HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
    }

    public async Task<T> PostFileAsync<T>(string path, byte[] file, string fileName,
        string contentType, JsonTypeInfo<T> type, CancellationToken ct = default)
    {
        // Not disposed here: it becomes req.Content and is disposed with req. The part is always
        // named "file".
        var form = new MultipartFormDataContent();
        var content = new ByteArrayContent(file);
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        form.Add(content, "file", fileName);
        using var req = new HttpRequestMessage(HttpMethod.Post, path) { Content = form };
        return await SendAsync(req, type, ct).ConfigureAwait(false);
    }

    public async Task DeleteAsync(string path, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Delete, path);
        using var response = await SendCheckedAsync(req, ct,
            HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
    }

    // Raw bytes back (downloads) instead of a JSON-typed body.
    public async Task<byte[]> GetBytesAsync(string path, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, path);
        using var resp = await SendCheckedAsync(req, ct,
            HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
        return await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    // ---- internals --------------------------------------------------------
    private static string? DetailOf(string body)
    {
        // Only a JSON object with a string "detail" yields text. {"detail":"Not found"} gives "Not
        // found"; {"detail":["x"]}, an HTML page or an empty body gives null.
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("detail", out var d) &&
                d.ValueKind == JsonValueKind.String)
            {
                return d.GetString();
            }
        }
        catch (JsonException)
        {
            /* fall through */
        }
        return null;
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage req, JsonTypeInfo<T> type,
        CancellationToken ct)
    {
        var resp = await SendCheckedAsync(req, ct,
            HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
        try
        {
            // A literal null body for a reference type becomes ApiException "empty response", even
            // though the status was a success.
            var value = await resp.Content.ReadFromJsonAsync(type, ct).ConfigureAwait(false);
            return value
                ?? throw new ApiException(resp.StatusCode, "empty response");
        }
        finally
        {
            // Disposed even when deserialization throws.
            resp.Dispose();
        }
    }

    public async Task<byte[]> PostForBytesAsync<TBody>(string path, TBody body,
        JsonTypeInfo<TBody> bodyType, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body, bodyType),
        };
        // The default completion buffers the whole body, so Limit covers the download too.
        using var resp = await SendCheckedAsync(req, ct).ConfigureAwait(false);
        return await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendCheckedAsync(HttpRequestMessage req,
        CancellationToken ct,
        HttpCompletionOption read = HttpCompletionOption.ResponseContentRead)
    {
        // Attached per request, never written onto the shared DefaultRequestHeaders.
        var token = _token();
        // A null or empty token sends the request without an Authorization header.
        if (!string.IsNullOrEmpty(token))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        // The deadline rides in a second token linked to the caller's, so a
        // timeout can be told apart from a cancellation the caller asked for.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Limit applies unless the flag is present and true. It is read at send time, so a change
        // to Limit affects later requests only.
        if (!(req.Options.TryGetValue(NoLimit, out var noLimit) && noLimit))
        {
            limit.CancelAfter(Limit);
        }

        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, read, limit.Token).ConfigureAwait(false);
        }
        catch (HttpRequestException hex)
        {
            // Connection-level failures carry no status, hence null.
            throw new ApiException(null, hex.Message);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // The caller did not cancel, so the deadline ran out: report it as
            // a timeout with the limit in the message.
            throw new TaskCanceledException(
                $"The request took longer than {Limit.TotalSeconds} s.",
                new TimeoutException(), ex.CancellationToken);
        }

        // On success the response is handed back undisposed; the caller owns it.
        if (resp.IsSuccessStatusCode)
        {
            return resp;
        }
        using (resp)
        {
            // Read under ct only. After a headers-only send, this body read is not bounded by
            // Limit.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var detail = DetailOf(body);
            // detail may be null (non-JSON/HTML body).
            throw new ApiException(resp.StatusCode,
                $"{req.Method} {req.RequestUri} -> {(int)resp.StatusCode}", detail, body);
        }
    }
}
