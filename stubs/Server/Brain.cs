// Stands in for the TELRONEX web API: the rest of the brain (knowledge text and links, availability slots, forms,
// product videos, the "try it" preview), the kits catalogue, and the local code agent's steps and conversations.
using System.Text.Json.Nodes;
using static Telronex.Server.Routes;

namespace Telronex.Server;

public static class Brain
{
    static string S(JsonObject o, string k) => Req.Str(o[k]) ?? "";

    /// <summary>A link as typed, with a scheme ("example.com/a" → "https://example.com/a"); empty when it is no URL.</summary>
    static string Url(string typed)
    {
        var t = (typed ?? "").Trim();
        if (t.Length == 0) return "";
        if (!t.Contains("://")) t = "https://" + t;
        return Uri.TryCreate(t, UriKind.Absolute, out var u) && u.Scheme is "http" or "https" && u.Host.Contains('.') ? u.ToString() : "";
    }

    /// <summary>A link's label when none is given: its host and path.</summary>
    static string Label(string url)
    {
        var u = new Uri(url);
        var host = u.Host.StartsWith("www.") ? u.Host[4..] : u.Host;
        return host + (u.AbsolutePath == "/" ? "" : u.AbsolutePath.TrimEnd('/'));
    }

    static JsonObject Links(Req r, int? added = null)
    {
        var o = new JsonObject { ["links"] = Req.Arr(r.Col("brain_links")) };
        if (added is { } n) o["added"] = n;
        return o;
    }

    /// <summary>Adds a link unless the account has it already; whether it was new.</summary>
    static bool AddLink(Req r, string typed, string? label)
    {
        var url = Url(typed);
        if (url.Length == 0) throw new ApiError(400, "invalid_url");
        if (r.Col("brain_links").Any(l => S(l, "url") == url)) return false;
        r.Col("brain_links").Add(Store.NewId(r.Acc, "brain_links", new JsonObject { ["url"] = url, ["label"] = string.IsNullOrWhiteSpace(label) ? Label(url) : label.Trim() }));
        Billing.Use(r.Acc, "app", "brain_link", url, Billing.Costs["brain_link"]);
        return true;
    }

    static JsonObject Slot(Req r, JsonObject into)
    {
        foreach (var k in new[] { "start_time", "end_time", "label", "ai_instruction" }) into[k] = r.S(k, S(into, k));
        var days = r.S("days", S(into, "days")).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(d => int.TryParse(d, out var n) ? n : 0).Where(n => n is >= 1 and <= 7).Distinct().Order();
        into["days"] = string.Join(",", days);
        into["updated_at"] = Store.Now();
        return into;
    }

    static JsonObject Form(Req r, JsonObject into)
    {
        into["name"] = r.S("name", S(into, "name"));
        into["trigger_description"] = r.S("trigger_description", S(into, "trigger_description"));
        if (r.B["fields"] is JsonArray fields || into["fields"] is null)
            into["fields"] = new JsonArray((r.B["fields"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Where(f => S(f, "name").Trim().Length > 0)
                .Select(f => (JsonNode?)new JsonObject { ["name"] = S(f, "name").Trim(), ["type"] = S(f, "type") is { Length: > 0 } t ? t : "text", ["required"] = Req.True(f["required"]) }).ToArray());
        into["updated_at"] = Store.Now();
        return into;
    }

    /// <summary>The kits: the onboarding segments and their subtypes (what <c>auth/onboarding</c> applies as a kit).</summary>
    static IEnumerable<(string slug, string name, string desc, string icon, string segment, string? subtype)> Kits() =>
        Auth.Segments.SelectMany(s => new[] { (s.id, s.label, s.hint, s.icon, s.id, (string?)null) }
            .Concat(s.subtypes.Select(t => (t.id, $"{s.label} · {t.label}", t.hint, t.icon, s.id, (string?)t.id))));

    /// <summary>Whether the plan may apply kits (the client's KitsService.PlanAllows): not free or a trial.</summary>
    static bool PlanAllows(string plan) => plan.ToLowerInvariant() is not ("free" or "free_trial" or "trial" or "");

    // ---- the local code agent ------------------------------------------------------------------

    static JsonObject Turn(string role, string text) => new() { ["role"] = role, ["text"] = text, ["actions"] = new JsonArray(), ["cost"] = null, ["stopped"] = null };

    static JsonObject Target(JsonObject from, string? folder = null)
    {
        var f = folder ?? S(from, "folder");
        return new JsonObject
        {
            ["kind"] = S(from, "kind") is { Length: > 0 } k ? k : "local", ["device_id"] = S(from, "device_id"), ["folder"] = f,
            ["label"] = S(from, "label") is { Length: > 0 } l ? l : Path.GetFileName(f.TrimEnd('/', '\\')),
        };
    }

    /// <summary>The stand-in AI's plan for a local code turn, as the device bridge's folder tasks are planned: look at the
    /// folder, then each "create/write NAME with TEXT", "change OLD to NEW in NAME", "read NAME", "run COMMAND" and
    /// "preview [NAME]" the message names, in its order (parts split by ";", a new line or "then").</summary>
    static List<JsonObject> CodePlan(string message)
    {
        static JsonObject Call(string tool, JsonObject args) => new() { ["id"] = "c" + Store.Token()[..8], ["tool"] = tool, ["args"] = args, ["needs_approval"] = false, ["approval_reason"] = null };
        static string Bare(System.Text.RegularExpressions.Group g) => g.Value.Trim().Trim('"', '“', '”');
        const System.Text.RegularExpressions.RegexOptions I = System.Text.RegularExpressions.RegexOptions.IgnoreCase;
        var plan = new List<JsonObject> { Call("list_dir", new JsonObject { ["path"] = "." }) };
        foreach (var part in System.Text.RegularExpressions.Regex.Split(message.Trim().TrimEnd('.'), @"\s*(?:[;\n]|,?\s+(?:and\s+)?then\b)(?:\s*(?:and\s+)?then\b)?\s*", I))
        {
            System.Text.RegularExpressions.Match m;
            if ((m = System.Text.RegularExpressions.Regex.Match(part, @"^(?:create|write|make)\s+(?<p>[\w./-]+\.\w+)(?:\s+(?:with|containing|saying)\s+(?<c>.+))?$", I)).Success)
                plan.Add(Call("write_file", new JsonObject { ["path"] = m.Groups["p"].Value, ["content"] = (m.Groups["c"].Success ? Bare(m.Groups["c"]) : $"{m.Groups["p"].Value}, written for {Ai.Quote(message)}") + "\n" }));
            else if ((m = System.Text.RegularExpressions.Regex.Match(part, @"^(?:change|replace)\s+(?<o>.+?)\s+(?:to|with)\s+(?<n>.+?)\s+in\s+(?<p>[\w./-]+\.\w+)$", I)).Success)
                plan.Add(Call("edit_file", new JsonObject { ["path"] = m.Groups["p"].Value, ["old_string"] = Bare(m.Groups["o"]), ["new_string"] = Bare(m.Groups["n"]) }));
            else if ((m = System.Text.RegularExpressions.Regex.Match(part, @"^read\s+(?<p>[\w./-]+\.\w+)$", I)).Success)
                plan.Add(Call("read_file", new JsonObject { ["path"] = m.Groups["p"].Value }));
            else if ((m = System.Text.RegularExpressions.Regex.Match(part, @"^run\s+(?<c>.+)$", I)).Success)
                plan.Add(Call("run_command", new JsonObject { ["command"] = Bare(m.Groups["c"]) }));
            else if ((m = System.Text.RegularExpressions.Regex.Match(part, @"\bpreview\b(?:\s+(?<p>[\w./-]+\.html?))?", I)).Success)
                plan.Add(Call("open_preview", new JsonObject { ["path"] = m.Groups["p"].Success ? m.Groups["p"].Value : "." }));
        }
        return plan;
    }

    /// <summary>What one tool's result showed, in the answer's words.</summary>
    static string Seen(JsonObject x, List<string> listed)
    {
        var output = S(x, "output");
        if (S(x, "tool") != "list_dir") return $"{S(x, "tool")} {(Req.True(x["ok"]) ? "answered" : "failed")}: {Ai.Cut(output.ReplaceLineEndings(" "), 120)}";
        listed.AddRange(output == "(empty)" ? [] : output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(e => e.Contains(" (") ? e[..e.LastIndexOf(" (")] : e));
        return listed.Count == 0 ? "the folder is empty"
            : $"the folder holds {listed.Count} entr{(listed.Count == 1 ? "y" : "ies")}: " + string.Join(", ", listed.Take(12)) + (listed.Count > 12 ? ", …" : "");
    }

    /// <summary>One step of a local code turn: a message plans the turn and asks for its first tool; each step's results
    /// are read back, then the plan's next tool is asked for (one a step), until the answer. Writing over a file the
    /// folder already holds asks the owner first.</summary>
    static JsonObject Step(Req r)
    {
        var chats = r.Col("code_chats");
        var id = r.S("conversation_id");
        var message = r.B["message"] is JsonValue ? r.S("message") : null;
        var results = (r.B["results"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        var chat = id.Length > 0 ? chats.FirstOrDefault(c => Req.Str(c["id"]) == id) : null;
        if (chat is null)
        {
            chat = r.Add("code_chats", new JsonObject { ["title"] = Ai.Title(message ?? ""), ["local"] = true, ["current"] = false, ["turns"] = new JsonArray() });
            chat["target"] = Target(r.B);
        }
        var turns = chat["turns"] as JsonArray ?? (JsonArray)(chat["turns"] = new JsonArray());
        chat["updated_at"] = Store.Now(); chat["at"] = Store.Now();
        var convId = Req.Str(chat["id"])!;

        string text;
        if (results.Count == 0)
        {
            if (message is not null)
            {
                Billing.Use(r.Acc, "code", "code", Ai.Cut(message, 60), check: true);
                turns.Add(Turn("user", message));
                if (S(chat, "title").Length == 0) chat["title"] = Ai.Title(message);
            }
            chat["plan"] = new JsonArray(CodePlan(message ?? "").ToArray<JsonNode?>());
            chat["step"] = 0; chat["listed"] = new JsonArray();
            text = $"Stand-in coder: you asked {Ai.Quote(message ?? "")}. First I look at the folder.";
        }
        else
        {
            var listed = (chat["listed"] as JsonArray ?? new JsonArray()).Select(e => Req.Str(e) ?? "").ToList();
            text = "Stand-in coder: " + string.Join("; ", results.Select(x => Seen(x, listed))) + ".";
            chat["listed"] = new JsonArray(listed.Select(e => (JsonNode?)e).ToArray());
        }
        turns.Add(Turn("assistant", text));
        var plan = chat["plan"] as JsonArray ?? new JsonArray();
        var at = (int)Req.Num(chat["step"]);
        if (at >= plan.Count)
            return new JsonObject { ["conversation_id"] = convId, ["text"] = text, ["calls"] = new JsonArray(), ["done"] = true, ["step_budget"] = 0, ["end"] = null };
        chat["step"] = at + 1;
        var call = plan[at]!.DeepClone().AsObject();
        var path = S(call["args"]!.AsObject(), "path");
        if (S(call, "tool") == "write_file" && (chat["listed"] as JsonArray ?? new JsonArray()).Any(e => Req.Str(e) == path))
        { call["needs_approval"] = true; call["approval_reason"] = "replaces " + path; }
        return new JsonObject { ["conversation_id"] = convId, ["text"] = text, ["calls"] = new JsonArray(call), ["done"] = false, ["step_budget"] = message is null ? 0 : 1, ["end"] = null };
    }

    public static void Map()
    {
        // knowledge: the free text (the "brain" document GET brain/knowledge reads) and the links
        Put("brain/knowledge", r =>
        {
            var text = r.S("text");
            r.SetDoc("brain", new JsonObject { ["text"] = text });
            Billing.Use(r.Acc, "app", "brain_knowledge", Ai.Cut(text, 60), Billing.Costs["brain_knowledge"]);
            return new JsonObject { ["ok"] = true, ["text"] = text };
        });
        Post("brain/knowledge/link", r => { AddLink(r, r.S("url"), null); return Links(r); });
        Post("brain/knowledge/links", r =>
        {
            var links = (r.B["links"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
            var added = links.Count(l => Url(S(l, "url")).Length > 0 && AddLink(r, S(l, "url"), S(l, "label")));
            return Links(r, added);
        });
        Post("brain/knowledge/links/remove", r =>
        {
            var urls = (r.B["urls"] as JsonArray ?? new JsonArray()).Select(u => Req.Str(u) ?? "").ToHashSet();
            r.Col("brain_links").RemoveAll(l => urls.Contains(S(l, "url")) || urls.Contains(Url(S(l, "url"))));
            return Links(r);
        });
        // No page is fetched here: the pages found are the one given and its site's front page.
        Post("brain/knowledge/discover", r =>
        {
            var url = Url(r.S("url"));
            if (url.Length == 0) throw new ApiError(400, "invalid_url");
            var u = new Uri(url);
            var pages = new[] { url, u.GetLeftPart(UriPartial.Authority) + "/" }.Distinct()
                .Select(p => (JsonNode?)new JsonObject { ["url"] = p, ["label"] = Label(p) }).ToArray();
            return new JsonObject { ["urls"] = new JsonArray(pages), ["source"] = "scrape", ["sitemap_url"] = null };
        });

        // availability slots: a bare list
        Get("brain/slots", r => r.List("brain_slots"));
        Post("brain/slots", r => r.Add("brain_slots", Slot(r, new JsonObject())));
        Put("brain/slots/{id}", r => Slot(r, r.Item("brain_slots", r["id"])).DeepClone());
        Del("brain/slots/{id}", r => { r.Remove("brain_slots", r["id"]); return null; });

        // forms the AI fills in a conversation
        Get("brain/forms", r => r.List("brain_forms"));
        Post("brain/forms", r =>
        {
            if (r.S("name").Trim().Length == 0) throw new ApiError(400, "name_required");
            return r.Add("brain_forms", Form(r, new JsonObject()));
        });
        Put("brain/forms/{id}", r => Form(r, r.Item("brain_forms", r["id"])).DeepClone());
        Del("brain/forms/{id}", r => { r.Remove("brain_forms", r["id"]); return null; });

        // a product's video (multipart field "file")
        Post("brain/products/{pid}/video", r =>
        {
            var p = r.Item("products", r["pid"]);
            var f = r.Files.FirstOrDefault(x => x.Field == "file") ?? r.Files.FirstOrDefault() ?? throw new ApiError(400, "file_required");
            p["video_url"] = r.Keep(f, "videos");
            p["updated_at"] = Store.Now();
            return p.DeepClone();
        });
        Del("brain/products/{pid}/video", r =>
        {
            var p = r.Item("products", r["pid"]);
            p["video_url"] = null;
            p["updated_at"] = Store.Now();
            return null;
        });

        // "try it": the stand-in AI's reply, with what the knowledge text says about the words asked
        Post("brain/try", r =>
        {
            var message = r.S("message");
            if (message.Trim().Length == 0) throw new ApiError(400, "message_required");
            var history = (r.B["history"] as JsonArray)?.Count ?? 0;
            var reply = Ai.Reply(r.Acc, message, history);
            var words = message.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim('?', '.', '!', ',', ';', ':').ToLowerInvariant()).Where(w => w.Length > 3).ToList();
            var knowledge = Req.Str(r.Doc("brain")["text"]) ?? "";
            var hit = knowledge.Split(['.', '\n', '!', '?'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault(s => words.Any(w => s.Contains(w, StringComparison.OrdinalIgnoreCase)));
            if (hit is not null) reply += $" From what I know: {Ai.Quote(hit)}.";
            var products = r.Col("products").Where(p => words.Any(w => S(p, "name").Contains(w, StringComparison.OrdinalIgnoreCase))).Select(p => S(p, "name")).ToList();
            if (products.Count > 0) reply += " Products that match: " + string.Join(", ", products) + ".";
            return new JsonObject { ["reply"] = reply };
        });

        // kits: the onboarding segments as a catalogue; applying one is what onboarding does with it
        Get("api/kits", r => new JsonObject
        {
            ["kits"] = new JsonArray(Kits().Select(k => (JsonNode?)new JsonObject
            {
                ["slug"] = k.slug, ["name"] = k.name, ["desc"] = k.desc, ["icon"] = k.icon,
                ["demo"] = $"kits/{k.slug}/demo", ["site"] = $"kits/{k.slug}/site",
                ["questions"] = new JsonArray(new JsonObject
                {
                    ["key"] = k.segment == "personal" ? "real_name" : "company_name",
                    ["label"] = k.segment == "personal" ? "Your name" : "Business name",
                    ["placeholder"] = S(r.Acc.Profile, k.segment == "personal" ? "real_name" : "company_name"),
                }),
            }).ToArray()),
        });
        // the demo dashboard and site a kit's links open in the browser: a page naming the kit, its language and style
        foreach (var part in new[] { "demo", "site" })
            Get("kits/{slug}/" + part, r => Kits().Where(k => k.slug == r["slug"]).Select(k => new Raw(System.Text.Encoding.UTF8.GetBytes(
                $"<!doctype html><meta charset=utf-8><title>{System.Net.WebUtility.HtmlEncode(k.name)}</title><p>TELRONEX stand-in: the {part} of the kit {System.Net.WebUtility.HtmlEncode(k.name)} ({r.Q("lang", "en")}, {r.Q("theme", "light")}).</p>"),
                "text/html; charset=utf-8")).FirstOrDefault() ?? throw new ApiError(404, "unknown_kit"), pub: true);
        Post("api/kits/{slug}/apply", r =>
        {
            var kit = Kits().Where(k => k.slug == r["slug"]).Select(k => (k.segment, k.subtype)).FirstOrDefault();
            if (kit.segment is null) throw new ApiError(404, "unknown_kit");
            if (!PlanAllows(r.Acc.Plan)) throw new ApiError(402, "plan_required");
            var answers = r.B["answers"] as JsonObject ?? new JsonObject();
            foreach (var k in new[] { "real_name", "company_name" })
                if (Req.Str(answers[k]) is { Length: > 0 } v) r.Acc.Profile[k] = v.Trim();
            r.Acc.Profile["segment"] = kit.segment;
            r.Acc.Profile["subtype"] = kit.subtype;
            if (r.S("lang") is { Length: > 0 } l) r.Acc.Lang = l;
            r.Acc.Docs["kit"] = new JsonObject { ["kit"] = r["slug"], ["ready"] = true, ["answers"] = answers.DeepClone(), ["applied_at"] = Store.Now() };
            return new JsonObject { ["ok"] = true };
        });

        // the local code agent: each step decided here, the tools run on the device
        Post("api/code/local/step", Step);
        Get("api/code/local/conversations", r => new JsonObject
        {
            ["conversations"] = new JsonArray(r.Col("code_chats").Where(c => Req.True(c["local"]))
                .OrderByDescending(c => S(c, "updated_at")).Select(c => (JsonNode?)new JsonObject
                {
                    ["id"] = Req.Str(c["id"]), ["title"] = S(c, "title"), ["updated_at"] = c["updated_at"]?.DeepClone() ?? c["created_at"]?.DeepClone(),
                    ["target"] = c["target"]?.DeepClone(),
                }).ToArray()),
        });
        Post("api/code/local/conversations/{id}/target", r =>
        {
            var c = r.Item("code_chats", r["id"]);
            c["local"] = true;
            c["target"] = Target(r.B);
            c["updated_at"] = Store.Now();
            return new JsonObject { ["ok"] = true, ["target"] = c["target"]!.DeepClone() };
        });
    }
}
