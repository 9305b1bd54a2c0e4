using System.ComponentModel;
using System.Net.Http;
using Telronex.Core.Chat;
using Telronex.Core.I18n;

namespace Telronex.Core.Nano;

/// <summary>
/// Answers a chat turn with the free on-device model when the server cannot be reached.
/// </summary>
public sealed class NanoOffline(NanoManager nano, Func<bool> enabled, Func<string> aiName) : IOfflineChat
{
    /// <summary>
    /// The last answer the model gave, with its measurements.
    /// </summary>
    public NanoAnswer? Last { get; private set; }

    /// <summary>Where the measurements and failures go.</summary>
    public Action<string>? Log { get; set; }

    public async Task<ChatReply?> AnswerAsync(string text, int files, IReadOnlyList<ChatMessage> history, Lang lang, Action<string>? partial, CancellationToken ct)
    {
        // The no-network argument is fixed to true here, so only the model's usability and the
        // owner's switch decide. A null reply means the model does not take the turn.
        if (!NanoRoute.ShouldUse(true, nano.IsUsable, enabled())) return null;
        var notice = Strings.Get(lang, "nano.notice");
        var need = NanoRoute.NeedsServer(text, files > 0);
        // A question that needs the server gets a fixed explanation, and the local server is never
        // started for it.
        if (need != NanoNeed.None) return Reply(Strings.Get(lang, NanoRoute.NeedKey(need)), notice);
        // Empty names count as missing, so the pack name falls back to aiName() and then to
        // "TELRONEX".
        var name = nano.Pack?.Name is { Length: > 0 } p ? p : aiName() is { Length: > 0 } a ? a : "TELRONEX";
        try
        {
            var server = await nano.ServerAsync(ct).ConfigureAwait(false);
            var system = NanoPrompt.System(lang, name, nano.Pack?.Markdown, text, DateTime.Now);
            var result = await server.ChatAsync(NanoPrompt.Turns(system, history, text), partial, 600, ct).ConfigureAwait(false);
            // Last changes only on success; a failed turn leaves the previous answer and its
            // measurements in place.
            Last = result;
            Log?.Invoke($"nano: first token {result.FirstToken.TotalMilliseconds:0} ms, {result.Tokens} tokens, {result.TokensPerSecond:0.0} tok/s, {result.Total.TotalSeconds:0.0} s");
            // An empty model answer is replaced by the fixed nano.empty text, so the reply is
            // never blank.
            return Reply(result.Text.Length > 0 ? result.Text : Strings.Get(lang, "nano.empty"), notice) with { NanoStats = result };
        }
        // A failing model or local server ends the turn with a fixed answer; anything else propagates.
        catch (Exception ex) when (ex is NanoException or HttpRequestException or IOException or Win32Exception)
        {
            Log?.Invoke("nano: " + ex.Message);
            return Reply(Strings.Get(lang, "nano.failed"), notice);
        }
    }

    private static ChatReply Reply(string text, string notice) =>
        new(text, null, null, null, null, null, false, false, null, null, null, null, null, null, null, null, null) { Nano = true, NanoNotice = notice };
}
