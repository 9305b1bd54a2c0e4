/*
 * Tests local code mode on throwaway temp folders. The agent's steps come from the test server
 * through ServerStepClient, while the shell, the preview server, the change log and the risk
 * checks act on the folder itself.
 */
using Telronex.Core.Code.Local;
using Telronex.Tests.Support;

namespace Telronex.Tests.Core;

// J72 local mode, as the code view joins it: the agent's tool loop decided by the server (ServerStepClient) runs
// the tools on this machine's folder; the real bash; the loopback preview with live reload; changes with undo; risk checks.
public class CodeLocalTests
{
    /// <summary>
    /// Creates a fresh temp subdirectory with the prefix "code" and writes each given file into it
    /// by name. Called with no files, it gives an empty folder.
    /// </summary>
    static string Folder(params (string Name, string Text)[] files)
    {
        var dir = Directory.CreateTempSubdirectory("code").FullName;
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(dir, name), text);
        return dir;
    }

    /// <summary>
    /// The handlers are attached before SendAsync. Since end starts as "none", the null check shows
    /// that Ended fired with null. Only list_dir ran, and the agent's conversation id appears in
    /// the server's list.
    /// </summary>
    [Fact]
    public async Task TheServerDecidesAndTheToolsRunHere()
    {
        var (api, _, _) = await TestServer.SignedInAsync();
        using var agent = new LocalAgent(Folder(("index.html", "<h1>Hi</h1>"), ("app.js", "")), new ServerStepClient(api, "en"), "dev-1");
        var said = new List<string>();
        var ran = new List<string>();
        string? end = "none";
        agent.Said += said.Add;
        agent.ToolFinished += (call, r) => ran.Add(call.Tool);
        agent.Ended += e => end = e;
        await agent.SendAsync("What is in my folder?");
        Assert.Null(end);
        Assert.Equal(["list_dir"], ran);
        Assert.Contains(said, s => s.Contains("index.html") && s.Contains("app.js"));
        Assert.Contains(await new ServerStepClient(api, "en").ConversationsAsync(), c => c.Id == agent.ConversationId);
    }

    /// <summary>
    /// The shell keeps its working directory between runs: after "cd sub", Cwd is root/sub. "exit
    /// 3" must give a non-zero exit code.
    /// </summary>
    [Fact]
    public async Task BashRunsInTheFolderAndKeepsItsDirectory()
    {
        var ws = new Workspace(Folder());
        var shell = new Shell(ws);
        var r = await shell.RunAsync("mkdir sub && cd sub && echo hello > a.txt && cat a.txt", 30);
        Assert.Equal(0, r.ExitCode);
        Assert.Contains("hello", r.Output);
        Assert.Equal(Path.Combine(ws.Root, "sub"), shell.Cwd);
        Assert.NotEqual(0, (await shell.RunAsync("exit 3", 30)).ExitCode);
    }

    /// <summary>
    /// A path that climbs out of the folder gets 404. Rewriting index.html has to raise Reloaded
    /// within 10 seconds, or WaitAsync throws and the test fails.
    /// </summary>
    [Fact]
    public async Task PreviewServesOnLoopbackAndReloadsOnChange()
    {
        var dir = Folder(("index.html", "<html><body><p>one</p></body></html>"));
        using var preview = new Preview(new Workspace(dir));
        var url = preview.Open(dir);
        Assert.StartsWith("http://127.0.0.1:", url);
        using var http = new HttpClient();
        Assert.Contains("<p>one</p>", await http.GetStringAsync(url));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.GetAsync(preview.Origin + "/../../etc/passwd")).StatusCode);
        var reloaded = new TaskCompletionSource();
        preview.Reloaded += () => reloaded.TrySetResult();
        File.WriteAllText(Path.Combine(dir, "index.html"), "<p>two</p>");
        await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Undo takes a path relative to the folder and restores "old". UndoAll deletes b.txt because
    /// the change log created it. Risk.Command names a risk for "rm -rf *" but not for "ls -1", and
    /// a path under ~ counts as leaving the folder.
    /// </summary>
    [Fact]
    public void ChangesAreUndoneAndRisksNamed()
    {
        var dir = Folder(("a.txt", "old"));
        var ws = new Workspace(dir);
        var changes = new Changes(ws);
        changes.Write(Path.Combine(dir, "a.txt"), "new");
        changes.Write(Path.Combine(dir, "b.txt"), "made");
        Assert.Contains("+new", Changes.Diff("a.txt", "old", "new"));
        Assert.True(changes.Undo("a.txt"));
        Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "a.txt")));
        changes.UndoAll();
        Assert.False(File.Exists(Path.Combine(dir, "b.txt")));
        Assert.NotNull(Risk.Command("rm -rf *"));
        Assert.Null(Risk.Command("ls -1"));
        Assert.True(Risk.LeavesFolder("cat ~/.ssh/id_rsa", ws));
        Assert.False(Risk.LeavesFolder("cat a.txt", ws));
    }
}
