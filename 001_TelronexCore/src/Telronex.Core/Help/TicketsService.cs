using System.Text.Json.Nodes;
using Telronex.Core.Api;

namespace Telronex.Core.Help;

/// <summary>
/// Support tickets over the app API: list / read / open / reply.
/// </summary>
public sealed class TicketsService
{
    private readonly TelronexApi _api;

    public TicketsService(TelronexApi api) => _api = api;

    /// <summary>
    /// A reply without a "tickets" array gives an empty list rather than null.
    /// </summary>
    public async Task<List<Ticket>> ListAsync(CancellationToken ct = default)
        => (await _api.GetAsync("api/tickets", TicketJson.Default.TicketList, ct).ConfigureAwait(false))
           .Tickets ?? new List<Ticket>();

    /// <summary>Read one ticket; null when it doesn't exist / isn't yours (404).</summary>
    public async Task<Ticket?> GetAsync(string id, CancellationToken ct = default)
    {
        try
        {
            // The id is escaped, so a "/" or "?" inside it stays part of one path segment.
            var env = await _api
                .GetAsync("api/tickets/" + Uri.EscapeDataString(id), TicketJson.Default.TicketOne, ct)
                .ConfigureAwait(false);
            return env.Ticket;
        }
        catch (ApiException ex) when (ex.Status == System.Net.HttpStatusCode.NotFound)
        {
            // Only 404 becomes null; every other status and error still throws.
            return null;
        }
    }

    /// <summary>
    /// Client-side validation (subject 1..255 after trim, body ≥5) so the UI
    /// can gate without a round-trip.
    /// </summary>
    public static bool Valid(string subject, string body)
        => subject.Trim().Length is > 0 and <= SubjectMax && body.Trim().Length >= BodyMin;

    /// <summary>
    /// Lengths are counted after Trim, matching what CreateAsync sends. For example, "  abcd  "
    /// trims to 4 characters and fails BodyMin of 5.
    /// </summary>
    public const int SubjectMax = 255;
    public const int BodyMin = 5;

    /// <summary>The known category/priority sets; anything else is sent as
    /// "other"/"normal".</summary>
    public static readonly string[] Categories = ["technical", "billing", "integrations", "account", "other"];
    /// <summary>
    /// Contains is ordinal and case-sensitive, so "High" is not matched and is sent as "normal".
    /// </summary>
    public static readonly string[] Priorities = ["low", "normal", "high", "urgent"];

    /// <summary>
    /// Open a ticket with a category + priority; an unknown category/priority
    /// is replaced by the defaults.
    /// </summary>
    public Task CreateAsync(string subject, string body, string category, string priority,
        CancellationToken ct = default)
        => _api.PostJsonAsync("api/tickets", new JsonObject
        {
            ["subject"] = subject.Trim(),
            ["body"] = body.Trim(),
            ["category"] = Categories.Contains(category) ? category : "other",
            ["priority"] = Priorities.Contains(priority) ? priority : "normal",
        }, TicketJson.Default.JsonElement, ct);

    /// <summary>Add a message to a ticket.</summary>
    public Task ReplyAsync(string id, string body, CancellationToken ct = default)
        => _api.PostJsonAsync("api/tickets/" + Uri.EscapeDataString(id) + "/reply",
            new JsonObject { ["body"] = body.Trim() }, TicketJson.Default.JsonElement, ct);
}
