/*
 * Builds the cards that open inside the conversation and decides which app paths open there. The
 * image-wait card runs its own 40 ms timer for a spinning, pulsing blob and a progress line. The
 * media library card keeps its paging, gauge and cloud-folder state in locals shared by its
 * closures. Back and forward run over one route history in `_nav`/`_navAt`, with `_navReplay`
 * keeping replayed routes from being recorded again. Embedded pages and greetings check `_tabSeq`
 * or `_thread` after each await and drop their result when the user has moved on.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Text.Json;
using Adw;
using Gdk;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.Connectors;
using Telronex.Core.I18n;
using Pango;

namespace Telronex.Desk.Views;

internal sealed partial class ChatPage
{
    /// Card de espera da imagem (260×260) + uma LINHA de progresso que nunca
    /// chega a 100%. ~25fps só aqui.
    private Box ImageCard()
    {
        // The texture is built once into `_blob` and reused by every later image card; each row is
        // BlobPx × 4 bytes because B8G8R8A8 uses four bytes per pixel.
        _blob ??= MemoryTexture.New(BlobPx, BlobPx, MemoryFormat.B8g8r8a8,
            GLib.Bytes.New(Telronex.Core.Chat.ImageWait.Blob(BlobPx)), BlobPx * 4);
        var patch = Gtk.Picture.NewForPaintable(_blob);
        patch.SetContentFit(ContentFit.Fill);
        // The 390 px request, together with can-shrink, lets the picture be larger than the 260 px
        // square without the card asking for more room.
        patch.SetSizeRequest(390, 390);              // desenha FORA da janela do card
        patch.SetCanShrink(true);                    // ⇒ a janela NÃO cresce

        var square = Gtk.Fixed.New();
        square.SetSizeRequest(260, 260);
        square.SetOverflow(Overflow.Hidden);
        // The picture overhangs the square by 65 px on every side (260 + 2 × 65 = 390). Its
        // inscribed circle (radius 195) covers the square's corners (about 184 px from the
        // centre), so no corner is bared while it rotates.
        square.Put(patch, -65, -65);

        // One start time drives both the bar's fill and the blob's rotation and pulse, so they
        // stay in step.
        var t0 = System.DateTime.UtcNow;
        var bar = Gtk.DrawingArea.New();
        bar.SetContentHeight(6);
        bar.SetMarginTop(8);
        bar.SetDrawFunc((_, cr, w, h) =>
        {
            // The grey track always spans the full width, with the radius at half the height so
            // the ends are fully round.
            Round(cr, 0, 0, w, h, h / 2d);
            cr.SetSourceRgba(0.5, 0.5, 0.5, 0.25);
            cr.Fill();
            var f = w * Telronex.Core.Chat.ImageWait.Progress(System.DateTime.UtcNow - t0); // nunca 100% (assintótica)
            // While the fill is under one pixel, only the track is drawn.
            if (f < 1) return;
            // The gradient runs from 0 to the current fill width, so the whole colour range shows
            // even on a short bar.
            var g = new Cairo.LinearGradient(0, 0, f, 0);   // roxo→ciano
            g.AddColorStopRgb(0, 0.3568627450980392, 0.3411764705882353, 0.8784313725490196);
            g.AddColorStopRgb(1, 0.13333333333333333, 0.8274509803921568, 0.9333333333333333);
            Round(cr, 0, 0, f, h, h / 2d);
            cr.SetSource(g);
            cr.Fill();
        });

        var caption = Gtk.Box.New(Orientation.Vertical, 0);
        caption.AddCssClass("ory-imgcap");
        var lbl = Gtk.Label.New(T("chat.imgWait"));
        lbl.SetXalign(0);
        caption.Append(lbl);
        caption.Append(bar);

        var card = Gtk.Box.New(Orientation.Vertical, 0);
        card.AddCssClass("ory-imgcard");
        card.SetOverflow(Overflow.Hidden);
        card.SetHalign(Align.Start);
        card.SetSizeRequest(260, -1);
        card.Append(square);
        card.Append(caption);

        // With animations off, the blob stays still and only the bar keeps redrawing. A missing
        // settings object counts as animations on.
        var moving = Gtk.Settings.GetDefault()?.GtkEnableAnimations ?? true;
        // These points make the picture turn about its own centre: shift to its placed corner
        // (-65), move to its middle (+195), rotate, then move back (-195). The pivot lands at -65
        // + 195 = 130, the square's centre.
        var center = Graphene.Point.Alloc();
        center.Init(195f, 195f);
        var back = Graphene.Point.Alloc();
        back.Init(-195f, -195f);
        var topLeft = Graphene.Point.Alloc();
        topLeft.Init(-65f, -65f);
        // The source repeats every 40 ms (25 per second) for as long as the callback returns true.
        GLib.Functions.TimeoutAdd(0, 40u, () =>    // 25 fps só aqui
        {
            // Once the card's host has been taken out of the message list, the grandparent is
            // null, so the timer stops and is removed.
            if (card.GetParent()?.GetParent() is null) return false;
            var s = (System.DateTime.UtcNow - t0).TotalSeconds;
            if (moving)
            {
                // 1 volta ≈ 7s; pulsa a cada 2.6s
                square.SetChildTransform(patch, Gsk.Transform.New()
                    .Translate(topLeft).Translate(center).Rotate((float)(s / 7.0 * 360 % 360)).Translate(back));
                // Opacity swings between 0.65 and 1.0 (0.825 ± 0.175) with a 2.6 s period.
                patch.SetOpacity(0.825 + 0.175 * Math.Cos(s / 2.6 * 2 * Math.PI));
            }
            bar.QueueDraw();
            return true;
        });

        var host = Gtk.Box.New(Orientation.Vertical, 6);
        host.Append(card);
        return host;
    }

    /// <summary>
    /// The radius is capped at half the shorter side so the arcs never overlap; for w = 3, h = 6, r
    /// = 3 it becomes 1.5. The path is traced clockwise from the top-right corner.
    /// </summary>
    private static void Round(Cairo.Context cr, double x, double y, double w, double h, double r)
    {
        r = Math.Min(r, Math.Min(w, h) / 2);
        cr.NewSubPath();
        cr.Arc(x + w - r, y + r, r, -Math.PI / 2, 0);
        cr.Arc(x + w - r, y + h - r, r, 0, Math.PI / 2);
        cr.Arc(x + r, y + h - r, r, Math.PI / 2, Math.PI);
        cr.Arc(x + r, y + r, r, Math.PI, 3 * Math.PI / 2);
        cr.ClosePath();
    }

    // -------------------------------------------------------------- galeria

    /// Novo chat + a Biblioteca de arquivos como CARD.
    private void OpenMediaGallery()
    {
        // Ignored while a reply is in progress, so no new chat is started under a running turn.
        if (_busy) return;
        NewChat();
        MediaPanel();
    }

    /// Card da Biblioteca: upload de arquivos do dispositivo + galeria.
    private void MediaPanel()
    {
        // Every closure below shares these locals: `offset` is the page start, `used`/`quota` feed
        // the gauge, `clouds` lists connected folders and `shown` holds the items already in the
        // grid.
        var lib = new MediaLibrary(Services.Api);
        Charge("panel:media");
        var kind = "";
        var offset = 0;
        long used = 0, quota = 0;
        var clouds = new List<string>();   // pastas conectadas para “Salvar na nuvem”
        var shown = new List<MediaItem>();

        var card = Gtk.Box.New(Orientation.Vertical, 0);
        card.AddCssClass("ory-lib");
        card.SetMarginStart(44);
        card.SetMarginTop(4);
        card.SetMarginBottom(10);
        var head = Gtk.Box.New(Orientation.Horizontal, 7);
        var headIc = Ui.Fa("\uf87c", 14);   // cloud-arrow-up
        headIc.AddCssClass("ory-lib-h");
        head.Append(headIc);
        head.Append(Ui.Label(T("cm.lib.title"), "ory-lib-h", false));
        head.SetMarginBottom(10);
        card.Append(head);
        var sub = Ui.Label(T("cm.lib.sub"), "ory-lib-sub", true);
        sub.SetXalign(0);
        card.Append(sub);

        // conectores à esquerda, upload à direita
        var row = Gtk.Box.New(Orientation.Horizontal, 10);
        row.SetMarginTop(8);
        row.SetMarginBottom(10);
        var chipsBox = Gtk.Box.New(Orientation.Horizontal, 6);
        chipsBox.SetHexpand(true);
        chipsBox.SetValign(Align.Center);
        row.Append(chipsBox);
        // Each connector button loads the catalog on click and opens the entry with the matching
        // slug. No match does nothing, and an API failure is only logged.
        foreach (var (slug, icon, brand, name) in new[]
        {
            ("onedrive",     "\uf0c2", false, "OneDrive"),
            ("google-drive", "\uf3aa", true,  "Google Drive"),
            ("dropbox",      "\uf16b", true,  "Dropbox"),
        })
        {
            var b = Button.New();
            b.SetChild(brand ? Ui.FaBrand(icon, 15) : Ui.Fa(icon, 15));
            b.AddCssClass("ory-lib-conn");
            b.SetTooltipText(name);
            b.SetValign(Align.Center);
            b.OnClicked += async (_, _) =>
            {
                try
                {
                    var cat = await new ConnectorsService(Services.Api).CatalogAsync(L);
                    var c = cat.Connectors?.FirstOrDefault(x => x.Slug == slug);
                    if (c is not null) CxTalk(c);
                }
                catch (ApiException ex) { Console.Error.WriteLine($"connector {slug}: {ex.Message}"); }
            };
            row.Append(b);
        }
        var up = Button.New();
        var upRow = Gtk.Box.New(Orientation.Horizontal, 6);
        upRow.Append(Ui.Fa("\ue09a", 12.5));              // right-from-bracket
        upRow.Append(Gtk.Label.New(T("cm.lib.upload")));
        up.SetChild(upRow);
        up.AddCssClass("ory-lib-up");
        up.SetValign(Align.Center);
        row.Append(up);
        card.Append(row);

        var bar = Gtk.ProgressBar.New();
        bar.AddCssClass("ory-lib-bar");
        card.Append(bar);

        var use = Ui.Label("", "ory-lib-use", true);
        use.SetXalign(0);
        card.Append(use);

        var grid = Gtk.FlowBox.New();
        grid.SetSelectionMode(SelectionMode.None);
        grid.SetHomogeneous(true);
        grid.SetColumnSpacing(8);
        grid.SetRowSpacing(8);
        grid.SetHomogeneous(true);
        card.Append(grid);

        var more = Button.NewWithLabel(T("cm.lib.more"));
        more.AddCssClass("ory-cm-choice");
        more.SetHalign(Gtk.Align.Center);
        more.SetMarginTop(10);
        more.SetVisible(false);
        card.Append(more);
        // Appends the next page after what is already shown.
        more.OnClicked += (_, _) => Fill(true);

        // A fresh fill empties `shown` and the grid first. The page then starts at the number
        // already shown, e.g. 24 tiles → offset 24. Every page also refreshes the gauge and cloud
        // list, and "more" stays visible while fewer than the server's total are shown.
        async void Fill(bool append)
        {
            if (!append)
            {
                shown.Clear();
                while (grid.GetFirstChild() is { } k) grid.Remove(k);
            }
            offset = shown.Count;
            try
            {
                var pg = await lib.ListAsync(kind, offset);
                used = pg.Used; quota = pg.Quota; clouds = pg.Clouds ?? new();
                RefreshState();
                foreach (var it in pg.Items ?? new()) { shown.Add(it); grid.Append(LibTile(it, lib, clouds, removed: null)); }
                more.SetVisible(shown.Count < pg.Total);
            }
            catch (ApiException ex) { Console.Error.WriteLine($"lib: {ex.Message}"); }
        }

        // With a quota, the text fills the {n} and {t} placeholders and the fraction is capped at
        // 1 (150 MB of 100 MB → 1.0). With quota 0, only the used size shows and the bar stays
        // empty.
        void RefreshState()
        {
            use.SetText(quota > 0 ? T("lib.used").Replace("{n}", Units(used)).Replace("{t}", Units(quota))
                                  : Units(used));
            bar.SetFraction(quota > 0 ? Math.Min(1, used / (double)quota) : 0);
        }

        // `used` and `quota` are read at click time. The callback writes the new totals back into
        // these locals before the grid is reloaded from its first page.
        up.OnClicked += (_, _) => OpenUpload(lib, used, quota, (u, q) => { used = u; quota = q; RefreshState(); }, () => Fill(false));
        Fill(false);

        ShowConversation();
        _messages.Append(card);
        ScrollToEnd();
    }

    /// The library's upload: one file from disk into the library, then the
    /// gauge and the grid again; a full library says so.
    private async void OpenUpload(MediaLibrary lib, long used, long quota, Action<long, long> state, Action refill)
    {
        // The dialog accepts only the library's extensions, with their leading dots removed
        // because the filter takes bare suffixes.
        var dialog = FileDialog.New();
        var filter = FileFilter.New();
        filter.SetName(T("cm.lib.upload"));
        foreach (var ext in MediaLibrary.Accept) filter.AddSuffix(ext.TrimStart('.'));
        var filters = Gio.ListStore.New(FileFilter.GetGType());
        filters.Append(filter);
        dialog.SetFilters(filters);
        dialog.SetDefaultFilter(filter);
        string? path;
        // A dialog error, including a dismissed dialog, ends the upload quietly.
        try { path = (await dialog.OpenAsync((Gtk.Window)Widget.GetRoot()!))?.GetPath(); }
        catch (GLib.GException) { return; }
        if (path is null) return;
        var name = System.IO.Path.GetFileName(path);
        try
        {
            // The whole file is read into memory, and its MIME type is taken from the file name's
            // extension.
            var (item, code) = await lib.UploadAsync(await System.IO.File.ReadAllBytesAsync(path), name, Attachments.MimeOf(name));
            // A returned code means the server refused the file: "quota_exceeded" gets the
            // localised full-library message, and any other code is shown as it is.
            if (code is not null) { DarkToast(code == "quota_exceeded" ? T("cm.lib.full") : code); return; }
            if (item is null) return;
            Charge("panel:media upload");
            // The gauge is bumped at once by the item's size (0 when unknown), e.g. 40 MB + 2 MB →
            // 42 MB. The refill that follows resets it from the server.
            state(used + (item.Size ?? 0), quota);
            refill();
        }
        catch (ApiException e) { Console.Error.WriteLine("media upload: " + e.Message); }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("media upload: " + e.Message);
        }
    }

    /// Bytes as the library's gauge shows them.
    private static string Units(long bytes) => MediaLibrary.Mb(bytes) + " MB";

    /// <summary>
    /// A library tile: images fill the frame, and other files show an icon and up to three lines of
    /// name. The corner buttons appear on hover or on a left-click toggle. `removed`, when given,
    /// is told of a deletion so the caller can update its own list.
    /// </summary>
    private Widget LibTile(MediaItem it, MediaLibrary lib, List<string> clouds, Action<MediaItem>? removed)
    {
        var tile = Gtk.Overlay.New();
        tile.AddCssClass("ory-lib-it");
        tile.SetOverflow(Overflow.Hidden);
        if (it.IsImage)
        {
            var pic = Picture.New();
            pic.SetContentFit(ContentFit.Cover);   // preenche o quadro (sem listras)
            ChatImages.LoadAsync(it.Url, t => pic.SetPaintable(t));
            tile.SetChild(pic);
        }
        else
        {
            var col = Gtk.Box.New(Orientation.Vertical, 8);
            col.SetValign(Align.Center);
            col.SetHalign(Align.Center);
            Ui.Margins(col, 10, 10, 10, 10);
            // Checked in order: cloud items first (Drive uses the brand font), then sheets, then
            // PDFs, then any other file.
            var (glyph, brand, cls) = it.InCloud
                ? (it.Cloud == "google-drive" ? "\uf3aa" : "\uf0c2", it.Cloud == "google-drive", "ory-lib-doc-ic")
                : it.IsSheet ? ("\uf6dd", false, "ory-lib-doc-ic")
                : it.IsPdf ? ("\uf1c1", false, "ory-lib-doc-pdf")
                : ("\uf15c", false, "ory-lib-doc-ic");
            var ic = brand ? Ui.FaBrand(glyph, 28) : Ui.Fa(glyph, 28);
            ic.AddCssClass(cls);
            col.Append(ic);
            var nm = Ui.Label(it.Name ?? "", "ory-lib-doc-name", true);
            nm.SetJustify(Justification.Center);
            nm.SetLines(3);
            nm.SetEllipsize(EllipsizeMode.End);
            nm.SetMaxWidthChars(14);
            col.Append(nm);
            tile.SetChild(col);
        }
        tile.SetTooltipText(it.Name);

        // Adds a hidden button overlaid at the tile's top corner on the given side.
        Button Corner(string icon, Align side, string tip)
        {
            var b = Button.New();
            b.SetChild(Ui.Fa(icon, 12));
            b.SetHalign(side);
            b.SetValign(Align.Start);
            b.SetTooltipText(tip);
            b.SetVisible(false);
            tile.AddOverlay(b);
            return b;
        }

        var x    = Corner("\uf2ed", Align.End,    T("cm.lib.delQ"));   // trash
        // "Save to cloud" is offered only for items not already in a cloud, and only when a folder
        // is connected. It always targets the first folder listed.
        var sv = !it.InCloud && clouds.Count > 0
            ? Corner("\uf0ee", Align.Start, T("cm.lib.saveTo") + " " + MediaLibrary.CloudName(clouds[0]))   // cloud-arrow-down
            : null;

        // hover (mouse) mostra os botões do canto
        var hover = EventControllerMotion.New();
        hover.OnEnter += (_, _) => { x.SetVisible(true); tile.SetCursorFromName("pointer"); if (sv is not null) sv.SetVisible(true); };
        hover.OnLeave += (_, _) => { x.SetVisible(false); tile.SetCursorFromName(null); if (sv is not null) sv.SetVisible(false); };
        tile.AddController(hover);
        Button? ask = null;                       // pedindo confirmação
        var click = GestureClick.New();
        // Left-click toggles the corner buttons, for when there is no hover. The gesture sits on
        // the tile's child, so the overlay buttons keep their own clicks.
        click.OnReleased += (g, ev) =>
        {
            if (g.GetCurrentButton() != 1) return;   // só o clique ESQUERDO
            var on = !x.GetVisible();
            x.SetVisible(on);
            if (sv is not null) sv.SetVisible(on);
        };
        tile.GetChild()!.AddController(click);

        // After a successful copy, the same button opens the copy instead of copying again.
        string? saved = null;                     // once copied, the button opens the copy
        if (sv is not null) sv.OnClicked += async (_, _) =>
        {
            if (saved is not null) { Ui.OpenUri(saved); return; }
            // The button is disabled and shows a busy icon while the request runs.
            sv.SetSensitive(false);
            sv.SetChild(Ui.Fa("\uF110", 12));
            try
            {
                var r = await lib.ToCloudAsync(it.Id);
                saved = r.WebUrl;
                // With no web URL, a warning icon shows and `saved` stays null, so the next click
                // tries again.
                sv.SetChild(Ui.Fa(saved is null ? "\uF071" : "\uF00C", 12));
                if (saved is not null) sv.SetTooltipText(T("cm.lib.savedTo") + " " + MediaLibrary.CloudName(r.Cloud));
            }
            catch (ApiException ex) { Console.Error.WriteLine($"lib: {ex.Message}"); sv.SetChild(Ui.Fa("\uF071", 12)); }
            // Re-enabled after success and failure alike.
            sv.SetSensitive(true);
        };
        // The first trash click puts a confirm button over the tile. Later clicks do nothing
        // because `ask` is already set.
        x.OnClicked += (_, _) =>
        {
            if (ask is null)
            {
                ask = Button.New(); ask.SetChild(Gtk.Label.New(T("chat.delYes"))); ask.AddCssClass("ory-lib-yes");
                ask.OnClicked += async (_, _) =>
                {
                    try
                    {
                        await lib.DeleteAsync(it.Id);
                        removed?.Invoke(it);
                        // Inside the grid, the tile's parent is a FlowBoxChild, and that child is
                        // removed. Otherwise the tile is unparented. If the delete fails, it is
                        // logged and the tile stays.
                        if (tile.GetParent() is FlowBoxChild fc && fc.GetParent() is FlowBox fb) fb.Remove(fc);
                        else tile.Unparent();
                    }
                    catch (ApiException ex) { Console.Error.WriteLine($"lib: {ex.Message}"); }
                };
                x.SetVisible(false);
                if (sv is not null) sv.SetVisible(false);
                tile.AddOverlay(ask);
            }
        };
        return tile;
    }

    // --------------------------------------------------------------- conectores

    /// Abre o detalhe de UM conector pelo slug.
    private async Task ConnectorTalkAsync(string slug)
    {
        try
        {
            var cat = await new ConnectorsService(Services.Api).CatalogAsync(L);
            var c = cat.Connectors?.FirstOrDefault(x => x.Slug == slug);
            if (c is not null) CxTalk(c);
        }
        catch (ApiException ex) { Console.Error.WriteLine($"connector {slug}: {ex.Message}"); }
    }

    // ------------------------------------------------------------ navegação

    /// Guarda a rota no histórico (corta o "avançar" e mantém no máximo 50).
    private void NavRemember(string route)
    {
        // Routes opened by NavStep are not recorded, and a route equal to the current one is
        // skipped.
        if (_navReplay) return;
        if (_navAt >= 0 && _navAt < _nav.Count && _nav[_navAt] == route) return;
        // Going somewhere new drops the forward part: with [a, b, c] at index 0, remembering d
        // gives [a, d] at index 1.
        if (_navAt < _nav.Count - 1) _nav.RemoveRange(_navAt + 1, _nav.Count - _navAt - 1);
        _nav.Add(route);
        // At most 50 routes are kept; the oldest is dropped first.
        if (_nav.Count > 50) _nav.RemoveAt(0);
        _navAt = _nav.Count - 1;
    }

    /// Voltar/avançar pelo histórico, sem regravar as rotas reabertas.
    private bool NavStep(int by)
    {
        // Works only in chat mode and within the history's bounds. Returning true lets the key
        // handler consume Alt+arrow.
        var i = _navAt + by;
        if (_modes.GetVisibleChildName() != "chat" || i < 0 || i >= _nav.Count) return false;
        _navAt = i;
        var r = _nav[i];
        // `_navReplay` is cleared in the finally block even when opening the route throws, so
        // later routes are still recorded.
        _navReplay = true;
        try
        {
            // "tab:" routes name a tab. Other routes open the page named by their first path
            // segment, e.g. "/media?x" → "media".
            if (r.StartsWith("tab:", StringComparison.Ordinal)) EnterTab(r[4..]);
            else OpenPage(r.TrimStart('/').Split('/', '?', '#')[0], r);
        }
        finally { _navReplay = false; }
        return true;
    }

    /// Alt+setas e botões de mouse 8/9 navegam pela história inteira.
    private void SetupNav()
    {
        var keys = EventControllerKey.New();
        keys.SetPropagationPhase(PropagationPhase.Capture);   // antes do composer consumir as setas
        keys.OnKeyPressed += (_, e) =>
        {
            // Returning false leaves the key to the other handlers, including the composer.
            if (!e.State.HasFlag(ModifierType.AltMask)) return false;
            if (e.Keyval != 65361 && e.Keyval != 65363) return false;   // ← →
            return NavStep(e.Keyval == 65361 ? -1 : 1);
        };
        Widget.AddController(keys);
        var mouse = GestureClick.New();
        mouse.SetButton(0);   // QUALQUER botão
        mouse.OnPressed += (g, _) =>
        {
            var btn = ((GestureSingle)g).GetCurrentButton();
            if (btn is 8 or 9) NavStep(btn == 8 ? -1 : 1);
        };
        Widget.AddController(mouse);
    }

    /// Reabre a SUBSEÇÃO pendente assim que as seções chegam.
    private void PendingSub()
    {
        // The pending key is cleared before the lookup, so each subsection gets one attempt. Keys
        // are matched without regard to case.
        var slug = _pendingSub; if (slug is null) return;
        _pendingSub = null;
        var it = _sec.FirstOrDefault(s => string.Equals(s.Key, slug, StringComparison.OrdinalIgnoreCase));
        if (it is not null) SecGo(it);
    }

    /// Rotas do app que abrem DENTRO da conversa; false se não é uma delas.
    private bool ChatRoute(string page, string path)
    {
        // Builds an absolute path: an empty path becomes "/page", a path with a leading slash is
        // kept, and anything else is joined as "/page/path". Query, fragment and trailing slash
        // are then cut, e.g. "x/y/?q" → "/page/x/y". The matches below are tried in order, and
        // only the first that fits acts.
        if (_modes.GetVisibleChildName() != "chat") return false;
        var p = (string.IsNullOrEmpty(path) ? "/" + page
                : path.StartsWith('/') ? path : "/" + page + "/" + path)
            .Split('?', '#')[0].TrimEnd('/');
        if (RecordPath.IsMatch(p))
        {
            _ = RecordConversationAsync(p);
            NavRemember(p);
            return true;
        }
        if (p == "/media")
        {
            OpenMediaGallery();
            NavRemember(p);
            return true;
        }
        var cm = ConnectorPath.Match(p);
        if (cm.Success)
        {
            _ = ConnectorTalkAsync(cm.Groups[1].Value.ToLowerInvariant());
            NavRemember(p);
            return true;
        }
        var sm = SubPath.Match(p);
        if (sm.Success)
        {
            // The subsection waits in `_pendingSub` until the tab's sections arrive. "profile"
            // paths go to the "ai" tab, and all others to "brain".
            _pendingSub = sm.Groups[2].Value;
            EnterTab(sm.Groups[1].Value.ToLowerInvariant() == "profile" ? "ai" : "brain");
            NavRemember(p);
            return true;
        }
        var tm = TabPath.Match(p);
        if (tm.Success)
        {
            // Unlike the other routes, tab routes are not recorded here.
            CloseDrawer();
            var tab = tm.Groups[1].Value;
            EnterTab(tab == "profile" ? "ai" : tab);
            return true;
        }
        return false;
    }

    /// Conversa gravada: até 10 falas anteriores + a resposta da página, num chat novo.
    /// Se o user abriu OUTRA conversa antes do retorno, não enxerta nada.
    private async Task RecordConversationAsync(string path)
    {
        // The current thread is captured so the reply can be dropped if another conversation is
        // opened before it returns.
        SetPanelMode(false, null, null);
        NewChat();
        ShowConversation();
        var typing = AddTyping();
        var thread = _thread;
        try
        {
            // The page path is prefixed with the language code ("pt" for Br), e.g. "/pt/…".
            var code = L == Lang.Br ? "pt" : Strings.Code(L);
            var g = await _chat.GreetingAsync(L, "/" + code + path);
            // The typing indicator is removed before the staleness check, so it never lingers.
            _messages.Remove(typing);
            if (thread != _thread || string.IsNullOrEmpty(g.Text)) return;
            // Replays the last 10 non-empty lines, mirroring each into the thread so later turns
            // see them.
            foreach (var m in (g.History ?? new List<ChatMessage>()).Where(h => !string.IsNullOrEmpty(h.Content)).TakeLast(10))
            {
                var own = m.Role == "user";
                if (own) AddOwner(m.Content, System.Array.Empty<Attachment>());
                else AddStoredBot(m.Content);
                _thread.AddLine(own, m.Content);
            }
            AddBot(g.Text, 1, null);
            _thread.AddLine(false, g.Text);
            AddGreetChips(g.Chips ?? new List<GreetingChip>());
            ScrollToEnd();
        }
        catch (Exception ex) when (ex is ApiException or JsonException)
        {
            // On an API or JSON failure the typing indicator is removed and nothing is added.
            Console.Error.WriteLine($"record conversation {path}: {ex.Message}");
            _messages.Remove(typing);
        }
    }

    private bool ShowPagePanel(string path)
    {
        // False when the path does not match; otherwise ShowPage decides from the page, rest and
        // anchor groups.
        var m = PagePath.Match(path.Trim());
        return m.Success && ShowPage(m.Groups[1].Value.ToLowerInvariant(), m.Groups[2].Value, m.Groups[3].Value);
    }

    /// Abre a página (`rest`/`anchor` dela) num card da conversa; retorna false sem
    /// efeito se não é uma página integrada.
    private bool ShowPage(string page, string rest, string anchor = "", bool full = false,
        string? only = null)
    {
        Widget content;
        // Tasks and automations of the activity page open as their own card unless the whole page
        // was asked for.
        if (!full && page == "activity" && rest is "/tasks" or "/automations")
        { ShowCardAsync(rest.TrimStart('/'), null, true, ""); return true; }
        if (page == "profile")
        {
            var p = new AiProfilePage();
            p.AvatarChanged += AvatarChanged;
            p.OpenPage += OpenPage;
            p.Embed();
            if (only is not null) p.ShowOnly(only);
            content = p.Widget;
        }
        else if (Pages.Keys.Contains(page))
        {
            var pg = Pages.Create(page, OpenPage);
            if (pg is AccountPage ap) ap.SignOutRequested += () => SignOutRequested?.Invoke();
            if (pg is IEmbeddable em) em.Embed();   // página INTEIRA no card
            if (only is not null && pg is ISectionedPage sp) sp.ShowOnly(only);
            pg.Open($"/{page}{rest}{anchor}");
            content = pg.Widget;
        }
        else return false;
        CloseCode();
        ShowConversation();
        var host = Gtk.Box.New(Orientation.Vertical, 0);
        host.AddCssClass("ory-pagepanel");
        host.SetOverflow(Overflow.Hidden);
        // altura = 78% da janela (mínimo 260)
        var nominal = (Widget.GetRoot() as Gtk.Window)?.GetHeight() ?? 900;
        // Height is 78 % of the window, at least 260 px, with 900 assumed when there is no window:
        // 900 → 702, 300 → 260.
        host.SetSizeRequest(-1, Math.Max(260, (int)(nominal * 0.78)));
        content.SetVexpand(true);
        host.Append(content);
        _messages.Append(host);
        SetWide(true);
        // A full page scrolls to the top of the conversation; a card added below scrolls to the
        // end.
        if (full) ScrollToStart(); else ScrollToEnd();
        return true;
    }

    /// <summary>
    /// Wide lifts the limit (100000) so embedded pages can use the whole width; otherwise the
    /// column is 728 px.
    /// </summary>
    private void SetWide(bool wide) => _convClamp.SetMaximumSize(wide ? 100000 : 728);

    /// Saudação da página (se houver) + a página embarcada; descarta se outra aba
    /// foi aberta nesse meio-tempo.
    private async Task EmbedAsync(string greetPage, string page, string rest, int seq)
    {
        string? text = null;
        try
        {
            // A failed greeting is only logged; the page is still shown.
            var g = await _chat.GreetingAsync(L, greetPage);
            text = g.Text;
        }
        catch (Exception ex) when (ex is ApiException or KeyNotFoundException)
        {
            Console.Error.WriteLine($"embed greeting {page}: {ex.Message}");
        }
        // A newer tab opened while the greeting was loading moves `_tabSeq`, and this result is
        // then dropped.
        if (seq != _tabSeq) return;
        if (!string.IsNullOrWhiteSpace(text))
        {
            ShowConversation();
            AddBot(text, null, null);
            _thread.AddLine(false, text);
        }
        var anchor = "";
        // Splits off the fragment: "#plan" gives rest "" and anchor "#plan".
        var hash = rest.IndexOf('#');
        if (hash >= 0)
        {
            anchor = rest[hash..];
            rest = rest[..hash];
        }
        ShowPage(page, rest, anchor, full: true);
    }

    private void AcctCard(string anchor, bool keep = false)
    {
        // `keep` reuses the current chat and tab number. Otherwise a new chat starts and the
        // number is bumped, so earlier embeds still loading are dropped.
        if (!keep) NewChat();
        _ = EmbedAsync(ChatSections.Page("account"), "account", anchor.Length > 0 ? "#" + anchor : "",
            keep ? _tabSeq : ++_tabSeq);
    }

    /// Catálogo de conectores: busca + chips de categoria + lista rolável.
    private async Task<(Widget, string)> ConnectorsCardAsync(string category)
    {
        var svc = new ConnectorsService(Services.Api);
        var cat = await svc.CatalogAsync(L);
        var all = cat.Connectors ?? new List<CatalogItem>();
        var cats = ConnectorsCard.Categories(all);
        // An unknown category leaves all connectors shown.
        var sel = cats.Contains(category) ? category : "";
        var q = "";
        var culture = L.Culture;

        var box = Gtk.Box.New(Orientation.Vertical, 10);
        box.SetSizeRequest(560, -1);
        box.SetHalign(Align.Start);
        var search = SearchEntry.New();
        search.SetPlaceholderText(T("cm.cxSearch"));
        search.AddCssClass("ory-cx-search");
        var chipsBox = Gtk.Box.New(Orientation.Vertical, 0);
        var list = Gtk.Box.New(Orientation.Vertical, 6);
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetPropagateNaturalHeight(true);
        scroll.SetMaxContentHeight(440);
        scroll.SetChild(list);
        box.Append(search);
        box.Append(chipsBox);
        box.Append(scroll);
        box.Append(Ui.Label(T("cm.cxHint"), "ory-cx-hint", true));

        void Chips()
        {
            while (chipsBox.GetFirstChild() is { } k) chipsBox.Remove(k);
            var row = FlowBox.New();
            row.SetSelectionMode(SelectionMode.None);
            foreach (var c in cats)
            {
                var chip = Button.NewWithLabel(c);
                chip.AddCssClass("ory-cm-choice");
                if (c == sel) chip.AddCssClass("suggested-action");
                // Clicking the selected chip clears it. Either way, chips and rows are rebuilt to
                // match.
                chip.OnClicked += (_, _) => { sel = sel == c ? "" : c; Chips(); Rows(); };
                row.Append(chip);
            }
            chipsBox.Append(row);
        }

        void Rows()
        {
            while (list.GetFirstChild() is { } k) list.Remove(k);
            foreach (var c in all)
            {
                if (sel != "" && c.Category != sel) continue;
                // The search is a case-insensitive substring match under the app language's
                // culture.
                if (q != "" && culture.CompareInfo.IndexOf(c.Name ?? "", q, CompareOptions.IgnoreCase) < 0) continue;
                var b = Button.NewWithLabel(c.Name ?? c.Slug);
                b.OnClicked += (_, _) => CxTalk(c);
                list.Append(b);
            }
        }

        search.OnSearchChanged += (_, _) => { q = search.GetText(); Rows(); };
        Chips();
        Rows();
        // Returns the card together with the text ConnectorsCard.Text makes from the full catalog.
        return (box, ConnectorsCard.Text(all, L));
    }
}
