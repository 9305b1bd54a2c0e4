/*
 * Builds the message side of the chat page: dashboard KPI tiles, switching between the home view
 * and the conversation view, sending a turn, and drawing owner and bot bubbles with their action
 * rows. SendAsync is the main path. It snapshots the composer and pending attachments, streams
 * partial text and tool status into one live bubble through idle callbacks, then swaps that bubble
 * for the fully rendered reply. The shared fields _busy, _sendCts, _thread and _messages tie these
 * steps together, and the done flag keeps late callbacks from touching the log. Copy, share, rate
 * and download buttons report through ChargeAsync and FeedbackAsync, which refresh the usage
 * display when the server returns usage.
 */
using System.Globalization;
using Adw;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.I18n;
using static Telronex.Desk.Services;

namespace Telronex.Desk.Views;

internal sealed partial class ChatPage
{
    /// <summary>Open the KPI tiles from a card of the route's own labelled data.</summary>
    void BuildTiles(Dashboard d)
    {
        // Tiles are rebuilt only while the dashboard tab is active; on any other tab the existing
        // tiles stay as they are.
        if (_tab != "dashboard") return;
        // The loop re-reads the first child after each removal, so it ends once the box is empty.
        for (Widget? c = _tiles.GetFirstChild(); c is not null; c = _tiles.GetFirstChild()) _tiles.Remove(c);
        // The euro sign is used when the KPI carries no currency symbol. For example, Sales30 of
        // 1234.5 shows as "1234.5 €", and 1200 shows as "1200 €" because of the "0.##" format.
        var c1 = d.Kpi.CurrencySymbol ?? "€";
        (string Glyph, string Value, string Key, string? Header, string Card)[] tiles =
        [
            ("\uF073", d.Counts.Calendar7.ToString(CultureInfo.InvariantCulture), "cm.kWeek", null, "agenda"),
            ("\uF0AE", d.Kpi.TasksOpen.ToString(CultureInfo.InvariantCulture), "cm.kTasks",
             d.Kpi.TasksOverdue > 0 ? T("cm.kOverdue").Replace("{n}", d.Kpi.TasksOverdue.ToString(CultureInfo.InvariantCulture)) : null, "tasks"),
            ("\uF234", d.Kpi.LeadsNew.ToString(CultureInfo.InvariantCulture), "cm.kLeads", null, "leads"),
            ("\uF201", d.Kpi.Sales30.ToString("0.##", CultureInfo.InvariantCulture) + " " + c1, "cm.kSales", null, "sales"),
        ];
        // Each tuple holds a glyph, an invariant-formatted value, a label key, an optional alert
        // and the card name. Only the tasks tile can have an alert: with 3 overdue tasks it is
        // cm.kOverdue with {n} replaced by "3".
        foreach (var (glyph, value, key, header, card) in tiles)
        {
            var col = Box.New(Orientation.Vertical, 3);
            var icon = Ui.Fa(glyph, 14, false);
            icon.AddCssClass("ory-accent");
            icon.SetHalign(Align.Start);
            col.Append(icon);
            col.Append(Ui.Label(value, "ory-tile-value"));
            var sub = Box.New(Orientation.Horizontal, 0);
            sub.Append(Ui.Label(T(key), "ory-small"));
            // The alert follows the label after a middle dot and uses the alert style.
            if (header is not null) sub.Append(Ui.Label(" · " + header, "ory-tile-alert"));
            col.Append(sub);
            var tile = Button.New();
            tile.SetChild(col);
            tile.AddCssClass("ory-tile");
            tile.SetTooltipText(T(key));
            // A click opens the matching card, and the returned task is discarded.
            tile.OnClicked += (_, _) => _ = ShowCardAsync(card);
            _tiles.Append(tile);
        }
    }

    void ShowConversation()
    {
        // The guard keeps the composer from being moved again when the conversation view is
        // already showing.
        if (_stack.GetVisibleChildName() == "conv") return;
        _stack.SetVisibleChildName("conv");
        // The composer is detached from the home slot before it goes into the bottom slot, because
        // a GTK widget can have only one parent.
        _homeComposerSlot.SetChild(null);
        _bottomComposerSlot.SetChild(_composeWrap);
    }

    /// <summary>A "New chat" press: leave panel mode and start a fresh chat.</summary>
    public void StartNewChat()
    {
        // Panel mode is turned off first, so the new chat opens in the normal layout.
        SetPanelMode(false);
        NewChat();
    }

    /// <summary>
    /// Resets the page to an empty home view. It closes the side panels, starts a new ChatThread,
    /// clears the log and moves the composer back to the home slot, which reverses
    /// ShowConversation.
    /// </summary>
    void NewChat()
    {
        CloseDrawer();
        CloseCode();
        _thread = new ChatThread(_chat, L);
        // The first child is re-read after each removal until the message box is empty.
        for (var c = _messages.GetFirstChild(); c is not null; c = _messages.GetFirstChild())
            _messages.Remove(c);
        SetWide(false);
        _stack.SetVisibleChildName("home");
        // The bottom slot is cleared before the composer goes into the home slot, for the same
        // single-parent reason as in ShowConversation.
        _bottomComposerSlot.SetChild(null);
        _homeComposerSlot.SetChild(_composeWrap);
        // Redraws the list now that the fresh thread is in place.
        RenderList();
    }

    /// <summary>The send button serves both jobs: an arrow while idle, a square stop while a round is in flight.</summary>
    void SendStop(bool on)
    {
        if (on)
        {
            // A CSS square: the GTK4 default theme has no stop cursor glyph, which left the button blank.
            var box = Box.New(Orientation.Vertical, 0);
            box.AddCssClass("ory-stop-square");
            box.SetHalign(Align.Center);
            box.SetValign(Align.Center);
            _send.SetChild(box);
            _send.AddCssClass("stop");
            // The busy tooltip is the fixed word "Stop", while the idle tooltip below comes from
            // the translation key.
            _send.SetTooltipText("Stop");
        }
        else
        {
            // Puts back the idle glyph and removes the stop style, undoing the busy state.
            _send.SetChild(Ui.Fa("\uF1D8", 16));
            _send.RemoveCssClass("stop");
            _send.SetTooltipText(T("cm.send"));
        }
    }

    /// <summary>Fires a while after a reply said the credits ran out, for the
    /// host to read the billing state again.</summary>
    public event Action? BillingChanged;

    /// <summary>The bubble a streamed reply grows in: made on the first words,
    /// its text replaced as more come.</summary>
    void ReplaceLive(ref Widget? live, string text)
    {
        // Text is passed through ChatText.For before it is shown, both when a bubble is updated
        // and when one is created.
        var shown = Telronex.Core.Chat.ChatText.For(text, L);
        // This pattern matches the shape built below. AddBotRow appends the avatar and then the
        // column, so the column is the row's last child and the bubble is the column's first
        // child.
        if (live is Box row && row.GetLastChild() is Box col && col.GetFirstChild() is Label label)
        {
            label.SetText(shown);
            ScrollToEnd();
            return;
        }
        var bubble = Ui.Label(shown, "ory-bot-text", true);
        bubble.SetSelectable(true);
        var column = Box.New(Orientation.Vertical, 6);
        column.SetHexpand(true);
        column.Append(bubble);
        // Because live is passed by ref, the caller keeps the new row, so later updates edit it in
        // place and the row can be removed when the reply lands.
        live = AddBotRow(column);
    }

    async Task SendAsync()
    {
        var buffer = _input.GetBuffer();
        buffer.GetBounds(out var s, out var e);
        // The whole buffer is read and trimmed. Text of only spaces counts as empty.
        var text = buffer.GetText(s, e, false).Trim();
        // Nothing is sent while a round is busy, or when there is neither text nor a pending
        // attachment. Empty text with one attached file still sends.
        if (_busy || (text.Length == 0 && _pending.Count == 0)) return;

        // _busy is set before the first await, so a second press during the round returns at the
        // guard above.
        _busy = true;
        _sendCts = new CancellationTokenSource();
        SendStop(true);
        // The pending attachments are copied before the list is cleared, so this send uses the
        // snapshot.
        var files = _pending.ToList();
        _pending.Clear();
        for (var c = _pendingBox.GetFirstChild(); c is not null; c = _pendingBox.GetFirstChild())
            _pendingBox.Remove(c);
        _pendingBox.SetVisible(false);
        buffer.SetText("", 0);
        ShowConversation();
        AddOwner(text, files);
        var typing = AddWaiting(text);
        // live holds the streamed bubble row. done is set once the reply arrives, and from then on
        // queued idle callbacks do nothing.
        Widget? live = null;
        string? liveText = null;
        bool? liveNano = null;
        var done = false;

        try
        {
            var reply = await _thread!.SendAsync(text, files, _sendCts.Token, false, live: t =>
            {
                // For the two list-all prompts, any streamed chunk containing '#', '|' or ',' is
                // not shown. The final reply still renders in full.
                if ((text == T("do.allCust") || text == T("do.allSup")) && (t.Contains('#') || t.Contains('|') || t.Contains(','))) return;
                // A reply must never stream into the waiting row's text — or into
                // the toast — but into a bubble, like the web's stream does.
                GLib.Functions.IdleAdd(0, () =>
                {
                    if (done) return false;
                    if (live is null || liveText != Telronex.Core.Chat.ChatText.For(t, L)) ReplaceLive(ref live, t);
                    return false;
                });
            }, partial: st =>
            {
                if (done) return;
                // The status is split at the first colon. "search_web:weather" gives the name
                // "search_web" and the argument "weather". With no colon the whole string is the
                // name and the argument is empty.
                var i = st.IndexOf(':');
                var name = i < 0 ? st : st[..i];
                var arg = i < 0 ? "" : st[(i + 1)..];
                var curated = Telronex.Core.Chat.ChatText.For(arg, L);
                var act = Telronex.Core.Api.RunKeys.NameFor(name, L);
                // Web tools get a via-internet suffix on their argument text.
                if (name is "search_web" or "fetch_url") curated += " " + T("cm.viaInternet");
                GLib.Functions.IdleAdd(0, () =>
                {
                    if (done) return false;
                    // A known tool label replaces the bubble and sets liveNano. After that, plain
                    // argument text no longer overwrites it, and only another tool label can.
                    if (act != null) { liveNano = true; ReplaceLive(ref live, "✦ " + act + "…"); }
                    else if (arg.Length > 0 && liveNano != true) ReplaceLive(ref live, curated);
                    return false;
                });
            });
            // done is set before the log is changed, so idle callbacks still queued leave the
            // bubble alone.
            done = true;
            // A no-new-text client tool lets the turn continue: the bubble stays in
            // the log and the next round joins it.
            if (live is not null && reply.KeepLive) live = null;
            if (live is not null) _messages.Remove(live);
            _messages.Remove(typing);
            // A silent reply adds nothing more. The finally block still resets the busy state.
            if (reply.Silent) return;
            else if (reply.NoCredits)
            {
                AddBot(string.IsNullOrWhiteSpace(reply.Reply) ? T("chat.noCredits") : reply.Reply!, null, null);
                AddRouteButton("/billing#packs", T("chat.openBilling"));
                // BillingChanged fires once, seven seconds later. Returning false stops the
                // timeout from repeating.
                GLib.Functions.TimeoutAdd(0, 7000, () => { BillingChanged?.Invoke(); return false; });
            }
            else if (reply.Nano) AddNanoBot(reply);
            else
            {
                // The [GO:page] tag is taken out of the text, and its kind is kept on the reply
                // for the button.
                var (said, goKind) = Telronex.Core.Chat.ChatText.TakeGo(reply.Reply);   // a [GO:page] tag: off the words, onto its button
                reply = reply with { GoKind = goKind };
                // A null reply shows the sorry text instead of the stripped words.
                AddBot(reply.Reply is null ? T("chat.sorry") : said, reply.Cost, reply.Images);
                if (reply.GoKind is { } go) AddGoButton(go);
                Extras(reply);
                AddCrmChips(reply.Crm);
                if (!string.IsNullOrWhiteSpace(reply.Offer)) AddRouteButton(reply.Offer!, T("chat.offer"));
            }
            // Usage is shown for every branch that does not return early.
            if (reply.Usage is { } u) ShowUsage(u);
        }
        catch (OperationCanceledException)
        {
            // A cancelled round only removes the waiting row and adds no message.
            _messages.Remove(typing);
        }
        catch (ApiException)
        {
            _messages.Remove(typing);
            AddBot(T("chat.noNet"), null, null);
        }
        finally
        {
            // This repeats the work for paths that threw: it stops stray callbacks, removes a
            // bubble that is still held, frees the token, restores the button and refocuses the
            // input.
            done = true;
            if (live is not null) _messages.Remove(live);
            _busy = false;
            _sendCts?.Dispose();
            _sendCts = null;
            SendStop(false);
            _input.GrabFocus();
            // The conversation list is reloaded without waiting for it.
            _ = LoadConvsAsync();
        }
    }

    // ---- the bubbles, in the web's palette ---------------------------------

    void AddOwner(string text, IReadOnlyList<Attachment> files)
        => AddOwner(text, files.Where(f => f.IsImage).Select(f => f.DataUrl).ToList(),
                    files.Where(f => !f.IsImage).Select(f => f.Name).ToList(), 0);

    /// <summary>An owner turn as the log stores it: text, then photos and files as fenced blocks.</summary>
    void AddStoredOwner(string content)
    {
        // The stored content is parsed into the text, image URLs, file names and a count of
        // pictures without data.
        var (text, images, files, pictures) = Telronex.Core.Chat.ChatText.Owner(content);
        AddOwner(text, images, files, pictures);
    }

    /// <summary>
    /// Builds a right-aligned column in this order: image grid, file cards, one placeholder card
    /// per picture without data, the text bubble, then a timestamp.
    /// </summary>
    void AddOwner(string text, IReadOnlyList<string> images, IReadOnlyList<string> files, int pictures)
    {
        var col = Box.New(Orientation.Vertical, 6);
        col.SetHalign(Align.End);
        if (images.Count > 0) col.Append(ChatImages.Grid(images, _overlay));
        foreach (var f in files) col.Append(FileCard(f, false));
        for (var i = 0; i < pictures; i++) col.Append(FileCard(T("chat.image"), true));
        if (text.Length > 0)
        {
            // The owner's text is passed through Profanity.Mask before display. Lines wrap at 60
            // characters, breaking words if needed.
            var bubble = Label.New(Telronex.Core.Chat.Profanity.Mask(text, null));
            bubble.SetWrap(true);
            bubble.SetWrapMode(Pango.WrapMode.WordChar);
            bubble.SetMaxWidthChars(60);
            bubble.SetXalign(0);
            bubble.SetSelectable(true);
            bubble.AddCssClass("ory-owner-bubble");
            bubble.SetHalign(Align.End);
            col.Append(bubble);
        }
        // The stamp is built from _lineTs and the current time.
        var stamp = Ui.Label(Telronex.Core.Chat.ChatMessage.Stamp(_lineTs, DateTime.Now), "ory-tiny");
        stamp.SetHalign(Align.End);
        col.Append(stamp);
        _messages.Append(col);
        ScrollToEnd();
    }

    /// <summary>The round is in the bubble's blue animated breathing — no icon spinning beside it.</summary>
    Widget AddTyping()
    {
        // Three dot boxes carry the animation through CSS. The caller removes the returned row.
        var row = Box.New(Orientation.Horizontal, 5);
        Ui.Margins(row, 8, 0, 8, 48);
        for (var i = 0; i < 3; i++) { var dot = Box.New(Orientation.Horizontal, 0); dot.AddCssClass("ory-dot"); row.Append(dot); }
        _messages.Append(row);
        ScrollToEnd();
        return row;
    }

    Widget AddBotWidget(Widget content, int? cost = null)
    {
        var col = Box.New(Orientation.Vertical, 6);
        col.SetHexpand(true);
        col.Append(content);
        var meta = Box.New(Orientation.Horizontal, 12);
        meta.AddCssClass("ory-actions");
        meta.Append(Ui.Label(Telronex.Core.Chat.ChatMessage.Stamp(_lineTs, DateTime.Now), "ory-tiny"));
        // The cost label appears only for a positive cost; null or 0 hides it.
        if (cost is > 0) meta.Append(CostLabel(cost.Value));
        col.Append(meta);
        return AddBotRow(col);
    }

    Widget CostLabel(int cost)
    {
        var bolt = Box.New(Orientation.Horizontal, 4);
        var g = Ui.Fa("\uF0E7", 11);
        g.AddCssClass("ory-bolt");
        bolt.Append(g);
        // The singular key is used only for a cost of 1. A cost of 3 uses chat.interactions with
        // {n} set to "3", and that text is also placed into the tooltip.
        var txt = T(cost == 1 ? "chat.interaction" : "chat.interactions").Replace("{n}", cost.ToString(CultureInfo.InvariantCulture));
        bolt.Append(Ui.Label(txt, "ory-tiny"));
        bolt.SetTooltipText(T("chat.costTip").Replace("{n}", txt));
        return bolt;
    }

    /// <summary>
    /// Appends the avatar first and then the column. ReplaceLive depends on this order to find the
    /// bubble.
    /// </summary>
    Box AddBotRow(Box col)
    {
        var row = Box.New(Orientation.Horizontal, 12);
        var av = Ui.Avatar(36);
        LoadAvatar(av);
        av.SetValign(Align.Start);
        row.Append(av);
        row.Append(col);
        _messages.Append(row);
        ScrollToEnd();
        return row;
    }

    /// <summary>A nano result: the notice, the reply and its actions.</summary>
    void AddNanoBot(Telronex.Core.Chat.ChatReply r)
    {
        var col = Box.New(Orientation.Vertical, 6);
        col.SetHexpand(true);
        // The nano notice comes first, then the reply as markdown, with a null reply treated as
        // empty. The actions row carries no cost.
        col.Append(NanoUi.Notice(r.NanoNotice));
        col.Append(ChatMarkdownGtk.Blocks(r.Reply ?? "", out _));
        col.Append(Actions(r.Reply ?? "", null));
        AddBotRow(col);
    }

    /// <summary>A row rebuilt from a stored log: placed images and fenced file blocks back as their own cards — a refresh restores a rich gallery as it was.</summary>
    void AddStoredBot(string content)
    {
        // The stored content is split into text, placed images and file references. Placed images
        // go to AddBot as passed images, so they get picture actions.
        var (text, placed, refs) = Telronex.Core.Chat.ChatRich.Stored(content);
        AddBot(text, null, placed);
        foreach (var f in refs) AddFileChip(f);
    }

    /// <summary>A rich part as a card: a media card, or a file or game card with its link.</summary>
    Widget RichCard(Telronex.Core.Chat.RichPart p)
    {
        // Route a link the way every other button here routes it, never as a download.
        Button Link(string label, string url, bool solid)
        {
            var b = Button.NewWithLabel(label);
            b.AddCssClass(solid ? "ory-go-btn" : "ory-rich-link");
            b.SetValign(Align.Center);
            // A link opens through Ui.OpenUri rather than being saved.
            b.OnClicked += (_, _) => Ui.OpenUri(url);
            return b;
        }
        if (p.Kind == RichKind.Media)
        {
            // A media card: the image, the title and subtitle, then its buttons in a row.
            var card = Box.New(Orientation.Vertical, 0);
            card.AddCssClass("ory-rich-card");
            // Children are clipped to the card, and the width request is 280.
            card.SetOverflow(Overflow.Hidden);
            card.SetSizeRequest(280, -1);
            card.SetHalign(Align.Start);
            if (p.Image is { } src) card.Append(ChatImages.One(src, _overlay));
            var body = Box.New(Orientation.Vertical, 4);
            body.SetMarginStart(12);
            body.SetMarginEnd(12);
            body.SetMarginTop(10);
            body.SetMarginBottom(12);
            var title = Ui.Label(p.Text, "ory-rich-title", true);
            title.SetXalign(0);
            body.Append(title);
            if (!string.IsNullOrEmpty(p.Sub))
            {
                var sub = Ui.Label(p.Sub, "ory-b-muted", true);
                sub.SetXalign(0);
                body.Append(sub);
            }
            if (p.Buttons is { Count: > 0 } btns)
            {
                var row = Box.New(Orientation.Horizontal, 6);
                row.SetMarginTop(6);
                foreach (var (label, url) in btns) row.Append(Link(label, url, true));
                body.Append(row);
            }
            card.Append(body);
            return card;
        }
        var isGame = p.Kind == RichKind.Game;
        var fc = Box.New(Orientation.Horizontal, 10);
        fc.AddCssClass("ory-rich-file");
        fc.SetHalign(Align.Start);
        var tag = Gtk.Label.New(null);
        // The tag text is markup-escaped. Games show a controller emoji, and a null tag shows
        // "FILE".
        tag.SetMarkup("<span foreground=\"#ffffff\" weight=\"bold\">" + GLib.Functions.MarkupEscapeText(isGame ? "🎮" : (p.Tag ?? "FILE"), -1) + "</span>");
        var tagC = Box.New(Orientation.Horizontal, 0);
        // The style comes from the lowercased tag. "PDF" gives ory-rich-tag-pdf, a null tag gives
        // ory-rich-tag-file, and a game gives ory-rich-tag-game.
        tagC.AddCssClass("ory-rich-tag-" + (isGame ? "game" : (p.Tag ?? "file").ToLowerInvariant()));
        tagC.AddCssClass("ory-rich-tag");
        tag.SetHexpand(true);
        tagC.Append(tag);
        fc.Append(tagC);
        var nm = Ui.Label(p.Text, "ory-rich-title");
        nm.SetEllipsize(Pango.EllipsizeMode.End);
        nm.SetMaxWidthChars(40);
        fc.Append(nm);
        // Games get a solid play button, other kinds a plain download link. A null Url becomes an
        // empty string.
        fc.Append(Link(isGame ? "▶ " + T("chat.rich.play") : T("chat.download"), p.Url ?? "", isGame));
        return fc;
    }

    void AddBot(string text, int? cost = null, List<string>? images = null)
    {
        var col = Box.New(Orientation.Vertical, 6);
        col.SetHexpand(true);
        var appended = new List<string>();
        // Text parts render as markdown and their inline images are collected. Every other part
        // becomes a rich card.
        foreach (var p in Telronex.Core.Chat.ChatRich.Split(text))
        {
            if (p.Kind == RichKind.Text)
            {
                col.Append(ChatMarkdownGtk.Blocks(p.Text, out var imgs));
                appended.AddRange(imgs);
            }
            else col.Append(RichCard(p));
        }
        // Passed images first, then the reply's own, each once.
        var pasted = new HashSet<string>(images ?? []);
        // Passed images come first, each URL shown once, and only passed images get picture
        // actions. With images [a] and markdown [a, b], a appears once with actions and b appears
        // without.
        foreach (var u in (images ?? []).Concat(appended).Distinct())
        {
            col.Append(ChatImages.One(u, _overlay));
            if (pasted.Contains(u)) col.Append(PictureActions(u, "image"));
        }
        // Blank text with passed images gets only the stamp and cost. Blank text without images
        // still gets the full actions row.
        if (string.IsNullOrWhiteSpace(text) && images is { Count: > 0 })
        {
            // Photos answer themselves — the stamp and cost still keep their place.
            var meta = Box.New(Orientation.Horizontal, 12);
            meta.AddCssClass("ory-actions");
            meta.Append(Ui.Label(ChatMessage.Stamp(_lineTs, DateTime.Now), "ory-tiny"));
            if (cost is > 0) meta.Append(CostLabel(cost.Value));
            col.Append(meta);
        }
        else col.Append(Actions(text, cost));

        AddBotRow(col);
    }

    /// <summary>Per-answer actions: copy, share, listen, rate — and the interaction count — never images.</summary>
    Widget Actions(string text, int? cost)
    {
        var actions = Box.New(Orientation.Horizontal, 12);
        actions.AddCssClass("ory-actions");
        actions.Append(Ui.Label(ChatMessage.Stamp(_lineTs, DateTime.Now), "ory-tiny"));
        // Only bold markers are stripped from the text that goes to the clipboard.
        var plain = text.Replace("**", "");
        var copy = ActionButton("\uF0C5", true, T("chat.act.copy"));
        // Copy and share both put the plain text on the clipboard but charge under different
        // reasons.
        copy.OnClicked += (_, _) => { Widget.GetClipboard().SetText(plain); Charge("copy"); Flash(copy, "\uF0C5", true); };
        actions.Append(copy);
        var share = ActionButton("\uF1E0", false, T("chat.act.share"));
        share.OnClicked += (_, _) => { Widget.GetClipboard().SetText(plain); Charge("share"); Flash(share, "\uF1E0", false); };
        actions.Append(share);

        var up = ActionButton("\uF164", true, T("chat.act.good"));
        var down = ActionButton("\uF165", true, T("chat.act.bad"));
        // Each answer keeps its own rating. Pressing the same thumb again clears it to "none" and
        // sends that, while pressing the other thumb switches the rating.
        var rating = "none";
        up.OnClicked += (_, _) =>
        {
            if (rating == "up") { rating = "none"; up.RemoveCssClass("rated"); _ = FeedbackAsync("none", ""); return; }
            rating = "up"; up.AddCssClass("rated"); down.RemoveCssClass("rated"); _ = FeedbackAsync("up", "");
        };
        down.OnClicked += (_, _) =>
        {
            if (rating == "down") { rating = "none"; down.RemoveCssClass("rated"); _ = FeedbackAsync("none", ""); return; }
            rating = "down"; down.AddCssClass("rated"); up.RemoveCssClass("rated"); _ = FeedbackAsync("down", "");
        };
        actions.Append(up);
        actions.Append(down);

        var listen = ActionButton("\uF028", false, T("chat.act.listen"));
        listen.OnClicked += (_, _) => _ = ListenAsync(listen, text);
        actions.Append(listen);

        if (cost is > 0) actions.Append(CostLabel(cost.Value));
        return actions;
    }

    /// <summary>A picture's own affordances — save, share, like or dislike — and nothing else: no copy, no read-aloud.</summary>
    Widget PictureActions(string url, string kind = "image", string? name = null)
    {
        var row = Box.New(Orientation.Horizontal, 12);

        // Download and share, then likes and dislikes.
        var save = ActionButton("\uF019", false, T("chat.download"));
        // Only the "file" kind passes a name to the download. Images download without one.
        save.OnClicked += (_, _) => { Charge("download"); if (kind == "file") ChatImages.DownloadAsync(url, Widget, name); else ChatImages.DownloadAsync(url, Widget); };
        row.Append(save);

        var share = ActionButton("\uF1E0", false, T("chat.act.share"));
        // Share copies the picture URL, not any text.
        share.OnClicked += (_, _) => { Widget.GetClipboard().SetText(url); Charge("share"); Flash(share, "\uF1E0", false); };
        row.Append(share);

        var up = ActionButton("\uF164", true, T("chat.act.good"));
        var down = ActionButton("\uF165", true, T("chat.act.bad"));
        var rating = "none";
        up.OnClicked += (_, _) =>
        {
            // Picture ratings send the translated chat.picture text with the feedback, where
            // answer ratings send an empty string.
            if (rating == "up") { rating = "none"; up.RemoveCssClass("rated"); _ = FeedbackAsync("none", T("chat.picture")); return; }
            rating = "up"; up.AddCssClass("rated"); down.RemoveCssClass("rated"); _ = FeedbackAsync("up", T("chat.picture"));
        };
        down.OnClicked += (_, _) =>
        {
            if (rating == "down") { rating = "none"; down.RemoveCssClass("rated"); _ = FeedbackAsync("none", T("chat.picture")); return; }
            rating = "down"; down.AddCssClass("rated"); up.RemoveCssClass("rated"); _ = FeedbackAsync("down", T("chat.picture"));
        };
        row.Append(up);
        row.Append(down);
        return row;
    }

    /// <summary>Open a sheet: fetch the file and show its rows in a dialog.</summary>
    async Task ShowSheetAsync(string url, string name)
    {
        // The view is charged before the fetch, so it is charged even if the fetch fails.
        Charge("view");
        var grid = Grid.New();
        grid.AddCssClass("ory-list-grid");
        try
        {
            // An http or https URL is used as given. Otherwise leading slashes are trimmed, so
            // "/files/a.csv" becomes "files/a.csv".
            var bytes = await Services.Api.GetBytesAsync(url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : url.TrimStart('/'));
            var rows = Telronex.Core.Chat.Csv.Parse(System.Text.Encoding.UTF8.GetString(bytes), 501);
            for (var r = 0; r < rows.Count; r++)
                for (var c = 0; c < rows[r].Count; c++)
                {
                    // Row 0 gets the header style. Each cell is placed at column c and row r.
                    var cell = Ui.Label(rows[r][c], r == 0 ? "ory-list-th" : "ory-list-td", true);
                    cell.SetXalign(0);
                    cell.SetMaxWidthChars(36);
                    cell.SetSelectable(true);
                    grid.Attach(cell, c, r, 1, 1);
                }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Console.Error.WriteLine("sheet: " + ex.Message);
            grid.Attach(Ui.Label(T("chat.sorry"), "ory-b-muted"), 0, 0, 1, 1);
        }

        var sheet = ScrolledWindow.New();
        sheet.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
        sheet.SetSizeRequest(640, 420);
        sheet.SetChild(grid);
        var dialog = Adw.AlertDialog.New(name, null);
        dialog.SetExtraChild(sheet);
        dialog.AddResponse("close", T("chat.sheet.close"));
        dialog.AddResponse("share", T("chat.act.share"));
        dialog.AddResponse("dl", T("chat.download"));
        dialog.SetResponseAppearance("dl", ResponseAppearance.Suggested);
        // Closing the dialog maps to the "close" response, which does nothing.
        dialog.SetCloseResponse("close");
        dialog.OnResponse += (_, e) =>
        {
            // Download charges and saves under the sheet's name. Share copies the URL and charges.
            if (e.Response == "dl") { Charge("download"); ChatImages.DownloadAsync(url, Widget, name); }
            else if (e.Response == "share") { Widget.GetClipboard().SetText(url); Charge("share"); }
        };
        dialog.Present(Widget);
    }

    static Button ActionButton(string glyph, bool regular, string? name = null)
    {
        var b = Button.New();
        b.SetChild(Ui.Fa(glyph, 12, regular));
        b.AddCssClass("ory-action");
        // A tooltip is set only when a name is given.
        if (name is not null) b.SetTooltipText(name);
        return b;
    }

    static void Flash(Button b, string glyph, bool regular)
    {
        b.SetChild(Ui.Fa("\uF00C", 12));
        // A check mark shows for 1.4 seconds before the original glyph returns. Returning false
        // makes the timeout fire once.
        GLib.Functions.TimeoutAdd(0, 1400, () => { b.SetChild(Ui.Fa(glyph, 12, regular)); return false; });
    }

    /// <summary>Charge an action by its reason, fire-and-forget.</summary>
    void Charge(string reason) => _ = ChargeAsync(reason);

    async Task ChargeAsync(string reason)
    {
        // Only ApiException is caught, and it is logged to stderr. When the call returns usage,
        // the display is refreshed.
        try { if (await _chat.ChargeAsync(reason) is { } u) ShowUsage(u); }
        catch (ApiException e) { Console.Error.WriteLine($"charge {reason}: {e.Message}"); }
    }

    async Task FeedbackAsync(string rating, string text)
    {
        // Feedback is tied to the current thread's Id, so _thread must already exist.
        try { if (await _chat.FeedbackAsync(rating, text, _thread!.Id) is { } u) ShowUsage(u); }
        catch (ApiException e) { Console.Error.WriteLine($"feedback: {e.Message}"); }
    }
}
