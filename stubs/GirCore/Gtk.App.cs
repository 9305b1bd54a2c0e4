// Stands in for GirCore's Gtk.Application and Gtk.Window (windows hold the application while they
// exist; Present marks a window shown and maps its widgets; close-request may stop a close), the file
// dialogs (a person's choice comes from FileDialog.Answer; none given means dismissed, a GException as
// in GTK), Gtk.Settings and Gtk.Functions.ShowUri.
namespace Gtk;

using GObject;

/// <summary>
/// Windows are tracked in plain lists: the application's own, ordered most recently focused first,
/// and a static list of all toplevels. Adding a window calls Hold and removing it calls Release, so
/// Gio.Application.Run keeps looping while any window belongs to the application, until Quit.
/// Nothing is drawn, so Snapshot, IconTheme and many window setters only store a value or do
/// nothing.
/// </summary>
public class Application : Gio.Application
{
    readonly List<Window> _windows = new();
    readonly Dictionary<string, string[]> _accels = new();

    protected Application(string? id, Gio.ApplicationFlags flags) : base(id, flags) { }
    public static new Application New(string? applicationId, Gio.ApplicationFlags flags) => new(applicationId, flags);

    public event SignalHandler<Application, WindowAddedSignalArgs>? OnWindowAdded;
    public event SignalHandler<Application, WindowRemovedSignalArgs>? OnWindowRemoved;

    public sealed class WindowAddedSignalArgs : SignalArgs
    {
        public WindowAddedSignalArgs(Window w) => Window = w;
        public Window Window { get; }
    }
    public sealed class WindowRemovedSignalArgs : SignalArgs
    {
        public WindowRemovedSignalArgs(Window w) => Window = w;
        public Window Window { get; }
    }

    /// <summary>A window of the application holds it: the loop runs while one exists.</summary>
    public void AddWindow(Window window)
    {
        if (_windows.Contains(window)) return;
        _windows.Insert(0, window);
        window.SetApplicationInternal(this);
        Hold();
        OnWindowAdded?.Invoke(this, new WindowAddedSignalArgs(window));
    }

    public void RemoveWindow(Window window)
    {
        if (!_windows.Remove(window)) return;
        window.SetApplicationInternal(null);
        OnWindowRemoved?.Invoke(this, new WindowRemovedSignalArgs(window));
        Release();
    }

    internal void WindowFocused(Window window)
    {
        if (_windows.Remove(window)) _windows.Insert(0, window);
    }

    public List<Window> GetWindows() => _windows.ToList();
    public Window? GetActiveWindow() => _windows.FirstOrDefault();
    /// <summary>
    /// Always null, whereas GTK returns the application window with that id.
    /// </summary>
    public Window? GetWindowById(uint id) => null;
    public void SetAccelsForAction(string detailedActionName, string[] accels) => _accels[detailedActionName] = accels;
    public string[] GetAccelsForAction(string detailedActionName) => _accels.GetValueOrDefault(detailedActionName) ?? [];
    public string[] ListActionDescriptions() => _accels.Keys.ToArray();
    /// <summary>
    /// Always returns cookie 1 and inhibits nothing, and Uninhibit likewise ignores its cookie.
    /// </summary>
    public uint Inhibit(Window? window, ApplicationInhibitFlags flags, string? reason) => 1;
    public void Uninhibit(uint cookie) { }
    public Gio.Menu? Menubar { get; set; }
    /// <summary>
    /// Ignores the model and leaves Menubar unchanged, unlike GTK, which sets the application's
    /// menubar.
    /// </summary>
    public void SetMenubar(Gio.MenuModel? m) { }
}

[Flags]
public enum ApplicationInhibitFlags { Logout = 1, Switch = 2, Suspend = 4, Idle = 8 }

public class Window : Widget, Root, Native
{
    static readonly List<Window> _toplevels = new();
    Widget? _child, _titlebar, _focus, _default;
    string? _title;
    int _dw = -1, _dh = -1;
    bool _shown, _active, _maximized, _fullscreen, _resizable = true, _modal, _decorated = true, _hideOnClose, _deletable = true, _destroyed;
    Window? _transientFor;
    Application? _app;
    readonly Gdk.ToplevelSurface _surface = new();

    public Window() { base.SetVisible(false); lock (_toplevels) _toplevels.Add(this); }
    public static Window New() => new();

    /// <summary>Every window not destroyed, as gtk_window_list_toplevels.</summary>
    public static List<Window> ListToplevels() { lock (_toplevels) return _toplevels.ToList(); }
    public static Gio.ListStore GetToplevels()
    {
        var l = Gio.ListStore.New(new GObject.Type("GtkWindow"));
        foreach (var w in ListToplevels()) l.Append(w);
        return l;
    }

    public event ReturnSignalHandler<Window, bool>? OnCloseRequest;
    public event SignalHandler<Window>? OnActivateDefault;
    public event SignalHandler<Window>? OnActivateFocus;
    public event ReturnSignalHandler<Window, bool>? OnEnableDebugging;
    public event SignalHandler<Window>? OnKeysChanged;

    protected override bool SelfShown => _shown;

    public Widget? Child { get => _child; set => SetChild(value); }
    public Widget? GetChild() => _child;
    public void SetChild(Widget? child)
    {
        if (_child == child) return;
        SetSlot(ref _child, child);
        Notify("child");
    }
    public void SetTitlebar(Widget? titlebar) => SetSlot(ref _titlebar, titlebar, 0);
    public Widget? GetTitlebar() => _titlebar;
    protected override void ChildRemoved(Widget c)
    {
        if (c == _child) _child = null;
        if (c == _titlebar) _titlebar = null;
    }

    public string? Title { get => _title; set => SetTitle(value); }
    public string? GetTitle() => _title;
    public void SetTitle(string? title) => Set(ref _title, title, "title");

    public int DefaultWidth { get => _dw; set => Set(ref _dw, value, "default-width"); }
    public int DefaultHeight { get => _dh; set => Set(ref _dh, value, "default-height"); }
    public void SetDefaultSize(int width, int height) { DefaultWidth = width; DefaultHeight = height; }
    public void GetDefaultSize(out int width, out int height) { width = _dw; height = _dh; }
    public override int GetWidth() => Math.Max(base.GetWidth(), _dw);
    public override int GetHeight() => Math.Max(base.GetHeight(), _dh);

    public bool Resizable { get => _resizable; set => _resizable = value; }
    public void SetResizable(bool r) => _resizable = r;
    public bool GetResizable() => _resizable;
    public bool Modal { get => _modal; set => _modal = value; }
    public void SetModal(bool m) => _modal = m;
    public bool GetModal() => _modal;
    public bool Decorated { get => _decorated; set => _decorated = value; }
    public void SetDecorated(bool d) => _decorated = d;
    public bool Deletable { get => _deletable; set => _deletable = value; }
    public void SetDeletable(bool d) => _deletable = d;
    public bool HideOnClose { get => _hideOnClose; set => _hideOnClose = value; }
    public void SetHideOnClose(bool h) => _hideOnClose = h;
    public bool GetHideOnClose() => _hideOnClose;
    public Window? TransientFor { get => _transientFor; set => _transientFor = value; }
    public void SetTransientFor(Window? parent) => _transientFor = parent;
    public Window? GetTransientFor() => _transientFor;
    /// <summary>
    /// These setters, and Minimize and Unminimize below, store and do nothing, where GTK applies
    /// them to the window.
    /// </summary>
    public void SetDestroyWithParent(bool d) { }
    public void SetIconName(string? name) { }
    public void SetStartupId(string startupId) { }
    public void SetDisplay(Gdk.Display d) { }
    public void SetHandleMenubarAccel(bool h) { }
    public void SetMnemonicsVisible(bool v) { }
    public void SetFocusVisible(bool v) { }
    public static void SetDefaultIconName(string name) { }

    public Application? Application { get => _app; set => SetApplication(value); }
    public Application? GetApplication() => _app;
    public void SetApplication(Application? app)
    {
        if (_app == app) return;
        _app?.RemoveWindow(this);
        app?.AddWindow(this);
    }
    internal void SetApplicationInternal(Application? app) { _app = app; Notify("application"); }

    public bool IsActive => _active;
    public bool GetIsActive() => _active;
    public bool IsShown => _shown;

    /// <summary>Shows the window, maps its widgets and makes it the active one.</summary>
    public void Present()
    {
        if (_destroyed) return;
        var first = !_shown;
        _shown = true;
        if (!GetVisible()) base.SetVisible(true);
        else if (first) { RaiseShow(); UpdateMapped(); }
        foreach (var w in ListToplevels()) if (w != this) w.SetActive(false);
        SetActive(true);
        _app?.WindowFocused(this);
    }

    public void PresentWithTime(uint timestamp) => Present();

    public override void SetVisible(bool visible)
    {
        if (visible) { _shown = true; base.SetVisible(true); if (!_active) { foreach (var w in ListToplevels()) if (w != this) w.SetActive(false); SetActive(true); } }
        else { base.SetVisible(false); _shown = false; UpdateMapped(); SetActive(false); }
    }

    void SetActive(bool a) => Set(ref _active, a, "is-active");

    /// <summary>Asks the window to close: close-request handlers may stop it (return true); otherwise it hides
    /// (hide-on-close) or is destroyed and leaves its application.</summary>
    public void Close()
    {
        if (_destroyed) return;
        if (OnCloseRequest != null)
            foreach (ReturnSignalHandler<Window, bool> h in OnCloseRequest.GetInvocationList())
                if (h(this, EventArgs.Empty)) return;
        if (_hideOnClose) { SetVisible(false); return; }
        Destroy();
    }

    public new void Destroy()
    {
        if (_destroyed) return;
        _destroyed = true;
        SetVisible(false);
        lock (_toplevels) _toplevels.Remove(this);
        _app?.RemoveWindow(this);
        RaiseDestroy();
    }

    public bool IsDestroyed => _destroyed;

    public bool Maximized { get => _maximized; set { if (value) Maximize(); else Unmaximize(); } }
    public bool IsMaximized() => _maximized;
    public bool GetMaximized() => _maximized;
    public void Maximize() => Set(ref _maximized, true, "maximized");
    public void Unmaximize() => Set(ref _maximized, false, "maximized");
    public bool Fullscreened { get => _fullscreen; set { if (value) Fullscreen(); else Unfullscreen(); } }
    public bool IsFullscreen() => _fullscreen;
    public void Fullscreen() => Set(ref _fullscreen, true, "fullscreened");
    public void Unfullscreen() => Set(ref _fullscreen, false, "fullscreened");
    public void Minimize() { }
    public void Unminimize() { }

    public Widget? GetFocus() => _focus;
    public void SetFocus(Widget? focus)
    {
        if (_focus == focus) return;
        var old = _focus;
        _focus = focus;
        old?.SetHasFocus(false);
        focus?.SetHasFocus(true);
        Notify("focus-widget");
    }
    public Widget? FocusWidget { get => _focus; set => SetFocus(value); }
    public Widget? GetDefaultWidget() => _default;
    public void SetDefaultWidget(Widget? w) => _default = w;
    public Widget? DefaultWidget { get => _default; set => _default = value; }

    public Gdk.Surface? GetSurface() => _shown ? _surface : null;
    public Gdk.Display GetDisplay() => Gdk.Display.GetDefault()!;
    /// <summary>
    /// Returns a new empty group on every call, whereas GTK returns the group the window belongs
    /// to, or the default group.
    /// </summary>
    public WindowGroup GetGroup() => new();
}

public sealed class WindowGroup : GObject.Object { }

public class ApplicationWindow : Window, Gio.ActionGroup, Gio.ActionMap
{
    readonly Gio.ActionTable _actions = new();
    public static ApplicationWindow New(Application application) { var w = new ApplicationWindow(); w.SetApplication(application); return w; }
    public void AddAction(Gio.Action action) => _actions.Add(action);
    public Gio.Action? LookupAction(string name) => _actions.Lookup(name);
    public void RemoveAction(string name) => _actions.Remove(name);
    public bool HasAction(string name) => _actions.Lookup(name) != null;
    public void ActivateAction(string name, GLib.Variant? parameter) => _actions.Activate(name.StartsWith("win.") ? name[4..] : name, parameter);
    public bool ShowMenubar { get; set; }
    public void SetShowMenubar(bool s) => ShowMenubar = s;
    /// <summary>
    /// Always 1, where GTK gives each window added to an application its own id, and 0 before it is
    /// added.
    /// </summary>
    public uint GetId() => 1;
}

public sealed class Settings : GObject.Object
{
    static readonly Settings _default = new();
    public static Settings? GetDefault() => _default;
    public static Settings? GetForDisplay(Gdk.Display display) => _default;
    public bool GtkEnableAnimations { get; set; } = true;
    public bool GtkApplicationPreferDarkTheme { get; set; }
    public string GtkFontName { get; set; } = "Sans 10";
    public string? GtkThemeName { get; set; } = "Adwaita";
    public string? GtkIconThemeName { get; set; } = "Adwaita";
    public int GtkXftDpi { get; set; } = 96 * 1024;
    public int GtkDoubleClickTime { get; set; } = 400;
    public int GtkCursorBlinkTime { get; set; } = 1200;
    public bool GtkCursorBlink { get; set; } = true;
    public bool GtkShellShowsAppMenu { get; set; }
    public string? GtkDecorationLayout { get; set; } = "menu:close";
    public bool GtkHintFontMetrics { get; set; }
    public bool GtkKeynavUseCaret { get; set; }
    /// <summary>
    /// Does nothing, whereas GTK drops an application-set value so the setting falls back to the
    /// desktop's. The defaults above are fixed values, not read from the desktop, and GetForDisplay
    /// ignores its display.
    /// </summary>
    public void ResetProperty(string name) { }
}

public sealed class FileFilter : GObject.Object
{
    static readonly GObject.Type _type = new("GtkFileFilter");
    public static GObject.Type GetGType() => _type;
    public static FileFilter New() => new();
    public string? Name { get; set; }
    public List<string> MimeTypes { get; } = new();
    public List<string> Patterns { get; } = new();
    public List<string> Suffixes { get; } = new();
    public void SetName(string? name) => Name = name;
    public string? GetName() => Name;
    public void AddMimeType(string mimeType) => MimeTypes.Add(mimeType);
    public void AddPattern(string pattern) => Patterns.Add(pattern);
    public void AddSuffix(string suffix) => Suffixes.Add(suffix);
    public void AddPixbufFormats() => MimeTypes.Add("image/*");
}

/// <summary>A file chooser. Headless, nobody picks: what a person would pick comes from Answer (paths, or
/// null to dismiss); with no Answer the dialog is dismissed, which GTK reports as a GException.</summary>
public sealed class FileDialog : GObject.Object
{
    public enum Kind { Open, OpenMultiple, Save, SelectFolder, SelectMultipleFolders }

    /// <summary>What the person picks: given the dialog and what it asks for, the chosen paths or null.</summary>
    public static Func<FileDialog, Kind, string[]?>? Answer { get; set; }

    public static FileDialog New() => new();
    public string? Title { get; set; }
    public string? AcceptLabel { get; set; }
    public bool Modal { get; set; } = true;
    public string? InitialName { get; set; }
    public Gio.File? InitialFolder { get; set; }
    public Gio.File? InitialFile { get; set; }
    public Gio.ListModel? Filters { get; set; }
    public FileFilter? DefaultFilter { get; set; }
    public void SetTitle(string title) => Title = title;
    public void SetAcceptLabel(string? label) => AcceptLabel = label;
    public void SetModal(bool modal) => Modal = modal;
    public void SetInitialName(string? name) => InitialName = name;
    public void SetInitialFolder(Gio.File? folder) => InitialFolder = folder;
    public void SetInitialFile(Gio.File? file) => InitialFile = file;
    public void SetFilters(Gio.ListModel? filters) => Filters = filters;
    public void SetDefaultFilter(FileFilter? filter) => DefaultFilter = filter;

    string[] Ask(Kind kind) => Answer?.Invoke(this, kind) is { Length: > 0 } paths ? paths : throw new GLib.GException("Dismissed by user");

    public Task<Gio.File?> OpenAsync(Window? parent) => Run(() => (Gio.File?)Gio.FileHelper.NewForPath(Ask(Kind.Open)[0]));
    public Task<Gio.File?> SaveAsync(Window? parent) => Run(() => (Gio.File?)Gio.FileHelper.NewForPath(Ask(Kind.Save)[0]));
    public Task<Gio.File?> SelectFolderAsync(Window? parent) => Run(() => (Gio.File?)Gio.FileHelper.NewForPath(Ask(Kind.SelectFolder)[0]));
    public Task<Gio.ListModel?> OpenMultipleAsync(Window? parent)
        => Run(() => (Gio.ListModel?)new Gio.FileList(Ask(Kind.OpenMultiple).Select(Gio.FileHelper.NewForPath)));
    public Task<Gio.ListModel?> SelectMultipleFoldersAsync(Window? parent)
        => Run(() => (Gio.ListModel?)new Gio.FileList(Ask(Kind.SelectMultipleFolders).Select(Gio.FileHelper.NewForPath)));

    // the answer comes back on a later main-loop turn, as a dialog's does
    static Task<T> Run<T>(Func<T> pick)
    {
        var tcs = new TaskCompletionSource<T>();
        GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT, () =>
        {
            try { tcs.SetResult(pick()); } catch (Exception e) { tcs.SetException(e); }
            return false;
        });
        return tcs.Task;
    }
}

public sealed class UriLauncher : GObject.Object
{
    string? _uri;
    public static UriLauncher New(string? uri) => new() { _uri = uri };
    public Task<bool> LaunchAsync(Window? parent) => Task.FromResult(_uri != null && Gio.AppInfoHelper.LaunchDefaultForUri(_uri, null));
}

public static class Functions
{
    /// <summary>Opens a URI with the desktop's handler: recorded in Gio.AppInfoHelper.Launched.</summary>
    public static void ShowUri(Window? parent, string uri, uint timestamp) => Gio.AppInfoHelper.LaunchDefaultForUri(uri, null);
    public static uint GetMajorVersion() => 4;
    public static uint GetMinorVersion() => 14;
    public static uint GetMicroVersion() => 0;
    public static void Init() { }
    public static bool InitCheck() => true;
    /// <summary>
    /// Returns at once, without waiting for the widget to be drawn as GTK does.
    /// </summary>
    public static Widget? TestWidgetWaitForDraw(Widget w) => w;
}

public class Snapshot : GObject.Object
{
    public static Snapshot New() => new();
    public void Save() { }
    public void Restore() { }
    public void Translate(Graphene.Point point) { }
    public void Scale(float x, float y) { }
    public void Rotate(float angle) { }
    public void Transform(Gsk.Transform? t) { }
    public void AppendColor(Gdk.RGBA color, Graphene.Rect bounds) { }
    public void AppendTexture(Gdk.Texture texture, Graphene.Rect bounds) { }
    public void AppendLayout(Pango.Layout layout, Gdk.RGBA color) { }
    /// <summary>
    /// Returns a new context tied to nothing. Like the other methods here it records nothing, where
    /// GTK's snapshot builds render nodes.
    /// </summary>
    public Cairo.Context AppendCairo(Graphene.Rect bounds) => new();
    public void PushClip(Graphene.Rect bounds) { }
    public void PushOpacity(double opacity) { }
    public void PushRoundedClip(Gsk.RoundedRect bounds) { }
    public void Pop() { }
}

public sealed class IconTheme : GObject.Object
{
    static readonly IconTheme _theme = new();
    public static IconTheme GetForDisplay(Gdk.Display display) => _theme;
    public void AddSearchPath(string path) { }
    public void AddResourcePath(string path) { }
    /// <summary>
    /// Always false, and the search paths above are ignored, unlike GTK, which looks icons up in
    /// the theme.
    /// </summary>
    public bool HasIcon(string name) => false;
}
