/*
 * Loads the user's plan and the kit catalogue on the first Open, fills a card grid with one button
 * per kit, and drives a side pane that switches between an empty prompt, a detail view for the
 * picked kit, and a chat after a successful apply. Open turns a path like "kits/<slug>" into
 * _want, so a deep link picks the matching kit either once loading ends or at once if the list is
 * already there. _cur holds the picked kit and Mark keeps the cards' "sel" class in step with it.
 * Applying checks the plan, the required answers and a confirmation before calling the service.
 */
using Telronex.Core;
using Telronex.Core.Api;
using Telronex.Core.Brain;
using Telronex.Core.Kits;

namespace Telronex.Linux.Views;

/// <summary>
/// Kits page — installable stacks. The card grid shows the catalogue, the
/// side pane shows the picked kit with its demo links and questions, and
/// applying is gated by the user's plan.
/// </summary>
internal sealed class KitsPage : IPanelPage
{
    public Gtk.Widget Widget => _toasts;
    private readonly KitsService _svc = new(BrainUi.Http, TelronexApp.Lang);
    private readonly BrainService _brain = new(Services.Api, BrainUi.Http);
    private readonly System.Action<string, string> _openPage;

    private readonly Adw.ToastOverlay _toasts = Adw.ToastOverlay.New();
    private readonly Gtk.FlowBox _grid = Gtk.FlowBox.New();
    private readonly Gtk.Box _side = BrainUi.VBox();
    /// <summary>
    /// Slug to card button, filled by Card and read by Mark; a repeated slug keeps only the last
    /// card here, though both cards stay in the grid.
    /// </summary>
    private readonly Dictionary<string, Gtk.Button> _cards = new();

    private List<Kit> _kits = new();
    private Kit? _cur;
    /// <summary>
    /// Null until the profile arrives, and it stays null if that request throws an ApiException, so
    /// the gate then depends on how PlanAllows treats null.
    /// </summary>
    private string? _plan;
    /// <summary>Slug the next page open asked for (stays valid if the page
    /// was already loaded).</summary>
    private string? _want;
    /// <summary>
    /// Set before the load starts, so an Open that arrives while loading is still running does not
    /// start a second load.
    /// </summary>
    private bool _loaded;

    public KitsPage(System.Action<string, string> openPage)
    {
        _openPage = openPage;

        var col = BrainUi.VBox(16);
        Ui.Margins(col, 26, 26, 40, 30);
        col.Append(BrainUi.PageHead("🧩", BrainUi.T("kits.bt_kits_title"),
            BrainUi.T("kits.bt_kits_sub")));

        var wrap = BrainUi.HBox(16);
        _grid.SetSelectionMode(Gtk.SelectionMode.None);
        _grid.SetHomogeneous(true);
        _grid.SetMinChildrenPerLine(1);
        _grid.SetMaxChildrenPerLine(2);
        _grid.SetColumnSpacing(12);
        _grid.SetRowSpacing(12);
        _grid.SetValign(Gtk.Align.Start);
        _grid.SetHexpand(true);
        // Placeholder only; LoadAsync removes it with RemoveAll before adding the cards.
        _grid.Append(BrainUi.Muted(BrainUi.T("kits.bt_feed_loading")));
        wrap.Append(_grid);
        // Fixed width of 420 for the side pane, with its natural height (-1).
        _side.SetSizeRequest(420, -1);
        wrap.Append(_side);
        col.Append(wrap);

        var clamp = Adw.Clamp.New();
        clamp.SetMaximumSize(1300);
        clamp.SetChild(col);
        var scroll = Gtk.ScrolledWindow.New();
        scroll.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        scroll.SetVexpand(true);
        scroll.SetChild(clamp);
        _toasts.SetChild(scroll);
        // Starts the side pane on the empty prompt, with no kit picked.
        Empty();
    }

    public void Open(string? path)
    {
        // For "/kits/crm/" the trim gives "kits/crm", so the segments are ["kits","crm"] and _want
        // is "crm"; "billing" or a null path gives fewer than two segments, so _want is null.
        var segs = (path ?? "").Trim('/').Split('/');
        _want = segs.Length >= 2 && segs[0] == "kits" ? segs[1] : null;
        // The first call only starts the load and returns, because LoadAsync picks _want itself
        // once data exists; later calls pick straight away, and a slug with no match leaves the
        // pane as it is.
        if (!_loaded) { _loaded = true; _ = LoadAsync(); return; }
        if (_want != null && _kits.FirstOrDefault(k => k.Slug == _want) is { } k)
            Pick(k);
    }

    private void Toast(string text)
    {
        var t = Adw.Toast.New(text);
        t.SetTimeout(3);
        _toasts.AddToast(t);
    }

    // ── Data ────────────────────────────────────────────────────────────

    private async Task LoadAsync()
    {
        // A failed plan lookup is logged and loading goes on; only ApiException is caught here.
        try { _plan = (await _brain.ProfileAsync()).Plan; }
        catch (ApiException ex)
        { System.Console.Error.WriteLine("kits plan: " + ex.Message); }
        // On failure _kits keeps its earlier value (the empty list on the first load), so the grid
        // ends up with no cards.
        try { _kits = await _svc.ListAsync(); }
        catch (ApiException ex)
        { System.Console.Error.WriteLine("kits: " + ex.Message); }
        _grid.RemoveAll();
        foreach (var k in _kits) _grid.Append(Card(k));
        // _want is read only after both requests finish, so a deep link that came in during
        // loading is still honoured.
        if (_want != null && _kits.FirstOrDefault(k => k.Slug == _want) is { } k0)
            Pick(k0);
    }

    private Gtk.Widget Card(Kit k)
    {
        var box = BrainUi.VBox(3);
        var icon = Ui.Fa(KitsService.Glyph(k.Icon), 17);
        icon.AddCssClass("ory-bk-kiticon");
        icon.SetHalign(Gtk.Align.Start);
        icon.SetMarginBottom(8);
        box.Append(icon);
        box.Append(Ui.Label(k.Name ?? k.Slug, "ory-bk-kitname", true));
        box.Append(Ui.Label(k.Desc ?? "", "ory-bk-kitdesc", true));
        var btn = Gtk.Button.New();
        btn.SetChild(box);
        btn.AddCssClass("ory-bk-kit");
        btn.SetTooltipText(k.Name ?? k.Slug);
        btn.OnClicked += (_, _) => Pick(k);
        // Registers the card so Mark can toggle its highlight later.
        _cards[k.Slug] = btn;
        return btn;
    }

    private void Mark()
    {
        // When _cur is null, as after Empty, every card loses "sel".
        foreach (var (slug, btn) in _cards)
        {
            if (_cur?.Slug == slug) btn.AddCssClass("sel");
            else btn.RemoveCssClass("sel");
        }
    }

    private void SetSide(Gtk.Widget w)
    {
        BrainUi.Clear(_side);
        _side.Append(w);
    }

    // ── Panes ───────────────────────────────────────────────────────────

    private void Empty()
    {
        _cur = null;
        Mark();
        var box = BrainUi.VBox(8);
        box.AddCssClass("ory-bk-kitempty");
        var glyph = Ui.Fa("\uE2CA", 20);
        glyph.AddCssClass("ory-accent");
        glyph.SetHalign(Gtk.Align.Start);
        box.Append(glyph);
        box.Append(Ui.Label(BrainUi.T("kits.empty_t"), "ory-bk-kitname", false));
        box.Append(Ui.Label(BrainUi.T("kits.empty_p"), "ory-bk-kitdesc", true));
        var row = BrainUi.HBox(6);
        row.Append(Ui.Fa("\uF060", 12));
        row.Append(Ui.Label(BrainUi.T("kits.empty_h"), "ory-bk-strong", true));
        box.Append(row);
        SetSide(box);
    }

    /// <summary>
    /// An empty glyph leaves out the icon; line=false leaves out the block's separator class, which
    /// the first "about" block uses.
    /// </summary>
    private static Gtk.Box Block(string glyph, string title, bool line = true)
    {
        var box = BrainUi.VBox(6);
        if (line) box.AddCssClass("ory-bk-kitblock");
        var head = BrainUi.HBox(8);
        if (glyph.Length > 0)
        {
            var g = Ui.Fa(glyph, 13);
            g.AddCssClass("ory-accent");
            head.Append(g);
        }
        head.Append(Ui.Label(title, "ory-bk-strong", false));
        box.Append(head);
        return box;
    }

    private static Gtk.Label P(string text) => Ui.Label(text, "ory-bk-kitdesc", true);

    /// <summary>
    /// Rebuilds the whole pane on each pick; the fields dictionary belongs to this build and is
    /// captured by the apply handler.
    /// </summary>
    private void Pick(Kit k)
    {
        _cur = k;
        Mark();
        var inner = BrainUi.VBox();
        inner.AddCssClass("ory-bk-kitpanel");

        var head = BrainUi.HBox(8);
        var name = Ui.Label(k.Name ?? k.Slug, "ory-bk-kitname", false);
        name.SetHexpand(true);
        head.Append(name);
        var close = BrainUi.IconBtn("\uF00D", BrainUi.T("kits.close"), false, false);
        close.OnClicked += (_, _) => Empty();
        head.Append(close);
        inner.Append(head);

        var about = Block(KitsService.Glyph(k.Icon), BrainUi.T("kits.about_t"), false);
        about.SetMarginTop(10);
        // Markup escaped: the description may contain & < >.
        var aboutLine = Gtk.Label.New("");
        aboutLine.SetXalign(0);
        aboutLine.SetWrap(true);
        aboutLine.AddCssClass("ory-bk-kitdesc");
        aboutLine.SetMarkup("<b>" + GLib.Functions.MarkupEscapeText(
            (k.Name ?? k.Slug) + ":", -1) + "</b> "
            + GLib.Functions.MarkupEscapeText(k.Desc ?? "", -1));
        about.Append(aboutLine);
        about.Append(P(BrainUi.T("kits.about_p")));
        inner.Append(about);

        // Live demo — the kit's effect, one click each.
        var demo = Block("\uE163", BrainUi.T("kits.demo_t"));
        demo.Append(P(BrainUi.T("kits.demo_p")));
        var dashUrl = KitsService.DemoDashboard(k);
        // Demo buttons appear only when the kit yields a dashboard URL; otherwise the block shows
        // just its text.
        if (dashUrl != null)
        {
            var demos = BrainUi.HBox(8);
            demos.SetHomogeneous(true);
            demos.SetMarginTop(6);
            var dash = DemoBtn("\uF625", BrainUi.T("kits.demo_dash"), true);
            dash.OnClicked += (_, _) => BrainUi.Open(dash, dashUrl!.ToString());
            demos.Append(dash);
            var site = DemoBtn("\uF0AC", BrainUi.T("kits.demo_site"), false);
            var kit = k;
            // The site URL is built at click time, so it follows the current dark or light style,
            // not the one at build time.
            site.OnClicked += (_, _) => BrainUi.Open(site,
                _svc.DemoSite(kit, Adw.StyleManager.GetDefault().GetDark()).ToString());
            demos.Append(site);
            demo.Append(demos);
        }
        inner.Append(demo);

        // Parameters the kit declares — rendered generically.
        var form = Block("", BrainUi.T("kits.q_t"));
        form.Append(P(BrainUi.T("kits.bt_kit_m_sub")));
        var fields = new Dictionary<string, Gtk.Entry>();
        // A kit with null Questions gets an empty form, and validation then has no entries to
        // mark.
        foreach (var q in k.Questions ?? new List<KitQuestion>())
        {
            var lab = Gtk.Label.New("");
            lab.SetXalign(0);
            lab.AddCssClass("ory-bk-label");
            lab.SetMarginTop(8);
            // Every question is labelled as required with the red asterisk, and the label falls
            // back to the key when it has no text.
            lab.SetMarkup(GLib.Functions.MarkupEscapeText(q.Label ?? q.Key, -1)
                + "<span foreground='#dc2626'> *</span>");
            var entry = BrainUi.Field("", q.Placeholder ?? "");
            // Clearing the border as soon as something is typed.
            entry.OnChanged += (_, _) => entry.RemoveCssClass("miss");
            // A repeated key keeps only the last entry in the dictionary, although both entries
            // are still shown.
            fields[q.Key] = entry;
            form.Append(lab);
            form.Append(entry);
        }
        inner.Append(form);

        var warn = BrainUi.HBox(8);
        warn.AddCssClass("ory-bk-warn");
        var warnGlyph = Ui.Fa("\uF071", 13);
        warnGlyph.AddCssClass("ory-bk-warnicon");
        warnGlyph.SetValign(Gtk.Align.Start);
        warn.Append(warnGlyph);
        warn.Append(Ui.Label(BrainUi.T("kits.warn"), "ory-bk-small", true));
        inner.Append(warn);

        // Checked again in ImplantAsync, since this value only sets the button's state when the
        // pane is built.
        var allowed = KitsService.PlanAllows(_plan);
        if (!allowed)
        {
            var upsell = BrainUi.HBox(6);
            upsell.SetMarginTop(10);
            upsell.Append(Ui.Label(BrainUi.T("kits.plan"), "ory-bk-hint", true));
            var go = Gtk.Button.NewWithLabel(BrainUi.T("kits.upgrade"));
            go.AddCssClass("ory-cm-link");
            go.OnClicked += (_, _) => _openPage("billing", null);
            upsell.Append(go);
            inner.Append(upsell);
        }

        var row = BrainUi.HBox(10);
        row.SetHalign(Gtk.Align.End);
        row.SetMarginTop(14);
        var cancel = BrainUi.Btn("", BrainUi.T("kits.bt_kit_cancel"), false, false);
        cancel.OnClicked += (_, _) => Empty();
        row.Append(cancel);
        var apply = DemoBtn("\uE2CA", BrainUi.T("kits.apply"), true);
        apply.SetSensitive(allowed);
        // The handler gets this build's kit, entries and button, so it always submits what this
        // pane shows.
        apply.OnClicked += async (_, _) => await ImplantAsync(k, fields, apply);
        row.Append(apply);
        inner.Append(row);

        SetSide(inner);
    }

    private static Gtk.Button DemoBtn(string glyph, string text, bool primary)
    {
        var inner = BrainUi.HBox(7);
        inner.SetHalign(Gtk.Align.Center);
        inner.Append(Ui.Fa(glyph, 12));
        inner.Append(Gtk.Label.New(text));
        var btn = Gtk.Button.New();
        btn.SetChild(inner);
        btn.AddCssClass("ory-bk-demo");
        if (primary) btn.AddCssClass("pri");
        btn.SetTooltipText(text);
        return btn;
    }

    private async Task ImplantAsync(
        Kit k, Dictionary<string, Gtk.Entry> fields, Gtk.Button apply)
    {
        // Guard for the click path too, in case the button is still enabled without an allowing
        // plan.
        if (!KitsService.PlanAllows(_plan)) return;
        // The answers are raw entry text, taken before any check and not trimmed.
        var answers = fields.ToDictionary(f => f.Key, f => f.Value.GetText());
        // Every blank entry gets the "miss" border; the OnChanged handler from Pick clears it once
        // the user types.
        foreach (var (_, entry) in fields)
            if (string.IsNullOrWhiteSpace(entry.GetText()))
                entry.AddCssClass("miss");
        // Focus moves to the entry under the key that FirstMissing reports, and nothing is sent.
        if (KitsService.FirstMissing(k, answers) is { } miss)
        {
            fields[miss.Key].GrabFocus();
            Toast(BrainUi.T("kits.req"));
            return;
        }
        // The confirm text has its "{k}" placeholder replaced by the kit name, or by the slug when
        // the name is null.
        if (!await BrainUi.ConfirmAsync(_toasts,
            BrainUi.T("kits.confirm").Replace("{k}", k.Name ?? k.Slug),
            BrainUi.T("kits.apply"))) return;
        // Disabled for the duration of the request so repeated clicks cannot apply twice; finally
        // re-enables it on success and on failure.
        apply.SetSensitive(false);
        try
        {
            await _svc.ApplyAsync(k, answers);
            Toast(BrainUi.T("kits.bt_kit_done") + " ✓");
            // On success the detail pane gives way to the chat pane.
            Chat();
        }
        catch (ApiException ex)
        {
            System.Console.Error.WriteLine("kit apply: " + ex.Message);
            // A 402 Payment Required reply shows the plan message; any other ApiException shows
            // the generic save error.
            Toast(ex.Status == System.Net.HttpStatusCode.PaymentRequired
                ? BrainUi.T("kits.plan") : BrainUi.T("kits.bt_save_err"));
        }
        finally { apply.SetSensitive(true); }
    }

    /// <summary>
    /// Replaces the side pane with a chat; the callback passed last sends the pane back to the
    /// empty prompt.
    /// </summary>
    private void Chat()
    {
        var actions = BrainUi.HBox(4);
        actions.SetHalign(Gtk.Align.Center);
        actions.Append(Ui.Label(BrainUi.T("kits.foot"), "ory-bk-foot", false));
        var link = Gtk.Button.NewWithLabel(BrainUi.T("kits.brain"));
        link.AddCssClass("ory-cm-link");
        link.OnClicked += (_, _) => _openPage("brain", null);
        actions.Append(link);

        var chat = new BrainChat(BrainUi.T("kits.live"), BrainUi.T("kits.sub"),
            BrainUi.T("kits.ph"), actions, BrainUi.T("kits.err"), () => Empty());
        chat.Intro(BrainChat.Note(BrainUi.T("kits.applied")));
        // Fixed height of 560 keeps the chat from collapsing inside the scrolled page.
        chat.Widget.SetSizeRequest(-1, 560);
        SetSide(chat.Widget);
        chat.Focus();
    }
}
