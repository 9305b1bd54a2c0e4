/*
 * Builds the page where a user edits what the tenant's AI knows: free knowledge text, web links,
 * uploaded documents, availability slots, products with images and a video, and forms with fields.
 * The constructor builds every section card at once into a width-capped scrolling column, with a
 * jump-to navigation on the left and a chat preview on the right. No data is fetched until the
 * first Open call, which loads the profile and then the four section loads in parallel. Every
 * change goes through the shared BrainService, and the section is then redrawn from the list the
 * server returns or from a fresh reload. Inline create/edit cards are rebuilt into a holder box
 * each time one is opened, and their unsaved state lives in local closures. ApiExceptions are
 * logged to stderr and shown to the user as short toasts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Gtk;
using Adw;
using Telronex.Core.Api;
using Telronex.Core.Brain;
using Telronex.Core.I18n;
using Telronex.Core.Voice;
using Action = System.Action;
using Task = System.Threading.Tasks.Task;
using File = System.IO.File;
using Uri = System.Uri;
using Widget = Gtk.Widget;
using Box = Gtk.Box;
using Button = Gtk.Button;
using Media = Gtk.Video;

namespace Telronex.Desk.Views;

// IA - Base de Conhecimento: knowledge base, links, documents, availability slots, products, form fields
internal sealed class BrainPage : IPanelPage
{
    /// <summary>
    /// The one service object behind every call on this page. Each section's load, save and delete
    /// goes through it, and most of them redraw from what it returns.
    /// </summary>
    private readonly BrainService _svc = new(Services.Api, BrainUi.Http);
    private readonly Action<string, string> _openPage;
    /// <summary>
    /// The root of the page, returned by Widget. Toasts appear over the whole page, and dialogs and
    /// confirmations are presented against it.
    /// </summary>
    private readonly ToastOverlay _toasts = ToastOverlay.New();
    /// <summary>
    /// The column of section cards. Cards appear in the order Add is called, and ScrollTo measures
    /// positions relative to this box.
    /// </summary>
    private readonly Box _content = BrainUi.VBox(18);
    private readonly ScrolledWindow _scroll = ScrolledWindow.New();
    /// <summary>
    /// Maps the nav keys to their section cards. Nav, ProductForm and FormBuilder look cards up
    /// here by key, so a key missing from this map throws when that lookup runs.
    /// </summary>
    private readonly Dictionary<string, Widget> _sections = [];
    // The invite shown inside the empty knowledge field, naming the tenant's AI. It has to be
    // visible text, not a placeholder: GtkTextView has no placeholder property.
    private readonly Label _invite = Ui.Label("", "ory-bk-invite", true);
    /// <summary>
    /// Stays null until ProfileAsync succeeds. RefreshInvite and ImproveAsync fall back to a
    /// default AI name and empty names while it is null.
    /// </summary>
    private BrainProfile? _profile;   // drives the invite
    /// <summary>
    /// Makes Open load the data only once for the life of the page.
    /// </summary>
    private bool _loaded;

    private static Lang L => TelronexApp.Lang;   // the prompt language for improve-knowledge-with-AI

    // MARK: Knowledge
    private TextView _knowledge = null!;
    // MARK: links
    private readonly Box _links = BrainUi.VBox(8);
    // MARK: documents
    private readonly Box _docs = BrainUi.VBox(8);
    // MARK: availability
    private readonly Box _slots = BrainUi.VBox(10);
    /// <summary>
    /// Holds at most one slot card at a time, because SlotForm clears it before appending a new
    /// one.
    /// </summary>
    private readonly Box _slotForm = BrainUi.VBox();       // the inline create/edit card
    /// <summary>
    /// Hidden while a slot card is open and shown again by that card's Back.
    /// </summary>
    private Button _addSlot = null!;
    /// <summary>
    /// The last slot list the server returned. A failed reload keeps the previous list, which is
    /// then redrawn.
    /// </summary>
    private List<Slot> _slotList = [];
    // MARK: products  (list + inline create/edit card)
    private readonly Box _products = BrainUi.VBox(8);
    private readonly Box _productForm = BrainUi.VBox();
    /// <summary>
    /// The last product list loaded. Edit buttons look products up here by id, and Replace updates
    /// entries in place.
    /// </summary>
    private List<Product> _productList = [];
    // MARK: forms  (builder)
    private readonly Box _forms = BrainUi.VBox(8);
    private readonly Box _formBuilder = BrainUi.VBox();
    /// <summary>
    /// The last form list loaded. Edit buttons look forms up here by id when clicked.
    /// </summary>
    private List<BrainForm> _formList = [];

    /// <summary>
    /// The toast overlay is the outermost widget, so the host embeds it.
    /// </summary>
    public Widget Widget => _toasts;

    /// <summary>
    /// Builds the whole widget tree synchronously. Nothing is fetched here, so the sections start
    /// empty until Open runs LoadAsync.
    /// </summary>
    public BrainPage(Action<string, string> openPage)
    {
        _openPage = openPage;
        // A horizontal row: navigation, the scrolling sections, then the chat preview.
        var row = BrainUi.HBox(0);
        row.Append(Nav());
        Ui.Margins(_content, 26, 26, 60, 26);
        _content.Append(BrainUi.PageHead("\uF2DB", BrainUi.T("brain.title"), BrainUi.T("brain.brain_subtitle")));
        // The order of these Add calls is the order of the cards on screen. The keys must match
        // the ones the nav items and the form openers look up.
        Add("knowledge", Knowledge());
        Add("links", Links());
        Add("docs", Docs());
        Add("availability", Availability());
        Add("products", Products());
        Add("forms", Forms());
        // Caps the section column at 860 px wide, however wide the window is.
        var clamp = Adw.Clamp.New();
        clamp.SetMaximumSize(860);
        clamp.SetChild(_content);
        // Only vertical scrolling. Horizontal overflow is never scrolled, so wide content has to
        // wrap.
        _scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _scroll.SetHexpand(true);
        _scroll.SetVexpand(true);
        _scroll.SetChild(clamp);
        row.Append(_scroll);
        // The chat preview on the right, to try the AI with what it knows so far.
        var foot = Ui.Label("🔒 " + BrainUi.T("brain.bp.foot"), "ory-bk-foot", true);
        foot.SetJustify(Justification.Center);
        foot.SetXalign(0.5f);
        // The preview gets its localized header, subtitle, placeholder, footer and error text. How
        // it answers lives in BrainChat.
        var chat = new BrainChat(BrainUi.T("brain.bp.head"), BrainUi.T("brain.bp.sub"), BrainUi.T("brain.bp.ph"), foot, BrainUi.T("brain.bp.err"), null);
        chat.Intro(EmptyPreview());
        chat.Widget.SetSizeRequest(330, -1);
        Ui.Margins(chat.Widget, 22, 20, 22, 0);
        row.Append(chat.Widget);
        // The bin needs a minimum size so its breakpoint can be evaluated against the available
        // width.
        var bin = Adw.BreakpointBin.New();
        bin.SetSizeRequest(360, 300);
        bin.SetChild(row);
        // A narrow window hides the preview.
        var narrow = Adw.Breakpoint.New(Adw.BreakpointCondition.NewLength(Adw.BreakpointConditionLengthType.MaxWidth, 1100, Adw.LengthUnit.Px));
        var hidden = new GObject.Value(false);
        narrow.AddSetter(chat.Widget, "visible", hidden);
        bin.AddBreakpoint(narrow);
        _toasts.SetChild(bin);
    }

    /// <summary>
    /// The path is ignored. Only the first call starts loading, so opening the page again later
    /// does not refetch. The load runs without being awaited.
    /// </summary>
    public void Open(string path)
    {
        if (_loaded) return;
        _loaded = true;
        _ = LoadAsync();
    }

    // MARK: Sections

    private void Add(string key, Widget section)
    {
        // Registers the card for nav lookups and appends it. Reusing a key would replace the map
        // entry but still append a second card.
        _sections[key] = section;
        _content.Append(section);
    }

    private void Toast(string text)
    {
        var t = Adw.Toast.New(text);
        // The toast disappears after 3 seconds.
        t.Timeout = 3;
        _toasts.AddToast(t);
    }

    // A server detail written as a sentence is shown as is; an empty one or a code (with '_')
    // falls back to the given message.
    private static string ErrorText(ApiException e, string fallback)
    {
        // For example, a detail of "file_too_large" gives the fallback, while "File is too large."
        // is shown as is. A null or empty detail also gives the fallback.
        var d = e.Detail;
        return string.IsNullOrEmpty(d) || d.Contains('_') ? fallback : d;
    }

    private Widget Nav()
    {
        var nav = BrainUi.VBox(2);
        nav.AddCssClass("ory-bk-nav");
        nav.SetSizeRequest(190, -1);
        // The nav title is upper-cased with the invariant culture, so the casing does not depend
        // on the user's locale.
        nav.Append(Ui.Label(BrainUi.T("brain.brain_nav_title").ToUpperInvariant(), "ory-bk-navtitle"));
        // Every section has its own card, so everything needs an anchor.
        (string Section, string Icon, string Label)[] items =
        [
            ("knowledge", "\uF044", BrainUi.T("brain.brain_section_knowledge")),
            ("links", "\uF0C1", BrainUi.T("brain.brain_label_add_link")),
            ("docs", "\uF15C", BrainUi.T("brain.brain_label_upload_doc")),
            ("availability", "\uF017", BrainUi.T("brain.avail_title")),
            ("products", "\uF466", BrainUi.T("brain.brain_section_products")),
            ("forms", "\uF46D", BrainUi.T("brain.brain_section_forms")),
        ];
        // Each button keeps its own section key. The card is looked up in _sections only when the
        // button is clicked.
        foreach (var (section, icon, label) in items)
        {
            var item = BrainUi.HBox(10);
            var ic = Ui.Fa(icon, 12.5); ic.AddCssClass("ory-bk-navicon");
            item.Append(ic);
            item.Append(Label.New(label));
            var b = Button.New();
            b.SetChild(item);
            b.AddCssClass("ory-bk-navitem");
            b.OnClicked += (_, _) => ScrollTo(_sections[section]);
            nav.Append(b);
        }
        return nav;
    }

    private void ScrollTo(Widget w)
    {
        // ComputeBounds returns false when the card has no computed bounds yet, and then nothing
        // scrolls. The y is relative to _content, so the 26 px top margin is added to reach the
        // scrolled child's coordinates, and 10 px is taken off to leave a gap. A card at y = 400
        // scrolls to 416. Max keeps the value from going negative.
        if (w.ComputeBounds(_content, out var b))
            _scroll.GetVadjustment().SetValue(System.Math.Max(0, b.GetY() + 26 - 10));   // content top margin
    }

    // The chat preview's empty state - a speech bubble, a title, a hint and an arrow down to the input.
    private static Widget EmptyPreview()
    {
        // Passed to BrainChat.Intro as the preview's content before anything has been asked.
        var empty = BrainUi.VBox(8);
        empty.AddCssClass("ory-bk-empty");
        var em = Label.New("💬"); em.AddCssClass("ory-bk-emoji"); empty.Append(em);
        var h = Ui.Label(BrainUi.T("brain.bp.emptyT"), "ory-bk-emptyt"); h.Xalign = 0.5f; empty.Append(h);
        var p = Ui.Label(BrainUi.T("brain.bp.emptyP"), "ory-bk-emptyp", true);
        p.Justify = Justification.Center; p.Xalign = 0.5f; empty.Append(p);
        var arrow = Ui.Label("↓", "ory-bk-arrow"); arrow.Xalign = 0.5f; empty.Append(arrow);
        return empty;
    }

    // MARK: Loading

    private async Task LoadAsync()
    {
        // The profile loads first and alone, so the invite can name the AI. If it fails, _profile
        // stays null and the default name remains.
        try { _profile = await _svc.ProfileAsync(); RefreshInvite(); }     // drives the invite (and the AI's name)
        catch (ApiException e) { System.Console.Error.WriteLine($"brain profile: {e.Message}"); }
        // The four section loads run concurrently, and each one catches its own ApiException.
        // Slots, products and forms redraw even after a failure. A failed knowledge load leaves
        // the links and document boxes empty.
        await Task.WhenAll(LoadKnowledgeAsync(), LoadSlotsAsync(), LoadProductsAsync(), LoadFormsAsync());
    }

    // MARK: Knowledge
    private async Task LoadKnowledgeAsync()
    {
        try
        {
            // One call returns the knowledge text, the links and the documents. Null lists become
            // empty, so the matching "none yet" message is drawn.
            var data = await _svc.KnowledgeAsync();
            BrainUi.SetText(_knowledge, data.Text ?? "");
            DrawLinks(data.Links ?? []);
            DrawDocs(data.Documents ?? []);
        }
        catch (ApiException e) { System.Console.Error.WriteLine($"brain knowledge: {e.Message}"); }
    }

    private Widget Knowledge()
    {
        var body = BrainUi.VBox();
        body.Append(BrainUi.SectionTitle("\uF518", BrainUi.T("brain.brain_section_knowledge")));
        body.Append(Ui.Label(BrainUi.T("brain.brain_label_custom_knowledge"), "ory-bk-label"));
        body.Append(BrainUi.Hint(BrainUi.T("brain.brain_hint_knowledge")));
        // The invite floats over it WITHOUT taking pointer events (otherwise an overlay sitting over a text
        // area would make it unreachable), and hides while the text area has focus or holds text.
        var (outer, tv) = BrainUi.Area("", 190);
        // Keeps the TextView so saving, improving, dictation and the character count all read the
        // same buffer.
        _knowledge = tv;
        var knowledgeBox = Gtk.Overlay.New();
        knowledgeBox.SetChild(outer);
        knowledgeBox.MarginTop = 6;
        _invite.SetJustify(Justification.Center);
        _invite.Xalign = 0.5f;
        _invite.MaxWidthChars = 52;
        var inviteBox = BrainUi.VBox(10);
        inviteBox.Halign = Align.Center; inviteBox.Valign = Align.Center;
        inviteBox.CanTarget = false;    // pointer events reach the text area underneath
        var mark = Label.New("📚");
        mark.AddCssClass("ory-bk-emoji");
        inviteBox.Append(mark);
        inviteBox.Append(_invite);
        knowledgeBox.AddOverlay(inviteBox);
        body.Append(knowledgeBox);
        // Shows the invite with the default AI name straight away. LoadAsync calls this again once
        // the profile arrives.
        RefreshInvite();

        // The invite shows only while the text area is empty and does not have focus. Typing hides
        // it, and clearing the text while focused leaves it hidden until focus leaves.
        void ToggleInvite() => inviteBox.SetVisible(BrainUi.TextOf(_knowledge).Length == 0 && !_knowledge.HasFocus);
        var focus = EventControllerFocus.New();
        // Focus hides the invite at once, even over an empty field.
        focus.OnEnter += (_, _) => inviteBox.SetVisible(false);
        focus.OnLeave += (_, _) => ToggleInvite();
        _knowledge.AddController(focus);
        var actions = BrainUi.HBox(8);
        actions.MarginTop = 10;
        var gen = BrainUi.Btn("\uE2CA", BrainUi.T("brain.fld.gen"));
        // ImproveAsync disables this button itself, so repeated clicks are ignored while a request
        // is running.
        gen.OnClicked += async (_, _) => await ImproveAsync(gen);
        // Add by voice too - it appends to the knowledge, then saves.
        var micBtn = BrainUi.Btn("\uF130", Strings.Get(L, "aix.fld.mic"));
        // Turns micBtn into a dictation button. The recording is transcribed through the API, the
        // resulting text goes to the callback below, and errors go to Toast.
        new DictateButton(micBtn, Strings.Get(L, "aix.fld.mic"), Strings.Get(L, "aix.fld.rec"),
            Strings.Get(L, "aix.fld.tr"), Strings.Get(L, "aix.fld.micerr"), Strings.Get(L, "aix.fld.trerr"),
            wav => Dictation.TranscribeTextAsync(Services.Api, wav), text =>
        {
            var cur = BrainUi.TextOf(_knowledge).Trim();
            // A new line joins the transcript to the trimmed existing text. For example, "Open
            // 9-5" plus "Closed Sundays" becomes "Open 9-5\nClosed Sundays". An empty field just
            // takes the transcript.
            var next = cur.Length > 0 ? cur + "\n" + text : text;
            // Clips the text to 5000 characters, then saves without awaiting. This Toast reports
            // the result.
            BrainUi.SetText(_knowledge, next.Length > 5000 ? next[..5000] : next);
            _ = SaveTextAsync();
        }, Toast);
        actions.Append(micBtn);
        actions.Append(gen);
        var live = BrainUi.HBox(0);
        live.SetHexpand(true);
        actions.Append(live);
        // Crossing the limit makes the number red.
        var count = Label.New("");
        count.AddCssClass("ory-bk-count");
        void UpdateCount()
        {
            // Counts characters in the buffer. Green up to 4000, amber from 4001 to 5000, red
            // above 5000. For example, 4200 characters show in amber.
            var n = BrainUi.TextOf(_knowledge).Length;
            var culture = L.Culture;
            var color = n > 5000 ? "#ef4444" : n > 4000 ? "#f59e0b" : "#16a34a";
            // The text is markup-escaped because SetMarkup parses it. The count uses the UI
            // culture's N0 format, so 4200 may appear as "4,200" or "4.200". The "/ 5 000" limit
            // is fixed text.
            count.SetMarkup($"<span foreground='{color}'>{GLib.Functions.MarkupEscapeText(n.ToString("N0", culture) + " " + BrainUi.T("brain.brain_chars"), -1)}</span>"
                          + $"   / 5 000 {GLib.Functions.MarkupEscapeText(BrainUi.T("brain.brain_chars"), -1)}");
        }
        UpdateCount();
        // Buffer changes include SetText calls from loading, dictation and improving, so the count
        // and the invite stay in step with programmatic edits too.
        _knowledge.GetBuffer().OnChanged += (_, _) => { UpdateCount(); ToggleInvite(); };
        actions.Append(count);
        body.Append(actions);
        var save = BrainUi.SaveBtn("\uF0C7", BrainUi.T("brain.brain_btn_save_knowledge"));
        save.MarginTop = 14;
        // Saves the whole text as it stands.
        save.OnClicked += async (_, _) => await SaveTextAsync();
        body.Append(save);
        return BrainUi.Card(body);
    }

    private void RefreshInvite()
    {
        var saved = _profile?.Profile?.AiName;
        // Uses the saved AI name when it is non-empty, otherwise the localized default. The name
        // replaces "{n}" in the invite text, and the result goes through BrainUi.Markup before
        // being set as markup.
        var name = saved is { Length: > 0 } ? saved : BrainUi.T("brain.ai");
        _invite.SetMarkup(BrainUi.Markup(BrainUi.T("brain.invite").Replace("{n}", name)));
    }

    private async Task SaveTextAsync()
    {
        // Sends the full buffer. A success toast or a generic error toast follows, and errors are
        // also logged.
        try { await _svc.SaveTextAsync(BrainUi.TextOf(_knowledge)); Toast(BrainUi.T("brain.brain_knowledge_saved")); }
        catch (ApiException e) { System.Console.Error.WriteLine($"brain save: {e.Message}"); Toast(BrainUi.T("brain.dash_toast_error")); }
    }

    private async Task ImproveAsync(Button gen)
    {
        // Expects gen's child to be a Box whose last child is a Label. A button built another way
        // would make the cast throw.
        gen.SetSensitive(false);
        var label = (Label)((Box)gen.GetChild()!).GetLastChild()!;
        label.SetText(BrainUi.T("brain.fld.think"));
        try
        {
            var name = _profile?.Profile;
            // Sends the current text, the AI and company names (empty strings when there is no
            // profile) and the UI language.
            var best = await _svc.ImproveAsync(BrainUi.TextOf(_knowledge), name?.AiName ?? "", name?.CompanyName ?? "", L);
            // An empty answer is turned into an ApiException, so it takes the same logged toast
            // path as a failed request.
            if (best.Length == 0) throw new ApiException(null, "empty");
            // The improved text is clipped to 5000 characters before it replaces the buffer.
            BrainUi.SetText(_knowledge, best.Length > 5000 ? best[..5000] : best);
            await SaveTextAsync();    // improving and saving is one action here
        }
        catch (ApiException e)
        {
            System.Console.Error.WriteLine($"brain improve: {e.Message}");
            Toast(BrainUi.T("brain.fld.generr"));
        }
        finally
        {
            // Runs on success and on failure, putting back the label and re-enabling the button.
            label.SetText(BrainUi.T("brain.fld.gen"));
            gen.SetSensitive(true);
        }
    }

    // MARK: Links

    private Widget Links()
    {
        var body = BrainUi.VBox();
        body.Append(BrainUi.SectionTitle("\uF0C1", BrainUi.T("brain.brain_label_add_link")));
        body.Append(BrainUi.Hint(BrainUi.T("brain.brain_hint_add_link")));
        // The manual add - one URL at a time.
        var row = BrainUi.HBox(8);
        row.MarginTop = 12;
        // An empty field with an example URL as its placeholder.
        var input = BrainUi.Field("", "https://yourwebsite.com/page");
        row.Append(input);
        var add = BrainUi.Btn("\uF067", BrainUi.T("brain.brain_btn_add_link"));
        // Trimmed empty input is ignored. The button stays disabled during the call. The server
        // returns the whole link list, which is redrawn. The input is cleared only on success.
        async Task AddAsync()
        {
            var url = input.GetText().Trim();
            if (url.Length == 0) return;
            add.SetSensitive(false);
            try
            {
                DrawLinks(await _svc.AddLinkAsync(url));
                input.SetText("");
                Toast(BrainUi.T("brain.brain_link_added"));
            }
            catch (ApiException e)
            {
                System.Console.Error.WriteLine($"brain link: {e.Message}");
                // A 402 Payment Required gets the links-limit message. Any other status gets the
                // generic error.
                Toast(e.Status == HttpStatusCode.PaymentRequired ? BrainUi.T("brain.brain_links_limit") : BrainUi.T("brain.dash_toast_error"));
            }
            finally { add.SetSensitive(true); }
        }
        add.OnClicked += async (_, _) => await AddAsync();
        input.OnActivate += async (_, _) => await AddAsync();   // Enter adds too
        row.Append(add);
        body.Append(row);
        // Discovering a whole site starts from the magnifier on each link row.
        _links.MarginTop = 12;
        body.Append(_links);
        return BrainUi.Card(body);
    }

    /// <summary>
    /// Clears and rebuilds every row from the given list. The add, remove and discover calls all
    /// pass their server response here.
    /// </summary>
    private void DrawLinks(IReadOnlyList<BrainLink> links)
    {
        BrainUi.Clear(_links);
        if (links.Count == 0) { _links.Append(BrainUi.Muted(BrainUi.T("brain.brain_no_links"))); return; }
        // Grouped by domain - a discovered site's pages fold under ONE
        // expandable row per domain with a count, instead of flooding the list flat.
        foreach (var (site, group) in BrainService.GroupBySite(links))
        {
            if (group.Count == 1)
            {
                // One page - a flat row, no fold.
                var url = group[0].Url;
                var discover = BrainUi.IconBtn("\uF00E", BrainUi.T("brain.brain_btn_discover_title"), false);
                discover.AddCssClass("discover");
                // Opens the discover dialog pre-filled with this URL. It is not awaited, so the
                // click returns at once.
                discover.OnClicked += (_, _) => _ = DiscoverAsync(url);
                var remove = BrainUi.IconBtn("\uF00D", BrainUi.T("brain.delete"), true);
                // Each row's RemoveOne captures its own url copy, and the list the server returns
                // replaces the whole drawing.
                async Task RemoveOne()
                {
                    try { DrawLinks(await _svc.RemoveLinkAsync(url)); }
                    catch (ApiException e)
                    {
                        System.Console.Error.WriteLine($"brain link remove: {e.Message}");
                        Toast(BrainUi.T("brain.dash_toast_error"));
                    }
                }
                remove.OnClicked += async (_, _) => await RemoveOne();
                var name = Ui.Label(url, "ory-bk-strong", true);   // already a full URL, shown as is
                name.SetWrapMode(Pango.WrapMode.Char);   // a long URL has no spaces - wrap it by character
                _links.Append(BrainUi.Item(name, discover, remove));
                continue;
            }
            // A domain with pages - a group card that lists every page,
            // each with its own remove, plus one to drop the whole domain.
            var scroll = ScrolledWindow.New();
            scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
            scroll.MaxContentHeight = 220;    // a discovered site can hold dozens of pages - scroll, don't let it grow without end
            scroll.PropagateNaturalHeight = true;
            var folded = BrainUi.VBox(2);
            foreach (var item in group)
            {
                var url = item.Url;
                var remove = BrainUi.IconBtn("\uF00D", BrainUi.T("brain.delete"), true);
                async Task RemoveOne()
                {
                    try { DrawLinks(await _svc.RemoveLinkAsync(url)); }
                    catch (ApiException e)
                    {
                        System.Console.Error.WriteLine($"brain link remove: {e.Message}");
                        Toast(BrainUi.T("brain.dash_toast_error"));
                    }
                }
                remove.OnClicked += async (_, _) => await RemoveOne();
                var path = Ui.Label(url, "ory-bk-small", true);   // a path is one string with no spaces - let it wrap
                path.SetWrapMode(Pango.WrapMode.Char);
                path.Hexpand = true;
                var pathRow = BrainUi.HBox(6);
                pathRow.AddCssClass("ory-bk-sublink");
                pathRow.Append(path);
                pathRow.Append(remove);
                folded.Append(pathRow);
            }
            scroll.SetChild(folded);
            var head = BrainUi.HBox(8);
            var chev = Ui.Fa("\uF077", 11, false);      // up while the list is open, down when it's folded
            var open = Ui.Fa("\uF0AC", 12.5); open.AddCssClass("ory-accent");
            head.Append(open);
            head.Append(Ui.Label(site, "ory-bk-strong", false));
            // The page count is formatted with the invariant culture, e.g. "12".
            head.Append(Ui.Label(group.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), "ory-bk-count-pill"));
            head.Append(chev);
            var fold = Button.New();
            fold.SetChild(head);
            fold.AddCssClass("flat");
            fold.Hexpand = true;
            fold.Halign = Align.Start;
            fold.OnClicked += (_, _) =>
            {
                var show = !scroll.GetVisible();
                scroll.SetVisible(show);
                chev.SetMarkup(Ui.FaMarkup(show ? "\uF077" : "\uF078", 11, false));
            };
            var removeAll = BrainUi.IconBtn("\uF00D", BrainUi.T("brain.removeLinks"), true);   // remove the whole domain
            // The URLs are copied into a list when drawn, so the remove-all click sends exactly
            // the pages shown in this card.
            var urls = group.Select(i => i.Url).ToList();
            removeAll.OnClicked += async (_, _) => await RemoveLinksAsync(urls);
            var top = BrainUi.HBox(8);
            top.Append(fold);
            top.Append(removeAll);
            var card = BrainUi.VBox(6);
            card.AddCssClass("ory-bk-item");
            card.Append(top);
            card.Append(scroll);
            _links.Append(card);
        }
    }

    private async Task RemoveLinksAsync(IReadOnlyList<string> urls)
    {
        try
        {
            // A single URL uses the one-link endpoint and any other count uses the bulk endpoint.
            // Only the bulk case shows a confirmation toast.
            var links = urls.Count == 1
                ? await _svc.RemoveLinkAsync(urls[0])
                : await _svc.RemoveLinksAsync(urls);
            DrawLinks(links);
            if (urls.Count > 1) Toast(BrainUi.T("brain.brain_deleted"));
        }
        catch (ApiException e)
        {
            System.Console.Error.WriteLine($"brain link remove: {e.Message}");
            Toast(BrainUi.T("brain.dash_toast_error"));
        }
    }

    // "Discover" - crawl the site, pick which pages to add. Opened from the magnifier on a link row
    // with that link. Add Selected adds them as links.
    private async Task DiscoverAsync(string start)
    {
        // The search field starts with the link the dialog was opened from.
        var url = BrainUi.Field(start, "https://example.com");
        var search = BrainUi.Btn("\uF00E", BrainUi.T("brain.brain_discover_search"));
        var status = Ui.Label("", "ory-bk-hint", true);
        var countLabel = Ui.Label("", "ory-bk-hint");
        countLabel.Hexpand = true;
        var checks = BrainUi.VBox(2);
        var source = Ui.Label("", "ory-bk-hint", true);
        var credit = Ui.Label("", "ory-bk-warntext", true);    // the AI-credit note for the picked pages
        // Select / Deselect all live in the RESULTS part of the dialog, not up by the URL
        // box - they only matter once pages have been found.
        var selectAll = BrainUi.Btn("", BrainUi.T("brain.brain_discover_select_all"));
        var deselectAll = BrainUi.Btn("", BrainUi.T("brain.brain_discover_deselect_all"));
        var results = BrainUi.VBox(8);
        results.SetVisible(false);
        var toolbar = BrainUi.HBox(8);
        toolbar.Append(countLabel);
        toolbar.Append(selectAll);
        toolbar.Append(deselectAll);
        results.Append(toolbar);
        var list = ScrolledWindow.New();
        // The list scrolls on its own - capped so the dialog stays small, and growing to fit up to
        // that cap so a short result doesn't leave a gap.
        list.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        list.MaxContentHeight = 320;
        list.PropagateNaturalHeight = true;
        list.SetChild(checks);
        list.AddCssClass("ory-bk-areabox");
        results.Append(list);
        results.Append(source);
        results.Append(credit);
        var body = BrainUi.HBox(8);
        body.Append(url);
        body.Append(search);
        var content = BrainUi.VBox(12);
        content.SetSizeRequest(520, -1);
        content.Append(BrainUi.Hint(BrainUi.T("brain.brain_discover_hint")));
        content.Append(body);
        content.Append(status);
        content.Append(results);
        // The dialog's "add" response is disabled until a search finds pages, and closing the
        // dialog counts as "cancel".
        var dlg = Adw.AlertDialog.New(BrainUi.T("brain.brain_discover_title"), null);
        dlg.SetExtraChild(content);
        dlg.AddResponse("cancel", BrainUi.T("brain.brain_discover_cancel"));
        dlg.AddResponse("add", BrainUi.T("brain.brain_discover_add_selected"));
        dlg.SetResponseAppearance("add", ResponseAppearance.Suggested);
        dlg.SetResponseEnabled("add", false);
        dlg.SetCloseResponse("cancel");

        // Pairs each check box with the discovered page it stands for. It is cleared at the start
        // of every search.
        var found = new List<(CheckButton Box, DiscoveredUrl Item)>();
        // One shared toggle handler, created on first use and attached to every check box.
        GObject.SignalHandler<CheckButton>? onToggle = null;
        void UpdateSelected()
        {
            // Counts checked boxes. With 12 found and 3 unticked, the button reads "Add Selected
            // (9)" and stays enabled. At 0 it is disabled.
            var n = found.Count(f => f.Box.GetActive());
            dlg.SetResponseLabel("add", $"{BrainUi.T("brain.brain_discover_add_selected")} ({n})");
            dlg.SetResponseEnabled("add", n > 0);
            // The credit note names how many pages are picked.
            credit.SetText(BrainUi.T("brain.brain_link_credit_note").Replace("{n}", n.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        async Task RunAsync()
        {
            // Empty input does nothing. Before any await, the old results, check boxes and found
            // list are dropped and "add" is disabled, so picks from an earlier search cannot be
            // added.
            var raw = url.GetText().Trim();
            if (raw.Length == 0) return;
            search.SetSensitive(false);
            status.SetText(BrainUi.T("brain.brain_discover_searching"));
            results.SetVisible(false);
            found.Clear();
            BrainUi.Clear(checks);
            dlg.SetResponseEnabled("add", false);
            try
            {
                var result = await _svc.DiscoverAsync(raw);
                var list = result.Urls ?? [];
                // No pages: shows the "none found" status and leaves the results hidden. The
                // finally block still re-enables search.
                if (list.Count == 0) { status.SetText(BrainUi.T("brain.brain_discover_none_found")); return; }
                status.SetText("");
                countLabel.SetText($"{list.Count} {BrainUi.T("brain.brain_discover_urls_found")}");
                // Names how the pages were found, sitemap or scrape, and appends " - " plus the
                // sitemap URL only when both Source and SitemapUrl are non-empty.
                source.SetText((result.Source == "sitemap" ? BrainUi.T("brain.brain_discover_via_sitemap")
                              : result.Source == "scrape" ? BrainUi.T("brain.brain_discover_via_scrape") : "")
                              + (string.IsNullOrEmpty(result.SitemapUrl) || string.IsNullOrEmpty(result.Source) ? "" : " - " + result.SitemapUrl));
                foreach (var item in list)
                {
                    var check = CheckButton.New();
                    var row = BrainUi.VBox(0);
                    // The row title falls back to the URL when a page has no label.
                    var title = Ui.Label(item.Label ?? item.Url, "ory-bk-small", true);
                    title.SetWrapMode(Pango.WrapMode.Char);   // a title is often one string with no spaces - let it wrap
                    row.Append(title);
                    var path = Ui.Label(item.Url, "ory-bk-tiny", true);
                    path.SetWrapMode(Pango.WrapMode.Char);
                    row.Append(path);
                    check.SetChild(row);
                    // Every found page starts ticked, so "add" offers all of them until some are
                    // unticked.
                    check.SetActive(true);
                    onToggle ??= (_, _) => UpdateSelected();
                    check.OnToggled += onToggle;
                    found.Add((check, item));
                    checks.Append(check);
                }
                results.SetVisible(true);
                // Runs once after the list is built, because SetActive(true) on the new boxes is
                // not counted one by one here.
                UpdateSelected();
            }
            catch (ApiException e)
            {
                System.Console.Error.WriteLine($"brain discover: {e.Message}");
                status.SetText(BrainUi.T("brain.dash_toast_error"));
            }
            finally { search.SetSensitive(true); }
        }
        search.OnClicked += async (_, _) => await RunAsync();
        url.OnActivate += async (_, _) => await RunAsync();
        selectAll.OnClicked += (_, _) => found.ForEach(f => f.Box.SetActive(true));
        deselectAll.OnClicked += (_, _) => found.ForEach(f => f.Box.SetActive(false));
        dlg.OnResponse += async (_, e) =>
        {
            // Only "add" does anything. It sends the ticked items in list order.
            if (e.Response != "add") return;
            var picked = found.Where(f => f.Box.GetActive()).Select(f => f.Item).ToList();
            try
            {
                var was = await _svc.AddLinksAsync(picked);
                DrawLinks(was.Links ?? []);
                // The server's Added count, 0 when null, goes in the toast, and its returned link
                // list is redrawn.
                Toast($"{was.Added ?? 0} {BrainUi.T("brain.brain_discover_links_added")}");
            }
            catch (ApiException e2)
            {
                System.Console.Error.WriteLine($"brain bulk links: {e2.Message}");
                Toast(e2.Status == HttpStatusCode.PaymentRequired ? BrainUi.T("brain.brain_links_limit") : BrainUi.T("brain.dash_toast_error"));
            }
        };
        dlg.Present(_toasts);
        // The dialog is shown first, and then a pre-filled URL is searched at once. An empty start
        // waits for the user.
        if (start.Length > 0) await RunAsync();
    }

    // MARK: Documents

    private Widget Docs()
    {
        var body = BrainUi.VBox();
        body.Append(BrainUi.SectionTitle("\uF15C", BrainUi.T("brain.brain_label_upload_doc")));
        body.Append(BrainUi.Hint(BrainUi.T("brain.brain_hint_doc")));
        var up = BrainUi.Btn("\uF093", BrainUi.T("brain.brain_btn_upload_doc"));
        up.MarginTop = 12;
        up.OnClicked += async (_, _) =>
        {
            // Opens a file picker filtered to the document types. Cancelling gives no path and
            // returns before anything is disabled.
            var picked = await BrainUi.PickAsync(up, "PDF, DOCX, TXT", BrainService.DocumentTypes);
            if (picked.FirstOrDefault() is not { } path) return;
            up.SetSensitive(false);
            try
            {
                var bytes = await File.ReadAllBytesAsync(path);
                // The whole file is read before its size is checked. Anything over 25 MiB
                // (26,214,400 bytes) is refused with a toast, and finally re-enables the button.
                if (bytes.LongLength > 25L * 1024 * 1024) { Toast(BrainUi.T("brain.docTooBig")); return; }
                // Only the bare file name is sent with the bytes. The server returns the full
                // document list.
                var docs = await _svc.UploadDocumentAsync(System.IO.Path.GetFileName(path), bytes);
                DrawDocs(docs);
                Toast(BrainUi.T("brain.brain_doc_uploaded"));
            }
            catch (ApiException e)
            {
                System.Console.Error.WriteLine($"brain doc: {e.Message}");
                Toast(ErrorText(e, BrainUi.T("brain.brain_upload_error")));
            }
            catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
            {
                System.Console.Error.WriteLine($"brain doc read: {e.Message}");
                Toast(BrainUi.T("brain.brain_upload_error"));
            }
            finally { up.SetSensitive(true); }
        };
        body.Append(up);
        _docs.MarginTop = 12;
        body.Append(_docs);
        return BrainUi.Card(body);
    }

    private void DrawDocs(IReadOnlyList<BrainDocument> docs)
    {
        // Rebuilt from scratch on each call, with the "no documents" message when the list is
        // empty.
        BrainUi.Clear(_docs);
        if (docs.Count == 0) { _docs.Append(BrainUi.Muted(BrainUi.T("brain.brain_no_docs"))); return; }
        foreach (var doc in docs)
        {
            var name = BrainUi.VBox();
            var nameRow = BrainUi.HBox(6);
            var icon = Ui.Fa("\uF15B", 12); icon.AddCssClass("ory-accent");
            nameRow.Append(icon);
            // Shows the uploaded name when present, otherwise the stored file name.
            nameRow.Append(Ui.Label(doc.OriginalName ?? doc.FileName, "ory-bk-strong", true));
            name.Append(nameRow);
            // Size in whole KB, e.g. 3000 bytes gives "3 KB". A null or 0 size shows no size line.
            if (doc.Size is > 0) name.Append(Ui.Label($"{System.Math.Round(doc.Size.Value / 1024.0)} KB", "ory-bk-hint"));
            var remove = BrainUi.IconBtn("\uF00D", BrainUi.T("brain.delete"), true);
            // Removal goes by the stored FileName, not by the name shown.
            var file = doc.FileName;
            async Task RemoveOne()
            {
                try { DrawDocs(await _svc.RemoveDocumentAsync(file)); }
                catch (ApiException e)
                {
                    System.Console.Error.WriteLine($"brain doc remove: {e.Message}");
                    Toast(BrainUi.T("brain.dash_toast_error"));
                }
            }
            remove.OnClicked += async (_, _) => await RemoveOne();
            _docs.Append(BrainUi.Item(name, remove));
        }
    }

    // MARK: Availability

    // Indexed 1-7 (Monday to Sunday); slot 0 is unused.
    private static string[] DayNames => ["", BrainUi.T("brain.day_mon_short"), BrainUi.T("brain.day_tue_short"),
        BrainUi.T("brain.day_wed_short"), BrainUi.T("brain.day_thu_short"), BrainUi.T("brain.day_fri_short"),
        BrainUi.T("brain.day_sat_short"), BrainUi.T("brain.day_sun_short")];

    /// <summary>
    /// The add button opens an empty slot card. The card appears between the button and the list.
    /// </summary>
    private Widget Availability()
    {
        var body = BrainUi.VBox();
        body.Append(BrainUi.SectionTitle("\uF017", BrainUi.T("brain.avail_title")));
        body.Append(BrainUi.Hint(BrainUi.T("brain.avail_subtitle")));
        _addSlot = BrainUi.Btn("\uF067", BrainUi.T("brain.avail_add"), false);
        _addSlot.MarginTop = 12;
        _addSlot.OnClicked += (_, _) => SlotForm(null);
        body.Append(_addSlot);
        body.Append(_slotForm);
        _slots.MarginTop = 16;
        body.Append(_slots);
        return BrainUi.Card(body);
    }

    private async Task LoadSlotsAsync()
    {
        // A failed load keeps the previous list. The list is redrawn in both cases.
        try { _slotList = await _svc.SlotsAsync(); }
        catch (ApiException e) { System.Console.Error.WriteLine($"brain slots: {e.Message}"); }
        DrawSlots();
    }

    private static Label DayPill(string text, bool on)
    {
        var pill = Label.New(text);
        pill.AddCssClass("ory-bk-day");
        // The "on" CSS class marks a day the slot covers.
        if (on) pill.AddCssClass("on");
        return pill;
    }

    private void DrawSlots()
    {
        BrainUi.Clear(_slots);
        if (_slotList.Count == 0) { _slots.Append(BrainUi.Muted(BrainUi.T("brain.avail_empty"))); return; }
        foreach (var slot in _slotList)
        {
            var info = BrainUi.VBox(5);
            var title = Label.New("");
            title.Xalign = 0;
            title.Wrap = true;   // a long label would otherwise widen the window
            title.AddCssClass("ory-bk-strong");
            // The time range is set in a blue span and the optional label follows it, both
            // escaped, e.g. "08:00 - 10:00 - Morning".
            title.SetMarkup($"<span foreground='#4f6ff5'>{GLib.Functions.MarkupEscapeText($"{slot.StartTime} - {slot.EndTime}", -1)}</span>" +
                            (string.IsNullOrEmpty(slot.Label) ? "" : GLib.Functions.MarkupEscapeText($" - {slot.Label}", -1)));
            info.Append(title);
            // DaysOf turns the stored days into day numbers matching DayNames, 1 to 7. Seven
            // entries show one "all days" pill; otherwise all seven pills appear with the chosen
            // ones marked.
            var days = BrainService.DaysOf(slot.Days);
            var pills = BrainUi.HBox(4);
            if (days.Count == 7) pills.Append(DayPill(BrainUi.T("brain.avail_days_all"), true));
            else for (int day = 1; day <= 7; day++) pills.Append(DayPill(DayNames[day], days.Contains(day)));
            info.Append(pills);
            if (!string.IsNullOrEmpty(slot.AiInstruction)) info.Append(Ui.Label(slot.AiInstruction, "ory-bk-hint", true));
            var id = slot.Id;
            var edit = BrainUi.IconBtn("\uF044", BrainUi.T("brain.edit"), false, round: true);
            // The slot is looked up by id in the current list at click time. If the id is gone,
            // null opens an empty create card.
            edit.OnClicked += (_, _) => SlotForm(_slotList.FirstOrDefault(x => x.Id == id));
            var remove = BrainUi.IconBtn("\uF2ED", BrainUi.T("brain.delete"), true, round: true);
            remove.OnClicked += async (_, _) =>
            {
                // The confirmation names the slot by its label, or by "start-end" when it has
                // none.
                var text = string.IsNullOrEmpty(slot.Label) ? $"{slot.StartTime}-{slot.EndTime}" : slot.Label;
                if (!await BrainUi.ConfirmAsync(_toasts, BrainUi.T("brain.delSlot").Replace("{x}", text), BrainUi.T("brain.delete"))) return;
                // After the delete, the whole slot list is reloaded rather than the one row being
                // removed.
                try { await _svc.DeleteSlotAsync(id); await LoadSlotsAsync(); }
                catch (ApiException e)
                {
                    System.Console.Error.WriteLine($"brain slot delete: {e.Message}");
                    Toast(BrainUi.T("brain.dash_toast_error"));
                }
            };
            _slots.Append(BrainUi.Item(info, edit, remove));
        }
    }

    // MARK: Slot form

    // A 24 h time as "HH : mm" spin buttons - hours 0-23, minutes 0-59, zero-padded, wrapping around.
    // Returns the widget and a closure that reads the time back as "HH:mm".
    private static (Widget Widget, System.Func<string> Get) Time(string? value)
    {
        // 08:00 is used when the value is null, empty or not exact "HH:mm", e.g. "abc".
        int h = 8, m = 0;
        if (System.TimeOnly.TryParseExact(value ?? "", "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t)) { h = t.Hour; m = t.Minute; }
        var hs = SpinButton.NewWithRange(0, 23, 1); hs.SetValue(h);
        var ms = SpinButton.NewWithRange(0, 59, 1); ms.SetValue(m);
        foreach (var s in new[] { hs, ms })
        {
            // Wrapping lets 59 step up to 0, and 23 to 0.
            s.SetWrap(true);
            s.SetWidthChars(2);
            // Returning true tells GTK the text has been set here, so it shows "07" instead of
            // "7".
            s.OnOutput += (sp, _) => { sp.SetText(((int)sp.GetValue()).ToString("00", System.Globalization.CultureInfo.InvariantCulture)); return true; };
        }
        var box = BrainUi.HBox(6);
        box.Append(hs);
        box.Append(Label.New(":"));
        box.Append(ms);
        // Reads the spins at call time, e.g. 9 and 5 give "09:05".
        return (box, () => $"{(int)hs.GetValue():00}:{(int)ms.GetValue():00}");
    }

    // The create/edit card for one availability slot.
    private void SlotForm(Slot? slot)
    {
        // A new slot starts at 08:00-10:00.
        var (startWidget, getStart) = Time(slot?.StartTime ?? "08:00");
        var (endWidget, getEnd) = Time(slot?.EndTime ?? "10:00");
        var label = BrainUi.Field(slot?.Label, BrainUi.T("brain.avail_ph_label"));
        var (instrOuter, instr) = BrainUi.Area(slot?.AiInstruction, 90);
        // Indexed by day number like DayNames, so index 0 is never set.
        var on = new bool[8];
        var selected = BrainService.DaysOf(slot?.Days);
        var days = BrainUi.HBox(6);
        for (int i = 1; i <= 7; i++)
        {
            // A copy of i for the closures. Otherwise every chip would see the final loop value.
            var day = i;
            on[day] = selected.Contains(day);
            var c = Button.NewWithLabel(DayNames[day]);
            c.AddCssClass("ory-dash-chip");
            if (on[day]) c.AddCssClass("on");
            c.OnClicked += (_, _) =>
            {
                on[day] = !on[day];
                // Flips the day and keeps the chip's "on" class in step with the on array.
                if (on[day]) c.AddCssClass("on"); else c.RemoveCssClass("on");
            };
            days.Append(c);
        }
        var times = BrainUi.HBox(12);
        times.SetHomogeneous(true);
        var fromBox = BrainUi.VBox();
        fromBox.Append(BrainUi.Label(BrainUi.T("brain.avail_start")));
        fromBox.Append(startWidget);
        var toBox = BrainUi.VBox();
        toBox.Append(BrainUi.Label(BrainUi.T("brain.avail_end")));
        toBox.Append(endWidget);
        times.Append(fromBox);
        times.Append(toBox);
        var save = BrainUi.SaveBtn("\uF0C7", BrainUi.T("brain.avail_save"));
        var cancel = BrainUi.Btn("", BrainUi.T("brain.avail_cancel"), false);
        var actions = BrainUi.HBox(8);
        actions.MarginTop = 14;
        actions.Append(save);
        actions.Append(cancel);
        var body = BrainUi.VBox();
        body.Append(times);
        body.Append(BrainUi.Label(BrainUi.T("brain.avail_label")));
        body.Append(label);
        body.Append(BrainUi.Label(BrainUi.T("brain.avail_days")));
        body.Append(days);
        body.Append(BrainUi.Hint(BrainUi.T("brain.avail_days_hint")));
        body.Append(BrainUi.Label(BrainUi.T("brain.avail_instruction")));
        body.Append(instrOuter);
        body.Append(actions);
        void Back()
        {
            BrainUi.Clear(_slotForm);
            _addSlot.SetVisible(true);
        }
        // Opening any slot card replaces one that is already open, dropping its unsaved input.
        BrainUi.Clear(_slotForm);
        _slotForm.Append(BrainUi.FormBox(body));
        _addSlot.SetVisible(false);
        cancel.OnClicked += (_, _) => Back();
        save.OnClicked += async (_, _) =>
        {
            var instruction = BrainUi.TextOf(instr).Trim();
            // The AI instruction is required. An empty one stops the save and puts focus on it.
            if (instruction.Length == 0) { Toast(BrainUi.T("brain.avail_instruction_required")); instr.GrabFocus(); return; }
            // The days are collected in order 1 to 7 from the toggled chips and turned into text
            // by DaysText.
            var data = new SlotIn(getStart(), getEnd(), label.GetText().Trim(), instruction,
                BrainService.DaysText(Enumerable.Range(1, 7).Where(d => on[d])));
            save.SetSensitive(false);
            try
            {
                // Passes the edited slot's id, or null for a new slot.
                await _svc.SaveSlotAsync(slot?.Id, data);
                // The card closes only on success. A failure keeps it open with its input and
                // re-enables save.
                Back();
                await LoadSlotsAsync();
            }
            catch (ApiException e)
            {
                System.Console.Error.WriteLine($"brain slot save: {e.Message}");
                Toast(BrainUi.T("brain.dash_toast_error"));
            }
            finally { save.SetSensitive(true); }
        };
    }

    // MARK: Products

    private Widget Products()
    {
        var body = BrainUi.VBox();
        body.Append(BrainUi.SectionTitle("\uF466", BrainUi.T("brain.brain_section_products")));
        var add = BrainUi.Btn("\uF067", BrainUi.T("brain.brain_btn_add_product"));
        // Opens a new product card when none is open, otherwise closes whatever product card is
        // open, edit cards included.
        add.OnClicked += (_, _) => { if (_productForm.GetFirstChild() == null) ProductForm(null); else BrainUi.Clear(_productForm); };
        body.Append(add);
        body.Append(_productForm);
        _products.MarginTop = 16;
        body.Append(_products);
        return BrainUi.Card(body);
    }

    private async Task LoadProductsAsync()
    {
        try { _productList = await _svc.ProductsAsync(); }
        catch (ApiException e) { System.Console.Error.WriteLine($"brain products: {e.Message}"); }
        DrawProducts();
    }

    private void DrawProducts()
    {
        BrainUi.Clear(_products);
        if (_productList.Count == 0) { _products.Append(BrainUi.Muted(BrainUi.T("brain.brain_no_products"))); return; }
        foreach (var product in _productList)
        {
            var text = BrainUi.VBox(2);
            var thumbs = BrainUi.HBox(4);
            // At most the first three gallery images are shown as 42 px thumbnails, then a play
            // icon if there is a video URL.
            foreach (var image in product.Gallery.Take(3)) thumbs.Append(BrainUi.Picture(image.Url, 42));
            if (!string.IsNullOrEmpty(product.VideoUrl))
            {
                var play = Ui.Fa("\uF144", 22);
                play.AddCssClass("ory-bk-video");
                thumbs.Append(play);
            }
            // The thumbnail row is added only when it has something in it.
            if (thumbs.GetFirstChild() is not null) { thumbs.MarginBottom = 4; text.Append(thumbs); }
            text.Append(Ui.Label(product.Name ?? "", "ory-bk-strong"));
            text.Append(Ui.Label(BrainService.PriceText(product), "ory-bk-price"));
            if (!string.IsNullOrEmpty(product.Description)) text.Append(Ui.Label(product.Description, "ory-bk-hint", true));
            // Whether the AI is free to put this forward on its own or only offers it when asked.
            text.Append(Ui.Label(product.AiAutoOffer == true ? "🤖 " + BrainUi.T("brain.brain_auto_offer_on") : BrainUi.T("brain.brain_auto_offer_off"), "ory-bk-hint"));
            var id = product.Id;
            var edit = BrainUi.IconBtn("\uF044", BrainUi.T("brain.edit"), false, round: true);
            // The product is looked up by id at click time, so the card shows the latest loaded
            // data.
            edit.OnClicked += (_, _) => ProductForm(_productList.FirstOrDefault(x => x.Id == id));
            var remove = BrainUi.IconBtn("\uF1F8", BrainUi.T("brain.delete"), true);
            remove.OnClicked += async (_, _) =>
            {
                if (!await BrainUi.ConfirmAsync(_toasts, BrainUi.T("brain.delProduct"), BrainUi.T("brain.delete"))) return;
                try
                {
                    // Delete, reload and then toast. A failure at either step gives the generic
                    // error instead.
                    await _svc.DeleteProductAsync(id);
                    await LoadProductsAsync();
                    Toast(BrainUi.T("brain.brain_deleted"));
                }
                catch (ApiException e)
                {
                    System.Console.Error.WriteLine($"brain product delete: {e.Message}");
                    Toast(BrainUi.T("brain.dash_toast_error"));
                }
            };
            _products.Append(BrainUi.Item(text, edit, remove));
        }
    }

    // The create/edit card for one product - null to create, else editing that product.
    private void ProductForm(Product? product)
    {
        // Null while creating. After the first successful save it takes the new id, so image,
        // video and later saves refer to that product.
        var editing = product?.Id;
        // Gallery state lives OUTSIDE DrawGallery so the images added in one pass survive the
        // redraw. 3 images max per product.
        List<ProductImage> current = product == null ? [] : product.Gallery.ToList();
        // Used only while the product has no id: images queue here and are uploaded after the
        // product is saved.
        var pendingImages = new List<Pending>();   // not saved yet - saved with the product
        // The server's video URL. Download, removal and upload all update it.
        var currentVideo = product?.VideoUrl;
        // A video picked before the product exists, uploaded after save.
        Pending? pendingVideo = null;

        var name = BrainUi.Field(product?.Name, BrainUi.T("brain.brain_ph_product_name"));
        var (descWidget, desc) = BrainUi.Area(product?.Description, 64);
        // The price is shown with the invariant culture, e.g. 19.9 as "19.9".
        var price = BrainUi.Field(product?.Price?.ToString(System.Globalization.CultureInfo.InvariantCulture), "0.00");
        price.SetInputPurpose(InputPurpose.Number);
        var currency = DropDown.NewFromStrings(BrainService.Currencies.Select(BrainService.CurrencyLabel).ToArray());
        // Selects the product's currency. A missing currency uses "USD", and a currency not in the
        // list has index -1, which is raised to 0.
        currency.SetSelected((uint)System.Math.Max(0, System.Array.IndexOf(BrainService.Currencies, product?.Currency ?? "USD")));
        var link = BrainUi.Field(product?.PaymentLink, "https://...");
        var category = BrainUi.Field(product?.Category, BrainUi.T("brain.brain_ph_category"));
        var auto = Switch.New();
        // New products default to auto-offer on.
        auto.SetActive(product?.AiAutoOffer ?? true);
        auto.SetValign(Align.Center);
        var gallery = BrainUi.HBox(8);
        var addImage = BrainUi.Btn("\uF03E", BrainUi.T("brain.brain_btn_add_image"));
        var videoBox = BrainUi.VBox(8);
        var addVideo = BrainUi.Btn("\uF03D", BrainUi.T("brain.brain_btn_upload_video"));

        // MARK: gallery
        void DrawGallery()
        {
            // Redraws saved images first, then the queued ones. Each gets a remove button.
            BrainUi.Clear(gallery);
            foreach (var image in current)
            {
                var pic = BrainUi.Picture(image.Url, 80);
                var imageId = image.Id;
                async Task RemoveImage()
                {
                    // Saved images exist only when editing. Removing one sends the product id and
                    // image id, and the server's product replaces both the gallery and the list
                    // entry.
                    if (editing is null) return;
                    try
                    {
                        var was = await _svc.RemoveImageAsync(editing, imageId);
                        current = was.Images ?? [];
                        Replace(was);
                        DrawGallery();
                    }
                    catch (ApiException e)
                    {
                        System.Console.Error.WriteLine($"brain image remove: {e.Message}");
                        Toast(BrainUi.T("brain.dash_toast_error"));
                    }
                }
                gallery.Append(Overlay(pic, BrainUi.T("brain.removeImage"), RemoveImage));
            }
            // Queued images preview straight from their local files, slightly faded. Removing one
            // just drops it from the queue.
            foreach (var img in pendingImages.ToList())
            {
                var pic = Gtk.Picture.NewForFilename(img.Path);
                pic.SetSizeRequest(80, 80);
                pic.SetContentFit(ContentFit.Cover);
                pic.SetCanShrink(true);
                pic.AddCssClass("ory-bk-thumb");
                pic.SetOpacity(0.85);
                Task RemovePending()
                {
                    pendingImages.Remove(img);
                    DrawGallery();
                    return Task.CompletedTask;
                }
                gallery.Append(Overlay(pic, BrainUi.T("brain.removeImage"), RemovePending));
            }
            gallery.SetVisible(gallery.GetFirstChild() != null);
            // The add button hides once saved plus queued images reach 3, e.g. 2 saved and 1
            // queued.
            addImage.SetVisible(current.Count + pendingImages.Count < 3);
        }

        async Task AddImageAsync()
        {
            // Multi-select - one pick can add up to the 3-image cap in one go; anything over is skipped with a toast
            var paths = await BrainUi.PickAsync(addImage, "JPG, PNG, WebP, GIF", BrainService.ImageTypes, multiple: true);
            foreach (var path in paths)
            {
                var fileName = System.IO.Path.GetFileName(path);
                // The cap is checked before each file. With 1 saved image and 4 picked, two are
                // added, then the third hits the limit, shows the toast and ends the loop.
                if (current.Count + pendingImages.Count >= 3) { Toast(BrainUi.T("brain.brain_max_images").Replace("{n}", 3.ToString(System.Globalization.CultureInfo.InvariantCulture))); break; }
                byte[] bytes;
                // A file that cannot be read is skipped with a toast naming it, and the loop moves
                // on.
                try { bytes = await File.ReadAllBytesAsync(path); }
                catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
                {
                    System.Console.Error.WriteLine($"brain image read: {e.Message}");
                    Toast(BrainUi.T("brain.brain_upload_error") + $" ({fileName})");
                    continue;
                }
                // Images over 3 MiB (3,145,728 bytes) are skipped with a toast naming the file.
                if (bytes.LongLength > 3L * 1024 * 1024) { Toast(BrainUi.T("brain.brain_image_too_large").Replace("{mb}", 3.ToString(System.Globalization.CultureInfo.InvariantCulture)) + $" ({fileName})"); continue; }
                // A new product queues the image. An existing one uploads it now and takes the
                // gallery the server returns.
                if (editing is null) pendingImages.Add(new Pending(fileName, path, bytes));
                else
                {
                    try
                    {
                        var was = await _svc.AddImageAsync(editing, fileName, bytes);
                        current = was.Images ?? [];
                        Replace(was);
                    }
                    catch (ApiException e)
                    {
                        System.Console.Error.WriteLine($"brain image: {e.Message}");
                        Toast(ErrorText(e, BrainUi.T("brain.brain_upload_error")));
                    }
                }
            }
            // Redraws once after the whole pick, including any partial results.
            DrawGallery();
        }

        // MARK: video
        async Task DrawVideoAsync()
        {
            BrainUi.Clear(videoBox);
            // A queued local video comes before the saved one.
            var source = pendingVideo?.Path;
            if (source is null && currentVideo is { Length: > 0 })
            {
                var url = currentVideo;
                try
                {
                    // The saved video is cached in the temp folder under "telronex-video-" plus
                    // the last segment of its URL path. An existing file there is reused without
                    // downloading again.
                    source = System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(),
                        "telronex-video-" + System.IO.Path.GetFileName(new Uri(BrainUi.Abs(url).ToString()).LocalPath));
                    if (!File.Exists(source)) await File.WriteAllBytesAsync(source, await BrainUi.Http.BytesAsync(BrainUi.Abs(url).ToString()));
                }
                catch (System.Exception e) when (e is ApiException or System.IO.IOException)
                {
                    System.Console.Error.WriteLine($"brain video load: {e.Message}");
                    // A failed download shows no player, so the upload button shows instead.
                    source = null;
                }
            }
            if (source != null)
            {
                // Plays from the local file, which is the queued video or the cached download.
                var media = Media.NewForFilename(source);
                media.SetSizeRequest(320, 180);
                media.SetHalign(Align.Start);
                async Task RemoveVideo()
                {
                    // Once the product is saved its video lives on the server and is removed there;
                    // a video not uploaded yet is only dropped from the form.
                    if (editing is not null && pendingVideo is null)
                    {
                        try
                        {
                            var was = await _svc.RemoveVideoAsync(editing);
                            currentVideo = was.VideoUrl;
                            Replace(was);
                        }
                        catch (ApiException e)
                        {
                            System.Console.Error.WriteLine($"brain video remove: {e.Message}");
                            Toast(BrainUi.T("brain.dash_toast_error"));
                            return;
                        }
                    }
                    // Drops any queued video and redraws. After a server removal, the video URL
                    // comes from the returned product.
                    pendingVideo = null;
                    await DrawVideoAsync();
                }
                videoBox.Append(Overlay(media, BrainUi.T("brain.removeVideo"), RemoveVideo));
            }
            // The upload button shows only when there is nothing to play.
            addVideo.SetVisible(source == null);
        }

        async Task AddVideoAsync()
        {
            var paths = await BrainUi.PickAsync(addVideo, "MP4, WebM, MOV", BrainService.VideoTypes);
            if (paths.FirstOrDefault() is not { } path) return;
            byte[] bytes;
            try { bytes = await File.ReadAllBytesAsync(path); }
            catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
            {
                System.Console.Error.WriteLine($"brain video read: {e.Message}");
                Toast(BrainUi.T("brain.brain_upload_error"));
                return;
            }
            // Videos over 16 MiB (16,777,216 bytes) are refused with a toast.
            if (bytes.LongLength > 16L * 1024 * 1024) { Toast(BrainUi.T("brain.brain_video_too_large").Replace("{mb}", 16.ToString(System.Globalization.CultureInfo.InvariantCulture))); return; }
            // A new product has no id yet - the video is uploaded after save, with the product.
            var fileName = System.IO.Path.GetFileName(path);
            // A new product keeps the video for later and shows it from the local file.
            if (editing is null) { pendingVideo = new Pending(fileName, path, bytes); await DrawVideoAsync(); return; }
            addVideo.SetSensitive(false);
            try
            {
                // An existing product gets the upload now. The returned product replaces the video
                // URL and the list entry.
                var was = await _svc.SetVideoAsync(editing, fileName, bytes);
                currentVideo = was.VideoUrl;
                Replace(was);
                await DrawVideoAsync();
            }
            catch (ApiException e)
            {
                System.Console.Error.WriteLine($"brain video: {e.Message}");
                Toast(ErrorText(e, BrainUi.T("brain.brain_upload_error")));
            }
            finally { addVideo.SetSensitive(true); }
        }

        addImage.OnClicked += async (_, _) => await AddImageAsync();
        addVideo.OnClicked += async (_, _) => await AddVideoAsync();
        DrawGallery();
        // Not awaited, because drawing the video may first have to download it.
        _ = DrawVideoAsync();

        // MARK: form
        var body = BrainUi.VBox();
        var priceRow = BrainUi.HBox(12);
        priceRow.SetHomogeneous(true);
        { var a = BrainUi.VBox(); a.Append(BrainUi.Label(BrainUi.T("brain.brain_label_price"))); a.Append(price);
          var b = BrainUi.VBox(); b.Append(BrainUi.Label(BrainUi.T("brain.brain_label_currency"))); b.Append(currency);
          priceRow.Append(a); priceRow.Append(b); }
        var autoRow = BrainUi.HBox(12);
        autoRow.MarginTop = 14;
        var autoText = BrainUi.VBox();
        autoText.Hexpand = true;
        autoText.Append(Ui.Label(BrainUi.T("brain.brain_auto_offer"), "ory-bk-strong"));
        autoText.Append(BrainUi.Hint(BrainUi.T("brain.brain_auto_offer_hint")));
        autoRow.Append(autoText);
        autoRow.Append(auto);
        var save = BrainUi.SaveBtn("\uF0C7", BrainUi.T("brain.brain_btn_save_product"));
        var cancel = BrainUi.Btn("", BrainUi.T("brain.btn_cancel"), false);
        var actions = BrainUi.HBox(8);
        actions.MarginTop = 14;
        actions.Append(save);
        actions.Append(cancel);

        body.Append(BrainUi.Label(BrainUi.T("brain.brain_label_name")));
        body.Append(name);
        body.Append(BrainUi.Label(BrainUi.T("brain.brain_label_desc")));
        body.Append(descWidget);
        body.Append(priceRow);
        body.Append(BrainUi.Label(BrainUi.T("brain.brain_label_payment_link")));
        body.Append(link);
        body.Append(BrainUi.Label(BrainUi.T("brain.brain_label_category")));
        body.Append(category);
        body.Append(BrainUi.Label(BrainUi.T("brain.brain_label_product_images")));
        body.Append(BrainUi.Hint(BrainUi.T("brain.brain_images_hint")));
        gallery.MarginTop = 8;
        gallery.MarginBottom = 8;
        body.Append(gallery);
        body.Append(addImage);
        body.Append(BrainUi.Label(BrainUi.T("brain.brain_label_product_video")));
        body.Append(BrainUi.Hint(BrainUi.T("brain.brain_video_hint")));
        videoBox.MarginTop = 8;
        body.Append(videoBox);
        body.Append(addVideo);
        body.Append(autoRow);
        body.Append(actions);
        void Back() => BrainUi.Clear(_productForm);
        // Replaces any open product card, dropping its unsaved input and queued media.
        BrainUi.Clear(_productForm);
        _productForm.Append(BrainUi.FormBox(body));
        // Scrolls to the products card so the newly placed form is in view.
        ScrollTo(_sections["products"]!);
        cancel.OnClicked += (_, _) => Back();
        // MARK: save
        save.OnClicked += async (_, _) =>
        {
            // The name is required. An empty one stops the save and puts focus on the name field.
            if (name.GetText().Trim().Length == 0) { Toast(BrainUi.T("brain.brain_name_required")); name.GrabFocus(); return; }
            // The price text goes through ParsePrice, and the currency code comes from the
            // selected dropdown index.
            var data = new ProductIn(
                name.GetText().Trim(),
                BrainUi.TextOf(desc).Trim(),
                BrainService.ParsePrice(price.GetText()),
                BrainService.Currencies[(int)currency.GetSelected()],
                link.GetText().Trim(),
                category.GetText().Trim(),
                auto.GetActive());
            save.SetSensitive(false);
            try
            {
                var was = await _svc.SaveProductAsync(editing, data);
                // Keeps the saved id. If a later upload fails, the next click passes that id
                // instead of null.
                editing ??= was.Id;
                // Queued images upload in order, each leaving the queue only after its upload
                // returns. After a failure, the rest stay queued and the card stays open.
                while (pendingImages.Count > 0) { var p = pendingImages[0]; await _svc.AddImageAsync(was.Id, p.Name, p.Bytes); pendingImages.RemoveAt(0); }
                // The queued video uploads after the images, against the same id.
                if (pendingVideo is { } pv)
                { await _svc.SetVideoAsync(was.Id, pv.Name, pv.Bytes); pendingVideo = null; }
                // The card closes and the product list is reloaded from the server.
                BrainUi.Clear(_productForm);
                await LoadProductsAsync();
                Toast(BrainUi.T("brain.brain_product_saved"));
            }
            catch (ApiException e)
            {
                System.Console.Error.WriteLine($"brain product save: {e.Message}");
                Toast(BrainUi.T("brain.dash_toast_error"));
            }
            finally { save.SetSensitive(true); }
        };
    }

    private void Replace(Product product)
    {
        // Swaps the product by id when it is in the list. The list is redrawn either way.
        var i = _productList.FindIndex(p => p.Id == product.Id);
        if (i >= 0) _productList[i] = product;
        DrawProducts();
    }

    /// <summary>
    /// A file picked for a product that is not saved yet: its name for the upload, its path for the
    /// preview, and its bytes, read when picked.
    /// </summary>
    private sealed record Pending(string Name, string Path, byte[] Bytes);

    // A thumbnail or player with a small remove button in its top-right corner.
    internal static Widget Overlay(Widget pic, string tip, System.Func<Task> remove)
    {
        var overlay = Gtk.Overlay.New();
        overlay.SetChild(pic);
        var x = Button.NewWithLabel("×");
        x.AddCssClass("ory-bk-x");
        x.SetHalign(Align.End);
        x.SetValign(Align.Start);
        x.SetTooltipText(tip);
        x.OnClicked += async (_, _) => await remove();
        overlay.AddOverlay(x);
        return overlay;
    }

    // MARK: Forms

    private Widget Forms()
    {
        var body = BrainUi.VBox();
        body.Append(BrainUi.SectionTitle("\uF46D", BrainUi.T("brain.brain_section_forms")));
        var add = BrainUi.Btn("\uF067", BrainUi.T("brain.brain_btn_create_form"));
        // Same toggle as products: opens an empty builder, or closes the one already open.
        add.OnClicked += (_, _) => { if (_formBuilder.GetFirstChild() == null) FormBuilder(null); else BrainUi.Clear(_formBuilder); };
        body.Append(add);
        body.Append(_formBuilder);
        _forms.MarginTop = 16;
        body.Append(_forms);
        return BrainUi.Card(body);
    }

    private async Task LoadFormsAsync()
    {
        // A failed load keeps the previous list. The list is redrawn in both cases.
        try { _formList = await _svc.FormsAsync(); }
        catch (ApiException e) { System.Console.Error.WriteLine($"brain forms: {e.Message}"); }
        DrawForms();
    }

    private void DrawForms()
    {
        BrainUi.Clear(_forms);
        if (_formList.Count == 0) { _forms.Append(BrainUi.Muted(BrainUi.T("brain.brain_no_forms"))); return; }
        foreach (var form in _formList)
        {
            // Null fields count as 0. A count of 1 uses the singular text key.
            var fields = form.Fields?.Count ?? 0;
            var text = BrainUi.VBox(2);
            text.Append(Ui.Label(form.Name ?? "", "ory-bk-strong"));
            text.Append(Ui.Label($"{fields} {BrainUi.T(fields == 1 ? "brain.brain_field_1" : "brain.brain_fields_n")}", "ory-bk-hint"));
            if (!string.IsNullOrEmpty(form.TriggerDescription))
            {
                // Long trigger texts are cut to 80 characters plus "...", e.g. 120 characters show
                // as the first 80 and "...".
                var trig = Ui.Label(form.TriggerDescription.Length > 80 ? form.TriggerDescription.Substring(0, 80) + "..." : form.TriggerDescription, "ory-bk-italic", true);
                text.Append(trig);
            }
            var id = form.Id;
            var edit = BrainUi.IconBtn("\uF044", BrainUi.T("brain.edit"), false, round: true);
            // The form is looked up by id at click time.
            edit.OnClicked += (_, _) => FormBuilder(_formList.FirstOrDefault(x => x.Id == id));
            var remove = BrainUi.IconBtn("\uF1F8", BrainUi.T("brain.delete"), true);
            remove.OnClicked += async (_, _) =>
            {
                if (!await BrainUi.ConfirmAsync(_toasts, BrainUi.T("brain.delForm"), BrainUi.T("brain.delete"))) return;
                try
                {
                    await _svc.DeleteFormAsync(id);
                    await LoadFormsAsync();
                    Toast(BrainUi.T("brain.brain_deleted"));
                }
                catch (ApiException e)
                {
                    System.Console.Error.WriteLine($"brain form delete: {e.Message}");
                    Toast(BrainUi.T("brain.dash_toast_error"));
                }
            };
            _forms.Append(BrainUi.Item(text, edit, remove));
        }
    }

    // The create/edit card for one form and its fields.
    private void FormBuilder(BrainForm? form)
    {
        var name = BrainUi.Field(form?.Name, BrainUi.T("brain.brain_ph_form_name"));
        var (triggerWidget, trigger) = BrainUi.Area(form?.TriggerDescription, 64);
        // A working copy of the fields as tuples. The rows edit this list, and only save sends it.
        var fields = (form?.Fields ?? []).Select(x => (x.Name, x.Type, x.Required)).ToList();
        var rows = BrainUi.VBox(8);
        var addField = BrainUi.Btn("\uF067", BrainUi.T("brain.brain_btn_add_field"));
        addField.MarginTop = 8;
        // A new field starts with no name, the "text" type and not required.
        addField.OnClicked += (_, _) => { fields.Add(("", "text", false)); DrawFields(); };
        void DrawFields()
        {
            BrainUi.Clear(rows);
            if (fields.Count == 0) { rows.Append(BrainUi.Muted(BrainUi.T("brain.brain_no_fields"))); return; }
            // Every row is rebuilt from the list, each capturing its own idx.
            for (int i = 0; i < fields.Count; i++)
            {
                var idx = i;
                var row = BrainUi.HBox(8);
                var fname = BrainUi.Field(fields[i].Name, BrainUi.T("brain.fieldName"));
                // Each edit writes a new tuple at idx, keeping the other two values from the
                // current entry.
                fname.OnChanged += (_, _) => fields[idx] = (fname.GetText(), fields[idx].Type, fields[idx].Required);
                row.Append(fname);
                var type = DropDown.NewFromStrings(BrainService.FieldTypes);
                // An unknown type gives index -1, which is raised to 0 and selects the first type.
                type.SetSelected((uint)System.Math.Max(0, System.Array.IndexOf(BrainService.FieldTypes, fields[idx].Type)));
                type.SetTooltipText(BrainUi.T("brain.fieldType"));   // compact - the options show when opened
                // Only changes to the "selected" property update the type.
                type.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") fields[idx] = (fields[idx].Name, BrainService.FieldTypes[(int)type.GetSelected()], fields[idx].Required); };
                row.Append(type);
                var req = CheckButton.NewWithLabel(BrainUi.T("brain.required"));
                req.SetActive(fields[idx].Required);
                req.OnToggled += (_, _) => fields[idx] = (fields[idx].Name, fields[idx].Type, req.GetActive());
                row.Append(req);
                var remove = BrainUi.IconBtn("\uF00D", BrainUi.T("brain.removeField"), true);
                // Removal redraws at once, so every remaining row captures its new index. Stale
                // indices would write to the wrong field.
                remove.OnClicked += (_, _) => { fields.RemoveAt(idx); DrawFields(); };
                row.Append(remove);
                rows.Append(row);
            }
        }
        DrawFields();
        var save = BrainUi.SaveBtn("\uF0C7", BrainUi.T("brain.brain_btn_save_form"));
        var cancel = BrainUi.Btn("", BrainUi.T("brain.btn_cancel"), false);
        var actions = BrainUi.HBox(8);
        actions.MarginTop = 14;
        actions.Append(save);
        actions.Append(cancel);
        var body = BrainUi.VBox();
        body.Append(BrainUi.Label(BrainUi.T("brain.brain_label_form_name")));
        body.Append(name);
        body.Append(BrainUi.Label(BrainUi.T("brain.brain_label_form_trigger")));
        body.Append(triggerWidget);
        body.Append(BrainUi.Label(BrainUi.T("brain.brain_label_form_fields")));
        body.Append(rows);
        body.Append(addField);
        body.Append(actions);
        void Back() => BrainUi.Clear(_formBuilder);
        // Replaces any open builder, dropping its unsaved fields.
        BrainUi.Clear(_formBuilder);
        _formBuilder.Append(BrainUi.FormBox(body));
        ScrollTo(_sections["forms"]!);
        cancel.OnClicked += (_, _) => Back();
        save.OnClicked += async (_, _) =>
        {
            // The form name is required. An empty one stops the save and puts focus on the name
            // field.
            if (name.GetText().Trim().Length == 0) { Toast(BrainUi.T("brain.brain_form_name_required")); name.GrabFocus(); return; }
            save.SetSensitive(false);
            try
            {
                // Passes the edited form's id, or null for a new form, with the fields in their
                // current order.
                await _svc.SaveFormAsync(form?.Id, new FormIn(name.GetText().Trim(), BrainUi.TextOf(trigger).Trim(),
                    fields.Select(x => new FormField(x.Name, x.Type, x.Required)).ToList()));
                // The builder closes and the list reloads only after a successful save.
                Back();
                await LoadFormsAsync();
                Toast(BrainUi.T("brain.brain_form_saved"));
            }
            catch (ApiException e)
            {
                System.Console.Error.WriteLine($"brain form save: {e.Message}");
                Toast(BrainUi.T("brain.dash_toast_error"));
            }
            finally { save.SetSensitive(true); }
        };
    }
}
