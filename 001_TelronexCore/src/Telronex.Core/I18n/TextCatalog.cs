using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Telronex.Core.Api;

namespace Telronex.Core.I18n;

/// <summary>
/// Översättningskatalog med cache från <c>/api/i18n/*</c>
/// (se <c>docs/localization-api.md</c>). Kedjan som slutanvändaren ser:
/// server-cache (per-språk-fil, ETag) → lokal diskcache i appens
/// konfigdir → bundlad kod-katalog.
/// </summary>
/// <remarks>
/// Två kataloger med olika cache-ansvar, båda med egen ETag + disk-cache:
/// <list type="bullet">
///   <item><b>Språklistan</b> (<see cref="RefreshLanguagesAsync"/>) — en fil,
///     ladda om vid start och när användaren öppnar väljaren.</item>
///   <item><b>Strängarna</b> (<see cref="RefreshAsync"/>) — en fil per språk,
///     laddas vid start för valt språk och när språket byts.</item>
/// </list>
/// Nyckelnamnen (<c>t.home.title</c> …) är en kod-kontrakt med stabila
/// interpolationsvariabler — de ändras inte per språk och ska därför inte
/// komma från servern.
/// </remarks>
public sealed partial class TextCatalog
{
    /// <summary>
    /// De fyra inbyggda språken. Visar sig i listan direkt vid start innan
    /// <see cref="RefreshLanguagesAsync"/> hunnit köra; kan aldrig bli tom.
    /// </summary>
    public static readonly IReadOnlyList<LangInfo> BuiltIn =
    [
        new("pt", "Português (Portugal)", "Portuguese (Portugal)", "pt-PT", "ltr"),
        new("br", "Português (Brasil)", "Portuguese (Brazil)", "pt-BR", "ltr"),
        new("en", "English", "English", "en-US", "ltr"),
        new("es", "Español", "Spanish", "es-ES", "ltr"),
    ];

    private readonly IReadOnlyDictionary<string, Dictionary<string, string?>> _bundle;
    private readonly string? _dir;
    private readonly HttpClient? _http;
    private readonly Action<string> _log;
    private readonly ConcurrentDictionary<string, Lazy<Texts?>> _texts = new(StringComparer.Ordinal);
    private volatile IReadOnlyList<LangInfo> _languages;
    private string? _languagesETag;

    /// <summary>
    /// <paramref name="bundle"/>: nyckel → (språkkod → text) från kod-
    /// katalogerna.
    /// <paramref name="cacheDir"/> null + <paramref name="baseUri"/> null
    /// stänger av både cachen och nätverket helt (äldre beteende; tester).
    /// </summary>
    public TextCatalog(IReadOnlyDictionary<string, Dictionary<string, string?>> bundle,
        string? cacheDir, Uri? baseUri, string platform = "desktop", string version = "0",
        Action<string>? log = null, HttpMessageHandler? handler = null)
    {
        _bundle = bundle;
        _dir = cacheDir;
        _log = log ?? (_ => { });
        if (baseUri is not null)
        {
            // Decompression is set only on the handler created here. A handler passed in is used
            // as it is.
            var socketsHandler = handler is null
                ? new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All }
                : null;
            _http = new HttpClient(handler ?? socketsHandler!) { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(20) };
            TelronexApi.AppHeaders(_http, platform, version);
        }
        // Only the disk cache is read here, synchronously; the network is first used by
        // RefreshLanguagesAsync.
        _languages = LoadLanguages() ?? BuiltIn;
    }

    /// <summary>Språken i rullgardinen, i servernens ordning (eller inbyggd).</summary>
    public IReadOnlyList<LangInfo> Languages => _languages;

    /// <summary>Metadata för <paramref name="code"/> — från servern eller inbyggd, annars null.</summary>
    public LangInfo Info(string code) =>
        _languages.FirstOrDefault(l => l.Code == code) ?? BuiltIn.FirstOrDefault(l => l.Code == code)!;

    /// <summary>Har vi strängar för <paramref name="code"/> från servern eller disk-cachen?</summary>
    public bool HasTexts(string code) => Of(code) is not null;

    /// <summary>
    /// Strängen för nyckeln i språket: cachad katalog, annars kod-katalogen,
    /// annars engelskan (cachad, sedan kod-katalogen). Kastar
    /// <see cref="KeyNotFoundException"/> om nyckeln inte finns.
    /// </summary>
    public string Get(Lang lang, string key)
    {
        var code = lang.Code;
        // Lookup order: cached strings for the language, then the bundle for the language, then
        // cached English, then bundled English. A bundled text in the own language beats cached
        // English.
        if (Of(code) is { } t && t.Strings.TryGetValue(key, out var hit)) return hit;
        _bundle.TryGetValue(key, out var byLang);
        if (byLang is not null && byLang.TryGetValue(code, out var mine)) return mine!;
        if (code != "en" && Of("en") is { } tEn && tEn.Strings.TryGetValue(key, out var en)) return en;
        if (byLang is not null && byLang.TryGetValue("en", out var engB)) return engB!;
        throw new KeyNotFoundException($"no text '{key}'");
    }

    /// <summary>Har nyckeln någon text i språket (utan fallbacks)? Används för tab-etiketter.</summary>
    public bool Has(Lang lang, string key)
    {
        // Unlike Get, there is no English fallback. A key present only in English gives false
        // here.
        if (_bundle.TryGetValue(key, out var byLang) && byLang.ContainsKey(lang.Code)) return true;
        return Of(lang.Code)?.Strings.ContainsKey(key) == true;
    }

    /// <summary>Katalogens <c>version</c>-fingeravtryck för <paramref name="code"/>, eller null om inga strängar finns alls.</summary>
    public string? Version(string code) => Of(code)?.Version;

    /// <summary>Cachade strängar för språket; null när både disk-cache och nätverk är avstängda.</summary>
    private Texts? Of(string code) => _dir is null && _http is null ? null : _texts.GetOrAdd(code, c => new Lazy<Texts?>(() => LoadTexts(c))).Value;

    /// <summary>
    /// Serverns kod → <see cref="Lang"/>: först de inbyggda språken, sedan
    /// katalogens fält (kod eller locale), annars engelska.
    /// </summary>
    /// <remarks>
    /// Brasilien prövas före Portugal: annars vinner "startsWith" på
    /// <c>pt</c> över <c>pt-br</c>.
    /// </remarks>
    public Lang Parse(string? code)
    {
        // Normalises OS-style tags. For example, "pt_BR.UTF-8" becomes "pt-br", "en_US@euro"
        // becomes "en-us", and null or whitespace becomes "", which maps to En.
        var c = (code ?? "").Trim().ToLowerInvariant().Replace('_', '-').Split('.', '@')[0];
        if (c is "br" or "pt-br") return Lang.Br;
        if (c.StartsWith("pt", StringComparison.Ordinal)) return Lang.Pt;
        if (c.StartsWith("es", StringComparison.Ordinal)) return Lang.Es;
        if (c is "" or "en" || c.StartsWith("en-", StringComparison.Ordinal)) return Lang.En;
        // Okänd kod: matcha mot katalogens fält — kod eller locale, sedan bara basspråket.
        var langs = _languages; // en konsistent snapshot — se _languages-fälten
        foreach (var l in langs)
            if (c == l.Code || c == l.Locale.ToLowerInvariant()) return l.Lang;
        // Falls back to the base language. For example, "fr-ca" matches an entry with code "fr" or
        // locale "fr-FR", and the first such entry in list order wins.
        var b = c.Split('-')[0];
        foreach (var l in langs)
            if (b == l.Code || b == l.Locale.ToLowerInvariant().Split('-')[0]) return l.Lang;
        return Lang.En;
    }

    /// <summary>
    /// Startspråket: OS-språket, annars regionen. Region <c>BR</c> → PT-BR,
    /// Portugal och övriga PALOP (<c>ST AO MZ CV GW TL</c>) → Pt,
    /// spansktalande regioner → Es, resten → En.
    /// </summary>
    public Lang Detect(string? uiLanguage, string? region) =>
        Parse(uiLanguage) is var l && l != Lang.En ? l : (region ?? "").Trim().ToUpperInvariant() switch
        {
            "BR" => Lang.Br,
            "PT" or "ST" or "AO" or "MZ" or "CV" or "GW" or "TL" => Lang.Pt,
            "AR" or "CR" or "PR" or "GT" or "CO" or "BO" or "DO" or "SV" or "CL" or "ES" or "MX"
                or "PE" or "VE" or "EC" or "CU" or "HN" or "PY" or "UY" or "NI" or "PA" or "GQ" => Lang.Es,
            _ => Lang.En,
        };

    // ── Språklistan (languages.json) ──────────────────────────────────────

    /// <summary>
    /// Hämtar språklistan med ETag (samma för alla plattformar). Lyckas
    /// förändringen byts rullgardinens innehåll och listan sparas till disk;
    /// annars behålls den gamla. <c>304</c> behöver listan ingen nedladdning.
    /// </summary>
    public async Task<CatalogResult> RefreshLanguagesAsync(CancellationToken ct = default)
    {
        if (_http is null) return CatalogResult.Failed;
        const string path = "api/i18n/languages";
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, path);
            var etag = _languagesETag;
            // The stored tag is sent verbatim, without header validation, so it goes back exactly
            // as the server gave it.
            if (etag is not null) req.Headers.TryAddWithoutValidation("If-None-Match", etag);
            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (res.StatusCode == HttpStatusCode.NotModified)
            {
                _log($"i18n GET {_http.BaseAddress}{path} 304 (cached list kept, {_languages.Count} languages)");
                return CatalogResult.NotModified;
            }
            if (!res.IsSuccessStatusCode) { _log($"i18n GET {_http.BaseAddress}{path} {(int)res.StatusCode}"); return CatalogResult.Failed; }

            var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var list = ParseLanguages(body);
            // An empty or missing list is rejected before anything is replaced, so the dropdown
            // keeps its previous languages and nothing is written to disk.
            if (list is not { Count: > 0 })
            {
                _log($"i18n GET {_http.BaseAddress}{path} 200 but no languages in it");
                return CatalogResult.Failed;
            }
            // The tag may be null when the server sends none. The next request then goes out
            // without If-None-Match and always downloads the full body.
            var tag = ETagOf(res);

            // The whole list is assigned at once to the volatile field, so readers such as Parse
            // see either the old list or the new one, never a mix.
            _languages = list;
            _languagesETag = tag;
            Save("languages.json", w =>
            {
                w.WriteString("etag", tag);
                w.WriteStartArray("languages");
                foreach (var l in list)
                {
                    w.WriteStartObject();
                    w.WriteString("code", l.Code);
                    w.WriteString("english_name", l.EnglishName);
                    w.WriteString("native_name", l.NativeName);
                    w.WriteString("locale", l.Locale);
                    w.WriteString("dir", l.Dir);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            });
            _log($"i18n GET {_http.BaseAddress}{path} 200 ({string.Join(", ", list.Select(l => l.Code))})");
            return CatalogResult.Updated;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or JsonException)
        {
            _log($"i18n GET {_http.BaseAddress}{path} failed: {ex.Message}");
            return CatalogResult.Failed;
        }
    }

    // ── Strängkatalogen (per språk) ───────────────────────────────────────

    /// <summary>
    /// Hämtar <paramref name="code"/>s katalog (<c>GET /api/i18n/strings?lang=…&amp;client=…</c>).
    /// Skickar klientens gällande <c>ETag</c> som <c>If-None-Match</c> → serverns <c>304</c>
    /// betyder <i>oförändrad</i> (cachen behålls) och en ny katalog sparas med nya
    /// taggen.
    /// </summary>
    public async Task<CatalogResult> RefreshAsync(string code, CancellationToken ct = default)
    {
        if (_http is null || !ValidCode(code)) return CatalogResult.Failed;
        var path = $"api/i18n/strings?lang={Uri.EscapeDataString(code)}&client=desktop";
        try
        {
            var cached = Of(code);
            using var req = new HttpRequestMessage(HttpMethod.Get, path);
            var etag = cached?.ETag;
            if (etag is not null) req.Headers.TryAddWithoutValidation("If-None-Match", etag);

            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // A 304 counts only when a cached catalog exists. Without one no If-None-Match was
            // sent, and a 304 falls through to the non-success branch and returns Failed.
            if (res.StatusCode == HttpStatusCode.NotModified && cached is not null)
            {
                _log($"i18n GET {_http.BaseAddress}{path} 304 (cached catalog kept, {cached.Strings.Count} texts, version {cached.Version})");
                return CatalogResult.NotModified;
            }
            if (!res.IsSuccessStatusCode) { _log($"i18n GET {_http.BaseAddress}{path} {(int)res.StatusCode}"); return CatalogResult.Failed; }

            var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var (strings, version) = ParseStrings(body);
            if (strings is null) { _log($"i18n GET {_http.BaseAddress}{path} 200 but no strings in it"); return CatalogResult.Failed; }
            var tag = ETagOf(res);

            var texts = new Texts(strings, tag, version);
            // The entry is swapped for an already-evaluated Lazy, so later reads see the new
            // strings at once without touching the disk. The old Lazy, even one holding null, is
            // dropped.
            _texts[code] = new Lazy<Texts?>(texts);
            Save($"strings-{code}.json", w =>
            {
                w.WriteString("lang", code);
                w.WriteString("version", texts.Version);
                w.WriteString("etag", texts.ETag);
                w.WriteStartObject("strings");
                foreach (var (k, v) in strings) w.WriteString(k, v);
                w.WriteEndObject();
            });
            _log($"i18n GET {_http.BaseAddress}{path} 200 ({strings.Count} texts, version {version})");
            return CatalogResult.Updated;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or JsonException)
        {
            _log($"i18n GET {_http.BaseAddress}{path} failed: {ex.Message}");
            return CatalogResult.Failed;
        }
    }

    private static string? ETagOf(HttpResponseMessage res)
    {
        // When the typed parse gives nothing, the raw header value is used instead, so a tag the
        // parser does not accept is still stored and sent back.
        var v = res.Headers.ETag?.ToString();
        if (v is null && res.Headers.TryGetValues("ETag", out var vs)) v = vs.FirstOrDefault();
        return v;
    }

    /// <summary>
    /// The code becomes part of a file name, so only lowercase letters, digits and hyphens are
    /// allowed. For example, "pt-br" and "zh-hant" pass, but "PT", "pt_BR" and "../x" fail.
    /// </summary>
    private static bool ValidCode(string code) => CodeRx().IsMatch(code);

    [GeneratedRegex("^[a-z]{2,3}(-[a-z0-9]{2,8})*$")]
    private static partial Regex CodeRx();

    private sealed record Texts(IReadOnlyDictionary<string, string> Strings, string? ETag, string? Version);

    // ── Disk-cache (languages.json + strings-*.json, atomiskt) ────────────

    private IReadOnlyList<LangInfo>? LoadLanguages()
    {
        if (_dir is null) return null;
        try
        {
            var path = Path.Combine(_dir, "languages.json");
            if (!File.Exists(path)) return null;
            var body = File.ReadAllText(path, Encoding.UTF8);
            using var doc = JsonDocument.Parse(body);
            // The tag is taken from the cached file so that the first refresh can send it and get
            // a 304.
            _languagesETag = doc.RootElement.TryGetProperty("etag", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString() : null;
            return ParseLanguages(body);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _log("i18n languages cache: " + ex.Message);
            return null;
        }
    }

    private Texts? LoadTexts(string code)
    {
        if (_dir is null || !ValidCode(code)) return null;
        try
        {
            var path = Path.Combine(_dir, $"strings-{code}.json");
            if (!File.Exists(path)) return null;
            var body = File.ReadAllText(path, Encoding.UTF8);
            var (strings, version) = ParseStrings(body);
            if (strings is null) return null;
            // The ETag is read from the cache file's own root, the same place Save writes it.
            using var doc = JsonDocument.Parse(body);
            var tag = doc.RootElement.TryGetProperty("etag", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
            return new Texts(strings, tag, version);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _log($"i18n {code} cache: {ex.Message}");
            return null;
        }
    }

    /// <summary>Bästa-försök-sparning: felskriven cache gör inget (servern är hämtningsbar igen).</summary>
    private void Save(string name, Action<Utf8JsonWriter> body)
    {
        if (_dir is null) return;
        try
        {
            Directory.CreateDirectory(_dir);
            var path = Path.Combine(_dir, name);
            var tmp = path + ".tmp";
            // Write to a temporary file, then move it over the target, so a reader never sees a
            // half-written cache. The inner using disposes the writer and stream, which flushes
            // and closes the file before the Move.
            using (var fs = File.Create(tmp))
            using (var w = new Utf8JsonWriter(fs, new JsonWriterOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                w.WriteStartObject();
                body(w);
                w.WriteEndObject();
            }
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log($"i18n cache {name}: {ex.Message}");
        }
    }

    /// <summary>Parsar <c>{languages:[{code,english_name,native_name,locale,dir}]}</c>. Ogiltiga och dubblerade koder hoppas över.</summary>
    internal static List<LangInfo>? ParseLanguages(string body)
    {
        using var doc = JsonDocument.Parse(body);
        if (!doc.RootElement.TryGetProperty("languages", out var arr) || arr.ValueKind != JsonValueKind.Array) return null;
        var list = new List<LangInfo>();
        foreach (var el in arr.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object) continue;
            var code = Str(el, "code")?.Trim().ToLowerInvariant();
            // Codes are trimmed and lowercased before validation. Within one response the first
            // entry with a given code wins and later duplicates are skipped.
            if (code is null || !ValidCode(code) || list.Any(x => x.Code == code)) continue;
            // The native name falls back to english_name and then to the code, and the English
            // name falls back to the native name. Locale falls back to the code, and dir falls
            // back to "ltr".
            var native = Str(el, "native_name") is { Length: > 0 } n ? n : (Str(el, "english_name") ?? code);
            list.Add(new LangInfo(
                code,
                native,
                Str(el, "english_name") ?? native,
                Str(el, "locale") is { Length: > 0 } l ? l : code,
                Str(el, "dir") ?? "ltr"));
        }
        return list;
    }

    /// <summary>Parsar <c>{lang,version,strings:{…}}</c>; endast strängvärden tas med.</summary>
    private static (Dictionary<string, string>? strings, string? version) ParseStrings(string body)
    {
        using var doc = JsonDocument.Parse(body);
        if (doc.RootElement.ValueKind != JsonValueKind.Object ||
            !doc.RootElement.TryGetProperty("strings", out var arr) || arr.ValueKind != JsonValueKind.Object)
            return (null, null);

        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var p in arr.EnumerateObject())
        {
            // Numbers, nulls and nested values are skipped. If a name repeats, the later value
            // overwrites the earlier one.
            if (p.Value.ValueKind != JsonValueKind.String) continue;
            dict[p.Name] = p.Value.GetString()!;
        }
        return (dict, Str(doc.RootElement, "version"));
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
