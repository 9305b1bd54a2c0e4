using Gtk;
using Telronex.Core.Help;
using Telronex.Core.I18n;

namespace Telronex.Linux.Views;

/// <summary>
/// The help drawer: every page's 预览 becomes 读懂这一屏. Built on
/// the command-drawer grammar — head of icon + label + close, a dimmed backdrop that
/// yields when the panel is present, Esc closes — 不新造 chrome.
///
/// The body is the REFERENCE article rendered VERBATIM; if it fails
/// to load, the panel says as much — it never substitutes our own copy
/// for the reference's, because then two sources would have to be held to one truth.
/// </summary>
internal sealed class HelpPanel
{
    private static readonly System.Net.Http.HttpClient Http = new();

    private Overlay? bgc;
    private Widget? _backdrop;
    private Box? _panel;

    public HelpPanel(Overlay overlay) => bgc = overlay;

    private static string T(string key) => Strings.Get(TelronexApp.Lang, key);

    /// <summary>Toggles the article for <paramref name="slug"/> (one
    /// slug per page, 各页可以取自己的 slug). Open panel = close.</summary>
    public void Toggle(string slug = "data-protection")
    {
        // A second toggle closes the open drawer rather than stacking another.
        if (_panel is not null) { Close(); return; }

        var bd = Box.New(Orientation.Vertical, 0);
        bd.AddCssClass("ory-dm-backdrop");
        var bc = GestureClick.New();
        bc.OnReleased += (_, _) => Close();
        bd.AddController(bc);
        _backdrop = bd;
        // The backdrop is added first so the panel, added later, sits above it; a click on the
        // backdrop closes.
        bgc!.AddOverlay(bd);

        _panel = Box.New(Orientation.Vertical, 0);
        _panel.AddCssClass("ory-dm-panel");
        _panel.SetSizeRequest(480, -1);
        _panel.SetHalign(Align.End);

        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            // Other keys return false so they reach the rest of the widget tree.
            if (e.Keyval != Gdk.Constants.KEY_Escape) { return false; }
            Close();
            return true;
        };
        _panel.AddController(keys);

        var head = Box.New(Orientation.Horizontal, 10);
        head.AddCssClass("ory-dm-head");
        head.Append(Ui.Icon("shield.svg", 20));
        var title = Ui.Label(T("dp.title"), "ory-dm-head-name");
        title.SetHexpand(true);
        head.Append(title);
        var close = Button.New();
        close.SetChild(Ui.Fa("\uF00D", 16, false));
        close.AddCssClass("flat");
        close.AddCssClass("ory-muted-icon");
        close.SetTooltipText(T("dp.close"));
        close.OnClicked += (_, _) => Close();
        head.Append(close);
        _panel.Append(head);

        var body = Box.New(Orientation.Vertical, 12);
        Ui.Margins(body, 20, 24, 28, 24);
        var spin = Gtk.Spinner.New();
        spin.SetSpinning(true);
        spin.SetHalign(Align.Start);
        body.Append(spin);
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetVexpand(true);
        scroll.SetChild(body);
        _panel.Append(scroll);

        bgc!.AddOverlay(_panel);
        // Focus inside the panel lets its key controller receive Esc.
        close.GrabFocus();
        _ = FillAsync(body, slug);
    }

    private static async Task FillAsync(Box body, string slug)
    {
        HelpArticle a;
        try
        {
            a = await HelpArticle.LoadAsync(Http, slug, TelronexApp.Lang);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // The panel says so.
            Console.Error.WriteLine($"help {slug}: {ex.Message}");
            Clear(body);
            body.Append(Ui.Label(T("dp.error"), "ory-error", wrap: true));
            return;
        }

        Clear(body);
        body.Append(Ui.Label(a.Title, "ory-help-title", wrap: true));
        if (a.Subtitle.Length > 0)
        {
            body.Append(Ui.Label(a.Subtitle, "ory-help-sub", wrap: true));
        }

        foreach (var block in a.Blocks)
        {
            // Level 3 gets the h3 style; every other level renders as h2.
            if (block.Kind == "heading")
            {
                body.Append(Ui.Label(block.Text,
                    block.Level == 3 ? "ory-help-h3" : "ory-help-h2", wrap: true));
                continue;
            }

            // Paragraphs and list items both render through Pango markup, so bold
            // sentences and the reference links come through as the reference set
            // them (verbatim).
            var p = Label.New(string.Empty);
            p.SetMarkup(Markup(block.Runs));
            p.SetWrap(true);
            // WordChar lets long words and URLs break mid-word instead of widening the 480-pixel
            // panel.
            p.SetWrapMode(Pango.WrapMode.WordChar);
            p.SetXalign(0);
            p.SetSelectable(true);
            p.AddCssClass("ory-help-p");

            if (block.Kind == "li")
            {
                var row = Box.New(Orientation.Horizontal, 10);
                row.SetMarginStart(8);
                var dot = Ui.Label("•", "ory-muted");
                dot.SetValign(Align.Start);
                row.Append(dot);
                p.SetHexpand(true);
                row.Append(p);
                body.Append(row);
            }
            else
            {
                body.Append(p);
            }
        }
    }

    /// <summary>Pango markup for a run set — escaped, with the reference's links as
    /// Pango links and its bold as bold.</summary>
    private static string Markup(IEnumerable<HelpRun> runs) => string.Concat(runs.Select(r =>
    {
        // Article text is escaped before it is wrapped in markup, so a stray < or & cannot break
        // SetMarkup.
        var txt = GLib.Functions.MarkupEscapeText(r.Text, -1);
        var link = r.Link;
        // Only https links become Pango links. Any other link falls through to plain or bold text.
        if (link is not null && link.StartsWith("https://", StringComparison.Ordinal))
        {
            // The URL is escaped too, so a quote in it cannot end the href attribute.
            return $"<a href=\"{GLib.Functions.MarkupEscapeText(link, -1)}\">{txt}</a>";
        }
        // A linked run is never also bolded.
        return r.Bold ? $"<b>{txt}</b>" : txt;
    }));

    private static void Clear(Box box)
    {
        while (box.GetFirstChild() is { } child) { box.Remove(child); }
    }

    public void Close()
    {
        // Each overlay is removed only if present, so calling Close again when closed does
        // nothing.
        if (_panel is not null) { bgc!.RemoveOverlay(_panel); }
        if (_backdrop is not null) { bgc!.RemoveOverlay(_backdrop); }
        _panel = null;
        _backdrop = null;
    }
}
