/*
 * Answers one loopback preview request, either by joining the reload event stream or by sending a
 * project file. A request for the reload path gets a greeting, then its response is kept open in
 * _listeners and is not closed here. Other GET or HEAD requests resolve through the workspace, and
 * a folder falls back to its index.html. HTML pages get Script unless the query carries the
 * screenshot flag, and connection or disposal errors abort the response.
 */
using System.Net;
using System.Text;

namespace Telronex.Core.Code.Local;

public sealed partial class Preview
{
    /// <summary>
    /// One request to the loopback listener: the reload stream, or a project file. HTML pages get the
    /// reload script, except when the address carries <see cref="ShotFlag"/> (a screenshot has nothing
    /// to reload). Nothing outside the project is served.
    /// </summary>
    void Serve(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            var path = ctx.Request.Url?.AbsolutePath ?? "/";
            if (path == ReloadPath)
            {
                res.ContentType = "text/event-stream";
                res.Headers["Cache-Control"] = "no-cache";
                res.SendChunked = true;
                var hello = Encoding.UTF8.GetBytes(": ok\n\n");
                res.OutputStream.Write(hello);
                res.OutputStream.Flush();
                // The response is added only after the greeting has flushed, so a client that has
                // already gone ends in the catch and never enters the list.
                lock (_listeners) _listeners.Add(res);
                return;                                   // held open until the next reload or Dispose
            }
            if (ctx.Request.HttpMethod is not ("GET" or "HEAD"))
            {
                End(res, 405, "method not allowed");
                return;
            }
            var rel = Uri.UnescapeDataString(path.TrimStart('/'));
            // Null means the path lies outside the project or is malformed, and it is answered as
            // 404.
            var full = _workspace.Resolve(rel);
            if (full is not null && Directory.Exists(full))
                full = _workspace.Resolve(rel.TrimEnd('/') is { Length: > 0 } dir ? dir + "/index.html" : "index.html");
            if (full is null || !File.Exists(full))
            {
                End(res, 404, "not found");
                return;
            }
            var bytes = File.ReadAllBytes(full);
            var mime = Mime(full);
            // QueryString files a bare flag with no "=" under a null key, so the raw query is
            // searched too.
            var shot = ctx.Request.QueryString[ShotFlag] is not null
                || (ctx.Request.Url?.Query ?? "").Contains(ShotFlag, StringComparison.Ordinal);
            if (mime.StartsWith("text/html", StringComparison.Ordinal) && !shot)
            {
                var html = Encoding.UTF8.GetString(bytes);
                var at = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
                // Inserting before the last closing body tag runs the script after the page
                // content; a page without that tag gets it appended.
                html = at >= 0 ? html[..at] + Script + html[at..] : html + Script;
                bytes = Encoding.UTF8.GetBytes(html);
            }
            res.StatusCode = 200;
            res.ContentType = mime;
            res.Headers["Cache-Control"] = "no-store";
            // The length is taken after the script is added, so HEAD reports what GET would send.
            res.ContentLength64 = bytes.Length;
            if (ctx.Request.HttpMethod == "GET") res.OutputStream.Write(bytes);
            res.Close();
        }
        catch (Exception e) when (e is IOException or HttpListenerException or ObjectDisposedException
            or InvalidOperationException or UnauthorizedAccessException)
        {
            // Abort can throw again if the listener was disposed.
            try { res.Abort(); } catch (ObjectDisposedException) { }
        }
    }

    static void End(HttpListenerResponse res, int status, string text)
    {
        var b = Encoding.UTF8.GetBytes(text);
        res.StatusCode = status;
        res.ContentType = "text/plain; charset=utf-8";
        res.ContentLength64 = b.Length;
        res.OutputStream.Write(b);
        res.Close();
    }
}
