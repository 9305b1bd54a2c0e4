using System.Globalization;
using System.Text.Json.Nodes;
using Telronex.Core.Crm;

namespace Telronex.Core.Kits;

/// <summary>
/// The app's own conversations, as a kit collection. Empty while consent is
/// required.
/// </summary>
public static class KitConvs
{
    /// <summary>The collection key the bubble's collections.* expressions read.</summary>
    public const string Collection = "_convs";

    public static JsonArray From(ConvList list, DateTime now)
    {
        var arr = new JsonArray();
        // While consent is required the result is always empty, so LoadAsync replaces any stored
        // conversations with an empty list.
        if (list.ConsentRequired) return arr;
        // A null Items list gives an empty array. Needs or a pending status outranks sold/booked,
        // and every other status counts as answered.
        foreach (var it in list.Items ?? [])
            arr.Add(new JsonObject
            {
                ["id"] = it.PhoneRaw ?? "",
                ["ago"] = MinutesAgo(it.When, now),
                ["status"] = it.Needs || it.Status == "pending" ? "needs"
                    : it.Status is "sold" or "booked" ? "booked" : "answered",
                ["channel"] = it.Channel ?? ""
            });
        return arr;
    }

    /// <summary>
    /// Whole MINUTES since the event, used to rank recency.
    /// Parse failure → 0 (freshest).
    /// </summary>
    public static int MinutesAgo(string? when, DateTime now)
    {
        if (!DateTime.TryParseExact((when ?? "").Trim(),
            ["yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var when_))
            return 0;
        // Timestamps later than now clamp to 0. For example, 10:00 against now 10:02:40 is 2.67
        // minutes, which rounds to 3.
        return Math.Max(0, (int)Math.Round((now - when_).TotalMinutes));
    }

    /// <summary>
    /// Fetch, store the result when it differs, and report whether the state
    /// changed (caller gates the re-push on it).
    /// </summary>
    public static async Task<bool> LoadAsync(CrmA crm, KitState state, CancellationToken ct = default)
    {
        var arr = From(await crm.ConversationsAsync(null, 100, null, ct).ConfigureAwait(false), DateTime.Now);
        // An unchanged result returns false so the caller skips a redundant re-push.
        if (state.Collections.TryGetValue(Collection, out var old) && JsonNode.DeepEquals(old, arr)) return false;
        state.Collections[Collection] = arr;
        return true;
    }
}
