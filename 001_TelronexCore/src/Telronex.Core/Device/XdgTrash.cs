using System.Globalization;

namespace Telronex.Core.Device;

/// <summary>
/// Sends a file where KDE's own trash applet will find it (XDG Trash 1.0): the file under <c>files/</c>,
/// where it was on <c>info/</c>, and a record of when. So right-click → Empty Trash still deletes it and
/// <c>kioclient cat trash:/</c> still lists it — this isn't a second bin.
/// </summary>
public sealed class XdgTrash(string trashDir, Func<DateTimeOffset>? now = null) : ITrash
{
    /// <summary>Root of the XDG trash that <see cref="Put"/> writes under.</summary>
    public string TrashDir { get; } = trashDir;

    /// <summary>Honours XDG_DATA_HOME, which is what the desktops themselves do.</summary>
    public static XdgTrash ForUser()
    {
        // An empty XDG_DATA_HOME is treated the same as an unset one.
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        return new XdgTrash(Path.Combine(
            string.IsNullOrEmpty(data) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share") : data,
            "Trash"));
    }

    public void Put(string path)
    {
        var files = Path.Combine(TrashDir, "files");
        var info  = Path.Combine(TrashDir, "info");
        try { Directory.CreateDirectory(files); Directory.CreateDirectory(info); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new DeviceFileException(ex.Message); }

        // Trimming the separator makes "dir/" yield the name "dir" rather than an empty one.
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        var name = Path.GetFileName(full);
        if (name.Length == 0) name = "file";                 // only reachable for a filesystem root

        // Name taken in the bin: `name.1`, `name.2`…, not a GUID.
        var stored = name; var n = 1;
        // A name counts as taken if either the stored file or its .trashinfo exists. For example,
        // "a.txt" taken gives "a.txt.1", then "a.txt.2".
        while (Exists(Path.Combine(files, stored)) || File.Exists(Path.Combine(info, stored + ".trashinfo")))
            stored = $"{name}.{n++}";

        // Path= is a URI path (RFC 3986). Escape each segment — spaces, ?, #, [] break GTK / KDE
        // trash views and any strict client reading the .trashinfo.
        var p = string.Join("/", full.Split('/')
            .Select(Uri.EscapeDataString));
        // Local time with no zone, using invariant digits and separators whatever the user's
        // locale.
        var when = (now ?? (() => DateTimeOffset.Now))().ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        // The .trashinfo is written before the move, so an entry only has a file if its record
        // came first. When the move fails, the record is removed again below.
        try { File.WriteAllText(Path.Combine(info, stored + ".trashinfo"), $"[Trash Info]\nPath={p}\nDeletionDate={when}\n"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new DeviceFileException(ex.Message); }

        var dest = Path.Combine(files, stored);
        try
        {
            try
            {
                if (Directory.Exists(full)) Directory.Move(full, dest); else File.Move(full, dest);
            }
            catch (IOException) when (Directory.Exists(full))
            {
                // Targets get different filesystems (~/.cache tmpfs, external) — one move can't do them all.
                CopyTree(full, dest);
                // The source is deleted only after the whole tree has been copied.
                Directory.Delete(full, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(Path.Combine(info, stored + ".trashinfo")); }
            catch (Exception cex) when (cex is IOException or UnauthorizedAccessException) { /* best-effort */ }
            throw new DeviceFileException(ex.Message);
        }
    }

    private static bool Exists(string p) => File.Exists(p) || Directory.Exists(p);

    private static void CopyTree(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.EnumerateFiles(src))
            File.Copy(f, Path.Combine(dst, Path.GetFileName(f)));
        foreach (var d in Directory.EnumerateDirectories(src))
            CopyTree(d, Path.Combine(dst, Path.GetFileName(d)));
    }
}
