/*
 * Holds the chat assistant's list of app screens as triples of key, label resource and path, built
 * once from a fixed head, the activity sections and a fixed tail. Context gives the model up to 90
 * 'key|localized label' lines. Target maps a key returned by the model, optionally followed by
 * '#id', back to a path.
 */
using Telronex.Core.Crm;
using Telronex.Core.I18n;

namespace Telronex.Core.Chat;

public static class ChatScreens
{
    /// <summary>
    /// Order matters here: Context takes the first 90 entries, and Target uses the first entry
    /// whose key matches.
    /// </summary>
    public static readonly (string Key, string Label, string Path)[] All = Build();

    public static List<string> Context(Lang lang) =>
        All.Take(90).Select(s => s.Key + "|" + Strings.Get(lang, s.Label)).ToList();

    public static string? Target(string value)
    {
        var v = value.Trim().ToLowerInvariant();
        var hash = v.IndexOf('#');
        var key = hash >= 0 ? v[..hash] : v;
        var id = hash >= 0 ? v[(hash + 1)..] : "";

        if (Aliases.TryGetValue(key, out var alias)) key = alias;
        var scr = All.FirstOrDefault(s => s.Key == key);
        if (scr.Key == null) return null;

        // Example: 'CRM_Leads#42' is lowercased to crm_leads and aliased to leads. If leads is a
        // screen, the result is /activity/leads/42. An id that is empty, longer than 18 characters
        // or not all ASCII digits falls back to the screen's own path.
        if (id.Length is > 0 and <= 18 && id.All(char.IsAsciiDigit) && Records.TryGetValue(key, out var section))
            return section + "/" + id;

        return scr.Path;
    }

    private static readonly Dictionary<string, string> Records = new()
    {
        ["leads"]    = "/activity/leads",
        ["contacts"] = "/activity/contacts",
        ["agenda"]   = "/activity/bookings",
        ["calendar"] = "/activity/events",
        ["meetings"] = "/reunioes",
        ["sales"]    = "/activity/sales",
        ["tasks"]    = "/activity/tasks",
    };

    private static readonly Dictionary<string, string> Aliases = new()
    {
        ["crm_leads"] = "leads", ["crm_events"] = "calendar", ["events"] = "calendar",
        ["bookings"] = "agenda", ["agendamentos"] = "agenda", ["crm_bookings"] = "agenda",
        ["crm_sales"] = "sales", ["crm_tasks"] = "tasks", ["reunioes"] = "meetings",
    };

    private static (string, string, string)[] Build()
    {
        var list = new List<(string, string, string)>
        {
            ("dashboard", "nav.dashboard", "/dashboard"),
            ("activity",  "cm.n_activity", "/activity"),
        };

        foreach (var (id, _, lbl, slug) in ActivityNav.Sections)
        {
            // Skipped because dashboard is already added above with its own label and path.
            if (id == "dashboard") continue;
            list.Add((id, lbl, slug == null ? "/activity/" + id : "/" + slug));
        }

        list.AddRange(new[]
        {
            ("ai",          "cm.n_profile",      "/profile"),
            ("brain",       "cm.n_brain",        "/brain"),
            ("connectors",  "cm.n_integrations", "/integrations"),
            ("kits",        "cm.n_kits",         "/kits"),
            ("billing",     "cm.n_billing",      "/billing"),
            ("account",     "cm.n_settings",     "/account"),
            ("app_settings","chat.screen.app_settings",     "settings"),
            ("gallery",     "cm.lib.title",      "gallery"),
        });

        return list.ToArray();
    }
}
