/*
 * Runs a throwaway chat panel: typed text, an attached image with its caption, or a transcribed
 * recording each become a user bubble and a history entry, and then AskAsync sends the text plus
 * the history to BrainService and shows the reply. The history list, the busy flag and the flag
 * marking that a real message exists are shared by every input path. A reply to a spoken message
 * can also become a voice note, and Play lets only one note sound at a time through the shared
 * player and icon fields.
 */
using Telronex.Core.Panel;

namespace Telronex.Linux.Views;

using Gdk = global::Gdk;
using GLib = global::GLib;
using GObject = global::GObject;
using Gtk = global::Gtk;
using Telronex.Core.Brain;
using Telronex.Core.I18n;
using Telronex.Core.Media;
using Telronex.Core.Voice;
using Pango = global::Pango;

/// <summary>Live chat with the assistant as currently configured, without saving
/// anything. Replies come from <see cref="BrainService"/>; spoken replies come
/// from the service's TTS, and <see cref="AiExtrasService.VoiceAllowedAsync"/>
/// is checked before the microphone opens.</summary>
internal sealed class AiProfileTry
{
    /// <summary>
    /// Root box assembled in the constructor; the host places this widget.
    /// </summary>
    public Gtk.Widget Widget { get; }
    /// <summary>
    /// Read only in AskAsync after a reply to a spoken message; it defaults to false, so no voice
    /// notes appear until it is set.
    /// </summary>
    public bool VoiceReplies { get; set; }

    readonly BrainService _try = new(Services.Api, BrainUi.Http);
    readonly AiExtrasService _svc;
    readonly Gtk.Box _msgs = Gtk.Box.New(Gtk.Orientation.Vertical, 7);
    readonly Gtk.ScrolledWindow _scroll = Gtk.ScrolledWindow.New();
    readonly Gtk.Entry _input = Gtk.Entry.New();
    readonly Gtk.Button _mic;
    readonly Recorder _rec = new();
    readonly Action<string> _toast;
    /// <summary>
    /// Conversation sent with every request: the user line is added before AskAsync, the reply
    /// after, and the list is trimmed to the last 24 entries.
    /// </summary>
    readonly List<TryLine> _hist = [];
    readonly Gtk.Label _name = Ui.Label("", "ory-ai-vname");
    readonly Gtk.Overlay _av = Gtk.Overlay.New();
    /// <summary>
    /// The single settings note on screen, and the empty-state prompt, which is null once removed.
    /// </summary>
    Gtk.Widget _note, _empty;
    /// <summary>
    /// Starts at MinValue so the first SettingsChanged call always passes the six-second throttle.
    /// </summary>
    DateTime _noteAt = DateTime.MinValue;
    /// <summary>
    /// _busy is true while AskAsync waits, so Send and AttachAsync return early; _real turns true
    /// with the first bubble and stops SettingsChanged from re-adding the empty prompt.
    /// </summary>
    bool _busy, _real;
    // The voice note currently playing and the icon that shows it.
    Gtk.MediaFile _player;
    Gtk.Label _playing;

    static Lang L => TelronexApp.Lang;
    /// <summary>
    /// Prefixes every key, so T("try.head") looks up "aix.try.head".
    /// </summary>
    static string T(string key) => Strings.Get(L, "aix." + key);

    public AiProfileTry(AiExtrasService svc, Action<string> toast, Action close)
    {
        _svc = svc;
        _toast = toast;

        // The assistant's face, its name, and a close button.
        var head = Gtk.Box.New(Gtk.Orientation.Horizontal, 11);
        head.AddCssClass("ory-aix-tryhead");
        _av.SetSizeRequest(38, 38);
        _av.AddCssClass("ory-aix-tryav");
        head.Append(_av);
        var words = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
        words.SetHexpand(true);
        words.SetValign(Gtk.Align.Center);
        var nameRow = Gtk.Box.New(Gtk.Orientation.Horizontal, 8);
        nameRow.Append(_name);
        nameRow.Append(Ui.Label("● " + T("try.head"), "ory-aix-live"));
        words.Append(nameRow);
        var intro = Ui.Label(T("try.intro"), "ory-tiny");
        intro.SetEllipsize(Pango.EllipsizeMode.End);
        words.Append(intro);
        head.Append(words);
        // Close is optional; without a callback the header has no close button.
        if (close != null)
        {
            var back = Gtk.Button.New();
            back.SetChild(Ui.Fa("\uF00D", 13, false));
            back.AddCssClass("ory-aix-round");
            back.SetTooltipText(T("try.close"));
            back.OnClicked += (_, _) => close();
            head.Append(back);
        }
        var s = Services.Session.Me;
        var url = s?.AiAvatarUrl;
        // A relative avatar path is resolved against the API base; a null or empty path passes no
        // photo, so only the initial shows.
        SetName(s?.AiName, url is { Length: > 0 } ? new Uri(Telronex.Core.Api.TelronexApi.BaseUri, url) : null);

        Ui.Margins(_msgs, 12, 12, 12, 12);
        _scroll.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        _scroll.SetVexpand(true);
        _scroll.SetChild(_msgs);

        _input.SetPlaceholderText(T("try.ph"));
        // Caps typed input at 600 characters.
        _input.SetMaxLength(600);
        _input.SetHexpand(true);
        _input.AddCssClass("ory-aix-tryin");
        _input.OnActivate += (_, _) => Send();
        var attach = Round("\uF0C6", T("try.attach"));
        attach.OnClicked += async (_, _) => await AttachAsync();
        _mic = Round("\uF130", T("try.mic"));
        _mic.OnClicked += async (_, _) => await MicAsync();
        var send = Gtk.Button.New();
        send.SetChild(Ui.Fa("\uF1D8", 13, false));
        send.AddCssClass("ory-aix-send");
        send.SetTooltipText(T("try.send"));
        send.OnClicked += (_, _) => Send();

        var bar = Gtk.Box.New(Gtk.Orientation.Horizontal, 7);
        bar.AddCssClass("ory-aix-trybar");
        bar.Append(attach);
        bar.Append(_input);
        bar.Append(_mic);
        bar.Append(send);

        var cost = Ui.Label("🔒 " + T("try.note") + " · " + T("try.cost"), "ory-aix-tryfoot", true);
        cost.SetJustify(Gtk.Justification.Center);
        cost.SetXalign(0.5f);

        var box = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
        box.AddCssClass("ory-aix-try");
        box.SetOverflow(Gtk.Overflow.Hidden);
        box.SetSizeRequest(340, 420);
        box.Append(head);
        box.Append(_scroll);
        box.Append(bar);
        box.Append(cost);
        Widget = box;
        // The empty prompt is the first child of the message list until a bubble replaces it.
        Empty();
    }

    /// <summary>
    /// Builds the round icon buttons used for attach and microphone.
    /// </summary>
    static Gtk.Button Round(string glyph, string name)
    {
        var b = Gtk.Button.New();
        b.SetChild(Ui.Fa(glyph, 13));
        b.AddCssClass("ory-aix-round");
        b.SetTooltipText(name);
        b.SetValign(Gtk.Align.Center);
        return b;
    }

    /// <summary>Shows the name and an initial, then the portrait once it has loaded.</summary>
    public void SetName(string name, Uri photo)
    {
        // The fallback guarantees a non-empty string, so the one-character slice below cannot
        // fail; "ada" shows the letter "A".
        var shown = string.IsNullOrWhiteSpace(name) ? "TELRONEX" : name;
        _name.SetText(shown);
        var letter = Gtk.Label.New(shown[..1].ToUpperInvariant());
        letter.AddCssClass("ory-aix-tryletter");
        _av.SetChild(letter);
        if (photo is null) return;
        var pic = Gtk.Picture.New();
        pic.SetContentFit(Gtk.ContentFit.Cover);
        pic.SetCanShrink(true);
        pic.SetSizeRequest(38, 38);
        // The letter stays in the avatar until the load callback swaps in the picture.
        Ui.LoadAsync(photo, t => { pic.SetPaintable(t); _av.SetChild(pic); });
    }

    /// <summary>
    /// Keeps a reference to the prompt so ClearEmpty can take it out later.
    /// </summary>
    void Empty()
    {
        var box = Gtk.Box.New(Gtk.Orientation.Vertical, 8);
        box.AddCssClass("ory-aix-tryempty");
        foreach (var (glyph, css) in new[]
        {
            ("💬", "ory-aix-tryemoji"), (T("try.emptyT"), "ory-ai-vname"),
            (T("try.emptyP"), "ory-ai-hint"), ("↓", "ory-aix-tryarrow"),
        })
        {
            var l = Ui.Label(glyph, css, true);
            l.SetXalign(0.5f);
            l.SetJustify(Gtk.Justification.Center);
            box.Append(l);
        }
        _empty = box;
        _msgs.Append(box);
    }

    void ClearEmpty()
    {
        // The null check makes repeated calls harmless once the prompt is gone.
        if (_empty != null) _msgs.Remove(_empty);
        _empty = null;
    }

    static Gtk.Widget NoteBox(string text)
    {
        var l = Ui.Label(text, "ory-aix-trynote", true);
        l.SetJustify(Gtk.Justification.Center);
        l.SetHalign(Gtk.Align.Fill);
        return l;
    }

    /// <summary>Called as the settings change. Shows a single note that the
    /// changes apply, at most once every six seconds, replacing the previous one.</summary>
    public void SettingsChanged()
    {
        // Calls inside the window are ignored and do not move _noteAt: calls at 0 s and 7 s each
        // show a note, while a call at 4 s does nothing.
        if (DateTime.Now - _noteAt < TimeSpan.FromSeconds(6)) return;
        _noteAt = DateTime.Now;
        // Removing the old note keeps only one in the list.
        if (_note != null) _msgs.Remove(_note);
        _note = NoteBox(T("try.applied"));
        _msgs.Append(_note);
        if (!_real)
        {
            // Keep the empty prompt below the note while nothing has been said.
            ClearEmpty();
            Empty();
        }
        End();
    }

    /// <summary>
    /// Every bubble passes through here, which removes the empty prompt, marks the chat as real and
    /// scrolls to the bottom.
    /// </summary>
    Gtk.Widget Bubble(bool owner, Gtk.Widget content)
    {
        ClearEmpty();
        _real = true;
        // Tail and colors are CSS; structure stays stock GTK.
        var row = Gtk.Box.New(Gtk.Orientation.Vertical, 3);
        row.AddCssClass(owner ? "ory-aix-out" : "ory-aix-in");
        // Own messages align to the end and assistant messages to the start.
        row.SetHalign(owner ? Gtk.Align.End : Gtk.Align.Start);
        row.Append(content);
        _msgs.Append(row);
        End();
        return row;
    }

    static Gtk.Label Words(string text)
    {
        // Wrapped and width-capped so a long message doesn't widen the window.
        var l = Gtk.Label.New(text);
        l.SetWrap(true);
        l.SetWrapMode(Pango.WrapMode.WordChar);
        l.SetMaxWidthChars(34);
        l.SetXalign(0);
        l.SetSelectable(true);
        return l;
    }

    /// <summary>
    /// Scrolls after an idle pass, once layout has grown the adjustment's upper bound to include
    /// the new row; returning false runs the callback once.
    /// </summary>
    void End() => GLib.Functions.IdleAdd(200, () =>
        { var v = _scroll.GetVadjustment(); v.SetValue(v.GetUpper()); return false; });

    void Send()
    {
        var t = _input.GetText().Trim();
        // Empty input or a pending reply leaves the entry untouched, since clearing happens only
        // after this check.
        if (_busy || t.Length == 0) return;
        _input.SetText("");
        Bubble(true, Words(t));
        _hist.Add(new("user", t));
        // Not awaited; AskAsync sets _busy before its first await, so a second Enter is rejected
        // right away.
        _ = AskAsync(t, fromAudio: false);
        _input.GrabFocus();
    }

    async Task AskAsync(string txt, bool fromAudio)
    {
        _busy = true;

        var typing = Gtk.Box.New(Gtk.Orientation.Horizontal, 4);
        Ui.Margins(typing, 9, 13, 9, 13);
        // Three dots styled by CSS act as the typing indicator.
        for (var i = 0; i < 3; i++) { var d = Gtk.Box.New(Gtk.Orientation.Horizontal, 0); d.AddCssClass("ory-dot"); typing.Append(d); }
        _msgs.Append(typing);
        End();

        try
        {
            // The history already ends with the user line for txt, added by the caller.
            var reply = await _try.TryAsync(txt, _hist);
            _msgs.Remove(typing);
            Bubble(false, Words(reply));
            _hist.Add(new("assistant", reply));
            // Drops the oldest entries: at 25 entries one is removed, leaving 24.
            if (_hist.Count > 24) _hist.RemoveRange(0, _hist.Count - 24);

            // Spoken replies only answer spoken messages, and only where voice is allowed.
            if (fromAudio && VoiceReplies && await _svc.VoiceAllowedAsync()) _ = VoiceNoteAsync(reply);
        }
        catch (Telronex.Core.Api.ApiException ex)
        {
            Console.Error.WriteLine("try: " + ex.Message);
            _msgs.Remove(typing);
            // An API failure swaps the typing dots for an error note; no assistant line is added
            // to the history.
            _msgs.Append(NoteBox(T("try.err")));
            End();
        }
        finally
        {
            // Clears the busy flag whether the request succeeded or failed.
            _busy = false;
        }
    }

    async Task AttachAsync()
    {
        if (_busy) return;
        var files = await BrainUi.PickAsync(_input, T("try.attach"), [".jpg", ".jpeg", ".png", ".webp"], false);
        // Returns silently when nothing is picked or the file exceeds 6 MiB (6,291,456 bytes).
        if (files.Count == 0 || new System.IO.FileInfo(files[0]).Length > 6 * 1024 * 1024) return;

        var caption = _input.GetText().Trim();
        _input.SetText("");
        var col = Gtk.Box.New(Gtk.Orientation.Vertical, 3);
        var pic = Gtk.Picture.NewForFilename(files[0]);
        pic.SetCanShrink(true);
        pic.SetContentFit(Gtk.ContentFit.Contain);
        pic.SetSizeRequest(220, 160);
        col.Append(pic);
        if (caption.Length > 0) col.Append(Words(caption));
        Bubble(true, col);
        // Only text reaches AskAsync: the caption, or a localized placeholder when the caption is
        // empty.
        var text = caption.Length > 0 ? caption : T("try.img");
        _hist.Add(new("user", text));
        await AskAsync(text, fromAudio: false);
    }

    // A row of bars of varying height, like a waveform.
    static Gtk.Box Bars(Gtk.Widget first, string tail)
    {
        var box = Gtk.Box.New(Gtk.Orientation.Horizontal, 2);
        box.Append(first);
        var wave = Gtk.Box.New(Gtk.Orientation.Horizontal, 2);
        wave.SetMarginStart(6);
        // Fixed heights that are not taken from any audio.
        foreach (var h in new[] { 5, 9, 12, 7, 11, 6, 10, 13, 8, 5, 9, 12, 6 })
        {
            var b = Gtk.Box.New(Gtk.Orientation.Horizontal, 0);
            b.SetSizeRequest(3, h);
            b.SetValign(Gtk.Align.Center);
            b.AddCssClass("ory-aix-bar");
            wave.Append(b);
        }
        box.Append(wave);
        // Voice-note bubbles pass null and get no duration label.
        if (tail != null)
        {
            var t = Ui.Label(tail, "ory-tiny");
            t.SetMarginStart(6);
            box.Append(t);
        }
        return box;
    }

    // Whether voice is allowed is checked before the mic opens.
    async Task MicAsync()
    {
        // The same button toggles: a first click starts recording and the next click stops it.
        if (!_rec.Recording)
        {
            if (!await _svc.VoiceAllowedAsync()) { _toast(T("try.locked")); return; }
            if (!await _rec.StartAsync()) { _toast(T("fld.micerr")); return; }
            _mic.AddCssClass("ory-rec");
            _mic.SetChild(Ui.Fa("\uF04D", 13, false));
            return;
        }

        var (wav, dur) = _rec.Stop();
        _mic.RemoveCssClass("ory-rec");
        _mic.SetChild(Ui.Fa("\uF130", 13, false));
        // Recordings under 0.8 seconds are dropped without a bubble.
        if (dur.TotalSeconds < 0.8) return;

        var note = Ui.Label("…", "ory-tiny", true);
        var row = Gtk.Box.New(Gtk.Orientation.Vertical, 4);
        row.Append(Bars(Ui.Fa("\uF130", 12, false),
            $"0:{(int)Math.Min(59, Math.Round(dur.TotalSeconds)):00}"));
        row.Append(note);
        Bubble(true, row);
        try
        {
            var text = await Dictation.TranscribeAsync(Services.Api, wav);
            note.SetText("🎙️ " + text);
            // An empty transcript leaves only the emoji in the note and sends nothing.
            if (text.Length == 0) return;
            _hist.Add(new("user", text));
            // Marking the text as spoken lets AskAsync answer with a voice note.
            await AskAsync(text, fromAudio: true);
        }
        catch (Telronex.Core.Api.ApiException ex)
        {
            Console.Error.WriteLine("try transcribe: " + ex.Message);
            note.SetText("⚠️ " + T("try.trfail"));
        }
    }

    // The reply spoken as a voice note bubble; tapping it replays or stops it.
    async Task VoiceNoteAsync(string reply)
    {
        byte[] mp3;
        try
        {
            // If speech fails, the error is logged and no voice bubble appears, while the text
            // reply stays.
            mp3 = await _svc.SpeakAsEmployeeAsync(reply);
        }
        catch (Telronex.Core.Api.ApiException ex)
        {
            Console.Error.WriteLine("try voice: " + ex.Message);
            return;
        }
        var icon = Ui.Fa("\uF04B", 11);
        Gtk.Button button = Gtk.Button.New();
        button.SetChild(Bars(icon, null));
        button.AddCssClass("flat");
        button.SetTooltipText(T("try.vn"));
        var col = Gtk.Box.New(Gtk.Orientation.Vertical, 4);
        col.Append(button);
        col.Append(Ui.Label("🎙️ " + T("try.vn"), "ory-tiny"));
        Bubble(false, col);
        // Each tap replays the same bytes, and Play treats a tap on the note that is playing as
        // stop.
        button.OnClicked += (_, _) => Play(mp3, icon);
        // The note starts playing as soon as it is shown.
        Play(mp3, icon);
    }

    /// <summary>One note at a time: whatever is playing is stopped before the
    /// new one starts, and tapping the playing note stops it.</summary>
    void Play(byte[] mp3, Gtk.Label icon)
    {
        if (_player is not null)
        {
            _player.SetPlaying(false);
            _player = null;
            // Holds on to the previous icon so the check below can tell a tap on the same note
            // from a tap on a new one.
            var prev = _playing;
            _playing?.SetMarkup(Ui.FaMarkup("\uF04B", 11, false));
            _playing = null;
            // Returning here after stopping turns a tap on the current note into stop, not
            // restart.
            if (ReferenceEquals(prev, icon)) return;   // tapped the playing one: stop
        }
        var player = Gtk.MediaFile.NewForInputStream(
            Gio.MemoryInputStream.NewFromBytes(GLib.Bytes.New(mp3)));
        _player = player;
        _playing = icon;
        icon.SetMarkup(Ui.FaMarkup("\uF04C", 11, false));
        // Resets the icon when the note finishes on its own.
        player.OnNotify += (_, e) =>
        {
            // Notify fires for every property change, so only a real transition to ended is
            // handled.
            if (e.Pspec.GetName() != "ended" || !player.GetEnded()) return;
            icon.SetMarkup(Ui.FaMarkup("\uF04B", 11, false));
            // Shared state is cleared only if this player is still current, so a late end event
            // cannot wipe a newer note.
            if (ReferenceEquals(_player, player)) { _player = null; _playing = null; }
        };
        player.Play();
    }
}
