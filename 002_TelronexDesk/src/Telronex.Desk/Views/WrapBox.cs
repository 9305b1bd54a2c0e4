/*
 * Wraps either an Adw.WrapBox or a FlowBox behind one API, chosen once per process by the static
 * HasWrapBox check. The constructor creates exactly one of the two, and every setter forwards to
 * whichever is non-null. Callers add the result to a parent through Widget or the implicit
 * conversion.
 */
using Gtk;

namespace Telronex.Desk.Views;

/// <summary>
/// A wrapping row of widgets: Adw.WrapBox where libadwaita has it (1.7+),
/// otherwise a FlowBox. The fallback is decided at runtime.
/// </summary>
internal sealed class Wrap
{
    /// <summary>libadwaita 1.7+, unless TELRONEX_NO_WRAPBOX is set to 1.</summary>
    static readonly bool HasWrapBox = (Adw.Functions.GetMajorVersion() > 1
                                       || Adw.Functions.GetMinorVersion() >= 7)
                                      && Environment.GetEnvironmentVariable("TELRONEX_NO_WRAPBOX") != "1";

    /// <summary>
    /// Exactly one of _wrap and _flow is set, fixed at construction.
    /// </summary>
    readonly Adw.WrapBox? _wrap;
    readonly FlowBox? _flow;

    /// <summary>The widget to hand to the parent.</summary>
    public Widget Widget { get; }

    public static Wrap New() => new();

    Wrap()
    {
        if (HasWrapBox)
        {
            _wrap = Adw.WrapBox.New();
            Widget = _wrap;
        }
        else
        {
            // FlowBox settings approximate a wrap box: no selection, children keep their own
            // widths, and up to 30 per line.
            _flow = FlowBox.New();
            _flow.SelectionMode = SelectionMode.None;
            _flow.Homogeneous = false;
            _flow.MaxChildrenPerLine = 30;
            _flow.Halign = Gtk.Align.Start;
            Widget = _flow;
        }
    }

    public static implicit operator Widget(Wrap w) => w.Widget;

    public void SetChildSpacing(int px)
    {
        _wrap?.SetChildSpacing(px);
        _flow?.SetColumnSpacing((uint)px);
    }

    public void SetLineSpacing(int px)
    {
        _wrap?.SetLineSpacing(px);
        _flow?.SetRowSpacing((uint)px);
    }

    /// <summary>
    /// The FlowBox fallback only has start or centre: any align of 0.5 or more centres, so 1.0
    /// gives Center, not End.
    /// </summary>
    public void SetAlign(float align)
    {
        _wrap?.SetAlign(align);
        ((Widget?)_flow)?.SetHalign(align >= 0.5f ? Gtk.Align.Center : Gtk.Align.Start);
    }

    public int ChildSpacing { set => SetChildSpacing(value); }

    public int LineSpacing { set => SetLineSpacing(value); }

    public float Align { set => SetAlign(value); }

    public void Append(Widget child)
    {
        if (_wrap is not null) { _wrap.Append(child); return; }
        // The constructor set _flow whenever _wrap is null, so the null-forgiving access holds.
        _flow!.Append(child);
    }
}
