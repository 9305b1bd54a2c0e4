using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telronex.Core.Api;
using Telronex.Core.Brain;
using Telronex.Core.I18n;

namespace Telronex.Core.Newsletters;

internal sealed record NewsletterBriefIn(
    [property: JsonPropertyName("brief")] string Brief,
    [property: JsonPropertyName("lang")] string Lang);

internal sealed record NewsletterChangeIn(
    [property: JsonPropertyName("instruction")] string Instruction,
    [property: JsonPropertyName("lang")] string Lang);

[JsonSerializable(typeof(Newsletter))]
[JsonSerializable(typeof(NewsletterList))]
[JsonSerializable(typeof(NewsletterTest))]
[JsonSerializable(typeof(NewsletterBriefIn))]
[JsonSerializable(typeof(NewsletterChangeIn))]
[JsonSerializable(typeof(JsonElement))]
internal sealed partial class NewsletterJson : JsonSerializerContext;

/// <summary>
/// The AI newsletters (<c>api/newsletters</c>): the AI writes one HTML file from a brief and rewrites it on
/// instruction; it can be sent as a test to the account's address, downloaded, or deleted.
/// Writing runs on the AI, so create and change are not bound by the usual request deadline.
/// </summary>
/// <param name="http">The desktop's second (brain) HTTP client; every call here goes through <paramref name="api"/>.</param>
public sealed class NewsletterService(TelronexApi api, BrainHttp? http, Lang lang)
{
    private const string Root = "api/newsletters";

    /// <summary>
    /// A missing items list reads as an empty list.
    /// </summary>
    public async Task<List<Newsletter>> ListAsync(CancellationToken ct = default) =>
        (await api.GetAsync(Root, NewsletterJson.Default.NewsletterList, ct).ConfigureAwait(false)).Items ?? [];

    public Task<Newsletter> GetAsync(string? id, CancellationToken ct = default) =>
        api.GetAsync(Root + "/" + Uri.EscapeDataString(id ?? ""), NewsletterJson.Default.Newsletter, ct);

    /// <summary>
    /// Create and change post without the usual deadline because the AI writes the file; the
    /// language code of the service goes with each request.
    /// </summary>
    public Task<Newsletter> CreateAsync(string brief, CancellationToken ct = default) =>
        api.PostNoLimitAsync(Root, new NewsletterBriefIn(brief, Strings.Code(lang)),
            NewsletterJson.Default.NewsletterBriefIn, NewsletterJson.Default.Newsletter, ct);

    public Task<Newsletter> ChangeAsync(string? id, string instruction, CancellationToken ct = default) =>
        api.PostNoLimitAsync(Root + "/" + Uri.EscapeDataString(id ?? "") + "/change", new NewsletterChangeIn(instruction, Strings.Code(lang)),
            NewsletterJson.Default.NewsletterChangeIn, NewsletterJson.Default.Newsletter, ct);

    /// <summary>Sends a test copy; returns the address it went to.</summary>
    public async Task<string> TestAsync(string? id, CancellationToken ct = default) =>
        (await api.PostJsonAsync(Root + "/" + Uri.EscapeDataString(id ?? "") + "/test", new System.Text.Json.Nodes.JsonObject(),
            NewsletterJson.Default.NewsletterTest, ct).ConfigureAwait(false)).To ?? "";

    /// <summary>The newsletter as a standalone .html file.</summary>
    public Task<byte[]> DownloadAsync(string? id, CancellationToken ct = default) =>
        api.GetBytesAsync(Root + "/" + Uri.EscapeDataString(id ?? "") + "/download", ct);

    public Task DeleteAsync(string? id, CancellationToken ct = default) =>
        api.DeleteAsync(Root + "/" + Uri.EscapeDataString(id ?? ""), ct);

    /// <summary>Last change as a short local date and time in the service's language; "" without a date.</summary>
    public string When(string? updatedAt) =>
        DateTimeOffset.TryParse(updatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at.ToLocalTime().ToString("g", lang.Culture) : "";

    /// <summary>A file name for saving: the title (or subject) with only letters, digits and dashes, plus ".html".</summary>
    public static string FileName(Newsletter? n)
    {
        // The title wins over the subject; when both are null or empty the name falls back to
        // "newsletter".
        var name = n?.Title is { Length: > 0 } t ? t : n?.Subject is { Length: > 0 } s ? s : "newsletter";
        var sb = new StringBuilder();
        // FormD splits an accented letter into its base letter plus a combining mark, so "Café"
        // keeps "cafe". The marks and any other non-ASCII characters are dropped.
        foreach (var c in name.Normalize(NormalizationForm.FormD))
        {
            if (char.IsAsciiLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            else if ((char.IsWhiteSpace(c) || c is '-' or '_') && sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        // This removes a dash left at the end, for example "Sale !" becomes "sale-" and then
        // "sale".
        var file = sb.ToString().Trim('-');
        // A name made only of symbols comes out empty and falls back to "newsletter". Over 60
        // characters it is cut, and a dash left at the cut is trimmed.
        return (file.Length == 0 ? "newsletter" : file.Length > 60 ? file[..60].TrimEnd('-') : file) + ".html";
    }
}
