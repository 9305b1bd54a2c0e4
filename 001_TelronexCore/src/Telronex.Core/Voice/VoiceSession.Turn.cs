namespace Telronex.Core.Voice;

using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Telronex.Core.Api;
using Telronex.Core.Chat;

public sealed partial class VoiceSession
{
    /// <summary>The owner's voice turn on the server: the words heard, answered as the assistant answers the owner.</summary>
    public const string TurnPath = "assistant/voice";

    /// <summary>
    /// The Say path's one turn: the recording becomes words, the words go to the assistant with the
    /// conversation so far, and the answer is shown and spoken — whispered back when it was whispered.
    /// </summary>
    private async Task TurnAsync(float[] pcm, bool oneBreath)
    {
        // The token is read once, so every await in this turn answers the same cancellation.
        var ct = _cts.Token;
        var ended = false;
        try
        {
            Set(VoiceState.Thinking);
            var heard = await Dictation.TranscribeAsync(_api, VoiceDetector.Wav(pcm), ct).ConfigureAwait(false);
            // A transcript without a letter or digit ends the turn without posting; the finally
            // block still returns to listening.
            if (!heard.Any(char.IsLetterOrDigit)) return;        // noise, not words
            Line?.Invoke(true, heard);

            // Only the last 8 history entries are sent.
            var history = _history().TakeLast(8).ToList();
            var r = await _api.PostAsync(TurnPath,
                new OwnerIn(heard, ChatService.ApiLang(_lang), "app", true, oneBreath, history,
                    _turnConversation ?? "", "", new JsonObject()),
                VoiceJson.Default.OwnerIn, VoiceJson.Default.OwnerOut, ct).ConfigureAwait(false);

            // The conversation id is kept so later turns continue the same conversation; an empty
            // id keeps the previous one.
            if (!string.IsNullOrEmpty(r.ConversationId)) _turnConversation = r.ConversationId;
            if (r.Usage is { } usage) UsageChanged?.Invoke(usage);
            // The full reply is preferred for display, but only the short Reply is spoken.
            var shown = string.IsNullOrWhiteSpace(r.ReplyFull) ? r.Reply : r.ReplyFull;
            if (!r.Silent && !string.IsNullOrWhiteSpace(shown)) Line?.Invoke(false, shown.Trim());
            // Silent suppresses both display and speech, while VoiceBlock suppresses only speech.
            // The answer is whispered when the server asks or the owner spoke in one breath.
            if (!r.Silent && !r.VoiceBlock && !string.IsNullOrWhiteSpace(r.Reply))
                await SpeakAsync(r.Reply, r.Whisper || oneBreath).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(r.Go)) Go?.Invoke(r.Go);
            // Setting ended stops the finally block from switching back to listening after End.
            if (r.End || r.NoCredits)
            {
                ended = true;
                End();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { ended = true; }
        catch (Exception e) when (e is ApiException or HttpRequestException or JsonException or TaskCanceledException)
        {
            Diagnostic?.Invoke("voice turn: " + e.GetType().Name + " " + e.Message);
        }
        finally
        {
            // _busy is cleared under the lock on every exit path so the next turn can start.
            lock (_gate) _busy = false;
            // The state goes back to listening or muted only while still thinking or speaking and
            // nothing is playing.
            if (!ended && !_cts.IsCancellationRequested && State is VoiceState.Thinking or VoiceState.Speaking && !_out.Playing)
                Set(_muted ? VoiceState.Muted : VoiceState.Listening);
        }
    }
}
