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
        var row = Gtk.Box.New(Orientation.Horizontal, 12);
        row.AddCssClass("ory-cx-row");
        var (icon, style) = ConnectorsService.Icon(x.Logo);
        var glyph = style is "brands" ? Ui.FaBrand(icon, 15) : Ui.Fa(icon, 15, style is "regular");
        var iconBox = Gtk.Box.New(Orientation.Vertical, 0);
        iconBox.AddCssClass("ory-cx-ic");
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
        var status = Ui.Label(T(x.Connected ? "cm.cxOn" : "cm.cxOff"), x.Connected ? "ory-cx-st-on" : "ory-cx-st");
        status.SetValign(Align.Center);
        row.Append(status);
        var sw = Switch.New();
        sw.SetActive(x.Connected);
        sw.SetValign(Align.Center);
        sw.SetTooltipText(ConnectorsCard.Name(x));
        var settling = false;
        sw.OnStateSet += (s, _) =>
        {
            if (settling) return false;
            set(x, s.GetActive());
            return true;
        };
        row.Append(sw);
        return row;
    }

    /// The connector's own integrations page.
    private void CxPage(CatalogItem x)
    {
        ShowPagePanel($"/integrations/{x.Slug}");
    }

    /// A new chat about one connector, opened with its intro.
    private void CxTalk(CatalogItem x)
    {
        if (_busy) return;
        var (section, intro) = ConnectorsCard.Talk(x, PageName("integrations"), L);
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
            var all = (await svc.CatalogAsync(L)).Connectors ?? [];
            on = all.Where(x => x.Connected).ToList();
        }
        catch (ApiException e) { Console.Error.WriteLine($"cx pills: {e.Message}"); return; }
        if (on.Count == 0) return;
        // A small accent dot leads each connected name.
        var row = PillRow(on.Select(x =>
        {
            var dot = Gtk.Box.New(Orientation.Horizontal, 0);
            dot.AddCssClass("ory-cx-dot");
            dot.SetValign(Align.Center);
            return (ConnectorsCard.Name(x), (string?)null, (System.Action)(() => CxTalk(x)), (Widget?)dot);
        }));
        // The row goes in ahead of the last choices row, when there is one.
        Widget reply = null!;
        for (var w = _messages.GetFirstChild(); w is not null; w = w.GetNextSibling())
            if (w.HasCssClass("ory-choices-row")) reply = w;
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
            convs = (await new CrmA(Services.Api, () => Services.Session.Token).ConversationsAsync(null, 6)).Items ?? [];
        }
        catch (ApiException e) { Console.Error.WriteLine($"conv buttons: {e.Message}"); return; }
        if (convs.Count == 0) return;
        var pills = convs.Take(6).Select(it =>
        {
            var who = (it.Name ?? it.PhoneDisplay ?? "").Trim();
            who = who.Length > 0 ? who : "WhatsApp";
            var text = string.IsNullOrEmpty(it.Text) ? null : it.Text.Length > 22 ? it.Text[..22] : it.Text;
            // The channel's own mark; the brand name is no string to localise.
            var wa = Ui.FaBrand("\uf232", 13.5);
            wa.AddCssClass("ory-wa");
            return (who, text, (System.Action)(() => ConvThread(it.PhoneRaw ?? "", it.Name ?? it.PhoneDisplay ?? "")), (Widget?)wa);
        }).ToList();
        pills.Add((T("cm.seeAll"), null, () => ShowPagePanel("/activity/conversations"), Ui.Fa("\uf03a", 13, false)));
        _messages.Append(PillRow(pills));
        ScrollToEnd();
    }

    /// A wrapping row of pill buttons: an optional icon in front of the name,
    /// and a dimmed preview after it.
    private Widget PillRow(IEnumerable<(string Name, string? Text, System.Action Click, Widget? Icon)> pills)
    {
        var wrap = Wrap.New();
        wrap.SetChildSpacing(8); wrap.SetLineSpacing(8);
        wrap.SetAlign(0);
        wrap.Widget.SetMarginStart(44); wrap.Widget.SetMarginTop(2);
        wrap.Widget.SetMarginBottom(10);
        foreach (var (name, text, click, icon) in pills)
        {
            var inner = Gtk.Box.New(Orientation.Horizontal, 0);
            if (icon is not null) { icon.SetMarginEnd(6); inner.Append(icon); }
            inner.Append(Gtk.Label.New(name));
            if (text is not null)
            {
                var preview = Gtk.Label.New(text);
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
        foreach (var p in reply.Panels ?? [])
            Panel(p);
        foreach (var a in reply.App ?? [])
            AppAction(a);
        if (reply.Remote?.TaskId is { } tid) _ = FollowAsync(tid);
    }

    private void OpenScreen(string target)
    {
        if (target == "settings")
            SettingsWindow.Open(Widget.GetRoot() as Gtk.Window);
        else if (target == "gallery")
            OpenMediaGallery();
        else if (target == "/dashboard")
            EnterTab("dashboard");
        else
            ShowPagePanel(target);
    }

    private void Panel(string panel)
    {
        var (kind, value) = Telronex.Core.Chat.ChatPanels.Parse(panel);
        if (kind == "page")
        {
            ShowPagePanel(value);
            return;
        }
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

    private int PanelWidth() => Math.Min(560, Math.Max(300, _messages.GetWidth() - 44));

    /// The clamped, accented surface every panel window is, plus the inner box
    /// the caller builds in. With a subtitle, a line under the heading says why
    /// the list is here.
    private (Gtk.Box Body, Gtk.Box Panel) PanelBox(string title, string? sub = null)
    {
        var panel = Gtk.Box.New(Orientation.Vertical, 0);
        panel.AddCssClass("ory-panel");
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
        var d = Gtk.Box.New(Orientation.Horizontal, 5);
        Ui.Margins(d, 6, 0, 6, 0);
        for (var i = 0; i < 3; i++) { var n = Gtk.Box.New(Orientation.Horizontal, 0); n.AddCssClass("ory-dot"); d.Append(n); }
        return d;
    }

    private static void Clear(Gtk.Box box)
    {
        for (var w = box.GetFirstChild(); w is not null; w = box.GetFirstChild())
            box.Remove(w);
    }

    /// A small icon-and-text action button at the head of a panel.
    private static Gtk.Button PanelAct(string glyph, bool regular, string text)
    {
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
        var w = Wrap.New();
        w.SetChildSpacing(gap); w.SetLineSpacing(gap);
        w.SetAlign(0);
        return w;
    }

    /// A language toggle: its flag, its name and a check mark shown when on.
    private static Gtk.Button LangChip(Widget? flag, string text, bool on)
    {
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
        if (on) b.AddCssClass("on"); else b.RemoveCssClass("on");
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
        var cols = Math.Max(1, (width + gap) / (min + gap));
        var side = (width - gap * (cols - 1)) / cols;
        grid.SetMinChildrenPerLine((uint)cols);
        grid.SetMaxChildrenPerLine((uint)cols);
        foreach (var tile in tiles)
        {
            if (rowHeight is null) tile.SetSizeRequest(side, side);
            grid.Append(tile);
        }
        return grid;
    }

    private static Gtk.Button RoundX(string name)
    {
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
        var (body, _) = PanelBox(T("cp.vo.title"));
        var panels = new ChatPanels(Services.Api);
        VoiceOptions opts;
        try { opts = await panels.VoicesAsync(L); }
        catch (ApiException e) { Console.Error.WriteLine($"voices: {e.Message}"); Clear(body); return; }
        Clear(body);
        body.Append(PanelSub(T(opts.Mode == "multi" ? "cp.vo.multi" : "cp.vo.native")));
        var list = Gtk.Box.New(Orientation.Vertical, 8);
        var rows = new List<(Gtk.Box Row, Button PickBtn, VoiceOption V)>();
        foreach (var v in opts.Voices ?? [])
        {
            var row = Gtk.Box.New(Orientation.Horizontal, 10);
            row.AddCssClass("ory-vi");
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
            play.OnClicked += (_, _) => _ = panels.PreviewVoiceAsync(v.Id, default);
            pick.OnClicked += async (_, _) =>
            {
                pick.SetSensitive(false);
                try
                {
                    var (_, saved) = await panels.SetVoiceAsync(v.Id);
                    if (saved is not null)
                        foreach (var (r, btn, _) in rows)
                        {
                            var mine = r == row;
                            if (mine) r.AddCssClass("on"); else r.RemoveCssClass("on");
                            btn.SetLabel(T(mine ? "cp.vo.mine" : "cp.vo.pick"));
                            btn.SetSensitive(true);
                        }
                    else pick.SetSensitive(true);
                }
                catch (ApiException e) { Console.Error.WriteLine($"voice: {e.Message}"); pick.SetSensitive(true); }
            };
        }
        var scroller = ScrolledWindow.New();
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroller.SetMaxContentHeight(320);
        scroller.SetPropagateNaturalHeight(true);
        scroller.SetChild(list);
        body.Append(scroller);
        ScrollToEnd();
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
        var on = (p.Enabled ?? []).ToList();
        var saved = string.Join(",", on);
        // Each offered language's name by its code.
        var names = (p.All ?? []).ToDictionary(x => x.Code, x => x.Name);
        var timer = 0u;
        var row = Row(8);
        foreach (var l in p.All ?? [])
        {
            Widget? flag;
            // The flag mark when the language has one, a globe otherwise.
            var world = l.Flag;
            flag = world is not null && world.Length > 0 ? AccountGtk.Flag(world) : Ui.Fa("\uF57D", 13, false);
            var b = LangChip(flag, ChatPanels.Cap(l.Name), on.Contains(l.Code));
            b.OnClicked += (_, _) =>
            {
                PaintChip(b, !on.Contains(l.Code));
                on = b.GetCssClasses().Contains("on") ? on.Union<string>([l.Code]).ToList() : on.Except<string>([l.Code]).ToList();
                if (timer != 0) GLib.Functions.SourceRemove(timer);
                var snap = string.Join(",", on);
                timer = GLib.Functions.TimeoutAdd(0, 450, () =>
                {
                    timer = 0;
                    _ = panels.SaveLanguagesAsync(snap, saved);
                    return false;
                });
            };
            row.Append(b);
        }
        body.Append(row.Widget);
        ScrollToEnd();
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
            var token = await new ConnectorsService(Services.Api).WidgetTokenAsync();
            code = ChatPanels.WidgetCode(token);
            try { style = await panels.WidgetStyleAsync(); }
            catch (ApiException) { style = new JsonObject(); }
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine($"website chat: {e.Message}");
            Clear(body);
            body.Append(PanelSub(T(e.Status == HttpStatusCode.PaymentRequired ? "cp.wc.plan" : "cp.wc.fail")));
            return;
        }
        Widget? preview = null;
        preview = RagChatConfig.GtkPreview(style!, T);
        ChatPanels.RagWebChat(body, code, preview, T, () => ConnectChannel("webchat"), label: null);
        ScrollToEnd();
    }

    /// One window for a kind of media, with an upload action on top — and a
    /// camera one for everything but documents.
    private void MediaKindPanel(string kind, string value)
    {
        var (body, panel) = PanelBox($"{ChatPanels.MediaTitle(kind, value, T)}");
        var panels = new ChatPanels(Services.Api);
        var isDoc = kind == "documents";
        string? pid = null;
        var row = Row(8);
        row.Widget.SetMarginBottom(10);
        panel.InsertChildAfter(row.Widget, body.GetPrevSibling());
        var upload = PanelAct("\uE09A", false, T(isDoc ? "cp.md.upDoc" : "cp.md.up"));
        upload.OnClicked += async (_, _) =>
        {
            var files = MediaKind.Of(kind) is not null
                ? LibraryUi.Pick(Widget, multiple: true)
                : BrainUi.Pick(Widget, T("br.files"), allowDirs: false);
            if (files.Count == 0) return;
            for (var w = body.GetFirstChild(); w is not null; w = body.GetFirstChild()) body.Remove(w);
            body.Append(Dots());
            try
            {
                // Library media go through the library import, documents
                // through the brain's.
                List<ImportedItem> imported;
                if (MediaKind.Of(kind) is { } mk)
                    imported = (await new LibraryA(Services.Api, () => Services.Session.Token).ImportAsync(mk, files, pid ?? LibraryA.RootPath(mk))).Imported ?? [];
                else
                    imported = (await new BrainA(Services.Api, () => Services.Session.Token).DocumentsF(files, path: pid ?? "")).Imported ?? [];
                if (imported.Count == 0 && files.Count < 3)
                {
                    // Nothing imported and only a few files: attach them to the
                    // chat instead.
                    var (adds, bad) = await new ChatA(Services.Api, Services.Session, Widget).ReadyFilesAsync(files);
                    if (adds.Count > 0) _ = _thread.SendAsync("", adds);
                    if (bad.Count > 0)
                        _messages.Append(SystemLine(T("ch.fileFail")));
                }
                else if (imported.Count == 0)
                    new Alert(T("cp.md.fail"), string.Format(T("cp.md.failMsg"), imported.Count)).Present(Widget);
                if (imported.Count > 0 && MediaKind.Of(kind) is { } refreshed)
                    StartLibraryFill(refreshed, imported);
                MediaKindPanel(kind, value);
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine($"media: {e.Message}");
                new Alert(T("cp.md.fail"), string.Format(T("cp.md.failMsg"), files.Count)).Present(Widget);
                MediaKindPanel(kind, value);
            }
        };
        row.Append(upload);
        if (!isDoc)
        {
            var camera = PanelAct("\uF030", false, T("cp.md.cam"));
            camera.OnClicked += (_, _) => MediaPicker.PickImages(async results =>
            {
                for (var w = body.GetFirstChild(); w is not null; w = body.GetFirstChild()) body.Remove(w);
                body.Append(Dots());
                if (results.Count == 0) { MediaKindPanel(kind, value); return; }
                foreach (var r in results)
                    await AvatarFaces.AddAsync(Services.Session, r.Bytes, library: kind == "library", label: ImagePick.TakenLabel(r.When, L.Code));
                Profile(Services.Session.Snapshot);
                MediaKindPanel(kind, value);
            });
            row.Append(camera);
        }
        _ = LoadMediaKindAsync();
    }

    /// One of the chat's own actions.
    private void AppAction(string a)
    {
        var a2 = ChatPanels.App(a);
        if (a2 is null) return;
        var (kind, arg) = a2.Value;
        switch (kind)
        {
            case "avatar":
                AvatarChanged(new Uri(TelronexApi.BaseUri, arg));
                break;
            case "conv":
                var ph = arg;
                ShowPage("activity", "/conversations/" + Uri.EscapeDataString(ph), "");
                break;
            case "folder_add":
                var who = arg;
                FolderAccessUi.AuthorizeAsync(Widget, who.Length > 0 ? who : null);
                break;
            case "folder_remove":
                var name = arg;
                if (Device.Folders.Named(name) is { } gone) Device.Folders.Remove(gone);
                break;
            case "open":
                if (ChatScreens.Target(arg) is { } screen) OpenScreen(screen);
                break;
            case "lang":
                // The picked language is handed on after a short pause.
                var which = arg;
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
            case "font_up": MainWindow.ZoomStep(1); break;
            case "font_down": MainWindow.ZoomStep(-1); break;
            case "font_reset": MainWindow.ZoomStep(0); break;
        }
    }

    /// Shows a page's section card in the chat instead of leaving it, when the
    /// chat is the visible mode and the path has a section.
    private bool TrySection(string page, string? path)
    {
        if (_modes.GetVisibleChildName() != "chat") return false;
        var target = path ?? "/" + page;
        if (target.TrimEnd('/') == "/activity") target = "/activity/leads";
        if (SectionList.Of(target) is not { } section) return false;
        _ = SectionCardAsync(section.Item1, true);
        NavRemember(target);
        return true;
    }
}
