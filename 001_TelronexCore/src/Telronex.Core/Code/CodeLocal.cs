using System.Text;
using System.Text.Json;

namespace Telronex.Core.Code;

/// <summary>
/// The code view's side on this computer: its saved preferences, the folders opened in the editor (the
/// only places, with the projects, that it saves into), and the local projects with the conversation last held
/// on each. Saved as one JSON file in the data directory.
/// </summary>
public sealed class CodeLocal
{
    /// <summary>Projects remembered; the oldest go first.</summary>
    public const int KeepProjects = 40;

    /// <summary>Characters the editor opens.</summary>
    public const int ReadMax = 2_000_000;

    private static readonly string[] Documents =
    [
        ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".odp", ".rtf", ".epub",
        ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".ico", ".tif", ".tiff", ".heic", ".psd", ".avif",
        ".mp3", ".wav", ".ogg", ".oga", ".opus", ".flac", ".m4a", ".aac", ".mp4", ".webm", ".mov", ".mkv", ".avi",
        ".zip", ".tar", ".gz", ".tgz", ".bz2", ".xz", ".7z", ".rar", ".jar", ".deb", ".rpm", ".iso", ".dmg",
        ".exe", ".dll", ".so", ".dylib", ".bin", ".o", ".a", ".class", ".pyc", ".wasm",
        ".woff", ".woff2", ".ttf", ".otf", ".eot", ".sqlite", ".db",
    ];

    private readonly string _file;
    private readonly HashSet<string> _granted = new(StringComparer.Ordinal);

    public CodeLocal(string dataDir)
    {
        _file = Path.Combine(dataDir, "code_local.json");
        Prefs = Load(_file);
    }

    public CodeLocalPrefs Prefs { get; }

    private static CodeLocalPrefs Load(string file)
    {
        try
        {
            return File.Exists(file)
                ? JsonSerializer.Deserialize(File.ReadAllText(file), CodeJson.Default.CodeLocalPrefs) ?? new CodeLocalPrefs()
                : new CodeLocalPrefs();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return new CodeLocalPrefs();   // a damaged file starts over rather than stopping the view
        }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Prefs, CodeJson.Default.CodeLocalPrefs));
            File.Move(tmp, _file, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("code local prefs: " + e.Message);
        }
    }

    private static string Full(string path)
    {
        var f = Path.GetFullPath(path);
        return f.Length > 1 ? f.TrimEnd('/', Path.DirectorySeparatorChar) : f;
    }

    private static bool Same(string a, string b) => string.Equals(Full(a), Full(b), StringComparison.Ordinal);

    private static bool Inside(string path, string root) =>
        Same(path, root) || Full(path).StartsWith(Full(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal);

    // --- the editor's folders ---------------------------------------------------

    /// <summary>The folders opened in the editor, the last added first.</summary>
    public IReadOnlyList<string> Folders => Prefs.Folders;

    public void AddFolder(string folder)
    {
        var full = Full(folder);
        if (!Directory.Exists(full)) return;
        Prefs.Folders.RemoveAll(f => Same(f, full));
        Prefs.Folders.Insert(0, full);
        Save();
    }

    public bool IsRoot(string path) => Prefs.Folders.Any(f => Same(f, path));

    /// <summary>The full path when it lies inside an opened folder or a project, else null: where the editor saves.</summary>
    private string? Allowed(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        string full;
        try { full = Full(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        var roots = Prefs.Folders.Concat(Prefs.Projects.Select(p => p.Folder));
        return roots.Any(r => Inside(full, r)) ? full : null;
    }

    /// <summary>A folder's entries, folders first.</summary>
    public List<CodeFile> List(string path)
    {
        var full = Full(path);
        return [.. new DirectoryInfo(full).EnumerateFileSystemInfos()
            .OrderBy(i => i is DirectoryInfo ? 0 : 1).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .Select(i => new CodeFile(i.Name, i.FullName, i is DirectoryInfo, i is FileInfo f ? f.Length : 0))];
    }

    /// <summary>Whether a file opens as text in the editor rather than in its own program.</summary>
    public static bool IsText(string path)
    {
        if (Documents.Contains(Path.GetExtension(path).ToLowerInvariant())) return false;
        try
        {
            if (!File.Exists(path)) return true;
            using var f = File.OpenRead(path);
            var head = new byte[8000];
            var n = f.Read(head, 0, head.Length);
            return !head.AsSpan(0, n).Contains((byte)0);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return true; }
    }

    public CodeRead Read(string path)
    {
        string full;
        try
        {
            full = Full(path);
            if (!File.Exists(full)) return new CodeRead(false, "not found", full, null);
            var bytes = File.ReadAllBytes(full);
            if (bytes.AsSpan(0, Math.Min(bytes.Length, 8000)).Contains((byte)0))
                return new CodeRead(false, null, full, null, Binary: true);
            using var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false), true);
            var text = reader.ReadToEnd();
            return text.Length > ReadMax
                ? new CodeRead(false, "the file is too large to edit here", full, null)
                : new CodeRead(true, null, full, text);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new CodeRead(false, e.Message, path, null);
        }
    }

    /// <summary>Whether the owner allowed overwriting this file from the editor in this session.</summary>
    public bool Granted(string path) => _granted.Contains(Full(path));

    public void Grant(string path) => _granted.Add(Full(path));

    /// <summary>
    /// Saves the editor's text. Null when saved; "exists" when a new file's name is taken; "denied" when the
    /// path is outside the opened folders or overwriting was not granted; otherwise the system's error.
    /// </summary>
    public string? Write(string path, string content, bool create)
    {
        var full = Allowed(path);
        if (full is null) return "denied";
        if (create && File.Exists(full)) return "exists";
        if (!create && File.Exists(full) && !Granted(full)) return "denied";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, content, new UTF8Encoding(false));
            if (create) Grant(full);     // what this session made is its own to save again
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return e.Message; }
    }

    // --- local projects -----------------------------------------------------

    /// <summary>The projects whose folder is still there, the last used first.</summary>
    public IEnumerable<CodeProject> Projects() =>
        Prefs.Projects.Where(p => Directory.Exists(p.Folder)).OrderByDescending(p => p.At).ToList();

    /// <summary>A project was opened or its conversation moved on.</summary>
    public void Touch(string folder, string? conversation)
    {
        var full = Full(folder);
        Prefs.Projects.RemoveAll(p => Same(p.Folder, full));
        Prefs.Projects.Insert(0, new CodeProject(full, conversation, DateTimeOffset.UtcNow));
        if (Prefs.Projects.Count > KeepProjects)
            Prefs.Projects = [.. Prefs.Projects.OrderByDescending(p => p.At).Take(KeepProjects)];
        Save();
    }

    /// <summary>A project whose folder is gone.</summary>
    public void Forget(string folder)
    {
        if (Prefs.Projects.RemoveAll(p => Same(p.Folder, folder)) + Prefs.Folders.RemoveAll(f => Same(f, folder)) > 0)
            Save();
    }

    /// <summary>
    /// A folder the server has this device's conversations for (<paramref name="ids"/>: their ids, latest
    /// first, comma separated): kept as a project when it exists here. True when anything changed.
    /// </summary>
    public bool Adopt(string folder, string ids)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return false;
        var latest = ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
        var had = Prefs.Projects.FirstOrDefault(p => Same(p.Folder, folder));
        if (had is not null)
        {
            if (had.ConversationId is not null || latest is null) return false;
            Prefs.Projects[Prefs.Projects.IndexOf(had)] = had with { ConversationId = latest };
        }
        else Prefs.Projects.Add(new CodeProject(Full(folder), latest, DateTimeOffset.UnixEpoch));
        Save();
        return true;
    }
}
