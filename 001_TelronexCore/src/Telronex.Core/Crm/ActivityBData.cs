using System.Globalization;
using System.Text.Json.Nodes;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Crm;

/// <summary>
/// The Activity-B family's view of the API.  The family models are
/// dynamically shaped — field catalogs, shapes — so they travel as
/// nodes and the typed work is in small mapping helpers.
/// </summary>
public sealed class ActivityBData
{
    private readonly TelronexApi _api;

    public ActivityBData(TelronexApi api, Lang lang)
    {
        _api = api;
        Lang = lang;
    }

    public Lang Lang { get; }

    /// <summary>
    /// Null is sent as an empty value, never as the text "null".
    /// </summary>
    private static string Q(string s)
        => Uri.EscapeDataString(s ?? "");

    // ---------------------------------------------------------------- reads

    public Task<JsonObject> GetAsync(string path, CancellationToken ct = default)
        => _api.GetAsync<JsonObject>(path, ActivityBJson.Default.JsonObject, ct);

    public Task<JsonObject> AgendaAsync(int page, string kind, string q, CancellationToken ct = default)
        => GetAsync($"api/crm/agenda?page={page}&when=upcoming&kind={Q(kind)}&q={Q(q)}", ct);

    public Task<JsonObject> BookingsAsync(
        int page, string period, string q, string status, CancellationToken ct = default)
        => GetAsync(
            $"api/crm/bookings?page={page}&period={Q(period)}&q={Q(q)}&status={Q(status)}" +
            (status == "upcoming" ? "&upcoming=1" : ""), ct);

    public Task<JsonObject> EventsAsync(int page, string when, string q, CancellationToken ct = default)
        => GetAsync($"api/crm/events?page={page}&when={Q(string.IsNullOrEmpty(when) ? "upcoming" : when)}&q={Q(q)}", ct);

    public Task<JsonObject> ServicesAsync(CancellationToken ct = default)
        => GetAsync("api/crm/services", ct);

    public Task<JsonObject> SalesAsync(int page, string period, string stage, string q,
        CancellationToken ct = default)
        => GetAsync($"api/crm/sales?page={page}&period={Q(period)}&stage={Q(stage)}&q={Q(q)}", ct);

    public Task<JsonObject> CalendarAsync(DateTime start, DateTime end, CancellationToken ct = default)
        => GetAsync("api/crm/calendar?start=" + ActivityBText.Ymd(start) + "&end=" + ActivityBText.Ymd(end), ct);

    /// <summary>
    /// Every page of /tasks (at most 40), with the native tasks alongside.
    /// </summary>
    public async Task<(List<JsonObject> Items, List<JsonObject> Native)> AllTasksAsync(
        CancellationToken ct = default)
    {
        var first = await GetAsync("api/crm/tasks?status=all&page=1", ct).ConfigureAwait(false);
        var items = Objects(first["items"]);
        // A missing "pages" counts as one page and more than 40 is capped at 40. Math.Max keeps
        // the range empty when pages is zero or negative, so pages = 3 fetches pages 2 and 3 and
        // pages = 0 fetches nothing more.
        int pages = Math.Min(Int(first, "pages") ?? 1, 40);
        // The other pages are fetched in parallel, and WhenAll returns them in request order, so
        // the items stay in page order.
        var rest = await Task.WhenAll(
            Enumerable.Range(2, Math.Max(0, pages - 1))
                .Select(p => GetAsync($"api/crm/tasks?status=all&page={p}", ct))).ConfigureAwait(false);
        foreach (var r in rest) items.AddRange(Objects(r["items"]));
        // Native tasks are read from the first page only.
        return (items, Objects(first["telronex_tasks"]));
    }

    /// <summary>
    /// Every lead with an id, even the blank ones — an activity record
    /// may point at any lead.
    /// </summary>
    private List<LeadOption>? _leads;

    public async Task<IReadOnlyList<LeadOption>> LeadsAsync(bool fresh = false,
        CancellationToken ct = default)
    {
        // The list is cached after the first load, and fresh forces a reload.
        if (_leads != null && !fresh) return _leads;

        try
        {
            var r = await GetAsync("api/crm/leads/options", ct).ConfigureAwait(false);
            // Rows whose id is missing or zero are dropped, so no option has Id 0.
            _leads = Objects(r["items"])
                .Select(l => new LeadOption(
                    Long(l, "id") ?? 0, Str(l, "name"), Str(l, "company"), Str(l, "email")))
                .Where(l => l.Id != 0)
                .ToList();
        }
        catch (ApiException)
        {
            // A failed load caches an empty list, so later calls without fresh return it empty.
            // Errors other than ApiException propagate and leave the cache as it was.
            _leads = new List<LeadOption>();
        }
        return _leads;
    }

    /// <summary>
    /// The display name for a stored lead id, or empty when the option
    /// list does not know it.
    /// </summary>
    public string LeadName(string id) =>
        _leads?.FirstOrDefault(
            l => l.Id.ToString(CultureInfo.InvariantCulture) == id)?.Name ?? "";

    /// <summary>
    /// The picker's options: named leads only (a name that is nothing
    /// but a phone number is no good to anyone choosing), with the
    /// current lead kept in view at the top when it was left out.
    /// </summary>
    public IReadOnlyList<(string Value, string Label)> LeadChoices(string current)
    {
        var all = _leads ?? new List<LeadOption>();
        // Names made only of digits with an optional leading "+" and spaces, dots or dashes (such
        // as "+55 11 9999-0000") are left out.
        var named = all.Where(l => l.Name.Length > 0
                && !System.Text.RegularExpressions.Regex.IsMatch(l.Name, "^\\+?\\d[\\d .-]*$"))
            .ToList();
        var now = all.FirstOrDefault(l => l.Id.ToString(CultureInfo.InvariantCulture) == current);
        // The current lead is kept even when its name is blank or phone-like, so the picker can
        // still show what is stored.
        if (now != null && !named.Contains(now)) named.Insert(0, now);
        // The first choice, with an empty value, stands for no lead.
        var pairs = new List<(string, string)> { ("", "-") };
        pairs.AddRange(named.Select(l => (
            l.Id.ToString(CultureInfo.InvariantCulture),
            l.Name + (l.Company.Length > 0 ? " · " + l.Company : ""))));
        return pairs.AsReadOnly();
    }

    public Task<JsonObject> RecordAsync(string kind, long id, CancellationToken ct = default)
        => GetAsync($"api/crm/{kind}/{id}", ct);

    public Task<JsonObject> CreateAsync(string kind, JsonObject body,
        CancellationToken ct = default)
        => _api.PostJsonAsync<JsonObject>($"api/crm/{kind}", body, ActivityBJson.Default.JsonObject, ct);

    public Task<JsonObject> UpdateAsync(string kind, long id, JsonObject body,
        CancellationToken ct = default)
        => _api.PutJsonAsync<JsonObject>($"api/crm/{kind}/{id}", body, ActivityBJson.Default.JsonObject, ct);

    public Task DeleteAsync(string kind, long id, CancellationToken ct = default)
        => _api.DeleteAsync($"api/crm/{kind}/{id}", ct);

    public async Task<string> BookingSummaryAsync(long id, string lang,
        CancellationToken ct = default)
    {
        var r = await _api.PostJsonAsync<JsonObject>(
            $"api/crm/bookings/{id}/summary?lang={lang}", new JsonObject(),
            ActivityBJson.Default.JsonObject, ct).ConfigureAwait(false);
        return Str(r, "summary");
    }

    /// <summary>
    /// Description, goals, fields and an image, extracted into a
    /// service's catalog by the service.  <paramref name="current"/> is
    /// the whole catalog, so the answer knows what the service already
    /// says.  Returns the proposed catalog — never saved from here; the
    /// editor decides what it keeps.
    /// </summary>
    public async Task<JsonObject> AiFillAsync(string section, string text,
        JsonObject? current, string? image = null, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["section"] = section,
            ["text"] = text,
            ["lang"] = Lang == Lang.Br ? "pt" : Strings.Code(Lang),
            ["current"] = current,
            ["attachments"] = image == null ? new JsonArray()
                : new JsonArray { new JsonObject { ["type"] = "image", ["data_url"] = image } },
        };
        var r = await _api.PostJsonAsync<JsonObject>("api/crm/ai-fill", body,
            ActivityBJson.Default.JsonObject, ct).ConfigureAwait(false);
        // A reply without a "fields" object gives an empty catalog.
        return r["fields"] as JsonObject ?? new JsonObject();
    }

    /// <summary>
    /// Asks for task suggestions now instead of waiting for the next
    /// scheduled run.  Returns how many were made.
    /// </summary>
    public async Task<int> SuggestTasksAsync(CancellationToken ct = default)
    {
        var r = await _api.PostJsonAsync<JsonObject>(
            "api/crm/tasks/suggest-now", new JsonObject(),
            ActivityBJson.Default.JsonObject, ct).ConfigureAwait(false);
        // A reply without "made" counts as 0.
        return Int(r, "made") ?? 0;
    }

    /// <summary>
    /// The CSV, exactly as pulled from the site.  Bytes, not a string,
    /// so a byte-order mark and the encoding survive untouched.
    /// </summary>
    public Task<byte[]> ExportAsync(string kind, CancellationToken ct = default)
        => _api.GetBytesAsync("api/crm/export.csv?kind=" + Q(kind), ct);

    // ----------------------------------------------------------- routines

    public Task<JsonObject> AutomationsAsync(CancellationToken ct = default)
        => GetAsync("api/automations?lang=" + Strings.Code(Lang), ct);

    public Task AutomationActAsync(string kind, long id, string action,
        CancellationToken ct = default)
        => _api.PostJsonAsync<JsonObject>(
            $"api/automations/{Q(kind)}/{id}/{action}", new JsonObject(),
            ActivityBJson.Default.JsonObject, ct);

    /// <summary>POST for a new routine, PUT for an edited one — the
    /// same row, so what was already there is not made a second time.</summary>
    public Task<JsonObject> SaveAutomationAsync(long id, JsonObject body,
        CancellationToken ct = default)
    {
        // An id of zero or less means the routine has not been saved yet.
        if (id <= 0)
            return _api.PostJsonAsync<JsonObject>("api/automations", body,
                ActivityBJson.Default.JsonObject, ct);
        return _api.PutJsonAsync<JsonObject>($"api/automations/routine/{id}", body,
            ActivityBJson.Default.JsonObject, ct);
    }

    /// <summary>POST for a new reply, PUT for an edited one.</summary>
    public Task<JsonObject> SaveTopicReplyAsync(long id, JsonObject body,
        CancellationToken ct = default)
    {
        // An id of zero or less means the reply has not been saved yet.
        if (id <= 0)
            return _api.PostJsonAsync<JsonObject>("api/automations/topic", body,
                ActivityBJson.Default.JsonObject, ct);
        return _api.PutJsonAsync<JsonObject>($"api/automations/topic/{id}", body,
            ActivityBJson.Default.JsonObject, ct);
    }

    // ------------------------------------------------------------ mapping

    public static List<JsonObject> Objects(JsonNode? n)
        => n is JsonArray a ? a.OfType<JsonObject>().ToList() : new List<JsonObject>();

    /// <summary>
    /// The value as text: a string as it is, a boolean as "true" or
    /// "false", an integer exactly as written, and any other number as
    /// the round-trip form of the double the text names.  Anything
    /// else is empty.
    /// </summary>
    public static string Str(JsonObject? o, string key)
    {
        // A missing key, a JSON null, an object or an array all give "".
        if (o?[key] is not JsonValue v) return "";
        switch (v.GetValueKind())
        {
            case System.Text.Json.JsonValueKind.String: return v.GetValue<string>();
            case System.Text.Json.JsonValueKind.Number: return JsNumber(v.ToJsonString());
            case System.Text.Json.JsonValueKind.True: return "true";
            case System.Text.Json.JsonValueKind.False: return "false";
            default: return "";
        }
    }

    private static string JsNumber(string raw)
    {
        // Integers go back exactly as written, so a long id is not rounded through a double.
        if (raw.IndexOfAny(new[] { '.', 'e', 'E' }) < 0)
            return raw;
        // Other numbers are normalised, so "1.50" gives "1.5" and "1e3" gives "1000". Text that
        // does not parse stays as it arrived.
        return !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
            ? raw
            : d.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>A JSON number or numeric string; null when neither,
    /// plus the conversion helpers.</summary>
    public static double? Num(JsonObject? o, string key)
    {
        if (o?[key] is not JsonValue v) return null;
        // A JSON number is parsed from its raw text and a string from its contents, so both 12 and
        // "12" give 12.0. Booleans reach TryParse as "true" and "false" and fail, giving null.
        string t = v.GetValueKind() == System.Text.Json.JsonValueKind.Number
            ? v.ToJsonString() : Str(o, key);
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : null;
    }

    /// <summary>
    /// Unlike Num, anything that is not a number or numeric string gives 0, not null.
    /// </summary>
    public static double NumOf(JsonNode? n)
        => n is JsonValue v && double.TryParse(
            v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString(),
            NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;

    /// <summary>
    /// The fraction is dropped toward zero, so 2.9 gives 2 and -2.9 gives -2.
    /// </summary>
    public static long? Long(JsonObject o, string key)
        => Num(o, key) is double d ? (long)d : (long?)null;

    public static int? Int(JsonObject o, string key)
        => Num(o, key) is double d ? (int)d : (int?)null;

    /// <summary>
    /// Only a JSON true counts. The string "true" or the number 1 gives false.
    /// </summary>
    public static bool Bool(JsonObject o, string key)
        => o?[key] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.True;
}
