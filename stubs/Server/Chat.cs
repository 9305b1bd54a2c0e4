// Stands in for the TELRONEX web API: the assistant (chat, its event stream, conversations, projects, media).
using System.Text.Json.Nodes;
using static Telronex.Server.Routes;

namespace Telronex.Server;

public static class Chat
{
    /// <summary>One chat turn, as assistant/chat and the stream's final event carry it.</summary>
    public static JsonObject Turn(Account a, JsonObject body)
    {
        var message = Req.Str(body["message"]) ?? "";
        var files = body["attachments"] as JsonArray ?? new JsonArray();
        var history = (body["history"] as JsonArray)?.Count ?? 0;
        var usage = Billing.Usage(a);
        if (usage.Remaining <= 0)
            return Reply("", null, a, noCredits: true);
        Billing.Use(a, "app", "chat", Ai.Cut(message, 80));
        var card = Req.Str(body["context"]?["card"]) ?? "";             // a card's follow-up: its marker is no question
        var text = card.Length > 0 ? $"Stand-in assistant: on your {card} card, {Ai.Quote(Req.Str(body["context"]?["card_text"]) ?? "")}." : Ai.Reply(a, message, history);
        if (files.Count > 0) text += $" You sent {files.Count} attachment(s): " + string.Join(", ", files.Select(f => Req.Str(f?["name"]) is { Length: > 0 } n ? n : Req.Str(f?["type"]))) + ".";
        var (panels, app) = Ai.Acts(a, message);
        if (panels.Count + app.Count > 0) text += $" Opening {string.Join(", ", panels.Concat(app))}.";
        // a page named is offered as its [GO:] button; a picture asked for is drawn (the stand-in's image, named after the words)
        var page = System.Text.RegularExpressions.Regex.Match(message, @"\b(billing|integrations|brain|profile|activity|dashboard|kits)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (page.Success) text += $" [GO:{page.Value.ToLowerInvariant()}]";
        var drawn = System.Text.RegularExpressions.Regex.IsMatch(message, @"\b(image|picture|drawing|photo)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            ? $"/static/gen/{Store.Token()[..12]}/{Req.Safe(Ai.Title(message).ToLowerInvariant())}.png" : null;
        var reply = Reply(text, history == 0 ? Ai.Title(message) : null, a);
        if (panels.Count > 0) reply["panels"] = panels;
        if (app.Count > 0) reply["app"] = app;
        if (drawn is not null) reply["images"] = new JsonArray(drawn);
        reply["files"] = new JsonArray(files.Where(f => Req.Str(f?["type"]) != "image").Select(f => (JsonNode?)KeepFile(a, f!, Req.Str(body["context"]?["conversation_id"]) ?? "")).ToArray());
        if (Misc.RemoteFor(a, message) is { } remote)
        {
            reply["remote"] = remote;
            reply["reply"] = text + $" Task {remote["task_id"]} started on {Req.Str(remote["device"])}.";
        }
        return reply;
    }

    /// <summary>A document sent with a turn, kept where the chat's files live (api/files/{id}/{name}): the reply hands it back.</summary>
    static JsonObject KeepFile(Account a, JsonNode f, string chat)
    {
        var dataUrl = Req.Str(f["data_url"]) ?? "";
        var comma = dataUrl.IndexOf(',');
        var name = Req.Safe(Req.Str(f["name"]) is { Length: > 0 } n ? n : "file");
        var path = $"api/files/{Store.Token()[..16]}/{name}";
        lock (Req.Blobs) Req.Blobs[path] = comma > 5 ? new Raw(Convert.FromBase64String(dataUrl[(comma + 1)..]), dataUrl[5..comma].Split(';')[0]) : new Raw([], "application/octet-stream");
        a.Col("chat_files").Add(new JsonObject { ["name"] = name, ["url"] = "/" + path, ["chat"] = chat });   // its conversation's files menu finds it by name; a new one's once it is saved
        return new JsonObject { ["name"] = name, ["url"] = "/" + path };
    }

    static JsonObject Reply(string text, string? title, Account a, bool noCredits = false) => new()
    {
        ["reply"] = text, ["title"] = title, ["images"] = new JsonArray(), ["files"] = new JsonArray(),
        ["reply_after"] = null, ["go"] = null, ["silent"] = false, ["no_credits"] = noCredits,
        ["usage"] = Billing.UsageJson(a), ["cost"] = noCredits ? 0 : 1, ["toast"] = null,
    };

    /// <summary>POST assistant/chat/stream: "delta" frames {t} word by word, then "final" with the whole reply.</summary>
    public static async Task StreamAsync(HttpContext http)
    {
        Account? a = null;
        var auth = http.Request.Headers.Authorization.ToString();
        JsonObject body;
        try { body = (await JsonNode.ParseAsync(http.Request.Body))?.AsObject() ?? new JsonObject(); }
        catch (System.Text.Json.JsonException) { body = new JsonObject(); }
        JsonObject final;
        lock (Store.Lock)
        {
            if (auth.Length > 7) Store.ByToken.TryGetValue(auth[7..].Trim(), out a);
            final = a is null ? new JsonObject() : Turn(a, body);
        }
        if (a is null) { await Routes.Write(http, new Status(401, new { detail = "not_authenticated" })); return; }
        http.Response.ContentType = "text/event-stream";
        http.Response.Headers.CacheControl = "no-cache";
        async Task Send(string ev, JsonNode data)
        {
            await http.Response.WriteAsync($"event: {ev}\ndata: {data.ToJsonString()}\n\n");
            await http.Response.Body.FlushAsync();
        }
        await http.Response.WriteAsync(": open\n\n");
        var text = Req.Str(final["reply"]) ?? "";
        var parts = System.Text.RegularExpressions.Regex.Split(text, @"(?<=\s)");
        foreach (var p in parts.Where(p => p.Length > 0))
        {
            await Send("delta", new JsonObject { ["t"] = p });
            await Task.Delay(5);
        }
        await Send("final", final);
    }

    static JsonObject Summary(JsonObject c) => new()
    {
        ["id"] = c["id"]!.DeepClone(), ["title"] = c["title"]?.DeepClone() ?? "", ["project"] = c["project"]?.DeepClone() ?? "",
        ["snippet"] = Ai.Cut(Req.Str((c["messages"] as JsonArray)?.LastOrDefault()?["content"]) ?? "", 120),
        ["pinned"] = c["pinned"]?.DeepClone() ?? false, ["shared"] = c["share_url"] is not null,
        ["updated_at"] = c["updated_at"]?.DeepClone() ?? c["created_at"]!.DeepClone(), ["named"] = c["named"]?.DeepClone() ?? false,
    };

    /// <summary>The first line the user wrote, its words only: the marks of files and images sent with it left out.</summary>
    static string FirstUserLine(JsonObject c) => System.Text.RegularExpressions.Regex.Replace(
        Req.Str((c["messages"] as JsonArray)?.FirstOrDefault(m => Req.Str(m?["role"]) == "user")?["content"]) ?? "", @"\[(image|file): ?[^\]]*\]", "").Trim();

    /// <summary>The marks of the files and images sent in a conversation: kind, name, when.</summary>
    static IEnumerable<(string, string, string)> Marks(JsonObject c) => (c["messages"] as JsonArray ?? new JsonArray()).SelectMany(m =>
        System.Text.RegularExpressions.Regex.Matches(Req.Str(m?["content"]) ?? "", @"\[(image|file): ?([^\]]+)\]").Select(x => (x.Groups[1].Value, x.Groups[2].Value, Req.Str(m!["ts"]) ?? "")));

    public static void Map()
    {
        Post("assistant/chat", r => Turn(r.Acc, r.B));
        Get("assistant/greeting", r =>
        {
            var a = r.Acc;
            var name = Req.Str(a.Profile["real_name"]) is { Length: > 0 } n ? n : a.Email.Split('@')[0];
            var open = r.Col("tasks").Count(t => Req.Str(t["status"]) is not ("done" or "completed"));
            var unread = r.Col("notifications").Count(x => !Req.True(x["dismissed"]));
            var page = r.Q("page", "/dashboard");
            var text = $"Hello {name}. {open} open task(s), {unread} new notification(s), {r.Col("leads").Count} lead(s).";
            // a record's page (/<lang>/activity/leads/<id>) brings the conversation kept for it: its contact's, by phone
            var rec = System.Text.RegularExpressions.Regex.Match(page, @"/activity/(\w+)/(\d+)$");
            var item = rec.Success && Crm.KindOfPage(rec.Groups[1].Value) is { } kind ? r.Find(kind, rec.Groups[2].Value) : null;
            var phone = item is null ? "" : Req.Str(item["phone"]) is { Length: > 0 } ph ? ph : Req.Str(item["session_key"]) ?? "";
            var last = phone.Length > 0 ? Crm.Conv(r, phone) : null;
            return new JsonObject
            {
                ["text"] = text, ["text_plain"] = text, ["h1"] = $"Hello {name}", ["sub"] = $"{page.Trim('/')}: {open} open task(s), {unread} notification(s)",
                ["chips"] = new JsonArray(r.Col("conversations").Where(c => Req.True(c["needs"])).Take(3)
                    .Select(c => (JsonNode?)new JsonObject { ["label"] = c["name"]?.DeepClone(), ["kind"] = "conversation", ["phone"] = c["phone"]?.DeepClone() }).ToArray()),
                // the conversation's messages in the chat's shape: role, content, ts as ISO text
                ["history"] = new JsonArray((last?["messages"] as JsonArray ?? new JsonArray()).Select(m => (JsonNode?)new JsonObject
                {
                    ["role"] = m?["role"]?.DeepClone(), ["content"] = m?["content"]?.DeepClone(),
                    ["ts"] = m?["ts"] is JsonValue t && t.TryGetValue<long>(out var secs) ? Crm.Iso(DateTimeOffset.FromUnixTimeSeconds(secs).UtcDateTime) : Req.Str(m?["ts"]),
                }).ToArray()),
            };
        });

        Get("assistant/conversations", r => new JsonObject
        {
            ["conversations"] = new JsonArray(r.Col("chats").Where(c => !Req.True(c["archived"]))
                .OrderByDescending(c => Req.True(c["pinned"])).ThenByDescending(c => Req.Str(c["updated_at"]))
                .Take(r.QI("limit", 60)).Select(c => (JsonNode?)Summary(c)).ToArray()),
        });
        Post("assistant/conversations", r =>
        {
            var id = r.S("id");
            var c = id.Length > 0 ? r.Find("chats", id) : null;
            if (c is null)
            {
                c = r.Add("chats", new JsonObject { ["title"] = "", ["project"] = "", ["pinned"] = false, ["named"] = false, ["messages"] = new JsonArray() });
                if (id.Length > 0) c["id"] = id;
            }
            c["messages"] = r.B["messages"]?.DeepClone() ?? new JsonArray();
            foreach (var f in r.Col("chat_files").Where(f => Req.Str(f["chat"]) == "" && Marks(c).Any(x => Req.Safe(x.Item2.Trim()) == Req.Str(f["name"]))))
                f["chat"] = Req.Str(c["id"]);
            c["updated_at"] = Store.Now();
            if (!Req.True(c["named"]))
                c["title"] = r.S("title_auto") is { Length: > 0 } t ? t : Req.Str(c["title"]) is { Length: > 0 } old ? old : Ai.Title(FirstUserLine(c));
            return new { id = Req.Str(c["id"]) };
        });
        Get("assistant/conversations/{id}", r =>
        {
            var c = r.Item("chats", r["id"]);
            return new JsonObject { ["id"] = c["id"]!.DeepClone(), ["title"] = c["title"]?.DeepClone() ?? "", ["project"] = c["project"]?.DeepClone() ?? "", ["messages"] = c["messages"]?.DeepClone() ?? new JsonArray() };
        });
        Patch("assistant/conversations/{id}", r =>
        {
            var c = r.Item("chats", r["id"]);
            var auto = r.Bool("auto");
            if (r.B["title"] is not null && !(auto && Req.True(c["named"]))) { c["title"] = r.S("title"); c["named"] = !auto; }
            if (r.B["project"] is not null) c["project"] = r.S("project");
            if (r.B["pinned"] is not null) c["pinned"] = r.Bool("pinned");
            return Summary(c);
        });
        Del("assistant/conversations/{id}", r => { r.Remove("chats", r["id"]); return null; });
        Post("assistant/conversations/{id}/archive", r => { r.Item("chats", r["id"])["archived"] = r.Bool("archived", true); return new { ok = true }; });
        Post("assistant/conversations/{id}/share", r =>
        {
            var c = r.Item("chats", r["id"]);
            c["share_url"] ??= r.Base + "share/" + Store.Token()[..16];
            return new { url = Req.Str(c["share_url"]) };
        });
        Del("assistant/conversations/{id}/share", r => { r.Item("chats", r["id"]).Remove("share_url"); return null; });
        Get("assistant/conversations/{id}/files", r =>
        {
            var c = r.Item("chats", r["id"]);
            return new { files = Marks(c).Select(x => new { kind = x.Item1, name = x.Item1 == "image" ? Path.GetFileName(x.Item2) : x.Item2, url = x.Item1 == "image" ? x.Item2
                : Req.Str(r.Col("chat_files").LastOrDefault(f => Req.Str(f["chat"]) == Req.Str(c["id"]) && Req.Str(f["name"]) == Req.Safe(x.Item2.Trim()))?["url"]) ?? "", created_at = x.Item3 }) };
        });
        Post("assistant/conversations/retitle", r =>
        {
            var n = 0;
            foreach (var c in r.Col("chats").Where(c => !Req.True(c["named"]) && FirstUserLine(c).Length > 0))
            {
                var t = Ai.Title(FirstUserLine(c));
                if (Req.Str(c["title"]) != t) { c["title"] = t; n++; }
            }
            return new { done = n };
        });
        Get("assistant/projects", r => new { projects = r.Col("chat_projects").Select(p => new { name = Req.Str(p["name"]), created_at = Req.Str(p["created_at"]) }) });
        Post("assistant/projects", r =>
        {
            var name = r.S("name").Trim();
            if (name.Length == 0) throw new ApiError(400, "name_required");
            if (r.Col("chat_projects").Any(p => Req.Str(p["name"]) == name)) throw new ApiError(409, "exists");
            r.Add("chat_projects", new JsonObject { ["name"] = name });
            return new { ok = true };
        });
        Patch("assistant/projects", r =>
        {
            var p = r.Col("chat_projects").FirstOrDefault(p => Req.Str(p["name"]) == r.S("old")) ?? throw new ApiError(404, "not_found");
            p["name"] = r.S("name");
            foreach (var c in r.Col("chats").Where(c => Req.Str(c["project"]) == r.S("old"))) c["project"] = r.S("name");
            return new { ok = true };
        });
        Del("assistant/projects", r =>
        {
            r.Col("chat_projects").RemoveAll(p => Req.Str(p["name"]) == r.Q("name"));
            foreach (var c in r.Col("chats").Where(c => Req.Str(c["project"]) == r.Q("name"))) c["project"] = "";
            return null;
        });
        Post("assistant/charge", r => { Billing.Use(r.Acc, r.S("channel", "app"), r.S("reason", "charge"), r.S("reason")); return new { usage = Billing.UsageJson(r.Acc) }; });
        Post("assistant/feedback", r => { r.Add("feedback"); return new { usage = Billing.UsageJson(r.Acc) }; });
        Post("api/ui/chat-image", r => new { url = KeepDataUrl(r, r.S("data_url"), "chat") });
        Get("assistant/nudge", r =>
        {
            var first = r.Col("chats").Count == 0;
            var needs = r.Col("conversations").Where(c => Req.True(c["needs"])).ToList();
            return new
            {
                message = first ? $"{r.Col("leads").Count} lead(s) and {r.Col("tasks").Count} task(s) in your account." : $"{needs.Count} conversation(s) wait for you.",
                chips = needs.Select(c => Req.Str(c["name"]) ?? "").Where(s => s.Length > 0).Take(3),
                first,
            };
        });
        Get("assistant/awaiting", r => new { awaiting = r.Col("remote_tasks").Where(t => t["awaiting"] is JsonObject).Select(t => (int)Req.Num(t["id"])) });

        Get("api/media", r =>
        {
            var all = r.Col("media").Where(m => Req.Is(m, "kind", r.Q("kind"))).ToList();
            return new JsonObject
            {
                ["items"] = Req.Arr(all.Skip(r.QI("offset", 0)).Take(r.QI("limit", 24))), ["total"] = all.Count,
                ["used"] = (long)r.Col("media").Sum(m => Req.Num(m["size"])), ["quota"] = 1L << 30,
                ["clouds"] = new JsonArray(Clouds(r).Select(c => (JsonNode?)c).ToArray()),
            };
        });
        Post("api/media", r =>
        {
            var f = r.Files.FirstOrDefault() ?? throw new ApiError(400, "file_required");
            var kind = f.Type.StartsWith("image/") ? "image" : f.Type.StartsWith("video/") ? "video" : f.Type.StartsWith("audio/") ? "audio" : "file";
            return r.Add("media", new JsonObject { ["kind"] = kind, ["url"] = r.Keep(f, "media"), ["name"] = f.Name, ["mime"] = f.Type, ["size"] = f.Data.Length, ["cloud"] = null });
        });
        Post("api/media/{id}/cloud", r =>
        {
            var m = r.Item("media", r["id"]);
            var cloud = Clouds(r).FirstOrDefault() ?? throw new ApiError(409, "no_cloud");
            m["cloud"] = cloud;
            return new { cloud, name = Req.Str(m["name"]), web_url = r.Base + Req.Str(m["url"]) };
        });
        Del("api/media/{id}", r => { r.Remove("media", r["id"]); return null; });
    }

    static IEnumerable<string> Clouds(Req r) => r.Col("integrations").Where(i => Req.True(i["connected"]))
        .Select(i => Req.Str(i["slug"]) ?? "").Where(s => s is "google-drive" or "onedrive" or "dropbox");

    public static string KeepDataUrl(Req r, string dataUrl, string folder)
    {
        var comma = dataUrl.IndexOf(',');
        if (!dataUrl.StartsWith("data:") || comma < 0) throw new ApiError(400, "bad_data_url");
        var mime = dataUrl[5..comma].Split(';')[0];
        var ext = mime.Split('/').LastOrDefault() ?? "bin";
        return r.Keep(new Upload("file", "image." + ext, mime, Convert.FromBase64String(dataUrl[(comma + 1)..])), folder);
    }
}
