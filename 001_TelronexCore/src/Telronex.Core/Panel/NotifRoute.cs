/*
 * Turns a notification's link into a NotifTarget that says which panel page, task or outside URL a
 * tap should open. Map normalises the link into path segments plus a query string, strips leading
 * "panel" and language segments, and picks a target from the first remaining segment; some aliases
 * re-enter Map under "/activity/". Query supplies the parsed parameters, Meetings builds the
 * meeting targets, and WebLink supplies the absolute URL kept on Detail targets. FromJson and
 * WebLink can also be called on their own.
 */
using System.Text.Json;
using Telronex.Core.I18n;

namespace Telronex.Core.Panel;

/// <summary>Where a tapped API notification should land — mirrors the web app's notif-route.ts.</summary>
public static class NotifRoute
{
    /// <summary>
    /// Language segments stripped from the front of a path, alongside the codes from
    /// Strings.Languages; matching ignores case.
    /// </summary>
    private static readonly HashSet<string> Langs = new(StringComparer.OrdinalIgnoreCase) { "pt", "br", "en", "es", "pt-pt", "pt-br", "en-us", "es-es" };

    public static NotifTarget Map(string url)
    {
        // A blank link gives a Detail target with every field null.
        if (string.IsNullOrWhiteSpace(url)) return new NotifTarget(NotifTargetKind.Detail, null, null, null);
        var raw = url.Trim();

        string path;
        string query = "";
        if (Uri.TryCreate(raw, UriKind.Absolute, out var abs) && abs.Scheme is "http" or "https")
        {
            // An http(s) link on another host whose authority also differs from the API's base
            // leaves the panel entirely, as an External target.
            if (!abs.Host.EndsWith("telronex.com", StringComparison.OrdinalIgnoreCase) && abs.Authority != Api.TelronexApi.BaseUri.Authority)
                return new NotifTarget(NotifTargetKind.External, null, null, abs.ToString());
            path = abs.AbsolutePath;
            query = abs.Query.TrimStart('?');
        }
        else
        {
            // A relative link is split at its first '?', so "/chat?task=7" gives path "/chat" and
            // query "task=7".
            var q = raw.IndexOf('?');
            path = q >= 0 ? raw[..q] : raw;
            query = q < 0 ? "" : raw[(q + 1)..];
        }

        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Repeats, so "/panel/pt-br/leads" reduces to ["leads"].
        while (parts.Count > 0 && (parts[0].Equals("panel", StringComparison.OrdinalIgnoreCase) || Langs.Contains(parts[0]) ||
                                   Strings.Languages.Any(l => l.Code.Equals(parts[0], StringComparison.OrdinalIgnoreCase))))
            parts.RemoveAt(0);

        var direct = WebLink(raw);
        var q2 = Query(query);

        // A conversation/lead deep link: a task of the thread?task=<id>.
        if (q2.TryGetValue("task", out var taskId) && taskId.Length > 0 && taskId.Length <= 12 && taskId.All(char.IsAsciiDigit))
            return new NotifTarget(NotifTargetKind.Task, "chat", taskId, null);

        // Reached after the task check, so a "task" parameter wins over any path.
        if (parts.Count == 0) return new NotifTarget(NotifTargetKind.Page, "chat", null, null);

        var head = parts[0].ToLowerInvariant();
        var rest = parts.Skip(1).ToList();
        switch (head)
        {
            case "dashboard" or "chat" or "home":
                return new NotifTarget(NotifTargetKind.Page, "chat", null, null);
            case "activity":
            {
                var sub = rest.FirstOrDefault()?.ToLowerInvariant();
                if (sub is "meetings" or "reunioes") return Meetings(rest.Skip(1).FirstOrDefault());
                // Only the "open" id is kept, escaped as one path segment.
                if (sub == "conversations" && q2.TryGetValue("open", out var open) && open.Length > 0)
                    return new NotifTarget(NotifTargetKind.Page, "activity", "/activity/conversations/" + Uri.EscapeDataString(open), null);
                return new NotifTarget(NotifTargetKind.Page, "activity", "/" + string.Join('/', parts) + (query.Length > 0 ? "?" + query : ""), null);
            }
            case "tasks":
                // Only the first segment after "tasks" is kept.
                return new NotifTarget(NotifTargetKind.Page, "activity", "/activity/tasks" + (rest.Count > 0 ? "/" + rest[0] : ""), null);
            case "meetings" or "reunioes":
                return Meetings(rest.FirstOrDefault());
            case "bookings" or "events":
                return new NotifTarget(NotifTargetKind.Page, "activity", "/activity/" + head + (rest.Count > 0 ? "/" + rest[0] : ""), null);
            case "calendar" or "contacts" or "leads" or "sales" or "agenda" or "conversations" or "automations":
                // Recurses once. For "/leads/5?x=1" the second call sees head "activity" and
                // returns "/activity/leads/5?x=1".
                return Map("/activity/" + string.Join('/', parts) + (query.Length > 0 ? "?" + query : ""));
            case "billing":
                return new NotifTarget(NotifTargetKind.Page, "billing", "/" + string.Join('/', parts), null);
            case "settings" or "account":
                return new NotifTarget(NotifTargetKind.Page, "account", "/" + string.Join('/', parts), null);
            case "brain" or "kits" or "profile":
                return new NotifTarget(NotifTargetKind.Page, head, "/" + string.Join('/', parts), null);
            case "integrations" or "connectors":
                return new NotifTarget(NotifTargetKind.Page, "integrations", null, null);
            case "newsletters":
                return new NotifTarget(NotifTargetKind.Page, "newsletters", null, null);
            case "mail" or "mailbox":
                return new NotifTarget(NotifTargetKind.Page, "mailbox", null, null);
            default:
                // Unknown sections keep the original link as an absolute web URL.
                return new NotifTarget(NotifTargetKind.Detail, null, null, direct);
        }
    }

    /// <summary>
    /// Only an all-digit id is appended; anything else opens the meetings list.
    /// </summary>
    private static NotifTarget Meetings(string? id)
        => new(NotifTargetKind.Page, "reunioes", id is { Length: > 0 } && id.All(char.IsDigit) ? "/reunioes/" + id : "/reunioes", null);

    /// <summary>
    /// Keys are unescaped and compared without case, and the first occurrence wins. A pair without
    /// '=' maps to "". Only values turn '+' into a space. For example, "a=1&amp;A=2&amp;b" gives
    /// a="1" and b="".
    /// </summary>
    private static Dictionary<string, string> Query(string query) =>
        query.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .GroupBy(kv => Uri.UnescapeDataString(kv[0]), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Length > 1 ? Uri.UnescapeDataString(g.First()[1].Replace('+', ' ')) : "", StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the CoreJson context's metadata for NotifItem and returns null for JSON null.
    /// </summary>
    public static NotifItem? FromJson(string json) => JsonSerializer.Deserialize(json, CoreJson.Default.NotifItem);

    /// <summary>Absolute URL to hand to the browser — the notification's staff webLink, or the panel page it names.</summary>
    public static string? WebLink(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (Uri.TryCreate(url, UriKind.Absolute, out var abs) && abs.Scheme is "http" or "https") return abs.ToString();
        // Leading slashes are trimmed so the link resolves relative to BaseUri's path rather than
        // replacing it from the root.
        return new Uri(Api.TelronexApi.BaseUri, url.TrimStart('/')).ToString();
    }
}
