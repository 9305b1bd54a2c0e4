using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Panel;

/// <summary>
/// Uma linha do catálogo de países (código, fuso e nome em cada língua).
/// As chaves curtas batem o JSON do recurso.
/// </summary>
public sealed record Country([property: JsonPropertyName("c")] string Code,
                             [property: JsonPropertyName("tz")] string Tz,
                             [property: JsonPropertyName("pt")] string Pt,
                             [property: JsonPropertyName("br")] string Br,
                             [property: JsonPropertyName("en")] string En,
                             [property: JsonPropertyName("es")] string Es)
{
    /// <summary>Nome na língua (inglês por omissão).</summary>
    public string Name(Lang lang) => lang.Code switch
    {
        "pt" => Pt,
        "br" => Br,
        "es" => Es,
        _ => En,
    };
}

/// <summary>
/// Perfil da IA — painel "Meu Perfil": nome, handle, assinatura, idioma,
/// voz, países e catálogos das combos, mais as chamadas ao backend
/// (<c>profile/*</c>, <c>api/handles*</c>, <c>voices/native</c>).
/// </summary>
public sealed class AiProfileService
{
    public AiProfileService(TelronexApi api) => _api = api;

    // --- Identidade de exibição ------------------------------------------

    /// <summary>Nome da IA: sem espaços, no máximo 12 chars.</summary>
    public static string CleanName(string name)
    {
        // Every whitespace char is removed, including inner ones, not just the ends.
        string s = new(name.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // The cut is at 12 UTF-16 chars after removal: "Super Bot Assistente" becomes
        // "SuperBotAssi".
        return s.Length <= 12 ? s : s[..12];
    }

    /// <summary>Handle: só minúsculas, dígitos, <c>_</c> e <c>.</c>, sem o
    /// <c>@</c> inicial.</summary>
    public static string CleanHandle(string handle) => new(handle
        .TrimStart('@').ToLowerInvariant()
        .Where(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '.')
        .ToArray());

    /// <summary>Assinatura de exibição: a texto gravada, ou a derivada do
    /// nome da IA + nome real.</summary>
    public static string SignaturePreview(AiProfileFields p, Func<string, string> text)
    {
        // A saved signature text wins as it is, only trimmed. The AI name and real name are then
        // ignored.
        if (!string.IsNullOrWhiteSpace(p.SignatureText))
        {
            return p.SignatureText.Trim();
        }

        // A blank AI name falls back to "Telronex", so the preview never starts with an empty
        // name.
        string aiName = string.IsNullOrWhiteSpace(p.AiName) ? "Telronex" : p.AiName.Trim();
        string real = (p.RealName ?? "").Trim();
        // Without a real name the short form uses key "ai.sig.s". With one, "ai.sig.j" sits
        // between the AI name and the real name.
        return real.Length == 0
            ? $"- {aiName} {text("ai.sig.s")}"
            : $"- {aiName}, {text("ai.sig.j")} {real}";
    }

    // --- Idioma da fala ----------------------------------------------------

    /// <summary>Código de idioma do teste de voz a partir da língua da
    /// interface (pt-PT por omissão).</summary>
    public static string VoiceTestLang(Lang lang) => lang.Code switch
    {
        "br" => "pt-BR",
        "es" => "es",
        "en" => "en-US",
        _ => "pt-PT",
    };

    /// <summary>
    /// Converte o código de idioma guardado no perfil (pt-BR · es · es-lat ·
    /// en-US · …) no que a API de vozes nativas aceita. Códigos sem mapa
    /// explícito ficam só com a parte antes do primeiro <c>-</c>.
    /// </summary>
    public static string NativeVoiceLang(string code)
    {
        // Trim, lower case and '_' to '-' come first, so "PT_br" becomes "pt-br" and maps to
        // "pt-BR". An unmapped "fr-CA" keeps "fr", and an empty code stays empty.
        string key = code.Trim().ToLowerInvariant().Replace('_', '-');
        return key switch
        {
            "pt" or "pt-pt" => "pt-PT",
            "pt-br" => "pt-BR",
            "en" or "en-us" => "en-US",
            "en-gb" => "en-GB",
            "es" or "es-es" => "es",
            "es-la" or "es-mx" or "es-419" or "es-lat" => "es-lat",
            _ => key.Split('-')[0],            // es-ES → es, fr-CA → fr
        };
    }

    // --- O catálogo de países ---------------------------------------------

    /// <summary>Países do recurso embutido no assembly (carregado uma vez).</summary>
    public static IReadOnlyList<Country> Countries => CountryList.Value;

    /// <summary>Nome do país na língua. <see langword="null"/> se o catálogo não
    /// tiver o código.</summary>
    public static string? CountryName(string? code, Lang lang) => string.IsNullOrEmpty(code)
        ? null
        : Countries.FirstOrDefault(c => c.Code.Equals(code, StringComparison.OrdinalIgnoreCase))?.Name(lang);

    /// <summary>Filtra o catálogo por substring normalizada (sem acento, sem
    /// caixa) ou pelo código exato; sem query, todos. Ordem por nome
    /// normalizado (<see cref="StringComparer.Ordinal"/>).</summary>
    public static IEnumerable<Country> Search(string query, Lang lang)
    {
        // Query and names go through the same Fold, so "sao" matches "São Tomé". Letters with no
        // decomposition, such as 'ø', are kept as they are. An empty or whitespace query folds to
        // "" and keeps every country.
        string q = Fold(query.Trim());
        // Sorting uses the folded name with ordinal comparison, so "Áustria" sorts as "austria"
        // rather than by culture collation. The code match uses the raw trimmed query and ignores
        // case.
        return Countries.OrderBy(c => Fold(c.Name(lang)), StringComparer.Ordinal)
                        .Where(c => q.Length == 0
                            || Fold(c.Name(lang)).Contains(q, StringComparison.Ordinal)
                            || c.Code.Equals(query.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Decompõe em form-D, deita fora os acentos e passa a
    /// minúsculas.</summary>
    private static string Fold(string s) => new(s.Normalize(System.Text.NormalizationForm.FormD)
        .Where(ch => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                     != System.Globalization.UnicodeCategory.NonSpacingMark)
        .Select(char.ToLowerInvariant)
        .ToArray());

    // --- Chamadas de rede ---------------------------------------------------

    /// <summary>GET /profile/me → <see cref="AiProfileMe"/>.</summary>
    public Task<AiProfileMe> ProfileAsync(CancellationToken ct = default) =>
        _api.GetAsync("profile/me", CoreJson.Default.AiProfileMe, ct);

    /// <summary>PUT /profile/me com um só campo.</summary>
    public Task SetAsync(string field, JsonNode? value, CancellationToken ct = default) =>
        _api.PutJsonAsync("profile/me", new JsonObject { [field] = value }, CoreJson.Default.JsonElement, ct);

    /// <summary>GET /profile/agent.</summary>
    public Task<AgentInfo> AgentAsync(CancellationToken ct = default) =>
        _api.GetAsync("profile/agent", CoreJson.Default.AgentInfo, ct);

    // --- Handle público ------------------------------------------------------

    /// <summary>GET /api/handles/me → handles da conta.</summary>
    public Task<Handles> HandlesAsync(CancellationToken ct = default) =>
        _api.GetAsync("api/handles/me", CoreJson.Default.Handles, ct);

    /// <summary>GET /api/handles/check — disponibilidade do handle, com
    /// <paramref name="lang"/> na língua da UI.</summary>
    public Task<HandleCheck> CheckHandleAsync(string handle, Lang lang,
        CancellationToken ct = default) =>
        _api.GetAsync("api/handles/check?lang=" + Strings.Code(lang) + "&h=" + Uri.EscapeDataString(handle),
            CoreJson.Default.HandleCheck, ct);

    /// <summary>POST /api/handles — grava o handle da IA.</summary>
    public Task<HandleSaved> SaveHandleAsync(string handle, Lang lang,
        CancellationToken ct = default) =>
        _api.PostAsync("api/handles", new HandleIn("ai", handle, Strings.Code(lang)),
            CoreJson.Default.HandleIn, CoreJson.Default.HandleSaved, ct);

    /// <summary>POST /api/ui/improve-function → o texto reescrito pelo backend
    /// (aparado; vazio se não vier texto).</summary>
    public async Task<string> ImproveAsync(string kind, string text,
        string agentName, string business, Lang lang, CancellationToken ct = default)
    {
        // Every free-text input is trimmed before sending. The language goes in its Strings.Code
        // form, as in the handle calls.
        ImproveOut r = await _api.PostAsync("api/ui/improve-function", new ImproveIn(
            Strings.Code(lang), text.Trim(), agentName.Trim(), business.Trim(), kind),
            CoreJson.Default.ImproveIn, CoreJson.Default.ImproveOut, ct).ConfigureAwait(false);
        // A response with no text yields "" rather than null.
        return (r.Text ?? "").Trim();
    }

    /// <summary>GET /voices/native?lang= → vozes nativas do idioma.</summary>
    public Task<List<NativeVoice>> NativeVoicesAsync(string lang, CancellationToken ct = default) =>
        _api.GetAsync("voices/native?lang=" + Uri.EscapeDataString(lang),
            CoreJson.Default.ListNativeVoice, ct);

    /// <summary>Testa a voz no idioma da interface
    /// (<see cref="VoiceTestLang"/>); devolve o áudio cru.</summary>
    public Task<byte[]> VoiceTestAsync(string voiceId, Lang lang, CancellationToken ct = default) =>
        _api.PostForBytesAsync("profile/voice-test", new VoiceTestIn(voiceId, VoiceTestLang(lang)),
            CoreJson.Default.VoiceTestIn, ct);

    private readonly TelronexApi _api;

    // --- Catálogos do painel ------------------------------------------------

    /// <summary>Idiomas do combo (code, flag-code, label).</summary>
    public static readonly (string Code, string Flag, string Label)[] Languages =
    [
        ("pt-BR", "br", "PT Brasil"), ("pt-PT", "pt", "PT Portugal"), ("es", "es", "Español"), ("es-lat", "", "🌎 Español Latam"),
        ("en-US", "us", "English US"), ("en-GB", "gb", "English UK"), ("fr", "fr", "Français"), ("it", "it", "Italiano"),
        ("de", "de", "Deutsch"), ("nl", "nl", "Nederlands"), ("ru", "ru", "Русский"), ("zh", "cn", "中文"),
        ("ja", "jp", "日本語"), ("ar", "sa", "العربية"),
    ];

    /// <summary>Gêneros (select).</summary>
    public static readonly string[] Genders = ["male", "female", "neutral"];

    /// <summary>Tons (select).</summary>
    public static readonly string[] Tones = ["formal", "friendly", "casual", "persuasive"];

    /// <summary>Estilos (select).</summary>
    public static readonly string[] Styles = ["short", "conversational", "detailed"];

    /// <summary>O recurso <c>countries.json</c> do assembly, desserializado
    /// uma vez, na primeira consulta.</summary>
    private static readonly Lazy<IReadOnlyList<Country>> CountryList = new(() =>
    {
        using Stream? s = typeof(AiProfileService).Assembly
            .GetManifestResourceStream("Telronex.Core.Content.countries.json");
        // If the resource is missing, Deserialize throws on first access. Under Lazy's default
        // mode that exception is cached and rethrown on every later read of Countries.
        return JsonSerializer.Deserialize(s!, CoreJson.Default.ListCountry)!;
    });
}
