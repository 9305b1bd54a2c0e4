using System.Text;
using System.Text.Json.Nodes;

namespace Telronex.Core.Device;

/// <summary>A step that could not be done: outside the shared folders, missing, or refused by the disk.</summary>
public sealed class DeviceFileException(string message) : Exception(message);

/// <summary>Where a deleted file goes instead of being gone.</summary>
public interface ITrash
{
    /// <summary>Moves the file or folder at <paramref name="path"/> into the trash.</summary>
    void Put(string path);
}

/// <summary>
/// Carries out one step of a folder task on this device, confined to the shared folders. Reading steps
/// (list, read, search, info) and creating ones (mkdir, write of a new file, copy to a new place) run
/// as asked; the ones that change or remove what is there (edit, move, delete) are
/// <see cref="Destructive"/> and run only after the owner's approval. A delete goes to the trash.
/// </summary>
public sealed class DeviceFiles(DeviceFolders folders, ITrash trash)
{
    /// <summary>Text returned by one read.</summary>
    public const int ReadMax = 200_000;

    /// <summary>Entries returned by one listing or search.</summary>
    public const int ListMax = 500;

    /// <summary>Bytes one write may carry.</summary>
    public const int WriteMax = 20 << 20;

    /// <summary>Whether a step changes or removes something that exists, and so is asked first.</summary>
    public static bool Destructive(string action) => action is "edit" or "move" or "delete";

    /// <summary>Runs one step; the observation the AI reads next. Throws <see cref="DeviceFileException"/>.</summary>
    public JsonObject Exec(string taskId, string action, JsonObject args)
    {
        // Read before the try so both failure paths can log the same path.
        var path = Str(args, "path");
        try
        {
            var result = action switch
            {
                "list" => List(path),
                "read" => Read(path, Int(args, "offset")),
                "info" => Info(path),
                "search" => Search(path, Str(args, "query")),
                "mkdir" => Mkdir(path),
                "write" => Write(taskId, path, args),
                "copy" => Copy(path, Str(args, "dst")),
                "edit" => Edit(path, args),
                "move" => Move(path, Str(args, "dst")),
                "delete" => Delete(path),
                _ => throw new DeviceFileException("unknown_action: " + action),
            };
            // Steps without a destination read "dst" as empty, so the log shows the path alone.
            folders.Log(action, Detail(path, Str(args, "dst")), true);
            return result;
        }
        catch (DeviceFileException)
        {
            folders.Log(action, Detail(path, Str(args, "dst")), false);
            throw;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or FormatException)
        {
            // Disk and format errors, such as bad base64, become DeviceFileException so the caller
            // sees one type. Any other exception passes through unlogged.
            folders.Log(action, Detail(path, Str(args, "dst")), false);
            throw new DeviceFileException(e.Message);
        }
    }

    /// <summary>
    /// For example "a.txt" and "b/a.txt" give "a.txt → b/a.txt".
    /// </summary>
    private static string Detail(string path, string dst) => dst.Length > 0 ? path + " → " + dst : path;

    /// <summary>
    /// A missing or mistyped value reads as empty, 0 or false here and below, and never throws.
    /// </summary>
    private static string Str(JsonObject a, string k) => a[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private static int Int(JsonObject a, string k) => a[k] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;

    private static bool Bool(JsonObject a, string k) => a[k] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>The confined full path, or the error the AI reads.</summary>
    private string Inside(string path) =>
        folders.Resolve(path) ?? throw new DeviceFileException(path.Length == 0 ? "path_required" : "outside_shared_folders: " + path);

    private static JsonObject Entry(FileSystemInfo i) => new()
    {
        ["name"] = i.Name,
        ["path"] = i.FullName,
        ["dir"] = i is DirectoryInfo,
        ["size"] = i is FileInfo f ? f.Length : 0,
        ["modified"] = i.LastWriteTimeUtc.ToString("O"),
    };

    private JsonObject List(string path)
    {
        // An empty path lists the shared folders that still exist, without the total and truncated
        // fields.
        if (path.Length == 0)   // the shared folders themselves
            return new JsonObject { ["entries"] = new JsonArray([.. folders.Roots.Where(Directory.Exists).Select(r => (JsonNode)Entry(new DirectoryInfo(r)))]) };
        var full = Inside(path);
        if (!Directory.Exists(full)) throw new DeviceFileException("not_a_folder: " + path);
        // Folders come first, then names ignoring case. The whole list is built so "total" counts
        // every entry even when only ListMax are returned.
        var all = new DirectoryInfo(full).EnumerateFileSystemInfos()
            .OrderBy(i => i is DirectoryInfo ? 0 : 1).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
        return new JsonObject
        {
            ["path"] = full,
            ["entries"] = new JsonArray([.. all.Take(ListMax).Select(i => (JsonNode)Entry(i))]),
            ["total"] = all.Count,
            ["truncated"] = all.Count > ListMax,
        };
    }

    private JsonObject Info(string path)
    {
        var full = Inside(path);
        FileSystemInfo i = Directory.Exists(full) ? new DirectoryInfo(full) : new FileInfo(full);
        if (!i.Exists) throw new DeviceFileException("not_found: " + path);
        return Entry(i);
    }

    private JsonObject Read(string path, int offset)
    {
        var full = Inside(path);
        if (!File.Exists(full)) throw new DeviceFileException("not_found: " + path);
        var bytes = File.ReadAllBytes(full);
        // A NUL in the first 8000 bytes marks the file as binary, and only its size is returned.
        var sniff = bytes.AsSpan(0, Math.Min(bytes.Length, 8000));
        if (sniff.Contains((byte)0))
            return new JsonObject { ["path"] = full, ["binary"] = true, ["size"] = bytes.Length };
        var text = new UTF8Encoding(false).GetString(bytes);
        // The offset counts characters of the decoded text, not bytes. It is clamped so one past
        // the end yields empty content. For a 250,000-character text, offset 0 returns 200,000
        // with truncated true; offset 200,000 returns the last 50,000 with truncated false.
        offset = Math.Clamp(offset, 0, text.Length);
        var take = Math.Min(ReadMax, text.Length - offset);
        return new JsonObject
        {
            ["path"] = full,
            ["content"] = text.Substring(offset, take),
            ["offset"] = offset,
            ["size"] = bytes.Length,
            ["truncated"] = offset + take < text.Length,
        };
    }

    private JsonObject Search(string path, string query)
    {
        // A blank query is refused. Matching uses the trimmed query, but the reply carries it as
        // given.
        if (query.Trim().Length == 0) throw new DeviceFileException("query_required");
        var roots = path.Length == 0 ? folders.Roots.ToList() : [Inside(path)];
        var hits = new JsonArray();
        var total = 0;
        // Entries that are reparse points are neither listed nor entered, and folders that cannot
        // be read are passed over.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var root in roots.Where(Directory.Exists))
            foreach (var i in new DirectoryInfo(root).EnumerateFileSystemInfos("*", options))
            {
                if (!i.Name.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                // Every match is counted, though only the first ListMax are kept.
                if (++total <= ListMax) hits.Add(Entry(i));
            }
        return new JsonObject { ["query"] = query, ["entries"] = hits, ["total"] = total, ["truncated"] = total > ListMax };
    }

    private JsonObject Mkdir(string path)
    {
        var full = Inside(path);
        // Only a file in the way is an error. An existing folder succeeds unchanged.
        if (File.Exists(full)) throw new DeviceFileException("exists: " + path);
        Directory.CreateDirectory(full);
        return new JsonObject { ["path"] = full };
    }

    /// <summary>The bytes a write carries: text, or base64 with <c>"encoding": "base64"</c>.</summary>
    private static byte[] Content(JsonObject args)
    {
        var content = Str(args, "content");
        // Any encoding other than "base64" is taken as UTF-8 text without a BOM. The limit applies
        // to the decoded bytes, 20 << 20 = 20,971,520.
        var bytes = Str(args, "encoding") == "base64" ? Convert.FromBase64String(content) : new UTF8Encoding(false).GetBytes(content);
        if (bytes.Length > WriteMax) throw new DeviceFileException("too_large");
        return bytes;
    }

    /// <summary>The files each task created, the only ones its later batches may append to.</summary>
    private readonly Dictionary<string, HashSet<string>> _created = [];

    /// <summary>A new file, or more bytes at the end of one this task created (<c>"append": true</c>), so a
    /// large file arrives in batches.</summary>
    private JsonObject Write(string taskId, string path, JsonObject args)
    {
        var full = Inside(path);
        var bytes = Content(args);
        if (Directory.Exists(full)) throw new DeviceFileException("is_a_folder: " + path);
        // Asking to append to a file that does not exist yet creates it.
        var append = Bool(args, "append") && File.Exists(full);
        // Check, write and record happen under one lock, so two writes on this instance cannot
        // both pass the check for the same file.
        lock (_created)
        {
            // Appending is allowed only to files this same task created. Any other existing file
            // has to go through edit, which is destructive and asked first.
            if (append && !(_created.TryGetValue(taskId, out var mine) && mine.Contains(full)))
                throw new DeviceFileException("exists: " + path + " (edit changes an existing file)");
            if (!append && File.Exists(full)) throw new DeviceFileException("exists: " + path + " (edit changes an existing file)");
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            // CreateNew fails rather than overwrite if the file appeared after the check.
            using (var f = new FileStream(full, append ? FileMode.Append : FileMode.CreateNew, FileAccess.Write))
                f.Write(bytes);
            // The record lives in memory only, for this instance.
            if (!_created.TryGetValue(taskId, out var set)) _created[taskId] = set = [];
            set.Add(full);
        }
        return new JsonObject { ["path"] = full, ["size"] = new FileInfo(full).Length };
    }

    /// <summary>The whole new content, or one exact <c>old</c> text replaced by <c>new</c>.</summary>
    private JsonObject Edit(string path, JsonObject args)
    {
        var full = Inside(path);
        if (!File.Exists(full)) throw new DeviceFileException("not_found: " + path);
        if (args.ContainsKey("old"))
        {
            var text = File.ReadAllText(full);
            var old = Str(args, "old");
            // An empty old text never matches.
            var at = old.Length == 0 ? -1 : text.IndexOf(old, StringComparison.Ordinal);
            if (at < 0) throw new DeviceFileException("old_text_not_found");
            // The second search starts after the first match. Another hit means the replacement is
            // ambiguous, so nothing is written.
            if (text.IndexOf(old, at + old.Length, StringComparison.Ordinal) >= 0) throw new DeviceFileException("old_text_not_unique");
            // The file is written back as UTF-8 without a BOM.
            File.WriteAllText(full, text[..at] + Str(args, "new") + text[(at + old.Length)..], new UTF8Encoding(false));
        }
        else File.WriteAllBytes(full, Content(args));
        return new JsonObject { ["path"] = full, ["size"] = new FileInfo(full).Length };
    }

    private (string From, string To) Pair(string path, string dst)
    {
        var from = Inside(path);
        if (!File.Exists(from) && !Directory.Exists(from)) throw new DeviceFileException("not_found: " + path);
        // A shared folder itself cannot be copied or moved.
        if (folders.Roots.Any(r => string.Equals(r, from, StringComparison.Ordinal))) throw new DeviceFileException("shared_folder_itself: " + path);
        if (dst.Length == 0) throw new DeviceFileException("dst_required");
        var to = Inside(dst);
        // A destination that is an existing folder receives the item under its own name. Moving
        // "a/x.txt" to folder "b" gives "b/x.txt".
        if (Directory.Exists(to)) to = Path.Combine(to, Path.GetFileName(from));
        // Nothing is ever overwritten.
        if (File.Exists(to) || Directory.Exists(to)) throw new DeviceFileException("exists: " + to);
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        return (from, to);
    }

    private JsonObject Copy(string path, string dst)
    {
        var (from, to) = Pair(path, dst);
        // The trailing separator keeps "/a/bc" from counting as inside "/a/b".
        if (Directory.Exists(from) && to.StartsWith(from.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new DeviceFileException("inside_itself: " + dst);
        if (Directory.Exists(from)) CopyTree(from, to);
        else File.Copy(from, to);
        return new JsonObject { ["path"] = from, ["dst"] = to };
    }

    private static void CopyTree(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        // Files first, then each subfolder recursively. File.Copy here does not overwrite.
        foreach (var f in Directory.EnumerateFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)));
        foreach (var d in Directory.EnumerateDirectories(src)) CopyTree(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    private JsonObject Move(string path, string dst)
    {
        var (from, to) = Pair(path, dst);
        if (Directory.Exists(from)) Directory.Move(from, to);
        else File.Move(from, to);
        return new JsonObject { ["path"] = from, ["dst"] = to };
    }

    private JsonObject Delete(string path)
    {
        var full = Inside(path);
        if (!File.Exists(full) && !Directory.Exists(full)) throw new DeviceFileException("not_found: " + path);
        // A shared folder is unshared, never deleted.
        if (folders.Roots.Any(r => string.Equals(r, full, StringComparison.Ordinal))) throw new DeviceFileException("shared_folder_itself: " + path);
        trash.Put(full);
        return new JsonObject { ["path"] = full, ["trash"] = true };
    }
}
