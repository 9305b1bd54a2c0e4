/*
 * Renders a server-described PvCard as GTK widgets. Build wraps Render's output in an Adw.Bin so
 * the card can later be swapped in place. Render lays out the intro, title, optional search entry,
 * subtitle, each part and the action buttons, and Part hands each PvPart to a builder for
 * headings, stats, item rows, empty text, read-only fields or an editable form. Navigation, chat
 * text and reloads leave through the three callbacks given to the constructor, while commands and
 * card fetches go to PanelView over Services.Api. The search entry is the only piece that rebuilds
 * the card itself: it fetches the same route with a new q parameter and replaces the Bin's child.
 */
using Gtk;
using Adw;
using System.Text.RegularExpressions;
using Telronex.Core.I18n;
using Telronex.Core.Chat;
using Telronex.Core.Api;

namespace Telronex.Desk.Views;

/// <summary>
/// A navigable card: item rows, fields (all selectable), forms and action
/// buttons. People lists also get a search box; typing re-fetches this same
/// card with ?q=.
/// </summary>
internal sealed class PanelCardView
{
    /// <summary>Routes whose card gets a search box.</summary>
    private static readonly Regex PeopleList = new("^/activity/(leads|contacts|clients)/?(\\?.*)?$");

    /// <summary>Escapes text for Pango markup.</summary>
    private static string Esc(string s) => GLib.Functions.MarkupEscapeText(s, -1);

    /// <summary>
    /// Called with a route to open; used by item rows that have a Go target and by actions that
    /// have a Page.
    /// </summary>
    private readonly Action<string> _open;
    /// <summary>
    /// Called with an action's Say text.
    /// </summary>
    private readonly Action<string> _say;
    /// <summary>
    /// Called with the current page after a command action succeeds, so the card can be reloaded.
    /// </summary>
    private readonly Action<string> _again;
    /// <summary>
    /// Fallback label for a form's save button when the form gives no SubmitLabel.
    /// </summary>
    private readonly string _saveWord;

    public PanelCardView(Action<string> open, Action<string> say, Action<string> again, string saveWord)
    {
        _open = open;
        _say = say;
        _again = again;
        _saveWord = saveWord;
    }

    public Widget Build(PvCard card, string page)
    {
        // The Bin is the stable container that Search later refills with a re-rendered card; the
        // first build leaves the search entry unfocused.
        var host = Adw.Bin.New();
        host.SetHexpand(true);
        host.SetChild(Render(card, page, host, false));
        return host;
    }

    /// <summary>
    /// Builds one card's widget tree. The host is passed down only so a search entry can replace
    /// this tree, and focusSearch is true only on those rebuilds, so typing carries on in the new
    /// entry.
    /// </summary>
    private Widget Render(PvCard card, string page, Adw.Bin host, bool focusSearch)
    {
        var root = Box.New(Orientation.Vertical, 10);
        root.SetHexpand(true);
        if (card.Intro.Length > 0)
        {
            var intro = Ui.Label(card.Intro, "ory-cm-intro");
            intro.SetXalign(0);
            root.Append(intro);
        }
        var capsule = Box.New(Orientation.Vertical, 6);
        capsule.AddCssClass("ory-pv-card");
        var title = Ui.Label(card.Title, "ory-pv-title");
        title.SetXalign(0);
        capsule.Append(title);
        // The search box appears only for list routes such as /activity/leads, /activity/contacts/
        // or /activity/clients?q=ann; a detail route like /activity/leads/5 does not match.
        if (PeopleList.IsMatch(page)) capsule.Append(Search(page, host, focusSearch));
        if (!string.IsNullOrEmpty(card.Subtitle))
        {
            var s = Ui.Label(card.Subtitle, "ory-pv-sub");
            s.SetXalign(0);
            capsule.Append(s);
        }
        foreach (var part in card.Parts) capsule.Append(Part(part));
        // All actions share one wrapping row, so they flow onto new lines when the card is narrow.
        if (card.Actions.Count > 0)
        {
            var w = Wrap.New();
            w.SetChildSpacing(8); w.SetLineSpacing(8); w.SetAlign(0);
            foreach (var a in card.Actions) w.Append(ActionButton(a, page));
            var row = Box.New(Orientation.Vertical, 0);
            row.AddCssClass("ory-pv-acts");
            row.Append(w);
            capsule.Append(row);
        }
        root.Append(capsule);
        return root;
    }

    /// <summary>A label + value per line, each value selectable.</summary>
    private static Widget Fields(PvFields f)
    {
        var box = Box.New(Orientation.Vertical, 0);
        foreach (var (label, value) in f.Items)
        {
            var row = Box.New(Orientation.Horizontal, 12);
            row.AddCssClass("ory-pv-fld");
            var key = Ui.Label(label, "ory-pv-fld-l", markup: false);
            key.SetXalign(0);
            row.Append(key);
            // Only the value is selectable, and it is pushed to the right edge by hexpand together
            // with right alignment.
            var val = Ui.Label(value, "ory-pv-fld-v");
            val.SetXalign(1);
            val.SetHexpand(true);
            val.SetSelectable(true);
            row.Append(val);
            box.Append(row);
        }
        return box;
    }

    /// <summary>The editable card view: a label over every input, and the
    /// inputs stay locked until ✎ unlocks them. Save sends the whole form
    /// back through the card's cmd.
    /// Phone and select fields are the odd ones out: phone keeps its
    /// country-code + national split, select is a dropdown of the real
    /// values, and a textarea gets room of its own.</summary>
    private Widget Form(PvForm form)
    {
        var box = Box.New(Orientation.Vertical, 9);
        box.AddCssClass("ory-pv-form");
        // Maps each field name to a getter that reads its widget when Save is pressed, so edits
        // are picked up without any change handlers.
        var read = new Dictionary<string, Func<string>>();
        string? cmd = form.Cmd;
        // Everything a lock must flip: entries, dropdowns and textareas.
        var inputs = new List<Widget>();
        Button? saveButton = null;

        foreach (var f in form.Fields)
        {
            var key = Ui.Label(f.Label + (f.Required ? " *" : ""), "ory-pv-fld-l", markup: false);
            key.SetXalign(0);
            box.Append(key);
            switch (f.Type)
            {
                case "select":
                    // The values and the dropdown labels share one order, so the selected index
                    // maps straight back to the value to send; a current value found in no option
                    // leaves the dropdown at its default.
                    var values = f.Options.Select(o => o.Value).ToList();
                    var dd = DropDown.NewFromStrings(f.Options.Select(o => o.Label).ToArray());
                    var sel = values.IndexOf(f.Value);
                    if (sel >= 0) dd.SetSelected((uint)sel);
                    // An out-of-range selection reads as an empty string.
                    read[f.Name] = () => dd.GetSelected() < values.Count ? values[(int)dd.GetSelected()] : "";
                    inputs.Add(dd);
                    box.Append(dd);
                    break;
                case "textarea":
                    var tv = TextView.New();
                    tv.SetWrapMode(WrapMode.WordChar);
                    tv.GetBuffer().SetText(f.Value, -1);
                    tv.AddCssClass("ory-pv-in");
                    tv.SetSizeRequest(-1, 72);
                    // Reads the whole buffer from its start iterator to its end iterator, leaving
                    // out hidden characters.
                    read[f.Name] = () => { var b = tv.GetBuffer(); b.GetBounds(out var a, out var z); return b.GetText(a, z, false); };
                    inputs.Add(tv);
                    box.Append(tv);
                    break;
                case "tel":
                    // The third element of the returned tuple is not used here.
                    var (phone, readPhone, _) = AccountGtk.PhoneField(f.Value, f.Label, null, "");
                    read[f.Name] = readPhone;
                    inputs.Add(phone.GetFirstChild()!);   // country-code dropdown
                    inputs.Add(phone.GetLastChild()!);    // number entry
                    box.Append(phone);
                    break;
                default:
                    var e = Entry.New();
                    e.SetText(f.Value);
                    // A real keyboard: the soft one offers the right keys
                    // per field instead of letters-only for everything.
                    e.SetInputPurpose(f.Type switch
                    {
                        "tel" => InputPurpose.Phone,
                        "email" => InputPurpose.Email,
                        "number" => InputPurpose.Number,
                        _ => InputPurpose.FreeForm,
                    });
                    if (f.Type == "datetime") e.SetPlaceholderText("AAAA-MM-DDTHH:MM");
                    // The method group is stored as the getter, so the entry's text is read at
                    // save time.
                    read[f.Name] = e.GetText;
                    inputs.Add(e);
                    box.Append(e);
                    break;
            }
        }

        if (cmd is not null)
        {
            var word = form.SubmitLabel.Length > 0 ? form.SubmitLabel : _saveWord;
            var save = Button.NewWithLabel(word);
            save.AddCssClass("ory-cm-act-p");
            save.SetHalign(Align.Start);
            save.OnClicked += async (_, _) =>
            {
                // A required field that is blank after trimming stops the save silently; for
                // example, a required name of "   " sends nothing.
                if (form.Fields.Any(f => f.Required && read[f.Name]().Trim().Length == 0)) return;
                save.SetSensitive(false);
                try
                {
                    // Every field's current value is read into a fresh dictionary and shaped by
                    // PanelView.FormArgs before the call.
                    await PanelView.DoAsync(Services.Api, cmd, PanelView.FormArgs(form, read.ToDictionary(k => k.Key, k => k.Value())));
                    // On success the label shows a check for 1.4 seconds; unlike command action
                    // buttons, the form does not reload the card afterwards.
                    save.SetLabel("✓ " + word);
                    await Task.Delay(1400);
                    save.SetLabel(word);
                }
                catch (ApiException ex)
                {
                    Console.Error.WriteLine($"panel form {cmd}: {ex.Message}");
                }
                // Re-enables the button after either a success or a logged ApiException.
                save.SetSensitive(true);
            };
            box.Append(save);
            saveButton = save;
        }

        // Inputs start locked; ✎ unlocks them and Cancel locks them again.
        if (inputs.Count > 0)
        {
            // locked is captured by both Lock and the click handler, so the two always see the
            // same flag.
            var locked = true;
            var edit = Button.NewWithLabel(T("cm.pvEdit"));
            edit.AddCssClass("ory-cm-act");
            edit.SetHalign(Align.Start);
            void Lock()
            {
                foreach (var left in inputs)
                {
                    // The ory-pv-ro class marks the locked look on every input, whatever its type.
                    if (locked) left.AddCssClass("ory-pv-ro"); else left.RemoveCssClass("ory-pv-ro");
                    // Entries and text views stay selectable but read-only;
                    // every other input is made insensitive.
                    if (left is Entry en) en.SetEditable(!locked);
                    else if (left is TextView tvw) tvw.SetEditable(!locked);
                    else left.SetSensitive(!locked);
                }
                // Save is shown only while the form is unlocked; with no cmd there is no button to
                // toggle.
                saveButton?.SetVisible(!locked);
                edit.SetLabel(T(locked ? "cm.pvEdit" : "cm.pvCancel"));
            }
            edit.OnClicked += (_, _) => { locked = !locked; Lock(); };
            box.Append(edit);
            // Applied once at build time, so the form opens locked with Save hidden.
            Lock();
        }

        return box;
    }

    /// <summary>
    /// Looks up a UI string in the app's current language.
    /// </summary>
    private static string T(string key) => Strings.Get(TelronexApp.Lang, key);

    /// <summary>A list of rows: initials, title over subtitle, and a pill.
    /// A row that leads somewhere is a flat button that opens it.</summary>
    private Widget Items(PvItems items)
    {
        var list = Box.New(Orientation.Vertical, 0);
        foreach (var it in items.Items)
        {
            var row = Box.New(Orientation.Horizontal, 10);
            if (!string.IsNullOrEmpty(it.Initials))
            {
                var ava = Ui.Label(it.Initials, "ory-pv-ava", markup: false);
                ava.SetValign(Align.Center);
                ava.SetXalign(0.5f);
                ava.SetJustify(Justification.Center);
                row.Append(ava);
            }
            var text = Box.New(Orientation.Vertical, 1);
            text.SetHexpand(true);
            text.SetValign(Align.Center);
            var title = Ui.Label(it.Title, "ory-pv-item-t", markup: false);
            title.SetXalign(0);
            title.SetEllipsize(Pango.EllipsizeMode.End);
            text.Append(title);
            if (!string.IsNullOrEmpty(it.Sub))
            {
                var sub = Ui.Label(it.Sub, "ory-pv-item-s", markup: false);
                sub.SetXalign(0);
                sub.SetEllipsize(Pango.EllipsizeMode.End);
                text.Append(sub);
            }
            row.Append(text);
            if (!string.IsNullOrEmpty(it.Pill))
            {
                var pill = Ui.Label(it.Pill, "ory-cm-pill", markup: false);
                // Tone is added as an extra CSS class, so the pill's styling can follow the item.
                if (it.Tone.Length > 0) pill.AddCssClass(it.Tone);
                pill.SetValign(Align.Center);
                row.Append(pill);
            }
            Widget shown = row;
            // Only rows with a Go route become buttons; the tooltip repeats the title because the
            // label may be ellipsized.
            if (it.Go is { } go)
            {
                var b = Button.New();
                b.SetChild(row);
                b.AddCssClass("flat"); b.AddCssClass("ory-pv-item");
                b.SetTooltipText(it.Title);
                b.OnClicked += (_, _) => _open(go);
                shown = b;
            }
            else
            {
                // Plain rows carry the item class directly, so both kinds of row share the same
                // styling.
                shown.AddCssClass("ory-pv-item");
            }
            list.Append(shown);
        }
        return list;
    }

    private Widget Part(PvPart part)
    {
        switch (part)
        {
            case PvHeading h:
                // The heading is upper-cased with the invariant culture, so its casing does not
                // depend on the user's locale.
                var head = Ui.Label(h.Text.ToUpperInvariant(), "ory-pv-head", markup: false);
                head.SetXalign(0);
                return head;
            case PvStats s:
                var stats = Label.New("");
                // Each value and label is escaped before being wrapped in markup; for example,
                // value "12" with label "leads" becomes "<b>12</b> leads", and pairs are joined by
                // four spaces.
                stats.SetMarkup(string.Join("    ",
                    s.Items.Select(x => $"<b>{Esc(x.Value)}</b> {Esc(x.Label)}")));
                stats.SetWrap(true);
                stats.SetXalign(0);
                stats.AddCssClass("ory-pv-stats");
                return stats;
            case PvItems items:
                return Items(items);
            case PvEmpty e:
                var empty = Ui.Label(e.Text, "ory-pv-empty");
                empty.SetXalign(0);
                return empty;
            case PvFields f:
                return Fields(f);
            case PvForm fm:
                return Form(fm);
            default:
                // An unknown part type renders as an empty box, so the capsule still gets a child.
                return Box.New(Orientation.Vertical, 0);
        }
    }

    /// <summary>The search control: one entry in the card's own place.
    /// Typing re-runs the card with ?q= and rebuilds it in the same capsule.</summary>
    private Entry Search(string page, Adw.Bin host, bool focus)
    {
        // Pulls the current q out of the route so a rebuilt card shows the same text; "?q=ann+lee"
        // yields "ann lee" once plus becomes space and percent escapes are decoded.
        var m = Regex.Match(page, "[?&]q=([^&#]*)");
        var current = m.Success ? Uri.UnescapeDataString(m.Groups[1].Value.Replace('+', ' ')) : "";
        var box = Entry.New();
        box.SetText(current);
        box.SetPlaceholderText(Strings.Get(TelronexApp.Lang, "pv.search"));
        box.AddCssClass("ory-pv-search");
        box.SetMarginBottom(10);
        // Fire no sooner than the person stops typing: three queued
        // keystrokes would otherwise re-render three cards back to back.
        uint timer = 0;
        int gen = 0;
        box.OnChanged += (_, _) =>
        {
            if (timer != 0) GLib.Functions.SourceRemove(timer);
            // A one-shot 350 ms timer: returning false removes it, and clearing timer first marks
            // that no search is still pending.
            timer = GLib.Functions.TimeoutAdd(0, 350, () => { timer = 0; _ = Run(); return false; });
        };
        // Focus is deferred to idle because the new entry is not yet inside host when Render
        // returns; the cursor goes to the end instead of the text being selected.
        if (focus) GLib.Functions.IdleAdd(0, () => { box.GrabFocusWithoutSelecting(); box.SetPosition(-1); return false; });

        async Task Run()
        {
            // Strips any existing q and tidies the separators: "/activity/leads?x=1&q=ann&y=2"
            // becomes "/activity/leads?x=1&y=2", and "/activity/leads?q=ann" becomes
            // "/activity/leads".
            var path = Regex.Replace(page, "([?&])q=[^&#]*&?", "$1").TrimEnd('?', '&');
            var q = box.GetText().Trim();
            // An empty query goes back to the bare route. Otherwise q is appended with ? or &,
            // whichever the path needs, giving for example "/activity/leads?x=1&y=2&q=bob".
            var next = q.Length > 0 ? path + (path.Contains('?') ? "&" : "?") + "q=" + Uri.EscapeDataString(q) : path;
            // Each run takes a new generation number, and the host is dimmed while the fetch is in
            // flight.
            var mine = ++gen;
            host.SetOpacity(0.55);
            try
            {
                var card = await PanelView.CardAsync(Services.Api, TelronexApp.Lang, next);
                // The response is dropped if a newer run has started or another keystroke is still
                // waiting, so a slow older result never overwrites a newer one.
                if (mine != gen || timer != 0) return;
                // The new tree replaces the old one, including this entry, which is why the
                // rebuild asks for focus.
                host.SetChild(Render(card, next, host, true));
            }
            catch (Exception ex) when (ex is ApiException or System.Text.Json.JsonException)
            {
                Console.Error.WriteLine($"card search: {ex.Message}");
            }
            host.SetOpacity(1);
        }
        return box;
    }

    private Button ActionButton(PvAction a, string page)
    {
        var b = Button.NewWithLabel(a.Label);
        b.AddCssClass(a.Primary ? "ory-cm-act-p" : "ory-cm-act");
        b.OnClicked += async (_, _) =>
        {
            // Page takes precedence over Say, and Say over Cmd; an action with none of them does
            // nothing when clicked.
            if (a.Page is { } p) _open(p);
            else if (a.Say is { } s) _say(s);
            else if (a.Cmd is { } cmd)
            {
                // Disable while the command runs so it can't fire twice.
                b.SetSensitive(false);
                try
                {
                    await PanelView.DoAsync(Services.Api, cmd, a.Args);
                    b.SetLabel("✓ " + a.Label);
                    // Let the acknowledgement show before the card is
                    // reloaded.
                    await Task.Delay(500);
                    // The button stays disabled after success, because the page is handed to
                    // _again for reloading.
                    _again(page);
                }
                catch (ApiException ex)
                {
                    // Restore the button so the person can retry, and say
                    // why in the log rather than swallowing it silently.
                    Console.Error.WriteLine($"panel do {cmd}: {ex.Message}");
                    b.SetSensitive(true);
                }
            }
        };
        return b;
    }
}
