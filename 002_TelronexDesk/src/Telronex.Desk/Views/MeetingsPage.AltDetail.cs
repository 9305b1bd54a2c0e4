/*
 * Loads the meeting list from the service and draws it, newest first, beside a detail panel for
 * the selected meeting. It also handles task check-offs, the expandable transcript, deletion, the
 * mail dialog and translation. State is shared through fields: `_items` holds the list, `_cur` the
 * selection, `_tab` the chosen result tab, `_tr` whether the transcript is open, and
 * `_trBox`/`_trArrow`/`_trBtn`/`_trZone` widgets that every detail draw recreates. Whenever
 * `_items` or `_cur` change, `DrawList` and then `DrawDetail` are called again. Each draw clears
 * its container and rebuilds it from scratch, so no widget survives a redraw.
 */
using System.Text;
using System.Text.Json.Nodes;
using Adw;
using Gdk;
using Gio;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Meetings;
using static Telronex.Core.NetBrick;
using static Telronex.Desk.Views.Tr;

namespace Telronex.Desk.Views;

internal sealed partial class MeetingsPage : IPanelPage
{
    // Audio routing is Settings → Integrations → Google Meet (the meeting wizard
    // only warns when routing would currently block the bot).

    async Task LoadAsync()
    {
        try
        {
            // A null result is treated as an empty list, so the rest of the page never sees null.
            _items = (await _svc.ListAsync()) ?? [];
            // `Reverse` flips the list in place, so the newest meetings come first, assuming the
            // service returns oldest first.
            _items.Reverse();
            // Re-resolves the selection by key against the fresh objects, so the detail shows
            // reloaded data; `_cur` becomes null if the meeting no longer exists.
            if (_cur != null) _cur = _items.FirstOrDefault(x => x.Key == _cur.Key);
        }
        catch (ApiException) { _items = []; }
        // Drawing runs even after a failed load, so the empty state replaces stale rows.
        DrawList();
        DrawDetail();
        // Once the bot has the codes, nudge early transcript discovery (best effort).
        try { await _svc.ResyncAsync(); } catch (ApiException) { }
    }

    void DrawList()
    {
        // Rebuilds every row on each call; this is how the highlighted row follows a new
        // selection.
        Clear(_list);
        if (_items.Count == 0)
        {
            _list.Append(Label(T("empty"), "ory-panel-muted"));
            return;
        }
        foreach (var m in _items)
        {
            var tap = new GestureClick();
            // Selecting uses the list's own object, not a fresh fetch, then redraws both panes so
            // the highlight and the detail stay in step.
            tap.OnPressed += (g, n) => { _cur = m; DrawList(); DrawDetail(); };
            // Rows are marked selected by comparing keys, because `_cur` may be a different object
            // fetched separately.
            _list.Append(MeetingCell(m, _cur != null && _cur.Key == m.Key, tap));
        }
    }

    async Task OpenMeetingAsync(string key, bool goTask)
    {
        // On an API error nothing changes: no selection, no navigation, no redraw.
        try { _cur = await _svc.GetAsync(key); } catch (ApiException) { return; }
        // Navigation happens before the redraw, so the selection is already set when the tasks
        // view opens.
        if (goTask) _nav.Invoke("tasks");
        DrawList();
        DrawDetail();
    }

    Widget Card(ScheduledMeeting m)
    {
        // The whole card is clickable.
        var card = CardSurface(() => _ = OpenMeetingAsync(m.Key, false));
        var body = VBox(4);
        // An empty title falls back to the localized default heading.
        var head = Row(8, Label(m.Title == "" ? T("t_h1") : m.Title, "ory-panel-section-title", true));
        // Only these two live states get a badge; its text key is built as "ms_" plus the status.
        if (m.Status is "recording" or "joining")
            head.Append(BadgeLabel(MeetingsService.Strs.T("ms_" + m.Status), "ory-panel-badge-on"));
        head.Append(new Label(Window.RelativeTime(m.Start)) { Hexpand = true, Xalign = 1, CssClasses = ["ory-panel-muted"] });
        body.Append(head);
        // `is > 0` is false for zero and for null, so the minutes suffix is left out unless a
        // positive length is known, e.g. 30 gives "· 30 min".
        body.Append(Label(MeetingsService.FmtWhen(m.Start) + (m.Minutes is > 0 ? " · " + m.Minutes + " min" : ""), "ory-panel-muted"));
        var km = MeetingsService.Kind(m.Platform);
        var foot = Row(6, Label(km.Item1 + (m.Attendees.Length > 0 ? " · " + m.Attendees : ""), "ory-panel-muted"));
        // The AI badge is hidden for Google Meet meetings while `MeetBlocked(_gst)` reports
        // routing as blocked, even when `AiJoin` is set.
        if (m.AiJoin && !(m.Platform == MeetingsService.GoogleMeet && MeetingsService.MeetBlocked(_gst)))
            foot.Append(BadgeLabel(_ai + (m.Status == "done" ? MeetingsService.AiNotetakerWrote : string.Empty), "ory-panel-badge-on"));
        body.Append(foot);
        card.Append(body);
        return card;
    }

    void DrawDetail()
    {
        Clear(_detail);
        // The error label is hidden on every draw; nothing in this method shows it again.
        _err.Visible = false;
        // With no selection the pane shows a centered empty state whose button opens the meeting
        // wizard.
        if (_cur == null)
        {
            var em = VBox(14);
            em.SetValign(Align.Center);
            em.SetHalign(Align.Center);
            // Requests a 360-pixel width; -1 leaves the height at its natural size.
            em.SetSizeRequest(360, -1);
            var mic = PanelKit.Icon("\ue3e8", 64, "ory-lock-icon"); // mic (brand)
            mic.SetHalign(Align.Center);
            em.Append(mic);
            var t = Label(T("empty_t"), "ory-lock-title", true);
            t.SetJustify(Justification.Center);
            t.SetHalign(Align.Center);
            em.Append(t);
            var s = Label(T("empty_s"), "ory-lock-text");
            s.SetJustify(Justification.Center);
            s.SetWrap(true);
            s.SetHalign(Align.Center);
            em.Append(s);
            var addBtn = Secondary(T("empty_a"), "\uF067");
            addBtn.SetHalign(Align.Center);
            addBtn.OnClicked += (_, _) => OpenWizard();
            em.Append(addBtn);
            _detail.Append(em);
            return;
        }

        var m = _cur;
        var stack = VBox(8);
        var title = Ui.Label(m.Title == "" ? T("t_h1") : m.Title, "ory-panel-section-title", true);
        title.SetHexpand(true);
        stack.Append(title);

        var km = MeetingsService.Kind(m.Platform);
        var metaRow = Row(6, Icon(km.Item2, 11), Muted(km.Item1, "ory-cmb-muted"));
        metaRow.Append(Muted("·", "ory-cmb-muted"));
        metaRow.Append(Muted(MeetingsService.FmtWhen(m.Start) + (m.Minutes is > 0 ? " · " + m.Minutes + " min" : ""), "ory-cmb-muted"));
        if (m.Attendees.Length > 0) { metaRow.Append(Muted("·", "ory-cmb-muted")); metaRow.Append(Muted(m.Attendees, "ory-cmb-muted")); }
        stack.Append(metaRow);
        if (m.Status is "recording" or "joining")
            stack.Append(Ui.Label(MeetingsService.Strs.T("ms_" + m.Status), "ory-panel-badge-on"));

        // The error text is shown only when the status is "error" and a message is present.
        if (m.Status == "error" && m.Error != "")
        {
            var err = Ui.Label(MeetingsService.FriendlyError(m.Error, A(m.Link), G("add", null), A(m.Platform)), "ory-cmb-danger");
            err.SetXalign(0);
            stack.Append(err);
        }

        if (!string.IsNullOrEmpty(m.Link))
            stack.Append(new Label(m.Link) { Xalign = 0, Selectable = true, Ellipsize = Pango.EllipsizeMode.End, CssClasses = ["ory-cmb-link"] });

        if (!string.IsNullOrEmpty(m.Cal))
            stack.Append(Label(G("syn", null), "ory-panel-muted"));

        // Only finished meetings get the result tabs: summary, the `_trLang` translation and
        // feedback.
        if (m.Status == "done")
        {
            var swap = new Gtk.StackSwitcher { CssClasses = ["ory-segmented"] };
            var tstack = Gtk.Stack.New();
            swap.SetStack(tstack);
            void Tab(string titleKey, Widget w) { var p = tstack.AddTitled(w, null, G(titleKey, null)); p.SetIconName(null); }
            Tab("seg_sum", MeetingsService.Markdown(m.Content));
            // The translation widget is also stored in `_trBtn`, so the copy handler can be
            // attached to it.
            Tab("seg_tsr", _trBtn = MeetingsService.Markdown(m.Translations.GetValueOrDefault(_trLang), _trLang));
            Tab("seg_fr", MeetingsService.Markdown(m.Feedback));
            _trBtn.SetFocusable(true);
            AttachCopy(_trBtn);
            tstack.SetVhomogeneous(false);
            // Restores the last chosen tab, so a redraw does not jump back to the first one.
            tstack.SetVisibleChildName(_tab);
            // Records tab changes in `_tab`, falling back to "summary" when the stack reports no
            // name.
            tstack.NotifyProperty("visible-child-name", (_, _) => _tab = tstack.GetVisibleChildName() ?? "summary");

            var switcherRow = Row(8, swap);
            switcherRow.Append(Icon("\uF1AB", 13));
            var trZone = _trZone = Row(4);
            switcherRow.Append(trZone);
            switcherRow.Append(new Label(T("meeting")) { Hexpand = true, Xalign = 1, CssClasses = ["ory-panel-muted"] });
            // The copy text is fixed at draw time: Content "A" with Feedback "B" gives
            // "A\n\n---\n\nB", and with no feedback it is just "A".
            var copyText = new StringBuilder(m.Content);
            if (!string.IsNullOrEmpty(m.Feedback)) copyText.Append("\n\n---\n\n").Append(m.Feedback);
            var copyBtn = new Button { CssClasses = ["flat", "ory-panel-icon-btn"], TooltipText = T("copy") };
            copyBtn.SetChild(Icon("\uF0C5", 13));
            var toastMsg = T("copied");
            copyBtn.OnClicked += (_, _) => { CopyText(copyText.ToString()); Toast(toastMsg); };
            switcherRow.Append(copyBtn);
            stack.Append(switcherRow);
            stack.Append(tstack);
            var actions = Row(6);
            var redoBtn = Secondary(T("redo"));
            redoBtn.OnClicked += async (_, _) =>
            {
                // The button is disabled and relabeled until the reload below rebuilds the pane
                // with a fresh button.
                redoBtn.SetSensitive(false);
                SetText(redoBtn, T("t_redoing"));
                // A failure is only logged; the reload still runs, so the pane shows whatever the
                // server now holds.
                try { await _svc.ResummarizeAsync(m.Key); } catch (ApiException e) { Console.Error.WriteLine("resummarize: " + e.Message); }
                await LoadAsync();
                // Re-fetches this meeting after the list reload, so it stays selected with its new
                // summary.
                await OpenMeetingAsync(m.Key, false);
            };
            actions.Append(redoBtn);
            // A null `Replay` counts as empty; the local-mail button appears only when it contains
            // 1, and the AI button below only when it contains 7.
            if ((m.Replay ?? []).Contains(1)) { var b = Secondary(T("reg.local")); b.OnClicked += (_, _) => MailDialog(m, m.LocalMail, m.LocalFollowUp); actions.Append(b); }
            if ((m.Replay ?? []).Contains(7)) { var b = Secondary(T("reg.ai")); b.OnClicked += (_, _) => MailDialog(m, m.AiReply, m.AiFollowUp); actions.Append(b); }
            stack.Append(actions);
        }
        else
        {
            // Meetings that are not finished get an empty row in place of the tabs and actions.
            var srow = Row(8);
            stack.Append(srow);
        }

        if (m.Tasks is { Count: > 0 })
        {
            stack.Append(new Gtk.Separator(Orientation.Horizontal));
            stack.Append(new Label(T("tasks_t")) { CssClasses = ["ory-panel-section-title"], Xalign = 0 });
            for (var i = 0; i < m.Tasks.Count; i++)
            {
                var t = m.Tasks[i];
                var cb = new CheckButton { Active = t.Done };
                // The name shown is `Person`, else `Owner`, else empty, in which case no name span
                // or avatar is added.
                var who = t.Person ?? t.Owner ?? "";
                var lab = new Label { Xalign = 0, Hexpand = true, Wrap = true };
                void SetLab(bool done)
                {
                    // Text and name are escaped before going into Pango markup; done tasks are
                    // wrapped in strikethrough tags.
                    lab.SetMarkup((done ? "<s>" + Esc(t.Text ?? "") + "</s>" : Esc(t.Text ?? "")) +
                                  (who.Length > 0 ? "  <span size='small' foreground='#8a8f9e'>" + Esc(who) + "</span>" : ""));
                }
                SetLab(t.Done);
                // Copies the loop index, so each toggle handler keeps its own position rather than
                // the loop's final value.
                var idx = i;
                cb.OnToggled += (_, _) =>
                {
                    // Edits `_cur`'s task list rather than the captured meeting, and returns when
                    // nothing is selected.
                    var list = _cur?.Tasks; if (list == null) return;
                    // Tasks are replaced with a `with` copy, not mutated, so the list slot is
                    // overwritten.
                    list[idx] = list[idx] with { Done = cb.Active };
                    SetLab(cb.Active);
                    // Sends the whole task list, not just the changed item, without awaiting the
                    // result.
                    _ = PatchAsync(MeetingsService.TasksBody(list));
                };
                var row = Row(8, cb, lab);
                if (!string.IsNullOrEmpty(who)) { var av = Avatar(null, 24, who); av.SetTooltipText(who); row.Prepend(av); }
                stack.Append(row);
            }
        }

        // Transcript (expandable).
        {
            stack.Append(new Gtk.Separator(Orientation.Horizontal));
            var trBtn = Button.NewWithLabel(T("tr_toggle"));
            trBtn.AddCssClass("flat");
            trBtn.SetFocusable(false);
            _trArrow = Label("\u203A", "ory-panel-chevron-sub");
            var trInner = VBox(4);
            trInner.Append(new Label(T("tr_t")) { CssClasses = ["ory-panel-section-title"], Xalign = 0 });
            var trRead = Row(8, glyph: "\uF2C2").Then(r => r.Append(new Label(T("tr_reading")) { CssClasses = ["ory-panel-muted"] }));
            _trBox = trInner;
            // The transcript box starts hidden on every draw; it is filled only when opened.
            _trBox.SetVisible(false);
            void LoadTranscript()

            {
                var bx = _trBox;
                // Clears the box and shows a "reading" row until the fetch completes.
                PanelKit.Clear(bx);
                trRead = Row(8, glyph: "\uF2C2").Then(r => r.Append(new Label(T("tr_reading")) { CssClasses = ["ory-panel-muted"] }));
                bx.Append(trRead);
                // The continuation runs on the UI synchronization context, so it can touch widgets
                // directly.
                _svc.TranscriptAsync(m.Key, default).ContinueWith(ct =>
                {
                    // A failed or cancelled fetch is treated as no lines.
                    var lines = ct.IsCompletedSuccessfully ? ct.Result : [];
                    // Drops the result if another meeting was selected while the fetch was
                    // running.
                    if (_cur?.Key != m.Key || bx is null) return;

                    PanelKit.Clear(bx);
                    foreach (var l in lines)
                    {
                        var row = Row(8);
                        row.Append(new Label(l.Speaker ?? T("tr_unknown")) { CssClasses = ["ory-panel-section-title"], Xalign = 0 });
                        var text = new Label(l.Text) { Xalign = 0, Hexpand = true, Wrap = true };
                        row.Append(text);
                        bx.Append(row);
                    }
                    // A null event list counts as empty.
                    var cn = MeetingsService.CriticalNotices(m.Events ?? []).ToList();
                    if (cn.Count > 0)
                    {
                        bx.Append(new Gtk.Separator(Orientation.Horizontal));
                        bx.Append(new Label(T("ntc_t")) { CssClasses = ["ory-panel-section-title"], Xalign = 0 });
                        // Notices from "translate" or "transcript" are not listed one by one; they
                        // produce a single header from `Bullets(m)`, whose first entry is the
                        // warning and the rest follow with "·".
                        var why = cn.Any(c => c.Source is "translate" or "transcript");
                        if (why)
                        {
                            var bl = MeetingsService.Bullets(m);
                            var head = Row(6, Icon("\uF071", 11, "ory-cmb-danger", "solid"), Label(bl[0], "ory-cmb-danger"));
                            if (bl.Length > 1) foreach (var s in bl[1..]) head.Append(Label("· " + Esc(s), "ory-panel-muted"));
                            bx.Append(head);
                        }
                        foreach (var c in cn)
                        {
                            if (c.Source is "translate" or "transcript") continue;
                            // Each other notice is prepended, so notices sit above the transcript
                            // in reverse order; a timestamp such as "[14:05:09] " is added only
                            // when `At` is set.
                            bx.Prepend(Label((c.At is { } a ? $"[{a.ToLocalTime():HH:mm:ss}] " : "") + MeetingsService.FriendlyNotice(c), "ory-cmb-danger"));
                        }
                    }
                    // The empty message appears only when there are neither lines nor notices.
                    if (lines.Count == 0 && cn.Count == 0) bx.Append(Label(T("tr_empty"), "ory-panel-muted"));
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            trBtn.OnClicked += (_, _) =>
            {
                _tr = !_tr;
                _trArrow.SetText(_tr ? "\u2304" : "\u203A");
                _trBox.SetVisible(_tr);
                // The transcript is fetched again each time it is opened, not cached.
                if (_tr) LoadTranscript();
            };
            var trHead = Row(6, trBtn);
            trHead.Append(_trArrow);
            stack.Append(trHead);
            stack.Append(_trBox);
        }

        var delete = Secondary(T("mt_cancel"));
        delete.OnClicked += async (_, _) =>
        {
            // Returns without change if the user does not confirm.
            if (!await PanelKit.ConfirmAsync(_page, T("t_delq"), T("t_del"), T("mt_cancel"))) return;
            // A failed delete is only logged; the meeting is still removed locally below.
            try { await _svc.DeleteAsync(m.Key); } catch (ApiException e) { Console.Error.WriteLine("meeting delete: " + e.Message); }

            // Drop it from the list and refresh the panel; reload when nothing is left.
            _items.RemoveAll(x => x.Key == m.Key);
            _cur = null;
            DrawList();
            DrawDetail();
            // Reloads from the server only after the last local item is removed.
            if (_items.Count == 0) _ = LoadAsync();
        };
        stack.Append(delete);
        _detail.Append(stack);
    }

    async void MailDialog(ScheduledMeeting m, string? mail, string? fu)
    {
        // Markdown (incl. links) for comfortable reading; plain text stays copyable.
        var body = MeetingsService.Markdown(mail ?? "");
        // The follow-up section is added only when `fu` has non-blank text.
        if (!string.IsNullOrWhiteSpace(fu)) { body.Append(new Label(T("reg.fup")) { CssClasses = ["ory-panel-section-title"], Xalign = 0 }); body.Append(MeetingsService.Markdown(fu!)); }
        string? tpl = null, tplFu = null;
        // Picks the first template language whose assembled content yields text other than "",
        // keeping its code in `tpl` and that text in `tplFu`.
        foreach (var l in MeetingsService.ContentTemplateLangs)
        {
            // Stops, without opening the dialog, if the selection changed meanwhile.
            if (_cur?.Key != m.Key) return;
            var r = m.Replay ?? [];
            var mt = MeetingsService.Markdown(m.Translations.GetValueOrDefault(l.Code), l.Code);
            // Translated local mail is added only when `Replay` contains 5 and a non-blank entry
            // exists for this language; AI replies below need 9.
            if (r.Contains(5) && !string.IsNullOrWhiteSpace(m.LocalMailTr.GetValueOrDefault(l.Code)))
            { mt.Append(Label(T("reg.local"), "ory-cmb-section-label")); mt.Append(MeetingsService.Markdown(m.LocalMailTr[l.Code])); var f = m.LocalFollowUpTr.GetValueOrDefault(l.Code); if (!string.IsNullOrWhiteSpace(f)) { mt.Append(new Label(T("reg.fup")) { CssClasses = ["ory-panel-section-title"], Xalign = 0 }); mt.Append(MeetingsService.Markdown(f)); } }
            if (r.Contains(9) && !string.IsNullOrWhiteSpace(m.AiReplyTr.GetValueOrDefault(l.Code)))
            { mt.Append(Label(T("reg.ai"), "ory-cmb-section-label")); mt.Append(MeetingsService.Markdown(m.AiReplyTr[l.Code])); var f = m.AiFollowUpTr.GetValueOrDefault(l.Code); if (!string.IsNullOrWhiteSpace(f)) { mt.Append(new Label(T("reg.fup")) { CssClasses = ["ory-panel-section-title"], Xalign = 0 }); mt.Append(MeetingsService.Markdown(f)); } }
            if (MeetingsService.ContentTemplateText(mt) is not "") { tpl = l.Code; tplFu = MeetingsService.ContentTemplateText(mt); break; }
        }
        // The title uses the AI label only when `mail` equals `m.AiReply` as a string; otherwise
        // it uses the local label.
        Telronex.Desk.Views.Ui.ConfirmModal(_page, mail == m.AiReply ? T("reg.ai") : T("reg.local"), content =>
        {
            content.Append(Label(T("reg.hint"), "ory-cmb-text"));
            if (tpl is not null) content.Append(Label(T("tpl_").Replace("{l}", MeetingsService.LangName(tpl)), "ory-cmb-muted"));
            content.Append(body);
        }, T("reg.copy"), null, _ =>
        {
            // When a template language was found, `tplFu` is set with it, so the copy becomes e.g.
            // "X\n\n---\n\nY" for template text "X" and mail "Y"; otherwise it is the mail alone.
            var copy = mail == m.AiReply && tpl == MeetingsService.TranslateTo && tplFu is not null
                ? tplFu + "\n\n---\n\n" + mail
                : tpl is null ? mail! : tplFu is not null ? tplFu + "\n\n---\n\n" + mail : mail!;
            CopyText(copy);
            Toast(T("copied"));
        });
    }

    // Translate title and mail text, then show them in the mail dialog.
    async void TranslateAsync(string code)
    {
        // Captures the selection first, so a later change of `_cur` does not affect which meeting
        // is translated.
        var m = _cur;
        if (m == null) return;
        Toast(T("tr_wait"));
        try
        {
            // An empty title is replaced by the default heading, and the mail text is built with
            // keys prefixed "t_".
            var (title, text) = await _svc.TranslateAsync(m.Key, code, string.IsNullOrEmpty(m.Title) ? T("t_h1") : m.Title, MeetingsService.MailText(m, k => T("t_" + k)));
            // Title and text are joined by a blank line, with no follow-up, and passed to the mail
            // dialog.
            MailDialog(m, title + "\n\n" + text, null);
        }
        catch (ApiException e) { Console.Error.WriteLine("meeting translate: " + e.Message); Toast(T("tr_err")); }
    }
}
