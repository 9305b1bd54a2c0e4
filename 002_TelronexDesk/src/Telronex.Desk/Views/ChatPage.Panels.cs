/*
 * Builds the widgets that the assistant's replies place in the chat's message list: connector rows
 * and pills, recent-conversation buttons, and inline panel windows for voices, languages, the
 * website chat widget, media files and the AI's photo. Panels(reply) is the entry point. It hands
 * each panel string to Panel, which parses a kind and value and starts the matching builder, then
 * runs the reply's app actions and may start polling a remote task. Each panel builder first calls
 * PanelBox, which appends a clamped surface with loading dots to _messages right away; it then
 * fetches its data, clears the dots and fills the body. On an API error it logs and clears the
 * body or shows a short line. Successful saves report through Note and Charge with a "panel:" key,
 * and the code shares _thread, _following, _panelVoice and _messages with the rest of the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Adw;
using GObject;
using Gtk;
using Telronex.Core;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.Connectors;
using Telronex.Core.Crm;
using Telronex.Core.I18n;
using Telronex.Core.Panel;

namespace Telronex.Desk.Views;

/// The chat's panels: connector rows and pills, the conversation buttons, the
/// reply's panel dispatcher, the shared panel shapes, the voices / languages /
/// website chat / media panels and the reply's app actions.
internal sealed partial class ChatPage
{
    // ------------------------------------------------------------ Connectors

    /// Spec 52 §4: one catalog row.
    private Widget ConnectorRow(CatalogItem x, ConnectorsService svc, System.Action<CatalogItem, bool> set)
    {
        // Left to right the row holds an icon box, a flat button with name and category that opens
        // the connector's page, a status label and a switch.
        var row = Gtk.Box.New(Orientation.Horizontal, 12);
        row.AddCssClass("ory-cx-row");
        // ConnectorsService.Icon gives a glyph and a style: "brands" uses the brand font,
        // "regular" the regular weight, and any other style the default weight.
        var (icon, style) = ConnectorsService.Icon(x.Logo);
        var glyph = style is "brands" ? Ui.FaBrand(icon, 15) : Ui.Fa(icon, 15, style is "regular");
        var iconBox = Gtk.Box.New(Orientation.Vertical, 0);
        iconBox.AddCssClass("ory-cx-ic");
        // Vexpand lets the glyph fill the icon box's height, which keeps it vertically centred in
        // the row.
        glyph.SetVexpand(true);
        iconBox.Append(glyph);
        row.Append(iconBox);
        var text = Gtk.Box.New(Orientation.Vertical, 0);
        var name = Ui.Label(ConnectorsCard.Name(x), "ory-cx-name");
        name.SetXalign(0); name.SetEllipsize(Pango.EllipsizeMode.End);
        text.Append(name);
        var cat = Ui.Label(ConnectorsCard.Category(x), "ory-cx-cat");
        cat.SetXalign(0);
        text.Append(cat);
        var title = Gtk.Button.New();
        title.SetChild(text);
        title.AddCssClass("flat"); title.AddCssClass("ory-cx-m");
        title.SetHexpand(true);
        title.OnClicked += (_, _) => CxPage(x);
        row.Append(title);
        // Both the status text and its CSS class follow x.Connected as it was when the row was
        // built; nothing in this method updates them when the switch moves.
        var status = Ui.Label(T(x.Connected ? "cm.cxOn" : "cm.cxOff"), x.Connected ? "ory-cx-st-on" : "ory-cx-st");
        status.SetValign(Align.Center);
        row.Append(status);
        var sw = Switch.New();
        sw.SetActive(x.Connected);
        sw.SetValign(Align.Center);
        sw.SetTooltipText(ConnectorsCard.Name(x));
        // When `settling` is true the handler returns false and GTK applies the state change
        // itself; otherwise the change is handed to `set`.
        var settling = false;
        sw.OnStateSet += (s, _) =>
        {
            if (settling) return false;
            set(x, s.GetActive());
            // Returning true from state-set tells GTK that the handler manages the switch's state,
            // so the callback passed as `set` decides what the switch finally shows.
            return true;
        };
        row.Append(sw);
        return row;
    }

    /// The connector's own integrations page.
    private void CxPage(CatalogItem x)
    {
        // The connector's slug becomes an in-app path for ShowPagePanel.
        ShowPagePanel($"/integrations/{x.Slug}");
    }

    /// A new chat about one connector, opened with its intro.
    private void CxTalk(CatalogItem x)
    {
        // Does nothing while _busy is set.
        if (_busy) return;
        var (section, intro) = ConnectorsCard.Talk(x, PageName("integrations"), L);
        // NewChat must run before the section is assigned so that the section lands on the fresh
        // _thread; ++_tabSeq gives IntroAsync a new sequence number for this chat.
        NewChat(); _thread.Section = section;
        _ = IntroAsync(intro, ++_tabSeq);
    }

    /// The connected connectors as pills; each starts a chat about itself.
    private async Task CxPillsAsync()
    {
        List<CatalogItem> on;
        try
        {
            var svc = new ConnectorsService(Services.Api);
            // A null Connectors list counts as empty.
            var all = (await svc.CatalogAsync(L)).Connectors ?? [];
            on = all.Where(x => x.Connected).ToList();
        }
        catch (ApiException e) { Console.Error.WriteLine($"cx pills: {e.Message}"); return; }
        // With no connected connectors, or after the logged API error above, no row is added.
        if (on.Count == 0) return;
        // A small accent dot leads each connected name.
        var row = PillRow(on.Select(x =>
        {
            var dot = Gtk.Box.New(Orientation.Horizontal, 0);
            dot.AddCssClass("ory-cx-dot");
            dot.SetValign(Align.Center);
            // Each tuple holds the name, no preview, a click that starts a chat about this
            // connector, and the dot as its icon; the casts give the tuple the element types
            // PillRow takes.
            return (ConnectorsCard.Name(x), (string?)null, (System.Action)(() => CxTalk(x)), (Widget?)dot);
        }));
        // The row goes in ahead of the last choices row, when there is one.
        Widget reply = null!;
        // Every child of _messages is visited, so `reply` ends on the last row that carries
        // "ory-choices-row".
        for (var w = _messages.GetFirstChild(); w is not null; w = w.GetNextSibling())
            if (w.HasCssClass("ory-choices-row")) reply = w;
        // If there is no choices row, or it has no previous sibling, the pills go at the end.
        // Example: with children [A, choices], the row goes after A, that is, just ahead of the
        // choices.
        var before = reply?.GetPrevSibling();
        if (before is not null) _messages.InsertChildAfter(row, before);
        else _messages.Append(row);
        ScrollToEnd();
    }

    /// A handful of the shop's recent conversations as direct buttons — a person,
    /// the start of what they said, straight to their thread — then one to all.
    private async Task ConvButtonsAsync()
    {
        List<ConvItem> convs;
        try
        {
            // Asks for at most six conversations, with null as the first argument; a null Items
            // list counts as empty.
            convs = (await new CrmA(Services.Api, () => Services.Session.Token).ConversationsAsync(null, 6)).Items ?? [];
        }
        catch (ApiException e) { Console.Error.WriteLine($"conv buttons: {e.Message}"); return; }
        if (convs.Count == 0) return;
        // Take(6) keeps the cap even if more items come back.
        var pills = convs.Take(6).Select(it =>
        {
            // The label falls back from name to displayed phone; when both are missing or blank
            // after trimming, a fixed channel name is used.
            var who = (it.Name ?? it.PhoneDisplay ?? "").Trim();
            who = who.Length > 0 ? who : "WhatsApp";
            // The preview is the first 22 characters. A 30-character message shows characters
            // 0–21, and an empty or null text gives no preview.
            var text = string.IsNullOrEmpty(it.Text) ? null : it.Text.Length > 22 ? it.Text[..22] : it.Text;
            // The channel's own mark; the brand name is no string to localise.
            var wa = Ui.FaBrand("\uf232", 13.5);
            wa.AddCssClass("ory-wa");
            // A click opens the thread by raw phone (empty if null) with the same name-or-phone
            // label used for display.
            return (who, text, (System.Action)(() => ConvThread(it.PhoneRaw ?? "", it.Name ?? it.PhoneDisplay ?? "")), (Widget?)wa);
        }).ToList();
        // A final pill with a list icon opens the full conversations page.
        pills.Add((T("cm.seeAll"), null, () => ShowPagePanel("/activity/conversations"), Ui.Fa("\uf03a", 13, false)));
        _messages.Append(PillRow(pills));
        ScrollToEnd();
    }

    /// A wrapping row of pill buttons: an optional icon in front of the name,
    /// and a dimmed preview after it.
    private Widget PillRow(IEnumerable<(string Name, string? Text, System.Action Click, Widget? Icon)> pills)
    {
        // Wrap moves buttons onto new lines when width runs out; the 44 px start margin matches
        // the indent PanelBox uses for panels.
        var wrap = Wrap.New();
        wrap.SetChildSpacing(8); wrap.SetLineSpacing(8);
        wrap.SetAlign(0);
        wrap.Widget.SetMarginStart(44); wrap.Widget.SetMarginTop(2);
        wrap.Widget.SetMarginBottom(10);
        foreach (var (name, text, click, icon) in pills)
        {
            var inner = Gtk.Box.New(Orientation.Horizontal, 0);
            // A 6 px gap separates the optional icon from the name.
            if (icon is not null) { icon.SetMarginEnd(6); inner.Append(icon); }
            inner.Append(Gtk.Label.New(name));
            if (text is not null)
            {
                var preview = Gtk.Label.New(text);
                // The preview is dimmed to 55% opacity so that it reads as secondary to the name.
                preview.SetOpacity(0.55);
                preview.SetMarginStart(5);
                inner.Append(preview);
            }
            var btn = Gtk.Button.New();
            btn.SetChild(inner);
            btn.AddCssClass("ory-choice");
            btn.SetTooltipText(name);
            btn.OnClicked += (_, _) => click();
            wrap.Append(btn);
        }
        return wrap.Widget;
    }

    // --------------------------------------------------- The agent in the chat

    /// The reply's panels, then its app actions, then the task it started.
    private void Panels(ChatReply reply)
    {
        // The order is panels first, then app actions, then following the remote task; null lists
        // are skipped.
        foreach (var p in reply.Panels ?? [])
            Panel(p);
        foreach (var a in reply.App ?? [])
            AppAction(a);
        // Not awaited; FollowAsync itself refuses a task id that is already being followed.
        if (reply.Remote?.TaskId is { } tid) _ = FollowAsync(tid);
    }

    /// Follows a task the agent runs on the user's computer: its steps as
    /// they come, the question when it waits for a yes, then its result —
    /// for as long as its kind allows, and only in the chat that started it.
    private async Task FollowAsync(int id)
    {
        // _following holds the ids being polled. Add returns false for an id already present, so
        // each id has at most one loop, and the finally block frees it on every exit.
        if (!_following.Add(id)) return;
        var panels = new ChatPanels(Services.Api);
        // The thread is captured so that each round can check it is still _thread; switching or
        // starting a chat ends the polling.
        var thread = _thread;
        var since = DateTime.UtcNow;
        // `steps` counts the step lines already shown and `asked` holds the number of the last
        // approval prompt shown.
        var steps = 0;
        var asked = 0;
        try
        {
            while (ReferenceEquals(thread, _thread))
            {
                RemoteTask? t;
                // An API error ends following after logging; the finally block still removes the
                // id.
                try { t = await panels.RemoteTaskAsync(id); }
                catch (ApiException e) { Console.Error.WriteLine($"follow {id}: {e.Message}"); return; }
                // A null task, or a thread change during the await, also ends the loop.
                if (t is null || !ReferenceEquals(thread, _thread)) return;
                // Skip(steps) shows only new steps. Example: with 3 shown and the task now listing
                // 5, steps 4 and 5 are appended and `steps` becomes 5. A step for which StepLine
                // gives null is not shown.
                foreach (var step in (t.Steps ?? []).Skip(steps))
                    if (ChatPanels.StepLine(step) is { } line) _messages.Append(SystemLine(line));
                steps = t.Steps?.Count ?? 0;
                // A prompt is added only when w.N differs from the last one shown, so the same
                // waiting question is not repeated on later polls.
                if (t.Awaiting is { } w && w.N != asked)
                {
                    asked = w.N;
                    Approval(panels, id, w);
                }
                if (ChatPanels.Finished(t))
                {
                    // A non-blank result is shown as a bot bubble and also recorded in the
                    // thread's lines.
                    if (!string.IsNullOrWhiteSpace(t.Result)) { AddBot(t.Result); _thread.AddLine(false, t.Result); }
                    return;
                }
                ScrollToEnd();
                // The time limit depends on the task kind (a null kind passes "") and is measured
                // from when following began, not from the last change.
                if (DateTime.UtcNow - since > ChatPanels.FollowLimit(t.Kind ?? "")) return;
                // The task is polled every two seconds.
                await Task.Delay(2000);
            }
        }
        finally { _following.Remove(id); }
    }

    /// The question a waiting task asks: what it wants to do, and yes /
    /// yes to all / no. The answer goes back; the task goes on.
    private void Approval(ChatPanels panels, int id, Awaiting w)
    {
        var col = Gtk.Box.New(Orientation.Vertical, 8);
        // The column holds what the task wants to do, an optional detail in code style, and then
        // the answer buttons.
        col.Append(Ui.Label(ChatPanels.ApprovalSay(w), "ory-bot-text", true));
        var detail = ChatPanels.ApprovalDetail(w);
        if (detail.Length > 0) col.Append(Ui.Label(detail, "ory-code", true));
        var row = Gtk.Box.New(Orientation.Horizontal, 8);
        // Three buttons: yes (ok), yes to all (ok and all) and no (neither).
        foreach (var (key, ok, all) in new[] { ("cp.rt.yes", true, false), ("cp.rt.all", true, true), ("cp.rt.no", false, false) })
        {
            var b = Button.NewWithLabel(T(key));
            b.AddCssClass("ory-cm-choice");
            b.OnClicked += async (_, _) =>
            {
                // Every button is disabled at once so that a second answer cannot be sent while
                // the first is in flight.
                for (var c = row.GetFirstChild(); c is not null; c = c.GetNextSibling()) c.SetSensitive(false);
                try
                {
                    // The answer carries w.N so the server can match it to this exact question.
                    var d = await panels.AnswerAsync(id, w.N, ok, all);
                    // On success the buttons are hidden and a line states whether the server
                    // reports the action allowed or denied.
                    row.SetVisible(false);
                    col.Append(SystemLine(T(d.Ok ? "cp.rt.allowed" : "cp.rt.denied")));
                }
                catch (ApiException e)
                {
                    Console.Error.WriteLine($"approval {id}: {e.Message}");
                    // On failure the buttons are enabled again so the user can answer once more.
                    for (var c = row.GetFirstChild(); c is not null; c = c.GetNextSibling()) c.SetSensitive(true);
                }
            };
            row.Append(b);
        }
        col.Append(row);
        AddBotWidget(col);
    }

    /// A quiet line in the conversation, not a bubble: what the app itself
    /// reports.
    private static Gtk.Label SystemLine(string text)
    {
        // Muted, wrapping text indented 48 px, with no bubble around it.
        var l = Ui.Label(text, "ory-muted2", true);
        l.SetMarginStart(48);
        return l;
    }

    private void OpenScreen(string target)
    {
        // Routes a screen target. "settings" opens the settings window over this page's root
        // window, and "gallery" opens the media gallery from an idle callback, after the current
        // turn. "/dashboard" switches tabs, and anything else is treated as a page path.
        if (target == "settings")
            SettingsWindow.Open(Widget.GetRoot() as Gtk.Window);
        else if (target == "gallery")
            GLib.Functions.IdleAdd(0, () => { OpenMediaGallery(); return false; });   // once the turn that asked is over
        else if (target == "/dashboard")
            EnterTab("dashboard");
        else
            ShowPagePanel(target);
    }

    private void Panel(string panel)
    {
        // ChatPanels.Parse splits the string into a kind and a value; "page" shows that page and
        // ends here.
        var (kind, value) = Telronex.Core.Chat.ChatPanels.Parse(panel);
        if (kind == "page")
        {
            ShowPagePanel(value);
            return;
        }
        // Media kinds are checked first; a kind that matches no branch does nothing.
        if (Telronex.Core.Chat.ChatPanels.IsMedia(kind))
            MediaKindPanel(kind, value);
        else if (kind == "website_chat")
            _ = WebChatPanelAsync();
        else if (kind == "media")
            MediaPanel();
        else if (kind == "voices")
            _ = VoicesPanelAsync();
        else if (kind == "languages")
            _ = LanguagesPanelAsync();
        else if (kind == "avatars")
            _ = AvatarsPanelAsync();
    }

    /// <summary>
    /// The messages width minus the 44 px indent, kept between 300 and 560. For example, 800 gives
    /// 560, 500 gives 456 and 200 gives 300.
    /// </summary>
    private int PanelWidth() => Math.Min(560, Math.Max(300, _messages.GetWidth() - 44));

    /// The clamped, accented surface every panel window is, plus the inner box
    /// the caller builds in. With a subtitle, a line under the heading says why
    /// the list is here.
    private (Gtk.Box Body, Gtk.Box Panel) PanelBox(string title, string? sub = null)
    {
        // The returned body starts with loading dots, and every caller clears it once data
        // arrives; the panel is returned so callers can insert rows above the body.
        var panel = Gtk.Box.New(Orientation.Vertical, 0);
        panel.AddCssClass("ory-panel");
        // The same width is used for the size request, the clamp's maximum and its tightening
        // threshold, so the panel stays at that width.
        panel.SetSizeRequest(PanelWidth(), -1);
        var clamp = Adw.Clamp.New();
        clamp.SetMaximumSize(PanelWidth());
        clamp.SetTighteningThreshold(PanelWidth());
        clamp.SetChild(panel);
        clamp.SetHalign(Align.Start);
        clamp.SetMarginStart(44); clamp.SetMarginTop(4); clamp.SetMarginBottom(10);
        var h = Ui.Label(title, "ory-panel-h", true);
        h.SetXalign(0);
        panel.Append(h);
        if (sub is not null) panel.Append(PanelSub(sub));
        var body = Gtk.Box.New(Orientation.Vertical, 0);
        panel.Append(body);
        body.Append(Dots());
        // Appended immediately so the window, with its dots, is visible before any data is
        // fetched.
        _messages.Append(clamp);
        ScrollToEnd();
        return (body, panel);
    }

    /// The muted one-liner under a window's heading: why this list is here.
    private static Gtk.Label PanelSub(string text)
    {
        var l = Ui.Label(text, "ory-panel-sub", true);
        l.SetXalign(0);
        return l;
    }

    private static Gtk.Box Dots()
    {
        // Three "ory-dot" boxes with 6 px vertical margins serve as the waiting indicator.
        var d = Gtk.Box.New(Orientation.Horizontal, 5);
        Ui.Margins(d, 6, 0, 6, 0);
        for (var i = 0; i < 3; i++) { var n = Gtk.Box.New(Orientation.Horizontal, 0); n.AddCssClass("ory-dot"); d.Append(n); }
        return d;
    }

    private static void Clear(Gtk.Box box)
    {
        // The loop reads the first child again after each removal instead of following the sibling
        // link of a removed child, and it stops when the box is empty.
        for (var w = box.GetFirstChild(); w is not null; w = box.GetFirstChild())
            box.Remove(w);
    }

    /// A small icon-and-text action button at the head of a panel.
    private static Gtk.Button PanelAct(string glyph, bool regular, string text)
    {
        // A glyph and a label in one flat row; the label is the last child, which the copy button
        // later relies on.
        var inner = Gtk.Box.New(Orientation.Horizontal, 7);
        inner.Append(Ui.Fa(glyph, 13, regular));
        inner.Append(Gtk.Label.New(text));
        var b = Gtk.Button.New();
        b.SetChild(inner);
        b.AddCssClass("ory-av-act");
        b.SetHalign(Align.Start);
        return b;
    }

    private static Wrap Row(int gap)
    {
        // A start-aligned wrap with the same gap between items and between lines.
        var w = Wrap.New();
        w.SetChildSpacing(gap); w.SetLineSpacing(gap);
        w.SetAlign(0);
        return w;
    }

    /// A language toggle: its flag, its name and a check mark shown when on.
    private static Gtk.Button LangChip(Widget? flag, string text, bool on)
    {
        // The check mark is appended last, and PaintChip finds it by that position.
        var inner = Gtk.Box.New(Orientation.Horizontal, 7);
        if (flag is not null) inner.Append(flag);
        inner.Append(Gtk.Label.New(text));
        var check = Ui.Fa("\uf00c", 11, false);
        check.AddCssClass("ory-lck");
        inner.Append(check);
        var b = Gtk.Button.New();
        b.SetChild(inner);
        b.AddCssClass("ory-lchip");
        PaintChip(b, on);
        return b;
    }

    private static void PaintChip(Gtk.Button b, bool on)
    {
        // The "on" class and the check mark's visibility change together; the languages panel
        // reads the class back to know the chip's state.
        if (on) b.AddCssClass("on"); else b.RemoveCssClass("on");
        // The last child of the button's box is the check mark, so this works only with LangChip's
        // layout.
        b.GetChild()!.GetLastChild()!.SetVisible(on);
    }

    /// A grid of equal columns as wide as fit; tiles are square unless a row
    /// height is given.
    private static Gtk.FlowBox SquareGrid(List<Widget> tiles, int width, int min, int gap = 8, int? rowHeight = null)
    {
        var grid = Gtk.FlowBox.New();
        grid.SetSelectionMode(SelectionMode.None);
        grid.SetHomogeneous(true);
        grid.SetColumnSpacing((uint)gap);
        grid.SetRowSpacing((uint)gap);
        // Columns are as many min-wide tiles plus gaps as fit. For example, width 500, min 84 and
        // gap 8 give 508 / 92 = 5 columns and a side of (500 − 32) / 5 = 93. A width below min
        // still gives one column.
        var cols = Math.Max(1, (width + gap) / (min + gap));
        var side = (width - gap * (cols - 1)) / cols;
        // Setting both the minimum and the maximum per line to `cols` fixes the column count.
        grid.SetMinChildrenPerLine((uint)cols);
        grid.SetMaxChildrenPerLine((uint)cols);
        foreach (var tile in tiles)
        {
            // When rowHeight is given, tiles keep their own size requests.
            if (rowHeight is null) tile.SetSizeRequest(side, side);
            grid.Append(tile);
        }
        return grid;
    }

    private static Gtk.Button RoundX(string name)
    {
        // A small round remove button whose tooltip names what it removes.
        var b = Gtk.Button.New();
        b.SetChild(Ui.Fa("\uf00d", 12, false));
        b.AddCssClass("ory-md-x");
        b.SetTooltipText(name);
        b.SetValign(Align.Center);
        return b;
    }

    /// One image picked from disk, or null.
    private async Task<string?> PickImageAsync(string title)
        => (await BrainUi.PickAsync(Widget, title,
            [".jpg", ".jpeg", ".png", ".webp", ".gif"], false)).FirstOrDefault();

    // ------------------------------------------------- Voices and languages

    /// Voices — each with a listen button and a pick button, under a line on
    /// the account's language mode.
    private async Task VoicesPanelAsync()
    {
        // The window appears at once with dots; on failure the body is cleared, leaving just the
        // heading.
        var (body, _) = PanelBox(T("cp.vo.title"));
        var panels = new ChatPanels(Services.Api);
        VoiceOptions opts;
        try { opts = await panels.VoicesAsync(L); }
        catch (ApiException e) { Console.Error.WriteLine($"voices: {e.Message}"); Clear(body); return; }
        Clear(body);
        // Mode "multi" picks one explanatory line; any other mode picks the other.
        body.Append(PanelSub(T(opts.Mode == "multi" ? "cp.vo.multi" : "cp.vo.native")));
        var list = Gtk.Box.New(Orientation.Vertical, 8);
        // Each row, its pick button and its voice are remembered so that a successful pick can
        // repaint every row.
        var rows = new List<(Gtk.Box Row, Button PickBtn, VoiceOption V)>();
        foreach (var v in opts.Voices ?? [])
        {
            var row = Gtk.Box.New(Orientation.Horizontal, 10);
            row.AddCssClass("ory-vi");
            // The server's current voice starts with the "on" class and the "mine" label.
            if (v.Current) row.AddCssClass("on");
            var play = Button.New();
            play.SetChild(Ui.Fa("\uf04b", 12, false));
            play.AddCssClass("ory-vplay");
            play.SetValign(Align.Center);
            play.SetTooltipText(T("cp.vo.listen") + " " + v.Name);
            row.Append(play);
            var txt = Gtk.Box.New(Orientation.Vertical, 0);
            txt.SetHexpand(true);
            txt.SetValign(Align.Center);
            var nm = Ui.Label(v.Name ?? "", "ory-vn-b");
            nm.SetXalign(0);
            txt.Append(nm);
            var desc = Ui.Label(v.Label ?? "", "ory-vn-s");
            desc.SetXalign(0);
            desc.SetEllipsize(Pango.EllipsizeMode.End);
            txt.Append(desc);
            row.Append(txt);
            var pick = Button.NewWithLabel(T(v.Current ? "cp.vo.mine" : "cp.vo.pick"));
            pick.AddCssClass("ory-vpick");
            pick.SetValign(Align.Center);
            row.Append(pick);
            rows.Add((row, pick, v));
            list.Append(row);
            play.OnClicked += (_, _) => PlaySample(play, v);
            pick.OnClicked += async (_, _) =>
            {
                // The "on" class marks the current voice within this panel, so picking that row
                // again does nothing.
                if (row.HasCssClass("on")) return;
                pick.SetSensitive(false);
                try
                {
                    await panels.SetVoiceAsync(v.VoiceId);
                    // After the server accepts the voice, every row is repainted: only the picked
                    // row keeps "on" and the "mine" label, and the rest say "pick".
                    foreach (var (r, btn, _) in rows)
                    {
                        var mine = r == row;
                        if (mine) r.AddCssClass("on"); else r.RemoveCssClass("on");
                        btn.SetLabel(T(mine ? "cp.vo.mine" : "cp.vo.pick"));
                    }
                    Note(T("cp.vo.done") + v.Name + ".");
                    Charge("panel:voice");
                }
                catch (ApiException e) { Console.Error.WriteLine($"voice: {e.Message}"); AddBot(T("cp.vo.fail")); }
                // The button is enabled again after both success and failure.
                pick.SetSensitive(true);
            };
        }
        var scroller = ScrolledWindow.New();
        // Vertical scrolling only; the list grows with its content up to 320 px and then scrolls.
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroller.SetMaxContentHeight(320);
        scroller.SetPropagateNaturalHeight(true);
        scroller.SetChild(list);
        body.Append(scroller);
        ScrollToEnd();
    }

    /// A voice's sample, one at a time; the play button shows its state.
    private async void PlaySample(Button play, VoiceOption voice)
    {
        // Any sample already playing is paused and dropped, so only one sample plays at a time
        // through _panelVoice.
        _panelVoice?.Pause();
        _panelVoice = null;
        // The button's glyph changes while the sample loads, again while it plays, and back to the
        // start glyph when playback ends or the fetch fails.
        play.SetChild(Ui.Fa("\uF110", 12));
        try
        {
            // The sample's bytes are wrapped as an .mp3 media stream.
            var bytes = await new AiProfileService(Services.Api).VoiceTestAsync(voice.VoiceId, L);
            var player = AudioFiles.Media(bytes, ".mp3");
            _panelVoice = player;
            play.SetChild(Ui.Fa("\uF028", 12));
            // Of all property notifications, only "ended" with GetEnded true restores the glyph.
            player.OnNotify += (_, e) =>
            {
                if (e.Pspec.GetName() == "ended" && player.GetEnded())
                    play.SetChild(Ui.Fa("\uF04B", 12));
            };
            player.Play();
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("voice test: " + e.Message);
            play.SetChild(Ui.Fa("\uF04B", 12));
        }
    }

    /// Languages: a toggle chip per offered language, each with its flag and
    /// name; the chosen set saves shortly after the last toggle.
    private async Task LanguagesPanelAsync()
    {
        var (body, _) = PanelBox(T("cp.lg.title"));
        var panels = new ChatPanels(Services.Api);
        LangPanel p;
        try { p = await panels.LanguagesAsync(L); }
        catch (ApiException e) { Console.Error.WriteLine($"languages: {e.Message}"); Clear(body); return; }
        Clear(body);
        // `on` is the working set of enabled codes, and `saved` is that set joined by commas as
        // last stored.
        var on = (p.Enabled ?? []).ToList();
        var saved = string.Join(",", on);
        // Each offered language's name by its code.
        var names = (p.All ?? []).ToDictionary(x => x.Code, x => x.Name);
        // `timer` holds the GLib source id of a pending save; 0 means none is pending.
        var timer = 0u;
        var row = Row(8);
        foreach (var l in p.All ?? [])
        {
            Widget? flag;
            // The flag mark when the language has one, a globe otherwise.
            var world = l.Flag;
            // An empty or missing flag value gives a globe glyph.
            flag = world is not null && world.Length > 0 ? AccountGtk.Flag(world) : Ui.Fa("\uF57D", 13, false);
            var b = LangChip(flag, ChatPanels.Cap(l.Name), on.Contains(l.Code));
            b.OnClicked += (_, _) =>
            {
                // The last enabled language cannot be turned off: a bot line explains this and
                // nothing changes.
                if (on.Count == 1 && on.Contains(l.Code)) { AddBot(T("cp.lg.one")); return; }
                // The chip is repainted first, and `on` is then rebuilt from the chip's "on"
                // class: Union adds the code at the end and Except removes it.
                PaintChip(b, !on.Contains(l.Code));
                on = b.GetCssClasses().Contains("on") ? on.Union<string>([l.Code]).ToList() : on.Except<string>([l.Code]).ToList();
                // Debounce: each toggle cancels the pending save and schedules a new one 450 ms
                // later. For example, three toggles 200 ms apart produce one save 450 ms after the
                // third.
                if (timer != 0) GLib.Functions.SourceRemove(timer);
                timer = GLib.Functions.TimeoutAdd(0, 450, () =>
                {
                    timer = 0;
                    _ = SaveLanguagesAsync();
                    // Returning false makes the timeout run only once.
                    return false;
                });
            };
            row.Append(b);
        }
        body.Append(row.Widget);
        ScrollToEnd();

        async Task SaveLanguagesAsync()
        {
            // The key depends on order because Union appends. Starting from "en,de", turning en
            // off and on again gives "de,en", which differs from the saved key and is sent.
            var key = string.Join(",", on);
            if (key == saved) return;
            try
            {
                await panels.SetLanguagesAsync(on);
                // `saved` changes only on success, so after a failure the next toggle's save sends
                // the set again if it still differs.
                saved = key;
                // Each code is shown by its name, and a code missing from `names` is shown as the
                // code itself.
                Note(ChatPanels.LanguagesDone([.. on.Select(c => names.GetValueOrDefault(c, c))], T));
                Charge("panel:languages");
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("languages save: " + e.Message);
                AddBot(T("cp.lg.fail"));
            }
        }
    }

    // ------------------------------------------------- The website chat panel

    /// The website chat: its embed code and a preview in the widget's style, or
    /// a line on why it can't be shown.
    private async Task WebChatPanelAsync()
    {
        var (body, _) = PanelBox(T("cp.wc.title"));
        var panels = new ChatPanels(Services.Api);
        string code;
        JsonObject style;
        try
        {
            // A failure to get the token goes to the outer catch, while a failed style fetch falls
            // back to an empty object so the controls show their defaults.
            var token = await new ConnectorsService(Services.Api).WidgetTokenAsync();
            code = ChatPanels.WidgetCode(token);
            try { style = await panels.WidgetStyleAsync(); }
            catch (ApiException) { style = new JsonObject(); }
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine($"website chat: {e.Message}");
            Clear(body);
            // HTTP 402 Payment Required shows a plan line; any other API error shows the generic
            // failure line.
            body.Append(PanelSub(T(e.Status == HttpStatusCode.PaymentRequired ? "cp.wc.plan" : "cp.wc.fail")));
            return;
        }
        WebChatKnobs(body, panels, code, style);
        ScrollToEnd();
    }

    /// The website chat's window: the embed code to copy, which edge, light
    /// or dark, its own colour and its offset — every change saved as a
    /// whole copy of the stored style, then drawn again.
    private void WebChatKnobs(Gtk.Box body, ChatPanels panels, string code, JsonObject style)
    {
        // Str returns the stored value only when it is a JSON string; a number, an object or a
        // missing key gives the default.
        string Str(string key, string dflt) =>
            style[key] is JsonValue v && v.TryGetValue<string>(out var t) ? t : dflt;
        // The offset can be stored as an int, a double (truncated, so 12.7 becomes 12) or a
        // numeric string; anything else gives 0.
        int Offset() => style["offset"] is not JsonValue v ? 0
            : v.TryGetValue<int>(out var n) ? n
            : v.TryGetValue<double>(out var d) ? (int)d
            : int.TryParse(Str("offset", "0"), out var parsed) ? parsed : 0;
        async Task Save(string key, JsonNode value)
        {
            // Save deep-copies the style through a JSON round trip, so the captured `style` is
            // left unchanged and only the copy gets the new key.
            var next = JsonNode.Parse(style.ToJsonString())!.AsObject();
            next[key] = value;
            try
            {
                await panels.SaveWidgetAsync(next);
                // On success the whole window is redrawn from `next`, so later changes start from
                // the saved copy; failures leave the window as it was.
                WebChatKnobs(body, panels, code, next);
                Note(T("cp.wc.done"));
                Charge("panel:website_chat");
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("website chat save: " + e.Message);
                Note(T("cp.wc.fail"));
            }
        }
        // One row of chips for a setting; the last option stands when nothing is stored.
        Gtk.Box Chips(string label, string key, (string Value, string Text)[] opts)
        {
            var row = LabelRow(label);
            // A missing key selects the last option, so position shows "right" and theme shows
            // "light" until one is saved.
            var current = Str(key, opts[^1].Value);
            foreach (var (value, text) in opts)
            {
                var chip = LangChip(null, text, current == value);
                // Clicking the option already stored sends nothing.
                chip.OnClicked += (_, _) => { if (Str(key, "") != value) _ = Save(key, value); };
                row.Append(chip);
            }
            return row;
        }

        // Clearing first lets each successful save redraw into the same body.
        Clear(body);
        body.Append(PanelSub(T("cp.wc.sub")));
        var label = Ui.Label(code, "ory-code", true);
        label.SetWrapMode(Pango.WrapMode.Char);
        label.SetSelectable(true);
        // The code can be selected but not focused.
        label.SetCanFocus(false);
        body.Append(label);
        var copy = PanelAct("\uF0C5", true, T("cp.wc.copy"));
        copy.OnClicked += (_, _) =>
        {
            // Copies the code and rewrites the button's label, which is the last child of
            // PanelAct's box.
            Widget.GetClipboard().SetText(code);
            ((Gtk.Label)((Gtk.Box)copy.GetChild()!).GetLastChild()!).SetText(T("cp.wc.copied"));
        };
        body.Append(copy);
        body.Append(Chips(T("cp.wc.side"), "position", [("left", T("cp.wc.left")), ("right", T("cp.wc.right"))]));
        body.Append(Chips(T("cp.wc.theme"), "theme", [("dark", T("cp.wc.dark")), ("light", T("cp.wc.light"))]));
        var cRow = LabelRow(T("cp.wc.colour"));
        var hex = Str("accent", "");
        // Only a seven-character value starting with '#' is used; anything else falls back to a
        // fixed default colour.
        hex = hex is { Length: 7 } && hex.StartsWith('#') ? hex : "#6d3bf5";
        var rgba = new Gdk.RGBA();
        rgba.Parse(hex);
        var colour = ColorDialogButton.New(ColorDialog.New());
        colour.SetRgba(rgba);
        colour.SetTooltipText(T("cp.wc.colour"));
        colour.OnNotify += (__, e) =>
        {
            // Only changes to the "rgba" property are handled.
            if (e.Pspec.GetName() != "rgba") return;
            var c = colour.GetRgba();
            // Each channel (0–1) is scaled to 0–255, rounded and written as two lowercase hex
            // digits. For example, red 1.0, green 0.5 and blue 0 give 255, 128 and 0, so
            // "#ff8000".
            var picked = $"#{(int)Math.Round(c.Red * 255f):x2}{(int)Math.Round(c.Green * 255f):x2}{(int)Math.Round(c.Blue * 255f):x2}";
            // A case-insensitive comparison keeps the stored colour, in whatever case, from being
            // sent again.
            if (!string.Equals(picked, hex, StringComparison.OrdinalIgnoreCase)) _ = Save("accent", picked);
        };
        cRow.Append(colour);
        body.Append(cRow);
        // The offset in pixels, 0–240, in steps of 10; saved when the drag or key ends.
        var hRow = LabelRow(T("cp.wc.height"));
        // The range is 0 to 240 px with a step of 10.
        var scale = Scale.NewWithRange(Orientation.Horizontal, 0, 240, 10);
        scale.SetValue(Offset());
        scale.SetHexpand(true);
        scale.SetDrawValue(false);
        // A fixed 46 px right-aligned label shows the value, since the scale draws none.
        var px = Ui.Label(Offset() + "px", "ory-wc-px");
        px.SetSizeRequest(46, -1);
        px.SetXalign(1f);
        scale.OnValueChanged += (_, _) =>
        {
            // Off-grid values snap to the nearest 10; 57 becomes 60. Setting the value fires this
            // handler again, and that second call updates the label.
            var snapped = Math.Round(scale.GetValue() / 10d) * 10d;
            if (Math.Abs(snapped - scale.GetValue()) > 0.001) { scale.SetValue(snapped); return; }
            px.SetText((int)snapped + "px");
        };
        // Commit sends only when the whole-pixel value differs from the stored offset.
        void Commit() { if ((int)scale.GetValue() != Offset()) _ = Save("offset", (int)scale.GetValue()); }
        // A click release, a stopped gesture and a key release each commit, so both dragging and
        // keyboard changes are saved.
        var drag = GestureClick.New();
        drag.OnStopped += (_, _) => Commit();
        drag.OnReleased += (_, _) => Commit();
        scale.AddController(drag);
        var keys = EventControllerKey.New();
        keys.OnKeyReleased += (_, _) => Commit();
        scale.AddController(keys);
        hRow.Append(scale);
        hRow.Append(px);
        body.Append(hRow);
    }

    /// One window for a kind of media, with an upload action on top — and a
    /// camera one for everything but documents.
    private void MediaKindPanel(string kind, string value)
    {
        // The heading comes from ChatPanels.MediaTitle for this kind and value.
        var (body, panel) = PanelBox($"{ChatPanels.MediaTitle(kind, value, T)}");
        var panels = new ChatPanels(Services.Api);
        var isDoc = kind == "documents";
        // `pid` is filled by the first successful load and passed to removes and uploads; it stays
        // null until then.
        string? pid = null;
        var row = Row(8);
        row.Widget.SetMarginBottom(10);
        // The action row goes right before the body, which places it under the heading or
        // subtitle.
        panel.InsertChildAfter(row.Widget, body.GetPrevSibling());
        var upload = PanelAct("\uE09A", false, T(isDoc ? "cp.md.upDoc" : "cp.md.up"));
        // Documents are picked from a fixed list of extensions; other kinds pick an image.
        upload.OnClicked += async (_, _) => await Upload(isDoc
            ? (await BrainUi.PickAsync(Widget, T("cp.md.upDoc"), [".pdf", ".doc", ".docx", ".txt", ".md", ".csv", ".rtf", ".odt"], false)).FirstOrDefault()
            : await PickImageAsync(T("cp.md.up")));
        row.Append(upload);
        if (!isDoc)
        {
            var camera = PanelAct("\uF030", false, T("cp.md.cam"));
            // The camera action uses the same image picker as the upload action.
            camera.OnClicked += async (_, _) => await Upload(await PickImageAsync(T("cp.md.cam")));
            row.Append(camera);
        }
        // Loading starts without being awaited, so the window and its actions show at once.
        _ = LoadMediaKindAsync();

        // The kind's files: a list of documents, or a grid of pictures to
        // view in the lightbox; each one removable.
        async Task LoadMediaKindAsync()
        {
            List<PanelItem>? items;
            // The request sends the kind, the value and the signed-in user's id, or "" when there
            // is none, and returns the items and `pid`.
            try { (items, pid) = await panels.MediaAsync(kind, value, Services.Session.Me?.Id ?? ""); }
            catch (ApiException e)
            {
                Console.Error.WriteLine("media panel " + kind + ": " + e.Message);
                Clear(body);
                body.Append(PanelSub(T("cp.md.fail")));
                return;
            }
            Clear(body);
            // Null items show a "no product" line and stop. An empty list shows an empty note and
            // still builds an empty list or grid.
            if (items is null) { body.Append(PanelSub(T("cp.md.noProd"))); return; }
            if (items.Count == 0) body.Append(PanelSub(T("cp.md.empty")));
            if (isDoc)
            {
                var list = Gtk.Box.New(Orientation.Vertical, 6);
                foreach (var it in items)
                {
                    var line = Gtk.Box.New(Orientation.Horizontal, 8);
                    line.AddCssClass("ory-md-doc");
                    line.Append(Ui.Fa("\uF15C", 14, true));
                    var name = Ui.Label(it.Label, "ory-md-doc-name");
                    name.SetHexpand(true);
                    name.SetEllipsize(Pango.EllipsizeMode.End);
                    line.Append(name);
                    var remove = RoundX(it.Label);
                    remove.OnClicked += (_, _) => _ = Remove(it);
                    line.Append(remove);
                    list.Append(line);
                }
                body.Append(list);
            }
            else
            {
                // Relative item URLs are resolved against the API base; a null URL resolves to the
                // base itself.
                var urls = items.Select(i => new Uri(TelronexApi.BaseUri, i.Url ?? "").AbsoluteUri).ToList();
                var tiles = new List<Widget>();
                for (var k = 0; k < items.Count; k++)
                {
                    var it = items[k];
                    var tile = Overlay.New();
                    tile.AddCssClass("ory-md-img");
                    tile.SetOverflow(Overflow.Hidden);
                    var pic = Picture.New();
                    pic.SetContentFit(ContentFit.Cover);
                    // Each picture loads in the background, and the callback sets the texture when
                    // it arrives.
                    ChatImages.LoadAsync(urls[k], tex => pic.SetPaintable(tex));
                    tile.SetChild(pic);
                    var remove = RoundX(T("cp.lb.remove"));
                    remove.SetHalign(Align.End);
                    remove.SetValign(Align.Start);
                    Ui.Margins(remove, 4, 4, 0, 0);
                    remove.OnClicked += (_, _) => _ = Remove(it);
                    tile.AddOverlay(remove);
                    // The index is copied for each tile so that every click opens the lightbox at
                    // its own picture.
                    var index = k;
                    var click = GestureClick.New();
                    // The lightbox gets the whole URL list, so the user can move between pictures.
                    click.OnReleased += (_, _) => ChatImages.Choose(_overlay, urls, index, null, null);
                    pic.AddController(click);
                    tiles.Add(tile);
                }
                // The grid is 30 px narrower than the panel, with tiles at least 84 px wide.
                body.Append(SquareGrid(tiles, PanelWidth() - 30, 84));
            }
            ScrollToEnd();
        }

        async Task Remove(PanelItem it)
        {
            try
            {
                // After a removal the whole list is loaded again rather than one tile being
                // dropped.
                await panels.RemoveMediaAsync(kind, pid, it.Id);
                Note(T("cp.md.removed"));
                Charge("panel:file");
                await LoadMediaKindAsync();
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("media panel remove: " + e.Message);
                Note(T("cp.md.fail"));
            }
        }

        // A document goes as it is; a picture is shrunk first.
        async Task Upload(string? path)
        {
            // A cancelled picker gives null, and nothing happens.
            if (path is null) return;
            var name = System.IO.Path.GetFileName(path);
            byte[]? data;
            string mime;
            if (isDoc)
            {
                // Only IO and access errors are caught and reported while reading the file.
                try { data = await System.IO.File.ReadAllBytesAsync(path); }
                catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
                {
                    Console.Error.WriteLine("media panel read: " + e.Message);
                    Note(T("cp.md.fail"));
                    return;
                }
                mime = Attachments.MimeOf(name);
            }
            else
            {
                // Pictures are shrunk to 512 for "owner_photo" and 1600 for other kinds, then sent
                // as JPEG under a time-stamped name.
                data = ActivityAUi.Shrink(path, kind == "owner_photo" ? 512 : 1600);
                mime = "image/jpeg";
                name = $"foto-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.jpg";
            }
            // A null from Shrink means nothing is uploaded.
            if (data is null) return;
            try
            {
                await panels.UploadMediaAsync(kind, pid, data, name, mime);
                Note(T("cp.md.saved"));
                Charge("panel:file");
                await LoadMediaKindAsync();
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("media panel upload: " + e.Message);
                Note(T("cp.md.fail"));
            }
        }
    }

    /// The AI's photo: the official one, an upload, the camera, and the
    /// gallery — a tap opens the lightbox, choosing there makes it the photo.
    private async Task AvatarsPanelAsync()
    {
        var (body, panel) = PanelBox(T("cp.av.title"));
        // The service is built with a token getter, the platform string "linux" and the app
        // version.
        var svc = new AiExtrasService(Services.Api, () => Services.Session.Token, "linux", Services.Version);
        var acts = Row(8);
        acts.Widget.SetMarginBottom(10);
        // As in the media panel, the action row goes between the heading and the body.
        panel.InsertChildAfter(acts.Widget, body.GetPrevSibling());
        void Saved(string? url)
        {
            // A non-empty URL updates the avatar through AiExtrasService.Fresh; the note and the
            // charge happen either way.
            if (!string.IsNullOrEmpty(url)) AvatarChanged(AiExtrasService.Fresh(url));
            Note(T("cp.av.done"));
            Charge("panel:photo");
        }
        async Task UploadPath(string? path)
        {
            // The picked image is shrunk to 512, and a cancelled pick or a failed shrink sends
            // nothing.
            var jpg = path is { } p ? ActivityAUi.Shrink(p, 512) : null;
            if (jpg is null) return;
            // A null URL from UploadAsync is turned into an ApiException so it takes the same
            // failure path as a failed request.
            try { Saved(await svc.UploadAsync(jpg) ?? throw new ApiException(null, "no url", null, null)); }
            catch (ApiException e) { Console.Error.WriteLine("avatar upload: " + e.Message); AddBot(T("cp.av.fail")); }
        }
        var official = PanelAct("\uF2BD", false, T("cp.ava.off"));
        official.OnClicked += async (_, _) =>
        {
            // The official photo is restored by removing the current one, and the official URI is
            // then reported as the new photo.
            try { await svc.RemoveAsync(); Saved(AiExtrasService.Official.AbsoluteUri); }
            catch (ApiException e) { Console.Error.WriteLine("avatar official: " + e.Message); AddBot(T("cp.av.fail")); }
        };
        acts.Append(official);
        var upload = PanelAct("\uE09A", false, T("cp.ava.up"));
        upload.OnClicked += async (_, _) => await UploadPath(await PickImageAsync(T("cp.ava.up")));
        acts.Append(upload);
        var camera = PanelAct("\uF030", false, T("cp.ava.cam"));
        camera.OnClicked += async (_, _) => await UploadPath(await PickImageAsync(T("cp.ava.cam")));
        acts.Append(camera);

        List<AvatarItem> items;
        // The gallery loads after the actions are in place, so on failure the actions stay and the
        // body is emptied.
        try { items = (await svc.GalleryAsync())?.Items ?? []; }
        catch (ApiException e) { Console.Error.WriteLine("avatars: " + e.Message); Clear(body); return; }
        Clear(body);
        var buttons = new List<Button>();
        // Pick ignores a tile whose button is disabled and disables every tile while the request
        // runs. On success they stay disabled and the chosen tile gets "on"; on failure they are
        // enabled again.
        async Task Pick(int i)
        {
            var button = buttons[i];
            if (!button.GetSensitive()) return;
            foreach (var c in buttons) c.SetSensitive(false);
            try
            {
                var picked = await svc.PickAsync(items[i].Id);
                button.AddCssClass("on");
                // A URL returned by the server is preferred over the item's own URL.
                Saved(picked ?? items[i].Url);
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("avatar pick: " + e.Message);
                foreach (var c in buttons) c.SetSensitive(true);
                AddBot(T("cp.av.fail"));
            }
        }
        // Full-size URLs feed the lightbox, while the tiles below load thumbnails and fall back to
        // the full URL.
        var urls = items.Select(it => new Uri(TelronexApi.BaseUri, it.Url).AbsoluteUri).ToList();
        var tiles = new List<Widget>();
        for (var i = 0; i < items.Count; i++)
        {
            var at = i;
            var pic = Picture.New();
            pic.SetContentFit(ContentFit.Cover);
            ChatImages.LoadAsync(new Uri(TelronexApi.BaseUri, items[i].Thumb ?? items[i].Url).AbsoluteUri, t => pic.SetPaintable(t));
            var b = Button.New();
            b.SetChild(pic);
            b.AddCssClass("ory-av-tile");
            // A tap opens the lightbox at this tile with a choose action, and the index it reports
            // goes to Pick.
            b.OnClicked += (_, _) => ChatImages.Choose(_overlay, urls, at, T("cp.lb.choose"), j => _ = Pick(j));
            buttons.Add(b);
            tiles.Add(b);
        }
        body.Append(SquareGrid(tiles, PanelWidth() - 30, 84));
        ScrollToEnd();
    }

    /// One of the chat's own actions.
    private void AppAction(string a)
    {
        // ChatPanels.App gives null for strings it does not recognise, and those are ignored.
        var a2 = ChatPanels.App(a);
        if (a2 is null) return;
        var (kind, arg) = a2.Value;
        switch (kind)
        {
            case "avatar":
                // The avatar argument is resolved against the API base.
                AvatarChanged(new Uri(TelronexApi.BaseUri, arg));
                break;
            case "conv":
                var ph = arg;
                // The phone is escaped so that it stays a single path segment.
                ShowPage("activity", "/conversations/" + Uri.EscapeDataString(ph), "");
                break;
            case "folder_add":
                var who = arg;
                // An empty argument is passed as null.
                FolderAccessUi.AuthorizeAsync(Widget, who.Length > 0 ? who : null);
                break;
            case "folder_remove":
                var name = arg;
                // The folder is removed only when one with that name is found.
                if (Device.Folders.Named(name) is { } gone) Device.Folders.Remove(gone);
                break;
            case "open":
                // ChatScreens.Target maps the argument to a screen; null is ignored.
                if (ChatScreens.Target(arg) is { } screen) OpenScreen(screen);
                break;
            case "lang":
                // The picked language is handed on after a short pause.
                var which = arg;
                // The language is parsed now, but _thread is read when the 1400 ms timeout fires,
                // so it is the thread current at that moment; returning false makes the timeout
                // run once.
                var lang = Telronex.Core.I18n.Strings.Parse(which);
                GLib.Functions.TimeoutAdd(0, 1400, () =>
                {
                    LangPicked?.Invoke(lang, _thread);
                    return false;
                });
                break;
            // The theme only flips when it isn't already the asked one.
            case "dark_on": if (!Adw.StyleManager.GetDefault().Dark) ToggleTheme(); break;
            case "dark_off": if (Adw.StyleManager.GetDefault().Dark) ToggleTheme(); break;
            // Zoom steps of +1, −1 and 0, where 0 resets.
            case "font_up": MainWindow.ZoomStep(1); break;
            case "font_down": MainWindow.ZoomStep(-1); break;
            case "font_reset": MainWindow.ZoomStep(0); break;
        }
    }

    /// Shows a page's section card in the chat instead of leaving it, when the
    /// chat is the visible mode and the path has a section.
    private bool TrySection(string page, string? path)
    {
        // Only when the chat mode is visible; otherwise false lets the caller handle the page.
        if (_modes.GetVisibleChildName() != "chat") return false;
        // With no path the page name becomes the path, for example "activity" becomes "/activity".
        var target = path ?? "/" + page;
        // "/activity" and "/activity/" both map to the leads section.
        if (target.TrimEnd('/') == "/activity") target = "/activity/leads";
        // A target with no section returns false and shows nothing.
        if (SectionList.Of(target) is not { } section) return false;
        // The card loads in the background, and the path is remembered for navigation at once.
        _ = SectionCardAsync(section.Item1, true);
        NavRemember(target);
        return true;
    }
}
