using System.Text.Json;
using Telronex.Core.Api;
using Telronex.Core.Crm;
using System.Text.Json.Nodes;

namespace Telronex.Core.Chat;

/// <summary>One nudge the backend wrote for this visit.</summary>
public sealed record Nudge(string Message, IReadOnlyList<string> Chips, bool New);

/// <summary>The conversation's opening lines, as the backend writes them.</summary>
public sealed class ChatStart
{
    static readonly HashSet<string> Seen = [];

    readonly TelronexApi api;

    public ChatStart(TelronexApi api) => this.api = api;

    /// <summary>The nudge the backend wrote for this visit, with its chips and whether it is new.
    /// Null when there is none or the read failed.</summary>
    public async Task<Nudge?> NudgeAsync(CancellationToken ct = default)
    {
        try
        {
            var n = await api.GetAsync<JsonObject>("assistant/nudge", ActivityBJson.Default.JsonObject, ct).ConfigureAwait(false);
            var message = n["message"]?.ToString();
            if (string.IsNullOrWhiteSpace(message)) return null;
            // A chip arrives either as a plain string or as an object carrying a label. Anything
            // else, and any empty label, is dropped.
            var chips = (n["chips"] as JsonArray ?? new JsonArray()).Select(c => c is JsonValue v ? v.ToString() : c?["label"]?.ToString()).OfType<string>().Where(c => c.Length > 0).ToList();
            // A missing or non-boolean "first" counts as new.
            var first = n["first"] is JsonValue fv && fv.TryGetValue<bool>(out var ff) ? ff : true;
            return new Nudge(message, chips, first);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { return null; } // no line — the menu still shows
    }

    /// <summary>Ids of the questions waiting for an answer.
    /// Empty when nothing is waiting or the read failed.</summary>
    public async Task<List<int>> AwaitingAsync(CancellationToken ct = default)
    {
        try
        {
            var a = await api.GetAsync<JsonObject>("assistant/awaiting", ActivityBJson.Default.JsonObject, ct).ConfigureAwait(false);
            // Entries that aren't integers read as 0 and drop out along with every non-positive
            // id. A repeated id is kept once.
            return (a["awaiting"] as JsonArray ?? []).Select(i => i is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0).Where(n => n > 0).Distinct().ToList();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { return []; }
    }
}
