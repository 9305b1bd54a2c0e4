using System.Text.Json.Serialization;

namespace Telronex.Core.Update;

/// <summary>Resposta de <c>GET /api/app/version</c>.</summary>
public sealed record UpdateInfo(
    [property: JsonPropertyName("platform")] string? Platform,
    [property: JsonPropertyName("latest_version")] string? LatestVersion,
    [property: JsonPropertyName("latest_build")] int LatestBuild,
    [property: JsonPropertyName("min_build")] int MinBuild,
    [property: JsonPropertyName("update_available")] bool UpdateAvailable,
    [property: JsonPropertyName("mandatory")] bool Mandatory,
    [property: JsonPropertyName("url")] string? Url,
    [property: JsonPropertyName("store_url")] string? StoreUrl)
{
    /// <summary>Há para onde mandar o usuário (download direto ou loja).</summary>
    public bool HasTarget => !string.IsNullOrEmpty(Url) || !string.IsNullOrEmpty(StoreUrl);
}
