// Stands in for the TELRONEX web API: meetings (the ones the bot recorded arrive from outside: --seed "meetings"),
// the bot's live sessions, the AI's Google account screen, and scheduled meetings in the CRM.
using System.Text.Json.Nodes;
using static Telronex.Server.Routes;

namespace Telronex.Server;

public static class Meetings
{
    static string S(JsonObject o, string k) => Req.Str(o[k]) ?? "";

    static JsonObject Full(JsonObject m)
    {
        var o = m.DeepClone().AsObject();
        o["decisoes"] ??= new JsonArray(); o["tarefas"] ??= new JsonArray(); o["no_brain"] ??= false;
        foreach (var k in new[] { "titulo", "inicio", "plataforma", "estado", "resumo", "avaliacao", "proximo_passo", "notas", "transcricao" }) o[k] ??= "";
        return o;
    }

    /// <summary>A summary made from the transcript: its first sentences, and how many lines were said.</summary>
    static string Summarize(JsonObject m)
    {
        var t = S(m, "transcricao");
        if (t.Length == 0) return S(m, "notas");
        var sentences = System.Text.RegularExpressions.Regex.Split(t, @"(?<=[.!?])\s+").Where(s => s.Trim().Length > 0).ToList();
        return string.Join(' ', sentences.Take(3)) + $" ({t.Split('\n').Length} line(s) transcribed)";
    }

    static JsonObject Scheduled(Req r, JsonObject m)
    {
        var o = new JsonObject
        {
            ["id"] = m["id"]!.DeepClone(), ["kind"] = "scheduled", ["title"] = S(m, "title"), ["start"] = S(m, "starts_at"), ["minutes"] = (int)Req.Num(m["duration_min"]),
            ["mode"] = S(m, "link").Length > 0 ? "online" : "in_person", ["platform"] = S(m, "platform"), ["status"] = S(m, "status").Length > 0 ? S(m, "status") : "scheduled",
            ["attendees"] = S(m, "attendees"), ["link"] = S(m, "link"), ["notes"] = S(m, "notes"), ["ai_join"] = Req.True(m["ai_join"]),
            ["ai_lead_min"] = m["ai_lead_min"]?.DeepClone(), ["location"] = S(m, "location"), ["category"] = S(m, "category"),
        };
        if (Req.Num(m["lead_id"]) > 0) o["lead_id"] = (long)Req.Num(m["lead_id"]);
        return o;
    }

    static JsonObject AiGoogle(Req r)
    {
        var d = r.Doc("ai_google", new JsonObject { ["connected"] = false, ["email"] = "", ["open"] = false, ["bot"] = false, ["verify"] = false });
        d["ai_email"] = (Req.Str(r.Doc("handles")["ai"]) ?? "ai" + r.Acc.Id) + "@ai.telronex.example";
        return d;
    }

    public static void Map()
    {
        Get("api/meetings", r => r.Col("meetings").Select(m => new JsonObject
        {
            ["id"] = m["id"]!.DeepClone(), ["titulo"] = S(m, "titulo"), ["inicio"] = S(m, "inicio"), ["duracao_seg"] = Req.Num(m["duracao_seg"]),
            ["estado"] = S(m, "estado"), ["resumo"] = S(m, "resumo"),
        }).ToList());
        Get("api/meetings/{id}", r =>
        {
            var m = Full(r.Item("meetings", r["id"]));
            if (r.Q("pay") == "1" && Req.Num(m["pay_required"]) > 0)
            {
                Billing.Use(r.Acc, "summary", "meeting", S(m, "titulo"), (int)Req.Num(m["pay_required"]), check: true);
                r.Item("meetings", r["id"])["pay_required"] = 0; m["pay_required"] = 0;
            }
            return m;
        });
        Patch("api/meetings/{id}", r =>
        {
            var m = r.Item("meetings", r["id"]);
            if (r.B["tarefa"] is not null && m["tarefas"] is JsonArray ts)
            {
                var i = (int)Req.Num(r.B["tarefa"]);
                if (i < 0 || i >= ts.Count) throw new ApiError(404, "no_task");
                ts[i]!["done"] = r.Bool("feita");
            }
            else if (r.B["translate"] is not null) m["translate"] = r.B["translate"]!.DeepClone();
            else foreach (var (k, v) in r.B) m[k] = v?.DeepClone();
            return Full(m);
        });
        Del("api/meetings/{id}", r => { r.Remove("meetings", r["id"]); return null; });
        Post("api/meetings/{id}/resummarize", r =>
        {
            var m = r.Item("meetings", r["id"]);
            Billing.Use(r.Acc, "summary", "meeting", S(m, "titulo"), Billing.Costs["meeting_report"], check: true);
            m["resumo"] = Summarize(m);
            return Full(m);
        });
        Get("api/meetings/{id}/participants", r =>
        {
            var m = r.Item("meetings", r["id"]);
            var emails = System.Text.RegularExpressions.Regex.Matches(m.ToJsonString(), @"[\w.+-]+@[\w-]+\.[\w.]+").Select(x => x.Value).Distinct().ToList();
            return new { emails, from = r.Acc.Email };
        });
        Post("api/meetings/{id}/translate", r => new { subject = $"[{r.S("lang")}] {r.S("subject")}", text = $"[{r.S("lang")}] {r.S("text")}" });
        Get("api/meetings/mail/contacts", r => new
        {
            items = r.Col("leads").Where(l => S(l, "email").Length > 0 && Req.Has(l, r.Q("q"))).Select(l => new { name = S(l, "name"), email = S(l, "email") })
                .Concat(r.Col("mail").Where(m => Req.Has(m, r.Q("q"))).Select(m => new { name = S(m, "from_name"), email = S(m, "from_addr") })).DistinctBy(x => x.email).Take(10),
        });
        Get("api/meetings/bot/live", r => new JsonObject { ["ai_name"] = Req.Str(r.Acc.Profile["nome_job"]) ?? "Telronex", ["sessions"] = r.List("bot_sessions") });
        Post("api/meetings/bot/start", r =>
        {
            if (!Uri.TryCreate(r.S("url"), UriKind.Absolute, out var u) || u.Scheme != "https") throw new ApiError(400, "bad_url");
            var busy = r.Col("bot_sessions").Any(s => S(s, "url") == r.S("url"));
            if (!busy) r.Add("bot_sessions", new JsonObject { ["state"] = "joining", ["admitted_at"] = null, ["url"] = r.S("url"), ["title"] = u.Host, ["human"] = null });
            return new { wanted = true, busy };
        });
        Post("api/meetings/bot/leave", r => { r.Remove("bot_sessions", r.S("id")); return new { ok = true }; });
        Get("api/meetings/ai-google/state", AiGoogle);
        Post("api/meetings/ai-google/open", r =>
        {
            var token = Store.Token()[..16];
            Store.Pairs["screen:" + token] = r.Acc.Email;
            r.SetDoc("ai_google", new JsonObject { ["open"] = true });
            var screen = $"{r.Base}screen?password={Uri.EscapeDataString(Environment.GetEnvironmentVariable("TELRONEX_SCREEN_PASSWORD") ?? "")}&path=ws/screen/{token}";
            return new JsonObject { ["screen"] = screen, ["tunnel"] = new JsonObject { ["direct"] = screen } };
        });
        Post("api/meetings/ai-google/finish", r => { r.SetDoc("ai_google", new JsonObject { ["open"] = false }); return AiGoogle(r); });
        Post("api/meetings/ai-google/forget", r => { r.Acc.Docs.Remove("ai_google"); return new JsonObject { ["ok"] = true }; });
        Post("api/meetings/ai-google/check", r => { var s = AiGoogle(r); return new { ok = true, connected = (bool?)Req.True(s["connected"]), verify = Req.True(s["verify"]) }; });
        Post("api/meetings/nudge", r =>
        {
            var m = r.Find("meetings", r.S("id")) ?? r.Find("crm_meetings", r.S("id")) ?? throw new ApiError(404, "not_found");
            var via = (r.B["via"] as JsonArray ?? new JsonArray()).Select(v => Req.Str(v)).ToList();
            var open = (m["tarefas"] as JsonArray ?? new JsonArray()).Count(t => !Req.True(t?["done"]));
            return new { message = $"Reminder about “{S(m, "titulo") + S(m, "title")}”: {open} open task(s), sent by {string.Join(", ", via)}." };
        });

        // scheduled meetings (the CRM's)
        Get("api/crm/meetings", r => new JsonObject { ["items"] = new JsonArray(r.Col("crm_meetings").OrderBy(m => S(m, "starts_at")).Select(m => (JsonNode?)Scheduled(r, m)).ToArray()) });
        Get("api/crm/meetings/providers", r => new
        {
            google_meet = r.Col("integrations").Any(i => Req.Str(i["slug"]) is "google-calendar" && Req.True(i["connected"])),
            zoom = r.Col("integrations").Any(i => Req.Str(i["slug"]) is "zoom" && Req.True(i["connected"])),
            teams = r.Col("integrations").Any(i => Req.Str(i["slug"]) is "microsoft-teams" && Req.True(i["connected"])),
        });
        Get("api/crm/meetings/{id}", r => Scheduled(r, r.Item("crm_meetings", r["id"])));
        Post("api/crm/meetings", r =>
        {
            if (r.S("title").Trim().Length == 0) throw new ApiError(400, "title_required");
            if (Req.When(r.B["starts_at"]) is null) throw new ApiError(400, "bad_start");
            var m = r.Add("crm_meetings", r.B);
            var platform = r.S("platform");
            var link = r.S("link");
            var need = false;
            if (link.Length == 0 && platform is "google_meet" or "meet")
            {
                need = !r.Col("integrations").Any(i => Req.Str(i["slug"]) == "google-calendar" && Req.True(i["connected"]));
                if (!need) link = $"{r.Base}meet/{Store.Token()[..10]}";
            }
            m["link"] = link;
            var invited = S(m, "attendees").Split([',', ';', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries).Count(a => a.Contains('@'));
            var id = (long)Req.Num(m["id"]);
            return new { meet_link = link, invited, calendar_link = $"{r.Base}calendar/{id}", need_google = need, id, meeting_id = id };
        });
        Put("api/crm/meetings/{id}", r => Scheduled(r, r.Update("crm_meetings", r["id"])));
        Post("api/crm/meetings/{id}/ai", r => { r.Item("crm_meetings", r["id"])["ai_join"] = r.Bool("on"); return new JsonObject { ["ok"] = true, ["ai_join"] = r.Bool("on") }; });
        Del("api/crm/meetings/{id}", r => { r.Remove("crm_meetings", r["id"]); return null; });
        Post("api/crm/meetings/{id}/extract", r =>
        {
            var m = r.Find("crm_meetings", r["id"]) ?? r.Item("meetings", r["id"]);
            var lines = (m["tarefas"] as JsonArray)?.Select(t => Req.Str(t?["text"]) ?? "").ToList()
                ?? S(m, "notes").Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("- ") || l.StartsWith("* ")).Select(l => l[2..]).ToList();
            var created = new JsonArray();
            foreach (var l in lines.Where(l => l.Length > 0))
                created.Add(r.Add("tasks", new JsonObject { ["title"] = l, ["status"] = "open", ["source"] = "meeting", ["lead_id"] = m["lead_id"]?.DeepClone() })["id"]!.DeepClone());
            return new JsonObject { ["created"] = created };
        });
    }
}
