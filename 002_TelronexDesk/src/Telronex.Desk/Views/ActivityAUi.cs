/*
 * Builds the GTK and Adwaita widgets that the CRM pages share, with helpers that read values back
 * out of them and run the confirm, save and open dialogs. A page calls Page once and keeps both
 * parts. It stacks Head, Coach, Section and the field builders into the returned Body, and Toast
 * speaks through the returned overlay. Each reader pairs with its builder: Text reads an Area's
 * view, and Value needs the same options list that Select was built from, because the dropdown
 * holds only an index. The language is read from TelronexApp on every access.
 */
using Telronex.Core.Api;
using Telronex.Core.Crm;
using Telronex.Core.I18n;

namespace Telronex.Desk.Views;

/// <summary>The CRM widget kit.</summary>
internal static class ActivityAUi
{
    public static Lang L => TelronexApp.Lang;
    /// <summary>
    /// each read builds a new CrmWords for whatever language is current at that moment.
    /// </summary>
    public static CrmWords W => new(TelronexApp.Lang);

    public static string T(string key) => Strings.Get(L, key);

    /// <summary>a Font-Awesome mark: the glyph, in Brands or in Solid face</summary>
    public static Gtk.Label Icon(FaIcon i, double size) => i.Font == "brands"
        ? Ui.FaBrand(i.Glyph, size)
        : Ui.Fa(i.Glyph, size, regular: i.Font == "regular");

    /// <summary>a text run, wrapping when given room</summary>
    public static Gtk.Label Label(string text, string css, bool wrap = false, bool markup = false)
    {
        var l = Ui.Label(text, css, wrap || markup);
        // SetMarkup replaces the plain text with parsed Pango markup, so a literal & or < in the
        // text must already be escaped.
        if (markup) l.SetMarkup(text);
        // WordChar breaks between words and falls back to breaking inside a word, so a long
        // unbroken token such as an address still wraps.
        if (wrap || markup) l.SetWrapMode(Pango.WrapMode.WordChar);
        return l;
    }

    /// <summary>the scrollable face of a page: owns the column its widgets stack into,
    ///          and the toast rail over the top of it</summary>
    public static (Adw.ToastOverlay Toasts, Gtk.Box Body) Page()
    {
        var body = Gtk.Box.New(Gtk.Orientation.Vertical, 14);
        Ui.Margins(body, 24, 26, 40, 26);

        // the clamp caps the column at 1360 pixels on wide windows instead of stretching every
        // widget.
        var clamp = Adw.Clamp.New();
        clamp.SetMaximumSize(1360);
        clamp.SetChild(body);

        var scroll = Gtk.ScrolledWindow.New();
        // there is never a horizontal scrollbar, so content must wrap or shrink to the width; the
        // vertical one appears only when the column is taller than the window.
        scroll.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        scroll.SetVexpand(true);
        scroll.SetHexpand(true);
        scroll.SetChild(clamp);

        // the overlay wraps the scroller rather than the body, so toasts stay over the visible
        // area while the content scrolls beneath them.
        var toasts = Adw.ToastOverlay.New();
        toasts.SetChild(scroll);

        // callers put Toasts in the window, append into Body, and keep Toasts for later calls to
        // Toast.
        return (toasts, body);
    }

    public static void Toast(Adw.ToastOverlay o, string text) => o.AddToast(Adw.Toast.New(text));

    /// <summary>the head of a top page: title, its line of help, its tools</summary>
    public static Gtk.Widget Head(string glyph, string title, string sub, params Gtk.Widget[] tools)
    {
        var row = Gtk.Box.New(Gtk.Orientation.Horizontal, 14);

        var text = Gtk.Box.New(Gtk.Orientation.Vertical, 4);
        text.SetHexpand(true);
        var name = Gtk.Box.New(Gtk.Orientation.Horizontal, 10);
        var mark = Ui.Fa(glyph, 19);
        mark.AddCssClass("ory-aa-cyan");
        name.Append(mark);
        name.Append(Label(title, "ory-aa-h1", true));
        text.Append(name);
        // a null or empty sub adds no help line, leaving only the title row.
        if (!string.IsNullOrEmpty(sub)) text.Append(Label(sub, "ory-aa-sub", true));
        row.Append(text);

        // with no tools the row is only the text column, with no empty rail beside it.
        if (tools.Length == 0) return row;

        // the tools wrap within their own cell, pushed to the right of it
        var rail = Wrap.New();
        rail.SetChildSpacing(8);
        rail.SetLineSpacing(8);
        rail.SetAlign(1f);
        rail.Widget.SetValign(Gtk.Align.Start);
        rail.Widget.SetHalign(Gtk.Align.End);
        foreach (var t in tools) rail.Append(t);
        row.Append(rail);
        return row;
    }

    /// <summary>a button; any kind but "primary" is added as a style class</summary>
    public static Gtk.Button Btn(string text, string glyph, string kind = "primary",
        bool regular = false, bool brand = false)
    {
        var row = Gtk.Box.New(Gtk.Orientation.Horizontal, 7);
        // a null glyph gives a text-only button; brand takes the Brands face and then ignores
        // regular.
        if (glyph != null) row.Append(brand ? Ui.FaBrand(glyph, 12) : Ui.Fa(glyph, 12, regular));
        row.Append(Gtk.Label.New(text));

        var b = Gtk.Button.New();
        b.SetChild(row);
        b.AddCssClass("ory-aa-btn");
        // kind "ok" adds the class "ok" next to ory-aa-btn, while "primary" adds nothing, so the
        // primary look comes from ory-aa-btn alone.
        if (kind != "primary") b.AddCssClass(kind);
        b.SetTooltipText(text);
        return b;
    }

    /// <summary>a row action: icon only, flat, naming what it does</summary>
    public static Gtk.Button Act(string glyph, string name, bool regular = true)
    {
        var b = Gtk.Button.New();
        // unlike Btn, regular defaults to true here, and the tooltip is the only name the button
        // carries.
        b.SetChild(Ui.Fa(glyph, 11.5, regular));
        b.AddCssClass("ory-aa-act");
        b.SetTooltipText(name);
        return b;
    }

    /// <summary>a filter chip, on or off</summary>
    public static Gtk.Button Chip(string text, bool on)
    {
        var b = Gtk.Button.NewWithLabel(text);
        b.AddCssClass("ory-aa-chip");
        // the "on" class only marks the state; clicking does not toggle it, so callers must change
        // the class themselves.
        if (on) b.AddCssClass("on");
        return b;
    }

    /// <summary>a status tag, its tone chosen by the word inside</summary>
    public static Gtk.Label Tag(string text, string value)
    {
        var g = Gtk.Label.New(text);
        g.AddCssClass("ory-aa-tag");
        // the tone follows value, not the shown text, so a translated label keeps the colour of
        // its status; an empty tone leaves the tag neutral.
        var tone = CrmWords.Tone(value);
        if (!string.IsNullOrEmpty(tone)) g.AddCssClass(tone);
        g.SetHalign(Gtk.Align.Start);
        g.SetValign(Gtk.Align.Center);
        return g;
    }

    public static Gtk.Entry Field(string placeholder, string value = "")
    {
        var e = Gtk.Entry.New();
        e.SetPlaceholderText(placeholder);
        e.SetText(value);
        e.AddCssClass("ory-aa-field");
        return e;
    }

    /// <summary>a multi-line field, returning its view: GtkEntry has no second line</summary>
    public static (Gtk.Widget Widget, Gtk.TextView Text) Area(string value, int height = 90,
        string placeholder = null)
    {
        var text = Gtk.TextView.New();
        text.SetWrapMode(Gtk.WrapMode.WordChar);
        // a length of -1 makes GTK take the whole string.
        text.GetBuffer().SetText(value, -1);
        text.AddCssClass("ory-aa-area");
        text.SetTopMargin(8); text.SetBottomMargin(8);
        text.SetLeftMargin(10); text.SetRightMargin(10);

        var box = Gtk.ScrolledWindow.New();
        box.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        // reserves at least height pixels; longer text scrolls inside the box.
        box.SetMinContentHeight(height);
        box.SetChild(text);
        box.AddCssClass("ory-aa-areabox");
        // a TextView has no placeholder, so the hint is shown as the box's tooltip instead.
        if (!string.IsNullOrEmpty(placeholder)) box.SetTooltipText(placeholder);
        // callers lay out Widget and keep Text to read back with Text().
        return (box, text);
    }

    public static string Text(Gtk.TextView tv)
    {
        var b = tv.GetBuffer();
        // the start and end iterators span the whole buffer; the false below leaves out invisible
        // text.
        b.GetBounds(out var s, out var e);
        return b.GetText(s, e, false);
    }

    public static Gtk.DropDown Select(IReadOnlyList<(string V, string L)> options, string value)
    {
        // the dropdown shows only the labels; the values stay in the caller's list and are matched
        // by position.
        var d = Gtk.DropDown.NewFromStrings(options.Select(o => o.L).ToArray());
        // with options ("a","A") and ("b","B") and the value "x", FindIndex gives -1, Math.Max
        // makes it 0, and "A" shows; an unknown value always selects the first option.
        int i = options.ToList().FindIndex(o => o.V == value);
        d.SetSelected((uint)Math.Max(0, i));
        d.AddCssClass("ory-aa-select");
        return d;
    }

    public static string Value(Gtk.DropDown d, IReadOnlyList<(string V, string L)> options)
    {
        // when nothing is selected GTK returns uint.MaxValue, which this unchecked cast turns into
        // -1, so the check below returns "".
        int i = (int)d.GetSelected();
        return i < 0 || i >= options.Count ? "" : options[i].V;
    }

    /// <summary>a bordered band: an icon and title on its rail, then what it holds</summary>
    public static Gtk.Box Section(FaIcon icon, string title, Gtk.Widget body, string right = null)
    {
        var b = Gtk.Box.New(Gtk.Orientation.Vertical, 10);
        var head = Gtk.Box.New(Gtk.Orientation.Horizontal, 8);
        var mark = Icon(icon, 12);
        mark.AddCssClass("ory-aa-cyan");
        head.Append(mark);
        // uppercasing uses the culture of the current language, so the result follows that
        // language's case rules.
        var name = Label(title.ToUpper(CrmFormat.Culture(L)), "ory-aa-sec-t");
        name.SetHexpand(true);
        head.Append(name);
        // the optional note sits at the end of the head; the title's hexpand pushes it to the
        // right edge.
        if (right != null) head.Append(Label(right, "ory-aa-muted"));
        b.Append(head);
        b.Append(body);
        return Box(b);
    }

    public static Gtk.Box Box(Gtk.Widget child, bool pad = true)
    {
        var b = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
        // pad only chooses between two style classes; the child is appended as it is.
        b.AddCssClass(pad ? "ory-aa-box" : "ory-aa-box0");
        b.Append(child);
        return b;
    }

    /// <summary>the placeholder of a value never entered</summary>
    public static Gtk.Label Dash() => Label("-", "ory-aa-dash");

    /// <summary>a link, opened in the system's default handler</summary>
    public static Gtk.Button Link(string text, string uri, FaIcon? icon = null)
    {
        var row = Gtk.Box.New(Gtk.Orientation.Horizontal, 6);
        if (icon is { } i) row.Append(Icon(i, 12));
        var l = Gtk.Label.New(text);
        l.SetWrap(true);
        l.SetWrapMode(Pango.WrapMode.WordChar);
        l.SetXalign(0);
        row.Append(l);
        var b = Gtk.Button.New();
        b.SetChild(row);
        b.AddCssClass("ory-aa-link");
        b.SetHalign(Gtk.Align.Start);
        b.SetTooltipText(uri);
        // the closure keeps b, so the parent window is looked up at click time, once the button is
        // in a window.
        b.OnClicked += (_, _) => Launch(b, uri);
        return b;
    }

    public static void Launch(Gtk.Widget from, string uri)
        => Gtk.Functions.ShowUri(from.GetRoot() as Gtk.Window, uri, 0);

    /// <summary>a round identity mark; gradient fills it for the assistant</summary>
    public static Gtk.Label Avatar(string initials, int size, bool gradient = false)
    {
        var a = Gtk.Label.New(initials);
        a.AddCssClass("ory-aa-ava");
        if (gradient) a.AddCssClass("grad");
        a.SetSizeRequest(size, size);
        a.SetValign(Gtk.Align.Center);
        a.SetHalign(Gtk.Align.Center);
        return a;
    }

    /// <summary>the assistant's face: Ui's default picture, replaced by the server's
    ///          one once it has loaded</summary>
    public static Gtk.Image AiPhoto(int size)
    {
        var face = Ui.Avatar(size);
        // only a signed-in user with a non-empty AiAvatarUrl triggers a load, and the path is
        // resolved against TelronexApi.BaseUri; otherwise the default picture stays.
        if (Services.Session.Me is { AiAvatarUrl: { Length: > 0 } path })
            Ui.LoadAsync(new Uri(TelronexApi.BaseUri, path), face.SetFromPaintable);
        return face;
    }

    /// <summary>the assistant's cue under a page head: its face beside what it
    ///          would ask. The button carries it to the chat page already typed in.</summary>
    public static Gtk.Widget Coach(string area, Action<string, string> openPage)
    {
        // W.Coach yields the shown line and the prompt handed on; RealName is null when no one is
        // signed in.
        var (text, prompt) = W.Coach(area, Services.Session.Me?.RealName);

        var column = Gtk.Box.New(Gtk.Orientation.Vertical, 10);
        column.SetHalign(Gtk.Align.Center);
        Ui.Margins(column, 26, 14, 26, 14);

        var face = AiPhoto(44);
        column.Append(face);

        var line = Label(text, "ory-aa-coach", wrap: true);
        line.SetJustify(Gtk.Justification.Center);
        line.SetXalign(0.5f);
        line.SetMaxWidthChars(80);
        column.Append(line);

        var go = Btn(T("act.lead.coach_btn"), "\uF086", "ok");
        go.SetHalign(Gtk.Align.Center);
        // the caller's openPage receives "chat" and the prompt and decides how the chat page uses
        // it.
        go.OnClicked += (_, _) => openPage("chat", prompt);
        column.Append(go);

        return column;
    }

    // --- dialogue ----------------------------------------------------------

    /// <summary>a yes or no, asked out of band. The yes answer is styled as
    ///          destructive; closing the dialog answers no.</summary>
    public static Task<bool> ConfirmAsync(Gtk.Widget anchor, string question, string ok,
        string detail = null)
    {
        // TrySetResult completes the task only once, so a second response cannot fault it.
        var done = new TaskCompletionSource<bool>();
        var d = Adw.AlertDialog.New(question, detail);
        d.AddResponse("no", T("act.conv.cancel"));
        d.AddResponse("yes", ok);
        d.SetResponseAppearance("yes", Adw.ResponseAppearance.Destructive);
        // closing the dialog or pressing Escape answers no, and Enter also answers no, so the
        // destructive choice needs an explicit click.
        d.SetCloseResponse("no");
        d.SetDefaultResponse("no");
        d.OnResponse += (_, e) => done.TrySetResult(e.Response == "yes");
        // the dialog does not block; awaiting the task resumes after the answer.
        d.Present(anchor);
        return done.Task;
    }

    // --- saving and importing files ----------------------------------------

    /// <summary>a save panel; false when cancelled</summary>
    public static async Task<bool> SaveAsync(Gtk.Widget from, byte[] bytes, string suggestedName)
    {
        var dlg = Gtk.FileDialog.New();
        dlg.SetInitialName(suggestedName);

        try
        {
            // GTK reports cancel as a GException, which is turned into false below; a null file,
            // or one with no local path, also gives false.
            var file = await dlg.SaveAsync(from.GetRoot() as Gtk.Window);
            var path = file?.GetPath();
            if (path == null) return false;
            // write errors are not caught here and reach the caller.
            await System.IO.File.WriteAllBytesAsync(path, bytes);
            return true;
        }
        catch (GLib.GException)
        {
            return false;
        }
    }

    public static async Task<List<string>> PickAsync(Gtk.Widget from, bool multiple = false, bool images = false)
    {
        var dlg = Gtk.FileDialog.New();
        if (images)
        {
            var filter = Gtk.FileFilter.New();
            foreach (var m in new[] { "image/jpeg", "image/png", "image/webp", "image/gif" })
                filter.AddMimeType(m);
            // SetFilters takes a list model of filters; only this image filter is offered.
            var filters = Gio.ListStore.New(Gtk.FileFilter.GetGType());
            filters.Append(filter);
            dlg.SetFilters(filters);
        }

        var paths = new List<string>();
        try
        {
            if (multiple)
            {
                var files = await dlg.OpenMultipleAsync(from.GetRoot() as Gtk.Window);
                // files without a local path are skipped, so the list can be shorter than the
                // selection.
                for (uint i = 0; files is not null && i < files.GetNItems(); i++)
                    if (files.GetObject(i) is Gio.File f && f.GetPath() is { } p) paths.Add(p);
            }
            else
            {
                var f = await dlg.OpenAsync(from.GetRoot() as Gtk.Window);
                if (f?.GetPath() is { } p) paths.Add(p);
            }
        }
        catch (GLib.GException)
        {
            // cancelled
        }
        // cancel leaves the list empty, never null.
        return paths;
    }

    public static Gdk.Texture Texture(byte[] bytes)
    {
        // bytes that cannot be decoded give null instead of an exception.
        try { return Gdk.Texture.NewFromBytes(GLib.Bytes.New(bytes)); }
        catch (GLib.GException) { return null; }
    }

    /// <summary>picture shrunk to at most `max` on either side, as JPEG</summary>
    public static byte[] Shrink(string path, int max)
    {
        try
        {
            var src = GdkPixbuf.Pixbuf.NewFromFile(path);
            if (src is null) return null;
            // the factor is capped at 1, so small pictures are never enlarged: 4000×3000 with max
            // 1600 gives s = 0.4 and 1600×1200, while 800×600 keeps s = 1 and is only re-encoded
            // as JPEG.
            double s = Math.Min(1.0, (double)max / Math.Max(src.GetWidth(), src.GetHeight()));
            var img = s < 1 ? src.ScaleSimple(
                (int)Math.Round(src.GetWidth() * s), (int)Math.Round(src.GetHeight() * s),
                GdkPixbuf.InterpType.Bilinear) ?? src : src;

            // Savev writes to a path, so the JPEG goes to a temp file with a unique name, is read
            // back, then deleted.
            var out_ = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                $"telronex-shrink-{Guid.NewGuid():N}.jpg");
            img.Savev(out_, "jpeg", new[] { "quality" }, new[] { "85" });
            var bytes = System.IO.File.ReadAllBytes(out_);
            System.IO.File.Delete(out_);
            return bytes;
        }
        catch (Exception e) when (e is GLib.GException or System.IO.IOException)
        {
            Console.Error.WriteLine("image: " + e.Message);
            return null;
        }
    }
}
