// The mailbox, shared by Android and the console.
//
// The server does the real work — quoting a reply, drafting with AI —
// so this holds no mail logic: it asks, and maps the answers to
// MailboxJson. The rules that span clients are kept here.
//
//   • Paging — 50 a page.
//   • Attachments — 20 MB, base64.
using System.Text.Json;
using System.Text.Json.Nodes;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Mailbox;

/// <summary>
/// Every request goes through api; this class keeps no state of its own.
/// </summary>
public sealed class MailboxService(TelronexApi api)
{
    public const int PageSize = 50;

    /// <summary>
    /// 20 × 1024 × 1024 = 20,971,520 bytes. The value is long.
    /// </summary>
    public const long MaxAttachments = 20L * 1024 * 1024;

    /// <summary>
    /// The query is trimmed and escaped, but page goes into the URL as given. A null q throws
    /// before any request is made.
    /// </summary>
    public Task<MailList> ListAsync(
        string folder, int page, string q, CancellationToken ct = default)
        => api.GetAsync(
            $"api/ai-mail?folder={Uri.EscapeDataString(folder)}&page={page}&q={Uri.EscapeDataString(q.Trim())}",
            MailboxJson.Default.MailList, ct);

    public Task<MailItem> OpenAsync(long id, CancellationToken ct = default)
        => api.GetAsync(
            $"api/ai-mail/{id}", MailboxJson.Default.MailItem, ct);

    // Every action but delete carries the target folder.
    public Task ActAsync(
        IEnumerable<long> ids, string action,
        string folder = "", CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["ids"]    = new JsonArray(ids.Select(i => (JsonNode)JsonValue.Create(i)!).ToArray()),
            ["action"] = action,
        };
        // A delete has no target folder, so the folder key is left out.
        if (action != "delete") body["folder"] = folder;
        return api.PostJsonAsync<JsonElement>(
            "api/ai-mail/action", body, MailboxJson.Default.JsonElement, ct);
    }

    public Task AddFolderAsync(string name, CancellationToken ct = default)
        => api.PostJsonAsync<JsonElement>(
            "api/ai-mail/folders",
            new JsonObject { ["name"] = name.Trim() },
            MailboxJson.Default.JsonElement, ct);

    public Task DeleteFolderAsync(string name, CancellationToken ct = default)
        => api.PostJsonAsync<JsonElement>(
            "api/ai-mail/folders/delete",
            new JsonObject { ["name"] = name },
            MailboxJson.Default.JsonElement, ct);

    public async Task<string> SignatureAsync(CancellationToken ct = default)
        => (await api.GetAsync(
                "api/ai-mail/signature",
                MailboxJson.Default.MailSignature, ct).ConfigureAwait(false))
           .Html ?? "";

    public Task<MailDraft> DraftAsync(
        long? refId, string mode, string hint,
        string to, string subject, CancellationToken ct = default)
    {
        // When refId is set, the body has only ref, mode and hint, and to and subject are not
        // sent. When refId is null, mode is not sent.
        var body = refId is { } r
            ? new JsonObject { ["ref_id"] = r, ["mode"] = mode, ["hint"] = hint }
            : new JsonObject { ["to"] = to, ["subject"] = subject, ["hint"] = hint };
        return api.PostJsonAsync<MailDraft>(
            "api/ai-mail/draft", body, MailboxJson.Default.MailDraft, ct);
    }

    public async Task<bool> SendAsync(
        MailSend mail, CancellationToken ct = default)
        => (await api.PostAsync(
                "api/ai-mail/send", mail,
                MailboxJson.Default.MailSend, MailboxJson.Default.MailOk, ct)
            .ConfigureAwait(false)).Ok;

    // ---------------------------------------------------------------- //
    // The recipient box. The question is the LAST token of the field: a
    // token starting with @ asks for handles, anything else for people.
    // ---------------------------------------------------------------- //

    public async Task<List<MailSuggestion>> SuggestAsync(
        string field, Lang lang, CancellationToken ct = default)
    {
        string q = LastToken(field);
        // A query needs at least two characters after trimming. "@a" qualifies and asks for
        // handles matching "a".
        if (q.Length < 2) return [];

        if (q[0] == '@')
        {
            var hs = (await api.GetAsync<MailHandles>(
                        "api/handles/suggest?q=" + Uri.EscapeDataString(q[1..]),
                        MailboxJson.Default.MailHandles, ct).ConfigureAwait(false))
                    .Items ?? [];
            // Entries without an email are dropped before Take(8), so up to eight usable rows come
            // back. The label reads "Name · kind", or just the kind when there is no name.
            return hs.Where(h => !string.IsNullOrEmpty(h.Email)).Take(8).Select(
                h => new MailSuggestion(
                    "@" + h.Handle, h.Email,
                    (string.IsNullOrEmpty(h.Name) ? "" : h.Name + " · ")
                    + Strings.Get(lang, h.Kind == "ai" ? "mail.kl.ai" : "mail.kl.person")))
                .ToList();
        }

        var people = (await api.GetAsync<MailPeople>(
                    "api/crm/people/search?q=" + Uri.EscapeDataString(q),
                    MailboxJson.Default.MailPeople, ct).ConfigureAwait(false))
                .Items ?? [];
        return people.Where(p => !string.IsNullOrEmpty(p.Email)).Take(8).Select(
            p => new MailSuggestion(p.Name ?? "", p.Email, p.Email))
            .ToList();
    }

    // After the last comma — typing a second recipient must not
    // re-complete the first.
    public static string LastToken(string field)
        => (field.Split(',').LastOrDefault() ?? "").Trim();

    // Completing REPLACES the last token.
    public static string Pick(string field, MailSuggestion s)
    {
        var parts = field.Split(',').ToList();
        parts.RemoveAt(parts.Count - 1);
        // A name that contains '@' would produce a malformed "name <addr>", so the bare email is
        // used instead.
        string val = s.Name.Length > 0 && !s.Name.Contains('@')
            ? s.Name + " <" + s.Email + ">" : s.Email;
        if (s.Name.StartsWith('@')) val = s.Name;   // a handle completes to itself
        parts.Add(" " + val);
        return string.Join(",", parts).TrimStart() + ", ";
    }

    // Substitution: "{a}" takes the assistant's name, "{k}" each value.
    public static string F(
        string text, string ai, params (string k, string v)[] values)
    {
        // "{a}" is replaced before the keys. If the assistant's name contains "{k}", that text is
        // replaced as well.
        string s = text.Replace("{a}", ai);
        foreach (var (k, v) in values) s = s.Replace("{" + k + "}", v);
        return s;
    }

    /// <summary>
    /// "f:Clients" shows as "Clients". A system key without a string is shown raw.
    /// </summary>
    public static string FolderName(string folder, Lang lang)
        => folder.StartsWith("f:", StringComparison.Ordinal)
            ? folder[2..]
            : Strings.Has(lang, "mail." + folder) ? Strings.Get(lang, "mail." + folder) : folder;

    /// <summary>
    /// A search always gets the search wording, whatever the folder.
    /// </summary>
    public static string EmptyText(string folder, bool searching, Lang lang)
        => Strings.Get(lang, searching
            ? "mail.empty.q"
            : SystemFolders.Any(f => f.Key == folder) ? "mail.empty." + folder : "mail.empty.f");

    // ---------------------------------------------------------------- //
    // Dates. Stamps are parsed as UTC unless they say otherwise, then
    // shown in the local zone.
    // ---------------------------------------------------------------- //

    public static DateTime? Local(string ts)
        => DateTimeOffset.TryParse(ts, System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? d.LocalDateTime : null;

    // A row: today's only the hour, this year's day+month, another year
    // adds the year.
    public static string When(string ts, DateTime? now = null)
    {
        if (Local(ts) is not { } d) return "";
        // Both sides are local dates. Passing now makes the output deterministic.
        var local = (now ?? DateTime.Now).Date;
        if (d.Date == local)
            return d.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        return d.ToString(d.Year == local.Year ? "dd/MM" : "dd/MM/yyyy",
            System.Globalization.CultureInfo.InvariantCulture);
    }

    // The reading pane: the full date and time.
    public static string Full(string ts)
        => Local(ts) is { } d
            ? d.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : "";

    // How long ago, in seconds, minutes, hours or days.
    public static string Rel(string ts, Lang lang, DateTime? now = null)
    {
        if (Local(ts) is not { } d) return "";
        // A stamp in the future gives a negative s and takes the first bucket. For example, s =
        // 5400 gives floor(1.5) = 1 hour.
        double s = ((now ?? DateTime.Now) - d).TotalSeconds;
        string R(int i, double n) => Strings.Get(lang, "mail.rel." + i)
            .Replace("{n}", ((int)Math.Floor(n)).ToString(
                System.Globalization.CultureInfo.InvariantCulture));
        return s < 60    ? R(0, 0)
             : s < 3600  ? R(1, s / 60)
             : s < 86400 ? R(2, s / 3600)
             :             R(3, s / 86400);
    }

    // ---------------------------------------------------------------- //
    // Display rules — kept here so both clients agree.
    //
    // A sent mail names its recipient. A nameless address shows bare.
    // ---------------------------------------------------------------- //

    public static string Who(MailItem m, Lang lang)
        => m.Out
            ? Strings.Get(lang, "mail.to") + ": " + Pick(m.ToName, m.ToAddr)
            : Pick(m.FromName, m.FromAddr);

    /// <summary>
    /// A null or empty name falls back to the address, and a null address gives "".
    /// </summary>
    private static string Pick(string a, string b)
        => string.IsNullOrEmpty(a) ? (b ?? "") : a;

    // The source folder, in the all and starred views.
    public static string? Chip(MailItem m, string folder, Lang lang)
        => folder is "all" or "starred"
           && !string.IsNullOrEmpty(m.Folder)
           && m.Folder != "inbox" && m.Folder != "sent"
            ? FolderName(m.Folder, lang)
            : null;

    // ---------------------------------------------------------------- //
    // Identity marks: the first letter, and a hue that is stable per name.
    // ---------------------------------------------------------------- //

    public static readonly string[] Colors =
    {
        "#6366f1", "#0ea5e9", "#10b981", "#f59e0b",
        "#ef4444", "#8b5cf6", "#14b8a6", "#ec4899",
    };

    /// <summary>
    /// Example: "Ab" hashes to 65 × 31 + 98 = 2113, and 2113 % 8 = 1, giving "#0ea5e9". Null or
    /// blank input gives "?". Blank input hashes to 0, so it gets Colors[0].
    /// </summary>
    public static (string Letter, string Color) Avatar(string? name)
    {
        string s = (name ?? "?").Trim();
        uint h = 0;
        // This is uint arithmetic in an unchecked block, so long names wrap around instead of
        // throwing, and the hue stays stable.
        foreach (char c in s) unchecked { h = h * 31 + c; }
        return (s.Length > 0 ? s[..1].ToUpperInvariant() : "?",
                Colors[h % Colors.Length]);
    }

    // Reply goes to the sender, or for a sent mail to its recipient.
    // Forward goes to nobody. "Re:" is not doubled — and Fwd is Fwd.
    public static (string To, string Subject) Prefill(
        MailItem? r, string mode)
    {
        if (r == null) return ("", "");
        // The ?? binds before the ?:, so a null address in reply mode gives "".
        string to = mode == "reply"
            ? (r.Out ? r.ToAddr : r.FromAddr) ?? "" : "";
        string s = r.Subject ?? "";
        // Any mode other than "forward" gets the Re: rule. The check is case-insensitive, so "RE:
        // x" is kept as it is.
        string subject = (mode == "forward" ? "Fwd: "
            : s.StartsWith("re:", StringComparison.OrdinalIgnoreCase) ? "" : "Re: ") + s;
        return (to, subject);
    }

    // ---------------------------------------------------------------- //
    // Where a mail can be moved from the current view: inbox, archive and
    // each user folder, leaving out the view itself. User folders are
    // marked as tags.
    // ---------------------------------------------------------------- //
    public static List<(string Key, string Icon, bool Untag)> MoveTargets(
        string current, IEnumerable<string> folders)
    {
        var t = new List<(string, string, bool)>();
        // Untag is true only for user folders. Folder names come in bare and are keyed with "f:"
        // here.
        if (current != "inbox") t.Add(("inbox", "\uF01C", false));
        if (current != "archive") t.Add(("archive", "\uF187", false));
        foreach (string f in folders)
            if (current != "f:" + f) t.Add(("f:" + f, "\uF07B", true));
        return t;
    }

    /// <summary>
    /// Pages count from zero. With page 1, 20 shown and total 70, this gives "51-70 of 70".
    /// </summary>
    public static string PageText(int page, int shown, int total, Lang lang)
        => total == 0 ? ""
           : $"{page * PageSize + 1}-{Math.Min(total, page * PageSize + shown)} {Strings.Get(lang, "mail.of")} {total}";

    /// <summary>
    /// Up to 1 MiB the size is shown in whole KB, with a minimum of 1, so 0 bytes shows as "1 KB".
    /// Above that it is MB to one decimal, so 1,572,864 bytes shows as "1.5 MB".
    /// </summary>
    public static string Size(long bytes)
        => bytes <= 1024 * 1024
            ? Math.Max(1, (int)Math.Round(bytes / 1024.0)) + " KB"
            : (bytes / (1024.0 * 1024)).ToString(
                "0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";

    /// <summary>
    /// Size is the raw byte count, not the base64 length, which is about 4/3 larger. Three bytes
    /// encode to four characters.
    /// </summary>
    public static MailAttachment Attachment(string name, string? mime, byte[] data)
        => new(name,
               string.IsNullOrEmpty(mime) ? "application/octet-stream" : mime,
               Convert.ToBase64String(data)) { Size = data.Length };

    // ---------------------------------------------------------------- //
    // The reader, as a document: one mail, one HTML page, both clients.
    // ---------------------------------------------------------------- //

    // A mail that is already a whole page is shown as it is; anything else
    // is wrapped in one, titled with the subject.
    public static string Document(MailItem m, bool print = false)
    {
        string src  = MailHtml.Source(m);
        // "<html" anywhere in the source counts as a whole page. The subject is HTML-encoded for
        // the title, and the body is inserted unchanged.
        string html = src.Contains("<html",
                        StringComparison.OrdinalIgnoreCase)
                    ? src
                    : "<!doctype html><html><head><meta charset=\"utf-8\">"
                      + "<title>" + System.Net.WebUtility.HtmlEncode(m.Subject ?? "")
                      + "</title></head><body>" + src + "</body></html>";
        if (!print) return html;
        // Printing: once loaded, the page focuses itself and prints.
        int i = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        // The script goes before the last </body>. If there is none, it is appended at the end.
        return i >= 0
            ? html.Insert(i, "<script>addEventListener('load',function(){focus();print();});</script>")
            : html + "<script>addEventListener('load',function(){focus();print();});</script>";
    }

    // System views stay localized; a user folder is a name, shown as named.
    public static readonly (string Key, string Icon, bool Clear)[] SystemFolders =
    {
        ("inbox",   "\uF01C", false),
        ("starred", "\uF005", true),
        ("sent",    "\uF1D8", true),
        ("archive", "\uF187", false),
        ("trash",   "\uF2ED", true),
        ("all",     "\uF0E0", true),
    };

    // No emoji picker ships with Android (Gboard's is its own), so a
    // fixed set is offered.
    public static readonly string[] Emoji =
        "😀 😃 😄 😁 😊 🙂 😉 😍 🤩 😘 🤗 🤔 😅 😂 🙏 👍 👏 🙌 💪 🤝 👋 ✅ ❌ ⭐ 🔥 🎉 💡 📌 📎 📅 ⏰ 📞 💬 ✉️ 🚀 ❤️ 💜 😎 🤞 👀".Split(' ');
}
