using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Connectors;

/// <summary>
/// A integração do WhatsApp: a ligação do número, as regras, o widget e o Shopify.
/// </summary>
public sealed partial class ConnectorsService
{
    /// <summary>
    /// Estado da ligação do WhatsApp (<c>GET evolution/status</c>).
    /// </summary>
    public Task<WhatsAppState> WhatsAppAsync(CancellationToken ct = default)
        // O carimbo de tempo evita respostas em cache.
        => _api.GetAsync("evolution/status?_=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ConnJson.Default.WhatsAppState, ct);

    /// <summary>
    /// Pede um código de emparelhamento para <paramref name="number"/> (só dígitos, com o
    /// indicativo).
    /// </summary>
    public async Task<string> PairingCodeAsync(string number, CancellationToken ct = default)
    {
        // The number should come from PairNumber: digits only, country code included, no plus
        // sign. The returned code then goes through PrettyCode, which leaves any code that is not
        // exactly 8 characters unchanged.
        var o = await _api.PostJsonAsync("evolution/pairing-code",
            new JsonObject { ["phone"] = number }, ConnJson.Default.PairingOut, ct).ConfigureAwait(false);
        return PrettyCode(o.PairingCode);
    }

    /// <summary>
    /// O código de emparelhamento atual (<c>GET evolution/pairing-code-current</c>).
    /// </summary>
    public async Task<string> PairingCodeCurrentAsync(CancellationToken ct = default)
    {
        // This reads the same PairingOut shape as the POST above, so both paths format the code
        // the same way.
        var o = await _api.GetAsync("evolution/pairing-code-current", ConnJson.Default.PairingOut, ct).ConfigureAwait(false);
        return PrettyCode(o.PairingCode);
    }

    /// <summary>Um código de 8 caracteres em dois grupos de quatro; o resto passa sem tocar.</summary>
    public static string? PrettyCode(string? code)
        => code is { Length: 8 } ? code[..4] + "-" + code[4..] : code;

    /// <summary>
    /// Telemóvel a emparelhar no formato que a API pede: só dígitos, com o indicativo.
    /// Rejeita (<c>null</c>) o que tiver menos de 10 dígitos.
    /// </summary>
    public static string? PairNumber(string typed, string countryCode)
    {
        // The '+' is kept for now so the checks below can see a leading '+'. A '+' anywhere else
        // survives this step and is removed later. char.IsDigit also accepts digits from other
        // scripts, not just 0-9.
        var digits = new string(typed.Trim().Where(c => char.IsDigit(c) || c == '+').ToArray());
        string full;
        // A leading '+' or "00" marks the number as already international. Only that marker is
        // dropped, and the rest is taken as the full number.
        if (digits.StartsWith('+')) full = digits[1..];
        else if (digits.StartsWith("00", StringComparison.Ordinal)) full = digits[2..];
        else
        {
            // Sem indicativo: tiram-se os zeros do prefixo nacional e junta-se o do país.
            var d = digits.TrimStart('0');
            // With countryCode "351", typing "912 345 678" gives "351912345678". Typing
            // "351912345678" without a plus is kept as it is. The length guard stops a short
            // national number that only happens to start with the country digits from being taken
            // as already prefixed. For example, with code "44", "44123" becomes "4444123".
            full = countryCode.Length > 0 && d.StartsWith(countryCode, StringComparison.Ordinal)
                && d.Length >= countryCode.Length + 6
                ? d
                : countryCode + d;
        }
        // This removes any '+' left in the middle, so the result holds digits only.
        full = new string(full.Where(char.IsDigit).ToArray());
        // Anything under 10 digits is rejected. For example, "+12345" becomes "12345" and then
        // null.
        return full.Length >= 10 ? full : null;
    }

    /// <summary>Desligar o WhatsApp.</summary>
    public Task WhatsAppDisconnectAsync(CancellationToken ct = default)
        => _api.PostJsonAsync("evolution/disconnect", new JsonObject(), ConnJson.Default.JsonElement, ct);

    /// <summary>
    /// As regras do canal tiradas do perfil (<c>GET profile/me</c>); sem perfil, todas vazias.
    /// </summary>
    public async Task<ChannelRules> RulesAsync(CancellationToken ct = default)
    {
        var p = await _api.GetAsync("profile/me", ConnJson.Default.ChannelRulesOut, ct).ConfigureAwait(false);
        // Ten nulls, one for every position of ChannelRules, so a missing profile reads as no
        // rules at all.
        return p.Profile ?? new ChannelRules(null, null, null, null, null, null, null, null, null, null);
    }

    /// <summary>O limite escrito pelo utilizador, entre 3 e 500; 15 quando não é número.</summary>
    /// <param name="typed">O que o utilizador escreveu.</param>
    public static int SpamLimit(string typed)
        => int.TryParse(typed, out var n) ? Math.Clamp(n, 3, 500) : 15;
    /// <summary>O token do widget do site (<c>GET widget/token</c>).</summary>
    public async Task<string> WidgetTokenAsync(CancellationToken ct = default)
    {
        // Either field name is accepted. When neither is present the result is an empty string,
        // not null.
        var t = await _api.GetAsync("widget/token", ConnJson.Default.WidgetTokenOut, ct).ConfigureAwait(false);
        return t.Token ?? t.WidgetToken ?? "";
    }

    /// <summary>O snippet do widget a colar no site, com o token.</summary>
    public static string Snippet(string token)
        => "<script src=\"" + TelronexApi.Web + "static/telronex-widget.js\" data-token=\"" + token + "\" async></script>";

    /// <summary>Gera um token novo do widget (<c>POST widget/token/regenerate</c>); o antigo deixa de valer.</summary>
    public Task RegenerateWidgetTokenAsync(CancellationToken ct = default)
        => _api.PostJsonAsync("widget/token/regenerate", new JsonObject(), ConnJson.Default.JsonElement, ct);

    /// <summary>
    /// A aparência do widget (<c>GET widget/style</c>): posição, tema, cor, arrastar e botão.
    /// O que faltar fica com o padrão (direita, claro, #5b57e0, arrastável, pílula).
    /// </summary>
    public async Task<WidgetStyle> WidgetStyleAsync(CancellationToken ct = default)
    {
        // Each missing field falls back on its own to this default. ShopifyLookAsync builds the
        // same default, so change both together.
        var raw = (await _api.GetAsync("widget/style", ConnJson.Default.WidgetStyleOut, ct).ConfigureAwait(false)).Style;
        var def = new WidgetStyle("right", "light", "#5b57e0", true, "pill");
        return raw is null ? def
            : new WidgetStyle(raw.Position ?? def.Position, raw.Theme ?? def.Theme, raw.Accent ?? def.Accent,
                raw.Drag ?? def.Drag, raw.Launcher ?? def.Launcher);
    }

    /// <summary>Grava a aparência (<c>PUT widget/style</c> com {position, theme, accent, drag,
    /// launcher}).</summary>
    public Task SaveWidgetStyleAsync(WidgetStyle s, CancellationToken ct = default)
        => _api.PutJsonAsync("widget/style", new JsonObject
        {
            ["position"] = s.Position,
            ["theme"] = s.Theme,
            ["accent"] = s.Accent,
            ["drag"] = s.Drag,
            ["launcher"] = s.Launcher,
        }, ConnJson.Default.JsonElement, ct);

    /// <summary>
    /// Os dados que o widget pede ao visitante antes da conversa (<c>GET widget/collect</c>);
    /// nada quando não há.
    /// </summary>
    public async Task<VisitorCollect> CollectAsync(CancellationToken ct = default)
    {
        // With no collect object, all three fields are off. This differs from the Shopify look,
        // where they default to on.
        var c = await _api.GetAsync("widget/collect", ConnJson.Default.VisitorCollectOut, ct).ConfigureAwait(false);
        return c.Collect ?? new VisitorCollect(false, false, false);
    }

    /// <summary>Grava o que o widget pede ao visitante (<c>PUT widget/collect</c>).</summary>
    public Task SaveCollectAsync(VisitorCollect c, CancellationToken ct = default)
        => _api.PutJsonAsync("widget/collect", new JsonObject
        {
            ["name"] = c.Name,
            ["email"] = c.Email,
            ["phone"] = c.Phone,
        }, ConnJson.Default.JsonElement, ct);

    /// <summary>
    /// A aparência do widget na loja Shopify (<c>GET widget/shopify-settings</c>): estilo,
    /// se pergunta antes de começar e que campos pede.
    /// </summary>
    public async Task<(WidgetStyle Style, bool AskFirst, VisitorCollect Fields)> ShopifyLookAsync(CancellationToken ct = default)
    {
        // This is read as a raw JsonElement and picked apart with Ds/Db, so missing or wrongly
        // typed fields fall back instead of failing the whole read.
        var j = await _api.GetAsync("widget/shopify-settings", ConnJson.Default.JsonElement, ct).ConfigureAwait(false);
        // This repeats the default of WidgetStyleAsync. Drag defaults to true in the Ds/Db calls
        // below as well.
        var def = new WidgetStyle("right", "light", "#5b57e0", true, "pill");
        // default(JsonElement) has ValueKind Undefined, so Ds/Db return their fallback for every
        // field when "style" or "collect" is absent.
        var st = j.ValueKind == JsonValueKind.Object && j.TryGetProperty("style", out var s) ? s : default;
        var col = j.ValueKind == JsonValueKind.Object && j.TryGetProperty("collect", out var c) ? c : default;
        // Here ask-first defaults to off while the three fields default to on. This is the
        // opposite of CollectAsync's all-off default.
        return (
            new WidgetStyle(Ds(st, "position", def.Position), Ds(st, "theme", def.Theme),
                Ds(st, "accent", def.Accent), Db(st, "drag", true), Ds(st, "launcher", def.Launcher)),
            Db(col, "on", false),
            new VisitorCollect(Db(col, "name", true), Db(col, "email", true), Db(col, "phone", true))
        );
    }

    /// <summary>Grava a aparência do widget da Shopify (<c>PUT widget/shopify-settings</c>,
    /// <c>{style, collect}</c>).</summary>
    public Task SaveShopifyLookAsync(WidgetStyle s, bool askFirst, VisitorCollect f, CancellationToken ct = default)
        => _api.PutJsonAsync("widget/shopify-settings", new JsonObject
        {
            ["style"] = new JsonObject
            {
                ["position"] = s.Position,
                ["theme"] = s.Theme,
                ["accent"] = s.Accent,
                ["drag"] = s.Drag,
                ["launcher"] = s.Launcher,
            },
            ["collect"] = new JsonObject
            {
                ["on"] = askFirst,
                ["name"] = f.Name,
                ["email"] = f.Email,
                ["phone"] = f.Phone,
            },
        }, ConnJson.Default.JsonElement, ct);

    /// <summary>
    /// The fallback is used unless o is an object holding k as a JSON string. A number, a bool or
    /// null under k counts as missing.
    /// </summary>
    internal static string Ds(JsonElement o, string k, string f)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? f) : f;

    /// <summary>
    /// Only JSON true/false count. A string such as "true" or a number gives the fallback.
    /// </summary>
    internal static bool Db(JsonElement o, string k, bool f)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v)
            && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : f;

    /// <summary>Como o assistente do widget se apresenta: nome, negócio, género e foto.</summary>
    public sealed record WidgetInfo(
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("business")] string? Business,
        [property: JsonPropertyName("gender")] string? Gender,
        [property: JsonPropertyName("avatar")] string? Avatar);

    /// <summary>
    /// Como o widget se apresenta (<c>GET widget/api/{token}/info</c>): nome, negócio, género e
    /// foto. Os textos no idioma saem de <see cref="WidgetTexts(WidgetInfo, Lang)"/>.
    /// </summary>
    /// <param name="token">O token do widget da conta.</param>
    /// <param name="lang">O idioma da interface.</param>
    public async Task<WidgetInfo> WidgetInfoAsync(string token, Lang lang, CancellationToken ct = default)
    {
        // The token is escaped because it is part of the path. The language goes in as the code
        // Strings.Code gives.
        var j = await _api.GetAsync(
            $"widget/api/{E(token)}/info?lang={Strings.Code(lang)}", ConnMoreJson.Default.JsonElement, ct).ConfigureAwait(false);
        // Any value that is not a string becomes null, so WidgetTexts applies its defaults to it.
        static string? S(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        return new WidgetInfo(S(j, "name"), S(j, "business"), S(j, "gender"), S(j, "avatar"));
    }

    /// <summary>
    /// Os três textos do widget: "{n}" o nome, "{b}" o negócio (o nome quando não o há),
    /// "{art}" o "o/a" do género.
    /// </summary>
    public static (string Talk, string AiOf, string Hello) WidgetTexts(WidgetInfo info, Lang lang)
    {
        // A null or empty name becomes the fixed default name. That name also feeds biz below.
        var name = string.IsNullOrEmpty(info.Name) ? "TELRONEX" : info.Name;
        // With no business, the name is used, which may be the default name.
        var biz = string.IsNullOrEmpty(info.Business) ? name : info.Business;
        // Any gender other than exactly "male", including null and unknown values, gives "a".
        var art = info.Gender == "male" ? "o" : "a";
        // Placeholders are replaced in this order. A name that itself contains "{b}" or "{art}"
        // has those replaced as well.
        string F(string key) => Strings.Get(lang, key).Replace("{n}", name).Replace("{b}", biz).Replace("{art}", art);
        return (F("conn.wv_talk"), F("conn.wv_aiof"), F("conn.wv_hello"));
    }

    /// <summary>
    /// Deteta o site onde instalar o widget (<c>GET widget/detect</c>).
    /// </summary>
    public Task<WidgetDetect> WidgetDetectAsync(string url, CancellationToken ct = default)
        => _api.GetAsync("widget/detect?url=" + Uri.EscapeDataString(url.Trim()), WidgetSetupJson.Default.WidgetDetect, ct);

    /// <summary>
    /// Pede a instalação do widget num site (<c>POST widget/install-request</c>).
    /// </summary>
    public Task<WidgetInstallOut> WidgetInstallAsync(WidgetInstallIn r, CancellationToken ct = default)
        => _api.PostJsonAsync("widget/install-request", new JsonObject
        {
            ["method"] = r.Method,
            ["host"] = r.Host.Trim(),
            ["port"] = r.Port,
            ["user"] = r.User.Trim(),
            ["password"] = r.Password,
            ["path"] = r.Path.Trim(),
            ["site_url"] = r.SiteUrl.Trim(),
        }, WidgetSetupJson.Default.WidgetInstallOut, ct);

    /// <summary>
    /// Como vai a instalação (<c>GET widget/install-progress</c>).
    /// </summary>
    public Task<WidgetInstallProgress> WidgetInstallProgressAsync(CancellationToken ct = default)
        => _api.GetAsync("widget/install-progress", WidgetSetupJson.Default.WidgetInstallProgress, ct);

    /// <summary>Se o widget está ativo no site (ativo salvo indicação contrária do servidor).</summary>
    public async Task<bool> WidgetActiveAsync(CancellationToken ct = default)
        => (await _api.GetAsync("widget/active", WidgetSetupJson.Default.WidgetActiveOut, ct).ConfigureAwait(false)).Active != false;

    /// <summary>Desativar / reativar o widget no site (<c>PUT widget/active</c>); true once saved.</summary>
    public async Task<bool> SetWidgetActiveAsync(bool active, CancellationToken ct = default)
    {
        // The response body is ignored. The method returns true once the PUT call completes
        // without throwing.
        await _api.PutJsonAsync("widget/active", new JsonObject { ["active"] = active }, WidgetSetupJson.Default.JsonElement, ct).ConfigureAwait(false);
        return true;
    }

}
