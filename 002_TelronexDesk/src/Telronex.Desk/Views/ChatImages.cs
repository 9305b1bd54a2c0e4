/*
 * Turns image URLs from chat messages into GTK widgets. Each widget starts empty and gets its
 * texture when LoadAsync finishes; LoadAsync reads data: URIs inline and fetches other URLs
 * relative to the API base through one shared HttpClient. Sized caps pictures with two Adw clamps,
 * and Thumb, Grid and One build the in-chat forms, with Grid and One opening the Lightbox on
 * click. The Lightbox is added to a host Overlay, keeps the current index, zoom factor and a load
 * counter, and is removed from that same overlay on close. DownloadAsync asks for a target file
 * and writes the same bytes LoadAsync would show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Adw;
using Gdk;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.I18n;
using Graphene;
using Box = Gtk.Box;
using Stage = Gtk.ScrolledWindow;

namespace Telronex.Desk.Views;

/// <summary>
/// Chat imagery: images fetched per URL into paintables that shrink
/// rather than scroll (Picture.CanShrink), multi-images laid out as a grid,
/// one full-size lightbox.
/// </summary>
static class ChatImages
{
    private static string T(string key) => Strings.Get(TelronexApp.Lang, key);

    /// <summary>
    /// Callers discard the returned task, so show runs later, or not at all when the bytes are null
    /// or one of the caught errors occurs. Only HTTP, GLib decode, cancellation and base64 format
    /// errors are caught and logged; any other exception stays in the returned task.
    /// </summary>
    public static async Task LoadAsync(string url, Action<Texture> show)
    {
        try
        {
            if (await BytesAsync(url) is { } bytes)
                show(Texture.NewFromBytes(GLib.Bytes.New(bytes)));
        }
        catch (Exception x) when (x is HttpRequestException or GLib.GException or TaskCanceledException or FormatException)
        {
            Console.Error.WriteLine("chat image: " + x.Message);
        }
    }

    // data: URIs carry the bytes inline; everything else is one GET.
    private static async Task<byte[]?> BytesAsync(string url)
    {
        // For data: URIs the part after the first comma is base64-decoded; a URI without a comma
        // yields null.
        if (url.StartsWith("data:", StringComparison.Ordinal))
        {
            var comma = url.IndexOf(',', StringComparison.Ordinal);
            return comma <= 0 ? null : Convert.FromBase64String(url[(comma + 1)..]);
        }
        // Relative paths such as "/files/a.png" are resolved against TelronexApi.BaseUri, and an
        // absolute URL replaces the base. Anything that cannot form a URI yields null, so nothing
        // is shown.
        if (Uri.TryCreate(TelronexApi.BaseUri, url, out var uri))
            return await Http.GetByteArrayAsync(uri);
        return null;
    }

    /// <summary>
    /// One client shared by every load and download.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new();

    /// <summary>
    /// Returns at once with an empty picture; the paintable is set whenever the load completes.
    /// </summary>
    private static Picture Picture(string url, ContentFit fit)
    {
        var pic = Gtk.Picture.New();
        pic.SetContentFit(fit);
        pic.SetCanShrink(true); // shrink instead of scrolling/clipping
        _ = LoadAsync(url, pic.SetPaintable);
        return pic;
    }

    /// <summary>
    /// Caps a widget at width x height with two clamps: a vertical one for
    /// the height inside a horizontal one for the width.
    /// </summary>
    private static Widget Sized(Widget w, int width, int height)
    {
        // The size request sets the minimum and the two clamps set the maximum, which together pin
        // the widget at width x height.
        w.SetSizeRequest(width, height);
        var vertical = Adw.Clamp.New();
        // Adw.Clamp limits its horizontal axis by default, so this one is turned vertical to cap
        // the height.
        vertical.SetOrientation(Orientation.Vertical);
        vertical.SetMaximumSize(height);
        vertical.SetTighteningThreshold(height);
        vertical.SetChild(w);
        var horizontal = Adw.Clamp.New();
        horizontal.SetMaximumSize(width);
        horizontal.SetTighteningThreshold(width);
        horizontal.SetChild(vertical);
        horizontal.SetHexpand(false);
        horizontal.SetVexpand(false);
        return horizontal;
    }

    /// <summary>
    /// Square thumbnail, 40x40 by default, cropped to fill (Cover).
    /// </summary>
    public static Widget Thumb(string url, int size = 40)
    {
        Widget img = Picture(url, ContentFit.Cover);
        img.AddCssClass("ory-pend-thumb");
        // Hidden overflow clips the image to the widget's own bounds.
        img.SetOverflow(Overflow.Hidden);
        var t = Sized(img, size, size);
        t.SetValign(Align.Center);
        return t;
    }

    /// <summary>
    /// Opens on release rather than press and sets the zoom-in cursor over w.
    /// </summary>
    private static void OnClick(Widget w, Action open)
    {
        var click = Gtk.GestureClick.New();
        click.OnReleased += (_, _) =>
        {
            click.SetState(EventSequenceState.Claimed);
            open();
        };
        w.AddController(click);
        w.SetCursorFromName("zoom-in");
    }

    /// <summary>
    /// 1 image -> shown uncut; 3 -> one row of three; otherwise two columns.
    /// Cells are squares cut from the middle (Cover) so the grid
    /// is tidy - the lightbox is where the uncut image lives.
    /// </summary>
    public static Widget Grid(IReadOnlyList<string> urls, Overlay host)
    {
        // Column count: 1 image gives 1 column and 3 give 3. Every other count uses 2, so 4 images
        // fill a 2x2 grid and 5 fill three rows with the last one half full.
        var cols = urls.Count switch
        {
            1 => 1,
            3 => 3,
            _ => 2,
        };
        var grid = Gtk.Grid.New();
        grid.SetRowSpacing(4);
        grid.SetColumnSpacing(4);
        grid.SetHalign(Align.End);
        grid.AddCssClass("ory-imgs");
        grid.SetOverflow(Overflow.Hidden);
        // Cell side so the columns plus 4-pixel gaps fill 420 pixels: 2 columns give (420 - 4) / 2
        // = 208, and 3 columns give (420 - 8) / 3 = 137 after integer division. The one-column
        // value is unused, because a single image takes the HoldPicture branch.
        var size = (420 - 4 * (cols - 1)) / cols;
        for (var i = 0; i < urls.Count; i++)
        {
            // A for loop's variable is shared by every iteration, so each closure needs its own
            // copy of the index for the lightbox start.
            var at = i;
            Widget cell;
            if (urls.Count == 1)
                cell = HoldPicture(urls[i], ContentFit.Contain);
            else
            {
                Widget pic = Picture(urls[i], ContentFit.Cover);
                pic.AddCssClass("ory-imgs-cell");
                cell = Sized(pic, size, size);
            }
            cell.SetTooltipText(ChatImages.T("chat.image"));
            OnClick(cell, () => Lightbox.Show(host, urls, at));
            // Row-major placement: with 2 columns, index 4 lands at column 0, row 2.
            grid.Attach(cell, i % cols, i / cols, 1, 1);
        }
        return grid;
    }

    public static Widget One(string url, Overlay host)
    {
        // Ui.ReplyPicture gets an absolute URI, while the lightbox gets the raw url and resolves
        // it itself through BytesAsync.
        var cell = Ui.ReplyPicture(new Uri(TelronexApi.BaseUri, url));
        OnClick(cell, () => Lightbox.Show(host, [url], 0));
        return cell;
    }

    /// <summary>A single image shown uncut, capped at 420x360 once its
    /// size is known.</summary>
    private static Widget HoldPicture(string url, ContentFit fit)
    {
        var pic = Gtk.Picture.New();
        pic.SetContentFit(fit);
        pic.SetCanShrink(true);
        var holder = Box.New(Orientation.Vertical, 0);
        holder.SetHalign(Align.End);
        // The cap needs the texture's size, so the sized wrapper is only appended once the load
        // succeeds. Until then, or if the load fails, the holder is empty.
        _ = LoadAsync(url, t =>
        {
            var w = (double)t.GetWidth();
            var h = (double)t.GetHeight();
            // The scale factor is never above 1. A 1000x500 image gives min(0.42, 0.72, 1) = 0.42
            // and is shown at 420x210, while a 200x100 image keeps its size.
            var fraction = Math.Min(Math.Min(420 / w, 360 / h), 1);
            pic.SetPaintable(t);
            holder.Append(Sized(pic, (int)(w * fraction), (int)(h * fraction)));
        });
        return holder;
    }

    /// <summary>Show one image full size (onto the chat window's overlay).</summary>
    public static void View(Overlay host, string url) =>
        Lightbox.Show(host, [url], 0);

    /// <summary>
    /// Like View, but for several images starting at start. When onAct is given, the lightbox's
    /// main button shows act instead of downloading and reports the chosen index.
    /// </summary>
    public static void Choose(Overlay host, IReadOnlyList<string> urls, int start, string? act, Action<int>? onAct) =>
        Lightbox.Show(host, urls, start, act, onAct);

    public static async Task DownloadAsync(string url, Widget from, string? suggested = null)
    {
        // A data: URI counts as PNG only when it says image/png and otherwise gets .jpg. A URL
        // takes the extension of its path, which may be empty.
        var data = url.StartsWith("data:", StringComparison.Ordinal);
        var ext = data
            ? url.StartsWith("data:image/png", StringComparison.Ordinal) ? ".png" : ".jpg"
            : Path.GetExtension(new Uri(TelronexApi.BaseUri, url).AbsolutePath);
        // A suggested name is kept as is when it already has an extension or none is known;
        // otherwise the extension is appended, so "report" with "/f/a.png" becomes "report.png".
        // Without a suggestion, data: URIs get a fixed name and URLs get their path's file name.
        var name = !string.IsNullOrEmpty(suggested)
            ? Path.GetExtension(suggested).Length > 0 || ext.Length == 0 ? suggested : suggested + ext
            : data ? "telronex-image" + ext : Path.GetFileName(new Uri(TelronexApi.BaseUri, url).AbsolutePath);
        var dialog = Gtk.FileDialog.New();
        dialog.SetInitialName(name);
        string? path = null;
        // Dismissing the dialog arrives either as a GException or as a null file. Both leave path
        // null and end the method without a message.
        try
        {
            var file = await dialog.SaveAsync((Gtk.Window)from.GetRoot()!);
            path = file?.GetPath();
        }
        catch (GLib.GException)
        {
        }
        if (path is null) return;
        try
        {
            // The bytes are fetched again after the dialog, so the file holds the encoded data
            // rather than a decoded texture. A null result is treated as an I/O failure.
            var bytes = await BytesAsync(url) ?? throw new IOException("no data");
            await File.WriteAllBytesAsync(path, bytes);
            TelronexApp.Say("saved", T("sv.saved") + " " + Path.GetFileName(path));
        }
        catch (Exception x) when (x is HttpRequestException or IOException or UnauthorizedAccessException or FormatException)
        {
            Console.Error.WriteLine("chat image download: " + x.Message);
            TelronexApp.Say("saved", T("sv.failed") + " " + Path.GetFileName(path));
        }
    }

    // ---- one lightbox: click-to-zoom, wheel-zoom, step between, Esc ----

    private sealed class Lightbox
    {
        /// <summary>
        /// GDK key values for Escape, Left and Right.
        /// </summary>
        private const uint KeyEscape = 0xff1b, KeyLeft = 0xff51, KeyRight = 0xff53;

        /// <summary>
        /// An empty list opens nothing, and an out-of-range start is clamped, so start 7 with 3
        /// URLs opens the third.
        /// </summary>
        public static void Show(Overlay host, IReadOnlyList<string> urls, int start, string? act = null, Action<int>? onAct = null)
        {
            if (urls.Count > 0) _ = new Lightbox(host, urls, Math.Clamp(start, 0, urls.Count - 1), act, onAct);
        }

        private readonly Overlay _host;
        private readonly IReadOnlyList<string> _urls;
        private readonly Box _root = Box.New(Orientation.Vertical, 0);
        private readonly Stage _stage = Stage.New();
        private readonly Gtk.Picture _pic = Gtk.Picture.New();
        private readonly Label _count = Gtk.Label.New("");
        /// <summary>
        /// _tex is the texture on screen (null while loading) and _z is the zoom factor from 1
        /// upward. _at is the current index and _load counts loads so only the latest one is
        /// applied.
        /// </summary>
        private Texture? _tex;
        private double _z = 1;
        private int _at, _load;

        private Lightbox(Overlay host, IReadOnlyList<string> urls, int start, string? act, Action<int>? onAct)
        {
            _host = host;
            _urls = urls;
            _at = start;
            _root.AddCssClass("ory-lb");
            _root.SetHexpand(true);
            _root.SetVexpand(true);
            _count.AddCssClass("ory-lb-n");
            _root.Append(_count);
            _pic.SetContentFit(ContentFit.Contain);
            _pic.SetCanShrink(true);
            _pic.SetHalign(Align.Center);
            _pic.SetValign(Align.Center);
            _pic.SetCursorFromName("zoom-in");
            var zoom = Gtk.GestureClick.New();
            // A click toggles between fitted (1) and 2.5x. The click point is converted into stage
            // coordinates so Zoom can keep it in place.
            zoom.OnReleased += (_, e) =>
            {
                zoom.SetState(EventSequenceState.Claimed);
                _pic.ComputePoint(_stage, new Point { X = (float)e.X, Y = (float)e.Y }, out var p);
                Zoom(_z > 1 ? 1 : 2.5, p.X, p.Y); // anchor at the clicked point
            };
            _pic.AddController(zoom);
            // External policy lets the stage scroll without showing scrollbars; Zoom pans the
            // picture through the stage's adjustments.
            _stage.SetPolicy(PolicyType.External, PolicyType.External);
            _stage.SetVexpand(true);
            _stage.SetChild(_pic);
            // Releasing a click on the stage closes the lightbox; the picture's own gesture claims
            // its clicks.
            var backdrop = Gtk.GestureClick.New();
            backdrop.OnReleased += (_, _) => Close();
            _stage.AddController(backdrop);
            var wheel = Gtk.EventControllerScroll.New(EventControllerScrollFlags.Vertical);
            // Scroll events carry only deltas, so a motion controller records the last pointer
            // position in stage coordinates to anchor wheel zoom.
            double mx = 0, my = 0;
            var pointer = Gtk.EventControllerMotion.New();
            pointer.OnMotion += (_, e) => { mx = e.X; my = e.Y; };
            _stage.AddController(pointer);
            // Scrolling up multiplies the zoom by 1.2 and scrolling down divides by it, clamped to
            // 1..5; from 1, three steps up give 1.728. Returning true marks the scroll as handled.
            wheel.OnScroll += (_, e) => { Zoom(Math.Clamp(_z * (e.Dy < 0 ? 1.2 : 1 / 1.2), 1, 5), mx, my); return true; };
            _stage.AddController(wheel);
            var overlay = Gtk.Overlay.New();
            overlay.SetChild(_stage);
            overlay.SetVexpand(true);
            // Arrows only appear when there is more than one image.
            if (urls.Count > 1)
            {
                overlay.AddOverlay(Arrow("\uF053", Align.Start, -1));
                overlay.AddOverlay(Arrow("\uF054", Align.End, 1));
            }
            _root.Append(overlay);
            var row = Box.New(Orientation.Horizontal, 10);
            row.SetHalign(Align.Center);
            row.AddCssClass("ory-lb-row");
            var go = Button.New();
            var goBox = Box.New(Orientation.Horizontal, 8);
            if (onAct is null) goBox.Append(Ui.Fa("\uF019", 13));
            goBox.Append(Label.New(onAct is null ? ChatImages.T("chat.act.download") : act));
            go.SetChild(goBox);
            go.AddCssClass("ory-lb-go");
            // Without onAct the button downloads the current image and the lightbox stays open.
            // With onAct the index is read before Close and passed on after it.
            go.OnClicked += (_, _) =>
            {
                if (onAct is null) _ = ChatImages.DownloadAsync(_urls[_at], _root);
                else { var i = _at; Close(); onAct(i); }
            };
            var close = Button.NewWithLabel(ChatImages.T("chat.lb.close"));
            close.AddCssClass("ory-lb-cl");
            close.OnClicked += (_, _) => Close();
            row.Append(go);
            row.Append(close);
            _root.Append(row);
            var keys = Gtk.EventControllerKey.New();
            // Escape closes, and Left and Right step between images. Other keys return false and
            // go on to other handlers.
            keys.OnKeyPressed += (_, e) =>
            {
                switch (e.Keyval)
                {
                    case KeyEscape: Close(); return true;
                    case KeyLeft: Go(-1); return true;
                    case KeyRight: Go(1); return true;
                    default: return false;
                }
            };
            _root.AddController(keys);
            // The lightbox covers the host's child until Close removes it.
            _host.AddOverlay(_root);
            ShowAt();
            // Putting focus inside _root lets its key controller receive key presses.
            close.GrabFocus();
        }

        private Button Arrow(string glyph, Align side, int step)
        {
            var b = Button.New();
            b.SetChild(Ui.Fa(glyph, 16));
            b.AddCssClass("ory-lb-nav");
            b.SetHalign(side);
            b.SetValign(Align.Center);
            b.SetTooltipText(step < 0 ? "‹" : "›");
            b.OnClicked += (_, _) => Go(step);
            return b;
        }

        /// <summary>
        /// Resets the zoom and clears the old picture before loading. Each call bumps _load, and a
        /// callback whose token no longer matches is ignored, so a slow earlier load cannot replace
        /// the image now shown.
        /// </summary>
        private void ShowAt()
        {
            _z = 1;
            _tex = null;
            _pic.SetPaintable(null);
            Fit();
            _count.SetText(_urls.Count > 1 ? $"{_at + 1} / {_urls.Count}" : "");
            var load = ++_load;
            _ = LoadAsync(_urls[_at], t =>
            {
                if (load != _load) return;
                _tex = t;
                _pic.SetPaintable(t);
                Fit();
            });
        }

        private void Go(int d)
        {
            if (_urls.Count < 2) return;
            // Wraps both ways: with 3 images, stepping -1 from 0 gives (0 - 1 + 3) % 3 = 2.
            _at = (_at + d + _urls.Count) % _urls.Count;
            ShowAt();
        }

        // Width request scales the picture; the stage scrolls the overflow.
        private void Fit()
        {
            // Without a texture the size request is cleared.
            if (_tex is null) { _pic.SetSizeRequest(-1, -1); return; }
            // The fitting area is 96% of the host's width and 84% of its height, at least 1 each,
            // and baseFit never enlarges. A 2000x1000 image in a 1000x800 host gives min(960/2000,
            // 672/1000, 1) = 0.48, so it shows at 960x480 at zoom 1 and at 2400x1200 at 2.5.
            var aw = Math.Max(1, _host.GetWidth() * 0.96);
            var ah = Math.Max(1, _host.GetHeight() * 0.84);
            var baseFit = Math.Min(Math.Min(aw / _tex.GetWidth(), ah / _tex.GetHeight()), 1);
            _pic.SetSizeRequest((int)(_tex.GetWidth() * baseFit * _z), (int)(_tex.GetHeight() * baseFit * _z));
        }

        /// <summary>
        /// Keeps the stage point (x, y) fixed while zooming, using new offset = (offset + x) *
        /// ratio - x. From offset 0, zooming 1 to 2.5 at x = 100 scrolls to 150, which puts the
        /// same image point back under x = 100.
        /// </summary>
        private void Zoom(double z, double x, double y)
        {
            var ha = _stage.GetHadjustment();
            var va = _stage.GetVadjustment();
            var ratio = z / _z;
            var nx = (ha.GetValue() + x) * ratio - x;
            var ny = (va.GetValue() + y) * ratio - y;
            _z = z;
            _pic.SetCursorFromName(z > 1 ? "zoom-out" : "zoom-in");
            Fit();
            // Runs at idle after the new size request, so the adjustments' upper bounds can
            // reflect the resized picture. Targets are clamped to the scrollable range, and
            // returning false runs the callback once.
            _ = GLib.Functions.IdleAdd(200, () =>
            {
                ha.SetValue(Math.Clamp(nx, 0, Math.Max(0, ha.GetUpper() - ha.GetPageSize())));
                va.SetValue(Math.Clamp(ny, 0, Math.Max(0, va.GetUpper() - va.GetPageSize())));
                return false;
            });
        }

        /// <summary>
        /// Removes _root from the host's overlays; no other state is reset.
        /// </summary>
        private void Close() => _host.RemoveOverlay(_root);
    }
}
