// Stands in for the parts of a desktop shell that TELRONEX talks to over the D-Bus session bus, which no desktop
// here provides: the tray's org.kde.StatusNotifierWatcher (items register, and are listed) and the
// org.freedesktop.portal.GlobalShortcuts portal (sessions, BindShortcuts, and the Activated signal of a key).
// A key counts as held by another application after `take TRIGGER`; that key is then left unbound.
// Driven by lines on stdin or by com.telronex.DesktopShell methods on /com/telronex/DesktopShell:
//   activate ID   emits Activated for the shortcut ID of every session that bound it (a key press)
//   take TRIGGER  another application holds TRIGGER (e.g. ALT+SHIFT+V);  free TRIGGER  it lets it go
//   items         prints the registered tray items
// It prints one line per event ("tray: registered NAME", "shortcuts: bound ID=TRIGGER ...", "shortcuts: activated ID").
using Tmds.DBus.Protocol;

var address = DBusAddress.Session ?? throw new InvalidOperationException("no session bus (DBUS_SESSION_BUS_ADDRESS)");
var bus = new DBusConnection(address);
await bus.ConnectAsync();
var shell = new StandIn.DesktopShell.Shell(bus);
bus.AddMethodHandler(new StandIn.DesktopShell.Handler("/StatusNotifierWatcher", false, shell.Watcher));
bus.AddMethodHandler(new StandIn.DesktopShell.Handler(StandIn.DesktopShell.Shell.PortalPath, true, shell.Portal));
bus.AddMethodHandler(new StandIn.DesktopShell.Handler("/com/telronex/DesktopShell", false, shell.Control));
foreach (var name in new[] { "org.kde.StatusNotifierWatcher", "org.freedesktop.portal.Desktop" })
    if (!await bus.TryRequestNameAsync(name))
        Console.WriteLine("shell: " + name + " is held by another program on this bus");
Console.WriteLine("shell: ready on " + bus.UniqueName);

_ = Task.Run(() => {
    while (Console.ReadLine() is { } line) Console.WriteLine(shell.Command(line));
});
await bus.DisconnectedAsync();
