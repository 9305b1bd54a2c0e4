using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// <summary>
/// One page of a thread's media. Shape mirrors the
/// `media_page()` result exactly — cross-client.
/// </summary>
/// <param name="Used">Sum of `MediaItem.Size` across every static card in this thread (active sends + cloud-pulls + migrated). Drives the iOS+macOS Settings → Storage "Telronex" breakdown.</param>
/// <param name="Quota">Device total storage (from <c>FreeSpace.Compute</c>). The bar's denominator.</param>
/// <param name="Clouds">Active-relay names, for the per-cloud breakdown disclosure.</param>
public sealed record MediaPage(
    [property: JsonPropertyName("items")]  List<MediaItem> Items,
    [property: JsonPropertyName("total")]  int Total,
    [property: JsonPropertyName("used")]   long Used,
    [property: JsonPropertyName("quota")]  long Quota,
    [property: JsonPropertyName("clouds")] List<string> Clouds);

/// <summary>
/// Reply shape for `cloud_save_card`.
/// </summary>
public sealed record CloudSaved(
    [property: JsonPropertyName("cloud")]   string Cloud,
    [property: JsonPropertyName("name")]    string Name,
    [property: JsonPropertyName("web_url")] string WebUrl);
