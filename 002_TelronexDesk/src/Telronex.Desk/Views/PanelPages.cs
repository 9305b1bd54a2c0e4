/*
 * Contract for a panel page that exposes its widget and opens a path.
 */
using Gtk;

namespace Telronex.Desk.Views;

internal interface IPanelPage
{
    Widget Widget { get; }
    void Open(string path);
}
