/*
 * Builds a collapsible voice-cloning panel and a dictation toggle, both capturing audio through
 * Recorder. The panel gathers up to three samples into _samples, either live recordings that stop
 * on a second click or after a minute, or picked files of at most 10 MB each. Count keeps the
 * sample counter and the create button in step with that list. CreateAsync sends the samples to
 * the service, clears them on success and passes the returned voice id and name to the created
 * callback. Recorder keeps one static owner, so starting any recorder stops the previous one, and
 * DictateButton cycles through idle, recording and busy states around a transcription call.
 */
using System.IO;
using Adw;
using Gtk;
using Telronex.Core.Panel;
using Telronex.Core.Voice;

namespace Telronex.Desk.Views;

/// <summary>“Clone the voice” — the Profile's creation flow: up to three samples of at most
/// one minute, recorded live as WAV or uploaded as audio files (10 MB per file). The cloned
/// voice reference is handed to the page as soon as cloning finishes.</summary>
internal sealed class AiProfileClone
{
    /// <summary>
    /// Root box to insert into the page: the header button above a body that starts hidden.
    /// </summary>
    public Widget Widget { get; }

    private readonly AiExtrasService _svc;
    private readonly Action<string> _toast;
    // (voiceId, name) — the page picks the fresh voice up.
    private readonly Action<string, string> _created;
    /// <summary>
    /// Pending samples. RecordAsync and UploadAsync cap the list at three, and it is cleared only
    /// after a successful clone.
    /// </summary>
    private readonly List<UploadFile> _samples = [];
    private readonly Recorder _rec = new();
    private readonly Entry _name = Entry.New();
    private readonly Label _count = Ui.Label("", "ory-ai-hint");
    private readonly Button _create;
    private readonly Button _record;
    private readonly Label _recLabel;
    /// <summary>
    /// GLib source id of the half-second recording tick. Zero means no tick is scheduled.
    /// </summary>
    private uint _timer;

    public AiProfileClone(AiExtrasService svc, Action<string> toast, Action<string, string> created)
    {
        _svc = svc; _toast = toast; _created = created;

        var head = new Box { Orientation = Orientation.Horizontal, Spacing = 12 };
        var disc = Ui.Fa("\uF24D", size: 15);
        disc.AddCssClass("ory-aix-clonecircle");
        disc.SetValign(Align.Center);
        head.Append(disc);

        var titles = new Box { Orientation = Orientation.Vertical, Spacing = 2 };
        titles.SetHexpand(true);
        titles.Append(Ui.Label(T("vc.title"), "ory-ai-vname"));
        titles.Append(Ui.Label(T("vc.sub"), "ory-ai-hint", wrap: true));
        head.Append(titles);

        var chev = Ui.Fa("\uF078", size: 11);
        chev.SetValign(Align.Center);
        head.Append(chev);

        var headBtn = new Button();
        headBtn.SetChild(head);
        headBtn.AddCssClass("flat");
        headBtn.AddCssClass("ory-aix-clonehead");
        headBtn.SetTooltipText(T("vc.title"));

        var body = new Box { Orientation = Orientation.Vertical, Spacing = 12 };
        body.AddCssClass("ory-aix-clonebody");
        // The header click flips this visibility and swaps the chevron glyph to match.
        body.SetVisible(false);
        headBtn.OnClicked += (_, _) =>
        {
            var open = !body.GetVisible();
            body.SetVisible(open);
            chev.SetMarkup(Ui.FaMarkup(open ? "\uF077" : "\uF078", 11));
        };

        body.Append(Ui.Label(T("vc.name"), "ory-aix-lbl"));
        _name.SetText(T("vc.deft"));
        _name.SetMaxLength(40);
        _name.SetHalign(Align.Start);
        _name.SetSizeRequest(300, -1);
        body.Append(_name);

        var acts = new Box { Orientation = Orientation.Horizontal, Spacing = 10 };
        (_record, _recLabel) = Ghost("\uF130", T("vc.rec"));
        _record.OnClicked += async (_, _) => await RecordAsync();
        acts.Append(_record);

        var (upload, _) = Ghost("\uF1C7", T("vc.up"));
        upload.OnClicked += async (_, _) => await UploadAsync(upload);
        acts.Append(upload);

        _count.SetValign(Align.Center);
        acts.Append(_count);
        body.Append(acts);

        _create = Button.NewWithLabel(T("vc.create"));
        _create.AddCssClass("ory-aix-create");
        _create.SetHalign(Align.Start);
        // Stays disabled until Count sees at least one sample.
        _create.SetSensitive(false);
        _create.OnClicked += async (_, _) => await CreateAsync();
        body.Append(_create);

        body.Append(Ui.Label(T("vc.note"), "ory-ai-hint", wrap: true));

        var page = new Box { Orientation = Orientation.Vertical, Spacing = 0 };
        page.AddCssClass("ory-aix-clone");
        page.Append(headBtn);
        page.Append(body);
        Widget = page;
    }

    private static (Button, Label) Ghost(string glyph, string text)
    {
        var label = Label.New(text);
        var rowbox = new Box { Orientation = Orientation.Horizontal, Spacing = 7 };
        rowbox.Append(Ui.Fa(glyph, size: 12));
        rowbox.Append(label);
        var b = Button.New();
        b.SetChild(rowbox);
        b.AddCssClass("ory-aix-ghost");
        b.SetTooltipText(text);
        return (b, label);
    }

    /// <summary>
    /// With two samples the counter reads "2 " plus the localized suffix and create is enabled.
    /// With none the text is empty and create is disabled.
    /// </summary>
    private void Count()
    {
        _count.SetText(_samples.Count > 0 ? $"{_samples.Count} {T("vc.n")}" : "");
        _create.SetSensitive(_samples.Count > 0);
    }

    /// <summary>
    /// Acts as a toggle. While recording, a call stops and keeps the sample. Otherwise it starts a
    /// recording, but only when fewer than three samples are held.
    /// </summary>
    private async Task RecordAsync()
    {
        if (_rec.Recording)
        {
            // When the one-minute cap ends the recording, the tick has already zeroed _timer and
            // returns false to end itself, so SourceRemove runs only for a live source.
            if (_timer != 0) GLib.Functions.SourceRemove(_timer);
            _timer = 0;
            var (wav, d) = _rec.Stop();
            _record.RemoveCssClass("ory-rec");
            _recLabel.SetText(T("vc.rec"));
            // A tap isn't a sample: only recordings of 3 seconds or more are kept.
            if (d.TotalSeconds >= 3.0)
            {
                // Recordings are numbered from the current count, so the second kept sample is
                // gravacao-2.wav. Uploads keep their own file names.
                _samples.Add(new UploadFile($"gravacao-{_samples.Count + 1}.wav", wav, "audio/wav"));
                Count();
            }
            return;
        }
        if (_samples.Count >= 3) return;
        // If the start fails, Recorder has already released the microphone, so only the toast is
        // needed here.
        if (!await _rec.StartAsync()) { _toast(T("fld.micerr")); return; }
        _record.AddCssClass("ory-rec");
        _recLabel.SetText($"{T("vc.stop")} · 0:00");
        // Ticks every 500 ms and shows the elapsed whole seconds. At 60 s the tick calls
        // RecordAsync, which sees Recording still set and takes the stop path.
        _timer = GLib.Functions.TimeoutAdd(0, 500, () =>
        {
            var s = (int)_rec.Elapsed.TotalSeconds;
            _recLabel.SetText($"{T("vc.stop")} · 0:{s:00}");
            if (s < 60) return true;
            _timer = 0; _ = RecordAsync();   // one minute per sample
            return false;
        });
    }

    /// <summary>
    /// Skips files once three samples are held and skips files that are too large. Read failures
    /// show a toast and move on to the next file. Count runs once after the loop.
    /// </summary>
    private async Task UploadAsync(Widget anchor)
    {
        var paths = await BrainUi.PickAsync(anchor, T("vc.up"),
            [".mp3", ".wav", ".m4a", ".ogg", ".opus", ".webm", ".flac", ".aac"], multiple: true);
        foreach (var p in paths)
        {
            if (_samples.Count >= 3) break;
            // 10 << 20 is 10,485,760 bytes. A file of exactly that size is still accepted.
            if (new FileInfo(p).Length > 10 << 20) continue; // 10 MB each
            byte[] bytes;
            try { bytes = await File.ReadAllBytesAsync(p); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine("voice sample read: " + e.Message);
                _toast(T("vc.err"));
                continue;
            }
            _samples.Add(new UploadFile(Path.GetFileName(p), bytes, AiExtrasService.AudioMime(p)));
        }
        Count();
    }

    private async Task CreateAsync()
    {
        if (_samples.Count == 0) return;
        // Disabling the button stops a second click from sending twice. Only the failure path
        // re-enables it; after success Count keeps it off because the list is empty.
        _create.SetSensitive(false); _create.SetLabel(T("vc.creating"));
        // A blank or whitespace-only name falls back to the default. Any other name is trimmed, so
        // "  My voice " becomes "My voice".
        var name = string.IsNullOrWhiteSpace(_name.GetText()) ? T("vc.deft") : _name.GetText().Trim();
        try
        {
            var cloned = await _svc.CloneVoiceAsync(name, _samples);
            _toast(T("vc.done"));
            _samples.Clear();
            Count();
            _create.SetLabel(T("vc.create"));
            // The page is told only when a voice id came back. The server's name is preferred over
            // the one that was sent.
            if (!string.IsNullOrEmpty(cloned.VoiceId))
                _created(cloned.VoiceId, cloned.Name ?? name);
        }
        catch (Telronex.Core.Api.ApiException ex)
        {
            // The samples are kept here, so the user can retry with the same set.
            Console.Error.WriteLine("voice clone: " + ex.Message);
            _toast(T("vc.err"));
            _create.SetSensitive(true); _create.SetLabel(T("vc.create"));
        }
    }

    private static Telronex.Core.I18n.Lang L => TelronexApp.Lang;

    /// <summary>
    /// Every key used here is looked up under the "aix." prefix.
    /// </summary>
    private static string T(string key) => Telronex.Core.I18n.Strings.Get(L, "aix." + key);
}

/// <summary>Sample capture for the clone flow and the dictate buttons — a thin owner around
/// the shared Dictation capture.</summary>
internal sealed class Recorder
{
    /// <summary>
    /// Static, so it is shared by every Recorder: the clone panel and each dictate button.
    /// </summary>
    private static Recorder? _active;   // one owner of the shared mic at a time
    private readonly Dictation _dictation = new();
    private VoiceAudio? _audio;

    public bool Recording => _dictation.Recording;
    public TimeSpan Elapsed => _dictation.Elapsed;

    /// <summary>
    /// Stops the previous owner before claiming the microphone. Dictation starts before the audio
    /// source so that fed frames reach a running capture. If the source fails to start, Stop undoes
    /// the claim.
    /// </summary>
    public async Task<bool> StartAsync()
    {
        _active?.Stop();
        _active = this;
        _dictation.Start();
        _audio = new VoiceAudio();
        if (await _audio.StartAsync(f => _dictation.Feed(f))) return true;
        Stop();
        return false;
    }

    /// <summary>
    /// Releases the shared claim only if this instance still holds it. It returns Dictation's WAV
    /// bytes and duration.
    /// </summary>
    public (byte[] Wav, TimeSpan Duration) Stop()
    {
        _audio?.Dispose();
        _audio = null;
        if (ReferenceEquals(_active, this)) _active = null;
        return _dictation.Stop();
    }
}

/// <summary>A field's “Dictate” mic toggle: records, hands the audio to the transcriber and
/// applies the returned text to the field.</summary>
internal sealed class DictateButton
{
    public Button Button { get; }

    private readonly Label _icon, _label;
    private readonly string _idle, _recording, _busy, _micError, _trError;
    private readonly Func<byte[], Task<string>> _transcribe;
    private readonly Action<string> _apply, _error;
    private readonly Recorder _rec = new();

    public DictateButton(Button button, string idle, string recording, string busy,
                         string micError, string trError,
                         Func<byte[], Task<string>> transcribe, Action<string> apply,
                         Action<string> error)
    {
        Button = button;
        // Expects the button's child to be a Box whose first and last children are Labels. Any
        // other layout fails these casts.
        var inner = (Box)button.GetChild()!;
        _icon = (Label)inner.GetFirstChild()!;
        _label = (Label)inner.GetLastChild()!;
        _idle = idle; _recording = recording; _busy = busy; _micError = micError; _trError = trError;
        _transcribe = transcribe; _apply = apply; _error = error;
        button.OnClicked += async (_, _) => await ToggleAsync();
        Paint("idle");
    }

    /// <summary>
    /// Recognised states are "rec" and "busy"; any other value paints idle. Busy disables the
    /// button while a transcription is pending.
    /// </summary>
    private void Paint(string state)
    {
        Button.SetSensitive(state != "busy");
        _icon.SetMarkup(Ui.FaMarkup(state == "rec" ? "\uF04D"
            : state == "busy" ? "\uF252" : "\uF130",
            size: 12));
        _label.SetText(state == "rec" ? _recording : state == "busy" ? _busy : _idle);
        Button.SetTooltipText(_label.GetText());
        if (state == "rec") Button.AddCssClass("ory-rec");
        else Button.RemoveCssClass("ory-rec");
    }

    private async Task ToggleAsync()
    {
        if (!_rec.Recording)
        {
            if (await _rec.StartAsync()) Paint("rec");
            else _error(_micError);
            return;
        }
        var (wav, duration) = _rec.Stop();
        // A take under 0.8 s is treated as an accidental tap and is dropped without transcription.
        if (duration.TotalSeconds < 0.8) { Paint("idle"); return; }
        Paint("busy");
        try
        {
            var text = await _transcribe(wav);
            Paint("idle");
            // An empty transcript leaves the field untouched.
            if (text.Length > 0) _apply(text);
        }
        catch (Telronex.Core.Api.ApiException ex)
        {
            Console.Error.WriteLine("dictate: " + ex.Message);
            // Repaints idle first so the button is usable again, then reports the transcription
            // error text.
            Paint("idle"); _error(_trError);
        }
    }
}
