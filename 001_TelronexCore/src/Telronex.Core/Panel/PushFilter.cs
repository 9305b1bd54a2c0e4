using Telronex.Core.Account;
using Telronex.Core.Api;

namespace Telronex.Core.Panel;

/// <summary>
/// Hides notifications the push preferences switch off. WhatsApp decides by id prefix;
/// booking / agenda / reminder / sale / goal / message decide by their event flag; an
/// unknown type never hides.
/// </summary>
public sealed class PushFilter
{
    private readonly TelronexApi _api;
    private NotifChannel? _push;
    /// <summary>
    /// MinValue makes the first RefreshAsync always fetch.
    /// </summary>
    private DateTime _at = DateTime.MinValue;

    public PushFilter(TelronexApi api) => _api = api;

    private static readonly Dictionary<string, string> Kinds = new()
    {
        ["booking"] = "booking",
        ["agenda"] = "reminder",
        ["reminder"] = "reminder",
        ["sale"] = "sale",
        ["goal"] = "goal",
        ["message"] = "message",
    };

    /// <summary>
    /// Refresh the prefs at most every 5 minutes; a failure keeps the last.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        if (DateTime.UtcNow - _at < TimeSpan.FromMinutes(5)) return;
        // Stamped before the request, so a failed fetch also waits five minutes before the next
        // try.
        _at = DateTime.UtcNow;
        try
        {
            var prefs = await new AccountService(_api, () => null, null).NotificationsAsync(ct).ConfigureAwait(false);
            // No "push" channel leaves null, which allows every notification.
            _push = prefs.Channels?.GetValueOrDefault("push");
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { }
    }

    public bool Allowed(NotifItem it) => Allowed(it, _push);

    /// <summary>
    /// The verdict against an explicit push-prefs snapshot; no snapshot allows everything.
    /// </summary>
    public static bool Allowed(NotifItem it, NotifChannel? push)
    {
        if (push == null) return true;
        var id = it.Id ?? "";
        // The id prefix wins over Kind; the Kind lookup is case-sensitive.
        var evt = id.StartsWith("m_", StringComparison.Ordinal) ? "message"
            : id.StartsWith("b_", StringComparison.Ordinal) ? "booking"
            : it.Kind != null && Kinds.TryGetValue(it.Kind, out var e) ? e : null;
        // For a known type, push switched off, no event map or a missing flag all hide it.
        return evt == null ? true : (push.On && push.Events != null && push.Events.GetValueOrDefault(evt));
    }
}
