/*
 * Builds the offline transcription section of the settings and the notice and live-notes widgets
 * used with transcribed text. AddTo lays out fixed widgets and fills them from the manager's state
 * in Repaint. Manager change events go through Paint, which folds bursts into one idle repaint.
 * The subscription exists only while the section is realized, and the gone flag stops late
 * callbacks from painting hidden widgets.
 */
using Telronex.Core.Api;
using Telronex.Core.I18n;
using Telronex.Core.Nano;

namespace Telronex.Desk.Views;

/// <summary>Offline transcription, as the settings show it.</summary>
static class NanoUi
{
    static Lang L => TelronexApp.Lang;
    static string T(string key) => Strings.Get(L, key);

    public static void AddTo(Gtk.Box box)
    {
        NanoManager nano = Services.Nano;

        Gtk.Box body = AccountGtk.VBox(10);
        body.Append(AccountGtk.Sub(T("nano.hint")));
        var model = AccountGtk.Text("", "ory-acct-sub", true);
        var status = AccountGtk.Text("", "ory-acct-strong", true);
        var bar = Gtk.ProgressBar.New();
        var error = AccountGtk.Text("", "ory-error", true);
        Gtk.Box row = AccountGtk.HBox(8);
        var main = AccountGtk.Ghost("", false, true);
        var remove = AccountGtk.Ghost(T("nano.remove"), true, false);
        row.Append(main);
        row.Append(remove);
        var pref = Gtk.CheckButton.NewWithLabel(T("nano.pref"));
        pref.SetActive(Services.Prefs.NanoOffline);
        var used = AccountGtk.Text("", "ory-acct-small", false);

        foreach (Gtk.Widget w in new Gtk.Widget[] { model, status, bar, error, row, pref, used })
            body.Append(w);
        box.Append(body);

        // pending allows only one queued idle repaint at a time; gone marks the section as
        // unrealized.
        bool pending = false, gone = false;
        void Repaint()
        {
            NanoStatus s = nano.Status;
            long size = nano.DownloadBytes;
            model.SetText(T("nano.model").Replace("{m}", nano.Label)
                .Replace("{s}", size > 0 ? NanoText.Size(size, L) : "…"));
            status.SetText(NanoText.Status(L, s));
            // The bar also stays visible for a partly downloaded model that is not running, so
            // earlier progress remains visible.
            bool shows = s.Kind == NanoStatusKind.Downloading
                || (s.Kind == NanoStatusKind.NotDownloaded && s.Done > 0);
            bar.SetVisible(shows);
            bar.SetFraction(s.Progress);
            string? err = s.Kind == NanoStatusKind.Downloading
                ? null
                : NanoText.Error(L, s.Error, Math.Max(0, size - s.Done));
            error.SetText(err ?? "");
            error.SetVisible(err != null);
            string? action = NanoText.Action(L, s);
            main.SetLabel(action ?? "");
            // The action button is hidden when the status offers no action.
            main.SetVisible(action != null);
            // Remove is offered for an error, a ready model, or leftover partial data.
            remove.SetVisible(s.Kind is NanoStatusKind.Error or NanoStatusKind.Ready
                || (s.Kind == NanoStatusKind.NotDownloaded && s.Done > 0));
            used.SetText(T("nano.used")
                .Replace("{s}", NanoText.Size(nano.DiskUsed(), L)));
        }

        void Paint()
        {
            if (pending || gone)
                return;
            pending = true;
            // The flag is cleared inside the callback, so changes arriving after it runs queue
            // another repaint.
            GLib.Functions.IdleAdd(0, () => { pending = false; if (!gone) Repaint(); return false; });
        }

        main.OnClicked += async (_, _) =>
        {
            // While a download runs, the same button cancels it.
            if (nano.IsDownloading)
            {
                nano.Cancel();
                return;
            }
            try
            {
                await nano.DownloadAsync();
            }
            catch (Exception e) when (e is NanoException or OperationCanceledException)
            {
                Console.Error.WriteLine("nano download: " + e.Message);
            }
            // Repaints after a finished, failed or cancelled download, unless the section has
            // gone.
            if (!gone) Repaint();
        };
        remove.OnClicked += (_, _) => { nano.Remove(); Repaint(); };
        pref.OnToggled += (_, _) =>
        {
            Services.Prefs.NanoOffline = pref.GetActive();
            Services.Prefs.Save();
        };

        var listening = false;
        // The listening flag prevents a second subscription if realize fires again. Repainting
        // here picks up changes missed while hidden.
        body.OnRealize += (_, _) => { gone = false; if (!listening) nano.Changed += Paint; listening = true; Repaint(); };
        body.OnUnrealize += (_, _) => { gone = true; if (listening) nano.Changed -= Paint; listening = false; };
        Repaint();

        // The refresh is not awaited; its result arrives through the manager's change events.
        _ = nano.RefreshInfoAsync();
    }

    /// <summary>The notice shown above transcribed notes.</summary>
    public static Gtk.Widget Notice(string? text)
    {
        Gtk.Box row = AccountGtk.HBox(6);
        var mark = Ui.Fa("\uf2db", 11, false);
        mark.AddCssClass("ory-nano-notice");
        row.Append(mark);
        // A null text falls back to the default notice string.
        Gtk.Label label = Ui.Label(text ?? T("nano.notice"), "ory-nano-notice", true);
        row.Append(label);
        return row;
    }

    /// <summary>A notes pane that fills as the text grows; the notice sits above it.</summary>
    public static Gtk.Box Live(out Gtk.Label text, bool notice = true)
    {
        Gtk.Box box = AccountGtk.VBox(4);
        box.SetHexpand(true);
        if (notice)
            box.Append(Notice(null));
        text = Ui.Label("", "ory-nano-live", true);
        // Text can be selected so users can copy the notes.
        text.SetSelectable(true);
        box.Append(text);
        return box;
    }
}
