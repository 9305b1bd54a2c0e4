/*
 * Shows a one-time welcome dialog built from a scrolling-free overlay: the text column is the base
 * child, and the gradient band and avatar are drawn on top of it. Strings come from the current
 * app language. However the dialog is closed, the OnClosed handler marks the welcome as seen and
 * saves preferences.
 */
using Gtk;

namespace Telronex.Desk.Views;

/// <summary>First-run welcome. A centred Adw.Dialog with a gradient band and
/// the avatar over it, above the wordmark, tagline and a button that closes
/// it.</summary>
internal static class Welcome
{
    public static void Show(Widget parent)
    {
        Telronex.Core.I18n.Lang lang = TelronexApp.Lang;
        Adw.Dialog dialog = Adw.Dialog.New();
        dialog.SetContentWidth(420);
        dialog.AddCssClass("ory-welcome");

        Box band = Box.New(Orientation.Vertical, 0);
        band.AddCssClass("ory-grad-band");
        band.SetSizeRequest(-1, 150);
        band.Valign = Align.Start;

        Image avatar = Ui.Avatar(124);
        avatar.AddCssClass("ory-welcome-avatar");
        avatar.Valign = Align.Start;
        avatar.MarginTop = 64;

        Box column = Box.New(Orientation.Vertical, 6);
        // The 210 px top margin keeps the text clear of the overlays: the band is 150 px tall and
        // the avatar ends at 64 + 124 = 188 px.
        Ui.Margins(column, 210, 28, 26, 28);

        Label mark = Ui.Label("TELRONEX", "ory-brand");
        mark.Halign = Align.Center;
        column.Append(mark);

        Label title = Ui.Label(Telronex.Core.I18n.Strings.Get(lang, "app.tagline"), "ory-welcome-title");
        title.Halign = Align.Center;
        column.Append(title);

        Label body = Ui.Label(Telronex.Core.I18n.Strings.Get(lang, "welcome.body"), "ory-welcome-text", true);
        body.SetJustify(Justification.Center);
        body.SetXalign(0.5f);
        body.MarginBottom = 16;
        column.Append(body);

        Button go = Button.NewWithLabel(Telronex.Core.I18n.Strings.Get(lang, "welcome.go"));
        go.AddCssClass("ory-grad-button");
        go.OnClicked += (_, _) => dialog.Close();
        column.Append(go);

        // Overlays draw above the child in the order added, so the avatar sits over the band and
        // both sit over the column.
        Overlay frame = Overlay.New();
        frame.SetChild(column);
        frame.AddOverlay(band);
        frame.AddOverlay(avatar);
        dialog.SetChild(frame);
        // The handler is on OnClosed rather than on the button, so dismissing the dialog any other
        // way also records it as seen.
        dialog.OnClosed += (_, _) =>
        {
            Services.Prefs.WelcomeSeen = true;
            Services.Prefs.Save();
        };
        dialog.Present(parent);
    }
}
