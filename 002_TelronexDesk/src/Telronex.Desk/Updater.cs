/*
 * Checks an update feed for a newer build and, when one is offered, shows a dialog whose main
 * button opens the download link in the browser. RunAsync waits once, then calls CheckAsync in an
 * endless loop with a fixed pause between rounds. A direct call with interactive set also reports
 * a failed check or that the current version is the latest. The static _asking flag is set while
 * the dialog is open and cleared by its response, so a check started meanwhile returns at once.
 */
using System.Runtime.InteropServices;
using Adw;
using Gtk;
using Telronex.Core.I18n;
using Telronex.Core.Update;
using Telronex.Desk.Views;
using GObject;
using Window = Gtk.Window;

namespace Telronex.Desk;

/// <summary>
/// Proverava novu verziju i obaveštava korisnika.
/// Na Linuxu se nova verzija preuzima preko pregledača.
/// </summary>
internal static class Updater
{
    private static bool _asking;

    private static string T(string key) => Strings.Get(TelronexApp.Lang, key);

    private static string Platform =>
        UpdateFeed.Platform(false,
            RuntimeInformation.ProcessArchitecture == Architecture.Arm64);

    /// <summary>Prvo proverava posle kratkog čekanja, pa periodično.</summary>
    public static async Task RunAsync(Func<Window?> window, Func<bool> busy)
    {
        await Task.Delay(UpdateFeed.FirstCheck);
        while (true)
        {
            await CheckAsync(window, busy, false);
            await Task.Delay(UpdateFeed.Every);
        }
    }

    public static async Task CheckAsync(Func<Window?> window, Func<bool> busy, bool interactive)
    {
        if (_asking) return;
        var info = await UpdateFeed.CheckAsync(
            null, Platform, "1.2.99");
        if (!UpdateFeed.Offer(info))
        {
            // A null info means the feed could not be read. Any other refused offer is reported as
            // up to date with the current version string.
            if (interactive) Say(window(), info is null ? T("up.failed") : T("up.latest") + " (1.2.99).");
            return;
        }

        if (!interactive)
        {
            // Ne preklapa se sa aktivnim razgovorom; sačeka pa proverava ponovo.
            while (busy()) await Task.Delay(TimeSpan.FromSeconds(15));
        }

        var w = window();
        // With no window to anchor the dialog, the offer is dropped until the next round.
        if (w is null)
            return;
        _asking = true;
        var info2 = info!;
        var sure = AlertDialog.New(T("up.title"), T("up.from")
            .Replace("{c}", "1.2.99")
            .Replace("{l}", info2.LatestVersion ?? "") + (info2.Mandatory ? "\n\n" + T("up.must") : "")
                + "\n\n" + T("up.browserLinux"));
        // A mandatory update gets no Later button, and closing the dialog maps to go, so
        // dismissing it still opens the download link.
        if (!info2.Mandatory)
            sure.AddResponse("later", T("up.later"));
        sure.AddResponse("go", T("up.getLinux"));
        sure.SetResponseAppearance("go", ResponseAppearance.Suggested);
        sure.SetDefaultResponse("go");
        sure.SetCloseResponse(info2.Mandatory ? "go" : "later");
        sure.OnResponse += (_, e) =>
        {
            _asking = false;
            if (e.Response != "go")
                return;
            // Url takes priority, and StoreUrl is used only when Url is null or empty.
            var url = string.IsNullOrEmpty(info2.Url) ? info2.StoreUrl : info2.Url;
            if (!string.IsNullOrEmpty(url))
                Ui.OpenUri(url);
        };
        sure.Present(w);
    }

    private static void Say(Window? window, string text)
    {
        if (window is null)
            return;
        var d = AlertDialog.New("TELRONEX", text);
        d.AddResponse("ok", "OK");
        d.Present(window);
    }
}
