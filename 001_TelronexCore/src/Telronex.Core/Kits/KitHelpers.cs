using System.Text.Json.Nodes;

namespace Telronex.Core.Kits;

/// <summary>
/// Count is false unless an initializer sets it, while CountExpr, LabelExpr and Sort stay null by
/// default.
/// </summary>
public sealed record KitChip(string Value, string LabelKey, JsonObject Where)
{
    public bool Count { get; init; } = false;
    public string? CountExpr { get; init; }
    public string? LabelExpr { get; init; }
    /// <summary>
    /// Sort is a nullable tuple, so null stands apart from any By and Desc pair.
    /// </summary>
    public (string By, bool Desc)? Sort { get; init; }
}

/// <summary>
/// By is the only positional parameter with a default, so callers may leave it out.
/// </summary>
public sealed record KitDerive(string Key, string Kind, string From,
    string Match, string Field, string? By = null)
{
    public JsonObject? Where { get; init; }
    public string? Period { get; init; }
    public string? PeriodField { get; init; }
    public string? Expr { get; init; }
}

/// <summary>
/// Vars pairs each key with an Op, a Field and an optional Top.
/// </summary>
public sealed record KitText(string LabelKey, IReadOnlyDictionary<string, (string Op, string Field, int? Top)> Vars);

public sealed record KitKpi(string LabelKey, string Icon,
    string? Collection, string? Op, string? Field,
    JsonObject? Where, string? Period, string? PeriodField,
    string? Format)
{
    public string? Expr { get; init; }
    public int? Dec { get; init; }
    public KitText? Sub { get; init; }
}
