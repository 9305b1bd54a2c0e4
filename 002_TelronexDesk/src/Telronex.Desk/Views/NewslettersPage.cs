/*
 * Runs a page where newsletters are written by an AI model: a brief goes to NewsletterService, and
 * the newsletter that comes back is added to a local list and shown as a native preview. The
 * toolbar acts on the selected newsletter. It can change it by instruction, send a test, copy it,
 * save it to a file, open it on the web or delete it. The selection lives in _cur and the history
 * in _items, and successful actions redraw both through Show. Nothing loads until Open is called:
 * the first call fetches the history, and a path that names an id selects that newsletter once it
 * is known. NewsletterPreview turns the parsed blocks into widgets and sets one shared accent
 * colour for them.
 */
using System.IO;
using GLib;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Newsletters;

namespace Telronex.Desk.Views;

// The AI newsletters (format → brief → AI writes ONE HTML file): create from
// a brief, review it, then request changes by instruction. The model's own
// layout is what gets shown. Save it as an .html file.
internal sealed class NewslettersPage : IPanelPage
{
    /// <summary>
    /// The toast overlay wraps the whole scrolled page, so it is both the root widget and the host
    /// for every toast, and it is the parent for the save and confirm dialogs.
    /// </summary>
    public Widget Widget => _toasts;

    private readonly NewsletterService _svc = new(Services.Api, BrainUi.Http, TelronexApp.Lang);
    private readonly Action<string, string> _openPage;

    private readonly Adw.ToastOverlay _toasts = Adw.ToastOverlay.New();
    private readonly Box _list = BrainUi.VBox(8);
    private readonly Box _tools = BrainUi.VBox(8);
    private readonly TextView _brief;
    private readonly Button _create;
    private readonly Entry _instr = BrainUi.Field("", BrainUi.T("news.instr"), max: 1000);
    private readonly Button _apply;
    private readonly Label _busy = Ui.Label("", "ory-bk-busy", wrap: true);
    private readonly Box _preview = BrainUi.VBox();

    /// <summary>
    /// Local copy of the history in the order the list draws it. Creates insert at the front,
    /// changes replace in place and deletes filter out, all without refetching.
    /// </summary>
    private List<Newsletter> _items = [];
    /// <summary>
    /// The newsletter shown in the preview; while it is null, every toolbar action returns early.
    /// </summary>
    private Newsletter? _cur;
    /// <summary>
    /// Id taken from the last Open path, waiting to be opened once the history is known.
    /// </summary>
    private string? _want;
    /// <summary>
    /// Set by the first Open, so the history is fetched only once.
    /// </summary>
    private bool _loaded;

    public NewslettersPage(Action<string, string> openPage)
    {
        _openPage = openPage;
        var box = BrainUi.VBox(18);
        Ui.Margins(box, 26, 26, 40, 30);
        box.Append(BrainUi.PageHead("", BrainUi.T("news.title"), BrainUi.T("news.sub")));

        var row = BrainUi.HBox(18);

        // ---- Left: create + history.
        var left = BrainUi.VBox(14);
        left.SetSizeRequest(380, -1);
        var cardBox = BrainUi.VBox(10);
        cardBox.AddCssClass("ory-bk-nlcard");
        cardBox.Append(Ui.Label(BrainUi.T("news.nl").ToUpperInvariant(), "ory-bk-navtitle"));
        var (briefScroll, brief) = BrainUi.Area("", 100);
        _brief = brief;
        var briefPh = Ui.Label(BrainUi.T("news.ph"), "ory-bk-placeholder", wrap: true);
        // The placeholder sits over the text view, so it must not take clicks, or clicking on it
        // would not reach the text view.
        briefPh.SetCanTarget(false);
        briefPh.SetValign(Align.Start);
        Ui.Margins(briefPh, 9, 12, 0, 12);
        var briefHost = Overlay.New();
        briefHost.SetChild(briefScroll);
        briefHost.AddOverlay(briefPh);
        // The placeholder shows only while the brief is empty, like an entry hint.
        _brief.GetBuffer().OnChanged += (_, _) => briefPh.SetVisible(BrainUi.TextOf(_brief).Length == 0);
        cardBox.Append(briefHost);
        _create = Primary(BrainUi.T("news.create"));
        _create.OnClicked += async (_, _) => await CreateAsync();
        cardBox.Append(_create);
        _busy.SetVisible(false);
        cardBox.Append(_busy);
        cardBox.Append(Ui.Label(BrainUi.T("news.cost"), "ory-bk-hint", wrap: true));
        left.Append(cardBox);
        left.Append(_list);
        row.Append(left);

        // ---- Right: editing tools + the HTML preview.
        var right = BrainUi.VBox(12);
        right.SetHexpand(true);

        _tools.AddCssClass("ory-bk-nlcard");
        _tools.Append(_instr);
        var bar = BrainUi.HBox(8);
        _apply = Primary(BrainUi.T("news.apply"));
        _apply.OnClicked += async (_, _) => await ChangeAsync();
        bar.Append(_apply);
        var test = Ghost(BrainUi.T("news.test"));
        test.OnClicked += async (_, _) => await TestAsync(test);
        bar.Append(test);
        var copy = Ghost(BrainUi.T("news.copy"));
        copy.OnClicked += (_, _) => Copy();
        bar.Append(copy);
        var dl = Ghost(BrainUi.T("news.dl"));
        dl.OnClicked += async (_, _) => await DownloadAsync();
        bar.Append(dl);
        var web = Ghost(BrainUi.T("news.web"));
        web.OnClicked += (_, _) => { if (_cur?.WebUrl is { Length: > 0 } u) BrainUi.Open(web, u); };
        bar.Append(web);
        var del = Ghost(BrainUi.T("news.del"));
        del.AddCssClass("danger");
        del.OnClicked += async (_, _) => await DeleteAsync();
        bar.Append(del);

        // A wide bar scrolls sideways, so the buttons stay usable at any size.
        var barScroll = ScrolledWindow.New();
        barScroll.SetPolicy(PolicyType.Automatic, PolicyType.Never);
        barScroll.SetChild(bar);
        _tools.Append(barScroll);
        _tools.Append(Ui.Label(BrainUi.T("news.send_note"), "ory-bk-hint", wrap: true));
        // Hidden until a newsletter is selected; Show and Empty toggle it.
        _tools.SetVisible(false);
        right.Append(_tools);
        _preview.AddCssClass("ory-mail-bg");
        right.Append(_preview);
        row.Append(right);
        box.Append(row);

        var clamp = Adw.Clamp.New();
        clamp.SetMaximumSize(1300);
        clamp.SetChild(box);
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetVexpand(true);
        scroll.SetChild(clamp);
        _toasts.SetChild(scroll);

        // Starts with a cleared preview. Empty draws no message for the empty text because the
        // list already shows one.
        Empty(BrainUi.T("news.empty"));
    }

    // First open loads the history; later opens (or a pending id) pick a
    // newsletter directly.
    public void Open(string path)
    {
        // For example "/newsletters/abc#x" trims to "newsletters/abc#x" and splits on both '/' and
        // '#' into "newsletters", "abc" and "x", so _want becomes "abc". Any other first segment,
        // or a single segment, sets it to null.
        var parts = (path ?? "").Trim('/').Split('/', '#');
        _want = parts.Length >= 2 && parts[0] == "newsletters" ? parts[1] : null;
        if (!_loaded)
        {
            _loaded = true;
            // LoadAsync opens _want itself once the list arrives, so returning here does not drop
            // the pending id.
            _ = LoadAsync();
            return;
        }
        if (_want is not null)
            _ = OpenAsync(_want);
    }

    private static Button Primary(string text)
    {
        var b = Button.NewWithLabel(text);
        b.AddCssClass("ory-bk-nlbtn");
        b.SetHalign(Align.Start);
        return b;
    }

    private static Button Ghost(string text)
    {
        var b = Button.NewWithLabel(text);
        b.AddCssClass("ory-bk-nlghost");
        return b;
    }

    private void Toast(string text)
    {
        var t = Adw.Toast.New(text);
        t.SetTimeout(3);
        _toasts.AddToast(t);
    }

    private void Fail(ApiException ex)
    {
        // A 402 Payment Required status gets the no-credits message; every other status gets the
        // generic error.
        Toast(ex.Status == System.Net.HttpStatusCode.PaymentRequired
            ? BrainUi.T("news.no_credits")
            : BrainUi.T("news.err"));
    }

    /// <summary>
    /// While on, the writing label shows and only create and apply are disabled; the other toolbar
    /// buttons stay usable.
    /// </summary>
    private void Busy(bool on)
    {
        _busy.SetText(on ? BrainUi.T("news.writing") : "");
        _busy.SetVisible(on);
        _create.SetSensitive(!on);
        _apply.SetSensitive(!on);
    }

    private async Task LoadAsync()
    {
        // A failed fetch is only logged; _items keeps its previous value (empty on first load) and
        // the list is still drawn.
        try { _items = await _svc.ListAsync(); }
        catch (ApiException ex) { Console.Error.WriteLine("newsletters: " + ex.Message); }
        DrawList();
        // The pending id is opened only if it is in the loaded history. Otherwise an existing
        // selection is kept, or the preview shows the pick prompt or stays blank.
        if (_want is not null && _items.Any(x => x.Id == _want))
            await OpenAsync(_want);
        else if (_cur is null)
            Empty(BrainUi.T(_items.Count > 0 ? "news.pick" : "news.empty"));
    }

    private void DrawList()
    {
        // The whole list is rebuilt on each call, which also moves the "on" highlight to the
        // current newsletter.
        BrainUi.Clear(_list);
        if (_items.Count == 0)
        {
            var info = Ui.Label(BrainUi.T("news.empty"), "ory-bk-kitdesc", wrap: true);
            info.SetJustify(Justification.Center);
            info.SetXalign(0.5f);
            Ui.Margins(info, 20, 18, 20, 18);
            _list.Append(info);
            return;
        }

        foreach (var n in _items)
        {
            var line = BrainUi.VBox(3);
            // Falls back to the subject when the title is empty, and to an empty string if the
            // subject is null too.
            line.Append(Ui.Label(!string.IsNullOrEmpty(n.Title) ? n.Title : (n.Subject ?? ""), "ory-bk-strong"));
            line.Append(Ui.Label($"{n.Subject} · {_svc.When(n.UpdatedAt)}", "ory-bk-hint", wrap: true));
            var b = Button.New();
            b.SetChild(line);
            b.AddCssClass("ory-bk-nlitem");
            if (_cur?.Id == n.Id) b.AddCssClass("on");
            // Copied to a local so each button's handler opens its own newsletter's id.
            var id = n.Id;
            b.OnClicked += async (_, _) => await OpenAsync(id);
            _list.Append(b);
        }
    }

    private void Empty(string text)
    {
        _tools.SetVisible(false);
        BrainUi.Clear(_preview);
        // With no newsletters the list already shows the empty message, so the preview stays blank
        // instead of repeating it.
        if (text == BrainUi.T("news.empty")) return;
        var info = Ui.Label(text, "ory-mail-empty", wrap: true);
        info.SetJustify(Justification.Center);
        info.SetXalign(0.5f);
        Ui.Margins(info, 26, 18, 26, 18);
        _preview.Append(info);
    }

    // Parse the model's own layout into native widgets — only the model's
    // colours reach the screen, never its raw CSS.
    private void Show(Newsletter? n)
    {
        // _cur is set before DrawList so the redrawn list highlights the new selection, or nothing
        // when n is null.
        _cur = n;
        DrawList();
        if (n is null)
        {
            Empty(BrainUi.T(_items.Count > 0 ? "news.pick" : "news.empty"));
            return;
        }
        _tools.SetVisible(true);
        BrainUi.Clear(_preview);
        // A null Html is parsed as an empty string instead of being skipped.
        _preview.Append(NewsletterPreview.Build(NewsletterHtml.Parse(n.Html ?? "")));
    }

    private async Task OpenAsync(string id)
    {
        try
        {
            // A failed fetch leaves the current selection and preview as they were and only shows
            // a toast.
            var n = await _svc.GetAsync(id);
            Show(n);
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine($"newsletter {id}: " + ex.Message);
            Fail(ex);
        }
    }

    private async Task CreateAsync()
    {
        var brief = BrainUi.TextOf(_brief).Trim();
        // A brief under three characters after trimming sends no request; focus moves to the field
        // instead.
        if (brief.Length < 3)
        {
            _brief.GrabFocus();
            return;
        }
        Busy(true);
        try
        {
            var n = await _svc.CreateAsync(brief);
            // The brief is cleared only after the service returns, so a failed request keeps the
            // text for another try.
            BrainUi.SetText(_brief, "");
            // Put at the top of the local list without reloading the history.
            _items.Insert(0, n);
            Show(n);
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("newsletter create: " + ex.Message);
            Fail(ex);
        }
        finally { Busy(false); }
    }

    private async Task ChangeAsync()
    {
        if (_cur is null) return;
        var instr = _instr.GetText().Trim();
        if (instr.Length == 0)
        {
            _instr.GrabFocus();
            return;
        }
        Busy(true);
        try
        {
            var n = await _svc.ChangeAsync(_cur.Id, instr);
            _instr.SetText("");
            // Swaps in the returned newsletter by id and keeps the order. If no item matches, the
            // list is unchanged but the result is still shown.
            _items = [.. _items.Select(x => x.Id == n.Id ? n : x)];
            Show(n);
            Toast(BrainUi.T("news.updated"));
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("newsletter change: " + ex.Message);
            Fail(ex);
        }
        finally { Busy(false); }
    }

    private async Task TestAsync(Button b)
    {
        if (_cur is null) return;
        // Only this button is disabled during the test send; finally re-enables it whether or not
        // the send failed.
        b.SetSensitive(false);
        try
        {
            var tpl = BrainUi.T("news.test_ok");
            var to = await _svc.TestAsync(_cur.Id);
            // The "{e}" placeholder in the translated text is replaced by the string the service
            // returns.
            Toast(tpl.Replace("{e}", to));
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("newsletter test: " + ex.Message);
            Fail(ex);
        }
        finally { b.SetSensitive(true); }
    }

    private void Copy()
    {
        if (_cur is null) return;
        // Copies the raw HTML, not the rendered preview; a null Html copies an empty string.
        _toasts.GetClipboard().SetText(_cur.Html ?? "");
        Toast(BrainUi.T("news.copied"));
    }

    private async Task DownloadAsync()
    {
        if (_cur is null) return;
        var dialog = FileDialog.New();
        dialog.SetInitialName(NewsletterService.FileName(_cur));
        string? path = null;
        try
        {
            var file = await dialog.SaveAsync(_toasts.GetRoot() as Window);
            path = file?.GetPath();
        }
        catch (GException) { /* Saving cancelled. */ }
        if (path is null) return;
        try
        {
            var target = path;
            // The bytes are fetched only after a path is chosen, so a cancelled dialog costs no
            // request.
            var bytes = await _svc.DownloadAsync(_cur.Id);
            await System.IO.File.WriteAllBytesAsync(target, bytes);
            Toast(BrainUi.T("news.saved").Replace("{p}", Path.GetFileName(path)));
        }
        catch (Exception ex) when (ex is ApiException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("newsletter download: " + ex.Message);
            Toast(BrainUi.T("news.err"));
        }
    }

    private async Task DeleteAsync()
    {
        // Returns with no selection or when the user declines. Thanks to the short-circuit, no
        // confirmation is shown when nothing is selected.
        if (_cur is null || !await BrainUi.ConfirmAsync(_toasts, BrainUi.T("news.del_q"), BrainUi.T("news.del")))
            return;
        try
        {
            await _svc.DeleteAsync(_cur.Id);
            var id = _cur.Id;
            // The item is dropped locally only after the server delete succeeds. Show(null) then
            // redraws the list and shows the pick prompt or a blank preview.
            _items = [.. _items.Where(x => x.Id != id)];
            Show(null);
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("newsletter delete: " + ex.Message);
            Fail(ex);
        }
    }
}

// Renders the parsed newsletter as native widgets; buttons open their
// link target.
internal static partial class NewsletterPreview
{
    /// <summary>
    /// Only six-digit hex colours such as "#1a2b3c" pass. Short forms like "#abc" and colour names
    /// get the default accent.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^#[0-9a-fA-F]{6}$")]
    private static partial System.Text.RegularExpressions.Regex HexColor();

    /// <summary>
    /// One provider is shared by all previews and replaced on each Build, so the most recently
    /// built newsletter's accent styles every mail widget on the display.
    /// </summary>
    private static CssProvider? _accent;

    private static void Accent(string hex)
    {
        hex = HexColor().IsMatch(hex) ? hex : "#4f46e5";
        var display = Gdk.Display.GetDefault();
        // The old provider is removed first so providers do not pile up as previews are rebuilt.
        if (_accent is not null) StyleContext.RemoveProviderForDisplay(display!, _accent);
        _accent = CssProvider.New();
        // The accent feeds three classes: the button background, the accent text colour and the
        // quote's left border.
        _accent.LoadFromString(
            $".ory-mail-btn {{ background-color: {hex}; }}" +
            $" .ory-mail-accent {{ color: {hex}; }}" +
            $" .ory-mail-quote {{ border-left-color: {hex}; }}");
        StyleContext.AddProviderForDisplay(display!, _accent, 801);
    }

    public static Widget Build(NlPreview p)
    {
        Accent(p.Accent);

        var body = BrainUi.VBox(0);
        body.AddCssClass("ory-mail");
        var footer = BrainUi.VBox(2);
        footer.AddCssClass("ory-mail-foot");
        // When true, paragraphs are centred. A Title sets it; a Heading, Quote or Divider clears
        // it; other blocks leave it unchanged.
        bool lead = false;

        // Product cards collect into a two-column grid, flushed by the
        // next non-product block.
        var products = new List<NlBlock>();
        void Flush()
        {
            if (products.Count == 0) return;
            var grid = Grid.New();
            grid.SetColumnSpacing(10);
            grid.SetRowSpacing(10);
            grid.SetColumnHomogeneous(true);
            Ui.Margins(grid, 4, 20, 14, 20);
            // Cards fill row by row, two to a row. With three products, i = 0, 1 and 2 go to
            // (column 0, row 0), (1, 0) and (0, 1).
            for (var i = 0; i < products.Count; i++) grid.Attach(Product(products[i]), i % 2, i / 2, 1, 1);
            body.Append(grid);
            products.Clear();
        }

        foreach (var bl in p.Blocks)
        {
            // Any non-product block closes the current run of products, so products split by other
            // blocks form separate grids.
            if (bl.Kind != NlKind.Product) Flush();
            switch (bl.Kind)
            {
                case NlKind.Logo:
                {
                    var pic = BrainUi.Picture(bl.Image, 48);
                    pic.SetContentFit(ContentFit.Contain);
                    pic.SetSizeRequest(220, 48);
                    pic.SetHalign(Align.Center);
                    Ui.Margins(pic, 26, 30, 4, 30);
                    body.Append(pic);
                    break;
                }
                case NlKind.Brand:
                    body.Append(Txt(bl.Text!, "ory-mail-brand", center: true, top: 26, bottom: 4));
                    break;
                case NlKind.Eyebrow:
                    body.Append(Txt(bl.Text!, "ory-mail-small", center: true, top: 2, bottom: 14));
                    break;
                case NlKind.Image:
                {
                    var pic = Picture.New();
                    pic.SetContentFit(ContentFit.Cover);
                    pic.SetCanShrink(true);
                    pic.SetSizeRequest(-1, 260);
                    // Loading starts without being awaited, with SetPaintable as the callback, and
                    // the picture is added at once with a 260-pixel height.
                    _ = Ui.LoadAsync(BrainUi.Abs(bl.Image), pic.SetPaintable);
                    body.Append(pic);
                    break;
                }
                case NlKind.Title:
                    lead = true;
                    body.Append(Txt(bl.Text!, "ory-mail-title", center: true, top: 24, bottom: 12));
                    break;
                case NlKind.Heading:
                    lead = false;
                    body.Append(Txt(bl.Text!, "ory-mail-h2", center: false, top: 8, bottom: 10));
                    break;
                case NlKind.Paragraph:
                    body.Append(Txt(bl.Text!, "ory-mail-p", center: lead, bottom: 14));
                    break;
                case NlKind.Button:
                    body.Append(Button(bl.Text!, bl.Url));
                    break;
                case NlKind.Product:
                    products.Add(bl);
                    break;
                case NlKind.Quote:
                {
                    lead = false;
                    var box = BrainUi.VBox(6);
                    box.AddCssClass("ory-mail-quote");
                    box.Append(Ui.Label(bl.Text!, "ory-mail-quotetext", wrap: true));
                    if (!string.IsNullOrEmpty(bl.Author))
                        box.Append(Ui.Label(bl.Author, "ory-mail-small"));
                    Ui.Margins(box, 8, 30, 16, 30);
                    body.Append(box);
                    break;
                }
                case NlKind.Divider:
                {
                    lead = false;
                    var sep = Separator.New(Orientation.Horizontal);
                    sep.AddCssClass("ory-mail-line");
                    Ui.Margins(sep, 8, 30, 8, 30);
                    body.Append(sep);
                    break;
                }
                case NlKind.FootBrand:
                    footer.Append(Txt(bl.Text!, "ory-mail-footbold"));
                    break;
                case NlKind.FootText:
                    footer.Append(Txt(bl.Text!, "ory-mail-foottext"));
                    break;
                case NlKind.FootLink:
                {
                    var link = Gtk.Button.NewWithLabel(bl.Text!);
                    link.AddCssClass("ory-mail-link");
                    link.AddCssClass("ory-mail-accent");
                    link.SetHalign(Align.Start);
                    var u = bl.Url;
                    // A null or empty URL makes the link do nothing when clicked.
                    link.OnClicked += (_, _) => { if (u is { Length: > 0 }) BrainUi.Open(link, u); };
                    footer.Append(link);
                    break;
                }
            }
        }
        // Flushes any products at the end of the block list, since no later block would.
        Flush();
        // The footer is added only when at least one footer block went into it.
        if (footer.GetFirstChild() is not null) body.Append(footer);

        var clamp = Adw.Clamp.New();
        clamp.SetMaximumSize(600);
        clamp.SetChild(body);
        Ui.Margins(clamp, 24, 10, 24, 10);
        return clamp;
    }

    private static Label Txt(string text, string css, bool center = false, int top = 0, int bottom = 0, int side = 30)
    {
        var l = Ui.Label(text, css, wrap: true);
        // WordChar lets long unbroken words, such as URLs, wrap between characters when they do
        // not fit a line.
        l.SetWrapMode(Pango.WrapMode.WordChar);
        if (center) { l.SetJustify(Justification.Center); l.SetXalign(0.5f); }
        Ui.Margins(l, top, side, bottom, side);
        return l;
    }

    // A button opens its link target in the browser.
    private static Widget Button(string label, string? url)
    {
        var b = Gtk.Button.NewWithLabel(label);
        b.AddCssClass("ory-mail-btn");
        b.SetHalign(Align.Center);
        Ui.Margins(b, 6, 30, 18, 30);
        b.OnClicked += (_, _) => { if (url is { Length: > 0 }) BrainUi.Open(b, url); };
        return b;
    }

    // A product card: optional image, name, price, description and, when
    // present, a button to its link.
    private static Widget Product(NlBlock p)
    {
        var box = BrainUi.VBox(4);
        Ui.Margins(box, 10, 10, 10, 10);
        if (!string.IsNullOrEmpty(p.Image))
        {
            var pic = Picture.New();
            pic.SetContentFit(ContentFit.Cover);
            pic.SetCanShrink(true);
            pic.SetSizeRequest(-1, 160);
            pic.AddCssClass("ory-bk-thumb");
            pic.SetMarginBottom(6);
            _ = Ui.LoadAsync(BrainUi.Abs(p.Image), pic.SetPaintable);
            box.Append(pic);
        }
        box.Append(Txt(p.Text!, "ory-mail-pname", center: true));
        if (!string.IsNullOrEmpty(p.Price))
        {
            var price = Txt(p.Price!, "ory-mail-pname", center: true);
            price.AddCssClass("ory-mail-accent");
            box.Append(price);
        }
        if (!string.IsNullOrEmpty(p.Desc)) box.Append(Txt(p.Desc!, "ory-mail-pdesc", center: true));
        // A real, clickable link — a product card is a call to action.
        if (!string.IsNullOrEmpty(p.Url)) box.Append(Button(p.Label ?? p.Url!, p.Url));
        return box;
    }

}
