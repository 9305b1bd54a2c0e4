/*
 * Small helper classes for the meetings page hold dialog state in public fields and act as GTK
 * signal handlers, calling back into the page (through kcy or page) for service calls, toasts,
 * browsing and navigation. They cover the create dialog's result card, platform choice, the create
 * and edit form, the form that mails a meeting's notes, a link opener, and remote screen session
 * state. Guest and recipient search work the same way: each keystroke cancels the previous token
 * source, waits briefly, queries the service and lists clickable hits, quietly dropping
 * cancellations and API errors. Submitting the create form validates input, disables the save
 * button, then updates an existing meeting or creates one and shows either an error or a result
 * card.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Meetings;

namespace Telronex.Desk.Views;

internal sealed partial class MeetingsPage : IPanelPage
{
    /// <summary>The create dialog: its result card once a meeting has been made.</summary>
    private sealed partial class CreateFlow
    {
        /// <summary>
        /// Clears the dialog body and rebuilds it as a result card. With needGoogle it shows only
        /// the text and a connect button, which closes the dialog and opens the Google Calendar
        /// integration page, then returns early. Otherwise it shows the link, the invite count,
        /// copy and open buttons, a calendar button when one is given, and a close button.
        /// </summary>
        internal void ShowResult(string head, string? text, string? link, int invited, string? calendar, bool needGoogle = false)
        {
            PanelKit.Clear(body);
            body.Append(PanelKit.Row(8, [PanelKit.Icon("\uF058", 14, "ory-cmb-ok", "solid"), Ui.Label(head, "ory-cmb-saved")]));
            if (needGoogle)
            {
                body.Append(PanelKit.Muted(text ?? "", "ory-cmb-muted"));
                var connect = PanelKit.Primary(T("mt_connect"), "\uF133", "regular");
                connect.SetHalign(Align.Start);
                connect.OnClicked += (_, _) =>
                {
                    dialog.ForceClose();
                    kcy._openPage("integrations", "/integrations/google-calendar");
                };
                body.Append(connect);
                return;
            }
            // The flow's platform field chooses the wording: "google_meet" gets Meet-specific
            // strings and any other platform gets the generic link strings.
            body.Append(PanelKit.Muted(platform == "google_meet" ? T("mt_link") : T("pk_linkh"), "ory-cmb-muted"));
            var linkButton = Button.NewWithLabel(link ?? "");
            linkButton.AddCssClass("ory-cmb-linkbtn");
            linkButton.SetHalign(Align.Start);
            linkButton.OnClicked += (_, _) => kcy.Browse(link);
            body.Append(linkButton);
            // With invited = 3, "{n}" in mt_inv becomes "3". Invariant culture keeps the digits
            // free of locale formatting. Zero or a negative count shows the no-invite text.
            body.Append(PanelKit.Muted(invited > 0
                ? T("mt_inv").Replace("{n}", invited.ToString(CultureInfo.InvariantCulture))
                : T("mt_noinv"), "ory-cmb-muted"));
            var copy = PanelKit.Secondary(T("mt_copy"), "\uF0C5", "regular");
            copy.OnClicked += (_, _) =>
            {
                PanelKit.Copy(copy, link);
                kcy.Toast(T("mt_copied"));
            };
            var open = PanelKit.Primary(platform == "google_meet" ? T("mt_open") : T("pk_open"), "\uF03D", "solid");
            open.OnClicked += (_, _) => kcy.Browse(link);
            var actions = PanelKit.Row(8, [copy, open]);
            // The calendar button is added only when a non-empty calendar link exists.
            if (!string.IsNullOrEmpty(calendar))
            {
                var cal = PanelKit.Secondary(T("mt_cal"), "\uF133", "regular");
                cal.OnClicked += (_, _) => kcy.Browse(calendar);
                actions.Append(cal);
            }
            var close = PanelKit.Secondary(T("mt_close"), null, "solid");
            close.OnClicked += (_, _) => dialog.ForceClose();
            actions.Append(close);
            body.Append(actions);
        }

        /// <summary>
        /// Closes the dialog before the Google connection starts. Because the handler is async
        /// void, exceptions from ConnectGoogleAsync are not caught here.
        /// </summary>
        internal async void OnConnectGoogle(Button sender, EventArgs args)
        {
            dialog.ForceClose();
            await kcy.ConnectGoogleAsync(null);
        }
    }

    private sealed class PlatformPick
    {
        public string k;
        public CreateFlow flow;

        /// <summary>
        /// Stores key k as the flow's platform first, so any later branch reads the new value. It
        /// then calls kdc when flow.prov has the key, and otherwise kda with the key.
        /// </summary>
        internal void OnClicked(Button sender, EventArgs args)
        {
            flow.platform = k;
            if (flow.prov.Has(k))
            {
                flow.kdc();
                return;
            }
            flow.kda(k);
        }
    }

    /// <summary>The create form: guests, time, link, reminder and the save button.</summary>
    private sealed class CreateForm
    {
        public Box chipsBox;
        /// <summary>
        /// Holds trimmed, lowercased addresses, as added by AddGuest. Duplicates are refused there.
        /// </summary>
        public List<string> guests;
        public Entry gin;
        public Box hits;
        /// <summary>
        /// Replaced on every search keystroke after the old one is cancelled, so it must be
        /// non-null before the first keystroke.
        /// </summary>
        public CancellationTokenSource cts;
        public CheckButton ai;
        public Box gblk;
        public Box chk;
        public Box leadRow;
        /// <summary>
        /// Integration path segment that OnErrorLink appends to "/integrations/"; set by the last
        /// ShowError call.
        /// </summary>
        public string? errSlug;
        public Label err;
        public Button errLink;
        public Func<DateTime> dateGet;
        public SpinButton hour;
        public SpinButton minute;
        public Entry title;
        public bool meet;
        public bool auto;
        public Entry link;
        public DropDown dur;
        public DropDown lead;
        /// <summary>
        /// Addresses joined after the guests when the meeting is saved; they are not shown as
        /// chips.
        /// </summary>
        public List<string> keep;
        public TextView notes;
        public Button go;
        public CreateFlow flow;

        /// <summary>
        /// Rebuilds every chip from scratch out of a snapshot of guests. Clicking a chip removes
        /// that guest and calls this method again.
        /// </summary>
        internal void RenderChips()
        {
            PanelKit.Clear(chipsBox);
            var wrap = Wrap.New();
            wrap.SetChildSpacing(6);
            wrap.SetLineSpacing(6);
            wrap.SetAlign(0f);
            foreach (var g in guests.ToList())
            {
                var chip = Button.New();
                chip.SetChild(PanelKit.Row(6, [Label.New(g), Ui.Fa("\uF00D", 9, false)]));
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

        internal bool AddGuest(string email)
        {
            email = email.Trim().ToLowerInvariant();
            if (!MeetingsService.IsEmail(email) || guests.Contains(email)) return false;
            guests.Add(email);
            RenderChips();
            return true;
        }

        /// <summary>
        /// Debounced lookup. Queries shorter than two characters only clear the hits. A longer
        /// query cancels the previous token, waits 200 ms, then lists people who pass IsNewHit.
        /// Typing "ja" then "jan" within 200 ms cancels the "ja" lookup through its Task.Delay.
        /// Cancellations and API errors leave the cleared hit list empty.
        /// </summary>
        internal async void OnGuestTyped(Editable sender, EventArgs args)
        {
            var q = gin.GetText().Trim();
            PanelKit.Clear(hits);
            if (q.Length < 2) return;
            cts.Cancel();
            cts = new CancellationTokenSource();
            try
            {
                await Task.Delay(200, cts.Token);
                var found = await flow.kcy._svc.PeopleAsync(q, cts.Token);
                foreach (var hit in found.Where(IsNewHit))
                {
                    var pick = Button.NewWithLabel(string.IsNullOrEmpty(hit.Name) ? hit.Email : hit.Name + " <" + hit.Email + ">");
                    pick.AddCssClass("ory-cmb-linkbtn");
                    pick.SetHalign(Align.Start);
                    // Copies the address into a local so each button's closure adds its own
                    // person.
                    var email = hit.Email;
                    pick.OnClicked += (_, _) =>
                    {
                        AddGuest(email);
                        gin.SetText("");
                        PanelKit.Clear(hits);
                    };
                    hits.Append(pick);
                }
            }
            catch (Exception e) when (e is ApiException or OperationCanceledException)
            {
            }
        }

        internal bool IsNewHit(PersonHit p) =>
            !string.IsNullOrEmpty(p.Email) && !guests.Contains(p.Email.ToLowerInvariant());

        /// <summary>
        /// The field is cleared only when the address was accepted, so invalid text stays in place
        /// to be corrected.
        /// </summary>
        internal void OnGuestActivate(Entry sender, EventArgs args)
        {
            if (AddGuest(gin.GetText()))
            {
                gin.SetText("");
                PanelKit.Clear(hits);
            }
        }

        /// <summary>
        /// Turning the option on for Google Meet while MeetBlocked reports true unchecks it again
        /// and shows the blocked notice. Turning it on for Meet otherwise starts the account check
        /// in chk. Any other state clears chk.
        /// </summary>
        internal void OnAutoToggled(CheckButton sender, EventArgs args)
        {
            if (ai.GetActive() && flow.platform == "google_meet" && MeetingsService.MeetBlocked(flow.kcy._gst, true))
            {
                ai.SetActive(false);
                gblk.SetVisible(true);
            }
            else if (ai.GetActive() && flow.platform == "google_meet")
            {
                flow.kcy.AccCheckAsync(chk, flow.dialog.ForceClose);
            }
            else
            {
                PanelKit.Clear(chk);
            }
            // Follows the final checkbox state, so the lead row stays hidden after a blocked
            // revert.
            leadRow.SetVisible(ai.GetActive());
        }

        internal void OnErrorLink(Button sender, EventArgs args)
        {
            flow.dialog.ForceClose();
            flow.kcy._openPage("integrations", "/integrations/" + errSlug);
        }

        /// <summary>
        /// A null linkText hides the link button. The slug is kept for OnErrorLink.
        /// </summary>
        internal void ShowError(string text, string? linkText = null, string? slug = null)
        {
            err.SetText(text);
            err.SetVisible(true);
            errSlug = slug;
            errLink.SetLabel(linkText ?? "");
            errLink.SetVisible(linkText != null);
        }

        internal async void OnGo(Button sender, EventArgs args)
        {
            // An address typed but not yet confirmed with Enter still counts as a guest before
            // validation.
            if (MeetingsService.IsEmail(gin.GetText())) AddGuest(gin.GetText());
            // The chosen day plus the spin values: hour 14 and minute 30 give 14:30 on that day.
            var start = dateGet().Date.AddHours(hour.GetValue()).AddMinutes(minute.GetValue());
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
            // A manual link is needed only when neither meet nor auto is set, and it must be an
            // http or https URL with no whitespace.
            if (!meet && !auto && !Regex.IsMatch(link.GetText().Trim(), @"^https?://\S+$", RegexOptions.IgnoreCase))
            {
                ShowError(T("pk_bad").Replace("{p}", cjk(flow.platform)));
                return;
            }
            // The selection is clamped to the last index. GTK's invalid-position value, the
            // maximum uint, therefore maps to the longest listed duration.
            var minutes = MeetingsService.Durations[(int)Math.Min(dur.GetSelected(), (uint)(MeetingsService.Durations.Length - 1))];
            // Index 1 gives 0 minutes of lead time; any other index gives 5.
            var leadMinutes = lead.GetSelected() == 1 ? 0 : 5;
            var all = string.Join(", ", guests.Concat(keep));
            var buffer = notes.GetBuffer();
            buffer.GetBounds(out var first, out var last);
            var text = buffer.GetText(first, last, false);
            // Disabled while the request runs so a second click cannot submit twice.
            go.SetSensitive(false);
            // Edit path: success closes the dialog, shows a toast and refreshes upcoming meetings.
            // An ApiException logs, shows mt_fail and re-enables the button. Other exceptions are
            // not caught here.
            if (flow.edit != null)
            {
                try
                {
                    await flow.kcy._svc.UpdateAsync(flow.edit.Id, title.GetText(), start, minutes, text, all, leadMinutes,
                        meet ? null : link.GetText().Trim(), ai.GetActive());
                    flow.dialog.ForceClose();
                    flow.kcy.Toast(T("edt_ok"));
                    await flow.kcy.UpcomingAsync();
                }
                catch (ApiException e)
                {
                    Console.Error.WriteLine("meeting update: " + e.Message);
                    ShowError(T("mt_fail"));
                    go.SetSensitive(true);
                }
                return;
            }
            var (outcome, created) = await flow.kcy._svc.CreateAsync(title.GetText(), start, minutes, all, text, ai.GetActive(),
                leadMinutes, flow.platform, meet ? null : link.GetText().Trim());
            // The create path re-enables the button before inspecting the outcome, so every error
            // branch leaves it usable.
            go.SetSensitive(true);
            // NoCalendar and Refused offer a link to the google-calendar integration. NeedGoogle
            // shows the connect card. Any other outcome is treated as success and reads its fields
            // from created.
            switch (outcome)
            {
                case MeetOutcome.NoCalendar:
                    ShowError(T("mt_nocal"), T("mt_connect"), "google-calendar");
                    return;
                case MeetOutcome.Refused:
                    ShowError(T("google_refused"), T("mt_connect"), "google-calendar");
                    return;
                case MeetOutcome.Failed:
                    ShowError(T("mt_fail"));
                    return;
                case MeetOutcome.NeedGoogle:
                    flow.ShowResult(T("ng_t"), T("ng_d"), null, 0, null, true);
                    await flow.kcy.UpcomingAsync();
                    return;
                default:
                    flow.ShowResult(T("mt_ok"), null, created.Link, created.Invited, created.CalendarLink);
                    await flow.kcy.UpcomingAsync();
                    return;
            }
        }
    }

    /// <summary>The mail form: recipients, subject and body for a meeting's notes.</summary>
    private sealed class MailForm
    {
        public TextView text;
        public Button copy;
        public MeetingsPage page;
        public Adw.Dialog dialog;
        public Box hits;
        public Entry to;
        /// <summary>
        /// Same cancel-and-replace debounce token as CreateForm.cts.
        /// </summary>
        public CancellationTokenSource cts;
        public Button send;
        public Entry subject;
        public Meeting m;
        public Label nop;
        public Label from;

        /// <summary>
        /// Reads the whole buffer, from start to end, leaving out hidden characters.
        /// </summary>
        internal string BodyText()
        {
            var buffer = text.GetBuffer();
            buffer.GetBounds(out var first, out var last);
            return buffer.GetText(first, last, false);
        }

        internal void OnCopy(Button sender, EventArgs args)
        {
            PanelKit.Copy(copy, BodyText());
            page.Toast(T("t_copied"));
        }

        internal void OnClose(Button sender, EventArgs args)
        {
            dialog.ForceClose();
        }

        internal async void OnToTyped(Editable sender, EventArgs args)
        {
            PanelKit.Clear(hits);
            var last = to.GetText().Split(',').Last().Trim();
            if (last.Length < 2) return;
            cts.Cancel();
            cts = new CancellationTokenSource();
            try
            {
                await Task.Delay(180, cts.Token);
                foreach (var hit in (await page._svc.MailContactsAsync(last, cts.Token)).Where(c => !string.IsNullOrEmpty(c.Email)))
                {
                    var pick = Button.NewWithLabel(string.IsNullOrEmpty(hit.Name) ? hit.Email : hit.Name + "  " + hit.Email);
                    pick.AddCssClass("ory-cmb-linkbtn");
                    pick.SetHalign(Align.Start);
                    var email = hit.Email;
                    pick.OnClicked += (_, _) =>
                    {
                        var parts = to.GetText().Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                        if (parts.Count > 0) parts[parts.Count - 1] = email;
                        else parts.Add(email);
                        to.SetText(string.Join(", ", parts) + ", ");
                        PanelKit.Clear(hits);
                    };
                    hits.Append(pick);
                }
            }
            catch (Exception e) when (e is ApiException or OperationCanceledException)
            {
            }
        }

        internal async void OnSend(Button sender, EventArgs args)
        {
            // The trailing comma that a picked contact leaves is trimmed. Validation only requires
            // an '@' somewhere in the text.
            var recipients = to.GetText().Trim().TrimEnd(',');
            if (!recipients.Contains('@', StringComparison.Ordinal))
            {
                page.Toast(T("t_m_need"));
                return;
            }
            send.SetSensitive(false);
            PanelKit.SetText(send, T("t_m_sending"));
            bool sent;
            try
            {
                // A blank subject falls back to the meeting title, or to t_h1 when the title is
                // null.
                var head = subject.GetText().Trim().Length <= 0 ? m.Title ?? T("t_h1") : subject.GetText().Trim();
                sent = await page._svc.SendMailAsync(recipients, head, BodyText());
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("meeting mail: " + e.Message);
                sent = false;
            }
            // Restored whether or not sending succeeded; an ApiException counts as not sent.
            send.SetSensitive(true);
            PanelKit.SetText(send, T("t_m_send"));
            if (sent)
            {
                dialog.ForceClose();
                page.Toast(T("t_m_sent"));
            }
            else
            {
                page.Toast(T("t_m_fail"));
            }
        }

        /// <summary>
        /// Fills the To field with the participants' emails, or shows the nop label when there are
        /// none or the request fails with an ApiException. The sender line appears only when a From
        /// value is returned.
        /// </summary>
        internal async Task LoadParticipantsAsync()
        {
            try
            {
                var found = await page._svc.ParticipantsAsync(m.Key);
                var emails = found.Emails;
                if (emails != null && emails.Count > 0) to.SetText(string.Join(", ", emails));
                else nop.SetVisible(true);
                if (!string.IsNullOrEmpty(found.From))
                {
                    from.SetText(T("t_m_from") + ": " + found.From);
                    from.SetVisible(true);
                }
            }
            catch (ApiException)
            {
                nop.SetVisible(true);
            }
        }
    }

    private sealed class LinkOpen
    {
        public string url;
        public MeetingsPage page;

        /// <summary>
        /// Opens the one URL this instance was made with.
        /// </summary>
        internal void OnClicked(Button sender, EventArgs args)
        {
            page.Browse(url);
        }
    }

    /// <summary>The state of a remote screen session.</summary>
    private sealed partial class ControlSession
    {
        public MeetingsPage page;
        public int pending;
        public RfbClient rfb;
        public Picture pic;
        public Box wait;
        public double lx;
        public double ly;
        public int buttons;
        public CancellationTokenSource cts;
        public bool closing;
        public Adw.Dialog d;
        public Uri socket;
        public string password;
        public Spinner sp;
        public Label waitText;

        /// <summary>
        /// Returning true marks the link as handled, so GTK's default URI handling does not run.
        /// The clicked URI is ignored and the email conversations view of the activity page opens.
        /// </summary>
        internal bool OnActivityLink(Label sender, Label.ActivateLinkSignalArgs args)
        {
            page._openPage("activity", "/activity/conversations?ch=email");
            return true;
        }
    }
}
