/*
 * Builds a throwaway shared-folder layout in a temp directory and runs file steps through
 * DeviceFiles. It checks that every refused step throws DeviceFileException with a coded message,
 * is logged as failed, and leaves the shared file unchanged. Deletes are checked against the
 * trash's files and info subfolders. The last test runs a whole task through DeviceLoop with an
 * owner who refuses, and confirms that the server records the refusal.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using Telronex.Core.Device;
using Telronex.Tests.Support;

namespace Telronex.Tests.Core;

// The rules the device bridge (J29) rests on: every step confined to the shared folders, nothing overwritten or
// removed without its own step, a delete into the XDG trash, and a refused step left undone.
public class DeviceRulesTests
{
    /// <summary>
    /// Type info for reading server replies as a raw JsonElement, taken from the default serializer
    /// options.
    /// </summary>
    static readonly JsonTypeInfo<JsonElement> Json = (JsonTypeInfo<JsonElement>)JsonSerializerOptions.Default.GetTypeInfo(typeof(JsonElement));

    /// <summary>
    /// Creates a temp root holding a shared folder with a.txt, a sibling private folder with
    /// secret.txt, and, inside shared, a symbolic link pointing at that private file. Only shared
    /// is registered, and Add must return the same full path; DeviceFolders is given the data
    /// subfolder and the trash sits under Trash.
    /// </summary>
    static (DeviceFolders Folders, DeviceFiles Files, string Shared, string Trash) Shared()
    {
        var tmp = Directory.CreateTempSubdirectory("telronex-dev").FullName;
        var shared = Directory.CreateDirectory(Path.Combine(tmp, "shared")).FullName;
        Directory.CreateDirectory(Path.Combine(tmp, "private"));
        File.WriteAllText(Path.Combine(tmp, "private", "secret.txt"), "no");
        File.WriteAllText(Path.Combine(shared, "a.txt"), "a");
        // This link is what lets a test check that a path lying inside shared but resolving
        // outside it is refused.
        File.CreateSymbolicLink(Path.Combine(shared, "link.txt"), Path.Combine(tmp, "private", "secret.txt"));
        var folders = new DeviceFolders(Path.Combine(tmp, "data"));
        Assert.Equal(shared, folders.Add(shared));
        return (folders, new DeviceFiles(folders, new XdgTrash(Path.Combine(tmp, "Trash"))), shared, Path.Combine(tmp, "Trash"));
    }

    [Theory]
    [InlineData("read", "../private/secret.txt", "outside_shared_folders")]   // out through ..
    [InlineData("read", "link.txt", "outside_shared_folders")]                // out through a link
    [InlineData("read", "", "path_required")]
    [InlineData("write", "a.txt", "exists")]                                  // a write never overwrites
    [InlineData("delete", ".", "shared_folder_itself")]
    [InlineData("read", "gone.txt", "not_found")]
    public void StepsOutsideOrAgainstTheRulesFailAndAreLogged(string action, string path, string error)
    {
        var (folders, files, shared, _) = Shared();
        // Empty input stays empty so that the path_required case reaches Exec. Any other path is
        // made absolute from shared, so ../private/secret.txt resolves to the private file outside
        // the shared folder.
        var full = path.Length == 0 ? "" : Path.GetFullPath(Path.Combine(shared, path));
        // Content is included in every case so the write step has something to write.
        var e = Assert.Throws<DeviceFileException>(() => files.Exec("t1", action, new JsonObject { ["path"] = full, ["content"] = "x" }));
        // StartsWith lets the message carry detail after the error code.
        Assert.StartsWith(error, e.Message);
        // Only one step ran, so the first activity entry is that step, and it must be logged with
        // Ok false.
        Assert.False(folders.Activity(1)[0].Ok);
        // a.txt still holding "a" shows that the failed step changed nothing.
        Assert.Equal("a", File.ReadAllText(Path.Combine(shared, "a.txt")));
    }

    [Fact]
    public void AFolderIsNotCopiedIntoItself()
    {
        var (_, files, shared, _) = Shared();
        var dir = Directory.CreateDirectory(Path.Combine(shared, "docs")).FullName;
        // Source and destination are the same folder.
        var e = Assert.Throws<DeviceFileException>(() => files.Exec("t1", "copy", new JsonObject { ["path"] = dir, ["dst"] = dir }));
        Assert.StartsWith("inside_itself", e.Message);
        // The folder staying empty shows that no partial copy was made.
        Assert.Empty(Directory.EnumerateFileSystemEntries(dir));
    }

    [Fact]
    public void DeletesGoToTheXdgTrashUnderFreeNames()
    {
        var (_, files, shared, trash) = Shared();
        var dir = Directory.CreateDirectory(Path.Combine(shared, "my docs")).FullName;
        // Two rounds recreate and delete a file with the same name, so the second delete meets a
        // name that is already taken in the trash.
        foreach (var _ in new[] { 1, 2 })
        {
            File.WriteAllText(Path.Combine(dir, "b.txt"), "b");
            files.Exec("t1", "delete", new JsonObject { ["path"] = Path.Combine(dir, "b.txt") });
        }
        // The first delete keeps its name and the second gets .1 appended; that second entry's
        // trashinfo records the original path with the space percent-encoded.
        Assert.True(File.Exists(Path.Combine(trash, "files", "b.txt")));
        Assert.True(File.Exists(Path.Combine(trash, "files", "b.txt.1")));
        Assert.Contains("Path=" + shared + "/my%20docs/b.txt", File.ReadAllText(Path.Combine(trash, "info", "b.txt.1.trashinfo")));
        Assert.False(File.Exists(Path.Combine(dir, "b.txt")));
    }

    /// <summary>
    /// A device host that records every approval request and answers each with the fixed decision;
    /// its other callbacks do nothing.
    /// </summary>
    sealed class Owner(Decision answer) : IDeviceHost
    {
        public List<ApprovalAsk> Asked { get; } = [];
        public void Revoked() { }
        public void LimitHit(DeviceLimit limit) { }
        public void LimitCleared() { }
        public void SignedOut() { }
        public Task<Decision> AskAsync(ApprovalAsk ask, CancellationToken ct) { Asked.Add(ask); return Task.FromResult(answer); }
    }

    [Fact]
    public async Task ARefusedDeleteIsLeftUndoneAndTheServerHearsIt()
    {
        var (api, _, token) = await TestServer.SignedInAsync();
        var (folders, files, shared, _) = Shared();
        var owner = new Owner(Decision.Refuse);
        var loop = new DeviceLoop(new DeviceInfo("core-pc", "Core PC", "tests", "tests"), new DeviceLink(api), folders, files, owner, () => token);
        // PresenceAsync must return true before the chat goal is sent.
        Assert.True(await loop.PresenceAsync());
        var goal = "In my files: delete a.txt";
        // The chat reply carries remote.task_id, the server task that the loop then runs.
        var reply = await api.PostJsonAsync("assistant/chat", new JsonObject { ["message"] = goal }, Json);
        var id = reply.GetProperty("remote").GetProperty("task_id").GetInt32();

        // The task id goes in as a JSON value, together with the goal and the language.
        await loop.RunTaskAsync(new FilesTask(JsonValue.Create(id), goal, "en"));

        // Exactly one approval was asked for, naming a.txt's full path, and because it was refused
        // the file is still there.
        Assert.Equal(Path.Combine(shared, "a.txt"), Assert.Single(owner.Asked).Path);
        Assert.True(File.Exists(Path.Combine(shared, "a.txt")));
        var task = await api.GetAsync("assistant/remote-task/" + id, Json);
        // The task still ends as done, with a result naming the failed delete and a decision whose
        // ok is false.
        Assert.Equal("done", task.GetProperty("status").GetString());
        Assert.Contains("delete failed", task.GetProperty("result").GetString());
        Assert.False(task.GetProperty("decision").GetProperty("ok").GetBoolean());
    }
}
