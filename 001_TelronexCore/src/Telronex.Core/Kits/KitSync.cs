using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Telronex.Core.Kits;

/// <summary>
/// Holds the hub's copy of a player's kit and decides where every write goes
/// — the hub itself, or a queue file that is drained once the hub is back.
///
/// The queue is a file rather than memory on purpose, so it outlives the process.
/// </summary>
public sealed class KitSync
{
    private readonly KitService _svc;
    private readonly string? _queueFile;

    public KitState State { get; }

    /// <summary>
    /// Never talk to the hub: saves report success without sending anything.
    /// </summary>
    public bool LocalOnly { get; init; }

    /// <summary>Last-seen hub value of each collection — the merge base.</summary>
    private readonly Dictionary<string, JsonArray> _base = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the value still to be written for each collection; an entry stays until the hub
    /// accepts it.
    /// </summary>
    private readonly Dictionary<string, JsonArray> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// A single id field is used to merge every collection.
    /// </summary>
    public string IdField { get; set; } = "id";

    /// <summary>
    /// Object-shaped twins of the maps above. The base maps are what let a
    /// write that lost a race heal: without the base a concurrent edit is
    /// indistinguishable from a deletion.
    /// </summary>
    private readonly Dictionary<string, JsonObject> _baseObj = new(StringComparer.Ordinal);
    private readonly Dictionary<string, JsonObject> _pendingObj = new(StringComparer.Ordinal);

    /// <summary>Number of unsaved writes — zero once the hub has them all.</summary>
    public int Pending => _pending.Count;

    public KitSync(KitService svc, KitState state, string? queueFile = null)
    {
        _svc = svc;
        State = state;
        _queueFile = queueFile;
        // Bases are seeded from the state first, so LoadQueue can then overwrite them with the
        // bases saved alongside queued writes.
        foreach (var (c, arr) in state.Collections)
            _base[c] = (JsonArray)arr.DeepClone();
        foreach (var (o, node) in state.Objects)
            _baseObj[o] = (JsonObject)node.DeepClone();
        LoadQueue();
    }

    public async Task<KitSaveResult> SaveAsync(string collection, CancellationToken ct = default)
    {
        // Read-only collections and LocalOnly report Saved without queueing anything.
        if (KitState.ReadOnly(collection) || LocalOnly) return KitSaveResult.Saved;
        //An object-shaped collection with no array rows is saved as an object.
        if (State.Objects.ContainsKey(collection))
        {
            // The object form is used only when there is no array form, or it is empty. Dropping
            // the empty array leaves the state with just the object.
            if (!State.Collections.TryGetValue(collection, out var have) || have.Count == 0)
            {
                State.Collections.Remove(collection);
                return await SaveObjectAsync(collection, ct).ConfigureAwait(false);
            }
        }
        // A clone is queued so later edits to State don't change what is sent. The file is written
        // before sending, so a crash mid-send keeps the write.
        _pending[collection] = (JsonArray)State.Of(collection).DeepClone();
        WriteQueue();
        return await SendAsync(collection, ct).ConfigureAwait(false);
    }

    /// <summary>Push queued writes; stops early while the hub stays unreachable.</summary>
    public async Task FlushAsync(CancellationToken ct = default)
    {
        // ToList is needed because a successful send removes its key. The first Queued stops the
        // whole flush, leaving the rest of the queue untouched.
        foreach (var c in _pending.Keys.ToList())
            if (await SendAsync(c, ct).ConfigureAwait(false) == KitSaveResult.Queued) return;
        foreach (var n in _pendingObj.Keys.ToList())
            if (await SendObjectAsync(n, ct).ConfigureAwait(false) == KitSaveResult.Queued) return;
    }

    /// <summary>
    /// Pick up another writer's changes.
    ///
    /// Returns false — and resyncs NOTHING — when the hub didn't answer.
    /// A queued write then keeps its OLD base and merges cleanly once the
    /// hub is back.
    /// </summary>
    public async Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        KitState inc;
        // Only ApiException counts as the hub not answering; any other exception propagates to the
        // caller.
        try { inc = await _svc.GetAsync(ct).ConfigureAwait(false); }
        catch (Telronex.Core.Api.ApiException) { return false; }
        foreach (var (col, arr) in inc.Collections)
        {
            // With no pending write, the hub's version becomes both the base and the shown state.
            if (!_pending.TryGetValue(col, out var waiting))
            {
                _base[col] = (JsonArray)arr.DeepClone();
                State.Collections[col] = (JsonArray)arr.DeepClone();
                continue;
            }
            //Incoming was fetched BEFORE its own write returned, so it can
            //carry that write and nothing else — treating it as a new base
            //would revert the edit the in-flight request is about to land.
            if (waiting.ToJsonString() == arr.ToJsonString()) continue;
            // A missing base counts as empty, so every item in ours is treated as added.
            var @base = _base.TryGetValue(col, out var b) ? b : new JsonArray();
            // A pending value equal to its base holds no local change, so theirs is taken whole.
            var merged = waiting.ToJsonString() == @base.ToJsonString()
                ? arr                                              //no one ever wrote it: take theirs
                : Merge(@base, waiting, arr, IdField);
            _pending[col] = (JsonArray)merged.DeepClone();
            // The base moves to the incoming version, so a later conflict diffs only changes made
            // after it.
            _base[col] = (JsonArray)arr.DeepClone();
            State.Collections[col] = (JsonArray)merged.DeepClone();
        }
        // Singletons follow the same rules as the collections above.
        foreach (var (name, node) in inc.Objects)
        {
            if (!_pendingObj.TryGetValue(name, out var waiting))
            {
                _baseObj[name] = (JsonObject)node.DeepClone();
                State.Objects[name] = (JsonObject)node.DeepClone();
                continue;
            }
            if (waiting.ToJsonString() == node.ToJsonString()) continue;
            var @base = _baseObj.TryGetValue(name, out var b) ? b : new JsonObject();
            var merged = waiting.ToJsonString() == @base.ToJsonString()
                ? node : MergeObject(@base, waiting, node);
            _pendingObj[name] = (JsonObject)merged.DeepClone();
            _baseObj[name] = (JsonObject)node.DeepClone();
            State.Objects[name] = (JsonObject)merged.DeepClone();
        }
        return true;
    }

    private async Task<KitSaveResult> SendAsync(string collection, CancellationToken ct)
    {
        var mergedIn = false;
        // Each conflict merges and retries, up to five attempts. After five conflicts the merged
        // value stays queued.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                var res = await _svc.SaveAsync(collection, _pending[collection], ct).ConfigureAwait(false);
                // Base and state take what the hub stored, which can differ from what was sent.
                _base[collection] = (JsonArray)res.DeepClone();
                State.Collections[collection] = (JsonArray)res.DeepClone();
                _pending.Remove(collection);
                WriteQueue();
                // Merged is reported when any conflict was merged in along the way.
                return mergedIn ? KitSaveResult.Merged : KitSaveResult.Saved;
            }
            catch (KitConflictException c)
            {
                //Keep anyone else's work: merge their version under the edit and
                //let the next attempt carry the union.
                var merged = Merge(_base.GetValueOrDefault(collection) ?? new JsonArray(), _pending[collection], c.Theirs, IdField);
                _pending[collection] = (JsonArray)merged.DeepClone();
                // Theirs becomes the base, so a further conflict diffs only changes newer than
                // this one.
                _base[collection] = (JsonArray)c.Theirs.DeepClone();
                State.Collections[collection] = (JsonArray)merged.DeepClone();
                mergedIn = true;
            }
            catch (Telronex.Core.Api.ApiException)
            {
                // Hub unreachable: keep it queued for the next save.
                return KitSaveResult.Queued;
            }
        }
        return KitSaveResult.Queued;
    }

    private async Task<KitSaveResult> SaveObjectAsync(string name, CancellationToken ct)
    {
        // The caller has already checked that State.Objects holds this name.
        _pendingObj[name] = (JsonObject)State.Objects[name].DeepClone();
        WriteQueue();
        return await SendObjectAsync(name, ct).ConfigureAwait(false);
    }

    private async Task<KitSaveResult> SendObjectAsync(string name, CancellationToken ct)
    {
        var mergedIn = false;
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                var res = await _svc.SaveObjectAsync(name, _pendingObj[name], ct).ConfigureAwait(false);
                _baseObj[name] = (JsonObject)res.DeepClone();
                _pendingObj.Remove(name);
                WriteQueue();
                // On conflict only the pending value changes; State.Objects keeps the local value
                // until a write succeeds.
                State.Objects[name] = (JsonObject)res.DeepClone();
                return mergedIn ? KitSaveResult.Merged : KitSaveResult.Saved;
            }
            catch (KitConflictException c)
            {
                var theirs = _svc.ParseObject(c.Theirs);
                var merged = MergeObject(_baseObj.GetValueOrDefault(name) ?? new JsonObject(), _pendingObj[name], theirs);
                _pendingObj[name] = (JsonObject)merged.DeepClone();
                _baseObj[name] = (JsonObject)theirs.DeepClone();
                mergedIn = true;
            }
            catch (Telronex.Core.Api.ApiException)
            {
                return KitSaveResult.Queued;
            }
        }
        return KitSaveResult.Queued;
    }

    /// <summary>
    /// The result starts from theirs. Our value wins for a key that base lacks or that we changed.
    /// Keys in base that we dropped are removed even if theirs edited them. Example: base
    /// {a:1,b:2,d:4}, ours {a:1,b:3}, theirs {a:5,b:2,c:7,d:4} gives {a:5,b:3,c:7}.
    /// </summary>
    public static JsonObject MergeObject(JsonObject @base, JsonObject ours, JsonObject theirs)
    {
        var result = (JsonObject)theirs.DeepClone();
        foreach (var (k, ov) in ours)
        {
            if (!@base.TryGetPropertyValue(k, out var bv) || !JsonNode.DeepEquals(bv, ov))
                result[k] = ov?.DeepClone();
        }
        foreach (var (k, _) in @base)
            if (!ours.ContainsKey(k)) result.Remove(k);
        return result;
    }

    /// <summary>
    /// List-shaped twin of <see cref="MergeObject"/>. Subtraction is the entire
    /// trick: their edits are the diff from base, and ours are laid on top.
    ///
    /// Items of theirs WITHOUT an id are appended as-is with no dedup: there
    /// is no key to match them by.
    /// </summary>
    public static JsonArray Merge(JsonArray @base, JsonArray ours, JsonArray theirs, string idField = "id")
    {
        // When ids repeat, the first item with that id is used.
        var baseById = @base.Where(n => id(n, idField) is not null)
            .GroupBy(n => id(n, idField)!).ToDictionary(g => g.Key, g => g.First()!.AsObject());
        var ourById = ours.Where(n => id(n, idField) is not null)
            .GroupBy(n => id(n, idField)!).ToDictionary(g => g.Key, g => g.First()!.AsObject());

        var result = new JsonArray();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // The result follows theirs' order; items only in ours are appended after it. Example:
        // base [{id:1,n:a},{id:2,n:b}], ours [{id:1,n:x}], theirs [{id:1,n:a},{id:2,n:b},{id:3}]
        // gives [{id:1,n:x},{id:3}].
        foreach (var n in theirs)
        {
            var i = id(n, idField);
            if (i is null) { result.Add(n?.DeepClone()); continue; }
            seen.Add(i);
            var theirsO = n!.AsObject();
            baseById.TryGetValue(i, out var baseO);
            if (!ourById.TryGetValue(i, out var ourO))
            {
                //Not in ours: keep theirs only if they added it or changed it
                //since base; otherwise our removal stands.
                if (baseO is null || !JsonNode.DeepEquals(baseO, theirsO))
                    result.Add(theirsO.DeepClone());
                continue;
            }
            // Per field, ours wins where it differs from base. A field dropped only in ours stays
            // as theirs has it.
            var merged = theirsO.DeepClone().AsObject();
            foreach (var (k, ov) in ourO)
            {
                var bv = baseO?[k];
                if (baseO is null || !JsonNode.DeepEquals(bv, ov))
                    merged[k] = ov?.DeepClone();
            }
            result.Add(merged);
        }
        // Items of ours without an id are never carried over here; only theirs' id-less items
        // reach the result.
        foreach (var n in ours)
        {
            var i = id(n, idField);
            if (i is null || seen.Contains(i)) continue;
            //Theirs removed it. Only honour the removal when we previously
            //HELD the element and haven't edited it since; a brand-new local
            //item (absent from base) must still survive.
            if (baseById.TryGetValue(i, out var baseO) && JsonNode.DeepEquals(baseO, n))
                continue;
            result.Add(n?.DeepClone());
        }
        return result;
    }

    /// <summary>
    /// The whole queue is rewritten on every change and the file is deleted once nothing is
    /// pending. IO errors are swallowed, so pending writes then live only in memory.
    /// </summary>
    private void WriteQueue()
    {
        if (_queueFile is null) return;
        try
        {
            if (_pending.Count == 0 && _pendingObj.Count == 0)
            {
                File.Delete(_queueFile);
                return;
            }
            var doc = new JsonObject();
            foreach (var (collection, data) in _pending)
                doc[collection] = new JsonObject
                {
                    ["data"] = data.DeepClone(),
                    ["rev"] = State.Revs.GetValueOrDefault(collection),
                    ["base"] = (_base.GetValueOrDefault(collection) ?? new JsonArray()).DeepClone(),
                };
            foreach (var (name, data) in _pendingObj)
                doc[name] = new JsonObject
                {
                    ["data"] = data.DeepClone(),
                    ["rev"] = State.Revs.GetValueOrDefault(name),
                    ["base"] = (_baseObj.GetValueOrDefault(name) ?? new JsonObject()).DeepClone(),
                };
            // The rev written is State.Revs for the name, or 0 when none is known.
            Directory.CreateDirectory(Path.GetDirectoryName(_queueFile)!);
            File.WriteAllText(_queueFile, doc.ToJsonString());
        }
        catch (IOException) { }
    }

    /// <summary>
    /// An entry with array data is a collection and one with object data is a singleton; any other
    /// entry is skipped. Queued data replaces the state, so unsent edits show again after a
    /// restart. An unreadable file is ignored.
    /// </summary>
    private void LoadQueue()
    {
        if (_queueFile is null || !File.Exists(_queueFile)) return;
        try
        {
            if (JsonNode.Parse(File.ReadAllText(_queueFile)) is not JsonObject doc) return;
            foreach (var (collection, entry) in doc)
            {
                var data = entry?["data"] as JsonArray;
                if (data is null)
                {
                    if (entry?["data"] is JsonObject od)
                    {
                        _pendingObj[collection] = (JsonObject)od.DeepClone();
                        if (entry["base"] is JsonObject ob) _baseObj[collection] = (JsonObject)ob.DeepClone();
                        if (entry["rev"] is JsonValue orv && orv.TryGetValue<long>(out var or))
                            State.Revs[collection] = or;
                        State.Objects[collection] = (JsonObject)od.DeepClone();
                    }
                    continue;
                }
                _pending[collection] = (JsonArray)data.DeepClone();
                if (entry!["base"] is JsonArray b) _base[collection] = (JsonArray)b.DeepClone();
                if (entry["rev"] is JsonValue rv && rv.TryGetValue<long>(out var r))
                    State.Revs[collection] = r;
                State.Collections[collection] = (JsonArray)data.DeepClone();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException) { }
    }

    /// <summary>
    /// Returns null for a non-object, or a missing or null field. Otherwise the field value's text
    /// is the key.
    /// </summary>
    internal static string? id(JsonNode? n, string field)
    {
        if (n is JsonObject o && o[field] is { } v) return v.ToString();
        return null;
    }
}

/// <summary>
/// Pending shares Queued's value, so the two compare equal.
/// </summary>
public enum KitSaveResult
{
    /// <summary>Persisted on the hub.</summary>
    Saved,

    /// <summary>Hub unreachable; kept for the next save and shown locally.</summary>
    Queued,

    /// <summary>The dashboard's name for <see cref="Queued"/>.</summary>
    Pending = Queued,

    /// <summary>Persisted on the hub after another writer's changes were merged in.</summary>
    Merged,
}
