using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Telronex.Core.Api;

namespace Telronex.Core.Panel;

/// <summary>
/// Extras da IA (paridade com <c>panel/app/ai/_extras.py</c>): avatar da
/// atendente, perfil do agente e voz (gating Free/tier + TTS do employee).
/// </summary>
public sealed class AiExtrasService
{
    /// <summary>Avatar oficial padrão (paridade <c>OFFICIAL_PHOTO</c>).</summary>
    public static readonly Uri Official = new(TelronexApi.BaseUri, "static/telronex_avatar.png?v=20260927");

    /// <summary>Área da pré-visualização (px CSS) — igual ao <c>#ai-crop-view</c>.</summary>
    public const double CropView = 240d;

    /// <summary>Tamanho de saída do JPEG enviado (paridade <c>PHOTO_OUT_W/H</c>).</summary>
    public const int CropOut = 512;

    private readonly TelronexApi api;
    private readonly Func<string?> token;
    private readonly string platform;
    private readonly string version;

    public AiExtrasService(TelronexApi api, Func<string?> token, string platform, string version)
    {
        this.api = api;
        this.token = token;
        this.platform = platform;
        this.version = version;
    }

    /// <summary><c>GET api/ui/avatar-gallery</c> — catálogo ilustrado.</summary>
    public Task<AvatarGallery?> GalleryAsync(CancellationToken ct = default) =>
        this.api.GetAsync("api/ui/avatar-gallery", AiExtrasJson.Default.AvatarGallery!, ct);

    /// <summary>
    /// <c>POST api/ui/avatar-pick</c> → URL (FALHA RUIDOSA, paridade
    /// <c>api_pick</c>: não engole erro — o painel precisa mostrar a mensagem).
    /// </summary>
    public async Task<string?> PickAsync(string id, CancellationToken ct = default)
    {
        // A null response gives null, but HTTP errors from PostJsonAsync are not caught here.
        var r = await this.api.PostJsonAsync(
            "api/ui/avatar-pick",
            new JsonObject { ["id"] = id },
            AiExtrasJson.Default.AvatarSaved!,
            ct).ConfigureAwait(false);
        return r?.Url;
    }

    /// <summary>
    /// <c>POST api/ui/avatar</c> — sobe o recorte já em JPEG (o cliente
    /// recorta antes). URL ou null.
    /// </summary>
    public async Task<string?> UploadAsync(byte[] jpeg, CancellationToken ct = default)
    {
        var r = await this.api.PostJsonAsync(
            "api/ui/avatar",
            new JsonObject { ["image_b64"] = Convert.ToBase64String(jpeg) },
            AiExtrasJson.Default.AvatarSaved!,
            ct).ConfigureAwait(false);
        return r?.Url;
    }

    /// <summary><c>DELETE api/ui/avatar</c>.</summary>
    public Task RemoveAsync(CancellationToken ct = default) => this.api.DeleteAsync("api/ui/avatar", ct);

    /// <summary>URL embutida HOJE = foto da atendente (com bust de
    /// cache da janela de 60s, paridade <c>aiPhotoOf</c>).</summary>
    public static Uri PhotoOf(string userId) =>
        new(TelronexApi.BaseUri, $"static/avatars/{userId}.jpg?v={DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60}");

    /// <summary>URL com token novo a cada chamada — sem ele a imagem
    /// anterior pode vir do cache.</summary>
    public static Uri Fresh(string url) =>
        new(TelronexApi.BaseUri, url + (url.Contains('?') ? "&v=" : "?v=") +
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>Corte/zoom (paridade <c>cropUpdate</c>): imagem coberta
    /// mantendo o aspecto, pan com clamp, 1-4×. Retorna (W,H,X,Y,x,y).</summary>
    public static (double W, double H, double X, double Y, double X2, double Y2) Crop(
        double imgW, double imgH, double zoom, double x, double y)
    {
        // Cover scale: the larger ratio makes the image fill the 240px view on both axes. Example:
        // 480x320 gives max(0.5, 0.75) = 0.75, so 360x240. imgW and imgH must be above zero.
        var baseG = Math.Max(CropView / imgW, CropView / imgH);
        var g = baseG * Math.Clamp(zoom, 1d, 4d);
        var w = imgW * g;
        var h = imgH * g;
        // Pan limit is half the overflow, and 0 on an axis that fits exactly. In the 360x240
        // example maxX = 60 and maxY = 0, so x stays in [-60, 60].
        var maxX = Math.Max(0d, (w - CropView) / 2d);
        var maxY = Math.Max(0d, (h - CropView) / 2d);
        x = Math.Clamp(x, -maxX, maxX);
        y = Math.Clamp(y, -maxY, maxY);
        // The third and fourth values are the image's top-left inside the view. For 360 wide with
        // x = 0 that is 120 - 180 = -60, so the image is centred.
        return (w, h, CropView / 2d - w / 2d + x, CropView / 2d - h / 2d + y, x, y);
    }

    // ---- Perfil estendido + voz --------------------------------------

    /// <summary><c>GET profile/agent</c> — identidade efetiva do agente
    /// (paridade <c>api_me</c>).</summary>
    public Task<AgentIdentity?> IdentityAsync(CancellationToken ct = default) =>
        this.api.GetAsync("profile/agent", AiExtrasJson.Default.AgentIdentity!, ct);

    /// <summary><c>POST profile/agent/position</c> — alterna o
    /// nome de atendente escolhido na página da IA.</summary>
    public Task SetPositionAsync(string position, CancellationToken ct = default) =>
        this.api.PostJsonAsync(
            "profile/agent/position",
            new JsonObject { ["position"] = position },
            AiExtrasJson.Default.JsonElement,
            ct);

    /// <summary>Voz liberada? Plano diferente de free ⇒ sim; no free
    /// decide <c>billing/plans</c>. Erro da API ⇒ segue liberado.</summary>
    public async Task<bool> VoiceAllowedAsync(CancellationToken ct = default)
    {
        // A missing profile or plan counts as free. An ApiException from this call is not caught
        // here.
        var me = await this.api.GetAsync("profile/me", AiExtrasJson.Default.PlanOnly!, ct).ConfigureAwait(false);
        var plan = me?.Plan ?? "free";
        if (!plan.Equals("free", StringComparison.OrdinalIgnoreCase))
        {
            return true; // já em Pro/Business
        }

        try
        {
            // Only on free does the plans endpoint decide. A null answer or a missing flag means
            // allowed.
            var plans = await this.api.GetAsync("billing/plans", AiExtrasJson.Default.PlansVoice!, ct).ConfigureAwait(false);
            return plans?.FreeVoice ?? true;
        }
        catch (ApiException)
        {
            return true; // gate otimista
        }
    }

    /// <summary><c>POST assistant/tts</c> — voz do employee. O texto é
    /// cortado em 1500 chars antes do envio.</summary>
    public Task<byte[]> SpeakAsEmployeeAsync(string text, CancellationToken ct = default) =>
        this.api.PostForBytesAsync(
            "assistant/tts",
            new EmployeeTtsIn(text.Length > 1500 ? text[..1500] : text, "employee"),
            AiExtrasJson.Default.EmployeeTtsIn!,
            ct);

    /// <summary>Sobe os arquivos de áudio via multipart para
    /// <c>profile/voice-clone</c>. FALHA RUIDOSA: precisa do JSON de
    /// resposta.</summary>
    public async Task<VoiceCloned> CloneVoiceAsync(
        string name,
        IReadOnlyList<UploadFile> files,
        CancellationToken ct = default)
    {
        // This uses its own client with a 2-minute timeout for large multipart uploads, so it does
        // not go through TelronexApi.
        using var http = new HttpClient
        {
            BaseAddress = TelronexApi.BaseUri,
            Timeout = TimeSpan.FromMinutes(2),
        };
        TelronexApi.AppHeaders(http, this.platform, this.version);
        using var form = new MultipartFormDataContent { { new StringContent(name), "name" } };
        foreach (var file in files)
        {
            // Each file becomes its own "files" part with its own MIME type, so the server
            // receives them as a list.
            var part = new ByteArrayContent(file.Bytes);
            part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(file.Mime);
            form.Add(part, "files", file.Name);
        }

        using var req = new HttpRequestMessage(HttpMethod.Post, "profile/voice-clone") { Content = form };
        // The token is read on every call. Without one, the request goes out with no Authorization
        // header.
        var bearer = this.token();
        if (!string.IsNullOrEmpty(bearer))
        {
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
        }

        System.Net.Http.HttpResponseMessage resp;
        try
        {
            resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // Network errors arrive as ApiException with a null status, the same type the callers
            // handle for HTTP failures.
            throw new ApiException(null, ex.Message);
        }

        using (resp)
        {
            if (!resp.IsSuccessStatusCode)
            {
                throw new ApiException(resp.StatusCode, $"{(int)resp.StatusCode} profile/voice-clone");
            }

            var r = await resp.Content.ReadFromJsonAsync(AiExtrasJson.Default.VoiceCloned!, ct).ConfigureAwait(false);
            // An empty or null JSON body still gives a result carrying the requested name and a
            // null first field.
            return r ?? new VoiceCloned(null, name);
        }
    }

    /// <summary>MIME da extensão (paridade
    /// <c>mimeOf</c> do _extras).</summary>
    public static string AudioMime(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".wav" => "audio/wav",
        ".ogg" or ".oga" or ".opus" => "audio/ogg",
        ".webm" => "audio/webm",
        ".m4a" or ".mp4" or ".aac" => "audio/mp4",
        ".flac" => "audio/flac",
        _ => "audio/mpeg",
    };
}
