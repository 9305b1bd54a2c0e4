using System.Text.Json.Nodes;
using Telronex.Core.Api;

namespace Telronex.Core.Crm;

/// <summary>The agenda's wire ops — the range read, the availability preview and
/// the tip-off. Each method owns its own path, verb and decoding.</summary>
public sealed class AgendaApi(TelronexApi api)
{
    /// <summary>
    /// Every query value passes through here so spaces, &amp; and = in a search cannot split the
    /// query string; a null is sent as an empty value rather than omitted.
    /// </summary>
    static string Q(string s) => Uri.EscapeDataString(s ?? "");

    /// <summary>Everything in a day range — the month grid sends a range covering
    /// its padding days, so one call fills every visible cell.</summary>
    public Task<JsonObject> RangeAsync(DateTime start, DateTime end,
        string kind, string q, CancellationToken ct = default) =>
        api.GetAsync<JsonObject>(
            $"api/crm/agenda?start={ActivityBText.Ymd(start)}&end={ActivityBText.Ymd(end)}"
            + $"&kind={Q(kind)}&q={Q(q)}", ActivityBJson.Default.JsonObject, ct);

    /// <summary>The availability preview for the coming days.</summary>
    public async Task<AgendaFree> FreeAsync(int days, CancellationToken ct = default) =>
        AgendaFree.From(await api.GetAsync<JsonObject>(
            $"api/crm/availability/preview?days={days}",
            ActivityBJson.Default.JsonObject, ct).ConfigureAwait(false));

    /// <summary>Posts the availability tip-off; the response is not used.</summary>
    public Task TipOffAsync(CancellationToken ct = default) =>
        api.PostJsonAsync<JsonObject>("api/crm/availability/tip-off",
            new JsonObject(), ActivityBJson.Default.JsonObject, ct);
}
