/*
 * Builds this page's meeting views: a row for each scheduled meeting, the searchable list of
 * recorded meetings, the detail pane of the open meeting, and the dialog frame used for
 * scheduling. Clicking a list row loads the meeting through _svc into _cur, then redraws the list
 * and the detail so the highlight follows the open item. Edits made in the detail (title, summary,
 * tasks, translation, brain flag) go through PatchAsync. PatchAsync merges the returned card into
 * _cur and into the matching _items entry, but redraws only the list, so callers that need the
 * detail updated redraw it themselves. Each draw begins with PanelKit.Clear on its container.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Adw;
using Gdk;
using Gio;
using GLib;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.I18n;
using Telronex.Core.Meetings;
using static Telronex.Desk.Views.Ui;
using static Telronex.Core.I18n.Strings;
using Label = Gtk.Label;
using Task = System.Threading.Tasks.Task;

namespace Telronex.Desk.Views;

internal sealed partial class MeetingsPage : IPanelPage
{
    /// <summary>A linha de uma reunião marcada: título (e a empresa do lead como link),
    /// a situação, quando/duração/modalidade, os participantes e as ações à direita.</summary>
    private Widget UpcomingRow(ScheduledMeeting m)
    {
        // Whether MeetingsService.AiJoinable accepts the link decides two things below: whether
        // the AI toggle is offered at all, and whether the join button uses the 'mt_open' or the
        // 'pk_open' text.
        var aiOk = MeetingsService.AiJoinable(m.Link);
        // The mode text comes from the 'upt_modes_' key when Has finds it under 'meet.'. Otherwise
        // the raw mode is used, and a null mode becomes an empty string, so an unknown mode still
        // shows something.
        var mode = Has(L, "meet.upt_modes_" + m.Mode) ? T("upt_modes_" + m.Mode) : (m.Mode ?? "");
        // The platform suffix shows 'google_meet' as Google Meet and any other value as given. No
        // platform adds nothing, so the separator never dangles.
        var sub = mode
            + (string.IsNullOrEmpty(m.Platform) ? "" : " · " + (m.Platform == "google_meet" ? "Google Meet" : m.Platform));
        // Only a meeting with a positive LeadId has its title split by LeadName into a name and a
        // meta part. Any other meeting uses the whole title as the name and an empty meta, and an
        // empty meta is what turns off the lead link after the title.
        var (name, meta) = (m.LeadId is > 0) ? MeetingsService.LeadName(m.Title) : (m.Title ?? "", "");
        var body = PanelKit.VBox(3); body.SetHexpand(true);
        // O título é o gesto (abre o card): um botão de texto.
        var titleBtn = Gtk.Button.New();
        // The trailing ' ·' joins the name to the lead link appended just after it, and is left
        // off when there is no link.
        titleBtn.SetChild(Ui.Label(meta.Length > 0 ? name + " ·" : name, "ory-cmb-row-title", true));
        titleBtn.AddCssClass("ory-cmb-back");
        titleBtn.SetHalign(Align.Start);
        // The task is discarded because ShowScheduledAsync catches its own API failure and reports
        // it with a toast.
        titleBtn.OnClicked += (_, _) => { _ = ShowScheduledAsync(m.Id); };
        // Spacing drops from 8 to 4 when a lead link follows, so 'Name ·' and the link read as one
        // phrase.
        var when = PanelKit.Row(meta.Length > 0 ? 4 : 8, titleBtn);
        // LeadId has a value here, because meta is only non-empty when LeadId is above zero.
        if (meta.Length > 0) when.Append(LeadLinks($"<a href=\"lead\">{Esc(meta)}</a>", m.LeadId!.Value, "ory-cmb-row-title"));
        // The status pill uses the same lookup and fallback as the mode, with 'upt_st_' keys.
        when.Append(PanelKit.Pill(Has(L, "meet.upt_st_" + m.Status) ? T("upt_st_" + m.Status) : (m.Status ?? ""), ""));
        body.Append(when);
        // Cada pedaço pode faltar: junta só os que vierem.
        var row1 = string.Join(" · ", new[] { MeetingsService.When(m.Start), m.Minutes is > 0 ? m.Minutes + " " + T("t_min") : "", sub, m.LeadId > 0 ? "" : (m.Attendees ?? "") }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // Lead meetings with guests get a single markup line: the row text followed by the guests,
        // separated by commas.
        if (m.LeadId is > 0L && m.Guests.Count > 0)
        {
            // Os participantes: cada endereço de e-mail vira link do lead.
            var att = new List<string>();
            // Guests that IsEmail accepts become 'lead' anchors for LeadLinks; all others are only
            // passed through Esc.
            foreach (var g in m.Guests) att.Add(MeetingsService.IsEmail(g) ? $"<a href=\"lead\">{Esc(g)}</a>" : Esc(g));
            // row1 and its separator also go through Esc, because the whole string is handed to
            // LeadLinks as markup. An empty row1 adds no leading separator.
            body.Append(LeadLinks((row1.Length > 0 ? Esc(row1 + " · ") : "") + string.Join(", ", att), m.LeadId.Value, "ory-cmb-muted"));
        }
        else body.Append(PanelKit.Muted(row1, "ory-cmb-muted"));
        if (aiOk)
        {
            var ai = CheckButton.NewWithLabel(A(T("bt_on")));
            var chk = Box.New(Orientation.Vertical, 6);
            // A link that Blocked reports starts unchecked, even when the stored AiJoin is true.
            ai.SetActive(m.AiJoin && !Blocked(m.Link));
            // quiet lets the handler ignore the toggle event caused by its own revert below.
            var quiet = false;
            ai.OnToggled += (_, _) =>
            {
                if (quiet) return;
                // Switching on a blocked link is undone at once, with a toast and no save request.
                if (Blocked(m.Link) && ai.GetActive()) { quiet = true; ai.SetActive(false); quiet = false; Toast(T("bt_blocked")); return; }
                // chk is shown only while the toggle is on, and it is also the widget the
                // debounced save is tagged with.
                chk.Visible = ai.GetActive();
                // The tag is built from the meeting id. The save reads ai.GetActive() when it runs
                // rather than the value at click time. A failed save is only logged, and the
                // checkbox keeps its state.
                DebouncedToggles.FireTagged(chk, "meet|ai|" + m.Id, async () =>
                {
                    try { await _svc.SetAiAsync(m.Id, ai.GetActive()); }
                    catch (ApiException ex) { Console.Error.WriteLine("meeting ai: " + ex.Message); }
                });
            };
            body.Append(ai); body.Append(chk);
        }
        else if ((m.Platform ?? "").Contains("meet", StringComparison.OrdinalIgnoreCase) && m.Status != "cancelled")
            body.Append(PanelKit.Muted(T("upt_nolink"), "ory-cmb-muted"));
        // NudgeRow is added only when NudgeOpen holds for this meeting at the current local time.
        if (MeetingsService.NudgeOpen(m, DateTimeOffset.Now)) body.Append(NudgeRow(m));
        var acts = PanelKit.Row(6);
        acts.SetValign(Align.Center);
        // Join and share buttons appear only for links that start with 'http' in any letter case,
        // which also covers 'https'. An empty link, or one with another scheme, gets neither
        // button.
        if (!string.IsNullOrEmpty(m.Link) && m.Link.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            // «Entrar» / «Abrir» — no navegador.
            var ajoin = PanelKit.Primary(aiOk ? T("mt_open") : T("pk_open"), "\uF03D", "solid");
            ajoin.OnClicked += (_, _) => Browse(m.Link);
            acts.Append(ajoin);
            var share = PanelKit.Secondary("", "\uF1E0", "solid");
            share.SetTooltipText(T(""));
            // Copies the raw link, not any visible text, and confirms with the 'mt_copied' toast.
            share.OnClicked += (_, _) => { PanelKit.Copy(share, m.Link); Toast(T("mt_copied")); };
            acts.Append(share);
        }
        // A ficha do cliente, quando a reunião É de um lead.
        if (m.LeadId is { } lid && lid > 0)
        {
            // The lead card button exists only for a positive LeadId and opens the activity page
            // at the LeadPath of that id.
            var lead = PanelKit.Secondary("", "\uF2C2", "regular");
            lead.SetTooltipText(T("lead_card"));
            lead.OnClicked += (_, _) => _openPage("activity", MeetingsService.LeadPath(lid));
            acts.Append(lead);
        }
        var edit = PanelKit.Secondary("", "\uF303", "solid");
        edit.SetTooltipText(T("upt_edit"));
        // MeetingDialogAsync reloads the meeting by id instead of reusing m, so the form starts
        // from server data.
        edit.OnClicked += async (_, _) => await MeetingDialogAsync(m.Id);
        acts.Append(edit);
        var del = PanelKit.Secondary("", "\uF2ED", "regular");
        del.SetTooltipText(T("upt_del"));
        del.OnClicked += async (_, _) =>
        {
            // Nothing is deleted unless Ask yields true.
            if (!await Ask(_page, "agenda", T("upt_del_confirm"), T("upt_del_msg"), T("pk_del"), true)) return;
            try
            {
                // After the delete, the page reloads with the 'upt_deleted' text and then
                // RefreshBottomPair runs. An ApiException from any of these three steps ends in a
                // toast with its message.
                await _svc.DeleteScheduledAsync(m.Id);
                await ReloadAsync(T("upt_deleted"));
                RefreshBottomPair();
            }
            catch (ApiException ex) { Toast(ex.Message); }
        };
        acts.Append(del);
        // The row puts the text column beside the action buttons; body expands horizontally, which
        // keeps the actions at the right edge.
        var card = PanelKit.Row(10, body, acts);
        card.AddCssClass("ory-cmb-listrow"); card.AddCssClass("line");
        return card;
    }

    /// <summary>
    /// Rebuilds the recorded-meeting list from _items and the search text. OpenMeetingAsync and
    /// PatchAsync call it again so that the 'on' highlight and edited titles stay current.
    /// </summary>
    private void DrawList()
    {
        PanelKit.Clear(_list);
        var q = _search.GetText().Trim();
        // Sem termo, todas; com termo, as que casam no título ou no resumo.
        var all = _items.Where(x => q.Length == 0 || (x.Title + " " + x.Summary)
                .Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
        if (all.Count == 0)
        {
            // When items exist but none match, the list shows '-'; when there are no items at all,
            // it shows the 't_empty' text.
            _list.Append(PanelKit.Muted(_items.Count > 0 ? "-" : T("t_empty"), "ory-cmb-muted"));
            return;
        }
        foreach (var m in all)
        {
            var body = PanelKit.VBox(4);
            var t = Ui.Label(m.Title ?? "-", "ory-cmb-row-title", false); t.SetEllipsize(Pango.EllipsizeMode.End);
            body.Append(t);
            // The state chip is localized the same way as modes, and the 'pronta' state also gets
            // the 'ok' class.
            var chip = Ui.Label(Has(L, "meet.t_states_" + m.State) ? T("t_states_" + m.State) : (m.State ?? ""), "ory-cmb-chipbox", false);
            if (m.State == "pronta") chip.AddCssClass("ok");
            body.Append(PanelKit.Row(8, PanelKit.Muted(MeetingsService.When(m.Start), "ory-cmb-muted"),
                PanelKit.Muted(MeetingsService.Minutes(m.Seconds) + " " + T("t_min"), "ory-cmb-muted"),
                chip));
            if (!string.IsNullOrEmpty(m.Summary))
            {
                // The summary is cut to two lines, with an ellipsis at the end.
                var sum = PanelKit.Muted(m.Summary, "ory-cmb-muted"); sum.SetLines(2); sum.SetEllipsize(Pango.EllipsizeMode.End);
                body.Append(sum);
            }
            var row = Gtk.Button.New(); row.SetChild(body); row.AddCssClass("ory-cmb-meet");
            // The row is matched by Key against the open meeting, so the highlight survives the
            // redraw that follows OpenMeetingAsync.
            if (_cur?.Key == m.Key) row.AddCssClass("on");
            var id = m.Key;
            // The returned task is not awaited; OpenMeetingAsync handles its own API errors.
            row.OnClicked += (_, _) => OpenMeetingAsync(id, false);
            _list.Append(row);
        }
    }

    /// <summary>Abre uma reunião (pagar: libera o processamento pago).</summary>
    private async Task OpenMeetingAsync(string id, bool pay = false)
    {
        // On any API error, _cur stays as it was. Only 402 Payment Required gets a toast and a
        // detail redraw; other errors are just logged.
        try
        {
            _cur = await _svc.GetAsync(id, pay);
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine($"meeting {id}: {ex.Message}");
            if (ex.Status == HttpStatusCode.PaymentRequired) { Toast(T("pay_none")); DrawDetail(); }
            return;
        }
        DrawList();   // realce consistente na lista
        DrawDetail();
    }

    private async Task PatchAsync(JsonObject body)
    {
        // An open meeting is required; without one, nothing is sent.
        if (_cur is null) return;
        try
        {
            // The server answer is treated as the new card. 'titulo' and 'resumo' each replace the
            // current value only when present, and an answer that is not an object keeps both.
            var card = await _svc.PatchAsync(_cur.Key, body);
            var doc = card.ValueKind == JsonValueKind.Object;
            var title = doc && card.TryGetProperty("titulo", out var t) ? t.GetString() : _cur.Title;
            var summary = doc && card.TryGetProperty("resumo", out var s) ? s.GetString() : _cur.Summary;
            // Only a JSON true for 'no_brain' sets InBrain. Because of the OR, a meeting already
            // marked InBrain never goes back to false here.
            var nobrain = doc && card.TryGetProperty("no_brain", out var nb) && nb.ValueKind == JsonValueKind.True;
            _cur = _cur with { Title = title, Summary = summary, InBrain = nobrain || _cur.InBrain };
            var i = _items.FindIndex(x => x.Key == _cur.Key);
            // _items is updated as well, so DrawList shows the new title and summary.
            if (i >= 0) _items[i] = _items[i] with { Title = title, Summary = summary };
            DrawList();
            // Success shows a plain check-mark toast; failures are logged and show 'mt_fail'.
            Toast("✓");
        }
        catch (ApiException ex) { Console.Error.WriteLine("meeting patch: " + ex.Message); Toast(T("mt_fail")); }
    }

    private static Box Sec(string glyph, string title, Widget content, string font = "solid")
    {
        // A section is an icon and the title, upper-cased in the current culture, on one row, with
        // the content below and a 4 px top margin.
        var box = PanelKit.VBox(8);
        box.SetMarginTop(4);
        box.Append(PanelKit.Row(7, PanelKit.Icon(glyph, 11d, "ory-cmb-text", font),
            Ui.Label(title.ToUpper(CultureInfo.CurrentCulture), "ory-cmb-sec-title", false)));
        box.Append(content);
        return box;
    }

    /// <summary>O detalhe da reunião aberta: aviso de pagamento, ou título editável,
    /// ações, resumo, decisões, tarefas, avaliação, notas e a transcrição com busca.</summary>
    private void DrawDetail()
    {
        PanelKit.Clear(_detail);
        var m = _cur;
        if (m is null)
        {
            _detail.Append(PanelKit.Muted(T("t_none"), "ory-cmb-muted"));
            return;
        }
        // A meeting that still needs payment shows only the centred payment prompt and then
        // returns. PayRequired is read with !, so NeedsPay is expected to mean that it has a
        // value.
        if (m.NeedsPay)
        {
            // n is formatted with the invariant culture and replaces '{n}' in both the message and
            // the button text.
            var n = m.PayRequired!.Value.ToString(CultureInfo.InvariantCulture);
            var pay = Box.New(Orientation.Vertical, 8);
            pay.SetHalign(Align.Center);
            pay.SetMarginTop(30);
            pay.SetMarginBottom(30);
            var head = Ui.Label(m.Title ?? "", "ory-cmb-row-title", true);
            head.SetJustify(Justification.Center);
            var msg = Ui.Label(T("pay_msg").Replace("{n}", n), "ory-cmb-muted", true);
            msg.SetJustify(Justification.Center);
            msg.SetMaxWidthChars(60);
            msg.SetMarginBottom(8);
            var payBtn = PanelKit.Primary(T("pay_btn").Replace("{n}", n), null, "solid");
            payBtn.SetHalign(Align.Center);
            payBtn.OnClicked += async (_, _) =>
            {
                // The button is disabled for the paid request. OpenMeetingAsync redraws the detail
                // on success and on 402, which builds a new, enabled button; other API errors
                // leave this one disabled.
                payBtn.SetSensitive(false);
                await OpenMeetingAsync(m.Key, true);
            };
            pay.Append(head);
            pay.Append(msg);
            pay.Append(payBtn);
            _detail.Append(pay);
            return;
        }
        var title = PanelKit.Entry("", m.Title ?? "");
        title.AddCssClass("ory-cmb-titleentry");
        void SaveTitle()
        {
            var text = title.GetText().Trim();
            // Only non-empty text that differs from _cur's title is sent, so leaving the field
            // without changes sends no patch.
            if (text.Length > 0 && text != (_cur?.Title ?? "")) _ = PatchAsync(new JsonObject { ["titulo"] = text });
        }
        // Pressing Enter and losing focus both save.
        title.OnActivate += (_, _) => SaveTitle();
        var focus = EventControllerFocus.New();
        focus.OnLeave += (_, _) => SaveTitle();
        title.AddController(focus);
        _detail.Append(title);
        // The info line shows the start, the length in minutes and, when present, the raw platform
        // value.
        _detail.Append(PanelKit.Muted(MeetingsService.When(m.Start) + " · " + MeetingsService.Minutes(m.Seconds) + " " + T("t_min")
            + (string.IsNullOrEmpty(m.Platform) ? "" : " · " + m.Platform), "ory-cmb-muted"));

        var bar = Wrap.New();
        bar.SetChildSpacing(8);
        bar.SetLineSpacing(8);
        bar.SetAlign(0f);
        var copy = PanelKit.Secondary(T("t_copy"), "\uF0C5", "regular");
        copy.OnClicked += (_, _) =>
        {
            // Copy, mail and file download all use the same TextAll export, with 't_'-prefixed
            // section keys.
            copy.GetClipboard().SetText(MeetingsService.TextAll(m, k => T("t_" + k)));
            Toast("✓");
        };
        var mail = PanelKit.Secondary(T("t_mail"), "\uF0E0", "regular");
        // Both parts are escaped with EscapeDataString, so a title such as 'A&B' becomes 'A%26B'
        // and cannot split the mailto query.
        mail.OnClicked += (_, _) => Browse("mailto:?subject=" + System.Uri.EscapeDataString(m.Title ?? "")
            + "&body=" + System.Uri.EscapeDataString(MeetingsService.TextAll(m, k => T("t_" + k))));
        var dl = PanelKit.Secondary(T("t_dl"), "\uF019", "solid");
        // Fire-and-forget: DownloadAsync itself catches the GException from a cancelled save
        // dialog.
        dl.OnClicked += (_, _) => { _ = DownloadAsync(m); };
        var brain = PanelKit.Secondary(m.InBrain ? T("t_inBrain") : T("t_brain"), "\uF2DB", "solid");
        // Once InBrain is true, the button shows 't_inBrain' and is disabled.
        brain.SetSensitive(!m.InBrain);
        brain.OnClicked += async (_, _) =>
        {
            // PatchAsync redraws only the list, so the detail is redrawn here to show the new
            // InBrain state.
            await PatchAsync(new JsonObject { ["no_brain"] = true });
            DrawDetail();
        };
        var del = PanelKit.Danger(T("t_del"), "\uF2ED", "regular");
        del.OnClicked += async (_, _) =>
        {
            // Deletion needs confirmation. _cur is cleared before reloading so the deleted meeting
            // is not kept as the open one.
            if (!await Ask(_page, "meet", T("t_del"), T("t_delMsg"), T("pk_del"), true)) return;
            try
            {
                await _svc.DeleteAsync(m.Key);
                _cur = null;
                await ReloadAsync(T("t_deleted"));
            }
            catch (ApiException ex) { Toast(ex.Message); }
        };
        bar.Append(copy);
        bar.Append(mail);
        // Tradução: um menu com os idiomas, cada um uma ação do grupo «mtr».
        var menu = Gio.Menu.New();
        var group = SimpleActionGroup.New();
        foreach (var (code, label) in MeetingsService.TranslateLangs)
        {
            // Each action is named 'tr_' plus the code, and its menu item points at 'mtr.tr_' plus
            // the code. That name resolves only because the group is inserted on the menu button
            // under 'mtr'.
            var action = SimpleAction.New("tr_" + code, null);
            action.OnActivate += async (_, _) =>
            {
                // The patch carries only the language code; the detail is redrawn afterwards.
                await PatchAsync(new JsonObject { ["translate"] = code });
                DrawDetail();
            };
            group.AddAction(action);
            menu.Append(label, "mtr.tr_" + code);
        }
        var tr = MenuButton.New();
        tr.SetLabel(T("tr_l"));
        tr.SetMenuModel(menu);
        tr.InsertActionGroup("mtr", group);
        bar.Append(tr);
        bar.Append(dl);
        bar.Append(brain);
        // Re-summarizing is offered only for the 'erro' state.
        if (m.State == "erro")
        {
            var redo = PanelKit.Secondary(T("t_redo"), "\uF2F1", "solid");
            redo.OnClicked += async (_, _) =>
            {
                // The button is disabled while this runs. Success reopens the meeting, which
                // redraws the detail; failure re-enables the button and shows a toast.
                redo.SetSensitive(false);
                try
                {
                    await _svc.ResummarizeAsync(m.Key);
                    await OpenMeetingAsync(m.Key);
                }
                catch (ApiException ex) { Toast(ex.Message); redo.SetSensitive(true); }
            };
            bar.Append(redo);
        }
        // The same lead card button as in the scheduled row, shown only for a positive LeadId.
        if (m.LeadId is { } mlid && mlid > 0)
        {
            var lead = PanelKit.Secondary(T("lead_card"), "\uF2C2", "regular");
            lead.OnClicked += (_, _) => _openPage("activity", MeetingsService.LeadPath(mlid));
            bar.Append(lead);
        }
        bar.Append(del);
        _detail.Append(bar);

        // Resumo editável: grava quando a digitação assenta.
        var sum = TextView.New();
        sum.SetWrapMode(Gtk.WrapMode.WordChar);
        sum.GetBuffer().SetText(m.Summary ?? "", -1);
        sum.AddCssClass("ory-cmb-tr");
        sum.SetSizeRequest(-1, 90);
        // settle holds the id of the pending 1200 ms timeout. Each buffer change removes the
        // previous timeout, so only the text as it stands 1.2 s after the last edit is sent.
        uint settle = 0;
        sum.GetBuffer().OnChanged += (buf, __) =>
        {
            if (settle != 0) GLib.Functions.SourceRemove(settle);
            // Returning false makes the timeout run only once.
            settle = GLib.Functions.TimeoutAdd(0, 1200, () =>
            {
                // settle is reset first so that the next change does not try to remove a source
                // that has already run.
                settle = 0;
                buf.GetBounds(out var start, out var end);
                var body = new JsonObject { ["resumo"] = buf.GetText(start, end, false) };
                _ = _cur?.Key == m.Key ? PatchAsync(body) : _svc.PatchAsync(m.Key, body);   // another meeting opened since: saved to its own
                return false;
            });
        };
        _detail.Append(Sec("\uF036", T("t_sum") + " " + T("t_sumHint"), sum, "solid"));

        var decisions = PanelKit.VBox(4);
        // Decisions are shown as bullets, or as a single '-' when there are none.
        if (m.Decisions is { Count: > 0 } list)
            foreach (var d in list) decisions.Append(PanelKit.Muted("• " + d, "ory-cmb-text"));
        else decisions.Append(PanelKit.Muted("-", "ory-cmb-muted"));
        _detail.Append(Sec("\uF0E3", T("t_dec"), decisions, "solid"));

        var tasks = PanelKit.VBox(0);
        // A null task list counts as empty.
        var items = m.Tasks ?? new List<MeetingTask>();
        for (var idx = 0; idx < items.Count; idx++)
        {
            // A copy of idx is taken for the handler. A for-loop variable is shared by all
            // iterations, so without the copy every checkbox would patch the final index.
            var i = idx;
            var t = items[idx];
            // Owner and due date are joined when present; for example, Who 'ops' with an empty Due
            // gives 'ops'.
            var who = string.Join(" · ", new[] { t.Who, t.Due }.Where(x => !string.IsNullOrEmpty(x)));
            var cb = CheckButton.New();
            var lab = Label.New("");
            // Done tasks are struck through, and the owner part is shown at 60% alpha.
            void Paint(bool done) => lab.SetMarkup((done ? "<s>" : "") + Esc(t.Text ?? "") + (done ? "</s>" : "")
                + (who.Length > 0 ? " <span alpha='60%'>" + Esc(who) + "</span>" : ""));
            Paint(t.Done);
            lab.SetWrap(true);
            lab.SetXalign(0f);
            cb.SetChild(lab);
            cb.SetActive(t.Done);
            cb.OnToggled += (_, _) =>
            {
                Paint(cb.GetActive());
                // The task is repainted at once, then patched by position: the third task sends
                // 'tarefa' 2 with 'feita' set to the new state.
                _ = PatchAsync(new JsonObject { ["tarefa"] = i, ["feita"] = cb.GetActive() });
            };
            cb.AddCssClass("ory-cmb-listrow");
            tasks.Append(cb);
        }
        if (items.Count == 0) tasks.Append(PanelKit.Muted("-", "ory-cmb-muted"));
        _detail.Append(Sec("\uF0AE", T("t_tasks"), tasks, "solid"));

        var eval = PanelKit.VBox(6);
        // Shows the evaluation text, or '-'. The next-step line is added only when present.
        eval.Append(PanelKit.Muted(string.IsNullOrEmpty(m.Evaluation) ? "-" : m.Evaluation, "ory-cmb-text"));
        if (!string.IsNullOrEmpty(m.NextStep))
            eval.Append(Ui.Label(T("t_next") + m.NextStep, "ory-cmb-row-title", true));
        _detail.Append(Sec("\uF005", T("t_eval"), eval, "solid"));
        _detail.Append(Sec("\uF249", T("t_notes"), PanelKit.Muted(string.IsNullOrEmpty(m.Notes) ? "-" : m.Notes, "ory-cmb-text"), "solid"));

        // Transcrição com busca: só as linhas que casam com o termo.
        var tq = SearchEntry.New();
        tq.SetPlaceholderText(T(""));
        var text = Label.New("");
        text.SetWrap(true);
        text.SetWrapMode(Pango.WrapMode.WordChar);
        text.SetXalign(0f);
        text.SetSelectable(true);
        text.AddCssClass("ory-cmb-text");
        void ShowTranscript()
        {
            // Filters the transcript line by line, culture-aware and case-insensitive. For
            // example, 'price' keeps only the lines containing it; when nothing matches, the label
            // shows '-'.
            var q = tq.GetText().Trim();
            var lines = (m.Transcript ?? "").Split('\n');
            var shown = string.Join("\n", q.Length == 0 ? lines : lines.Where(l => l.Contains(q, StringComparison.CurrentCultureIgnoreCase)));
            text.SetText(shown.Length == 0 ? "-" : shown);
        }
        tq.OnSearchChanged += (_, _) => ShowTranscript();
        ShowTranscript();
        var scroll = ScrolledWindow.New();
        // Scrolls vertically only, growing with the text up to 420 px.
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetMaxContentHeight(420);
        scroll.SetPropagateNaturalHeight(true);
        scroll.SetChild(text);
        scroll.AddCssClass("ory-cmb-tr");
        var trBox = PanelKit.VBox(8);
        trBox.Append(tq);
        trBox.Append(scroll);
        _detail.Append(Sec("\uF15C", T("t_tr"), trBox, "regular"));
    }

    private async Task DownloadAsync(Meeting m)
    {
        var dialog = FileDialog.New();
        dialog.SetInitialName(MeetingsService.FileName(m.Title));
        try
        {
            // The save dialog is rooted at the page's window. A null file or path writes nothing,
            // and the export is the same TextAll text used by copy and mail.
            var path = (await dialog.SaveAsync((Gtk.Window)_page.GetRoot()!))?.GetPath();
            if (path is not null)
                await System.IO.File.WriteAllTextAsync(path, MeetingsService.TextAll(m, k => T("t_" + k)));
        }
        catch (GLib.GException) { }   // escolha cancelada
    }

    private static Box Labeled(string label, Widget field)
    {
        // A field with its wrapping caption above it.
        var box = PanelKit.VBox(4);
        box.Append(Ui.Label(label, "ory-cmb-muted", true));
        box.Append(field);
        return box;
    }

    /// <summary>A casca dos diálogos de reunião: cabeçalho com título e fechar, corpo
    /// rolável, e a altura do diálogo acompanha o conteúdo até 680.</summary>
    private static (Adw.Dialog, Label, Box) Window(int width)
    {
        var d = Adw.Dialog.New();
        d.SetContentWidth(width);
        var title = Ui.Label("", "ory-cmb-h3", true);
        title.SetHexpand(true);
        var close = Gtk.Button.New();
        close.SetChild(Ui.Fa("\uF00D", 13d, false));
        close.AddCssClass("ory-cmb-back");
        close.OnClicked += (_, _) => d.ForceClose();
        var body = PanelKit.VBox(12);
        var page = PanelKit.VBox(14);
        Ui.Margins(page, 20, 22, 22, 22);
        page.Append(PanelKit.Row(8, PanelKit.Icon("\uF03D", 14d, "ory-cmb-accent", "solid"), title, close));
        page.Append(body);
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetPropagateNaturalHeight(true);
        scroll.SetMaxContentHeight(680);
        scroll.SetChild(page);
        d.SetChild(scroll);
        // last holds the height most recently applied. On every frame, the callback measures the
        // page at the dialog width and calls SetContentHeight only when the capped value changes;
        // a natural height of 900 gives 680, and 500 gives 500.
        var last = -1;
        page.AddTickCallback((w, clock) =>
        {
            w.Measure(Orientation.Vertical, width, out _, out var natural, out _, out _);
            var h = Math.Min(natural, 680);
            if (h != last)
            {
                last = h;
                d.SetContentHeight(h);
            }
            // Returning true keeps the callback running for the dialog's whole life.
            return true;
        });
        return (d, title, body);
    }

    /// <summary>Marcar uma reunião nova ou editar a marcada (editId).</summary>
    private async Task MeetingDialogAsync(long? editId)
    {
        ScheduledMeeting? edit = null;
        if (editId is long id)
        {
            // When editing, if the meeting cannot be loaded, the error is logged and no dialog
            // opens.
            try { edit = await _svc.ScheduledAsync(id); }
            catch (ApiException ex)
            {
                Console.Error.WriteLine($"meeting {id}: {ex.Message}");
                return;
            }
        }
        Providers prov;
        // A failed providers request falls back to Providers with all three flags false.
        try { prov = await _svc.ProvidersAsync(); }
        catch (ApiException) { prov = new Providers(false, false, false); }
        var (dialog, dtitle, body) = Window(560);
        // 'Microsoft Teams' or 'teams' gives 'teams', and 'Zoom' or 'zoom' gives 'zoom'. Anything
        // else, including a new meeting with no edit, gives 'google_meet'.
        var platform = edit?.Platform switch
        {
            "Microsoft Teams" or "teams" => "teams",
            "Zoom" or "zoom" => "zoom",
            _ => "google_meet",
        };
        // The edit form receives the loaded meeting; both forms receive the providers and the
        // normalized platform.
        if (edit is not null) BuildEditForm(dialog, dtitle, body, edit, prov, platform);
        else BuildNewForm(dialog, dtitle, body, prov, platform);
        dialog.Present(_page);
    }
}
