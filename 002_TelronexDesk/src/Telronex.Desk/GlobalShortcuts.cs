using Tmds.DBus.Protocol;
using Telronex.Core.Session;

namespace Telronex.Desk;

/// <summary>
/// The desktop-wide keys, bound through the desktop's global-shortcuts portal
/// (org.freedesktop.portal.GlobalShortcuts over the session bus): 1 is the quick bar's key, 2 its fallback, 3 the
/// voice key. Each <see cref="ApplyAsync"/> opens a fresh portal session with the wanted set, since a session binds
/// once. Where no portal answers, nothing is bound and the results say so.
/// </summary>
internal static class GlobalShortcuts
{
    const string Portal = "org.freedesktop.portal.Desktop", PortalPath = "/org/freedesktop/portal/desktop";
    const string Iface = "org.freedesktop.portal.GlobalShortcuts";
    static readonly TimeSpan Answer = TimeSpan.FromSeconds(60); // binding may put a dialog before the user

    static DBusConnection? _bus;
    static IDisposable? _activated;
    static string? _session;
    static int _seq;
    static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>A bound key was pressed: its id, the activation's timestamp, and the token to raise a window with.</summary>
    public static event Action<int, uint, string?>? Pressed;

    static string T(string key) => Telronex.Core.I18n.Strings.Get(TelronexApp.Lang, key);

    /// <summary>
    /// Binds the quick bar's key (with a fallback) and the voice key together, in place of what was bound. A key
    /// that is null is not wanted and counts as applied; a wanted key counts only when the desktop bound it.
    /// </summary>
    public static async Task<(bool Bar, bool Voice)> ApplyAsync(Shortcut? bar, Shortcut? barFallback, Shortcut? voice)
    {
        var wanted = new List<(string Id, string Description, Shortcut Key)>();
        if (bar is { } b) wanted.Add(("1", T("qb.k_bar"), b));
        if (barFallback is { } f) wanted.Add(("2", T("qb.k_bar"), f));
        if (voice is { } v) wanted.Add(("3", T("qb.k_window"), v));
        await Gate.WaitAsync();
        try {
            var bound = await BindAsync(wanted);
            return (bar == null || bound.Contains("1"), voice == null || bound.Contains("3"));
        } catch (Exception e) when (e is DBusErrorReplyException or DBusConnectionException or DBusMessageException or InvalidOperationException or IOException or ArgumentException) {
            Console.Error.WriteLine("global shortcuts: " + e.Message);
            return (bar == null, voice == null);
        } finally {
            Gate.Release();
        }
    }

    /// <summary>The portal's trigger text: CTRL, ALT, SHIFT and LOGO, then the key's keysym name.</summary>
    static string Trigger(Shortcut k)
    {
        var parts = new List<string>();
        if (k.Ctrl) parts.Add("CTRL");
        if (k.Alt) parts.Add("ALT");
        if (k.Shift) parts.Add("SHIFT");
        if (k.Win) parts.Add("LOGO");
        parts.Add(k.Key.Length == 1 ? k.Key.ToLowerInvariant() : k.Key == "Space" ? "space" : k.Key);
        return string.Join("+", parts);
    }

    static async Task<DBusConnection> BusAsync()
    {
        if (_bus != null) return _bus;
        var address = DBusAddress.Session ?? throw new InvalidOperationException("no session bus");
        var bus = new DBusConnection(address);
        await bus.ConnectAsync();
        _activated = await bus.WatchSignalAsync(null, PortalPath, Iface, "Activated",
            (m, _) => {
                var r = m.GetBodyReader();
                var session = r.ReadObjectPathAsString();
                var id = r.ReadString();
                var ts = r.ReadUInt64();
                var options = r.ReadDictionaryOfStringToVariantValue();
                var token = options.TryGetValue("activation_token", out var t) ? t.GetString() : null;
                return (session, id, ts, token);
            },
            (e, a) => {
                if (e != null || a.session != _session || !int.TryParse(a.id, out var id)) return;
                // the timestamp is in milliseconds, as an X server time wraps
                var time = (uint)(a.ts & 0xFFFFFFFF);
                GLib.Functions.IdleAdd(0, () => { Pressed?.Invoke(id, time, a.token); return false; });
            }, null, false, ObserverFlags.None);
        return _bus = bus;
    }

    /// <summary>Closes the old session, opens a new one and binds the keys; answers the ids the desktop bound.</summary>
    static async Task<HashSet<string>> BindAsync(List<(string Id, string Description, Shortcut Key)> wanted)
    {
        var bus = await BusAsync();
        if (_session is { } old) {
            _session = null;
            try { await bus.CallMethodAsync(Call(bus, old, "org.freedesktop.portal.Session", "Close", null, (ref MessageWriter _) => { })); }
            catch (DBusErrorReplyException e) { Console.Error.WriteLine("global shortcuts: close: " + e.Message); }
        }
        if (wanted.Count == 0) return [];

        var sessionToken = "telronex" + Environment.ProcessId + "_" + Interlocked.Increment(ref _seq);
        var token = "telronex" + Environment.ProcessId + "_" + Interlocked.Increment(ref _seq);
        var (code, results) = await RequestAsync(bus, token, Call(bus, PortalPath, Iface, "CreateSession", "a{sv}", (ref MessageWriter w) =>
            w.WriteDictionary(new Dictionary<string, VariantValue> { ["handle_token"] = token, ["session_handle_token"] = sessionToken })));
        if (code != 0 || !results.TryGetValue("session_handle", out var handle)) return [];
        var session = handle.Type == VariantValueType.ObjectPath ? handle.GetObjectPathAsString() : handle.GetString();
        _session = session;

        token = "telronex" + Environment.ProcessId + "_" + Interlocked.Increment(ref _seq);
        (code, results) = await RequestAsync(bus, token, Call(bus, PortalPath, Iface, "BindShortcuts", "oa(sa{sv})sa{sv}", (ref MessageWriter w) => {
            w.WriteObjectPath(session);
            var arr = w.WriteArrayStart(DBusType.Struct);
            foreach (var (id, description, key) in wanted) {
                w.WriteStructureStart();
                w.WriteString(id);
                w.WriteDictionary(new Dictionary<string, VariantValue> { ["description"] = description, ["preferred_trigger"] = Trigger(key) });
            }
            w.WriteArrayEnd(arr);
            w.WriteString("");
            w.WriteDictionary(new Dictionary<string, VariantValue> { ["handle_token"] = token });
        }));
        var bound = new HashSet<string>();
        if (code != 0 || !results.TryGetValue("shortcuts", out var list)) return bound;
        for (var i = 0; i < list.Count; i++) {
            var item = list.GetItem(i);
            var props = item.GetItem(1);
            // a key listed with no trigger is one the desktop left unassigned
            string? trigger = null;
            for (var j = 0; j < props.Count; j++)
                if (props.GetDictionaryEntry(j) is var (name, value) && name.GetString() == "trigger_description")
                    trigger = value.GetString();
            if (trigger is not "") bound.Add(item.GetItem(0).GetString());
        }
        return bound;
    }

    static MessageBuffer Call(DBusConnection bus, string path, string iface, string member, string? signature, Body body)
    {
        var w = bus.GetMessageWriter();
        try {
            w.WriteMethodCallHeader(Portal, path, iface, member, signature);
            body(ref w);
            return w.CreateMessage();
        } finally { w.Dispose(); }
    }

    /// <summary>Writes a call's arguments into the message being built (a writer is a struct: by reference).</summary>
    delegate void Body(ref MessageWriter w);

    /// <summary>A portal request: the answer comes as Response on the request's own path, watched before the call.</summary>
    static async Task<(uint Code, Dictionary<string, VariantValue> Results)> RequestAsync(DBusConnection bus, string token, MessageBuffer call)
    {
        var sender = (bus.UniqueName ?? "").TrimStart(':').Replace('.', '_');
        var path = PortalPath + "/request/" + sender + "/" + token;
        var done = new TaskCompletionSource<(uint, Dictionary<string, VariantValue>)>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var watch = await bus.WatchSignalAsync(null, path, "org.freedesktop.portal.Request", "Response",
            (m, _) => { var r = m.GetBodyReader(); return (r.ReadUInt32(), r.ReadDictionaryOfStringToVariantValue()); },
            (e, v) => { if (e != null) done.TrySetException(e); else done.TrySetResult(v); }, null, false, ObserverFlags.None);
        await bus.CallMethodAsync(call);
        if (await Task.WhenAny(done.Task, Task.Delay(Answer)) != done.Task)
            return (2, new());
        return await done.Task;
    }
}
