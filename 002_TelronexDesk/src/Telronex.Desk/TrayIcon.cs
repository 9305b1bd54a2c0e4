/*
 * Serves a tray icon over the session D-Bus by answering calls on two object paths: one for the
 * status-notifier item (icon, title, tooltip, clicks) and one for its dbusmenu. StartAsync
 * connects, claims a per-process bus name, installs both handlers and registers with the watcher;
 * the connection is kept only if that registration succeeds. Menu entries come from the Menu
 * callback and are flattened by Load into _items and _children, which GetLayout,
 * GetGroupProperties, GetProperty and Event read by numeric id. Click callbacks are queued onto
 * the GLib main loop instead of running in the D-Bus handler. Both paths answer property calls
 * through one shared helper, with a per-path writer delegate.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Tmds.DBus.Protocol;
using GdkPixbuf;

namespace Telronex.Desk;

/// <summary>
/// StatusNotifierItem and dbusmenu served directly over D-Bus, since GTK4 has no tray support.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// The handlers are registered on these two paths, and the item's Menu property points hosts at
    /// MenuPath.
    /// </summary>
    const string ItemPath = "/StatusNotifierItem", MenuPath = "/MenuBar";
    DBusConnection _bus;
    /// <summary>
    /// Sent with every GetLayout reply and LayoutUpdated signal; it is incremented after each
    /// handled item click.
    /// </summary>
    uint _revision = 1;
    /// <summary>
    /// Flattened menu entries: the entry with id N sits at index N-1, and id 0 is the root, which
    /// has no Item of its own.
    /// </summary>
    List<Item> _items = [];
    // Entry N's direct children: GetLayout walks it instead of scanning.
    Dictionary<int, List<int>> _children = new() { [0] = [] };

    public TrayIcon() { }
    /// <summary>
    /// Invoked on the main loop for Activate and SecondaryActivate, unless Ctrl is held and
    /// CtrlClicked is set.
    /// </summary>
    public Action? Clicked { get; set; }
    public Action? CtrlClicked { get; set; }   // ctrl+click
    /// <summary>
    /// Called on every Load; a null callback or null result gives an empty menu.
    /// </summary>
    public Func<List<Item>>? Menu { get; set; }
    /// <summary>
    /// Served as the Title property and as the tooltip's title text.
    /// </summary>
    string Title { get; set; } = "TELRONEX";

    /// <summary>
    /// GetAll writes these names in this order and Get accepts only them; each needs a case in
    /// WriteItemProp, or no value follows its key in the reply.
    /// </summary>
    static readonly string[] ItemProps = ["Category", "Id", "Title", "Status", "IconName", "IconThemePath", "IconPixmap", "ItemIsMenu", "Menu", "ToolTip"];
    static readonly string[] MenuProps = ["Version", "TextDirection", "Status", "IconThemePath"];

    /// <summary>
    /// Returned for introspection; the property types declared here are the signatures
    /// WriteItemProp writes.
    /// </summary>
    static readonly ReadOnlyMemory<byte> ItemXml = Encoding.UTF8.GetBytes("""
        <interface name="org.kde.StatusNotifierItem">
          <property name="Category" type="s" access="read"/><property name="Id" type="s" access="read"/>
          <property name="Title" type="s" access="read"/><property name="Status" type="s" access="read"/>
          <property name="IconName" type="s" access="read"/><property name="IconThemePath" type="s" access="read"/>
          <property name="IconPixmap" type="a(iiay)" access="read"/><property name="ItemIsMenu" type="b" access="read"/>
          <property name="Menu" type="o" access="read"/><property name="ToolTip" type="(sa(iiay)ss)" access="read"/>
          <method name="Activate"><arg name="x" type="i" direction="in"/><arg name="y" type="i" direction="in"/></method>
          <method name="SecondaryActivate"><arg name="x" type="i" direction="in"/><arg name="y" type="i" direction="in"/></method>
          <method name="ContextMenu"><arg name="x" type="i" direction="in"/><arg name="y" type="i" direction="in"/></method>
          <method name="Scroll"><arg name="delta" type="i" direction="in"/><arg name="orientation" type="s" direction="in"/></method>
          <signal name="NewTitle"/><signal name="NewToolTip"/>
        </interface>
        """);

    /// <summary>
    /// Returned for introspection of the menu path; the LayoutUpdated signal is sent as "ui" to
    /// match the declaration here.
    /// </summary>
    static readonly ReadOnlyMemory<byte> MenuXml = Encoding.UTF8.GetBytes("""
        <interface name="com.canonical.dbusmenu">
          <property name="Version" type="u" access="read"/><property name="TextDirection" type="s" access="read"/>
          <property name="Status" type="s" access="read"/><property name="IconThemePath" type="as" access="read"/>
          <method name="GetLayout"><arg type="i" direction="in"/><arg type="i" direction="in"/><arg type="as" direction="in"/><arg type="u" direction="out"/><arg type="(ia{sv}av)" direction="out"/></method>
          <method name="GetGroupProperties"><arg type="ai" direction="in"/><arg type="as" direction="in"/><arg type="a(ia{sv})" direction="out"/></method>
          <method name="GetProperty"><arg type="i" direction="in"/><arg type="s" direction="in"/><arg type="v" direction="out"/></method>
          <method name="Event"><arg type="i" direction="in"/><arg type="s" direction="in"/><arg type="v" direction="in"/><arg type="u" direction="in"/></method>
          <method name="EventGroup"><arg type="a(isvu)" direction="in"/><arg type="ai" direction="out"/></method>
          <method name="AboutToShow"><arg type="i" direction="in"/><arg type="b" direction="out"/></method>
          <method name="AboutToShowGroup"><arg type="ai" direction="in"/><arg type="ai" direction="out"/><arg type="ai" direction="out"/></method>
          <signal name="LayoutUpdated"><arg type="u"/><arg type="i"/></signal>
        </interface>
        """);

    /// <summary>Flattens a subtree into layout entries and its child map.</summary>
    static void Flat(int parent, IReadOnlyList<Item> list, ref List<Item> items, ref Dictionary<int, List<int>> children)
    {
        // Ids are 1-based and assigned in depth-first order. For [A, B{C, D}, E], the ids are A=1,
        // B=2, C=3, D=4, E=5, with children[0]=[1,2,5] and children[2]=[3,4]. Leaves get no map
        // entry.
        children[parent] = [];
        foreach (var it in list)
        {
            items.Add(it);
            int id = items.Count;
            children[parent].Add(id);
            if (it.Sub != null) Flat(id, it.Sub, ref items, ref children);
        }
    }

    /// <summary>
    /// Id 0 is the root and ids 1 through Count are items, so Count itself is still valid.
    /// </summary>
    bool ValidId(int i) => i >= 0 && i <= _items.Count;

    /// <summary>Rebuilds the flattened menu from Menu.</summary>
    void Load()
    {
        // The new list and map are built in locals and assigned only after the whole tree has been
        // flattened.
        var items = new List<Item>();
        var children = new Dictionary<int, List<int>>();
        Flat(0, Menu?.Invoke() ?? [], ref items, ref children);
        _items = items;
        _children = children;
    }

    public void SetTip(string tip)
    {
        // The comparison comes before the bus check, so the title is stored even before StartAsync
        // has succeeded.
        if (tip == Title) return;                  // only emit on change
        Title = tip;
        if (_bus == null) return;
        // Both signals carry no body; they only prompt the host to read Title and ToolTip again.
        foreach (var sig in new[] { "NewTitle", "NewToolTip" })
        {
            var m = _bus.GetMessageWriter();
            try
            {
                m.WriteSignalHeader(null, ItemPath, "org.kde.StatusNotifierItem", sig, null);
                _bus.TrySendMessage(m.CreateMessage());
            }
            finally { m.Dispose(); }
        }
    }

    public async Task<bool> StartAsync()
    {
        var bus = new DBusConnection(DBusAddress.Session!);
        await bus.ConnectAsync();
        // The name is built from the process id. For process 4242 it is
        // "org.kde.StatusNotifierItem-4242-1".
        var name = "org.kde.StatusNotifierItem-" + Environment.ProcessId + "-1";
        await bus.RequestNameAsync(name, RequestNameOptions.AllowReplacement);
        // Handlers are added before registration, so the watcher can query both paths as soon as
        // it learns the name.
        bus.AddMethodHandler(new Handler(ItemPath, HandleItem));
        bus.AddMethodHandler(new Handler(MenuPath, HandleMenu));
        // No watcher: bail before taking the tray.
        try { await bus.CallMethodAsync(Register(bus, name)); }
        catch (Exception)
        {
            // On failure the connection is disposed and _bus stays null.
            bus.Dispose();
            return false;
        }
        // _bus is assigned only after registration, so SetTip and LayoutUpdatedAsync do nothing
        // until then.
        _bus = bus;
        return true;
    }

    /// <summary>
    /// Builds the RegisterStatusNotifierItem call carrying the claimed bus name. The writer is
    /// disposed after the message is created.
    /// </summary>
    static MessageBuffer Register(DBusConnection bus, string name)
    {
        var writer = bus.GetMessageWriter();
        try
        {
            writer.WriteMethodCallHeader("org.kde.StatusNotifierWatcher", "/StatusNotifierWatcher",
                "org.kde.StatusNotifierWatcher", "RegisterStatusNotifierItem", "s");
            writer.WriteString(name);
            return writer.CreateMessage();
        }
        finally { writer.Dispose(); }
    }

    ValueTask HandleItem(MethodContext c)
    {
        var req = c.Request;
        // Introspection is answered before any interface or member check.
        if (c.IsDBusIntrospectRequest) { c.ReplyIntrospectXml([ItemXml]); return ValueTask.CompletedTask; }
        // Get and GetAll for the item are delegated, with the item's property list and writer.
        if (req.InterfaceAsString == "org.freedesktop.DBus.Properties")
            return Properties(c, ItemProps, WriteItemProp);
        switch (req.MemberAsString)
        {
            case "Activate" or "SecondaryActivate":
                // With Ctrl held the click goes to CtrlClicked instead.
                GLib.Functions.IdleAdd(0, () => { if (CtrlClicked is { } duel && X11.CtrlDown()) duel(); else Clicked?.Invoke(); return false; });
                Empty(c);
                break;
            // These calls are acknowledged with an empty reply and otherwise ignored.
            case "ContextMenu" or "Scroll": Empty(c); break;
            default: c.ReplyUnknownMethodError(); break;
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Sends a reply with no body, or nothing at all when the caller set the no-reply flag.
    /// </summary>
    static void Empty(MethodContext c)
    {
        if (c.NoReplyExpected) return;
        var w = c.CreateReplyWriter(null);
        try { c.Reply(w.CreateMessage()); }
        finally { w.Dispose(); }
    }

    static ValueTask Properties(MethodContext c, string[] names, PropWriter write)
    {
        var r = c.Request.GetBodyReader();
        switch (c.Request.MemberAsString)
        {
            case "Get":
                // The interface argument is read only to skip it, so a Get is answered the same
                // way for any interface name.
                r.ReadString();   // interface
                var name = r.ReadString();
                if (!names.Contains(name)) { c.ReplyError("org.freedesktop.DBus.Error.UnknownProperty", name); break; }
                var w = c.CreateReplyWriter("v");
                try { write(ref w, name); c.Reply(w.CreateMessage()); }
                finally { w.Dispose(); }
                break;
            // Writes every listed property in order as name/variant pairs. The interface argument
            // is not read.
            case "GetAll":
                var all = c.CreateReplyWriter("a{sv}");
                try
                {
                    var arr = all.WriteDictionaryStart();
                    foreach (var name2 in names) { all.WriteDictionaryEntryStart(); all.WriteString(name2); write(ref all, name2); }
                    all.WriteDictionaryEnd(arr);
                    c.Reply(all.CreateMessage());
                }
                finally { all.Dispose(); }
                break;
            // Set and any other Properties member get a PropertyReadOnly error.
            default: c.ReplyError("org.freedesktop.DBus.Error.PropertyReadOnly", "read only"); break;
        }
        return ValueTask.CompletedTask;
    }

    static string? IconDir()
    {
        var appdir = Environment.GetEnvironmentVariable("APPDIR");
        // With APPDIR=/opt/app this returns /opt/app/usr/share/icons. Without the variable,
        // IconThemePath is sent as an empty string.
        return appdir == null ? null : Path.Combine(appdir, "usr", "share", "icons");
    }

    /// <summary>
    /// Holds the converted icon. A failed load stores null, so the next call tries the file again.
    /// </summary>
    static (int, int, byte[])? _pixmap;

    static (int W, int H, byte[] Argb)? Pixmap()
    {
        if (_pixmap != null) return _pixmap;
        var file = Path.Combine(AppContext.BaseDirectory, "Assets", "avatar.png");
        if (!File.Exists(file)) return _pixmap = null;

        // IconPixmap is ARGB32, network byte order — pixbuf rows are RGB(A), so reorder.
        var pb = Pixbuf.NewFromFileAtScale(file, 32, 32, true);
        if (pb == null) return _pixmap = null;
        // The rowstride can be larger than w * n, so source rows are indexed by row and not by
        // width.
        int w = pb.GetWidth(), h = pb.GetHeight(), row = pb.GetRowstride(), n = pb.GetNChannels();
        var src = new byte[row * h];
        Marshal.Copy(pb.ReadPixels(), src, 0, src.Length);

        var argb = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // With n=3, row=96 and w=32, the pixel at x=2, y=1 reads from s=96+6=102 and
                // writes to d=(32+2)*4=136.
                int s = y * row + x * n, d = (y * w + x) * 4;
                argb[d] = n == 4 ? src[s + 3] : (byte)255;   // no alpha channel — opaque, not 0
                // The R, G and B bytes follow alpha in the destination.
                argb[d + 1] = src[s];
                argb[d + 2] = src[s + 1];
                argb[d + 3] = src[s + 2];
            }
        return _pixmap = (w, h, argb);
    }

    void WriteItemProp(ref MessageWriter w, string name)
    {
        switch (name)
        {
            case "Category": w.WriteVariantString("ApplicationStatus"); break;
            case "Id": w.WriteVariantString("telronex"); break;
            case "Title": w.WriteVariantString(Title); break;
            case "Status": w.WriteVariantString("Active"); break;
            case "IconName": w.WriteVariantString("com.telronex.desktop"); break;
            case "IconThemePath": w.WriteVariantString(IconDir() ?? ""); break;
            case "IconPixmap":
                w.WriteSignature("a(iiay)");
                var arr = w.WriteArrayStart(DBusType.Struct);
                // Without an icon file the pixmap array is sent empty, leaving IconName as the
                // only icon reference.
                if (Pixmap() is (var pw, var ph, var argb)) { w.WriteStructureStart(); w.WriteInt32(pw); w.WriteInt32(ph); w.WriteArray(argb); }
                w.WriteArrayEnd(arr);
                break;
            case "ItemIsMenu": w.WriteVariantBool(false); break;
            case "Menu": w.WriteVariantObjectPath(MenuPath); break;
            // The struct holds an empty icon name, an empty pixmap array, the title and an empty
            // description.
            case "ToolTip":
                w.WriteSignature("(sa(iiay)ss)");
                w.WriteStructureStart();
                w.WriteString("");
                var empty = w.WriteArrayStart(DBusType.Struct);
                w.WriteArrayEnd(empty);
                w.WriteString(Title);
                w.WriteString("");
                break;
        }
    }

    void WriteMenuProp(ref MessageWriter w, string name)
    {
        switch (name)
        {
            // These values are constants; only the two GetAll/Get paths read them.
            case "Version": w.WriteVariantUInt32(3); break;
            case "TextDirection": w.WriteVariantString("ltr"); break;
            case "Status": w.WriteVariantString("normal"); break;
            case "IconThemePath": w.WriteVariant(VariantValue.Array(Array.Empty<string>())); break;
        }
    }

    Dictionary<string, VariantValue> Props(int id)
    {
        // The root carries only children-display; it has no label.
        if (id == 0) return new() { ["children-display"] = "submenu" };
        var it = _items[id - 1];
        if (it.Separator) return new() { ["type"] = "separator" };
        // Underscores are doubled so a label such as "Save_As" is sent as "Save__As" and is not
        // read as an access-key marker.
        var p = new Dictionary<string, VariantValue> { ["label"] = it.Label.Replace("_", "__"), ["enabled"] = true, ["visible"] = true };
        if (it.Sub != null) p["children-display"] = "submenu";
        // Items with Checked null get no toggle properties; true and false map to toggle-state 1
        // and 0.
        if (it.Checked is { } c) { p["toggle-type"] = "checkmark"; p["toggle-state"] = c ? 1 : 0; }
        return p;
    }

    /// <summary>Direct children of an entry.</summary>
    IEnumerable<int> Children(int id) => _children.TryGetValue(id, out var l) ? l : [];

    /// <summary>
    /// Each level passes depth - 1 and depth 0 gives an empty child array. For example, depth 1
    /// returns the children without their own children. A negative depth never reaches 0 by
    /// decrementing, so the whole subtree is returned.
    /// </summary>
    VariantValue Node(int id, int depth) => VariantValue.Struct(
        VariantValue.Int32(id),
        new Dict<string, VariantValue>(Props(id)),
        VariantValue.ArrayOfVariant(depth == 0 ? [] : Children(id).Select(c => Node(c, depth - 1)).ToArray()));

    ValueTask HandleMenu(MethodContext c)
    {
        var req = c.Request;
        if (c.IsDBusIntrospectRequest) { c.ReplyIntrospectXml([MenuXml]); return ValueTask.CompletedTask; }
        if (req.InterfaceAsString == "org.freedesktop.DBus.Properties")
            return Properties(c, MenuProps, WriteMenuProp);
        var r = req.GetBodyReader();
        switch (req.MemberAsString)
        {
            case "GetLayout":
                int parent = r.ReadInt32(), depth = r.ReadInt32();
                // A bridge may never call AboutToShow — without a rebuild here the menu would stay empty.
                if (parent == 0 || _items.Count == 0) Load();
                // An unknown parent id is answered as the root.
                if (!ValidId(parent)) parent = 0;
                var w = c.CreateReplyWriter("u(ia{sv}av)");
                try
                {
                    w.WriteUInt32(_revision);
                    w.WriteStructureStart();
                    w.WriteInt32(parent);
                    w.WriteDictionary(Props(parent));
                    // The children are built the same way as in Node, but written directly into
                    // this reply's structure.
                    w.WriteArray(depth == 0 ? [] : Children(parent).Select(c => Node(c, depth - 1)).ToArray());
                    c.Reply(w.CreateMessage());
                }
                finally { w.Dispose(); }
                break;
            case "GetGroupProperties":
                var ids = r.ReadArrayOfInt32();
                var gw = c.CreateReplyWriter("a(ia{sv})");
                try
                {
                    var arr = gw.WriteArrayStart(DBusType.Struct);
                    // Ids outside the loaded range are left out of the reply without an error.
                    foreach (var i in ids.Where(ValidId))
                    {
                        gw.WriteStructureStart();
                        gw.WriteInt32(i);
                        gw.WriteDictionary(Props(i));
                    }
                    gw.WriteArrayEnd(arr);
                    c.Reply(gw.CreateMessage());
                }
                finally { gw.Dispose(); }
                break;
            case "GetProperty":
                int pid = r.ReadInt32();
                var pname = r.ReadString();
                var pw = c.CreateReplyWriter("v");
                // An unknown id or property name is answered with an empty string variant.
                try { pw.WriteVariant(ValidId(pid) && Props(pid).TryGetValue(pname, out var pv) ? pv : VariantValue.String("")); c.Reply(pw.CreateMessage()); }
                finally { pw.Dispose(); }
                break;
            case "Event":
                int eid = r.ReadInt32();
                var type = r.ReadString();
                // Event ids refer to the most recently loaded tree, so one is loaded if none
                // exists yet.
                if (_items.Count == 0) Load();
                // Only "clicked" on an in-range, non-separator leaf runs anything; other event
                // types and ids still get an empty reply.
                if (type == "clicked" && eid >= 1 && eid <= _items.Count && _items[eid - 1] is { Separator: false, Sub: null } it)
                {
                    var run = it.Run;   // run on the GTK thread; item clicks can come in off-thread
                    GLib.Functions.IdleAdd(0, () => { run(); return false; });
                    _revision++;        // shell re-reads the layout
                    _ = LayoutUpdatedAsync();
                }
                Empty(c);
                break;
            // No events in a group are dispatched; the reply is an empty list of failed ids.
            case "EventGroup": { var gw2 = c.CreateReplyWriter("ai"); try { gw2.WriteArray(Array.Empty<int>()); c.Reply(gw2.CreateMessage()); } finally { gw2.Dispose(); } break; }
            // The menu is rebuilt from Menu and the reply is always true.
            case "AboutToShow": Load(); var w3 = c.CreateReplyWriter("b"); try { w3.WriteBool(true); c.Reply(w3.CreateMessage()); } finally { w3.Dispose(); } break;
            case "AboutToShowGroup": Load(); var w4 = c.CreateReplyWriter("aiai"); try { w4.WriteArray(Array.Empty<int>()); w4.WriteArray(Array.Empty<int>()); c.Reply(w4.CreateMessage()); } finally { w4.Dispose(); } break;
            default: c.ReplyUnknownMethodError(); break;
        }
        return ValueTask.CompletedTask;
    }

    async Task LayoutUpdatedAsync()
    {
        // _bus is checked after the delay because Dispose may run in the meantime.
        await Task.Delay(150);
        if (_bus == null) return;
        var w = _bus.GetMessageWriter();
        try
        {
            // Parent 0 in the signal marks the whole tree as changed from the root.
            w.WriteSignalHeader(null, MenuPath, "com.canonical.dbusmenu", "LayoutUpdated", "ui");
            w.WriteUInt32(_revision);
            w.WriteInt32(0);
            _bus.TrySendMessage(w.CreateMessage());
        }
        finally { w.Dispose(); }
    }

    public void Dispose()
    {
        // _bus is cleared so that later SetTip and LayoutUpdatedAsync calls return early.
        _bus?.Dispose();
        _bus = null;
    }

    /// <summary>
    /// Run is invoked only for clicks on entries with no Sub and Separator false. A non-null Sub,
    /// even an empty one, makes the entry a submenu.
    /// </summary>
    public sealed record Item(string Label, Action Run, bool Separator = false, bool? Checked = null, IReadOnlyList<Item>? Sub = null);

    /// <summary>Routes a D-Bus object path to its handler.</summary>
    sealed class Handler(string path, Func<MethodContext, ValueTask> handle) : IPathMethodHandler
    {
        public string Path { get; } = path;
        public bool HandlesChildPaths => false;
        public ValueTask HandleMethodAsync(MethodContext context)
        {
            // A handler that throws gets a Failed error reply, unless a reply was already sent or
            // none is expected.
            try { return handle(context); }
            catch (Exception e)
            {
                // An uncaught handler exception is swallowed on the connection's task — the caller hangs until timeout.
                Console.Error.WriteLine($"tray {context.Request.MemberAsString}: {e}");
                if (!context.ReplySent && !context.NoReplyExpected)
                    context.ReplyError("org.freedesktop.DBus.Error.Failed", e.Message);
                return ValueTask.CompletedTask;
            }
        }
    }

    /// <summary>
    /// The writer is passed by ref so the property values are appended to the caller's writer and
    /// not to a copy.
    /// </summary>
    delegate void PropWriter(ref MessageWriter w, string name);
}
