/*
 * Builds the GTK and libadwaita pieces of the account pages: card sections, labels, entries,
 * buttons, list rows, icons, flags, a searchable country picker, grids and usage bars. Each
 * factory creates a widget, tags it with CSS classes and returns it for the caller to place. Text
 * comes from Strings, using the language read from TelronexApp.Lang at the moment of each call.
 * The dialog helpers wrap Adw.AlertDialog in a TaskCompletionSource so callers can await the
 * response. A label from Msg is driven by Say and Flash, and WatchAsync polls an async probe on a
 * fixed delay until it reports done.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Adw;
using GLib;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.I18n;
using Telronex.Core.Panel;
using Pango;
using Label = Gtk.Label;
using ListBox = Gtk.ListBox;
using WrapMode = Pango.WrapMode;
using Uri = System.Uri;

namespace Telronex.Linux.Views;

/// <summary>Widget and dialog helpers shared by the account view pages.</summary>
internal static class AccountGtk
{
    /// <summary>
    /// Re-read on every use, so a language switch affects widgets built afterwards but does not
    /// retranslate existing ones.
    /// </summary>
    private static Lang L => TelronexApp.Lang;

    /// <summary>
    /// Callers pass short keys: A("title") looks up "acct.title".
    /// </summary>
    public static string A(string key) => Strings.Get(L, "acct." + key);

    /// <summary>Titled card section.</summary>
    public static Box Section(string title, Widget body)
    {
        var panel = Box.New(Orientation.Vertical, 10);
        panel.AddCssClass("ory-dash-card");
        panel.AddCssClass("ory-acct-sec");
        panel.Append(SectionTitle(title));
        panel.Append(body);
        return panel;
    }

    /// <summary>
    /// The title is upper-cased with the current culture's casing rules, so the result can differ
    /// by system locale.
    /// </summary>
    public static Label SectionTitle(string title) =>
        Ui.Label(title.ToUpper(System.Globalization.CultureInfo.CurrentCulture), "ory-acct-sectitle");

    /// <summary>
    /// WordChar wrapping lets a long unbroken word break between characters instead of widening the
    /// label.
    /// </summary>
    public static Label Sub(string text) { var l = Ui.Label(text, "ory-acct-sub", true); l.SetWrapMode(WrapMode.WordChar); return l; }

    public static Label Text(string text, string css, bool wrap = false)
    {
        var l = Ui.Label(text, css, wrap);
        // The wrap mode is set only when wrapping is requested; unwrapped labels keep the Ui.Label
        // default.
        if (wrap) l.SetWrapMode(WrapMode.WordChar);
        return l;
    }

    public static Box VBox(int spacing = 0) => Box.New(Orientation.Vertical, spacing);
    public static Box HBox(int spacing = 0) => Box.New(Orientation.Horizontal, spacing);

    /// <summary>
    /// Removes the first child until none remain; an already empty box is left as it is.
    /// </summary>
    public static void Clear(Box box)
    {
        while (box.GetFirstChild() is { } child) box.Remove(child);
    }

    /// <summary>Form entry styled like the ai profile page fields.</summary>
    public static Entry Input(string value, string name, int max = 0, string? placeholder = null)
    {
        var entry = Entry.New();
        // A null value becomes an empty entry.
        entry.SetText(value ?? "");
        // A max of zero or less leaves the entry's default length limit untouched.
        if (max > 0) entry.MaxLength = max;
        if (placeholder is not null) entry.SetPlaceholderText(placeholder);
        // The field name goes into the tooltip; a visible caption comes from wrapping the entry in
        // Field.
        entry.SetTooltipText(name);
        entry.AddCssClass("ory-ai-field");
        return entry;
    }

    public static PasswordEntry Password(string name)
    {
        var entry = PasswordEntry.New();
        // The peek icon lets the user reveal the typed text.
        entry.ShowPeekIcon = true;
        entry.SetTooltipText(name);
        entry.AddCssClass("ory-ai-field");
        return entry;
    }

    /// <summary>Stacked label-over-input field like the ai profile editor rows.</summary>
    public static Box Field(string label, Widget input)
    {
        var box = VBox();
        box.Append(Ui.Label(label, "ory-acct-label"));
        box.Append(input);
        return box;
    }

    /// <summary>Two columns of equal width.</summary>
    public static Box Two(Widget a, Widget b)
    {
        var row = HBox(12);
        // Homogeneous gives both children the same width whatever their content.
        row.Homogeneous = true;
        row.Append(a);
        row.Append(b);
        return row;
    }

    /// <summary>Primary or danger button.</summary>
    public static Button Primary(string text, bool danger = false)
    {
        var b = Button.NewWithLabel(text);
        b.AddCssClass(danger ? "ory-acct-danger" : "ory-acct-primary");
        return b;
    }

    /// <summary>Flat accent or danger text button.</summary>
    public static Button Ghost(string text, bool danger = false, bool accent = false)
    {
        var b = Button.NewWithLabel(text);
        b.AddCssClass("ory-acct-ghost");
        if (danger) b.AddCssClass("danger");
        if (accent) b.AddCssClass("accent");
        b.Valign = Align.Center;
        return b;
    }

    public static void SetLabel(Button b, string text) => b.SetLabel(text);

    /// <summary>Hidden status message label, shown through Say.</summary>
    public static Label Msg()
    {
        var m = Ui.Label("", "ory-acct-msg", true);
        // Starts hidden; Say reveals it once it has non-empty text.
        m.SetVisible(false);
        return m;
    }

    public static void Say(Label msg, string text, bool ok)
    {
        msg.SetText(text);
        // Both state classes are removed first, so exactly one of "ok" or "bad" is present
        // afterwards.
        msg.RemoveCssClass("ok");
        msg.RemoveCssClass("bad");
        msg.AddCssClass(ok ? "ok" : "bad");
        // Empty text hides the label, which is how Flash clears it.
        msg.SetVisible(text.Length > 0);
    }

    /// <summary>Shows a notice and hides it again after ms.</summary>
    public static void Flash(Label msg, string text, bool ok, int ms = 2200)
    {
        Say(msg, text, ok);
        // A one-shot GLib timeout: returning false from the callback stops it from repeating.
        GLib.Functions.TimeoutAdd(0, (uint)ms, () =>
        {
            // Clears only if the label still shows this text. If another message replaces "Saved"
            // within 2200 ms, the old timer sees different text and leaves the new message alone.
            if (msg.GetText() == text) Say(msg, "", true);
            return false;
        });
    }

    /// <summary>Toggle chip, the on class marks it active.</summary>
    public static Button Chip(string text, bool on)
    {
        var b = Button.NewWithLabel(text);
        b.AddCssClass("ory-ai-chip");
        Paint(b, on);
        return b;
    }

    /// <summary>
    /// Chip calls this at creation, and callers can call it again to flip the chip's state later.
    /// </summary>
    public static void Paint(Button b, bool on)
    {
        if (on) b.AddCssClass("on");
        else b.RemoveCssClass("on");
    }

    /// <summary>Separator line between sections.</summary>
    public static Widget Rule()
    {
        var line = HBox();
        line.AddCssClass("ory-acct-rule");
        return line;
    }

    /// <summary>Item row: main fills the row, actions sit on the right and all three align
    /// their vertical center.</summary>
    public static Box ListRow(Widget icon, Widget main, Widget? actions, bool line = true)
    {
        var row = HBox(12);
        row.AddCssClass("ory-acct-row");
        // A row built with line false gets the "last" class as well as "ory-acct-row".
        if (!line) row.AddCssClass("last");
        // A null icon is skipped, so the row then starts with main.
        if (icon is not null)
        {
            icon.Valign = Align.Center;
            row.Append(icon);
        }
        // Main takes all spare width, which pushes actions to the right edge.
        main.Hexpand = true;
        main.Valign = Align.Center;
        row.Append(main);
        if (actions is not null)
        {
            actions.Valign = Align.Center;
            row.Append(actions);
        }
        return row;
    }

    /// <summary>Font Awesome icon badge.</summary>
    public static Label RoundIcon(string glyph, bool brand = false, bool regular = false)
    {
        // Brand glyphs use the brand font and ignore regular; other glyphs pass regular on to
        // Ui.Fa.
        var l = brand ? Ui.FaBrand(glyph, 14) : Ui.Fa(glyph, 14, regular);
        l.AddCssClass("ory-acct-ico");
        return l;
    }

    /// <summary>Country flag image at 19px.</summary>
    public static Widget Flag(string code)
    {
        // The code is lowercased to form the asset name: "DE" loads flags/de.png.
        var img = Image.NewFromFile(Ui.Asset("flags/" + code.ToLowerInvariant() + ".png"));
        img.PixelSize = 19;
        return img;
    }

    /// <summary>
    /// The parent window is null when the widget's root is not a Gtk.Window.
    /// </summary>
    public static void OpenUri(Widget from, Uri uri) =>
        Gtk.Functions.ShowUri(from.GetRoot() as Gtk.Window, uri.ToString(), 0);

    public static void Copy(Widget from, string text) =>
        from.GetClipboard().SetText(text);

    /// <summary>Themed yes/no question, resolves true on the OK button.</summary>
    public static Task<bool> ConfirmAsync(Widget anchor, string question, bool danger = false)
    {
        var done = new TaskCompletionSource<bool>();
        // AlertDialog.New is given no heading; the question becomes the body text.
        var d = Adw.AlertDialog.New(null, question);
        d.AddResponse("no", Strings.Get(L, "dm.cancel"));
        d.AddResponse("yes", "OK");
        if (danger) d.SetResponseAppearance("yes", ResponseAppearance.Destructive);
        // Escape or closing the dialog reports "no", so the task resolves false.
        d.CloseResponse = "no";
        // For dangerous questions Enter selects cancel, so the destructive choice needs an
        // explicit click.
        d.DefaultResponse = danger ? "no" : "yes";
        // TrySetResult completes the task once; any response other than "yes" yields false.
        d.OnResponse += (_, e) => done.TrySetResult(e.Response == "yes");
        d.Present(anchor);
        return done.Task;
    }

    /// <summary>Themed entry prompt, resolves the trimmed text, null when cancelled.</summary>
    public static Task<string?> PromptAsync(Widget anchor, string question, string value = "")
    {
        var done = new TaskCompletionSource<string?>();
        var d = Adw.AlertDialog.New(null, question);
        var entry = Entry.New();
        entry.SetText(value);
        // Enter in the entry fires the default "yes" response.
        entry.ActivatesDefault = true;
        d.SetExtraChild(entry);
        d.AddResponse("no", Strings.Get(L, "dm.cancel"));
        d.AddResponse("yes", "OK");
        d.SetResponseAppearance("yes", ResponseAppearance.Suggested);
        d.CloseResponse = "no";
        d.DefaultResponse = "yes";
        // OK returns the trimmed text ("  abc " becomes "abc"), so an empty entry returns "" and
        // not null. Cancel or close returns null.
        d.OnResponse += (_, e) => done.TrySetResult(e.Response == "yes" ? entry.GetText().Trim() : null);
        d.Present(anchor);
        return done.Task;
    }

    /// <summary>Themed single button notice.</summary>
    public static Task AlertAsync(Widget anchor, string text)
    {
        var done = new TaskCompletionSource();
        var d = Adw.AlertDialog.New(null, text);
        d.AddResponse("ok", "OK");
        d.CloseResponse = "ok";
        // Any response, including closing the dialog, completes the task.
        d.OnResponse += (_, _) => done.TrySetResult();
        d.Present(anchor);
        return done.Task;
    }

    /// <summary>Flag + name with a searchable popover of the country catalogue.</summary>
    public static MenuButton CountryPicker(string? current, string name, System.Action<Country> picked)
    {
        // Current may be an ISO code or a country name saved earlier, find either way.
        var chosen = AiProfileService.Countries.FirstOrDefault(c =>
            c.Code.Equals(current ?? "", System.StringComparison.OrdinalIgnoreCase) ||
            c.Name(L).Equals(current ?? "", System.StringComparison.OrdinalIgnoreCase) ||
            c.En.Equals(current ?? "", System.StringComparison.OrdinalIgnoreCase));

        // The button face holds the flag slot, the name label and a caret glyph, in that order.
        var textRow = HBox(10);
        var flagSlot = HBox();
        var label = Label.New("");
        label.Hexpand = true;
        label.Xalign = 0;

        // Rebuilds the flag each time; with no country the slot is empty and the label shows "-".
        void SetCurrent(Country? c)
        {
            Clear(flagSlot);
            if (c is not null) flagSlot.Append(Flag(c.Code));
            label.SetText(c?.Name(L) ?? "-");
        }
        // A current value that matches no code or name shows as "-".
        SetCurrent(chosen);

        textRow.Append(flagSlot);
        textRow.Append(label);
        textRow.Append(Ui.Fa("\uF0D7", 11));

        var button = MenuButton.New();
        button.SetChild(textRow);
        button.AddCssClass("ory-ai-select");
        button.SetTooltipText(name);

        var search = SearchEntry.New();
        search.SetPlaceholderText(Strings.Get(L, "ai.cty.search"));
        var list = ListBox.New();
        list.SetSelectionMode(SelectionMode.None);
        list.SetActivateOnSingleClick(true);
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        // Equal minimum and maximum fix the scrolled list at 320px high.
        scroll.SetMinContentHeight(320);
        scroll.SetMaxContentHeight(320);
        scroll.SetChild(list);
        var pop = Popover.New();
        var popBox = VBox(8);
        popBox.SetSizeRequest(340, -1);
        popBox.Append(search);
        popBox.Append(scroll);
        pop.SetChild(popBox);
        button.SetPopover(pop);

        // Closes the popover first, stores the pick so the next Fill puts it first, updates the
        // button face, then notifies the caller.
        void Choose(Country c)
        {
            pop.Popdown();
            chosen = c;
            SetCurrent(c);
            picked(c);
        }

        // Holds countries in the same order as the list rows, so a row index or "first result"
        // maps straight to a Country; only Fill reassigns it.
        List<Country> shown = [];
        void Fill()
        {
            while (list.GetFirstChild() is { } child) list.Remove(child);
            // Result order is whatever AiProfileService.Search returns for the typed text and
            // language.
            shown = AiProfileService.Search(search.GetText(), L).ToList();
            // With an empty search the chosen country moves to the top: catalogue [A, B, C] with C
            // chosen becomes [C, A, B].
            if (chosen is not null && search.GetText().Length == 0)
                shown = new List<Country> { chosen }.Concat(shown.Where(c => c != chosen)).ToList();

            foreach (var c in shown)
            {
                var row = HBox(10);
                Ui.Margins(row, 6, 8, 6, 8);
                row.Append(Flag(c.Code));
                row.Append(Label.New(c.Name(L)));
                list.Append(row);
            }
        }

        // Each change to the search text rebuilds the rows from scratch.
        search.OnSearchChanged += (_, _) => Fill();
        search.OnActivate += (_, _) =>
        {
            // Enter in the search box picks the top row, if there is one.
            if (shown.Count > 0) Choose(shown[0]);
        };
        list.OnRowActivated += (_, e) =>
        {
            int i = e.Row.GetIndex();
            // The bounds check keeps a row index outside shown from indexing the list.
            if (i >= 0 && i < shown.Count) Choose(shown[i]);
        };
        // Reopen fresh so the popover always shows the full catalogue.
        pop.OnShow += (_, _) =>
        {
            // Clearing and refilling on every open restores the full list with the chosen country
            // first, and focus moves to the search box so typing filters at once.
            search.SetText("");
            Fill();
            search.GrabFocus();
        };

        return button;
    }

    /// <summary>FlowBox grid, selection off.</summary>
    public static FlowBox Grid(uint maxPerLine, int spacing)
    {
        var f = FlowBox.New();
        f.SetSelectionMode(SelectionMode.None);
        f.Homogeneous = true;
        // Lays out between one and maxPerLine equal-width children per line, depending on the
        // available width.
        f.SetMaxChildrenPerLine(maxPerLine);
        f.SetMinChildrenPerLine(1);
        f.SetColumnSpacing((uint)spacing);
        f.SetRowSpacing((uint)spacing);
        f.Valign = Align.Start;
        return f;
    }

    public static Label Tag(string text)
    {
        var l = Label.New(text);
        l.AddCssClass("ory-acct-tag");
        l.Valign = Align.Center;
        return l;
    }

    /// <summary>Thin usage bar, percent clamped 0-100.</summary>
    public static LevelBar Bar(double pct)
    {
        var b = LevelBar.New();
        b.MinValue = 0;
        b.MaxValue = 100;
        // Out-of-range input is clamped: 130 shows as 100 and -5 as 0.
        b.SetValue(System.Math.Clamp(pct, 0, 100));
        // Removing GTK's default low, high and full offsets stops the fill from switching style
        // classes as the value changes.
        b.RemoveOffsetValue("low");
        b.RemoveOffsetValue("high");
        b.RemoveOffsetValue("full");
        b.AddCssClass("ory-acct-bar");
        b.MarginTop = 6;
        return b;
    }

    /// <summary>Keep probing every <paramref name="seconds"/> seconds, <paramref name="done"/> says when to stop.</summary>
    public static async Task WatchAsync(System.Func<Task<bool>> done, int tries = 24, int seconds = 5)
    {
        // Each try waits before probing, so the first probe runs after one interval; the defaults
        // allow 24 probes over up to 120 seconds.
        for (int i = 0; i < tries; i++)
        {
            await Task.Delay(System.TimeSpan.FromSeconds(seconds));
            // An ApiException from the probe is swallowed and the next try continues; any other
            // exception ends the watch and propagates to the caller.
            try { if (await done()) break; }
            catch (ApiException) { /* one failed probe never stops the watch */ }
        }
    }

    /// <summary>Run leave both on focus loss and on Enter.</summary>
    public static void OnLeave(Entry entry, System.Action leave)
    {
        // Enter followed by a focus change calls leave twice, so leave must tolerate repeated
        // calls.
        var focus = EventControllerFocus.New();
        focus.OnLeave += (_, _) => leave();
        entry.AddController(focus);
        entry.OnActivate += (_, _) => leave();
    }
}
