/*
 * Builds the compose sheet for writing, replying to or forwarding a mail, and turns the edited
 * body into the structured paragraphs the send call takes. All formatting lives as named tags in
 * one GTK text buffer: span tags for bold, italic, underline, colour and links, and line tags for
 * lists and quotes, with the bullets and numbers the toolbar inserts marked by a "marker" tag.
 * Typed text reaches the buffer through two signals: the insert handler records where it went, and
 * the changed handler then applies the pending typing styles and carries list or quote styling
 * onto new lines. The `_applying` flag must be set around every edit the composer makes itself, so
 * these handlers leave those edits alone. On send, `Paragraphs` walks the buffer line by line into
 * styled runs and skips marker text.
 */
using System.Text.RegularExpressions;
using Adw;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.I18n;
using Telronex.Core.Mailbox;
using Pango;
using GObject;
using Window = Gtk.Window;

namespace Telronex.Desk.Views;

/// <summary>The mail composer: recipients, subject, a formatted body,
/// attachments, the signature and an AI draft. A reply or forward is
/// prefilled from the mail it answers.</summary>
internal sealed class MailboxComposer
{
    /// <summary>
    /// Service used for drafting, address suggestions, the signature and sending.
    /// </summary>
    private readonly MailboxService _mail;
    private readonly Lang _lang;
    /// <summary>
    /// Passed as the second argument to `MailboxService.F` wherever a label needs it.
    /// </summary>
    private readonly string _ai;
    private TextBuffer Buf => _editor.GetBuffer();
    /// <summary>
    /// Files picked for this mail, held in memory until sent; removing a chip takes an entry out of
    /// this list.
    /// </summary>
    private List<MailAttachment> _att = [];

    private readonly Entry _to = Entry.New(), _cc = Entry.New(), _bcc = Entry.New(), _subject = Entry.New();
    private readonly TextView _editor = TextView.New();
    private readonly Box _atts = Box.New(Orientation.Horizontal, 8);
    private readonly Label _err = Label.New("");
    // The text colours the colour tool offers.
    private static readonly string[] Palette = ["#d93025", "#e8710a", "#f9ab00", "#188038", "#1a73e8", "#8e24aa", "#5f6368"];
    /// <summary>The signature block under the body; the toggle decides whether
    /// the mail is sent with it.</summary>
    private readonly Box _sigBox = Box.New(Orientation.Vertical, 0);
    /// <summary>
    /// Read at send time, so hiding the signature block also sends the mail without it.
    /// </summary>
    private bool _sigOn = true;
    /// <summary>The account's signature, fetched once.</summary>
    private static string? _signature;

    /// <summary>Where the last typed insert began and how long it was; handled in AfterInsert.</summary>
    private int _insertAt = -1, _insertLen;
    /// <summary>Set while the composer edits the buffer itself, so its own
    /// inserts are not styled as typing.</summary>
    private bool _applying;

    /// <summary>Styling that follows the cursor -- clicked while nothing was
    /// selected: the next typed run adopts it.</summary>
    private readonly HashSet<string> _typing = [];
    /// <summary>Link tags and the address each one points to.</summary>
    private readonly Dictionary<string, string> _links = [];

    public Widget Widget { get; }

    /// <summary>
    /// Looks up a localised string under the "mail." prefix.
    /// </summary>
    private string T(string key) => Strings.Get(_lang, "mail." + key);

    /// <summary>
    /// Same as T but under "mail.x.", and the text is passed through `MailboxService.F` together
    /// with `_ai`.
    /// </summary>
    private string X(string key) => MailboxService.F(T("x." + key), _ai);

    /// <summary>
    /// `mode` is compared against "reply" and "forward"; `ask`, when given, becomes the AI field's
    /// placeholder and takes the first focus.
    /// </summary>
    public MailboxComposer(MailboxService mail, Lang lang, string ai, string mode,
        MailItem? reference, Action close, Action sent, string? ask = null)
    {
        _mail = mail; _lang = lang; _ai = ai;
        // To and subject come from the referenced mail and the mode; with no reference the
        // composer starts from whatever `Prefill` returns.
        var (to, subject) = MailboxService.Prefill(reference, mode);
        _to.SetText(to);
        _subject.SetText(subject);

        var page = Box.New(Orientation.Vertical, 0);
        page.AddCssClass("ory-mx-cmp");

        var toRow = Row(T("to"), _to);
        var ccRow = Row(T("cc"), _cc);
        var bccRow = Row(X("bcc"), _bcc);
        // Cc and Bcc rows stay hidden until their buttons in the To row are clicked, and each
        // button also moves focus into its field.
        ccRow.SetVisible(false);
        bccRow.SetVisible(false);
        var cc = Button.NewWithLabel(T("cc")); cc.AddCssClass("ory-mx-to");
        cc.OnClicked += (_, _) => { ccRow.SetVisible(true); _cc.GrabFocus(); };
        var bcc = Button.NewWithLabel(X("bcc")); bcc.AddCssClass("ory-mx-to");
        bcc.OnClicked += (_, _) => { bccRow.SetVisible(true); _bcc.GrabFocus(); };
        toRow.Append(cc); toRow.Append(bcc);
        page.Append(toRow); page.Append(ccRow); page.Append(bccRow);
        page.Append(Row(T("subject"), _subject));
        // Each addressee field gets its own suggestion popover and debounce state.
        foreach (var f in new[] { _to, _cc, _bcc }) Suggest(f);

        // The body: one text area.
        _editor.SetWrapMode(Gtk.WrapMode.WordChar);
        _editor.AddCssClass("ory-mx-ed");
        Ui.Margins(_editor, 12, 14, 12, 14);
        Tags();
        // Insert-text fires before the text is in the buffer, so only its offset and length are
        // noted here; the styling waits for OnChanged, when the text exists.
        Buf.OnInsertText += (_, e) =>
        {
            if (_applying) return;
            _insertAt = e.Location.GetOffset();
            _insertLen = e.Text.Length;
        };
        // Changed also fires on deletions, but AfterInsert does nothing unless an insert was
        // recorded.
        Buf.OnChanged += (_, _) => AfterInsert();

        var body = ScrolledWindow.New();
        body.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        body.SetMinContentHeight(180);
        body.SetMaxContentHeight(420);
        body.SetPropagateNaturalHeight(true);
        body.SetChild(_editor);
        page.Append(body);

        // The signature: what every message from this account ends with.
        Ui.Margins(_sigBox, 0, 14, 8, 14);
        page.Append(_sigBox);
        // Not awaited: the signature is appended to `_sigBox` whenever it arrives, while the sheet
        // is already shown.
        _ = SignatureAsync();

        var scroller = ScrolledWindow.New();
        scroller.SetPolicy(PolicyType.Automatic, PolicyType.Never);
        scroller.SetChild(_atts);
        Ui.Margins(scroller, 0, 14, 0, 14);
        page.Append(scroller);

        // "Ask AI to write": a field in the sheet.
        var aiBar = Box.New(Orientation.Horizontal, 10);
        aiBar.AddCssClass("ory-mx-aibar");
        var mark = Ui.Fa("\uF0D0", 13);
        mark.AddCssClass("ory-accent");
        aiBar.Append(mark);
        var aiIn = Entry.New();
        // The placeholder asks for a reply description only when there is a mail to answer in
        // reply mode.
        aiIn.SetPlaceholderText(ask ?? X(reference != null && mode == "reply" ? "desc_r" : "desc"));
        aiIn.SetHexpand(true);
        aiIn.AddCssClass("ory-mx-plain");
        aiBar.Append(aiIn);
        var aiGo = Button.NewWithLabel(X("write"));
        aiGo.AddCssClass("ory-mx-aigo");
        aiBar.Append(aiGo);
        page.Append(aiBar);

        // Asks the server for a draft and replaces the whole body with it.
        async Task WriteAsync()
        {
            string what = aiIn.GetText().Trim();
            // A new mail needs a request to draft from; with a reference, an empty request is
            // allowed and the draft is based on that mail.
            if (reference == null && what.Length == 0) { aiIn.GrabFocus(); return; }
            aiGo.SetSensitive(false);
            aiGo.SetLabel(MailboxService.F(T("ai_busy"), _ai));
            _err.SetText("");
            try
            {
                // Any mode other than "forward" is sent to the drafting call as "reply", including
                // a fresh mail.
                var draft = await _mail.DraftAsync(reference?.Id, mode == "forward" ? "forward" : "reply",
                    what, _to.GetText(), _subject.GetText());
                // Carriage returns are stripped so a CRLF draft becomes single newlines, one
                // buffer line each.
                Buf.SetText((draft.Text ?? "").Replace("\r", ""), -1);
                // The draft's subject is used only when the field is still empty, so a typed or
                // prefilled subject is kept.
                if (!string.IsNullOrEmpty(draft.Subject) && _subject.GetText().Trim().Length == 0)
                    _subject.SetText(draft.Subject);
                _editor.GrabFocus();
            }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("mail draft: " + ex.Message);
                _err.SetText(MailboxService.F(T("ai_err"), _ai));
            }
            finally
            {
                aiGo.SetSensitive(true);
                aiGo.SetLabel(X("write"));
            }
        }
        // Both the button and Return in the field start a draft; the button is disabled while one
        // runs.
        aiGo.OnClicked += (_, _) => _ = WriteAsync();
        aiIn.OnActivate += (_, _) => _ = WriteAsync();

        // The formatting row that collapses under the toolbar.
        var fmt = Box.New(Orientation.Horizontal, 2);
        fmt.AddCssClass("ory-mx-fmt");
        fmt.SetVisible(false);
        // Each formatting tool calls Toggle, Para or Clear; the letters and kind names match the
        // tags created in Tags.
        fmt.Append(Tool("\uF032", X("bold"), () => Toggle("b")));
        fmt.Append(Tool("\uF033", X("italic"), () => Toggle("i")));
        fmt.Append(Tool("\uF0CD", X("underline"), () => Toggle("u")));
        fmt.Append(ColorTool());
        fmt.Append(Sep());
        fmt.Append(Tool("\uF0CA", X("ul"), () => Para("ul")));
        fmt.Append(Tool("\uF0CB", X("ol"), () => Para("ol")));
        fmt.Append(Tool("\uF10E", X("quote"), () => Para("quote")));
        fmt.Append(Sep());
        fmt.Append(Tool("\uF87D", X("clear"), Clear));
        page.Append(fmt);

        // The bar: send, the tools and discard.
        var bar = Box.New(Orientation.Horizontal, 2);
        bar.AddCssClass("ory-mx-bar");
        var send = Button.New();
        var sendLbl = Box.New(Orientation.Horizontal, 8);
        sendLbl.Append(Ui.Fa("\uF1D8", 13));
        sendLbl.Append(Label.New(T("send")));
        send.SetChild(sendLbl);
        send.AddCssClass("ory-mx-send");
        bar.Append(send);
        // These toolbar buttons get an empty action and add their real click handler afterwards,
        // because the handler needs the button itself to mark it on or off.
        var fmtTool = Tool("\uF031", X("fmt"), () => { });
        fmtTool.OnClicked += (_, _) =>
        {
            fmt.SetVisible(!fmt.GetVisible());
            On(fmtTool, fmt.GetVisible());
        };
        bar.Append(fmtTool);
        var aiTool = Tool("\uF0D0", X("ai"), () => { });
        aiTool.OnClicked += (_, _) =>
        {
            aiBar.SetVisible(!aiBar.GetVisible());
            if (aiBar.GetVisible()) aiIn.GrabFocus();
        };
        bar.Append(aiTool);
        bar.Append(Tool("\uF0C6", X("attach"), () => _ = PickAsync(false)));
        bar.Append(Tool("\uF0C1", X("link"), () => _ = LinkAsync()));
        bar.Append(EmojiTool());
        bar.Append(Tool("\uF03E", X("image"), () => _ = PickAsync(true), regular: true));
        // Starts marked on, matching `_sigOn` = true.
        var sigTool = Tool("\uF5B7", X("sig"), () => { });
        On(sigTool, true);
        sigTool.OnClicked += (_, _) =>
        {
            _sigOn = !_sigOn;
            _sigBox.SetVisible(_sigOn);
            On(sigTool, _sigOn);
        };
        bar.Append(sigTool);
        _err.AddCssClass("ory-mx-err");
        _err.SetHexpand(true);
        _err.SetWrap(true);
        _err.SetXalign(0);
        bar.Append(_err);
        // Discard closes the sheet through the caller's callback, with no confirmation.
        bar.Append(Tool("\uF2ED", T("discard"), close, regular: true));
        page.Append(bar);

        // Collects the body, validates and sends; on success control passes to the caller's `sent`
        // callback.
        send.OnClicked += async (_, _) =>
        {
            var paras = Paragraphs();
            string text = MailCompose.Text(paras);
            // The HTML body is built only when there is plain text, and the reference id goes into
            // the reply slot or the forward slot depending on mode, never both.
            var msg = new MailSend(_to.GetText().Trim(), _cc.GetText(), _bcc.GetText(), _subject.GetText().Trim(),
                text, text.Length > 0 ? MailCompose.Html(paras) : "", _sigOn, _att.ToList(),
                reference != null && mode == "reply" ? (long?)reference.Id : null,
                reference != null && mode == "forward" ? (long?)reference.Id : null);
            // The only check on recipients is that To contains an '@'; Cc and Bcc go through
            // unchecked.
            if (!msg.To.Contains('@')) { _err.SetText(T("need_to")); return; }
            // An empty body with no attachments is refused, except when forwarding, where the
            // forwarded mail is the content.
            if (text.Length == 0 && _att.Count == 0 && mode != "forward") { _err.SetText(T("need_txt")); return; }
            send.SetSensitive(false);
            _err.SetText("");
            try
            {
                // A false result is turned into an ApiException so both failures share the same
                // error path below.
                if (!await _mail.SendAsync(msg)) throw new ApiException(null, "not sent", null);
                // The send button is left disabled after success.
                sent();
            }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("mail send: " + ex.Message);
                // Only on failure is the button enabled again, so the user can retry.
                send.SetSensitive(true);
                _err.SetText(T("send_err"));
            }
        };
        Widget = page;
        // Runs once at idle priority, after the sheet is realised, because returning false removes
        // the source.
        GLib.Functions.IdleAdd(200, () =>
        {
            // Focus what is to be written first: the AI request, the body or the recipient.
            if (ask != null) aiIn.GrabFocus();
            else if (to.Length > 0) _editor.GrabFocus();
            else _to.GrabFocus();
            return false;
        });
    }

    /// <summary>
    /// Registers every tag the composer uses; later code looks them up by these exact names.
    /// </summary>
    private void Tags()
    {
        var table = Buf.GetTagTable();
        void Base(string name, Action<TextTag> f) { var t = TextTag.New(name); f(t); table.Add(t); }
        Base("b", t => t.Weight = (int)Pango.Weight.Bold);
        Base("i", t => t.Style = Pango.Style.Italic);
        Base("u", t => t.Underline = Underline.Single);
        // A paragraph style each.
        Base("ul", t => { t.LeftMargin = 22; });
        Base("ol", t => { t.LeftMargin = 22; });
        Base("quote", t => { t.LeftMargin = 18; t.Foreground = "#8b8fa3"; });
        // Text the toolbar adds itself -- bullets and numbers: never styled
        // as typing and left out of the sent runs.
        var marker = TextTag.New("marker");
        table.Add(marker);
        // One colour tag per palette entry, named "color" plus the hex string, which SetColor,
        // Clear and Paragraphs rebuild to find it.
        foreach (var hex in Palette)
        {
            var c = TextTag.New("color" + hex);
            c.Foreground = hex;
            table.Add(c);
        }
    }

    /// <summary>
    /// A labelled row holding one expanding entry.
    /// </summary>
    private static Box Row(string label, Entry field)
    {
        var row = Box.New(Orientation.Horizontal, 8);
        row.AddCssClass("ory-mx-row");
        row.Append(Ui.Label(label, "ory-small"));
        field.SetHexpand(true);
        field.AddCssClass("ory-mx-plain");
        row.Append(field);
        return row;
    }

    /// <summary>
    /// Icon button with a tooltip that runs `click` on each press.
    /// </summary>
    private static Button Tool(string glyph, string tip, Action click, bool regular = false)
    {
        var b = Button.New();
        b.SetChild(Ui.Fa(glyph, 13.5, regular));
        b.AddCssClass("ory-mx-ib");
        b.SetTooltipText(tip);
        b.OnClicked += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Shows a toolbar toggle as active through the "on" CSS class.
    /// </summary>
    private static void On(Button b, bool on)
    {
        if (on) b.AddCssClass("on");
        else b.RemoveCssClass("on");
    }

    private static Widget Sep()
    {
        var sep = Separator.New(Orientation.Vertical);
        sep.AddCssClass("ory-mx-sep");
        return sep;
    }

    /// <summary>
    /// Popover of palette swatches; choosing one closes the popover and hands the colour to
    /// SetColor.
    /// </summary>
    private Widget ColorTool()
    {
        var menu = MenuButton.New();
        menu.SetChild(Ui.Fa("\uF53F", 13.5, false));
        menu.AddCssClass("ory-mx-ib");
        menu.SetTooltipText(X("color"));
        var pop = Popover.New();
        var row = Box.New(Orientation.Horizontal, 6);
        foreach (var hex in Palette)
        {
            var swatch = Button.New();
            swatch.AddCssClass("ory-mx-swatch");
            // Each swatch's CSS class is "c" plus the hex without its '#'.
            swatch.AddCssClass("c" + hex.TrimStart('#'));
            swatch.SetTooltipText(hex);
            swatch.OnClicked += (_, _) =>
            {
                pop.Popdown();
                SetColor(hex);
            };
            row.Append(swatch);
        }
        pop.SetChild(row);
        menu.SetPopover(pop);
        return menu;
    }

    /// <summary>
    /// Emoji picker; a pick goes in at the cursor as ordinary typing, so the typing styles apply to
    /// it too.
    /// </summary>
    private Widget EmojiTool()
    {
        var menu = MenuButton.New();
        menu.SetChild(Ui.Fa("\uF118", 13.5, true));
        menu.AddCssClass("ory-mx-ib");
        menu.SetTooltipText(X("emoji"));
        var pop = Popover.New();
        var grid = Grid.New();
        for (int i = 0; i < MailboxService.Emoji.Length; i++)
        {
            string emoji = MailboxService.Emoji[i];
            var b = Button.NewWithLabel(emoji);
            b.AddCssClass("flat");
            b.OnClicked += (_, _) =>
            {
                pop.Popdown();
                _editor.GrabFocus();
                Buf.InsertAtCursor(emoji, -1);
            };
            // Eight buttons per row: the eleventh emoji (i = 10) goes to column 2 of row 1.
            grid.Attach(b, i % 8, i / 8, 1, 1);
        }
        pop.SetChild(grid);
        menu.SetPopover(pop);
        return menu;
    }

    /// <summary>A live suggestion popover per addressee field: the server
    /// completes what is typed, Return or a click takes the address.</summary>
    private void Suggest(Entry entry)
    {
        // Autohide off and no focus keep the keyboard in the entry while the list is open.
        var pop = Popover.New();
        pop.SetAutohide(false);     // focus stays in the entry; a grab would steal it
        pop.SetHasArrow(false);
        pop.SetPosition(PositionType.Bottom);
        pop.SetCanFocus(false);
        var list = Box.New(Orientation.Vertical, 0);
        pop.SetChild(list);
        // Parented straight to the entry, so the popover must be unparented before the entry is
        // destroyed.
        pop.SetParent(entry);
        entry.OnDestroy += (_, _) => pop.Unparent();

        // Shared by all searches for this entry: each change bumps it, and a search finding a
        // newer value drops its result.
        int version = 0;            // cancels a search the user typed past
        var hits = new List<MailSuggestion>();
        void Pick(MailSuggestion s)
        {
            entry.SetText(MailboxService.Pick(entry.GetText(), s));
            entry.SetPosition(-1);
            pop.Popdown();
            entry.GrabFocus();
        }

        // Debounced search on each edit of the field.
        entry.OnChanged += async (_, _) =>
        {
            int mine = ++version;
            string token = MailboxService.LastToken(entry.GetText());
            // Fewer than two characters in the last token closes the list without asking the
            // server.
            if (token.Length < 2) { pop.Popdown(); return; }
            // A token starting with '@' waits 150 ms, any other 200 ms, before searching.
            await Task.Delay(token.StartsWith('@') ? 150 : 200);
            if (mine != version) return;                           // typed past it
            // A failed search is logged and treated as no hits, which closes the list below.
            try { hits = await _mail.SuggestAsync(entry.GetText(), _lang); }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("mail suggest: " + ex.Message);
                hits = new List<MailSuggestion>();
            }
            // Checked again after the server call, since more typing may have started a newer
            // search meanwhile.
            if (mine != version) return;
            // Removes every old row by always taking the first child until none is left.
            for (var c = list.GetFirstChild(); c != null; c = list.GetFirstChild()) list.Remove(c);
            foreach (var s in hits)
            {
                var row = Box.New(Orientation.Horizontal, 10);
                row.Append(MailboxPage.Avatar(string.IsNullOrEmpty(s.Name) ? s.Email : s.Name, 30));
                var txt = Box.New(Orientation.Vertical, 0);
                txt.Append(Ui.Label(string.IsNullOrEmpty(s.Name) ? s.Email : s.Name, "ory-mx-acname"));
                txt.Append(Ui.Label(s.Sub, "ory-small"));
                row.Append(txt);
                var b = Button.New();
                b.SetChild(row);
                b.AddCssClass("flat");
                b.OnClicked += (_, _) => Pick(s);
                list.Append(b);
            }
            // The list opens only when there are hits.
            if (hits.Count > 0) pop.Popup(); else pop.Popdown();
        };

        // Return takes the first suggestion instead of leaving the field.
        var key = EventControllerKey.New();
        // Keys are handled only while the list is shown; otherwise they fall through to the entry
        // as usual.
        key.OnKeyPressed += (_, e) =>
        {
            if (!pop.GetVisible()) return false;
            if (e.Keyval == Gdk.Constants.KEY_Escape) { pop.Popdown(); return true; }
            // Return takes the top hit rather than moving on, but only if there is one.
            if (e.Keyval is Gdk.Constants.KEY_Return or Gdk.Constants.KEY_KP_Enter && hits.Count > 0)
            { Pick(hits[0]); return true; }
            return false;
        };
        entry.AddController(key);
        var focus = EventControllerFocus.New();
        // Waits 200 ms before closing, so a click on a suggestion still reaches its button; the
        // list stays open if focus came back meanwhile.
        focus.OnLeave += (_, _) =>
            GLib.Functions.TimeoutAdd(0, 200, () =>
            { if (!entry.HasFocus) pop.Popdown(); return false; });
        entry.AddController(focus);
    }

    /// <summary>
    /// Loads the signature and shows it under the body.
    /// </summary>
    private async Task SignatureAsync()
    {
        try
        {
            // The static field caches the first successful fetch for all later composers; after a
            // failure it stays null and the next composer asks again.
            _signature ??= await _mail.SignatureAsync();
            // An empty signature adds nothing, so the block stays empty.
            if (_signature.Length > 0) _sigBox.Append(MailboxBody.Signature(_signature));
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("mail signature: " + ex.Message);
        }
    }

    // --- bold / italic / underline / lists / quote -----------------------

    private bool HasSelection(out TextIter s, out TextIter e) =>
        Buf.GetSelectionBounds(out s, out e);

    /// <summary>Applies a span tag across the current selection, or remembers the
    /// style for typing when nothing is selected -- so the formatting buttons work
    /// whether you paint first or write first.</summary>
    private void Toggle(string tag)
    {
        _editor.GrabFocus();
        // Without a selection both iterators sit at the cursor and the else branch runs.
        if (HasSelection(out var s, out var e))
        {
            // Removes the tag only if every character in the selection already has it; a half-bold
            // selection therefore turns fully bold first.
            bool all = true;
            for (var it = s.Copy(); it.Compare(e) < 0; it.ForwardChar())
                if (!it.HasTag(Buf.GetTagTable().Lookup(tag))) { all = false; break; }
            if (all) Buf.RemoveTagByName(tag, s, e);
            else Buf.ApplyTagByName(tag, s, e);
        }
        else
        {
            // Toggles the style in the typing set: removed if present, added if not.
            if (!_typing.Remove(tag)) _typing.Add(tag);
        }
    }

    /// <summary>Colours the selection, or the next things typed when nothing is
    /// selected.</summary>
    private void SetColor(string hex)
    {
        _editor.GrabFocus();
        if (HasSelection(out var s, out var e))
        {
            // Clears every palette colour first, so a range carries one colour only.
            foreach (var c in Palette) Buf.RemoveTagByName("color" + c, s, e);
            Buf.ApplyTagByName("color" + hex, s, e);
        }
        else
        {
            // Only one colour can be pending for typing; an earlier choice is replaced.
            _typing.RemoveWhere(t => t.StartsWith("color", StringComparison.Ordinal));
            _typing.Add("color" + hex);
        }
    }

    /// <summary>Lists / quote apply per LINE: on the lines the selection
    /// touches, toggled on when the first line isn't already styled that way.</summary>
    private void Para(string kind)
    {
        _editor.GrabFocus();
        // The result is ignored: with no selection both iterators are at the cursor, so the style
        // applies to the cursor's line.
        HasSelection(out var s, out var e);
        // Line numbers are read before any edit, because inserting markers would change the
        // iterators.
        int l0 = s.GetLine(), l1 = e.GetLine();
        Buf.GetIterAtLine(out var first, l0);
        // The first line decides for all: if it already has this kind, every line is cleared and
        // nothing is reapplied.
        bool on = !first.HasTag(Buf.GetTagTable().Lookup(kind));
        // Keeps the markers inserted below from being styled as typing or handled as a new line.
        _applying = true;
        int count = 0;
        // Each line loses its old list or quote styling and marker before the new kind is applied,
        // so switching from bullets to numbers replaces the bullet.
        for (int l = l0; l <= l1; l++)
        {
            ClearLine(l);
            if (!on) continue;
            count++;
            if (kind != "quote")   // a quote is only an indent
            {
                Buf.GetIterAtLine(out var m, l);
                // Numbers count from 1 over the lines of this call: three selected lines get "1.
                // ", "2. ", "3. ".
                InsertTagged(m.GetOffset(), kind == "ul" ? "• " : $"{count}. ", "marker");
            }
            Buf.GetIterAtLine(out var a, l);
            var b = a.Copy();
            if (!b.EndsLine()) b.ForwardToLineEnd();
            // An empty line has nothing before its end, so the tag is stretched over the newline;
            // otherwise the line would have no tag to find later.
            if (a.Compare(b) == 0) b.ForwardChar();
            Buf.ApplyTagByName(kind, a, b);
        }
        _applying = false;
    }

    /// <summary>
    /// Removes the list and quote tags from one line and deletes its leading marker text.
    /// </summary>
    private void ClearLine(int line)
    {
        Buf.GetIterAtLine(out var a, line);
        var b = a.Copy();
        if (!b.EndsLine()) b.ForwardToLineEnd();
        foreach (var t in new[] { "ul", "ol", "quote" }) Buf.RemoveTagByName(t, a, b);
        var at = a.Copy();
        var mark = Buf.GetTagTable().Lookup("marker");
        // Only text at the very start of the line tagged as marker is deleted, up to the first
        // untagged character or the line end.
        if (at.HasTag(mark))
        {
            var m = at.Copy();
            while (m.HasTag(mark) && !m.EndsLine()) m.ForwardChar();
            Buf.Delete(at, m);
        }
    }

    /// <summary>
    /// Strips every style: the pending typing styles always, the span, link and paragraph styles
    /// only within a selection.
    /// </summary>
    private void Clear()
    {
        _editor.GrabFocus();
        _typing.Clear();
        // With no selection only the typing styles are dropped.
        if (!HasSelection(out var s, out var e)) return;
        // Every span tag this composer knows about, links included.
        foreach (var t in new[] { "b", "i", "u" }
            .Concat(Palette.Select(c => "color" + c))
            .Concat(_links.Keys))
            Buf.RemoveTagByName(t, s, e);
        _applying = true;
        // Each touched line loses its list or quote and its bullet or number.
        for (int l = s.GetLine(); l <= e.GetLine(); l++) ClearLine(l);
        _applying = false;
    }

    /// <summary>Applies the typing styles to what was just typed, and carries a
    /// list or quote onto the new lines an insert starts.</summary>
    private void AfterInsert()
    {
        // Ignores the composer's own edits and changes that had no recorded insert, such as
        // deletions.
        if (_applying || _insertAt < 0) return;
        int at = _insertAt, len = _insertLen;
        // Cleared at once so a single insert is styled only once.
        _insertAt = -1;
        _applying = true;
        try
        {
            Buf.GetIterAtOffset(out var s, at);
            Buf.GetIterAtOffset(out var e, at + len);
            // Each pending typing style goes on the inserted range, so with bold pending the typed
            // letters come out bold.
            foreach (var t in _typing) Buf.ApplyTagByName(t, s, e);
            int lo = s.GetLine(), hi = e.GetLine();
            // Inserts that stay on one line need no paragraph work.
            if (hi <= lo) return;
            Buf.GetIterAtLine(out var head, lo);
            // The style of the line the insert began on spreads to each new line the insert
            // started.
            var kind = new[] { "ul", "ol", "quote" }
                .FirstOrDefault(k => head.HasTag(Buf.GetTagTable().Lookup(k)));
            if (kind == null) return;
            for (int l = lo + 1; l <= hi; l++)
            {
                // A quote is an indent only: nothing is prefixed.
                if (kind != "quote")
                {
                    Buf.GetIterAtLine(out var m, l);
                    // The number continues from the one written on the first line: if it begins
                    // "3. ", pressing Return gives the new line "4. ".
                    InsertTagged(m.GetOffset(), kind == "ul" ? "• " : $"{l - lo + LineNumber(lo)}. ", "marker");
                }
                Buf.GetIterAtLine(out var a, l);
                var b = a.Copy();
                if (!b.EndsLine()) b.ForwardToLineEnd();
                Buf.ApplyTagByName(kind, a, b);
            }
            // Puts the cursor at the end of the last new line, after any marker just inserted
            // there.
            Buf.GetIterAtLine(out var end, hi);
            if (!end.EndsLine()) end.ForwardToLineEnd();
            Buf.PlaceCursor(end);
        }
        finally { _applying = false; }
    }

    /// <summary>Inserts text at an offset, tagged when a tag is given.</summary>
    private void InsertTagged(int offset, string text, string? tag)
    {
        // The iterator is fetched again by offset after the insert, since the buffer changed.
        Buf.GetIterAtOffset(out var i, offset);
        Buf.Insert(i, text, -1);
        if (tag == null) return;
        // Only the inserted text gets the tag; text around the offset is untouched.
        Buf.GetIterAtOffset(out var a, offset);
        Buf.GetIterAtOffset(out var b, offset + text.Length);
        Buf.ApplyTagByName(tag, a, b);
    }

    /// <summary>The number a numbered point carries: read it off the buffer, so a
    /// paragraph pasted in with its own "3." keeps counting from there.</summary>
    private int LineNumber(int line)
    {
        // Reads at most the first six characters of the line and parses what comes before the
        // first '.'.
        Buf.GetIterAtLine(out var s, line);
        var e = s.Copy();
        // This can stop before six characters if the buffer ends first.
        e.ForwardChars(6);
        var head = Buf.GetText(s, e, false);
        int dot = head.IndexOf('.');
        // No leading number, as in "•" or plain text, or a dot at position 0, gives 1.
        return dot > 0 && int.TryParse(head[..dot], out var n) ? n : 1;
    }

    /// <summary>Asks for an address and links the selection to it, or inserts
    /// the address itself as a link when nothing is selected.</summary>
    private async Task LinkAsync()
    {
        // The offsets are saved before the dialog, because the selection may change while it is
        // open.
        bool had = HasSelection(out var s, out var e);
        int startOff = s.GetOffset(), endOff = e.GetOffset();
        var entry = Entry.New();
        entry.SetText("https://");
        entry.SetPlaceholderText(X("url"));
        var dlg = Adw.AlertDialog.New(X("link"), null);
        dlg.SetExtraChild(entry);
        dlg.AddResponse("no", T("discard"));
        dlg.AddResponse("ok", "OK");
        dlg.SetDefaultResponse("ok");
        dlg.SetCloseResponse("no");
        var done = new TaskCompletionSource<bool>();
        // Any response other than "ok", including closing the dialog, ends with false and nothing
        // is changed.
        dlg.OnResponse += (_, r) => done.TrySetResult(r.Response == "ok");
        entry.OnActivate += (_, _) => dlg.SetResponseEnabled("ok", true);
        dlg.Present(Widget);
        if (!await done.Task) return;
        string url = entry.GetText().Trim();
        // Only http, https or mailto addresses without spaces are accepted; anything else is
        // dropped without a message.
        if (!Regex.IsMatch(url, @"^(https?://|mailto:)\S+$", RegexOptions.IgnoreCase)) return;
        // Tag names are numbered by how many links exist so far, so the first link is "link0";
        // entries are never removed here, so names don't repeat.
        string tag = "link" + _links.Count;
        _links[tag] = url;
        var linkTag = TextTag.New(tag);
        linkTag.Foreground = "#1a73e8";
        linkTag.Underline = Underline.Single;
        Buf.GetTagTable().Add(linkTag);
        _applying = true;
        // With no selection the address itself is inserted as the link text, followed by a plain
        // space so further typing is not linked.
        if (!had)
        {
            InsertTagged(startOff, url, tag);
            InsertTagged(startOff + url.Length, " ", null);
        }
        else
        {
            Buf.GetIterAtOffset(out var a, startOff);
            Buf.GetIterAtOffset(out var b, endOff);
            Buf.ApplyTag(linkTag, a, b);
        }
        _applying = false;
        _editor.GrabFocus();
    }

    /// <summary>The body as paragraphs of styled runs; the bullets and numbers
    /// the toolbar added are left out, trailing empty lines dropped.</summary>
    private List<ComposePara> Paragraphs()
    {
        // Builds one paragraph per buffer line, including blank ones, then drops the empty ones at
        // the end.
        var paras = new List<ComposePara>();
        var table = Buf.GetTagTable();
        var marker = table.Lookup("marker");
        for (int l = 0; l < Buf.GetLineCount(); l++)
        {
            Buf.GetIterAtLine(out var line, l);
            // A line's kind comes from the tag on its first character; lines without one are "p".
            string kind = new[] { "ul", "ol", "quote" }
                .FirstOrDefault(k => line.HasTag(table.Lookup(k))) ?? "p";
            var runs = new List<MailRun>();
            var it = line.Copy();
            while (!it.EndsLine())
            {
                var next = it.Copy();
                // Stops at the next place where any tag starts or ends; if there is none it goes
                // to the buffer end, which the line end check below catches.
                next.ForwardToTagToggle(null);
                var end = it.Copy();
                end.ForwardToLineEnd();
                // A run never crosses the line end, and a step that does not move forward is
                // replaced by the line end so the loop always advances.
                if (next.Compare(end) > 0 || next.Compare(it) <= 0) next = end;
                // Marker text is skipped, so bullets and numbers added by the toolbar are never
                // sent as text.
                if (!it.HasTag(marker))
                {
                    string text = Buf.GetText(it, next, false);
                    string? color = Palette.FirstOrDefault(c => it.HasTag(table.Lookup("color" + c)));
                    // Takes the address of the first link tag on this run, or null.
                    string? link = _links.FirstOrDefault(p => table.Lookup(p.Key) is { } t && it.HasTag(t)).Value;
                    // For a linked run the underline and colour are dropped, since those come from
                    // the link tag itself.
                    runs.Add(new MailRun(text, it.HasTag(table.Lookup("b")), it.HasTag(table.Lookup("i")),
                        it.HasTag(table.Lookup("u")) && link == null, false, link, link == null ? color : null, 1));
                }
                it = next;
            }
            paras.Add(new ComposePara(kind, runs));
        }
        while (paras.Count > 0 && paras[^1].Text.Length == 0) paras.RemoveAt(paras.Count - 1);
        // Trailing paragraphs with empty Text are gone; empty ones in the middle remain.
        return paras;
    }

    /// <summary>Attaches files from disk, up to the size limit in total.</summary>
    private async Task PickAsync(bool images)
    {
        // Picking images limits the dialog to image MIME types; otherwise any file is allowed.
        var dlg = FileDialog.New();
        if (images)
        {
            var filter = FileFilter.New();
            filter.AddMimeType("image/*");
            var filters = Gio.ListStore.New(FileFilter.GetGType());
            filters.Append(filter);
            dlg.SetFilters(filters);
        }
        Gio.ListModel? files;
        // A cancelled dialog throws a GException, which ends the pick without error text.
        try { files = await dlg.OpenMultipleAsync((Window)Widget.GetRoot()!); }
        catch (GLib.GException) { return; }     // cancelled
        if (files is null) return;
        for (uint i = 0; i < files.GetNItems(); i++)
        {
            // Items that are not local files with a path are skipped.
            if (files.GetObject(i) is not Gio.File file || file.GetPath() is not { } path) continue;
            var info = new FileInfo(path);
            // The limit applies to the total of all attachments; the first file that would pass it
            // stops the loop, and files added before it are kept.
            if (_att.Sum(a => a.Size) + info.Length > MailboxService.MaxAttachments)
            {
                _err.SetText(X("big"));
                break;
            }
            // The whole file is read into memory at once.
            _att.Add(MailboxService.Attachment(info.Name, Attachments.MimeOf(path),
                await File.ReadAllBytesAsync(path)));
        }
        // Redraws once after the loop, including after an early stop.
        DrawAtts();
    }

    private void DrawAtts()
    {
        // Removes every old chip before drawing the list again.
        for (var c = _atts.GetFirstChild(); c != null; c = _atts.GetFirstChild()) _atts.Remove(c);
        // Loops over a copy, since a chip's remove button changes `_att` and redraws.
        foreach (var a in _att.ToList())
        {
            var chip = Box.New(Orientation.Horizontal, 6);
            chip.AddCssClass("ory-mx-att");
            chip.Append(Ui.Fa("\uF0C6", 11));
            var name = Ui.Label(a.Name, "ory-mx-attname");
            name.SetEllipsize(EllipsizeMode.Middle);
            name.SetMaxWidthChars(28);
            chip.Append(name);
            chip.Append(Ui.Label(MailboxService.Size(a.Size), "ory-small"));
            var rm = Button.New();
            rm.SetChild(Ui.Fa("\uF00D", 10));
            rm.AddCssClass("flat");
            rm.SetTooltipText(T("discard") + ": " + a.Name);
            // Removes this attachment and redraws every chip.
            rm.OnClicked += (_, _) => { _att.Remove(a); DrawAtts(); };
            chip.Append(rm);
            _atts.Append(chip);
        }
        // With no attachments the strip has no margins, so it takes no space.
        _atts.SetMarginTop(_att.Count > 0 ? 8 : 0);
        _atts.SetMarginBottom(_att.Count > 0 ? 8 : 0);
    }
}
