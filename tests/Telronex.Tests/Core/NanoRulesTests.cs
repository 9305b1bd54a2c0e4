/*
 * Checks the offline model manager. A free-space function reporting 1000 makes DownloadAsync fail
 * with a disk error before any engine folder exists. The engine process writes its pid to
 * engine.pid, is gone once its manager is disposed, and is stopped by the next manager's
 * ServerAsync if it was left running.
 */
using System.Diagnostics;
using Telronex.Core.I18n;
using Telronex.Core.Nano;
using Telronex.Tests.Support;

namespace Telronex.Tests.Core;

// The rules the offline model (J30) rests on: the free-disk check before anything is fetched, and the engine's
// process, which never outlives its owner and is stopped from its pid file after a crash.
public class NanoRulesTests
{
    [Fact]
    public async Task AFullDiskIsRefusedBeforeAnythingIsFetched()
    {
        var (api, _, _) = await TestServer.SignedInAsync();
        var root = Directory.CreateTempSubdirectory("telronex-nano").FullName;
        // The free argument replaces the disk-space check; a reading of 1000 must make the
        // download fail.
        using var nano = new NanoManager(root, api, free: _ => 1000);
        var e = await Assert.ThrowsAsync<NanoException>(() => nano.DownloadAsync());
        Assert.Equal(NanoError.Disk, e.Error);
        Assert.Equal(NanoError.Disk, nano.Status.Error);
        // In English the error text is expected to come out as the key itself, nano.err.disk.
        Assert.Equal("nano.err.disk", NanoText.Error(Lang.En, nano.LastError, 1));
        Assert.False(nano.IsUsable);
        Assert.False(Directory.Exists(Path.Combine(root, "engine")));
    }

    [Fact]
    public async Task TheEngineStopsWithItsOwnerAndAnOrphanIsStoppedOnTheNextStart()
    {
        var (api, _, _) = await TestServer.SignedInAsync();
        var root = Directory.CreateTempSubdirectory("telronex-nano").FullName;
        var pidFile = Path.Combine(root, "engine.pid");
        int first;
        using (var nano = new NanoManager(root, api))
        {
            await nano.DownloadAsync();
            var server = await nano.ServerAsync();
            // The reply must contain the user's question, and the pid file is read while the
            // server is still running.
            var answer = await server.ChatAsync([new NanoTurn("user", "rules\n\nWhere is the shop?")], null, 600);
            Assert.Contains("Where is the shop?", answer.Text);
            first = int.Parse(File.ReadAllText(pidFile));
        }
        // Disposing the manager removes the pid file and ends the process.
        Assert.False(File.Exists(pidFile));
        Assert.True(Gone(first));

        // orphanNano is only disposed when the method ends, so its engine is still running when
        // the next manager starts.
        using var orphanNano = new NanoManager(root, api);
        await orphanNano.ServerAsync();                                    // a crash leaves this one running
        var orphan = int.Parse(File.ReadAllText(pidFile));
        using (var next = new NanoManager(root, api))
        {
            await next.ServerAsync();
            // The new start writes a different pid, and the earlier process must be gone.
            Assert.NotEqual(orphan, int.Parse(File.ReadAllText(pidFile)));
            Assert.True(Gone(orphan));
        }
    }

    /// <summary>
    /// A pid that no longer exists makes GetProcessById throw ArgumentException, which counts as
    /// gone; otherwise it waits up to five seconds for the process to exit.
    /// </summary>
    static bool Gone(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return p.WaitForExit(5000); }
        catch (ArgumentException) { return true; }
    }
}
