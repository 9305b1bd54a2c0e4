/*
 * Drives the new-meeting and edit-meeting dialog by rebuilding one shared body box and title label
 * in place. BuildNewForm shows a card per platform; a click opens MeetingForm when prov has the
 * platform, or ConnectPlatform otherwise, whose back button returns to the cards. BuildEditForm
 * goes straight to MeetingForm. MeetingForm validates its fields and creates or updates the
 * meeting through _svc; after a create it hands the result to ShowResult, which replaces the form.
 * Each step clears body first, so the dialog shows one stage at a time.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Meetings;
using Label = Gtk.Label;

namespace Telronex.Desk.Views;

/// <summary>The meeting dialog's forms (joined from the left-out Desktop/Views/MeetingsPage.cs
/// CreateFlow/CreateForm/PlatformPick and telronex-desk/Views/MeetingsPage.Wizard.cs): pick a
/// platform, connect it or fill in the meeting, and the card of the created meeting.</summary>
internal sealed partial class MeetingsPage
{
    /// <summary>A new meeting: the platforms to pick from; a connected one opens the form, another
    /// one the way to connect it.</summary>
    private void BuildNewForm(Adw.Dialog dialog, Label dtitle, Box body, Providers prov, string platform)
    {
        // The title is reset and body emptied on every call, so returning from ConnectPlatform
        // rebuilds the cards instead of stacking a second row.
        dtitle.SetText(T("pk_h"));
        PanelKit.Clear(body);
        body.Append(PanelKit.Muted(T("pk_pick"), "ory-cmb-muted"));
        var platRow = PanelKit.Row(10);
        platRow.SetHomogeneous(true);
        foreach (var (id, nm, slug, _) in MeetingsService.Platforms)
        {
            var cb = PanelKit.VBox(8);
            var logo = PlatformIcon(id, 24);
            logo.SetHalign(Align.Center);
            cb.Append(logo);
            var name = Ui.Label(nm, "ory-cmb-row-title", true);
            name.SetXalign(0.5f);
            name.SetJustify(Justification.Center);
            cb.Append(name);
            // This only picks the state text; the click handler asks prov again when the card is
            // pressed.
            var on = prov.Has(id);
            var state = Ui.Label(T(on ? "pkc_on" : "pkc_off"), on ? "ory-cmb-ok" : "ory-cmb-muted", false);
            state.SetXalign(0.5f);
            cb.Append(state);
            var card = Button.New();
            card.SetChild(cb);
            card.AddCssClass("ory-cmb-plat");
            // platform marks one card; ConnectPlatform's back button passes the platform it
            // showed, so that card stays highlighted.
            if (id == platform) card.AddCssClass("on");
            var k = id;
            var s = slug;
            card.OnClicked += (_, _) =>
            {
                if (prov.Has(k)) MeetingForm(dialog, dtitle, body, prov, k, null);
                else ConnectPlatform(dialog, dtitle, body, prov, k, nm, s);
            };
            platRow.Append(card);
        }
        body.Append(platRow);
    }

    /// <summary>A platform that is not connected: back to the choice, or to its connector.</summary>
    private void ConnectPlatform(Adw.Dialog dialog, Label dtitle, Box body, Providers prov, string p, string plabel, string slug)
    {
        dtitle.SetText(T("pk_h") + " · " + plabel);
        PanelKit.Clear(body);
        var nf = PlatformIcon(p, 30);
        nf.SetHalign(Align.Center);
        body.Append(nf);
        var info = Ui.Label(A(T("pk_how")).Replace("{p}", plabel), "ory-cmb-text", true);
        info.SetXalign(0.5f);
        info.SetJustify(Justification.Center);
        body.Append(info);
        var back = PanelKit.Secondary(T("pkc_back"), null, "solid");
        back.OnClicked += (_, _) => BuildNewForm(dialog, dtitle, body, prov, p);
        var go = PanelKit.Primary(T("pka_con").Replace("{p}", plabel), null, "solid");
        // The dialog is closed before _openPage switches to the integrations page at
        // /integrations/ plus the platform's slug.
        go.OnClicked += (_, _) => { dialog.ForceClose(); _openPage("integrations", "/integrations/" + slug); };
        var nav = PanelKit.Row(10, back, go);
        nav.SetHalign(Align.Center);
        body.Append(nav);
    }

    /// <summary>Editing a scheduled meeting: the form, filled in.</summary>
    private void BuildEditForm(Adw.Dialog dialog, Label dtitle, Box body, ScheduledMeeting edit, Providers prov, string platform)
        => MeetingForm(dialog, dtitle, body, prov, platform, edit);

    /// <summary>The form: title, link (a platform not connected), date and time, guests as chips
    /// with a people search, notes, the AI switch with its lead time, and save.</summary>
    private void MeetingForm(Adw.Dialog dialog, Label dtitle, Box body, Providers prov, string platform, ScheduledMeeting? edit)
    {
        // Google Meet never counts as auto and never gets a link field, whatever prov reports. The
        // meet and auto flags decide which rows appear and what is validated and sent.
        var meet = platform == "google_meet";
        // A connected provider creates the meeting itself; otherwise the link is entered by hand.
        var auto = !meet && prov.Has(platform);
        var kind = MeetingsService.PlatformName(platform);
        dtitle.SetText(edit == null ? T("pk_h") + " · " + kind : T("edt_h"));
        PanelKit.Clear(body);

        // An edit starts from the meeting's start as Local converts it. A new meeting starts an
        // hour from now, cut down to the full hour: for example, 14:37 becomes 15:37 and then
        // 15:00.
        var base0 = MeetingsService.Local(edit?.Start) ?? DateTime.Now.AddHours(1);
        if (edit == null) base0 = new DateTime(base0.Year, base0.Month, base0.Day, base0.Hour, 0, 0);
        var title = PanelKit.Entry("", edit?.Title ?? "");
        body.Append(Labeled(T("mt_t"), title));
        var link = PanelKit.Entry("https://", edit?.Link ?? "");
        // The link entry is built in every case but is shown, validated and sent only for a
        // platform that is neither Meet nor auto.
        if (!meet && !auto)
        {
            body.Append(Labeled(T("pk_link").Replace("{p}", kind), link));
            var connect = Button.NewWithLabel(T("pka_con").Replace("{p}", kind));
            connect.AddCssClass("ory-cmb-linkbtn");
            connect.SetHalign(Align.Start);
            // The slug is "zoom" for Zoom and "microsoft-teams" for any other platform reaching
            // this branch.
            connect.OnClicked += (_, _) => { dialog.ForceClose(); _openPage("integrations", "/integrations/" + (platform == "zoom" ? "zoom" : "microsoft-teams")); };
            body.Append(connect);
        }
        if (auto) body.Append(PanelKit.Row(6, PanelKit.Icon("\uF058", 12, "ory-cmb-ok", "solid"), PanelKit.Muted(T("pka_auto").Replace("{p}", kind), "ory-cmb-muted")));

        var (when, dateGet) = PanelKit.DateButton(base0);
        var hour = SpinButton.NewWithRange(0, 23, 1);
        hour.SetValue(base0.Hour);
        var minute = SpinButton.NewWithRange(0, 55, 5);
        // The minute spinner steps by 5 from 0 to 55, so an existing minute is cut down to a
        // multiple of 5; for example, 37 shows as 35.
        minute.SetValue(base0.Minute - (base0.Minute % 5));
        var dur = DropDown.NewFromStrings([.. MeetingsService.Durations.Select(x => x.ToString(CultureInfo.InvariantCulture))]);
        // With no edit, 30 minutes is looked up. A length missing from Durations gives IndexOf -1,
        // which Math.Max turns into the first entry.
        dur.SetSelected((uint)Math.Max(0, Array.IndexOf(MeetingsService.Durations, edit?.Minutes ?? 30)));
        var row2 = PanelKit.Row(10, Labeled(T("mt_d"), when), Labeled(T("mt_h"), PanelKit.Row(4, hour, Ui.Label(":", "ory-cmb-text", false), minute)), Labeled(T("mt_m"), dur));
        row2.SetHomogeneous(true);
        body.Append(row2);

        // Guests: the e-mails become chips with an x; anything else in the attendees is kept as is.
        var guests = new List<string>();
        var keep = new List<string>();
        // Entries that pass IsEmail are lowercased into guests and become removable chips. All
        // others go unchanged into keep and are appended after the guests when saving.
        foreach (var part in edit?.Guests ?? [])
        {
            if (MeetingsService.IsEmail(part)) guests.Add(part.ToLowerInvariant());
            else keep.Add(part);
        }
        var chipsBox = PanelKit.VBox(0);
        var gin = PanelKit.Entry("email@…", "");
        var hits = PanelKit.VBox(2);
        // The source is replaced on each search, so starting a new query cancels the delay or
        // request of the one before.
        var cts = new CancellationTokenSource();

        // Rebuilds all chips from guests on each call; a chip's click removes its e-mail and calls
        // RenderChips again to redraw the list.
        void RenderChips()
        {
            PanelKit.Clear(chipsBox);
            var wrap = Wrap.New();
            wrap.SetChildSpacing(6);
            wrap.SetLineSpacing(6);
            wrap.SetAlign(0f);
            foreach (var g in guests.ToList())
            {
                var chip = Button.New();
                chip.SetChild(PanelKit.Row(6, Label.New(g), Ui.Fa("\uF00D", 9, false)));
                chip.AddCssClass("ory-cmb-chip");
                chip.AddCssClass("on");
                chip.OnClicked += (_, _) =>
                {
                    guests.Remove(g);
                    RenderChips();
                };
                wrap.Append(chip);
            }
            chipsBox.Append(wrap);
        }

        // The text is trimmed and lowercased before checking, so the same e-mail typed with other
        // case or spaces counts as a duplicate. Returns true only when a guest was added, which
        // tells callers to clear the entry.
        bool AddGuest(string email)
        {
            email = email.Trim().ToLowerInvariant();
            if (!MeetingsService.IsEmail(email) || guests.Contains(email)) return false;
            guests.Add(email);
            RenderChips();
            return true;
        }

        // Searching waits for two characters, then waits 200 ms before asking PeopleAsync, so fast
        // typing cancels earlier requests. Cancellation and API or HTTP errors end the search
        // silently, leaving hits empty. People without an e-mail, or already among the guests, are
        // not offered.
        gin.OnChanged += async (_, _) =>
        {
            var q = gin.GetText().Trim();
            PanelKit.Clear(hits);
            if (q.Length < 2) return;
            cts.Cancel();
            cts = new CancellationTokenSource();
            try
            {
                await Task.Delay(200, cts.Token);
                var found = await _svc.PeopleAsync(q, cts.Token);
                foreach (var hit in found.Where(p => !string.IsNullOrEmpty(p.Email) && !guests.Contains(p.Email.ToLowerInvariant())))
                {
                    // A hit with a name reads as the name followed by the e-mail in angle
                    // brackets; without a name, it shows the e-mail alone.
                    var pick = Button.NewWithLabel(string.IsNullOrEmpty(hit.Name) ? hit.Email! : hit.Name + " <" + hit.Email + ">");
                    pick.AddCssClass("ory-cmb-linkbtn");
                    pick.SetHalign(Align.Start);
                    var email = hit.Email!;
                    pick.OnClicked += (_, _) =>
                    {
                        AddGuest(email);
                        gin.SetText("");
                        PanelKit.Clear(hits);
                    };
                    hits.Append(pick);
                }
            }
            catch (Exception e) when (e is ApiException or OperationCanceledException or HttpRequestException)
            {
            }
        };
        gin.OnActivate += (_, _) =>
        {
            // The entry is cleared only when the text was accepted, so an invalid or duplicate
            // address stays there for correcting.
            if (AddGuest(gin.GetText()))
            {
                gin.SetText("");
                PanelKit.Clear(hits);
            }
        };
        RenderChips();
        var guestBox = PanelKit.VBox(6);
        guestBox.Append(chipsBox);
        guestBox.Append(gin);
        guestBox.Append(hits);
        body.Append(Labeled(T("mt_g"), guestBox));

        var notes = TextView.New();
        notes.SetWrapMode(WrapMode.WordChar);
        notes.GetBuffer().SetText(edit?.Notes ?? "", -1);
        notes.AddCssClass("ory-cmb-tr");
        notes.SetSizeRequest(-1, 64);
        body.Append(Labeled(T("mt_n"), notes));

        var ai = CheckButton.New();
        var aiStack = PanelKit.VBox(2);
        aiStack.Append(Ui.Label(A(T("bt_on")), "ory-cmb-row-title", true));
        ai.SetChild(aiStack);
        // The switch starts on for a new meeting and as the meeting had it for an edit. It is
        // always off on Meet while MeetBlocked reports true for _gst.
        ai.SetActive((edit?.AiJoin ?? true) && !(meet && MeetingsService.MeetBlocked(_gst, true)));
        var chk = Box.New(Orientation.Vertical, 6);
        var lead = DropDown.NewFromStrings([T("lead_5"), T("lead_0")]);
        // Row 0 is lead_5 and row 1 is lead_0. A stored lead of 0 minutes selects row 1 and any
        // other value selects row 0; saving maps row 1 back to 0 and row 0 to 5.
        lead.SetSelected((uint)((edit?.AiLeadMin ?? 5) == 0 ? 1 : 0));
        var leadRow = PanelKit.Row(8, PanelKit.Muted(A(T("lead_l")), "ory-cmb-muted"), lead);
        leadRow.SetVisible(ai.GetActive());
        // Meet gate: the AI can't join a Google Meet until its Google account is connected.
        var gblk = PanelKit.VBox(4);
        gblk.SetVisible(false);
        gblk.Append(Ui.Label(T("gblk").Replace("{a}", _ai), "ory-cmb-danger", true));
        var ggo = Button.NewWithLabel(G("go"));
        ggo.AddCssClass("ory-cmb-linkbtn");
        ggo.SetHalign(Align.Start);
        ggo.OnClicked += async (_, _) =>
        {
            dialog.ForceClose();
            await ConnectGoogleAsync(null);
        };
        gblk.Append(ggo);
        // Turning the switch on for a blocked Meet sets it back off, which runs this handler again
        // through the else branch and clears chk, and then shows the gate block. On an unblocked
        // Meet, AccCheckAsync fills chk; any other change clears chk. The lead row follows the
        // switch's final state.
        ai.OnToggled += (_, _) =>
        {
            if (ai.GetActive() && meet && MeetingsService.MeetBlocked(_gst, true))
            {
                ai.SetActive(false);
                gblk.SetVisible(true);
            }
            else if (ai.GetActive() && meet)
            {
                _ = AccCheckAsync(chk, dialog.ForceClose);
            }
            else
            {
                PanelKit.Clear(chk);
            }
            leadRow.SetVisible(ai.GetActive());
        };
        body.Append(ai);
        body.Append(chk);
        body.Append(gblk);
        body.Append(leadRow);

        // err and errLink stay hidden until ShowError fills them; every call in this form passes
        // only a text, so errLink stays hidden here.
        var err = Ui.Label("", "ory-cmb-danger", true);
        err.SetVisible(false);
        body.Append(err);
        var errLink = Button.NewWithLabel("");
        errLink.AddCssClass("ory-cmb-linkbtn");
        errLink.SetHalign(Align.Start);
        errLink.SetVisible(false);
        body.Append(errLink);
        var go = PanelKit.Primary(edit == null ? T("mt_go") : T("edt_save"), edit == null ? "\uF03D" : "\uF0C7", "solid");
        go.SetHalign(Align.End);
        body.Append(go);

        string? errSlug = null;
        errLink.OnClicked += (_, _) => { dialog.ForceClose(); _openPage("integrations", "/integrations/" + errSlug); };
        void ShowError(string text, string? linkText = null, string? slug = null)
        {
            err.SetText(text);
            err.SetVisible(true);
            errSlug = slug;
            errLink.SetLabel(linkText ?? "");
            errLink.SetVisible(linkText != null);
        }

        go.OnClicked += async (_, _) =>
        {
            // A valid address still typed in the entry is added first, so it counts for the guest
            // check below.
            if (MeetingsService.IsEmail(gin.GetText())) AddGuest(gin.GetText());
            // start is the chosen calendar day plus the spinners; for example, hour 9 and minute
            // 30 give that day at 09:30.
            var start = dateGet().Date.AddHours(hour.GetValue()).AddMinutes(minute.GetValue());
            // Checks run in the order title, guests, link, and the first failure shows its message
            // and stops the save.
            if (title.GetText().Trim().Length == 0)
            {
                ShowError(T("mt_need"));
                return;
            }
            if (guests.Count == 0)
            {
                ShowError(T("need_guest"));
                return;
            }
            // The link must be http or https followed only by non-space characters, so a pasted
            // link containing a space is refused.
            if (!meet && !auto && !Regex.IsMatch(link.GetText().Trim(), @"^https?://\S+$", RegexOptions.IgnoreCase))
            {
                ShowError(T("pk_bad").Replace("{p}", kind));
                return;
            }
            // The selected row is clamped to the last index, so an out-of-range selection uses the
            // last entry of Durations instead of overrunning the array.
            var minutes = MeetingsService.Durations[(int)Math.Min(dur.GetSelected(), (uint)(MeetingsService.Durations.Length - 1))];
            var leadMinutes = lead.GetSelected() == 1 ? 0 : 5;
            // Guests come first, then the kept non-email entries, joined with ", ".
            var all = string.Join(", ", guests.Concat(keep));
            var buffer = notes.GetBuffer();
            buffer.GetBounds(out var first, out var last);
            var text = buffer.GetText(first, last, false);
            var withLink = meet || auto ? null : link.GetText().Trim();
            // The button is disabled during the request. It is enabled again after a failed edit,
            // and once a create returns with any outcome.
            go.SetSensitive(false);
            if (edit != null)
            {
                try
                {
                    // On success, the dialog closes, a toast confirms the update and the upcoming
                    // list reloads; on failure, the error shows in the form.
                    await _svc.UpdateAsync(edit.Id, title.GetText(), start, minutes, text, all, leadMinutes, withLink, ai.GetActive());
                    dialog.ForceClose();
                    Toast(T("edt_ok"));
                    await UpcomingAsync();
                }
                catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
                {
                    Console.Error.WriteLine("meeting update: " + e.Message);
                    ShowError(T("mt_fail"));
                    go.SetSensitive(true);
                }
                return;
            }
            MeetOutcome outcome;
            MeetCreated created;
            try
            {
                (outcome, created) = await _svc.CreateAsync(title.GetText(), start, minutes, all, text, ai.GetActive(),
                    leadMinutes, platform, withLink);
                // The assistant switch goes separately, as on an edit.
                if (outcome == MeetOutcome.Scheduled && created.Id is long made)
                {
                    // A failure here is only logged; the created meeting is still shown as
                    // scheduled.
                    try { await _svc.SetAiAsync(made, ai.GetActive()); }
                    catch (Exception ae) when (ae is ApiException or HttpRequestException or TaskCanceledException) { Console.Error.WriteLine("meeting ai: " + ae.Message); }
                }
            }
            catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
            {
                Console.Error.WriteLine("meeting create: " + e.Message);
                // A create that throws becomes Failed with an empty MeetCreated, so the switch
                // below handles it like a Failed answer.
                outcome = MeetOutcome.Failed;
                created = new MeetCreated("", 0, "", false);
            }
            go.SetSensitive(true);
            switch (outcome)
            {
                case MeetOutcome.Failed:
                    ShowError(T("mt_fail"));
                    return;
                case MeetOutcome.NeedGoogle:
                    // NeedGoogle replaces the form with the connect-Google step and still reloads
                    // the upcoming list.
                    ShowResult(dialog, body, platform, T("ng_t"), T("ng_d"), null, 0, null, true);
                    await UpcomingAsync();
                    return;
                default:
                    // Scheduled and any other outcome show the created meeting's link, invite
                    // count and calendar entry.
                    ShowResult(dialog, body, platform, T("mt_ok"), null, created.Link, created.Invited, created.CalendarLink);
                    await UpcomingAsync();
                    return;
            }
        };
    }

    /// <summary>The created meeting: its link to copy or open, who was invited, its calendar entry;
    /// or, when Google has to be connected first, the way to connect it.</summary>
    private void ShowResult(Adw.Dialog dialog, Box body, string platform, string head, string? text, string? link, int invited, string? calendar, bool needGoogle = false)
    {
        PanelKit.Clear(body);
        body.Append(PanelKit.Row(8, PanelKit.Icon("\uF058", 14, "ory-cmb-ok", "solid"), Ui.Label(head, "ory-cmb-saved")));
        // In the Google case, only the message and a button to the google-calendar integrations
        // page are shown; the link, copy and open actions are skipped.
        if (needGoogle)
        {
            body.Append(PanelKit.Muted(text ?? "", "ory-cmb-muted"));
            var connect = PanelKit.Primary(T("mt_connect"), "\uF133", "regular");
            connect.SetHalign(Align.Start);
            connect.OnClicked += (_, _) =>
            {
                dialog.ForceClose();
                _openPage("integrations", "/integrations/google-calendar");
            };
            body.Append(connect);
            return;
        }
        body.Append(PanelKit.Muted(platform == "google_meet" ? T("mt_link") : T("pk_linkh"), "ory-cmb-muted"));
        var linkButton = Button.NewWithLabel(link ?? "");
        linkButton.AddCssClass("ory-cmb-linkbtn");
        linkButton.SetHalign(Align.Start);
        linkButton.OnClicked += (_, _) => Browse(link ?? "");
        body.Append(linkButton);
        // Zero invitations shows the no-invite text rather than a count of 0.
        body.Append(PanelKit.Muted(invited > 0
            ? T("mt_inv").Replace("{n}", invited.ToString(CultureInfo.InvariantCulture))
            : T("mt_noinv"), "ory-cmb-muted"));
        var copy = PanelKit.Secondary(T("mt_copy"), "\uF0C5", "regular");
        copy.OnClicked += (_, _) =>
        {
            PanelKit.Copy(copy, link ?? "");
            Toast(T("mt_copied"));
        };
        var open = PanelKit.Primary(platform == "google_meet" ? T("mt_open") : T("pk_open"), "\uF03D", "solid");
        open.OnClicked += (_, _) => Browse(link ?? "");
        var actions = PanelKit.Row(8, copy, open);
        // The calendar button appears only when a calendar link came back.
        if (!string.IsNullOrEmpty(calendar))
        {
            var cal = PanelKit.Secondary(T("mt_cal"), "\uF133", "regular");
            cal.OnClicked += (_, _) => Browse(calendar);
            actions.Append(cal);
        }
        var close = PanelKit.Secondary(T("mt_close"), null, "solid");
        close.OnClicked += (_, _) => dialog.ForceClose();
        actions.Append(close);
        body.Append(actions);
    }

    /// <summary>A yes/no question with a heading; <paramref name="danger"/> marks the yes as
    /// destructive. <paramref name="scope"/> names what is asked about (agenda, meet).</summary>
    private Task<bool> Ask(Widget anchor, string scope, string title, string message, string ok, bool danger)
    {
        // The task completes on the dialog's response and is true only for "yes"; closing the
        // dialog answers "no".
        var done = new TaskCompletionSource<bool>();
        var d = Adw.AlertDialog.New(title, message);
        d.AddCssClass("ory-ask-" + scope);
        d.AddResponse("no", T("mt_cancel"));
        d.AddResponse("yes", ok);
        if (danger) d.SetResponseAppearance("yes", Adw.ResponseAppearance.Destructive);
        d.SetCloseResponse("no");
        // For a destructive question the default response is "no", so pressing Enter does not
        // confirm it.
        d.SetDefaultResponse(danger ? "no" : "yes");
        d.OnResponse += (_, e) => done.TrySetResult(e.Response == "yes");
        ((Adw.Dialog)d).Present(anchor);
        return done.Task;
    }

    /// <summary>Reloads both lists and says what was done.</summary>
    private async Task ReloadAsync(string note)
    {
        // The toast is shown before LoadAsync starts, so the note appears while the lists are
        // still reloading.
        Toast(note);
        await LoadAsync();
    }

    /// <summary>The pair at the bottom: the recorded list, or the empty note when there is nothing
    /// recorded or scheduled.</summary>
    private void RefreshBottomPair()
    {
        _recorded.SetVisible(_items.Count > 0);
        // The empty note needs both no recorded items and no upcoming meetings, while the recorded
        // list shows as soon as there is one item.
        _emptyBox.SetVisible(_items.Count == 0 && _upcomingCount == 0);
    }
}
