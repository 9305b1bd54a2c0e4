/*
 * Shows one notification in an Adwaita alert dialog: the body, or a no-content text, followed by
 * received-time and sender lines when present. A suggested web button that opens the URL is added
 * only for an absolute URL.
 */
using Adw;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.I18n;
using Telronex.Core.Panel;

namespace Telronex.Desk.Views;

// The notification, read in full: the dropdown and the notifications page
// both show only its title, and the date, sender and body live here.
internal static class NotificationDetail
{
    public static void Show(Widget parent, Lang lang, NotifItem n, string? url)
    {
        string T(string key) => Strings.Get(lang, key);

        var lines = new List<string>();
        // Ts is in Unix seconds, and zero or less skips the line. The time is shown in local time
        // as day/month/year.
        if (n.Ts > 0) lines.Add(T("notif.received") + ": " + DateTimeOffset.FromUnixTimeSeconds(n.Ts).ToLocalTime().ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        var kind = n.Kind;
        // Uses the translated label when a key exists for the kind, otherwise the raw kind text.
        if (!string.IsNullOrEmpty(kind)) lines.Add(T("notif.from") + ": " + (Strings.Has(lang, "notif.kind." + kind) ? T("notif.kind." + kind) : kind));
        var detail = (string.IsNullOrWhiteSpace(n.Body) ? T("notif.none") : n.Body)
            + (lines.Count > 0 ? "\n\n" + string.Join("\n", lines) : "");

        var dialog = Adw.AlertDialog.New(n.Title ?? "TELRONEX", detail);
        dialog.AddResponse("close", T("notif.close"));
        dialog.SetCloseResponse("close");
        // A relative or malformed URL gets no web button.
        if (url is not null && Uri.TryCreate(url, UriKind.Absolute, out _))
        {
            dialog.AddResponse("web", T("notif.web"));
            dialog.SetResponseAppearance("web", ResponseAppearance.Suggested);
            dialog.SetDefaultResponse("web");
            dialog.OnResponse += (_, e) => { if (e.Response == "web") Ui.OpenUri(url); };
        }
        dialog.Present(parent);
    }
}
