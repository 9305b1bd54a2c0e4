using System.Runtime.InteropServices;
using Adw;
using Gdk;
using GLib;
using GObject;
using Gsk;
using Gtk;
using Pango;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.Connectors;
using Telronex.Core.Crm;
using Telronex.Core.Kits;
using Telronex.Core.Panel;
namespace Telronex.Desk.Views;
/// The copilot surface. Components live in sibling files as partial classes.
internal sealed partial class ChatPage
{
    // ---- clipboard paste: files + images ------------------------------------------------

    /// Raw GTK/GLib bindings for reading pasted files and images off the clipboard.
    internal static class Native
    {
        /// <summary>
        /// The library names are the Linux sonames; each binding below resolves against one of them
        /// when it is first called.
        /// </summary>
        private const string Gtk4 = "libgtk-4.so.1", Gio = "libgio-2.0.so.0", GLib = "libglib-2.0.so.0", GObj = "libgobject-2.0.so.0";

        [global::System.Runtime.InteropServices.DllImport(Gtk4)]
        public static extern nint gdk_file_list_get_files(nint list);
        [global::System.Runtime.InteropServices.DllImport(Gtk4)]
        public static extern nint gdk_file_list_get_type();

        // Native async-ready callback: (source, result, user data).
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void AsyncReady(nint source, nint result, nint data);
        [global::System.Runtime.InteropServices.DllImport(Gtk4, EntryPoint = "gdk_clipboard_read_value_async")]
        private static extern void gdk_clipboard_read_value_async(nint clipboard, nint type, int priority,
            nint cancellable, AsyncReady callback, nint data);
        [global::System.Runtime.InteropServices.DllImport(Gtk4, EntryPoint = "gdk_clipboard_read_value_finish")]
        private static extern nint gdk_clipboard_read_value_finish(nint clipboard, nint result, out nint error);
        [global::System.Runtime.InteropServices.DllImport(Gio)]
        public static extern nint g_file_get_path(nint file);

        [global::System.Runtime.InteropServices.DllImport(Gtk4, EntryPoint = "gdk_clipboard_read_texture_async")]
        private static extern void gdk_clipboard_read_texture_async(nint clipboard, nint cancellable,
            AsyncReady callback, nint data);
        [global::System.Runtime.InteropServices.DllImport(Gtk4, EntryPoint = "gdk_clipboard_read_texture_finish")]
        private static extern nint gdk_clipboard_read_texture_finish(nint clipboard, nint result, out nint error);
        [global::System.Runtime.InteropServices.DllImport(Gtk4, EntryPoint = "gdk_texture_save_to_png")]
        private static extern bool gdk_texture_save_to_png(nint texture, [MarshalAs(UnmanagedType.LPUTF8Str)] string filename);

        [global::System.Runtime.InteropServices.DllImport(GLib)]
        public static extern void g_free(nint p);
        [global::System.Runtime.InteropServices.DllImport(GLib)]
        public static extern void g_slist_free(nint list);
        [global::System.Runtime.InteropServices.DllImport(GLib, EntryPoint = "g_error_free")]
        private static extern void g_error_free(nint error);
        [global::System.Runtime.InteropServices.DllImport(GObj, EntryPoint = "g_value_get_boxed")]
        private static extern nint g_value_get_boxed(nint value);
        [global::System.Runtime.InteropServices.DllImport(GObj, EntryPoint = "g_object_unref")]
        private static extern void g_object_unref(nint obj);
        // Keeps each pending callback delegate alive until the native side calls it;
        // the callback removes itself at the top of its own body.
        private static readonly List<AsyncReady> Pending = new();

        public static void ReadFiles(nint clipboard, Action<List<string>> done)
        {
            // The delegate starts as null so that the lambda can refer to itself and take itself
            // out of Pending.
            AsyncReady cb = null!;
            cb = (_, result, _) =>
            {
                // The native side calls an async-ready callback once. Removing the delegate here
                // keeps Pending from growing with every paste.
                Pending.Remove(cb);
                var val = gdk_clipboard_read_value_finish(clipboard, result, out var err);
                // A failed read frees the GError and stops here. In that case done is not called.
                if (err != IntPtr.Zero) { g_error_free(err); return; }
                // The boxed value is the file list read from the clipboard. It is turned into
                // paths before done sees it.
                done(FileListPaths(g_value_get_boxed(val)));
            };
            Pending.Add(cb);
            // Priority 0 with no cancellable. The user-data pointer is unused because the lambda
            // already captures clipboard and done.
            gdk_clipboard_read_value_async(clipboard, gdk_file_list_get_type(), 0, IntPtr.Zero, cb, IntPtr.Zero);
        }

        // The clipboard's image: read as a texture and save it to a PNG at the given path.
        public static void ReadPicture(nint clipboard, string path, Action<bool> done)
        {
            AsyncReady cb = null!;
            cb = (_, result, _) =>
            {
                Pending.Remove(cb);
                var tex = gdk_clipboard_read_texture_finish(clipboard, result, out var err);
                // A failed read frees the GError and reports false, so done is called on every
                // path.
                if (err != IntPtr.Zero) { g_error_free(err); done(false); return; }
                // A null texture with no error also counts as failure, and nothing is written to
                // path.
                bool ok = tex != IntPtr.Zero && gdk_texture_save_to_png(tex, path);
                // The texture from finish is released whether or not the save worked.
                if (tex != IntPtr.Zero) g_object_unref(tex);
                done(ok);
            };
            Pending.Add(cb);
            gdk_clipboard_read_texture_async(clipboard, IntPtr.Zero, cb, IntPtr.Zero);
        }

        [global::System.Runtime.InteropServices.DllImport(GObj)]
        public static extern void g_signal_stop_emission_by_name(nint instance, [MarshalAs(UnmanagedType.LPUTF8Str)] string signal);
    }

    // ---- helpers -----------------------------------------------------------------------

    /// Run secondary content: a plain wrapping label, selectable when it is a result.
    internal static Label RunLabel(string text, bool result = false)
    {
        // Only a result gets the ory-fl-r class and becomes selectable; other run text stays
        // plain.
        var t = Ui.Label(text, result ? "ory-fl-r" : "ory-fl-s", wrap: true);
        t.SetXalign(0);
        t.SetSelectable(result);
        return t;
    }

    /// <summary>
    /// A row with a running spinner and a label, shown while something is in progress.
    /// </summary>
    internal static Box Working(string label)
    {
        var row = Box.New(Orientation.Horizontal, 8);
        var sp = Gtk.Spinner.New();
        sp.Start();
        row.Append(sp);
        row.Append(Ui.Label(label, "ory-bot-text", false));
        return row;
    }

    // Collect the visible text of a (possibly nested) widget: labels, editables and text
    // views; only the visible page of a stack; password entries are skipped.
    private struct SecAcc { public System.Text.StringBuilder sb; }

    /// <summary>
    /// An invisible widget is skipped together with its whole subtree.
    /// </summary>
    private static void SecCollect(Widget? w, ref SecAcc acc)
    {
        if (w is null || !w.GetVisible())
        {
            return;
        }

        // A label adds its text and ends there; its children are not visited.
        if (w is Label l)
        {
            acc.sb.Append(l.GetText()).Append(' ');
            return;
        }

        switch (w)
        {
            // This case must stay ahead of Editable, because a password entry is also an editable.
            // Below it, the password text would be collected.
            case PasswordEntry:
                return;
            case Editable ed:
                // An editable or text view adds its text and is not descended into.
                acc.sb.Append(ed.GetText()).Append(' ');
                break;
            case TextView tv:
                acc.sb.Append(tv.GetBuffer().Text).Append(' ');
                break;
            case Stack sk:
                // Only the visible page of a stack is visited; hidden pages add nothing.
                SecCollect(sk.GetVisibleChild(), ref acc);
                break;
            default:
                for (var child = w.GetFirstChild(); child is not null; child = child.GetNextSibling())
                {
                    SecCollect(child, ref acc);
                }

                break;
        }
    }

    /// One bubble in the open chat: a plain selectable label, aligned to the end for
    /// assistant/own messages and to the start for the other side.
    internal static Widget MessageBubble(ConvMessage m)
    {
        // Roles "assistant" and "me" sit at the end edge. Every other role sits at the start edge.
        var mine = m.Role is "assistant" or "me";
        var bubble = Ui.Label(m.Content ?? "", mine ? "ory-cb-me" : "ory-cb-th", wrap: true);
        bubble.SetSelectable(true);
        bubble.SetXalign(0);
        // The bubble wraps at about 70 characters however wide the chat is.
        bubble.SetMaxWidthChars(70);
        bubble.SetHalign(mine ? Align.End : Align.Start);
        return bubble;
    }
}
