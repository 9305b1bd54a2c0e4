/*
 * Immutable records for a billing statement: one page of items with counts by channel, day and
 * optionally workflow, plus paging figures and used-versus-limit numbers. System.Text.Json maps
 * each property to the snake_case name in its attribute.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Billing;

/// <summary>
/// ByWorkflow is optional and defaults to null when the caller does not pass it.
/// </summary>
public sealed record Statement(
    [property: JsonPropertyName("items")] List<StatementItem> Items,
    [property: JsonPropertyName("by_channel")] Dictionary<string,int> ByChannel,
    [property: JsonPropertyName("by_day")] Dictionary<string,int> ByDay,
    [property: JsonPropertyName("range")] string Range,
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("page_size")] int PageSize,
    [property: JsonPropertyName("pages")] int Pages,
    [property: JsonPropertyName("total_rows")] int TotalRows,
    [property: JsonPropertyName("total_n")] int TotalN,
    [property: JsonPropertyName("used")] int Used,
    [property: JsonPropertyName("limit")] int Limit,
    [property: JsonPropertyName("by_workflow")] List<StatementWorkflow>? ByWorkflow = null);

public sealed record StatementWorkflow(
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("workflow")] string Workflow,
    [property: JsonPropertyName("workflow_id")] string WorkflowId,
    [property: JsonPropertyName("n")] int N,
    [property: JsonPropertyName("runs")] int Runs)
{
    /// <summary>
    /// True if either field is non-empty; for example, an empty WorkflowId with Workflow "x" gives
    /// true.
    /// </summary>
    public bool Named => !string.IsNullOrEmpty(WorkflowId) || !string.IsNullOrEmpty(Workflow);
}
