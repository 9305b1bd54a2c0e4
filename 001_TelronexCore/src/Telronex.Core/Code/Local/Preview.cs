/*
 * Serves a workspace HTML page from a loopback HttpListener on a free port and pushes reload
 * signals to pages that are already open. Open picks the HTML file, starts the listener once, and
 * stores the page path that Url appends to Origin. OpenUrl instead accepts only http or https URLs
 * on localhost or a loopback host. Touched calls and a FileSystemWatcher on the workspace root
 * both go through Bump, which debounces for 250 ms before Reload writes an event to each response
 * held in _listeners. Dispose stops the watcher, the timer and the listener, and clears Origin.
 */
namespace Telronex.Core.Code.Local;

/// <summary>
/// Browser preview for the chat's preview button. A project with an HTML file is served
/// from a loopback listener; a .html file opens at its own path.
/// Workspace writes stream server-sent-event reload signals to the page, so an opened
/// preview reloads itself as the agent edits.
/// </summary>
public sealed partial class Preview : IDisposable
{
    private Workspace _workspace;

    public Preview(Workspace ws) { _workspace = ws; _listeners = []; _page = "/"; }

    /// <summary>Loopback origin of the current listener, or null before anything opened.</summary>
    public string? Origin { get; private set; }
    public string? Url => Origin is null ? null : Origin + _page;

    /// <summary>Serves a project file or an HTML file; returns the URL to open, or null.</summary>
    public string? Open(string full)
    {
        string? html = null;
        // Only a .html extension counts, in any letter case, so an .htm file or any other file
        // returns null.
        if (File.Exists(full) && full.EndsWith(".html", StringComparison.OrdinalIgnoreCase)) html = full;
        else if (Directory.Exists(full))
            html = new[] { "index.html", "dist/index.html", "public/index.html", "build/index.html" }
                .Select(p => Path.Combine(full, p)).FirstOrDefault(File.Exists);
        if (html is null) return null;
        Start();
        // Clearing External records that the preview now shows the local server's page instead of
        // an outside localhost URL.
        External = null;
        // The escape turns slashes into %2F, and the Replace puts them back so the path keeps its
        // segments, e.g. "my site/index.html" becomes "/my%20site/index.html".
        _page = "/" + Uri.EscapeDataString(_workspace.Relative(html)).Replace("%2F", "/", StringComparison.Ordinal);
        OpenRequested?.Invoke(Url!);
        return Url;
    }

    /// <summary>Opens a localhost URL in the preview; returns it, or null for any other URL.</summary>
    public string? OpenUrl(string url)
    {
        if (!Local(url)) return null;
        External = url;
        OpenRequested?.Invoke(url);
        return url;
    }

    public string? External { get; private set; }

    public static bool Local(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme is "http" or "https"
           && (u.IsLoopback || u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));

    public event Action<string>? OpenRequested;
    public event Action? Reloaded;

    /// <summary>Called by Workspace after every agent write; reloads the page.</summary>
    public void Touched(string full) => Bump();

    const string ReloadPath = "/__telronex/reload";
    public const string ShotFlag = "__telronex_shot";
    static readonly string Script = "<script>(function(){try{var s=new EventSource('" + ReloadPath + "');s.onmessage=function(){location.reload();};}catch(e){}})();</script>";

    void Start()
    {
        // Start runs once, so later Open calls reuse the same listener, port and Origin.
        if (_http is not null) return;
        // Binding to port 0 lets the OS choose a free port, and the probe is stopped so the
        // HttpListener can bind that port.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _http = new System.Net.HttpListener();
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _http.Start();
        Origin = $"http://127.0.0.1:{port}";
        _ = Task.Run(LoopAsync);
        try
        {
            _watch = new FileSystemWatcher(_workspace.Root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
            };
            _watch.Changed += (_, e) => Seen(e.FullPath);
            _watch.Created += (_, e) => Seen(e.FullPath);
            _watch.Deleted += (_, e) => Seen(e.FullPath);
            _watch.Renamed += (_, e) => Seen(e.FullPath);
            _watch.EnableRaisingEvents = true;
        }
        catch (Exception e) when (e is IOException or ArgumentException or PlatformNotSupportedException)
        {
            _watch = null; // saves from the agent still reload through Touched
        }
    }

    void Seen(string path)
    {
        // The agent's own build would reload the page it watches — feedback loop.
        if (_workspace.Relative(path).Split('/').Any(part => Workspace.Skipped.Contains(part, StringComparer.OrdinalIgnoreCase)
            && part is not "dist" and not "build"))
            return;
        Bump();
    }

    void Bump()
    {
        // Until Start has created the listener there are no pages to reload.
        if (_http is null) return;
        _debounce?.Dispose();
        // Each call replaces the pending one-shot timer, so a burst of writes produces a single
        // Reload 250 ms after the last write.
        _debounce = new System.Threading.Timer(_ => Reload(), null, 250, Timeout.Infinite);
    }

    void Reload()
    {
        lock (_listeners)
        {
            // The lock guards against Reload running on timer threads, and the loop uses a copy so
            // failed clients can be removed inside it.
            foreach (var client in _listeners.ToList())
            {
                try
                {
                    // This is a server-sent-event frame, a data line ended by a blank line, which
                    // fires the page's onmessage and reloads it.
                    var bytes = System.Text.Encoding.UTF8.GetBytes("data: reload\n\n");
                    client.OutputStream.Write(bytes);
                    client.OutputStream.Flush();
                }
                catch (Exception e) when (e is IOException or System.Net.HttpListenerException
                    or ObjectDisposedException or InvalidOperationException)
                {
                    // A failed write means the page has gone away, and dropping it keeps later
                    // reloads from retrying it.
                    _listeners.Remove(client);
                }
            }
        }
        // Reloaded is raised even when no page is connected.
        Reloaded?.Invoke();
    }

    private readonly List<System.Net.HttpListenerResponse> _listeners;

    private System.Net.HttpListener? _http;
    private FileSystemWatcher? _watch;

    private System.Threading.Timer? _debounce;
    private string _page;

    async Task LoopAsync()
    {
        // The loop ends when Dispose closes the listener, because GetContextAsync then throws one
        // of the caught exceptions.
        while (_http is { IsListening: true } http)
        {
            System.Net.HttpListenerContext ctx;
            try { ctx = await http.GetContextAsync().ConfigureAwait(false); }
            catch (Exception e) when (e is System.Net.HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            // Each request is served on its own task, so a held-open event stream does not block
            // accepting new requests.
            _ = Task.Run(() => Serve(ctx));
        }
    }

    /// <summary>
    /// The extension is lowercased first, so "A.PNG" maps to image/png, and any unknown extension
    /// falls back to application/octet-stream.
    /// </summary>
    public static string Mime(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8", ".css" => "text/css; charset=utf-8", ".mjs" or ".js" => "text/javascript; charset=utf-8",
        ".json" or ".map" => "application/json; charset=utf-8", ".svg" => "image/svg+xml", ".png" => "image/png",
        ".jpeg" or ".jpg" => "image/jpeg", ".gif" => "image/gif", ".webp" => "image/webp", ".ico" => "image/x-icon",
        ".woff" => "font/woff", ".woff2" => "font/woff2", ".ttf" => "font/ttf", ".txt" or ".md" => "text/plain; charset=utf-8",
        ".wasm" => "application/wasm", ".mp4" => "video/mp4", ".webm" => "video/webm", ".mp3" => "audio/mpeg",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// Setting _http to null makes Bump a no-op and lets a later Open start a fresh listener, and a
    /// null Origin makes Url null.
    /// </summary>
    public void Dispose()
    {
        _watch?.Dispose();
        _debounce?.Dispose();
        try { _http?.Close(); } catch (ObjectDisposedException) { }
        _http = null;
        Origin = null;
    }
}
