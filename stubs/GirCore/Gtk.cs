namespace Gtk { public class Widget { } }
