using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Telronex.Core.Api;
using Telronex.Core.Crm;

namespace Telronex.Core.Lists;

/// <summary>
/// A collection saved to a person's library — the two endpoints:
/// <c>GET assistant/collections</c> → <c>{collections:[…]}</c> and
/// <c>GET assistant/collections/{id}</c> → the collection plus
/// <c>{rows,columns,csv_url}</c>.
/// </summary>
public sealed record ListSummary(string Id, string Title, string Kind, int Count, string? CreatedAt);

public sealed record ListFull(
    string Id, string Title, string Kind, int Count, string? CreatedAt,
    IReadOnlyList<string> Columns, IReadOnlyList<Dictionary<string, string>> Rows,
    string? Text, string? CsvUrl)
{
    /// <summary>
    /// What a send/publish action inserts for this list.
    /// `text` → the typed text; a table flavour → header plus one line per row.
    /// </summary>
    public string CopyText() => Kind == "text"
        ? Text ?? ""
        : string.Join('\n',
            new[] { string.Join('\t', Columns) }.Concat(
                Rows.Select(r => string.Join('\t', Columns.Select(c => r.GetValueOrDefault(c) ?? "")))));
}

public sealed class ListsService(TelronexApi api)
{
    /// <summary>`GET assistant/collections` — every collection in the person's library.</summary>
    public async Task<List<ListSummary>> AllAsync(CancellationToken ct = default)
    {
        var doc = await api.GetAsync("assistant/collections?limit=200", ActivityBJson.Default.JsonObject, ct).ConfigureAwait(false);
        var arr = doc["collections"] as JsonArray ?? [];
        // Entries without an id are dropped.
        return arr.OfType<JsonObject>().Select(c => new ListSummary(
            c["id"]?.ToString() ?? "",
            c["title"]?.ToString() ?? "",
            c["kind"]?.ToString() ?? "",
            Int(c["count"]),
            c["created_at"]?.ToString()))
            .Where(c => c.Id.Length > 0).ToList();
    }

    /// <summary>`GET assistant/collections/{id}` — one collection's contents.</summary>
    public async Task<ListFull> OneAsync(string id, CancellationToken ct = default)
    {
        // The id is escaped so characters like '/' stay inside one path segment.
        var doc = await api.GetAsync($"assistant/collections/{Uri.EscapeDataString(id)}", ActivityBJson.Default.JsonObject, ct).ConfigureAwait(false);
        var rowsA = doc["rows"] as JsonArray ?? [];
        // String cells keep their raw value, and other values become their JSON text. For example,
        // the number 5 becomes "5", and a JSON null becomes "".
        var rows = rowsA.OfType<JsonObject>()
            .Select(r => r.ToDictionary(kv => kv.Key,
                kv => kv.Value is JsonValue v && v.GetValueKind() == JsonValueKind.String
                    ? v.GetValue<string>() : kv.Value?.ToJsonString() ?? ""))
            .ToList();
        var colsA = doc["columns"] as JsonArray ?? [];
        var cols = colsA.Select(x => x?.ToString() ?? "").Where(x => x.Length > 0).ToList();
        // When the server sends no columns, the first row's keys are used, so keys that appear
        // only in later rows are left out of CopyText.
        if (cols.Count == 0 && rows.Count > 0) cols = [.. rows[0].Keys];
        string kind = doc["kind"]?.ToString() ?? "";
        // meta.text wins when non-empty, then the first row's "value" cell. Otherwise Text stays
        // null and CopyText yields "".
        string? text = doc["meta"]?["text"]?.ToString() is { Length: > 0 } t ? t
            : rows.Count > 0 ? rows[0].GetValueOrDefault("value") : null;
        return new ListFull(
            doc["id"]?.ToString() ?? id, doc["title"]?.ToString() ?? "", kind,
            Int(doc["count"]), doc["created_at"]?.ToString(), cols, rows, text,
            doc["csv_url"]?.ToString());
    }

    /// <summary>The library's own search — title and kind, case-insensitive.</summary>
    public static IEnumerable<ListSummary> Filter(IEnumerable<ListSummary> all, string query, Func<string, string> kindLabel)
    {
        string q = query.Trim();
        // A blank query returns the input unchanged. Kinds match on their display label, not on
        // the raw kind.
        return q.Length == 0 ? all
            : all.Where(c => c.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || kindLabel(c.Kind).Contains(q, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>The row's "when it was saved" as local dd MMM HH:mm.</summary>
    public static string When(string? iso, CultureInfo culture)
    {
        // Strings without an offset are read as UTC. Null or unparsable input gives "".
        if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)) return "";
        // Removes the dots some cultures put in abbreviated month names, for example "mar."
        // becomes "mar".
        return d.ToLocalTime().ToString("dd MMM HH:mm", culture).Replace(".", "");
    }

    /// <summary>Counts as JSON integers or integer strings; anything else is 0.</summary>
    private static int Int(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<int>(out var i) ? i
            : int.TryParse(n?.ToString(), out var q) ? q : 0;
}
