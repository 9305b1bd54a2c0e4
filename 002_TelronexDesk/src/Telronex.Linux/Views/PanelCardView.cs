/*
 * Turns a PvCard description into a GTK widget tree: an optional intro line, then a styled card
 * with a title, an optional subtitle, one widget per part and a wrapping row of action buttons.
 * Three callbacks given to the constructor carry user intent out of the card: one opens a page
 * key, one sends a text, and one reloads a page after a command succeeds. Forms keep a reader
 * function for each field name. On submit, the read values go through PanelView.FormArgs to
 * PanelView.DoAsync, using the shared Services API. Action commands call DoAsync directly with
 * their own arguments, and an ApiException from either path is written to standard error.
 */
using Gtk;
using GObject;
using GLib;

using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Linux.Services;

namespace Telronex.Linux.Views;

/// <summary>One generic panel card — operator- or panel-driven, styled with
/// the <c>ory-pv-*</c> CSS classes.</summary>
internal sealed class PanelCardView
{
    /// <summary>
    /// Receives a page key, both from clickable item rows and from actions that carry Page.
    /// </summary>
    private readonly Action<string> _open;
    /// <summary>
    /// Receives an action's Say text.
    /// </summary>
    private readonly Action<string> _say;
    /// <summary>
    /// Receives the page passed to Build, once a command action has succeeded.
    /// </summary>
    private readonly Action<string> _again;
    /// <summary>
    /// Used as the submit label whenever a form's SubmitLabel is empty.
    /// </summary>
    private readonly string _saveWord;

    public PanelCardView(Action<string> open, Action<string> say, Action<string> again, string saveWord)
    {
        _open = open;
        _say = say;
        _again = again;
        _saveWord = saveWord;
    }

    /// <summary>
    /// Escapes text for Pango markup; -1 makes GLib read the whole string. Stats is the only method
    /// here that calls SetMarkup, so it is the only caller.
    /// </summary>
    private static string Esc(string s) => GLib.Functions.MarkupEscapeText(s, -1);

    /// <summary>
    /// page plays no part in the layout; action buttons only capture it so that a successful
    /// command can ask the host to reload that page.
    /// </summary>
    public Widget Build(PvCard card, string page)
    {
        var outer = Box.New(Orientation.Vertical, 10);
        outer.Hexpand = true;

        // The intro sits above the styled card, outside it.
        if (card.Intro.Length > 0)
        {
            var intro = Ui.Label(card.Intro, "ory-cm-intro", wrap: true);
            intro.Xalign = 0;
            outer.Append(intro);
        }

        var box = Box.New(Orientation.Vertical, 6);
        box.AddCssClass("ory-pv-card");
        var title = Ui.Label(card.Title, "ory-pv-title", wrap: true);
        title.Xalign = 0;
        box.Append(title);
        if (!string.IsNullOrEmpty(card.Subtitle))
        {
            var subtitle = Ui.Label(card.Subtitle, "ory-pv-sub", wrap: true);
            subtitle.Xalign = 0;
            box.Append(subtitle);
        }

        // Parts render in list order; Part picks the widget for each one.
        foreach (var part in card.Parts) box.Append(Part(part));

        // The action row is built only when there are actions, so a card without them gets no
        // empty row.
        if (card.Actions.Count > 0)
        {
            var row = Wrap.New();
            row.SetChildSpacing(8);
            row.SetLineSpacing(8);
            row.SetAlign(0);
            foreach (var a in card.Actions) row.Append(ActionButton(a, page));
            var wrapBox = Box.New(Orientation.Vertical, 0);
            wrapBox.AddCssClass("ory-pv-acts");
            wrapBox.Append(row);
            box.Append(wrapBox);
        }

        outer.Append(box);
        return outer;
    }

    /// <summary>
    /// An unrecognised part type yields an empty box instead of throwing.
    /// </summary>
    private Widget Part(PvPart part) => part switch
    {
        PvHeading h => SectionHeading(h.Text),
        PvStats s => Stats(s),
        PvItems it => Items(it),
        PvEmpty e => Empty(e.Text),
        PvFields f => Fields(f),
        PvForm fo => Form(fo),
        _ => Box.New(Orientation.Vertical, 0),
    };

    private Widget SectionHeading(string text)
    {
        var l = Ui.Label(text.ToUpperInvariant(), "ory-pv-head");
        l.Xalign = 0;
        return l;
    }

    private Widget Stats(PvStats s)
    {
        var l = Label.New("");
        // Each stat becomes "<b>label</b> value", and stats are joined by four spaces. Label and
        // value are escaped first, so text containing "<" or "&" can't break the markup. For
        // example, (Open, 3) and (Closed, 5) give "<b>Open</b> 3    <b>Closed</b> 5".
        l.SetMarkup(string.Join("    ", s.Items.Select(i => $"<b>{Esc(i.Label)}</b> {Esc(i.Value)}")));
        l.SetWrap(true);
        l.Xalign = 0;
        l.AddCssClass("ory-pv-stats");
        return l;
    }

    private static Widget Empty(string text)
    {
        var l = Ui.Label(text, "ory-pv-empty", wrap: true);
        l.Xalign = 0;
        return l;
    }

    private Widget Items(PvItems items)
    {
        var col = Box.New(Orientation.Vertical, 0);
        foreach (var row in items.Items)
        {
            // Clickable items carry `go` (a panel page key) — opened through
            // the host seam.
            var line = Box.New(Orientation.Horizontal, 10);
            // Initials, subtitle and pill are each optional and are skipped when null or empty.
            if (!string.IsNullOrEmpty(row.Initials))
            {
                var ava = Ui.Label(row.Initials, "ory-pv-ava");
                ava.Valign = Align.Center;
                ava.Xalign = 0.5f;
                ava.Justify = Justification.Center;
                line.Append(ava);
            }
            var text = Box.New(Orientation.Vertical, 1);
            text.Hexpand = true;
            text.Valign = Align.Center;
            var t = Ui.Label(row.Title, "ory-pv-item-t");
            t.Xalign = 0;
            t.Ellipsize = Pango.EllipsizeMode.End;
            text.Append(t);
            if (!string.IsNullOrEmpty(row.Sub))
            {
                var s = Ui.Label(row.Sub, "ory-pv-item-s");
                s.Xalign = 0;
                s.Ellipsize = Pango.EllipsizeMode.End;
                text.Append(s);
            }
            line.Append(text);
            if (!string.IsNullOrEmpty(row.Pill))
            {
                var pill = Ui.Label(row.Pill, "ory-cm-pill");
                // A non-empty Tone is added to the pill as an extra CSS class.
                if (row.Tone.Length > 0) pill.AddCssClass(row.Tone);
                pill.Valign = Align.Center;
                line.Append(pill);
            }

            // ory-pv-item goes on the outermost widget either way: the row box for plain rows, or
            // the flat button wrapping it for clickable ones.
            Widget host = line;
            if (row.Go is { } go)
            {
                var btn = Button.New();
                btn.SetChild(line);
                btn.AddCssClass("flat");
                btn.AddCssClass("ory-pv-item");
                btn.SetTooltipText(row.Title);
                btn.OnClicked += (_, _) => _open(go);
                host = btn;
            }
            else host.AddCssClass("ory-pv-item");

            col.Append(host);
        }
        return col;
    }

    private static Widget Fields(PvFields f)
    {
        var col = Box.New(Orientation.Vertical, 0);
        // The label sits on the left; the value is right-aligned, wraps and can be selected for
        // copying.
        foreach (var (label, value) in f.Items)
        {
            var row = Box.New(Orientation.Horizontal, 12);
            row.AddCssClass("ory-pv-fld");
            var l = Ui.Label(label, "ory-pv-fld-l");
            l.Xalign = 0;
            row.Append(l);
            var v = Ui.Label(value, "ory-pv-fld-v", wrap: true);
            v.Xalign = 1;
            v.Hexpand = true;
            v.SetSelectable(true);
            row.Append(v);
            col.Append(row);
        }
        return col;
    }

    private Widget Form(PvForm form)
    {
        var box = Box.New(Orientation.Vertical, 9);
        box.AddCssClass("ory-pv-form");
        // Maps each field name to a function that returns the control's current text at submit
        // time. A later field with the same name replaces an earlier one.
        var read = new Dictionary<string, Func<string>>();

        foreach (var field in form.Fields)
        {
            // Label above the control.
            var caption = Ui.Label(field.Label + (field.Required ? " *" : ""), "ory-pv-fld-l");
            caption.Xalign = 0;
            box.Append(caption);

            switch (field.Type)
            {
                case "select":
                {
                    // values and labels stay index-aligned, so the dropdown's selected index maps
                    // back to an option value. With options (a,"A") and (b,"B") and Value "b",
                    // index 1 is preselected and reading returns "b". A Value that matches no
                    // option preselects nothing.
                    var values = field.Options.Select(o => o.Value).ToList();
                    var dd = DropDown.NewFromStrings(field.Options.Select(o => o.Label).ToArray());
                    var at = values.IndexOf(field.Value);
                    if (at >= 0) dd.SetSelected((uint)at);
                    // When nothing is selected, GetSelected returns GTK's invalid position, which
                    // is past the list, so the bounds check turns it into "".
                    read[field.Name] = () => dd.GetSelected() < values.Count ? values[(int)dd.GetSelected()] : "";
                    box.Append(dd);
                    break;
                }
                case "textarea":
                {
                    var tv = TextView.New();
                    tv.SetWrapMode(Gtk.WrapMode.WordChar);
                    tv.GetBuffer().SetText(field.Value, -1);
                    tv.AddCssClass("ory-pv-in");
                    tv.SetSizeRequest(-1, 72);
                    read[field.Name] = () =>
                    {
                        var buf = tv.GetBuffer();
                        // Reads the whole buffer from start to end; false leaves out hidden text.
                        buf.GetBounds(out var from, out var to);
                        return buf.GetText(from, to, false);
                    };
                    box.Append(tv);
                    break;
                }
                default:
                {
                    var entry = Entry.New();
                    entry.SetText(field.Value);
                    entry.InputPurpose = field.Type switch
                    {
                        "tel" => InputPurpose.Phone,
                        "email" => InputPurpose.Email,
                        "number" => InputPurpose.Number,
                        _ => InputPurpose.FreeForm,
                    };
                    // A datetime field stays free-form input; the placeholder is only a hint, and
                    // no format is checked here.
                    if (field.Type == "datetime") entry.PlaceholderText = "AAAA-MM-DDTHH:MM";
                    // The method group is stored, so the entry's text is read at submit time, not
                    // now.
                    read[field.Name] = entry.GetText;
                    box.Append(entry);
                    break;
                }
            }
        }

        // A form without Cmd shows its fields but no submit button.
        if (form.Cmd is { } cmd)
        {
            var word = form.SubmitLabel.Length > 0 ? form.SubmitLabel : _saveWord;
            var save = Button.NewWithLabel(word);
            save.AddCssClass("ory-cm-act-p");
            save.SetHalign(Align.Start);
            save.OnClicked += async (_, _) =>
            {
                // If any required field is blank after trimming, the click does nothing and shows
                // no message.
                if (form.Fields.Any(f => f.Required && read[f.Name]().Trim().Length == 0)) return;
                // The button stays disabled while the request runs, so repeated clicks can't send
                // it twice.
                save.SetSensitive(false);
                try
                {
                    await PanelView.DoAsync(Services.Services.Api, cmd,
                        PanelView.FormArgs(form, read.ToDictionary(k => k.Key, k => k.Value())));
                    // On success a check mark shows for 1.4 seconds before the label is restored.
                    // The button is re-enabled after that, or straight after a logged
                    // ApiException.
                    save.SetLabel("✓ " + word);
                    await Task.Delay(1400);
                    save.SetLabel(word);
                }
                catch (ApiException ex)
                {
                    Console.Error.WriteLine($"panel form {cmd}: {ex.Message}");
                }
                save.SetSensitive(true);
            };
            box.Append(save);
        }
        return box;
    }

    private Button ActionButton(PvAction a, string page)
    {
        var b = Button.NewWithLabel(a.Label);
        b.AddCssClass(a.Primary ? "ory-cm-act-p" : "ory-cm-act");
        b.OnClicked += async (_, _) =>
        {
            // Page, Say and Cmd are checked in that order, and the first non-null one wins. An
            // action with none of them does nothing.
            if (a.Page is { } p) { _open(p); return; }
            if (a.Say is { } s) { _say(s); return; }
            if (a.Cmd is { } cmd)
            {
                b.SetSensitive(false);
                try
                {
                    await PanelView.DoAsync(Services.Services.Api, cmd, a.Args);
                    // On success the button keeps the check mark and stays disabled for half a
                    // second before the page is reloaded; it is not re-enabled here. After an
                    // ApiException it is re-enabled with its label unchanged.
                    b.SetLabel("✓ " + a.Label);
                    await Task.Delay(500);
                    _again(page);
                }
                catch (ApiException ex)
                {
                    Console.Error.WriteLine($"panel do {cmd}: {ex.Message}");
                    b.SetSensitive(true);
                }
            }
        };
        return b;
    }
}
