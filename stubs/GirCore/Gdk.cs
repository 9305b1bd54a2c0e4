// Stands in for GirCore's Gdk bindings: a headless display with one clipboard that keeps what is put on
// it, textures that keep their bytes and size but draw nothing, colors, key and modifier constants.
namespace Gdk;

using GObject;

[Flags]
public enum ModifierType { NoModifierMask = 0, ShiftMask = 1, LockMask = 2, ControlMask = 4, AltMask = 8, SuperMask = 0x4000000, HyperMask = 0x8000000, MetaMask = 0x10000000 }

[Flags]
public enum DragAction { None = 0, Copy = 1, Move = 2, Link = 4, Ask = 8 }

public static class Constants
{
    public const uint KEY_Escape = 0xff1b, KEY_Return = 0xff0d, KEY_KP_Enter = 0xff8d, KEY_Tab = 0xff09,
        KEY_BackSpace = 0xff08, KEY_Delete = 0xffff, KEY_Up = 0xff52, KEY_Down = 0xff54, KEY_Left = 0xff51,
        KEY_Right = 0xff53, KEY_space = 0x20, KEY_Home = 0xff50, KEY_End = 0xff57, KEY_Page_Up = 0xff55,
        KEY_Page_Down = 0xff56, KEY_F1 = 0xffbe, KEY_Control_L = 0xffe3, KEY_Control_R = 0xffe4;
    public const uint BUTTON_PRIMARY = 1, BUTTON_MIDDLE = 2, BUTTON_SECONDARY = 3;
    public const uint CURRENT_TIME = 0;
}

public static class Functions
{
    /// <summary>
    /// Only keyvals below 0xff00 map here, each to itself, so Unicode-flagged keyvals (0x01000000
    /// plus a code point) give 0; UnicodeToKeyval likewise omits the flag that GDK adds.
    /// </summary>
    public static uint KeyvalToUnicode(uint keyval) => keyval < 0xff00 ? keyval : 0;
    public static uint UnicodeToKeyval(uint wc) => wc;
    /// <summary>
    /// A printable keyval names itself here, so the space key gives " " rather than GDK's "space",
    /// and other function keys give null.
    /// </summary>
    public static string? KeyvalName(uint keyval) => keyval switch
    {
        Constants.KEY_Escape => "Escape", Constants.KEY_Return => "Return", Constants.KEY_Tab => "Tab",
        _ => keyval < 0xff00 ? char.ConvertFromUtf32((int)keyval) : null,
    };
}

public struct Rectangle
{
    public int X, Y, Width, Height;
}

public class RGBA
{
    public float Red { get; set; }
    public float Green { get; set; }
    public float Blue { get; set; }
    public float Alpha { get; set; } = 1;

    /// <summary>
    /// Only hex forms and rgb()/rgba() parse here; color names such as "red" give false, unlike
    /// GDK.
    /// </summary>
    public bool Parse(string spec)
    {
        spec = spec.Trim();
        if (spec.StartsWith('#'))
        {
            var h = spec[1..];
            if (h.Length == 3) h = string.Concat(h.Select(c => $"{c}{c}"));
            if (h.Length is not (6 or 8) || !uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out var v)) return false;
            if (h.Length == 6) v = (v << 8) | 0xff;
            Red = ((v >> 24) & 0xff) / 255f; Green = ((v >> 16) & 0xff) / 255f; Blue = ((v >> 8) & 0xff) / 255f; Alpha = (v & 0xff) / 255f;
            return true;
        }
        var m = System.Text.RegularExpressions.Regex.Match(spec, @"^rgba?\(([^)]*)\)$");
        if (!m.Success) return false;
        var parts = m.Groups[1].Value.Split(',').Select(p => float.Parse(p.Trim(), System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        if (parts.Length < 3) return false;
        Red = parts[0] / 255f; Green = parts[1] / 255f; Blue = parts[2] / 255f; Alpha = parts.Length > 3 ? parts[3] : 1;
        return true;
    }

    public override string ToString()
    {
        int r = (int)Math.Round(Red * 255), g = (int)Math.Round(Green * 255), b = (int)Math.Round(Blue * 255);
        return Alpha >= 1
            ? $"rgb({r},{g},{b})"
            : $"rgba({r},{g},{b},{Alpha.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
    }

    public RGBA Copy() => new() { Red = Red, Green = Green, Blue = Blue, Alpha = Alpha };
}

public interface Paintable
{
    int GetIntrinsicWidth();
    int GetIntrinsicHeight();
}

public class Texture : GObject.Object, Paintable
{
    static readonly GObject.Type _type = new("GdkTexture");
    public static GObject.Type GetGType() => _type;

    protected Texture(int w, int h, byte[]? data) { Width = w; Height = h; Data = data; }
    public int Width { get; }
    public int Height { get; }
    public byte[]? Data { get; }
    public int GetWidth() => Width;
    public int GetHeight() => Height;
    public int GetIntrinsicWidth() => Width;
    public int GetIntrinsicHeight() => Height;

    /// <summary>Reads the size from PNG/JPEG/GIF/WebP headers; other bytes are not an image (GException, as GTK).</summary>
    public static Texture NewFromBytes(GLib.Bytes bytes)
    {
        var d = bytes.GetData();
        if (!ImageSize.TryRead(d, out var w, out var h)) throw new GLib.GException("Unsupported image format");
        return new Texture(w, h, d);
    }

    public static Texture NewFromFilename(string path) => NewFromBytes(GLib.Bytes.New(System.IO.File.ReadAllBytes(path)));
    public static Texture NewFromFile(Gio.File file) => NewFromFilename(file.GetPath() ?? throw new GLib.GException("no path"));
    /// <summary>The pixbuf's pixels, kept as PNG bytes (as NewFromBytes keeps its file's bytes).</summary>
    public static Texture NewForPixbuf(GdkPixbuf.Pixbuf pixbuf) => new(pixbuf.GetWidth(), pixbuf.GetHeight(), pixbuf.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100));

    /// <summary>
    /// The stored bytes are written unchanged, so a texture from a JPEG or a MemoryTexture gives
    /// non-PNG data, as SaveToPngBytes does; GDK encodes PNG.
    /// </summary>
    public bool SaveToPng(string filename)
    {
        if (Data != null) System.IO.File.WriteAllBytes(filename, Data);
        return Data != null;
    }

    public GLib.Bytes SaveToPngBytes() => GLib.Bytes.New(Data ?? []);
}

public enum MemoryFormat { B8g8r8a8Premultiplied, A8r8g8b8Premultiplied, R8g8b8a8Premultiplied, B8g8r8a8, A8r8g8b8, R8g8b8a8, A8b8g8r8, R8g8b8, B8g8r8 }

public sealed class MemoryTexture : Texture
{
    MemoryTexture(int w, int h, byte[] d) : base(w, h, d) { }
    /// <summary>
    /// Format and stride are ignored, and the raw pixel bytes become Data as they are.
    /// </summary>
    public static MemoryTexture New(int width, int height, MemoryFormat format, GLib.Bytes bytes, nuint stride)
        => new(width, height, bytes.GetData());
}

/// <summary>Width and height from an image's header bytes.</summary>
public static class ImageSize
{
    public static bool TryRead(byte[] d, out int w, out int h)
    {
        w = h = 0;
        if (d.Length > 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
        {
            w = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
            h = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
            return true;
        }
        if (d.Length > 10 && d[0] == 'G' && d[1] == 'I' && d[2] == 'F')
        {
            w = d[6] | (d[7] << 8); h = d[8] | (d[9] << 8);
            return true;
        }
        if (d.Length > 30 && d[0] == 'R' && d[1] == 'I' && d[2] == 'F' && d[3] == 'F' && d[8] == 'W' && d[9] == 'E' && d[10] == 'B' && d[11] == 'P')
        {
            // WebP, SVG and a JPEG without a size marker report 1×1 here, where GDK gives the
            // decoded size.
            w = h = 1;
            return true;
        }
        if (d.Length > 4 && d[0] == 0xFF && d[1] == 0xD8)
        {
            int i = 2;
            while (i + 9 < d.Length)
            {
                if (d[i] != 0xFF) { i++; continue; }
                var marker = d[i + 1];
                int len = (d[i + 2] << 8) | d[i + 3];
                if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                {
                    h = (d[i + 5] << 8) | d[i + 6];
                    w = (d[i + 7] << 8) | d[i + 8];
                    return true;
                }
                i += 2 + len;
            }
            w = h = 1;
            return true;
        }
        if (d.Length > 4 && System.Text.Encoding.ASCII.GetString(d, 0, Math.Min(d.Length, 256)).Contains("<svg"))
        {
            w = h = 1;
            return true;
        }
        return false;
    }
}

public sealed class FileList : GObject.Object
{
    static readonly GObject.Type _type = new("GdkFileList");
    public static GObject.Type GetGType() => _type;
    readonly Gio.File[] _files;
    public FileList(Gio.File[] files) => _files = files;
    public Gio.File[] GetFiles() => _files;
}

public sealed class ContentFormats : GObject.Object
{
    readonly HashSet<string> _mime;
    readonly HashSet<string> _types;
    public ContentFormats(IEnumerable<string> mime, IEnumerable<string> types) { _mime = mime.ToHashSet(); _types = types.ToHashSet(); }
    public bool ContainGtype(GObject.Type type) => _types.Contains(type.Name);
    public bool ContainMimeType(string mimeType) => _mime.Contains(mimeType);
    public string[] GetMimeTypes() => _mime.ToArray();
}

/// <summary>The clipboard keeps the text, texture or files last set on it.</summary>
public sealed class Clipboard : GObject.Object
{
    object? _content;
    public event SignalHandler<Clipboard>? OnChanged;

    public void SetText(string text) { _content = text; OnChanged?.Invoke(this, EventArgs.Empty); }
    public void SetTexture(Texture texture) { _content = texture; OnChanged?.Invoke(this, EventArgs.Empty); }
    public void SetFiles(Gio.File[] files) { _content = new FileList(files); OnChanged?.Invoke(this, EventArgs.Empty); }
    public string? Text => _content as string;

    public ContentFormats GetFormats() => _content switch
    {
        string => new ContentFormats(["text/plain", "text/plain;charset=utf-8"], ["gchararray"]),
        Texture => new ContentFormats(["image/png"], [Texture.GetGType().Name]),
        FileList => new ContentFormats(["text/uri-list"], [FileList.GetGType().Name]),
        _ => new ContentFormats([], []),
    };

    public Task<string?> ReadTextAsync() => Task.FromResult(_content as string);
    public Task<Texture?> ReadTextureAsync() => Task.FromResult(_content as Texture);

    public Task<GObject.Value> ReadValueAsync(GObject.Type type, int ioPriority)
        => Task.FromResult(new GObject.Value(_content));
}

public sealed class Monitor : GObject.Object
{
    /// <summary>
    /// One fixed 1920×1080 monitor at scale 1, whatever the real screen.
    /// </summary>
    public Rectangle Geometry { get; } = new() { X = 0, Y = 0, Width = 1920, Height = 1080 };
    public Rectangle GetGeometry() => Geometry;
    public void GetGeometry(out Rectangle geometry) => geometry = Geometry;
    public int GetScaleFactor() => 1;
    public double GetScale() => 1;
    public string? GetConnector() => "HEADLESS-1";
}

public class Surface : GObject.Object
{
    public int GetWidth() => 0;
    public int GetHeight() => 0;
    public double GetScale() => 1;
    public int GetScaleFactor() => 1;
    public Display GetDisplay() => Display.GetDefault()!;
}

public interface Toplevel
{
    void BeginMove(Device device, int button, double x, double y, uint timestamp);
    bool Minimize();
    void Focus(uint timestamp);
}

public sealed class ToplevelSurface : Surface, Toplevel
{
    public void BeginMove(Device device, int button, double x, double y, uint timestamp) { }
    public bool Minimize() => true;
    public void Focus(uint timestamp) { }
}

public sealed class Display : GObject.Object
{
    static readonly Display _default = new();
    readonly Clipboard _clipboard = new();
    readonly Clipboard _primary = new();
    public static Display? GetDefault() => _default;
    public static Display? Open(string? name) => _default;
    public Clipboard GetClipboard() => _clipboard;
    public Clipboard GetPrimaryClipboard() => _primary;
    public string GetName() => ":headless";
    public Gio.ListStore GetMonitors() { var l = Gio.ListStore.New(new GObject.Type("GdkMonitor")); l.Append(new Monitor()); return l; }
    public Monitor? GetMonitorAtSurface(Surface surface) => new Monitor();
    public void Beep() { }
    public void Flush() { }
    public void Sync() { }
    public bool IsComposited() => true;
}

public sealed class Cursor : GObject.Object
{
    Cursor(string name) => Name = name;
    public string Name { get; }
    /// <summary>
    /// Any name yields a cursor here, and the fallback is ignored.
    /// </summary>
    public static Cursor? NewFromName(string name, Cursor? fallback) => new(name);
}

public class Event : GObject.Object
{
    public ModifierType GetModifierState() => 0;
    public uint GetTime() => 0;
}

public sealed class ContentProvider : GObject.Object
{
    ContentProvider(object? v) => Value = v;
    public object? Value { get; }
    public static ContentProvider NewForValue(GObject.Value value) => new(value.Content);
    /// <summary>
    /// The mime type is ignored; the provider holds only the Bytes.
    /// </summary>
    public static ContentProvider NewForBytes(string mimeType, GLib.Bytes bytes) => new(bytes);
}

public sealed class Drag : GObject.Object { }
public class Device : GObject.Object { }
public sealed class Drop : GObject.Object { }
