/*
 * Stores n8n alert settings, disconnects n8n after the user confirms, and builds two phone cards
 * whose edits are saved after a pause in typing. Save results reach the user as a toast or a
 * briefly flashed "Saved" label, and failed phone saves go only to standard error.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using GObject;
using Gtk;
using Telronex.Core;
using Telronex.Core.Api;
using Telronex.Core.Connectors;

namespace Telronex.Desk.Views;

/// <summary>The desktop Connectors page (front overview + one detail page per connector).</summary>
internal sealed partial class ConnectorsPage : IPanelPage
{
    private async Task PutAlertsAsync(string key, JsonNode value)
    {
        try
        {
            // The alerts returned by the server replace the ones held in _n8, so the repaint below
            // shows what was actually stored.
            _n8!.Al = await _svc.N8nSaveAlertsAsync(key, value);
            Toast(T("integ_settings_saved"));
        }
        catch (ApiException e)
        {
            Toast(ConnectorsService.N8nError(e, L));
        }

        // The repaint is queued on the GTK idle loop whether the save worked or failed; returning
        // false runs it once.
        GLib.Functions.IdleAdd(0, () =>
        {
            N8nPaint();
            return false;
        });
    }

    private async Task N8nDisconnectAsync()
    {
        // If the user declines the prompt, nothing is sent and the page is left as it is.
        if (!await AskAsync(T("n8n_disconnect_q"), T("n8n_disconnect")))
        {
            return;
        }

        try
        {
            await _svc.DisconnectAsync("n8n");
            Toast(T("n8n_disconnected"));
            // Clearing the cached catalog makes the detail page reload it. The 400 ms pause comes
            // before reopening the n8n page.
            _catalog = null;
            await Task.Delay(400);
            ShowDetailAsync("n8n");
        }
        catch (ApiException e)
        {
            Toast(ConnectorsService.N8nError(e, L));
        }
    }

    /// <summary>"What your callers hear" — the greeting in a card with the "Saved" mark, saved 0.9 s after the last change and cut to 400 characters.</summary>
    private Box GreetingBox(PhoneStatus s)
    {
        Label ok = Ui.Label("✓ " + T(""), "ory-cmb-saved", false);
        ok.SetVisible(false);
        Box side = PanelKit.VBox(8);
        side.Append(ok);
        side.Append(PanelKit.Muted(PhT("phg_d")));
        TextView view = TextView.New();
        view.SetWrapMode(WrapMode.WordChar);
        view.GetBuffer().SetText(s.Greeting ?? "", -1);
        view.SetSizeRequest(-1, 76);
        view.AddCssClass("ory-cmb-entry");
        view.SetTooltipText(PhT("phg_p"));
        uint timer = 0;
        view.GetBuffer().OnChanged += (_, _) =>
        {
            // Each change cancels any pending save and starts a new 900 ms timer, so only the last
            // edit in a burst is saved.
            if (timer != 0)
            {
                GLib.Functions.SourceRemove(timer);
            }
            timer = GLib.Functions.TimeoutAdd(0, 900, () =>
            {
                timer = 0;
                TextBuffer b = view.GetBuffer();
                b.GetBounds(out TextIter start, out TextIter end);
                string text = b.GetText(start, end, false);
                // A 450-character text is cut to its first 400 characters before saving.
                _ = SaveGreetingAsync(text.Length > 400 ? text[..400] : text, ok);
                return false;
            });
        };
        // The extra hint appears only when no greeting is stored yet.
        if (string.IsNullOrEmpty(s.Greeting))
        {
            side.Append(PanelKit.Muted(PhT("phg_p")));
        }
        side.Append(view);
        return PanelKit.Box("\uF4AD", PhT("phg_t"), side);
    }

    private async Task SaveGreetingAsync(string text, Widget ok)
    {
        try
        {
            await _svc.PhoneGreetingAsync(text);
            Flash(ok);
        }
        catch (ApiException e)
        {
            // On failure the "Saved" mark is not flashed, and the error is only written to
            // standard error.
            Console.Error.WriteLine("phone greeting: " + e.Message);
        }
    }

    /// <summary>"Human lines": numbers that get no AI, comma-separated; saved 1.1 s after the last change, with the same "Saved" mark.</summary>
    private Box OwnBox(PhoneStatus s)
    {
        Label ok = Ui.Label("✓ " + T("pho_s"), "ory-cmb-saved", false);
        ok.SetVisible(false);
        Box side = PanelKit.VBox(8);
        side.Append(ok);
        side.Append(PanelKit.Muted(PhT("pho_d")));
        // Stored numbers are shown joined by ", ", and a null list gives an empty field.
        Entry entry = PanelKit.Entry(PhT("pho_p"), string.Join(", ", s.OwnPhones ?? []));
        entry.SetTooltipText(PhT("pho_t"));
        SaveAfter(entry, entry.GetText, 1100, async t =>
        {
            try
            {
                await _svc.PhoneOwnAsync(t);
                Flash(ok);
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("phone own: " + e.Message);
            }
        });
        side.Append(entry);
        return PanelKit.Box("\uF3CF", PhT("pho_t"), side);
    }
}
