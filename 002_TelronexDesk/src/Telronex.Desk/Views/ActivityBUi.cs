/*
 * Builds the shared widgets for the Activity-B screens: page scaffolding, heading rows, buttons,
 * tags, KPI cards, search and dropdown controls, a pager footer, toasts and a confirmation dialog.
 * Holder with Show, and Slot with Put, swap content by removing every child before appending the
 * new one, so the container keeps its place in its parent. Route splits a bus route string into
 * section, id and query. Table builds its header and every body row with the same integer column
 * spans, so they line up. DateField pairs a typed day entry with a calendar popover. ExportAsync
 * fetches CSV bytes and writes them into Downloads under a name that is not yet taken.
 */
using System.Globalization;
using Adw;
using Gtk;

using static Telronex.Desk.Views.Ui;

namespace Telronex.Desk.Views;

/// <summary>Shared scaffolding for the Activity-B screens.</summary>
internal static class ActivityBUi
{
    /// <summary>
    /// A new ActivityBText is built from TelronexApp.Lang on every read, so each call sees the
    /// language current at that moment.
    /// </summary>
    public static Telronex.Core.Crm.ActivityBText Words => new(TelronexApp.Lang);

    /// <summary>
    /// Returns the scroller for the caller to place and the column for it to fill; the column sits
    /// in a Clamp, so content stops widening past 1240 while the scroller still spans the slot.
    /// </summary>
    public static (ScrolledWindow scroll, Box column) Page()
    {
        var column = Box.New(Orientation.Vertical, 14);
        Margins(column, 24, 26, 40, 30);
        var clamp = Adw.Clamp.New();
        clamp.SetMaximumSize(1240);
        clamp.SetChild(column);
        var scroll = ScrolledWindow.New();
        // Horizontal scrolling is off and vertical scrolling appears only when the column is
        // taller than the view.
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetVexpand(true);
        scroll.SetHexpand(true);                                                                          // keep max-width through the whole width
        scroll.SetChild(clamp);
        return (scroll, column);
    }

    /// <summary>Puts a page into the shell slot; the page's own scroller carries the height.</summary>
    public static void Show(Box holder, Widget page)
    {
        // The loop re-reads the first child after each removal, so it never follows a sibling link
        // from a widget already taken out; an empty holder skips the loop.
        for (var child = holder.GetFirstChild(); child is not null; child = holder.GetFirstChild()) holder.Remove(child);
        page.SetVexpand(true);
        page.SetHexpand(true);
        holder.Append(page);
    }

    /// <summary>
    /// The holder expands both ways, so a page put in by Show can fill the shell slot.
    /// </summary>
    public static Box Holder() { var box = Box.New(Orientation.Vertical, 0); box.SetVexpand(true); box.SetHexpand(true); return box; }

    /// <summary>Title row: icon + title + sub on the left, tools on the right.</summary>
    public static Box Head(string glyph, string title, string sub, params Widget[] tools)
    {
        var row = Box.New(Orientation.Horizontal, 14);
        var left = Box.New(Orientation.Vertical, 4);
        left.SetHexpand(true);
        var titles = Box.New(Orientation.Horizontal, 10);
        var icon = Fa(glyph, 19);
        icon.AddCssClass("ory-b-cyan");
        titles.Append(icon);
        titles.Append(Ui.Label(title, "ory-b-title", true));
        left.Append(titles);
        // A null or empty sub adds no second line, so no blank gap is left under the title.
        if (!string.IsNullOrEmpty(sub)) left.Append(Ui.Label(sub, "ory-b-sub", true));
        row.Append(left);
        // Wrap lays the pills out on two rows when tools outgrow the remaining width, which a
        // fixed Box cannot do.
        var bar = Wrap.New();
        bar.SetChildSpacing(8);
        bar.SetLineSpacing(8);
        // Right-aligning each wrapped line and the bar itself keeps the tools at the right edge,
        // and Start valign keeps them at the top when the title block is taller.
        bar.SetAlign(1f);
        bar.Widget.SetValign(Align.Start);
        bar.Widget.SetHalign(Align.End);
        // An empty tools list still appends the bar, which then takes no visible room.
        foreach (var tool in tools) bar.Append(tool);
        row.Append(bar);
        return row;
    }

    // ------------------------------------------------------------------
    // Buttons and controls
    // ------------------------------------------------------------------

    /// <summary>Button; kind: primary, pri, ghost, row, or empty for neutral.</summary>
    public static Button Btn(string label, string? glyph, string kind, Action click, bool regular = false, bool flat = false, bool emphasis = true)
    {
        var box = Box.New(Orientation.Horizontal, 7);
        // A null glyph gives a text-only button and an empty label a glyph-only one.
        if (glyph is not null) box.Append(Fa(glyph, 12, regular));
        if (label.Length > 0) box.Append(Gtk.Label.New(label));
        var button = Button.New();
        button.SetChild(box);
        button.AddCssClass("ory-b-btn");
        button.AddCssClass(kind);
        if (flat) button.AddCssClass("flat");
        button.SetValign(Align.Center);
        if (label.Length > 0) button.SetTooltipText(null);
        // The GTK handler is wrapped so callers pass a plain parameterless Action.
        button.OnClicked += (_, _) => click();
        return button;
    }

    /// <summary>The page's "add" button: plus glyph, primary.</summary>
    public static Button AddBtn(string label, Action click) => Btn(label, "\uF067", "primary", click);

    /// <summary>A square icon-only button (mail, phone, call, edit, delete).</summary>
    public static Button IconBtn(string glyph, string name, Action click, bool danger = false, bool regular = false)
    {
        var button = Button.New();
        button.SetChild(Fa(glyph, 12, regular));
        button.AddCssClass("ory-b-ib");
        if (danger) button.AddCssClass("danger");
        // The tooltip carries the name because the child is only a glyph.
        button.SetTooltipText(name);
        button.SetValign(Align.Center);
        button.OnClicked += (_, _) => click();
        return button;
    }

    /// <summary>Coloured pill; tone: new, ok, rep, dep, or empty for muted.</summary>
    public static Label Tag(string text, string tone)
    {
        var label = Gtk.Label.New(text);
        label.AddCssClass("ory-b-tag");
        // An empty tone adds no extra class, leaving the base tag style.
        if (tone.Length > 0) label.AddCssClass(tone);
        label.SetHalign(Align.Start);
        label.SetValign(Align.Center);
        return label;
    }

    /// <summary>
    /// The on class is set once here and clicking does not change it, so showing a new selection
    /// needs a new chip or a class change elsewhere.
    /// </summary>
    public static Button Chip(string label, bool on, Action click)
    {
        var chip = Gtk.Button.NewWithLabel(label);
        chip.AddCssClass("ory-b-chip");
        if (on) chip.AddCssClass("on");
        chip.OnClicked += (_, _) => click();
        return chip;
    }

    /// <summary>
    /// Wrap row for chips: left-aligned lines with 6 px between chips and between lines.
    /// </summary>
    public static Wrap Chips() { var chips = Wrap.New(); chips.SetChildSpacing(6); chips.SetLineSpacing(6); chips.SetAlign(0); return chips; }

    /// <summary>
    /// An empty vertical box kept in a parent so Put can swap its content without moving it.
    /// </summary>
    public static Box Slot() => Box.New(Orientation.Vertical, 0);

    /// <summary>Puts a widget into a stable slot, clearing whatever was there.</summary>
    public static void Put(Box slot, Widget? w)
    {
        // Clears first, so a null widget leaves the slot empty.
        for (var child = slot.GetFirstChild(); child is not null; child = slot.GetFirstChild()) slot.Remove(child);
        if (w is not null) slot.Append(w);
    }

    /// <summary>Removes every child of the box.</summary>
    public static void Empty(Box box)
    {
        // Box overload; Empty(string) below builds a message label instead.
        for (var child = box.GetFirstChild(); child is not null; child = box.GetFirstChild()) box.Remove(child);
    }

    // ------------------------------------------------------------------
    // KPIs, search, combo, footer, table
    // ------------------------------------------------------------------

    /// <summary>One KPI card: big figure, small label, optional small line.</summary>
    public static Box Kpi(string value, string label, string? small = null)
    {
        var card = Box.New(Orientation.Vertical, 1);
        card.AddCssClass("ory-b-kpi");
        var v = Ui.Label(value, "ory-b-kpi-v", false);
        // Ellipsizing the figure keeps a long value from widening its card beyond the others in a
        // KpiRow.
        v.SetEllipsize(Pango.EllipsizeMode.End);
        card.Append(v);
        card.Append(Ui.Label(label, "ory-b-kpi-l", false));
        if (!string.IsNullOrEmpty(small))
        {
            var s = Ui.Label(small, "ory-b-kpi-s", false);
            s.SetEllipsize(Pango.EllipsizeMode.End);
            card.Append(s);
        }
        return card;
    }

    /// <summary>KPI cards on one equal row; homogeneous stretches them across.</summary>
    public static Box KpiRow(params Box[] cards)
    {
        var row = Box.New(Orientation.Horizontal, 10);
        // Homogeneous gives every card the same width whatever its content.
        row.SetHomogeneous(true);
        foreach (var card in cards) row.Append(card);
        return row;
    }

    public static SearchEntry Search(string placeholder, Action<string> changed)
    {
        var entry = SearchEntry.New();
        entry.SetPlaceholderText(placeholder);
        entry.SetSizeRequest(320, -1);
        entry.SetHalign(Align.Start);                                                                   // a fixed width must not be stretched by the row
        // A 300 ms delay batches keystrokes before changed fires; the text is trimmed, so " abc "
        // arrives as "abc".
        entry.SetSearchDelay(300);
        entry.OnSearchChanged += (_, _) => changed(entry.GetText().Trim());
        return entry;
    }

    /// <summary>Dropdown bound to (key, label) pairs; changed reports the chosen key.</summary>
    public static DropDown Combo(IReadOnlyList<(string Key, string Label)> options, string value, Action<string>? changed = null, string? label = null)
    {
        var dropdown = DropDown.NewFromStrings(options.Select(o => o.Label).ToArray());
        // A null value is matched as "", and a key that is not found gives -1, which Math.Max
        // turns into 0. With keys a and b and value c, the first option is shown.
        var selected = options.ToList().FindIndex(o => o.Key == (value ?? ""));
        dropdown.SetSelected((uint)Math.Max(0, selected));
        if (label is not null) dropdown.SetTooltipText(label);
        dropdown.SetValign(Align.Center);
        // The handler is attached after SetSelected, so the initial selection does not report a
        // change.
        if (changed is not null) dropdown.OnNotify += (_, e) =>
        {
            // OnNotify fires for every property, so only "selected" counts; the bound check skips
            // the invalid-position value GTK reports when nothing is selected.
            if (e.Pspec.GetName() == "selected" && dropdown.GetSelected() < options.Count) changed(options[(int)dropdown.GetSelected()].Key);
        };
        return dropdown;
    }

    /// <summary>
    /// Returns "" when the selection is not a valid index into options.
    /// </summary>
    public static string ComboKey(DropDown dropdown, IReadOnlyList<(string Key, string Label)> options)
        => dropdown.GetSelected() < options.Count ? options[(int)dropdown.GetSelected()].Key : "";

    /// <summary>Record count on the left, page controls on the right.</summary>
    public static Box Foot(int total, int page, int pages, Action<int> go)
    {
        var row = Box.New(Orientation.Horizontal, 8);
        // The record count is always shown; the pager controls are added only when there is more
        // than one page.
        var count = Ui.Label($"{total} {Words.W("crm_records")}", "ory-b-muted2", false);
        count.SetHexpand(true);
        row.Append(count);
        if (pages > 1)
        {
            // Pages are 1-based: on page 3 of 5, prev calls go(2) and next calls go(4); prev is
            // disabled on page 1 and next on the last page.
            var prev = IconBtn("\uF053", "‹", () => go(page - 1));
            prev.SetSensitive(page > 1);
            var next = IconBtn("\uF054", "›", () => go(page + 1));
            next.SetSensitive(page < pages);
            row.Append(prev);
            // {p} and {n} in the localized text are replaced with invariant-culture digits.
            row.Append(Ui.Label(Words.W("crm_page_of").Replace("{p}", page.ToString(CultureInfo.InvariantCulture)).Replace("{n}", pages.ToString(CultureInfo.InvariantCulture)), "ory-b-muted", false));
            row.Append(next);
        }
        return row;
    }

    // ------------------------------------------------------------------
    // Cells and cards
    // ------------------------------------------------------------------

    /// <summary>One table cell: style is t (title ink), m (secondary) or b (bold).</summary>
    public static Label Cell(string text, string style = "m")
    {
        // "b" maps to the bold class, "t" to the title class, and any other style, "m" included,
        // to the secondary class.
        var label = Ui.Label(text, style == "b" ? "ory-b-cell-b" : style == "t" ? "ory-b-cell" : "ory-b-cell-m", false);
        label.SetEllipsize(Pango.EllipsizeMode.End);
        // A one-character width with ellipsizing lets the table column, not the text length,
        // decide how wide the cell is.
        label.SetWidthChars(1);
        return label;
    }

    /// <summary>Two lines stacked in one cell: title over sub.</summary>
    public static Box Cell2(string title, string sub)
    {
        var col = Box.New(Orientation.Vertical, 0);
        col.Append(Cell(title, "b"));
        // A null or empty sub leaves a single bold line.
        if (!string.IsNullOrEmpty(sub))
        {
            var s = Ui.Label(sub, "ory-b-cell-s", false);
            s.SetEllipsize(Pango.EllipsizeMode.End);
            s.SetWidthChars(1);
            col.Append(s);
        }
        return col;
    }

    /// <summary>
    /// String overload: a wrapped muted message with margins, for empty lists outside a Table.
    /// </summary>
    public static Label Empty(string text) { var label = Ui.Label(text, "ory-b-muted", true); Margins(label, 10, 2, 10, 2); return label; }

    /// <summary>Rounded card around one child.</summary>
    public static Box Card(Widget child)
    {
        var card = Box.New(Orientation.Vertical, 0);
        card.AddCssClass("ory-b-card");
        card.Append(child);
        return card;
    }

    /// <summary>Saved confirmation.</summary>
    public static void Saved(ToastOverlay toasts, string? text = null) => toasts.AddToast(Toast.New(text ?? Words.W("bt_saved") + " ✓"));

    /// <summary>Failure notice; names the missing credits when the API answers 402.</summary>
    public static void Failed(ToastOverlay toasts, System.Exception? e = null)
        => toasts.AddToast(Toast.New(e is Telronex.Core.Api.ApiException { Status: System.Net.HttpStatusCode.PaymentRequired } ? Words.W("crm_no_credits") : Words.W("bt_save_err")));

    /// <summary>
    /// Shows text as given, with no suffix; Saved appends a check mark only to its default text.
    /// </summary>
    public static void Note(ToastOverlay toasts, string text) => toasts.AddToast(Toast.New(text));

    /// <summary>Two button confirmation; resolves true only on the explicit Yes.</summary>
    public static Task<bool> ConfirmAsync(Widget anchor, string question, string yes)
    {
        // The task completes on the first response; TrySetResult ignores any later one.
        var done = new TaskCompletionSource<bool>();
        var dialog = Adw.AlertDialog.New(null, question);
        dialog.AddResponse("no", Words.W("crm_cancel"));
        dialog.AddResponse("yes", yes);
        dialog.SetResponseAppearance("yes", ResponseAppearance.Destructive);
        // Closing the dialog and the default response both count as "no", so only clicking Yes
        // resolves true.
        dialog.SetCloseResponse("no");
        dialog.SetDefaultResponse("no");
        dialog.OnResponse += (_, e) => done.TrySetResult(e.Response == "yes");
        dialog.Present(anchor);
        return done.Task;
    }

    /// <summary>Saves the export as a CSV file in the user's Downloads folder without overwriting an existing file.</summary>
    public static async Task ExportAsync(ToastOverlay toasts, Telronex.Core.Crm.ActivityBData data, string kind)
    {
        // Only API, IO and access errors become a failure toast; any other exception reaches the
        // caller.
        try
        {
            var bytes = await data.ExportAsync(kind);
            // GLib may return null for the Downloads folder, so the fallback is Downloads under
            // the user profile.
            var downloads = GLib.Functions.GetUserSpecialDir(GLib.UserDirectory.DirectoryDownload)
                ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // CreateDirectory does nothing when the folder already exists.
            System.IO.Directory.CreateDirectory(downloads);
            var path = System.IO.Path.Combine(downloads, $"telronex-{kind}.csv");
            // Numbering starts at 2: for kind k, telronex-k.csv is tried first, then "telronex-k
            // (2).csv", "(3)" and so on until a name is free.
            for (var i = 2; System.IO.File.Exists(path); i++) path = System.IO.Path.Combine(downloads, $"telronex-{kind} ({i}).csv");
            await System.IO.File.WriteAllBytesAsync(path, bytes);
            // Passing text means Saved adds no check mark, because ?? binds more loosely than +.
            Saved(toasts, Words.W("act.agenda.csv_saved").Replace("{f}", System.IO.Path.GetFileName(path)));
        }
        catch (Exception e) when (e is Telronex.Core.Api.ApiException or System.IO.IOException or UnauthorizedAccessException) { Failed(toasts, e); }
    }

    // ------------------------------------------------------------------
    // Routing and form helpers
    // ------------------------------------------------------------------

    /// <summary>Reads the bus route and its query: "products/new?type=tax".</summary>
    public static (string Section, string Id, Dictionary<string, string> Query) Route(string? rest)
    {
        // Null reads as "". "products/new?type=tax" gives section products, id new and query
        // type=tax.
        var text = rest ?? "";
        var query = new Dictionary<string, string>();
        var q = text.IndexOf('?');
        // Each pair splits at its first '=' only; a key with no '=' maps to "", a repeated key
        // keeps its last value, and both sides are unescaped.
        if (q >= 0) { foreach (var pair in text[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries)) { var kv = pair.Split('=', 2); query[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : ""; } text = text[..q]; }
        // Slashes are trimmed and empty segments dropped, so "/a//b/" gives a and b; segments
        // after the second are ignored.
        var parts = text.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return (parts.Length > 0 ? parts[0] : "", parts.Length > 1 ? parts[1] : "", query);
    }

    /// <summary>Vertical field: small dim label, field, optional dim hint underneath.</summary>
    public static Box Labeled(string label, Widget field, string? hint = null)
    {
        var col = Box.New(Orientation.Vertical, 4);
        col.Append(Ui.Label(label, "ory-b-flabel", false));
        col.Append(field);
        // A null hint adds nothing; the hint label wraps.
        if (hint is not null) col.Append(Ui.Label(hint, "ory-b-hint", true));
        return col;
    }

    /// <summary>Multi-line text field wrapped in the dark recessed box.</summary>
    public static (Widget Widget, TextView View) Area(string text, int height = 90)
    {
        var view = TextView.New();
        view.SetWrapMode(WrapMode.WordChar);
        // A length of -1 makes GTK take the whole string.
        view.GetBuffer().SetText(text, -1);
        view.AddCssClass("ory-b-area");
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        // The area is at least height pixels tall and scrolls vertically once the text grows past
        // it.
        scroll.SetMinContentHeight(height);
        scroll.SetChild(view);
        scroll.AddCssClass("ory-b-areabox");
        return (scroll, view);
    }

    public static string AreaText(TextView view)
    {
        var buffer = view.GetBuffer();
        buffer.GetBounds(out var start, out var end);
        // Reads from buffer start to end; false leaves out hidden characters.
        return buffer.GetText(start, end, false);
    }

    // ------------------------------------------------------------------
    // Table: a fixed proportion grid whose headers line up with the rows
    // ------------------------------------------------------------------

    /// <summary>One column heading of a <see cref="Table"/>.</summary>
    public static Widget HeadCell(string text) { var l = Ui.Label(text, "ory-b-th", false); l.SetEllipsize(Pango.EllipsizeMode.End); return l; }

    /// <summary>
    /// Header and body rows both come from Row with the same spans, so columns align; body rows
    /// live in _rows, so Clear keeps the header.
    /// </summary>
    public sealed class Table
    {
        private readonly int[] _spans;
        public Box Root { get; } = Box.New(Orientation.Vertical, 0);
        private readonly Box _rows = Box.New(Orientation.Vertical, 0);

        /// <summary>Columns by proportion; each width is scaled by ten into grid columns.</summary>
        public Table(IReadOnlyList<string> headers, double[] widths) : this(headers.Select(HeadCell).ToArray(), widths) { }

        public Table(Widget[] headers, double[] widths)
        {
            // Each width times ten, rounded, with a floor of 1: widths 2.5, 1 and 0.04 become
            // spans 25, 10 and 1.
            _spans = widths.Select(w => Math.Max(1, (int)Math.Round(w * 10))).ToArray();
            Root.AddCssClass("ory-b-table");
            var head = Row(headers);
            head.AddCssClass("ory-b-thead");
            Root.Append(head);
            Root.Append(_rows);
        }

        private Grid Row(Widget[] cells)
        {
            var grid = Grid.New();
            // All grid columns are equal, so a cell's share of the row is its span over the span
            // total.
            grid.SetColumnHomogeneous(true);
            grid.SetColumnSpacing(10);
            var column = 0;
            // Cells beyond the number of widths are dropped; fewer cells leave the last columns
            // empty.
            for (var i = 0; i < cells.Length && i < _spans.Length; i++)
            {
                cells[i].SetValign(Align.Center);
                cells[i].SetHexpand(true);                                                              // the grid splits its own width into the columns
                grid.Attach(cells[i], column, 0, _spans[i], 1);
                column += _spans[i];
            }
            return grid;
        }

        /// <summary>
        /// Removes only body rows; the header row stays.
        /// </summary>
        public void Clear() { for (var child = _rows.GetFirstChild(); child is not null; child = _rows.GetFirstChild()) _rows.Remove(child); }

        /// <summary>Row click opens the record; open null for read only tables.</summary>
        public void Add(Action? open, params Widget[] cells)
        {
            var grid = Row(cells);
            // A read-only row gets the same row style but no button, so clicking it does nothing.
            if (open is null) { grid.AddCssClass("ory-b-row"); _rows.Append(grid); return; }
            var row = Button.New();
            row.SetChild(grid);
            row.AddCssClass("ory-b-row");
            row.OnClicked += (_, _) => open();
            _rows.Append(row);
        }

        /// <summary>
        /// Appends the message after any existing rows; call Clear first to show it alone.
        /// </summary>
        public void Empty(string text) { var l = Ui.Label(text, "ory-b-muted", true); Empty(l); }

        public void Empty(Widget w) { w.AddCssClass("ory-b-empty"); _rows.Append(w); }
    }

    // ------------------------------------------------------------------
    // One typed date (13.07.2026) with the native calendar one click away
    // ------------------------------------------------------------------

    public sealed class DateField
    {
        public Box Root { get; } = Box.New(Orientation.Horizontal, 4);
        private readonly Entry _entry = Entry.New();
        /// <summary>Fires after a valid day is chosen from the calendar, so the form above can react.</summary>
        public event Action? Picked;

        public DateField(DateTime? value = null, DateTime? min = null)
        {
            // Without a value the entry starts empty.
            _entry.SetText(value is { } d ? Telronex.Core.Crm.ActivityBText.Dmy(d) : "");
            _entry.SetPlaceholderText(ActivityBUi.Words.W(""));
            _entry.SetMaxLength(10);
            _entry.SetWidthChars(11);
            Root.Append(_entry);
            var calendar = Gtk.Calendar.New();
            // The calendar preselects the given day only when a value is passed.
            if (value is { } current) calendar.SelectDay(GLib.DateTime.NewLocal(current.Year, current.Month, current.Day, 0, 0, 0));
            var popover = Popover.New();
            popover.SetChild(calendar);
            var trigger = MenuButton.New();
            trigger.SetChild(Fa("\uF133", 12, true));
            trigger.SetPopover(popover);
            trigger.AddCssClass("ory-b-ib");
            trigger.SetTooltipText(ActivityBUi.Words.W("crm_f_date"));
            calendar.OnDaySelected += (_, _) =>
            {
                var sel = calendar.GetDate();
                // The GLib date becomes a DateTime at midnight, so it compares with min's date.
                var day = new DateTime(sel.GetYear(), sel.GetMonth(), sel.GetDayOfMonth());
                if (min is { } first && day < first.Date) return;           // a rejected day must not reach the parent's refresh
                // The entry changes only after the min check, so picking a day before min leaves
                // both the entry and the popover as they were.
                _entry.SetText(Telronex.Core.Crm.ActivityBText.Dmy(day));
                popover.Popdown();
                // Picked is raised only by calendar picks, not by typing in the entry.
                Picked?.Invoke();
            };
            Root.Append(trigger);
        }

        /// <summary>
        /// Reparsed on every read, so typed edits count as well as calendar picks; what an
        /// unparseable text yields is decided by ParseDmy.
        /// </summary>
        public DateTime? Value => Telronex.Core.Crm.ActivityBText.ParseDmy(_entry.GetText());
        /// <summary>
        /// Exposes the inner entry so callers can watch or style it directly.
        /// </summary>
        public Entry Entry => _entry;
    }
}
