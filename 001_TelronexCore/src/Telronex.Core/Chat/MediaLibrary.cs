using System.Text.Json;
using System.Text.Json.Nodes;
using Telronex.Core.Api;

namespace Telronex.Core.Chat;

// The client for the web backend's /api/media library. The backend is the system of
// record: it decides where a file physically lives for each account. This client never
// names a storage location — it uploads, lists and manages the current account's files.
public sealed class MediaLibrary
{
    /// <summary>Accepted attachment types (LLM-readable documents only).</summary>
    public static readonly string[] Accept =
        [".jpg", ".jpeg", ".png", ".webp", ".gif", ".pdf", ".csv", ".txt",
         ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx"];

    /// <summary>Kind filter tabs. "" = all · "generated" = the images CHAT created ·
    /// "uploaded" = images attached to a message · "sheet" = documents.</summary>
    public static readonly string[] Kinds = ["", "generated", "uploaded", "sheet"];

    private readonly TelronexApi api;
    public MediaLibrary(TelronexApi api) => this.api = api;

    /// <summary>
    /// The page size is fixed at 24, so the next page starts at offset + 24. The kind is escaped,
    /// and "" lists every kind.
    /// </summary>
    public Task<MediaPage> ListAsync(string kind, int offset, CancellationToken ct = default)
        => api.GetAsync($"api/media?kind={Uri.EscapeDataString(kind)}&offset={offset}&limit=24",
            MediaJson.Default.MediaPage, ct);

    /// <summary>Upload bytes as multipart under field "file". The backend checks the size
    /// and answers 413 when the file is too big.</summary>
    public async Task<(MediaItem? Item, string? Error)> UploadAsync(
        byte[] file, string name, string contentType, CancellationToken ct = default)
    {
        // A too-large file comes back as an error sentence in the tuple rather than as an
        // exception.
        try
        {
            var item = await api.PostFileAsync("api/media", file, name, contentType,
                MediaJson.Default.MediaItem, ct).ConfigureAwait(false);
            return (item, null);
        }
        catch (ApiException ex) when (ex.Status == System.Net.HttpStatusCode.RequestEntityTooLarge)
        {
            // Only 413 becomes an error result. Every other ApiException still reaches the caller.
            // "too_big" is used when the body holds no readable detail.
            return (null, ErrorOf(ex.Body) ?? "too_big");
        }
    }

    /// <summary>The backend's error sentence, out of a {"detail": ...} body (a string, or
    /// an object carrying an "error" plus extras which this ignores).</summary>
    public static string? ErrorOf(string body)
    {
        try
        {
            // A null or empty body fails to parse, and the JsonException catch below turns that
            // into null.
            using var doc = JsonDocument.Parse(body ?? "");
            if (!doc.RootElement.TryGetProperty("detail", out var d)) return null;
            // An object detail without "error" falls through to the string check below and yields
            // null.
            if (d.ValueKind == JsonValueKind.Object && d.TryGetProperty("error", out var e))
                return e.GetString();
            // Numbers, arrays and other detail shapes give null, so the caller falls back to its
            // own message.
            return d.ValueKind == JsonValueKind.String ? d.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Copy an entry to the current user's own cloud drive, leaving the entry
    /// where it was.</summary>
    public Task<CloudSaved> ToCloudAsync(long id, CancellationToken ct = default)
        => api.PostJsonAsync($"api/media/{id}/cloud", new JsonObject(),
            MediaJson.Default.CloudSaved, ct);

    /// <summary>Remove an entry from the library.</summary>
    public Task DeleteAsync(long id, CancellationToken ct = default)
        => api.DeleteAsync($"api/media/{id}", ct);

    /// <summary>Bytes as megabytes with one decimal — the quota gauges. Invariant formatting
    /// (no decimal comma), so the shell's {n} renders 3.4, never 3,4.</summary>
    public static string Mb(long bytes)
        => (Math.Round(bytes / 1048576.0 * 10) / 10)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Percentage of a quota the library has used, for a gauge's bar.</summary>
    public static int Percent(long used, long quota)
        => (int)Math.Min(100, Math.Round(100.0 * used / Math.Max(1, quota)));

    /// <summary>The cloud's name for display: "google-drive" is Google Drive, any other
    /// value OneDrive.</summary>
    public static string CloudName(string cloud)
        => cloud == "google-drive" ? "Google Drive" : "OneDrive";
}
