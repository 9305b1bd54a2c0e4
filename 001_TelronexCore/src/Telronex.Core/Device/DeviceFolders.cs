using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Telronex.Core.Device;

/// <summary>One entry of the folders' activity log: when (Unix seconds), the action, what it touched and whether it worked.</summary>
public sealed record ActivityLine(long Ts, string Action, string Detail, bool Ok);

/// <summary>The standard folders a folder request can start the picker in.</summary>
public enum KnownFolder
{
    None,
    Download,
    Documents,
    Desktop,
    Pictures,
}

/// <summary>
/// The folders the owner shared with the AI (the picker is the consent), kept in the data directory,
/// and the log of what was done in them. Every path a task names is confined to these roots.
/// </summary>
public sealed class DeviceFolders
{
    /// <summary>Lines of activity kept on disk.</summary>
    public const int Keep = 500;

    private const string RootsFile = "device_folders.json";
    private const string LogFile = "device_activity.jsonl";

    private readonly string _dir;
    private readonly object _lock = new();
    private readonly List<string> _roots;
    private readonly List<ActivityLine> _log;

    /// <param name="dataDir">Where the list and the log are kept.</param>
    /// <param name="legacyDir">An older build's directory: its list is taken over when this one has none.</param>
    public DeviceFolders(string dataDir, string? legacyDir = null)
    {
        _dir = dataDir;
        // The current list wins. The legacy one is read only when the current file is missing or
        // unreadable, so an empty current list does not bring it back.
        _roots = ReadRoots(Path.Combine(dataDir, RootsFile))
            ?? (legacyDir is null ? null : ReadRoots(Path.Combine(legacyDir, RootsFile)))
            ?? [];
        // Blank entries are dropped and paths normalized. Duplicates under the platform's
        // comparison collapse to the first.
        _roots = _roots.Where(r => r.Length > 0).Select(Full).Distinct(PathComparer).ToList();
        _log = ReadLog(Path.Combine(dataDir, LogFile));
    }

    /// <summary>Raised when a folder is added or removed.</summary>
    public event Action? Changed;

    /// <summary>The shared folders, as full paths.</summary>
    public IReadOnlyList<string> Roots
    {
        // A copy, so callers can enumerate while folders are added or removed.
        get { lock (_lock) return [.. _roots]; }
    }

    public bool Any
    {
        get { lock (_lock) return _roots.Count > 0; }
    }

    /// <summary>
    /// Paths compare ignoring case on Windows and exactly elsewhere.
    /// </summary>
    private static StringComparer PathComparer => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static string Full(string path)
    {
        var f = Path.GetFullPath(path);
        var root = Path.GetPathRoot(f) ?? "";
        // Trailing separators are trimmed except on a root: "C:\data\" becomes "C:\data", while
        // "C:\" stays.
        return f.Length > root.Length ? f.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : f;
    }

    /// <summary>Shares a folder. Returns its full path as kept, or null when it is not an existing folder
    /// or is a whole drive.</summary>
    public string? Add(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        string full;
        try { full = Full(folder); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        // A whole drive is refused, like a missing folder.
        if (!Directory.Exists(full) || full == Path.GetPathRoot(full)) return null;
        lock (_lock)
        {
            var had = _roots.FirstOrDefault(r => PathComparer.Equals(r, full));
            // Sharing again returns the spelling already kept, with no log line and no event.
            if (had is not null) return had;
            _roots.Add(full);
            SaveRoots();
        }
        // Logging and the event run outside the lock, so handlers never run while it is held.
        Log("share", full, true);
        Changed?.Invoke();
        return full;
    }

    /// <summary>Stops sharing a folder (nothing on disk changes).</summary>
    public void Remove(string folder)
    {
        bool removed;
        lock (_lock)
        {
            // Matches both as typed and as normalized, so "C:\data\" removes "C:\data".
            removed = _roots.RemoveAll(r => PathComparer.Equals(r, folder) || PathComparer.Equals(r, SafeFull(folder))) > 0;
            if (removed) SaveRoots();
        }
        if (!removed) return;
        Log("unshare", folder, true);
        Changed?.Invoke();
    }

    private static string SafeFull(string p)
    {
        try { return Full(p); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return p; }
    }

    /// <summary>The shared folder a name stands for: its own name (case aside) or its full path; null when none.</summary>
    public string? Named(string name)
    {
        // An exact full path is tried before a folder's own name. When two shared folders have the
        // same name, the first one wins.
        var n = name.Trim().TrimEnd('/', '\\');
        if (n.Length == 0) return null;
        lock (_lock)
            return _roots.FirstOrDefault(r => PathComparer.Equals(r, n))
                ?? _roots.FirstOrDefault(r => string.Equals(Path.GetFileName(r), n, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The full path <paramref name="path"/> names inside a shared folder, following links, or null when it
    /// is outside every one. The path need not exist yet; the part of it that exists is what is checked.
    /// </summary>
    public string? Resolve(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        string full;
        try { full = Full(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        var real = Real(full);
        lock (_lock)
        {
            foreach (var root in _roots)
            {
                var realRoot = Real(root);
                // The path must be inside the same root both as written and with links followed,
                // so a link inside a shared folder that leads outside it is refused. The path as
                // written is returned.
                if (Inside(full, root) && Inside(real, realRoot)) return full;
            }
        }
        return null;
    }

    /// <summary>The shared folder a resolved path is in.</summary>
    public string? RootOf(string full)
    {
        // The longest match wins when shared folders are nested.
        lock (_lock) return _roots.Where(r => Inside(full, r)).OrderByDescending(r => r.Length).FirstOrDefault();
    }

    private static bool Inside(string path, string root) =>
        path.Equals(root, PathComparison)
        || path.StartsWith(root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar, PathComparison);

    /// <summary>The path with every link in its existing part followed.</summary>
    private static string Real(string full)
    {
        var existing = full;
        var rest = new Stack<string>();
        // Climbs to the nearest part that exists, remembering the missing names to put back on the
        // end.
        while (!File.Exists(existing) && !Directory.Exists(existing))
        {
            var parent = Path.GetDirectoryName(existing);
            if (parent is null) return full;
            rest.Push(Path.GetFileName(existing));
            existing = parent;
        }
        try
        {
            FileSystemInfo info = Directory.Exists(existing) ? new DirectoryInfo(existing) : new FileInfo(existing);
            // This follows a chain of links to its end. For a plain entry it gives null, and the
            // parent is resolved in turn so a link higher up is still followed.
            var target = info.ResolveLinkTarget(returnFinalTarget: true);
            var parent = Path.GetDirectoryName(existing);
            var resolved = target?.FullName
                ?? (parent is null ? existing : Path.Combine(Real(parent), Path.GetFileName(existing)));
            foreach (var part in rest) resolved = Path.Combine(resolved, part);
            return resolved;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return full; }
    }

    /// <summary>The folder a hint points the picker to: downloads, documents, desktop or pictures, in any of the app's languages.</summary>
    public static KnownFolder Known(string? hint)
    {
        if (string.IsNullOrWhiteSpace(hint)) return KnownFolder.None;
        var h = Plain(hint);
        // Checked in this order and by substring, so the first kind that matches wins: "downloaded
        // documents" gives Download.
        if (Has(h, "download", "descarga", "transfer")) return KnownFolder.Download;
        if (Has(h, "document", "doc")) return KnownFolder.Documents;
        if (Has(h, "desktop", "ambiente de trabalho", "area de trabalho", "escritorio")) return KnownFolder.Desktop;
        if (Has(h, "picture", "photo", "image", "imagen", "imagem", "foto")) return KnownFolder.Pictures;
        return KnownFolder.None;

        static bool Has(string h, params string[] words) => words.Any(w => h.Contains(w, StringComparison.Ordinal));
    }

    private static string Plain(string text)
    {
        // Lowercased and stripped of accents, so "Área de Trabalho" matches "area de trabalho".
        var d = text.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var c in d)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString();
    }

    // --- the activity log ---------------------------------------------------

    /// <summary>The last <paramref name="count"/> lines, newest first.</summary>
    public IReadOnlyList<ActivityLine> Activity(int count)
    {
        lock (_lock) return [.. Enumerable.Reverse(_log).Take(Math.Max(0, count))];
    }

    /// <summary>Records one action done in the folders.</summary>
    public void Log(string action, string detail, bool ok)
    {
        var line = new ActivityLine(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), action, detail, ok);
        lock (_lock)
        {
            _log.Add(line);
            var path = Path.Combine(_dir, LogFile);
            try
            {
                Directory.CreateDirectory(_dir);
                // Once the log exceeds Keep it is trimmed and the whole file rewritten. From then
                // on, every new line rewrites the file.
                if (_log.Count > Keep)
                {
                    _log.RemoveRange(0, _log.Count - Keep);
                    // The file is rewritten from the trimmed list, so it holds the same Keep lines
                    // as memory.
                    File.WriteAllLines(path, _log.Select(LineJson));
                }
                else File.AppendAllText(path, LineJson(line) + "\n");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* the log on screen still has it */ }
        }
    }

    private static string LineJson(ActivityLine l) =>
        new JsonObject { ["ts"] = l.Ts, ["action"] = l.Action, ["detail"] = l.Detail, ["ok"] = l.Ok }.ToJsonString();

    private static List<ActivityLine> ReadLog(string file)
    {
        var list = new List<ActivityLine>();
        try
        {
            if (!File.Exists(file)) return list;
            foreach (var raw in File.ReadLines(file))
            {
                try
                {
                    // A line that is not an object, or not valid JSON, is skipped and the rest
                    // still load.
                    if (JsonNode.Parse(raw) is not JsonObject o) continue;
                    list.Add(new ActivityLine(
                        o["ts"]?.GetValue<long>() ?? 0,
                        o["action"]?.GetValue<string>() ?? "",
                        o["detail"]?.GetValue<string>() ?? "",
                        o["ok"]?.GetValue<bool>() ?? false));
                }
                catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { /* a torn line */ }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // Only the newest Keep lines are kept when the file grew past it.
        return list.Count > Keep ? list[^Keep..] : list;
    }

    // --- the list on disk ---------------------------------------------------

    private static List<string>? ReadRoots(string file)
    {
        try
        {
            if (!File.Exists(file)) return null;
            // Items that are not strings are dropped. Content that is not an array counts as no
            // list, so the legacy list may be tried.
            return JsonNode.Parse(File.ReadAllText(file)) is JsonArray a
                ? [.. a.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).OfType<string>()]
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private void SaveRoots()
    {
        try
        {
            Directory.CreateDirectory(_dir);
            var file = Path.Combine(_dir, RootsFile);
            var tmp = file + ".tmp";
            // Written to a side file first, so the old list is replaced only once the new one is
            // complete.
            File.WriteAllText(tmp, new JsonArray([.. _roots.Select(r => (JsonNode?)r)]).ToJsonString());
            File.Move(tmp, file, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* kept for this run */ }
    }
}
