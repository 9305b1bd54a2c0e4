using Adw;
using Gtk;
using Telronex.Core.I18n;
using Telronex.Core.Panel;

namespace Telronex.Desk.Views;

/// <summary>The common tongues of the Account right side (their one TelronexApp.Lang).</summary>
internal static class AccountGtk
{
    private static Lang L => TelronexApp.Lang;

    /// <summary>Lexicon key "acct.x".</summary>
    public static string A(string key) => Strings.Get(L, "acct." + key);

    /// <summary>Dashboard card with title eyebrow (mock `.sec .sec-head + ...`).</summary>
    public static Box Section(string title, Widget body)
    {
        Box b = Box.New(Orientation.Vertical, 10);
        b.AddCssClass("ory-dash-card");
        b.AddCssClass("ory-acct-sec");
        b.Append(SectionTitle(title));
        b.Append(body);
        return b;
    }

    /// <summary>Eyebrow in caps.</summary>
    public static Label SectionTitle(string title)
    {
        // Uppercasing uses the current culture, so locale-specific case rules apply to the
        // eyebrow.
        return Ui.Label(title.ToUpper(System.Globalization.CultureInfo.CurrentCulture), "ory-acct-sectitle");
    }

    /// <summary>Muted explanatory line (`.sub`).</summary>
    public static Label Sub(string text)
    {
        Label l = Ui.Label(text, "ory-acct-sub", true);
        l.SetWrapMode(Pango.WrapMode.WordChar);
        return l;
    }

    public static Label Text(string text, string css, bool wrap = false)
    {
        Label l = Ui.Label(text, css, wrap);
        if (wrap) l.SetWrapMode(Pango.WrapMode.WordChar);
        return l;
    }

    public static Box VBox(int spacing = 0) => Box.New(Orientation.Vertical, spacing);
    public static Box HBox(int spacing = 0) => Box.New(Orientation.Horizontal, spacing);

    public static void Clear(Box box)
    {
        while (box.GetFirstChild() is { } c) box.Remove(c);
    }

    /// <summary>A white pill input (`.field input`, Theme.cs rule).</summary>
    public static Entry Input(string value, string name, int max = 0, string? placeholder = null)
    {
        Entry e = Entry.New();
        e.SetText(value ?? "");
        // A max of 0 or less leaves the entry without a length limit.
        if (max > 0) e.SetMaxLength(max);
        if (placeholder != null) e.SetPlaceholderText(placeholder);
        e.SetTooltipText(name);
        e.AddCssClass("ory-ai-field");
        return e;
    }

    public static PasswordEntry Password(string name)
    {
        PasswordEntry p = PasswordEntry.New();
        p.SetShowPeekIcon(true); // the built-in eye = `.pw-eye`
        p.SetTooltipText(name);
        p.AddCssClass("ory-ai-field");
        return p;
    }

    /// <summary>Label above a field.</summary>
    public static Box Field(string label, Widget input)
    {
        Box b = VBox(0);
        b.Append(Ui.Label(label, "ory-acct-label"));
        b.Append(input);
        return b;
    }

    /// <summary>Two equal columns (`.g2`).</summary>
    public static Box Two(Widget a, Widget b)
    {
        Box g = HBox(12);
        g.SetHomogeneous(true);
        g.Append(a);
        g.Append(b);
        return g;
    }

    /// <summary>Filled pill button (`.accent-btn` / `.btn-danger`).</summary>
    public static Button Primary(string text, bool danger = false)
    {
        Button b = Button.NewWithLabel(text);
        b.AddCssClass(danger ? "ory-acct-danger" : "ory-acct-primary");
        return b;
    }

    /// <summary>Flat pill button (`.btn-info` / `.btn-xs` / `.btn-danger` / `.btn-copy`;
    /// accent = the green "edit" of the connected platforms).</summary>
    public static Button Ghost(string text, bool danger = false, bool accent = false, bool chip = false)
    {
        Button b = Button.NewWithLabel(text);
        b.AddCssClass("ory-acct-ghost");
        if (chip) b.AddCssClass("chip");
        if (danger) b.AddCssClass("danger");
        if (accent) b.AddCssClass("accent");
        if (chip) b.AddCssClass("chip");
        b.SetValign(Align.Center);
        return b;
    }

    public static void SetLabel(Button b, string text) => b.SetLabel(text);

    /// <summary>Empty status line (`.status-msg`): Say sets text+ok, hidden on empty.</summary>
    public static Label Msg()
    {
        Label l = Ui.Label("", "ory-acct-msg", true);
        l.SetVisible(false);
        return l;
    }

    public static void Say(Label msg, string text, bool ok)
    {
        msg.SetText(text);
        // Both state classes are removed first, so only one of ok/bad is ever applied. An empty
        // text also hides the label.
        msg.RemoveCssClass("ok");
        msg.RemoveCssClass("bad");
        msg.AddCssClass(ok ? "ok" : "bad");
        msg.SetVisible(text.Length > 0);
    }

    /// <summary>Status that clears itself after <paramref name="ms"/> milliseconds (the mock save banners).</summary>
    public static void Flash(Label msg, string text, bool ok, int ms = 2200)
    {
        Say(msg, text, ok);
        GLib.Functions.TimeoutAdd(0, (uint)ms, () =>
        {
            // The text is cleared only if it is still the one this call set, so a later Say or
            // Flash is not wiped by an older timer. Returning false makes the timeout fire once.
            if (msg.GetText() == text) Say(msg, "", true);
            return false;
        });
    }

    /// <summary>Selectable chip of the profile pickers; Paint switches "on"
    /// (`.opt-chip` counter selection).</summary>
    public static Button Chip(string text, bool on)
    {
        Button b = Button.NewWithLabel(text);
        b.AddCssClass("ory-ai-chip");
        Paint(b, on);
        return b;
    }

    public static void Paint(Button b, bool on)
    {
        if (on) b.AddCssClass("on");
        else b.RemoveCssClass("on");
    }

    /// <summary>Hairline separator (`.hr`).</summary>
    public static Widget Rule()
    {
        Widget w = HBox();
        w.AddCssClass("ory-acct-rule");
        return w;
    }

    /// <summary>Connection row: icon | main text | actions (`.sock-row`).</summary>
    public static Box ListRow(Widget? icon, Widget main, Widget? actions, bool border = true)
    {
        Box b = HBox(12);
        b.AddCssClass("ory-acct-row");
        // The "last" class marks a row that should be drawn without a border.
        if (!border) b.AddCssClass("last");
        if (icon != null) { icon.SetValign(Align.Center); b.Append(icon); }
        main.SetHexpand(true);
        main.SetValign(Align.Center);
        b.Append(main);
        if (actions != null)
        {
            actions.SetValign(Align.Center);
            b.Append(actions);
        }
        return b;
    }

    /// <summary>Round icon badge (`.sock-ico` / `.icon-pill` / `.note-ico` / `.device-ico`).</summary>
    public static Label RoundIcon(string glyph, bool brand = false, bool regular = false)
    {
        Label l = brand ? Ui.FaBrand(glyph, 14) : Ui.Fa(glyph, 14, regular);
        l.AddCssClass("ory-acct-ico");
        return l;
    }

    /// <summary>Country flag as PNG file, 19px image.</summary>
    public static Widget Flag(string code)
    {
        // The code is lowercased to build the asset file name, so "DE" and "de" load the same
        // flag.
        Image i = Image.NewFromFile(Ui.Asset("flags/" + code.ToLowerInvariant() + ".png"));
        i.SetPixelSize(19);
        return i;
    }

    public static void OpenUri(Widget from, System.Uri uri) => Ui.OpenUri(uri.ToString());

    /// <summary>Copy to clipboard.</summary>
    public static void Copy(Widget from, string text) =>
        from.GetClipboard().SetText(text);

    /// <summary>Confirmation dialog as Adw.AlertDialog -> Task-bridged.</summary>
    public static Task<bool> ConfirmAsync(Widget anchor, string question, bool destructive = false)
    {
        TaskCompletionSource<bool> done = new();
        Adw.AlertDialog d = Adw.AlertDialog.New(null, question);
        d.AddResponse("no", Strings.Get(L, "dm.cancel"));
        d.AddResponse("yes", "OK");
        if (destructive) d.SetResponseAppearance("yes", ResponseAppearance.Destructive);
        d.SetCloseResponse("no");
        // For destructive questions Enter lands on "no", so the action needs an explicit click on
        // OK.
        d.SetDefaultResponse(destructive ? "no" : "yes");
        // TrySetResult means a second response cannot throw on the finished task. Closing with
        // Escape maps to "no" and so resolves to false.
        d.OnResponse += (_, e) => done.TrySetResult(e.Response == "yes");
        ((Adw.Dialog)d).Present(anchor);
        return done.Task;
    }

    /// <summary>Prompt dialog: one line, null on cancel, else the entered text.</summary>
    public static Task<string?> PromptAsync(Widget anchor, string question, string value = "")
    {
        TaskCompletionSource<string?> done = new();
        Adw.AlertDialog d = Adw.AlertDialog.New(null, question);
        Entry e = Entry.New();
        e.SetText(value);
        e.SetActivatesDefault(true);
        d.SetExtraChild(e);
        d.AddResponse("no", Strings.Get(L, "dm.cancel"));
        d.AddResponse("yes", "OK");
        d.SetResponseAppearance("yes", ResponseAppearance.Suggested);
        d.SetCloseResponse("no");
        d.SetDefaultResponse("yes");
        // Enter in the entry triggers the default "yes", because SetActivatesDefault is on. The
        // text comes back trimmed, and cancel or close gives null.
        d.OnResponse += (_, r) => done.TrySetResult(r.Response == "yes" ? e.GetText().Trim() : null);
        ((Adw.Dialog)d).Present(anchor);
        return done.Task;
    }

    /// <summary>Info dialog with one OK.</summary>
    public static Task AlertAsync(Widget anchor, string text)
    {
        TaskCompletionSource done = new();
        Adw.AlertDialog d = Adw.AlertDialog.New(null, text);
        d.AddResponse("ok", "OK");
        d.SetCloseResponse("ok");
        d.OnResponse += (_, _) => done.TrySetResult();
        ((Adw.Dialog)d).Present(anchor);
        return done.Task;
    }

    /// <summary>Country selection as popover with filter: the flag wears the button, a
    /// searchbox filters the list, the chosen country is listed first.
    /// <paramref name="dial"/> instead shows the dial code in the list and on the button.</summary>
    public static MenuButton CountryPicker(string? current, string name,
                                           System.Action<Country> picked,
                                           bool dial = false)
    {
        // current may be a code, a localized name or an English name, all matched
        // case-insensitively. A null current is compared as an empty string.
        Country? chosen = AiProfileService.Countries.FirstOrDefault(c =>
            c.Code.Equals(current ?? "", System.StringComparison.OrdinalIgnoreCase) ||
            c.Name(L).Equals(current ?? "", System.StringComparison.OrdinalIgnoreCase) ||
            c.En.Equals(current ?? "", System.StringComparison.OrdinalIgnoreCase));

        Box btnBody = HBox(10);
        Box flagSlot = HBox(0);
        Label label = Label.New("");
        label.SetHexpand(true);
        label.SetXalign(0);
        void Show(Country? c)
        {
            Clear(flagSlot);
            if (c != null) flagSlot.Append(Flag(c.Code));
            // In dial mode the button shows "+" plus the dial code, or a bare "+" with no country.
            // Otherwise it shows the localized name or "-".
            label.SetText(dial ? (c == null ? "+" : "+" + PhoneNumbers.DialOf(c.Code)) : (c?.Name(L) ?? "-"));
        }
        Show(chosen);
        btnBody.Append(flagSlot);
        btnBody.Append(label);
        btnBody.Append(Ui.Fa("\uF0D7", 11)); // caret chevron
        MenuButton btn = MenuButton.New();
        btn.SetChild(btnBody);
        btn.AddCssClass("ory-ai-select");
        btn.SetTooltipText(name);

        SearchEntry search = SearchEntry.New();
        search.SetPlaceholderText(Strings.Get(L, "ai.cty.search"));
        ListBox list = ListBox.New();
        list.SetSelectionMode(SelectionMode.None);
        list.SetActivateOnSingleClick(true); // single click/Enter = pick (like combobox rows)
        ScrolledWindow scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        // The fixed minimum and maximum height keep the popover from resizing while the filter
        // shortens or lengthens the list.
        scroll.SetMinContentHeight(320);
        scroll.SetMaxContentHeight(320);
        scroll.SetChild(list);

        Box col = VBox(8);
        col.SetSizeRequest(340, -1);
        col.Append(search);
        col.Append(scroll);
        Popover pop = Popover.New();
        pop.SetChild(col);
        btn.SetPopover(pop);

        // external jumps: button label + pick state follow
        Movers.AddOrUpdate(btn, code =>
        {
            // The mover matches by code only. The entry is keyed weakly by the button, and
            // AddOrUpdate replaces any earlier mover for the same button.
            chosen = AiProfileService.Countries.FirstOrDefault(c =>
                c.Code.Equals(code, System.StringComparison.OrdinalIgnoreCase));
            Show(chosen);
        });

        List<Country> shown = [];
        void Fill()
        {
            while (list.GetFirstChild() is { } w) list.Remove(w);
            // shown must stay in the same order as the list rows, because row activation and Enter
            // index into it by position.
            shown = [.. AiProfileService.Search(search.GetText(), L)];
            // the chosen one always on top
            if (chosen != null && search.GetText().Length == 0)
                shown = new List<Country> { chosen }.Concat(shown.Where(c => c != chosen)).ToList();
            foreach (Country c in shown)
            {
                Box row = HBox(10);
                Ui.Margins(row, 6, 8, 6, 8);
                row.Append(Flag(c.Code));
                row.Append(Label.New(c.Name(L)));
                if (dial)
                {
                    Label d = Label.New("+" + PhoneNumbers.DialOf(c.Code));
                    d.AddCssClass("dim-label");
                    row.Append(d);
                }
                list.Append(row);
            }
        }
        void Pick(Country c)
        {
            // The popover closes before chosen and the label change. The caller's callback runs
            // last, so it sees the button already updated.
            pop.Popdown();
            chosen = c;
            Show(c);
            picked(c);
        }
        search.OnSearchChanged += (_, _) => Fill();
        // Enter in the search box picks the top result. With an empty search that is the chosen
        // country.
        search.OnActivate += (_, _) => { if (shown.Count > 0) Pick(shown[0]); };
        list.OnRowActivated += (_, e) =>
        {
            int i = e.Row.GetIndex();
            // The bounds check guards against a row index that shown no longer covers.
            if (i >= 0 && i < shown.Count) Pick(shown[i]);
        };
        // fresh open: search empty, focus there
        pop.OnShow += (_, _) => { search.SetText(""); Fill(); search.GrabFocus(); };

        return btn;
    }

    /// <summary>Phone field: country picker (dial, with flag) + national number, stored as one
    /// string. Pasting/typing a full international number with + or 00 fills in BOTH parts: the
    /// country is located and only the national remainder remains in the entry.
    /// GetNumber/SetNumber exchange the composed value.
    /// <paramref name="changed"/> reports any change (dirty tracking of the profile page).</summary>
    public static (Box Box, System.Func<string> GetNumber, System.Action<string> SetNumber) PhoneField(
        string? value, string name, System.Action? changed = null, string placeholder = "")
    {
        string geo = PhoneNumbers.Geo();
        (string cc, string national) = PhoneNumbers.Split(value, geo);
        // A stored country code wins. A fully empty value falls back to the geo guess. A national
        // number with no detectable country leaves cur empty.
        string cur = cc.Length > 0 ? cc : (national.Length == 0 ? geo : "");

        Box row = HBox(6);
        Entry num = Entry.New();
        num.SetText(national);
        num.SetPlaceholderText(placeholder);
        num.SetInputPurpose(InputPurpose.Phone);
        num.SetHexpand(true);
        num.SetTooltipText(name);

        // filling stops the OnChanged handler from re-parsing text that the code itself writes
        // into num.
        bool filling = false;
        MenuButton picker = CountryPicker(cur, name, c =>
        {
            cur = c.Code;
            changed?.Invoke();
            num.GrabFocus(); // pick it, then fill in the number right away
        }, dial: true);
        picker.SetHexpand(false);
        row.Append(picker);
        row.Append(num);

        num.OnChanged += (_, _) =>
        {
            if (filling) return;
            string t = num.GetText().Trim();
            // Detection starts only with a leading + or 00 and at least 6 digits. This way a
            // half-typed prefix such as "+4" is not split early.
            if ((t.StartsWith('+') || t.StartsWith("00", System.StringComparison.Ordinal)) &&
                t.Count(char.IsAsciiDigit) >= 6)
            {
                (string detect, string rest) = PhoneNumbers.Split(t, cur);
                // If no country is recognized, the typed text stays as it is, and cur keeps its
                // previous value.
                if (detect.Length > 0)
                {
                    cur = detect;
                    filling = true;
                    num.SetText(rest); // the remainder is the NATIONAL part now
                    filling = false;
                    // the country button wears the recognized flag/dial now
                    if (Movers.TryGetValue(picker, out var m)) m(cur);
                }
            }
            // changed fires for every user edit, including one that switched the country.
            // SetNumber never reaches this, because it sets filling.
            changed?.Invoke();
        };
        // The value handed out is always recomposed from the current country and the entry text,
        // not kept as typed.
        string GetNumber() => PhoneNumbers.Compose(cur, num.GetText());
        void SetNumber(string v)
        {
            (string detect, string national) = PhoneNumbers.Split(v, cur.Length > 0 ? cur : geo);
            if (detect.Length > 0) cur = detect;
            filling = true;
            num.SetText(national);
            filling = false;
            if (Movers.TryGetValue(picker, out var m)) m(cur);
        }
        return (row, GetNumber, SetNumber);
    }

    // external country jumps reaching back into the picker:
    // label + chosen state follow a code set from outside.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MenuButton, System.Action<string>> Movers = new();

    /// <summary>FlowBox filling evenly ("responsive" grid; max. per line per switch width).</summary>
    public static FlowBox Grid(uint maxPerLine, int spacing)
    {
        FlowBox f = FlowBox.New();
        f.SetSelectionMode(SelectionMode.None);
        f.SetHomogeneous(true);
        f.SetMaxChildrenPerLine(maxPerLine);
        // A minimum of one per line lets narrow widths fall back to a single column. Homogeneous
        // keeps the children the same size.
        f.SetMinChildrenPerLine(1);
        f.SetColumnSpacing((uint)spacing);
        f.SetRowSpacing((uint)spacing);
        f.SetValign(Align.Start);
        return f;
    }

    /// <summary>Connect badge (`.sock-offer-tag`).</summary>
    public static Label Tag(string text)
    {
        Label t = Label.New(text);
        t.AddCssClass("ory-acct-tag");
        t.SetValign(Align.Center);
        return t;
    }

    /// <summary>Traffic bar full-width over GTK LevelBar; value clamped 0..100, no offset steps.</summary>
    public static LevelBar Bar(double pct)
    {
        LevelBar b = LevelBar.New();
        b.SetMinValue(0);
        b.SetMaxValue(100);
        b.SetValue(System.Math.Clamp(pct, 0, 100));
        // Removing the default offsets keeps the bar one colour at every fill level instead of
        // switching at the low/high/full marks.
        b.RemoveOffsetValue("low");
        b.RemoveOffsetValue("high");
        b.RemoveOffsetValue("full");
        b.AddCssClass("ory-acct-bar");
        b.SetMarginTop(6);
        return b;
    }

    /// <summary>Polls <paramref name="done"/> every <paramref name="seconds"/> s, at most
    /// <paramref name="tries"/> times (defaults: every 5 s, max. 2 min); stops once it reports
    /// true. API errors count as not done yet.</summary>
    public static async Task WatchAsync(System.Func<Task<bool>> done, int tries = 24, int seconds = 5)
    {
        for (int i = 0; i < tries; i++)
        {
            // The delay comes before each check, so the first poll happens after one interval. The
            // defaults give 24 × 5 s = 120 s. With tries ≤ 0 nothing is polled.
            await Task.Delay(System.TimeSpan.FromSeconds(seconds));
            try
            {
                // Only ApiException is swallowed and counted as not done. Any other exception ends
                // the watch and propagates to the awaiting caller.
                if (await done()) break;
            }
            catch (Telronex.Core.Api.ApiException)
            {
            }
        }
    }

    /// <summary>Fire an action when focus leaves an entry AND on Enter.</summary>
    public static void OnLeave(Entry entry, System.Action leave)
    {
        // Enter followed by a focus change calls leave twice, so the action has to tolerate
        // repeated calls.
        EventControllerFocus ecf = EventControllerFocus.New();
        ecf.OnLeave += (_, _) => leave();
        entry.AddController(ecf);
        entry.OnActivate += (_, _) => leave();
    }
}
