// Stands in for GirCore's Gio bindings: Gio.Application and its main loop (startup, activate or open, the
// GLib sources, until Quit), named actions that can be activated, notifications (kept, not shown), files,
// list stores and menus.
namespace Gio;

using GObject;

/// <summary>
/// Unlike GIO, nothing here is exported on D-Bus. Actions, notifications and menu items live only
/// in these in-process dictionaries and lists. Run iterates the default GLib main context itself
/// and leaves when Quit is called, or when the Hold count is zero and KeepsRunning is false.
/// </summary>
[Flags]
public enum ApplicationFlags { FlagsNone = 0, DefaultFlags = 0, IsService = 1, IsLauncher = 2, HandlesOpen = 4, HandlesCommandLine = 8, SendEnvironment = 16, NonUnique = 32 }

public enum NotificationPriority { Normal, Low, High, Urgent }

public interface ActionGroup
{
    void ActivateAction(string name, GLib.Variant? parameter);
    bool HasAction(string name);
}

public interface ActionMap
{
    void AddAction(Action action);
    Action? LookupAction(string name);
    void RemoveAction(string name);
}

public interface Action
{
    string GetName();
    void Activate(GLib.Variant? parameter);
    bool GetEnabled();
}

public sealed class SimpleAction : GObject.Object, Action
{
    public sealed class ActivateSignalArgs : SignalArgs
    {
        public ActivateSignalArgs(GLib.Variant? p) => Parameter = p;
        public GLib.Variant? Parameter { get; }
    }
    public sealed class ChangeStateSignalArgs : SignalArgs
    {
        public ChangeStateSignalArgs(GLib.Variant? v) => Value = v;
        public GLib.Variant? Value { get; }
    }

    readonly string _name;
    bool _enabled = true;
    GLib.Variant? _state;
    SimpleAction(string name, GLib.VariantType? type, GLib.Variant? state) { _name = name; ParameterType = type; _state = state; }

    public static SimpleAction New(string name, GLib.VariantType? parameterType) => new(name, parameterType, null);
    public static SimpleAction NewStateful(string name, GLib.VariantType? parameterType, GLib.Variant state) => new(name, parameterType, state);

    public GLib.VariantType? ParameterType { get; }
    public event SignalHandler<SimpleAction, ActivateSignalArgs>? OnActivate;
    public event SignalHandler<SimpleAction, ChangeStateSignalArgs>? OnChangeState;

    public string GetName() => _name;
    public bool Enabled { get => _enabled; set => Set(ref _enabled, value, "enabled"); }
    public bool GetEnabled() => _enabled;
    public void SetEnabled(bool enabled) => Enabled = enabled;
    public GLib.Variant? GetState() => _state;
    public void SetState(GLib.Variant value) { _state = value; Notify("state"); }
    public void ChangeState(GLib.Variant value)
    {
        if (OnChangeState != null) OnChangeState(this, new ChangeStateSignalArgs(value));
        else SetState(value);
    }

    /// <summary>Runs the action's handlers (only when enabled), as g_action_activate does.</summary>
    public void Activate(GLib.Variant? parameter)
    {
        // With no activate handler this stub does nothing. GSimpleAction instead toggles a boolean
        // state when there is no parameter type, or passes a parameter of the state's type on to
        // change-state. The parameter is also not checked against ParameterType here.
        if (!_enabled) return;
        OnActivate?.Invoke(this, new ActivateSignalArgs(parameter));
    }
}

/// <summary>Shared by Application and SimpleActionGroup: actions kept by name.</summary>
public class ActionTable
{
    readonly Dictionary<string, Action> _actions = new();
    public void Add(Action a) => _actions[a.GetName()] = a;
    public Action? Lookup(string name) => _actions.GetValueOrDefault(name);
    public void Remove(string name) => _actions.Remove(name);
    public IEnumerable<string> Names => _actions.Keys;
    public bool Activate(string name, GLib.Variant? p)
    {
        if (!_actions.TryGetValue(name, out var a)) return false;
        a.Activate(p);
        return true;
    }
}

public sealed class SimpleActionGroup : GObject.Object, ActionGroup, ActionMap
{
    readonly ActionTable _table = new();
    public static SimpleActionGroup New() => new();
    public void AddAction(Action action) => _table.Add(action);
    public Action? LookupAction(string name) => _table.Lookup(name);
    public void RemoveAction(string name) => _table.Remove(name);
    public void ActivateAction(string name, GLib.Variant? parameter) => _table.Activate(name, parameter);
    public bool HasAction(string name) => _table.Lookup(name) != null;
    public string[] ListActions() => _table.Names.ToArray();
}

public class Application : GObject.Object, ActionGroup, ActionMap
{
    public sealed class OpenSignalArgs : SignalArgs
    {
        public OpenSignalArgs(File[] files, string hint) { Files = files; Hint = hint; }
        public File[] Files { get; }
        public int NFiles => Files.Length;
        public string Hint { get; }
    }

    static Application? _default;
    readonly ActionTable _actions = new();
    readonly Dictionary<string, Notification> _notifications = new();
    int _useCount;
    volatile bool _quit;
    bool _registered;

    protected Application(string? id, ApplicationFlags flags) { ApplicationId = id; Flags = flags; _default = this; }
    public static Application New(string? applicationId, ApplicationFlags flags) => new(applicationId, flags);
    public static Application? GetDefault() => _default;

    public string? ApplicationId { get; }
    public ApplicationFlags Flags { get; set; }
    public string? GetApplicationId() => ApplicationId;
    public bool GetIsRegistered() => _registered;
    public bool IsRunning { get; private set; }

    public event SignalHandler<Application>? OnStartup;
    public event SignalHandler<Application>? OnActivate;
    public event SignalHandler<Application>? OnShutdown;
    public event SignalHandler<Application, OpenSignalArgs>? OnOpen;

    public void Hold() => Interlocked.Increment(ref _useCount);
    public void Release() { Interlocked.Decrement(ref _useCount); GLib.MainContext.Default().Wakeup(); }
    protected int UseCount => _useCount;

    public void Quit() { _quit = true; GLib.MainContext.Default().Wakeup(); }

    public bool Register(Cancellable? cancellable = null)
    {
        // Startup fires on the first call in every process, where GIO emits it only in the primary
        // instance after registering on the session bus.
        if (_registered) return true;
        _registered = true;
        OnStartup?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Registers first if needed, unlike GIO, where the application must already be registered
    /// before g_application_activate is called.
    /// </summary>
    public void Activate() { Register(); OnActivate?.Invoke(this, EventArgs.Empty); }

    public void Open(File[] files, string hint)
    {
        Register();
        OnOpen?.Invoke(this, new OpenSignalArgs(files, hint));
    }

    /// <summary>Runs the application: startup, then open (with the file arguments, when HandlesOpen) or activate,
    /// then the main loop until Quit or until nothing holds the application.</summary>
    public int Run(string[]? args)
    {
        var files = (args ?? []).Where(a => !a.StartsWith('-')).ToArray();
        if (HandOver(files)) return 0;
        var ctx = GLib.MainContext.Default();
        ctx.Acquire();
        IsRunning = true;
        _quit = false;
        Register();
        // g_application_run takes argv[0] as the program name when it is given; GirCore passes the C# args,
        // which carry no program name, so every argument is a file here.
        if (files.Length > 0 && Flags.HasFlag(ApplicationFlags.HandlesOpen))
            Open(files.Select(FileHelper.NewForCommandlineArg).ToArray(), "");
        else
            Activate();
        while (!_quit && (_useCount > 0 || KeepsRunning()))
            ctx.Iteration(true);
        // what was posted before Quit still runs, as GLib dispatches what is ready before returning
        while (ctx.Iteration(false)) { if (_quit) break; }
        OnShutdown?.Invoke(this, EventArgs.Empty);
        IsRunning = false;
        return 0;
    }

    /// <summary>Uniqueness, as GApplication keeps it on the session bus: here a Unix socket named after the id in
    /// XDG_RUNTIME_DIR. A second instance hands its files (or a plain activation) to the first and ends; the first
    /// takes them on its main loop.</summary>
    bool HandOver(string[] files)
    {
        if (ApplicationId is null || Flags.HasFlag(ApplicationFlags.NonUnique)) return false;
        var path = System.IO.Path.Combine(Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") ?? System.IO.Path.GetTempPath(), ApplicationId + ".app");
        var socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.Unix, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Unspecified);
        var end = new System.Net.Sockets.UnixDomainSocketEndPoint(path);
        try
        {
            socket.Connect(end);
            var uris = files.Select(f => FileHelper.NewForCommandlineArg(f).GetUri());
            socket.Send(System.Text.Encoding.UTF8.GetBytes(string.Join('\n', uris) + "\n\n"));
            socket.Receive(new byte[1]);                          // the first has taken it
            socket.Dispose();
            return true;
        }
        catch (System.Net.Sockets.SocketException) { }          // none runs (or one ended without removing its name)
        System.IO.File.Delete(path);
        socket.Bind(end);
        socket.Listen(8);
        new Thread(() =>
        {
            while (true)
            {
                using var peer = socket.Accept();
                using var reader = new System.IO.StreamReader(new System.Net.Sockets.NetworkStream(peer));
                var sent = new List<string>();
                for (var line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine()) sent.Add(line);
                GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT, () =>
                {
                    if (sent.Count > 0 && Flags.HasFlag(ApplicationFlags.HandlesOpen)) Open(sent.Select(FileHelper.NewForUri).ToArray(), "");
                    else Activate();
                    return false;
                });
                peer.Send(new byte[1]);
            }
        }) { IsBackground = true }.Start();
        return false;
    }

    /// <summary>Gtk.Application keeps running while it has windows.</summary>
    protected virtual bool KeepsRunning() => false;

    public int RunWithSynchronizationContext(string[]? args)
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new GLib.GLibSynchronizationContext());
        try { return Run(args); }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }

    public void AddAction(Action action) => _actions.Add(action);
    public Action? LookupAction(string name) => _actions.Lookup(name);
    public void RemoveAction(string name) => _actions.Remove(name);
    public bool HasAction(string name) => _actions.Lookup(name) != null;
    public string[] ListActions() => _actions.Names.ToArray();

    /// <summary>Activates an action by name ("quit" or "app.quit").</summary>
    public void ActivateAction(string name, GLib.Variant? parameter)
    {
        // Accepting the app. prefix is this stub's own: a GIO action group looks names up without
        // any prefix, so app.quit would not be found there.
        if (name.StartsWith("app.")) name = name[4..];
        _actions.Activate(name, parameter);
    }

    public void SendNotification(string? id, Notification notification) => _notifications[id ?? Guid.NewGuid().ToString()] = notification;
    public void WithdrawNotification(string id) => _notifications.Remove(id);
    /// <summary>The notifications sent and not withdrawn, by id (what a desktop would show).</summary>
    public IReadOnlyDictionary<string, Notification> Notifications => _notifications;
}

public sealed class Notification : GObject.Object
{
    Notification(string title) => Title = title;
    public static Notification New(string title) => new(title);
    public string Title { get; private set; }
    public string? Body { get; private set; }
    public Icon? Icon { get; private set; }
    public string? DefaultAction { get; private set; }
    public GLib.Variant? DefaultTarget { get; private set; }
    public NotificationPriority Priority { get; private set; }
    public List<(string Label, string Action)> Buttons { get; } = new();
    public void SetTitle(string title) => Title = title;
    public void SetBody(string? body) => Body = body;
    public void SetIcon(Icon icon) => Icon = icon;
    public void SetPriority(NotificationPriority p) => Priority = p;
    public void SetDefaultAction(string action) => DefaultAction = action;
    public void SetDefaultActionAndTarget(string action, GLib.Variant? target) { DefaultAction = action; DefaultTarget = target; }
    public void SetDefaultActionAndTargetValue(string action, GLib.Variant? target) => SetDefaultActionAndTarget(action, target);
    public void AddButton(string label, string action) => Buttons.Add((label, action));
}

public interface Icon { }

public sealed class FileIcon : GObject.Object, Icon
{
    FileIcon(File f) => File = f;
    public File File { get; }
    public static FileIcon New(File file) => new(file);
}

public sealed class ThemedIcon : GObject.Object, Icon
{
    ThemedIcon(string n) => Name = n;
    public string Name { get; }
    public static ThemedIcon New(string name) => new(name);
}

public class Cancellable : GObject.Object
{
    bool _cancelled;
    public static Cancellable New() => new();
    public void Cancel() => _cancelled = true;
    public bool IsCancelled() => _cancelled;
}

/// <summary>A file by path or URI, as GFile is.</summary>
public interface File
{
    string? GetPath();
    string GetUri();
    string? GetBasename();
    File? GetParent();
    bool QueryExists(Cancellable? cancellable);
}

internal sealed class LocalFile : GObject.Object, File
{
    readonly string? _path;
    readonly string _uri;
    public LocalFile(string? path, string uri) { _path = path; _uri = uri; }
    public string? GetPath() => _path;
    public string GetUri() => _uri;
    public string? GetBasename() => _path != null ? System.IO.Path.GetFileName(_path) : _uri.Split('/').LastOrDefault();
    public File? GetParent() => _path != null && System.IO.Path.GetDirectoryName(_path) is { } d ? FileHelper.NewForPath(d) : null;
    public bool QueryExists(Cancellable? cancellable) => _path != null && (System.IO.File.Exists(_path) || Directory.Exists(_path));
}

public static class FileHelper
{
    public static File NewForPath(string path)
    {
        var full = System.IO.Path.GetFullPath(path);
        return new LocalFile(full, new Uri(full).AbsoluteUri);
    }

    public static File NewForUri(string uri)
    {
        if (Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.IsFile) return new LocalFile(u.LocalPath, uri);
        return new LocalFile(null, uri);
    }

    public static File NewForCommandlineArg(string arg)
        => arg.Contains("://") || arg.StartsWith("file:") ? NewForUri(arg) : NewForPath(arg);
}

public interface ListModel
{
    uint GetNItems();
    GObject.Object? GetObject(uint position);
}

public sealed class ListStore : GObject.Object, ListModel
{
    readonly List<GObject.Object> _items = new();
    ListStore(GObject.Type type) => ItemType = type;
    public static ListStore New(GObject.Type itemType) => new(itemType);
    public GObject.Type ItemType { get; }
    /// <summary>
    /// Only n-items is notified and no items-changed signal is emitted, unlike GListStore, which
    /// emits items-changed on every change.
    /// </summary>
    public void Append(GObject.Object item) { _items.Add(item); Notify("n-items"); }
    public void Insert(uint position, GObject.Object item) { _items.Insert((int)position, item); Notify("n-items"); }
    public void Remove(uint position) { _items.RemoveAt((int)position); Notify("n-items"); }
    public void RemoveAll() { _items.Clear(); Notify("n-items"); }
    public uint GetNItems() => (uint)_items.Count;
    public uint NItems => GetNItems();
    public GObject.Object? GetObject(uint position) => position < _items.Count ? _items[(int)position] : null;
    public GObject.Object? GetItem(uint position) => GetObject(position);
}

/// <summary>A list model over files, as file dialogs return.</summary>
public sealed class FileList : GObject.Object, ListModel
{
    readonly List<GObject.Object> _files;
    public FileList(IEnumerable<File> files) => _files = files.Cast<GObject.Object>().ToList();
    public uint GetNItems() => (uint)_files.Count;
    public GObject.Object? GetObject(uint position) => position < _files.Count ? _files[(int)position] : null;
}

public class MenuModel : GObject.Object { }

public sealed class MenuItem : GObject.Object
{
    MenuItem(string? label, string? action) { Label = label; DetailedAction = action; }
    public static MenuItem New(string? label, string? detailedAction) => new(label, detailedAction);
    public static MenuItem NewSection(string? label, MenuModel section) => new(label, null) { Link = section };
    public static MenuItem NewSubmenu(string? label, MenuModel submenu) => new(label, null) { Link = submenu };
    public string? Label { get; private set; }
    public string? DetailedAction { get; private set; }
    public MenuModel? Link { get; private set; }
    public void SetLabel(string? label) => Label = label;
    public void SetDetailedAction(string action) => DetailedAction = action;
    /// <summary>
    /// The target is dropped and only the action name is kept, whereas GMenuItem stores the target
    /// as well.
    /// </summary>
    public void SetActionAndTargetValue(string? action, GLib.Variant? target) => DetailedAction = action;
    /// <summary>
    /// Does nothing, whereas GMenuItem sets the attribute.
    /// </summary>
    public void SetAttributeValue(string attribute, GLib.Variant? value) { }
}

public sealed class Menu : MenuModel
{
    public List<MenuItem> Items { get; } = new();
    public static Menu New() => new();
    public void Append(string? label, string? detailedAction) => Items.Add(MenuItem.New(label, detailedAction));
    public void AppendItem(MenuItem item) => Items.Add(item);
    public void AppendSection(string? label, MenuModel section) => Items.Add(MenuItem.NewSection(label, section));
    public void AppendSubmenu(string? label, MenuModel submenu) => Items.Add(MenuItem.NewSubmenu(label, submenu));
    public void Prepend(string? label, string? detailedAction) => Items.Insert(0, MenuItem.New(label, detailedAction));
    public void RemoveAll() => Items.Clear();
}

public class InputStream : GObject.Object
{
    public virtual byte[] ReadAll() => [];
}

public sealed class MemoryInputStream : InputStream
{
    readonly byte[] _data;
    MemoryInputStream(byte[] d) => _data = d;
    public static MemoryInputStream NewFromBytes(GLib.Bytes bytes) => new(bytes.GetData());
    public static MemoryInputStream New() => new([]);
    public override byte[] ReadAll() => _data;
}

public class AppLaunchContext : GObject.Object { }

/// <summary>Opening a URI with the desktop's handler: recorded, nothing is launched.</summary>
public static class AppInfoHelper
{
    public static List<string> Launched { get; } = new();
    public static bool LaunchDefaultForUri(string uri, AppLaunchContext? context)
    {
        lock (Launched) Launched.Add(uri);
        return true;
    }
}
