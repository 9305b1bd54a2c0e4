using System.Text.Json.Serialization;
using Telronex.Core.Api;

namespace Telronex.Core.Panel;

/// <summary>One notification of the panel's bell.</summary>
public sealed record NotifItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("body")] string? Body,
    [property: JsonPropertyName("kind")] string? Kind,
    [property: JsonPropertyName("channel")] string? Channel,
    [property: JsonPropertyName("url")] string? Url,
    [property: JsonPropertyName("ts")] long Ts);

/// <summary><c>GET api/ui/notif-summary</c>: the newest notifications (all with <c>full=1</c>) and the unread count.</summary>
public sealed record NotifSummary(
    [property: JsonPropertyName("items")] List<NotifItem> Items,
    [property: JsonPropertyName("unread")] int? Unread = null);

/// <summary>Where a tapped notification lands.</summary>
public enum NotifTargetKind
{
    /// <summary>Shown on its own (title, body, date).</summary>
    Detail,
    /// <summary>A page of the app, with an optional path inside it.</summary>
    Page,
    /// <summary>A link outside the app, for the browser.</summary>
    External,
    /// <summary>A task of a conversation.</summary>
    Task,
    /// <summary>A conversation, opened in the composer.</summary>
    Conversation,
}

/// <summary>
/// Polls the notification summary: counts the unread and hands out each notification newer than
/// <see cref="SeenUntil"/> once. <see cref="SeenUntil"/> (a unix time) is kept by the caller between runs.
/// </summary>
public sealed class NotificationFeed(TelronexApi api, long seenUntil)
{
    private readonly PanelService _panel = new(api);

    /// <summary>Timestamp of the newest notification already handed out.</summary>
    public long SeenUntil { get; private set; } = seenUntil;

    /// <summary>Unread notifications at the last poll.</summary>
    public int Unread { get; private set; }

    /// <summary>The notifications that arrived since the last poll, oldest first.</summary>
    public async Task<List<NotifItem>> PollAsync(CancellationToken ct = default)
    {
        var summary = await _panel.NotificationsAsync(false, ct).ConfigureAwait(false);
        // The summary's items can still be null when the JSON leaves them out.
        var items = summary.Items ?? [];
        // When the server sends no unread count, every returned item counts as unread.
        Unread = summary.Unread ?? items.Count;
        // Only items strictly newer than SeenUntil pass, so an item with the same timestamp as one
        // already handed out is never handed out. Sorting oldest first makes the last item the
        // newest.
        var fresh = items.Where(i => i.Ts > SeenUntil).OrderBy(i => i.Ts).ToList();
        // SeenUntil only moves forward and stays put on an empty poll. The caller keeps it so a
        // restart does not hand items out again.
        if (fresh.Count > 0) SeenUntil = fresh[^1].Ts;
        return fresh;
    }
}
