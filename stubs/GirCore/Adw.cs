// Stands in for GirCore's Adw (libadwaita) bindings: the application and its windows, dialogs that are
// presented over a window and answer with a response, toasts kept by their overlay, and the layout
// widgets (clamp, toolbar view, breakpoints, navigation, wrap box, preference rows) as headless
// containers.
namespace Adw;

using GObject;
using Gtk;

public enum ColorScheme { Default, ForceLight, PreferLight, PreferDark, ForceDark }
public enum ResponseAppearance { Default, Suggested, Destructive }
public enum LengthUnit { Px, Pt, Sp }
public enum BreakpointConditionLengthType { MinWidth, MaxWidth, MinHeight, MaxHeight }
public enum ToastPriority { Normal, High }
public enum ToolbarStyle { Flat, Raised, RaisedBorder }
public enum DialogPresentationMode { Auto, Floating, BottomSheet }
public enum CenteringPolicy { Loose, Strict }
public enum JustifyMode { None, Fill, Spread }
public enum PackDirection { StartToEnd, EndToStart }
public enum WrapPolicy { Minimum, Natural }

public static class Module
{
    public static void Initialize() { Gtk.Functions.Init(); }
}

public static class Functions
{
    /// <summary>
    /// These version numbers are fixed at 1.6.0 here, whereas libadwaita reports the version of the
    /// library loaded at run time.
    /// </summary>
    public static uint GetMajorVersion() => 1;
    public static uint GetMinorVersion() => 6;
    public static uint GetMicroVersion() => 0;
    /// <summary>
    /// This does nothing here, while libadwaita's init sets up GTK together with its own styles and
    /// types.
    /// </summary>
    public static void Init() { }
}

public class Application : Gtk.Application
{
    protected Application(string? id, Gio.ApplicationFlags flags) : base(id, flags) { }
    public static new Application New(string? applicationId, Gio.ApplicationFlags flags) => new(applicationId, flags);
    public StyleManager GetStyleManager() => StyleManager.GetDefault();
}

public sealed class StyleManager : GObject.Object
{
    static readonly StyleManager _default = new();
    ColorScheme _scheme;
    bool _systemDark;
    public static StyleManager GetDefault() => _default;
    public ColorScheme ColorScheme { get => _scheme; set => SetColorScheme(value); }
    public ColorScheme GetColorScheme() => _scheme;
    public void SetColorScheme(ColorScheme scheme)
    {
        var wasDark = GetDark();
        if (!Set(ref _scheme, scheme, "color-scheme")) return;
        if (GetDark() != wasDark) Notify("dark");
    }
    /// <summary>Dark when forced or preferred dark; the headless "system" is light unless SystemDark is set.</summary>
    public bool GetDark() => _scheme switch
    {
        ColorScheme.ForceDark or ColorScheme.PreferDark => true,
        ColorScheme.ForceLight => false,
        _ => _systemDark,
    };
    public bool Dark => GetDark();
    /// <summary>
    /// SystemDark has no counterpart in libadwaita, which reads the system's dark preference from
    /// the desktop settings. Here it is set by hand and raises dark notifications like a system
    /// change would.
    /// </summary>
    public bool SystemDark { get => _systemDark; set { var was = GetDark(); _systemDark = value; if (was != GetDark()) Notify("dark"); } }
    /// <summary>
    /// These three give fixed answers here, where libadwaita reports what the desktop provides:
    /// support for color schemes, high contrast and the chosen accent color.
    /// </summary>
    public bool GetSystemSupportsColorSchemes() => true;
    public bool GetHighContrast() => false;
    public Gdk.RGBA GetAccentColorRgba() => new() { Red = 0.21f, Green = 0.52f, Blue = 0.89f };
}

public class Window : Gtk.Window
{
    public static new Window New() => new();
    readonly List<Breakpoint> _breakpoints = new();
    Dialog? _dialog;
    public Widget? Content { get => GetContent(); set => SetContent(value); }
    public Widget? GetContent() => GetChild();
    public void SetContent(Widget? content) => SetChild(content);
    public void AddBreakpoint(Breakpoint breakpoint) => _breakpoints.Add(breakpoint);
    /// <summary>
    /// This always returns null, and the added breakpoints are never evaluated in this stub. An
    /// Adw.Window applies its breakpoints as its size changes.
    /// </summary>
    public Breakpoint? GetCurrentBreakpoint() => null;
    public Dialog? GetVisibleDialog() => _dialog;
    internal void SetVisibleDialog(Dialog? d) => _dialog = d;
    public List<Dialog> GetDialogs() => _dialog == null ? new() : new() { _dialog };
}

public class ApplicationWindow : Gtk.ApplicationWindow
{
    readonly List<Breakpoint> _breakpoints = new();
    Dialog? _dialog;
    public static new ApplicationWindow New(Gtk.Application app) { var w = new ApplicationWindow(); w.SetApplication(app); return w; }
    public Widget? Content { get => GetContent(); set => SetContent(value); }
    public Widget? GetContent() => GetChild();
    public void SetContent(Widget? content) => SetChild(content);
    public void AddBreakpoint(Breakpoint breakpoint) => _breakpoints.Add(breakpoint);
    /// <summary>
    /// As in Window above, breakpoints are kept here but never applied, so no breakpoint is ever
    /// current.
    /// </summary>
    public Breakpoint? GetCurrentBreakpoint() => null;
    public Dialog? GetVisibleDialog() => _dialog;
    internal void SetVisibleDialog(Dialog? d) => _dialog = d;
}

/// <summary>An Adw.Dialog: Present(parent) shows it over the parent's window; Close raises close-attempt
/// when it cannot close, closed otherwise.</summary>
public class Dialog : Widget
{
    static readonly List<Dialog> _open = new();
    Widget? _child, _default, _focus;
    string _title = "";
    int _cw = -1, _ch = -1;
    bool _canClose = true, _presented, _follows;
    Widget? _parent;

    public Dialog() => base.SetVisible(false);
    public static Dialog New() => new();

    /// <summary>The dialogs presented and not yet closed, the newest last.</summary>
    public static List<Dialog> OpenDialogs() { lock (_open) return _open.ToList(); }

    public event SignalHandler<Dialog>? OnClosed;
    public event SignalHandler<Dialog>? OnCloseAttempt;

    public Widget? Child { get => _child; set => SetChild(value); }
    public Widget? GetChild() => _child;
    public void SetChild(Widget? child) => SetSlot(ref _child, child);
    protected override void ChildRemoved(Widget c) { if (c == _child) _child = null; }
    public string Title { get => _title; set => _title = value; }
    public void SetTitle(string t) => _title = t;
    public string GetTitle() => _title;
    public int ContentWidth { get => _cw; set => _cw = value; }
    public int ContentHeight { get => _ch; set => _ch = value; }
    public void SetContentWidth(int w) => _cw = w;
    public void SetContentHeight(int h) => _ch = h;
    public int GetContentWidth() => _cw;
    public int GetContentHeight() => _ch;
    public bool FollowsContentSize { get => _follows; set => _follows = value; }
    public void SetFollowsContentSize(bool f) => _follows = f;
    public bool CanClose { get => _canClose; set => _canClose = value; }
    public void SetCanClose(bool c) => _canClose = c;
    public bool GetCanClose() => _canClose;
    /// <summary>
    /// Presentation mode here, and breakpoints further down, have no effect, unlike in libadwaita,
    /// where they shape how and where the dialog is shown.
    /// </summary>
    public void SetPresentationMode(DialogPresentationMode m) { }
    public void SetDefaultWidget(Widget? w) => _default = w;
    public Widget? GetDefaultWidget() => _default;
    public void SetFocus(Widget? w) { _focus = w; }
    public Widget? GetFocus() => _focus;
    public void AddBreakpoint(Breakpoint b) { }
    public Widget? PresentedOver => _parent;

    protected override bool SelfShown => _presented;

    /// <summary>Shows the dialog over the window of parent (it is kept in OpenDialogs and as the window's visible dialog).</summary>
    public void Present(Widget? parent)
    {
        if (_presented) return;
        _presented = true;
        _parent = parent;
        lock (_open) _open.Add(this);
        // When the parent's root is neither kind of Adw window, this stub only marks the dialog
        // visible. libadwaita shows such a dialog in a separate window instead.
        if (parent?.GetRoot() is Adw.ApplicationWindow aw) aw.SetVisibleDialog(this);
        else if (parent?.GetRoot() is Adw.Window w) w.SetVisibleDialog(this);
        base.SetVisible(true);
        UpdateMapped();
    }

    /// <summary>Closes unless can-close is off (then close-attempt is raised instead).</summary>
    public bool Close()
    {
        if (!_presented) return false;
        if (!_canClose) { OnCloseAttempt?.Invoke(this, EventArgs.Empty); return false; }
        ForceClose();
        return true;
    }

    public void ForceClose()
    {
        if (!_presented) return;
        _presented = false;
        lock (_open) _open.Remove(this);
        if (_parent?.GetRoot() is Adw.ApplicationWindow aw && aw.GetVisibleDialog() == this) aw.SetVisibleDialog(null);
        else if (_parent?.GetRoot() is Adw.Window w && w.GetVisibleDialog() == this) w.SetVisibleDialog(null);
        base.SetVisible(false);
        UpdateMapped();
        OnClosed?.Invoke(this, EventArgs.Empty);
    }

    public bool IsPresented => _presented;
}

/// <summary>An alert: heading, body, extra child and named responses; a response closes it and raises
/// response with its id.</summary>
public class AlertDialog : Dialog
{
    sealed class Resp
    {
        public string Id = "", Label = "";
        public ResponseAppearance Appearance;
        public bool Enabled = true;
    }

    readonly List<Resp> _responses = new();
    string? _heading, _body, _default, _close;
    Widget? _extra;
    bool _bodyMarkup, _headingMarkup;

    public static AlertDialog New(string? heading, string? body) => new() { _heading = heading, _body = body };

    public sealed class ResponseSignalArgs : SignalArgs
    {
        public ResponseSignalArgs(string r) => Response = r;
        public string Response { get; }
    }

    public event SignalHandler<AlertDialog, ResponseSignalArgs>? OnResponse;

    public string? Heading { get => _heading; set => _heading = value; }
    public string? Body { get => _body; set => _body = value; }
    public string? GetHeading() => _heading;
    public string? GetBody() => _body;
    public void SetHeading(string? h) => _heading = h;
    public void SetBody(string? b) => _body = b;
    public void SetBodyUseMarkup(bool m) => _bodyMarkup = m;
    public void SetHeadingUseMarkup(bool m) => _headingMarkup = m;
    public void FormatBody(string format) => _body = format;
    public void SetExtraChild(Widget? child) => SetSlot(ref _extra, child);
    public Widget? GetExtraChild() => _extra;

    public void AddResponse(string id, string label) => _responses.Add(new Resp { Id = id, Label = label });
    public void AddResponses(params string[] idsAndLabels) { for (var i = 0; i + 1 < idsAndLabels.Length; i += 2) AddResponse(idsAndLabels[i], idsAndLabels[i + 1]); }
    public void RemoveResponse(string id) => _responses.RemoveAll(r => r.Id == id);
    public bool HasResponse(string id) => _responses.Any(r => r.Id == id);
    public void SetResponseAppearance(string id, ResponseAppearance a) { if (Find(id) is { } r) r.Appearance = a; }
    public ResponseAppearance GetResponseAppearance(string id) => Find(id)?.Appearance ?? ResponseAppearance.Default;
    public void SetResponseEnabled(string id, bool enabled) { if (Find(id) is { } r) r.Enabled = enabled; }
    public bool GetResponseEnabled(string id) => Find(id)?.Enabled ?? false;
    public void SetResponseLabel(string id, string label) { if (Find(id) is { } r) r.Label = label; }
    public string? GetResponseLabel(string id) => Find(id)?.Label;
    public void SetDefaultResponse(string? id) => _default = id;
    public string? GetDefaultResponse() => _default;
    public void SetCloseResponse(string id) => _close = id;
    public string? GetCloseResponse() => _close;
    public void SetPreferWideLayout(bool w) { }

    /// <summary>The responses in the order added: id and label.</summary>
    public IReadOnlyList<(string Id, string Label)> Responses => _responses.Select(r => (r.Id, r.Label)).ToList();

    Resp? Find(string id) => _responses.FirstOrDefault(r => r.Id == id);

    /// <summary>Answers the dialog as a click on that response's button would: it closes and raises response.
    /// A disabled response does nothing.</summary>
    public void Response(string id)
    {
        if (Find(id) is { Enabled: false }) return;
        ForceClose();
        OnResponse?.Invoke(this, new ResponseSignalArgs(id));
    }

    /// <summary>Escape: the close response.</summary>
    public void Dismiss() => Response(_close ?? "close");

    public Task<string> ChooseAsync(Widget? parent)
    {
        var tcs = new TaskCompletionSource<string>();
        OnResponse += (_, e) => tcs.TrySetResult(e.Response);
        Present(parent);
        return tcs.Task;
    }

    public void Choose(Widget? parent, Gio.Cancellable? c, Action<string>? callback)
    {
        OnResponse += (_, e) => callback?.Invoke(e.Response);
        Present(parent);
    }
}

public class MessageDialog : Gtk.Window
{
    /// <summary>
    /// Every argument is ignored here and a plain empty window is returned. libadwaita's
    /// MessageDialog carries the heading and body and is transient for the given parent.
    /// </summary>
    public static MessageDialog New(Gtk.Window? parent, string? heading, string? body) => new();
}

public sealed class Toast : GObject.Object
{
    string _title;
    uint _timeout = 5;
    string? _button, _action;
    Toast(string t) => _title = t;
    public static Toast New(string title) => new(title);
    public static Toast NewFormat(string format) => new(format);

    public event SignalHandler<Toast>? OnDismissed;
    public event SignalHandler<Toast>? OnButtonClicked;

    public string Title { get => _title; set => _title = value; }
    public string GetTitle() => _title;
    public void SetTitle(string t) => _title = t;
    public uint Timeout { get => _timeout; set => _timeout = value; }
    public void SetTimeout(uint t) => _timeout = t;
    public uint GetTimeout() => _timeout;
    public string? ButtonLabel { get => _button; set => _button = value; }
    public void SetButtonLabel(string? l) => _button = l;
    public void SetActionName(string? a) => _action = a;
    public void SetDetailedActionName(string? a) => _action = a;
    /// <summary>
    /// The target value is dropped here, so ClickButton activates the action with a null parameter,
    /// where libadwaita would pass this value.
    /// </summary>
    public void SetActionTargetValue(GLib.Variant? v) { }
    public void SetPriority(ToastPriority p) { }
    public void SetUseMarkup(bool m) { }
    public void SetCustomTitle(Widget? w) { }
    internal ToastOverlay? Overlay { get; set; }

    public void Dismiss()
    {
        if (Overlay == null) return;
        Overlay.Forget(this);
        Overlay = null;
        OnDismissed?.Invoke(this, EventArgs.Empty);
    }

    public void ClickButton()
    {
        OnButtonClicked?.Invoke(this, EventArgs.Empty);
        if (_action != null) Overlay?.ActivateAction(_action, null);
        Dismiss();
    }
}

/// <summary>Shows toasts over its child: each stays (Toasts) until dismissed or its timeout passes.</summary>
public class ToastOverlay : SingleChild
{
    readonly List<Toast> _toasts = new();
    public static ToastOverlay New() => new();
    public IReadOnlyList<Toast> Toasts => _toasts;
    /// <summary>
    /// Each added toast is listed at once and its timeout starts now. libadwaita instead shows one
    /// toast at a time from a queue and starts a toast's timeout only when it appears.
    /// </summary>
    public void AddToast(Toast toast)
    {
        toast.Overlay = this;
        _toasts.Add(toast);
        if (toast.GetTimeout() > 0)
            GLib.Functions.TimeoutAddSeconds(0, toast.GetTimeout(), () => { toast.Dismiss(); return false; });
    }
    internal void Forget(Toast t) => _toasts.Remove(t);
    public void DismissAll() { foreach (var t in _toasts.ToArray()) t.Dismiss(); }
}

public class Bin : SingleChild
{
    public static Bin New() => new();
}

public class Clamp : SingleChild
{
    int _max = 600, _tight = 400;
    public static Clamp New() => new();
    public int MaximumSize { get => _max; set => _max = value; }
    public void SetMaximumSize(int m) => _max = m;
    public int GetMaximumSize() => _max;
    public int TighteningThreshold { get => _tight; set => _tight = value; }
    public void SetTighteningThreshold(int t) => _tight = t;
    public void SetUnit(LengthUnit u) { }
    public Orientation Orientation { get; set; }
    public void SetOrientation(Orientation o) => Orientation = o;
}

public class ClampScrollable : Clamp { public static new ClampScrollable New() => new(); }

public class HeaderBar : Widget
{
    Widget? _title;
    public static HeaderBar New() => new();
    /// <summary>
    /// Both ends append in call order here, while libadwaita puts start and end children on
    /// opposite sides of the bar.
    /// </summary>
    public void PackStart(Widget w) => AddChild(w);
    public void PackEnd(Widget w) => AddChild(w);
    public void Remove(Widget w) => RemoveChild(w);
    public void SetTitleWidget(Widget? w) => SetSlot(ref _title, w);
    public Widget? GetTitleWidget() => _title;
    public bool ShowTitle { get; set; } = true;
    public void SetShowTitle(bool s) => ShowTitle = s;
    public void SetShowStartTitleButtons(bool s) { }
    public void SetShowEndTitleButtons(bool s) { }
    public void SetShowBackButton(bool s) { }
    public void SetCenteringPolicy(CenteringPolicy p) { }
    public void SetDecorationLayout(string? l) { }
    protected override void ChildRemoved(Widget c) { if (c == _title) _title = null; }
}

public class ToolbarView : Widget
{
    Widget? _content;
    readonly List<Widget> _top = new(), _bottom = new();
    public static ToolbarView New() => new();
    public Widget? Content { get => _content; set => SetContent(value); }
    public Widget? GetContent() => _content;
    public void SetContent(Widget? content) => SetSlot(ref _content, content);
    public void AddTopBar(Widget w) { if (AddChild(w, _top.Count)) _top.Add(w); }
    public void AddBottomBar(Widget w) { if (AddChild(w)) _bottom.Add(w); }
    public void Remove(Widget w) => RemoveChild(w);
    public bool RevealTopBars { get; set; } = true;
    public bool RevealBottomBars { get; set; } = true;
    public void SetRevealTopBars(bool r) => RevealTopBars = r;
    public void SetRevealBottomBars(bool r) => RevealBottomBars = r;
    public void SetTopBarStyle(ToolbarStyle s) { }
    public void SetBottomBarStyle(ToolbarStyle s) { }
    public void SetExtendContentToTopEdge(bool e) { }
    public void SetExtendContentToBottomEdge(bool e) { }
    protected override void ChildRemoved(Widget c) { if (c == _content) _content = null; _top.Remove(c); _bottom.Remove(c); }
}

public class Avatar : Widget
{
    int _size;
    string? _text;
    bool _showInitials;
    Gdk.Paintable? _image;
    public static Avatar New(int size, string? text, bool showInitials) => new() { _size = size, _text = text, _showInitials = showInitials };
    public int Size { get => _size; set => _size = value; }
    public void SetSize(int s) => _size = s;
    public string? Text { get => _text; set => _text = value; }
    public void SetText(string? t) => _text = t;
    public string? GetText() => _text;
    public bool ShowInitials { get => _showInitials; set => _showInitials = value; }
    public void SetShowInitials(bool s) => _showInitials = s;
    public void SetCustomImage(Gdk.Paintable? image) => _image = image;
    public Gdk.Paintable? GetCustomImage() => _image;
    public void SetIconName(string? n) { }
}

public class Spinner : Widget
{
    public static Spinner New() => new();
}

public sealed class BreakpointCondition
{
    public BreakpointConditionLengthType Type { get; }
    public double Value { get; }
    public LengthUnit Unit { get; }
    BreakpointCondition(BreakpointConditionLengthType t, double v, LengthUnit u) { Type = t; Value = v; Unit = u; }
    public static BreakpointCondition NewLength(BreakpointConditionLengthType type, double value, LengthUnit unit) => new(type, value, unit);
    /// <summary>
    /// The string is ignored here: any input gives a max-width 0 px condition, while libadwaita
    /// parses conditions written like "max-width: 400sp".
    /// </summary>
    public static BreakpointCondition? Parse(string str) => new(BreakpointConditionLengthType.MaxWidth, 0, LengthUnit.Px);

    /// <summary>Whether a window of that size meets the condition.</summary>
    public bool Holds(int width, int height) => Type switch
    {
        BreakpointConditionLengthType.MaxWidth => width <= Value,
        BreakpointConditionLengthType.MinWidth => width >= Value,
        BreakpointConditionLengthType.MaxHeight => height <= Value,
        _ => height >= Value,
    };
}

/// <summary>A breakpoint: setters applied and apply raised when its condition starts to hold
/// (Evaluate), unapply when it stops.</summary>
public sealed class Breakpoint : GObject.Object
{
    BreakpointCondition? _condition;
    bool _active;
    readonly List<(GObject.Object Target, string Property, GObject.Value Value)> _setters = new();
    public static Breakpoint New(BreakpointCondition? condition) => new() { _condition = condition };
    public event SignalHandler<Breakpoint>? OnApply;
    public event SignalHandler<Breakpoint>? OnUnapply;
    public void SetCondition(BreakpointCondition? c) => _condition = c;
    public BreakpointCondition? GetCondition() => _condition;
    public void AddSetter(GObject.Object target, string property, GObject.Value value) => _setters.Add((target, property, value));
    public bool Active => _active;

    public void Evaluate(int width, int height)
    {
        // Holds ignores the condition's unit, so a 30 pt condition compares as 30 pixels here.
        // libadwaita converts pt and sp to pixels first, so 30 pt becomes 40 px.
        var holds = _condition?.Holds(width, height) == true;
        if (holds == _active) return;
        _active = holds;
        // Setters are applied only on the way in. On unapply libadwaita restores the properties to
        // the values they had before, but this stub leaves them as set.
        if (holds)
        {
            foreach (var (t, p, v) in _setters) t.SetProperty(p, v);
            OnApply?.Invoke(this, EventArgs.Empty);
        }
        else OnUnapply?.Invoke(this, EventArgs.Empty);
    }
}

public class BreakpointBin : SingleChild
{
    readonly List<Breakpoint> _breakpoints = new();
    public static BreakpointBin New() => new();
    public void AddBreakpoint(Breakpoint b) => _breakpoints.Add(b);
    public Breakpoint? GetCurrentBreakpoint() => _breakpoints.FirstOrDefault(b => b.Active);
    /// <summary>Applies the breakpoints for a size, as a resize would.</summary>
    public void Resize(int width, int height) { foreach (var b in _breakpoints) b.Evaluate(width, height); }
}

public class NavigationPage : SingleChild
{
    string _title = "", _tag = "";
    public static NavigationPage New(Widget child, string title) { var p = new NavigationPage { _title = title }; p.SetChild(child); return p; }
    public static NavigationPage NewWithTag(Widget child, string title, string tag) { var p = New(child, title); p._tag = tag; return p; }
    public string Title { get => _title; set => _title = value; }
    public void SetTitle(string t) => _title = t;
    public string GetTitle() => _title;
    public string Tag { get => _tag; set => _tag = value; }
    public void SetTag(string? t) => _tag = t ?? "";
    public string GetTag() => _tag;
    public void SetCanPop(bool c) { }
    public event SignalHandler<NavigationPage>? OnShowing;
    public event SignalHandler<NavigationPage>? OnShown;
    public event SignalHandler<NavigationPage>? OnHiding;
    public event SignalHandler<NavigationPage>? OnHidden;
}

public class NavigationSplitView : Widget
{
    NavigationPage? _sidebar, _content;
    bool _collapsed, _showContent;
    public static NavigationSplitView New() => new();
    public void SetSidebar(NavigationPage? p) { if (p != _sidebar && Refused(p)) return; if (_sidebar != null) RemoveChild(_sidebar); _sidebar = p; if (p != null) AddChild(p, 0); }
    public void SetContent(NavigationPage? p) { if (p != _content && Refused(p)) return; if (_content != null) RemoveChild(_content); _content = p; if (p != null) AddChild(p); }
    public NavigationPage? GetSidebar() => _sidebar;
    public NavigationPage? GetContent() => _content;
    public bool Collapsed { get => _collapsed; set => SetCollapsed(value); }
    public void SetCollapsed(bool c) => Set(ref _collapsed, c, "collapsed");
    public bool GetCollapsed() => _collapsed;
    public bool ShowContent { get => _showContent; set => SetShowContent(value); }
    public void SetShowContent(bool s) => Set(ref _showContent, s, "show-content");
    public bool GetShowContent() => _showContent;
    public void SetMinSidebarWidth(double w) { }
    public void SetMaxSidebarWidth(double w) { }
    public void SetSidebarWidthFraction(double f) { }
    public void SetSidebarWidthUnit(LengthUnit u) { }
    public void SetSidebarPosition(PackType p) { }
    protected override void ChildRemoved(Widget c) { if (c == _sidebar) _sidebar = null; if (c == _content) _content = null; }
}

public class NavigationView : Widget
{
    readonly List<NavigationPage> _stack = new();
    public static NavigationView New() => new();
    public void Add(NavigationPage p) => AddChild(p);
    public void Push(NavigationPage p) { if (p.GetParent() != this) AddChild(p); _stack.Add(p); Notify("visible-page"); }
    public bool Pop() { if (_stack.Count <= 1) return false; _stack.RemoveAt(_stack.Count - 1); Notify("visible-page"); return true; }
    public NavigationPage? GetVisiblePage() => _stack.LastOrDefault();
    /// <summary>
    /// This does nothing here, where libadwaita replaces the navigation stack with the pages
    /// carrying those tags.
    /// </summary>
    public void ReplaceWithTags(string[] tags) { }
}

public enum PackType { Start, End }

public class WrapBox : Widget
{
    int _childSpacing, _lineSpacing;
    public static WrapBox New() => new();
    public void Append(Widget child) => AddChild(child);
    public void Prepend(Widget child) => AddChild(child, 0);
    public void Remove(Widget child) => RemoveChild(child);
    public void RemoveAll() { foreach (var c in Children.ToArray()) RemoveChild(c); }
    public void InsertChildAfter(Widget child, Widget? sibling) => AddChild(child, sibling == null ? 0 : IndexOfChild(sibling) + 1);
    public int ChildSpacing { get => _childSpacing; set => _childSpacing = value; }
    public int LineSpacing { get => _lineSpacing; set => _lineSpacing = value; }
    public void SetChildSpacing(int s) => _childSpacing = s;
    public void SetLineSpacing(int s) => _lineSpacing = s;
    public void SetJustify(JustifyMode j) { }
    public void SetJustifyLastLine(bool j) { }
    public void SetAlign(float a) { }
    public void SetNaturalLineLength(int l) { }
    public void SetWrapPolicy(WrapPolicy p) { }
    public void SetPackDirection(PackDirection p) { }
    public void SetLineHomogeneous(bool h) { }
    public void SetWrapReverse(bool r) { }
    public void SetChildSpacingUnit(LengthUnit u) { }
    public void SetLineSpacingUnit(LengthUnit u) { }
    public Orientation Orientation { get; set; }
    public void SetOrientation(Orientation o) => Orientation = o;
}

public class PreferencesRow : ListBoxRow
{
    string _title = "";
    public string Title { get => _title; set => SetTitle(value); }
    public void SetTitle(string t) => Set(ref _title, t, "title");
    public string GetTitle() => _title;
    public void SetUseMarkup(bool m) { }
    public void SetTitleSelectable(bool s) { }
    public void SetUseUnderline(bool u) { }
}

public class ActionRow : PreferencesRow
{
    string? _subtitle;
    readonly List<Widget> _prefixes = new(), _suffixes = new();
    Widget? _activatable;
    public static new ActionRow New() => new();
    public event SignalHandler<ActionRow>? OnActivated;
    public string? Subtitle { get => _subtitle; set => SetSubtitle(value); }
    public void SetSubtitle(string? s) => _subtitle = s;
    public string? GetSubtitle() => _subtitle;
    public void SetSubtitleLines(int l) { }
    public void SetTitleLines(int l) { }
    public void SetSubtitleSelectable(bool s) { }
    public void SetIconName(string? n) { }
    public void AddPrefix(Widget w) { if (AddChild(w)) _prefixes.Add(w); }
    public void AddSuffix(Widget w) { if (AddChild(w)) _suffixes.Add(w); }
    public void Remove(Widget w) => RemoveChild(w);
    public void SetActivatableWidget(Widget? w) => _activatable = w;
    public Widget? GetActivatableWidget() => _activatable;
    public void EmitActivated() { OnActivated?.Invoke(this, EventArgs.Empty); _activatable?.Activate(); }
    protected override bool ActivateSelf() { EmitActivated(); return true; }
}

public class SwitchRow : ActionRow
{
    bool _active;
    public static new SwitchRow New() => new();
    public bool Active { get => _active; set => SetActive(value); }
    public bool GetActive() => _active;
    public void SetActive(bool a) => Set(ref _active, a, "active");
    protected override bool ActivateSelf() { SetActive(!_active); return true; }
}

public class ComboRow : ActionRow
{
    Gio.ListModel? _model;
    uint _selected;
    public static new ComboRow New() => new();
    public Gio.ListModel? Model { get => _model; set => SetModel(value); }
    public void SetModel(Gio.ListModel? m) { _model = m; SetSelected(m != null && m.GetNItems() > 0 ? 0 : uint.MaxValue); }
    public Gio.ListModel? GetModel() => _model;
    public uint Selected { get => _selected; set => SetSelected(value); }
    public uint GetSelected() => _selected;
    public void SetSelected(uint s) { if (Set(ref _selected, s, "selected")) Notify("selected-item"); }
    public GObject.Object? GetSelectedItem() => _model != null && _selected != uint.MaxValue ? _model.GetObject(_selected) : null;
    public void SetEnableSearch(bool e) { }
    public void SetUseSubtitle(bool u) { }
    public void SetExpression(Gtk.Expression? e) { }
}

public class EntryRow : PreferencesRow
{
    string _text = "";
    public static EntryRow New() => new();
    public event SignalHandler<EntryRow>? OnChanged;
    public event SignalHandler<EntryRow>? OnApply;
    public event SignalHandler<EntryRow>? OnEntryActivated;
    public string Text { get => _text; set => SetText(value); }
    public string GetText() => _text;
    public void SetText(string t) { if (_text == t) return; _text = t; OnChanged?.Invoke(this, EventArgs.Empty); Notify("text"); }
    public void SetShowApplyButton(bool s) { }
    public void SetInputPurpose(InputPurpose p) { }
    public void AddSuffix(Widget w) => AddChild(w);
    public void AddPrefix(Widget w) => AddChild(w);
    public void Apply() => OnApply?.Invoke(this, EventArgs.Empty);
}

public class PasswordEntryRow : EntryRow { public static new PasswordEntryRow New() => new(); }

public class ExpanderRow : PreferencesRow
{
    bool _expanded;
    public static ExpanderRow New() => new();
    public void AddRow(Widget w) => AddChild(w);
    public void AddPrefix(Widget w) => AddChild(w);
    public void AddSuffix(Widget w) => AddChild(w);
    public bool Expanded { get => _expanded; set => SetExpanded(value); }
    public void SetExpanded(bool e) => Set(ref _expanded, e, "expanded");
    public void SetSubtitle(string? s) { }
}

public class PreferencesGroup : Widget
{
    string? _title, _description;
    public static PreferencesGroup New() => new();
    public void Add(Widget w) => AddChild(w);
    public void Remove(Widget w) => RemoveChild(w);
    public string? Title { get => _title; set => _title = value; }
    public void SetTitle(string? t) => _title = t;
    public string? Description { get => _description; set => _description = value; }
    public void SetDescription(string? d) => _description = d;
    public void SetHeaderSuffix(Widget? w) { if (w != null) AddChild(w); }
}

public class PreferencesPage : Widget
{
    public static PreferencesPage New() => new();
    public void Add(PreferencesGroup g) => AddChild(g);
    public void Remove(PreferencesGroup g) => RemoveChild(g);
    public string? Title { get; set; }
    public void SetTitle(string? t) => Title = t;
    public void SetIconName(string? n) { }
    public void SetDescription(string? d) { }
}

public class StatusPage : Widget
{
    Widget? _child;
    public static StatusPage New() => new();
    public string? Title { get; set; }
    public string? Description { get; set; }
    public void SetTitle(string? t) => Title = t;
    public void SetDescription(string? d) => Description = d;
    public void SetIconName(string? n) { }
    public void SetPaintable(Gdk.Paintable? p) { }
    public void SetChild(Widget? c) => SetSlot(ref _child, c);
}

public class ButtonContent : Widget
{
    public static ButtonContent New() => new();
    public string? Label { get; set; }
    public string? IconName { get; set; }
    public void SetLabel(string l) => Label = l;
    public void SetIconName(string n) => IconName = n;
    public void SetCanShrink(bool c) { }
}

public class ViewStack : Stack
{
    public static new ViewStack New() => new();
    /// <summary>
    /// The returned page is new and tied to nothing, and its badge and attention setters have no
    /// effect. libadwaita returns the page of the child just added.
    /// </summary>
    public ViewStackPage AddTitledWithIcon(Widget child, string? name, string title, string iconName) { AddTitled(child, name, title); return new ViewStackPage(); }
}

public sealed class ViewStackPage : GObject.Object { public void SetBadgeNumber(uint n) { } public void SetNeedsAttention(bool n) { } }
