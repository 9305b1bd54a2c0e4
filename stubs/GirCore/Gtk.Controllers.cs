// Stands in for GirCore's Gtk event controllers and gestures: they attach to a widget and raise their
// signals when the code (or a test standing in for the user) emits the matching input on them.
namespace Gtk;

using GObject;

public class EventController : GObject.Object
{
    Widget? _widget;
    PropagationPhase _phase = PropagationPhase.Bubble;
    internal void Attach(Widget? w) => _widget = w;
    public Widget? GetWidget() => _widget;
    public Widget? Widget => _widget;
    public PropagationPhase PropagationPhase { get => _phase; set => _phase = value; }
    public void SetPropagationPhase(PropagationPhase p) => _phase = p;
    public PropagationPhase GetPropagationPhase() => _phase;
    public void SetPropagationLimit(PropagationLimit l) { }
    public void SetName(string? n) { }
    public Gdk.ModifierType GetCurrentEventState() => CurrentState;
    /// <summary>
    /// Always 0 here, and GetCurrentEvent always null. GTK gives the timestamp and the event being
    /// handled while a signal runs.
    /// </summary>
    public uint GetCurrentEventTime() => 0;
    public Gdk.Event? GetCurrentEvent() => null;
    /// <summary>
    /// Does nothing here. GTK's reset returns the controller to a clean state.
    /// </summary>
    public void Reset() { }
    internal Gdk.ModifierType CurrentState { get; set; }
}

public enum PropagationLimit { None, SameNative }

public sealed class EventControllerKey : EventController
{
    public static EventControllerKey New() => new();

    public sealed class KeyPressedSignalArgs : SignalArgs
    {
        public KeyPressedSignalArgs(uint keyval, uint keycode, Gdk.ModifierType state) { Keyval = keyval; Keycode = keycode; State = state; }
        public uint Keyval { get; }
        public uint Keycode { get; }
        public Gdk.ModifierType State { get; }
    }
    public sealed class KeyReleasedSignalArgs : SignalArgs
    {
        public KeyReleasedSignalArgs(uint keyval, uint keycode, Gdk.ModifierType state) { Keyval = keyval; Keycode = keycode; State = state; }
        public uint Keyval { get; }
        public uint Keycode { get; }
        public Gdk.ModifierType State { get; }
    }

    public event ReturnSignalHandler<EventControllerKey, KeyPressedSignalArgs, bool>? OnKeyPressed;
    public event SignalHandler<EventControllerKey, KeyReleasedSignalArgs>? OnKeyReleased;
    public event SignalHandler<EventControllerKey>? OnModifiers;

    /// <summary>Delivers a key press; returns true when a handler took it.</summary>
    public bool EmitKeyPressed(uint keyval, uint keycode = 0, Gdk.ModifierType state = 0)
    {
        CurrentState = state;
        var handled = false;
        if (OnKeyPressed != null)
            foreach (ReturnSignalHandler<EventControllerKey, KeyPressedSignalArgs, bool> h in OnKeyPressed.GetInvocationList())
                if (h(this, new KeyPressedSignalArgs(keyval, keycode, state))) { handled = true; break; }
        return handled;
    }

    public void EmitKeyReleased(uint keyval, uint keycode = 0, Gdk.ModifierType state = 0)
    {
        CurrentState = state;
        OnKeyReleased?.Invoke(this, new KeyReleasedSignalArgs(keyval, keycode, state));
    }

    public void SetImContext(IMContext? c) { }
    /// <summary>
    /// Never forwards and always returns false here. GTK passes the current key event to the
    /// widget's key controllers and returns whether one of them handled it.
    /// </summary>
    public bool Forward(Widget widget) => false;
}

public class IMContext : GObject.Object { }

public sealed class EventControllerFocus : EventController
{
    public static EventControllerFocus New() => new();
    public event SignalHandler<EventControllerFocus>? OnEnter;
    public event SignalHandler<EventControllerFocus>? OnLeave;
    internal void RaiseEnter() => OnEnter?.Invoke(this, EventArgs.Empty);
    internal void RaiseLeave() => OnLeave?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// ContainsFocus reads only the widget's own HasFocus here. GTK's contains-focus is also true
    /// when a descendant holds the focus.
    /// </summary>
    public bool IsFocus() => Widget?.HasFocus == true;
    public bool ContainsFocus() => Widget?.HasFocus == true;
}

public sealed class EventControllerMotion : EventController
{
    public static EventControllerMotion New() => new();

    public sealed class EnterSignalArgs : SignalArgs
    {
        public EnterSignalArgs(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }
    public sealed class MotionSignalArgs : SignalArgs
    {
        public MotionSignalArgs(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }
    public event SignalHandler<EventControllerMotion, EnterSignalArgs>? OnEnter;
    public event SignalHandler<EventControllerMotion>? OnLeave;
    public event SignalHandler<EventControllerMotion, MotionSignalArgs>? OnMotion;
    public void EmitEnter(double x = 0, double y = 0) => OnEnter?.Invoke(this, new EnterSignalArgs(x, y));
    public void EmitLeave() => OnLeave?.Invoke(this, EventArgs.Empty);
    public void EmitMotion(double x, double y) => OnMotion?.Invoke(this, new MotionSignalArgs(x, y));
    /// <summary>
    /// Always false here, even after EmitEnter. GTK tracks whether the pointer is within the widget
    /// or a descendant (ContainsPointer) or on the widget itself (IsPointer).
    /// </summary>
    public bool ContainsPointer() => false;
    public bool IsPointer() => false;
}

public sealed class EventControllerScroll : EventController
{
    EventControllerScroll(EventControllerScrollFlags f) => Flags = f;
    public static EventControllerScroll New(EventControllerScrollFlags flags) => new(flags);
    public EventControllerScrollFlags Flags { get; set; }
    public void SetFlags(EventControllerScrollFlags f) => Flags = f;

    public sealed class ScrollSignalArgs : SignalArgs
    {
        public ScrollSignalArgs(double dx, double dy) { Dx = dx; Dy = dy; }
        public double Dx { get; }
        public double Dy { get; }
    }
    public event ReturnSignalHandler<EventControllerScroll, ScrollSignalArgs, bool>? OnScroll;
    public event SignalHandler<EventControllerScroll>? OnScrollBegin;
    public event SignalHandler<EventControllerScroll>? OnScrollEnd;
    public bool EmitScroll(double dx, double dy) => OnScroll?.Invoke(this, new ScrollSignalArgs(dx, dy)) == true;
}

public class Gesture : EventController
{
    /// <summary>
    /// State changes are not kept: SetState always reports true, and IsActive and IsRecognized stay
    /// false. In GTK, claiming a sequence makes the gesture recognized.
    /// </summary>
    public bool SetState(EventSequenceState state) => true;
    public bool IsActive() => false;
    public bool IsRecognized() => false;
    /// <summary>
    /// Always false with zero coordinates here. GTK returns true and the point when the sequence is
    /// one the gesture is handling.
    /// </summary>
    public bool GetPoint(Gdk.EventSequence? sequence, out double x, out double y) { x = y = 0; return false; }
    public void Group(Gesture gesture) { }
}

public class GestureSingle : Gesture
{
    uint _button = 1;
    public uint Button { get => _button; set => _button = value; }
    public void SetButton(uint b) => _button = b;
    public uint GetButton() => _button;
    public uint GetCurrentButton() => CurrentButton;
    public Gdk.Device? GetDevice() => null;
    internal uint CurrentButton { get; set; } = 1;
    public void SetTouchOnly(bool t) { }
    public void SetExclusive(bool e) { }
    public Gdk.EventSequence? GetCurrentSequence() => null;
}

public sealed class GestureClick : GestureSingle
{
    public static GestureClick New() => new();

    public sealed class PressedSignalArgs : SignalArgs
    {
        public PressedSignalArgs(int n, double x, double y) { NPress = n; X = x; Y = y; }
        public int NPress { get; }
        public double X { get; }
        public double Y { get; }
    }
    public sealed class ReleasedSignalArgs : SignalArgs
    {
        public ReleasedSignalArgs(int n, double x, double y) { NPress = n; X = x; Y = y; }
        public int NPress { get; }
        public double X { get; }
        public double Y { get; }
    }
    public event SignalHandler<GestureClick, PressedSignalArgs>? OnPressed;
    public event SignalHandler<GestureClick, ReleasedSignalArgs>? OnReleased;
    public event SignalHandler<GestureClick>? OnStopped;

    /// <summary>A click with the given button: pressed, then released.</summary>
    public void EmitClick(int nPress = 1, double x = 0, double y = 0, uint button = 1, Gdk.ModifierType state = 0)
    {
        if (Button != 0 && button != Button) return;
        CurrentButton = button;
        CurrentState = state;
        OnPressed?.Invoke(this, new PressedSignalArgs(nPress, x, y));
        OnReleased?.Invoke(this, new ReleasedSignalArgs(nPress, x, y));
    }
}

public sealed class GestureDrag : GestureSingle
{
    public static GestureDrag New() => new();

    public sealed class DragBeginSignalArgs : SignalArgs
    {
        public DragBeginSignalArgs(double x, double y) { StartX = x; StartY = y; }
        public double StartX { get; }
        public double StartY { get; }
    }
    public sealed class DragUpdateSignalArgs : SignalArgs
    {
        public DragUpdateSignalArgs(double x, double y) { OffsetX = x; OffsetY = y; }
        public double OffsetX { get; }
        public double OffsetY { get; }
    }
    public sealed class DragEndSignalArgs : SignalArgs
    {
        public DragEndSignalArgs(double x, double y) { OffsetX = x; OffsetY = y; }
        public double OffsetX { get; }
        public double OffsetY { get; }
    }
    public event SignalHandler<GestureDrag, DragBeginSignalArgs>? OnDragBegin;
    public event SignalHandler<GestureDrag, DragUpdateSignalArgs>? OnDragUpdate;
    public event SignalHandler<GestureDrag, DragEndSignalArgs>? OnDragEnd;
    double _sx, _sy, _ox, _oy;
    /// <summary>
    /// Both report true at any time here. GTK returns false from them while the drag gesture is not
    /// active.
    /// </summary>
    public bool GetStartPoint(out double x, out double y) { x = _sx; y = _sy; return true; }
    public bool GetOffset(out double x, out double y) { x = _ox; y = _oy; return true; }
    public void EmitDrag(double startX, double startY, double offsetX, double offsetY)
    {
        _sx = startX; _sy = startY;
        OnDragBegin?.Invoke(this, new DragBeginSignalArgs(startX, startY));
        _ox = offsetX; _oy = offsetY;
        OnDragUpdate?.Invoke(this, new DragUpdateSignalArgs(offsetX, offsetY));
        OnDragEnd?.Invoke(this, new DragEndSignalArgs(offsetX, offsetY));
    }
}

public sealed class GestureLongPress : GestureSingle
{
    public static GestureLongPress New() => new();
    public sealed class PressedSignalArgs : SignalArgs
    {
        public PressedSignalArgs(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }
    public event SignalHandler<GestureLongPress, PressedSignalArgs>? OnPressed;
}

public sealed class DropTarget : EventController
{
    readonly GObject.Type _type;
    DropTarget(GObject.Type t, Gdk.DragAction a) { _type = t; Actions = a; }
    public static DropTarget New(GObject.Type type, Gdk.DragAction actions) => new(type, actions);
    public Gdk.DragAction Actions { get; set; }
    public void SetGtypes(GObject.Type[]? types) { }

    public sealed class DropSignalArgs : SignalArgs
    {
        public DropSignalArgs(GObject.Value v, double x, double y) { Value = v; X = x; Y = y; }
        public GObject.Value Value { get; }
        public double X { get; }
        public double Y { get; }
    }
    public sealed class EnterSignalArgs : SignalArgs
    {
        public EnterSignalArgs(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }
    public event ReturnSignalHandler<DropTarget, DropSignalArgs, bool>? OnDrop;
    public event ReturnSignalHandler<DropTarget, EnterSignalArgs, Gdk.DragAction>? OnEnter;
    public event SignalHandler<DropTarget>? OnLeave;
    public event ReturnSignalHandler<DropTarget, EnterSignalArgs, Gdk.DragAction>? OnMotion;
    public bool EmitDrop(GObject.Value value, double x = 0, double y = 0) => OnDrop?.Invoke(this, new DropSignalArgs(value, x, y)) == true;
}

public sealed class DragSource : EventController
{
    public static DragSource New() => new();
    public void SetContent(Gdk.ContentProvider? c) { }
    public void SetActions(Gdk.DragAction a) { }
}

public sealed class ShortcutController : EventController
{
    readonly List<Shortcut> _shortcuts = new();
    public static ShortcutController New() => new();
    public void AddShortcut(Shortcut s) => _shortcuts.Add(s);
    public void SetScope(ShortcutScope s) { }
    public IReadOnlyList<Shortcut> Shortcuts => _shortcuts;
}

public enum ShortcutScope { Local, Managed, Global }

public sealed class Shortcut : GObject.Object
{
    public ShortcutTrigger? Trigger { get; }
    public ShortcutAction? Action { get; }
    Shortcut(ShortcutTrigger? t, ShortcutAction? a) { Trigger = t; Action = a; }
    public static Shortcut New(ShortcutTrigger? trigger, ShortcutAction? action) => new(trigger, action);
}

public sealed class ShortcutTrigger : GObject.Object
{
    public string Text { get; }
    ShortcutTrigger(string t) => Text = t;
    /// <summary>
    /// Any string becomes the trigger text and null never comes back. GTK parses the string and
    /// returns null when it cannot.
    /// </summary>
    public static ShortcutTrigger? ParseString(string s) => new(s);
}

public class ShortcutAction : GObject.Object { }
public sealed class NamedAction : ShortcutAction
{
    public string Name { get; }
    NamedAction(string n) => Name = n;
    public static NamedAction New(string name) => new(name);
}
public sealed class CallbackAction : ShortcutAction
{
    public Func<Widget, GLib.Variant?, bool> Callback { get; }
    CallbackAction(Func<Widget, GLib.Variant?, bool> c) => Callback = c;
    public static CallbackAction New(Func<Widget, GLib.Variant?, bool> callback) => new(callback);
}
