/*
 * Builds the GTK widget tree for one assistant chat card: an intro label, an optional wrapping row
 * of figure buttons, then one framed box per section with a header, an optional big figure and a
 * list of rows. Each row draws at most one leading element, then its title lines, a pill and round
 * contact or automation buttons. The constructor callbacks connect the card to the rest of the
 * app: openCard for figure kinds, go for navigation paths, note for short messages, and changed
 * after a task or automation change succeeds. The task check and automation buttons call async
 * ChatCards methods and update their widgets in place.
 */
using System.Globalization;
using Adw;
using Gtk;
using Telronex.Core.Chat;
using Telronex.Core.I18n;

namespace Telronex.Desk.Views;

/// <summary>Assistant cards — bespoke GTK widgets, never HTML, over
/// the same validated model web and Android draw. <see cref="Build"/>
/// returns the message body with its key figures and sections.</summary>
internal sealed class CardView(ChatCards cards, Lang lang, Action<string> openCard, Action<string> go, Action<string> note, Action changed)
{
    /// <summary>
    /// Maps the icon keys a figure may carry to glyphs for Ui.Fa; Kpi falls back to a default glyph
    /// for any key not listed here.
    /// </summary>
    static readonly Dictionary<string, string> Icons = new()
    {
        ["calendar"] = "\uF073", ["tasks"] = "\uF0AE", ["leads"] = "\uF234",
        ["sales"] = "\uF201", ["usage"] = "\uF625", ["won"] = "\uF091",
        ["pipe"] = "\uF252",
    };

    /// <summary>
    /// Prefixes every key with "cm.", so T("seeAll") looks up "cm.seeAll" in the current language.
    /// </summary>
    private string T(string key) => Strings.Get(lang, "cm." + key);

    public Widget Build(ChatCard card)
    {
        var wrap = Gtk.Box.New(Orientation.Vertical, 10);
        wrap.SetHexpand(true);

        var intro = Ui.Label(card.Intro, "ory-cm-intro", true);
        intro.SetWrapMode(Pango.WrapMode.WordChar);
        wrap.Append(intro);

        // The figure row is added only when there are figures, so an empty list leaves no blank
        // wrap in the layout.
        if (card.Kpis.Count > 0)
        {
            // Wrap stacks to one column on a phone, where a fixed row
            // of three cells would overlap at ~100 px apiece.
#pragma warning disable CA1416
            var row = Wrap.New();
#pragma warning restore CA1416
            row.SetChildSpacing(10);
            row.SetLineSpacing(10);
            // Zero start-aligns the children within each line of the wrap.
            row.SetAlign(0);
            foreach (var kpi in card.Kpis)
            {
                row.Append(Kpi(kpi));
            }

            wrap.Append(row);
        }

        foreach (var box in card.Boxes)
        {
            wrap.Append(Box(box));
        }

        return wrap;
    }

    /// <summary>
    /// Builds one figure as a button; the note line and its "up" class appear only when a note is
    /// present.
    /// </summary>
    private Widget Kpi(CardKpi k)
    {
        var inner = Gtk.Box.New(Orientation.Vertical, 2);
        var glyph = Ui.Fa(Icons.GetValueOrDefault(k.Icon, "\uF111"), 14, color: false);
        glyph.AddCssClass("ory-accent");
        glyph.SetHalign(Align.Start);
        inner.Append(glyph);
        var value = Ui.Label(k.Value, "ory-cm-kpi-v", false);
        value.SetMarginTop(4);
        value.SetEllipsize(Pango.EllipsizeMode.End);
        inner.Append(value);
        inner.Append(Ui.Label(k.Label, "ory-cm-kpi-l", false));
        if (!string.IsNullOrEmpty(k.Note))
        {
            var note = Ui.Label(k.Note, "ory-cm-kpi-n", false);
            if (k.Up)
            {
                note.AddCssClass("up");
            }

            inner.Append(note);
        }

        var btn = Button.New();
        btn.SetChild(inner);
        btn.AddCssClass("ory-cm-kpi");
        // The tooltip repeats the label and the value, e.g. "Leads: 12", which keeps the full
        // value readable when the value label is ellipsized.
        btn.SetTooltipText(k.Label + ": " + k.Value);
        if (k.Kind is { } kind)
        {
            btn.OnClicked += (_, _) => openCard(kind);
        }
        else
        {
            // Without a kind there is nothing to open, so the button takes no pointer input but
            // keeps its card look.
            btn.SetCanTarget(false);
        }

        return btn;
    }

    private Widget Box(CardBox box)
    {
        var outer = Gtk.Box.New(Orientation.Vertical, 0);
        outer.AddCssClass("ory-cm-card");
        // Clips the children to the bounds of the styled box.
        outer.SetOverflow(Overflow.Hidden);

        if (box.Head is { } head)
        {
            outer.Append(Head(head, box.Link));
        }

        // Meter, Muted and SubHead are read only inside this branch, so they are ignored whenever
        // Big is null.
        if (box.Big is { } big)
        {
            var section = Gtk.Box.New(Orientation.Vertical, 0);
            Ui.Margins(section, 14, 14, 14, 14);
            var bigLabel = Gtk.Label.New("");
            bigLabel.SetXalign(0);
            bigLabel.AddCssClass("ory-cm-big");
            // Both parts are markup-escaped, so text with "<" or "&" shows literally; e.g. big "7"
            // and of "/ 10" render as "7" followed by a smaller, dimmed "/ 10".
            var suffix = box.BigOf is { } of
                ? " <span size='15pt' weight='600' alpha='60%'>" + GLib.Functions.MarkupEscapeText(of, -1) + "</span>"
                : "";
            bigLabel.SetMarkup(GLib.Functions.MarkupEscapeText(big, -1) + suffix);
            section.Append(bigLabel);
            if (box.Meter is { } pct)
            {
                var meter = Meter(pct);
                Ui.Margins(meter, 10, 0, 6, 0);
                section.Append(meter);
            }

            if (!string.IsNullOrEmpty(box.Muted))
            {
                section.Append(Ui.Label(box.Muted, "ory-cm-muted", true));
            }

            outer.Append(section);
            if (box.SubHead is { } sub)
            {
                var subHead = Head(sub, null);
                subHead.AddCssClass("ory-cm-row");
                subHead.AddCssClass("line");
                outer.Append(subHead);
            }
        }

        // The rows live in their own box so DrawRows can clear and refill just this part later,
        // leaving the header and big section in place.
        var rows = Gtk.Box.New(Orientation.Vertical, 0);
        outer.Append(rows);
        DrawRows(rows, box.Rows, box.Automations);
        return outer;
    }

    /// <summary>
    /// Builds a section header with the title uppercased in the current culture; the "see all"
    /// button appears only when a link is given, which is why sub-heads pass null.
    /// </summary>
    private Gtk.Box Head(string text, string? link)
    {
        var header = Gtk.Box.New(Orientation.Horizontal, 8);
        header.AddCssClass("ory-cm-card-h");
        var title = Ui.Label(text.ToUpper(CultureInfo.CurrentCulture), "ory-cm-card-t", false);
        title.SetHexpand(true);
        header.Append(title);
        if (link is not null)
        {
            var more = Button.NewWithLabel(T("seeAll"));
            more.AddCssClass("ory-cm-link");
            more.OnClicked += (_, _) => go(link);
            header.Append(more);
        }

        return header;
    }

    private void DrawRows(Gtk.Box rows, IReadOnlyList<CardRow> list, bool automations)
    {
        // Each pass takes the first child again, because removing it makes the next one first;
        // clearing first lets the same method serve both the first build and later redraws.
        for (var child = rows.GetFirstChild(); child is not null; child = rows.GetFirstChild())
        {
            rows.Remove(child);
        }

        // An empty automation list shows a localized placeholder, while other empty lists show
        // nothing.
        if (automations && list.Count == 0)
        {
            var empty = Ui.Label(T("cAuto0"), "ory-cm-muted", true);
            Ui.Margins(empty, 12, 14, 12, 14);
            rows.Append(empty);
            return;
        }

        for (var i = 0; i < list.Count; i++)
        {
            // Rows after the first get the "line" class, which marks a separator between
            // neighbouring rows.
            rows.Append(Row(list[i], i > 0, rows));
        }
    }

    /// <summary>
    /// Makes a 0–100 bar; the value is clamped, so 130 shows as 100 and -5 as 0.
    /// </summary>
    private static LevelBar Meter(double pct)
    {
        var bar = LevelBar.New();
        bar.SetMinValue(0);
        bar.SetMaxValue(100);
        bar.SetValue(Math.Clamp(pct, 0, 100));
        // Removing the default offsets stops the bar from switching colour at built-in thresholds,
        // leaving its look to the ory-cm-meter class.
        bar.RemoveOffsetValue("low");
        bar.RemoveOffsetValue("high");
        bar.RemoveOffsetValue("full");
        bar.AddCssClass("ory-cm-meter");
        bar.SetHexpand(true);
        return bar;
    }

    private Widget Row(CardRow r, bool line, Gtk.Box rows)
    {
        var outer = Gtk.Box.New(Orientation.Horizontal, 12);
        outer.AddCssClass("ory-cm-row");
        if (line)
        {
            outer.AddCssClass("line");
        }

        // If the row has a path, the label is wrapped in a link button and title then refers to
        // that button, so Check must dig the label back out.
        Widget title = Gtk.Label.New(r.Title);
        ((Gtk.Label)title).SetXalign(0);
        ((Gtk.Label)title).SetEllipsize(Pango.EllipsizeMode.End);
        if (r.Go is { } path)
        {
            var link = Button.New();
            link.SetChild(title);
            link.AddCssClass("ory-cm-title");
            link.SetHalign(Align.Start);
            link.OnClicked += (_, _) => go(path);
            title = link;
        }
        else
        {
            title.AddCssClass("ory-cm-title");
        }

        // Only one leading element is drawn, checked in the order date box, task check, then
        // initials.
        if (r.DateBox)
        {
            var date = Gtk.Box.New(Orientation.Vertical, 0);
            date.AddCssClass("ory-cm-date");
            date.SetValign(Align.Center);
            if (r.Date is { } d)
            {
                var wd = Ui.Label(cards.Weekday(d).ToUpper(CultureInfo.CurrentCulture), "ory-cm-date-w", false);
                wd.SetXalign(0.5f);
                date.Append(wd);
                // The day number uses the invariant culture, e.g. day 5 gives "5"; a date box with
                // no date shows a dot instead.
                var dd = Ui.Label(d.Day.ToString(CultureInfo.InvariantCulture), "ory-cm-date-d", false);
                dd.SetXalign(0.5f);
                date.Append(dd);
            }
            else
            {
                var dd = Ui.Label("·", "ory-cm-date-d", false);
                dd.SetXalign(0.5f);
                date.Append(dd);
            }

            outer.Append(date);
        }
        else if (r.TaskId is { } id)
        {
            outer.Append(Check(r, id, title));
        }
        else if (r.Initials is { } initials)
        {
            var ava = Gtk.Label.New(initials);
            ava.AddCssClass("ory-cm-ava");
            ava.SetValign(Align.Center);
            outer.Append(ava);
        }

        var lines = Gtk.Box.New(Orientation.Vertical, 2);
        lines.SetHexpand(true);
        lines.SetValign(Align.Center);
        lines.Append(title);
        if (!string.IsNullOrEmpty(r.Sub))
        {
            var sub = Ui.Label(r.Sub, "ory-cm-sub", false);
            sub.SetEllipsize(Pango.EllipsizeMode.End);
            if (r.Bad)
            {
                sub.AddCssClass("bad");
            }

            lines.Append(sub);
        }

        if (r.Meter is { } pct)
        {
            var meter = Meter(pct);
            meter.SetMarginTop(6);
            lines.Append(meter);
        }

        if (r.Auto is { } auto)
        {
            // A paused automation gets the "warn" tone, while any other status gets no tone class.
            var status = Pill(cards.AutomationStatus(auto), auto.Status == "paused" ? "warn" : "");
            status.SetHalign(Align.Start);
            status.SetMarginTop(5);
            lines.Append(status);
        }

        outer.Append(lines);
        if (!string.IsNullOrEmpty(r.Pill))
        {
            var pill = Pill(r.Pill, r.Tone);
            pill.SetValign(Align.Center);
            outer.Append(pill);
        }

        var acts = Gtk.Box.New(Orientation.Horizontal, 5);
        acts.SetValign(Align.Center);
        if (r.WhatsApp is { } digits)
        {
            acts.Append(Round(Ui.FaBrand("\uF232", 13), "WhatsApp", "https://wa.me/" + digits));
            acts.Append(Round(Ui.Fa("\uF095", 13, color: false), T("call"), "tel:+" + digits));
        }

        if (r.Email is { } address)
        {
            acts.Append(Round(Ui.Fa("\uF0E0", 13, color: true), T("mail"), "mailto:" + address));
        }

        if (r.Auto is { } automation)
        {
            AutomationButtons(acts, automation, rows);
        }

        // The action box is appended only when it holds at least one button, so plain rows get no
        // empty box.
        if (acts.GetFirstChild() is not null)
        {
            outer.Append(acts);
        }

        return outer;
    }

    private static Gtk.Label Pill(string text, string tone)
    {
        var pill = Gtk.Label.New(text);
        pill.AddCssClass("ory-cm-pill");
        // An empty tone adds no extra class.
        if (tone.Length > 0)
        {
            pill.AddCssClass(tone);
        }

        return pill;
    }

    private Button Round(Widget icon, string name, string uri)
    {
        var btn = Button.New();
        btn.SetChild(icon);
        btn.AddCssClass("ory-cm-round");
        btn.SetTooltipText(name);
        // Opens the link with the button's window as parent; 0 stands for the current time as the
        // event timestamp.
        btn.OnClicked += (_, _) =>
            Gtk.Functions.ShowUri(btn.GetRoot() as Gtk.Window, uri, 0);
        return btn;
    }

    /// <summary>
    /// Makes the task check button; done starts from the row's state and is shared by Paint and the
    /// click handler.
    /// </summary>
    private Button Check(CardRow r, int id, Widget title)
    {
        var done = r.Done;
        var btn = Button.New();
        btn.SetChild(Ui.Fa("\uF00C", 10, color: false));
        btn.AddCssClass("ory-cm-chk");
        btn.SetValign(Align.Center);
        btn.SetTooltipText(T("markDone"));
        // The title is either the plain label or the link button whose child Row set to that
        // label.
        var label = title as Gtk.Label ?? (Gtk.Label)((Button)title).GetChild()!;

        void Paint()
        {
            if (done)
            {
                btn.AddCssClass("done");
                title.AddCssClass("done");
                // The attribute string strikes through the whole label, from index 0 to the end
                // (-1).
                label.SetAttributes(Pango.AttrList.FromString("0 -1 strikethrough true"));
            }
            else
            {
                btn.RemoveCssClass("done");
                title.RemoveCssClass("done");
                label.SetAttributes(null);
            }
        }

        Paint();
        btn.OnClicked += async (_, _) =>
        {
            // A completed task cannot be unchecked, so later clicks do nothing.
            if (done)
            {
                return;
            }

            // The row is painted as done before the request; an ApiException below reverts both
            // the flag and the paint.
            done = true;
            Paint();
            try
            {
                await cards.CompleteTaskAsync(id);
                note(T("doneOk") + ": " + r.Title);
                // A failed grant is silence, never an error in the
                // user's face.
                cards.ChargeAsync("task done");
                changed();
            }
            catch (Telronex.Core.Api.ApiException)
            {
                done = false;
                Paint();
            }
        };
        return btn;
    }

    /// <summary>
    /// Adds pause, resume and cancel buttons in that order, but only for actions listed in the
    /// automation; a null list gives none.
    /// </summary>
    private void AutomationButtons(Gtk.Box acts, Automation a, Gtk.Box rows)
    {
        var have = a.Actions ?? [];

        void Add(string action, string glyph, string label, bool danger)
        {
            if (!have.Contains(action))
            {
                return;
            }

            var inner = Gtk.Box.New(Orientation.Horizontal, 5);
            inner.Append(Ui.Fa(glyph, 10.5, color: false));
            inner.Append(Gtk.Label.New(label));
            var btn = Button.New();
            btn.SetChild(inner);
            btn.AddCssClass("ory-cm-au");
            if (danger)
            {
                btn.AddCssClass("x");
            }

            btn.SetTooltipText(label + ": " + a.Title);
            btn.OnClicked += async (_, _) =>
            {
                // Cancel asks first, and any answer other than yes leaves everything unchanged.
                if (action == "cancel" && !await ConfirmAsync(acts, cards.CancelQuestion(a)))
                {
                    return;
                }

                // Every button in the action box is disabled, so further clicks cannot start
                // another request while this one runs.
                for (var child = acts.GetFirstChild(); child is not null; child = child.GetNextSibling())
                {
                    child.SetSensitive(false);
                }

                var (made, text) = await cards.AutomationAsync(a, action);
                // The result text is shown whether or not the change was made.
                note(text);
                try
                {
                    // On success the rows are rebuilt from a fresh automation list, each row
                    // carrying only the title, the when-text and the automation, so this row and
                    // its disabled buttons are replaced.
                    var automations = await cards.AutomationListAsync();
                    DrawRows(rows, automations.Select(x => new CardRow(
                        x.Title ?? "", cards.AutomationWhen(x), false, null, "", null,
                        null, false, null, null, false, null, null, x, null)).ToList(), true);
                }
                catch (Telronex.Core.Api.ApiException)
                {
                    // Unwinnable offline; the next load catches up.
                    for (var child = acts.GetFirstChild(); child is not null; child = child.GetNextSibling())
                    {
                        child.SetSensitive(true);
                    }
                }

                // The rest of the app is told only when the action reports a change.
                if (made)
                {
                    changed();
                }
            };
            acts.Append(btn);
        }

        Add("pause", "\uF04C", T("auPause"), false);
        Add("resume", "\uF04B", T("auResume"), false);
        Add("cancel", "\uF00D", T("auCancel"), true);
    }

    /// <summary>
    /// Turns the alert into an awaitable result; "no" is both the close and the default response,
    /// so dismissing the dialog also yields false and only "yes" yields true.
    /// </summary>
    private Task<bool> ConfirmAsync(Widget anchor, string question)
    {
        var done = new TaskCompletionSource<bool>();
        var dialog = Adw.AlertDialog.New(null, question);
        dialog.AddResponse("no", Strings.Get(lang, "dm.close"));
        dialog.AddResponse("yes", T("auCancel"));
        dialog.SetResponseAppearance("yes", ResponseAppearance.Destructive);
        dialog.SetCloseResponse("no");
        dialog.SetDefaultResponse("no");
        dialog.OnResponse += (_, e) => done.TrySetResult(e.Response == "yes");
        dialog.Present(anchor);
        return done.Task;
    }
}
