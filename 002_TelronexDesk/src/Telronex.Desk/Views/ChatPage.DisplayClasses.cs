/*
 * Runs the chat page's media library, its tiles and the connector catalogue through small holder
 * classes. The page fills their public fields, and their methods are wired up as GTK signal
 * handlers. adv keeps a paging cursor (offset) and the list of items on screen (shown). Loading a
 * page, uploading, deleting or picking a kind chip changes shown, and each of these paths ends in
 * Render, which rebuilds the whole grid. Each tile has a LibraryTile with hover-revealed corner
 * buttons and an optional delete prompt, and CloudSave drives the tile's save button.
 * ConnectorCatalog redraws a filtered connector list, and ConnectorToggle drives one switch, using
 * a settling flag so its own state changes are not taken as user input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.Connectors;
using Telronex.Core.Panel;

namespace Telronex.Desk.Views;

sealed partial class ChatPage
{
    sealed partial class adv
    {
        /// <summary>
        /// Rebuilds the grid from scratch and sizes tiles so that a whole number of square tiles
        /// fits each line.
        /// </summary>
        void Render()
        {
            while (grid.GetFirstChild() is Widget child) grid.Remove(child);

            // Before the grid has been allocated its width is 0, so the width is estimated from
            // the message area minus fixed paddings, with a floor of 300.
            int width = grid.GetWidth() > 0 ? grid.GetWidth() : Math.Max(300, gmc._messages.GetWidth() - 44 - 30);
            // Each tile needs 126 px including an 8 px gap, and adding 8 offsets the gap that the
            // last tile does not have. Example: width 500 gives 508/126 = 4 per line and side (500
            // - 24)/4 = 119; width 300 gives 2 per line and side 146.
            int perLine = Math.Max(1, (width + 8) / 126);
            int side = (width - 8 * (perLine - 1)) / perLine;
            // Min and max are set to the same value so the flow box always lays out exactly
            // perLine columns.
            grid.SetMinChildrenPerLine((uint)perLine);
            grid.SetMaxChildrenPerLine((uint)perLine);

            if (shown.Count == 0)
            {
                grid.Append(Ui.Label(T("cm.lib.empty"), "ory-lib-empty", false));
                return;
            }

            foreach (var item in shown)
            {
                // OnRemoved is passed in so that a tile deleted on the server drops out of shown
                // and the grid redraws.
                var tile = gmc.LibTile(item, lib, clouds, OnRemoved);
                tile.SetSizeRequest(side, side);
                grid.Append(tile);
            }
        }

        void OnRemoved(MediaItem removed)
        {
            shown.Remove(removed);
            Render();
        }

        /// <summary>
        /// With append false the fetched page replaces shown (new kind or first load); with append
        /// true it is added after the items already loaded. offset counts the items received so far
        /// and is the next page's start. Example: total 50 and a first page of 20 items gives
        /// offset 20, and the more button stays visible.
        /// </summary>
        async Task LoadAsync(bool append)
        {
            try
            {
                var result = await lib.ListAsync(kind, offset);
                if (!append) shown.Clear();
                shown.AddRange(result.Items ?? []);
                // A null Items list counts as zero, so offset does not move and the more button is
                // hidden once Total is reached.
                offset += result.Items?.Count ?? 0;
                more.SetVisible(result.Total > offset);
                used = result.Used;
                quota = result.Quota;
                clouds = result.Clouds ?? [];
                gme();
                Render();
            }
            catch (ApiException e)
            {
                // A failed fetch is only logged, so shown, offset and the grid stay as they were.
                Console.Error.WriteLine("media: " + e.Message);
            }
        }

        void BuildChips()
        {
            while (chipsBox.GetFirstChild() is Widget child) chipsBox.Remove(child);

            // Chip i takes its label from LibChips[i], so LibChips must be index-aligned with
            // MediaLibrary.Kinds.
            for (int i = 0; i < MediaLibrary.Kinds.Length; i++)
            {
                var k = MediaLibrary.Kinds[i];
                var chip = Button.NewWithLabel(T(LibChips[i]));
                chip.AddCssClass("ory-lib-chip");
                if (k == kind) chip.AddCssClass("on");
                chip.OnClicked += (_, _) =>
                {
                    kind = k;
                    // A new kind restarts paging at 0, and LoadAsync(false) then replaces the list
                    // instead of appending to it.
                    offset = 0;
                    BuildChips();
                    _ = LoadAsync(false);
                };
                chipsBox.Append(chip);
            }
        }

        void OnMore(Button _, EventArgs __)
        {
            _ = LoadAsync(true);
        }

        /// <summary>
        /// async void click handler. The dialog offers only MediaLibrary.Accept extensions, with
        /// the leading dot stripped because AddSuffix takes a bare suffix.
        /// </summary>
        async void OnUpload(Button _, EventArgs __)
        {
            var dialog = FileDialog.New();
            var filter = FileFilter.New();
            filter.SetName(T("cm.lib.upload"));
            foreach (var ext in MediaLibrary.Accept) filter.AddSuffix(ext.TrimStart('.'));
            var filters = Gio.ListStore.New(FileFilter.GetGType());
            filters.Append(filter);
            dialog.SetFilters(filters);
            dialog.SetDefaultFilter(filter);

            string? path;
            try
            {
                path = (await dialog.OpenAsync((Gtk.Window)gmc.Widget.GetRoot()!))?.GetPath();
            }
            catch (GLib.GException)
            {
                return;
            }
            if (path is null) return;

            string name = Path.GetFileName(path);
            try
            {
                // Reads the whole file into memory and takes the MIME type from the file name. A
                // non-null code means the server refused the upload.
                var (item, code) = await lib.UploadAsync(await File.ReadAllBytesAsync(path), name, Attachments.MimeOf(name));
                if (code is not null)
                {
                    // quota_exceeded is mapped to a localized message; any other code is shown as
                    // it is.
                    use.SetText(code == "quota_exceeded" ? T("cm.lib.full") : code);
                    use.AddCssClass("full");
                    return;
                }
                // If there is neither a code nor an item, nothing is changed.
                if (item is null) return;

                gmc.Charge("panel:media upload");
                // The new item goes to the front and used grows by its size (0 when unknown), so
                // the quota display updates without a refetch.
                shown.Insert(0, item);
                used += item.Size ?? 0;
                gme();
                Render();
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("media upload: " + e.Message);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine("media upload: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Holds a connector slug for a button's click handler; the talk call is started and not
    /// awaited.
    /// </summary>
    sealed class TalkTarget
    {
        public string slug = "";
        public adv scope = null!;

        internal void OnClicked(Button _, EventArgs __)
        {
            scope.gmc.ConnectorTalkAsync(slug);
        }
    }

    /// <summary>
    /// Per-tile state. ask is non-null only while the delete prompt is on the tile, and sv is null
    /// for tiles that have no save button.
    /// </summary>
    sealed class LibraryTile
    {
        public Overlay tile = null!;
        public Button x = null!;
        public Button? sv;
        public Widget? ask;
        public MediaItem it = null!;
        public ChatPage page = null!;
        public MediaLibrary lib = null!;
        public Action<MediaItem> removed = null!;

        /// <summary>
        /// Corner buttons start at opacity 0 and sit in the tile overlay; OnEnter and OnLeave show
        /// and hide them on hover.
        /// </summary>
        internal Button CornerButton(string glyph, Align side, string tip)
        {
            var button = Button.New();
            button.SetChild(Ui.Fa(glyph, 11, false));
            button.AddCssClass("ory-lib-x");
            button.SetHalign(side);
            button.SetValign(Align.Start);
            Ui.Margins(button, 6, 6, 6, 6);
            button.SetTooltipText(tip);
            button.SetOpacity(0);
            tile.AddOverlay(button);
            return button;
        }

        internal void OnEnter(EventControllerMotion _, EventControllerMotion.EnterSignalArgs __)
        {
            x.SetOpacity(1);
            sv?.SetOpacity(1);
        }

        internal void OnLeave(EventControllerMotion _, EventArgs __)
        {
            x.SetOpacity(0);
            sv?.SetOpacity(0);
        }

        /// <summary>
        /// A click does nothing while the delete prompt is open. Cloud items open their URL outside
        /// the app, images open in the in-app viewer, and anything else goes to OpenFileAsync, with
        /// "file" as the name when none is set.
        /// </summary>
        internal void OnReleased(GestureClick _, GestureClick.ReleasedSignalArgs __)
        {
            if (ask is not null) return;
            if (it.InCloud)
            {
                Ui.OpenUri(it.Url);
                return;
            }
            if (it.IsImage)
            {
                ChatImages.View(page._overlay, it.Url);
                return;
            }
            OpenFileAsync(it.Url, it.Name ?? "file");
        }

        internal void OnDeleteClicked(Button _, EventArgs __)
        {
            // The guard stops a second prompt from stacking over the first.
            if (ask is not null) return;

            var box = Box.New(Orientation.Vertical, 4);
            box.AddCssClass("ory-lib-ask");
            box.SetValign(Align.End);
            var question = Ui.Label(T("cm.lib.delQ"), "ory-lib-ask-text", true);
            question.SetJustify(Justification.Center);
            box.Append(question);

            var answers = Box.New(Orientation.Horizontal, 6);
            answers.SetHalign(Align.Center);
            var yes = Button.NewWithLabel(T("cm.lib.yes"));
            yes.AddCssClass("ory-lib-yes");
            var no = Button.NewWithLabel(T("cm.lib.no"));
            no.AddCssClass("ory-lib-no");
            answers.Append(yes);
            answers.Append(no);
            box.Append(answers);

            // No removes the overlay and clears ask so the tile takes clicks again.
            no.OnClicked += (_, _) =>
            {
                tile.RemoveOverlay(box);
                ask = null;
            };
            yes.OnClicked += OnConfirmDelete;
            tile.AddOverlay(box);
            ask = box;
        }

        /// <summary>
        /// Deletes on the server first, then charges and calls removed, which drops the tile from
        /// the grid. On ApiException this only logs, and ask stays set, so the prompt stays
        /// visible.
        /// </summary>
        async void OnConfirmDelete(Button _, EventArgs __)
        {
            try
            {
                await lib.DeleteAsync(it.Id);
                page.Charge("panel:media delete");
                removed(it);
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("media delete: " + e.Message);
            }
        }
    }

    /// <summary>
    /// The first click asks the server to copy the item to the cloud. After a success the returned
    /// URL is kept, so later clicks open it instead of saving again.
    /// </summary>
    sealed class CloudSave
    {
        public string? saved;
        public LibraryTile owner = null!;

        internal async void OnClicked(Button _, EventArgs __)
        {
            if (saved is not null)
            {
                Ui.OpenUri(saved);
                return;
            }

            // The button is disabled while the request runs, and its icon is swapped for the
            // duration.
            owner.sv!.SetSensitive(false);
            owner.sv.SetChild(Ui.Fa("\uF110", 11, false));
            try
            {
                var result = await owner.lib.ToCloudAsync(owner.it.Id);
                // A reply with no WebUrl counts as a failure, and saved stays null so the next
                // click tries again.
                if (result.WebUrl is string url)
                {
                    saved = url;
                    owner.sv.SetChild(Ui.Fa("\uF00C", 11, false));
                    owner.sv.SetTooltipText(T("cm.lib.savedTo") + " " + MediaLibrary.CloudName(result.Cloud));
                }
                else
                {
                    owner.sv.SetChild(Ui.Fa("\uF071", 11, false));
                }
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("media cloud: " + e.Message);
                owner.sv.SetChild(Ui.Fa("\uF071", 11, false));
            }
            // Re-enabled after success, a missing URL, or an ApiException.
            owner.sv.SetSensitive(true);
        }
    }

    /// <summary>
    /// all is the full catalogue, sel the picked category and q the search text. Render narrows
    /// these through ConnectorsCard.Rows.
    /// </summary>
    sealed class ConnectorCatalog
    {
        public List<CatalogItem> all = null!;
        public Box chipsBox = null!;
        public List<string> cats = null!;
        public string sel = "";
        public Box list = null!;
        public string q = "";
        public CultureInfo culture = null!;
        public ChatPage page = null!;
        public ConnectorsService svc = null!;
        public ScrolledWindow scroll = null!;
        public SearchEntry search = null!;

        /// <summary>
        /// Replaces the item with the same slug by a record copy with Connected updated. An unknown
        /// slug leaves the list as it is, and the list is still redrawn.
        /// </summary>
        internal void SetConnected(CatalogItem x, bool on)
        {
            int at = all.FindIndex(a => a.Slug == x.Slug);
            if (at >= 0) all[at] = x with { Connected = on };
            Render();
        }

        internal void BuildChips()
        {
            while (chipsBox.GetFirstChild() is Widget child) chipsBox.Remove(child);

            var wrap = Wrap.New();
            wrap.SetChildSpacing(6);
            wrap.SetLineSpacing(6);
            wrap.SetAlign(0f);
            chipsBox.Append(wrap.Widget);

            // An extra chip with an empty key is put in front of the categories. Each click
            // rebuilds the chips, so only the picked one carries the "on" class.
            foreach (var c in new[] { "" }.Concat(cats))
            {
                var chip = Button.NewWithLabel(c.Length == 0 ? T("") : c);
                chip.AddCssClass("ory-cm-choice");
                if (c == sel) chip.AddCssClass("ory-cx-on");
                chip.OnClicked += (_, _) =>
                {
                    sel = c;
                    BuildChips();
                    Render();
                };
                wrap.Append(chip);
            }
        }

        internal void Render()
        {
            while (list.GetFirstChild() is Widget child) list.Remove(child);

            var rows = ConnectorsCard.Rows(all, sel, q, culture);
            if (rows.Count == 0)
                list.Append(Ui.Label(T("cm.cxNone"), "ory-muted", false));
            foreach (var item in rows)
                list.Append(page.ConnectorRow(item, svc, SetConnected));
            // Allows 56 px per row, at least one row and at most 440. Example: 3 rows gives 168, 0
            // rows gives 56, and 10 rows is capped at 440.
            scroll.SetMinContentHeight(Math.Min(440, Math.Max(1, rows.Count) * 56));
        }

        internal void OnSearchChanged(SearchEntry _, EventArgs __)
        {
            q = search.GetText();
            Render();
        }
    }

    sealed class ConnectorToggle
    {
        public ChatPage page = null!;
        public CatalogItem x = null!;
        public bool settling;
        public Switch sw = null!;
        public ConnectorsService svc = null!;
        public Action<CatalogItem, bool> set = null!;

        internal void OnTalk(Button _, EventArgs __)
        {
            page.CxTalk(x);
        }

        /// <summary>
        /// Returning true tells GTK the handler manages the state, so the switch waits for Settle
        /// or set. While settling, the handler returns false so the default handler applies the
        /// state that Settle set.
        /// </summary>
        internal bool OnStateSet(Switch sender, Switch.StateSetSignalArgs e)
        {
            if (settling) return false;
            _ = ToggleAsync(e.State);
            return true;
        }

        /// <summary>
        /// Turning on: the special slug is switched on directly, and any other connector snaps back
        /// off and opens its page to be set up. Turning off: channel slugs stay on and open their
        /// page; the rest are disconnected after a confirmation.
        /// </summary>
        internal async Task ToggleAsync(bool on)
        {
            if (on)
            {
                if (x.Slug == "telronex_code")
                {
                    try
                    {
                        await svc.CodeSwitchAsync(true);
                        set(x, true);
                    }
                    catch (ApiException e)
                    {
                        Console.Error.WriteLine("code activate: " + e.Message);
                        Settle(false);
                    }
                    return;
                }
                Settle(false);
                page.CxPage(x);
                return;
            }

            if (ConnectorsCard.Channels.Contains(x.Slug))
            {
                Settle(true);
                page.CxPage(x);
                return;
            }

            if (!await ActivityAUi.ConfirmAsync(page.Widget, T("").Replace("{n}", ConnectorsCard.Name(x)), T(""), null))
            {
                // A declined confirmation puts the switch back on.
                Settle(true);
                return;
            }

            try
            {
                if (x.Slug == "telronex_code") await svc.CodeSwitchAsync(false);
                else await svc.DisconnectAsync(x.Slug);
                set(x, false);
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("disconnect " + x.Slug + ": " + e.Message);
                Settle(true);
            }
        }

        /// <summary>
        /// SetActive and SetState emit state-set again; the settling flag makes OnStateSet return
        /// false immediately instead of starting another toggle.
        /// </summary>
        internal void Settle(bool v)
        {
            settling = true;
            sw.SetActive(v);
            sw.SetState(v);
            settling = false;
        }
    }

    sealed partial class aeo
    {
        public ChatPage page = null!;
        public AiExtrasService svc = null!;
        public List<Button> buttons = null!;
        public List<AvatarItem> items = null!;
        public Action<int> select = null!;

        /// <summary>
        /// An empty URL skips the avatar update, but the note and the charge still happen.
        /// </summary>
        internal void OnSaved(string? url)
        {
            if (!string.IsNullOrEmpty(url)) page.AvatarChanged(AiExtrasService.Fresh(url));
            page.Note(T("cp.av.done"));
            page.Charge("panel:photo");
        }
    }
}
