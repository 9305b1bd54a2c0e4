/*
 * Holds the parsed kit state: array collections, singleton objects, per-collection revisions and
 * update stamps, plus the language, names and words that Word uses for text. Parse builds it from
 * the /api/kit/state body and skips anything not of the expected JSON kind, so a malformed body
 * yields an empty state instead of an exception. Word resolves a key through Words and then fills
 * the Names placeholders before the caller's vars. Partial marks responses that carry only changed
 * collections.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Kits;

/// <summary>Estado do kit: /api/kit/state.</summary>
public sealed class KitState
{
    /// <summary>
    /// Collection names are compared ordinally, so "Menu" and "menu" are different collections.
    /// </summary>
    public Dictionary<string, JsonArray> Collections { get; } = new(StringComparer.Ordinal);
    /// <summary>Singletons do kit (objetos, não arrays).</summary>
    public Dictionary<string, JsonObject> Objects { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, long> Revs { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Updated { get; } = new(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, string> Helpers { get; set; } = new Dictionary<string, string>();
    public Lang Lang { get; set; } = Lang.Pt;
    public string Currency { get; set; } = "EUR";
    /// <summary>
    /// These defaults are replaced in Word before any vars, so a var named "owner" never reaches an
    /// {owner} placeholder.
    /// </summary>
    public Dictionary<string, string> Names { get; } = new(StringComparer.Ordinal)
    { ["agent"] = "TELRONEX", ["owner"] = "TELRONEX", ["biz"] = "TELRONEX" }; // {owner} → TELRONEX
    public string? ServerTime { get; set; }
    public KitWords? Words { get; set; }

    /// <summary>Word(key, {name:val}) do i18n do kit (kit-i18n.json),
    /// com {agent}/{owner}/{biz} substituídos pelos Names e depois as vars.
    /// Cai na chave caso falte.</summary>
    public string Word(string key, IReadOnlyDictionary<string, string>? vars = null)
    {
        // With no Words loaded, the key itself is used as the template and still gets placeholder
        // substitution.
        var s = Words?.Get(Lang, key) ?? key;
        foreach (var (k, v) in Names)
            s = s.Replace("{" + k + "}", v, StringComparison.Ordinal);
        // Example: the template "Hi {owner}, {n} new" with vars n=3 gives "Hi TELRONEX, 3 new".
        if (vars is not null) foreach (var (k, v) in vars)
            s = s.Replace("{" + k + "}", v, StringComparison.Ordinal);
        return s;
    }

    /// <summary>true quando este estado é PARCIAL (GET /state?since): só vem o que mudou.</summary>
    public bool Partial { get; private set; }

    /// <summary>Coleção pelo nome (nasce vazia se não existe).</summary>
    public JsonArray Of(string collection)
    {
        // The new empty array is stored before it is returned, so edits to it stay in Collections.
        if (!Collections.TryGetValue(collection, out var arr))
            Collections[collection] = arr = new JsonArray();
        return arr;
    }

    /// <summary>Coleções somente-leitura: as que começam por '_' e "reviews".</summary>
    public static bool ReadOnly(string collection) => collection.StartsWith('_') || collection == "reviews";

    public static KitState Parse(JsonElement e)
    {
        var s = new KitState();
        // A non-object body returns a blank state with Partial false.
        if (e.ValueKind != JsonValueKind.Object) return s;
        // Arrays go to Collections and objects go to Objects; other kinds are dropped. Each value
        // is re-parsed from raw text into a mutable JsonNode tree.
        if (e.TryGetProperty("collections", out var cols) && cols.ValueKind == JsonValueKind.Object)
            foreach (var p in cols.EnumerateObject())
                // Em "collections" vêm também objetos: separa.
                if (p.Value.ValueKind == JsonValueKind.Array) s.Collections[p.Name] = (JsonArray)JsonNode.Parse(p.Value.GetRawText())!;
                else if (p.Value.ValueKind == JsonValueKind.Object) s.Objects[p.Name] = (JsonObject)JsonNode.Parse(p.Value.GetRawText())!;
        // Both "revs" and "rev" are accepted; "rev" is read second, so it overwrites entries with
        // the same name.
        foreach (var key in new[] { "revs", "rev" })
            if (e.TryGetProperty(key, out var rev) && rev.ValueKind == JsonValueKind.Object)
                foreach (var p in rev.EnumerateObject())
                    if (Long(p.Value) is { } n) s.Revs[p.Name] = n;
        if (e.TryGetProperty("updated", out var up) && up.ValueKind == JsonValueKind.Object)
            foreach (var p in up.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String) s.Updated[p.Name] = p.Value.GetString()!;
        if (e.TryGetProperty("server_time", out var st) && st.ValueKind == JsonValueKind.String)
            s.ServerTime = st.GetString();
        // Only the literal true marks the state as partial.
        s.Partial = e.TryGetProperty("partial", out var pt) && pt.ValueKind == JsonValueKind.True;
        return s;
    }

    /// <summary>
    /// Accepts integer numbers or integer strings ("12" gives 12). A fractional or out-of-range
    /// value gives null, and Parse then skips that revision.
    /// </summary>
    internal static long? Long(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Number when v.TryGetInt64(out var n) => n,
        JsonValueKind.String when long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) => n,
        _ => null,
    };
}
