/*
 * Handles the chat page's website-chat settings and its per-product photo or document lists. A
 * settings change goes through Save, which sends an edited full copy of the stored widget and
 * adopts it locally only after the server accepts it. The media panel fills itself with Load,
 * which also records the product id that Remove and Upload send, so Load has to run before either
 * of them. After a successful remove or upload the list is reloaded from the server. API errors
 * are written to stderr and shown as a note rather than rethrown.
 */
using System.Text.Json.Nodes;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Services = Telronex.Desk.Services;
using Task = System.Threading.Tasks.Task;
using static Telronex.Desk.Views.BrainUi;

namespace Telronex.Desk.Views;

internal sealed partial class ChatPage
{
    // The website-chat settings: every change is saved as a whole copy of the stored widget.
    private sealed partial class WebChatPanel
    {
        // One row of chips for a setting; the last option is the fallback when nothing is stored.
        internal Box Chips(string label, string key, (string Value, string Text)[] opts)
        {
            Box row = FieldRow(label);
            string current = Get(key, opts[opts.Length - 1].Value);
            foreach ((string value, string text) in opts)
            {
                // The chip is given true as its third argument only when its value equals the
                // stored one, or the fallback if nothing is stored.
                Button chip = LangChip(null, text, current == value);
                chip.OnClicked += (_, _) =>
                {
                    // Reads the stored value at click time, so a click on the chip that already
                    // matches saves nothing; with nothing stored, the empty default means any chip
                    // click saves, even the fallback one.
                    if (Get(key, "") != value)
                        _ = Save(key, value);
                };
                row.Append(chip);
            }
            return row;
        }

        internal async Task Save(string key, JsonNode value)
        {
            // Round-tripping st through JSON text gives a separate copy, so a failed request
            // leaves st unchanged; st is replaced only after SaveWidgetAsync returns.
            JsonObject next = JsonNode.Parse(st.ToJsonString())!.AsObject();
            next[key] = value;
            try
            {
                await panels.SaveWidgetAsync(next);
                st = next;
                Rebuild();
                page.Note(T("cp.wc.done"));
                page.Charge("panel:website_chat");
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("website chat save: " + e.Message);
                page.Note(T("cp.wc.fail"));
            }
        }

        private void CopyCode(Button copy)
        {
            // The label update casts the button's child to a Box whose last child is a Label; any
            // other button layout throws here.
            page.Widget.GetClipboard().SetText(code);
            ((Label)((Box)copy.GetChild()!).GetLastChild()!).SetText(T("cp.wc.copied"));
        }

        private void AccentChanged(ColorDialogButton button, string hex, GObject.Object.NotifySignalArgs e)
        {
            // The handler runs for notifications on other properties too; only a change of "rgba"
            // is acted on.
            if (e.Pspec.GetName() != "rgba")
                return;
            Gdk.RGBA c = button.GetRgba();
            // Each 0–1 channel is scaled to 0–255, rounded and written as two lowercase hex
            // digits, e.g. red 1, green 0.5, blue 0 gives "#ff8000".
            string picked = $"#{(int)Math.Round((double)(c.Red * 255f)):x2}{(int)Math.Round((double)(c.Green * 255f)):x2}{(int)Math.Round((double)(c.Blue * 255f)):x2}";
            // The comparison ignores case, so picking the colour already stored as uppercase hex
            // does not save again.
            if (!string.Equals(picked, hex, StringComparison.OrdinalIgnoreCase))
                _ = Save("accent", picked);
        }

        // The offset moves in steps of 10px.
        private static void SnapOffset(Scale scale, Label px)
        {
            // Example: a raw value of 37 gives 3.7, which rounds to 4, so the snapped value is 40.
            double snapped = Math.Round(scale.GetValue() / 10d) * 10d;
            if (Math.Abs(snapped - scale.GetValue()) > 0.001)
            {
                // Off-step values are moved onto the step and the method returns; the pixel label
                // is written only when the value already sits on a step.
                scale.SetValue(snapped);
                return;
            }
            px.SetText((int)snapped + "px");
        }

        private void CommitOffset(Scale scale)
        {
            // The slider value is truncated to int and saved only when it differs from the stored
            // offset.
            if ((int)scale.GetValue() != Offset())
                _ = Save("offset", (int)scale.GetValue());
        }
    }

    // Photos or documents attached to one product panel.
    private sealed class MediaPanel
    {
        public ChatPanels panels = null!;
        public string kind = "";
        public string value = "";
        /// <summary>
        /// Set by Load from the server's reply and sent by Remove and Upload to identify the
        /// product.
        /// </summary>
        public string pid = "";
        public Box body = null!;
        public bool isDoc;
        public ChatPage page = null!;

        internal async Task Load()
        {
            // On an API error the body shows a failure line and the previous items are discarded.
            List<PanelItem>? items;
            try
            {
                (items, pid) = await panels.MediaAsync(kind, value, Services.Session.Me?.Id ?? "");
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("media panel " + kind + ": " + e.Message);
                Clear(body);
                body.Append(PanelSub(T("cp.md.fail")));
                return;
            }
            Clear(body);
            // A null list means no product was found, which is reported differently from a product
            // with no items.
            if (items == null)
            {
                body.Append(PanelSub(T("cp.md.noProd")));
                return;
            }
            // An empty list still falls through, so an empty list or grid is appended below the
            // note.
            if (items.Count == 0)
                body.Append(PanelSub(T("cp.md.empty")));

            if (isDoc)
            {
                Box list = Box.New(Orientation.Vertical, 6);
                foreach (PanelItem it in items)
                {
                    Box row = Box.New(Orientation.Horizontal, 8);
                    row.AddCssClass("ory-md-doc");
                    row.Append(Ui.Fa("\uF15C", 14, true));
                    Label name = Ui.Label(it.Label, "ory-md-doc-name", false);
                    name.SetXalign(0f);
                    name.SetHexpand(true);
                    name.SetEllipsize(Pango.EllipsizeMode.End);
                    row.Append(name);
                    Button remove = RoundX(it.Label);
                    remove.OnClicked += (_, _) => _ = Remove(it);
                    row.Append(remove);
                    list.Append(row);
                }
                body.Append(list);
            }
            else
            {
                // Item URLs are resolved against the API base address; a null Url resolves to the
                // base itself.
                List<string> urls = items.Select(i => new Uri(TelronexApi.BaseUri, i.Url ?? "").AbsoluteUri).ToList();
                List<Widget> tiles = new();
                for (int k = 0; k < items.Count; k++)
                {
                    PanelItem it = items[k];
                    Overlay tile = Overlay.New();
                    tile.AddCssClass("ory-md-img");
                    tile.SetOverflow(Overflow.Hidden);
                    Picture pic = Picture.New();
                    pic.SetContentFit(ContentFit.Cover);
                    ChatImages.LoadAsync(urls[k], tex => pic.SetPaintable(tex));
                    tile.SetChild(pic);
                    Button remove = RoundX(T("cp.lb.remove"));
                    remove.SetHalign(Align.End);
                    remove.SetValign(Align.Start);
                    Ui.Margins(remove, 4, 4, 0, 0);
                    remove.OnClicked += (_, _) => _ = Remove(it);
                    tile.AddOverlay(remove);
                    // Copying k gives each click handler its own index; the lightbox gets the full
                    // URL list and opens at that index.
                    int index = k;
                    GestureClick click = GestureClick.New();
                    click.OnReleased += (_, _) => page.Lightbox(urls, index);
                    pic.AddController(click);
                    tiles.Add(tile);
                }
                body.Append(SquareGrid(tiles, page.PanelWidth() - 30, 84, 8, null));
            }
            page.ScrollToEnd();
        }

        internal async Task Remove(PanelItem it)
        {
            try
            {
                await panels.RemoveMediaAsync(kind, pid, it.Id);
                page.Note(T("cp.md.removed"));
                page.Charge("panel:file");
                // Reloading fetches the list again, which also refreshes pid.
                await Load();
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("media panel remove: " + e.Message);
                page.Note(T("cp.md.fail"));
            }
        }

        internal async Task Upload(string? path)
        {
            // A null path, as the pickers below can return, ends the upload without a message.
            if (path == null)
                return;
            string name = Path.GetFileName(path);
            byte[] data;
            string mime;
            if (isDoc)
            {
                data = await File.ReadAllBytesAsync(path);
                mime = Attachments.MimeOf(name);
            }
            else
            {
                // Images are shrunk first; the owner photo is kept small and square.
                bool png = name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".webp", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);
                // Owner photos are limited to 512 and flagged square, other images to 1600; a null
                // result from Shrink stops the upload silently.
                byte[]? shrunk = ActivityAUi.Shrink(path, kind == "owner_photo" ? 512 : 1600, kind == "owner_photo", 85, png);
                if (shrunk == null)
                    return;
                data = shrunk;
                // PNG, WebP and GIF files are all sent as PNG, while every other image is sent as
                // JPEG.
                mime = png ? "image/png" : "image/jpeg";
                // The upload name is replaced by a millisecond UTC timestamp with the matching
                // extension, e.g. "foto-…jpg".
                name = $"foto-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}{(png ? ".png" : ".jpg")}";
            }
            try
            {
                await panels.UploadMediaAsync(kind, pid, data, name, mime);
                page.Note(T("cp.md.saved"));
                page.Charge("panel:file");
                await Load();
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("media panel upload: " + e.Message);
                page.Note(T("cp.md.fail"));
            }
        }

        /// <summary>
        /// Async void is needed to match the button's click handler signature; document mode offers
        /// only the listed extensions and takes the first chosen file, or null if none.
        /// </summary>
        internal async void OnUpload(Button sender, EventArgs args)
        {
            string? path;
            if (isDoc)
                path = (await PickAsync(page.Widget, T("cp.md.upDoc"), [".pdf", ".doc", ".docx", ".txt", ".md", ".csv", ".rtf", ".odt"], false)).FirstOrDefault();
            else
                path = await page.PickImageAsync(T("cp.md.up"));
            await Upload(path);
        }

        internal async void OnCamera(Button sender, EventArgs args)
        {
            // The camera button uses the same image picker as the upload button, with a different
            // title, and sends the file through the same Upload path.
            string? path = await page.PickImageAsync(T("cp.md.cam"));
            await Upload(path);
        }
    }
}
