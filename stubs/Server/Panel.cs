// Stands in for the TELRONEX web API: the panel (notifications and their prefs, first steps, activation, AI suggestions,
// panel cards, AI identity and avatar, languages).
using System.Text.Json.Nodes;
using static Telronex.Server.Routes;

namespace Telronex.Server;

public static class Panel
{
    static readonly string[] NotifChannels = ["push", "email", "sms", "whatsapp", "telegram"];
    static readonly string[] NotifEvents = ["new_lead", "booking", "message", "reminder", "payment", "meeting"];
    public static readonly (string Code, string Name, string Flag)[] Languages =
        [("pt", "Português", "🇵🇹"), ("br", "Português (Brasil)", "🇧🇷"), ("en", "English", "🇬🇧"), ("es", "Español", "🇪🇸"), ("fr", "Français", "🇫🇷"), ("de", "Deutsch", "🇩🇪"), ("it", "Italiano", "🇮🇹")];

    static JsonObject Prefs(Req r)
    {
        var d = r.Doc("notif_prefs");
        var channels = new JsonObject();
        foreach (var c in NotifChannels)
        {
            var events = new JsonObject();
            foreach (var e in NotifEvents) events[e] = Req.True(d[c + "." + e], true);
            channels[c] = new JsonObject { ["on"] = Req.True(d[c], c is "push" or "email"), ["events"] = events };
        }
        var phone = Req.Str(d["sms_phone"]) ?? "";
        var consent = Req.True(d["sms_consent"], false);
        return new JsonObject
        {
            ["channels"] = channels,
            ["available"] = new JsonObject(NotifChannels.Select(c => KeyValuePair.Create(c, (JsonNode?)new JsonArray(NotifEvents.Select(e => (JsonNode?)e).ToArray())))),
            ["connector_events"] = r.Doc("connector_events"),   // each connector's events, from outside (the seed)
            ["sms_phone"] = phone, ["sms_consent"] = consent, ["sms_ready"] = phone.Length > 0 && consent, ["sms_us"] = phone.StartsWith("+1"),
            ["email"] = r.Acc.Email, ["push_devices"] = r.Col("devices").Count, ["credit_cost"] = 1,
            ["credits_out"] = Billing.Usage(r.Acc).Remaining <= 0, ["message_gap_min"] = d["message_gap_min"]?.DeepClone() ?? 10,
            ["from_connectors"] = new JsonArray(), ["labels"] = new JsonObject(),
        };
    }

    static string AiName(Account a) => Req.Str(a.Profile["nome_job"]) is { Length: > 0 } n ? n : "Telronex";

    /// <summary>A panel card for a page: its stored items as rows, with their count.</summary>
    static JsonObject Card(Req r)
    {
        var page = r.Q("page").Trim('/');
        var last = page.Split('/').LastOrDefault() ?? "";
        var kind = Crm.KindOfPage(last);
        var items = kind is null ? new List<JsonObject>() : r.Col(kind);
        var rows = items.Take(20).Select(o => (JsonNode?)new JsonObject
        {
            ["title"] = Req.Str(o["title"] ?? o["name"] ?? o["client_name"] ?? o["subject"]) ?? Req.Str(o["id"]),
            ["subtitle"] = Req.Str(o["status"] ?? o["stage"] ?? o["email"] ?? o["phone"]),
            ["meta"] = Req.Str(o["due_at"] ?? o["starts_at"] ?? o["date"] ?? o["created_at"]),
            ["open"] = new JsonObject { ["page"] = "/" + page + "/" + Req.Str(o["id"]) },
        }).ToArray();
        return new JsonObject
        {
            ["title"] = last.Length > 0 ? last : "panel", ["subtitle"] = $"{items.Count} item(s)",
            ["sections"] = new JsonArray(
                new JsonObject { ["type"] = "stats", ["items"] = new JsonArray(new JsonObject { ["value"] = items.Count.ToString(), ["label"] = kind ?? last }) },
                new JsonObject { ["type"] = "list", ["items"] = new JsonArray(rows), ["empty"] = rows.Length == 0 ? $"No {last} yet." : null }),
            ["actions"] = new JsonArray(), ["say"] = $"{items.Count} {last}", ["empty"] = items.Count == 0,
        };
    }

    public static void Map()
    {
        Get("api/ui/notif-summary", r =>
        {
            var all = r.Col("notifications").Where(n => !Req.True(n["dismissed"])).ToList();
            var items = r.Q("full") == "1" ? all : all.Take(50).ToList();
            return new JsonObject
            {
                ["items"] = Req.Arr(items), ["count"] = all.Count, ["unread"] = all.Count(n => !Req.True(n["read"])), ["total"] = all.Count,
            };
        });
        Post("api/ui/notif-dismiss", r => { r.Item("notifications", r.S("id"))["dismissed"] = true; return new { ok = true }; });
        Post("api/ui/notif-dismiss-all", r => { foreach (var n in r.Col("notifications")) n["dismissed"] = true; return new { ok = true }; });
        Get("api/ui/notification-prefs", Prefs);
        Put("api/ui/notification-prefs", r =>
        {
            var ch = r.S("channel");
            if (r.B["sms_phone"] is not null)
            {
                var p = r.S("sms_phone").Trim();
                if (p.Length > 0 && (!p.StartsWith('+') || p.Count(char.IsDigit) < 8)) throw new ApiError(400, "bad_phone");
                r.SetDoc("notif_prefs", new JsonObject { ["sms_phone"] = p });
            }
            else if (r.B["sms_consent"] is not null) r.SetDoc("notif_prefs", new JsonObject { ["sms_consent"] = r.Bool("sms_consent") });
            else if (ch.Length > 0)
            {
                if (ch == "sms" && r.Bool("on") && r.B["event"] is null && !Req.True(Prefs(r)["sms_consent"])) throw new ApiError(400, "need_consent");
                r.SetDoc("notif_prefs", new JsonObject { [r.B["event"] is null ? ch : ch + "." + r.S("event")] = r.Bool("on") });
            }
            else r.SetDoc("notif_prefs");
            return Prefs(r);
        });

        Get("api/ui/activation", r =>
        {
            var connected = r.Col("integrations").Where(i => Req.True(i["connected"])).Select(i => Req.Str(i["slug"]) ?? "").ToList();
            var asked = r.Doc("activation")["phone"] is not null;
            return new { show = connected.Count == 0 && !asked, channels = connected, name = AiName(r.Acc), book = "", asked };
        });
        Post("api/ui/activation/callback", r =>
        {
            var again = r.Doc("activation")["phone"] is not null;
            if (r.S("phone").Count(char.IsDigit) < 7) throw new ApiError(400, "bad_phone");
            r.SetDoc("activation", new JsonObject { ["phone"] = r.S("phone"), ["at"] = Store.Now() });
            return new { ok = true, again };
        });
        Get("api/ui/first-steps", r =>
        {
            var a = r.Acc;
            var steps = new (string, bool)[]
            {
                ("interview", (Req.Str(a.Profile["nome_job"]) ?? "") != ""),          // the client's steps (FirstStepsService.Keys)
                ("brain", r.Col("knowledge").Count + r.Col("products").Count > 0),
                ("channel", r.Col("integrations").Any(i => Req.True(i["connected"]))),
                ("try", r.Col("chats").Count > 0),
            };
            return new { steps = steps.Select(s => new { key = s.Item1, done = s.Item2 }), done = steps.Count(s => s.Item2), total = steps.Length, ai_name = AiName(a) };
        });
        Get("api/ui/ai-suggestions", r => new JsonObject { ["suggestions"] = r.List("ai_suggestions") });
        Post("api/ui/ai-suggestions/{id}/send", r =>
        {
            var s = r.Item("ai_suggestions", r["id"]);
            var text = r.S("text", Req.Str(s["suggested_reply"]) ?? "");
            Crm.AddMessage(r, Req.Str(s["contact_phone"]) ?? "", Req.Str(s["contact_name"]), text, fromMe: true);
            r.Remove("ai_suggestions", r["id"]);
            return new JsonObject { ["ok"] = true, ["sent"] = text };
        });
        Post("api/ui/ai-suggestions/{id}/dismiss", r => { r.Remove("ai_suggestions", r["id"]); return new JsonObject { ["ok"] = true }; });
        Get("api/ui/panel-view", Card);
        Post("api/ui/panel-do", r =>
        {
            var cmd = r.S("cmd");
            var args = r.B["args"] as JsonObject ?? new JsonObject();
            r.Add("panel_actions", new JsonObject { ["cmd"] = cmd, ["args"] = args.DeepClone() });
            return new { ok = true, say = $"{cmd} done" };
        });
        Get("api/ui/smart-silence", r => new { on = Req.True(r.Acc.Profile["smart_silence"], false), available = r.Acc.Plan != "free" });
        Put("profile/response-pace", r => { r.Acc.Profile["response_pace_seconds"] = r.B["seconds"]?.DeepClone(); return new { ok = true, seconds = r.B["seconds"]?.DeepClone() }; });
        Get("profile/agent", r =>
        {
            var id = "ORY" + r.Acc.Id;
            return new
            {
                ory_id = id, generation = "1", agent_class = "assistant", class_label = "Assistant", identity = AiName(r.Acc),
                position = Req.Str(r.Acc.Profile["agent_position"]) ?? "", status = "active", public_key = "", public_key_fp = "",
                key_state = "none", credential_status = "none", credential_verification = new { valid = false }, issuer = new { name = "TELRONEX stand-in" },
            };
        });
        Post("profile/agent/position", r => { r.Acc.Profile["agent_position"] = r.S("position"); return new { ok = true }; });
        Get("api/ui/avatar-gallery", r => new { items = Enumerable.Range(1, 8).Select(i => new { id = "g" + i, url = $"static/avatars/gallery/{i}.png", thumb = $"static/avatars/gallery/{i}.png" }) });
        Post("api/ui/avatar-pick", r =>
        {
            var url = $"static/avatars/gallery/{r.S("id").TrimStart('g')}.png";
            r.Acc.Profile["ai_avatar_url"] = url;
            return new { url };
        });
        Post("api/ui/avatar", r =>
        {
            var data = Convert.FromBase64String(r.S("image_b64").Split(',').Last());
            var url = r.Keep(new Upload("file", "ai.jpg", "image/jpeg", data), "ai");
            r.Acc.Profile["ai_avatar_url"] = url;
            return new { url };
        });
        Del("api/ui/avatar", r => { r.Acc.Profile["ai_avatar_url"] = ""; return null; });
        Post("api/ui/improve-function", r =>
        {
            Billing.Use(r.Acc, "profile_improve", "field", r.S("kind"), Billing.Costs["ai_improve"], check: true);
            return new { text = Ai.Improve(r.S("text"), string.Join(", ", new[] { r.S("kind"), r.S("agent_name"), r.S("business") }.Where(x => x.Length > 0))) };
        });
        Get("api/ui/languages", r => new
        {
            enabled = (Req.Str(r.Acc.Profile["idioma_principal"]) ?? r.Acc.Lang).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            all = Languages.Select(l => new { code = l.Code, name = l.Name, flag = l.Flag }),
        });
    }
}
