// Stands in for the TELRONEX web API: the one in-memory store (accounts, and per account a collection per kind of thing).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Telronex.Server;

public sealed class Account
{
    public required string Id;
    public required string Email;
    public string Password = "";
    public bool Verified;
    public string? Code;                 // the 6-digit code "mailed" at sign-up / reset / e-mail change
    public string? PendingEmail;
    public string Plan = "free";         // only POST /__test/plan changes it
    public string Lang = "en";
    public JsonObject Profile = new();   // what profile/me and auth/me read
    public readonly Dictionary<string, List<JsonObject>> Cols = new();
    public readonly Dictionary<string, JsonObject> Docs = new();
    public long NextId = 1;

    public List<JsonObject> Col(string kind)
        => Cols.TryGetValue(kind, out var l) ? l : Cols[kind] = new List<JsonObject>();
}

public static class Store
{
    public static readonly object Lock = new();
    public static readonly Dictionary<string, Account> ByEmail = new(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, Account> ByToken = new();
    public static readonly Dictionary<string, string?> Pairs = new();   // auth/pair code -> token once approved
    public static volatile bool Down;    // only POST /__test/down sets it: every other call is dropped, as if unreachable
    static long _users = 1000;
    static JsonObject? _seedData;
    /// <summary>The chat's word filter lists per language ({"en": ["word", ...]}), from the seed's "profanity".</summary>
    public static JsonObject? Profanity;
    // --seed "kits": {slug: {"layout": {...}, "i18n": {...}}}: a kit's layout.json and kit-i18n.json (the kit catalogue, from outside)
    public static readonly Dictionary<string, JsonObject> Kits = new();

    // Kinds whose ids the client reads as strings; every other kind gets numeric ids.
    static readonly HashSet<string> StringIds = new()
    {
        "chats", "dm_threads", "kit_rows", "n8n_flows", "wa_numbers", "tg_bots", "mcp_links", "conn_accounts",
        "newsletters", "notifications", "brain_links", "brain_slots", "brain_forms", "tickets", "products",
    };

    /// <summary>A short public id for a session token (the sessions list never shows the token itself).</summary>
    public static string TokenId(string token) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)))[..12].ToLowerInvariant();
    public static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    public static string SixDigits() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    public static Account Create(string email, string password, string lang)
    {
        var a = new Account { Id = (++_users).ToString(), Email = email, Password = password, Lang = lang };
        a.Profile = new JsonObject
        {
            ["real_name"] = "", ["nome_job"] = "", ["company_name"] = "", ["avatar_url"] = "",
            ["pais"] = "", ["timezone"] = "UTC", ["idioma_principal"] = lang, ["fotos"] = new JsonArray(),
        };
        ByEmail[email] = a;
        if (_seedData is not null) Apply(a, _seedData);
        return a;
    }

    public static JsonObject NewId(Account a, string kind, JsonObject o)
    {
        if (o["id"] is null || o["id"]!.ToString() == "" || o["id"]!.ToString() == "0")
            o["id"] = StringIds.Contains(kind) ? (JsonNode)(kind[..1] + a.NextId++) : a.NextId++;
        o["created_at"] ??= Now();
        return o;
    }

    // --seed file.json: {"accounts":[{"email","password","name","data":{kind:[...]}}], "data":{kind:[...]}}.
    // "data" is given to every account (the seeded ones and each one registered later).
    public static void Seed(string file)
    {
        var root = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        _seedData = root["data"] as JsonObject ?? _seedData;
        Profanity = root["profanity"] as JsonObject ?? Profanity;
        foreach (var (slug, kit) in root["kits"] as JsonObject ?? new JsonObject()) if (kit is JsonObject k) Kits[slug] = (JsonObject)k.DeepClone();
        foreach (var n in root["accounts"]?.AsArray() ?? new JsonArray())
        {
            var email = n!["email"]!.GetValue<string>();
            var a = Create(email, n["password"]?.GetValue<string>() ?? "password", n["lang"]?.GetValue<string>() ?? "en");
            a.Verified = true;
            a.Profile["real_name"] = n["name"]?.GetValue<string>() ?? email.Split('@')[0];
            if (n["data"] is JsonObject own) Apply(a, own);
            Console.WriteLine($"seed: account {email}");
        }
    }

    static void Apply(Account a, JsonObject data)
    {
        foreach (var (kind, items) in data)
        {
            if (kind == "profile" && items is JsonObject p) { foreach (var (k, v) in p) a.Profile[k] = v?.DeepClone(); continue; }
            if (items is JsonObject doc) { a.Docs[kind] = doc.DeepClone().AsObject(); continue; }
            foreach (var it in items?.AsArray() ?? new JsonArray())
                if (it is JsonObject o) a.Col(kind).Add(NewId(a, kind, o.DeepClone().AsObject()));
        }
    }
}
