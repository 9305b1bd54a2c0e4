// Stands in for GirCore's GObject bindings (GObject.Object, properties with notify, signal delegates,
// GObject.Value): plain managed objects whose properties raise OnNotify when they change.
namespace GObject;

public delegate void SignalHandler<TSender>(TSender sender, EventArgs args);
public delegate void SignalHandler<TSender, TArgs>(TSender sender, TArgs args) where TArgs : SignalArgs;
public delegate TReturn ReturnSignalHandler<TSender, TReturn>(TSender sender, EventArgs args);
public delegate TReturn ReturnSignalHandler<TSender, TArgs, TReturn>(TSender sender, TArgs args) where TArgs : SignalArgs;

public class SignalArgs : EventArgs { }

public sealed class ParamSpec
{
    readonly string _name;
    public ParamSpec(string name) => _name = name;
    public string GetName() => _name;
    public string Name => _name;
}

public sealed class Type
{
    public string Name { get; }
    public Type(string name) => Name = name;
    public override string ToString() => Name;
}

/// <summary>A boxed value for SetProperty/GetProperty and list stores.</summary>
public class Value : IDisposable
{
    public object? Content { get; set; }
    public Value() { }
    public Value(object? v) => Content = v;
    public Value(bool v) => Content = v;
    public Value(int v) => Content = v;
    public Value(uint v) => Content = v;
    public Value(long v) => Content = v;
    public Value(double v) => Content = v;
    public Value(string? v) => Content = v;
    public Value(Object? v) => Content = v;
    public Value(Type t) { }
    public bool GetBoolean() => Content is bool b && b;
    public int GetInt() => Convert.ToInt32(Content ?? 0);
    public uint GetUint() => Convert.ToUInt32(Content ?? 0);
    public double GetDouble() => Convert.ToDouble(Content ?? 0.0);
    public string? GetString() => Content?.ToString();
    public Object? GetObject() => Content as Object;
    public object? Extract() => Content;
    /// <summary>A boxed C value has no managed stand-in: the pointer is null.</summary>
    public nint GetBoxed() => nint.Zero;
    public void SetBoolean(bool v) => Content = v;
    public void SetString(string? v) => Content = v;
    public void SetInt(int v) => Content = v;
    public void SetDouble(double v) => Content = v;
    public void SetObject(Object? v) => Content = v;
    public void Dispose() { }
}

public class Object : IDisposable
{
    /// <summary>No native object stands behind a headless one: the handle is null.</summary>
    public ObjectHandle Handle { get; } = new();
    public sealed class NotifySignalArgs : SignalArgs
    {
        public NotifySignalArgs(ParamSpec pspec) => Pspec = pspec;
        public ParamSpec Pspec { get; }
    }

    /// <summary>Raised after a property changed, with its GTK name ("active", "selected", ...).</summary>
    public event SignalHandler<Object, NotifySignalArgs>? OnNotify;

    readonly Dictionary<string, object?> _props = new();
    readonly Dictionary<string, object?> _data = new();

    public void Notify(string property) => OnNotify?.Invoke(this, new NotifySignalArgs(new ParamSpec(property)));

    /// <summary>Sets a field and raises notify::name when the value changed.</summary>
    protected bool Set<T>(ref T field, T value, string name)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Notify(name);
        return true;
    }

    /// <summary>Properties set by their GTK name. Known ones map onto the typed members.</summary>
    public void SetProperty(string name, Value value)
    {
        if (!SetKnownProperty(name, value.Content))
        {
            _props[name] = value.Content;
            Notify(name);
        }
    }

    public void GetProperty(string name, Value value)
        => value.Content = GetKnownProperty(name, out var v) ? v : _props.GetValueOrDefault(name);

    public Value GetProperty(string name)
        => new(GetKnownProperty(name, out var v) ? v : _props.GetValueOrDefault(name));

    protected virtual bool SetKnownProperty(string name, object? value) => false;
    protected virtual bool GetKnownProperty(string name, out object? value) { value = null; return false; }

    public void SetData(string key, object? data) => _data[key] = data;
    public object? GetData(string key) => _data.GetValueOrDefault(key);

    public virtual void Dispose() { }
}

public class InitiallyUnowned : Object { }

public sealed class ObjectHandle : System.Runtime.InteropServices.SafeHandle
{
    public ObjectHandle() : base(IntPtr.Zero, false) { }
    public override bool IsInvalid => true;
    protected override bool ReleaseHandle() => true;
}

public static class Functions
{
    public static void SignalHandlerDisconnect(Object instance, ulong id) { }
}
