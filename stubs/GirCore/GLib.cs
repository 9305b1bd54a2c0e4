// Stands in for GirCore's GLib bindings: the main context and its idle/timeout sources (one thread runs
// them, any thread may add them), the synchronization context that `await` posts back through, and the
// small value types the desktop uses (Bytes, Variant, VariantType, DateTime, GException, user dirs).
namespace GLib;

public delegate bool SourceFunc();

public static class Constants
{
    public const int PRIORITY_HIGH = -100;
    public const int PRIORITY_DEFAULT = 0;
    public const int PRIORITY_HIGH_IDLE = 100;
    public const int PRIORITY_DEFAULT_IDLE = 200;
    public const int PRIORITY_LOW = 300;
}

/// <summary>The one main context: sources ordered by priority, then by when they became due.</summary>
public sealed class MainContext
{
    sealed class Source
    {
        public uint Id;
        public int Priority;
        public long Due;          // Environment.TickCount64 when ready (idle: 0)
        public uint Interval;     // timeout interval in ms; 0 for idle
        public long Seq;
        public SourceFunc Func = null!;
        public bool Removed;
    }

    static readonly MainContext _default = new();
    public static MainContext Default() => _default;
    /// <summary>
    /// Every thread gets the one shared context here, while GLib's GetThreadDefault gives the
    /// context pushed for the calling thread.
    /// </summary>
    public static MainContext GetThreadDefault() => _default;

    readonly object _lock = new();
    readonly Dictionary<uint, Source> _sources = new();
    uint _nextId;
    long _seq;
    int _owner = -1;

    /// <summary>The thread that runs the loop (the one that called Run), or -1 before that.</summary>
    public int OwnerThread => _owner;
    public bool IsOwner() => _owner == Environment.CurrentManagedThreadId;
    internal void Acquire() => _owner = Environment.CurrentManagedThreadId;

    public uint Add(int priority, uint intervalMs, SourceFunc func)
    {
        ArgumentNullException.ThrowIfNull(func);
        lock (_lock)
        {
            var s = new Source
            {
                Id = ++_nextId, Priority = priority, Interval = intervalMs, Func = func, Seq = ++_seq,
                Due = intervalMs == 0 ? 0 : Environment.TickCount64 + intervalMs,
            };
            _sources[s.Id] = s;
            Monitor.PulseAll(_lock);
            return s.Id;
        }
    }

    public bool Remove(uint id)
    {
        lock (_lock)
        {
            if (!_sources.Remove(id, out var s)) return false;
            s.Removed = true;
            return true;
        }
    }

    public bool Pending()
    {
        lock (_lock) return Ready(Environment.TickCount64) != null;
    }

    Source? Ready(long now)
    {
        Source? best = null;
        foreach (var s in _sources.Values)
        {
            if (s.Due > now) continue;
            if (best == null || s.Priority < best.Priority || (s.Priority == best.Priority && s.Seq < best.Seq))
                best = s;
        }
        return best;
    }

    /// <summary>Runs one ready source; with mayBlock waits (up to maxWaitMs) until one is ready or a source is added.</summary>
    public bool Iteration(bool mayBlock, int maxWaitMs = 50)
    {
        // Each call runs at most one source, and a blocking wait ends after maxWaitMs and returns
        // false if nothing became ready; GLib's iteration dispatches every ready source of the top
        // priority and can block without limit.
        Source? run;
        lock (_lock)
        {
            var now = Environment.TickCount64;
            run = Ready(now);
            if (run == null)
            {
                if (!mayBlock) return false;
                long wait = maxWaitMs;
                foreach (var s in _sources.Values)
                    wait = Math.Min(wait, Math.Max(0, s.Due - now));
                if (wait > 0) Monitor.Wait(_lock, (int)wait);
                run = Ready(Environment.TickCount64);
                if (run == null) return false;
            }
        }
        bool again;
        try { again = run.Func(); }
        catch (Exception e)
        {
            // GirCore reports a throwing callback and goes on; the loop must not die with it.
            Console.Error.WriteLine("GLib source callback: " + e);
            again = false;
        }
        lock (_lock)
        {
            if (run.Removed) return true;
            if (again)
            {
                run.Seq = ++_seq;
                if (run.Interval > 0) run.Due = Environment.TickCount64 + run.Interval;
            }
            else
                _sources.Remove(run.Id);
        }
        return true;
    }

    public void Wakeup()
    {
        lock (_lock) Monitor.PulseAll(_lock);
    }

    /// <summary>
    /// GLib's Invoke calls func at once when the calling thread owns the context; here it is always
    /// queued as a default-priority source.
    /// </summary>
    public void Invoke(SourceFunc func) => Add(Constants.PRIORITY_DEFAULT, 0, func);
}

public sealed class MainLoop
{
    readonly MainContext _ctx;
    volatile bool _running;
    public MainLoop(MainContext? ctx = null, bool isRunning = false) { _ctx = ctx ?? MainContext.Default(); _running = isRunning; }
    public static MainLoop New(MainContext? ctx, bool isRunning) => new(ctx, isRunning);
    public bool IsRunning() => _running;
    public MainContext GetContext() => _ctx;

    public void Run()
    {
        _running = true;
        _ctx.Acquire();
        while (_running) _ctx.Iteration(true);
    }

    public void Quit() { _running = false; _ctx.Wakeup(); }
}

/// <summary>Posts continuations to the main context, the way GirCore's GLibSynchronizationContext does.</summary>
public sealed class GLibSynchronizationContext : SynchronizationContext
{
    public override void Post(SendOrPostCallback d, object? state)
        => MainContext.Default().Add(Constants.PRIORITY_DEFAULT, 0, () => { d(state); return false; });

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (MainContext.Default().IsOwner()) { d(state); return; }
        using var done = new ManualResetEventSlim();
        Exception? error = null;
        Post(_ => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } }, null);
        done.Wait();
        if (error != null) throw error;
    }

    public override SynchronizationContext CreateCopy() => this;
}

public static class Functions
{
    public static uint IdleAdd(int priority, SourceFunc function) => MainContext.Default().Add(priority, 0, function);
    /// <summary>
    /// GLib's once variant calls its function a single time; here a callback that returns true
    /// keeps running like any idle source.
    /// </summary>
    public static uint IdleAddOnce(SourceFunc function) => IdleAdd(Constants.PRIORITY_DEFAULT_IDLE, function);
    public static uint TimeoutAdd(int priority, uint interval, SourceFunc function)
        => MainContext.Default().Add(priority, Math.Max(1, interval), function);
    public static uint TimeoutAddSeconds(int priority, uint interval, SourceFunc function)
        => MainContext.Default().Add(priority, Math.Max(1, interval * 1000), function);
    public static bool SourceRemove(uint tag) => MainContext.Default().Remove(tag);

    public static string MarkupEscapeText(string text, long length = -1)
    {
        if (length >= 0 && length < text.Length) text = text[..(int)length];
        return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
    }

    public static string? GetUserSpecialDir(UserDirectory directory)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The result is the home folder plus a fixed English name, and PublicShare and Templates
        // give null; GLib reads the user's configured directories.
        var name = directory switch
        {
            UserDirectory.DirectoryDesktop => "Desktop",
            UserDirectory.DirectoryDocuments => "Documents",
            UserDirectory.DirectoryDownload => "Downloads",
            UserDirectory.DirectoryMusic => "Music",
            UserDirectory.DirectoryPictures => "Pictures",
            UserDirectory.DirectoryVideos => "Videos",
            _ => null,
        };
        return name == null ? null : Path.Combine(home, name);
    }

    public static string GetUserDataDir()
        => Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } d ? d
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");

    public static string GetUserConfigDir() => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    public static string GetHomeDir() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public static string? Getenv(string name) => Environment.GetEnvironmentVariable(name);
    /// <summary>
    /// A fixed name comes back and both setters ignore their argument, unlike GLib, where a set
    /// name is read back.
    /// </summary>
    public static string GetPrgname() => "telronex";
    public static void SetPrgname(string name) { }
    public static void SetApplicationName(string name) { }
}

public static class Source
{
    public static bool Remove(uint tag) => Functions.SourceRemove(tag);
}

public static class Timeout
{
    public static uint Add(uint interval, SourceFunc function) => Functions.TimeoutAdd(Constants.PRIORITY_DEFAULT, interval, function);
    public static uint AddSeconds(uint interval, SourceFunc function) => Functions.TimeoutAddSeconds(Constants.PRIORITY_DEFAULT, interval, function);
}

public static class Idle
{
    public static uint Add(SourceFunc function) => Functions.IdleAdd(Constants.PRIORITY_DEFAULT_IDLE, function);
}

public enum UserDirectory
{
    DirectoryDesktop, DirectoryDocuments, DirectoryDownload, DirectoryMusic, DirectoryPictures,
    DirectoryPublicShare, DirectoryTemplates, DirectoryVideos,
}

public class GException : Exception
{
    public GException(string message) : base(message) { }
    public GException(string message, Exception inner) : base(message, inner) { }
}

public sealed class Bytes : IDisposable
{
    readonly byte[] _data;
    Bytes(byte[] data) => _data = data;
    public static Bytes New(ReadOnlySpan<byte> data) => new(data.ToArray());
    public static Bytes New(byte[] data) => new(data.ToArray());
    public byte[] GetData() => _data;
    public nuint GetSize() => (nuint)_data.Length;
    public byte[] ToArray() => _data;
    public void Dispose() { }
}

public sealed class VariantType
{
    public string Type { get; }
    VariantType(string t) => Type = t;
    public static VariantType New(string type) => new(type);
    public string DupString() => Type;
}

public sealed class Variant
{
    readonly object? _value;
    readonly string _type;
    Variant(object? v, string t) { _value = v; _type = t; }
    public static Variant NewString(string s) => new(s, "s");
    public static Variant NewBoolean(bool b) => new(b, "b");
    public static Variant NewInt32(int i) => new(i, "i");
    public static Variant NewDouble(double d) => new(d, "d");
    public string GetString(out nuint length) { var s = _value as string ?? ""; length = (nuint)s.Length; return s; }
    public string GetString() => _value as string ?? "";
    public bool GetBoolean() => _value is true;
    public int GetInt32() => _value is int i ? i : 0;
    public double GetDouble() => _value is double d ? d : 0;
    public string GetTypeString() => _type;
    public object? Value => _value;
    public override string ToString() => _value?.ToString() ?? "";
}

public sealed class DateTime
{
    public System.DateTime Value { get; }
    DateTime(System.DateTime v) => Value = v;
    public static DateTime NewLocal(int year, int month, int day, int hour, int minute, double seconds)
        => new(new System.DateTime(year, month, day, hour, minute, 0, DateTimeKind.Local).AddSeconds(seconds));
    public static DateTime NewNowLocal() => new(System.DateTime.Now);
    public int GetYear() => Value.Year;
    public int GetMonth() => Value.Month;
    public int GetDayOfMonth() => Value.Day;
    public int GetHour() => Value.Hour;
    public int GetMinute() => Value.Minute;
    public int GetSecond() => Value.Second;
    public int GetDayOfWeek() => Value.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)Value.DayOfWeek;
    /// <summary>
    /// The format argument is ignored and the value prints in the invariant culture, unlike GLib,
    /// which expands strftime-style directives.
    /// </summary>
    public string Format(string format) => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public long ToUnix() => new DateTimeOffset(Value).ToUnixTimeSeconds();
}
