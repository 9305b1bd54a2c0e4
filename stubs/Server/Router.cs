// Stands in for the TELRONEX web API: the request context, a small route table and the generic list/get/create/update/delete.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Telronex.Server;

/// <summary>Any handler may throw this: the status with {"detail": detail}.</summary>
public sealed class ApiError(int status, string detail) : Exception(detail)
{
    public int Status { get; } = status;
}

public sealed record Upload(string Field, string Name, string Type, byte[] Data);
public sealed record Raw(byte[] Data, string Type, int Status = 200);
public sealed record Status(int Code, object? Body = null);

public sealed class Req
{
    public required HttpContext Http;
    public JsonObject B = new();          // the JSON body (or the form fields of a multipart body)
    public JsonNode? Body;                // the body as sent (an array for the few calls that send one)
    public List<Upload> Files = new();
    public Dictionary<string, string> P = new();
    internal Account? Signed;

    public Account Acc => Signed ?? throw new ApiError(401, "not_authenticated");
    public string Base => $"{Http.Request.Scheme}://{Http.Request.Host}/";
    [System.Runtime.CompilerServices.IndexerName("Param")]
    public string this[string param] => P.TryGetValue(param, out var v) ? v : "";

    public string Q(string n, string d = "") => Http.Request.Query.TryGetValue(n, out var v) && v.Count > 0 ? v[0] ?? d : d;
    public int QI(string n, int d) => int.TryParse(Q(n), out var i) ? i : d;
    public string S(string n, string d = "") => Str(B[n]) ?? d;
    public bool Bool(string n, bool d = false) => B[n] is JsonValue v ? (v.TryGetValue<bool>(out var b) ? b : v.ToString() is "1" or "true" or "on") : d;
    /// <summary>A flag as stored: true, 1, "1", "true" or "on".</summary>
    public static bool True(JsonNode? n, bool d = false) => n is JsonValue v ? (v.TryGetValue<bool>(out var b) ? b : v.ToString() is "1" or "true" or "on") : d;
    public static string? Str(JsonNode? n) => n is null ? null : n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n.ToJsonString();

    // ---- the generic collection verbs -------------------------------------------------------
    public List<JsonObject> Col(string kind) => Acc.Col(kind);
    public JsonArray List(string kind) => Arr(Col(kind));
    public JsonObject? Find(string kind, string id) => Col(kind).FirstOrDefault(o => Str(o["id"]) == id);
    public JsonObject Item(string kind, string id) => Find(kind, id) ?? throw new ApiError(404, "not_found");
    public JsonObject Add(string kind, JsonObject? o = null)
    {
        var item = Store.NewId(Acc, kind, (o ?? B).DeepClone().AsObject());
        Col(kind).Insert(0, item);
        return item;
    }
    public JsonObject Update(string kind, string id, JsonObject? changes = null)
    {
        var item = Item(kind, id);
        Merge(item, changes ?? B);
        item["updated_at"] = Store.Now();
        return item;
    }
    public void Remove(string kind, string id)
    {
        if (Col(kind).RemoveAll(o => Str(o["id"]) == id) == 0) throw new ApiError(404, "not_found");
    }
    /// <summary>A settings document: the stored one over its defaults.</summary>
    public JsonObject Doc(string name, JsonObject? defaults = null)
    {
        var d = (defaults ?? new JsonObject()).DeepClone().AsObject();
        if (Acc.Docs.TryGetValue(name, out var kept)) Merge(d, kept);
        return d;
    }
    public JsonObject SetDoc(string name, JsonObject? changes = null, JsonObject? defaults = null)
    {
        if (!Acc.Docs.TryGetValue(name, out var kept)) Acc.Docs[name] = kept = new JsonObject();
        Merge(kept, changes ?? B);
        return Doc(name, defaults);
    }

    // ---- helpers ---------------------------------------------------------------------------
    public static void Merge(JsonObject into, JsonObject from)
    {
        foreach (var (k, v) in from)
        {
            if (v is JsonObject o && into[k] is JsonObject inner) Merge(inner, o);
            else into[k] = v?.DeepClone();
        }
    }
    public static JsonArray Arr(IEnumerable<JsonNode?> items) => new(items.Select(i => i?.DeepClone()).ToArray());
    /// <summary>Text search over every value of an item.</summary>
    public static bool Has(JsonObject o, string q) => q == "" || o.ToJsonString().Contains(q, StringComparison.OrdinalIgnoreCase);
    public static bool Is(JsonObject o, string field, string want) => want == "" || string.Equals(Str(o[field]), want, StringComparison.OrdinalIgnoreCase);
    public static DateTime? When(JsonNode? n) => DateTime.TryParse(Str(n), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;
    public static double Num(JsonNode? n) => n is JsonValue v && (v.TryGetValue<double>(out var d) || double.TryParse(v.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) ? d : 0;

    /// <summary>One page of a list: the items plus total, page, page_size and pages.</summary>
    public JsonObject Page(IEnumerable<JsonObject> all, int size = 20, string itemsKey = "items")
    {
        var list = all.ToList();
        var page = Math.Max(1, QI("page", 1));
        size = Math.Max(1, QI("page_size", size));
        return new JsonObject
        {
            [itemsKey] = Arr(list.Skip((page - 1) * size).Take(size)),
            ["total"] = list.Count, ["page"] = page, ["page_size"] = size,
            ["pages"] = Math.Max(1, (list.Count + size - 1) / size),
        };
    }

    /// <summary>Keeps an uploaded file so its URL answers with its bytes; returns the URL path.</summary>
    public string Keep(Upload f, string folder)
    {
        var path = $"uploads/{Acc.Id}/{(folder.Length > 0 ? folder + "/" : "")}{Store.Token()[..8]}-{Safe(f.Name)}";
        lock (Blobs) Blobs[path] = new Raw(f.Data, f.Type);
        return path;
    }
    public static string Safe(string name) => new(name.Select(c => char.IsLetterOrDigit(c) || c is '.' or '-' or '_' ? c : '_').ToArray());
    public static readonly Dictionary<string, Raw> Blobs = new();
}

public static class Routes
{
    sealed record Route(string Verb, string[] Segs, Func<Req, object?> Handler, bool Public);
    static readonly List<Route> All = new();

    public static void Get(string p, Func<Req, object?> h, bool pub = false) => Add("GET", p, h, pub);
    public static void Post(string p, Func<Req, object?> h, bool pub = false) => Add("POST", p, h, pub);
    public static void Put(string p, Func<Req, object?> h, bool pub = false) => Add("PUT", p, h, pub);
    public static void Patch(string p, Func<Req, object?> h, bool pub = false) => Add("PATCH", p, h, pub);
    public static void Del(string p, Func<Req, object?> h, bool pub = false) => Add("DELETE", p, h, pub);
    public static void Add(string verbs, string p, Func<Req, object?> h, bool pub = false)
    {
        foreach (var v in verbs.Split(' '))
            All.Add(new Route(v, p.Trim('/').Split('/'), h, pub));
    }

    /// <summary>Plain collection routes: GET list (wrapped under `wrap`, or a bare array when null), POST, GET/PUT/PATCH/DELETE one.</summary>
    public static void Crud(string path, string kind, string? wrap = "items")
    {
        Get(path, r => wrap is null ? r.List(kind) : new JsonObject { [wrap] = r.List(kind), ["total"] = r.Col(kind).Count });
        Post(path, r => r.Add(kind));
        Get(path + "/{id}", r => r.Item(kind, r["id"]));
        Add("PUT PATCH", path + "/{id}", r => r.Update(kind, r["id"]));
        Del(path + "/{id}", r => { r.Remove(kind, r["id"]); return null; });
    }

    static (Route? route, Dictionary<string, string> p) Match(string verb, string path)
    {
        var segs = path.Trim('/').Split('/');
        Route? best = null; var bestScore = -1; Dictionary<string, string> bestP = new();
        foreach (var r in All)
        {
            if (r.Verb != verb) continue;
            var p = new Dictionary<string, string>(); var score = 0; var ok = true;
            for (var i = 0; i < r.Segs.Length && ok; i++)
            {
                var s = r.Segs[i];
                if (s.StartsWith("{*")) { p[s[2..^1]] = string.Join('/', segs.Skip(i)); ok = segs.Length > i; goto done; }
                if (i >= segs.Length) { ok = false; break; }
                if (s.StartsWith('{')) p[s[1..^1]] = Uri.UnescapeDataString(segs[i]);
                else if (s == segs[i]) score += 1 << Math.Max(0, 16 - i); // earlier literals weigh more
                else ok = false;
            }
            ok &= r.Segs.Length == segs.Length;
            done:
            if (ok && score > bestScore) { best = r; bestScore = score; bestP = p; }
        }
        return (best, bestP);
    }

    static readonly JsonSerializerOptions Json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static async Task Dispatch(HttpContext http)
    {
        var verb = http.Request.Method;
        var path = http.Request.Path.Value?.Trim('/') ?? "";
        var req = new Req { Http = http };
        var auth = http.Request.Headers.Authorization.ToString();
        if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            lock (Store.Lock) Store.ByToken.TryGetValue(auth[7..].Trim(), out req.Signed);
        object? result;
        try
        {
            await ReadBody(http, req);
            Raw? blob = null;
            lock (Req.Blobs) if (verb == "GET") Req.Blobs.TryGetValue(path, out blob);
            if (blob is not null) { await Write(http, blob); return; }
            var (route, p) = Match(verb, path);
            req.P = p;
            if (route is null) Console.WriteLine($"unmapped: {verb} /{path}");
            if (route is { Public: false } || route is null) _ = req.Acc;
            lock (Store.Lock) result = route is null ? Fallback(req, verb, path) : route.Handler(req);
        }
        catch (ApiError e) { result = new Status(e.Status, new { detail = e.Message }); }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or KeyNotFoundException or NullReferenceException)
        {
            Console.WriteLine($"error: {verb} /{path}: {e.Message}");
            result = new Status(400, new { detail = e.Message });
        }
        await Write(http, result);
    }

    // Any path with no route of its own: a settings document per path (GET reads it, PUT/POST/PATCH merge into it).
    static object? Fallback(Req r, string verb, string path)
    {
        if (verb == "DELETE") { r.Acc.Docs.Remove(path); return null; }
        return verb == "GET" ? r.Doc(path) : r.SetDoc(path);
    }

    static async Task ReadBody(HttpContext http, Req req)
    {
        var type = http.Request.ContentType ?? "";
        if (type.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) || http.Request.HasFormContentType)
        {
            var form = await http.Request.ReadFormAsync();
            foreach (var (k, v) in form) req.B[k] = v.ToString();
            foreach (var f in form.Files)
            {
                using var ms = new MemoryStream();
                await f.CopyToAsync(ms);
                req.Files.Add(new Upload(f.Name, f.FileName, f.ContentType ?? "application/octet-stream", ms.ToArray()));
            }
            return;
        }
        using var reader = new StreamReader(http.Request.Body, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return;
        req.Body = JsonNode.Parse(text);
        if (req.Body is JsonObject o) req.B = o;
    }

    public static async Task Write(HttpContext http, object? result)
    {
        switch (result)
        {
            case Raw raw:
                http.Response.StatusCode = raw.Status;
                http.Response.ContentType = raw.Type;
                await http.Response.Body.WriteAsync(raw.Data);
                return;
            case Status s:
                http.Response.StatusCode = s.Code;
                if (s.Code == 204 || s.Code == 304) return;
                await WriteJson(http, s.Body ?? new JsonObject());
                return;
            default:
                await WriteJson(http, result ?? new JsonObject());
                return;
        }
    }

    static Task WriteJson(HttpContext http, object body)
    {
        http.Response.ContentType = "application/json; charset=utf-8";
        return http.Response.WriteAsync(body is JsonNode n ? n.ToJsonString(Json) : JsonSerializer.Serialize(body, Json));
    }
}
