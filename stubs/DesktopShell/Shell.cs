// Stands in for a desktop shell's tray watcher and global-shortcuts portal (see Program.cs).
using Tmds.DBus.Protocol;

namespace StandIn.DesktopShell;

sealed class Shell(DBusConnection bus)
{
    public const string PortalPath = "/org/freedesktop/portal/desktop";
    const string Shortcuts = "org.freedesktop.portal.GlobalShortcuts";

    readonly object _lock = new();
    readonly List<string> _items = [];                                   // tray items, as "busname/path"
    readonly Dictionary<string, (string Owner, Dictionary<string, string> Bound)> _sessions = new(); // by session path
    readonly HashSet<string> _taken = new(StringComparer.OrdinalIgnoreCase); // keys other applications hold

    /// <summary>A line of stdin or a control call: what happened, as printed.</summary>
    public string Command(string line)
    {
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var arg = parts.Length > 1 ? parts[1].Trim() : "";
        lock (_lock)
            switch (parts.FirstOrDefault())
            {
                case "activate":
                    var hit = _sessions.Where(s => s.Value.Bound.ContainsKey(arg)).ToList();
                    foreach (var (path, s) in hit) Activated(s.Owner, path, arg);
                    return $"shortcuts: activated {arg} in {hit.Count} session(s)";
                case "take": _taken.Add(arg); return "shortcuts: taken " + arg;
                case "free": _taken.Remove(arg); return "shortcuts: free " + arg;
                case "items": return "tray: items " + string.Join(' ', _items);
                default: return "shell: unknown command: " + line;
            }
    }

    public void Watcher(MethodContext c)
    {
        var req = c.Request;
        if (req.InterfaceAsString == "org.freedesktop.DBus.Properties")
        {
            var r = req.GetBodyReader();
            r.ReadString();
            var name = req.MemberAsString == "Get" ? r.ReadString() : "";
            // IsStatusNotifierHostRegistered is always true in this stub, whereas a
            // StatusNotifierWatcher reports true only once some host has registered.
            var props = new Dictionary<string, VariantValue>
            {
                ["RegisteredStatusNotifierItems"] = VariantValue.Array(Items()),
                ["IsStatusNotifierHostRegistered"] = true,
                ["ProtocolVersion"] = 0,
            };
            if (req.MemberAsString == "GetAll") Reply(c, "a{sv}", (ref MessageWriter w) => w.WriteDictionary(props));
            else if (props.TryGetValue(name, out var v)) Reply(c, "v", (ref MessageWriter w) => w.WriteVariant(v));
            else c.ReplyError("org.freedesktop.DBus.Error.UnknownProperty", name);
            return;
        }
        switch (req.MemberAsString)
        {
            case "RegisterStatusNotifierItem":
                var service = req.GetBodyReader().ReadString();
                // a name (the item at /StatusNotifierItem) or a path on the caller's own connection
                var item = service.StartsWith('/') ? req.SenderAsString + service : service + "/StatusNotifierItem";
                // Items are only ever added here. A watcher drops an item when its connection
                // leaves the bus and emits StatusNotifierItemUnregistered, but this stub keeps it
                // listed.
                lock (_lock) if (!_items.Contains(item)) _items.Add(item);
                Console.WriteLine("tray: registered " + item);
                Reply(c, null, (ref MessageWriter _) => { });
                Signal(null, "/StatusNotifierWatcher", "org.kde.StatusNotifierWatcher", "StatusNotifierItemRegistered", "s", (ref MessageWriter w) => w.WriteString(item));
                break;
            // Here a host registration only gets an empty reply, while a watcher also emits
            // StatusNotifierHostRegistered.
            case "RegisterStatusNotifierHost": Reply(c, null, (ref MessageWriter _) => { }); break;
            default: c.ReplyUnknownMethodError(); break;
        }
    }

    string[] Items() { lock (_lock) return _items.ToArray(); }

    public void Portal(MethodContext c)
    {
        var req = c.Request;
        var sender = req.SenderAsString ?? "";
        var r = req.GetBodyReader();
        switch (req.InterfaceAsString + "." + req.MemberAsString)
        {
            case Shortcuts + ".CreateSession":
            {
                var options = r.ReadDictionaryOfStringToVariantValue();
                var session = Handle("session", sender, options, "session_handle_token");
                lock (_lock) _sessions[session] = (sender, new());
                Request(c, sender, options, 0, (ref MessageWriter w) => {
                    w.WriteDictionaryEntryStart(); w.WriteString("session_handle"); w.WriteVariantObjectPath(session);
                });
                Console.WriteLine("shortcuts: session " + session);
                break;
            }
            case Shortcuts + ".BindShortcuts":
            {
                var session = r.ReadObjectPathAsString();
                var wanted = new List<(string Id, string Description, string Trigger)>();
                var end = r.ReadArrayStart(DBusType.Struct);
                while (r.HasNext(end))
                {
                    r.AlignStruct();
                    var id = r.ReadString();
                    var props = r.ReadDictionaryOfStringToVariantValue();
                    wanted.Add((id, props.TryGetValue("description", out var d) ? d.GetString() : "",
                        props.TryGetValue("preferred_trigger", out var t) ? t.GetString() : ""));
                }
                r.ReadString(); // parent window
                var options = r.ReadDictionaryOfStringToVariantValue();
                uint code = 0;
                var bound = new List<(string Id, string Description, string Trigger)>();
                lock (_lock)
                {
                    // A free preferred_trigger is granted as it stands, with nobody asked. For the
                    // GlobalShortcuts portal, preferred_trigger is only a hint, and the binding
                    // itself is decided on the desktop side.
                    if (!_sessions.TryGetValue(session, out var s) || s.Owner != sender) code = 2;
                    else
                        foreach (var (id, description, trigger) in wanted)
                        {
                            // a key another application holds stays unassigned: listed with no trigger
                            var free = trigger.Length > 0 && !_taken.Contains(trigger)
                                && !_sessions.Any(o => o.Key != session && o.Value.Bound.ContainsValue(trigger));
                            if (free) s.Bound[id] = trigger; else s.Bound.Remove(id);
                            bound.Add((id, description, free ? trigger : ""));
                        }
                }
                Request(c, sender, options, code, (ref MessageWriter w) => {
                    w.WriteDictionaryEntryStart(); w.WriteString("shortcuts"); w.WriteSignature("a(sa{sv})");
                    var arr = w.WriteArrayStart(DBusType.Struct);
                    foreach (var (id, description, trigger) in bound)
                    {
                        w.WriteStructureStart();
                        w.WriteString(id);
                        w.WriteDictionary(new Dictionary<string, VariantValue> { ["description"] = description, ["trigger_description"] = trigger });
                    }
                    w.WriteArrayEnd(arr);
                });
                Console.WriteLine("shortcuts: bound " + string.Join(' ', bound.Select(b => b.Id + "=" + b.Trigger)));
                break;
            }
            case "org.freedesktop.portal.Session.Close":
                lock (_lock) if (_sessions.TryGetValue(req.PathAsString ?? "", out var s) && s.Owner == sender) _sessions.Remove(req.PathAsString!);
                Console.WriteLine("shortcuts: closed " + req.PathAsString);
                Reply(c, null, (ref MessageWriter _) => { });
                break;
            default: c.ReplyUnknownMethodError(); break;
        }
    }

    public void Control(MethodContext c)
    {
        var req = c.Request;
        var command = req.MemberAsString switch
        {
            "Activate" => "activate " + req.GetBodyReader().ReadString(),
            "Take" => "take " + req.GetBodyReader().ReadString(),
            "Free" => "free " + req.GetBodyReader().ReadString(),
            "Items" => "items",
            _ => null,
        };
        if (command == null) { c.ReplyUnknownMethodError(); return; }
        var said = Command(command);
        Console.WriteLine(said);
        Reply(c, "s", (ref MessageWriter w) => w.WriteString(said));
    }

    /// <summary>A portal object path: kind/sender/token, the sender's unique name without ':' and with '_' for '.'.</summary>
    static string Handle(string kind, string sender, Dictionary<string, VariantValue> options, string key)
        => $"{PortalPath}/{kind}/{sender.TrimStart(':').Replace('.', '_')}/"
           + (options.TryGetValue(key, out var t) ? t.GetString() : "t" + Guid.NewGuid().ToString("N"));

    /// <summary>Answers a portal request: its handle now, then Response(code, results) on that handle.</summary>
    void Request(MethodContext c, string sender, Dictionary<string, VariantValue> options, uint code, Body results)
    {
        var handle = Handle("request", sender, options, "handle_token");
        Reply(c, "o", (ref MessageWriter w) => w.WriteObjectPath(handle));
        Signal(sender, handle, "org.freedesktop.portal.Request", "Response", "ua{sv}", (ref MessageWriter w) => {
            w.WriteUInt32(code);
            var d = w.WriteDictionaryStart();
            if (code == 0) results(ref w);
            w.WriteDictionaryEnd(d);
        });
    }

    /// <summary>
    /// This stub sends only Activated. The portal also emits Deactivated when the shortcut is
    /// released.
    /// </summary>
    void Activated(string owner, string session, string id)
    {
        var ts = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Signal(owner, PortalPath, Shortcuts, "Activated", "osta{sv}", (ref MessageWriter w) => {
            w.WriteObjectPath(session); w.WriteString(id); w.WriteUInt64(ts);
            w.WriteDictionary(new Dictionary<string, VariantValue>());
        });
    }

    delegate void Body(ref MessageWriter w);

    static void Reply(MethodContext c, string? signature, Body body)
    {
        if (c.NoReplyExpected) return;
        var w = c.CreateReplyWriter(signature);
        try { body(ref w); c.Reply(w.CreateMessage()); }
        finally { w.Dispose(); }
    }

    void Signal(string? destination, string path, string iface, string member, string? signature, Body body)
    {
        var w = bus.GetMessageWriter();
        try
        {
            w.WriteSignalHeader(destination, path, iface, member, signature);
            body(ref w);
            bus.TrySendMessage(w.CreateMessage());
        }
        finally { w.Dispose(); }
    }
}

/// <summary>Routes an object path (and, for the portal, the request and session paths under it) to its handler.</summary>
sealed class Handler(string path, bool children, Action<MethodContext> handle) : IPathMethodHandler
{
    public string Path { get; } = path;
    public bool HandlesChildPaths => children;
    public ValueTask HandleMethodAsync(MethodContext context)
    {
        try { handle(context); }
        catch (Exception e)
        {
            Console.Error.WriteLine($"shell {context.Request.MemberAsString}: {e.Message}");
            if (!context.ReplySent && !context.NoReplyExpected) context.ReplyError("org.freedesktop.DBus.Error.Failed", e.Message);
        }
        return ValueTask.CompletedTask;
    }
}
