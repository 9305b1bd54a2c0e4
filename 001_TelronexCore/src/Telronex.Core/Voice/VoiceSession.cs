/*
 * Runs a spoken conversation in one of two modes, chosen once in StartAsync by whether a live
 * socket session can be opened. When it can, microphone frames from Mic are batched and sent up
 * the socket, and a background receive loop plays returned audio, reports transcripts and answers
 * pings. Otherwise Mic feeds the Say path, which gates the microphone into a single utterance and
 * hands it to TurnAsync. Both paths share the detector, the output device and the State property.
 * DisposeAsync cancels the one shared token, which stops the receive loop, the speaking watcher
 * and any spoken reply.
 */
namespace Telronex.Core.Voice;

using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.I18n;

/// <summary>
/// Talk to Telronex. Two paths, same detector.
///
/// Live: one ElevenLabs Conversational AI socket. The session's metadata
/// sets the rate the microphone goes up at and the rate the voice comes
/// back at. Turn, end of speech and the spoken reply belong to ElevenLabs.
/// The detector only decides whether talk over the reply goes up.
///
/// Say: the microphone is gated by end-of-utterance rules: loudness,
/// silence end and a maximum length. What comes out is one recording,
/// taken as one turn.
/// </summary>
public sealed partial class VoiceSession : IAsyncDisposable
{
    public VoiceState State { get; private set; } = VoiceState.Idle;
    public bool Muted => _muted;
    public bool Live => _live;

    public event Action<VoiceState>? StateChanged;
    public event Action<bool, string>? Line;
    public event Action<Usage>? UsageChanged;
    public event Action<string>? Go;
    public event Action? Ended;
    public event Action<string>? Diagnostic;

    private readonly TelronexApi _api;
    private readonly IVoiceOutput _out;
    private readonly Lang _lang;
    private readonly string _conversationId;
    private readonly Func<IReadOnlyList<ChatMessage>> _history;
    private readonly VoiceDetector _det = new();
    /// <summary>
    /// Cancelled only by DisposeAsync; its cancelled state also serves as the "already disposed"
    /// flag checked in Mic and DisposeAsync.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Held for each whole Mic call, so the detector, the chunk buffer and the Say-path counters
    /// see one frame at a time.
    /// </summary>
    private readonly object _gate = new();

    private bool _muted;
    private bool _live;
    private ClientWebSocket? _ws;
    /// <summary>
    /// The microphone is taken to deliver 16 kHz, so resampling happens only when the session
    /// metadata names another input rate.
    /// </summary>
    private int _inRate = 16000;
    private int _outRate = 16000;
    /// <summary>
    /// Event id of the latest interruption; audio events with a smaller id are dropped, so speech
    /// the user cut off does not resume.
    /// </summary>
    private long _lastInterrupt;

    /// <summary>
    /// Microphone samples not yet sent to the service. They go up in
    /// messages of 2048 samples, a little over 100 ms at 16 kHz, and are
    /// resampled once per message. While muted, silence goes up in place
    /// of the microphone.
    /// </summary>
    private readonly List<short> _chunk = new();

    // Say path
    private bool _recording;
    /// <summary>
    /// Set when a recording goes to TurnAsync; while it is set, frames are ignored unless output is
    /// playing, so no second turn starts.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Samples counted since recording began, plus a 6400-sample head start on barge-in; it sizes
    /// the request to _det.Take.
    /// </summary>
    private int _recSamples;
    private double _talkMs;
    private double _silenceMs;
    private double _speechAcc;
    private double _peakRms;
    private double _peakPer;
    /// <summary>
    /// Linked to _cts so disposal also stops it; cancelled on mute or barge-in to cut off the
    /// current spoken reply.
    /// </summary>
    private CancellationTokenSource? _speech;
    private string? _turnConversation;
    /// <summary>
    /// Last close status and description seen by ReceiveAsync, appended to diagnostics when the
    /// socket ends.
    /// </summary>
    private string? _closeReason;

    public VoiceSession(TelronexApi api, IVoiceOutput output, Lang lang,
                        string conversationId, Func<IReadOnlyList<ChatMessage>> history)
    {
        _api = api; _out = output; _lang = lang;
        _conversationId = conversationId; _turnConversation = conversationId; _history = history;
    }

    /// <summary>
    /// Raises StateChanged only on an actual change, so handlers never see the same state twice in
    /// a row.
    /// </summary>
    private void Set(VoiceState s) { if (State != s) { State = s; StateChanged?.Invoke(s); } }

    private string VoiceLang => Strings.Code(_lang);

    public async Task StartAsync()
    {
        // Until this call moves past Connecting, Mic drops every frame.
        Set(VoiceState.Connecting);
        var live = await LiveStartAsync().ConfigureAwait(false);
        // A failed live start leaves _live false, so the session quietly continues on the Say
        // path; only Diagnostic reports why.
        _live = live;
        Set(VoiceState.Listening);
        // The watcher is needed only on the live path, where audio events set Speaking but no
        // message marks the moment playback drains.
        if (_live) _ = WatchSpeakingAsync(_cts.Token);
    }

    public void SetMuted(bool muted)
    {
        _muted = muted;
        // Muting discards queued output, cancels any spoken reply and abandons a recording in
        // progress, so unmuting starts from a clean Listening state.
        if (muted) { _out.Clear(); _speech?.Cancel(); _recording = false; }
        Set(muted ? VoiceState.Muted : VoiceState.Listening);
    }

    public void MicFailed() => Set(VoiceState.MicBlocked);

    /// <summary>
    /// Live path only: speak a user message over the socket the ElevenLabs
    /// way. The service answers and the application does nothing more.
    /// </summary>
    public void SayText(string text)
    {
        // Fire-and-forget; with no open socket (Say path, or before the handshake finishes) the
        // text is dropped.
        if (_ws is { } ws) _ = SendAsync(ws, new JsonObject { ["type"] = "user_message", ["text"] = text }.ToJsonString());
    }

    /// <summary>What the window has teed up, said to the talking service.</summary>
    public void ContextUpdate(string text)
    {
        if (_ws is { } ws) _ = SendAsync(ws, new JsonObject { ["type"] = "contextual_update", ["text"] = text }.ToJsonString());
    }

    // ---------------------------------------------------------------- Live

    private async Task<bool> LiveStartAsync()
    {
        LiveSessionOut session;
        try
        {
            session = await _api.PostAsync<LiveSessionIn, LiveSessionOut>(
                "api/voice-live/session",
                new LiveSessionIn(VoiceLang, "web", _conversationId),
                VoiceJson.Default.LiveSessionIn, VoiceJson.Default.LiveSessionOut, _cts.Token).ConfigureAwait(false);
        }
        catch (ApiException e) { Diagnostic?.Invoke($"live session: {e.Status} {e.Message}"); return false; }

        // Without a signed URL there is nothing to connect to, so the caller falls back to the Say
        // path.
        if (string.IsNullOrEmpty(session.SignedUrl)) return false;

        var ws = new ClientWebSocket();
        try
        {
            await ws.ConnectAsync(new Uri(session.SignedUrl), _cts.Token).ConfigureAwait(false);

            // Only language, first_message and voice_id are forwarded; DeepClone is required
            // because a JsonNode already attached to one parent cannot be added to another.
            var agent = session.Overrides?["agent"] as JsonObject ?? new JsonObject();
            var tts = session.Overrides?["tts"] as JsonObject ?? new JsonObject();
            var init = new JsonObject
            {
                ["type"] = "conversation_initiation_client_data",
                ["conversation_config_override"] = new JsonObject
                {
                    ["agent"] = new JsonObject
                    {
                        ["language"] = agent["language"]?.DeepClone(),
                        ["first_message"] = agent["first_message"]?.GetValue<string>() ?? "",
                    },
                    ["tts"] = new JsonObject { ["voice_id"] = tts["voice_id"]?.DeepClone() },
                },
                ["dynamic_variables"] = session.DynamicVariables?.DeepClone() ?? new JsonObject(),
            }.ToJsonString();
            // The initiation message must be the first thing sent; the next message received is
            // read as the session metadata.
            await SendAsync(ws, init).ConfigureAwait(false);

            // Exactly one message is read here; if it lacks the metadata event, both rates stay at
            // 16000.
            var raw = await ReceiveAsync(ws, _cts.Token).ConfigureAwait(false) ?? throw new WebSocketException("closed before the session started");
            using (var meta = JsonDocument.Parse(raw))
            {
                if (meta.RootElement.TryGetProperty("conversation_initiation_metadata_event", out var m))
                {
                    _outRate = Rate(m, "agent_output_audio_format", 16000);
                    _inRate = Rate(m, "user_input_audio_format", 16000);
                }
            }

            // _ws is published only after the handshake, so SayText, ContextUpdate and LiveMic
            // cannot send before the initiation message.
            _ws = ws;
            _ = ReceiveLoopAsync(ws, _cts.Token);
            return true;
        }
        catch (Exception e) when (e is WebSocketException or JsonException or OperationCanceledException or HttpRequestException)
        {
            // _closeReason is included because a server close during the handshake surfaces here
            // as the exception thrown at the receive step.
            Diagnostic?.Invoke($"live start: {e.GetType().Name} {e.Message} {_closeReason}");
            ws.Dispose();
            return false;
        }
    }

    /// <summary>
    /// Takes the number after the single underscore, e.g. "pcm_24000" gives 24000; a value with no
    /// underscore, more than one, or a non-numeric tail returns the fallback.
    /// </summary>
    private static int Rate(JsonElement meta, string name, int fallback)
    {
        if (meta.TryGetProperty(name, out var f) && f.GetString() is { } s &&
            s.Split('_') is { Length: 2 } p && int.TryParse(p[1], out var r)) return r;
        return fallback;
    }

    /// <summary>
    /// A WebSocket permits only one send in flight, and sends start unawaited from Mic, pongs, tool
    /// results and SayText, so this semaphore serialises them.
    /// </summary>
    private readonly SemaphoreSlim _send = new(1, 1);

    private async Task SendAsync(ClientWebSocket ws, string json)
    {
        await _send.WaitAsync().ConfigureAwait(false);
        try
        {
            // Messages for a socket that is no longer open are silently dropped.
            if (ws.State == WebSocketState.Open)
                await ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, _cts.Token).ConfigureAwait(false);
        }
        finally { _send.Release(); }
    }

    /// <summary>
    /// Joins fragments into one text message, reusing a 64 KB buffer per read; a close frame
    /// returns null and records the reason.
    /// </summary>
    private async Task<string?> ReceiveAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var ms = new MemoryStream();
        while (true)
        {
            var got = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            if (got.MessageType == WebSocketMessageType.Close)
            {
                _closeReason = $"{ws.CloseStatus} {ws.CloseStatusDescription}";
                return null;
            }
            ms.Write(buffer, 0, got.Count);
            if (got.EndOfMessage) break;
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var raw = await ReceiveAsync(ws, ct).ConfigureAwait(false);
                if (raw is null) break;
                await HandleAsync(ws, raw).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        { Diagnostic?.Invoke("live receive: " + e.GetType().Name + " " + e.Message); }

        // After disposal the token is cancelled and DisposeAsync sets Idle itself; only a server
        // close or a handling error reaches this branch and raises Ended.
        if (!ct.IsCancellationRequested)
        {
            Diagnostic?.Invoke("live closed: " + _closeReason);
            Set(VoiceState.Idle);
            Ended?.Invoke();
        }
    }

    private async Task HandleAsync(ClientWebSocket ws, string msg)
    {
        using var doc = JsonDocument.Parse(msg);
        var root = doc.RootElement;
        // Messages with no type or an unlisted type fall through the switch and are ignored.
        var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;

        switch (type)
        {
            case "audio":
                var audio = root.GetProperty("audio_event");
                // A missing event id counts as 0. After an interruption with id 7, audio id 6 is
                // dropped and ids 7 and later play.
                var id = audio.TryGetProperty("event_id", out var eid) ? eid.GetInt64() : 0;
                if (id >= _lastInterrupt && audio.TryGetProperty("audio_base_64", out var b64))
                {
                    var chunk = b64.GetString();
                    // While muted, audio is discarded rather than queued, so unmuting does not
                    // replay it.
                    if (chunk is { Length: > 0 } && !_muted)
                    {
                        _out.PlayPcm(Convert.FromBase64String(chunk), _outRate);
                        Set(VoiceState.Speaking);
                    }
                }
                break;

            case "interruption":
                _lastInterrupt = root.GetProperty("interruption_event").GetProperty("event_id").GetInt64();
                _out.Clear();
                if (!_muted) Set(VoiceState.Listening);
                break;

            case "agent_response":
                var reply = root.GetProperty("agent_response_event").GetProperty("agent_response").GetString();
                if (reply is { Length: > 0 }) Line?.Invoke(false, reply.Trim());
                break;

            case "user_transcript":
                var heard = root.GetProperty("user_transcription_event").GetProperty("user_transcript").GetString();
                // Transcripts with no letter or digit, such as only punctuation or spaces, are not
                // reported.
                if (heard is not null && heard.Any(char.IsLetterOrDigit)) Line?.Invoke(true, heard.Trim());
                break;

            case "ping":
                var pingId = root.GetProperty("ping_event").GetProperty("event_id").GetInt64();
                // The pong echoes the ping's event id.
                await SendAsync(ws, new JsonObject { ["type"] = "pong", ["event_id"] = pingId }.ToJsonString()).ConfigureAwait(false);
                break;

            case "client_tool_call":
                // No client tools here: say so rather than leave the call waiting.
                var call = root.GetProperty("client_tool_call");
                await SendAsync(ws, new JsonObject
                {
                    ["type"] = "client_tool_result",
                    ["tool_call_id"] = call.GetProperty("tool_call_id").GetString(),
                    ["result"] = "This app has no client tools.",
                    ["is_error"] = true,
                }.ToJsonString()).ConfigureAwait(false);
                break;
        }
    }

    private async Task WatchSpeakingAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Polls every 120 ms, so Listening follows the end of playback by at most about
                // that much.
                await Task.Delay(120, ct).ConfigureAwait(false);
                if (State == VoiceState.Speaking && !_out.Playing) Set(VoiceState.Listening);
            }
        }
        catch (OperationCanceledException) { }
    }

    public void Mic(ReadOnlySpan<short> frame)
    {
        // Drops frames after disposal and while State is at or below Connecting in the enum's
        // order.
        if (_cts.IsCancellationRequested || State <= VoiceState.Connecting) return;
        // Converted once and shared by the detector and the Say path.
        var floats = VoiceDetector.ToFloat(frame);
        lock (_gate)
        {
            var speaking = _out.Playing;
            var d = _det.Push(floats, speaking);

            if (_live) LiveMic(frame, speaking, d);
            else TurnMic(floats.Length, speaking, d);
        }
    }

    /// <summary>
    /// Set when the user talks over the reply, cleared when the reply ends.
    /// While the reply plays and the user has not cut in, and while muted,
    /// silence goes up in place of the microphone, so the socket keeps
    /// getting audio.
    /// </summary>
    private bool _barging;

    private void LiveMic(ReadOnlySpan<short> frame, bool speaking, VoiceDetector.Frame d)
    {
        if (!speaking) _barging = false;   // the reply is over: the next one is new
        else if (d.BargeIn) _barging = true;

        // Real samples go up when not muted and either nothing is playing or the user has cut in;
        // otherwise zeros keep the stream continuous.
        var up = !_muted && (!speaking || _barging);
        foreach (var s in frame) _chunk.Add(up ? s : (short)0);
        // Sends in batches of at least 2048 samples; a frame that crosses the mark is sent whole
        // with the batch.
        if (_chunk.Count < 2048) return;
        // E.g. 2048 samples at an input rate of 24000 become 3072 samples; at 8000 they become
        // 1024.
        var pcm = _inRate == 16000 ? _chunk.ToArray() : Resample(_chunk, 16000, _inRate);
        _chunk.Clear();

        var bytes = new byte[pcm.Length * 2];
        // Buffer.BlockCopy copies the raw 16-bit samples in machine byte order.
        Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
        if (_ws is { } ws) _ = SendAsync(ws, "{\"user_audio_chunk\":\"" + Convert.ToBase64String(bytes) + "\"}");
    }

    /// <summary>
    /// Linear interpolation between neighbouring samples; the right neighbour is clamped to the
    /// last sample so the final output points never read past the end.
    /// </summary>
    private static short[] Resample(List<short> src, int from, int to)
    {
        var n = (int)((long)src.Count * to / from);
        var o = new short[n];
        for (var i = 0; i < n; i++)
        {
            var x = i * (double)from / to;
            var x0 = (int)x;
            var x1 = Math.Min(src.Count - 1, x0 + 1);
            o[i] = (short)(src[x0] + (src[x1] - src[x0]) * (x - x0));
        }
        return o;
    }

    // ------------------------------------------------------------ Say

    private void TurnMic(int samples, bool speaking, VoiceDetector.Frame d)
    {
        // While output plays, frames are still checked for barge-in even when a turn is pending.
        if (_muted || (_busy && !speaking)) return;

        if (speaking)
        {
            if (d.BargeIn)
            {
                _speech?.Cancel();
                _out.Clear();
                StartRecording();
                // The 6400 samples (0.4 s at 16 kHz) make the later Take reach back before the
                // frame that triggered the barge-in.
                _recSamples = 16000 * 4 / 10;
            }
            return;
        }

        if (!_recording)
        {
            // Recording starts only from Listening, so a loud frame while Hearing, Speaking or
            // Muted does not start a new utterance.
            if (d.Loud && State == VoiceState.Listening) StartRecording();
            return;
        }

        _recSamples += samples;
        _talkMs += d.Ms;
        _peakPer = Math.Max(_peakPer, d.Periodicity);
        _peakRms = Math.Max(_peakRms, d.Rms);

        if (d.Loud) { _silenceMs = 0; _speechAcc += d.Ms; }
        else _silenceMs += d.Ms;

        // An utterance ends after VoiceDetector.SilenceMs of continuous quiet or after
        // VoiceDetector.MaxMs in total, whichever comes first.
        var finished = _silenceMs >= VoiceDetector.SilenceMs || _talkMs >= VoiceDetector.MaxMs;
        if (!finished) return;

        _recording = false;

        // Too little loud time counts as noise: the detector is reset and nothing is sent.
        if (_speechAcc < VoiceDetector.MinSpeechMs) { _det.Reset(); Set(VoiceState.Listening); return; }

        // Asks for one second (16000 samples) more than was counted.
        var pcm = _det.Take(_recSamples + 16000);
        // True only when peak loudness stays under 0.09, peak periodicity under 0.45 and the
        // recording lasts over 600 ms.
        var oneBreath = _peakRms < 0.09 && _peakPer < 0.45 && _talkMs > 600;

        // Set before TurnAsync starts, so the next frame already sees the pending turn.
        _busy = true;
        _ = TurnAsync(pcm, oneBreath);
    }

    private void StartRecording()
    {
        _recording = true; _recSamples = 0; _talkMs = 0;
        _silenceMs = 0; _speechAcc = 0; _peakPer = 0; _peakRms = 0;
        _det.Reset();
        Set(VoiceState.Hearing);
    }

    private async Task SpeakAsync(string text, bool whisper)
    {
        Set(VoiceState.Speaking);
        // A fresh linked source each time, so mute, barge-in or disposal can cancel the request
        // and the playback.
        _speech = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        try
        {
            var audio = await _api.PostForBytesAsync("assistant/tts",
                new Telronex.Core.Chat.TtsIn(text, ChatService.ApiLang(_lang), whisper), VoiceJson.Default.TtsIn, _speech.Token).ConfigureAwait(false);
            await _out.PlayMp3Async(audio, _speech.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is ApiException or OperationCanceledException) { }
    }

    private void End() { Set(VoiceState.Idle); Ended?.Invoke(); }

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once, because the token is already cancelled.
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        _speech?.Cancel();
        _out.Clear();

        if (_ws is { } ws)
        {
            try
            {
                if (ws.State == WebSocketState.Open)
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "end", CancellationToken.None).ConfigureAwait(false);
            }
            catch (WebSocketException) { }
            ws.Dispose();
        }
        Set(VoiceState.Idle);
    }
}
