using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Telronex.Core.Nano;

/// <summary>One turn sent to the model: "user" or "assistant", and its text.</summary>
public sealed record NanoTurn(string Role, string Content);

/// <summary>The model's answer with its measurements: time to the first token, tokens, speed and the whole time.</summary>
public sealed record NanoAnswer(string Text, TimeSpan FirstToken, int Tokens, double TokensPerSecond, TimeSpan Total);

/// <summary>
/// The local <c>llama-server</c> process that runs the nano model, and its client: started on a free
/// loopback port, its pid kept in a file so a process left behind by a crash is stopped on the next
/// start, and asked over its OpenAI-style HTTP API with the answer streamed.
/// </summary>
public sealed class NanoServer(string exe, string model, string pidFile) : IDisposable
{
    /// <summary>How long the model may take to load before the start counts as failed.</summary>
    public static readonly TimeSpan StartTimeout = TimeSpan.FromMinutes(2);

    /// <summary>Context size the server is started with: system prompt, the kept turns and the answer.</summary>
    public const int Context = 8192;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly Queue<string> _log = new();
    private Process? _process;
    private Uri? _base;
    private bool _disposed;

    /// <summary>The loopback address the running server answers on, or null before it started.</summary>
    public Uri? Endpoint => _base;

    /// <summary>True while the process is running.</summary>
    public bool Running => _process is { HasExited: false };

    /// <summary>Starts the server when it is not running and waits until the model is loaded.</summary>
    public async Task EnsureAsync(CancellationToken ct = default)
    {
        // The gate serializes starts, so two callers cannot launch two processes.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (Running && _base is not null) return;
            // Cleans up any process a previous crash left behind before starting a new one, since
            // it would hold the model.
            StopOrphan();
            Stop();

            if (!File.Exists(exe)) throw new NanoException(NanoError.Local, exe + " is missing");
            if (!File.Exists(model)) throw new NanoException(NanoError.Local, model + " is missing");

            // The port is read from a listener bound to port 0 and released before llama-server
            // binds it.
            var port = FreePort();
            var info = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
            };
            foreach (var a in new[] { "-m", model, "--host", "127.0.0.1", "--port", port.ToString(System.Globalization.CultureInfo.InvariantCulture), "-c", Context.ToString(System.Globalization.CultureInfo.InvariantCulture) })
                info.ArgumentList.Add(a);

            var p = new Process { StartInfo = info, EnableRaisingEvents = true };
            p.OutputDataReceived += (_, e) => Keep(e.Data);
            p.ErrorDataReceived += (_, e) => Keep(e.Data);
            p.Start();
            p.StandardInput.Close();
            // Both pipes are drained continuously; an unread redirected pipe can fill and stall
            // the child.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            _process = p;
            _base = new Uri($"http://127.0.0.1:{port}/");
            try { File.WriteAllText(pidFile, p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* the pid file only helps after a crash */ }

            await WaitReadyAsync(p, ct).ConfigureAwait(false);
        }
        catch
        {
            // Any failure, including a timeout or cancel while loading, kills the half-started
            // process before rethrowing.
            Stop();
            throw;
        }
        finally { _gate.Release(); }
    }

    private async Task WaitReadyAsync(Process p, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        // Polls every 250 ms, each probe capped at 2 s, for up to StartTimeout in all.
        while (sw.Elapsed < StartTimeout)
        {
            ct.ThrowIfCancellationRequested();
            if (p.HasExited)
                throw new NanoException(NanoError.Local, $"llama-server exited ({p.ExitCode}): {LastLog()}");
            try
            {
                using var probe = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, probe.Token);
                using var r = await _http.GetAsync(new Uri(_base!, "health"), linked.Token).ConfigureAwait(false);
                if (r.StatusCode == HttpStatusCode.OK) return;       // 503 while the model loads
            }
            catch (HttpRequestException) { /* not listening yet */ }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { /* probe timed out */ }
            await Task.Delay(250, ct).ConfigureAwait(false);
        }
        throw new NanoException(NanoError.Local, "llama-server did not load the model in time: " + LastLog());
    }

    /// <summary>
    /// Asks the model for the answer to <paramref name="turns"/>, at most <paramref name="maxTokens"/> long.
    /// <paramref name="partial"/> is told the whole text so far each time it grows.
    /// </summary>
    public async Task<NanoAnswer> ChatAsync(IReadOnlyList<NanoTurn> turns, Action<string>? partial, int maxTokens, CancellationToken ct = default)
    {
        // Starts the server lazily, so the first chat also waits for the model to load.
        if (!Running || _base is null) await EnsureAsync(ct).ConfigureAwait(false);
        var body = new JsonObject
        {
            ["messages"] = new JsonArray([.. turns.Select(t => (JsonNode)new JsonObject { ["role"] = t.Role, ["content"] = t.Content })]),
            ["stream"] = true,
            ["max_tokens"] = maxTokens,
            ["temperature"] = 0.4,
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_base!, "v1/chat/completions"))
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        var sw = Stopwatch.StartNew();
        // ResponseHeadersRead lets the stream be read as it arrives instead of buffered whole.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new NanoException(NanoError.Http, $"llama-server answered {(int)resp.StatusCode}");

        var text = new StringBuilder();
        TimeSpan? first = null;
        int chunks = 0, counted = 0;
        double? speed = null;
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            // Server-sent events: only "data:" lines carry payload. "[DONE]" ends the stream, and
            // lines that fail to parse are skipped.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            var data = line[5..].Trim();
            if (data == "[DONE]") break;
            JsonNode? j;
            try { j = JsonNode.Parse(data); }
            catch (JsonException) { continue; }
            if (j?["error"] is { } err)
                throw new NanoException(NanoError.Http, err["message"]?.GetValue<string>() ?? err.ToJsonString());
            if (j?["choices"] is JsonArray { Count: > 0 } choices
                && choices[0]?["delta"]?["content"] is JsonValue v && v.TryGetValue<string>(out var piece) && piece.Length > 0)
            {
                first ??= sw.Elapsed;
                chunks++;
                text.Append(piece);
                partial?.Invoke(text.ToString());
            }
            // llama-server reports its own counts with the last chunk.
            if (j?["timings"] is JsonObject timings)
            {
                if (timings["predicted_n"] is JsonValue n && n.TryGetValue<int>(out var pn)) counted = pn;
                if (timings["predicted_per_second"] is JsonValue s && s.TryGetValue<double>(out var ps)) speed = ps;
            }
            if (j?["usage"]?["completion_tokens"] is JsonValue u && u.TryGetValue<int>(out var ct2)) counted = ct2;
        }
        sw.Stop();
        // The server's own token count wins; the number of content chunks is the fallback.
        var tokens = counted > 0 ? counted : chunks;
        var generating = sw.Elapsed - (first ?? TimeSpan.Zero);
        // Without a server-reported speed: 120 tokens, first token at 0.5 s, stream done at 3.5 s
        // gives 40 tokens/s.
        var rate = speed ?? (generating.TotalSeconds > 0 ? tokens / generating.TotalSeconds : 0);
        // With no content at all, FirstToken is the whole elapsed time.
        return new NanoAnswer(text.ToString().Trim(), first ?? sw.Elapsed, tokens, rate, sw.Elapsed);
    }

    private void Keep(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        // Output and error lines arrive on pool threads, so the queue is locked. Only the last 20
        // lines are kept.
        lock (_log)
        {
            _log.Enqueue(line);
            while (_log.Count > 20) _log.Dequeue();
        }
    }

    private string LastLog()
    {
        lock (_log) return string.Join(" | ", _log.TakeLast(3));
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; }
        finally { l.Stop(); }
    }

    /// <summary>A server the pid file names from an earlier run that did not stop it — only a llama-server is stopped.</summary>
    private void StopOrphan()
    {
        try
        {
            if (!File.Exists(pidFile)) return;
            // Never touches this instance's own process.
            if (int.TryParse(File.ReadAllText(pidFile).Trim(), out var pid) && pid != _process?.Id)
            {
                try
                {
                    using var old = Process.GetProcessById(pid);
                    // The name check keeps a pid reused by another program from being killed.
                    if (old.ProcessName.StartsWith("llama-server", StringComparison.Ordinal) && !old.HasExited)
                        old.Kill(entireProcessTree: true);
                }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { /* already gone */ }
            }
            File.Delete(pidFile);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private void Stop()
    {
        // Fields are cleared first so Running reads false even if the kill throws.
        var p = _process;
        _process = null;
        _base = null;
        if (p is null) return;
        // Waits at most 5 s for the process to exit.
        try { if (!p.HasExited) { p.Kill(entireProcessTree: true); p.WaitForExit(5000); } }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        p.Dispose();
        try { if (File.Exists(pidFile)) File.Delete(pidFile); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Stops the process: the model must not outlive the app.</summary>
    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        Stop();
        _http.Dispose();
    }
}
