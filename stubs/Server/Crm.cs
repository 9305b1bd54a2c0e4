// Stands in for the TELRONEX web API: the CRM (leads and contacts, tasks, sales, bookings, services, events, agenda,
// availability and its free slots, customer conversations, call recordings, automations, the dashboard's KPIs).
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using static Telronex.Server.Routes;

namespace Telronex.Server;

public static class Crm
{
    static readonly string[] LeadFields =
    [
        "name", "phone", "whatsapp", "telegram", "email", "website", "company", "role", "category", "source", "interest", "tags", "stage",
        "next_action", "next_at", "preferred_channel", "instagram", "facebook", "linkedin", "x_handle", "tiktok", "address", "city", "postal",
        "country", "notes", "session_key", "conversation_key", "birthday", "ai_enriched_at", "phone_display", "photo", "ai_instructions",
    ];
    static readonly string[] Kinds = ["bookings", "services", "sales", "tasks", "events"];
    static readonly Dictionary<string, string> PageKinds = new()
    {
        ["leads"] = "leads", ["contacts"] = "leads", ["tasks"] = "tasks", ["sales"] = "sales", ["bookings"] = "bookings", ["events"] = "events",
        ["services"] = "services", ["automations"] = "automations", ["meetings"] = "meetings", ["conversations"] = "conversations",
        ["agenda"] = "bookings", ["tickets"] = "tickets", ["mail"] = "mail", ["mailbox"] = "mail", ["products"] = "products",
    };
    public static string? KindOfPage(string page) => PageKinds.GetValueOrDefault(page.ToLowerInvariant());

    static DateTime Now => DateTime.UtcNow;
    internal static string Iso(DateTime d) => d.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    static string Ymd(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public static string Digits(string? s) => new((s ?? "").Where(char.IsAsciiDigit).ToArray());
    static string S(JsonObject o, string k) => Req.Str(o[k]) ?? "";
    static bool Open(JsonObject t) => S(t, "status") is not ("done" or "completed" or "cancelled" or "suggested") && !Req.True(t["done"]);
    static bool Won(JsonObject s) => S(s, "stage") is "won" or "paid" or "closed" or "ganho";
    static bool Lost(JsonObject s) => S(s, "stage") is "lost" or "perdido" or "cancelled";

    /// <summary>The period filter: "today", "7d"/"week", "30d"/"month", "90d", "year", "all" or "" (everything).</summary>
    static bool InPeriod(JsonObject o, string period, string field = "created_at")
    {
        if (period is "" or "all") return true;
        var d = Req.When(o[field]) ?? Req.When(o["created_at"]);
        if (d is null) return false;
        var days = period switch { "today" => 1, "week" or "7d" => 7, "month" or "30d" => 30, "90d" or "quarter" => 90, "year" or "365d" => 365, _ => int.TryParse(period.TrimEnd('d'), out var n) ? n : 36500 };
        return d >= Now.Date.AddDays(1 - days);
    }

    static JsonObject Lead(Req r, JsonObject body)
    {
        var l = new JsonObject();
        foreach (var f in LeadFields) l[f] = "";
        l["stage"] = "new"; l["phone_hidden"] = false; l["is_contact"] = false; l["ai_off"] = false; l["has_conversation"] = false;
        Req.Merge(l, body);
        l["phone_display"] = S(l, "phone");
        return l;
    }

    /// <summary>A dated item of the agenda: what a booking, event, task or meeting shows there.</summary>
    static IEnumerable<JsonObject> AgendaItems(Req r)
    {
        foreach (var b in r.Col("bookings"))
            yield return Row("booking", b, S(b, "client_name"), S(b, "client_name"), S(b, "date"), S(b, "time"), (int)Req.Num(b["duration"]), S(b, "service"), S(b, "location"));
        foreach (var e in r.Col("events"))
        {
            var at = Req.When(e["starts_at"]);
            yield return Row("event", e, S(e, "title"), "", at is { } a ? Ymd(a) : "", at is { } t ? t.ToString("HH:mm") : "", (int)Req.Num(e["duration_min"]), "", S(e, "location"));
        }
        foreach (var t in r.Col("tasks").Where(t => Open(t) && Req.When(t["due_at"]) is not null))
        {
            var at = Req.When(t["due_at"])!.Value;
            yield return Row("task", t, S(t, "title"), "", Ymd(at), at.ToString("HH:mm"), 0, "", "");
        }
        foreach (var m in r.Col("crm_meetings"))
        {
            var at = Req.When(m["starts_at"]);
            yield return Row("meeting", m, S(m, "title"), S(m, "attendees"), at is { } a ? Ymd(a) : "", at is { } t ? t.ToString("HH:mm") : "", (int)Req.Num(m["duration_min"]), "", S(m, "link"));
        }
    }

    static JsonObject Row(string kind, JsonObject o, string title, string who, string date, string time, int minutes, string service, string location) => new()
    {
        ["kind"] = kind, ["id"] = o["id"]!.DeepClone(), ["title"] = title.Length > 0 ? title : kind, ["who"] = who, ["phone"] = S(o, "phone"),
        ["service"] = service, ["location"] = location, ["date"] = date, ["time"] = time, ["minutes"] = minutes,
        ["status"] = S(o, "status"), ["notes"] = S(o, "notes"), ["url"] = $"{kind}s/{Req.Str(o["id"])}",
    };

    public static JsonObject Dashboard(Req r)
    {
        var leads = r.Col("leads");
        var tasks = r.Col("tasks");
        var sales = r.Col("sales");
        var cur = sales.Select(s => S(s, "currency")).FirstOrDefault(c => c.Length > 0) ?? "EUR";
        double Sum(IEnumerable<JsonObject> x) => x.Sum(s => Req.Num(s["amount"]));
        var won30 = sales.Where(s => Won(s) && InPeriod(s, "30d", "closed_at")).ToList();
        var wonPrev = sales.Where(s => Won(s) && (Req.When(s["closed_at"]) ?? Req.When(s["created_at"])) is { } d && d < Now.Date.AddDays(-29) && d >= Now.Date.AddDays(-59)).ToList();
        var pipe = sales.Where(s => !Won(s) && !Lost(s)).ToList();
        var overdue = tasks.Where(t => Open(t) && Req.When(t["due_at"]) < Now).ToList();
        var agenda = AgendaItems(r).Where(a => Req.When(a["date"]) is { } d && d >= Now.Date).OrderBy(a => S(a, "date") + S(a, "time")).ToList();
        var week = agenda.Count(a => Req.When(a["date"]) < Now.Date.AddDays(7));
        var meetings7 = agenda.Count(a => S(a, "kind") == "meeting" && Req.When(a["date"]) < Now.Date.AddDays(7));
        var convs = r.Col("conversations");
        var kpi = new JsonObject
        {
            ["leads_new"] = leads.Count(l => S(l, "stage") == "new"), ["clients"] = leads.Count(l => Req.True(l["is_contact"]) || S(l, "stage") is "client" or "won"),
            ["tasks_open"] = tasks.Count(Open), ["tasks_overdue"] = overdue.Count, ["sales_30"] = Sum(won30), ["sales_prev_30"] = Sum(wonPrev),
            ["sales_count_30"] = won30.Count, ["pipeline_value"] = Sum(pipe), ["pipeline_count"] = pipe.Count, ["leads_30"] = leads.Count(l => InPeriod(l, "30d")),
            ["contacts_total"] = leads.Count(l => Req.True(l["is_contact"])), ["meetings_7"] = meetings7,
            ["bookings_unseen"] = r.Col("bookings").Count(b => Req.Num(b["lido"]) == 0), ["currency"] = cur,
            ["currency_symbol"] = cur.ToUpperInvariant() switch { "EUR" => "€", "USD" => "$", "BRL" => "R$", "GBP" => "£", _ => cur },
        };
        return new JsonObject
        {
            ["kpi"] = kpi,
            ["counts"] = new JsonObject
            {
                ["agenda"] = agenda.Count, ["tasks"] = tasks.Count(Open), ["automations"] = r.Col("automations").Count(a => S(a, "status") == "active"),
                ["calendar_7"] = week, ["conversations"] = convs.Count(c => Req.True(c["needs"])),
            },
            ["upcoming"] = Req.Arr(agenda.Take(10)),
            ["overdue"] = Req.Arr(overdue.Take(10)),
            ["sales_by_month"] = new JsonArray(Enumerable.Range(0, 6).Select(i => Now.AddMonths(-5 + i)).Select(m =>
            {
                var key = m.ToString("yyyy-MM");
                var inMonth = sales.Where(s => Won(s) && (S(s, "closed_at").Length > 0 ? S(s, "closed_at") : S(s, "created_at")).StartsWith(key)).ToList();
                return (JsonNode?)new JsonObject { ["month"] = key, ["amount"] = Sum(inMonth), ["count"] = inMonth.Count, ["leads"] = leads.Count(l => S(l, "created_at").StartsWith(key)) };
            }).ToArray()),
            ["funnel"] = Count(leads, l => S(l, "stage")),
            ["conversations"] = Count(convs, c => S(c, "channel").Length > 0 ? S(c, "channel") : "whatsapp"),
            ["pipeline"] = new JsonObject(sales.GroupBy(s => S(s, "stage")).Select(g => KeyValuePair.Create(g.Key, (JsonNode?)new JsonObject { ["count"] = g.Count(), ["amount"] = Sum(g) }))),
        };
    }

    static JsonObject Count(IEnumerable<JsonObject> xs, Func<JsonObject, string> key) => new(xs.GroupBy(key).Select(g => KeyValuePair.Create(g.Key, (JsonNode?)g.Count())));

    /// <summary>One kind's list: filtered by the query (q, status, stage, period, when, upcoming) and paged.</summary>
    static JsonObject List(Req r, string kind)
    {
        var items = r.Col(kind).Where(o => Req.Has(o, r.Q("q"))).Where(o => InPeriod(o, r.Q("period"), kind == "sales" ? "closed_at" : kind == "bookings" ? "date" : "created_at"));
        var status = r.Q("status");
        if (kind == "tasks")
            items = status switch
            {
                "open" => items.Where(Open), "all" => items, "suggested" => items.Where(t => S(t, "status") == "suggested"),
                "done" => items.Where(t => !Open(t) && S(t, "status") != "suggested"), _ => items.Where(t => S(t, "status") != "suggested"),
            };
        else if (status is not ("" or "upcoming")) items = items.Where(o => Req.Is(o, "status", status));
        if (r.Q("stage") != "") items = items.Where(o => Req.Is(o, "stage", r.Q("stage")));
        var dateField = kind switch { "bookings" => "date", "events" => "starts_at", "tasks" => "due_at", _ => "" };
        if (dateField != "" && (r.Q("upcoming") == "1" || r.Q("when") == "upcoming")) items = items.Where(o => Req.When(o[dateField]) is not { } d || d >= Now.Date).OrderBy(o => S(o, dateField));
        if (dateField != "" && r.Q("when") == "past") items = items.Where(o => Req.When(o[dateField]) < Now.Date);
        var list = items.ToList();
        var page = r.Page(list, 20);
        page["telronex_tasks"] = kind == "tasks" ? Req.Arr(r.Col("remote_tasks")) : new JsonArray();   // the tasks asked of the assistant
        // the chips' counts, of all the account holds: bookings by status, events by when
        if (kind == "bookings") page["counts"] = Count(r.Col("bookings"), b => S(b, "status"));
        if (kind == "events") page["counts"] = new JsonObject
        {
            ["upcoming"] = r.Col("events").Count(e => Req.When(e["starts_at"]) is not { } d || d >= Now.Date),
            ["past"] = r.Col("events").Count(e => Req.When(e["starts_at"]) < Now.Date), ["all"] = r.Col("events").Count,
        };
        if (kind == "sales")
        {
            page["counts"] = Count(r.Col("sales"), s => S(s, "stage"));
            page["sums"] = new JsonObject(list.Where(Won).GroupBy(s => S(s, "currency").ToUpperInvariant() is { Length: > 0 } c ? c : "EUR").Select(g => KeyValuePair.Create(g.Key, (JsonNode?)g.Sum(s => Req.Num(s["amount"])))));
            page["pipeline"] = new JsonObject(list.Where(s => !Won(s) && !Lost(s)).GroupBy(s => S(s, "currency").ToUpperInvariant() is { Length: > 0 } c ? c : "EUR").Select(g => KeyValuePair.Create(g.Key, (JsonNode?)g.Sum(s => Req.Num(s["amount"])))));
        }
        return page;
    }

    // ---- customer conversations (they arrive from outside: --seed "conversations") ------------------
    internal static JsonObject? Conv(Req r, string phone) => r.Col("conversations").FirstOrDefault(c => S(c, "phone") == phone || (Digits(phone).Length > 5 && Digits(S(c, "phone")) == Digits(phone)));

    public static void AddMessage(Req r, string phone, string? name, string text, bool fromMe, JsonObject? extra = null)
    {
        var c = Conv(r, phone) ?? r.Add("conversations", new JsonObject { ["phone"] = phone, ["name"] = name ?? phone, ["channel"] = phone.Contains(':') ? phone.Split(':')[0] : "whatsapp", ["messages"] = new JsonArray() });
        var m = new JsonObject { ["role"] = fromMe ? "assistant" : "user", ["content"] = text, ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["by"] = fromMe ? "owner" : null };
        if (extra is not null) Req.Merge(m, extra);
        (c["messages"] as JsonArray ?? (JsonArray)(c["messages"] = new JsonArray())).Add(m);
        c["needs"] = !fromMe;
        c["updated_at"] = Store.Now();
    }

    static JsonObject ConvItem(JsonObject c)
    {
        var msgs = c["messages"] as JsonArray ?? new JsonArray();
        var last = msgs.LastOrDefault() as JsonObject;
        var ts = last is null ? (DateTimeOffset?)null : DateTimeOffset.FromUnixTimeSeconds((long)Req.Num(last["ts"]));
        var when = ts?.UtcDateTime is { } w ? Iso(w) : S(c, "updated_at");
        return new JsonObject
        {
            ["name"] = S(c, "name"), ["push_name"] = S(c, "name"), ["text"] = last is null ? "" : S(last, "content"), ["when"] = when,
            ["when_local"] = ts?.LocalDateTime.ToString("dd/MM HH:mm") ?? "", ["status"] = S(c, "status").Length > 0 ? S(c, "status") : "open",
            ["needs"] = Req.True(c["needs"], false), ["msgs"] = msgs.Count, ["phone_raw"] = S(c, "phone"), ["phone_display"] = S(c, "phone"),
            ["email"] = S(c, "email"), ["sale"] = S(c, "sale"), ["channel"] = S(c, "channel").Length > 0 ? S(c, "channel") : "whatsapp",
            ["phone_hidden"] = Req.True(c["phone_hidden"], false),
        };
    }

    static object Automations(Req r) => new JsonObject
    {
        ["items"] = new JsonArray(r.Col("automations").Select(a =>
        {
            var x = a.DeepClone().AsObject();
            var kind = S(a, "kind").Length > 0 ? S(a, "kind") : "routine";
            x["kind"] = kind; x["when"] = S(a, "when").Length > 0 ? S(a, "when") : S(a, "schedule");
            x["actions"] = new JsonArray((S(a, "status") == "paused" ? new[] { "resume", "cancel" } : new[] { "pause", "cancel" }).Select(v => (JsonNode?)v).ToArray());
            x["editable"] = kind is "routine" or "topic_reply";
            if (kind == "topic_reply") x["topic"] = new JsonObject { ["topic"] = S(a, "topic"), ["answer"] = S(a, "answer"), ["link"] = S(a, "link"), ["title"] = S(a, "title") };
            return (JsonNode?)x;
        }).ToArray()),
        ["total"] = r.Col("automations").Count,
    };

    static JsonObject SaveAutomation(Req r, string kind, string? id)
    {
        var title = r.S("title").Trim();
        if (title.Length == 0) title = Ai.Title(r.S("topic", r.S("text", r.S("prompt", kind))));
        var active = r.Col("automations").Count(a => S(a, "status") == "active");
        if (id is null && active >= (r.Acc.Plan == "free" ? 3 : 50)) return new JsonObject { ["ok"] = false, ["reason"] = "max", ["title"] = title };
        var body = r.B.DeepClone().AsObject();
        body["kind"] = kind; body["title"] = title;
        var saved = id is null ? r.Add("automations", body) : r.Update("automations", id, body);
        saved["status"] ??= "active";
        return new JsonObject { ["ok"] = true, ["reason"] = null, ["title"] = title, ["id"] = saved["id"]!.DeepClone() };
    }

    static JsonObject Availability(Req r)
    {
        var cfg = r.Doc("availability", new JsonObject
        {
            ["enabled"] = false, ["hours"] = new JsonObject(), ["min_notice_h"] = 2, ["max_days"] = 30, ["buffer_min"] = 0, ["default_min"] = 30,
            ["off"] = new JsonArray(), ["check_all"] = true, ["check_cals"] = new JsonArray(), ["write"] = true, ["write_cal"] = "", ["tip_off"] = false,
            ["page_title"] = "", ["page_desc"] = "", ["page_loc"] = "",
        });
        var cals = r.Col("integrations").Where(i => Req.True(i["connected"]) && S(i, "slug") is "google-calendar" or "outlook").ToList();
        return new JsonObject
        {
            ["connected"] = cals.Count > 0, ["read_at"] = null, ["read_err"] = null,
            ["providers"] = new JsonObject { ["google"] = cals.Any(c => S(c, "slug") == "google-calendar"), ["microsoft"] = cals.Any(c => S(c, "slug") == "outlook") },
            ["handle"] = Req.Str(r.Doc("handles")["owner"]) ?? "", ["cfg"] = cfg, ["cals"] = new JsonArray(), ["provider"] = cals.Count > 0 ? S(cals[0], "slug") : "",
            ["tz"] = Req.Str(r.Acc.Profile["timezone"]) ?? "UTC",
        };
    }

    static int Min(string hm) => TimeSpan.TryParse(hm, CultureInfo.InvariantCulture, out var t) ? (int)t.TotalMinutes : -1;
    static string Hm(int m) => $"{m / 60:00}:{m % 60:00}";

    /// <summary>Free slots per day: the weekly hours, less days off, what is already booked (plus the buffer) and the notice.</summary>
    static JsonObject Preview(Req r)
    {
        var cfg = Availability(r)["cfg"]!.AsObject();
        var enabled = Req.True(cfg["enabled"], false);
        var days = Math.Clamp(r.QI("days", 14), 1, 120);
        var maxDays = (int)Req.Num(cfg["max_days"]);
        var buffer = (int)Req.Num(cfg["buffer_min"]);
        var notice = Now.AddHours(Req.Num(cfg["min_notice_h"]));
        var taken = AgendaItems(r).Where(a => S(a, "date").Length > 0 && S(a, "time").Length > 0).GroupBy(a => S(a, "date"))
            .ToDictionary(g => g.Key, g => g.Select(a => (Min(S(a, "time")), Min(S(a, "time")) + Math.Max(15, (int)Req.Num(a["minutes"])), S(a, "kind"))).ToList());
        var outDays = new JsonArray();
        var outTaken = new JsonObject();
        for (var i = 0; i < days; i++)
        {
            var day = Now.Date.AddDays(i);
            var ymd = Ymd(day);
            var wd = ((int)day.DayOfWeek + 6) % 7 + 1;                     // 1 Monday … 7 Sunday, as the client keys the week
            var off = (cfg["off"] as JsonArray ?? new JsonArray()).Any(o => string.CompareOrdinal(Req.Str(o?["from"]) ?? "", ymd) <= 0 && string.CompareOrdinal(ymd, Req.Str(o?["to"]) ?? Req.Str(o?["from"]) ?? "") <= 0);
            var ranges = (cfg["hours"]?[wd.ToString()] as JsonArray ?? new JsonArray()).OfType<JsonArray>().Where(x => x.Count >= 2)
                .Select(x => (Min(x[0]!.ToString()), Min(x[1]!.ToString()))).Where(x => x.Item1 >= 0 && x.Item2 > x.Item1).ToList();
            var busy = taken.GetValueOrDefault(ymd) ?? [];
            if (busy.Count > 0) outTaken[ymd] = new JsonArray(busy.Select(b => (JsonNode?)new JsonArray(Hm(b.Item1), Hm(b.Item2), b.Item3)).ToArray());
            var open = enabled && !off && ranges.Count > 0 && (maxDays <= 0 || i < maxDays);
            var free = new List<(int, int)>();
            if (open)
                foreach (var (s0, e0) in ranges)
                {
                    var s = day == Now.Date ? Math.Max(s0, notice.Date > day ? 24 * 60 : (int)(notice - day).TotalMinutes) : s0;
                    var pieces = new List<(int, int)> { (s, e0) };
                    foreach (var (bs, be, _) in busy)
                        pieces = pieces.SelectMany(p => new[] { (p.Item1, Math.Min(p.Item2, bs - buffer)), (Math.Max(p.Item1, be + buffer), p.Item2) }).Where(p => p.Item2 > p.Item1).ToList();
                    free.AddRange(pieces.Where(p => p.Item2 > p.Item1));
                }
            outDays.Add(new JsonObject { ["date"] = ymd, ["wd"] = wd, ["open"] = open, ["free"] = new JsonArray(free.Select(f => (JsonNode?)new JsonArray(Hm(f.Item1), Hm(f.Item2))).ToArray()) });
        }
        return new JsonObject { ["enabled"] = enabled, ["tip_off"] = Req.True(cfg["tip_off"], false), ["days"] = outDays, ["taken"] = outTaken };
    }

    static string Csv(IEnumerable<JsonObject> rows)
    {
        var list = rows.ToList();
        var keys = list.SelectMany(o => o.Where(kv => kv.Value is JsonValue).Select(kv => kv.Key)).Distinct().ToList();
        static string Cell(string? s) => s is null ? "" : s.IndexOfAny([',', '"', '\n']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        var sb = new StringBuilder(string.Join(',', keys)).Append('\n');
        foreach (var o in list) sb.Append(string.Join(',', keys.Select(k => Cell(o[k] is JsonValue ? Req.Str(o[k]) : null)))).Append('\n');
        return sb.ToString();
    }

    public static void Map()
    {
        Get("api/crm/dashboard", Dashboard);

        // leads and contacts
        Get("api/crm/leads", r =>
        {
            var saved = r.Q("saved");
            var items = r.Col("leads").Where(l => saved == "" || (Req.True(l["is_contact"])) == (saved == "1"))
                .Where(l => r.Q("stage") switch { "open" => S(l, "stage") is not ("won" or "lost" or "client"), "clients" => S(l, "stage") == "client", var st => Req.Is(l, "stage", st) })
                .Where(l => Req.Is(l, "source", r.Q("source")) && Req.Is(l, "category", r.Q("category")))
                .Where(l => Req.Has(l, r.Q("q")) && InPeriod(l, r.Q("period")));
            var page = r.Page(items, 25);
            var all = r.Col("leads");
            var counts = Count(all.Where(l => !Req.True(l["is_contact"])), l => S(l, "stage"));
            counts["all"] = all.Count(l => !Req.True(l["is_contact"]));
            counts["open"] = all.Count(l => !Req.True(l["is_contact"]) && S(l, "stage") is not ("won" or "lost" or "client"));
            counts["client"] = all.Count(l => S(l, "stage") == "client");
            var contacts = all.Where(l => Req.True(l["is_contact"])).ToList();
            var types = Count(contacts.Where(l => S(l, "category").Length > 0), l => S(l, "category"));
            types["all"] = contacts.Count;
            types["none"] = contacts.Count(l => S(l, "category").Length == 0);
            page["counts"] = counts;
            page["types"] = types;
            return page;
        });
        Post("api/crm/leads", r =>
        {
            if (r.S("name").Trim().Length == 0 && r.S("phone").Length == 0 && r.S("email").Length == 0) throw new ApiError(400, "name_required");
            return r.Add("leads", Lead(r, r.B));
        });
        Get("api/crm/leads/values", r => new JsonObject(new[] { "stage", "source", "category", "interest", "tags", "city", "country", "role" }
            .Select(f => KeyValuePair.Create(f, (JsonNode?)new JsonArray(r.Col("leads").SelectMany(l => f == "tags" ? S(l, f).Split(',', StringSplitOptions.TrimEntries) : [S(l, f)])
                .Where(v => v.Length > 0).Distinct().Order().Select(v => (JsonNode?)v).ToArray())))));
        Get("api/crm/leads/options", r => new { items = r.Col("leads").Select(l => new { id = (long)Req.Num(l["id"]), name = S(l, "name"), company = S(l, "company"), email = S(l, "email") }) });
        Get("api/crm/leads/by-session", r =>
        {
            var key = r.Q("key");
            var l = r.Col("leads").FirstOrDefault(l => S(l, "session_key") == key || S(l, "conversation_key") == key || (Digits(key).Length > 5 && Digits(S(l, "phone")) == Digits(key)));
            if (l is null && r.Q("create") == "1")
            {
                var c = Conv(r, key);
                l = r.Add("leads", Lead(r, new JsonObject { ["name"] = c is null ? key : S(c, "name"), ["phone"] = key.Contains(':') ? "" : key, ["session_key"] = key, ["source"] = c is null ? "chat" : S(c, "channel"), ["has_conversation"] = c is not null }));
            }
            return new { id = l is null ? (long?)null : (long)Req.Num(l["id"]), saved = Req.True(l?["is_contact"], false), needs_contact = l is null || (S(l, "phone") + S(l, "email")).Length == 0 };
        });
        Get("api/crm/leads/{id}", r =>
        {
            var l = r.Item("leads", r["id"]);
            IEnumerable<JsonObject> Of(string kind) => r.Col(kind).Where(x => Req.Str(x["lead_id"]) == r["id"]);
            return new JsonObject
            {
                ["lead"] = l.DeepClone(), ["tasks"] = Req.Arr(Of("tasks")), ["meetings"] = Req.Arr(Of("crm_meetings")), ["bookings"] = Req.Arr(Of("bookings")), ["sales"] = Req.Arr(Of("sales")),
            };
        });
        Add("PUT PATCH", "api/crm/leads/{id}", r => { var l = r.Update("leads", r["id"]); l["phone_display"] = S(l, "phone"); return l; });
        Del("api/crm/leads/{id}", r => { r.Remove("leads", r["id"]); return null; });
        Post("api/crm/leads/{id}/save-contact", r => { r.Item("leads", r["id"])["is_contact"] = true; return new { ok = true }; });
        Post("api/crm/leads/{id}/enrich", r =>
        {
            var l = r.Item("leads", r["id"]);
            var changed = new JsonObject();
            void Set(string k, string v) { if (S(l, k).Length == 0 && v.Length > 0) { l[k] = v; changed[k] = v; } }
            var email = S(l, "email");
            var domain = email.Contains('@') ? email.Split('@')[1] : "";
            if (domain.Length > 0 && !new[] { "gmail.", "hotmail.", "outlook.", "yahoo.", "icloud." }.Any(domain.StartsWith))
            {
                Set("website", "https://" + domain);
                Set("company", CultureInfo.InvariantCulture.TextInfo.ToTitleCase(domain.Split('.')[0]));
            }
            Set("whatsapp", Digits(S(l, "phone")));
            if (S(l, "name").Length == 0 && email.Length > 0) Set("name", email.Split('@')[0]);
            l["ai_enriched_at"] = Store.Now();
            return new JsonObject { ["ok"] = true, ["changed"] = changed };
        });
        Get("api/crm/leads/{id}/memory", r => { var l = r.Item("leads", r["id"]); return new { memory = S(l, "memory"), updated_at = S(l, "memory_at") }; });
        Put("api/crm/leads/{id}/memory", r =>
        {
            var l = r.Item("leads", r["id"]);
            l["memory"] = r.S("memory"); l["memory_at"] = Store.Now();
            return new { memory = S(l, "memory"), updated_at = S(l, "memory_at") };
        });
        Post("api/crm/leads/{id}/photo", r =>
        {
            var l = r.Item("leads", r["id"]);
            var f = r.Files.FirstOrDefault() ?? throw new ApiError(400, "file_required");
            l["photo_path"] = r.Keep(f, "leads");
            l["photo"] = Store.Token()[..8];
            return new { photo = S(l, "photo") };
        });
        Get("api/crm/leads/{id}/photo", r =>
        {
            var p = S(r.Item("leads", r["id"]), "photo_path");
            lock (Req.Blobs) return Req.Blobs.TryGetValue(p, out var raw) ? raw : throw new ApiError(404, "no_photo");
        });
        Post("api/crm/ai-fill", r =>
        {
            Billing.Use(r.Acc, "crm", "fill", r.S("section"), 1, check: true);
            var found = Ai.Fields(r.S("text"));
            var fields = new JsonObject();
            var current = r.B["current"] as JsonObject ?? new JsonObject();
            foreach (var (k, v) in found)
                if (Req.Str(current[k]) is null or "") fields[k] = v?.DeepClone();
            if (r.S("section") is "sales" && System.Text.RegularExpressions.Regex.Match(r.S("text"), @"\d+(?:[.,]\d+)?") is { Success: true } amount)
                fields["amount"] = double.Parse(amount.Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            return new JsonObject { ["fields"] = fields };
        });
        Get("api/crm/export.csv", r =>
        {
            var kind = r.Q("kind", "leads");
            kind = kind is "contacts" ? "leads" : kind;
            return new Raw(Encoding.UTF8.GetBytes(Csv(r.Col(kind))), "text/csv; charset=utf-8");
        });
        Get("api/crm/people/search", r => new
        {
            items = r.Col("leads").Where(l => Req.Has(l, r.Q("q")) && S(l, "email").Length > 0).Take(10)
                .Select(l => new { name = S(l, "name"), email = S(l, "email"), company = S(l, "company") }),
        });

        // tasks, sales, bookings, services, events: the generic records
        Post("api/crm/tasks/suggest-now", r =>
        {
            var made = 0;
            foreach (var l in r.Col("leads").Where(l => S(l, "next_action").Length > 0).ToList())
            {
                if (r.Col("tasks").Any(t => Req.Str(t["lead_id"]) == Req.Str(l["id"]) && S(t, "title").StartsWith(S(l, "next_action")))) continue;
                r.Add("tasks", new JsonObject { ["title"] = $"{S(l, "next_action")} – {S(l, "name")}", ["due_at"] = S(l, "next_at"), ["lead_id"] = l["id"]!.DeepClone(), ["status"] = "suggested", ["source"] = "ai", ["priority"] = "normal" });
                made++;
            }
            return new JsonObject { ["made"] = made };
        });
        foreach (var kind in Kinds)
        {
            Get("api/crm/" + kind, r => List(r, kind));
            Post("api/crm/" + kind, r =>
            {
                var o = r.B.DeepClone().AsObject();
                if (kind == "tasks") o["status"] ??= "open";
                if (kind == "bookings") { o["status"] ??= "confirmed"; o["lido"] ??= 0; }
                if (kind == "bookings" && Req.When(o["date"]) is { } day) o["date"] = Ymd(day);   // the sheet sends the day as noon ISO; a booking keeps its day
                if (kind == "sales") o["stage"] ??= "open";
                return r.Add(kind, o);
            });
            Get($"api/crm/{kind}/{{id}}", r => r.Item(kind, r["id"]));
            Add("PUT PATCH", $"api/crm/{kind}/{{id}}", r =>
            {
                var o = r.Update(kind, r["id"]);
                if (kind == "tasks" && r.B["done"] is not null) o["status"] = r.Bool("done") ? "done" : "open";
                if (kind == "sales" && Won(o)) o["closed_at"] ??= Store.Now();
                if (kind == "bookings" && Req.When(o["date"]) is { } day) o["date"] = Ymd(day);
                return o;
            });
            Del($"api/crm/{kind}/{{id}}", r => { r.Remove(kind, r["id"]); return null; });
        }
        Post("api/crm/bookings/{id}/summary", r =>
        {
            var b = r.Item("bookings", r["id"]);
            var sameClient = r.Col("bookings").Count(x => S(x, "client_name") == S(b, "client_name") && S(b, "client_name").Length > 0);
            var svc = r.Find("services", S(b, "service_id")) ?? new JsonObject();   // a service of the catalogue gives its name and length
            var summary = $"{S(b, "client_name")} — {(S(b, "service") is { Length: > 0 } sv ? sv : S(svc, "name"))} on {S(b, "date")} {S(b, "time")} ({(S(b, "duration") is { Length: > 0 } d ? d : S(svc, "duration_min"))} min), {S(b, "status")}. {sameClient} booking(s) with this client." + (S(b, "notes").Length > 0 ? " Notes: " + S(b, "notes") : "");
            b["summary"] = summary;
            return new JsonObject { ["summary"] = summary };
        });
        Get("api/crm/agenda", r =>
        {
            var window = AgendaItems(r);
            if (r.Q("start") != "") window = window.Where(a => string.CompareOrdinal(S(a, "date"), r.Q("start")) >= 0 && string.CompareOrdinal(S(a, "date"), r.Q("end", "9999")) <= 0);
            if (r.Q("when") == "upcoming") window = window.Where(a => string.CompareOrdinal(S(a, "date"), Ymd(Now)) >= 0);
            var items = window.Where(a => Req.Is(a, "kind", r.Q("kind")) && Req.Has(a, r.Q("q")));
            var page = r.Page(items.OrderBy(a => S(a, "date") + S(a, "time")), r.Q("start") != "" ? 500 : 20);
            var all = window.ToList();                                         // the chips: what the asked window holds, by kind
            var counts = Count(all, a => S(a, "kind"));
            counts["all"] = all.Count;
            page["counts"] = counts;
            return page;
        });
        Get("api/crm/calendar", r =>
        {
            var items = AgendaItems(r).Where(a => string.CompareOrdinal(S(a, "date"), r.Q("start")) >= 0 && string.CompareOrdinal(S(a, "date"), r.Q("end", "9999")) <= 0)
                .OrderBy(a => S(a, "date") + S(a, "time")).ToList();
            return new JsonObject { ["events"] = Req.Arr(items), ["total"] = items.Count, ["days"] = Count(items, a => S(a, "date")) };
        });

        // availability and event types
        Get("api/crm/availability", Availability);
        Put("api/crm/availability", r => { r.SetDoc("availability", r.B["cfg"] as JsonObject ?? r.B); return Availability(r); });
        Get("api/crm/availability/preview", Preview);
        Post("api/crm/availability/tip-off", r => { r.SetDoc("availability", new JsonObject { ["tip_off"] = true }); return new JsonObject { ["ok"] = true }; });
        Get("api/crm/availability/types", r => new JsonObject
        {
            ["items"] = Req.Arr(r.Col("event_types").OrderBy(t => Req.Num(t["sort"]))),
            ["calls"] = new JsonObject(new[] { "zoom", "teams" }.Select(k => KeyValuePair.Create(k, (JsonNode?)r.Col("integrations").Any(i => S(i, "slug").Contains(k) && Req.True(i["connected"]))))),
        });
        Post("api/crm/availability/types", r =>
        {
            var t = r.B.DeepClone().AsObject();
            if (S(t, "slug").Length == 0) t["slug"] = new string(S(t, "name").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
            t["sort"] = r.Col("event_types").Count;
            return r.Add("event_types", t);
        });
        Put("api/crm/availability/types/{id}", r => r.Update("event_types", r["id"]));
        Del("api/crm/availability/types/{id}", r => { r.Remove("event_types", r["id"]); return null; });

        // calls (recordings arrive from outside: --seed "call_recordings" {phone, at, secs, kind, audio_b64?})
        Get("api/crm/calls/recordings", r => new
        {
            items = r.Col("call_recordings").Where(c => Digits(S(c, "phone")).EndsWith(Digits(r.Q("phone"))) && Digits(r.Q("phone")).Length > 0)
                .OrderByDescending(c => S(c, "at")).Select(c => new { at = S(c, "at"), secs = Req.Num(c["secs"]), kind = S(c, "kind").Length > 0 ? S(c, "kind") : "in", id = (long)Req.Num(c["id"]) }),
        });
        Get("api/crm/calls/recording/{route}/{id}", r =>
        {
            var c = r.Item("call_recordings", r["id"]);
            return new Raw(S(c, "audio_b64").Length > 0 ? Convert.FromBase64String(S(c, "audio_b64")) : Misc.Wav(Req.Num(c["secs"])), "audio/wav");
        });

        // customer conversations
        Get("api/ui/activity", r =>
        {
            var all = r.Col("conversations").Where(c => Req.Is(c, "channel", r.Q("ch")) && Req.Has(c, r.Q("q"))).Select(ConvItem)
                .OrderByDescending(c => S(c, "when")).ToList();
            return new JsonObject
            {
                ["today_count"] = all.Count(c => S(c, "when").StartsWith(Ymd(Now))),
                ["items"] = Req.Arr(all.Take(r.QI("limit", 100))),
                ["counts"] = Count(r.Col("conversations").Select(ConvItem), c => S(c, "channel")),
                ["consent_required"] = !Req.True(r.Doc("activity")["consent"]) && r.Col("conversations").Count == 0,
            };
        });
        Post("api/ui/activity/consent", r => r.SetDoc("activity", new JsonObject { ["consent"] = r.Bool("enabled") }));
        Get("api/ui/conversation", r =>
        {
            var c = Conv(r, r.Q("phone"));
            if (c is null) return new JsonObject { ["messages"] = new JsonArray(), ["phone_display"] = r.Q("phone"), ["visitor"] = new JsonObject() };
            c["needs"] = false;
            var msgs = (c["messages"] as JsonArray ?? new JsonArray()).DeepClone().AsArray();
            foreach (var m in msgs.OfType<JsonObject>()) m.Remove("data");
            return new JsonObject { ["messages"] = msgs, ["phone_display"] = S(c, "phone"), ["visitor"] = c["visitor"]?.DeepClone() ?? new JsonObject() };
        });
        Del("api/ui/conversation", r => { r.Col("conversations").RemoveAll(c => S(c, "phone") == r.Q("phone")); return null; });
        Get("api/ui/media", r =>
        {
            var m = r.Col("conversations").SelectMany(c => (c["messages"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()).FirstOrDefault(m => S(m, "mid") == r.Q("mid"))
                ?? throw new ApiError(404, "not_found");
            return new { mimetype = S(m, "mimetype").Length > 0 ? S(m, "mimetype") : "application/octet-stream", base64 = S(m, "data") };
        });
        Post("api/ui/send", r => { AddMessage(r, r.S("phone"), null, r.S("text"), true); return new { ok = true }; });
        Post("api/ui/send-audio", r =>
        {
            AddMessage(r, r.S("phone"), null, "[audio]", true, new JsonObject { ["kind"] = "audio", ["mid"] = "m" + Store.Token()[..10], ["mimetype"] = "audio/wav", ["data"] = r.S("audio_b64") });
            return new { ok = true };
        });
        Post("api/ui/send-file", r =>
        {
            var mime = r.S("mimetype");
            AddMessage(r, r.S("phone"), null, r.S("caption"), true, new JsonObject
            {
                ["kind"] = mime.StartsWith("image/") ? "image" : mime.StartsWith("audio/") ? "audio" : "document", ["mid"] = "m" + Store.Token()[..10],
                ["mimetype"] = mime, ["name"] = r.S("name"), ["size"] = r.S("data").Length * 3 / 4, ["data"] = r.S("data"),
            });
            return new { ok = true };
        });
        Post("api/ui/contact-name", r =>
        {
            var c = Conv(r, r.S("phone"));
            if (c is not null) c["name"] = r.S("name");
            foreach (var l in r.Col("leads").Where(l => Digits(S(l, "phone")) == Digits(r.S("phone")) && Digits(r.S("phone")).Length > 0)) l["name"] = r.S("name");
            return new { ok = c is not null };
        });
        Get("api/ui/contact-learn", r => Learn(r, r.Q("phone")));
        Put("api/ui/contact-learn", r => { r.SetDoc("learn:" + Digits(r.S("phone")), new JsonObject { ["on"] = r.Bool("on") }); return Learn(r, r.S("phone")); });

        // automations
        Get("api/automations", Automations);
        Post("api/automations", r => SaveAutomation(r, "routine", null));
        Put("api/automations/routine/{id}", r => SaveAutomation(r, "routine", r["id"]));
        Post("api/automations/topic", r => SaveAutomation(r, "topic_reply", null));
        Put("api/automations/topic/{id}", r => SaveAutomation(r, "topic_reply", r["id"]));
        Get("api/automations/email-autopilot/by-contact", r =>
        {
            var a = r.Col("automations").FirstOrDefault(a => S(a, "kind") == "email_autopilot" && S(a, "addr").Equals(r.Q("addr"), StringComparison.OrdinalIgnoreCase));
            return new { id = a is null ? (long?)null : (long)Req.Num(a["id"]), status = a is null ? "none" : S(a, "status") };
        });
        Post("api/automations/{kind}/{id}/{action}", r =>
        {
            var a = r.Find("automations", r["id"]) ?? throw new ApiError(404, "gone");
            switch (r["action"])
            {
                case "pause": a["status"] = "paused"; break;
                case "resume":
                    if (S(a, "status") != "active" && r.Col("automations").Count(x => S(x, "status") == "active") >= (r.Acc.Plan == "free" ? 3 : 50)) throw new ApiError(409, "max_reached");
                    a["status"] = "active"; break;
                case "cancel": r.Remove("automations", r["id"]); break;
                default: throw new ApiError(400, "unknown_action");
            }
            return new { ok = true };
        });

        // the dashboard's bookings list (same records as api/crm/bookings)
        Get("agendamentos", r => r.Col("bookings").Select(b => new
        {
            created_at = S(b, "created_at"), id = (long)Req.Num(b["id"]), data = S(b, "date"), hora = S(b, "time"), duracao = S(b, "duration"),
            lido = (int)Req.Num(b["lido"]), client_name = S(b, "client_name"), phone_display = S(b, "phone"),
        }).ToList());
        Del("agendamentos/{id}", r => { r.Remove("bookings", r["id"]); return null; });

        // per-contact AI rules
        Get("brain/contacts", r => r.List("brain_rules"));
        Post("brain/contacts", r =>
        {
            var o = new JsonObject { ["phone"] = Digits(r.S("phone")), ["name"] = r.S("name"), ["instructions"] = r.S("instructions"), ["ai_enabled"] = r.Bool("ai_enabled", true) };
            return r.Add("brain_rules", o);
        });
        Put("brain/contacts/{id}", r => r.Update("brain_rules", r["id"]));
        Del("brain/contacts/{id}", r => { r.Remove("brain_rules", r["id"]); return null; });
    }

    /// <summary>What the AI learned about a contact: the customer's own lines, newest first.</summary>
    static JsonObject Learn(Req r, string phone)
    {
        var d = r.Doc("learn:" + Digits(phone));
        var c = Conv(r, phone);
        var said = (c?["messages"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Where(m => S(m, "role") == "user").Select(m => S(m, "content")).Where(s => s.Length > 0).Reverse().Take(5).ToList();
        return new JsonObject
        {
            ["on"] = Req.True(d["on"], false),
            ["memory"] = said.Count == 0 ? "" : $"{S(c!, "name")} said: " + string.Join(" · ", said.Select(s => Ai.Cut(s, 80))),
            ["updated_at"] = c is null ? "" : S(c, "updated_at"),
        };
    }
}
