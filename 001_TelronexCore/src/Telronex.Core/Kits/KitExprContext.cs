using System.Text.Json.Nodes;

namespace Telronex.Core.Kits;

/// <summary>Scope for KIT expressions. <c>Record</c> is the bare field target; <c>It</c> is the
/// element under iteration (<c>.(...)</c>, <c>group by</c>); <c>Vars</c> are <c>let</c> bindings.</summary>
public sealed class KitExprContext(KitState state, DateTime now,
    JsonNode? record = null, IReadOnlyDictionary<string, string>? helpers = null)
{
    public KitState State { get; } = state;
    public DateTime Now { get; } = now;
    public JsonNode? Record { get; init; } = record;
    /// <summary>
    /// A null helpers argument becomes an empty dictionary, so Helpers is never null.
    /// </summary>
    public IReadOnlyDictionary<string, string> Helpers { get; } = helpers ?? new Dictionary<string, string>();

    /// <summary>
    /// Carries State, Now, Helpers, Rows and Vars into the new scope but not It, so It is null
    /// there until an initializer sets it.
    /// </summary>
    public KitExprContext For(JsonNode? record) => new(State, Now, record, Helpers) { Rows = Rows, Vars = Vars };
    public JsonNode? It { get; init; }
    public IReadOnlyDictionary<string, JsonNode?>? Vars { get; init; }
    /// <summary>Current <c>query</c> rows, reachable as a collection (for <c>count(rows where ...)</c>).</summary>
    public JsonArray? Rows { get; init; }

    /// <summary>Name-addressable collection: recordsets (<c>card_groups</c>) first, then KIT-state
    /// collections (<c>cmdbuild_cards</c>, <c>glpi_computers</c>, ...).</summary>
    public JsonNode? Collection(string name)
        => name == "rows" && Rows is not null ? Rows
         : State.Collections.TryGetValue(name, out var a) ? a
         : State.Objects.TryGetValue(name, out var o) ? o
         : null;
}
