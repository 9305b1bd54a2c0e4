/*
 * Builds the channel rules area of the connectors page and the extra settings sections shown under
 * a connector. RulesAsync fetches the saved rules once, builds switches, chips, a pace slider and
 * a spam-guard limit from them, and sends every change back through RuleSetAsync, or through
 * ModeClick for transcription tiers. The WhatsApp number list is filled in after its box is
 * returned, and it rebuilds itself after each add or remove. Saved secrets stay hidden until the
 * server confirms that the key exists, and their value is fetched only when the eye or copy button
 * is pressed.
 */
using Adw;
using Gdk;
using GLib;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Connectors;
using Telronex.Core.I18n;
using Telronex.Core.Panel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Switch = Gtk.Switch;
using Task = System.Threading.Tasks.Task;

namespace Telronex.Desk.Views;

internal sealed partial class ConnectorsPage : IPanelPage
{
    // ---- widget -----------------------------------------------------

    // ---- what Telronex does with your messages ------------------------

    private async Task RulesAsync(Box col, bool whatsapp)
    {
        // If the rules cannot be loaded, the error is logged and nothing is appended to the
        // column, so the page shows no rules cards rather than cards built on defaults.
        ChannelRules rules;
        try
        {
            rules = await _svc.RulesAsync();
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("rules: " + e.Message);
            return;
        }

        SmartSilenceInfo? silence = null;
        // A failed smart-silence lookup is ignored and leaves silence null, and the null check
        // further down then shows the switch anyway.
        try { silence = await _panel.SmartSilenceAsync(); } catch (ApiException) { }

        // Wraps PanelKit.Switch so that each plain on/off rule saves under its profile key, with
        // the label used only in the error log.
        Switch RuleSwitch(string key, bool on, string label) =>
            PanelKit.Switch(on, label, v => RuleSetAsync(key, v, label));

        var card = PanelKit.VBox(0);

        var pauses = Wrap.New();
        pauses.SetChildSpacing(6);
        pauses.SetLineSpacing(6);
        pauses.SetAlign(0);
        var chips = new List<(Button Btn, int M)>();
        foreach (var min in ConnectorsService.RulePauses)
        {
            // With no saved pause, the 30 min chip is lit. The list is shared by every chip's
            // handler, so a click can repaint all of them.
            var btn = PanelKit.Chip(min + " min", min == (rules.PauseMinutes ?? 30));
            chips.Add((btn, min));
            // The loop variable is copied so that each handler saves its own minute value.
            var mm = min;
            btn.OnClicked += (_, _) => RulePauseClick(mm, chips);
            pauses.Append(btn);
        }
        pauses.Widget.SetMarginTop(8);
        card.Append(PanelKit.ToggleRow(T("wr_takeover"), T("wr_takeover_d"),
            RuleSwitch("controle_ativo", rules.TakeOver ?? false, T("wr_takeover")),
            pauses));

        // The row is hidden only when the server reports smart silence as unavailable; a missing
        // answer counts as available.
        if (silence?.Available ?? true)
        {
            var sw = PanelKit.Switch(rules.SmartSilence ?? false, T("wr_silence"),
                async on =>
                {
                    // Switching off saves straight away. Switching on first asks for confirmation,
                    // and because && short-circuits, a "no" means nothing is saved and the
                    // callback returns false.
                    if (!on)
                    {
                        return await RuleSetAsync(RuleCheck.SmartSilence, false, T("wr_silence"));
                    }
                    return await SilenceConfirmAsync() &&
                        await RuleSetAsync(RuleCheck.SmartSilence, true, T("wr_silence"));
                });
            card.Append(PanelKit.Line());
            card.Append(PanelKit.ToggleRow(T("wr_silence"), T("wr_silence_d"), sw));
        }
        card.Append(PanelKit.Line());

        var paceLabel = Ui.Label("", "ory-cmb-accent-text", false);
        // The slider runs over indices 0 to 4 in steps of 1, not over seconds; each index is
        // looked up in PanelService.Paces for both the mark text and the value that is saved.
        var scale = Gtk.Scale.NewWithRange(Orientation.Horizontal, 0, 4, 1);
        scale.SetDrawValue(false);
        scale.SetRoundDigits(0);
        for (int i = 0; i < 5; i++)
        {
            scale.AddMark(i, PositionType.Bottom, PanelService.Paces[i] + "s");
        }
        // Maps the saved seconds back to a slider index, using 10 seconds when none is saved.
        scale.SetValue(PanelService.PaceIndex(rules.PaceSeconds ?? 10));
        scale.SetHexpand(true);
        void RefreshPace() => paceLabel.SetText($"{PanelService.Paces[(int)scale.GetValue()]} s");
        RefreshPace();
        // Holds the id of the pending save timeout, so each new movement can cancel the previous
        // one.
        uint settle = 0;
        scale.OnValueChanged += (_, _) =>
        {
            RefreshPace();
            // Debounce: each change cancels the pending save and schedules a new one 600 ms later,
            // so dragging across three marks within that time saves only the last. Returning false
            // makes the timeout run once.
            Source.Remove(settle);
            settle = GLib.Timeout.Add(600, () =>
            {
                _ = RuleSetAsync(RuleCheck.Pace,
                    PanelService.Paces[(int)scale.GetValue()], T("wr_pace"));
                return false;
            });
        };
        var paceHead = PanelKit.Row(10, Ui.Label(T("wr_pace"), "ory-cmb-row-title", false), paceLabel);
        paceHead.GetFirstChild()!.SetHexpand(true);
        var pace = PanelKit.VBox(4);
        pace.Append(paceHead);
        pace.Append(scale);
        Ui.Margins(pace, 10, 0, 4, 0);
        card.Append(pace);
        col.Append(PanelKit.Box("\uF1DE", null, card));

        var ai = PanelKit.VBox(0);

        var modes = Wrap.New();
        modes.SetChildSpacing(6);
        modes.SetLineSpacing(6);
        modes.SetAlign(0);
        var modeChips = new List<(Button Btn, string M)>();
        var tr = RuleSwitch("auto_transcribe", rules.AutoTranscribe ?? false, T("wr_transcribe"));
        // With no saved tier, "received" is the lit chip. Clicking any tier also switches on the
        // transcription switch passed in here (see ModeClick).
        foreach (var mode in new[] { "received", "sent", "both" })
        {
            var btn = PanelKit.Chip(T("wr_m_" + mode),
                mode == (rules.TranscribeMode ?? "received"));
            modeChips.Add((btn, mode));
            var mm = mode;
            btn.OnClicked += (_, _) => ModeClick(mm, modeChips, tr);
            modes.Append(btn);
        }
        modes.Widget.SetMarginTop(8);
        ai.Append(PanelKit.ToggleRow(T("wr_transcribe"), T("wr_transcribe_d"), tr, modes));

        // Call rejection and history import are offered only on the WhatsApp variant of the page.
        if (whatsapp)
        {
            ai.Append(PanelKit.Line());
            ai.Append(PanelKit.ToggleRow(T("wr_reject"), T("wr_reject_d"),
                RuleSwitch("rejeitar_chamadas", rules.RejectCalls ?? false, T("wr_reject"))));
            ai.Append(PanelKit.Line());
            ai.Append(PanelKit.ToggleRow(T("wr_imp"), T("wr_imp_d"),
                RuleSwitch("import_wa_history", rules.ImportHistory ?? false, T("wr_imp"))));
        }

        ai.Append(PanelKit.Line());
        // The spin button is limited to 3 to 500 and starts at 15 when nothing is saved. Every
        // value change fires a save; there is no debounce like the pace slider has.
        var limit = SpinButton.NewWithRange(3, 500, 1);
        limit.SetValue(rules.SpamGuardLimit ?? 15);
        limit.SetTooltipText(T(""));
        // async void, so the event handler can start the save without awaiting it; RuleSetAsync
        // catches API errors itself.
        async void FireLimit()
        {
            await RuleSetAsync(RuleCheck.SpamGuardLimit, (int)limit.GetValue(), "");
        }
        limit.OnValueChanged += (_, _) => FireLimit();
        var guardArea = PanelKit.VBox(6);
        guardArea.SetMarginTop(8);
        guardArea.Append(PanelKit.Row(8, PanelKit.Muted(T("")),
            limit, PanelKit.Muted(T("wr_sg_unit"))));
        guardArea.Append(PanelKit.Muted(T("wr_sg_foot")));
        // SpamGuard != false treats a missing value as on, unlike the other switches, which
        // default to off.
        ai.Append(PanelKit.ToggleRow(T(""), T(""),
            RuleSwitch("spam_guard_on", rules.SpamGuard != false, T("")),
            guardArea));

        col.Append(PanelKit.Box("\uF013", T("wr_ai"), ai));
    }

    private Task<bool> SilenceConfirmAsync()
    {
        // The task completes when the dialog answers, so callers can await the user's choice.
        var done = new TaskCompletionSource<bool>();
        var body = PanelKit.VBox(10);
        // Reads paragraphs dash.sil.p0, p1, and so on, stopping at the first missing key; if p0 is
        // missing, the body is empty.
        for (int i = 0; Strings.Has(L, "dash.sil.p" + i); i++)
        {
            body.Append(PanelKit.Muted(Strings.Get(L, "dash.sil.p" + i), "ory-cmb-text"));
        }

        var dlg = Adw.AlertDialog.New(Strings.Get(L, "dash.sil.title"), null);
        dlg.SetExtraChild(body);
        dlg.AddResponse("no", Strings.Get(L, "dash.sil.no"));
        dlg.AddResponse("yes", Strings.Get(L, "dash.sil.yes"));
        dlg.SetResponseAppearance("yes", Adw.ResponseAppearance.Destructive);
        // Closing the dialog and pressing Enter both resolve to "no", so only an explicit "yes"
        // returns true.
        dlg.SetCloseResponse("no");
        dlg.SetDefaultResponse("no");
        // TrySetResult ignores any later response once the task has completed.
        dlg.OnResponse += (_, e) => done.TrySetResult(e.Response == "yes");
        dlg.Present(_page);
        return done.Task;
    }

    // ---- extra settings sections ------------------------------------

    private IEnumerable<Widget> Tail(string slug)
    {
        // Lazy iterator that yields sections in a fixed order: multi-account (all slugs but gmail
        // and outlook), Meta pages (facebook and instagram), collect fields (when the slug has
        // any), and then notifications.
        if (slug is not ("gmail" or "outlook"))
        {
            yield return MultiAccAnySection(slug);
        }
        if (slug is "facebook" or "instagram")
        {
            yield return MetaPagesSection();
        }
        var cf = ConnectorsService.CollectFields(slug);
        if (cf != null)
        {
            yield return CollectSection(slug, cf);
        }
        if (ConnectorsService.NotifConnectors.Contains(slug))
        {
            yield return NotifSection(slug);
        }
    }

    // ---- shared pieces ----------------------------------------------

    private static Box Extra(string glyph, string font, string iconCss,
        string title, string desc, Widget content)
    {
        // Common section frame: an icon and title row, a muted description, and then the caller's
        // content.
        var box = PanelKit.VBox(6);
        box.AddCssClass("ory-cmb-box");
        box.Append(PanelKit.Row(8, PanelKit.Icon(glyph, 13, iconCss, font),
            Ui.Label(title, "ory-cmb-row-title", false)));
        box.Append(PanelKit.Muted(desc));
        box.Append(content);
        return box;
    }

    private static Box ListRow(Widget lead, Widget middle, Widget right)
    {
        // Only the middle widget expands, so the lead and right widgets keep their natural width
        // and stay centred vertically.
        middle.SetHexpand(true);
        lead.SetValign(Align.Center);
        right.SetValign(Align.Center);
        var box = PanelKit.Row(10, lead, middle, right);
        box.AddCssClass("ory-cmb-topline");
        return box;
    }

    private static Gtk.Label Dot(bool on, bool warn = false) =>
        Ui.Label("●", warn ? "ory-cmb-dot-warn" : on ? "ory-cmb-dot-on" : "ory-cmb-dot-off", false);

    private static Widget Flow(params Widget[] items)
    {
        var w = Wrap.New();
        w.SetChildSpacing(10);
        w.SetLineSpacing(6);
        w.SetAlign(0);
        foreach (var i in items) w.Append(i);
        return w;
    }

    private Box LabelInput(string kind, string id, string? custom, string fallback)
    {
        // saved holds the last text the server accepted; it starts as the custom label, or empty
        // when there is none.
        var saved = custom ?? "";
        var box = PanelKit.Entry(string.IsNullOrEmpty(fallback) ? T("") : fallback, saved);
        box.SetMaxLength(60);
        box.SetTooltipText(T(""));
        var saidLabel = Ui.Label("", "ory-cmb-saved", false);

        async void Save()
        {
            var text = box.GetText().Trim();
            // Enter and focus loss can both fire for one edit; comparing the trimmed text with the
            // last saved value stops repeat calls.
            if (text == saved)
            {
                return;
            }

            try
            {
                await _svc.LabelSetAsync(kind, id, text);
                // saved changes only after success, so a failed save is tried again on the next
                // Enter or focus loss.
                saved = text;
                saidLabel.SetText(T("wm_saved"));
                // The "saved" note clears itself after 1.6 s; returning false stops the timeout
                // from repeating.
                GLib.Timeout.Add(1600, () =>
                {
                    saidLabel.SetText("");
                    return false;
                });
            }
            catch (ApiException e)
            {
                Toast(e.Detail ?? T("integ_ch_error"));
            }
        }
        box.OnActivate += (_, _) => Save();
        var focus = EventControllerFocus.New();
        focus.OnLeave += (_, _) => Save();
        box.AddController(focus);

        return PanelKit.Row(6, PanelKit.Icon("\uF02B", 11, "ory-cmb-muted", "solid"), box, saidLabel);
    }

    /// <summary>
    /// A saved secret: a field of its own, behind an eye and one copy, and
    /// absent until the key is really there.  The copy can be pressed
    /// straight away — it reveals the key itself if the eye hasn't been.
    /// </summary>
    private Box SavedSecretRow(string slug, string label)
    {
        var box = PanelKit.VBox(6);
        // The row stays hidden until ShowSavedAsync confirms the field is saved. A slug with no
        // own secret field gets an empty hidden box.
        box.SetVisible(false);
        string? field = ConnectorsService.SavedOwn(slug);
        if (field == null)
        {
            return box;
        }
        box.Append(Ui.Label(label, "ory-cmb-label", false));
        // Only ever shown on the eye — it must never trail in a
        // screenshot of the page.
        var value = PanelKit.Entry("", "••••••••••••••••••••••••");
        value.SetEditable(false);
        value.AddCssClass("ory-cmb-mono");
        value.SetSizeRequest(320, -1);
        // Holds the revealed value while the eye is open, and null while the field is masked.
        string? shown = null;

        Button eye = PanelKit.Secondary("", "\uF06E", "regular");
        eye.SetTooltipText(T("n8n_okey_show"));
        Button copy = PanelKit.Secondary("", "\uF0C5", "regular");
        copy.SetTooltipText(T("n8n_copy"));

        eye.OnClicked += async (_, _) =>
        {
            // A second press hides the value again and forgets it, so the next reveal fetches it
            // afresh.
            if (shown != null)
            {
                shown = null;
                value.SetText("••••••••••••••••••••••••");
                return;
            }

            try
            {
                shown = await _svc.RevealAsync(slug, field);
                value.SetText(shown);
            }
            catch (ApiException e)
            {
                Toast(e.Detail ?? T("n8n_err_failed"));
            }
        };
        copy.OnClicked += async (_, _) =>
        {
            try
            {
                // Uses the value already shown if there is one; otherwise it fetches the key just
                // for the clipboard, without putting it in the field.
                string key = shown ?? await _svc.RevealAsync(slug, field);
                if (key.Length == 0) return;   // nothing saved → nothing on the clipboard
                PanelKit.Copy(_page, key);
                Toast(T("n8n_copied"));
            }
            catch (ApiException e)
            {
                Toast(e.Detail ?? T("n8n_err_failed"));
            }
        };
        box.Append(PanelKit.Row(6, value, copy, eye));
        // The visibility check runs without being awaited, so the row can be returned at once and
        // revealed later.
        _ = ShowSavedAsync(box, slug, field);
        return box;
    }

    private async Task ShowSavedAsync(Widget row, string slug, string field)
    {
        try
        {
            // Only a saved list that contains this field makes the row visible; an API error
            // leaves it hidden and is only logged.
            if ((await _svc.SavedAsync(slug)).Saved.Contains(field))
            {
                row.SetVisible(true);
            }
        }
        catch (ApiException e) { Console.Error.WriteLine("saved " + slug + ": " + e.Message); }
    }

    // ---- WhatsApp Business numbers ----------------------------------

    private Box WaMoreBox()
    {
        var box = PanelKit.VBox(0);
        // Returns an empty box at once; WaMoreAsync fills it after its request returns.
        _ = WaMoreAsync(box);
        return box;
    }

    private async Task WaMoreAsync(Box host)
    {
        WaNumbers info;
        try
        {
            info = await _svc.WaNumbersAsync();
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("wa numbers: " + e.Message);
            return;
        }

        // The host is cleared only after a successful fetch, so a failed refresh leaves the old
        // list in place. When numbers are not allowed, the box stays empty.
        PanelKit.Clear(host);
        if (!info.Allowed)
        {
            return;
        }

        var list = PanelKit.VBox(0);
        var qr = PanelKit.VBox(10);
        qr.SetHalign(Align.Center);
        qr.SetVisible(false);
        // Kept in a field because the add handler rebuilds this list and then needs the new QR
        // box, not the one captured before the rebuild.
        _wmQrBox = qr;

        foreach (var n in info.Numbers ?? new())
        {
            // "open" maps to on, "connecting" to waiting, and any other state to off.
            string state = n.State == "open" ? T("wm_on")
                : n.State == "connecting" ? T("wm_wait") : T("wm_off");
            var name = Gtk.Label.New("");
            name.SetMarkup(
                $"<b>{PanelKit.Esc(string.IsNullOrEmpty(n.Phone) ? "#" + n.N : "+" + n.Phone)}</b>" +
                $" <small>· {PanelKit.Esc(state)}</small>");
            name.AddCssClass("ory-cmb-text");

            var actions = PanelKit.Row(6);
            string inst = n.Instance;
            // A QR link is offered only for numbers that are not connected.
            if (n.State != "open")
            {
                Button link = PanelKit.Secondary("", "\uF029", "solid");
                link.SetTooltipText("QR");
                link.OnClicked += async (_, _) =>
                {
                    try
                    {
                        var r = await _svc.WaNumberQrAsync(inst);
                        WaMoreQr(host, qr, inst, r.Qr);
                    }
                    catch (ApiException e)
                    {
                        Console.Error.WriteLine("wa number qr: " + e.Message);
                    }
                };
                actions.Append(link);
            }

            Button rm = PanelKit.Danger(T(""), null, "solid");
            rm.OnClicked += async (_, _) =>
            {
                if (!await AskAsync(T("wm_conf"), T("")))
                {
                    return;
                }

                try
                {
                    await _svc.WaNumberRemoveAsync(inst);
                    // Stops any pending poll before the list is rebuilt, since the removed
                    // instance may be the one being polled.
                    _wmPoll?.Cancel();
                    Toast(T("wm_del"));
                    _ = WaMoreAsync(host);
                }
                catch (ApiException e)
                {
                    Toast(e.Detail ?? T("integ_ch_error"));
                }
            };
            actions.Append(rm);

            list.Append(ListRow(Dot(n.State == "open", n.State == "connecting"),
                Flow(name, LabelInput("whatsapp", inst, n.LabelCustom, n.LabelDefault)),
                actions));
        }

        var body = PanelKit.VBox(10);
        body.Append(list);

        // The add button shows while the count is below Max, or below 5 when Max is missing; for
        // example, 5 numbers with no Max show the limit note instead.
        if ((info.Numbers?.Count ?? 0) < (info.Max ?? 5))
        {
            Button add = PanelKit.Primary(T("wm_add"), "+", "solid");
            add.SetHalign(Align.Start);
            add.OnClicked += async (_, _) =>
            {
                // Disabled while the request runs, to stop double adds. After success the rebuild
                // replaces this button, so it is re-enabled only on failure.
                add.SetSensitive(false);
                try
                {
                    var r = await _svc.WaNumberAddAsync();
                    // The rebuild is awaited so that _wmQrBox points to the new list's QR box
                    // before the new number's code is shown in it.
                    await WaMoreAsync(host);
                    if (_wmQrBox != null)
                    {
                        WaMoreQr(host, _wmQrBox, r.Instance ?? "", r.Qr);
                    }
                }
                catch (ApiException e)
                {
                    Toast(e.Detail ?? T("integ_ch_error"));
                    add.SetSensitive(true);
                }
            };
            body.Append(add);
        }
        else
        {
            body.Append(PanelKit.Muted(T("wm_max")));
        }

        body.Append(qr);
        host.Append(Extra("\uF232", "brands", "ory-cmb-ok", T("wm_t"),
            T("wm_d"), body));
    }

    /// <summary>The profile fields of the rules that need more than a plain switch.</summary>
    private static class RuleCheck
    {
        public const string SmartSilence = "smart_silence";
        public const string Pace = "response_pace_seconds";
        public const string SpamGuardLimit = "spam_guard_limit";
    }

    /// <summary>Saves one rule (the pace through its own call, the spam limit kept in range); false when not saved.</summary>
    private async Task<bool> RuleSetAsync(string field, object value, string label)
    {
        try
        {
            // Pace has its own call and is cast straight to int; other fields become JSON values
            // chosen by the value's type.
            if (field == RuleCheck.Pace) await _panel.SetPaceAsync((int)value);
            else await _panel.SetAsync(field, value switch
            {
                int n when field == RuleCheck.SpamGuardLimit => System.Text.Json.Nodes.JsonValue.Create(
                    ConnectorsService.SpamLimit(n.ToString(System.Globalization.CultureInfo.InvariantCulture))),
                int n => System.Text.Json.Nodes.JsonValue.Create(n),
                bool b => System.Text.Json.Nodes.JsonValue.Create(b),
                _ => System.Text.Json.Nodes.JsonValue.Create(value.ToString()),
            });
            Toast(T("wr_saved"));
            return true;
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine($"rule {field} ({label}): {e.Message}");
            // The error detail is only logged; the user sees a bare "!" toast, and false lets the
            // caller keep its previous state.
            Toast("!");
            return false;
        }
    }

    /// <summary>An auto-pause chip: save its minutes, then light the chip that holds.</summary>
    private async void RulePauseClick(int mm, List<(Button Btn, int M)> chips)
    {
        // The chips are repainted only after a successful save, so a failed click leaves the
        // previous chip lit.
        if (await RuleSetAsync("auto_pause_minutes", mm, T("wr_takeover")))
            foreach (var (cb, cmm) in chips)
                PanelKit.Paint(cb, cmm == mm);
    }

    /// <summary>Pick the transcription tier; picking one also switches transcription on.</summary>
    private async void ModeClick(string tier, List<(Button Btn, string M)> modeChips, Switch tr)
    {
        try
        {
            // The tier is saved before transcription is enabled. If the second call fails, the
            // tier is stored but the switch and chips stay unchanged.
            await _panel.SetAsync("transcribe_mode", tier);
            await _panel.SetAsync("auto_transcribe", true);
            tr.SetActive(true);
            foreach (var (cc, m) in modeChips)
                PanelKit.Paint(cc, m == tier);
            Toast(T("wr_saved"));
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("transcribe mode: " + e.Message);
            Toast("!");
        }
    }
}
