using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Telronex.Core.Api;

namespace Telronex.Core.Meetings;

/// <summary>Meetings: recorded meetings from the AI visitor (summary, tasks,
/// mail) plus the CRM scheduled meetings (create, edit, delete).</summary>
public sealed partial class MeetingsService
{
    public const string EdgeStore = "https://microsoftedge.microsoft.com/addons/detail/telronex-ai-employees/enofaibmjcdakjdbodbapmdchmmcbicj";
    public const string FirefoxStore = "https://addons.mozilla.org/firefox/addon/telronex/";
    public const string FirefoxId = "extension@telronex.com";
    /// <summary>
    /// The ChromeStore links embed this same id, and EdgeStore embeds EdgeId, so change them
    /// together.
    /// </summary>
    public const string ChromeId = "nbjlhbllgmfofmmjjabholbicijjgfpj";
    public const string EdgeId = "enofaibmjcdakjdbodbapmdchmmcbicj";

    /// <summary>What a video-meeting link looks like.</summary>
    public static bool JoinableLink(string url) =>
        Regex.IsMatch(url.Trim(),
            @"meet\.google\.com/[a-z]{3}-[a-z]{4}-[a-z]{3}|^https://([a-z0-9-]+\.)?zoom\.(us|com)/(j|wc|s|w|my)/|^https://teams\.(microsoft|live)\.com/",
            RegexOptions.IgnoreCase);
    /// <summary>
    /// This is looser than JoinableLink. Any mention of these hosts passes, with no scheme or path
    /// shape required.
    /// </summary>
    public static bool AiJoinable(string? link) =>
        !string.IsNullOrEmpty(link) && Regex.IsMatch(link,
            @"meet\.google\.com|zoom\.(us|com)/|teams\.(microsoft|live)\.com", RegexOptions.IgnoreCase);
    public static bool IsGoogleMeet(string? link) =>
        !string.IsNullOrEmpty(link) && link.Contains("meet.google.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>Google Meet is blocked while the AI Google account is known
    /// and not connected.</summary>
    public static bool MeetBlocked(AiGoogleState? google, bool googleMeet) =>
        googleMeet && google is { Connected: false };

    private readonly TelronexApi _api;
    public MeetingsService(TelronexApi api) => _api = api;

    /// <summary>Backend "needs google" signal (HTTP 409).</summary>
    public static bool NeedsGoogle(ApiException e) =>
        e.Status == System.Net.HttpStatusCode.Conflict;

    /// <summary>
    /// Surrounding whitespace is ignored, and the last label must be at least two letters.
    /// </summary>
    public static bool IsEmail(string s) =>
        Regex.IsMatch(s.Trim(), @"^[^@\s]+@[^@\s]+\.[a-z]{2,}$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Strings without an offset are taken as UTC, then converted to local time. Null or
    /// unparseable input gives null, and When then renders it as "".
    /// </summary>
    public static DateTime? Local(string? iso) =>
        DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d.LocalDateTime : null;

    public static string When(string? iso) =>
        Local(iso) is { } d ? d.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// The result is rounded to whole minutes and is never below 1. Math.Round rounds halves to
    /// even, so 90 s gives 2, 150 s gives 2, and 20 s or null gives 1.
    /// </summary>
    public static int Minutes(double? seconds) => Math.Max(1, (int)Math.Round((seconds ?? 0) / 60.0));

    // ---- AI visitor: meetings list + ai-tasks patching ----
    public Task<List<MeetingSummary>> ListAsync(CancellationToken ct = default) =>
        _api.GetAsync<List<MeetingSummary>>("api/meetings", MeetJson.Default.ListMeetingSummary, ct);

    public Task<Meeting> GetAsync(string id, bool pay = false, CancellationToken ct = default) =>
        _api.GetAsync<Meeting>("api/meetings/" + Uri.EscapeDataString(id) + (pay ? "?pay=1" : ""),
            MeetJson.Default.Meeting, ct);

    public Task<JsonElement> PatchAsync(string id, JsonObject body, CancellationToken ct = default) =>
        _api.PatchJsonAsync<JsonElement>("api/meetings/" + Uri.EscapeDataString(id), body,
            MeetJson.Default.JsonElement, ct);

    /// <summary>Build the {"tarefas":[{text,who,due,done},…]} payload.</summary>
    public static JsonObject TasksBody(IEnumerable<MeetingTask> tasks)
    {
        var li = new JsonArray();
        foreach (var t in tasks)
            li.Add(new JsonObject { ["text"] = t.Text, ["who"] = t.Who, ["due"] = t.Due, ["done"] = t.Done });
        return new JsonObject { ["tarefas"] = li };
    }

    public Task DeleteAsync(string id, CancellationToken ct = default) =>
        _api.DeleteAsync("api/meetings/" + Uri.EscapeDataString(id), ct);

    /// <summary>Re-runs the AI summary + tasks from the kept transcript.</summary>
    public Task ResummarizeAsync(string id, CancellationToken ct = default) =>
        _api.PostJsonAsync<JsonElement>("api/meetings/" + Uri.EscapeDataString(id) + "/resummarize", new JsonObject(),
            MeetJson.Default.JsonElement, ct);

    /// <summary>
    /// "\r\n" must be replaced before lone '\r', or each CRLF would turn into two newlines.
    /// </summary>
    public static string Lf(string s) => s.Replace("\r\n", "\n").Replace('\r', '\n');

    public Task<Participants> ParticipantsAsync(string id, CancellationToken ct = default) =>
        _api.GetAsync<Participants>("api/meetings/" + Uri.EscapeDataString(id) + "/participants",
            MeetJson.Default.Participants, ct);

    public async Task<List<PersonHit>> MailContactsAsync(string q, CancellationToken ct = default) =>
        (await _api.GetAsync<PeopleOut>("api/meetings/mail/contacts?q=" + Uri.EscapeDataString(q),
            MeetJson.Default.PeopleOut, ct).ConfigureAwait(false)).Items ?? [];

    /// <summary>The mail dialog's look-up: the sender line and the meeting's participants
    /// (GET api/meetings/{id}/participants), and while the user types (two letters or more)
    /// the known contacts that match (GET api/meetings/mail/contacts). Shown is the sender's
    /// display name, for a "{n}" in the sender line.</summary>
    public async Task<(PersonHit From, List<(string Name, string Email)> Hits, string? Shown)> MailLookupAsync(
        string q, JsonElement id, CancellationToken ct = default)
    {
        // A string id is used as its value, and any other kind as its raw JSON text. For example,
        // the number 42 becomes "42".
        var key = id.ValueKind == JsonValueKind.String ? id.GetString() ?? "" : id.ToString();
        // Participants are fetched even when searching contacts, because the sender line always
        // comes from them.
        var p = await ParticipantsAsync(key, ct).ConfigureAwait(false);
        var from = Person(p.From);
        // Below two characters, the list shows the meeting's own addresses without the sender,
        // with empty names. From two characters on, it shows contact hits that have an address.
        var hits = q.Length < 2
            ? (p.Emails ?? []).Where(e => IsEmail(e) && !e.Equals(from.Email, StringComparison.OrdinalIgnoreCase))
                .Select(e => ("", e)).ToList()
            : (await MailContactsAsync(q, ct).ConfigureAwait(false)).Where(h => !string.IsNullOrEmpty(h.Email))
                .Select(h => (h.Name ?? "", h.Email!)).ToList();
        return (from, hits, from.Name.Length > 0 ? from.Name : null);
    }

    /// <summary>"Name &lt;a@b.c&gt;" or "a@b.c" as a person.</summary>
    public static PersonHit Person(string? line)
    {
        var m = Regex.Match(line ?? "", @"^\s*(.*?)\s*<([^<>\s]+@[^<>\s]+)>\s*$");
        return m.Success ? new PersonHit(m.Groups[1].Value.Trim('"', ' '), m.Groups[2].Value)
            : new PersonHit("", (line ?? "").Trim());
    }

    /// <summary>The sender line: "Name &lt;address&gt;", or the address alone.</summary>
    public static string FromLine(PersonHit from) =>
        from.Name.Length > 0 ? $"{from.Name} <{from.Email}>" : from.Email ?? "";

    /// <summary>A meeting's guests as mail addresses: the others (Mine, whom the mail goes to)
    /// and the user's own address among them or given (Own, the sender; empty when unknown).</summary>
    public static (List<PersonHit> Mine, PersonHit Own) Mailings(IReadOnlyList<string> guests, string? me = null)
    {
        // Lines that don't parse to an address are dropped. Duplicates are removed
        // case-insensitively, and the first occurrence, with its name, is kept.
        var people = guests.Select(Person).Where(x => IsEmail(x.Email ?? ""))
            .DistinctBy(x => x.Email!.ToLowerInvariant()).ToList();
        // If the user's own address is among the guests, that entry, with its name, becomes Own.
        // Otherwise Own carries me when it is a valid address and "" when it is not. A null me
        // matches no guest.
        var own = people.FirstOrDefault(x => x.Email!.Equals(me, StringComparison.OrdinalIgnoreCase))
            ?? new PersonHit("", me is not null && IsEmail(me) ? me : "");
        // Mine is everyone but Own. When Own is "", nobody is removed, since every kept guest has
        // a valid address.
        return (people.Where(x => !x.Email!.Equals(own.Email, StringComparison.OrdinalIgnoreCase)).ToList(), own);
    }

    public async Task<bool> SendMailAsync(string to, string subject, string text,
        CancellationToken ct = default) =>
        (await _api.PostJsonAsync<OkOut>("api/ai-mail/send",
            new JsonObject { ["to"] = to, ["subject"] = subject, ["text"] = Lf(text) },
            MeetJson.Default.OkOut, ct).ConfigureAwait(false)).Ok;

    /// <summary>Plain-text rendering of the whole meeting.</summary>
    public static string TextAll(Meeting m, Func<string, string> t)
    {
        var o = new List<string>
        {
            m.Title ?? "",
            When(m.Start) + " · " + Minutes(m.Seconds) + " " + t("min"),
            "",
            t("sum") + ":",
            m.Summary ?? "-", "",
            t("dec") + ":",
        };
        o.AddRange((m.Decisions ?? []).Select(x => "- " + x));
        o.AddRange(["", t("tasks") + ":"]);
        o.AddRange((m.Tasks ?? []).Select(x =>
            "- " + (x.Done ? "[x] " : "[ ] ") + x.Text
                 + (string.IsNullOrEmpty(x.Who) ? "" : " (" + x.Who + ")")
                 + (string.IsNullOrEmpty(x.Due) ? "" : " " + x.Due)));
        // No separator is added between t("next") and the step, so that text must carry its own.
        // An empty next step still leaves a blank line.
        o.AddRange(["", t("eval") + ":", m.Evaluation ?? "-",
            string.IsNullOrEmpty(m.NextStep) ? "" : t("next") + m.NextStep,
            "", t("tr") + ":", m.Transcript ?? "-"]);
        return string.Join("\n", o);
    }

    /// <summary>AI-translate a meeting mail.</summary>
    public async Task<(string Subject, string Text)> TranslateAsync(string id, string lang,
        string subject, string text, CancellationToken ct = default)
    {
        var el = await _api.PostJsonAsync<JsonElement>(
            "api/meetings/" + Uri.EscapeDataString(id) + "/translate",
            new JsonObject { ["lang"] = lang, ["subject"] = subject, ["text"] = text },
            MeetJson.Default.JsonElement, ct).ConfigureAwait(false);
        static string s(string k, JsonElement e) =>
            e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        return (s("subject", el), s("text", el));
    }

    /// <summary>Plain-text mail body for sending the meeting.</summary>
    public static string MailText(Meeting m, Func<string, string> t)
    {
        var o = new List<string>
        {
            t("m_intro"), "",
            m.Title ?? "",
            When(m.Start) + " · " + Minutes(m.Seconds) + " " + t("min"), "",
            t("sum") + ":", m.Summary ?? "-",
        };
        // Unlike TextAll, empty decision and task sections are left out entirely, and tasks have
        // no done marker.
        if (m.Decisions is { Count: > 0 } decs)
        {
            o.AddRange(["", t("dec") + ":"]);
            o.AddRange(decs.Select(x => "- " + x));
        }
        if (m.Tasks is { Count: > 0 } tasks)
        {
            o.AddRange(["", t("tasks") + ":"]);
            o.AddRange(tasks.Select(x => "- " + x.Text
                + (string.IsNullOrEmpty(x.Who) ? "" : " (" + x.Who + ")")
                + (string.IsNullOrEmpty(x.Due) ? "" : " " + x.Due)));
        }
        if (!string.IsNullOrEmpty(m.NextStep)) o.AddRange(["", t("next") + m.NextStep]);
        return string.Join("\n", o);
    }

    public static string FileName(string? title)
    {
        // Everything except word characters, '-' and space is removed, so "Q3: plan/review" gives
        // "Q3 planreview.txt". A title with nothing left falls back to the fixed base name.
        var b = Regex.Replace(title ?? "", @"[^\w\- ]+", "").Trim();
        return (b.Length == 0 ? "reuniao" : b) + ".txt";
    }

    /// <summary>Whether the assistant is in a live meeting, what it's hearing,
    /// and the transcript so far.</summary>
    public Task<BotLive> LiveAsync(CancellationToken ct = default) =>
        _api.GetAsync<BotLive>("api/meetings/bot/live", MeetJson.Default.BotLive, ct);

    /// <summary>Sends the meeting link to the bot. An API error gives
    /// (false, false); otherwise Wanted is true and WasBusy tells whether the
    /// bot is already in another meeting.</summary>
    public async Task<(bool Wanted, bool WasBusy)> JoinAsync(string url, CancellationToken ct = default)
    {
        JsonElement r;
        try
        {
            r = await _api.PostJsonAsync<JsonElement>("api/meetings/bot/start",
                new JsonObject { ["url"] = url }, MeetJson.Default.JsonElement, ct).ConfigureAwait(false);
        }
        catch (ApiException) { return (false, false); }
        // Busy is reported only when both "wanted" and "busy" are JSON true. Any other reply, even
        // "wanted": false, gives (true, false).
        if (r.ValueKind == JsonValueKind.Object &&
            r.TryGetProperty("wanted", out var w) && w.ValueKind == JsonValueKind.True &&
            r.TryGetProperty("busy", out var b) && b.ValueKind == JsonValueKind.True)
            return (true, true);
        return (true, false);
    }

    /// <summary>Makes the bot leave the call.</summary>
    public Task LeaveAsync(string id, CancellationToken ct = default) =>
        _api.PostJsonAsync<JsonElement>("api/meetings/bot/leave",
            new JsonObject { ["id"] = id }, MeetJson.Default.JsonElement, ct);

    /// <summary>Lowercased link without scheme, query, fragment or trailing '/',
    /// so links can be compared loosely.</summary>
    public static string LinkKey(string? u) =>
        Regex.Replace(Regex.Replace((u ?? "").ToLowerInvariant(), "^https?://", ""),
            "[?#].*$", "").TrimEnd('/');

    /// <summary>Fuse the upcoming scheduled meetings with live AI-visitor
    /// sessions: a scheduled meeting whose link matches a session's url (or the
    /// single url-less session) is shown when that session is with a person;
    /// an unmatched one is shown while <c>now</c> lies between its start and
    /// end. Remaining sessions with a person become their own rows; sessions
    /// not shown are returned as ad-hoc, with the ids of the shown meetings.</summary>
    public static (List<NowRow> Rows, List<BotSession> Adhoc, HashSet<long> RecIds)
        InProgress(IReadOnlyList<ScheduledMeeting> upcoming, IReadOnlyList<BotSession> sessions, DateTime now)
    {
        var live = new List<NowRow>();
        var shown = new HashSet<string>();
        var recIds = new HashSet<long>();
        foreach (var m in upcoming)
        {
            var start = Local(m.Start);
            // A null or non-positive duration counts as 60 minutes, the same fallback
            // UpcomingAsync uses. An unparseable start leaves end null, so the meeting can only be
            // shown through a session match.
            var end = start is { } s1 ? (DateTime?)s1.AddMinutes(m.Minutes is > 0 ? m.Minutes.Value : 60) : null;
            // Claim a session by comparing LinkKey of both links. Failing that, claim the only
            // session when there is exactly one, it has no url and no earlier meeting in this loop
            // has taken it. With two url-less sessions, neither is claimed this way.
            var match = sessions.FirstOrDefault(s =>
                !string.IsNullOrEmpty(s.Url) && !string.IsNullOrEmpty(m.Link)
                && LinkKey(s.Url) == LinkKey(m.Link))
                ?? (sessions.Count == 1 && string.IsNullOrEmpty(sessions[0].Url)
                    && !shown.Contains(sessions[0].Key) ? sessions[0] : null);
            // A matched meeting is shown only while its session is with a person, and its clock
            // window is ignored. An unmatched one is shown only when start <= now < end, so a
            // 10:00 start with no minutes is shown from 10:00 up to but not including 11:00.
            var inWindow = match is not null
                ? match.WithPerson
                : start is { } s2 && end is { } e2 && s2 <= now && now < e2;
            if (!inWindow) continue;
            // Marking the claimed session here keeps it from a second row in the loop below. It
            // also keeps it out of the ad-hoc list.
            if (match is not null) shown.Add(match.Key);
            recIds.Add(m.Id);
            live.Add(new NowRow(m.Title ?? "", m, m.Link, match));
        }
        foreach (var s in sessions)
        {
            // Leftover sessions get their own row only when with a person. Those without one fall
            // through to the ad-hoc list, so every session ends up either shown or ad-hoc.
            if (shown.Contains(s.Key) || !s.WithPerson) continue;
            shown.Add(s.Key);
            // The row title falls back to the session url, then to "".
            live.Add(new NowRow(s.Title ?? s.Url ?? "", null, s.Url, s));
        }
        return (live, sessions.Where(x => !shown.Contains(x.Key)).ToList(), recIds);
    }

    /// <summary>Scheduled (not-yet-ended, not recorded, not cancelled)
    /// meetings: end = start + (minutes || 60)min, end >= now.</summary>
    public async Task<List<ScheduledMeeting>> UpcomingAsync(DateTime now, CancellationToken ct = default)
    {
        var r = await _api.GetAsync<ScheduledOut>("api/crm/meetings?kind=scheduled",
            MeetJson.Default.ScheduledOut, ct).ConfigureAwait(false);
        return (r.Items ?? [])
            .Where(m =>
            {
                if (m.Kind == "recorded" || m.Status == "cancelled") return false;
                var start = Local(m.Start);
                if (start is not { } s) return false;
                var dur = m.Minutes is > 0 ? m.Minutes.Value : 60;
                return s.AddMinutes(dur) >= now;
            })
            .OrderBy(m => Local(m.Start)).ToList();
    }

    public Task<ScheduledMeeting> ScheduledAsync(long id, CancellationToken ct = default) =>
        _api.GetAsync<ScheduledMeeting>($"api/crm/meetings/{id}", MeetJson.Default.ScheduledMeeting, ct);

    /// <summary>The meeting providers available to the user.</summary>
    public Task<Providers> ProvidersAsync(CancellationToken ct = default) =>
        _api.GetAsync<Providers>("api/crm/meetings/providers", MeetJson.Default.Providers, ct);

    /// <summary>Person-pick search.</summary>
    public async Task<List<PersonHit>> PeopleAsync(string q, CancellationToken ct = default) =>
        (await _api.GetAsync<PeopleOut>("api/crm/people/search?q=" + Uri.EscapeDataString(q),
            MeetJson.Default.PeopleOut, ct).ConfigureAwait(false)).Items ?? [];

    /// <summary>Create — POST api/crm/meetings, <c>starts_at</c> as UTC
    /// <c>yyyy-MM-ddTHH:mm:ss.fffZ</c>. Returns the outcome plus the created
    /// meeting, its Id falling back to MeetingId.</summary>
    public async Task<(MeetOutcome Outcome, MeetCreated Created)> CreateAsync(string title, DateTime start,
        int minutes, string? attendees, string? notes, bool aiJoin, int aiLeadMin,
        string platform, string? link, CancellationToken ct = default)
    {
        // starts_at is converted from the machine's local time. An Unspecified start is treated as
        // local, so 14:30 at UTC+1 is sent as "…T13:30:00.000Z". A null notes or attendees is sent
        // as JSON null.
        var body = new JsonObject
        {
            ["person_id"] = 0,
            ["title"] = title.Trim(),
            ["starts_at"] = new DateTimeOffset(start).ToUniversalTime()
                .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
            ["duration_min"] = minutes,
            ["notes"] = notes,
            ["attendees"] = attendees,
            ["platform"] = platform,
            ["ai_lead_min"] = aiLeadMin
        };
        // The link key is sent only when link is not null, so an empty string is still sent.
        if (link is not null) body["link"] = link;
        var created = await _api.PostJsonAsync<MeetCreated>("api/crm/meetings", body,
            MeetJson.Default.MeetCreated, ct).ConfigureAwait(false);
        // An Id that is null or not positive is replaced by MeetingId.
        return (MeetOutcome.From(created, "n_scheduled"),
            created with { Id = created.Id is > 0 ? created.Id : created.MeetingId });
    }

    /// <summary>Edit — PUT api/crm/meetings/{id} with {title, starts_at,
    /// duration_min, notes, attendees, ai_lead_min, link?}; the assistant
    /// switch is applied separately afterwards (SetAiAsync).</summary>
    public async Task UpdateAsync(long id, string title, DateTime start, int minutes,
        string? notes, string? attendees, int aiLeadMin, string? link, bool aiJoin, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["title"] = title.Trim(),
            ["starts_at"] = new DateTimeOffset(start).ToUniversalTime()
                .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
            ["duration_min"] = minutes,
            ["notes"] = notes,
            ["attendees"] = attendees,
            ["ai_lead_min"] = aiLeadMin
        };
        if (link is not null) body["link"] = link;
        await _api.PutJsonAsync<JsonElement>($"api/crm/meetings/{id}", body,
            MeetJson.Default.JsonElement, ct).ConfigureAwait(false);
        // The AI switch is set only after the PUT returns without throwing.
        await SetAiAsync(id, aiJoin, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The PUT body carries only the one given key.
    /// </summary>
    public Task SetFieldAsync(long id, string key, JsonNode value, CancellationToken ct = default) =>
        _api.PutJsonAsync<JsonElement>($"api/crm/meetings/{id}",
            new JsonObject { [key] = value }, MeetJson.Default.JsonElement, ct);

    /// <summary>CRM leads that can be attached to a meeting
    /// (GET api/crm/leads/options); a lead without a name shows as "#id".</summary>
    public async Task<List<MeetingLead>> LeadsAsync(CancellationToken ct = default)
    {
        var r = await _api.GetAsync<JsonElement>("api/crm/leads/options",
            MeetJson.Default.JsonElement, ct).ConfigureAwait(false);
        var list = new List<MeetingLead>();
        if (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("items", out var items)
            && items.ValueKind == JsonValueKind.Array)
        {
            static string s(JsonElement e, string k)
                => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                    ? v.GetString() ?? "" : "";
            foreach (var row in items.EnumerateArray())
            {
                // Rows with no integer id, or with id 0, are skipped. A missing or blank name
                // shows as "#id".
                if (row.TryGetProperty("id", out var idEl) && idEl.TryGetInt64(out var id) && id != 0)
                    list.Add(new MeetingLead(id,
                        s(row, "name").Length > 0 ? s(row, "name") : "#" + id, s(row, "company")));
            }
        }
        return list;
    }

    /// <summary>Lead-backed meeting titles are "Name" or "Name · Company"; split
    /// back into the two ref fields the API takes. Falls back to (title, "")
    /// when there is no non-empty company after the marker. Splits on the LAST
    /// " · " marker so a name containing the marker still round-trips.</summary>
    public static (string Name, string Company) LeadName(string? title)
    {
        var t = title ?? "";
        // The split uses the last marker, so "Team · Blue · Acme" gives ("Team · Blue", "Acme"). A
        // marker at index 0 or a blank company after it leaves the whole title as the name. The
        // name part is not trimmed.
        var i = t.LastIndexOf(" · ", StringComparison.Ordinal);
        string company;
        return i > 0 && i + 3 < t.Length && (company = t[(i + 3)..].Trim()).Length > 0
            ? (t[..i], company) : (t, "");
    }

    /// <summary>Lead detail path — "/activity/leads/{id}".</summary>
    public static string LeadPath(long id) =>
        "/activity/leads/" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>"a@b.com, c@d.com" (or ";" or newlines) → distinct trimmed
    /// non-empty guests.</summary>
    public static IReadOnlyList<string> Guests(string? attendees) =>
        string.IsNullOrWhiteSpace(attendees)
            ? Array.Empty<string>()
            : [.. attendees.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries

                    | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>The per-meeting AI-visitor switch.</summary>
    public Task SetAiAsync(long id, bool on, CancellationToken ct = default) =>
        _api.PostJsonAsync<JsonElement>($"api/crm/meetings/{id}/ai", new JsonObject { ["on"] = on },
            MeetJson.Default.JsonElement, ct);

    public Task DeleteScheduledAsync(long id, CancellationToken ct = default) =>
        _api.DeleteAsync($"api/crm/meetings/{id}", ct);

    /// <summary>Chrome Web Store link in the UI language.</summary>
    public static string ChromeStore(Telronex.Core.I18n.Lang lang) => lang.Code switch
    {
        "es" => "https://chromewebstore.google.com/detail/telronex-ai-employees/nbjlhbllgmfofmmjjabholbicijjgfpj?hl=es",
        "en" => "https://chromewebstore.google.com/detail/telronex-ai-employees/nbjlhbllgmfofmmjjabholbicijjgfpj?hl=en",
        "br" => "https://chromewebstore.google.com/detail/telronex-ai-employees/nbjlhbllgmfofmmjjabholbicijjgfpj?hl=pt-BR",
        "pt" => "https://chromewebstore.google.com/detail/telronex-ai-employees/nbjlhbllgmfofmmjjabholbicijjgfpj?hl=pt-PT",
        _ => "https://chromewebstore.google.com/detail/telronex-ai-employees/nbjlhbllgmfofmmjjabholbicijjgfpj?hl=" + lang.Code
    };

    // ---- Extraction + the AI Google account ----

    /// <summary>Runs extraction for the meeting; returns how many items were
    /// created (zero when none).</summary>
    public async Task<int> ExtractAsync(long id, CancellationToken ct = default)
    {
        var res = await _api.PostJsonAsync<ExtractOut>($"api/crm/meetings/{id}/extract",
            new JsonObject(), MeetMoreJson.Default.ExtractOut, ct).ConfigureAwait(false);
        // A missing or non-array "created" counts as zero.
        return (res.Created is { ValueKind: JsonValueKind.Array } a ? a.GetArrayLength() : 0);
    }

    /// <summary>Lowercased; zoom / teams / google_meet keys.</summary>
    public static string PlatformKey(string? p) =>
        (p ?? "").ToLowerInvariant() switch
        {
            var s when s.Contains("zoom", StringComparison.Ordinal) => "zoom",
            var s when s.Contains("teams", StringComparison.Ordinal) => "teams",
            var s when s.Length > 0 => "google_meet",
            _ => ""
        };

    /// <summary>
    /// PlatformKey maps every non-empty string it doesn't recognise to google_meet, so the fallback
    /// branch only sees null or "" and returns "".
    /// </summary>
    public static string PlatformName(string? p) => PlatformKey(p) switch
    {
        "zoom" => "Zoom",
        "teams" => "Microsoft Teams",
        "google_meet" => "Google Meet",
        _ => p ?? ""
    };

    public Task<AiGoogleState> AiGoogleAsync(CancellationToken ct = default) =>
        _api.GetAsync<AiGoogleState>("api/meetings/ai-google/state", MeetMoreJson.Default.AiGoogleState, ct);

    /// <summary>Opens the remote session for signing in the AI Google account;
    /// also returns an embed url when a tunnel is offered.</summary>
    public async Task<(AiGoogleOpen Open, string? EmbedUrl)> AiGoogleOpenAsync(
        Telronex.Core.I18n.Lang lang, CancellationToken ct = default)
    {
        // The API takes "pt" for both Portuguese variants, so "br" is sent as "pt".
        var o = await _api.PostJsonAsync<ScreenOut>("api/meetings/ai-google/open",
            new JsonObject { ["lang"] = lang.Code == "br" ? "pt" : lang.Code },
            MeetMoreJson.Default.ScreenOut, ct).ConfigureAwait(false);
        string? url = null;
        // "encrypted" is tried before "direct", and the first that parses as a screen URL wins.
        // When RemoteScreenApproved is false, EmbedUrl is always null.
        if (RemoteScreenApproved)
            foreach (var key in new[] { "encrypted", "direct" })
                if (o.Tunnel is { } t && t.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String
                    && Screen(p.GetString() ?? "") is (var tunnel, var password))
                { url = EmbedUrl(tunnel, password); break; }
        return (o, url);
    }

    /// <summary>Finishes the AI Google sign-in and returns the new state.</summary>
    public Task<AiGoogleState> AiGoogleFinishAsync(CancellationToken ct = default) =>
        _api.PostJsonAsync<AiGoogleState>("api/meetings/ai-google/finish", new JsonObject(),
            MeetMoreJson.Default.AiGoogleState, ct);

    public Task AiGoogleForgetAsync(CancellationToken ct = default) =>
        _api.PostJsonAsync<JsonElement>("api/meetings/ai-google/forget", new JsonObject(),
            MeetMoreJson.Default.JsonElement, ct);

    /// <summary>Tunnel URI and password from a screen URL ("…?password=XYZ&amp;path=…").</summary>
    public static (Uri Tunnel, string Password)? Screen(string screen)
    {
        // Only the part after the first '?' is read. With no '?' at all, there is no tunnel.
        var at = screen.IndexOf('?', StringComparison.Ordinal);
        if (at < 0) return null;
        string? password = null, path = null;
        foreach (var part in screen[(at + 1)..].Split('&'))
        {
            var eq = part.IndexOf('=', StringComparison.Ordinal);
            // Pairs with no '=' or with an empty name are skipped. If a name repeats, its last
            // value wins.
            if (eq <= 0) continue;
            // '+' becomes a space before unescaping, so an encoded "%2B" still comes out as a
            // literal '+'.
            var v = Uri.UnescapeDataString(part[(eq + 1)..].Replace('+', ' '));
            switch (part[..eq])
            {
                case "password": password = v; break;
                case "path": path = v; break;
            }
        }
        return password is not null && !string.IsNullOrEmpty(path)
            ? (new Uri((TelronexApi.IsLocalTest ? "ws://" + TelronexApi.BaseUri.Authority : "wss://" + TelronexApi.BaseUri.Host) + "/" + path.TrimStart('/')), password)
            : null;
    }

    /// <summary>The help article on the AI Google account (Brazilian
    /// Portuguese → ?lang=br).</summary>
    public static string AiGoogleHelp(Telronex.Core.I18n.Lang lang) =>
        "https://help.telronex.com/" + (lang == Telronex.Core.I18n.Lang.Br ? "pt" : Telronex.Core.I18n.Strings.Code(lang))
        + "/a/ai-google-account" + (lang == Telronex.Core.I18n.Lang.Br ? "?lang=br" : "");

    /// <summary>Best-effort check of the AI Google account; a failed request
    /// gives an empty result.</summary>
    public async Task<AiGoogleCheck> AiGoogleCheckAsync(CancellationToken ct = default)
    {
        try
        {
            return await _api.PostJsonAsync<AiGoogleCheck>("api/meetings/ai-google/check", new JsonObject(),
                MeetNudgeJson.Default.AiGoogleCheck, ct).ConfigureAwait(false);
        }
        catch (ApiException) { return new AiGoogleCheck(false, null, false); }
    }

    public async Task<string?> NudgeAsync(long id, string via, CancellationToken ct = default)
    {
        try
        {
            var o = await _api.PostJsonAsync<NudgeOut>("api/meetings/nudge",
                new JsonObject { ["id"] = id, ["via"] = new JsonArray(via) },
                MeetNudgeJson.Default.NudgeOut, ct).ConfigureAwait(false);
            // A blank message and a failed request both give null, so the caller cannot tell them
            // apart.
            return string.IsNullOrWhiteSpace(o.Message) ? null : o.Message;
        }
        catch (ApiException) { return null; }
    }

    /// <summary>A nudge is open from 5 minutes before the start until an hour
    /// after the end, for a meeting that isn't cancelled.</summary>
    public static bool NudgeOpen(ScheduledMeeting m, DateTimeOffset now)
    {
        // Starts without an offset are read as UTC, as in Local. Because the comparison is on
        // DateTimeOffset, the offset of now is taken into account.
        if (m.Status == "cancelled" || string.IsNullOrEmpty(m.Start)
                || !DateTimeOffset.TryParse(m.Start, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var start))
            return false;
        // Here a missing or non-positive duration counts as 30 minutes, not the 60 used elsewhere.
        // A 10:00 start with no minutes is therefore open from 09:55 to 11:30, with both ends
        // inclusive.
        var end = start + TimeSpan.FromMinutes(m.Minutes is > 0 ? m.Minutes.Value : 30);
        return now >= start - TimeSpan.FromMinutes(5) && now <= end + TimeSpan.FromHours(1);
    }

    public static string NudgeWho(ScheduledMeeting m)
    {
        // The title is split on "·" or "|" with whitespace on both sides. If there are at least
        // two parts, the last is the person, so "Demo · Acme" gives "Acme".
        var parts = GuestSplit().Split(m.Title ?? "");
        var lead = parts.Length >= 2 ? parts[^1] : "";
        // Otherwise the first attendee is used, split on ',' or ';' only and not trimmed. Empty
        // attendees give "".
        return lead.Length > 0 ? lead : (m.Attendees ?? "").Split([',', ';'])[0];
    }

    [GeneratedRegex(@"\s+[·|]\s+")]
    private static partial Regex GuestSplit();

    // ---- Options ----
    public static readonly int[] Durations = [15, 30, 45, 60, 90, 120];
    /// <summary>
    /// The Key values must stay equal to the keys PlatformKey returns.
    /// </summary>
    public static readonly (string Key, string Name, string Connector, string Label)[] Platforms =
    [
        ("google_meet", "Google Meet", "google-calendar", "Google (Google Calendar)"),
        ("teams", "Microsoft Teams", "microsoft-teams", "Microsoft"),
        ("zoom", "Zoom", "zoom", "Zoom"),
    ];

    // ---- Translate languages ----
    public static readonly (string Code, string Name)[] TranslateLangs =
    [
        ("en", "English"),
        ("pt", "Português (PT)"),
        ("br", "Português (BR)"),
        ("es", "Español"),
        ("fr", "Français"),
        ("de", "Deutsch"),
        ("it", "Italiano")
    ];

    /// <summary>
    /// This flag gates the embed url in AiGoogleOpenAsync.
    /// </summary>
    public static readonly bool RemoteScreenApproved = true;
}
