// Stands in for GirCore's Gtk.Widget and the GTK enums: one headless widget base that keeps what the
// code reads back (children and parent, css classes, visibility, sensitivity, sizes, margins, tooltips)
// and raises map/unmap, realize/unrealize, show/hide as a widget enters or leaves a shown window.
namespace Gtk;

using GObject;

/// <summary>
/// Keeps a headless widget tree in which AddChild and RemoveChild rerun UpdateMapped over the moved
/// subtree, so realize, map and unmap follow visibility and the parent's mapped state, and a
/// removal first clears any window focus inside that subtree; actions resolve through the
/// ancestors' groups, then the window and then the application.
/// </summary>
public enum Orientation { Horizontal, Vertical }
public enum Align { Fill, Start, End, Center, Baseline, BaselineFill = Baseline, BaselineCenter }
public enum PolicyType { Always, Automatic, Never, External }
public enum Justification { Left, Right, Center, Fill }
public enum WrapMode { None, Char, Word, WordChar }
public enum ContentFit { Fill, Contain, Cover, ScaleDown }
public enum PositionType { Left, Right, Top, Bottom }
public enum PropagationPhase { None, Capture, Bubble, Target }
public enum SelectionMode { None, Single, Browse, Multiple }
public enum StackTransitionType { None, Crossfade, SlideRight, SlideLeft, SlideUp, SlideDown, SlideLeftRight, SlideUpDown }
public enum RevealerTransitionType { None, Crossfade, SlideRight, SlideLeft, SlideUp, SlideDown, SwingRight, SwingLeft, SwingUp, SwingDown }
public enum InputPurpose { FreeForm, Alpha, Digits, Number, Phone, Url, Email, Name, Password, Pin, Terminal }
public enum Overflow { Visible, Hidden }
public enum PickFlags { Default = 0, Insensitive = 1, NonTargetable = 2 }
public enum EventSequenceState { None, Claimed, Denied }
public enum TextDirection { None, Ltr, Rtl }
public enum ArrowType { Up, Down, Left, Right, None }
public enum IconSize { Inherit, Normal, Large }
public enum LevelBarMode { Continuous, Discrete }
public enum SizeRequestMode { HeightForWidth, WidthForHeight, ConstantSize }
public enum DirectionType { TabForward, TabBackward, Up, Down, Left, Right }
public enum TextWindowType { Widget = 1, Text, Left, Right, Top, Bottom }
public enum NaturalWrapMode { Inherit, None, Word }
public enum ScrollType { None, Jump, StepBackward, StepForward, PageBackward, PageForward, Start, End }
public enum ResponseType { None = -1, Reject = -2, Accept = -3, DeleteEvent = -4, Ok = -5, Cancel = -6, Close = -7, Yes = -8, No = -9, Apply = -10, Help = -11 }

[Flags]
public enum StateFlags { Normal = 0, Active = 1, Prelight = 2, Selected = 4, Insensitive = 8, Inconsistent = 16, Focused = 32, Backdrop = 64, Checked = 2048, FocusVisible = 4096, FocusWithin = 8192 }

[Flags]
public enum EventControllerScrollFlags { None = 0, Vertical = 1, Horizontal = 2, Discrete = 4, Kinetic = 8, BothAxes = 3 }

public delegate bool TickCallback(Widget widget, Gdk.FrameClock? clock);

/// <summary>The base of every widget: a node in the widget tree plus the state GTK keeps for it.</summary>
public class Widget : InitiallyUnowned
{
    readonly List<Widget> _children = new();
    Widget? _parent;
    readonly List<string> _css = new();
    readonly List<EventController> _controllers = new();
    readonly Dictionary<string, Gio.ActionGroup> _groups = new();
    bool _visible = true, _sensitive = true, _hexpand, _vexpand, _focusable, _canFocus = true, _canTarget = true;
    bool _mapped, _realized, _hasFocus, _focusOnClick = true;
    Align _halign, _valign;
    int _mt, _mb, _ms, _me, _wr = -1, _hr = -1;
    double _opacity = 1;
    string? _tooltip, _tooltipMarkup, _name, _cursor;
    Overflow _overflow;
    LayoutManager? _layout;
    TextDirection _direction = TextDirection.Ltr;

    static readonly GObject.Type _type = new("GtkWidget");
    public static GObject.Type GetGType() => _type;

    public event SignalHandler<Widget>? OnMap;
    public event SignalHandler<Widget>? OnUnmap;
    public event SignalHandler<Widget>? OnRealize;
    public event SignalHandler<Widget>? OnUnrealize;
    public event SignalHandler<Widget>? OnShow;
    public event SignalHandler<Widget>? OnHide;
    public event SignalHandler<Widget>? OnDestroy;
    public event SignalHandler<Widget>? OnDirectionChanged;

    // ---- tree -------------------------------------------------------------------------------------

    /// <summary>The children in order, as GetFirstChild/GetNextSibling walk them.</summary>
    public IReadOnlyList<Widget> Children => _children;

    public Widget? GetParent() => _parent;
    public Widget? Parent => _parent;
    public Widget? GetFirstChild() => _children.Count > 0 ? _children[0] : null;
    public Widget? GetLastChild() => _children.Count > 0 ? _children[^1] : null;
    public Widget? GetNextSibling() => SiblingAt(+1);
    public Widget? GetPrevSibling() => SiblingAt(-1);

    Widget? SiblingAt(int d)
    {
        if (_parent == null) return null;
        var i = _parent._children.IndexOf(this) + d;
        return i >= 0 && i < _parent._children.Count ? _parent._children[i] : null;
    }

    public Root? GetRoot()
    {
        Widget w = this;
        while (w._parent != null) w = w._parent;
        return w as Root;
    }

    public Native? GetNative()
    {
        for (Widget? w = this; w != null; w = w._parent)
            if (w is Native n) return n;
        return null;
    }

    public Widget? GetAncestor(GObject.Type type)
    {
        for (var w = _parent; w != null; w = w._parent)
            if (w.IsOfType(type)) return w;
        return null;
    }

    protected virtual bool IsOfType(GObject.Type type) => type == _type;

    public bool IsAncestor(Widget ancestor)
    {
        for (var w = _parent; w != null; w = w._parent)
            if (w == ancestor) return true;
        return false;
    }

    /// <summary>Adds a child at index (or at the end); as GTK, a child that has a parent already is refused.</summary>
    protected internal bool AddChild(Widget child, int index = -1)
    {
        ArgumentNullException.ThrowIfNull(child);
        if (child == this) throw new InvalidOperationException("a widget cannot be its own child");
        if (Refused(child)) return false;
        if (index < 0 || index > _children.Count) _children.Add(child);
        else _children.Insert(index, child);
        child._parent = this;
        child.UpdateMapped();
        return true;
    }

    /// <summary>GTK's check before it takes a child: one that has a parent already gets the critical, and nothing changes.</summary>
    protected internal static bool Refused(Widget? child)
    {
        if (child?._parent == null) return false;
        Console.Error.WriteLine($"Gtk-CRITICAL: {child.GetType().Name} already has a parent ({child._parent.GetType().Name})");
        return true;
    }

    /// <summary>Puts a widget in a one-child slot (set_child and the like) in place of the one there, unless refused.</summary>
    protected void SetSlot(ref Widget? slot, Widget? w, int index = -1)
    {
        if (w == slot || Refused(w)) return;
        if (slot != null) RemoveChild(slot);
        slot = w;
        if (w != null) AddChild(w, index);
    }

    protected internal void RemoveChild(Widget child)
    {
        if (child._parent != this) return;
        // as GTK, a window's focus inside what is taken out is unset first (its focus controllers see leave)
        if (GetRoot() is Window w && w.GetFocus() is { } f && (f == child || f.IsAncestor(child)))
        {
            w.SetFocus(null);
            if (child._parent != this) return;                          // its leave handler took it out already
        }
        _children.Remove(child);
        child._parent = null;
        child.UpdateMapped();
        child.Unrealize();
        ChildRemoved(child);
    }

    /// <summary>A container forgets its references to a child that was taken out.</summary>
    protected virtual void ChildRemoved(Widget child) { }

    protected int IndexOfChild(Widget child) => _children.IndexOf(child);

    public void SetParent(Widget parent) => parent.AddChild(this);
    public void Unparent() => _parent?.RemoveChild(this);

    public void InsertAfter(Widget parent, Widget? previousSibling)
    {
        if (_parent == parent) parent.RemoveChild(this);
        var i = previousSibling == null ? 0 : parent._children.IndexOf(previousSibling) + 1;
        parent.AddChild(this, i);
    }

    public void InsertBefore(Widget parent, Widget? nextSibling)
    {
        if (_parent == parent) parent.RemoveChild(this);
        var i = nextSibling == null ? -1 : parent._children.IndexOf(nextSibling);
        parent.AddChild(this, i);
    }

    protected void MoveChild(Widget child, int index)
    {
        _children.Remove(child);
        if (index < 0 || index > _children.Count) _children.Add(child);
        else _children.Insert(index, child);
    }

    // ---- mapping ----------------------------------------------------------------------------------

    /// <summary>Whether this widget shows itself when its parent is mapped (windows: presented; popovers: popped up).</summary>
    protected virtual bool SelfShown => true;

    /// <summary>Whether a child of this widget is drawn (a stack maps only its visible page).</summary>
    protected virtual bool ChildShown(Widget child) => true;

    bool ShouldMap => _visible && SelfShown && (this is Root ? true : _parent != null && _parent._mapped && _parent.ChildShown(this));

    /// <summary>Recomputes mapped state for this subtree, raising realize/map/unmap as GTK would.</summary>
    protected internal void UpdateMapped()
    {
        var should = ShouldMap;
        if (should && !_mapped)
        {
            if (!_realized) { _realized = true; OnRealize?.Invoke(this, EventArgs.Empty); }
            _mapped = true;
            OnMap?.Invoke(this, EventArgs.Empty);
        }
        else if (!should && _mapped)
        {
            _mapped = false;
            OnUnmap?.Invoke(this, EventArgs.Empty);
        }
        foreach (var c in _children.ToArray()) c.UpdateMapped();
    }

    void Unrealize()
    {
        foreach (var c in _children.ToArray()) c.Unrealize();
        if (_realized && !_mapped)
        {
            _realized = false;
            OnUnrealize?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool GetMapped() => _mapped;
    public bool GetRealized() => _realized;
    public void Realize() { if (!_realized) { _realized = true; OnRealize?.Invoke(this, EventArgs.Empty); } }

    /// <summary>Visible and mapped in a shown window — what a person would see.</summary>
    public bool GetChildVisible() => _visible;

    // ---- state ------------------------------------------------------------------------------------

    public bool Visible { get => _visible; set => SetVisible(value); }
    public bool GetVisible() => _visible;
    public bool IsVisible() => _visible && (_parent == null ? SelfShown : _parent.IsVisible() && _parent.ChildShown(this));
    public bool IsDrawable() => _mapped;

    public virtual void SetVisible(bool visible)
    {
        if (_visible == visible) return;
        _visible = visible;
        Notify("visible");
        if (visible) OnShow?.Invoke(this, EventArgs.Empty);
        else OnHide?.Invoke(this, EventArgs.Empty);
        UpdateMapped();
        _parent?.ChildVisibilityChanged(this);
    }

    protected virtual void ChildVisibilityChanged(Widget child) { }

    protected void RaiseShow() => OnShow?.Invoke(this, EventArgs.Empty);
    protected void RaiseHide() => OnHide?.Invoke(this, EventArgs.Empty);

    public void Show() => SetVisible(true);
    public void Hide() => SetVisible(false);

    public bool Sensitive { get => _sensitive; set => SetSensitive(value); }
    public bool GetSensitive() => _sensitive;
    public void SetSensitive(bool sensitive) => Set(ref _sensitive, sensitive, "sensitive");
    /// <summary>Sensitive itself and every ancestor sensitive: what takes input.</summary>
    public bool IsSensitive() => _sensitive && (_parent?.IsSensitive() ?? true);

    public string[] CssClasses { get => _css.ToArray(); set => SetCssClasses(value); }
    public void AddCssClass(string cssClass) { if (!_css.Contains(cssClass)) { _css.Add(cssClass); Notify("css-classes"); } }
    public void RemoveCssClass(string cssClass) { if (_css.Remove(cssClass)) Notify("css-classes"); }
    public bool HasCssClass(string cssClass) => _css.Contains(cssClass);
    public string[] GetCssClasses() => _css.ToArray();
    public void SetCssClasses(string[] classes) { _css.Clear(); _css.AddRange(classes.Distinct()); Notify("css-classes"); }
    public string? CssName { get; set; }

    public Align Halign { get => _halign; set => Set(ref _halign, value, "halign"); }
    public Align Valign { get => _valign; set => Set(ref _valign, value, "valign"); }
    public Align GetHalign() => _halign;
    public Align GetValign() => _valign;
    public void SetHalign(Align a) => Halign = a;
    public void SetValign(Align a) => Valign = a;

    public bool Hexpand { get => _hexpand; set { HexpandSet = true; Set(ref _hexpand, value, "hexpand"); } }
    public bool Vexpand { get => _vexpand; set { VexpandSet = true; Set(ref _vexpand, value, "vexpand"); } }
    public bool HexpandSet { get; set; }
    public bool VexpandSet { get; set; }
    public bool GetHexpand() => _hexpand;
    public bool GetVexpand() => _vexpand;
    public void SetHexpand(bool e) => Hexpand = e;
    public void SetVexpand(bool e) => Vexpand = e;
    public void SetHexpandSet(bool s) => HexpandSet = s;
    public void SetVexpandSet(bool s) => VexpandSet = s;

    public int MarginTop { get => _mt; set => Set(ref _mt, value, "margin-top"); }
    public int MarginBottom { get => _mb; set => Set(ref _mb, value, "margin-bottom"); }
    public int MarginStart { get => _ms; set => Set(ref _ms, value, "margin-start"); }
    public int MarginEnd { get => _me; set => Set(ref _me, value, "margin-end"); }
    public void SetMarginTop(int m) => MarginTop = m;
    public void SetMarginBottom(int m) => MarginBottom = m;
    public void SetMarginStart(int m) => MarginStart = m;
    public void SetMarginEnd(int m) => MarginEnd = m;
    public int GetMarginTop() => _mt;
    public int GetMarginBottom() => _mb;
    public int GetMarginStart() => _ms;
    public int GetMarginEnd() => _me;

    public int WidthRequest { get => _wr; set => Set(ref _wr, value, "width-request"); }
    public int HeightRequest { get => _hr; set => Set(ref _hr, value, "height-request"); }
    public void SetSizeRequest(int width, int height) { WidthRequest = width; HeightRequest = height; }
    public void GetSizeRequest(out int width, out int height) { width = _wr; height = _hr; }

    /// <summary>Nothing is laid out headless: a widget is as large as it asked to be, 0 otherwise.</summary>
    public virtual int GetWidth() => Math.Max(0, _wr);
    public virtual int GetHeight() => Math.Max(0, _hr);
    public int GetAllocatedWidth() => GetWidth();
    public int GetAllocatedHeight() => GetHeight();
    public int GetSize(Orientation o) => o == Orientation.Horizontal ? GetWidth() : GetHeight();
    /// <summary>
    /// The scale factor is fixed at 1 here, whereas GTK reports the scale of the monitor the
    /// widget's surface is on.
    /// </summary>
    public int GetScaleFactor() => 1;
    public int GetAllocatedBaseline() => -1;

    public void Measure(Orientation orientation, int forSize, out int minimum, out int natural, out int minimumBaseline, out int naturalBaseline)
    {
        // forSize is ignored, and minimum equals natural, both being the size request clamped at
        // 0; GTK measures the widget's content and can give different minimum and natural sizes.
        minimum = natural = orientation == Orientation.Horizontal ? GetWidth() : GetHeight();
        minimumBaseline = naturalBaseline = -1;
    }

    public bool ComputeBounds(Widget target, out Graphene.Rect outBounds)
    {
        outBounds = new Graphene.Rect { Width = GetWidth(), Height = GetHeight() };
        return GetRoot() != null && target.GetRoot() == GetRoot();
    }

    public bool ComputePoint(Widget target, Graphene.Point point, out Graphene.Point outPoint)
    {
        // The point comes back unchanged, whereas GTK shifts it by the widgets' relative
        // positions; the result only says whether both widgets share a root.
        outPoint = new Graphene.Point { X = point.X, Y = point.Y };
        return GetRoot() != null && target.GetRoot() == GetRoot();
    }

    public bool TranslateCoordinates(Widget destWidget, double srcX, double srcY, out double destX, out double destY)
    {
        destX = srcX; destY = srcY;
        return GetRoot() != null && destWidget.GetRoot() == GetRoot();
    }

    /// <summary>
    /// Always null here, unlike GTK, which returns the descendant under the given point.
    /// </summary>
    public Widget? Pick(double x, double y, PickFlags flags) => null;

    public double Opacity { get => _opacity; set => Set(ref _opacity, value, "opacity"); }
    public double GetOpacity() => _opacity;
    public void SetOpacity(double o) => Opacity = o;

    public string? TooltipText { get => _tooltip; set { _tooltip = value; Notify("tooltip-text"); } }
    public void SetTooltipText(string? text) => TooltipText = text;
    public string? GetTooltipText() => _tooltip;
    public string? TooltipMarkup { get => _tooltipMarkup; set { _tooltipMarkup = value; Notify("tooltip-markup"); } }
    public void SetTooltipMarkup(string? markup) => TooltipMarkup = markup;
    public string? GetTooltipMarkup() => _tooltipMarkup;
    public bool HasTooltip { get; set; }
    public void SetHasTooltip(bool h) => HasTooltip = h;

    public string Name { get => _name ?? GetType().Name; set { _name = value; Notify("name"); } }
    public void SetName(string name) => Name = name;
    public string GetName() => Name;

    public bool Focusable { get => _focusable; set => Set(ref _focusable, value, "focusable"); }
    public void SetFocusable(bool f) => Focusable = f;
    public bool GetFocusable() => _focusable;
    public bool CanFocus { get => _canFocus; set => Set(ref _canFocus, value, "can-focus"); }
    public void SetCanFocus(bool f) => CanFocus = f;
    public bool GetCanFocus() => _canFocus;
    public bool CanTarget { get => _canTarget; set => Set(ref _canTarget, value, "can-target"); }
    public void SetCanTarget(bool t) => CanTarget = t;
    public bool GetCanTarget() => _canTarget;
    public bool FocusOnClick { get => _focusOnClick; set => _focusOnClick = value; }
    public void SetFocusOnClick(bool f) => _focusOnClick = f;
    /// <summary>
    /// Ignored here, whereas GTK keeps the value as the receives-default property.
    /// </summary>
    public void SetReceivesDefault(bool r) { }

    /// <summary>Focus moves to this widget within its window.</summary>
    public virtual bool GrabFocus()
    {
        if (GetRoot() is Window w) { w.SetFocus(this); return true; }
        return false;
    }

    internal void SetHasFocus(bool f)
    {
        if (_hasFocus == f) return;
        _hasFocus = f;
        Notify("has-focus");
        foreach (var c in _controllers.OfType<EventControllerFocus>())
            if (f) c.RaiseEnter(); else c.RaiseLeave();
    }

    public bool HasFocus => _hasFocus;
    public bool GetHasFocus() => _hasFocus;
    public bool IsFocus() => _hasFocus;
    public bool HasVisibleFocus() => _hasFocus;
    public Widget? GetFocusChild() => _children.FirstOrDefault(c => c._hasFocus || c.GetFocusChild() != null);
    /// <summary>
    /// Always false here, whereas GTK moves keyboard focus in the given direction and returns
    /// whether it found a target.
    /// </summary>
    public bool ChildFocus(DirectionType d) => false;

    public Overflow Overflow { get => _overflow; set => Set(ref _overflow, value, "overflow"); }
    public void SetOverflow(Overflow o) => Overflow = o;
    public Overflow GetOverflow() => _overflow;

    public string? Cursor => _cursor;
    public void SetCursorFromName(string? name) => _cursor = name;
    public void SetCursor(Gdk.Cursor? cursor) => _cursor = cursor?.Name;

    public TextDirection GetDirection() => _direction;
    public void SetDirection(TextDirection d) { _direction = d; OnDirectionChanged?.Invoke(this, EventArgs.Empty); }

    public LayoutManager? GetLayoutManager() => _layout;
    public void SetLayoutManager(LayoutManager? m) => _layout = m;

    public StateFlags GetStateFlags() => (_sensitive ? 0 : StateFlags.Insensitive) | (_hasFocus ? StateFlags.Focused : 0);
    /// <summary>
    /// Both methods do nothing here, so GetStateFlags only ever reports Insensitive and Focused,
    /// whereas GTK stores the flags set through them.
    /// </summary>
    public void SetStateFlags(StateFlags flags, bool clear) { }
    public void UnsetStateFlags(StateFlags flags) { }

    // ---- controllers, actions ---------------------------------------------------------------------

    public IReadOnlyList<EventController> Controllers => _controllers;
    public void AddController(EventController controller) { _controllers.Add(controller); controller.Attach(this); }
    public void RemoveController(EventController controller) { _controllers.Remove(controller); controller.Attach(null); }

    public void InsertActionGroup(string name, Gio.ActionGroup? group)
    {
        if (group == null) _groups.Remove(name); else _groups[name] = group;
    }

    /// <summary>Looks a "prefix.name" action up through the ancestors' groups, the window and the application.</summary>
    public bool ActivateAction(string name, GLib.Variant? args)
    {
        var dot = name.IndexOf('.');
        if (dot < 0) return false;
        var prefix = name[..dot];
        var action = name[(dot + 1)..];
        for (Widget? w = this; w != null; w = w._parent)
            if (w._groups.TryGetValue(prefix, out var g) && g.HasAction(action)) { g.ActivateAction(action, args); return true; }
        if (BuiltInAction(name)) return true;
        if (GetRoot() is Window win)
        {
            if (prefix == "win" && win is ApplicationWindow aw && aw.HasAction(action)) { aw.ActivateAction(action, args); return true; }
            if (prefix == "app" && (win.GetApplication() ?? Gio.Application.GetDefault()) is Gio.Application app && app.HasAction(action))
            { app.ActivateAction(action, args); return true; }
        }
        else if (prefix == "app" && Gio.Application.GetDefault() is { } app2 && app2.HasAction(action))
        { app2.ActivateAction(action, args); return true; }
        return false;
    }

    public bool ActivateActionVariant(string name, GLib.Variant? args) => ActivateAction(name, args);

    /// <summary>The actions a GTK widget class installs for itself (clipboard.copy, selection.select-all...).</summary>
    protected virtual bool BuiltInAction(string name) => false;

    /// <summary>Activates the widget as a key press would (a button is clicked, an entry activated...).
    /// Returns false when the widget cannot be activated or is insensitive.</summary>
    public bool Activate() => IsSensitive() && ActivateSelf();

    protected virtual bool ActivateSelf() => false;

    public bool MnemonicActivate(bool groupCycling) => Activate();
    public bool KeynavFailed(DirectionType d) => false;

    // ---- display, drawing -------------------------------------------------------------------------

    public Gdk.Display GetDisplay() => Gdk.Display.GetDefault()!;
    public Gdk.Clipboard GetClipboard() => Gdk.Display.GetDefault()!.GetClipboard();
    public Gdk.Clipboard GetPrimaryClipboard() => Gdk.Display.GetDefault()!.GetPrimaryClipboard();
    public Settings GetSettings() => Settings.GetDefault()!;
    public StyleContext GetStyleContext() => new(this);
    public Pango.Context GetPangoContext() => new();
    public Pango.Context CreatePangoContext() => new();
    public Pango.Layout CreatePangoLayout(string? text) => Pango.Layout.New(new Pango.Context()).WithText(text);
    /// <summary>
    /// These do nothing here, whereas GTK schedules a redraw, resize or allocation for the next
    /// frame.
    /// </summary>
    public void QueueDraw() { }
    public void QueueResize() { }
    public void QueueAllocate() { }
    public void SnapshotChild(Widget child, Snapshot snapshot) { }

    uint _tick;
    public uint AddTickCallback(TickCallback callback)
    {
        // a frame clock ticks about 60 times a second while the widget is mapped
        var id = ++_tick;
        // The callback gets null for the clock, whereas GTK passes the widget's frame clock; while
        // the widget is unmapped the timer keeps running but skips the callback.
        GLib.Functions.TimeoutAdd(0, 16, () => !_mapped || callback(this, null));   // false removes it, as in GTK
        return id;
    }

    /// <summary>
    /// Empty here, so a callback stays until it returns false, unlike GTK, which removes it by its
    /// id.
    /// </summary>
    public void RemoveTickCallback(uint id) { }

    public void Destroy()
    {
        Unparent();
        OnDestroy?.Invoke(this, EventArgs.Empty);
    }

    protected void RaiseDestroy() => OnDestroy?.Invoke(this, EventArgs.Empty);

    public override string ToString() => $"{GetType().Name}({string.Join(' ', _css)})";
}

/// <summary>Widgets that are the root of a tree (windows).</summary>
public interface Root
{
    Widget? GetFocus();
    void SetFocus(Widget? focus);
    Gdk.Display GetDisplay();
}

public interface Native
{
    Gdk.Surface? GetSurface();
}

public class LayoutManager : GObject.Object { }
public sealed class BinLayout : LayoutManager { public static BinLayout New() => new(); }
/// <summary>
/// The orientation is ignored here, whereas GTK's box layout keeps it.
/// </summary>
public sealed class BoxLayout : LayoutManager { public static BoxLayout New(Orientation o) => new(); }

public sealed class StyleContext
{
    readonly Widget _w;
    internal StyleContext(Widget w) => _w = w;
    public void AddClass(string c) => _w.AddCssClass(c);
    public void RemoveClass(string c) => _w.RemoveCssClass(c);
    public bool HasClass(string c) => _w.HasCssClass(c);
    /// <summary>
    /// Ignored here, whereas GTK applies the provider to this widget's style.
    /// </summary>
    public void AddProvider(StyleProvider provider, uint priority) { }
    public static void AddProviderForDisplay(Gdk.Display display, StyleProvider provider, uint priority) => StyleProvider.Added.Add(provider);
    public static void RemoveProviderForDisplay(Gdk.Display display, StyleProvider provider) => StyleProvider.Added.Remove(provider);
    /// <summary>
    /// No named color resolves here: the lookup always fails, and GetColor gives a default RGBA,
    /// whereas GTK reads both from the style.
    /// </summary>
    public bool LookupColor(string name, out Gdk.RGBA color) { color = new Gdk.RGBA(); return false; }
    public Gdk.RGBA GetColor() => new();
}

/// <summary>Style providers and the display they were added to; CSS is kept as text, not applied.</summary>
public class StyleProvider : GObject.Object
{
    public static List<StyleProvider> Added { get; } = new();
}

public sealed class CssProvider : StyleProvider
{
    public string Css { get; private set; } = "";
    public static CssProvider New() => new();
    public void LoadFromString(string css) => Css = css;
    public void LoadFromData(string css, long length) => Css = length < 0 ? css : css[..(int)length];
    public void LoadFromPath(string path) => Css = System.IO.File.ReadAllText(path);
    /// <summary>
    /// Leaves Css unchanged, unlike GTK, which loads the CSS from the named resource.
    /// </summary>
    public void LoadFromResource(string path) { }
}

public static class Constants
{
    public const uint STYLE_PROVIDER_PRIORITY_FALLBACK = 1, STYLE_PROVIDER_PRIORITY_THEME = 200,
        STYLE_PROVIDER_PRIORITY_SETTINGS = 400, STYLE_PROVIDER_PRIORITY_APPLICATION = 600, STYLE_PROVIDER_PRIORITY_USER = 800;
    public const int INVALID_LIST_POSITION = -1;
}
