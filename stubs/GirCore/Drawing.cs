// Stands in for GirCore's drawing bindings (Cairo, Pango, PangoCairo, Gsk, Graphene, GdkPixbuf) and the
// few Gdk drawing types: they take every call and draw nothing, without throwing; GdkPixbuf keeps real
// pixels (through SkiaSharp). Pango.Markup.Strip
// turns label markup into the plain text a person would read.

namespace Cairo
{
    /// <summary>
    /// Pango layouts keep only their text and report sizes worked out from its length, while font
    /// and attribute setters are dropped. Graphene points and rectangles hold plain floats. Each
    /// Pixbuf wraps one SKBitmap, which backs its reads, saves and composites.
    /// </summary>
    public enum Operator { Clear, Source, Over }
    public enum LineCap { Butt, Round, Square }
    public enum LineJoin { Miter, Round, Bevel }
    public enum FillRule { Winding, EvenOdd }
    public enum Antialias { Default, None, Gray, Subpixel, Fast, Good, Best }
    public enum Format { Invalid = -1, Argb32 = 0, Rgb24 = 1, A8 = 2, A1 = 3 }

    public class Pattern : IDisposable
    {
        public void AddColorStopRgb(double offset, double r, double g, double b) { }
        public void AddColorStopRgba(double offset, double r, double g, double b, double a) { }
        public void Dispose() { }
    }

    public class Gradient : Pattern { }
    public sealed class LinearGradient : Gradient { public LinearGradient(double x0, double y0, double x1, double y1) { } }
    public sealed class RadialGradient : Gradient { public RadialGradient(double cx0, double cy0, double r0, double cx1, double cy1, double r1) { } }
    public sealed class SolidPattern : Pattern { public SolidPattern(double r, double g, double b, double a = 1) { } }

    public class Surface : IDisposable { public void Dispose() { } public void Flush() { } public void WriteToPng(string f) { } }
    public sealed class ImageSurface : Surface
    {
        public ImageSurface(Format format, int width, int height) { Width = width; Height = height; }
        public int Width { get; }
        public int Height { get; }
    }

    /// <summary>A drawing context that draws nothing.</summary>
    public class Context : IDisposable
    {
        public Context() { }
        public Context(Surface surface) { }
        public void Save() { }
        public void Restore() { }
        public void SetSourceRgb(double r, double g, double b) { }
        public void SetSourceRgba(double r, double g, double b, double a) { }
        public void SetSource(Pattern pattern) { }
        public void SetSourceSurface(Surface s, double x, double y) { }
        public void SetLineWidth(double w) { }
        public double LineWidth { get; set; }
        public void SetLineCap(LineCap c) { }
        public void SetLineJoin(LineJoin j) { }
        public void SetOperator(Operator o) { }
        public void SetFillRule(FillRule r) { }
        public void SetAntialias(Antialias a) { }
        public void SetDash(double[] dashes, double offset) { }
        public void MoveTo(double x, double y) { }
        public void LineTo(double x, double y) { }
        public void RelLineTo(double x, double y) { }
        public void RelMoveTo(double x, double y) { }
        public void CurveTo(double x1, double y1, double x2, double y2, double x3, double y3) { }
        public void Arc(double xc, double yc, double radius, double angle1, double angle2) { }
        public void ArcNegative(double xc, double yc, double radius, double angle1, double angle2) { }
        public void Rectangle(double x, double y, double w, double h) { }
        public void NewPath() { }
        public void NewSubPath() { }
        public void ClosePath() { }
        public void Fill() { }
        public void FillPreserve() { }
        public void Stroke() { }
        public void StrokePreserve() { }
        public void Paint() { }
        public void PaintWithAlpha(double a) { }
        public void Clip() { }
        public void ResetClip() { }
        public void Translate(double x, double y) { }
        public void Scale(double x, double y) { }
        public void Rotate(double angle) { }
        public void SelectFontFace(string family, FontSlant slant, FontWeight weight) { }
        public void SetFontSize(double size) { }
        public void ShowText(string text) { }
        /// <summary>
        /// The extents are all zero here, where Cairo measures the string in the selected font.
        /// </summary>
        public TextExtents TextExtents(string text) => new();
        public void Dispose() { }
    }

    public enum FontSlant { Normal, Italic, Oblique }
    public enum FontWeight { Normal, Bold }
    public struct TextExtents { public double XBearing, YBearing, Width, Height, XAdvance, YAdvance; }
}

namespace Pango
{
    public enum EllipsizeMode { None, Start, Middle, End }
    public enum WrapMode { Word, Char, WordChar }
    public enum Style { Normal, Oblique, Italic }
    public enum Weight { Thin = 100, Ultralight = 200, Light = 300, Semilight = 350, Book = 380, Normal = 400, Medium = 500, Semibold = 600, Bold = 700, Ultrabold = 800, Heavy = 900, Ultraheavy = 1000 }
    public enum Underline { None, Single, Double, Low, Error }
    public enum Alignment { Left, Center, Right }

    public static class Constants { public const int SCALE = 1024; }

    public static class Markup
    {
        /// <summary>The text of Pango markup: tags removed, entities decoded.</summary>
        public static string Strip(string markup)
            => System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(markup, "<[^>]+>", ""));
    }

    public class Context : GObject.Object
    {
        /// <summary>
        /// This always returns Sans 10, whatever SetFontDescription was given, while Pango returns
        /// the description last set.
        /// </summary>
        public FontDescription? GetFontDescription() => FontDescription.FromString("Sans 10");
        public void SetFontDescription(FontDescription? d) { }
    }

    public sealed class FontDescription
    {
        public string Text { get; private set; } = "";
        public static FontDescription FromString(string str) => new() { Text = str };
        public static FontDescription New() => new();
        public void SetFamily(string family) { }
        public void SetSize(int size) { }
        public void SetAbsoluteSize(double size) { }
        public void SetWeight(Weight weight) { }
        public void SetStyle(Style style) { }
        /// <summary>
        /// Size and family stay fixed and the setters above are dropped, unlike Pango, where the
        /// setters change the description.
        /// </summary>
        public int GetSize() => 10 * Constants.SCALE;
        public string? GetFamily() => "Sans";
        public override string ToString() => Text;
    }

    public sealed class AttrList
    {
        public string Text { get; private set; } = "";
        public static AttrList New() => new();
        public static AttrList? FromString(string text) => new() { Text = text };
        public void Insert(Attribute attr) { }
        public void Change(Attribute attr) { }
    }

    public class Attribute
    {
        public uint StartIndex { get; set; }
        public uint EndIndex { get; set; } = uint.MaxValue;
    }

    public static class Functions
    {
        public static Attribute AttrWeightNew(Weight w) => new();
        public static Attribute AttrScaleNew(double s) => new();
        public static Attribute AttrForegroundNew(ushort r, ushort g, ushort b) => new();
        public static Attribute AttrLetterSpacingNew(int s) => new();
        public static Attribute AttrFontFeaturesNew(string f) => new();
        public static Attribute AttrLineHeightNew(double f) => new();
    }

    public sealed class TabArray { public static TabArray New(int size, bool positionsInPixels) => new(); public void SetTab(int index, TabAlign a, int location) { } }
    public enum TabAlign { Left, Right, Center, Decimal }

    public sealed class Rectangle { public int X, Y, Width, Height; }

    public sealed class Layout : GObject.Object
    {
        string _text = "";
        public static Layout New(Context context) => new();
        public Layout WithText(string? t) { _text = t ?? ""; return this; }
        /// <summary>
        /// Here length counts UTF-16 chars, while Pango counts UTF-8 bytes; in both, -1 means the
        /// whole text.
        /// </summary>
        public void SetText(string text, int length) => _text = length >= 0 && length < text.Length ? text[..length] : text;
        /// <summary>
        /// The length argument is ignored here, while Pango reads only that many bytes of the
        /// markup.
        /// </summary>
        public void SetMarkup(string markup, int length) => _text = Markup.Strip(markup);
        public string GetText() => _text;
        public void SetFontDescription(FontDescription? desc) { }
        public void SetWidth(int width) { }
        public void SetHeight(int height) { }
        public void SetWrap(WrapMode wrap) { }
        public void SetEllipsize(EllipsizeMode e) { }
        public void SetAlignment(Alignment a) { }
        public void SetAttributes(AttrList? attrs) { }
        public void SetSpacing(int s) { }
        public void SetLineSpacing(float f) { }
        public void SetJustify(bool j) { }
        /// <summary>
        /// This always returns one line, even when width and wrap are set, while Pango counts the
        /// lines after wrapping.
        /// </summary>
        public int GetLineCount() => 1;
        /// <summary>No fonts headless: a rough size from the character count.</summary>
        public void GetPixelSize(out int width, out int height) { width = _text.Length * 7; height = 16; }
        public void GetSize(out int width, out int height) { GetPixelSize(out width, out height); width *= Constants.SCALE; height *= Constants.SCALE; }
        public void GetPixelExtents(out Rectangle ink, out Rectangle logical)
        {
            GetPixelSize(out var w, out var h);
            ink = new Rectangle { Width = w, Height = h };
            logical = new Rectangle { Width = w, Height = h };
        }
        /// <summary>
        /// The baseline is fixed here, while Pango takes it from the font metrics of the first
        /// line.
        /// </summary>
        public int GetBaseline() => 12 * Constants.SCALE;
    }
}

namespace PangoCairo
{
    public static class Functions
    {
        public static Pango.Layout CreateLayout(Cairo.Context cr) => Pango.Layout.New(new Pango.Context());
        public static void ShowLayout(Cairo.Context cr, Pango.Layout layout) { }
        public static void UpdateLayout(Cairo.Context cr, Pango.Layout layout) { }
        public static Pango.Context CreateContext(Cairo.Context cr) => new();
        public static void LayoutPath(Cairo.Context cr, Pango.Layout layout) { }
    }
}

namespace Graphene
{
    public class Point
    {
        public float X { get; set; }
        public float Y { get; set; }
        public static Point Alloc() => new();
        public Point Init(float x, float y) { X = x; Y = y; return this; }
        public float Distance(Point b, out float dx, out float dy) { dx = b.X - X; dy = b.Y - Y; return MathF.Sqrt(dx * dx + dy * dy); }
    }

    public class Point3D { public float X { get; set; } public float Y { get; set; } public float Z { get; set; } public static Point3D Alloc() => new(); }
    public class Size { public float Width { get; set; } public float Height { get; set; } }

    public class Rect
    {
        public Point Origin { get; set; } = new();
        public Size Size { get; set; } = new();
        public float X { get => Origin.X; set => Origin.X = value; }
        public float Y { get => Origin.Y; set => Origin.Y = value; }
        public float Width { get => Size.Width; set => Size.Width = value; }
        public float Height { get => Size.Height; set => Size.Height = value; }
        public static Rect Alloc() => new();
        public Rect Init(float x, float y, float w, float h) { X = x; Y = y; Width = w; Height = h; return this; }
        public float GetX() => X;
        public float GetY() => Y;
        public float GetWidth() => Width;
        public float GetHeight() => Height;
        public bool ContainsPoint(Point p) => p.X >= X && p.X < X + Width && p.Y >= Y && p.Y < Y + Height;
    }
}

namespace Gsk
{
    /// <summary>A transform that remembers nothing visible: headless widgets are not drawn.</summary>
    public sealed class Transform
    {
        public static Transform New() => new();
        public Transform Translate(Graphene.Point point) => this;
        public Transform Rotate(float angle) => this;
        public Transform Scale(float x, float y) => this;
        public Transform Perspective(float depth) => this;
        public Transform Translate3d(Graphene.Point3D point) => this;
        public Transform Rotate3d(float angle, object axis) => this;
        public Transform? Invert() => this;
        public override string ToString() => "none";
    }

    public sealed class RoundedRect { public static RoundedRect Alloc() => new(); }
    public class RenderNode { }
}

namespace GdkPixbuf
{
    using SkiaSharp;

    public enum InterpType { Nearest, Tiles, Bilinear, Hyper }
    public enum Colorspace { Rgb }

    /// <summary>An image with its pixels, kept by Skia (SkiaSharp): read from a file (PNG, JPEG, GIF, WebP, BMP),
    /// scaled, filled, composited and saved as png or jpeg, as gdk-pixbuf does.</summary>
    public class Pixbuf : GObject.Object
    {
        readonly SKBitmap _px;
        readonly bool _alpha;
        readonly SKEncodedOrigin _origin;
        Pixbuf(SKBitmap px, bool alpha, SKEncodedOrigin origin = SKEncodedOrigin.TopLeft) { _px = px; _alpha = alpha; _origin = origin; }
        static SKBitmap Blank(int w, int h) => new(new SKImageInfo(Math.Max(1, w), Math.Max(1, h), SKColorType.Rgba8888, SKAlphaType.Premul));
        static SKSamplingOptions Sampling(InterpType t) => t == InterpType.Nearest ? new(SKFilterMode.Nearest) : new(SKFilterMode.Linear, SKMipmapMode.Linear);

        public static Pixbuf? NewFromFile(string filename)
        {
            byte[] bytes;
            try { bytes = System.IO.File.ReadAllBytes(filename); }
            catch (System.IO.IOException e) { throw new GLib.GException(e.Message, e); }
            using var codec = SKCodec.Create(new SKMemoryStream(bytes)) ?? throw new GLib.GException("Couldn't recognize the image file format");
            var px = Blank(codec.Info.Width, codec.Info.Height);
            if (codec.GetPixels(px.Info, px.GetPixels()) is not (SKCodecResult.Success or SKCodecResult.IncompleteInput)) throw new GLib.GException("Couldn't read the image file");
            return new Pixbuf(px, codec.Info.AlphaType != SKAlphaType.Opaque, codec.EncodedOrigin);
        }

        public static Pixbuf? NewFromFileAtScale(string filename, int width, int height, bool preserveAspectRatio)
        {
            var p = NewFromFile(filename)!;
            if (width <= 0 && height <= 0) return p;
            if (!preserveAspectRatio) return p.ScaleSimple(width > 0 ? width : p.Width, height > 0 ? height : p.Height, InterpType.Bilinear);
            var s = Math.Min(width > 0 ? (double)width / p.Width : double.MaxValue, height > 0 ? (double)height / p.Height : double.MaxValue);
            return p.ScaleSimple(Math.Max(1, (int)(p.Width * s)), Math.Max(1, (int)(p.Height * s)), InterpType.Bilinear);
        }

        public static Pixbuf? NewFromFileAtSize(string filename, int width, int height) => NewFromFileAtScale(filename, width, height, true);
        /// <summary>
        /// Colorspace and bitsPerSample are ignored, and sizes below 1 become 1. gdk-pixbuf accepts
        /// only 8 bits per sample and returns null for a non-positive width or height.
        /// </summary>
        public static Pixbuf New(Colorspace colorspace, bool hasAlpha, int bitsPerSample, int width, int height) => new(Blank(width, height), hasAlpha);
        public int GetWidth() => _px.Width;
        public int GetHeight() => _px.Height;
        public int GetNChannels() => _alpha ? 4 : 3;
        public int GetRowstride() => (Width * GetNChannels() + 3) & ~3;
        public bool GetHasAlpha() => _alpha;
        public int Width => _px.Width;
        public int Height => _px.Height;

        /// <summary>The pixels as gdk-pixbuf lays them out: rows of RGB(A), not premultiplied, each row padded to 4 bytes.</summary>
        public IntPtr ReadPixels()
        {
            // Each call copies the pixels into fresh memory from Marshal.AllocHGlobal, which the
            // caller must release with Marshal.FreeHGlobal. gdk-pixbuf instead returns a pointer
            // into the pixbuf's own storage.
            int n = GetNChannels(), row = GetRowstride();
            var info = new SKImageInfo(Width, Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            var rgba = new byte[info.BytesSize];
            var pin = System.Runtime.InteropServices.GCHandle.Alloc(rgba, System.Runtime.InteropServices.GCHandleType.Pinned);
            try { _px.PeekPixels().ReadPixels(info, pin.AddrOfPinnedObject(), info.RowBytes); } finally { pin.Free(); }
            var rows = new byte[row * Height];
            for (var y = 0; y < Height; y++)
                for (var x = 0; x < Width; x++) Array.Copy(rgba, (y * Width + x) * 4, rows, y * row + x * n, n);
            var p = System.Runtime.InteropServices.Marshal.AllocHGlobal(rows.Length);
            System.Runtime.InteropServices.Marshal.Copy(rows, 0, p, rows.Length);
            return p;
        }

        public Pixbuf? ScaleSimple(int destWidth, int destHeight, InterpType interpType)
        {
            // Sizes below 1 become 1 here, where gdk-pixbuf returns null.
            var dst = Blank(destWidth, destHeight);
            _px.ScalePixels(dst, Sampling(interpType));
            return new(dst, _alpha);
        }

        /// <summary>Turns the image upright as its EXIF orientation says (a new image; this one when already upright).</summary>
        public Pixbuf? ApplyEmbeddedOrientation()
        {
            if (_origin == SKEncodedOrigin.TopLeft) return this;
            float w = Width, h = Height;
            var m = _origin switch
            {
                SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
                SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
                SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
                SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
                SKEncodedOrigin.RightTop => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
                SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
                _ => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1),
            };
            var dst = (int)_origin >= (int)SKEncodedOrigin.LeftTop ? Blank(Height, Width) : Blank(Width, Height);
            using (var c = new SKCanvas(dst)) { c.SetMatrix(m); c.DrawBitmap(_px, 0, 0); }
            return new(dst, _alpha);
        }

        /// <summary>Saves as "png" or "jpeg" (option "quality", 0-100, default 90); other types are refused (GException).</summary>
        public bool Savev(string filename, string type, string[]? optionKeys, string[]? optionValues)
        {
            var format = type switch { "png" => SKEncodedImageFormat.Png, "jpeg" => SKEncodedImageFormat.Jpeg, _ => throw new GLib.GException($"Image type '{type}' is not supported") };
            var at = Array.IndexOf(optionKeys ?? [], "quality");
            try { System.IO.File.WriteAllBytes(filename, Encode(format, at >= 0 ? int.Parse(optionValues![at]) : 90)); }
            catch (System.IO.IOException e) { throw new GLib.GException(e.Message, e); }
            return true;
        }

        internal byte[] Encode(SKEncodedImageFormat format, int quality)
        {
            using var image = SKImage.FromBitmap(_px);
            using var data = image.Encode(format, quality) ?? throw new GLib.GException("Couldn't encode the image");
            return data.ToArray();
        }

        /// <summary>Every pixel set to 0xRRGGBBAA (alpha ignored without an alpha channel).</summary>
        public void Fill(uint pixel) => _px.Erase(new SKColor((byte)(pixel >> 24), (byte)(pixel >> 16), (byte)(pixel >> 8), _alpha ? (byte)pixel : (byte)255));

        /// <summary>This image, scaled by (scaleX, scaleY) and moved by (offsetX, offsetY), drawn over dest within the
        /// destination rectangle, with overallAlpha (0-255), as gdk_pixbuf_composite.</summary>
        public void Composite(Pixbuf dest, int destX, int destY, int destWidth, int destHeight, double offsetX, double offsetY, double scaleX, double scaleY, InterpType interpType, int overallAlpha)
        {
            using var c = new SKCanvas(dest._px);
            using var image = SKImage.FromBitmap(_px);
            using var paint = new SKPaint { Color = SKColors.Black.WithAlpha((byte)Math.Clamp(overallAlpha, 0, 255)) };
            c.ClipRect(SKRect.Create(destX, destY, destWidth, destHeight));
            c.Translate((float)offsetX, (float)offsetY);
            c.Scale((float)scaleX, (float)scaleY);
            c.DrawImage(image, 0, 0, Sampling(interpType), paint);
        }
    }
}

namespace Gdk
{
    public class FrameClock : GObject.Object
    {
        /// <summary>
        /// This gives the current tick count in microseconds at millisecond resolution, changing
        /// between calls. GDK keeps one frame time for the whole frame.
        /// </summary>
        public long GetFrameTime() => Environment.TickCount64 * 1000;
    }

    public sealed class EventSequence { }
}
