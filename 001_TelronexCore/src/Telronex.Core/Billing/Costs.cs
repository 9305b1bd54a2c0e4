using System.Globalization;
using System.Net;
using System.Text.Json;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Billing;

/// <summary>Per-action interaction cost (1 = all actions equal). The server is the source of
/// truth; <see cref="LoadAsync"/> pulls the live cost table and falls back to
/// <see cref="Defaults"/> offline.</summary>
public static class Costs
{
    /// <summary>Loaded table → <see cref="Defaults"/> → the caller's fallback.</summary>
    public static int Get(string key, int fallback) =>
        _table.TryGetValue(key, out var v) ? v
        : Defaults.TryGetValue(key, out var d) ? d
        : fallback;

    /// <summary>
    /// Invariant culture keeps the digits unlocalized: n = 3 gives "⚡3 " followed by the unit word.
    /// </summary>
    public static string Tag(Lang lang, int n) =>
        "⚡" + n.ToString(CultureInfo.InvariantCulture) + " " + Word(lang);

    public static string Word(Lang lang) => Strings.Get(lang, "cost.unit");

    /// <summary>Pull api/ui/costs.js (a script holding the cost object); keeps
    /// <see cref="Defaults"/> if it can't be loaded or parsed.</summary>
    public static async Task LoadAsync(TelronexApi api, CancellationToken ct = default)
    {
        // Cancellation is swallowed like network errors; any other exception still propagates.
        try
        {
            var bytes = await api.GetBytesAsync("api/ui/costs.js", ct).ConfigureAwait(false);
            var parsed = Parse(System.Text.Encoding.UTF8.GetString(bytes));
            // A null or empty parse keeps the current table, so a bad payload never blanks loaded
            // costs.
            if (parsed is { Count: > 0 }) _table = parsed;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            /* keep Defaults */
        }
    }

    /// <summary>Extract the flat `{"key": int, ...}` object from the js payload; null on any mismatch.</summary>
    public static Dictionary<string, int>? Parse(string js)
    {
        // Takes the first '{' through the last '}', so script text around the object is dropped.
        var open = js.IndexOf('{');
        var close = js.LastIndexOf('}');
        if (open < 0 || close <= open) return null;
        try
        {
            using var doc = JsonDocument.Parse(js[open..(close + 1)]);
            var dict = new Dictionary<string, int>();
            // Values that are not numbers or don't fit an int are skipped silently, not treated as
            // errors.
            foreach (var p in doc.RootElement.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt32(out var v))
                    dict[p.Name] = v;
            return dict;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>402 from the data API: the account is out of interactions.</summary>
    public static bool IsNoInteractions(Exception e) => e is ApiException { Status: HttpStatusCode.PaymentRequired };

    /// <summary>
    /// Starts empty, so Get answers from Defaults until a load succeeds. LoadAsync swaps in a whole
    /// new table rather than changing this one.
    /// </summary>
    private static IReadOnlyDictionary<string, int> _table = new Dictionary<string, int>();

    /// <summary>The last-resort fallback ladder.</summary>
    public static readonly IReadOnlyDictionary<string, int> Defaults = new Dictionary<string, int>
    {
        ["reply_text"] = 1,
        ["reply_media"] = 3,
        ["booking"] = 3,
        ["event_type_create"] = 90,
        ["event_type_edit"] = 1,
        ["availability_save"] = 1,
        ["crm_create"] = 3,
        ["crm_edit"] = 1,
        ["crm_delete"] = 1,
        ["automation_create"] = 90,
        ["automation_edit"] = 1,
        ["meeting_report"] = 30,
        ["brain_knowledge"] = 1,
        ["brain_link"] = 1,
        ["brain_document"] = 1,
        ["brain_product"] = 9,
        ["brain_time_message"] = 3,
        ["ai_improve"] = 9,
        ["voice_dictate"] = 9,
    };
}
