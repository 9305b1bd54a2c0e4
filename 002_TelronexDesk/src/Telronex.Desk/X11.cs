using System.Runtime.InteropServices;

namespace Telronex.Desk;

/// <summary>
/// What GTK4 no longer does for a window — place it, read its place, keep it above, read the pointer and the
/// Ctrl key — done through Xlib when GDK runs on X11. On any other backend (Wayland, or no display at all)
/// <see cref="Active"/> is false and every call is a no-op that answers null or false.
/// </summary>
internal static class X11
{
    const string Xlib = "libX11.so.6", Gtk4 = "libgtk-4.so.1", GObj = "libgobject-2.0.so.0";

    [DllImport(Xlib)] static extern int XInitThreads();
    [DllImport(Xlib)] static extern nint XDefaultRootWindow(nint display);
    [DllImport(Xlib)] static extern int XMoveWindow(nint display, nint window, int x, int y);
    [DllImport(Xlib)] static extern int XFlush(nint display);
    [DllImport(Xlib)] static extern bool XTranslateCoordinates(nint display, nint src, nint dest, int srcX, int srcY,
        out int destX, out int destY, out nint child);
    [DllImport(Xlib)] static extern bool XQueryPointer(nint display, nint window, out nint root, out nint child,
        out int rootX, out int rootY, out int winX, out int winY, out uint mask);
    [DllImport(Xlib)] static extern nint XInternAtom(nint display, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, bool onlyIfExists);
    [DllImport(Xlib)] static extern int XSendEvent(nint display, nint window, bool propagate, nint eventMask, ref ClientMessage ev);
    [DllImport(Gtk4)] static extern nint gdk_x11_display_get_xdisplay(nint display);
    [DllImport(Gtk4)] static extern nint gdk_x11_surface_get_xid(nint surface);
    [DllImport(Gtk4)] static extern nuint gdk_x11_display_get_type();
    [DllImport(GObj)] static extern bool g_type_check_instance_is_a(nint instance, nuint type);

    const uint ControlMask = 1 << 2;
    const int ClientMessageType = 33;
    const nint SubstructureNotifyMask = 1 << 19, SubstructureRedirectMask = 1 << 20;

    /// <summary>XClientMessageEvent inside the 24-long XEvent union (64-bit layout).</summary>
    [StructLayout(LayoutKind.Explicit, Size = 192)]
    struct ClientMessage
    {
        [FieldOffset(0)] public int Type;
        [FieldOffset(8)] public nuint Serial;
        [FieldOffset(16)] public int SendEvent;
        [FieldOffset(24)] public nint Display;
        [FieldOffset(32)] public nint Window;
        [FieldOffset(40)] public nint MessageType;
        [FieldOffset(48)] public int Format;
        [FieldOffset(56)] public nint L0;
        [FieldOffset(64)] public nint L1;
        [FieldOffset(72)] public nint L2;
        [FieldOffset(80)] public nint L3;
        [FieldOffset(88)] public nint L4;
    }

    /// <summary>Xlib is told before GTK opens the display that more than one thread may call it.</summary>
    public static void InitThreads()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return;
        try { XInitThreads(); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        { Console.Error.WriteLine("x11: " + e.Message); }
    }

    /// <summary>The Xlib display behind GDK's default display, or 0 when GDK is not on X11.</summary>
    static nint XDisplay()
    {
        var gdk = Gdk.Display.GetDefault();
        if (gdk == null) return 0;
        var handle = gdk.Handle.DangerousGetHandle();
        if (handle == 0) return 0;
        try {
            return g_type_check_instance_is_a(handle, gdk_x11_display_get_type()) ? gdk_x11_display_get_xdisplay(handle) : 0;
        } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) {
            return 0;
        }
    }

    /// <summary>The window's own X window, or 0 while it has none (not mapped, or not on X11).</summary>
    static nint Xid(Gtk.Window w)
    {
        var surface = w.GetSurface();
        if (surface == null) return 0;
        var handle = surface.Handle.DangerousGetHandle();
        return handle == 0 ? 0 : gdk_x11_surface_get_xid(handle);
    }

    /// <summary>GDK runs on X11, so windows can be placed.</summary>
    public static bool Active => XDisplay() != 0;

    /// <summary>Moves the window's top-left corner to (x, y) in screen pixels.</summary>
    public static void Move(Gtk.Window w, int x, int y)
    {
        var dpy = XDisplay();
        if (dpy == 0) return;
        var xid = Xid(w);
        if (xid == 0) return;
        XMoveWindow(dpy, xid, x, y);
        XFlush(dpy);
    }

    /// <summary>The window's top-left corner in screen pixels, or null where it can't be read.</summary>
    public static (int X, int Y)? Position(Gtk.Window w)
    {
        var dpy = XDisplay();
        if (dpy == 0) return null;
        var xid = Xid(w);
        if (xid == 0) return null;
        return XTranslateCoordinates(dpy, xid, XDefaultRootWindow(dpy), 0, 0, out var x, out var y, out _) ? (x, y) : null;
    }

    /// <summary>Asks the window manager to keep the window above the others (_NET_WM_STATE_ABOVE).</summary>
    public static void KeepAbove(Gtk.Window w)
    {
        var dpy = XDisplay();
        if (dpy == 0) return;
        var xid = Xid(w);
        if (xid == 0) return;
        var ev = new ClientMessage {
            Type = ClientMessageType,
            SendEvent = 1,
            Display = dpy,
            Window = xid,
            MessageType = XInternAtom(dpy, "_NET_WM_STATE", false),
            Format = 32,
            L0 = 1, // _NET_WM_STATE_ADD
            L1 = XInternAtom(dpy, "_NET_WM_STATE_ABOVE", false),
            L3 = 1, // from an application
        };
        XSendEvent(dpy, XDefaultRootWindow(dpy), false, SubstructureRedirectMask | SubstructureNotifyMask, ref ev);
        XFlush(dpy);
    }

    /// <summary>The monitor under the pointer, in screen pixels, with its scale; null where it can't be read.</summary>
    public static (int X, int Y, int W, int H, int Scale)? MouseMonitor()
    {
        var dpy = XDisplay();
        if (dpy == 0) return null;
        if (!XQueryPointer(dpy, XDefaultRootWindow(dpy), out _, out _, out var px, out var py, out _, out _, out _)) return null;
        var monitors = Gdk.Display.GetDefault()?.GetMonitors();
        if (monitors == null) return null;
        (int, int, int, int, int)? first = null;
        for (uint i = 0; i < monitors.GetNItems(); i++) {
            if (monitors.GetObject(i) is not Gdk.Monitor m) continue;
            m.GetGeometry(out var geo);
            var s = m.GetScaleFactor();
            var area = (geo.X * s, geo.Y * s, geo.Width * s, geo.Height * s, s);
            first ??= area;
            if (px >= area.Item1 && px < area.Item1 + area.Item3 && py >= area.Item2 && py < area.Item2 + area.Item4) return area;
        }
        return first;
    }

    /// <summary>Ctrl is held down right now.</summary>
    public static bool CtrlDown()
    {
        var dpy = XDisplay();
        if (dpy == 0) return false;
        return XQueryPointer(dpy, XDefaultRootWindow(dpy), out _, out _, out _, out _, out _, out _, out var mask)
            && (mask & ControlMask) != 0;
    }
}
