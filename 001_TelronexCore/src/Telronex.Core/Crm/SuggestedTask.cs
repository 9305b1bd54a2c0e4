/*
 * Records for a JSON task list in which SuggestedTasks wraps the "items" array, each entry keeping
 * "due_at" as an unparsed string.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Crm;

public sealed record SuggestedTask(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("due_at")] string DueAt);

public sealed record SuggestedTasks(
    [property: JsonPropertyName("items")] List<SuggestedTask> Items);
