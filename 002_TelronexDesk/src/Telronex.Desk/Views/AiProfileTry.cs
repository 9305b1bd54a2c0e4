using Gdk;
using Gtk;
using Telronex.Core;
using Telronex.Core.Api;
using Telronex.Core.Brain;
using Telronex.Core.I18n;
using Telronex.Core.Panel;
using Telronex.Core.Voice;
using Pango;
using static Telronex.Core.I18n.Strings;
using Label = Gtk.Label;

namespace Telronex.Desk.Views;

/// <summary>
/// Talk to the PENDING persona before it costs anything. Full brain path on purpose: what
/// you hear here is exactly what ships. The chat pattern is Views/AiChat.cs (left/right
/// bubbles, true end-align). Mic → WAV → transcription → chat; with "reply with vocals"
/// on, a spoken question gets the reply back as a voice note.
/// </summary>
sealed class AiProfileTry
{
    readonly AiExtrasService _svc;
    readonly System.Action<string> _toast;
    readonly Button _mic;

    static Lang L => TelronexApp.Lang;
    static string T(string key) => Get(L, $"aix.{key}");

    /// <summary>The card to place in the editor.</summary>
    public Widget Widget { get; }
    /// <summary>The Voice page this row belongs to reads the preference live.</summary>
    public bool VoiceReplies { get; set; }

    static Button Round(string glyph, string name)
    {
        var b = Button.New();
        b.SetChild(Ui.Fa(glyph, 13));
        b.AddCssClass("ory-aix-round");
        b.SetTooltipText(name);
        b.SetValign(Align.Center);
        return b;
    }

    /// <summary>
    /// The persona's own head inside the try card — photo or initial, name set once, not again
    /// in every bubble.
    /// </summary>
    readonly Overlay _av = Overlay.New();
    readonly Label _name = Ui.Label("", "ory-ai-vname");

    public void SetName(string? name, System.Uri? photo)
    {
        // A blank or whitespace-only name falls back to the product name, so the one-character
        // slice below always has a character to take.
        var trimmed = string.IsNullOrWhiteSpace(name) ? "TELRONEX" : name;
        _name.SetText(trimmed);
        var letter = Label.New(trimmed[..1].ToUpperInvariant());
        letter.AddCssClass("ory-aix-tryletter");
        // The initial goes in first and stays when there is no photo; a loaded photo replaces it
        // only once the texture has arrived.
        _av.SetChild(letter);
        if (photo is null) return;
        var pic = Picture.New();
        pic.SetContentFit(ContentFit.Cover);
        pic.SetCanShrink(true);
        pic.SetSizeRequest(38, 38);
        Ui.LoadAsync(photo, texture => { pic.SetPaintable(texture); _av.SetChild(pic); });
    }

    readonly Box _msgs = Box.New(Orientation.Vertical, 7);
    readonly ScrolledWindow _scroll = ScrolledWindow.New();
    readonly Entry _input = Entry.New();
    readonly Recorder _rec = new();
    readonly List<TryLine> _hist = [];
    readonly BrainService _try = new(Services.Api, BrainUi.Http);
    DateTime _noteAt = DateTime.MinValue;
    public AiProfileTry(AiExtrasService svc, System.Action<string> toast, System.Action? close)
    {
        _svc = svc;
        _toast = toast;

        var head = Box.New(Orientation.Horizontal, 11);
        head.AddCssClass("ory-aix-tryhead");
        _av.SetSizeRequest(38, 38);
        _av.AddCssClass("ory-aix-tryav");
        head.Append(_av);
        var idents = Box.New(Orientation.Vertical, 0);
        idents.SetHexpand(true);
        idents.SetValign(Align.Center);
        var nameRow = Box.New(Orientation.Horizontal, 8);
        nameRow.Append(_name);
        nameRow.Append(Ui.Label("● " + T("try.head"), "ory-aix-live"));
        idents.Append(nameRow);
        var sub = Ui.Label(T("try.intro"), "ory-tiny");
        sub.SetEllipsize(EllipsizeMode.End);
        idents.Append(sub);
        head.Append(idents);
        // Close — the chat bench is a mode, not a trap (keep your place, put it away).
        if (close is not null)
        {
            var x = Button.New();
            x.SetChild(Ui.Fa("\uF00D", 13));
            x.AddCssClass("ory-aix-round");
            x.SetTooltipText(T("try.close"));
            x.OnClicked += delegate { close(); };
            head.Append(x);
        }

        // Safe default from the session; the initial stands in until a photo loads.
        var me = Services.Session.Me;
        // The avatar path is resolved against the API base; an empty path counts as no photo.
        SetName(me?.AiName, me?.AiAvatarUrl is { Length: > 0 } p ? new System.Uri(TelronexApi.BaseUri, p) : null);

        Ui.Margins(_msgs, 12, 12, 12, 12);
        _scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _scroll.SetVexpand(true);
        _scroll.SetChild(_msgs);

        _input.SetPlaceholderText(T("try.ph"));
        // Typed questions are capped at 600 characters.
        _input.SetMaxLength(600);
        _input.SetHexpand(true);
        _input.AddCssClass("ory-aix-tryin");
        _input.OnActivate += delegate { Send(); };
        var attach = Round("\uF0C6", T("try.attach"));
        attach.OnClicked += async delegate { await AttachAsync(); };
        _mic = Round("\uF130", T("try.mic"));
        _mic.OnClicked += async delegate { await MicAsync(); };
        var go = Button.New();
        go.SetChild(Ui.Fa("\uF1D8", 13));
        go.AddCssClass("ory-aix-send");
        go.SetTooltipText(T("try.send"));
        go.OnClicked += delegate { Send(); };
        var bar = Box.New(Orientation.Horizontal, 7);
        bar.AddCssClass("ory-aix-trybar");
        bar.Append(attach); bar.Append(_input); bar.Append(_mic); bar.Append(go);

        var foot = Ui.Label("🔒 " + T("try.note") + " · " + T("try.cost"), "ory-aix-tryfoot", wrap: true);
        foot.SetJustify(Justification.Center);
        foot.SetXalign(0.5f);

        // The head above the conversation, on the card itself — not inside the scroller: it is
        // who this conversation is with, not another message.
        var card = Box.New(Orientation.Vertical, 0);
        card.AddCssClass("ory-aix-try");
        card.SetOverflow(Overflow.Hidden);
        card.SetSizeRequest(340, 420);
        card.Append(head);
        card.Append(_scroll);
        card.Append(bar);
        card.Append(foot);
        Widget = card;

        Empty();
    }

    public void SettingsChanged()
    {
        // announce once per burst instead of stacking a notice every time a setting changes
        if (DateTime.Now - _noteAt < TimeSpan.FromSeconds(6)) return;
        _noteAt = DateTime.Now;
        // Only one notice is kept; the old one is removed so the fresh one lands at the bottom.
        if (_note is not null) _msgs.Remove(_note);
        _note = NoteBox(T("try.applied"));
        _msgs.Append(_note);
        // While only the greeting is shown, it is removed and rebuilt so it sits below the notice.
        if (!_real)
        {
            // still the greeting: re-root it below the notice
            ClearEmpty();
            Empty();
        }

        End();
    }

    Widget? _note;

    // the greeting shown until the first real line
    Widget? _empty;

    /// <summary>
    /// The greeting is appended to the end of the message list; callers remove any earlier one
    /// first with ClearEmpty.
    /// </summary>
    void Empty()
    {
        var box = Box.New(Orientation.Vertical, 8);
        box.AddCssClass("ory-aix-tryempty");
        foreach (var (text, css) in new[] {
            ("💬", "ory-aix-tryemoji"),
            (T("try.emptyT"), "ory-ai-vname"),
            (T("try.emptyP"), "ory-ai-hint"),
            ("↓", "ory-aix-tryarrow"),
        })
        {
            var l = Ui.Label(text, css, wrap: true);
            l.SetXalign(0.5f);
            l.SetJustify(Justification.Center);
            box.Append(l);
        }
        _empty = box;
        _msgs.Append(box);
    }

    void ClearEmpty()
    {
        if (_empty is not null) _msgs.Remove(_empty);
        _empty = null;
    }

    static Widget NoteBox(string text)
    {
        var l = Ui.Label(text, "ory-aix-trynote", wrap: true);
        l.SetJustify(Justification.Center);
        l.SetHalign(Align.Center);
        return l;
    }

    /// <summary>An own line is right, the persona's own left/grey — Views/AiChat.cs pattern.</summary>
    Widget Bubble(bool owner, Widget content)
    {
        // The first real bubble drops the greeting and sets _real, so later settings changes no
        // longer rebuild it.
        ClearEmpty();
        _real = true;
        var b = Box.New(Orientation.Vertical, 3);
        b.AddCssClass(owner ? "ory-aix-out" : "ory-aix-in");
        b.SetHalign(owner ? Align.End : Align.Start);
        b.Append(content);
        _msgs.Append(b);
        End();
        return b;
    }

    static Label Words(string text)
    {
        var l = Label.New(text);
        l.SetWrap(true);
        l.SetWrapMode(Pango.WrapMode.WordChar);
        l.SetMaxWidthChars(34);
        l.SetXalign(0);
        l.SetSelectable(true);
        return l;
    }

    void End()
        => GLib.Functions.IdleAdd(200, delegate
           {
               var a = _scroll.GetVadjustment();
               a?.SetValue(a.GetUpper());
               return false;
           });

    void Send()
    {
        var txt = _input.GetText().Trim();
        // Nothing is sent while a reply is pending or the trimmed text is empty. The entry is
        // cleared only after these checks, so blocked text stays in place.
        if (_busy || txt.Length == 0) return;
        _input.SetText("");
        Bubble(true, Words(txt));
        _hist.Add(new TryLine("user", txt));
        // This is not awaited; AskAsync handles API failures itself and clears _busy.
        _ = AskAsync(txt, false);
        _input.GrabFocus();
    }

    bool _busy;
    bool _real;

    /// <summary>A voice line's waveform marks, with an optional caption after them.</summary>
    static Box Bars(Widget first, string? tail)
    {
        var row = Box.New(Orientation.Horizontal, 2);
        row.Append(first);
        var bars = Box.New(Orientation.Horizontal, 2);
        bars.SetMarginStart(6);
        // These fixed heights only draw a waveform shape and do not come from the recording.
        foreach (var h in new[] { 5, 9, 12, 7, 11, 6, 10, 13, 8, 5, 9, 12, 6 })
        {
            var bar = Box.New(Orientation.Horizontal, 0);
            bar.SetSizeRequest(3, h);
            bar.SetValign(Align.Center);
            bar.AddCssClass("ory-aix-bar");
            bars.Append(bar);
        }
        row.Append(bars);
        if (tail is not null)
        {
            var t = Ui.Label(tail, "ory-tiny");
            t.SetMarginStart(6);
            row.Append(t);
        }
        return row;
    }

    async Task MicAsync()
    {
        // The mic button toggles: the first tap starts recording and the next tap stops and sends.
        if (!_rec.Recording)
        {
            if (!await _svc.VoiceAllowedAsync())
            {
                _toast(T("try.locked"));
                return;
            }
            if (await _rec.StartAsync() is false)
            {
                _toast(T("fld.micerr"));
                return;
            }
            _mic.AddCssClass("ory-rec");
            _mic.SetChild(Ui.Fa("\uF04D", 13));
            return;
        }
        var (wav, dur) = _rec.Stop();
        _mic.RemoveCssClass("ory-rec");
        _mic.SetChild(Ui.Fa("\uF130", 13));
        // Recordings under 0.8 s are dropped without a bubble.
        if (dur.TotalSeconds < 0.8) return;
        var tr = Ui.Label("…", "ory-tiny", wrap: true);
        var line = Box.New(Orientation.Vertical, 4);
        // The shown length is rounded and clamped to 59 s: 4.6 s shows 0:05, and 72 s shows 0:59.
        line.Append(Bars(Ui.Fa("\uF130", 12), $"0:{Math.Min(59, (int)Math.Round(dur.TotalSeconds)):00}"));
        line.Append(tr);
        Bubble(true, line);
        try
        {
            var text = await Dictation.TranscribeAsync(Services.Api, wav);
            tr.SetText("🎙\uFE0F " + text);
            // An empty transcript leaves the voice bubble in place but asks nothing.
            if (text.Length == 0) return; // no speech recognised
            _hist.Add(new TryLine("user", text));
            await AskAsync(text, true);
        }
        catch (ApiException ex)
        {
            System.Console.Error.WriteLine("try transcribe: " + ex.Message);
            tr.SetText("⚠\uFE0F " + T("try.trfail"));
        }
    }

    async Task AskAsync(string txt, bool fromAudio)
    {
        // _busy is set before the first await and cleared in finally, so a failed request still
        // unblocks input.
        _busy = true;
        // a silent two seconds read as "nothing will ever come" — show typing dots
        var typing = Box.New(Orientation.Horizontal, 4);
        Ui.Margins(typing, 9, 13, 9, 13);
        for (var d = 0; d < 3; d++)
        {
            var dot = Box.New(Orientation.Horizontal, 0);
            dot.AddCssClass("ory-dot");
            typing.Append(dot);
        }
        _msgs.Append(typing);
        End();
        try
        {
            // The caller has already appended the user line to _hist before this call.
            var reply = await _try.TryAsync(txt, _hist);
            _msgs.Remove(typing);
            Bubble(false, Words(reply));
            _hist.Add(new TryLine("assistant", reply));
            // Only the 24 most recent lines are kept, trimmed after the reply is added: 26 lines
            // drop the 2 oldest.
            if (_hist.Count > 24) _hist.RemoveRange(0, _hist.Count - 24);
            // voice only when YOU asked for voice (a written question gets wording back)
            // and the person has the preference on (permission re-checked: expiry mid-talk)
            if (fromAudio && VoiceReplies && await _svc.VoiceAllowedAsync())
                _ = VoiceNoteAsync(reply);
        }
        catch (ApiException ex)
        {
            System.Console.Error.WriteLine("try: " + ex.Message);
            _msgs.Remove(typing);
            _msgs.Append(NoteBox(T("try.err")));
            End();
        }
        finally { _busy = false; }
    }

    async Task AttachAsync()
    {
        if (_busy) return;
        var paths = await BrainUi.PickAsync(_input, T("try.attach"), [".jpg", ".jpeg", ".png", ".webp"], false);
        // Only the first picked file is used. Files over 6 MiB (6,291,456 bytes) are ignored
        // without a message.
        if (paths.Count == 0 || new System.IO.FileInfo(paths[0]).Length > 6 * 1024 * 1024) return;
        var ask = _input.GetText().Trim();
        _input.SetText("");
        // answered the way a chat room answers a photo
        var byte_ = Box.New(Orientation.Vertical, 3);
        var pic = Picture.NewForFilename(paths[0]);
        pic.SetCanShrink(true);
        pic.SetContentFit(ContentFit.Contain);
        pic.SetSizeRequest(220, 160);
        byte_.Append(pic);
        if (ask.Length > 0) byte_.Append(Words(ask));
        Bubble(true, byte_);
        // A photo sent without a caption still sends the localized default prompt.
        var prompt = ask.Length > 0 ? ask : T("try.img");
        _hist.Add(new TryLine("user", prompt));
        await AskAsync(prompt, false);
    }

    /// <summary>
    /// The persona's own voice speaking the reply, as a note in the chat.
    /// </summary>
    async Task VoiceNoteAsync(string reply)
    {
        byte[] mp3;
        // A failed synthesis (e.g. the preference switched off mid-talk) is a quiet no.
        try { mp3 = await _svc.SpeakAsEmployeeAsync(reply); }
        catch (ApiException ex)
        {
            System.Console.Error.WriteLine("try voice: " + ex.Message);
            return;
        }
        var icon = Ui.Fa("\uF04B", 11);
        // This button plays the audio you are about to hear — a plain play mark, never the
        // call-offer glyphs used elsewhere.
        var play = Button.New();
        play.SetChild(Bars(icon, null));
        play.AddCssClass("flat");
        play.SetTooltipText(T("try.vn"));
        var line = Box.New(Orientation.Vertical, 4);
        line.Append(play);
        line.Append(Ui.Label("🎙\uFE0F " + T("try.vn"), "ory-tiny"));
        Bubble(false, line);
        // The note plays once on arrival; the button replays or stops it.
        play.OnClicked += delegate { Play(mp3, icon); };
        Play(mp3, icon);
    }

    /// <summary>
    /// One note at a time: the previous one is silenced before the next starts, and
    /// finishing resets its own button WITHOUT cutting the one playing now.
    /// </summary>
    MediaFile? _player;
    Label? _playing;

    void Play(byte[] mp3, Label icon)
    {
        if (_player is not null)
        {
            // The current note is stopped and its icon reset before anything else starts.
            _player.SetPlaying(false);
            _player = null;
            var was = _playing;
            _playing?.SetMarkup(Ui.FaMarkup("\uF04B", 11));
            _playing = null;
            // Tapping the note that is playing only stops it.
            if (ReferenceEquals(was, icon)) return; // stop-on-tap, as everywhere else
        }
        var m = AudioFiles.Media(mp3, ".mp3");
        _player = m;
        _playing = icon;
        icon.SetMarkup(Ui.FaMarkup("\uF04C", 11));
        m.OnNotify += (_, e) =>
        {
            // "ended" goes true too when WE stop a note mid-play —
            // mimicking a click on play would restart it. CHECK THE STATE, not the signal.
            if (e.Pspec.GetName() != "ended" || !m.GetEnded()) return;
            icon.SetMarkup(Ui.FaMarkup("\uF04B", 11));
            // Shared state is cleared only if this note is still current, so an older note
            // finishing cannot clear a newer one.
            if (ReferenceEquals(_player, m)) { _player = null; _playing = null; }
        };
        m.Play();
    }
}
