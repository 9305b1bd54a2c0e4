using System.Text.Json.Serialization;

namespace Telronex.Core.Nano;

/// <summary>
/// What the server is currently serving - the model half of a nano's
/// manifest, independent of which engine it will run on.
/// </summary>
/// <param name="Available">False when the server ships no model - the card says so</param>
/// <param name="Url">Absolute https, or http to loopback only</param>
/// <param name="Bytes">Must equal the file</param>
/// <param name="Filename">The on-disk name of this model, as the server names it</param>
/// <param name="Sha256">The model's digest</param>
public sealed record NanoModelInfo(
    [property: JsonPropertyName("available")] bool Available,
    [property: JsonPropertyName("url")] string? Url = null,
    [property: JsonPropertyName("bytes")] long Bytes = 0,
    [property: JsonPropertyName("label")] string? Label = null,
    [property: JsonPropertyName("filename")] string? Filename = null,
    [property: JsonPropertyName("sha256")] string? Sha256 = null,
    [property: JsonPropertyName("reason")] string? Reason = null)
{
    /// <summary>
    /// The model's file name when the manifest names none, or none that is
    /// safe to use.
    /// </summary>
    public const string DefaultFile = "telronex-nano.gguf";

    /// <summary>
    /// <see cref="Filename"/> only if it is safe to use as a bare filename the
    /// nano joins under its own directory. Without this, a server naming
    /// <c>"/local.db"</c> would walk the nano out of its directory.
    /// </summary>
    public string SafeFile
    {
        get
        {
            var name = Filename;
            // A null Filename fails this pattern and yields DefaultFile. Length over 5 needs a
            // stem before ".gguf": "a.gguf" (6) passes, ".gguf" (5) does not.
            return name is { Length: > 5 and < 120 } s
                && s == Path.GetFileName(s)
                && s.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase)
                && s.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && s.IndexOfAny(['/', '\\', ':']) < 0
                && !s.StartsWith('.')
                ? s
                : DefaultFile;
        }
    }

    /// <summary>
    /// The download as this build accepts it - https, or plain http to
    /// loopback only; <c>null</c> otherwise.
    /// </summary>
    public Uri? SafeUrl =>
        Uri.TryCreate(Url, UriKind.Absolute, out var u)
        && (u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback))
            ? u
            : null;

    /// <summary>
    /// The digest as <see cref="NanoDownload.CleanSha"/> normalises it, or <c>null</c>.
    /// </summary>
    public string? SafeSha256 => NanoDownload.CleanSha(Sha256);
}
