using System.Diagnostics;
using Tmds.DBus.Protocol;

namespace Telronex.Tests.Support;

// The desktop shell's stand-in (stubs/DesktopShell: tray watcher and global-shortcuts portal) in this process, on a
// session bus of the run's own when none is set (Debian's dbus-daemon, ended with the run). Started before the
// program, which looks for them at its start.
public static class DesktopShell
{
    private static readonly Lazy<bool> Started = new(Start);

    public static void EnsureStarted() => _ = Started.Value;

    private static bool Start()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS")))
        {
            // With --fork the launcher prints the bus address, then the daemon's pid, and exits
            // while the daemon keeps running, so WaitForExit does not block.
            using var daemon = Process.Start(new ProcessStartInfo("dbus-daemon", "--session --fork --print-address=1 --print-pid=1") { RedirectStandardOutput = true })!;
            var address = daemon.StandardOutput.ReadLine()!;
            var pid = int.Parse(daemon.StandardOutput.ReadLine()!);
            daemon.WaitForExit();
            Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", address);
            // The daemon outlives the launcher, so it is killed when the run ends;
            // ArgumentException means it is already gone.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { } };
        }
        var entry = System.Reflection.Assembly.Load("DesktopShell").EntryPoint!;
        new Thread(() => entry.Invoke(null, [Array.Empty<string>()])) { IsBackground = true }.Start();
        for (var i = 0; ; i++)
        {
            // Up to 100 retries, 100 ms apart. A call still unanswered after 5 seconds returns
            // false rather than retrying.
            try { return CallAsync("Items").Wait(TimeSpan.FromSeconds(5)); }
            catch (AggregateException) when (i < 100) { Thread.Sleep(100); }   // not on the bus yet
        }
    }

    /// <summary>A control call of the stand-in (Activate id, Take/Free trigger, Items): what it did, as it says it.</summary>
    public static async Task<string> CallAsync(string member, string? arg = null)
    {
        // Each call opens its own connection and closes it.
        using var bus = new DBusConnection(DBusAddress.Session!);
        await bus.ConnectAsync();
        var w = bus.GetMessageWriter();
        MessageBuffer call;
        try
        {
            w.WriteMethodCallHeader("org.freedesktop.portal.Desktop", "/com/telronex/DesktopShell", "com.telronex.DesktopShell", member, arg is null ? null : "s");
            if (arg is not null) w.WriteString(arg);
            call = w.CreateMessage();
        }
        finally { w.Dispose(); }
        return await bus.CallMethodAsync(call, (m, _) => m.GetBodyReader().ReadString());
    }
}
