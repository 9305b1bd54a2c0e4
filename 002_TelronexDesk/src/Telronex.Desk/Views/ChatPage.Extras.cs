/*
 * Builds the chat page's side tray, shows dashboard cards inside the chat, and adds the extras
 * that follow a reply: file chips, PDF previews, toasts, pills, route buttons and CRM chips.
 * BuildSide redraws the tray from the cached `_dash`, and its rows call ShowCardAsync, SearchAsync
 * or EnterTab. ShowCardAsync renders a card, then stores it in `_thread`, charges it, saves,
 * reloads the conversation list and asks FollowUpAsync for a short bubble. The `_busy` flag is
 * shared by ShowCardAsync and the pill buttons, so a tap while a card is loading is ignored. Route
 * strings go through Route or Go and end in OpenPage or panel mode.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Telronex.Core;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.I18n;
using static Telronex.Core.I18n.Strings;
using Telronex.Desk;

namespace Telronex.Desk.Views;

internal sealed partial class ChatPage
{
    /// <summary>
    /// Removes every child of `_side` and appends the rows again in a fixed order: search, code
    /// entry, then either the section rows or the dashboard card rows, then the more/less toggle
    /// and, when it is open, the MorePages rows.
    /// </summary>
    private void BuildSide(Dashboard? d = null)
    {
        if (d is not null) _dash = d; // a null build keeps the cached/given state (mode switches)
        d = _dash;
        while (_side.GetFirstChild() is { } child) _side.Remove(child);
        // Both stay null when no dashboard was ever given, so the badges get null and SideRow
        // draws none.
        var kpi = d?.Kpi;
        var counts = d?.Counts;
        // Search conversations: always first in the list, also in the Panel mode.
        _side.Append(_searchRow = SideRow("\uF002", T("cm.search"), null, false, click: b => _ = SearchAsync(b)));
        AddCodeEntry();
        // Section rows replace the dashboard cards only outside the dashboard tab and only when
        // `_sec` has entries; otherwise the fixed card list is used.
        if (_tab != "dashboard" && _sec.Count > 0)
            foreach (var it in _sec)
                _side.Append(SideRow(it.Glyph, it.Label, it.Count, false, click: _ => SecGo(it)));
        else
        {
            // dashboard mode: cards + workspace links
            _side.Append(SideRow("\uF185", T("cm.today"), null, false, click: __ => _ = ShowCardAsync("today")));
            _side.Append(SideRow("\uF073", T("cm.agenda"), counts?.Agenda, false, click: __ => _ = ShowCardAsync("agenda")));
            // The badge counts open tasks and turns to the alert style when any task is overdue,
            // e.g. 5 open and 2 overdue shows "5" as an alert badge.
            _side.Append(SideRow("\uF0AE", T("cm.tasks"), kpi?.TasksOpen, (kpi?.TasksOverdue ?? 0) > 0, click: __ => _ = ShowCardAsync("tasks")));
            _side.Append(SideRow("\uF544", T("cm.automations"), counts?.Automations, false, click: __ => _ = ShowCardAsync("automations")));
            _side.Append(SideRow("\uF234", T("cm.leads"), kpi?.LeadsNew, false, click: __ => _ = ShowCardAsync("leads")));
            _side.Append(SideRow("\uF201", T("cm.sales"), null, false, click: __ => _ = ShowCardAsync("sales")));
            _side.Append(SideRow("\uF625", T("cm.usage"), null, false, click: __ => _ = ShowCardAsync("usage")));
        }
        // The toggle flips `_moreOpen` and rebuilds with null, so the cached dashboard is kept and
        // both this label and the chevron read the new state.
        _side.Append(SideRow("\uF141", T(_moreOpen ? "cm.less" : "cm.more"), null, false, chevron: true,
            click: _ => { _moreOpen = !_moreOpen; BuildSide(null); }));
        // "/profile" opens the "ai" tab; any other path loses its leading slash, so "/reports"
        // opens the "reports" tab.
        if (_moreOpen)
            foreach (var (path, key, glyph, regular) in MorePages)
                _side.Append(SideRow(glyph, T(key), null, false, regular: regular, click: _ => EnterTab(path == "/profile" ? "ai" : path.TrimStart('/'))));
    }

    /// <summary>One tray row: live glyph + label + optional count badge. chevron shows the open/closed direction, alert the badge style.</summary>
    private Gtk.Widget SideRow(string glyph, string text, int? badge, bool alert, bool chevron = false, Action<Gtk.Button>? click = null, bool regular = false)
    {
        var inner = Gtk.Box.New(Gtk.Orientation.Horizontal, 10);
        var g = Ui.Fa(glyph, 13.5, regular);
        g.SetSizeRequest(16, -1);
        inner.Append(g);
        var label = Ui.Label(text, "ory-side-text", false);
        label.SetHexpand(true);
        inner.Append(label);
        // The badge is drawn only for counts above zero. For null or zero, the chevron is drawn
        // instead when it is requested.
        if (badge is > 0)
        {
            // Counts above 99 are capped, so 150 shows "99+". Invariant culture keeps the digits
            // free of locale formatting.
            var b = Gtk.Label.New(badge.Value > 99 ? "99+" : badge.Value.ToString(CultureInfo.InvariantCulture));
            b.AddCssClass(alert ? "ory-badge-alert" : "ory-badge");
            b.SetValign(Gtk.Align.Center);
            inner.Append(b);
        }
        else if (chevron) inner.Append(Ui.Fa(_moreOpen ? "\uF077" : "\uF078", 11)); // expanded pages list upward
        var btn = Gtk.Button.New();
        btn.SetChild(inner);
        btn.AddCssClass("ory-side-item");
        // The handler receives the button itself, which lets SearchAsync anchor its popover to the
        // row.
        if (click is not null) btn.OnClicked += (_, _) => click(btn);
        return btn;
    }

    /// <summary>Shows a [CARD:kind] card in the chat; unless quiet, the card is stored, charged and followed up.</summary>
    private async Task ShowCardAsync(string kind, string? label = null, bool quiet = false, string category = "")
    {
        // A card request that arrives while another one is loading is dropped, not queued.
        if (_busy) return;
        CloseCode();
        CloseDrawer();
        // A card that is not quiet starts a new chat when messages are already shown, so it opens
        // its own conversation.
        if (!quiet && _messages.GetFirstChild() is not null) NewChat();
        _busy = true;
        _cards ??= new ChatCards(Services.Api, L);
        // Created once and reused. The card view opens nested cards by calling ShowCardAsync
        // again, and it gets Go, Note and a side refresh as callbacks.
        _cardView ??= new CardView(_cards, L, k => _ = ShowCardAsync(k), Go, Note, () => _ = RefreshSideAsync());
        SetPanelMode(false, null); // a card always comes as the chat, even from the panel tabs
        ShowConversation();
        // Without a label the key "cm." + kind is used, e.g. "cm.tasks".
        label ??= T("cm." + kind);
        if (!quiet) AddOwner(label, Array.Empty<Attachment>()); // a deep link card arrives without an echo
        // The typing row is removed on every path: right after the load, or in the catch.
        var typing = AddTyping();
        try
        {
            string text;
            // Connectors cards are built with the category by ConnectorsCardAsync. Every other
            // kind is loaded through `_cards`.
            if (kind == "connectors")
            {
                var (content, txt) = await ConnectorsCardAsync(category);
                _messages.Remove(typing);
                AddBotWidget(content, 1);
                text = txt;
            }
            else
            {
                var card = await _cards.LoadAsync(kind);
                _messages.Remove(typing);
                AddBotWidget(_cardView.Build(card), quiet ? null : 1);
                text = card.Text;
            }
            // A quiet card ends here, after rendering: nothing is stored, charged, saved or
            // followed up, and finally still clears `_busy`.
            if (quiet) return;
            _thread.AddCard(label, text); // the stored message is text + [CARD:kind]; the marker renders the card live
            // If ChargeAsync throws an ApiException, SaveAsync is skipped too. The error is only
            // logged, and the conversation reload and follow-up still run.
            try
            {
                var u = await _cards.ChargeAsync("card:" + kind); // charged AFTER rendering
                if (u is not null) ShowUsage(u);
                await _thread.SaveAsync();
            }
            catch (ApiException e) { Console.Error.WriteLine("card save: " + e.Message); }
            await LoadConvsAsync();
            // The usage card gets no follow-up bubble.
            if (kind != "usage") await FollowUpAsync(kind, text); // "we opened a card" bubble
            return;
        }
        catch (Exception e) when (e is ApiException or KeyNotFoundException or JsonException)
        {
            // Only these three exception types turn into the error bubble with a retry button.
            Console.Error.WriteLine("card " + kind + ": " + e.Message);
            _messages.Remove(typing);
            var erBox = Gtk.Box.New(Gtk.Orientation.Vertical, 8);
            erBox.Append(Ui.Label(T("cm.loadErr"), "ory-bot-text", true));
            var again = Gtk.Button.NewWithLabel(T("cm.retry"));
            again.AddCssClass("ory-cm-choice");
            again.SetHalign(Gtk.Align.Start);
            erBox.Append(again);
            var row = AddBotWidget(erBox);
            // The retry removes its own error row and calls ShowCardAsync with the kind alone, so
            // label, quiet and category take their defaults.
            again.OnClicked += (_, _) => { _messages.Remove(row); _ = ShowCardAsync(kind); };
        }
        finally { _busy = false; }
    }

    /// <summary>POST /api/chat/follow-up: a LIGHT bubble after a card is opened (empty text is nothing; its cost counts too).</summary>
    private async Task FollowUpAsync(string kind, string text)
    {
        var typing = AddTyping();
        try
        {
            // Usage is shown even when the reply is empty. An empty reply adds no bubble and no
            // pills.
            var r = await _thread.FollowUpAsync(kind, text);
            _messages.Remove(typing);
            if (r.Usage is { } u) ShowUsage(u);
            if (string.IsNullOrEmpty(r.Reply)) return;
            AddBot(r.Reply, r.Cost);
            if (r.Choices is { Count: > 0 } c) AddPills(c);
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("follow-up " + kind + ": " + e.Message);
            // On an API error the typing row is removed and nothing else is shown.
            _messages.Remove(typing);
        }
    }

    /// <summary>Shared extras after a reply: file chips first, then the after-text, the pill choices, the in-chat toast,
    /// the panels and the reply's route when its text carried no [GO:] marker.</summary>
    private void Extras(ChatReply reply)
    {
        // A null file list is treated as empty.
        foreach (var file in reply.Files ?? []) AddFileChip(file);
        if (!string.IsNullOrWhiteSpace(reply.ReplyAfter)) AddBot(reply.ReplyAfter);
        if (reply.Choices is { Count: > 0 } choices) AddPills(choices);
        if (!string.IsNullOrWhiteSpace(reply.Toast)) ShowChatToast(reply.Toast);
        Panels(reply);
        var go = reply.Go;
        // The route is used only when Go starts with a slash and has more after it, and only when
        // the reply text has no "[GO:" marker. Otherwise that marker is left to do the routing.
        if (go is { Length: > 1 } && go.StartsWith('/') && !(reply.Reply ?? "").Contains("[GO:", StringComparison.Ordinal))
        {
            // The page segment is the first path part before any '/', '?' or '#'; "/leads/42?x=1"
            // gives "leads" and keeps the full route.
            var seg = go.TrimStart('/').Split('/', '?', '#')[0];
            if (seg.Length > 0) OpenPage(seg, go);
        }
    }

    // ---- files, PDFs, toasts (chat extras) ----

    /// <summary>One uploaded-file chip inside the chat; csv opens the spreadsheet sheet, pdf the preview, the rest the system app.</summary>
    private void AddFileChip(FileRef f)
    {
        // Without a name, the file name of the URL without its query is used:
        // "/files/a/report.pdf?sig=1" gives "report.pdf".
        var name = string.IsNullOrWhiteSpace(f.Name) ? System.IO.Path.GetFileName(f.Url.Split('?')[0]) : f.Name;
        var inner = Gtk.Box.New(Gtk.Orientation.Horizontal, 8);
        var icon = Ui.Fa(name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? "\uF1C1" : "\uF6DD", 16); // file-pdf / file-eye
        icon.AddCssClass("ory-file-icon");
        inner.Append(icon);
        inner.Append(Ui.Label(name, "ory-file-name"));
        var chip = Gtk.Button.New();
        chip.SetChild(inner);
        chip.AddCssClass("ory-file-chip");
        chip.SetTooltipText(name);
        chip.OnClicked += (_, _) =>
        {
            // The file extension, checked case-insensitively at click time, picks the spreadsheet
            // sheet, the PDF preview or the system app.
            if (name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) _ = ShowSheetAsync(f.Url, name);
            else if (name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) _ = ShowPdfAsync(f.Url, name);
            else _ = OpenFileAsync(f.Url, name);
        };
        // the download arrow beside the chip
        var dlChip = Gtk.Button.New();
        dlChip.SetChild(Ui.Fa("\uF019", 12));
        dlChip.AddCssClass("flat");
        dlChip.AddCssClass("ory-file-dl");
        dlChip.SetTooltipText(T("chat.download"));
        dlChip.OnClicked += (_, _) => ChatImages.DownloadAsync(f.Url, Widget, name);
        var row = Gtk.Box.New(Gtk.Orientation.Horizontal, 4);
        row.SetHalign(Gtk.Align.Start);
        row.Append(chip);
        row.Append(dlChip);
        // same footer as an answer: the chip's stamp with the picture actions right after; no vote
        var tools = Gtk.Box.New(Gtk.Orientation.Horizontal, 12);
        tools.AddCssClass("ory-actions");
        // The footer stamp comes from `_lineTs` and the current time.
        tools.Append(Ui.Label(ChatMessage.Stamp(_lineTs, DateTime.Now), "ory-tiny"));
        tools.Append(PictureActions(f.Url, "file", name));
        var box = Gtk.Box.New(Gtk.Orientation.Vertical, 6);
        box.SetMarginStart(48); // aligned with the other bubbles
        box.SetHalign(Gtk.Align.Start);
        box.Append(row);
        box.Append(tools);
        _messages.Append(box);
        ScrollToEnd();
    }

    /// <summary>File view: PDFs render in-app through poppler (pdftoppm to PNG pages); without it, the PDF falls back to the xdg handler.</summary>
    private async Task ShowPdfAsync(string url, string name)
    {
        string dir, pdf;
        try
        {
            // Absolute http(s) URLs are passed as they are; relative ones lose their leading
            // slashes, so "/files/x.pdf" becomes "files/x.pdf".
            var bytes = await Services.Api.GetBytesAsync(url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : url.TrimStart('/'));
            // Each preview gets its own folder, named from a GUID in "N" format (32 hex digits),
            // so two previews never share page files.
            dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "telronex", "pdf-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            pdf = System.IO.Path.Combine(dir, "doc.pdf");
            await System.IO.File.WriteAllBytesAsync(pdf, bytes);
        }
        catch (Exception e) when (e is ApiException or System.Net.Http.HttpRequestException or TaskCanceledException or System.IO.IOException)
        {
            Console.Error.WriteLine("pdf: " + e.Message);
            return;
        }
        var ok = false;
        try
        {
            // pdftoppm renders up to 40 pages as PNG files
            var psi = new ProcessStartInfo("pdftoppm") { RedirectStandardError = true, RedirectStandardOutput = true };
            // Renders at 90 dpi up to page 40, writing PNG pages named from the prefix "p" inside
            // the preview folder.
            foreach (var arg in new[] { "-png", "-r", "90", "-l", "40", pdf, System.IO.Path.Combine(dir, "p") })
                psi.ArgumentList.Add(arg);
            // ArgumentList passes each argument separately, so paths with spaces need no quoting.
            using var proc = Process.Start(psi)!;
            // a huge PDF must not hold the chat forever, cap the wait
            await proc.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
            // Only exit code 0 counts as success; a timeout or a start failure leaves `ok` false.
            ok = proc.ExitCode == 0;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or TimeoutException or InvalidOperationException)
        {
            // Win32Exception is raised when the pdftoppm program cannot be started, e.g. when it
            // is not installed.
            Console.Error.WriteLine("pdftoppm: " + e.Message);
        }
        // Sorting by path length first puts "p-2.png" before "p-10.png" when the page numbers are
        // not zero-padded; equal lengths then sort by text.
        var pages = ok
            ? Directory.GetFiles(dir, "p-*.png").OrderBy(f => f.Length).ThenBy(f => f, StringComparer.Ordinal).ToList()
            : [];
        // With no rendered pages, the saved PDF is opened by the system handler through its file
        // URI.
        if (pages.Count == 0)
        {
            // no poppler: the xdg handler renders it
            Gtk.Functions.ShowUri(null, new Uri(pdf).AbsoluteUri, 0);
            return;
        }
        // The charge is made only when the in-app preview is actually shown.
        Charge("view"); // opening the preview is charged
        var col = Gtk.Box.New(Gtk.Orientation.Vertical, 10);
        foreach (var p in pages)
        {
            var pic = Gtk.Picture.NewForFilename(p);
            pic.SetCanShrink(true);
            pic.SetContentFit(Gtk.ContentFit.Contain);
            // Each page asks for 600×780 and is scaled to fit without cropping.
            pic.SetSizeRequest(600, 780);
            col.Append(pic);
        }
        var scroll = Gtk.ScrolledWindow.New();
        scroll.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        scroll.SetSizeRequest(640, 560);
        scroll.SetChild(col);
        // The dialog has three responses: "close" is also the close response, "share" copies the
        // URL to the clipboard and charges, and "dl" downloads and charges.
        var sheet = Adw.AlertDialog.New(name, null);
        sheet.SetExtraChild(scroll);
        sheet.AddResponse("close", T("chat.sheet.close"));
        sheet.AddResponse("share", T("chat.act.share"));
        sheet.AddResponse("dl", T("chat.download"));
        sheet.SetResponseAppearance("dl", Adw.ResponseAppearance.Suggested);
        sheet.SetCloseResponse("close");
        sheet.OnResponse += (_, e) =>
        {
            if (e.Response == "dl")
            {
                Charge("download");
                ChatImages.DownloadAsync(url, Widget, name); // the opened file itself, original url
            }
            else if (e.Response == "share")
            {
                Widget.GetClipboard().SetText(url);
                Charge("share");
            }
        };
        sheet.Present(Widget);
    }

    /// <summary>Open an uploaded file with the system app through the xdg handler.</summary>
    private static async Task OpenFileAsync(string url, string name)
    {
        // Every failure except OutOfMemoryException is logged and nothing opens.
        try
        {
            var bytes = await Services.Api.GetBytesAsync(url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : url.TrimStart('/'));
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "telronex");
            System.IO.Directory.CreateDirectory(dir);
            // Characters not allowed in file names split the name and are rejoined with "_". A
            // later file with the same name overwrites the earlier temp copy.
            var path = System.IO.Path.Combine(dir, string.Join("_", name.Split(System.IO.Path.GetInvalidFileNameChars())));
            await System.IO.File.WriteAllBytesAsync(path, bytes);
            Gtk.Functions.ShowUri(null, new Uri(path).AbsoluteUri, 0);
        }
        catch (Exception e) when (e is not OutOfMemoryException) { Console.Error.WriteLine("open file: " + e.Message); }
    }

    /// <summary>In-chat speech bubble for [TOAST:text]: a pill at the top right that clears itself.</summary>
    private void ShowChatToast(string text)
    {
        var pill = Gtk.Box.New(Gtk.Orientation.Horizontal, 9);
        pill.AddCssClass("ory-chat-toast");
        pill.SetHalign(Gtk.Align.End);
        pill.SetValign(Gtk.Align.Start);
        pill.SetMarginTop(72);
        pill.SetMarginEnd(22);
        // The pill takes no pointer input, so clicks reach the chat underneath.
        pill.SetCanTarget(false);
        pill.Append(Ui.Fa("\uF1D8", 14)); // paper-plane
        var label = Ui.Label(text, "ory-chat-toast-text", true);
        label.SetMaxWidthChars(36);
        pill.Append(label);
        _overlay.AddOverlay(pill);
        // The pill is removed after 4300 ms. Returning false stops the timeout from repeating.
        GLib.Functions.TimeoutAdd(0, 4300, () => { _overlay.RemoveOverlay(pill); return false; });
    }

    /// <summary>[GO:/path?query] or [GO:/connectors/shopify]: routes inside the chat panel.</summary>
    private void Route(string route)
    {
        // A blank route does nothing. A route without a leading slash gets one, so "leads/5"
        // becomes "/leads/5" and opens segment "leads".
        if (string.IsNullOrWhiteSpace(route)) return;
        if (route[0] != '/') route = "/" + route;
        var seg = route.TrimStart('/').Split('/', '?', '#')[0];
        if (seg.Length > 0) OpenPage(seg, route);
    }

    /// <summary>
    /// A button in the message list that sends its path to Route when clicked.
    /// </summary>
    private void AddRouteButton(string path, string label)
    {
        var btn = Gtk.Button.NewWithLabel(label);
        btn.AddCssClass("ory-go-btn");
        btn.SetHalign(Gtk.Align.Start);
        btn.SetMarginStart(48);
        btn.SetMarginBottom(4);
        btn.OnClicked += (_, _) => Route(path);
        _messages.Append(btn);
        ScrollToEnd();
    }

    /// <summary>CRM chips under a reply (lead / deal / consult / ticket) as quiet links.</summary>
    private void AddCrmChips(List<CrmChip>? list)
    {
        // A null or empty list adds nothing.
        if (list is not { Count: > 0 }) return;
        var row = Wrap.New();
        row.SetChildSpacing(6);
        row.SetLineSpacing(6);
        row.SetAlign(0);
        row.Widget.SetMarginStart(48);
        row.Widget.SetMarginTop(2);
        row.Widget.SetMarginBottom(8);
        foreach (var c in list)
        {
            // the kind labels translate when a key exists
            var kindLabel = Has(L, "chat.crm." + c.Kind) ? T("chat.crm." + c.Kind) : c.Kind ?? "";
            var inner = Gtk.Box.New(Gtk.Orientation.Horizontal, 5);
            inner.Append(Ui.Fa("\uF00C", 11)); // check
            inner.Append(Gtk.Label.New(kindLabel + ": " + c.Title));
            var chip = Gtk.Button.New();
            chip.SetChild(inner);
            chip.AddCssClass("ory-crm-chip");
            // The path is copied to a local so each chip's handler keeps its own value.
            var path = c.Path;
            chip.OnClicked += (_, _) => Route(path);
            row.Append(chip);
        }
        _messages.Append(row.Widget);
        ScrollToEnd();
    }

    private void AddGoButton(string kind)
    {
        // Kinds missing from GoPaths fall back to "/integrations".
        var path = ChatText.GoPaths.GetValueOrDefault(kind, "/integrations");
        var btn = Gtk.Button.NewWithLabel(T("chat.go." + kind));
        btn.AddCssClass("ory-go-btn");
        btn.SetHalign(Gtk.Align.Start);
        btn.SetMarginStart(48);
        btn.SetMarginBottom(4);
        // Unlike Route, the whole path without its leading slash is passed as the segment, not
        // only its first part.
        btn.OnClicked += (_, _) => OpenPage(path.TrimStart('/'), path);
        _messages.Append(btn);
        ScrollToEnd();
    }

    /// <summary>Greeting chips as pills (at most six): a chip sends its label, opens a link, shows its sub-options or routes.</summary>
    private void AddGreetChips(IReadOnlyList<GreetingChip> chips)
    {
        // Empty labels are dropped before the limit of six, so 8 chips with 2 empty labels give 6
        // pills.
        var list = chips.Where(c => !string.IsNullOrEmpty(c.Label)).Take(6).ToList();
        if (list.Count == 0) return;
        // The pick result drives AddPills: null sends the label, false keeps the row, and true
        // removes it.
        AddPills([.. list.Select(c => c.Label)], i =>
        {
            var act = list[i].Act();
            switch (act.Kind)
            {
                case GreetActKind.Say:
                    return null; // the label goes out as a message
                case GreetActKind.Open:
                    // Only an absolute URI is opened; other targets are ignored, and the row stays
                    // either way.
                    if (Uri.TryCreate(act.Target, UriKind.Absolute, out var uri)) Ui.OpenUri(uri.AbsoluteUri);
                    return false;
                case GreetActKind.Menu:
                    // A menu chip adds its options as a new pill row and removes the current row.
                    AddGreetChips(list[i].Options ?? []);
                    return true;
                default:
                    Route(act.Target);
                    return true;
            }
        });
    }

    /// <summary>Pill choices under a reply: a tap sends the text unless pick handles it (null = send, true also removes the row).
    /// The choices are handed to the image wait first.</summary>
    private void AddPills(IReadOnlyList<string> choices, Func<int, bool?>? pick = null)
    {
        // The choices go to the image wait before any button exists.
        _imgWait.Choices(choices);
        var wrap = Wrap.New();
        wrap.SetChildSpacing(8);
        wrap.SetLineSpacing(8);
        wrap.SetAlign(0);
        wrap.Widget.SetMarginStart(44);
        wrap.Widget.AddCssClass("ory-choices-row");
        wrap.Widget.SetMarginTop(2);
        wrap.Widget.SetMarginBottom(10);
        for (var i = 0; i < choices.Count; i++)
        {
            var choice = choices[i];
            // Copies the loop index so that each handler keeps its own value, because the for
            // loop's variable is shared.
            var at = i;
            var btn = Gtk.Button.NewWithLabel(choice);
            btn.AddCssClass("ory-choice");
            btn.OnClicked += (_, _) =>
            {
                // Taps are ignored while a card is loading.
                if (_busy) return;
                if (pick?.Invoke(at) is { } handled)
                {
                    if (handled) _messages.Remove(wrap.Widget);
                    return;
                }
                // Default action: remove the row, put the choice text in the input, and send it as
                // a user message.
                _messages.Remove(wrap.Widget);
                _input.GetBuffer().SetText(choice, -1);
                _ = SendAsync();
            };
            wrap.Append(btn);
        }
        // The extra connectors pill appears only on default pills, with no pick, on the
        // integrations tab.
        if (pick is null && _tab == "integrations")
        {
            var connectors = Gtk.Button.NewWithLabel(T("cm.connectors"));
            connectors.AddCssClass("ory-choice");
            connectors.OnClicked += (_, _) =>
            {
                if (_busy) return;
                _messages.Remove(wrap.Widget);
                _ = ShowCardAsync("connectors", T("cm.connectors"));
            };
            wrap.Append(connectors);
        }
        _messages.Append(wrap.Widget);
        ScrollToEnd();
    }

    /// <summary>Adds an assistant note that lives IN the conversation: a bubble, a chat message row and a quiet save.</summary>
    private void Note(string text)
    {
        AddBot(text);
        _thread.AddNote(text);
        // The save is not awaited. SaveQuietlyAsync only logs API errors.
        _ = SaveQuietlyAsync();
    }

    private async Task SaveQuietlyAsync()
    {
        try { await _thread.SaveAsync(); }
        catch (ApiException e) { Console.Error.WriteLine("save: " + e.Message); }
    }

    /// <summary>
    /// Fetches the dashboard and rebuilds both the tray (which caches it) and the tiles. On an API
    /// error both stay as they were.
    /// </summary>
    private async Task RefreshSideAsync()
    {
        try
        {
            var d = await _chat.DashboardAsync();
            BuildSide(d);
            BuildTiles(d);
        }
        catch (ApiException e) { Console.Error.WriteLine("dashboard: " + e.Message); }
    }

    // ---- search conversations ----

    private async Task SearchAsync(Gtk.Widget anchor)
    {
        // The popover appears and takes focus before the conversations load, so typing can start
        // at once. Fill runs on each change and once more after the load.
        var entry = Gtk.SearchEntry.New();
        entry.SetPlaceholderText(T("cm.search"));
        var list = Gtk.Box.New(Gtk.Orientation.Vertical, 2);
        var sw = Gtk.ScrolledWindow.New();
        sw.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        sw.SetMaxContentHeight(380);
        sw.SetPropagateNaturalHeight(true);
        sw.SetChild(list);
        var box = Gtk.Box.New(Gtk.Orientation.Vertical, 8);
        box.SetSizeRequest(300, -1);
        box.Append(entry);
        box.Append(sw);
        var pop = Gtk.Popover.New();
        pop.SetChild(box);
        pop.SetPosition(Gtk.PositionType.Right);
        pop.SetParent(anchor);
        // The popover is unparented when it closes, so a new one can be attached on the next
        // search.
        pop.OnClosed += (_, _) => pop.Unparent();
        IReadOnlyList<ConversationSummary> all = Array.Empty<ConversationSummary>();
        entry.OnSearchChanged += (_, _) => Fill();
        pop.Popup();
        entry.GrabFocus();
        // Loads up to 200 conversations. On failure the list stays empty and Fill shows the
        // no-results label.
        try { all = await _chat.ConversationsAsync(200); }
        catch (ApiException e) { Console.Error.WriteLine("search: " + e.Message); }
        Fill();
        void Fill()
        {
            Clear(list);
            var q = entry.GetText().ToLowerInvariant();
            // Titles match case-insensitively on the typed text, an empty query matches all, and
            // at most 40 results are listed.
            foreach (var c in all.Where(c => q.Length == 0 || c.Title.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(40))
            {
                var item = Gtk.Button.New();
                item.SetChild(Ui.Label(c.Title, "ory-conv-title"));
                item.AddCssClass("flat");
                item.OnClicked += (_, _) => { pop.Popdown(); _ = OpenFromListAsync(c.Id); };
                list.Append(item);
            }
            if (list.GetFirstChild() is null) list.Append(Ui.Label(T("cm.noResults"), "ory-empty"));
        }
    }

    private void Go(string path)
    {
        // The first path part picks the target: a section first, then a chat route, else panel
        // mode, with "profile" mapped to the "ai" tab, e.g. "/profile/keys" opens "ai".
        var first = path.TrimStart('/').Split('/')[0];
        if (TrySection(first, path) || ChatRoute(first, path)) return;
        var tab = first switch { "profile" => "ai", "dashboard" => "dashboard", _ => first }; // /dashboard = CRM overview tab
        SetPanelMode(true, tab, path);
    }
}
