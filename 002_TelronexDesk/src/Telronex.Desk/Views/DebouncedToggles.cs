using Gtk;

namespace Telronex.Desk.Views;

/// <summary>Toggles that save after the user settles: each tag keeps one pending save, restarted
/// by every flip, and only the last state is sent.</summary>
internal static class DebouncedToggles
{
    /// <summary>
    /// A flip within 600 ms of the last one pushes the save back again.
    /// </summary>
    private const uint SettleMs = 600;
    private static readonly Dictionary<string, uint> Pending = new();

    /// <summary>Runs <paramref name="save"/> once no flip of <paramref name="tag"/> came for a
    /// moment. <paramref name="owner"/> is the widget that shows the state while it waits.</summary>
    public static void FireTagged(Widget owner, string tag, Func<Task> save)
    {
        // A new flip cancels this tag's earlier timer, so several quick flips end in one save of
        // the last state.
        if (Pending.Remove(tag, out var old)) GLib.Functions.SourceRemove(old);
        owner.AddCssClass("pending");
        Pending[tag] = GLib.Functions.TimeoutAdd(0, SettleMs, () =>
        {
            Pending.Remove(tag);
            owner.RemoveCssClass("pending");
            _ = save();
            // Returning false makes each timer fire only once.
            return false;
        });
    }
}
