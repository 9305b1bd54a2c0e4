/*
 * Immutable records that carry connector panel data, with their JSON keys fixed by attributes.
 * MetaEsLink chooses which credential tabs to show from its links and connection status, and maps
 * a tab to its step keys. ConnNotif filters a connector's events by a channel's allowed list and
 * gives a default for channels it does not have.
 */
using System.Text.Json.Serialization;
using Telronex.Core.I18n;

namespace Telronex.Core.Connectors;

// Connector panel view shapes: service facts in the structured form the JSON contract carries
// for each section. No I/O, no Db.

public sealed record MetaEsLink(
    [property: JsonPropertyName("url")] string? Url,
    [property: JsonPropertyName("state")] string? State,
    [property: JsonPropertyName("status")] MetaEsStatus? Status,
    [property: JsonPropertyName("coexist_url")] string? CoexistUrl = null)
{
    /// <summary>Credentials tabs to render for the current state (empty while connected).</summary>
    public IReadOnlyList<string> Tabs()
    {
        // A null Status counts as not connected, so tabs are still built from the links.
        if (Status?.Connected == true) return [];
        var tabs = new List<string>();
        // The order is fixed as coex, new, qr. For example, only Url set gives ["new","qr"], and
        // both links set give ["coex","new","qr"].
        if (!string.IsNullOrEmpty(CoexistUrl)) tabs.Add("coex");
        if (!string.IsNullOrEmpty(Url)) tabs.Add("new");
        // "qr" is added only after at least one link exists, so no links means no tabs at all.
        if (tabs.Count == 0) return [];
        tabs.Add("qr");
        return tabs;
    }

    /// <summary>Ordered 1..4 step keys for a tab.</summary>
    public static string[] Steps(string tab) => tab switch
    {
        "coex" => ["conn.wa_sc_1", "conn.wa_sc_2", "conn.wa_sc_3", "conn.wa_sc_4"],
        "new"  => ["conn.wa_sn_1", "conn.wa_sn_2", "conn.wa_sn_3", "conn.wa_sn_4"],
        _      => null!,
    };
}

public sealed record ChannelCollect(
    [property: JsonPropertyName("channel")] string? Channel,
    [property: JsonPropertyName("fields")] List<string>? Fields,
    [property: JsonPropertyName("collect")] Dictionary<string, bool>? Collect);

public sealed record ConnNotifChannel(
    [property: JsonPropertyName("on")] bool On,
    [property: JsonPropertyName("events")] Dictionary<string, bool>? Events);

public sealed record ConnNotif(
    [property: JsonPropertyName("channels")] Dictionary<string, ConnNotifChannel>? Channels,
    [property: JsonPropertyName("available")] Dictionary<string, List<string>>? Available,
    [property: JsonPropertyName("connector_events")] Dictionary<string, List<string>>? ConnectorEvents,
    [property: JsonPropertyName("labels")] Dictionary<string, Dictionary<string, string>>? Labels,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("push_devices")] int PushDevices,
    [property: JsonPropertyName("sms_phone")] string? SmsPhone,
    [property: JsonPropertyName("sms_ready")] bool SmsReady)
{
    /// <summary>A connector's notification-worthy events ∩ a channel's vocabulary.</summary>
    public List<string> Events(string slug, string channel)
    {
        // A missing dictionary or key falls back to an empty list, so the result is simply empty
        // rather than an error.
        var events = ConnectorEvents is not null && ConnectorEvents.TryGetValue(slug, out var e) ? e : [];
        var pool = Available is not null && Available.TryGetValue(channel, out var p) ? p : [];
        // The result keeps the channel pool's order. For example, pool [a,b,c] and events [c,a]
        // give [a,c].
        return pool.Where(events.Contains).ToList();
    }

    /// <summary>
    /// An unknown channel gets a new switched-off entry with no events, and that entry is not
    /// stored back into Channels.
    /// </summary>
    public ConnNotifChannel Channel(string ch) =>
        Channels is not null && Channels.TryGetValue(ch, out var c) ? c : new ConnNotifChannel(false, null);
}

internal sealed record SavedOut(
    [property: JsonPropertyName("saved")] List<string> Saved,
    [property: JsonPropertyName("plain")] Dictionary<string, string>? Plain);

internal sealed record RevealOut([property: JsonPropertyName("value")] string Value);
