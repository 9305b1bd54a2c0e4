/*
 * Builds the assistant's business cards for seven kinds (today, agenda, tasks, automations, leads,
 * sales, usage), each pairing a visual card with a plain-text summary. LoadAsync sends a kind to
 * its loader, which fetches from the API, caps the list, and returns an Empty card when nothing is
 * found. Otherwise the loader turns records into rows through AgendaRow, TaskRow or LeadRow, adds
 * KPIs and writes the summary. Formatting helpers (Num, Money, DayLabel, Due) follow the
 * language's culture, and T and Opt look up localized strings. Separate methods complete tasks and
 * pause, resume or cancel automations, returning localized messages.
 */
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Chat;

/// <summary>
/// Business widgets for the assistant. The agent sees data through two
/// channels: a SHORT plain-text summary (<see cref="ChatCard.Summary"/>)
/// injected as [Context:], and a visual card the UI renders.
///
/// Design rule: when data is empty the summary says THAT and never falls
/// back to unrelated generic activity — otherwise the agent hallucinates.
/// </summary>
public sealed class ChatCards
{
    /// <summary>
    /// Matches the keys LoadAsync accepts; any other kind throws there.
    /// </summary>
    public static readonly string[] Kinds =
        { "today", "agenda", "tasks", "automations", "leads", "sales", "usage" };

    private readonly TelronexApi _api;
    private readonly Lang _L;
    public ChatCards(TelronexApi api, Lang lang) { _api = api; _L = lang; }

    /// <summary>
    /// Every lookup key gets the "cm." prefix before Strings resolves it for the current language.
    /// </summary>
    string T(string key) => Strings.Get(_L, "cm." + key);
    /// <summary>
    /// Fills one placeholder: T("kOverdue", "n", "3") replaces "{n}" with "3" in the looked-up
    /// text.
    /// </summary>
    string T(string key, string name, string value) => T(key).Replace("{" + name + "}", value);
    /// <summary>Optional vocabulary — a missing key returns null so the
    /// caller falls back to the raw wire value instead of a placeholder.</summary>
    string? Opt(string key) => Strings.Has(_L, "cm." + key) ? T(key) : null;
    CultureInfo Culture => _L.Culture;

    public string Num(double n)
    {
        // Rounds to whole units before grouping, so 2499.6 becomes 2500 and cents never appear.
        var s = Math.Round(n).ToString("N0", Culture);
        // ES/PT: thousands grouping only from 10 000 up — "2500" beats
        // the es-ES "2.500" on a widget.
        return (_L == Lang.Pt || _L == Lang.Es) && Math.Abs(n) < 10000
            ? s.Replace(Culture.NumberFormat.NumberGroupSeparator, "")
            : s;
    }

    /// <summary>Currency with its symbol; order follows the UI language
    /// (en "$5,000.00", br "R$ 1.234,56", es/pt "1.234,56 €").</summary>
    public string Money(double v, string? currency)
    {
        // A null or empty code defaults to EUR, and codes are upper-cased, so "usd" maps to "US$";
        // an unlisted code such as "CHF" is shown as the code itself.
        var cur = string.IsNullOrEmpty(currency) ? "EUR" : currency.ToUpperInvariant();
        var sym = cur switch { "EUR" => "€", "USD" => "US$", "BRL" => "R$", "GBP" => "£", _ => cur };
        var n = Num(v);
        // en puts the symbol straight before the number, br adds a space, and every other language
        // puts it after: Spanish with 2500 EUR gives "2500 €".
        return _L.Code switch { "en" => sym + n, "br" => sym + " " + n, _ => n + " " + sym };
    }

    public string Weekday(DateTime d)
    {
        // Dots from abbreviated day names are removed, then the result is cut to three characters.
        var w = d.ToString("ddd", Culture).Replace(".", "");
        return w.Length <= 3 ? w : w[..3];
    }

    /// <summary>Mon, Tue…, Today/Tomorrow for the next week — what a
    /// person sees, instead of a bare date glued to a time.</summary>
    public string DayLabel(DateTime d)
    {
        // Compares calendar dates in local time, so the time of day is ignored; past dates and
        // dates two or more days ahead fall through to the formatted date.
        var diff = (d.Date - DateTime.Today).Days;
        if (diff == 0) return T("gToday");
        if (diff == 1) return T("tomorrow");
        // English drops the comma after the day name; dots from abbreviations are stripped as in
        // Weekday.
        return d.ToString(_L == Lang.En ? "ddd d MMM" : "ddd, d MMM", Culture).Replace(".", "");
    }

    /// <summary>
    /// Parses only the first ten characters, so a full timestamp still gives its date; shorter or
    /// differently laid-out strings give null.
    /// </summary>
    static DateTime? ParseDay(string? s) =>
        s != null && s.Length >= 10
        && DateTime.TryParseExact(s[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : null;

    /// <summary>
    /// A string without an offset is read as UTC and then shifted to local time; null or
    /// unparseable input gives null.
    /// </summary>
    static DateTime? ParseWhen(string? s) =>
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d.LocalDateTime : null;

    (string Text, bool Overdue) Due(string? iso)
    {
        // Returns empty text and not overdue when the due value is missing or unparseable.
        var d = ParseWhen(iso);
        if (d is null) return ("", false);
        // Compares the full time with now, so a task due earlier today counts as overdue even
        // though its label says today.
        var past = d < DateTime.Now;
        // The time is added only when it isn't exactly midnight, so date-only due values show just
        // the day; an overdue task due at 14:30 today reads "<overdue> · <today> 14:30".
        return ((past ? T("overdue") + " · " : "") + DayLabel(d.Value)
                + (d.Value.Hour != 0 || d.Value.Minute != 0 ? " " + d.Value.ToString("HH:mm", CultureInfo.InvariantCulture) : ""), past);
    }

    /// <summary>Origin of a lead/sale through the org's own labels (what
    /// the cliente gave when creating the source), raw wire value kept
    /// as the fallback.</summary>
    string Source(string? s) => s == null ? "" : Opt("src_" + s) ?? s;

    public static string Initials(string? name)
    {
        // A null name becomes "?", and splitting on spaces with empty entries removed ignores
        // repeated spaces.
        var p = (name ?? "?").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Takes the first letters of the first and last words, so "ana maria silva" gives "AS", a
        // single word gives one letter and a blank name gives "?".
        return p.Length == 0
            ? "?"
            : (p[0][..1] + (p.Length > 1 ? p[^1][..1] : "")).ToUpperInvariant();
    }

    /// <summary>
    /// Keeps digits only, so "+34 600-123" becomes "34600123"; null gives an empty string.
    /// </summary>
    static string Digits(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    CardRow AgendaRow(AgendaEntry x)
    {
        // A missing kind is treated as event, and a kind without a translation also falls back to
        // the event label.
        var type = Opt("k_" + (x.Kind ?? "event")) ?? T("k_event");
        // The status badge appears only when a translation exists for that status.
        var meta = x.Status == null ? null : Opt("st_" + x.Status);
        var sub = string.Join(" · ", new[] { x.Time, x.Sub, type }.Where(s => !string.IsNullOrEmpty(s)));
        // confirmed and done are shown as ok, cancelled and no_show as bad, and any other status
        // gets no tone.
        var tone = x.Status is "confirmed" or "done" ? "ok" : x.Status is "cancelled" or "no_show" ? "bad" : "";
        // An untitled entry uses its type label, and an entry without its own Url links to the
        // calendar.
        return new CardRow(string.IsNullOrEmpty(x.Title) ? type : x.Title!, sub, false, meta, tone,
            string.IsNullOrEmpty(x.Url) ? "/activity/calendar" : "/activity/" + x.Url, ParseDay(x.Date), true);
    }

    CardRow TaskRow(CrmTask x)
    {
        // Uses Due so the overdue flag and the subtitle come from the same parsed time.
        var (due, past) = Due(x.DueAt);
        // Only the pathological band is flagged; normal priority stays quiet.
        var pr = x.Priority is null or "normal" ? null : Opt("p_" + x.Priority);
        // urgent and high get the bad tone; the task id and done state are carried on the row.
        return new CardRow(x.Title ?? "", due, past, pr, x.Priority is "urgent" or "high" ? "bad" : "",
            "/activity/tasks/" + x.Id, TaskId: x.Id, Done: x.Done);
    }

    CardRow LeadRow(CrmLead x)
    {
        // A display phone, or a hidden phone, decides the channel even when the digits are empty;
        // only when both are absent is channel null and the fallback below used.
        var channel = x.PhoneDisplay != null || x.PhoneHidden ? Digits(x.PhoneDisplay) : null;
        // WhatsApp-only leads have no phone column — the sender's number
        // lives on x.WhatsApp. A "phone" that looks like a Meta id (@lid)
        // or isn't an E.164-length number is never shown.
        if (channel is null)
        {
            // A non-empty WhatsApp value wins over Phone.
            var raw = x.WhatsApp is { Length: > 0 } w ? w : x.Phone ?? "";
            var d = Digits(raw);
            // Only 7 to 13 digits are kept: "+55 11 91234-5678" gives 13 digits and is shown,
            // while an @lid value or a 5-digit string becomes empty.
            channel = raw.Contains("@lid", StringComparison.OrdinalIgnoreCase) || d.Length is < 7 or > 13 ? "" : d;
        }
        // Interest is preferred, and NextAction fills in only when Interest is empty.
        var sub = string.Join(" · ", new[] { x.Company, Source(x.Source), string.IsNullOrEmpty(x.Interest) ? x.NextAction : x.Interest }
            .Where(s => !string.IsNullOrEmpty(s)));
        // The title falls back from name to "+digits" to email to empty, and WhatsApp is null
        // whenever no usable channel remains.
        return new CardRow(string.IsNullOrEmpty(x.Name) ? (channel.Length > 0 ? "+" + channel : x.Email ?? "") : x.Name!, sub, false,
            null, "", "/activity/leads/" + x.Id,
            Initials: Initials(x.Name), WhatsApp: channel.Length > 0 ? channel : null,
            Email: string.IsNullOrEmpty(x.Email) ? null : x.Email);
    }

    public string AutomationWhen(Automation x)
    {
        var when = x.When ?? "";
        // With When "weekly" and a next run tomorrow at 09:00, the result is "weekly · " followed
        // by auNext filled with the tomorrow label and "09:00".
        if (ParseWhen(x.NextRunAt) is { } n)
            when += (when.Length > 0 ? " · " : "") + T("auNext", "d", DayLabel(n) + " " + n.ToString("HH:mm", CultureInfo.InvariantCulture));
        return when;
    }

    /// <summary>Translated lifecycle value, raw kept as the fallback.</summary>
    public string AutomationStatus(Automation x) => Opt("au_" + x.Status) ?? x.Status ?? "";

    /// <summary>
    /// This is not an async method, so an unknown kind throws on the call itself, not from the
    /// returned task.
    /// </summary>
    public Task<ChatCard> LoadAsync(string kind, CancellationToken ct = default) => kind switch
    {
        "today" => TodayAsync(ct),
        "agenda" => AgendaAsync(ct),
        "tasks" => TasksAsync(ct),
        "automations" => AutomationsAsync(ct),
        "leads" => LeadsAsync(ct),
        "sales" => SalesAsync(ct),
        "usage" => UsageAsync(ct),
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// Uses the same text for title and summary with no KPIs or sections, so the summary says
    /// plainly that nothing exists.
    /// </summary>
    ChatCard Empty(string kind, string key) =>
        new(kind, T(key), new(), new(), T(key));

    async Task<ChatCard> TodayAsync(CancellationToken ct)
    {
        // Dashboard failures aren't caught here; only the billing call below is wrapped.
        var d = await _api.GetAsync("api/crm/dashboard", CoreJson.Default.DashboardFull, ct).ConfigureAwait(false);
        // Billing is a separate service (404s when not wired) — best
        // effort, the card still renders without it.
        UsageDetail? u = null;
        // Only ApiException is swallowed, and the usage KPI is then left out; other exception
        // types propagate.
        try { u = await _api.GetAsync("billing/usage?lang=" + Strings.Code(_L), CoreJson.Default.UsageDetail, ct).ConfigureAwait(false); }
        catch (ApiException) { }

        // A missing KPI block counts as zeros in EUR.
        var k = d.Kpi ?? new KpiFull(0, 0, 0, 0, 0, "EUR");
        var week = d.Counts?.Calendar7 ?? 0;
        // Change is computed only when the previous period is positive: sales of 1500 against 1000
        // gives 50.
        int? change = k.SalesPrev30 > 0 ? (int)Math.Round((k.Sales30 - k.SalesPrev30) * 100 / k.SalesPrev30) : null;
        // The sales chip reads "+50%" for positive change, and its flag is true only for
        // non-negative change; a null change gives no chip and false.
        var kpis = new List<CardKpi>
        {
            new("calendar", Num(week), T("kWeek"), "agenda"),
            new("tasks", Num(k.TasksOpen), T("kTasks"), "tasks",
                k.TasksOverdue > 0 ? T("kOverdue", "n", Num(k.TasksOverdue)) : null),
            new("leads", Num(k.LeadsNew), T("kLeads"), "leads"),
            new("sales", Money(k.Sales30, k.Currency), T("kSales"), "sales",
                change is int p ? (p >= 0 ? "+" : "") + p + "%" : null,
                change >= 0)
        };
        // Shows "used / limit" only when the limit is positive, otherwise just the used count.
        if (u != null) kpis.Add(new CardKpi("usage", Num(u.Used) + (u.Limit > 0 ? " / " + Num(u.Limit) : ""), T("kInter"), "usage"));
        // Both lists are capped at five, and a section is added only when its list is non-empty.
        var upcoming = (d.Upcoming ?? new()).Take(5).ToList();
        var overdue = (d.Overdue ?? new()).Take(5).ToList();
        var sections = new List<CardBox>();
        if (upcoming.Count > 0)
            sections.Add(new CardBox(T("upNext"), "/activity/calendar", upcoming.Select(AgendaRow).ToList()));
        if (overdue.Count > 0)
            sections.Add(new CardBox(T("odTasks"), "/activity/tasks", overdue.Select(TaskRow).ToList()));

        // Counts are written unformatted and money goes through Money; upcoming entries appear as
        // "Date Time Title" and overdue tasks by title only.
        var summary = T("cToday") + " " + T("kWeek") + ": " + week + "; " + T("kTasks") + ": " + k.TasksOpen
            + (k.TasksOverdue > 0 ? " (" + T("kOverdue", "n", k.TasksOverdue.ToString(CultureInfo.InvariantCulture)) + ")" : "")
            + "; " + T("kLeads") + ": " + k.LeadsNew + "; " + T("kSales") + ": " + Money(k.Sales30, k.Currency)
            + (upcoming.Count > 0 ? ". " + T("upNext") + ": " + string.Join("; ", upcoming.Select(x => $"{x.Date} {x.Time} {x.Title}")) : "")
            + (overdue.Count > 0 ? ". " + T("odTasks") + ": " + string.Join("; ", overdue.Select(x => x.Title)) : "");
        return new ChatCard("today", T("cToday"), kpis, sections, summary);
    }

    async Task<ChatCard> AgendaAsync(CancellationToken ct)
    {
        var d = await _api.GetAsync("api/crm/dashboard", CoreJson.Default.DashboardFull, ct).ConfigureAwait(false);
        // Agenda reuses the dashboard's upcoming list, capped at twelve entries.
        var items = (d.Upcoming ?? new()).Take(12).ToList();
        if (items.Count == 0) return Empty("agenda", "cAgenda0");
        // The summary adds each entry's sub in parentheses and its raw status code in brackets.
        return new ChatCard("agenda", T("cAgenda"), new(),
            new List<CardBox> { new(T("agenda"), "/activity/calendar", items.Select(AgendaRow).ToList()) },
            T("cAgenda") + " " + string.Join("; ", items.Select(x => $"{x.Date} {x.Time} {x.Title}"
                + (string.IsNullOrEmpty(x.Sub) ? "" : " (" + x.Sub + ")") + (string.IsNullOrEmpty(x.Status) ? "" : " [" + x.Status + "]"))));
    }

    async Task<ChatCard> TasksAsync(CancellationToken ct)
    {
        // Only open tasks are requested; the header count comes from Total, not from the ten
        // shown.
        var d = await _api.GetAsync("api/crm/tasks?status=open", CoreJson.Default.ListOfCrmTask, ct).ConfigureAwait(false);
        var items = (d.Items ?? new()).Take(10).ToList();
        if (items.Count == 0) return Empty("tasks", "cTasks0");
        // A due value laid out as "yyyy-MM-ddTHH:mm:ss" becomes "yyyy-MM-dd HH:mm" in the summary;
        // values shorter than 16 characters are left out.
        return new ChatCard("tasks", T("cTasks"), new(),
            new List<CardBox> { new(T("tasks") + (d.Total > 0 ? " · " + Num(d.Total) : ""), "/activity/tasks", items.Select(TaskRow).ToList()) },
            T("cTasks") + " " + string.Join("; ", items.Select(x => $"#{x.Id} {x.Title}" + (x.DueAt is { Length: >= 16 } ? " (" + x.DueAt[..16].Replace('T', ' ') + ")" : ""))));
    }

    async Task<ChatCard> AutomationsAsync(CancellationToken ct)
    {
        // The list isn't capped, so the header count equals the number of rows.
        var items = await AutomationListAsync(ct).ConfigureAwait(false);
        if (items.Count == 0) return Empty("automations", "cAuto0");
        // Each row keeps its Automation object in Auto, and the summary lists kind and id, the
        // pair AutomationAsync uses to address one automation.
        return new ChatCard("automations", T("cAuto"), new(),
            new List<CardBox> { new(T("automations") + " · " + Num(items.Count), "/activity/automations",
                items.Select(x => new CardRow(x.Title ?? "", AutomationWhen(x), false, null, "") { Auto = x }).ToList())
                { Automations = true } },
            T("cAuto") + " " + string.Join("; ", items.Select(x => $"[{x.Kind} {x.Id}] {x.Title} ({x.When}; {x.Status})")));
    }

    /// <summary>All automation kinds in one list.</summary>
    public async Task<List<Automation>> AutomationListAsync(CancellationToken ct = default)
    {
        // The language code is sent with the request, and a null item list becomes empty.
        var d = await _api.GetAsync("api/automations?lang=" + Strings.Code(_L), CoreJson.Default.ListOfAutomation, ct).ConfigureAwait(false);
        return d.Items ?? new();
    }

    async Task<ChatCard> LeadsAsync(CancellationToken ct)
    {
        // Only leads in the new stage are requested, capped at eight.
        var d = await _api.GetAsync("api/crm/leads?stage=new", CoreJson.Default.ListOfCrmLead, ct).ConfigureAwait(false);
        var items = (d.Items ?? new()).Take(8).ToList();
        if (items.Count == 0) return Empty("leads", "cLeads0");
        return new ChatCard("leads", T("cLeads"), new(),
            new List<CardBox> { new(T("leads") + (d.Total > 0 ? " · " + Num(d.Total) : ""), "/activity/leads", items.Select(LeadRow).ToList()) },
            T("cLeads") + " " + string.Join("; ", items.Select(x => $"#{x.Id} {(string.IsNullOrEmpty(x.Name) ? x.Phone : x.Name)}"
                + (string.IsNullOrEmpty(x.Company) ? "" : " (" + x.Company + ")") + (string.IsNullOrEmpty(x.Source) ? "" : " [" + x.Source + "]"))));
    }

    async Task<ChatCard> SalesAsync(CancellationToken ct)
    {
        var d = await _api.GetAsync("api/crm/sales", CoreJson.Default.SalesList, ct).ConfigureAwait(false);
        var items = (d.Items ?? new()).Take(8).ToList();
        if (items.Count == 0) return Empty("sales", "cSales0");
        // Sums are keyed by currency, giving one won KPI per currency; pipeline KPIs are added
        // only for non-zero values.
        var sums = d.Sums ?? new();
        var kpis = sums.Select(s => new CardKpi("won", Money(s.Value, s.Key), T("won"))).Concat(
                   (d.Pipeline ?? new()).Where(p => p.Value != 0).Select(p => new CardKpi("pipe", Money(p.Value, p.Key), T("pipe")))).ToList();
        // The subtitle is the amount plus the translated source; won is shown as ok, lost as bad,
        // and the date comes from CreatedAt.
        var rows = items.Select(x => new CardRow(x.Title ?? "", Money(x.Amount, x.Currency)
                + (string.IsNullOrEmpty(x.Source) ? "" : " · " + Source(x.Source)), false,
            x.Stage == null ? null : Opt("s_" + x.Stage),
            x.Stage == "won" ? "ok" : x.Stage == "lost" ? "bad" : "", "/activity/sales/" + x.Id, ParseWhen(x.CreatedAt), true)).ToList();
        // The summary lists won totals per currency, then each sale with its raw stage code.
        return new ChatCard("sales", T("cSales"), kpis,
            new List<CardBox> { new(T("sales") + (d.Total > 0 ? " · " + Num(d.Total) : ""), "/activity/sales", rows) },
            T("cSales") + " " + string.Join(", ", sums.Select(s => T("won") + " " + Money(s.Value, s.Key)))
            + ". " + string.Join("; ", items.Select(x => $"{x.Title} {Money(x.Amount, x.Currency)} [{x.Stage}]")));
    }

    async Task<ChatCard> UsageAsync(CancellationToken ct)
    {
        // Unlike the today card, a billing failure here propagates to the caller.
        var d = await _api.GetAsync("billing/usage?lang=" + Strings.Code(_L), CoreJson.Default.UsageDetail, ct).ConfigureAwait(false);
        // Capped at 100: 750 of 1000 gives 75 and 1200 of 1000 gives 100; without a limit it is 0
        // and the meter is hidden.
        var pct = d.Limit > 0 ? Math.Min(100, Math.Round(d.Used * 100.0 / d.Limit)) : 0;
        // Remaining is clamped at zero when use exceeds the limit.
        var sub = d.Limit > 0
            ? T("left", "n", Num(Math.Max(0, d.Limit - d.Used))) + (string.IsNullOrEmpty(d.RenewsText) ? "" : " · " + d.RenewsText)
            : d.RenewsText;
        // Keeps the six busiest channels with positive use, largest first.
        var byChannel = (d.ByChannel ?? new())
            .Where(x => x.Value > 0).OrderByDescending(x => x.Value).Take(6).ToList();
        // Bars scale against the top channel, with a floor of 1 to avoid dividing by zero.
        int max = byChannel.Count > 0 ? Math.Max(1, byChannel[0].Value) : 1;
        var labels = d.ChannelLabels ?? new();
        // 50 against a top of 200 gives a meter of 25; the floor of 4 keeps small channels
        // visible; the label falls back to the raw key.
        var rows = byChannel.Select(x => new CardRow(labels.TryGetValue(x.Key, out var l) ? l : x.Key, null, false,
            Num(x.Value), "", Meter: Math.Max(4, Math.Round(x.Value * 100.0 / max)))).ToList();
        var box = new CardBox(string.IsNullOrEmpty(d.PlanLabel) ? T("usage") : d.PlanLabel, "/billing", rows)
        {
            Big = Num(d.Used), BigOf = d.Limit > 0 ? "/ " + Num(d.Limit) : null,
            Meter = d.Limit > 0 ? pct : null, Muted = sub,
            SubHead = rows.Count > 0 ? T("byCh") : null
        };
        // The summary uses raw numbers and adds the plan label when present.
        return new ChatCard("usage", T("cUsage"), new(), new List<CardBox> { box },
            T("cUsage") + " " + d.Used + (d.Limit > 0 ? " / " + d.Limit : "") + (string.IsNullOrEmpty(d.PlanLabel) ? "" : " (" + d.PlanLabel + ")"));
    }

    /// <summary>
    /// Marks the task done with a PUT of {"done":true}; the response is not used.
    /// </summary>
    public Task CompleteTaskAsync(int id, CancellationToken ct = default) =>
        _api.PutJsonAsync($"api/crm/tasks/{id}", new JsonObject { ["done"] = true }, CoreJson.Default.JsonElement, ct);

    /// <summary>pause/resume/cancel one automation by kind and id.</summary>
    public async Task<(bool Ok, string Msg)> AutomationAsync(Automation x, string action, CancellationToken ct = default)
    {
        try
        {
            // The kind is URL-escaped, and the request body is an empty JSON object.
            await _api.PostJsonAsync($"api/automations/{Uri.EscapeDataString(x.Kind)}/{x.Id}/{action}",
                new JsonObject(), CoreJson.Default.JsonElement, ct).ConfigureAwait(false);
            // Any action other than cancel or pause gets the resume message.
            return (true, T(action == "cancel" ? "auOkCancel" : action == "pause" ? "auOkPause" : "auOkResume", "t", x.Title ?? ""));
        }
        catch (ApiException ex)
        {
            // A 409 maps to auErrMax, a 404 to auErrGone and any other ApiException to auErr;
            // other exception types propagate.
            return (false, T(ex.Status == HttpStatusCode.Conflict ? "auErrMax"
                : ex.Status == HttpStatusCode.NotFound ? "auErrGone" : "auErr"));
        }
    }

    /// <summary>
    /// Fills the cancel confirmation with the automation's title, or an empty string when it has
    /// none.
    /// </summary>
    public string CancelQuestion(Automation x) => T("auCancelQ", "t", x.Title ?? "");

    /// <summary>
    /// A new ChatService over the same API is created on each call.
    /// </summary>
    public Task<Usage> ChargeAsync(string reason, CancellationToken ct = default) =>
        new ChatService(_api).ChargeAsync(reason, ct);
}
