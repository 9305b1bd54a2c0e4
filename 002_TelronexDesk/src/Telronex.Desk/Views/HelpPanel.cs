using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gtk;
using Telronex.Core.Help;
using Telronex.Core.I18n;

namespace Telronex.Desk.Views;

// A panel that slides in over the window from its right edge, with one
// legal or policy document in it, loaded from the site in the app's
// language.
internal sealed class HelpPanel
{
    private Overlay overlay;
    private bool backdrop;
    private Widget? _backdrop;
    private Box? _panel;
    /// <summary>
    /// One client is shared by every panel for the life of the process, not made per load.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new();

    public HelpPanel(Overlay overlay, bool backdrop = true)
    {
        this.overlay = overlay;
        this.backdrop = backdrop;
    }

    static string T(string key) => Strings.Get(TelronexApp.Lang, key);

    public bool IsOpen => _panel != null;

    // Fires when the panel closes for any reason — its Close control, Escape,
    // or Toggle flipping it shut.
    public event Action? Closed;

    // Toggle opens the panel with a document, loading it from the site, or
    // closes it if it is already open.
    public void Toggle(string slug = "data-protection")
    {
        // A Toggle while open only closes the panel, whatever slug it is given.
        if (_panel != null) { Close(); return; }

        // The backdrop goes in before the panel, so the panel stacks above it and a click outside
        // the panel lands on the backdrop and closes.
        if (backdrop)
        {
            var back = Box.New(Orientation.Vertical, 0);
            back.AddCssClass("ory-dm-backdrop");
            var click = GestureClick.New();
            click.OnReleased += (_, _) => Close();
            back.AddController(click);
            _backdrop = back;
            overlay.AddOverlay(back);
        }

        _panel = Box.New(Orientation.Vertical, 0);
        _panel.AddCssClass("ory-dm-panel");
        // A fixed width of 480, with height left to the overlay. End alignment pins the panel to
        // the right edge.
        _panel.SetSizeRequest(480, -1);
        _panel.SetHalign(Align.End);

        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            // Returning false lets every other key go on to the panel's children.
            if (e.Keyval != 0xff1b) return false; // Escape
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
        // The × is the icon font's own glyph, not the Unicode ×.
        close.SetChild(Ui.Fa("\uF00D", 16, regular: true));
        close.AddCssClass("flat");
        close.AddCssClass("ory-muted-icon");
        close.SetTooltipText(T("dp.close"));
        close.OnClicked += (_, _) => Close();
        head.Append(close);
        _panel.Append(head);

        var body = Box.New(Orientation.Vertical, 12);
        Ui.Margins(body, 20, 24, 28, 24);

        // A spinner, not words: it needs no language.
        var wait = Spinner.New();
        wait.SetSpinning(true);
        wait.SetHalign(Align.Start);
        body.Append(wait);

        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetVexpand(true);
        scroll.SetChild(body);
        _panel.Append(scroll);

        overlay.AddOverlay(_panel);
        // Focus starts on Close, so Escape reaches the panel's key controller at once.
        close.GrabFocus();
        // The load runs without being awaited. The panel shows the spinner straight away, and the
        // body fills when the load finishes.
        _ = FillAsync(body, slug);
    }

    static async System.Threading.Tasks.Task FillAsync(Box body, string slug)
    {
        HelpArticle doc;
        // Only network failures and timeouts are caught. They swap the spinner for an error line,
        // and other exceptions are not caught here.
        try { doc = await HelpArticle.LoadAsync(Http, slug, TelronexApp.Lang); }
        catch (System.Exception e) when (e is System.Net.Http.HttpRequestException or TaskCanceledException)
        {
            System.Console.Error.WriteLine($"help {slug}: {e.Message}");
            Clear(body);
            body.Append(Ui.Label(T("dp.error"), "ory-error", true));
            return;
        }

        // The spinner is removed before the document goes in.
        Clear(body);
        body.Append(Ui.Label(doc.Title, "ory-help-title", true));
        if (doc.Subtitle.Length > 0)
        {
            body.Append(Ui.Label(doc.Subtitle, "ory-help-sub", true));
        }

        foreach (var block in doc.Blocks)
        {
            if (block.Kind == "heading")
            {
                // Level 3 gets the smaller style, and every other level renders as h2.
                body.Append(Ui.Label(block.Text, block.Level == 3 ? "ory-help-h3" : "ory-help-h2", true));
                continue;
            }
            // Paragraphs and list items use Pango markup, so links in the
            // text are actually clickable; list items carry a bullet.
            var label = Label.New("");
            label.SetMarkup(Markup(block.Runs));
            label.SetWrap(true);
            label.SetWrapMode(Pango.WrapMode.WordChar);
            label.SetXalign(0);
            label.SetSelectable(true);
            label.AddCssClass("ory-help-p");
            if (block.Kind == "li")
            {
                var row = Box.New(Orientation.Horizontal, 10);
                row.SetMarginStart(8);
                var dot = Ui.Label("•", "ory-muted");
                dot.SetValign(Align.Start);
                row.Append(dot);
                label.SetHexpand(true);
                row.Append(label);
                body.Append(row);
            }
            else
            {
                body.Append(label);
            }
        }
    }

    /// <summary>
    /// Every run's text is escaped before it enters markup, so "a &lt; b" in bold becomes
    /// "&lt;b&gt;a &amp;lt; b&lt;/b&gt;". Only https links become anchors, and other links fall
    /// back to plain or bold text. A linked run drops its bold.
    /// </summary>
    static string Markup(IEnumerable<HelpRun> runs) => string.Concat(runs.Select(r =>
    {
        var text = GLib.Functions.MarkupEscapeText(r.Text, -1);
        if (r.Link != null && r.Link.StartsWith("https://", StringComparison.Ordinal))
        {
            return $"<a href=\"{GLib.Functions.MarkupEscapeText(r.Link, -1)}\">{text}</a>";
        }
        return r.Bold ? $"<b>{text}</b>" : text;
    }));

    static void Clear(Box box)
    {
        // The first child is read again on each pass because removing a child changes which one is
        // first. The loop stops when the box is empty.
        for (var child = box.GetFirstChild(); child != null; child = box.GetFirstChild()) box.Remove(child);
    }

    // Close removes the panel and the backdrop. Idempotent.
    public void Close()
    {
        // This is read before Remove clears the fields, so Closed fires only when something was
        // really open, once per open.
        var wasOpen = _panel != null;
        try { Remove(); }
        finally
        {
            // The panel is gone before the caller hears of it, so work that
            // immediately opens something else sees a closed panel.
            if (wasOpen) Closed?.Invoke();
        }
    }

    void Remove()
    {
        // Both overlays are removed and the fields cleared, so a second Close finds nothing to do.
        if (_panel != null) overlay.RemoveOverlay(_panel);
        if (_backdrop != null) overlay.RemoveOverlay(_backdrop);
        _panel = null;
        _backdrop = null;
    }
}
