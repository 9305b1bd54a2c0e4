using System.Reflection;
using Gtk;

namespace Telronex.Tests.Support;

// The desktop program started from its own entry on a thread of its own, through the toolkit stand-in's main loop,
// against the stand-in server. Tests look at it through the widget tree and act on it on the loop's thread.
public static class DeskApp
{
    private static Thread? _thread;
    public static int? ExitCode { get; private set; }

    public static void Start(params string[] args)
    {
        TestServer.EnsureStarted();
        DesktopShell.EnsureStarted();
        var entry = Assembly.Load("Telronex.Desk").EntryPoint!;
        // A background thread does not keep the test process alive if the program never returns.
        // The entry's int result becomes the exit code.
        _thread = new Thread(() => ExitCode = (int)entry.Invoke(null, [args])!) { IsBackground = true };
        _thread.Start();
    }

    public static bool Join(TimeSpan wait) => _thread!.Join(wait);

    /// <summary>Runs <paramref name="work"/> on the program's main loop and waits for it.</summary>
    public static T OnLoop<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>();
        GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT, () =>
        {
            // A failure inside the work reaches the waiting caller, wrapped by Wait in an
            // AggregateException.
            try { done.SetResult(work()); } catch (Exception e) { done.SetException(e); }
            // Returning false removes the idle source, so the work runs once.
            return false;
        });
        return done.Task.Wait(TimeSpan.FromSeconds(20)) ? done.Task.Result : throw new TimeoutException("the main loop did not run the work");
    }

    public static void OnLoop(Action work) => OnLoop(() => { work(); return 0; });

    /// <summary>Waits until a widget in a shown window matches, then hands it on (found on the loop's thread).</summary>
    public static T WaitFor<T>(Func<T, bool> match, int seconds = 20) where T : Widget
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            // The lazy walk from All and the match both run on the loop's thread.
            var hit = OnLoop(() => Window.ListToplevels().Where(w => w.GetVisible()).SelectMany(All).OfType<T>().FirstOrDefault(match));
            if (hit is not null) return hit;
            Thread.Sleep(100);
        }
        // On a timeout the message lists every label and button shown, to show what was there
        // instead.
        throw new TimeoutException($"no {typeof(T).Name} as asked appeared in: " + OnLoop(() => string.Join(" ",
            Window.ListToplevels().Where(w => w.GetVisible()).SelectMany(All).Select(w => w is Label l ? "'" + l.GetLabel() + "'" : w is Button b ? "[" + b.GetLabel() + "]" : ""))));
    }

    /// <summary>
    /// Depth-first, root first. It is lazy, so it must be run through on the loop's thread.
    /// </summary>
    public static IEnumerable<Widget> All(Widget root)
    {
        yield return root;
        for (var c = root.GetFirstChild(); c is not null; c = c.GetNextSibling())
            foreach (var w in All(c)) yield return w;
    }

    public static Button Button(string label) => WaitFor<Button>(b => b.GetLabel() == label && b.GetVisible());
}
