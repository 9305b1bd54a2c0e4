// Stands in for the TELRONEX web API: connectors and channels (catalogue, connect/disconnect, settings, accounts,
// Telegram, WhatsApp, Meta, the site widget, the AI phone number, open agents, n8n). No third party is ever called:
// "connecting" stores what was given; OAuth opens a small page on this server that grants the connection.
using System.Text.Json.Nodes;
using static Telronex.Server.Routes;

namespace Telronex.Server;

public static class Connectors
{
    record Conn(string Slug, string Name, string Category, string Type, bool Free, string Color);
    static readonly Conn[] Catalog =
    [
        new("whatsapp", "WhatsApp", "Channels", "channel", true, "#25D366"), new("telegram", "Telegram", "Channels", "channel", true, "#229ED9"),
        new("widget", "Site widget", "Channels", "channel", true, "#5b57e0"), new("phone", "AI phone number", "Channels", "channel", false, "#0ea5e9"),
        new("instagram", "Instagram", "Channels", "api_key", true, "#E1306C"), new("facebook", "Facebook", "Channels", "api_key", true, "#1877F2"),
        new("gmail", "Gmail", "Productivity", "oauth", true, "#EA4335"), new("outlook", "Outlook", "Productivity", "imap", true, "#0078D4"),
        new("google-calendar", "Google Calendar", "Productivity", "oauth", true, "#4285F4"), new("google-sheets", "Google Sheets", "Productivity", "oauth", true, "#0F9D58"),
        new("google-drive", "Google Drive", "Productivity", "oauth", true, "#1FA463"), new("google-docs", "Google Docs", "Productivity", "oauth", true, "#4285F4"),
        new("onedrive", "OneDrive", "Productivity", "oauth", true, "#0078D4"), new("dropbox", "Dropbox", "Productivity", "oauth", true, "#0061FF"),
        new("calendly", "Calendly", "Productivity", "api_key", true, "#006BFF"), new("airtable", "Airtable", "Productivity", "api_key", true, "#FCB400"),
        new("zoom", "Zoom", "Productivity", "oauth", true, "#2D8CFF"), new("microsoft-teams", "Microsoft Teams", "Productivity", "oauth", true, "#6264A7"),
        new("stripe", "Stripe", "Sales & Payments", "api_key", true, "#635BFF"), new("paypal", "PayPal", "Sales & Payments", "api_key", true, "#003087"),
        new("hubspot", "HubSpot", "Sales & Payments", "api_key", true, "#FF7A59"), new("pipedrive", "Pipedrive", "Sales & Payments", "api_key", true, "#1A1A1A"),
        new("shopify", "Shopify", "Sales & Payments", "app", true, "#95BF47"), new("nuvemshop", "Nuvemshop", "Sales & Payments", "app", true, "#2C3357"),
        new("woocommerce", "WooCommerce", "Sales & Payments", "api_key", true, "#96588A"), new("brevo", "Brevo", "Sales & Payments", "api_key", true, "#0B996E"),
        new("wordpress", "WordPress", "Website & Social", "app_password", true, "#21759B"), new("wix", "Wix", "Website & Social", "api_key", true, "#000000"),
        new("webflow", "Webflow", "Website & Social", "api_key", true, "#4353FF"), new("linkedin", "LinkedIn", "Website & Social", "api_key", true, "#0A66C2"),
        new("twitter", "X", "Website & Social", "api_key", true, "#000000"), new("tiktok", "TikTok", "Website & Social", "api_key", true, "#000000"),
        new("threads", "Threads", "Website & Social", "api_key", true, "#000000"), new("bluesky", "Bluesky", "Website & Social", "api_key", true, "#0085FF"),
        new("mastodon", "Mastodon", "Website & Social", "api_key", true, "#6364FF"), new("youtube", "YouTube", "Website & Social", "oauth", true, "#FF0000"),
        new("n8n", "n8n", "AI & Automation", "api_key", true, "#EA4B71"), new("zapier", "Zapier", "AI & Automation", "webhook", true, "#FF4A00"),
        new("make", "Make", "AI & Automation", "webhook", true, "#6D00CC"), new("webhooks", "Webhooks", "AI & Automation", "webhook", true, "#64748b"),
        new("custom-api", "Custom API", "AI & Automation", "api_key", true, "#64748b"), new("openclaw", "OpenClaw", "AI & Automation", "agent", true, "#111827"),
        new("openoryksa", "OpenOryksa", "AI & Automation", "agent", true, "#111827"), new("telronex_code", "TELRONEX Code", "AI & Automation", "code", false, "#111827"),
        new("tesla", "Tesla", "Devices", "oauth", true, "#CC0000"),
    ];
    static readonly string[] Secrets = ["api_key", "access_token", "api_token", "app_password", "client_secret", "consumer_secret", "api_secret", "access_token_secret", "bot_token", "password", "webhook_secret"];

    static JsonObject State(Req r, string slug)
        => r.Col("integrations").FirstOrDefault(i => Req.Str(i["slug"]) == slug)
           ?? r.Add("integrations", new JsonObject { ["slug"] = slug, ["connected"] = false, ["credentials"] = new JsonObject(), ["permissions"] = new JsonObject(), ["ai_usage"] = new JsonObject() });
    static bool On(Req r, string slug) => r.Col("integrations").Any(i => Req.Str(i["slug"]) == slug && Req.True(i["connected"]))
        || (slug == "telronex_code" && Req.True(r.Doc("code")["connected"]))       // the code channel is switched by api/code/activate
        || (slug == "phone" && Req.True(r.Doc("phone")["enabled"]))                // a number is active
        || (slug == "widget" && Req.When(r.Acc.Profile["widget_last_seen_at"]) > DateTime.UtcNow.AddDays(-7));   // seen on a site this week

    static JsonObject Connect(Req r, string slug, JsonObject creds, string? email = null)
    {
        var s = State(r, slug);
        s["connected"] = true; s["connected_at"] = Store.Now(); s["last_checked"] = Store.Now();
        var kept = s["credentials"] as JsonObject ?? (JsonObject)(s["credentials"] = new JsonObject());
        foreach (var (k, v) in creds) kept[k] = v?.DeepClone();
        if (email is not null) s["email"] = email;
        var host = new[] { "site_url", "url", "base_url", "instance_url", "shop_domain" }.Select(k => Req.Str(creds[k])).FirstOrDefault(v => v is { Length: > 0 });
        if (host is not null) s["site_info"] = new JsonObject { ["host"] = Uri.TryCreate(host.Contains("://") ? host : "https://" + host, UriKind.Absolute, out var u) ? u.Host : host };
        return s;
    }

    static object ConnectOut(JsonObject s) => new { success = (bool?)true, ok = (bool?)true, connected = (bool?)true, detail = (string?)null, email = Req.Str(s["email"]), message = (string?)null };

    /// <summary>OAuth: a URL to a page on this server that grants the connection for this account.</summary>
    static string OAuthUrl(Req r, string slug, string? addAccount = null)
    {
        var state = Store.Token()[..16];
        Store.Pairs["oauth:" + state] = r.Acc.Email + "|" + slug + "|" + (addAccount ?? "");
        return r.Base + "oauth/page/" + state;
    }

    static JsonObject Detail(Req r, string slug)
    {
        var c = Catalog.FirstOrDefault(x => x.Slug == slug) ?? new Conn(slug, slug, "AI & Automation", "api_key", true, "#64748b");
        var s = State(r, slug);
        var creds = new JsonObject();
        foreach (var (k, v) in s["credentials"] as JsonObject ?? new JsonObject()) creds[k] = Secrets.Contains(k) ? "••••" + (Req.Str(v) ?? "")[^Math.Min(4, (Req.Str(v) ?? "").Length)..] : v?.DeepClone();
        return new JsonObject
        {
            ["slug"] = slug, ["name"] = c.Name, ["category"] = c.Category, ["description"] = "", ["logo"] = $"static/connectors/{slug}.svg", ["type"] = c.Type,
            ["free"] = c.Free, ["connected"] = On(r, slug), ["last_checked"] = s["last_checked"]?.DeepClone(), ["site_info"] = s["site_info"]?.DeepClone() ?? new JsonObject(),
            ["permissions"] = s["permissions"]?.DeepClone() ?? new JsonObject(), ["ai_usage"] = s["ai_usage"]?.DeepClone() ?? new JsonObject(), ["email_error"] = false,
            ["credentials"] = creds, ["email"] = s["email"]?.DeepClone(),
        };
    }

    static JsonObject Accounts(Req r, string slug)
    {
        var s = State(r, slug);
        var list = r.Col("conn_accounts").Where(a => Req.Str(a["slug"]) == slug).ToList();
        return new JsonObject
        {
            ["allowed"] = Most(r) > 0, ["max"] = Most(r), ["mailbox"] = slug is "gmail" or "outlook", ["connected"] = Req.True(s["connected"]),
            ["accounts"] = new JsonArray(list.Select(a => (JsonNode?)new JsonObject
            {
                ["id"] = a["id"]!.DeepClone(), ["email"] = a["email"]?.DeepClone() ?? "", ["primary"] = Req.True(a["primary"]),
                ["label_custom"] = a["label_custom"]?.DeepClone() ?? "", ["label_default"] = a["email"]?.DeepClone() ?? "",
            }).ToArray()),
        };
    }

    /// <summary>How many mailboxes of one connector, or extra Telegram bots, the account's plan allows.</summary>
    static int Most(Req r) => r.Acc.Plan == "free" ? 1 : 5;

    /// <summary>A mailbox more only within what the plan allows (<see cref="Most"/>), as the Telegram bots.</summary>
    static void Room(Req r, string slug)
    {
        if (r.Col("conn_accounts").Count(a => Req.Str(a["slug"]) == slug) >= Most(r)) throw new ApiError(402, "plan");
    }

    static JsonObject AddAccount(Req r, string slug, string email)
    {
        var first = !r.Col("conn_accounts").Any(a => Req.Str(a["slug"]) == slug);
        var a = r.Add("conn_accounts", new JsonObject { ["slug"] = slug, ["email"] = email, ["primary"] = first, ["label_custom"] = "" });
        Connect(r, slug, new JsonObject(), first ? email : null);
        return a;
    }

    // The own phones as the client reads them (a list), from the text it sends ("+351..., +351...") or a list.
    static JsonArray Phones(JsonNode? sent) => sent is JsonArray a ? (JsonArray)a.DeepClone()
        : new JsonArray((Req.Str(sent) ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(p => (JsonNode?)p).ToArray());

    static JsonObject Phone(Req r)
    {
        var d = r.Doc("phone", new JsonObject { ["enabled"] = false, ["number"] = "", ["country"] = "", ["greeting"] = "", ["ring_secs"] = 20, ["own_phones"] = new JsonArray() });
        var calls = r.Col("phone_calls").Where(c => (Req.When(c["at"]) ?? DateTime.MinValue) >= DateTime.UtcNow.AddDays(-30)).ToList();
        d["allowed"] = r.Acc.Plan != "free"; d["default_country"] = "PT";
        d["countries"] = new JsonArray(new[] { ("PT", "Portugal"), ("BR", "Brasil"), ("US", "United States"), ("ES", "España"), ("GB", "United Kingdom") }.Select(c => (JsonNode?)new JsonObject { ["code"] = c.Item1, ["name"] = c.Item2 }).ToArray());
        d["stats"] = new JsonObject { ["calls_30d"] = calls.Count, ["minutes_30d"] = (int)(calls.Sum(c => Req.Num(c["secs"])) / 60) };
        d["ai_name"] = Req.Str(r.Acc.Profile["nome_job"]) ?? ""; d["price_usd"] = 6.0; d["forwarding"] = Forwards(Req.Str(d["number"]) ?? "", (int)Req.Num(d["ring_secs"])); d["mode"] ??= "own";
        // the service's own shared lines, one per country (the caller's prefix picks one), free to use on a paid plan
        var lines = Dials.Select(c => (JsonNode?)new JsonObject { ["dial"] = "+" + c.Dial, ["number"] = $"+{c.Dial}200000000", ["country"] = c.Country }).ToArray();
        d["shared_offer"] = r.Acc.Plan == "free" ? null : new JsonObject { ["number"] = lines[0]!["number"]!.DeepClone(), ["country"] = "PT", ["price_usd"] = 0.0, ["prefixes"] = new JsonArray(lines) };
        return d;
    }

    static readonly (string Country, string Dial)[] Dials = [("PT", "351"), ("BR", "55"), ("US", "1"), ("ES", "34"), ("GB", "44")];

    // The operator's (GSM) call-forwarding codes to the AI's number, the no-answer one after the ring time.
    static JsonObject Forwards(string number, int secs) => number.Length == 0 ? new JsonObject() : new JsonObject
    {
        ["no_answer"] = Fwd($"**61*{number}**{secs}#", number), ["busy"] = Fwd($"**67*{number}#", number),
        ["unreachable"] = Fwd($"**62*{number}#", number), ["all"] = Fwd($"**21*{number}#", number), ["off"] = Fwd("##002#", ""),
    };
    static JsonObject Fwd(string code, string tel) => new() { ["code"] = code, ["tel"] = tel };

    static JsonObject Widget(Req r) => r.Doc("widget", new JsonObject
    {
        ["token"] = "w" + r.Acc.Id + "x" + r.Acc.Email.GetHashCode().ToString("x"), ["active"] = true,
        ["style"] = new JsonObject { ["position"] = "right", ["theme"] = "light", ["accent"] = "#5b57e0", ["drag"] = true, ["launcher"] = "pill" },
        ["collect"] = new JsonObject { ["on"] = false, ["name"] = false, ["email"] = false, ["phone"] = false },
    });

    static JsonObject N8nAlerts(Req r) => r.Doc("n8n_alerts", new JsonObject
    {
        ["settings"] = new JsonObject { ["fail"] = true, ["wait"] = true, ["pause"] = true, ["summary"] = false, ["scope"] = "all" },
        ["channels"] = new JsonObject { ["push"] = new JsonObject { ["channel_on"] = true, ["on"] = true, ["devices"] = 0 }, ["email"] = new JsonObject { ["channel_on"] = true, ["on"] = false } },
        ["credit_cost"] = 1,
    });

    static readonly (string Slug, string Name, string Cost, bool Approval)[] N8nTemplates =
        [("lead-to-crm", "New form lead to CRM", "1", false), ("daily-summary", "Daily summary by e-mail", "1", false), ("invoice-reminder", "Invoice reminder", "2", true)];

    public static void Map()
    {
        Get("api/integrations", r => r.Col("integrations").Select(i => new { slug = Req.Str(i["slug"]), connected = Req.True(i["connected"]) }).ToList());
        Get("api/integrations/catalog", r => new JsonObject
        {
            ["connectors"] = new JsonArray(Catalog.Select(c => (JsonNode?)new JsonObject
            {
                ["slug"] = c.Slug, ["name"] = c.Name, ["category"] = c.Category, ["category_label"] = c.Category, ["free"] = c.Free, ["description"] = "",
                ["logo"] = $"static/connectors/{c.Slug}.svg", ["type"] = c.Type, ["connected"] = On(r, c.Slug), ["brand_color"] = c.Color, ["brand_color_dark"] = null,
            }).ToArray()),
            ["categories"] = new JsonArray(Catalog.Select(c => c.Category).Distinct().Select(k => (JsonNode?)new JsonObject { ["key"] = k, ["label"] = k }).ToArray()),
            ["meta"] = new JsonObject { ["connected"] = On(r, "whatsapp-business") },   // the Meta (WhatsApp) link's state, polled while it is made
        });
        Get("api/integrations/{slug}", r => Detail(r, r["slug"]));
        Post("api/integrations/{slug}/oauth/start", r => new { oauth_url = OAuthUrl(r, r["slug"]) });
        Get("oauth/page/{state}", r => Store.Pairs.TryGetValue("oauth:" + r["state"], out var v) && v is not null
            ? Html($"<h3>TELRONEX stand-in: allow {System.Net.WebUtility.HtmlEncode(v.Split('|')[1])} for {System.Net.WebUtility.HtmlEncode(v.Split('|')[0])}?</h3><form method=post>"
                + (v.Split('|')[1] == "whatsapp-business" ? "<input name=display_phone placeholder=\"WhatsApp number\"> <input name=business_name placeholder=\"business name\"> " : "")
                + (v.Split('|')[2] == "add" ? "<input name=email placeholder=\"mailbox address\"> " : "") + "<button>Allow</button></form>")
            : throw new ApiError(404, "state_unknown"), pub: true);
        Post("oauth/page/{state}", r =>
        {
            if (!Store.Pairs.Remove("oauth:" + r["state"], out var v) || v is null) throw new ApiError(404, "state_unknown");
            var parts = v.Split('|');
            var acc = Store.ByEmail[parts[0]];
            r.Signed = acc;
            if (parts[2] == "add") AddAccount(r, parts[1], r.S("email") is { Length: > 0 } granted ? granted : acc.Email);   // the mailbox granted
            else Connect(r, parts[1], r.B, acc.Email);   // what the grant page was given (WhatsApp Business: its number and business)
            return Html("<p>Connected. You can go back to the app.</p>");
        }, pub: true);
        Post("api/integrations/{slug}/connect", r =>
        {
            var empty = r.B.Where(kv => (Req.Str(kv.Value) ?? "").Trim().Length == 0).Select(kv => kv.Key).ToList();
            if (r.B.Count == 0 || empty.Count == r.B.Count) throw new ApiError(400, "missing_fields");
            foreach (var k in new[] { "url", "site_url", "base_url", "instance_url" })
                if (r.S(k).Length > 0 && !Uri.TryCreate(r.S(k), UriKind.Absolute, out _)) throw new ApiError(400, "invalid_url");
            return ConnectOut(Connect(r, r["slug"], r.B));
        });
        Post("api/integrations/{slug}/imap-connect", r =>
        {
            if (!r.S("email").Contains('@') || r.S("app_password").Length < 4) throw new ApiError(400, "invalid_credentials");
            AddAccount(r, r["slug"], r.S("email"));
            return ConnectOut(Connect(r, r["slug"], new JsonObject { ["app_password"] = r.S("app_password") }, r.S("email")));
        });
        Put("api/integrations/{slug}/settings", r =>
        {
            var s = State(r, r["slug"]);
            foreach (var k in new[] { "permissions", "ai_usage" })
                if (r.B[k] is JsonObject o) Req.Merge(s[k] as JsonObject ?? (JsonObject)(s[k] = new JsonObject()), o);
            return Detail(r, r["slug"]);
        });
        Post("api/integrations/{slug}/test", r =>
        {
            var s = State(r, r["slug"]);
            if (!Req.True(s["connected"])) throw new ApiError(409, "not_connected");
            s["last_checked"] = Store.Now();
            // Only the stored connected flag is looked at. The service behind the slug is never
            // contacted, so credentials that are wrong still test ok.
            return new JsonObject { ["ok"] = true, ["items"] = new JsonArray(new JsonObject { ["name"] = $"{r["slug"]} connected" + (Req.Str(s["email"]) is { } e ? " as " + e : ""), ["title"] = r["slug"] }) };
        });
        Post("api/integrations/tesla/vehicles", r => new JsonObject { ["vehicles"] = Req.Arr(r.Col("tesla_vehicles")) });
        Del("api/integrations/{slug}/disconnect", r => { Disconnect(r, r["slug"]); return null; });
        Post("api/integrations/{slug}/disconnect", r => { Disconnect(r, r["slug"]); return new JsonObject { ["ok"] = true }; });
        Post("api/integrations/wordpress/sync", r => { State(r, "wordpress")["synced_at"] = Store.Now(); return new { ok = On(r, "wordpress") }; });
        Get("api/wordpress/sites", r =>
        {
            // the sites the WordPress connection or the WooCommerce one (its keys) hold; WooCommerce where the latter does
            var woo = State(r, "woocommerce");
            var sites = new JsonArray(new[] { State(r, "wordpress"), woo }.Where(s => Req.Str(s["credentials"]?["site_url"]) is not null && s["site_info"]?["host"] is not null)
                .GroupBy(s => Req.Str(s["site_info"]!["host"])).Select(g => (JsonNode?)new JsonObject
                {
                    ["name"] = g.Key, ["url"] = Req.Str(g.First()["credentials"]!["site_url"]), ["site"] = Req.Str(g.First()["credentials"]!["site_url"]),
                    ["connected"] = g.Any(s => Req.True(s["connected"])), ["woo"] = g.Contains(woo), ["network"] = null,
                }).ToArray());
            return new JsonObject { ["slug"] = "wordpress", ["Slug"] = "wordpress", ["sites"] = sites, ["Sites"] = ToPascal(sites), ["items"] = sites.DeepClone() };
        });
        foreach (var shop in new[] { "shopify", "nuvemshop" })
        {
            var install = shop == "shopify" ? "shopify" : "nuvemshop/install";   // the app's install page, where the client opens it
            Get($"api/{shop}/stores", r => new JsonObject { ["stores"] = new JsonArray(r.Col("stores").Where(s => Req.Str(s["platform"]) == shop).Select(s => { var o = s.DeepClone(); o["key"] = s["id"]!.ToString(); return (JsonNode?)o; }).ToArray()), ["install_url"] = r.Base + install });
            // The platform's side of the install: the store's owner signs in and the store is linked to that account.
            Get(install, r => Html($"<h3>TELRONEX stand-in: install the {shop} app {System.Net.WebUtility.HtmlEncode(r.Q("shop"))}</h3><form method=post><input name=shop placeholder=shop value=\"{System.Net.WebUtility.HtmlEncode(r.Q("shop"))}\"> " +
                "<input name=email placeholder=email> <input name=password type=password placeholder=password> <button>Install</button></form>"), pub: true);
            Post(install, r =>
            {
                if (!Store.ByEmail.TryGetValue(r.S("email").Trim().ToLowerInvariant(), out var a) || a.Password != r.S("password")) return Html("<p>Wrong e-mail or password.</p>");
                var domain = r.S("shop", r.Q("shop")).Trim().ToLowerInvariant();
                if (domain.Length == 0) throw new ApiError(400, "shop_required");
                r.Signed = a;
                r.Col("stores").RemoveAll(s => Req.Str(s["platform"]) == shop && Req.Str(s["domain"]) == domain);
                r.Add("stores", new JsonObject { ["platform"] = shop, ["name"] = domain.Split('.')[0], ["shop"] = domain, ["domain"] = domain, ["status"] = "active", ["chat_installed"] = true, ["last_sync"] = new JsonObject { ["chat"] = "installed", ["pages"] = 0 } });
                return Html("<p>Installed. You can go back to the app.</p>");
            }, pub: true);
            Post($"api/{shop}/stores/{{id}}/sync", r => { r.Item("stores", r["id"])["synced_at"] = Store.Now(); return new { ok = true }; });
            Del($"api/{shop}/stores/{{id}}", r => { r.Remove("stores", r["id"]); return null; });
        }
        Get("api/shopify/stores/{id}/knowledge", r =>
        {
            var s = r.Item("stores", r["id"]);
            var items = r.Col("products").Select(p => new { kind = "product", title = Req.Str(p["name"]), url = Req.Str(p["payment_link"]), price = Req.Str(p["price"]), snippet = Req.Str(p["description"]) }).ToList();
            return new { summary = $"{Req.Str(s["name"]) ?? "Store"}: {items.Count} product(s) known.", items };
        });
        Post("api/ui/try", r => new { reply = Ai.Reply(r.Acc, r.S("message"), 0) });

        // Telegram
        Get("api/telegram/status", r => { var s = State(r, "telegram"); return new { connected = Req.True(s["connected"]), allowed = (bool?)true, bot_username = Req.Str(s["bot_username"]) }; });
        Post("api/telegram/connect", r =>
        {
            var user = BotName(r.S("bot_token"));
            var s = Connect(r, "telegram", new JsonObject { ["bot_token"] = r.S("bot_token") });
            s["bot_username"] = user;
            return ConnectOut(s);
        });
        Post("api/telegram/disconnect", r => { Disconnect(r, "telegram"); return new { ok = true }; });
        Get("api/integrations/telegram/bots", r => new JsonObject
        {
            ["allowed"] = Most(r) > 0, ["max"] = Most(r),
            ["bots"] = new JsonArray(r.Col("tg_bots").Select(b => (JsonNode?)new JsonObject { ["key"] = b["id"]!.ToString(), ["username"] = b["username"]?.DeepClone(), ["label_custom"] = b["label_custom"]?.DeepClone() ?? "", ["label_default"] = "@" + Req.Str(b["username"]) }).ToArray()),
        });
        Post("api/integrations/telegram/bots", r =>
        {
            if (r.Acc.Plan == "free" && r.Col("tg_bots").Count >= 1) throw new ApiError(402, "plan");
            var b = r.Add("tg_bots", new JsonObject { ["username"] = BotName(r.S("bot_token")), ["token"] = r.S("bot_token"), ["label_custom"] = "" });
            return new { username = Req.Str(b["username"]) };
        });
        Del("api/integrations/telegram/bots/{key}", r => { r.Remove("tg_bots", r["key"]); return null; });

        // WhatsApp: the QR or the pairing code is used on the phone (its side is the plain page wa/link below)
        Get("evolution/status", r =>
        {
            var s = State(r, "whatsapp");
            var st = Req.True(s["connected"]) ? "open" : Req.Str(s["pairing"]) is not null ? "connecting" : "close";
            return new { instance = new { state = st, ownerJid = Req.Str(s["phone"]), owner = Req.Str(s["phone"]) }, phone = Req.Str(s["phone"]), base64 = st == "open" ? null : WaQr(r, s), allowed = (bool?)true };
        });
        Post("evolution/pairing-code", r =>
        {
            if (Crm.Digits(r.S("phone")).Length < 8) throw new ApiError(400, "bad_phone");
            var s = State(r, "whatsapp");
            s["phone"] = Crm.Digits(r.S("phone"));
            s["pairing"] = Store.Token()[..8].ToUpperInvariant();
            return new { pairingCode = Req.Str(s["pairing"]) };
        });
        Get("evolution/pairing-code-current", r => new { pairingCode = Req.Str(State(r, "whatsapp")["pairing"]) });
        Post("evolution/disconnect", r => { var s = State(r, "whatsapp"); s.Remove("pairing"); s.Remove("phone"); Disconnect(r, "whatsapp"); return new { ok = true }; });
        // The phone's side: the QR's address opened (as the phone that scanned it would), which gives the phone's number,
        // or the pairing code given (WhatsApp › Linked devices › Link with phone number): either pairs that number.
        Get("wa/link/{id}", r => Html("<h3>TELRONEX stand-in: the phone that scanned the WhatsApp QR</h3><form method=post><input name=phone placeholder=\"phone number\"> <button>Link</button></form>"), pub: true);
        Post("wa/link/{id}", r => WaPair(r, Store.Pairs.GetValueOrDefault("wa:" + r["id"]), r.S("phone")), pub: true);
        Get("wa/link", r => Html("<h3>TELRONEX stand-in: link WhatsApp with a phone number</h3><form method=post><input name=code placeholder=\"pairing code\"> <button>Link</button></form>"), pub: true);
        Post("wa/link", r =>
        {
            var code = r.S("code").Replace("-", "").Trim().ToUpperInvariant();
            var (a, s) = Store.ByEmail.Values.SelectMany(a => a.Col("integrations").Select(i => (a, i)))
                .FirstOrDefault(x => code.Length > 0 && Req.Str(x.i["slug"]) == "whatsapp" && Req.Str(x.i["pairing"]) == code);
            return WaPair(r, a is null ? null : a.Email + "|", Req.Str(s?["phone"]) ?? "");   // the number the code was asked for
        }, pub: true);
        Get("api/integrations/whatsapp/numbers", r => new JsonObject
        {
            ["allowed"] = r.Acc.Plan != "free", ["max"] = r.Acc.Plan == "free" ? 1 : 5,
            ["numbers"] = new JsonArray(r.Col("wa_numbers").Select(n => (JsonNode?)new JsonObject { ["instance"] = n["id"]!.DeepClone(), ["state"] = n["state"]?.DeepClone(), ["phone"] = n["phone"]?.DeepClone() ?? "", ["label_custom"] = n["label_custom"]?.DeepClone() ?? "", ["label_default"] = n["phone"]?.DeepClone() ?? "" }).ToArray()),
        });
        Post("api/integrations/whatsapp/numbers", r =>
        {
            if (r.Acc.Plan == "free" && r.Col("wa_numbers").Count >= 1) throw new ApiError(402, "plan");
            var n = r.Add("wa_numbers", new JsonObject { ["state"] = "connecting", ["phone"] = "" });
            return new { instance = Req.Str(n["id"]), state = "connecting", qr = WaQr(r, n, Req.Str(n["id"])!) };
        });
        Get("api/integrations/whatsapp/numbers/{instance}/qr", r => { var n = r.Item("wa_numbers", r["instance"]); return new { instance = r["instance"], state = Req.Str(n["state"]), qr = Req.Str(n["state"]) == "open" ? null : WaQr(r, n, r["instance"]) }; });
        Del("api/integrations/whatsapp/numbers/{instance}", r => { r.Remove("wa_numbers", r["instance"]); return null; });
        Post("api/connector-labels", r =>
        {
            var kind = r.S("kind");
            var item = (kind switch { "telegram" or "tg" => r.Find("tg_bots", r.S("id")), "whatsapp" or "wa" => r.Find("wa_numbers", r.S("id")), "meta" => r.Find("meta_pages", r.S("id")), _ => r.Find("conn_accounts", r.S("id")) })
                ?? throw new ApiError(404, "not_found");
            item["label_custom"] = r.S("label").Trim();
            return new { label_custom = r.S("label").Trim() };
        });

        // accounts of one connector (several mailboxes, calendars)
        Get("api/integrations/{slug}/accounts", r => Accounts(r, r["slug"]));
        Post("api/integrations/{slug}/accounts/add-oauth", r => { Room(r, r["slug"]); return new { oauth_url = OAuthUrl(r, r["slug"], "add") }; });
        Post("api/integrations/{slug}/accounts/add-imap", r =>
        {
            if (!r.S("email").Contains('@')) throw new ApiError(400, "invalid_email");
            Room(r, r["slug"]);
            AddAccount(r, r["slug"], r.S("email"));
            return Accounts(r, r["slug"]);
        });
        Post("api/integrations/{slug}/accounts/{id}/primary", r =>
        {
            r.Item("conn_accounts", r["id"]);
            foreach (var a in r.Col("conn_accounts").Where(a => Req.Str(a["slug"]) == r["slug"])) a["primary"] = Req.Str(a["id"]) == r["id"];
            return Accounts(r, r["slug"]);
        });
        Del("api/integrations/{slug}/accounts/{id}", r => { r.Remove("conn_accounts", r["id"]); return null; });
        Post("api/integrations/{slug}/accounts/stash", r => { State(r, r["slug"])["stashed_at"] = Store.Now(); return new { ok = true }; });
        Post("api/integrations/{slug}/credentials/saved", r =>
        {
            var creds = State(r, r["slug"])["credentials"] as JsonObject ?? new JsonObject();
            return new JsonObject
            {
                ["saved"] = new JsonArray(creds.Select(kv => (JsonNode?)kv.Key).ToArray()),
                ["plain"] = new JsonObject(creds.Where(kv => !Secrets.Contains(kv.Key)).Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)(Req.Str(kv.Value) ?? "")))),
            };
        });
        Post("api/integrations/{slug}/credentials/reveal", r => new { value = Req.Str(State(r, r["slug"])["credentials"]?[r.S("field")]) ?? throw new ApiError(404, "not_saved") });

        // Meta (Facebook pages, Messenger, WhatsApp Business)
        Get("api/integrations/meta/pages", r => new JsonObject   // the Pages (from outside) the AI answers on: every plan chooses them
        {
            ["allowed"] = true, ["has_main"] = On(r, "facebook") || On(r, "messenger"), ["connected"] = On(r, "facebook"),
            ["pages"] = new JsonArray(r.Col("meta_pages").Select(p => { var o = p.DeepClone().AsObject(); o["page_id"] = Req.Str(p["id"]); return (JsonNode?)o; }).ToArray()),
        });
        Post("api/integrations/meta/pages/{id}/{onoff}", r => { r.Item("meta_pages", r["id"])["on"] = r["onoff"] == "on"; return new { ok = true }; });
        Get("meta/msgr/status", r => new JsonObject
        {
            ["connected"] = On(r, "messenger"), ["pages"] = new JsonArray(r.Col("meta_pages").Select(p => (JsonNode?)new JsonObject { ["key"] = Req.Str(p["id"]), ["name"] = p["name"]?.DeepClone(), ["on"] = Req.True(p["on"]), ["page"] = p["name"]?.DeepClone(), ["messaging"] = Req.True(p["on"]) }).ToArray()),
            ["options"] = r.Doc("msgr_options"),
            // what the client reads: when it was linked (a new link shows as a new date), the options' switches
            ["connected_at"] = On(r, "messenger") ? State(r, "messenger")["connected_at"]?.DeepClone() : null,
            ["dm_ai"] = r.Doc("msgr_options")["dm_ai"]?.DeepClone(), ["comments_ai"] = r.Doc("msgr_options")["comments_ai"]?.DeepClone(),
        });
        Get("meta/msgr/auto", r => r.Doc("msgr_auto", new JsonObject { ["rules"] = new JsonArray() }));
        Post("meta/msgr/auto", r => r.SetDoc("msgr_auto", r.B, new JsonObject { ["rules"] = new JsonArray() }));
        Get("meta/msgr/link", r => new { url = OAuthUrl(r, "messenger") });   // either way the page is linked for Messenger (its status)
        Post("meta/msgr/options", r => r.SetDoc("msgr_options"));
        Post("meta/msgr/disconnect", r => { Disconnect(r, "messenger"); return new { ok = true }; });
        Get("meta/es/link", r =>
        {
            var s = State(r, "whatsapp-business");
            var c = s["credentials"] as JsonObject ?? new JsonObject();
            // Here business_id, waba_id and verified_name are always empty and coexist is always
            // false, whatever the grant page was given. A real link through Meta's WhatsApp
            // Business Platform reports the WhatsApp Business account's id.
            return new
            {
                url = Req.True(s["connected"]) ? null : OAuthUrl(r, "whatsapp-business"), state = Req.True(s["connected"]) ? "connected" : "pending",
                status = new { connected = Req.True(s["connected"]), display_phone = Req.Str(c["display_phone"]) ?? "", business_name = Req.Str(c["business_name"]) ?? "", business_id = "", business_verification = "", waba_id = "", verified_name = "", coexist = false },
                coexist_url = (string?)null,
            };
        });
        Post("meta/es/disconnect", r => { Disconnect(r, "whatsapp-business"); return new { ok = true }; });

        // the site widget
        Get("widget/token", r => { var t = Req.Str(Widget(r)["token"]); return new { token = t, widget_token = t }; });
        Post("widget/token/regenerate", r => { var w = r.SetDoc("widget", new JsonObject { ["token"] = "w" + Store.Token()[..20] }); return new { token = Req.Str(w["token"]), widget_token = Req.Str(w["token"]) }; });
        Get("widget/style", r => { var w = Widget(r); return new JsonObject { ["token"] = w["token"]!.DeepClone(), ["style"] = w["style"]!.DeepClone(), ["dats"] = new JsonObject() }; });
        Put("widget/style", r => r.SetDoc("widget", new JsonObject { ["style"] = r.B["style"] as JsonObject ?? r.B })["style"]);
        Get("widget/collect", r => { var c = Widget(r)["collect"]!.DeepClone(); return new JsonObject { ["collect"] = c }; });
        Put("widget/collect", r => r.SetDoc("widget", new JsonObject { ["collect"] = r.B["collect"] as JsonObject ?? r.B })["collect"]);
        Get("widget/shopify-settings", r => r.Doc("widget_shopify", new JsonObject { ["style"] = Widget(r)["style"]!.DeepClone(), ["collect"] = Widget(r)["collect"]!.DeepClone() }));
        Put("widget/shopify-settings", r => r.SetDoc("widget_shopify"));
        // the widget's script on a site's page: it reads its token and fetches how the assistant presents itself
        Get("static/telronex-widget.js", r => new Raw("(s => fetch(new URL('/widget/api/' + s.dataset.token + '/info', s.src)))(document.currentScript);"u8.ToArray(), "text/javascript"), pub: true);
        Get("widget/api/{token}/info", r =>
        {
            var a = Store.ByEmail.Values.FirstOrDefault(a => a.Docs.TryGetValue("widget", out var w) && Req.Str(w["token"]) == r["token"])
                ?? Store.ByEmail.Values.FirstOrDefault(a => !(a.Docs.TryGetValue("widget", out var w) && w["token"] is not null) && "w" + a.Id + "x" + a.Email.GetHashCode().ToString("x") == r["token"]) ?? throw new ApiError(404, "unknown_widget");
            if (r.Http.Request.Headers.Origin.ToString().Length > 0) a.Profile["widget_last_seen_at"] = Store.Now();   // from a site's page: installed there
            return new { name = Req.Str(a.Profile["nome_job"]) ?? "Telronex", business = Req.Str(a.Profile["company_name"]) ?? "", gender = Req.Str(a.Profile["genero"]) ?? "", avatar = Req.Str(a.Profile["ai_avatar_url"]) ?? "" };
        }, pub: true);
        Get("widget/detect", r =>
        {
            if (!Uri.TryCreate(r.Q("url").Contains("://") ? r.Q("url") : "https://" + r.Q("url"), UriKind.Absolute, out var u)) return new { ok = false, platform = "unknown", connector = "", host = "" };
            var h = u.Host.ToLowerInvariant();
            var p = h.Contains("myshopify") ? "shopify" : h.Contains("nuvemshop") || h.Contains("lojavirtualnuvem") ? "nuvemshop" : h.Contains("wordpress") || u.AbsolutePath.Contains("wp-") ? "wordpress" : h.Contains("wix") ? "wix" : "unknown";
            return new { ok = true, platform = p, connector = p == "unknown" ? "" : p, host = h };
        });
        Post("widget/install-request", r =>
        {
            if (r.S("host").Length == 0 || r.S("user").Length == 0 || r.S("site_url").Length == 0) return new { ok = false, installed = false, detail = (string?)"missing_fields", no_credits = false, started = false };
            // The host is never contacted. Every request that has all three fields records an
            // install that has already finished and failed, and widget/install-progress then
            // returns that record.
            r.SetDoc("widget_install", new JsonObject { ["phases"] = new JsonArray("connecting", "fail"), ["done"] = true, ["installed"] = false, ["detail"] = $"{r.S("method")}://{r.S("host")} is not reachable from this server" });
            return new { ok = true, installed = false, detail = (string?)null, no_credits = false, started = true };
        });
        Get("widget/install-progress", r => r.Doc("widget_install", new JsonObject { ["phases"] = new JsonArray(), ["done"] = false, ["installed"] = false, ["detail"] = null }));
        Get("widget/active", r => new { active = (bool?)Req.True(Widget(r)["active"], true) });
        Put("widget/active", r => { r.SetDoc("widget", new JsonObject { ["active"] = r.Bool("active") }); return new { active = (bool?)r.Bool("active") }; });
        Get("widget/channel-collect/{slug}", r => new JsonObject
        {
            ["channel"] = r["slug"], ["fields"] = new JsonArray("name", "email", "phone"),
            ["collect"] = r.Doc("collect:" + r["slug"], new JsonObject { ["name"] = false, ["email"] = false, ["phone"] = false }),
        });
        Put("widget/channel-collect/{slug}", r => r.SetDoc("collect:" + r["slug"]));

        // the AI's phone number
        Get("api/phone/status", Phone);
        Get("api/phone/available", r =>
        {
            var cc = r.Q("country", "PT").ToUpperInvariant();
            var dial = Dials.FirstOrDefault(d => d.Country == cc).Dial ?? "351";
            var seed = (r.Acc.Id + cc).GetHashCode() & 0xffff;
            return new
            {
                country = cc, price_usd = (double?)6.0,
                numbers = Enumerable.Range(0, 5).Select(i => new { number = $"+{dial}{300000000 + seed * 10 + i}", locality = (string?)null, region = (string?)cc, sms = i % 2 == 0 }),
                kyc = Store.ByEmail.Values.Contains(r.Acc) && !Req.True(r.Doc("kyc")["phone_verified"]) ? new { message = (string?)"kyc.needed", go = (string?)"/account/kyc" } : null,
            };
        });
        Post("api/phone/ring", r => { r.SetDoc("phone", new JsonObject { ["ring_secs"] = Math.Clamp(r.B["secs"] is null ? 20 : (int)Req.Num(r.B["secs"]), 5, 60) }); var p = Phone(r); var secs = (int)Req.Num(p["ring_secs"]); return new { ok = true, ring_secs = secs, secs, code = Req.Str(p["forwarding"]?["no_answer"]?["code"]), tel = Req.Str(p["forwarding"]?["no_answer"]?["tel"]) }; });
        Post("api/phone/own-phones", r => new { ok = true, own_phones = r.SetDoc("phone", new JsonObject { ["own_phones"] = Phones(r.B["phones"]) })["own_phones"] });
        Post("api/phone/greeting", r => { r.SetDoc("phone", new JsonObject { ["greeting"] = r.S("text") }); return new { ok = true }; });
        Get("api/phone/calls", r =>
        {
            var p = r.Q("period", "30d");
            var days = p switch { "7d" => 7, "90d" => 90, "all" => 36500, _ => 30 };
            return r.Page(r.Col("phone_calls").Where(c => (Req.When(c["at"]) ?? DateTime.UtcNow) >= DateTime.UtcNow.AddDays(-days)).OrderByDescending(c => Req.Str(c["at"])), 20);
        });
        Get("api/phone/calls/{id}", r => r.Item("phone_calls", r["id"]));
        Del("api/phone/calls/{id}", r => { r.Remove("phone_calls", r["id"]); return null; });
        Post("api/phone/deactivate", r => { r.SetDoc("phone", new JsonObject { ["enabled"] = false, ["number"] = "" }); return new { ok = true }; });
        Post("api/phone/shared/activate", r =>
        {
            var biz = Crm.Digits(r.S("business_phone"));
            if (biz.Length < 8) throw new ApiError(400, "bad_phone");
            var offer = Phone(r)["shared_offer"] ?? throw new ApiError(400, "no_offer");
            var line = Req.Str(offer["number"]) ?? "";
            // the service's line, free: the country is the line's, and no paid number's renewal stays
            r.SetDoc("phone", new JsonObject { ["enabled"] = true, ["mode"] = "shared", ["number"] = line, ["country"] = offer["country"]?.DeepClone(), ["paid_until"] = null, ["shared"] = new JsonObject { ["number"] = line, ["business_numbers"] = new JsonArray(biz) } });
            return new { ok = true };
        });
        Post("api/phone/shared/deactivate", r => { r.SetDoc("phone", new JsonObject { ["mode"] = "own", ["shared"] = null, ["enabled"] = false, ["number"] = "" }); return new { ok = true }; });

        // open agents
        Post("api/integrations/openclaw/connect", r =>
        {
            if (!Uri.TryCreate(r.S("manager_url"), UriKind.Absolute, out _)) throw new ApiError(400, "invalid_url");
            return ConnectOut(Connect(r, "openclaw", r.B));
        });
        Get("api/integrations/{slug}/contacts", r => new JsonObject { ["phones"] = new JsonArray(r.Col("agent_contacts").Where(c => Req.Str(c["slug"]) == r["slug"] && Req.True(c["opted_in"])).Select(c => (JsonNode?)Req.Str(c["phone"])).ToArray()) });
        Post("api/integrations/{slug}/contacts", r =>
        {
            r.Col("agent_contacts").RemoveAll(c => Req.Str(c["slug"]) == r["slug"] && Req.Str(c["phone"]) == r.S("phone"));
            r.Add("agent_contacts", new JsonObject { ["slug"] = r["slug"], ["phone"] = r.S("phone"), ["opted_in"] = r.Bool("opted_in") });
            return new JsonObject { ["ok"] = true };
        });
        Post("api/integrations/openoryksa/oauth-start", r => new { popup_url = OAuthUrl(r, "openoryksa") });
        Get("api/integrations/{slug}/status", r => new { connected = On(r, r["slug"]) });
        Post("tools/{slug}/auto-policy", r => { State(r, r["slug"])["permissions"]!["clair_auto"] = r.B.DeepClone(); return new { ok = true }; });

        // n8n
        Get("api/integrations/n8n/overview", r =>
        {
            var flows = r.Col("n8n_flows");
            var days = Math.Clamp(r.QI("days", 7), 1, 90);
            var runs = r.Col("usage").Where(u => Req.Str(u["channel"]) == "n8n" && Req.When(u["ts"]) >= DateTime.UtcNow.AddDays(-days)).ToList();
            var labels = Enumerable.Range(0, days).Select(i => DateTime.UtcNow.Date.AddDays(i - days + 1).ToString("yyyy-MM-dd")).ToList();
            var n8n = State(r, "n8n");
            return new JsonObject
            {
                ["connected"] = Req.True(n8n["connected"]), ["empty"] = flows.Count == 0,
                ["kpi"] = new JsonObject
                {
                    ["flows"] = flows.Count, ["active"] = flows.Count(f => Req.True(f["active"])), ["paused"] = flows.Count(f => !Req.True(f["active"])), ["other_ai"] = 0,
                    ["runs7"] = runs.Count, ["fails7"] = 0, ["failing_flows"] = 0, ["interactions"] = (long)runs.Sum(u => Req.Num(u["n"])), ["unnamed"] = 0L, ["elsewhere"] = 0L,
                    ["plan_limit"] = (long)Billing.Usage(r.Acc).Limit, ["plan_pct"] = Billing.Usage(r.Acc).Limit > 0 ? 100.0 * runs.Sum(u => Req.Num(u["n"])) / Billing.Usage(r.Acc).Limit : 0,
                },
                ["chart"] = new JsonObject
                {
                    ["labels"] = new JsonArray(labels.Select(l => (JsonNode?)l).ToArray()),
                    ["series"] = new JsonArray(flows.Select(f => (JsonNode?)new JsonObject { ["name"] = f["name"]?.DeepClone(), ["others"] = false, ["data"] = new JsonArray(labels.Select(l => (JsonNode?)(long)runs.Where(u => Req.Str(u["workflow_id"]) == Req.Str(f["id"]) && (Req.Str(u["ts"]) ?? "").StartsWith(l)).Sum(u => Req.Num(u["n"]))).ToArray()) }).ToArray()),
                },
                // made here from a template: ours; any other (from the seed) is another's, which can be moved over
                ["workflows"] = new JsonArray(flows.Select(f => { var o = f.DeepClone().AsObject(); o["origin"] ??= f["template"] is null ? "other" : "telronex"; o["can_undo"] = f["previous_provider"] is not null; return (JsonNode?)o; }).ToArray()), ["recent"] = new JsonArray(), ["alerts"] = new JsonArray(),
                ["n8n"] = new JsonObject { ["ok"] = Req.True(n8n["connected"]), ["host"] = n8n["site_info"]?["host"]?.DeepClone() },
            };
        });
        Get("api/integrations/n8n/templates", r => new
        {
            templates = N8nTemplates.Select(t => new
            {
                slug = t.Slug, name = t.Name, description = t.Name, cost = t.Cost, cost_calc = new { field = "", per_run = (double?)double.Parse(t.Cost) },
                approval = t.Approval, needs_n8n_credentials = false, missing = On(r, "n8n") ? Array.Empty<string>() : ["n8n"],
                fields = new[] { new { id = "email", type = "text", label = "E-mail", @default = (string?)r.Acc.Email, min = (double?)null, max = (double?)null, options = (object?)null } },
            }),
        });
        Get("api/integrations/n8n/costs", r => new { text = (double?)Billing.Costs["reply_text"], agent = (double?)3, image = (double?)5, transcribe_minute = (double?)2, speech_chars = (double?)1000, speech = (double?)1 });
        Get("api/integrations/n8n/alerts", N8nAlerts);
        Put("api/integrations/n8n/alerts", r =>
        {
            var changes = new JsonObject();
            foreach (var (k, v) in r.B)
                if (k is "fail" or "wait" or "pause" or "summary" or "scope") changes["settings"] = new JsonObject { [k] = v?.DeepClone() };
                else changes[k] = v?.DeepClone();
            r.SetDoc("n8n_alerts", changes);
            return N8nAlerts(r);
        });
        Get("api/integrations/n8n/auto-send", r => new { auto_send = Req.True(r.Doc("n8n")["auto_send"]) });
        Post("api/integrations/n8n/auto-send", r =>
        {
            if (r.Bool("on") && !r.Bool("confirm")) throw new ApiError(400, "confirm_required");
            r.SetDoc("n8n", new JsonObject { ["auto_send"] = r.Bool("on") });
            return new { auto_send = r.Bool("on") };
        });
        Get("api/integrations/n8n/telronex-key", r => new { state = Req.Str(r.Doc("n8n")["key"]) is null ? "none" : "active", api_url = r.Base + "api/v1" });
        Post("api/integrations/n8n/telronex-key/reveal", r => new { key = Req.Str(r.Doc("n8n")["key"]) ?? Req.Str(r.SetDoc("n8n", new JsonObject { ["key"] = "tlx_" + Store.Token() })["key"]) });
        Post("api/integrations/n8n/telronex-key/regenerate", r =>
        {
            if (!r.Bool("confirm")) throw new ApiError(400, "confirm_required");
            return new { key = Req.Str(r.SetDoc("n8n", new JsonObject { ["key"] = "tlx_" + Store.Token() })["key"]) };
        });
        Post("api/integrations/n8n/api-key/reveal", r => new { key = Req.Str(State(r, "n8n")["credentials"]?["api_key"]) ?? throw new ApiError(404, "not_saved") });
        Post("api/integrations/n8n/connect", r =>
        {
            if (!Uri.TryCreate(r.S("base_url"), UriKind.Absolute, out var u)) throw new ApiError(400, "invalid_url");
            Connect(r, "n8n", r.B)["site_info"]!["mode"] = "api";   // connected through its API (the page's N8nApiOn)
            return new { site_info = new { host = u.Host } };
        });
        Post("api/integrations/n8n/workflows", r =>
        {
            var t = N8nTemplates.FirstOrDefault(t => t.Slug == r.S("template"));
            if (t.Slug is null) throw new ApiError(404, "unknown_template");
            var needs = !On(r, "n8n");
            r.Add("n8n_flows", new JsonObject { ["name"] = t.Name, ["template"] = t.Slug, ["fields"] = r.B["fields"]?.DeepClone(), ["active"] = !needs, ["needs_setup"] = needs, ["provider"] = "n8n" });
            return new { flow = new { active = !needs, needs_setup = needs } };
        });
        Post("api/integrations/n8n/workflows/{id}/{act}", r =>
        {
            var f = r.Item("n8n_flows", r["id"]);
            switch (r["act"])
            {
                case "pause": f["active"] = false; break;
                case "resume": f["active"] = true; break;
                case "switch":
                    if (!r.Bool("confirm")) throw new ApiError(400, "confirm_required");
                    f["previous_provider"] = f["provider"]?.DeepClone(); f["provider"] = "telronex"; break;
                default: throw new ApiError(404, "not_found");
            }
            return new { ok = true };
        });
        Post("api/integrations/n8n/workflows/{id}/switch/undo", r =>
        {
            var f = r.Item("n8n_flows", r["id"]);
            if (f["previous_provider"] is null) throw new ApiError(409, "nothing_to_undo");
            f["provider"] = f["previous_provider"]!.DeepClone(); f.Remove("previous_provider");
            return new { ok = true };
        });
        Get("api/integrations/n8n/workflows/{id}/switch", r =>
        {
            var f = r.Item("n8n_flows", r["id"]);
            var p = Req.Str(f["provider"]) ?? "n8n";
            return new
            {
                name = Req.Str(f["name"]) ?? "", provider = p, node = "AI", backup_days = (int?)30, active = Req.True(f["active"]), manual = false, can_undo = f["previous_provider"] is not null,
                changes = p == "telronex" ? [] : new[] { new { node = "AI", from = p, to = "telronex", credential_from = p, credential_to = "telronex" } },
            };
        });
        Del("api/integrations/n8n/workflows/{id}", r => { r.Remove("n8n_flows", r["id"]); return null; });
    }

    static void Disconnect(Req r, string slug)
    {
        var s = State(r, slug);
        s["connected"] = false; s["credentials"] = new JsonObject(); s.Remove("email");
        r.Col("conn_accounts").RemoveAll(a => Req.Str(a["slug"]) == slug);
    }

    // WhatsApp's QR: an address on this server (the phone's side, wa/link/{id}), made anew every 20 s as WhatsApp's
    // are; each is printed, as the headless program shows none (pairing by hand, README).
    static string WaQr(Req r, JsonObject s, string instance = "")
    {
        if (!(Req.When(s["qr_at"]) > DateTime.UtcNow.AddSeconds(-20)))
        {
            var id = Store.Token()[..16];
            Store.Pairs["wa:" + id] = r.Acc.Email + "|" + instance;
            s["qr"] = r.Base + "wa/link/" + id; s["qr_at"] = Store.Now();
            Console.WriteLine($"whatsapp QR for {r.Acc.Email}{(instance.Length > 0 ? " (" + instance + ")" : "")}: {s["qr"]}");
        }
        return "data:image/png;base64," + Convert.ToBase64String(Misc.Qr(Req.Str(s["qr"])!));
    }

    /// <summary>Pairs the number <paramref name="phone"/> with what the QR or code was made for ("email|extra number").</summary>
    static Raw WaPair(Req r, string? made, string phone)
    {
        if (made is null || Crm.Digits(phone).Length < 8) return Html("<p>This code is not known (or no longer), or the phone's number is missing.</p>");
        r.Signed = Store.ByEmail[made.Split('|')[0]];
        foreach (var k in Store.Pairs.Where(p => p.Key.StartsWith("wa:") && p.Value == made).Select(p => p.Key).ToList()) Store.Pairs.Remove(k);
        var n = made.Split('|')[1];
        var s = n.Length > 0 ? r.Item("wa_numbers", n) : Connect(r, "whatsapp", new JsonObject());
        if (n.Length > 0) s["state"] = "open";
        s["phone"] = Crm.Digits(phone); s.Remove("pairing"); s.Remove("qr_at");
        return Html("<p>Linked. You can go back to the app.</p>");
    }

    /// <summary>
    /// The username is built from the bot id at the head of the token, and Telegram is never asked.
    /// Telegram's getMe would answer with the username the bot was registered under, which ends in
    /// "bot", so the two names can differ. A token that does not match the pattern fails with
    /// invalid_token, with no network check at all.
    /// </summary>
    static string BotName(string token)
    {
        var m = System.Text.RegularExpressions.Regex.Match(token.Trim(), @"^(\d{5,}):[\w-]{20,}$");
        if (!m.Success) throw new ApiError(400, "invalid_token");
        return "bot" + m.Groups[1].Value;
    }

    static JsonArray ToPascal(JsonArray a) => new(a.OfType<JsonObject>().Select(o => (JsonNode?)new JsonObject(o.Select(kv => KeyValuePair.Create(char.ToUpperInvariant(kv.Key[0]) + kv.Key[1..], kv.Value?.DeepClone())))).ToArray());
    static Raw Html(string body) => new(System.Text.Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><body style=\"font-family:sans-serif\">" + body), "text/html; charset=utf-8");
}
