namespace Telronex.Linux.Views {

using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Gtk;
using Telronex.Core;
using Telronex.Core.Api;
using Telronex.Core.Panel;
using Telronex.Core.Connectors;

/// <summary>
/// The "Connectors" view.
/// </summary>
internal sealed partial class ConnectorsPage : IPanelPage
{
    // ---- shared mutation + shared widget logic ----------------------------

    /// <summary>Turn smart silence on or off; turning it on asks for the
    /// silence confirmation first. False if refused or not saved.</summary>
    private async Task<bool> SetSmartAsync(bool v)
    {
        // Confirmation is asked only when turning silence on; turning it off saves directly.
        if (v && !await SilenceConfirmAsync()) return false;
        return await SetAsync("smart_silence", v);
    }

    /// <summary>Save the pace picked on the slider.</summary>
    private async Task SavePaceAsync(Scale scale)
    {
        try
        {
            // The rounded slider value is used as an index into Paces, so the slider's range must
            // stay within Paces' indices; an out-of-range index throws outside the ApiException
            // catch.
            await _panel.SetPaceAsync(Telronex.Core.Panel.PanelService.Paces[(int)Math.Round(scale.GetValue())]);
            Toast(T("wr_saved"));
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("pace: " + e.Message);
            Toast("!");
        }
    }

    private async Task<bool> SetAsync(string field, JsonNode? value)
    {
        try
        {
            await _panel.SetAsync(field, value);
            Toast(T("wr_saved"));
            return true;
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine($"rule {field}: {e.Message}");
            Toast("!");
            return false;
        }
    }

    /// <summary>A switch's save: the flag goes to its field.</summary>
    private Func<bool, Task<bool>> Setter(string field) => v => SetAsync(field, v);

    /// <summary>An auto-pause chip: save its minutes, then light the chip that holds.</summary>
    private async void PauseChipAsync(List<(Button Chip, int Minutes)> chips, int mm)
    {
        // Chips are repainted only when the save succeeded, so the lit chip always matches the
        // stored minutes.
        if (await SetAsync("auto_pause_minutes", mm))
            foreach ((Button cb, int cmm) in chips)
                PanelKit.Paint(cb, cmm == mm);
    }

    // ---- transcription -----------------------------------------------------

    /// <summary>Pick the transcription tier; picking one also switches
    /// transcription on.</summary>
    private async void TranscribeTierAsync(Gtk.Switch tr, List<(Button Chip, string Tier)> modeChips, string tier)
    {
        try
        {
            // The mode is saved before transcription is switched on. If the second save fails, the
            // new mode is stored but the switch and chips are left as they were.
            await _panel.SetAsync("transcribe_mode", tier);
            await _panel.SetAsync("auto_transcribe", true);
            tr.SetActive(true);
            foreach ((Button cc, string m) in modeChips)
                PanelKit.Paint(cc, m == tier);
            Toast(T("wr_saved"));
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("transcribe mode: " + e.Message);
            Toast("!");
        }
    }

    // ---- labels ------------------------------------------------------------

    /// <summary>Commit a label on Enter or focus-out; the line beside it says
    /// whether it stuck.</summary>
    private void LabelSaver(Entry box, Label said, string kind, string id, string saved)
    {
        async Task Save()
        {
            string v = box.GetText().Trim();
            // Unchanged text is skipped, so Enter followed by focus-out saves only once.
            if (v == saved) return;
            try
            {
                string stored = await _svc.SaveLabelAsync(kind, id, v);
                // The service may store a different form of the label, so its stored text becomes
                // the new baseline and goes back into the box.
                saved = stored;
                box.SetText(saved);
                said.SetText("✓ " + T("lb_saved"));
                ((Widget)said).RemoveCssClass("ory-cmb-danger");
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("label: " + e.Message);
                said.SetText("✗ " + T("lb_err"));
                ((Widget)said).AddCssClass("ory-cmb-danger");
            }
            // The status line clears after 2.2 seconds; returning false makes the timeout fire
            // once.
            GLib.Functions.TimeoutAdd(0, 2200u, delegate { said.SetText(""); return false; });
        }

        box.OnActivate += (_, _) => _ = Save();
        var ctl = EventControllerFocus.New();
        ctl.OnLeave += (_, _) => _ = Save();
        box.AddController(ctl);
    }

    // ---- multi-account -----------------------------------------------------

    /// <summary>Add an account through OAuth in the browser; the list refreshes
    /// once it shows up.</summary>
    private async void AddOAuthAccountAsync(Button add, Box host, string slug, ConnAccounts d)
    {
        add.SetSensitive(false);
        try
        {
            string oauth = await _svc.AccountAddOAuthAsync(slug);
            Browse(oauth); Toast(T("x_oauth_browser"));
            // The count before the OAuth flow is passed so the watcher can tell when an account is
            // added; null accounts count as zero.
            WatchAccounts(slug, (d.Accounts ?? new List<ConnAccount>()).Count,
                delegate { MultiAccAsync(host, slug); });
        }
        catch (ApiException e) { Toast(e.Detail ?? T("integ_ch_error")); }
        // The button is re-enabled after both success and failure.
        add.SetSensitive(true);
    }

    /// <summary>Show the mailbox form.</summary>
    private static void ShowForm(Box pwForm) => ((Widget)pwForm).SetVisible(true);

    /// <summary>Add a mailbox with its address and password; errors stay in
    /// the form.</summary>
    private async void AddImapAccountAsync(Button go, Label msg, Box host, string slug,
        Func<string> email, Func<string> pass)
    {
        msg.SetText("");
        ((Widget)go).SetSensitive(false);
        try
        {
            // Address and password are read at click time, so the current field values are sent.
            await _svc.AccountAddImapAsync(slug, email(), pass());
            Toast(T("ma_ok"));
            MultiAccAsync(host, slug);
        }
        catch (ApiException e) { msg.SetText(e.Detail ?? T("integ_ch_error")); ((Widget)go).SetSensitive(true); }
    }

    // ---- messenger / instagram ---------------------------------------------

    /// <summary>A page's name in the list, marked for Instagram and for the
    /// page that is connected.</summary>
    private static string PageLabel(MsgrPage pg, MsgrStatus st) =>
        (pg.Name ?? pg.Key) + (pg.HasIg ? " (Instagram)" : "") + (pg.Key == st.PageKey ? " ✓" : "");

    /// <summary>Open this channel's conversations in the activity view.</summary>
    private void OpenConversations(bool fb) =>
        _openPage("activity", "/activity/conversations?ch=" + (fb ? "messenger" : "instagram"));

    /// <summary>Connect through OAuth in the browser, then check every three
    /// seconds, for up to ten minutes, until the connection changes.</summary>
    private async Task LinkMsgrAsync(Button b, MsgrStatus st, bool fb, string slug, Box body, Label saved)
    {
        ((Widget)b).SetSensitive(false);
        try
        {
            string oauth = await _svc.MsgrLinkAsync(fb);
            Browse(oauth);
            Toast(T("x_oauth_browser"));
            CancellationToken ct = NewLive();
            DateTime until = DateTime.UtcNow.AddMinutes(10);
            string before = st.PageKey + st.ConnectedAt;
            LoopAsync(async () =>
            {
                // Polling stops at the ten-minute deadline or once the page has moved to another
                // connector.
                if (DateTime.UtcNow > until || _slug != slug) { StopLive(); return; }
                MsgrStatus now = await _svc.MsgrStatusAsync(ct);
                // Page key and connect time are compared together, so reconnecting the same page
                // with a new connect time also counts as a change.
                if (now.Connected && (now.PageKey + now.ConnectedAt) != before)
                {
                    StopLive();
                    // The Facebook message is also used when the new connection reports no
                    // Instagram account.
                    Toast(T(fb || string.IsNullOrEmpty(now.Instagram) ? "mm_okfb" : "mm_ok"));
                    MsgrAsync(slug, body, saved);
                }
            }, 3000, ct);
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("msgr link: " + e.Message);
            Toast(T("mm_error"));
        }
        ((Widget)b).SetSensitive(true);
    }

    /// <summary>Disconnect after a confirmation, then redraw the card.</summary>
    private async void DisconnectMsgrAsync(string slug, Box body, Label saved)
    {
        // Refusing the confirmation leaves the connection untouched.
        if (!await AskAsync(T("mm_offq"), T("mm_off"))) return;
        try { await _svc.MsgrDisconnectAsync(); MsgrAsync(slug, body, saved); }
        catch (ApiException e) { Console.Error.WriteLine("msgr off: " + e.Message); Toast(T("mm_fail")); }
    }
}
}
