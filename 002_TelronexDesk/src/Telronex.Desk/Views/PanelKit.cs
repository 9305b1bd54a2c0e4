using System.Globalization;
using Gtk;
using Telronex.Core.Api;

namespace Telronex.Desk.Views;

/// <summary>The widget kit of the panel pages (connectors, billing, meetings): boxes, sections,
/// buttons, fields, switches and a few drawing helpers. The CSS classes are `.ory-cmb-*`
/// (Theming).</summary>
internal static class PanelKit
{
    // ---------- layout ----------

    public static Box VBox(int spacing = 0) => Gtk.Box.New(Orientation.Vertical, spacing);

    /// <summary>A horizontal row of the given widgets (nulls are skipped).</summary>
    public static Box Row(int spacing, params Widget?[] children)
    {
        var row = Gtk.Box.New(Orientation.Horizontal, spacing);
        foreach (var c in children)
            if (c is not null) row.Append(c);
        return row;
    }

    /// <summary>A vertical column of the given widgets (nulls are skipped).</summary>
    public static Box Column(int spacing, params Widget?[] children)
    {
        var col = VBox(spacing);
        foreach (var c in children)
            if (c is not null) col.Append(c);
        return col;
    }

    /// <summary>Main content on the left, help on the right.</summary>
    public static Box Columns(Widget left, Widget? right)
    {
        var row = Gtk.Box.New(Orientation.Horizontal, 24);
        left.SetHexpand(true);
        left.SetValign(Align.Start);
        row.Append(left);
        if (right is null) return row;   // a side column only where the caller has one (OAuthSection: Tesla's)
        right.SetValign(Align.Start);
        right.SetSizeRequest(300, -1);
        row.Append(right);
        return row;
    }

    /// <summary>Removes every child of a container.</summary>
    public static void Clear(Widget box)
    {
        while (box.GetFirstChild() is { } c)
        {
            if (box is Gtk.Box b) b.Remove(c);
            else c.Unparent();
        }
    }

    /// <summary>A page column clamped to <paramref name="maxWidth"/>, scrolling vertically.</summary>
    public static ScrolledWindow Scroller(Widget child, int maxWidth)
    {
        var clamp = Adw.Clamp.New();
        clamp.SetMaximumSize(maxWidth);
        clamp.SetChild(child);
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetVexpand(true);
        scroll.SetChild(clamp);
        return scroll;
    }

    /// <summary>A bordered band of a detail page: icon and title on its head (with an
    /// optional widget at the right end), then what it holds.</summary>
    public static Box Section(string glyph, string title, Widget body, string font = "solid",
        Widget? extra = null)
    {
        var box = VBox(14);
        box.AddCssClass("ory-cmb-section");
        var name = Ui.Label(title.ToUpper(CultureInfo.CurrentCulture), "ory-cmb-sec-title");
        name.SetHexpand(true);
        box.Append(Row(9, string.IsNullOrEmpty(glyph) ? null : Icon(glyph, 13, "ory-cmb-accent", font), name, extra));
        box.Append(body);
        return box;
    }

    /// <summary>A small boxed note: with a title, the icon heads it; without one, the icon stands
    /// beside the content; without a glyph, only the box.</summary>
    public static Box Box(string glyph, string? title, Widget body, string css = "ory-cmb-accent",
        string font = "solid")
    {
        var box = VBox(10);
        box.AddCssClass("ory-cmb-box");
        var icon = string.IsNullOrEmpty(glyph) ? null : Icon(glyph, 13, css, font);
        if (!string.IsNullOrEmpty(title))
        {
            box.Append(Row(8, icon, Ui.Label(title.ToUpper(CultureInfo.CurrentCulture), "ory-cmb-box-title")));
            box.Append(body);
        }
        else if (icon is not null)
        {
            icon.SetValign(Align.Start);
            body.SetHexpand(true);
            box.Append(Row(10, icon, body));
        }
        else box.Append(body);
        return box;
    }

    /// <summary>A plain card to fill.</summary>
    public static Box Card(Widget? child = null)
    {
        var card = VBox(8);
        card.AddCssClass("ory-cmb-box");
        if (child is not null) card.Append(child);
        return card;
    }

    /// <summary>The head line of a card; <see cref="Hook"/> hangs tools on its right end.</summary>
    public static Box Header(string title)
    {
        var t = Ui.Label(title, "ory-cmb-sec-title");
        t.SetHexpand(true);
        return Row(8, t);
    }

    public static void Hook(Box head, Widget tool)
    {
        tool.SetHalign(Align.End);
        tool.SetValign(Align.Center);
        head.Append(tool);
    }

    /// <summary>A hairline between rows.</summary>
    public static Widget Line()
    {
        var line = Separator.New(Orientation.Horizontal);
        line.AddCssClass("ory-cmb-line");
        return line;
    }

    /// <summary>Numbered steps, and a link to the help article under them when given.</summary>
    public static Box Steps(IEnumerable<string> steps, string? linkText = null, string? linkUrl = null)
    {
        var box = VBox(8);
        var n = 0;
        foreach (var s in steps)
        {
            var num = Gtk.Label.New((++n).ToString(CultureInfo.InvariantCulture));
            num.AddCssClass("ory-cmb-num");
            num.SetValign(Align.Start);
            var text = Ui.Label(s, "ory-cmb-text", true);
            text.SetHexpand(true);
            box.Append(Row(10, num, text));
        }
        if (!string.IsNullOrEmpty(linkText) && !string.IsNullOrEmpty(linkUrl))
            box.Append(Rich($"<a href=\"{Esc(linkUrl)}\">{Esc(linkText)}</a>", "ory-cmb-link"));
        return box;
    }

    /// <summary>The connection state line: a dot, the text, and an action at the right end.</summary>
    public static Box Status(bool ok, string text, Widget? action = null, string? dotClass = null)
    {
        var dot = Gtk.Label.New("●");
        dot.AddCssClass(dotClass ?? (ok ? "ory-cmb-dot-on" : "ory-cmb-dot-off"));
        var t = Ui.Label(text, "ory-cmb-status-text", true);
        t.SetHexpand(true);
        action?.SetValign(Align.Center);
        var row = Row(10, dot, t, action);
        row.AddCssClass("ory-cmb-status");
        return row;
    }

    /// <summary>A setting row: title and hint (and an extra widget under them) on the left,
    /// the control on the right.</summary>
    public static Box ToggleRow(string title, string? hint, Widget control, Widget? extra = null)
    {
        var text = VBox(3);
        text.SetHexpand(true);
        text.Append(Ui.Label(title, "ory-cmb-row-title", true));
        if (!string.IsNullOrEmpty(hint)) text.Append(Ui.Label(hint, "ory-cmb-muted", true));
        if (extra is not null) text.Append(extra);
        control.SetValign(Align.Center);
        var row = Row(14, text, control);
        row.AddCssClass("ory-cmb-toggle");
        return row;
    }

    // ---------- text ----------

    public static Gtk.Label Label(string text, string css) => Ui.Label(text, css);

    /// <summary>A wrapping secondary text.</summary>
    public static Gtk.Label Muted(string text, string css = "ory-cmb-muted") => Ui.Label(text, css, true);

    /// <summary>A text with Pango markup whose links go through <see cref="OpenUrl"/>.</summary>
    public static Gtk.Label Rich(string markup, string css = "ory-cmb-text")
    {
        var label = Ui.Label("", css, true);
        label.SetMarkup(markup);
        label.OnActivateLink += (l, e) => { OpenUrl(l, e.Uri); return true; };
        return label;
    }

    /// <summary>Escapes a text for Pango markup.</summary>
    public static string Esc(string text) => GLib.Functions.MarkupEscapeText(text, -1);

    /// <summary>A Font Awesome glyph in the given face ("solid", "regular" or "brands").</summary>
    public static Gtk.Label Icon(string glyph, double size, string css, string? font = "solid")
    {
        var icon = font == "brands" ? Ui.FaBrand(glyph, size) : Ui.Fa(glyph, size, font == "regular");
        icon.AddCssClass(css);
        return icon;
    }

    /// <summary>A small tag; the tone ("accent", "ok", "warn", "bad") colours it.</summary>
    public static Gtk.Label Pill(string text, string tone = "")
    {
        var pill = Gtk.Label.New(text);
        pill.AddCssClass("ory-cmb-pill");
        if (!string.IsNullOrEmpty(tone)) pill.AddCssClass(tone);
        pill.SetHalign(Align.Start);
        pill.SetValign(Align.Center);
        return pill;
    }

    /// <summary>A connector's round logo, loaded from the server; green when connected.</summary>
    public static Widget Logo(string? logo, int size, bool connected)
    {
        var image = Gtk.Image.New();
        image.SetPixelSize(size * 3 / 5);
        image.SetSizeRequest(size, size);
        image.AddCssClass("ory-cmb-logo");
        if (connected) image.AddCssClass("on");
        image.SetHalign(Align.Center);
        if (!string.IsNullOrEmpty(logo))
            _ = Ui.LoadAsync(new Uri(TelronexApi.BaseUri, logo), image.SetFromPaintable);
        return image;
    }

    // ---------- buttons ----------

    public static Button Primary(string text, string? glyph = null, string font = "solid")
        => Btn("primary", text, glyph, font);

    public static Button Secondary(string text, string? glyph = null, string font = "solid")
        => Btn("secondary", text, glyph, font);

    public static Button Danger(string text, string? glyph = null, string font = "solid")
        => Btn("danger", text, glyph, font);

    static Button Btn(string kind, string text, string? glyph, string font)
    {
        var row = Row(7);
        row.SetHalign(Align.Center);
        if (!string.IsNullOrEmpty(glyph)) row.Append(Icon(glyph, 12, "ory-cmb-btnicon", font));
        if (!string.IsNullOrEmpty(text)) row.Append(Gtk.Label.New(text));
        var b = Gtk.Button.New();
        b.SetChild(row);
        b.AddCssClass("ory-cmb-btn");
        b.AddCssClass(kind);
        if (!string.IsNullOrEmpty(text)) b.SetTooltipText(text);
        return b;
    }

    /// <summary>Changes the text of a kit button, keeping its icon.</summary>
    public static void SetText(Button b, string text)
    {
        b.SetTooltipText(text);
        if (b.GetChild() is Gtk.Label l) { l.SetText(text); return; }
        if (b.GetChild() is Gtk.Box row)
        {
            for (var c = row.GetFirstChild(); c is not null; c = c.GetNextSibling())
                if (c is Gtk.Label t && !t.HasCssClass("ory-fa")) { t.SetText(text); return; }
            row.Append(Gtk.Label.New(text));
            return;
        }
        b.SetLabel(text);
    }

    /// <summary>A plain button with its click handler.</summary>
    public static Button Button(string text, GObject.SignalHandler<Button> click)
    {
        var b = Gtk.Button.NewWithLabel(text);
        b.AddCssClass("ory-cmb-btn");
        b.AddCssClass("secondary");
        b.OnClicked += click;
        return b;
    }

    /// <summary>A text link that runs an action.</summary>
    public static Button Link(string text, Action click)
    {
        var b = Gtk.Button.NewWithLabel(text);
        b.AddCssClass("ory-cmb-linkbtn");
        b.AddCssClass("under");
        b.SetHalign(Align.Start);
        b.OnClicked += (_, _) => click();
        return b;
    }

    /// <summary>A filter chip, on or off (<see cref="Paint"/> switches it).</summary>
    public static Button Chip(string text, bool on)
    {
        var b = Gtk.Button.NewWithLabel(text);
        b.AddCssClass("ory-cmb-chip");
        Paint(b, on);
        return b;
    }

    public static void Paint(Widget chip, bool on)
    {
        if (on) chip.AddCssClass("on");
        else chip.RemoveCssClass("on");
    }

    // ---------- fields ----------

    public static Entry Entry(string placeholder, string text = "")
    {
        var e = Gtk.Entry.New();
        e.SetPlaceholderText(placeholder);
        e.SetText(text);
        e.AddCssClass("ory-cmb-entry");
        return e;
    }

    /// <summary>A field alone in its row.</summary>
    public static (Widget Row, Entry Entry) Input(string placeholder, bool secret)
    {
        var e = Entry(placeholder);
        e.SetHexpand(true);
        if (secret) { e.SetVisibility(false); e.SetInputPurpose(InputPurpose.Password); }
        return (Row(8, e), e);
    }

    /// <summary>A labelled field: the row, a reader of its trimmed text and a setter.</summary>
    public static (Box Row, Func<string> Read, Action<string> Set) Field(string label, string placeholder,
        bool secret = false)
    {
        var (_, e) = Input(placeholder, secret);
        var box = VBox(6);
        box.Append(Ui.Label(label, "ory-cmb-label"));
        e.Unparent();
        box.Append(e);
        return (box, () => e.GetText().Trim(), e.SetText);
    }

    /// <summary>A switch; <paramref name="save"/> runs on each change and the switch goes back
    /// when it answers false (or fails).</summary>
    public static Switch Switch(bool on, string name, Func<bool, Task<bool>>? save = null)
    {
        var sw = Gtk.Switch.New();
        sw.SetActive(on);
        sw.SetState(on);
        sw.SetTooltipText(name);
        sw.SetValign(Align.Center);
        if (save is null) return sw;
        var back = false;
        sw.OnStateSet += (s, e) =>
        {
            if (back) return false;
            _ = SaveAsync(e.State);
            return true;
        };
        async Task SaveAsync(bool v)
        {
            bool ok;
            sw.SetSensitive(false);
            try { ok = await save(v); }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { ok = false; }
            sw.SetSensitive(true);
            if (ok) { sw.SetState(v); return; }
            back = true;
            sw.SetActive(!v);
            back = false;
        }
        return sw;
    }

    /// <summary>A date on a button; the calendar pops under it. Returns the button and a reader
    /// of the chosen date.</summary>
    public static (MenuButton Button, Func<DateTime> Get) DateButton(DateTime value)
    {
        var date = value;
        var btn = MenuButton.New();
        var label = Gtk.Label.New(date.ToString("d", CultureInfo.CurrentCulture));
        btn.SetChild(label);
        btn.AddCssClass("ory-cmb-chip");
        var cal = Gtk.Calendar.New();
        cal.SelectDay(GLib.DateTime.NewLocal(date.Year, date.Month, date.Day, 0, 0, 0));
        var pop = Popover.New();
        pop.SetChild(cal);
        btn.SetPopover(pop);
        cal.OnDaySelected += (_, _) =>
        {
            date = new DateTime(cal.GetYear(), cal.GetMonth() + 1, cal.GetDay(), value.Hour, value.Minute, value.Second);
            label.SetText(date.ToString("d", CultureInfo.CurrentCulture));
            pop.Popdown();
        };
        return (btn, () => date);
    }

    // ---------- actions ----------

    /// <summary>A page can route the app's own links (returns true when it did).</summary>
    public static Func<string, bool>? Route { get; set; }

    static readonly HashSet<string> External = new(StringComparer.Ordinal);

    /// <summary>Marks an address to open in the browser even where <see cref="Route"/> would
    /// take it in-app (a checkout page the server gave).</summary>
    public static void Openable(string url) { lock (External) External.Add(url); }

    /// <summary>Opens a link: the app's own route first, else the default browser.</summary>
    public static void OpenUrl(Widget from, string url)
    {
        bool external;
        lock (External) external = External.Remove(url);
        if (!external && Route?.Invoke(url) == true) return;
        Ui.OpenUri(url);
    }

    public static void Copy(Widget from, string text) => from.GetClipboard().SetText(text);

    /// <summary>Runs an action once the main loop is idle.</summary>
    public static void AtIdle(Action action) => GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () =>
    {
        action();
        return false;
    });

    /// <summary>Asks a yes or no; closing the dialog answers no.</summary>
    public static Task<bool> ConfirmAsync(Widget anchor, string question, string ok, string cancel)
    {
        var done = new TaskCompletionSource<bool>();
        var d = Adw.AlertDialog.New(null, question);
        d.AddResponse("no", cancel);
        d.AddResponse("yes", ok);
        d.SetResponseAppearance("yes", Adw.ResponseAppearance.Suggested);
        d.SetCloseResponse("no");
        d.SetDefaultResponse("no");
        d.OnResponse += (_, e) => done.TrySetResult(e.Response == "yes");
        d.Present(anchor);
        return done.Task;
    }

    // ---------- drawing ----------

    /// <summary>A widget over a drawn background.</summary>
    public static Overlay Painted(Widget child, Action<Cairo.Context, int, int> draw)
    {
        var area = DrawingArea.New();
        area.SetDrawFunc((_, cr, w, h) => draw(cr, w, h));
        var overlay = Overlay.New();
        overlay.SetChild(area);
        overlay.AddOverlay(child);
        overlay.SetMeasureOverlay(child, true);
        return overlay;
    }

    /// <summary>Fills a rectangle (rounded by <paramref name="radius"/>) with a "#rrggbb" colour.</summary>
    public static void Fill(Cairo.Context cr, string color, double x, double y, double w, double h, double radius = 0)
    {
        var (r, g, b, a) = Rgba(color);
        cr.SetSourceRgba(r, g, b, a);
        Rounded(cr, x, y, w, h, radius);
        cr.Fill();
    }

    /// <summary>Fills a rounded rectangle with a gradient from one colour to another, top to
    /// bottom when <paramref name="vertical"/>, else left to right.</summary>
    public static void Gradient(Cairo.Context cr, string from, string to, double w, double h, double radius, bool vertical)
    {
        using var p = new Cairo.LinearGradient(0, 0, vertical ? 0 : w, vertical ? h : 0);
        var (r0, g0, b0, a0) = Rgba(from);
        var (r1, g1, b1, a1) = Rgba(to);
        p.AddColorStopRgba(0, r0, g0, b0, a0);
        p.AddColorStopRgba(1, r1, g1, b1, a1);
        cr.SetSource(p);
        Rounded(cr, 0, 0, w, h, radius);
        cr.Fill();
    }

    static void Rounded(Cairo.Context cr, double x, double y, double w, double h, double radius)
    {
        var r = Math.Max(0, Math.Min(radius, Math.Min(w, h) / 2));
        cr.NewSubPath();
        if (r <= 0) { cr.Rectangle(x, y, w, h); return; }
        cr.Arc(x + w - r, y + r, r, -Math.PI / 2, 0);
        cr.Arc(x + w - r, y + h - r, r, 0, Math.PI / 2);
        cr.Arc(x + r, y + h - r, r, Math.PI / 2, Math.PI);
        cr.Arc(x + r, y + r, r, Math.PI, 3 * Math.PI / 2);
        cr.ClosePath();
    }

    /// <summary>"#rgb", "#rrggbb" or "#rrggbbaa" as 0..1 channels (black when unreadable).</summary>
    static (double R, double G, double B, double A) Rgba(string color)
    {
        var hex = (color ?? "").TrimStart('#');
        if (hex.Length == 3) hex = string.Concat(hex.Select(c => $"{c}{c}"));
        if (hex.Length == 6) hex += "ff";
        if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
            return (0, 0, 0, 1);
        return (((v >> 24) & 0xff) / 255.0, ((v >> 16) & 0xff) / 255.0, ((v >> 8) & 0xff) / 255.0, (v & 0xff) / 255.0);
    }
}
