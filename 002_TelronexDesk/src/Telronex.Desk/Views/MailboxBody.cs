/*
 * Turns parsed mail blocks into GTK widgets. Sheet stacks one widget per block, Block turns each
 * into a separator, an image or a wrapped selectable label, and Markup renders a block's runs as
 * Pango markup. Signature parses HTML with MailHtml and reuses Sheet at a base size of 13 px.
 * Images are read from inline base64 data URIs or loaded from absolute URIs, and are wrapped in a
 * button when a run carries a link.
 */
using System.Globalization;
using System.Text;
using Gtk;
using Telronex.Core.Mailbox;

namespace Telronex.Desk.Views;

/// <summary>A mail body drawn from its parsed blocks (<see cref="MailHtml"/>): a white sheet (`.ory-mx-sheet`) of
/// paragraphs, list items, quotes (`.ory-mx-quote`), rules (`.ory-mx-hr`) and images, with the runs' bold, italic,
/// underline, strike, colour, size and links kept.</summary>
internal static class MailboxBody
{
    /// <summary>The sheet for a body; <paramref name="size"/> is the base text size in pixels.</summary>
    public static Widget Sheet(IReadOnlyList<MailBlock> blocks, double size = 14.5)
    {
        var sheet = Box.New(Orientation.Vertical, 8);
        sheet.AddCssClass("ory-mx-sheet");
        foreach (var b in blocks) sheet.Append(Block(b, size));
        return sheet;
    }

    /// <summary>The account's signature (HTML) as a small sheet, as it goes under a message.</summary>
    public static Widget Signature(string html)
    {
        var sheet = Sheet(MailHtml.Parse(html), 13);
        sheet.AddCssClass("small");
        return sheet;
    }

    private static Widget Block(MailBlock b, double size)
    {
        switch (b.Kind)
        {
            case "hr":
                var hr = Separator.New(Orientation.Horizontal);
                hr.AddCssClass("ory-mx-hr");
                return hr;
            case "img":
                return Image(b);
        }
        var label = Label.New("");
        // The bullet is escaped here and the runs are escaped inside Markup, so the joined string
        // is valid markup.
        label.SetMarkup((b.Bullet is { } bullet ? GLib.Functions.MarkupEscapeText(bullet + " ", -1) : "") + Markup(b.Runs, size));
        label.SetWrap(true);
        label.SetWrapMode(Pango.WrapMode.WordChar);
        label.SetXalign(0);
        label.SetSelectable(true);
        label.AddCssClass("ory-mx-ink");
        if (b.Kind == "pre") label.AddCssClass("monospace");
        // List items are indented 18 px per level, with depth 0 treated as 1, so depth 2 gives 36
        // px.
        if (b.Kind == "li") label.SetMarginStart(18 * Math.Max(1, b.Depth));
        if (b.Kind == "quote")
        {
            label.AddCssClass("ory-mx-quote");
            // The first quote level gets no extra indent, so depth 3 gives 24 px.
            label.SetMarginStart(12 * Math.Max(0, b.Depth - 1));
        }
        return label;
    }

    private static Widget Image(MailBlock b)
    {
        var pic = Picture.New();
        pic.SetCanShrink(true);
        pic.SetContentFit(ContentFit.Contain);
        pic.SetHalign(Align.Start);
        // The width is capped at 600 px, and -1 leaves a side at its natural size. A width of 900
        // with no height gives (600, -1); a height of 50 with no width gives (-1, 50).
        if (b.Width > 0 || b.Height > 0) pic.SetSizeRequest(Math.Min(b.Width > 0 ? b.Width : -1, 600), b.Height > 0 ? b.Height : -1);
        var src = b.Src ?? "";
        // The marker must come after the start, and the payload begins 8 characters past it,
        // skipping ";base64,".
        if (src.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) && src.IndexOf(";base64,", StringComparison.Ordinal) is var at and > 0)
        {
            try { pic.SetPaintable(Gdk.Texture.NewFromBytes(GLib.Bytes.New(Convert.FromBase64String(src[(at + 8)..])))); }
            catch (Exception e) when (e is FormatException or GLib.GException) { Console.Error.WriteLine("mail image: " + e.Message); }
        }
        else if (Uri.TryCreate(src, UriKind.Absolute, out var uri)) Ui.LoadAsync(uri, pic.SetPaintable);
        // The first run that has a link makes the whole image clickable.
        var link = b.Runs.FirstOrDefault(r => r.Link != null)?.Link;
        if (link is null) return pic;
        var button = Button.New();
        button.SetChild(pic);
        button.AddCssClass("flat");
        button.SetHalign(Align.Start);
        button.SetTooltipText(link);
        button.OnClicked += (_, _) => Gtk.Functions.ShowUri(button.GetRoot() as Gtk.Window, link, 0);
        return button;
    }

    // Pango markup for the runs: every run escaped, its styles as spans.
    private static string Markup(IReadOnlyList<MailRun> runs, double size)
    {
        var sb = new StringBuilder();
        foreach (var r in runs)
        {
            var text = GLib.Functions.MarkupEscapeText(r.Text, -1);
            // The tags nest with b innermost, then i, u and s; the span wraps these and the link
            // tag wraps everything.
            if (r.Bold) text = "<b>" + text + "</b>";
            if (r.Italic) text = "<i>" + text + "</i>";
            if (r.Underline) text = "<u>" + text + "</u>";
            if (r.Strike) text = "<s>" + text + "</s>";
            var attrs = "";
            if (r.Color is { } color) attrs += $" foreground='{color}'";
            // Pango sizes are in 1024ths of a point, and pixels times 0.75 give points. A scale of
            // 1.2 at 14.5 px gives 14.5 × 1.2 × 0.75 × 1024 = 13363.2, which rounds to 13363.
            if (Math.Abs(r.Scale - 1) > 0.001)
                attrs += " size='" + ((int)Math.Round(size * r.Scale * 0.75 * 1024)).ToString(CultureInfo.InvariantCulture) + "'";
            if (attrs.Length > 0) text = "<span" + attrs + ">" + text + "</span>";
            if (r.Link is { } link) text = "<a href=\"" + GLib.Functions.MarkupEscapeText(link, -1) + "\">" + text + "</a>";
            sb.Append(text);
        }
        return sb.ToString();
    }
}
