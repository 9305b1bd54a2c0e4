using Telronex.Core.Api;

namespace Telronex.Core.Voice;

/// <summary>Speech to text: a WAV recording sent to the server, its words back.</summary>
public static class Dictation
{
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
