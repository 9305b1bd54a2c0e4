using Telronex.Core.Api;
using Telronex.Core.Chat;

namespace Telronex.Core.Crm;

/// <summary>The activity page's sections: the rail (key, icon, label key, and the page it opens instead
/// of a section), paths to sections, and the badge counts.</summary>
public static class ActivityNav
{
    public static readonly (string Key, string Icon, string Label, string? Page)[] Sections =
    [
        ("dashboard", "\uF201", "cm.n_dashboard", null),
        ("conversations", "\uF086", "cm.n_conversations", null),
        ("leads", "\uF0B0", "cm.n_leads", null),
        ("contacts", "\uF2BB", "cm.n_contacts", null),
        ("agenda", "\uF274", "cm.n_agenda", null),
        ("calendar", "\uF133", "cm.n_calendar", null),
        ("tasks", "\uF0AE", "cm.n_tasks", null),
        ("sales", "\uF81D", "cm.n_sales", null),
        ("automations", "\uF544", "cm.n_automations", null),
        ("meetings", "\uF590", "cm.n_meetings", "reunioes"),
    ];

    /// <summary>"/activity/{section}/{rest}" → (section, rest). Bookings, events and services live in the
    /// agenda; no section is the dashboard.</summary>
    public static (string Key, string? Tail) Parse(string? path)
    {
        var p = (path ?? "").Trim();
        var query = "";
        var q = p.IndexOf('?');
        if (q >= 0) { query = p[q..]; p = p[..q]; }
        var parts = p.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (parts.Count > 0 && parts[0] == "activity") parts.RemoveAt(0);
        if (parts.Count == 0) return ("dashboard", query.Length > 0 ? query : null);
        var key = parts[0];
        if (key is "bookings" or "events" or "services") return ("agenda", string.Join('/', parts) + query);
        if (key != "clients" && !Sections.Any(s => s.Key == key && s.Page == null)) return ("dashboard", null);
        var rest = string.Join('/', parts.Skip(1)) + query;
        return (key, rest.Length > 0 ? rest : null);
    }

    /// <summary>The badge counts (api/crm/dashboard).</summary>
    public static async Task<Counts?> CountsAsync(TelronexApi api, CancellationToken ct = default) =>
        (await api.GetAsync("api/crm/dashboard", CoreJson.Default.Dashboard, ct).ConfigureAwait(false)).Counts;

    /// <summary>A section's badge; null for a section without one.</summary>
    public static int? Count(Counts counts, string key) => key switch
    {
        "agenda" => counts.Agenda,
        "tasks" => counts.Tasks,
        "automations" => counts.Automations,
        "calendar" => counts.Calendar7,
        "conversations" => counts.Conversations,
        _ => null,
    };
}
