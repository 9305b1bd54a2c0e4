/*
 * Builds a kits gallery: the constructor lays out a card grid beside a 420-pixel side panel and
 * shows the empty guide, and the first Open call starts loading the plan and the kit list, after
 * which cards are built and the kit named in the path, if any, is picked. Picking a kit rebuilds
 * the side panel with its detail, demo links and a questionnaire. The apply button runs
 * ImplantAsync, which checks the answers, asks for confirmation, applies the kit and then swaps
 * the panel for a chat. _cur is the shared selection: Pick sets it, Empty clears it, and Mark
 * restyles the cards from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using GLib;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Brain;
using Telronex.Core.Kits;

namespace Telronex.Desk.Views;

// The kits gallery: a catalogue of theme+feature bundles laid out two per row,
// with the selected pack's detail filling the side panel.
internal sealed class KitsPage : IPanelPage, IEmbeddable
{
    private readonly KitsService _svc = new(BrainUi.Http, TelronexApp.Lang);
    private readonly BrainService _brain = new(Services.Api, BrainUi.Http);
    private readonly Adw.ToastOverlay _toasts = Adw.ToastOverlay.New();
    private readonly FlowBox _grid = FlowBox.New();
    private readonly Box _side = BrainUi.VBox(0);
    /// <summary>
    /// Card button per kit slug, written by Card and read by Mark; a repeated slug overwrites the
    /// entry, so only the later card gets the selected style.
    /// </summary>
    private readonly Dictionary<string, Button> _cards = new();
    private readonly Action<string, string> _openPage;

    private List<Kit> _kits = [];
    private Kit? _cur;
    /// <summary>
    /// Stays null when the profile call fails, and is then passed as-is to PlanAllows.
    /// </summary>
    private string? _plan;
    /// <summary>
    /// Slug taken from the last path handed to Open, or null when the path names no kit.
    /// </summary>
    private string? _want;
    /// <summary>
    /// Set before loading starts, so later Open calls never load again, even if that load failed.
    /// </summary>
    private bool _loaded;
    private bool _embedded;

    public KitsPage(Action<string, string> openPage)
    {
        _openPage = openPage;

        // Cards left, detail right.
        var body = BrainUi.VBox(16);
        Ui.Margins(body, 26, 26, 40, 30);
        body.Append(BrainUi.PageHead("", BrainUi.T("kits.bt_kits_title"), BrainUi.T("kits.bt_kits_sub")));

        var row = BrainUi.HBox(16);
        _grid.SetSelectionMode(SelectionMode.None);
        _grid.SetHomogeneous(true);
        _grid.SetMinChildrenPerLine(1);
        _grid.SetMaxChildrenPerLine(2);
        _grid.SetColumnSpacing(12);
        _grid.SetRowSpacing(12);
        _grid.SetValign(Align.Start);
        _grid.SetHexpand(true);
        // Placeholder only; LoadAsync removes it with RemoveAll once the list arrives.
        _grid.Append(BrainUi.Muted(BrainUi.T("kits.bt_feed_loading")));
        row.Append(_grid);

        _side.SetSizeRequest(420, -1);
        row.Append(_side);
        body.Append(row);

        var clamp = Adw.Clamp.New();
        clamp.SetMaximumSize(1300);
        clamp.SetChild(body);
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetVexpand(true);
        scroll.SetChild(clamp);

        _toasts.SetChild(scroll);
        // Runs after the side panel exists so it starts with the guide; a later Embed call clears
        // that guide again.
        Empty();
    }

    public Widget Widget => _toasts;

    public void Open(string path)
    {
        // For example, "/kits/starter/" splits into ["kits", "starter"] and sets _want to
        // "starter", while "kits" alone or a null path gives fewer than two segments and sets it
        // to null.
        var seg = (path ?? "").Trim('/').Split('/');
        _want = seg.Length >= 2 && seg[0] == "kits" ? seg[1] : null;
        if (!_loaded)
        {
            _loaded = true;
            // Returns without picking, because LoadAsync reads _want itself after its awaits,
            // which also catches a slug set by an Open call made during loading.
            _ = LoadAsync();
            return;
        }
        // A slug that matches no loaded kit leaves the side panel as it was.
        if (_want != null && _kits.FirstOrDefault(k => k.Slug == _want) is { } pick) Pick(pick);
    }

    private void Toast(string text)
    {
        var toast = Adw.Toast.New(text);
        toast.SetTimeout(3);
        _toasts.AddToast(toast);
    }

    private async Task LoadAsync()
    {
        // Each fetch has its own catch, so a failed profile still lets the list load; only
        // ApiException is caught here.
        try { _plan = (await _brain.ProfileAsync()).Plan; }
        catch (ApiException e) { Console.Error.WriteLine($"kits plan: {e.Message}"); }

        try { _kits = await _svc.ListAsync(); }
        catch (ApiException e) { Console.Error.WriteLine($"kits: {e.Message}"); }

        // If the list fetch failed, _kits keeps its earlier value, an empty list on first load, so
        // the grid shows no cards.
        _grid.RemoveAll();
        foreach (var k in _kits) _grid.Append(Card(k));
        if (_want != null && _kits.FirstOrDefault(k => k.Slug == _want) is { } pick) Pick(pick);
    }

    // One kit as a tappable card.
    private Widget Card(Kit k)
    {
        var card = BrainUi.VBox(3);
        var glyph = Ui.Fa(KitsService.Glyph(k.Icon), 17, false);
        glyph.AddCssClass("ory-bk-kiticon");
        glyph.SetHalign(Align.Start);
        glyph.SetMarginBottom(8);
        card.Append(glyph);
        card.Append(Ui.Label(k.Name ?? k.Slug, "ory-bk-kitname"));
        card.Append(Ui.Label(k.Desc ?? "", "ory-bk-kitdesc"));

        var btn = Button.New();
        btn.SetChild(card);
        btn.AddCssClass("ory-bk-kit");
        btn.SetTooltipText(k.Name ?? k.Slug);
        btn.OnClicked += (_, _) => Pick(k);
        _cards[k.Slug] = btn;
        return btn;
    }

    private void Mark()
    {
        // Only the card whose slug equals _cur's gets "sel"; with _cur null every card loses it.
        foreach (var (slug, b) in _cards)
            if (_cur?.Slug == slug) b.AddCssClass("sel");
            else b.RemoveCssClass("sel");
    }

    private void SetSide(Widget w)
    {
        BrainUi.Clear(_side);
        _side.Append(w);
    }

    // Embedded in another page, the side panel stays free until a kit is picked.
    public void Embed()
    {
        _embedded = true;
        if (_cur == null) BrainUi.Clear(_side);
    }

    // No kit picked yet: a gentle guide rather than a blank side panel.
    private void Empty()
    {
        // Also the handler for the close and cancel buttons, so it clears the selection before
        // redrawing.
        _cur = null;
        Mark();
        // Embedded pages get an empty side panel instead of the guide.
        if (_embedded)
        {
            BrainUi.Clear(_side);
            return;
        }
        var box = BrainUi.VBox(8);
        box.AddCssClass("ory-bk-kitempty");
        var glyph = Ui.Fa("\ue2ca", 20, false);
        glyph.AddCssClass("ory-accent");
        glyph.SetHalign(Align.Start);
        box.Append(glyph);
        box.Append(Ui.Label(BrainUi.T("kits.empty_t"), "ory-bk-kitname", false));
        box.Append(Ui.Label(BrainUi.T("kits.empty_p"), "ory-bk-kitdesc"));

        var hint = BrainUi.HBox(6);
        hint.Append(Ui.Fa("\uf060", 12, false));
        hint.Append(Ui.Label(BrainUi.T("kits.empty_h"), "ory-bk-strong"));
        box.Append(hint);
        SetSide(box);
    }

    // A titled block inside the detail panel; `line` draws the hairline above it.
    private static Box Block(string glyph, string title, bool line = true)
    {
        var box = BrainUi.VBox(6);
        if (line) box.AddCssClass("ory-bk-kitblock");
        var head = BrainUi.HBox(8);
        // An empty glyph string gives a header with the title alone, as the questionnaire block
        // uses.
        if (glyph.Length > 0)
        {
            var icon = Ui.Fa(glyph, 13, false);
            icon.AddCssClass("ory-accent");
            head.Append(icon);
        }
        head.Append(Ui.Label(title, "ory-bk-strong", false));
        box.Append(head);
        return box;
    }

    private static Label P(string text) => Ui.Label(text, "ory-bk-kitdesc");

    private void Pick(Kit k)
    {
        _cur = k;
        Mark();

        // The whole panel is rebuilt on each pick, so entries start blank and answers typed for an
        // earlier kit are dropped.
        var panel = BrainUi.VBox(0);
        panel.AddCssClass("ory-bk-kitpanel");

        // Title row with a close button.
        var head = BrainUi.HBox(8);
        var name = Ui.Label(k.Name ?? k.Slug, "ory-bk-kitname", false);
        name.SetHexpand(true);
        head.Append(name);
        var close = BrainUi.IconBtn("\uf00d", BrainUi.T("kits.close"), false);
        close.OnClicked += (_, _) => Empty();
        head.Append(close);
        panel.Append(head);

        // About — what the pack sets up.
        var about = Block(KitsService.Glyph(k.Icon), BrainUi.T("kits.about_t"), false);
        about.SetMarginTop(10);
        var name2 = Label.New("");
        name2.SetXalign(0);
        name2.SetWrap(true);
        name2.AddCssClass("ory-bk-kitdesc");
        // Name and description are escaped because SetMarkup parses them as Pango markup.
        name2.SetMarkup($"<b>{GLib.Functions.MarkupEscapeText(k.Name + ":", -1)}</b> "
            + GLib.Functions.MarkupEscapeText(k.Desc ?? "", -1));
        about.Append(name2);
        about.Append(P(BrainUi.T("kits.about_p")));
        panel.Append(about);

        // Demo — a dashboard and a site to open; the site follows the current
        // light or dark style. Both hide when this pack has no demo to show.
        var demo = Block("\ue163", BrainUi.T("kits.demo_t"));
        demo.Append(P(BrainUi.T("kits.demo_p")));
        // Without a demo dashboard the block keeps only its paragraph and no buttons.
        if (KitsService.DemoDashboard(k) is { } dash)
        {
            var demoRow = BrainUi.HBox(8);
            demoRow.SetHomogeneous(true);
            demoRow.SetMarginTop(6);

            var dashBtn = DemoBtn("\uf625", BrainUi.T("kits.demo_dash"), true);
            dashBtn.OnClicked += (_, _) => BrainUi.Open(dashBtn, dash.ToString());
            demoRow.Append(dashBtn);

            var site = DemoBtn("\uf0ac", BrainUi.T("kits.demo_site"), false);
            // The dark style is read at click time, so the site link follows the style when
            // clicked rather than when the panel was built.
            site.OnClicked += (_, _) => BrainUi.Open(site,
                _svc.DemoSite(k, Adw.StyleManager.GetDefault().GetDark()).ToString());
            demoRow.Append(site);

            demo.Append(demoRow);
        }
        panel.Append(demo);

        // Questionnaire — the details the starter pack needs.
        var quest = Block("", BrainUi.T("kits.q_t"));
        quest.Append(P(BrainUi.T("kits.bt_kit_m_sub")));
        // Keyed by question key; with a repeated key only the last entry is read by ImplantAsync.
        var fields = new Dictionary<string, Entry>();
        foreach (var q in k.Questions ?? [])
        {
            var qLabel = Label.New("");
            qLabel.SetXalign(0);
            qLabel.AddCssClass("ory-bk-label");
            qLabel.SetMarginTop(8);
            // Every question gets a red asterisk, marking all of them as required.
            qLabel.SetMarkup($"{GLib.Functions.MarkupEscapeText(q.Label ?? q.Key, -1)}"
                + "<span foreground='#dc2626'> *</span>");
            var box = BrainUi.Field("", q.Placeholder ?? "");
            // Editing a field clears the "miss" style that ImplantAsync puts on blank fields.
            box.OnChanged += (_, _) => box.RemoveCssClass("miss");
            fields[q.Key] = box;
            quest.Append(qLabel);
            quest.Append(box);
        }
        panel.Append(quest);

        // The backup reminder, with its warning glyph beside the text.
        var warn = BrainUi.HBox(8);
        warn.AddCssClass("ory-bk-warn");
        var icon = Ui.Fa("\uf071", 13, false);
        icon.AddCssClass("ory-bk-warnicon");
        icon.SetValign(Align.Start);
        warn.Append(icon);
        warn.Append(Ui.Label(BrainUi.T("kits.warn"), "ory-bk-small"));
        panel.Append(warn);

        // Checked when the panel is built: without the plan the apply button is disabled and the
        // upgrade link appears.
        var allows = KitsService.PlanAllows(_plan);
        if (!allows)
        {
            var pl = BrainUi.HBox(6);
            pl.SetMarginTop(10);
            pl.Append(Ui.Label(BrainUi.T("kits.plan"), "ory-bk-hint"));
            var up = Button.NewWithLabel(BrainUi.T("kits.upgrade"));
            up.AddCssClass("ory-cm-link");
            up.OnClicked += (_, _) => _openPage("billing", null!);
            pl.Append(up);
            panel.Append(pl);
        }

        var actions = BrainUi.HBox(10);
        actions.SetHalign(Align.End);
        actions.SetMarginTop(14);
        var cancel = BrainUi.Btn("", BrainUi.T("kits.bt_kit_cancel"), false);
        cancel.OnClicked += (_, _) => Empty();
        actions.Append(cancel);
        var apply = DemoBtn("\ue2ca", BrainUi.T("kits.apply"), true);
        apply.SetSensitive(allows);
        apply.OnClicked += async (_, _) => await ImplantAsync(k, fields, apply);
        actions.Append(apply);
        panel.Append(actions);

        SetSide(panel);
    }

    // A demo button: a glyph beside short label text, side by side.
    private static Button DemoBtn(string glyph, string text, bool primary)
    {
        var row = BrainUi.HBox(7);
        row.SetHalign(Align.Center);
        row.Append(Ui.Fa(glyph, 12, false));
        row.Append(Label.New(text));
        var b = Button.New();
        b.SetChild(row);
        b.AddCssClass("ory-bk-demo");
        if (primary) b.AddCssClass("pri");
        b.SetTooltipText(text);
        return b;
    }

    private async Task ImplantAsync(Kit k, Dictionary<string, Entry> fields, Button apply)
    {
        // Checks the plan again in case it changed since the panel was built.
        if (!KitsService.PlanAllows(_plan)) return;
        // Answers are read once here and are the same values used for the check and the apply
        // call.
        var answers = fields.ToDictionary(f => f.Key, f => f.Value.GetText());
        // Every blank or whitespace-only field is marked, while FirstMissing alone picks which one
        // gets focus.
        foreach (var (_, field) in fields)
            if (string.IsNullOrWhiteSpace(field.GetText())) field.AddCssClass("miss");

        if (KitsService.FirstMissing(k, answers) is { } missing)
        {
            fields[missing.Key].GrabFocus();
            Toast(BrainUi.T("kits.req"));
            return;
        }
        // The confirm text has its "{k}" replaced by the kit name, or the slug when the name is
        // null.
        if (!await BrainUi.ConfirmAsync(_toasts, BrainUi.T("kits.confirm").Replace("{k}", k.Name ?? k.Slug),
            BrainUi.T("kits.apply")))
            return;

        // Disabled while the request runs so a second click cannot apply twice; finally re-enables
        // it even after failure.
        apply.SetSensitive(false);
        try
        {
            await _svc.ApplyAsync(k, answers);
            Toast($"{BrainUi.T("kits.bt_kit_done")} ✓");
            Chat();
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine($"kit apply: {e.Message}");
            // HTTP 402 Payment Required shows the plan message; any other API error shows the save
            // error.
            Toast(e.Status == HttpStatusCode.PaymentRequired ? BrainUi.T("kits.plan") : BrainUi.T("kits.bt_save_err"));
        }
        finally { apply.SetSensitive(true); }
    }

    // After applying: a chat with the assistant, with a footer row linking to it.
    private void Chat()
    {
        var foot = BrainUi.HBox(4);
        foot.SetHalign(Align.Center);
        foot.Append(Ui.Label(BrainUi.T("kits.foot"), "ory-bk-foot", false));
        var link = Button.NewWithLabel(BrainUi.T("kits.brain"));
        link.AddCssClass("ory-cm-link");
        link.OnClicked += (_, _) => _openPage("brain", null!);
        foot.Append(link);

        var chat = new BrainChat(BrainUi.T("kits.live"), BrainUi.T("kits.sub"), BrainUi.T("kits.ph"),
            foot, BrainUi.T("kits.err"), Empty);
        chat.Intro(BrainChat.Note(BrainUi.T("kits.applied")));
        chat.Widget.SetSizeRequest(-1, 560);
        SetSide(chat.Widget);
        chat.Focus();
    }
}
