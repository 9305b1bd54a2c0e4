using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Telronex.Core.Crm;

/// <summary>Thin wrapper over the <c>api/crm/availability*</c> endpoints.</summary>
public sealed class AvailabilityService
{
    /// <summary>
    /// Relative path; the preview and types endpoints are built by appending to it.
    /// </summary>
    private const string Root = "api/crm/availability";

    public AvailabilityService(Api.TelronexApi api) => cns = api;

    /// <summary>The current booking-page config and state.</summary>
    public Task<AvState> GetAsync(CancellationToken ct = default) =>
        cns.GetAsync(Root, AvailabilityJson.Default.AvState, ct);

    /// <summary>The single editable object — save replaces it whole.</summary>
    public Task<AvState> SaveAsync(AvCfg cfg, CancellationToken ct = default) =>
        cns.PutAsync(Root, new AvPut(cfg), AvailabilityJson.Default.AvPut,
            AvailabilityJson.Default.AvState, ct);

    /// <summary>Preview of the free windows per day for the next
    /// <paramref name="days"/> days.</summary>
    public Task<AvPreview> PreviewAsync(int days = 14, CancellationToken ct = default) =>
        cns.GetAsync($"{Root}/preview?days={days.ToString(CultureInfo.InvariantCulture)}",
            AvailabilityJson.Default.AvPreview, ct);

    private Api.TelronexApi cns;
    /// <summary>
    /// Empty until TypesAsync first completes, so reads before then see no providers rather than
    /// null.
    /// </summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, bool> Calls { get; private set; } = new Dictionary<string, bool>();

    /// <summary>The event types + which call providers are configured.
    /// Also caches <see cref="Calls"/>.</summary>
    public async Task<List<EventType>> TypesAsync(CancellationToken ct = default)
    {
        // ConfigureAwait(false) means the Calls assignment below may run off the caller's
        // synchronization context.
        EventTypesOut r = await cns.GetAsync($"{Root}/types",
                    AvailabilityJson.Default.EventTypesOut, ct).ConfigureAwait(false);
        // A missing calls map becomes empty, so Calls is never null. Each fetch replaces the whole
        // map rather than merging into it.
        Calls = r.Calls ?? new Dictionary<string, bool>();
        // A missing item list comes back as an empty list, never null.
        return r.Items ?? new List<EventType>();
    }

    /// <summary>The provider app name for a location kind; null when there
    /// is none.</summary>
    static public string CallApp(string locKind) => locKind == "zoom"
        ? "Zoom" : locKind == "teams" ? "Microsoft Teams" : null;

    /// <summary>
    /// Every kind other than "zoom", null and unknown kinds included, yields "microsoft-teams".
    /// Unlike CallApp, this never returns null.
    /// </summary>
    static public string CallSlug(string locKind) =>
        locKind == "zoom" ? "zoom" : "microsoft-teams";


    /// <summary>Taken-slot source (`calls[src]`) → the i18n key of
    /// its chip: meeting→tk_meet, booked→tk_book, event→tk_ev; "" → no
    /// chip (a plain calendar event, unlabelled); null → unknown source
    /// → no chip.</summary>
    public static string TakenKey(string source) => source switch
    {
        "meeting" => "tk_meet",
        "booked" => "tk_book",
        "event" => "tk_ev",
        "calendar" or "" or null => "",
        _ => null    // unknown source → no chip at all
    };
    /// <summary>Add (id ≤ 0) or edit an event type.</summary>
    public Task<EventType> SaveTypeAsync(EventType t, CancellationToken ct = default) =>
        t.Id <= 0
            ? cns.PostAsync($"{Root}/types", Availability.Body(t), AvailabilityJson.Default.EventTypeBody, AvailabilityJson.Default.EventType, ct)
            : cns.PutAsync($"{Root}/types/{t.Id.ToString(CultureInfo.InvariantCulture)}", Availability.Body(t), AvailabilityJson.Default.EventTypeBody, AvailabilityJson.Default.EventType, ct);

    /// <summary>Delete an event type.</summary>
    public Task DeleteTypeAsync(long id, CancellationToken ct = default) =>
        cns.DeleteAsync($"{Root}/types/{id.ToString(CultureInfo.InvariantCulture)}", ct);
}
