using Telronex.Core.Api;

namespace Telronex.Core.Voice;

/// <summary>Speech to text: a WAV recording sent to the server, its words back. An instance
/// is one capture: the microphone's 16 kHz mono frames are fed in and taken out as WAV.</summary>
public sealed class Dictation
{
    private readonly List<short> _pcm = [];
    private readonly object _lock = new();

    /// <summary>Between <see cref="Start"/> and <see cref="Stop"/>.</summary>
    public bool Recording { get; private set; }

    /// <summary>How much audio the capture holds so far.</summary>
    public TimeSpan Elapsed
    {
        get { lock (_lock) return TimeSpan.FromSeconds((double)_pcm.Count / VoiceDetector.Rate); }
    }

    /// <summary>Begins a new capture; what an earlier one held is dropped.</summary>
    public void Start()
    {
        lock (_lock) _pcm.Clear();
        Recording = true;
    }

    /// <summary>One frame from the microphone (signed 16-bit mono at <see cref="VoiceDetector.Rate"/>).</summary>
    public void Feed(short[] frame)
    {
        if (!Recording) return;
        lock (_lock) _pcm.AddRange(frame);
    }

    /// <summary>Ends the capture: the audio as WAV and how long it is.</summary>
    public (byte[] Wav, TimeSpan Duration) Stop()
    {
        Recording = false;
        float[] pcm;
        lock (_lock) { pcm = VoiceDetector.ToFloat(_pcm.ToArray()); _pcm.Clear(); }
        return (VoiceDetector.Wav(pcm), TimeSpan.FromSeconds((double)pcm.Length / VoiceDetector.Rate));
    }

    /// <summary>The server's transcription endpoint (multipart, the recording as "file").</summary>
    public const string Path = "assistant/transcribe";

    /// <summary>The words as they were said; empty when no speech was recognised.</summary>
    public static Task<string> TranscribeAsync(TelronexApi api, byte[] wav, CancellationToken ct = default) =>
        RunAsync(api, wav, "speech", ct);

    /// <summary>The words written as text for a field: punctuated and without the fillers of speech.</summary>
    public static Task<string> TranscribeTextAsync(TelronexApi api, byte[] wav, CancellationToken ct = default) =>
        RunAsync(api, wav, "text", ct);

    private static async Task<string> RunAsync(TelronexApi api, byte[] wav, string mode, CancellationToken ct)
    {
        var r = await api.PostFileAsync(Path + "?mode=" + mode, wav, "dictation.wav", "audio/wav",
            VoiceJson.Default.TranscribeOut, ct).ConfigureAwait(false);
        return (r.Text ?? "").Trim();
    }
}
