using Gtk;

namespace Telronex.Linux.Views;

/// <summary>
/// A dashboard section that opens inline inside the activity panel rather
/// than as its own page.
/// </summary>
internal interface IActivitySection
{
    Widget Widget { get; }

    /// <summary>Open with an optional focus sub-view ("new", ...).</summary>
    void Open(string rest);
}

internal interface IPanelPage
{
    Widget Widget { get; }
    void Open(string path);
}
