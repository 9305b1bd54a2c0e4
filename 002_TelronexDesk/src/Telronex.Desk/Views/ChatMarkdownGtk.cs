/*
 * Renders chat markdown as a vertical stack of GTK widgets. ChatMarkdown.Parse splits the text
 * into blocks and image URLs, and Blocks maps each block to a label, list or code widget and
 * spaces them. Inline spans become Pango markup through Markup, which escapes every piece of text
 * with Esc. Code blocks are shown as plain label text with a copy button laid over them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Adw;
using Gtk;
using Telronex.Core.Chat;
using Telronex.Core.Design;
using Telronex.Core.I18n;
using Box = Gtk.Box;

namespace Telronex.Desk.Views;

/// <summary>
/// The GTK renderer of the chat markdown.
/// Every span's text is escaped for Pango markup, and image URLs come back
/// for attachment rendering instead of being inlined into the markdown.
/// </summary>
internal static class ChatMarkdownGtk
{
    private static string T(string key) => Strings.Get(TelronexApp.Lang, key);

    /// <summary>
    /// The image URLs come back through the out parameter for the caller to render; they are not
    /// part of the returned box.
    /// </summary>
    public static Box Blocks(string text, out List<string> images)
    {
        var (blocks, imgs) = ChatMarkdown.Parse(text);
        images = imgs;
        var root = Box.New(Orientation.Vertical, 0);
        root.SetHexpand(true);
        var prev = 0;
        for (var i = 0; i < blocks.Count; i++)
        {
            // Unrecognised block kinds become an empty box with no margins.
            var (widget, top, bottom) = blocks[i] switch
            {
                ChatParagraph p => ((Widget)Text(p.Lines, "ory-bot-text"), 0, 10),
                ChatHeading h => (Text([h.Spans], "ory-md-h"), 10, 6),
                ChatList l => (List(l), 2, 10),
                ChatCode c => (Code(c), 10, 10),
                _ => ((Widget)Box.New(Orientation.Vertical, 0), 0, 0),
            };
            if (i == blocks.Count - 1) bottom = 0; // bubble padding is the bottom edge
            // Adjacent margins collapse to the larger of the two. A heading (top 10) after a
            // paragraph (bottom 10) gets top 0, so the gap stays 10; a list (top 2) after a
            // heading (bottom 6) gets 0, and the gap is 6. The first block has no top margin.
            widget.SetMarginTop(i == 0 ? 0 : Math.Max(0, top - prev));
            widget.SetMarginBottom(bottom);
            prev = bottom;
            root.Append(widget);
        }
        return root;
    }

    private static Gtk.Label Text(IReadOnlyList<IReadOnlyList<ChatSpan>> lines, string css)
    {
        var l = Gtk.Label.New("");
        // Each line is converted to markup separately, and the lines are joined by newlines inside
        // one label.
        l.SetMarkup(string.Join("\n", lines.Select(Markup)));
        Ui.OpenLinks(l);
        l.SetWrap(true);
        l.SetWrapMode(Pango.WrapMode.WordChar);
        l.SetXalign(0);
        l.SetSelectable(true);
        l.AddCssClass(css);
        return l;
    }

    // Pango markup: all text escaped.
    private static string Markup(IReadOnlyList<ChatSpan> spans)
    {
        // The code-span background is read from the theme current at render time and fixed in the
        // markup string, so it does not follow a later theme switch.
        var cardD = Tokens.Color(Adw.StyleManager.GetDefault().Dark ? Theme.Dark : Theme.Light, "card-d");
        return string.Concat(spans.Select(s => s.Kind switch
        {
            ChatSpanKind.Bold when ChatText.PageOf(s.Text) is { } page =>
                $"<a href=\"{Esc("ory-page:" + page)}\"><b>{Esc(s.Text)}</b></a>",
            ChatSpanKind.Bold => $"<b>{Esc(s.Text)}</b>",
            ChatSpanKind.Italic => $"<i>{Esc(s.Text)}</i>",
            ChatSpanKind.Code => $"<span font_family=\"Consolas, monospace\" size=\"90%\" background=\"{cardD}\">\u2009{Esc(s.Text)}\u2009</span>",
            ChatSpanKind.Link => $"<a href=\"{Esc(s.Url!)}\">{Esc(s.Text)}</a>",
            _ => Esc(s.Text),
        }));
    }

    private static Box List(ChatList list)
    {
        var col = Box.New(Orientation.Vertical, 3);
        for (var n = 0; n < list.Items.Count; n++)
        {
            var row = Box.New(Orientation.Horizontal, 0);
            // Ordered lists number items from 1 by position, and unordered ones use a bullet. The
            // fixed, right-aligned marker width keeps item bodies lined up.
            var mark = Ui.Label(list.Ordered ? $"{n + 1}." : "•", "ory-bot-text");
            mark.SetSizeRequest(list.Ordered ? 16 : 14, -1);
            mark.SetXalign(1);
            mark.SetValign(Align.Start);
            mark.SetMarginEnd(list.Ordered ? 6 : 8);
            row.Append(mark);
            var body = Text([list.Items[n]], "ory-bot-text");
            body.SetHexpand(true);
            row.Append(body);
            col.Append(row);
        }
        return col;
    }

    private static Gtk.Overlay Code(ChatCode c)
    {
        // The code goes in as plain text, not markup, so it needs no escaping.
        var body = Gtk.Label.New(c.Code);
        body.SetWrap(true);
        body.SetWrapMode(Pango.WrapMode.WordChar);
        body.SetXalign(0);
        body.SetSelectable(true);
        body.SetHexpand(true);
        body.AddCssClass(c.Prose ? "ory-cb-prose" : "ory-cb-pre");
        var block = Box.New(Orientation.Vertical, 0);
        block.AddCssClass("ory-cb");
        block.Append(body);
        var overlay = Gtk.Overlay.New();
        overlay.SetChild(block);
        var caption = Ui.Label(T("chat.code.copy"), "ory-cb-btn-text", false);
        var content = Box.New(Orientation.Horizontal, 6);
        content.Append(Ui.Fa("\uF0C5", 12.8, true));
        content.Append(caption);
        var btn = Button.New();
        btn.SetChild(content);
        btn.AddCssClass("ory-cb-btn");
        btn.SetTooltipText(T("chat.code.copy")); // always shows what it will do
        btn.SetHalign(Align.End);
        btn.SetValign(Align.Start);
        btn.SetMarginTop(8);
        btn.SetMarginEnd(8);
        // Copy puts the raw code on the clipboard and shows the copied caption and the ok class. A
        // one-shot timeout restores both after 1600 ms.
        btn.OnClicked += (_, _) =>
        {
            btn.GetClipboard().SetText(c.Code);
            caption.SetText(T("chat.code.copied"));
            btn.AddCssClass("ok");
            _ = GLib.Functions.TimeoutAdd(0, 1600, () =>
            {
                caption.SetText(T("chat.code.copy"));
                btn.RemoveCssClass("ok");
                return false;
            });
        };
        overlay.AddOverlay(btn);
        return overlay;
    }

    private static readonly DesignTokens Tokens = DesignTokens.Load();

    /// <summary>
    /// Length -1 escapes the whole string.
    /// </summary>
    internal static string Esc(string s) => GLib.Functions.MarkupEscapeText(s, -1);
}
