using System.Text.Json.Nodes;

namespace Telronex.Core.Kits;

/// <summary>
/// One declared block of a view: a <c>find</c> over one collection.
/// </summary>
/// <param name="Where">
/// Scalar equality pairs.
/// May name <c>urlParam.&lt;name&gt;</c> (substituted per request) or
/// <c>currentUser.&lt;claim&gt;</c> (substituted from claims).
/// </param>
/// <param name="SortField">Safelisted server-side; never client-chosen.</param>
/// <param name="Limit">Rows returned; 0 = the count only.</param>
/// <param name="Fields">Safelisted source fields, projected as-is.</param>
public sealed record KitBlock(
    string LabelKey,
    string Collection,
    JsonObject Where,
    string SortField = "_id",
    bool SortDesc = false,
    int Limit = 50,
    IReadOnlyList<string>? Fields = null)
{
    /// <summary>Rows live in one collection per day/week/month instead of one
    /// collection period.</summary>
    public string? Period { get; init; }

    /// <summary>The date field to match <see cref="Period"/> against
    /// (required when <see cref="Period"/> is set).</summary>
    public string? PeriodField { get; init; }

    /// <summary>Repeat the whole block once per distinct value of this field.</summary>
    public string? RowsEach { get; init; }

    /// <summary>Count matching documents even when fetching rows.</summary>
    public bool Count { get; init; }

    /// <summary>A safelisted aggregation (sum/avg/min/max) over a field.</summary>
    public string? CountExpr { get; init; }

    /// <summary>The block's heading text, per language.</summary>
    public KitText? Title { get; init; }
}
