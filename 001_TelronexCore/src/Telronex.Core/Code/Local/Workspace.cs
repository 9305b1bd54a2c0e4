using System.Text;

namespace Telronex.Core.Code.Local;

/// <summary>
/// The project folder the local agent works in. Every path the agent names is resolved here and must
/// stay inside it — links are followed, and ".." cannot climb out. Paths shown to the AI and the owner
/// are relative, with forward slashes.
/// </summary>
public sealed class Workspace
{
    /// <summary>Folders of tools and builds: not listed, not searched, and their changes do not reload a preview.</summary>
    public static readonly string[] Skipped =
    [
        ".git", ".hg", ".svn", "node_modules", "bower_components", ".venv", "venv", "__pycache__",
        ".pytest_cache", ".mypy_cache", "bin", "obj", "dist", "build", "target", ".next", ".nuxt",
        ".svelte-kit", ".cache", ".parcel-cache", ".turbo", ".gradle", ".idea", ".vs", "coverage",
    ];

    /// <summary>Characters of a file given back in one read.</summary>
    public const int ReadMax = 400_000;

    /// <summary>Entries given back by one listing or search.</summary>
    public const int ListMax = 400;

    /// <summary>
    /// Path comparison follows the platform: case-insensitive on Windows and exact elsewhere, so
    /// "Src" and "src" count as the same folder only on Windows.
    /// </summary>
    private static readonly StringComparison Cmp = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private readonly string _real;

    /// <exception cref="DirectoryNotFoundException">The folder is not there.</exception>
    public Workspace(string root)
    {
        var full = Path.GetFullPath(root);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException(full);
        var top = Path.GetPathRoot(full) ?? "";
        // Trailing separators are cut so Inside can append exactly one. A drive or filesystem root
        // keeps its separator, because "C:\" trimmed to "C:" would name the current directory on
        // that drive.
        Root = full.Length > top.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
        // The link-resolved root is kept so Resolve can compare link-resolved paths against it.
        _real = Real(Root);
        // A root such as "/" has no file name, so the full path is used as the name.
        Name = Path.GetFileName(Root) is { Length: > 0 } n ? n : Root;
    }

    /// <summary>The folder's full path.</summary>
    public string Root { get; }

    /// <summary>The folder's own name.</summary>
    public string Name { get; }

    /// <summary>A full path as the project names it: relative, forward slashes, "." for the folder itself.</summary>
    public string Relative(string full)
    {
        var rel = Path.GetRelativePath(Root, Path.GetFullPath(full));
        // Forward slashes on every platform, so "src\a.cs" on Windows comes back as "src/a.cs".
        return rel.Replace('\\', '/');
    }

    /// <summary>
    /// The full path a relative or absolute <paramref name="path"/> names inside the project, or null when
    /// it lies outside (directly, through "..", or through a link). The path need not exist.
    /// </summary>
    public string? Resolve(string path)
    {
        if (path is null) return null;
        var p = path.Trim();
        if (p.Length == 0) p = ".";
        // Path does not expand "~", so it is refused rather than read as a folder named "~" inside
        // the project.
        if (p == "~" || p.StartsWith("~/", StringComparison.Ordinal)) return null;
        string full;
        // Relative paths are taken from Root, not from the process's current directory.
        // GetFullPath collapses ".." before the containment check.
        try { full = Path.GetFullPath(Path.IsPathRooted(p) ? p : Path.Combine(Root, p)); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        var top = Path.GetPathRoot(full) ?? "";
        if (full.Length > top.Length) full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Both checks are needed: the first catches "..", and the second catches a link inside the
        // project whose target lies outside it.
        return Inside(full, Root) && Inside(Real(full), _real) ? full : null;
    }

    /// <summary>
    /// Appending the separator keeps "/proj2" from counting as inside "/proj".
    /// </summary>
    private static bool Inside(string path, string root) =>
        path.Equals(root, Cmp) || path.StartsWith(root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar, Cmp);

    /// <summary>The path with every link in the part of it that exists followed.</summary>
    private static string Real(string full)
    {
        var existing = full;
        var rest = new Stack<string>();
        // Climbs to the nearest existing ancestor, so a path to a file not yet created still has
        // its links followed. The missing names are re-added afterwards, shallowest first.
        while (!File.Exists(existing) && !Directory.Exists(existing))
        {
            var parent = Path.GetDirectoryName(existing);
            // Nothing along the path exists, so it is returned unchanged.
            if (parent is null) return full;
            rest.Push(Path.GetFileName(existing));
            existing = parent;
        }
        try
        {
            FileSystemInfo info = Directory.Exists(existing) ? new DirectoryInfo(existing) : new FileInfo(existing);
            var parent = Path.GetDirectoryName(existing);
            // When the item itself is not a link, its parent is resolved recursively, so a link
            // higher up is still followed.
            var resolved = info.ResolveLinkTarget(returnFinalTarget: true)?.FullName
                ?? (parent is null ? existing : Path.Combine(Real(parent), Path.GetFileName(existing)));
            foreach (var part in rest) resolved = Path.Combine(resolved, part);
            return resolved;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return full; }
    }

    /// <summary>A file's text. Binary files (a NUL in the first 8000 bytes) come back empty and marked;
    /// a byte-order mark picks the encoding, UTF-8 otherwise.</summary>
    public static TextRead ReadText(string full)
    {
        var bytes = File.ReadAllBytes(full);
        // A NUL usually marks a binary file, but UTF-16 text contains NULs too, so a UTF-16
        // byte-order mark exempts the file.
        if (bytes.AsSpan(0, Math.Min(bytes.Length, 8000)).Contains((byte)0)
            && !(bytes.Length >= 2 && (bytes[0], bytes[1]) is (0xFF, 0xFE) or (0xFE, 0xFF)))
            return new TextRead("", true, bytes.Length);
        // detectEncodingFromByteOrderMarks switches to the encoding a BOM names; without a BOM the
        // text is read as UTF-8.
        using var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        return new TextRead(reader.ReadToEnd(), false, bytes.Length);
    }

    /// <summary>The entries of a folder of the project, folders first; the tool folders are left out.</summary>
    public List<WorkspaceEntry> List(string path)
    {
        // A path outside the project throws rather than returning an empty list, so a refusal is
        // not mistaken for an empty folder.
        var full = Resolve(path) ?? throw new UnauthorizedAccessException("outside the project: " + path);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException(path);
        // The cut to ListMax comes after sorting, so files are dropped before folders. With 500
        // entries, only the first 400 in folder-then-name order come back.
        return [.. new DirectoryInfo(full).EnumerateFileSystemInfos()
            .Where(i => !(i is DirectoryInfo && Skipped.Contains(i.Name, StringComparer.OrdinalIgnoreCase)))
            .OrderBy(i => i is DirectoryInfo ? 0 : 1).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .Take(ListMax)
            .Select(i => new WorkspaceEntry(Relative(i.FullName), i is DirectoryInfo, i is FileInfo f ? f.Length : 0))];
    }

    /// <summary>Every file of the project below <paramref name="path"/>, the tool folders left out.</summary>
    public IEnumerable<string> Files(string path = ".")
    {
        var start = Resolve(path);
        // A start outside the project, or one that does not exist, yields nothing instead of
        // throwing.
        if (start is null || !Directory.Exists(start)) yield break;
        var pending = new Stack<string>();
        pending.Push(start);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            IEnumerable<FileSystemInfo> items;
            // ToList forces the listing inside the try, so an error while enumerating is caught
            // here and not later in the foreach.
            try { items = new DirectoryInfo(dir).EnumerateFileSystemInfos().ToList(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            // Each folder's entries are sorted so the walk repeats. Subfolders are pushed in name
            // order, so they are visited in reverse name order.
            foreach (var i in items.OrderBy(i => i.Name, StringComparer.Ordinal))
            {
                if (i.LinkTarget is not null) continue;       // links could lead out of the project
                if (i is DirectoryInfo)
                {
                    if (!Skipped.Contains(i.Name, StringComparer.OrdinalIgnoreCase)) pending.Push(i.FullName);
                }
                else yield return i.FullName;
            }
        }
    }

    /// <summary>Lines of the project's text files containing <paramref name="query"/> (case aside), and files whose
    /// name contains it.</summary>
    public List<WorkspaceHit> Search(string query, string path = ".")
    {
        var hits = new List<WorkspaceHit>();
        if (string.IsNullOrWhiteSpace(query)) return hits;
        foreach (var file in Files(path))
        {
            // Stops the walk once ListMax hits are gathered, after the inner loop has broken out.
            if (hits.Count >= ListMax) break;
            var rel = Relative(file);
            if (Path.GetFileName(file).Contains(query, StringComparison.OrdinalIgnoreCase))
                hits.Add(new WorkspaceHit(rel, 0, ""));
            FileInfo info = new(file);
            // Files over 2,000,000 bytes can match only by name; their contents are never read.
            if (info.Length > 2_000_000) continue;
            TextRead t;
            try { t = ReadText(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            if (t.Binary) continue;
            var n = 0;
            // Splitting on '\n' numbers lines from 1. The '\r' of CRLF lines is trimmed only for
            // the text shown.
            foreach (var line in t.Text.Split('\n'))
            {
                n++;
                if (!line.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
                var l = line.TrimEnd('\r').Trim();
                // The hit text is capped at 240 characters.
                hits.Add(new WorkspaceHit(rel, n, l.Length > 240 ? l[..240] : l));
                if (hits.Count >= ListMax) break;
            }
        }
        return hits;
    }
}

/// <summary>A file's text as read: empty and marked when binary, with its size in bytes.</summary>
public sealed record TextRead(string Text, bool Binary, long Size);

/// <summary>One entry of a project folder, its path relative to the project.</summary>
public sealed record WorkspaceEntry(string Path, bool Dir, long Size);

/// <summary>One search hit: the file, the line (0 = the file's name matched) and the line's text.</summary>
public sealed record WorkspaceHit(string Path, int Line, string Text);
