using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Kits;

/// <summary>Loading the whole kit and writing its collections back: <c>PUT api/kit/state/{name}</c>
/// with <c>{data, rev}</c> answers <c>{data, rev}</c>; a stale <c>rev</c> answers 409 with
/// <c>{collection, rev, current, current_object}</c>, which surfaces as <see cref="KitConflictException"/>.</summary>
public sealed partial class KitService
{
    // The last rev seen of each collection, sent back with the next write of it.
    private readonly ConcurrentDictionary<string, long> _revs = new(StringComparer.Ordinal);

    /// <summary>The kit of the account ready to show: layout, words and the whole state (the Google
    /// reviews in <c>reviews</c>, the agent's name in the names); null when the account has no kit yet.</summary>
    public async Task<(KitLayout, KitWords, KitState)?> LoadAsync(CancellationToken ct = default)
    {
        var me = await MeAsync(ct).ConfigureAwait(false);
        if (!me.HasKit) return null;
        // Layout and words start before the state is fetched so the requests overlap. They are
        // awaited only at the return.
        var layout = LayoutAsync(me.Kit!, ct);
        var words = WordsAsync(me.Kit!, ct);
        var state = await GetAsync(ct).ConfigureAwait(false);
        var reviews = await ReviewsAsync(ct).ConfigureAwait(false);
        // An empty reviews fetch replaces stored reviews only when the state has none, so a blank
        // answer never wipes existing ones.
        if (reviews.Count > 0 || !state.Collections.ContainsKey("reviews")) state.Collections["reviews"] = reviews;
        if (me.Agent is { Length: > 0 } agent) state.Names["agent"] = agent;
        if (me.Lang is { Length: > 0 } lang) state.Lang = Lang.Of(lang);
        state.Currency = Account(me.Currency);
        return (await layout.ConfigureAwait(false), await words.ConfigureAwait(false), state);
    }

    /// <summary>The whole state, now (another writer's changes included).</summary>
    public async Task<KitState> GetAsync(CancellationToken ct = default)
    {
        var state = await StateAsync(null, ct).ConfigureAwait(false);
        // Recording every rev here means the next write of any collection carries the version just
        // seen.
        foreach (var (name, rev) in state.Revs) _revs[name] = rev;
        return state;
    }

    /// <summary>Writes a collection and returns it as the hub stored it.</summary>
    public async Task<JsonArray> SaveAsync(string collection, JsonArray rows, CancellationToken ct = default)
        => await WriteAsync(collection, rows.DeepClone(), ct).ConfigureAwait(false) as JsonArray ?? new JsonArray();

    /// <summary>Writes a collection of <paramref name="state"/> and keeps what the hub stored in it.</summary>
    public async Task<JsonArray> SaveAsync(KitState state, string collection, JsonArray rows, CancellationToken ct = default)
    {
        // The state's own rev overrides the service's, so the write is checked against the version
        // this state was loaded with.
        if (state.Revs.TryGetValue(collection, out var rev)) _revs[collection] = rev;
        var saved = await SaveAsync(collection, rows, ct).ConfigureAwait(false);
        state.Collections[collection] = (JsonArray)saved.DeepClone();
        // This copies back the rev the hub returned, or the one taken from a 409 body.
        if (_revs.TryGetValue(collection, out var now)) state.Revs[collection] = now;
        return saved;
    }

    /// <summary>Writes a singleton (an object-shaped collection) and returns it as the hub stored it.</summary>
    public async Task<JsonObject> SaveObjectAsync(string name, JsonObject value, CancellationToken ct = default)
        => await WriteAsync(name, value.DeepClone(), ct).ConfigureAwait(false) as JsonObject ?? new JsonObject();

    /// <summary>The singleton inside a conflict's <see cref="KitConflictException.Theirs"/>.</summary>
    public JsonObject ParseObject(JsonArray theirs)
        => theirs.Count > 0 && theirs[0] is JsonObject o ? (JsonObject)o.DeepClone() : new JsonObject();

    /// <summary>
    /// The rev is sent only when one is known, so the first write of a never-seen collection goes
    /// without one.
    /// </summary>
    private async Task<JsonNode?> WriteAsync(string name, JsonNode data, CancellationToken ct)
    {
        var body = new JsonObject { ["data"] = data };
        if (_revs.TryGetValue(name, out var rev)) body["rev"] = rev;
        JsonElement e;
        try
        {
            // A 409 whose body can't be read as a JSON object fails the filter below and surfaces
            // as the plain ApiException.
            e = await api.PutJsonAsync("api/kit/state/" + Uri.EscapeDataString(name), body,
                CoreJson.Default.JsonElement, ct).ConfigureAwait(false);
        }
        catch (ApiException x) when (x.Status == HttpStatusCode.Conflict && Conflict(name, x.Body) is { } c)
        {
            throw c;
        }
        // A non-object reply yields null, which the SaveAsync wrappers turn into an empty array or
        // object.
        if (e.ValueKind != JsonValueKind.Object) return null;
        if (e.TryGetProperty("rev", out var r) && KitState.Long(r) is { } n) _revs[name] = n;
        // Reparsing the raw text gives a mutable node that doesn't depend on the JsonElement's
        // document.
        return e.TryGetProperty("data", out var d) ? JsonNode.Parse(d.GetRawText()) : null;
    }

    // The hub's version from a 409 body; its rev becomes the one the retry carries.
    private KitConflictException? Conflict(string name, string? body)
    {
        JsonNode? n;
        try { n = body is { Length: > 0 } ? JsonNode.Parse(body) : null; }
        catch (JsonException) { return null; }
        if (n is not JsonObject o) return null;
        // A missing or non-integer rev becomes 0 and is still stored, so the retry sends rev 0.
        long rev = o["rev"] is JsonValue v && v.TryGetValue<long>(out var l) ? l : 0;
        _revs[name] = rev;
        // The collection named in the body wins over the requested name. CurrentObject falls back
        // to "current" when that is an object; otherwise it stays null and Theirs uses Current.
        return new KitConflictException(o["collection"]?.ToString() ?? name, rev,
            o["current"] is JsonArray cur ? (JsonArray)cur.DeepClone() : new JsonArray())
        {
            CurrentObject = (o["current_object"] ?? o["current"]) is JsonObject obj ? (JsonObject)obj.DeepClone() : null,
        };
    }
}
