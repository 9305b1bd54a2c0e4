namespace Telronex.Core.Update;

using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Telronex.Core.Api;

/// <summary>
/// Checa novidades no ar (<c>GET /api/app/version</c>). Devolve a <see cref="UpdateInfo"/>
/// inteira. Nunca lança: sem rede é um "não há novidade".
/// </summary>
public static class UpdateFeed
{
    /// <summary>Primeiro check logo depois de abrir o app; depois a cada seis horas.</summary>
    public static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(8);
    public static readonly TimeSpan Every = TimeSpan.FromHours(6);

    /// <summary>"X.Y.Z" → número da build (<c>XXYYZZ</c>) que o servidor guarda
    /// (2.19.0 → 21900).</summary>
    public static int Build(string version)
    {
        // Anything after '+' or '-' is dropped, so "2.19.0-beta+5" gives 21900. Missing or
        // non-numeric parts count as 0, so "3" gives 30000. Each part has two digits, so 1.100.0
        // and 2.0.0 both give 20000.
        string[] p = version.Split('+', '-')[0].Split('.');
        int Part(int i) => i < p.Length && int.TryParse(p[i], out int n) ? n : 0;
        return Part(0) * 10000 + Part(1) * 100 + Part(2);
    }

    /// <summary>A plataforma do feed para esta máquina (mesmos códigos do servidor).</summary>
    public static string Platform(bool windows, bool arm64) =>
        Platform(windows ? "windows" : "linux", arm64);

    /// <summary>Plataforma do feed, por sistema operacional.</summary>
    public static string Platform(string os, bool arm64) => os + "-" + (arm64 ? "arm64" : "x64");

    /// <summary>Canal do feed a partir da plataforma.</summary>
    public static string Client(string platform) => platform.Split('-')[0] switch
    {
        "windows" => "windows",
        "mac" => "mac",
        _ => "linux",
    };

    /// <summary>
    /// Only the store is escaped; platform goes into the URL as given.
    /// </summary>
    public static string Query(string platform, string version, string store = "") =>
        $"api/app/version?platform={platform}&build={Build(version)}&loja={Uri.EscapeDataString(store)}";

    /// <summary>O "ao vivo" do feed. Nunca lança.</summary>
    public static async Task<UpdateInfo?> CheckAsync(HttpMessageHandler? handler, string platform, string version, CancellationToken ct = default, string store = "")
    {
        try
        {
            using HttpClient http = handler == null ? new() : new(handler, disposeHandler: false);
            http.BaseAddress = TelronexApi.BaseUri;
            // A timeout surfaces as TaskCanceledException, as does cancelling ct; both end in null
            // below.
            http.Timeout = TimeSpan.FromSeconds(30);
            TelronexApi.AppHeaders(http, Client(platform), version);
            using HttpResponseMessage r =
                await http.GetAsync(Query(platform, version, store), ct).ConfigureAwait(false);
            // An error status is treated the same as "no update".
            if (!r.IsSuccessStatusCode)
            {
                return null;
            }
            string json = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A body of "null" also yields null.
            return JsonSerializer.Deserialize(json, UpdateJson.Default.UpdateInfo);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null; // rede ruim não acusa
        }
    }

    /// <summary>Existe atualização que vale oferecer?</summary>
    public static bool Offer(UpdateInfo? info) => info != null && info.UpdateAvailable && info.HasTarget;
}
