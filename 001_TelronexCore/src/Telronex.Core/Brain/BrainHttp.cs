using System.Text.Json.Serialization.Metadata;
using Telronex.Core.Api;

namespace Telronex.Core.Brain;

/// <summary>
/// The desktop's second HTTP client, for the brain gateway (the "try it" preview, the kits catalogue) and for
/// fetching a file the API handed out by URL. It carries the same app headers and session token as
/// <see cref="TelronexApi"/>; a URL on another host is fetched without the token.
/// </summary>
public sealed class BrainHttp(Func<string?> token, string platform, string version)
{
    private readonly TelronexApi _api = new(token, platform, version);
    private static readonly HttpClient Plain = new();

    public Task<T> GetAsync<T>(string path, JsonTypeInfo<T> type, CancellationToken ct = default) =>
        _api.GetAsync(path, type, ct);

    public Task<T> PostAsync<TBody, T>(string path, TBody body, JsonTypeInfo<TBody> bodyType, JsonTypeInfo<T> type,
        CancellationToken ct = default) =>
        _api.PostAsync(path, body, bodyType, type, ct);

    /// <summary>The bytes behind a URL, absolute or relative to the API's root.</summary>
    public async Task<byte[]> BytesAsync(string url, CancellationToken ct = default)
    {
        var uri = new Uri(TelronexApi.BaseUri, url);
        if (uri.Host == TelronexApi.BaseUri.Host && uri.Port == TelronexApi.BaseUri.Port)
            return await _api.GetBytesAsync(uri.ToString(), ct).ConfigureAwait(false);
        try
        {
            using var resp = await Plain.GetAsync(uri, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new ApiException(resp.StatusCode, $"GET {uri} -> {(int)resp.StatusCode}");
            return await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            throw new ApiException(null, e.Message);
        }
    }
}
