/*
 * Backs the chat page's settings panels: avatar photos, voice samples and choice, language chips,
 * and the website widget's embed code and look. Each nested holder keeps references to the page
 * and its service and wires GTK signals to handlers that call the service, then repaint widgets
 * and report back in the chat through AddBot, Note or the thread. An ApiException is logged to
 * stderr and turned into a bot message, while the panel stays usable. The language chips share one
 * selection list and one pending GLib timeout, so a burst of taps leads to a single save.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.Panel;

namespace Telronex.Desk.Views;

internal sealed partial class ChatPage
{
    // ── Photo: official · upload · camera · gallery ─────────────

    private sealed partial class AvatarPanel
    {
        internal async void OnAvatarOfficial()
        {
            // ApplyAvatar runs only after RemoveAsync succeeds, so a failed removal leaves the
            // current avatar shown.
            try
            {
                await svc.RemoveAsync();
                ApplyAvatar(AiExtrasService.Official.AbsoluteUri);
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("avatar official: " + e.Message);
                page.AddBot(T("cp.av.fail"));
            }
        }

        internal async void OnAvatarUpload()
        {
            // A cancelled picker yields null, which UploadAvatarPath treats as a quiet no-op.
            var path = await page.PickImageAsync(T("cp.ava.up"));
            await UploadAvatarPath(path);
        }

        internal async void OnAvatarCam()
        {
            // Same flow as upload; only the picker title key differs.
            var path = await page.PickImageAsync(T("cp.ava.cam"));
            await UploadAvatarPath(path);
        }

        /// <summary>
        /// Shrinks the chosen file and uploads it as the new avatar.
        /// </summary>
        internal async Task UploadAvatarPath(string? path)
        {
            // A null path or a null result from Shrink ends the upload with no message to the
            // user.
            byte[]? jpg = path is { } p ? ActivityAUi.Shrink(p, 512, true) : null;
            if (jpg is null) return;
            try
            {
                // A missing URL is raised as an ApiException, so it gets the same log line and
                // failure message as a server error.
                var url = await svc.UploadAsync(jpg)
                    ?? throw new ApiException(null, "no url", null, null);
                ApplyAvatar(url);
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("avatar upload: " + e.Message);
                page.AddBot(T("cp.av.fail"));
            }
        }

        /// <summary>
        /// The tapped button's sensitivity is the guard against double picks, because every button
        /// is disabled while the request is in flight.
        /// </summary>
        internal async Task PickAvatar(int i)
        {
            var button = buttons[i];
            if (!button.GetSensitive()) return;
            foreach (var c in buttons) c.SetSensitive(false);
            try
            {
                var picked = await svc.PickAsync(items[i].Id);
                button.AddCssClass("on");
                // Falls back to the gallery item's own URL when the service returns none. If both
                // are empty, AvatarChanged is skipped, but success is still reported and charged.
                var url = picked ?? items[i].Url;
                if (!string.IsNullOrEmpty(url))
                    page.AvatarChanged(AiExtrasService.Fresh(url));
                page.AddBot(T("cp.av.done"));
                page._thread.AddNote(T("cp.av.done"));
                page.Charge("panel:photo");
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("avatar pick: " + e.Message);
                // Only the failure path turns the buttons back on.
                foreach (var c in buttons) c.SetSensitive(true);
                page.AddBot(T("cp.av.fail"));
            }
        }

        /// <summary>
        /// The task is discarded, because PickAvatar catches ApiException itself.
        /// </summary>
        internal void OnChosen(int j) => _ = PickAvatar(j);
    }

    /// <summary>
    /// One photo of the gallery: a tap opens the lightbox on it,
    /// and choosing there saves that photo as the avatar.
    /// </summary>
    private sealed class AvatarThumb
    {
        public int index;
        public AvatarPanel panel = null!;

        /// <summary>
        /// The lightbox gets every gallery URL in items order and opens at this thumb's index, so
        /// the index passed back to OnChosen addresses the same entry in items.
        /// </summary>
        internal void OnClicked(Button sender, EventArgs args)
        {
            var overlay = panel.page._overlay;
            ChatImages.Choose(overlay, [.. panel.items.Select(it => it.Url)],
                              index, T("cp.lb.choose"), panel.OnChosen);
        }
    }

    // ── Voice: the voices to pick from ──────────────────────────

    private sealed class VoicePanel
    {
        /// <summary>
        /// Each tuple holds the row box to tint, its pick button and the voice it stands for.
        /// </summary>
        public List<(Box, Button, VoiceOption)> rows = null!;
        public ChatPage page = null!;
        public ChatPanels panels = null!;

        // The on/off tint lives on the whole row, like the avatars.
        internal void HighlightVoices(VoiceOption cur)
        {
            // Rows are matched by VoiceId alone, so every row sharing the current id is tinted and
            // labelled as mine.
            foreach (var (row, b, v) in rows)
            {
                if (v.VoiceId == cur.VoiceId) row.AddCssClass("on");
                else row.RemoveCssClass("on");
                b.SetLabel(T(v.VoiceId == cur.VoiceId ? "cp.vo.mine" : "cp.vo.pick"));
            }
        }
    }

    private sealed class VoiceRow
    {
        public VoiceOption voice = null!;
        public Button play = null!;
        public Button pick = null!;
        public Box row = null!;
        public VoicePanel panel = null!;

        internal async void OnVoiceSample(Button sender, EventArgs args)
        {
            // Stops any sample already playing from the page-wide slot, so only one voice sample
            // plays at a time.
            panel.page._panelVoice?.Pause();
            panel.page._panelVoice = null;
            // The button shows one icon while loading, another while playing, and returns to its
            // idle icon at the end or on failure.
            play.SetChild(Ui.Fa("\uF110", 12));
            try
            {
                var bytes = await new AiProfileService(Services.Api)
                    .VoiceTestAsync(voice.VoiceId, L);
                var player = AudioFiles.Media(bytes, ".mp3");
                panel.page._panelVoice = player;
                play.SetChild(Ui.Fa("\uF028", 12));
                player.OnNotify += (_, e) =>
                {
                    // Only the "ended" property change, confirmed by GetEnded, resets the icon.
                    // Other notifications are ignored.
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

        internal async void PickVoice(Button sender, EventArgs args)
        {
            // Ignores taps while a save is pending and taps on the row already tinted as chosen.
            if (!pick.GetSensitive() || row.HasCssClass("on")) return;
            pick.SetSensitive(false);
            try
            {
                await panel.panels.SetVoiceAsync(voice.VoiceId);
                panel.HighlightVoices(voice);
                panel.page.Note(T("cp.vo.done") + voice.Name + ".");
                panel.page.Charge("panel:voice");
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("voice pick: " + e.Message);
                panel.page.AddBot(T("cp.vo.fail"));
            }
            // Runs after both success and a caught ApiException, so the button is always
            // re-enabled.
            pick.SetSensitive(true);
        }
    }

    // ── Languages: the common few as tappable chips ─────────────

    private sealed class LanguagePanel
    {
        /// <summary>
        /// The selected language codes, kept in tap order.
        /// </summary>
        public List<string> on = null!;
        /// <summary>
        /// The comma-joined key of the last set saved. It is compared against the current list to
        /// skip redundant saves.
        /// </summary>
        public string? saved;
        public ChatPanels panels = null!;
        public ChatPage page = null!;
        public Dictionary<string, string> names = null!;
        /// <summary>
        /// The id of the pending GLib timeout, or 0 when none is pending.
        /// </summary>
        public uint timer;

        internal async Task SaveLanguages()
        {
            // The key depends on order: on = ["en","de"] gives "en,de", and removing then
            // re-adding "en" gives "de,en". That counts as a change and is saved again.
            var key = string.Join(",", on);
            if (key == saved) return;
            try
            {
                await panels.SetLanguagesAsync(on);
                saved = key;
                page.Note(ChatPanels.LanguagesDone(
                     [.. on.Select(c => names.GetValueOrDefault(c, c))], T));
                page.Charge("panel:languages");
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("languages save: " + e.Message);
                page.AddBot(T("cp.lg.fail"));
            }
        }

        internal bool OnTimer()
        {
            // Clears the id first, so a later chip tap does not try to remove a source that has
            // already fired. Returning false makes GLib drop this one-shot timeout.
            timer = 0;
            _ = SaveLanguages();
            return false;
        }
    }

    private sealed class LanguageChip
    {
        public LangOption lang = null!;
        public Button chip = null!;
        public LanguagePanel panel = null!;

        internal void OnClicked(Button sender, EventArgs args)
        {
            var at = panel.on.IndexOf(lang.Code);
            if (at > -1)
            {
                // The last selected language cannot be removed; the user gets a message instead.
                if (panel.on.Count == 1)
                {
                    panel.page.AddBot(T("cp.lg.one"));
                    return;
                }
                panel.on.RemoveAt(at);
                PaintChip(chip, false);
            }
            else
            {
                panel.on.Add(lang.Code);
                PaintChip(chip, true);
            }
            // Saved once the taps settle.
            if (panel.timer != 0) GLib.Functions.SourceRemove(panel.timer);
            // Every tap cancels the pending save and starts a new 1100 ms one. For example, three
            // taps within one second produce a single save 1.1 s after the last tap.
            panel.timer = GLib.Functions.TimeoutAdd(0, 1100, panel.OnTimer);
        }
    }

    // ── Widget code ─────────────────────────────────────────────

    /// <summary>
    /// The widget code: a selectable box holding the embed code
    /// you paste on any page, the two website knobs (which edge,
    /// how it looks), a colour picker for its own colour and an
    /// offset slider.
    /// </summary>
    private sealed partial class WidgetCodePanel
    {
        /// <summary>
        /// The widget settings the knobs read. Keys used here are position, theme, accent and
        /// offset.
        /// </summary>
        public JsonObject style = null!;
        public Box body = null!;
        public string code = "";
        public ChatPage page = null!;
        public ChatPanels panels = null!;

        internal string Str(string key, string dflt)
        {
            // Returns the default for a missing key and for any non-string value, such as a number
            // or a boolean.
            var node = style[key];
            if (node?.GetValueKind() != JsonValueKind.String) return dflt;
            return style[key]!.GetValue<string>();
        }

        internal int Offset()
        {
            // Accepts an integer, then a double truncated toward zero (37.9 becomes 37), then a
            // numeric string ("40" becomes 40). Anything else, including objects and arrays, gives
            // 0.
            if (style["offset"] is not JsonValue v) return 0;
            if (v.TryGetValue<int>(out var n)) return n;
            if (v.TryGetValue<double>(out var d)) return (int)d;
            return int.TryParse(Str("offset", "0"), out var parsed) ? parsed : 0;
        }

        internal void Render()
        {
            // A fresh knobs holder is created on each render. Clearing the body first keeps a
            // repeated Render from stacking duplicate rows.
            var knobs = new WidgetCodeKnobs();
            knobs.panel = this;
            Clear(body);
            body.Append(PanelSub(T("cp.wc.sub")));
            var label = Ui.Label(code, "ory-code", true);
            label.SetXalign(0f);
            label.SetWrapMode(Pango.WrapMode.Char);
            label.SetSelectable(true);
            label.SetCanFocus(false);
            body.Append(label);
            knobs.copy = PanelAct("\uF0C5", true, T("cp.wc.copy"));
            knobs.copy.OnClicked += knobs.OnCopyClicked;
            body.Append(knobs.copy);
            // Which edge of the page the widget sits on.
            body.Append(Segment(T("cp.wc.side"), "position",
                [("left", T("cp.wc.left")), ("right", T("cp.wc.right"))]));
            // Light or dark — sets the website's own colours.
            body.Append(Segment(T("cp.wc.theme"), "theme",
                [("dark", T("cp.wc.dark")), ("light", T("cp.wc.light"))]));
            // The widget's own accent colour.
            var cRow = PanelRow(T("cp.wc.colour"));
            var hex = Str("accent", "");
            // Only a seven-character value starting with '#', such as "#ff8800", is used.
            // Otherwise the built-in accent is used.
            knobs.hex = hex is { Length: 7 } && hex.StartsWith('#')
                        ? hex : "#6d3bf5";
            var rgba = new Gdk.RGBA();
            rgba.Parse(knobs.hex);
            // Tapping the swatch opens the colour dialog.
            knobs.button = ColorDialogButton.New(ColorDialog.New());
            knobs.button.SetRgba(rgba);
            knobs.button.SetTooltipText(T("cp.wc.colour"));
            knobs.button.OnNotify += knobs.OnColourNotify;
            cRow.Append(knobs.button);
            body.Append(cRow);
            // Offset in pixels, 0–240.
            var hRow = PanelRow(T("cp.wc.height"));
            // The slider runs from 0 to 240 in steps of 10.
            knobs.scale = Scale.NewWithRange(Orientation.Horizontal,
                                             0, 240, 10);
            knobs.scale.SetValue(Offset());
            knobs.scale.SetHexpand(true);
            knobs.scale.SetDrawValue(false);
            // The pixel label starts at the stored offset. Its fixed width and right alignment
            // keep the slider from shifting as the digits change.
            knobs.px = Ui.Label(Offset() + "px", "ory-wc-px");
            knobs.px.SetSizeRequest(46, -1);
            knobs.px.SetXalign(1f);
            knobs.scale.OnValueChanged += knobs.OnScaleChanged;
            // A drag or a key press that ends also settles the offset.
            var drag = GestureClick.New();
            drag.OnStopped += knobs.OnDragStopped;
            drag.OnReleased += knobs.OnDragReleased;
            knobs.scale.AddController(drag);
            var key = EventControllerKey.New();
            key.OnKeyReleased += knobs.OnKeyReleased;
            knobs.scale.AddController(key);
            hRow.Append(knobs.scale);
            hRow.Append(knobs.px);
            body.Append(hRow);
            // Scrolls the chat so the newly built panel is in view.
            page.ScrollToEnd();
        }
    }
}
