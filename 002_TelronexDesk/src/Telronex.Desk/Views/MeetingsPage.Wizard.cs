/*
 * Builds the meeting dialogs of the meetings page: a small notice that sends the user to the
 * calendar page, and a scheduling wizard. The wizard keeps one Adw.Dialog, one title label and one
 * body box, and three local steps share them. Choose shows a card per platform, NextPlatform leads
 * to the integrations page for a platform that prov.Has rejects, and Form holds the meeting
 * fields. Each step clears the body and refills it, so moving between steps rebuilds the widgets
 * instead of hiding them. Editing a meeting skips the chooser, and saving calls the service's
 * update or create method and then SinceAsync.
 */
using System.Globalization;
using Gdk;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Meetings;
using static Telronex.Core.NetBrick;
using static Telronex.Desk.Views.Tr;

namespace Telronex.Desk.Views;

internal sealed partial class MeetingsPage
{
    // A compact, centred notice when there is no meeting link; offers the calendar instead.
    void PlatformDialogAsync(string platform)
    {
        // The button handlers below capture this variable before it is assigned at the end of the
        // method; the ?. keeps a click harmless if it is still null.
        Adw.Dialog? dialog = null;
        var dtitle = new Label(T("pk_h"));
        // Ui.Card gives back the outer card, which becomes the dialog's child, and an inner box
        // that the labels and buttons are appended to.
        var (dtitleCard, dbody) = Ui.Card(dtitle);
        dbody.Append(new Label(T("pk_nolink")) { Wrap = true, Xalign = 0.5f, Justify = Justification.Center, CssClasses = ["ory-cmb-text"] });
        dbody.Append(new Label(T("pk_how"))
        {
            Wrap = true,
            Xalign = 0.5f,
            Justify = Justification.Center,
            CssClasses = ["ory-cmb-text"],
        });
        var actions = Row(10);
        actions.SetHalign(Align.Center);
        var cancelBtn = Secondary(A("mt_cancel"));
        cancelBtn.OnClicked += (_, _) => dialog?.ForceClose();
        // The button text takes the first item of MeetingsService.Kind(platform) in place of {p}.
        var goBtn = Primary(T("pka_open").Replace("{p}", MeetingsService.Kind(platform).Item1), "ory-cmb-pill", "\uF19D"); // calendar
        goBtn.OnClicked += (_, _) => { dialog?.ForceClose(); _openPage("calendar", null); };
        actions.Append(cancelBtn);
        actions.Append(goBtn);
        dbody.Append(actions);
        dialog = new Adw.Dialog { ContentWidth = 400, Title = T("pk_h"), Child = dtitleCard };
        dialog.Present(_page);
    }

    // ── Wizard: pick a platform (chooser), then either connect it or create ──
    void OpenWizard(ScheduledMeeting? edit = null)
    {
        // As in the notice, the dialog is declared first so that every step's handlers can close
        // the same instance.
        Adw.Dialog? dialog = null;
        var dtitle = new Label(T("pk_h"));
        var (titleCard, body) = Ui.Card(dtitle);
        // All three steps query this provider object, so a platform's connected state is read
        // again each time a step is built.
        var prov = _prov;
        // Shared, mutable step state: it starts as the edited meeting's platform or google_meet,
        // Choose overwrites it, and Form reads it each time it runs.
        var platform = edit?.Platform ?? "google_meet";

        void Choose()
        {
            dtitle.SetText(T("pk_h"));
            Clear(body);
            body.Append(Muted(T("pk_pick"), "ory-cmb-muted"));
            var platRow = Row(10);
            platRow.SetHomogeneous(true);
            // One card per entry in MeetingsService.Platforms; only the id and the display name
            // are used here.
            foreach (var (id, nm, _, _) in MeetingsService.Platforms)
            {
                var cb = VBox(8);
                var logo = PlatformLogo(id, 24);
                logo.SetHalign(Align.Center);
                cb.Append(logo);
                var name = Ui.Label(nm, "ory-cmb-row-title", true);
                name.SetXalign(0.5f);
                name.SetJustify(Justification.Center);
                cb.Append(name);
                // The same flag picks both the state text and its style class.
                var on = prov.Has(id);
                var state = Ui.Label(T(on ? "pkc_on" : "pkc_off"), on ? "ory-cmb-ok" : "ory-cmb-muted", false);
                state.SetXalign(0.5f);
                cb.Append(state);
                var card = Button.New();
                card.SetChild(cb);
                card.AddCssClass("ory-cmb-plat");
                // The handler checks prov.Has again at click time, so a provider that was
                // connected after the cards were built goes straight to Form.
                var k = id;
                card.OnClicked += (_, _) =>
                {
                    if (prov.Has(k)) { platform = k; Form(); }
                    else NextPlatform(k);
                };
                platRow.Append(card);
            }
            body.Append(platRow);
        }

        void NextPlatform(string p)
        {
            // p only ever comes from Choose's loop over this same list, so First finds an entry;
            // the slug builds the integrations path and extra fills {a}.
            var (_, plabel, slug, extra) = MeetingsService.Platforms.First(x => x.Id == p);
            dtitle.SetText(T("pk_h") + " · " + plabel);
            Clear(body);
            var nf = PlatformLogo(p, 30);
            nf.SetHalign(Align.Center);
            body.Append(nf);
            var info = Ui.Label(T("").Replace("{p}", plabel).Replace("{a}", extra), "ory-cmb-text", true);
            info.SetXalign(0.5f);
            info.SetJustify(Justification.Center);
            body.Append(info);
            var back = Secondary(T("pkc_back"), null, "solid");
            back.OnClicked += (_, _) => Choose();
            var go = Primary(T("").Replace("{p}", plabel), null, "solid");
            // Closes the wizard before handing off to the integrations page for this platform's
            // slug.
            go.OnClicked += (_, _) => { dialog.ForceClose(); _openPage("integrations", "/integrations/" + slug); };
            var nav = Row(10, back, go);
            nav.SetHalign(Align.Center);
            body.Append(nav);
        }

        void Form()
        {
            // Google Meet never shows the manual link field; its link goes through
            // MeetingsService.MeetUrl on save.
            var meet = platform == "google_meet";
            // A connected provider creates the meeting itself; otherwise the link is entered by hand.
            var auto = !meet && prov.Has(platform);
            // A new meeting shows the platform name in the title; an edit uses its own heading
            // instead.
            dtitle.SetText(edit == null ? T("pk_h") + " · " + KindName(platform) : T("edt_h"));
            Clear(body);

            // The start comes from the edited meeting, or else one hour from now; new meetings are
            // cut to the whole hour, so 14:37 gives 15:37 and then 15:00.
            var base0 = MeetingsService.Local(edit?.Start) ?? DateTime.Now.AddHours(1);
            if (edit == null) base0 = new DateTime(base0.Year, base0.Month, base0.Day, base0.Hour, 0, 0);
            var title0 = PanelKit.Entry("", edit?.Title ?? "");
            body.Append(Labeled(T("mt_t"), title0));
            var link0 = PanelKit.Entry("https://", edit?.Link ?? "");
            // The link field and the connect button appear only for a platform other than Meet
            // whose provider is not connected, but link0 exists in every case because save always
            // reads it.
            if (!meet && !auto)
            {
                body.Append(Labeled(T("pk_link").Replace("{p}", KindName(platform)), link0));
                var connect = Button.NewWithLabel(T("pka_con").Replace("{p}", KindName(platform)));
                connect.AddCssClass("ory-cmb-linkbtn");
                connect.SetHalign(Align.Start);
                // Only zoom maps to its own slug; any other platform reaching this branch opens
                // microsoft-teams.
                connect.OnClicked += (_, _) => { dialog.ForceClose(); _openPage("integrations", "/integrations/" + (platform == "zoom" ? "zoom" : "microsoft-teams")); };
                body.Append(connect);
            }

            if (auto) body.Append(Row(6, PanelKit.Icon("\uF058", 12, "ory-cmb-ok", "solid"), PanelKit.Muted(T("pka_auto").Replace("{p}", KindName(platform)), "ory-cmb-muted")));

            var (when, dateGet) = PanelKit.DateButton(base0);
            var hour = SpinButton.NewWithRange(0, 23, 1);
            hour.SetValue(base0.Hour);
            // The minute spinner steps by 5 from 0 to 55, so the start minute is rounded down to
            // match: 47 becomes 45.
            var minute = SpinButton.NewWithRange(0, 55, 5);
            minute.SetValue(base0.Minute - (base0.Minute % 5));
            var dur = DropDown.NewFromStrings([.. MeetingsService.Durations.Select(x => x.ToString(CultureInfo.InvariantCulture))]);
            // The duration comes from the edited meeting or defaults to 30; IndexOf returns -1 for
            // a value not in Durations, and Math.Max then selects the first entry.
            dur.SetSelected((uint)Math.Max(0, Array.IndexOf(MeetingsService.Durations, edit?.Minutes ?? 30)));
            var row2 = Row(10, Labeled(T("mt_d"), when), Labeled(T(""), Row(4, hour, Ui.Label(":", "ory-cmb-text", false), minute)), Labeled(T("mt_m"), dur));
            row2.SetHomogeneous(true);
            body.Append(row2);

            // Attendees = an editable chip list: existing emails become chips with an x;
            // the field adds more. On save they fold into Attendees.
            var guests = new List<string>();
            var keep = new List<string>();
            foreach (var part in (edit?.Attendees ?? "").Split(new[] { ',', ';' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                if (MeetingsService.IsEmail(part)) guests.Add(part.ToLowerInvariant());
                else keep.Add(part);
            }
            var chipsBox = PanelKit.VBox(0);
            var gin = PanelKit.Entry("email@…", "");
            var hits = PanelKit.VBox(2);
            // The token source of the current suggestion search; each keystroke cancels and
            // replaces it.
            CancellationTokenSource? cts = new CancellationTokenSource();

            // Rebuilds every chip from guests, and disables the entry once MaxAttendees is
            // reached.
            void Sync()
            {
                PanelKit.Clear(chipsBox);
                for (var i = 0; i < guests.Count; i++)
                {
                    var g = guests[i];
                    var rm = Button.NewFromIconName("window-close-symbolic");
                    rm.AddCssClass("ory-cmb-x");
                    rm.SetHalign(Align.Start);
                    rm.OnClicked += (_, _) =>
                    {
                        // Removal is by value; if the address is already gone, Remove returns
                        // false and nothing is rebuilt.
                        if (guests.Remove(g)) Sync();
                    };
                    chipsBox.Append(Row(6, Ui.Label(g, "ory-cmb-text"), rm));
                }
                gin.SetSensitive(guests.Count < MaxAttendees);
            }

            void Pick(string email)
            {
                // Full lists and text that is not an email are ignored; the address is lowercased
                // and added only once, then the entry and suggestions are cleared.
                if (guests.Count >= MaxAttendees || !MeetingsService.IsEmail(email)) return;
                var e = email.Trim().ToLowerInvariant();
                if (!guests.Contains(e)) guests.Add(e);
                gin.SetText("");
                PanelKit.Clear(hits);
                Sync();
            }

            async void Search(string q)
            {
                // Debounce: the previous search is cancelled, and a query under 2 characters only
                // clears the suggestions.
                cts?.Cancel();
                cts?.Dispose();
                cts = q.Length < 2 ? null : new CancellationTokenSource();
                if (cts == null) { PanelKit.Clear(hits); return; }
                // mine holds this call's source, so a later keystroke replacing cts still cancels
                // this search through it.
                CancellationTokenSource mine = cts;
                // A newer keystroke within 350 ms cancels the delay and this search ends without
                // fetching.
                try { await Task.Delay(350, mine.Token); } catch (OperationCanceledException) { return; }

                List<CalendarEvent> all;
                // Any failure ends the search silently, leaving the previous suggestions in place.
                try { all = (await _svc.CalendarAsync(30, mine.Token))?.Items ?? []; } catch { return; }
                if (mine.IsCancellationRequested) return;
                var seen = new HashSet<string>();
                // Only events with emails and a non-blank summary match, on the summary or any
                // email containing q in any case; newest first, events without a start last;
                // addresses already chipped or already listed are skipped, up to 6 pairs.
                var sug = all.Where(ev => ev.Emails != null && ev.Emails.Length > 0 && !string.IsNullOrWhiteSpace(ev.Summary)
                                       && (((ev.Summary ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
                                          || ev.Emails.Any(e => e.Contains(q, StringComparison.OrdinalIgnoreCase))))
                              .OrderByDescending(ev => ev.Start ?? DateTime.MinValue)
                              .SelectMany(ev => ev.Emails!.Where(e => !guests.Contains(e.ToLowerInvariant()) && seen.Add(e.ToLowerInvariant())).Select(e => (Email: e, ev.Summary)))
                              .Take(6).ToList();
                PanelKit.Clear(hits);
                foreach (var (email, sum) in sug)
                {
                    var btn = Button.New();
                    btn.SetChild(PanelKit.Column(0,
                        PanelKit.Label(email, "ory-cmb-text"),
                        PanelKit.Label(sum, "ory-cmb-muted").Then(x => x.SetEllipsize(Pango.EllipsizeMode.End))));
                    btn.AddCssClass("flat");
                    btn.SetHalign(Align.Start);
                    btn.OnClicked += (_, _) => Pick(email);
                    hits.Append(btn);
                }
            }

            // Typing feeds the debounced search, and Enter tries to add the typed text as a chip.
            gin.OnChanged += (_, _) => Search(gin.GetText().Trim());
            gin.OnActivate += (_, _) => Pick(gin.GetText());
            // The first Sync shows the chips parsed from the edited meeting.
            Sync();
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
            aiStack.Append(Ui.Label(A(T("")), "ory-cmb-row-title", true));
            aiStack.Append(PanelKit.Muted(T(""), "ory-cmb-muted"));
            ai.SetChild(aiStack);
            // The AI join box follows the edited value, or is on for a new meeting, but starts off
            // for Meet when MeetingsService.MeetBlocked(_gst, true) holds.
            ai.SetActive((edit?.AiJoin ?? true) && !(meet && MeetingsService.MeetBlocked(_gst, true)));
            var chk = Box.New(Orientation.Vertical, 6);
            var lead = DropDown.NewFromStrings([T("lead_5"), T("lead_0")]);
            // Index 0 stands for a 5 minute lead and index 1 for 0; save reverses the same
            // mapping.
            lead.SetSelected((uint)((edit?.AiLeadMin ?? 5) == 0 ? 1 : 0));
            var leadRow = PanelKit.Row(8,
                PanelKit.Muted(A(T("lead_l")), "ory-cmb-muted"),
                lead);
            // The lead choice shows only while AI join is on.
            leadRow.SetVisible(ai.GetActive());
            // Meet routing gate: warns when the bot currently can't join.
            var gblk = PanelKit.VBox(4);
            gblk.SetVisible(false);
            gblk.Append(Ui.Label(T("gblk").Replace("{a}", _ai), "ory-cmb-danger", true));
            var ggo = Button.NewWithLabel(G("go", null));
            ggo.AddCssClass("ory-cmb-linkbtn");
            ggo.SetHalign(Align.Start);
            ggo.OnClicked += (_, _) => { dialog.ForceClose(); _openPage("integrations", "/integrations/google-meet"); };
            gblk.Append(ggo);
            ai.OnToggled += (_, _) =>
            {
                leadRow.SetVisible(ai.GetActive());
                // Guard runs without being awaited, so the toggle returns at once and the warning
                // updates later.
                _ = Guard();
            };
            // For Meet, Guard refreshes routing, shows the warning if MeetBlocked(_gst) holds, and
            // unchecks AI join; that uncheck fires OnToggled again, and the second Guard leaves
            // the box as it is because it is already off.
            async Task Guard()
            {
                if (!meet) { gblk.SetVisible(false); return; }
                await _svc.RoutingAsync(CancellationToken.None);
                var blocked = MeetingsService.MeetBlocked(_gst);
                gblk.SetVisible(blocked);
                if (ai.GetActive() && blocked) ai.SetActive(false);
            }
            body.Append(ai);
            body.Append(chk);
            body.Append(gblk);
            body.Append(leadRow);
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

            // Set when NeedsSetup returns an integrations slug; the error link opens that page.
            string? errSlug = null;
            errLink.OnClicked += (_, _) => { dialog.ForceClose(); _openPage("integrations", "/integrations/" + errSlug); };
            go.OnClicked += async (_, _) =>
            {
                err.SetVisible(false);
                var d = dateGet();
                // The start is rebuilt from the date button and the two spinners, with seconds set
                // to zero.
                var when = new DateTime(d.Year, d.Month, d.Day, (int)hour.GetValue(), (int)minute.GetValue(), 0);
                // The selected index is clamped into Durations; an unset selection casts to -1 and
                // falls back to the first entry.
                var durV = MeetingsService.Durations[Math.Clamp((int)dur.GetSelected(), 0, MeetingsService.Durations.Length - 1)];
                var link = link0.GetText().Trim();
                if (meet) link = MeetingsService.MeetUrl(link);
                MeetingsService.CreateResult res;
                try
                {
                    // Attendees: joined guests + anything still typed that's an email.
                    var extra = MeetingsService.Emails(gin.GetText());
                    var all = guests.Concat(extra).Concat(keep)
                        .Select(g => g.ToLowerInvariant())
                        .Where(g => g.Length > 0 && g != _me.GetValueOrDefault().Email?.ToLowerInvariant())
                        .Distinct().Take(MaxAttendees).ToArray();
                    var attendees = string.Join(", ", all);
                    var notesText = notes.GetBuffer().GetText(notes.GetBuffer().GetStartIter(), notes.GetBuffer().GetEndIter(), true).Trim();
                    res = edit != null
                        ? await _svc.UpdateAsync(edit.Key, title0.GetText().Trim(), link, when, (int)durV, notesText, attendees, ai.GetActive(), lead.GetSelected() == 1 ? 0 : 5, platform)
                        : await _svc.CreateAsync(title0.GetText().Trim(), link, when, (int)durV, notesText, attendees, ai.GetActive(), lead.GetSelected() == 1 ? 0 : 5, platform);
                    // A result other than Ok shows its message and leaves the dialog open for
                    // another try.
                    if (res != MeetingsService.CreateResult.Ok) { err.SetText(MeetingsService.CreateMessage((int)res, A, G, A(platform))); err.SetVisible(true); return; }
                    var (msg, link2) = MeetingsService.NeedsSetup(res, title0.GetText().Trim(), link0.GetText().Trim(), A, G, attendees);
                    // A setup message keeps the dialog open and shows the link only when a slug
                    // came back with it.
                    if (msg != null) { err.SetText(msg); err.SetVisible(true); errSlug = link2; errLink.SetVisible(errSlug != null); errLink.SetLabel(G("add", null)); return; }
                    // The dialog closes before the list refresh, so it is gone while SinceAsync
                    // runs.
                    dialog.ForceClose();
                    await _svc.SinceAsync(false);
                }
                catch (ApiException e) { Console.Error.WriteLine("meeting create: " + e.Message); err.SetText(A(platform)); err.SetVisible(true); }
            };
        }

        // Assigned before any step is built, so every handler's dialog reference is set by the
        // time it can be clicked.
        dialog = new Adw.Dialog { Title = T("pk_h"), Child = titleCard };
        // A new meeting starts at the chooser; an edit opens the form directly with its saved
        // platform.
        if (edit == null) Choose();
        else Form();
        dialog.Present(_page);
    }
}
