// Stands in for the TELRONEX web API: the smaller areas (brain, AI mailbox, kits, lists, tickets, offline model,
// code, device link and remote tasks, updates, voice, DMs, i18n, static images and files).
using System.Text.Json.Nodes;
using static Telronex.Server.Routes;

namespace Telronex.Server;

public static class Misc
{
    /// <summary>A 1×1 PNG, the stand-in for every image the server would draw.</summary>
    public static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    /// <summary>A QR code of <paramref name="text"/> as PNG bytes (QRCoder, no System.Drawing).</summary>
    public static byte[] Qr(string text) => QRCoder.PngByteQRCodeHelper.GetQRCode(text, QRCoder.QRCodeGenerator.ECCLevel.M, 8);

    /// <summary>A silent 8 kHz mono WAV of the given length, the stand-in for recorded or spoken audio.</summary>
    public static byte[] Wav(double secs)
    {
        var n = (int)(Math.Clamp(secs, 0.1, 600) * 8000);
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + n * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(n * 2); w.Write(new byte[n * 2]);
        return ms.ToArray();
    }
    /// <summary>Speech for a text: as long as reading it would take (about 15 characters a second).</summary>
    static Raw Speech(string text) => new(Wav(Math.Max(0.5, text.Length / 15.0)), "audio/wav");

    static string S(JsonObject o, string k) => Req.Str(o[k]) ?? "";
    static string AiName(Account a) => Req.Str(a.Profile["nome_job"]) is { Length: > 0 } n ? n : "Telronex";
    public static string LatestVersion = "1.2.99";
    /// <summary>Builds below this one must update (the answer's mandatory).</summary>
    public static string MinVersion = "0.0.0";
    static int BuildOf(string version)
    {
        var v = version.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).Concat([0, 0, 0]).Take(3).ToArray();
        return v[0] * 10000 + v[1] * 100 + v[2];
    }

    static JsonObject Mail(JsonObject m)
    {
        var o = m.DeepClone().AsObject();
        foreach (var k in new[] { "dir", "from_addr", "from_name", "to_addr", "to_name", "cc", "subject", "folder", "ts" }) o[k] ??= "";
        o["unread"] ??= false; o["starred"] ??= false;
        o["snippet"] ??= Ai.Cut(S(o, "body"), 140);
        return o;
    }

    static JsonObject DmThread(Account a, JsonObject t)
    {
        var msgs = t["messages"] as JsonArray ?? new JsonArray();
        var last = msgs.LastOrDefault() as JsonObject;
        return new JsonObject
        {
            ["id"] = t["id"]!.DeepClone(), ["with"] = t["with"]?.DeepClone() ?? new JsonObject { ["handle"] = "", ["name"] = "", ["avatar"] = "" },
            ["state"] = t["state"]?.DeepClone() ?? "active", ["unread"] = msgs.Count(m => !Req.True(m?["mine"]) && !Req.True(m?["read"])),
            ["last"] = last is null ? null : new JsonObject { ["mine"] = Req.True(last["mine"]), ["kind"] = last["kind"]?.DeepClone() ?? "text", ["text"] = last["text"]?.DeepClone() ?? "", ["at"] = last["at"]?.DeepClone() ?? Store.Now() },
            ["updated_at"] = last?["at"]?.DeepClone() ?? t["created_at"]?.DeepClone(),
        };
    }

    static (Account? other, JsonObject? theirs) Peer(Req r, JsonObject t)
    {
        var other = Store.ByEmail.Values.FirstOrDefault(a => a.Id == Req.Str(t["peer_id"]));
        return (other, other?.Col("dm_threads").FirstOrDefault(x => Req.Str(x["pair"]) == Req.Str(t["pair"])));
    }

    static JsonObject DmMessage(JsonObject t, string text, bool mine)
    {
        var msgs = t["messages"] as JsonArray ?? (JsonArray)(t["messages"] = new JsonArray());
        var m = new JsonObject { ["id"] = msgs.Count + 1, ["mine"] = mine, ["kind"] = text.StartsWith("http") ? "link" : "text", ["text"] = text, ["meta"] = null, ["at"] = Store.Now(), ["seen"] = false };
        msgs.Add(m);
        return m;
    }

    static JsonObject CodeStatus(Req r)
    {
        var d = r.Doc("code", new JsonObject { ["connected"] = false, ["blocked"] = false });
        return new JsonObject
        {
            ["connected"] = Req.True(d["connected"]), ["activated"] = Req.True(d["connected"]), ["blocked"] = Req.True(d["blocked"]), ["available"] = r.Acc.Plan != "free",
            ["reason"] = r.Acc.Plan == "free" ? "plan" : "", ["host"] = "stand-in", ["username"] = r.Acc.Email.Split('@')[0], ["workdir"] = "/",
        };
    }

    static Dictionary<string, string> Files(Req r)
    {
        var d = r.Doc("code_files");
        return d.ToDictionary(kv => kv.Key, kv => Req.Str(kv.Value) ?? "");
    }

    static JsonObject CodeTurn(Req r, string message)
    {
        var files = Files(r);
        var mentioned = files.Keys.Where(k => message.Contains(Path.GetFileName(k), StringComparison.OrdinalIgnoreCase)).ToList();
        var text = $"Stand-in coder: you asked {Ai.Quote(message)}. The workspace holds {files.Count} file(s)" + (mentioned.Count > 0 ? "; you named " + string.Join(", ", mentioned) + "." : ".");
        var turn = new JsonObject { ["role"] = "assistant", ["text"] = text, ["actions"] = new JsonArray(), ["cost"] = 1.0, ["stopped"] = null };
        var chat = CurrentCodeChat(r);
        (chat["turns"] as JsonArray)!.Add(new JsonObject { ["role"] = "user", ["text"] = message, ["actions"] = new JsonArray(), ["cost"] = null, ["stopped"] = null });
        (chat["turns"] as JsonArray)!.Add(turn.DeepClone());
        chat["title"] = S(chat, "title").Length > 0 ? S(chat, "title") : Ai.Title(message);
        chat["at"] = Store.Now();
        Billing.Use(r.Acc, "code", "code", Ai.Cut(message, 60));
        return new JsonObject { ["ok"] = true, ["error"] = null, ["turn"] = turn, ["pending"] = null, ["cwd"] = "/" };
    }

    static JsonObject CurrentCodeChat(Req r)
        => r.Col("code_chats").FirstOrDefault(c => Req.True(c["current"])) ?? r.Add("code_chats", new JsonObject { ["title"] = "", ["current"] = true, ["turns"] = new JsonArray() });

    static readonly TimeSpan Online = TimeSpan.FromMinutes(2);
    static JsonObject DeviceLimits(Req r)
    {
        var limit = r.Acc.Plan == "free" ? 1 : 5;
        var used = r.Col("devices").Count(d => !Req.True(d["revoked"]));
        return new JsonObject { ["device_limit"] = used > limit, ["limit"] = limit, ["used"] = used, ["free"] = r.Acc.Plan == "free" };
    }

    /// <summary>Starts a task on the account's online device when a chat turn asks for files on it.</summary>
    public static JsonObject? RemoteFor(Account a, string message)
    {
        var dev = a.Col("devices").FirstOrDefault(d => !Req.True(d["revoked"]) && (DateTime.UtcNow - (Req.When(d["last_seen"]) ?? DateTime.MinValue)) < Online);
        if (dev is null || !System.Text.RegularExpressions.Regex.IsMatch(message, @"\b(files?|folders?|ficheiros?|arquivos?|pasta|computer|computador)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return null;
        var t = Store.NewId(a, "remote_tasks", new JsonObject { ["status"] = "pending", ["kind"] = "files", ["goal"] = message, ["device_id"] = dev["device_id"]?.DeepClone(), ["steps"] = new JsonArray(), ["result"] = null, ["awaiting"] = null });
        a.Col("remote_tasks").Insert(0, t);
        return new JsonObject { ["task_id"] = (int)Req.Num(t["id"]), ["online"] = true, ["device"] = S(dev, "name") };
    }

    /// <summary>The stand-in AI's plan for a folder task: list the first shared folder, then each "read/write/create/
    /// delete/trash/remove NAME.EXT" the goal names, in its order (a delete asks the owner first).</summary>
    static List<JsonObject> FilesPlan(string goal, string root)
    {
        static JsonObject Step(string action, string path, string say) => new() { ["action"] = action, ["args"] = new JsonObject { ["path"] = path }, ["say"] = say, ["needs_approval"] = action == "delete" };
        var plan = new List<JsonObject> { Step("list", root, $"Looking in {Path.GetFileName(root)} for {Ai.Quote(goal)}.") };
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(goal, @"\b(read|write|create|delete|trash|remove)\s+([\w.-]+\.\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            var verb = m.Groups[1].Value.ToLowerInvariant();
            var step = Step(verb switch { "read" => "read", "write" or "create" => "write", _ => "delete" }, Path.Combine(root, m.Groups[2].Value), $"{verb} {m.Groups[2].Value}");
            if (verb is "write" or "create") step["args"]!["content"] = $"{m.Groups[2].Value}, written for {Ai.Quote(goal)}\n";
            plan.Add(step);
        }
        return plan;
    }

    /// <summary>The offline model's placeholder: blank bytes, no weights (the stand-in engine runs no model).</summary>
    const string NanoModelFile = "telronex-nano.gguf";
    static readonly byte[] NanoModel = new byte[1 << 20];

    /// <summary>The engine archive as upstream packs it (one directory in): the stand-in llama-server, stubs/Nano.</summary>
    static byte[] NanoEngine()
    {
        using var ms = new MemoryStream();
        using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
        using (var tar = new System.Formats.Tar.TarWriter(gz))
        using (var exe = typeof(Misc).Assembly.GetManifestResourceStream("llama-server")!)
            tar.WriteEntry(new System.Formats.Tar.PaxTarEntry(System.Formats.Tar.TarEntryType.RegularFile, "build/bin/llama-server") { DataStream = exe, Mode = (UnixFileMode)0b111_101_101 });
        return ms.ToArray();
    }

    public static void Map()
    {
        // brain: knowledge documents, products and their images
        Get("brain/knowledge", r => new JsonObject
        {
            ["documents"] = new JsonArray(r.Col("knowledge").Select(d => (JsonNode?)new JsonObject { ["filename"] = d["filename"]?.DeepClone(), ["name"] = d["name"]?.DeepClone(), ["original_name"] = d["name"]?.DeepClone(), ["size"] = d["size"]?.DeepClone(), ["id"] = d["id"]!.DeepClone() }).ToArray()),
            ["links"] = r.List("brain_links"), ["text"] = r.Doc("brain")["text"]?.DeepClone() ?? "",
        });
        Post("brain/knowledge/document", r =>
        {
            var f = r.Files.FirstOrDefault() ?? throw new ApiError(400, "file_required");
            var url = r.Keep(f, "knowledge");
            Billing.Use(r.Acc, "app", "panel_file", f.Name, Billing.Costs["brain_document"]);
            return r.Add("knowledge", new JsonObject { ["filename"] = url[(url.LastIndexOf('/') + 1)..], ["name"] = f.Name, ["url"] = url, ["size"] = f.Data.Length });
        });
        Del("brain/knowledge/document/{id}", r => { r.Col("knowledge").RemoveAll(d => S(d, "filename") == r["id"] || S(d, "id") == r["id"]); return null; });
        Get("brain/products", r => r.Col("products").Select(p => p.DeepClone()).ToList());
        Post("brain/products", r => r.Add("products", new JsonObject(r.B.Select(kv => KeyValuePair.Create(kv.Key, kv.Value?.DeepClone()))) { ["images"] = new JsonArray() }));
        Add("PUT PATCH", "brain/products/{id}", r => r.Update("products", r["id"]));
        Del("brain/products/{id}", r => { r.Remove("products", r["id"]); return null; });
        Post("brain/products/{pid}/images", r =>
        {
            var p = r.Item("products", r["pid"]);
            var f = r.Files.FirstOrDefault() ?? throw new ApiError(400, "file_required");
            var imgs = p["images"] as JsonArray ?? (JsonArray)(p["images"] = new JsonArray());
            var img = new JsonObject { ["id"] = "i" + r.Acc.NextId++, ["url"] = r.Keep(f, "products") };
            imgs.Add(img);
            p["image_url"] ??= img["url"]!.DeepClone();
            return img.DeepClone();
        });
        Del("brain/products/{pid}/images/{id}", r =>
        {
            var imgs = r.Item("products", r["pid"])["images"] as JsonArray ?? new JsonArray();
            foreach (var i in imgs.Where(i => Req.Str(i?["id"]) == r["id"]).ToList()) imgs.Remove(i);
            return null;
        });

        // the AI's own mailbox (mail arrives from outside: --seed "mail")
        Get("api/ai-mail", r =>
        {
            var folder = r.Q("folder", "inbox");
            var all = r.Col("mail");
            var items = all.Where(m => folder == "starred" ? Req.True(m["starred"]) : (S(m, "folder").Length > 0 ? S(m, "folder") : "inbox") == folder)
                .Where(m => Req.Has(m, r.Q("q"))).OrderByDescending(m => S(m, "ts")).Select(Mail).ToList();
            var page = r.Page(items, 30);
            var handle = Req.Str(r.Doc("handles")["ai"]) ?? "ai" + r.Acc.Id;
            page["counts"] = new JsonObject
            {
                ["inbox"] = all.Count(m => (S(m, "folder") is "" or "inbox") && Req.True(m["unread"])),
                ["trash"] = all.Count(m => S(m, "folder") == "trash"), ["starred"] = all.Count(m => Req.True(m["starred"])),
            };
            page["folders"] = new JsonArray(r.Doc("mail_folders", new JsonObject { ["list"] = new JsonArray() })["list"]!.AsArray().Select(x => x?.DeepClone()).ToArray());
            page["address"] = handle + "@ai.telronex.example"; page["name"] = AiName(r.Acc); page["owner"] = r.Acc.Email;
            return page;
        });
        Get("api/ai-mail/signature", r => new { html = $"<p>— {System.Net.WebUtility.HtmlEncode(AiName(r.Acc))}" + (S(r.Acc.Profile, "company_name").Length > 0 ? ", " + System.Net.WebUtility.HtmlEncode(S(r.Acc.Profile, "company_name")) : "") + "</p>" });
        Get("api/ai-mail/{id}", r => { var m = r.Item("mail", r["id"]); m["unread"] = false; return Mail(m); });
        Post("api/ai-mail/action", r =>
        {
            var ids = (r.B["ids"] as JsonArray ?? new JsonArray()).Select(i => Req.Str(i)).ToHashSet();
            var act = r.S("action");
            foreach (var m in r.Col("mail").Where(m => ids.Contains(Req.Str(m["id"]))).ToList())
                switch (act)
                {
                    case "star": m["starred"] = true; break;
                    case "unstar": m["starred"] = false; break;
                    case "read": m["unread"] = false; break;
                    case "unread": m["unread"] = true; break;
                    case "archive": m["folder"] = "archive"; break;
                    case "trash": m["prev_folder"] = m["folder"]?.DeepClone() ?? "inbox"; m["folder"] = "trash"; break;
                    case "restore": m["folder"] = m["prev_folder"]?.DeepClone() ?? "inbox"; break;
                    case "delete": r.Col("mail").Remove(m); break;
                    case "move": m["folder"] = r.S("folder", "inbox"); break;
                    default: throw new ApiError(400, "unknown_action");
                }
            return new { ok = true };
        });
        Post("api/ai-mail/folders", r =>
        {
            var list = r.Doc("mail_folders", new JsonObject { ["list"] = new JsonArray() })["list"]!.AsArray();
            if (list.Any(x => Req.Str(x) == r.S("name"))) throw new ApiError(409, "exists");
            list.Add(r.S("name").Trim());
            r.Acc.Docs["mail_folders"] = new JsonObject { ["list"] = list.DeepClone() };
            return new { ok = true };
        });
        Post("api/ai-mail/folders/delete", r =>
        {
            var list = r.Doc("mail_folders", new JsonObject { ["list"] = new JsonArray() })["list"]!.AsArray();
            r.Acc.Docs["mail_folders"] = new JsonObject { ["list"] = new JsonArray(list.Where(x => Req.Str(x) != r.S("name")).Select(x => x?.DeepClone()).ToArray()) };
            foreach (var m in r.Col("mail").Where(m => S(m, "folder") == "f:" + r.S("name"))) m["folder"] = "inbox";   // the client files own folders as f:<name>
            return new { ok = true };
        });
        Post("api/ai-mail/draft", r =>
        {
            var re = r.S("ref_id").Length > 0 ? r.Find("mail", r.S("ref_id")) : null;
            Billing.Use(r.Acc, "email", "draft", r.S("hint"), 1, check: true);
            var subject = re is null ? (r.S("subject").Length > 0 ? r.S("subject") : Ai.Title(r.S("hint"))) : (r.S("mode") == "forward" ? "Fwd: " : "Re: ") + S(re, "subject");
            var to = re is null ? r.S("to") : S(re, "from_name").Length > 0 ? S(re, "from_name") : S(re, "from_addr");
            var text = $"Hello {to},\n\n{Ai.Improve(r.S("hint"), "")}\n\n" + (re is null ? "" : $"(about your message “{Ai.Cut(S(re, "subject"), 60)}”)\n\n") + $"— {AiName(r.Acc)}";
            return new { text, subject };
        });
        Post("api/ai-mail/send", r =>
        {
            if (!r.S("to").Contains('@')) throw new ApiError(400, "bad_to");
            var handle = Req.Str(r.Doc("handles")["ai"]) ?? "ai" + r.Acc.Id;
            r.Add("mail", new JsonObject
            {
                ["dir"] = "out", ["from_addr"] = handle + "@ai.telronex.example", ["from_name"] = AiName(r.Acc), ["to_addr"] = r.S("to"), ["to_name"] = "",
                ["cc"] = r.S("cc"), ["subject"] = r.S("subject"), ["folder"] = "sent", ["unread"] = false, ["starred"] = false, ["ts"] = Store.Now(),
                ["body"] = r.S("text"), ["html"] = r.S("html"), ["attachments"] = (r.B["attachments"] as JsonArray)?.Count ?? 0,
            });
            return new { ok = true };
        });

        // kits (the starter kit applied at onboarding)
        Get("api/kit/me", r =>
        {
            var k = r.Doc("kit", new JsonObject { ["kit"] = null, ["ready"] = false });
            return new JsonObject { ["kit"] = k["kit"]?.DeepClone(), ["ready"] = Req.True(k["ready"]), ["lang"] = r.Acc.Lang, ["currency"] = "EUR", ["agent"] = new JsonObject { ["name"] = AiName(r.Acc) } };
        });
        Get("api/kit/state", r =>
        {
            var since = r.Q("since");
            var cols = new JsonObject(); var revs = new JsonObject(); var updated = new JsonObject();
            foreach (var (name, doc) in r.Acc.Docs.Where(d => d.Key.StartsWith("kit:")))
            {
                var key = name[4..];
                if (since.Length > 0 && string.CompareOrdinal(S(doc, "updated"), since) <= 0) continue;
                cols[key] = doc["data"]?.DeepClone(); revs[key] = doc["rev"]?.DeepClone(); updated[key] = doc["updated"]?.DeepClone();
            }
            return new JsonObject { ["collections"] = cols, ["revs"] = revs, ["updated"] = updated, ["server_time"] = Store.Now(), ["partial"] = since.Length > 0 };
        });
        // Kit writes (paths not in the client yet): PUT api/kit/state/{name} {rev, rows|object} → {rev, data}; 409 {detail, collection, rev, current} when rev is stale.
        Get("api/kit/state/{name}", r => { var d = r.Doc("kit:" + r["name"], new JsonObject { ["rev"] = 0, ["data"] = new JsonArray() }); return new JsonObject { ["collection"] = r["name"], ["rev"] = d["rev"]!.DeepClone(), ["data"] = d["data"]!.DeepClone() }; });
        Put("api/kit/state/{name}", r =>
        {
            var d = r.Doc("kit:" + r["name"], new JsonObject { ["rev"] = 0, ["data"] = new JsonArray() });
            var rev = (long)Req.Num(d["rev"]);
            if (r.B["rev"] is not null && (long)Req.Num(r.B["rev"]) != rev)
                return new Status(409, new JsonObject { ["detail"] = "conflict", ["collection"] = r["name"], ["rev"] = rev, ["current"] = d["data"]!.DeepClone() });
            var data = r.Body is JsonArray arr ? arr.DeepClone() : (r.B["rows"] ?? r.B["object"] ?? r.B["data"])?.DeepClone() ?? new JsonArray();
            r.Acc.Docs["kit:" + r["name"]] = new JsonObject { ["rev"] = rev + 1, ["data"] = data, ["updated"] = Store.Now() };
            return new JsonObject { ["collection"] = r["name"], ["rev"] = rev + 1, ["data"] = data.DeepClone() };
        });
        Get("api/kit/reviews", r => new JsonObject { ["reviews"] = r.List("reviews") });
        Get("static/kitreal/{slug}/layout.json", r => (object?)Store.Kits.GetValueOrDefault(r["slug"])?["layout"]?.DeepClone() ?? new Status(404, new JsonObject { ["detail"] = "no such kit" }), pub: true);
        Get("static/kitreal/{slug}/kit-i18n.json", r => Store.Kits.GetValueOrDefault(r["slug"])?["i18n"]?.DeepClone() ?? new JsonObject(), pub: true);

        // lists the assistant made (arrive from outside: --seed "lists")
        Get("assistant/collections", r => new JsonObject
        {
            ["collections"] = new JsonArray(r.Col("lists").Take(r.QI("limit", 200)).Select(l => (JsonNode?)new JsonObject
            {
                ["id"] = l["id"]!.DeepClone(), ["title"] = l["title"]?.DeepClone(), ["kind"] = l["kind"]?.DeepClone() ?? "table",
                ["count"] = (l["rows"] as JsonArray)?.Count ?? 0, ["created_at"] = l["created_at"]?.DeepClone(),
            }).ToArray()),
        });
        Get("assistant/collections/{id}", r =>
        {
            var kept = r.Item("lists", r["id"]);
            kept["csv_key"] ??= Store.Token()[..16];                        // the link opens in a browser, which sends no token
            var l = kept.DeepClone().AsObject();
            l.Remove("csv_key");
            var rows = l["rows"] as JsonArray ?? new JsonArray();
            l["count"] = rows.Count; l["kind"] ??= "table"; l["meta"] ??= new JsonObject { ["text"] = l["text"]?.DeepClone() };
            l["columns"] ??= new JsonArray(rows.OfType<JsonObject>().SelectMany(o => o.Select(kv => kv.Key)).Distinct().Select(k => (JsonNode?)k).ToArray());
            l["csv_url"] = $"{r.Base}assistant/collections/{r["id"]}/csv?key={kept["csv_key"]}";
            return l;
        });
        Get("assistant/collections/{id}/csv", r =>
        {
            var list = Store.ByEmail.Values.SelectMany(a => a.Col("lists")).FirstOrDefault(l => Req.Str(l["id"]) == r["id"] && r.Q("key").Length > 0 && Req.Str(l["csv_key"]) == r.Q("key"))
                ?? throw new ApiError(404, "not_found");
            var rows = (list["rows"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
            var cols = rows.SelectMany(o => o.Select(kv => kv.Key)).Distinct().ToList();
            var csv = string.Join(',', cols) + "\n" + string.Concat(rows.Select(o => string.Join(',', cols.Select(c => "\"" + (Req.Str(o[c]) ?? "").Replace("\"", "\"\"") + "\"")) + "\n"));
            return new Raw(System.Text.Encoding.UTF8.GetBytes(csv), "text/csv");
        }, pub: true);

        // newsletters: the draft is the stand-in AI's, written from the brief and each change asked for
        Get("api/newsletters", r => new JsonObject { ["items"] = Req.Arr(r.Col("newsletters").Select(n => { var c = n.DeepClone().AsObject(); c.Remove("html"); return (JsonNode)c; })) });
        Get("api/newsletters/{id}", r => r.Item("newsletters", r["id"]));
        Post("api/newsletters", r =>
        {
            var brief = r.S("brief").Trim();
            if (brief.Length == 0) throw new ApiError(400, "brief_required");
            var n = r.Add("newsletters", new JsonObject { ["title"] = Ai.Title(brief), ["subject"] = Ai.Title(brief), ["preheader"] = Ai.Cut(brief, 90) });
            n["updated_at"] = Store.Now();
            n["web_url"] = $"{r.Http.Request.Scheme}://{r.Http.Request.Host}/api/newsletters/{n["id"]}/download";
            n["html"] = NewsletterHtml(Ai.Title(brief), [brief]);
            return n;
        });
        Post("api/newsletters/{id}/change", r =>
        {
            var n = r.Item("newsletters", r["id"]);
            var asks = (n["asks"] as JsonArray ?? (JsonArray)(n["asks"] = new JsonArray(JsonValue.Create(S(n, "preheader"))))).Append(JsonValue.Create(r.S("instruction"))).ToList();
            n["asks"] = new JsonArray(asks.Select(a => a?.DeepClone()).ToArray());
            n["html"] = NewsletterHtml(S(n, "title"), asks.Select(a => Req.Str(a) ?? ""));
            n["updated_at"] = Store.Now();
            return n;
        });
        Post("api/newsletters/{id}/test", r => { r.Item("newsletters", r["id"]); return new JsonObject { ["to"] = r.Acc.Email }; });
        Get("api/newsletters/{id}/download", r => new Raw(System.Text.Encoding.UTF8.GetBytes(S(r.Item("newsletters", r["id"]), "html")), "text/html; charset=utf-8"));
        Del("api/newsletters/{id}", r => { r.Remove("newsletters", r["id"]); return null; });

        // help tickets
        Get("api/tickets", r => new JsonObject { ["tickets"] = r.List("tickets") });
        Get("api/tickets/{id}", r => new JsonObject { ["ticket"] = r.Item("tickets", r["id"]).DeepClone() });
        Post("api/tickets", r =>
        {
            if (r.S("subject").Trim().Length == 0 || r.S("body").Trim().Length < 5) throw new ApiError(400, "invalid");
            var t = r.Add("tickets", new JsonObject
            {
                ["subject"] = r.S("subject"), ["body"] = r.S("body"), ["category"] = r.S("category", "other"), ["priority"] = r.S("priority", "normal"), ["status"] = "open",
                ["replies"] = new JsonArray(), ["reply_count"] = 0,
            });
            t["updated_at"] = t["created_at"]!.DeepClone();
            return new JsonObject { ["ok"] = true, ["id"] = t["id"]!.DeepClone() };
        });
        Post("api/tickets/{id}/reply", r =>
        {
            var t = r.Item("tickets", r["id"]);
            if (S(t, "status") == "closed") throw new ApiError(409, "closed");
            var replies = t["replies"] as JsonArray ?? (JsonArray)(t["replies"] = new JsonArray());
            replies.Add(new JsonObject { ["body"] = r.S("body"), ["created_at"] = Store.Now(), ["from_support"] = false });
            t["updated_at"] = Store.Now(); t["status"] = "open"; t["reply_count"] = replies.Count; t["last_reply_by"] = "user";
            return new JsonObject { ["ok"] = true };
        });

        // offline model and its pack
        Get("api/app/nano-model", r => new { available = true, url = r.Base + "static/downloads/nano/" + NanoModelFile, bytes = (long)NanoModel.Length, label = (string?)null, filename = NanoModelFile, sha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(NanoModel)), reason = (string?)null });
        // what TELRONEX_NANO_BASE points at: the model placeholder and the engine archive (the stand-in llama-server)
        Get("static/downloads/nano/{file}", r => r["file"] switch
        {
            NanoModelFile => new Raw(NanoModel, "application/octet-stream"),
            "llama-b11886-bin-ubuntu-x64.tar.gz" or "llama-b11886-bin-ubuntu-arm64.tar.gz" => new Raw(NanoEngine(), "application/gzip"),
            _ => throw new ApiError(404, "not_found"),
        }, pub: true);
        Get("api/app/offline-pack", r =>
        {
            var a = r.Acc;
            var md = $"# {AiName(a)}\n\nWorks for {S(a.Profile, "real_name")} {S(a.Profile, "company_name")}.\n\n## Products\n"
                     + string.Concat(r.Col("products").Select(p => $"- {S(p, "name")} {S(p, "price")} {S(p, "currency")}\n"))
                     + "\n## Knowledge\n" + string.Concat(r.Col("knowledge").Select(k => $"- {S(k, "name")}\n")) + (r.Doc("brain")["text"] is { } t ? "\n" + Req.Str(t) + "\n" : "");
            return new { agent = new { name = AiName(a), lang = a.Lang }, markdown = md, generated_at = Store.Now() };
        });

        // the account's computer: none runs behind the stand-in; tasks it ran arrive from outside (--seed "computer_tasks")
        Get("api/computer/status", r =>
        {
            var tasks = r.Col("computer_tasks");
            var cur = tasks.FirstOrDefault(t => S(t, "status") == "running");
            return new JsonObject
            {
                ["available"] = false, ["running"] = cur is not null, ["current_task"] = cur?.DeepClone(),
                ["tasks"] = new JsonArray(tasks.Select(t => (JsonNode?)new JsonObject
                {
                    ["id"] = t["id"]!.DeepClone(), ["goal"] = S(t, "goal"), ["status"] = S(t, "status"),
                    ["updated_at"] = t["updated_at"]?.DeepClone() ?? t["created_at"]!.DeepClone(),
                    ["steps"] = (int)Req.Num(t["steps"]), ["video"] = Req.True(t["video"]),
                }).ToArray()),
            };
        });
        Post("api/computer/live", r => new JsonObject { ["ok"] = false, ["url"] = null });
        Post("api/computer/stop", r => { foreach (var t in r.Col("computer_tasks").Where(t => S(t, "status") == "running")) t["status"] = "stopped"; return new { ok = true }; });
        Get("api/computer/tasks/{id}/video", r => Req.True(r.Item("computer_tasks", r["id"])["video"]) ? (object)new Raw(Array.Empty<byte>(), "video/webm") : throw new ApiError(404, "no_video"));
        // MCP servers: what is added is listed; no server is reached from here, so the tools stay as given
        Get("api/mcp/servers", r => new JsonObject { ["servers"] = r.List("mcp_servers") });
        Post("api/mcp/servers", r =>
        {
            var url = r.S("url").Trim();
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != "https" && u.Scheme != "http")) throw new ApiError(400, "invalid_url");
            if (r.S("name").Trim() == "") throw new ApiError(400, "name_required");
            return r.Add("mcp_servers", new JsonObject { ["name"] = r.S("name").Trim(), ["url"] = url, ["header"] = r.S("auth_header"), ["last_error"] = null, ["tools"] = new JsonArray() });
        });
        Post("api/mcp/servers/{id}/refresh", r => { var m = r.Item("mcp_servers", r["id"]); m["refreshed_at"] = Store.Now(); return m.DeepClone(); });
        Del("api/mcp/servers/{id}", r => { r.Remove("mcp_servers", r["id"]); return null; });

        // code
        Get("api/code/status", CodeStatus);
        Post("api/code/activate", r =>
        {
            if (r.Acc.Plan == "free") throw new ApiError(402, "plan");
            if (Req.True(r.Doc("code")["blocked"])) throw new ApiError(403, "blocked");
            r.SetDoc("code", new JsonObject { ["connected"] = true });
            return CodeStatus(r);
        });
        Post("api/code/disconnect", r => { r.SetDoc("code", new JsonObject { ["connected"] = false }); return CodeStatus(r); });
        Get("api/code/chat", r => { var c = CurrentCodeChat(r); return new JsonObject { ["display"] = c["turns"]!.DeepClone(), ["pending"] = null, ["cwd"] = "/", ["id"] = c["id"]!.DeepClone() }; });
        Get("api/code/local/conversations/{id}", r =>
        {
            var c = r.Item("code_chats", r["id"]);
            var display = new JsonArray((c["turns"] as JsonArray ?? new JsonArray()).Select(t => (JsonNode?)new JsonObject { ["role"] = t?["role"]?.DeepClone(), ["text"] = t?["text"]?.DeepClone(), ["actions"] = new JsonArray(), ["cost"] = 0, ["stopped"] = null }).ToArray());
            return new JsonObject { ["display"] = display, ["pending"] = null, ["cwd"] = c["target"]?["folder"]?.DeepClone() ?? "/", ["target"] = c["target"]?.DeepClone() };
        });
        Post("api/code/chat", r => CodeTurn(r, r.S("message")));
        Post("api/code/chat/continue", r => CodeTurn(r, "continue"));
        Post("api/code/chat/confirm", r => CodeTurn(r, r.Bool("approve") ? "approved" : "declined"));
        Post("api/code/chat/new", r => { foreach (var c in r.Col("code_chats")) c["current"] = false; return new { ok = true, id = (long)Req.Num(CurrentCodeChat(r)["id"]) }; });
        Get("api/code/chats", r => new JsonObject { ["chats"] = new JsonArray(r.Col("code_chats").Select(c => (JsonNode?)new JsonObject { ["id"] = c["id"]!.DeepClone(), ["title"] = c["title"]?.DeepClone() ?? "", ["at"] = c["at"]?.DeepClone() ?? c["created_at"]!.DeepClone(), ["turns"] = (c["turns"] as JsonArray)?.Count ?? 0 }).ToArray()) });
        Post("api/code/chats/{id}/open", r => { r.Item("code_chats", r["id"]); foreach (var c in r.Col("code_chats")) c["current"] = Req.Str(c["id"]) == r["id"]; return new { ok = true }; });
        Post("api/code/run", r => new { ok = false, error = "not_run", reason = $"“{r.S("command")}” is not run on the stand-in server", exit_code = 127, stdout = "", stderr = $"{r.S("command")}: not run on the stand-in server", cwd = r.S("cwd", "/"), needs_confirm = false });
        Post("api/code/ls", r =>
        {
            var dir = "/" + r.S("path").Trim('/');
            var pre = dir == "/" ? "/" : dir + "/";
            var names = Files(r).Keys.Where(k => k.StartsWith(pre)).Select(k => k[pre.Length..]).ToList();
            var entries = names.Select(n => n.Contains('/') ? (n[..n.IndexOf('/')], true) : (n, false)).Distinct()
                .Select(e => new { name = e.Item1, path = pre + e.Item1, dir = e.Item2, size = e.Item2 ? 0 : Files(r)[pre + e.Item1].Length });
            return new { ok = true, path = dir, items = entries, error = (string?)null };
        });
        Post("api/code/read", r =>
        {
            var p = "/" + r.S("path").Trim('/');
            return Files(r).TryGetValue(p, out var c) ? new { ok = true, path = p, content = c, binary = false, error = (string?)null } : throw new ApiError(404, "not_found");
        });
        Post("api/code/write", r =>
        {
            var p = "/" + r.S("path").Trim('/');
            var before = Files(r).GetValueOrDefault(p);
            var undo = "u" + Store.Token()[..10];
            r.SetDoc("code_undo", new JsonObject { [undo] = new JsonObject { ["path"] = p, ["content"] = before } });
            r.SetDoc("code_files", new JsonObject { [p] = r.S("content") });
            return new { ok = true, undo_id = undo, path = p, @new = before is null };
        });
        Post("api/code/undo", r =>
        {
            var u = r.Doc("code_undo")[r.S("undo_id")] as JsonObject ?? throw new ApiError(404, "not_found");
            var files = r.Acc.Docs.TryGetValue("code_files", out var f) ? f : new JsonObject();
            if (u["content"] is null) files.Remove(S(u, "path")); else files[S(u, "path")] = u["content"]!.DeepClone();
            r.Acc.Docs["code_files"] = files;
            return new { ok = true };
        });
        Get("static/telronex_code_preview.html", r => new Raw(System.Text.Encoding.UTF8.GetBytes($"<!doctype html><meta charset=utf-8><title>Preview</title><p>TELRONEX stand-in preview ({System.Net.WebUtility.HtmlEncode(r.Q("lang", "en"))})</p>"), "text/html; charset=utf-8"), pub: true);

        // devices, the browser extension link, and remote tasks
        Get("api/devices", r =>
        {
            var me = r.Http.Request.Headers.Authorization.ToString()[7..].Trim();
            var apps = Store.ByToken.Where(kv => kv.Value == r.Acc).Select(kv => new
            {
                id = Store.TokenId(kv.Key), ids = new[] { Store.TokenId(kv.Key) }, kind = "app", browser = "", os = "", last_seen = Store.Now(), created_at = Store.Now(), @this = kv.Key == me,
            });
            var lim = DeviceLimits(r);
            return new JsonObject
            {
                ["devices"] = new JsonArray(r.Col("devices").Where(d => !Req.True(d["revoked"])).Select(d => (JsonNode?)new JsonObject
                {
                    ["device_id"] = d["device_id"]?.DeepClone(), ["name"] = d["name"]?.DeepClone() ?? "", ["browser"] = d["browser"]?.DeepClone() ?? "", ["last_seen"] = d["last_seen"]?.DeepClone() ?? "",
                    ["online"] = (DateTime.UtcNow - (Req.When(d["last_seen"]) ?? DateTime.MinValue)) < Online, ["preferred"] = Req.True(d["preferred"]),
                }).ToArray()),
                ["apps"] = System.Text.Json.JsonSerializer.SerializeToNode(apps), ["limit"] = lim["limit"]!.DeepClone(), ["used"] = lim["used"]!.DeepClone(),
                ["tvs"] = r.List("tv_devices"), ["alexa"] = new JsonObject { ["last_used"] = null },
            };
        });
        Patch("api/devices/{id}", r => { Device(r)["name"] = r.S("name"); return new { ok = true }; });
        Del("api/devices/{id}", r => { Device(r)["revoked"] = true; return null; });
        Post("api/devices/{id}/preferred", r => { var d = Device(r); foreach (var x in r.Col("devices")) x["preferred"] = x == d; return new { ok = true }; });
        Del("api/devices/apps/{id}", r =>
        {
            var t = Store.ByToken.FirstOrDefault(kv => kv.Value == r.Acc && Store.TokenId(kv.Key) == r["id"]).Key ?? throw new ApiError(404, "not_found");
            Store.ByToken.Remove(t);
            return null;
        });
        Post("api/devices/disconnect-all", r =>
        {
            foreach (var t in Store.ByToken.Where(kv => kv.Value == r.Acc).Select(kv => kv.Key).ToList()) Store.ByToken.Remove(t);
            foreach (var d in r.Col("devices")) d["revoked"] = true;
            return new { access_token = Auth.NewToken(r.Acc) };
        });
        Post("assistant/ext-presence", r =>
        {
            var id = r.S("device_id");
            if (id.Length == 0) throw new ApiError(400, "device_id_required");
            var d = r.Col("devices").FirstOrDefault(x => S(x, "device_id") == id) ?? r.Add("devices", new JsonObject { ["device_id"] = id });
            foreach (var k in new[] { "name", "browser", "ua", "caps", "roots" }) if (r.B[k] is not null) d[k] = r.B[k]!.DeepClone();
            d["last_seen"] = Store.Now();
            var lim = DeviceLimits(r);
            lim["revoked"] = Req.True(d["revoked"]);
            return lim;
        });
        Get("assistant/ext-poll", r =>
        {
            var d = r.Col("devices").FirstOrDefault(x => S(x, "device_id") == r.Q("device_id"));
            if (d is not null) d["last_seen"] = Store.Now();
            var lim = DeviceLimits(r);
            lim["revoked"] = d is null || Req.True(d["revoked"]);
            var t = r.Col("remote_tasks").FirstOrDefault(t => S(t, "status") == "pending" && (S(t, "device_id") == r.Q("device_id") || S(t, "device_id") == ""));
            if (t is not null && d is not null) t["status"] = "running";
            lim["task"] = t is null || d is null ? null : new JsonObject { ["id"] = t["id"]!.DeepClone(), ["goal"] = t["goal"]?.DeepClone(), ["payload"] = new JsonObject { ["lang"] = r.Acc.Lang } };
            return lim;
        });
        Post("assistant/files-step", r =>
        {
            var history = (r.B["history"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
            var goal = r.S("goal", Req.Str(r.B["task"]?["goal"]) ?? "");
            var plan = FilesPlan(goal, Req.Str((r.B["roots"] as JsonArray)?.FirstOrDefault()) ?? "");
            if (history.Count < plan.Count) return plan[history.Count];
            var done = string.Join(", ", history.Select(h => $"{S(h, "action")} {(Req.True(h["ok"]) ? "ok" : "failed")}"));
            return new { action = "done", args = new JsonObject { ["summary"] = $"{done} for {Ai.Quote(goal)}." }, say = "Done.", needs_approval = false };
        });
        Post("assistant/remote-task-step", r =>
        {
            var t = r.Item("remote_tasks", r.S("task_id"));
            if (r.Bool("done")) { t["status"] = "done"; t["result"] = r.S("result"); t["awaiting"] = null; }
            else (t["steps"] as JsonArray ?? (JsonArray)(t["steps"] = new JsonArray())).Add(new JsonObject { ["say"] = r.S("say"), ["step"] = r.B["step"]?.DeepClone() ?? "" });
            return new { ok = true };
        });
        Post("assistant/remote-task-approval", r =>
        {
            var t = r.Item("remote_tasks", r.S("task_id"));
            var n = (int)Req.Num(t["n"]) + 1;
            t["n"] = n;
            var args = new JsonObject((r.B["args"] as JsonObject ?? new JsonObject()).Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)(Req.Str(kv.Value) ?? ""))));
            if (Req.True(t["approve_all"])) return new JsonObject { ["n"] = n, ["decision"] = new JsonObject { ["n"] = n, ["ok"] = true, ["all"] = true } };
            t["awaiting"] = new JsonObject { ["n"] = n, ["action"] = r.S("action"), ["say"] = r.S("say"), ["args"] = args };
            t["decision"] = null;
            return new JsonObject { ["n"] = n, ["decision"] = null };
        });
        Get("assistant/remote-task/{id}", r =>
        {
            var t = r.Item("remote_tasks", r["id"]);
            return new JsonObject
            {
                ["status"] = t["status"]?.DeepClone() ?? "pending", ["steps"] = t["steps"]?.DeepClone() ?? new JsonArray(), ["result"] = t["result"]?.DeepClone(),
                ["kind"] = t["kind"]?.DeepClone() ?? "files", ["awaiting"] = t["awaiting"]?.DeepClone(), ["approve_all"] = Req.True(t["approve_all"]), ["decision"] = t["decision"]?.DeepClone(),
            };
        });
        Post("api/remote-tasks/{id}/approval", r =>
        {
            var t = r.Item("remote_tasks", r["id"]);
            var n = (int)Req.Num(t["awaiting"]?["n"]);
            if (t["awaiting"] is null || (r.B["n"] is not null && (int)Req.Num(r.B["n"]) != n)) return new JsonObject { ["ok"] = false, ["error"] = "stale", ["decision"] = new JsonObject { ["ok"] = false } };
            t["decision"] = new JsonObject { ["n"] = n, ["ok"] = r.Bool("ok"), ["all"] = r.Bool("all"), ["by"] = r.S("by", "app") };
            if (r.Bool("all") && r.Bool("ok")) t["approve_all"] = true;
            t["awaiting"] = null;
            return new JsonObject { ["ok"] = true, ["decision"] = new JsonObject { ["ok"] = r.Bool("ok") } };
        });

        // updates: the latest version is this program's own unless --latest says otherwise
        Get("api/app/version", r =>
        {
            var latestBuild = BuildOf(LatestVersion);
            var build = r.QI("build", latestBuild);
            return new { platform = r.Q("platform"), latest_version = LatestVersion, latest_build = latestBuild, min_build = BuildOf(MinVersion), update_available = build < latestBuild, mandatory = build < BuildOf(MinVersion), url = r.Base + "download/" + r.Q("platform"), store_url = (string?)null };
        }, pub: true);

        // voice
        Post("assistant/tts", r => { Billing.Use(r.Acc, "voice", "speech", Ai.Cut(r.S("text"), 60)); return Speech(r.S("text")); });
        // dictation: no speech is recognised here; a recording that is all silence is heard as no words
        Post("assistant/transcribe", r =>
        {
            var f = r.Files.FirstOrDefault() ?? throw new ApiError(400, "file_required");
            var pcm = f.Data.Skip(44).Chunk(2).Where(b => b.Length == 2).Select(b => (short)(b[0] | b[1] << 8)).ToList();
            var heard = pcm.Any(v => Math.Abs((int)v) > 300);
            return new { text = heard ? $"({pcm.Count / 16000.0:0.#} s of speech heard; the stand-in server does not transcribe)" : "" };
        });
        Post("profile/voice-test", r => Speech($"{AiName(r.Acc)} {r.S("voice_id")} {r.S("idioma")}"));
        Get("voices/native", r => Enumerable.Range(1, 4).Select(i => new { voice_id = $"{r.Q("lang", "en")}-{i}", name = $"{r.Q("lang", "en").ToUpperInvariant()} {i}", label = i % 2 == 0 ? "female" : "male", gender = i % 2 == 0 ? "female" : "male" })
            .Concat(r.Col("voices").Select(v => new { voice_id = S(v, "voice_id"), name = S(v, "name"), label = "clone", gender = "" })).ToList());
        Post("profile/voice-clone", r =>
        {
            if (r.Files.Count == 0) throw new ApiError(400, "files_required");
            var v = r.Add("voices", new JsonObject { ["voice_id"] = "clone-" + Store.Token()[..8], ["name"] = r.S("name", "My voice"), ["seconds"] = r.Files.Sum(f => f.Data.Length) / 32000 });
            return new { voice_id = S(v, "voice_id"), name = S(v, "name") };
        });
        Get("api/ui/voice-options", r =>
        {
            var cur = S(r.Acc.Profile, "voz_id");
            return new { mode = r.Col("voices").Count > 0 ? "clone" : "native", voices = Enumerable.Range(1, 4).Select(i => $"{r.Q("lang", "en")}-{i}").Concat(r.Col("voices").Select(v => S(v, "voice_id"))).Select(id => new { voice_id = id, name = id, label = id, current = id == cur }) };
        });
        Post("api/voice-live/session", r =>
        {
            var token = Store.Token()[..20];
            Store.Pairs["voice:" + token] = r.Acc.Email;
            var ws = (r.Base.StartsWith("https") ? "wss" : "ws") + r.Base[r.Base.IndexOf(':')..] + "ws/voice/" + token;
            return new JsonObject
            {
                ["signed_url"] = ws, ["dynamic_variables"] = new JsonObject { ["owner_name"] = S(r.Acc.Profile, "real_name"), ["conversation_id"] = r.S("conversation_id") },
                ["overrides"] = new JsonObject { ["agent"] = new JsonObject { ["language"] = r.S("lang", r.Acc.Lang), ["first_message"] = $"{AiName(r.Acc)} here." }, ["tts"] = new JsonObject { ["voice_id"] = S(r.Acc.Profile, "voz_id") } },
            };
        });

        // direct messages between accounts on this server (and from outside: --seed "dm_threads")
        Get("api/dm/threads", r =>
        {
            var threads = r.Col("dm_threads").Where(t => S(t, "state") != "deleted").Select(t => DmThread(r.Acc, t)).OrderByDescending(t => Req.Str(t["updated_at"])).ToList();
            return new JsonObject { ["threads"] = Req.Arr(threads), ["unread"] = threads.Sum(t => (int)Req.Num(t["unread"])) };
        });
        Get("api/dm/threads/{id}/messages", r =>
        {
            var t = r.Item("dm_threads", r["id"]);
            var after = r.QI("after", 0);
            var msgs = (t["messages"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Where(m => Req.Num(m["id"]) > after).ToList();
            return new JsonObject { ["thread"] = DmThread(r.Acc, t), ["messages"] = new JsonArray(msgs.Select(m => { var c = m.DeepClone().AsObject(); c.Remove("read"); return (JsonNode?)c; }).ToArray()) };
        });
        Post("api/dm/threads", r =>
        {
            var h = r.S("handle").TrimStart('@').ToLowerInvariant();
            var other = Store.ByEmail.Values.FirstOrDefault(a => a.Docs.TryGetValue("handles", out var d) && (Req.Str(d["owner"]) == h || Req.Str(d["ai"]) == h));
            if (other is null) return new JsonObject { ["ok"] = false, ["error"] = "not_found" };
            if (other == r.Acc) return new JsonObject { ["ok"] = false, ["error"] = "self" };
            var pair = string.Join('-', new[] { r.Acc.Id, other.Id }.Order());
            var mine = r.Col("dm_threads").FirstOrDefault(t => S(t, "pair") == pair);
            if (mine is not null && S(mine, "state") == "blocked") return new JsonObject { ["ok"] = false, ["error"] = "blocked" };
            var myHandle = Req.Str(r.Doc("handles")["owner"]) ?? "";
            mine ??= r.Add("dm_threads", new JsonObject { ["pair"] = pair, ["peer_id"] = other.Id, ["state"] = "outgoing", ["with"] = new JsonObject { ["handle"] = h, ["name"] = S(other.Profile, "real_name"), ["avatar"] = S(other.Profile, "avatar_url") }, ["messages"] = new JsonArray() });
            var theirs = other.Col("dm_threads").FirstOrDefault(t => S(t, "pair") == pair);
            if (theirs is null) { theirs = Store.NewId(other, "dm_threads", new JsonObject { ["pair"] = pair, ["peer_id"] = r.Acc.Id, ["state"] = "incoming", ["with"] = new JsonObject { ["handle"] = myHandle, ["name"] = S(r.Acc.Profile, "real_name"), ["avatar"] = S(r.Acc.Profile, "avatar_url") }, ["messages"] = new JsonArray() }); other.Col("dm_threads").Insert(0, theirs); }
            if (S(theirs, "state") == "blocked_by_me") return new JsonObject { ["ok"] = false, ["error"] = "blocked" };
            if (r.S("text").Length > 0) { DmMessage(mine, r.S("text"), true); DmMessage(theirs, r.S("text"), false); }
            return new JsonObject { ["ok"] = true, ["error"] = null, ["thread"] = DmThread(r.Acc, mine) };
        });
        Post("api/dm/threads/{id}/messages", r =>
        {
            var t = r.Item("dm_threads", r["id"]);
            if (S(t, "state") is "incoming" or "blocked" or "blocked_by_me" or "declined") return new JsonObject { ["ok"] = false, ["error"] = S(t, "state") };
            DmMessage(t, r.S("text"), true);
            var (_, theirs) = Peer(r, t);
            if (theirs is not null && S(theirs, "state") != "blocked_by_me") DmMessage(theirs, r.S("text"), false);
            return new JsonObject { ["ok"] = true, ["error"] = null, ["thread"] = DmThread(r.Acc, t) };
        });
        Post("api/dm/threads/{id}/{action}", r =>
        {
            var t = r.Item("dm_threads", r["id"]);
            var (_, theirs) = Peer(r, t);
            switch (r["action"])
            {
                case "accept": t["state"] = "active"; if (theirs is not null) theirs["state"] = "active"; break;
                case "decline": t["state"] = "declined"; if (theirs is not null) theirs["state"] = "declined"; break;
                case "block": t["state"] = "blocked_by_me"; if (theirs is not null) theirs["state"] = "blocked"; break;
                case "unblock": t["state"] = "active"; if (theirs is not null) theirs["state"] = "active"; break;
                case "read": foreach (var m in (t["messages"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Where(m => !Req.True(m["mine"]))) m["read"] = true;
                    foreach (var m in (theirs?["messages"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Where(m => Req.True(m["mine"]))) m["seen"] = true; break;
                case "delete": r.Col("dm_threads").Remove(t); return new JsonObject { ["ok"] = true, ["error"] = null };
                default: throw new ApiError(404, "unknown_action");
            }
            return new JsonObject { ["ok"] = true, ["error"] = null, ["thread"] = DmThread(r.Acc, t) };
        });
        Post("api/games/{room}/auth", r =>
        {
            r.SetDoc("games", new JsonObject { [r["room"]] = r.Bool("ok") });
            foreach (var t in r.Col("dm_threads").ToList())                  // the invitation says the answer, on both sides
                foreach (var m in new[] { t, Peer(r, t).theirs }.SelectMany(x => (x?["messages"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()).Where(m => Req.Str(m["meta"]?["room"]) == r["room"]))
                    m["meta"]!["status"] = r.Bool("ok") ? "ok" : "no";
            return new JsonObject { ["ok"] = true, ["error"] = null };
        });

        // i18n: the built-in language list and no strings (the client shows the keys)
        Get("api/i18n/languages", r => new
        {
            languages = new[] { ("pt", "Portuguese (Portugal)", "Português (Portugal)", "pt-PT"), ("br", "Portuguese (Brazil)", "Português (Brasil)", "pt-BR"), ("en", "English", "English", "en-US"), ("es", "Spanish", "Español", "es-ES") }
                .Select(l => new { code = l.Item1, english_name = l.Item2, native_name = l.Item3, locale = l.Item4, dir = "ltr" }),
        }, pub: true);
        Get("api/i18n/strings", r => new { strings = new { }, version = "0", lang = r.Q("lang") }, pub: true);
        Get("widget/profanity.json", r => (Store.Profanity?[r.Q("lang", "en")] as JsonArray)?.Select(w => System.Text.RegularExpressions.Regex.Escape(Req.Str(w) ?? "")).Where(w => w.Length > 0).ToList() is { Count: > 0 } words
            ? new { pattern = @"(^|[^\p{L}\p{N}])(?:" + string.Join('|', words) + @")(?![\p{L}\p{N}])", flags = "giu" } : new { pattern = "(?!)", flags = "i" }, pub: true);
        Get("site.webmanifest", r => new { name = "TELRONEX", short_name = "TELRONEX" }, pub: true);
        Get("screen", r => new Raw("<!doctype html><p>TELRONEX stand-in screen: connect with the app.</p>"u8.ToArray(), "text/html"), pub: true);
        Get("static/{*path}", r => new Raw(Png, "image/png"), pub: true);
        Get("api/integrations/tesla/virtual-key.svg", r => new Raw("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1\" height=\"1\"/>"u8.ToArray(), "image/svg+xml"), pub: true);
        Get("api/files/{id}/{name}", r => throw new ApiError(404, "no_file"), pub: true);
        // the site's policy and help pages ({lang}/{slug}, public): a plain page naming the document and language asked for
        foreach (var lang in new[] { "en", "pt", "es" })
            Get(lang + "/{slug}", r => new Raw(System.Text.Encoding.UTF8.GetBytes(SitePage(lang, r["slug"])), "text/html; charset=utf-8"), pub: true);
    }

    static string SitePage(string lang, string slug)
    {
        var title = System.Net.WebUtility.HtmlEncode(slug.Length == 0 ? slug : char.ToUpperInvariant(slug[0]) + slug[1..].Replace('-', ' '));
        return $"<!doctype html><html lang=\"{lang}\"><body><main><h1>{title}</h1><p>The site's “{title}” page, in {lang}.</p></main></body></html>";
    }

    static JsonObject Device(Req r) => r.Col("devices").FirstOrDefault(d => S(d, "device_id") == r["id"] || S(d, "id") == r["id"]) ?? throw new ApiError(404, "not_found");

    static string NewsletterHtml(string title, IEnumerable<string> paragraphs) =>
        "<!doctype html><html><body><h1>" + System.Net.WebUtility.HtmlEncode(title) + "</h1>"
        + string.Concat(paragraphs.Select(p => "<p>" + System.Net.WebUtility.HtmlEncode(p) + "</p>")) + "</body></html>";
}
