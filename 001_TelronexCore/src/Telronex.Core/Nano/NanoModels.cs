/*
 * Holds the status, error and offline-pack data types for the Nano code. A status frame pairs a
 * kind with progress counts and an error code. The exception carries those same error codes.
 * Offline packs map to snake_case JSON names. An internal input shape nests the agent's name and
 * language.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Nano;

public enum NanoStatusKind
{
    Connecting,
    Downloading,
    Saving,
    Completed,
    Interrupted,
    NotDownloaded,
    Usable,
    UpdateAvailable,
    Unavailable,
    Error,
    /// <summary>
    /// Ready shares Usable's underlying value, so the two compare equal and cannot be told apart at
    /// run time.
    /// </summary>
    Ready = Usable,
}

public enum NanoError
{
    /// <summary>
    /// None is the zero value, so a status frame built without an error argument reports no error.
    /// </summary>
    None,
    RemoteProtocolError,
    ConnectTimeout,
    ConnectError,
    ReadError,
    Network,
    Http,
    Hash,
    Size,
    Disk,
    Local,
    Unsupported,
}

/// <summary>Exception carrying a typed <see cref="NanoError"/>.</summary>
public sealed class NanoException : Exception
{
    public NanoException(NanoError error, string message) : base(message)
    {
        Error = error;
    }

    public NanoError Error { get; }
}

/// <summary>One status frame.</summary>
public sealed record NanoStatus(
    NanoStatusKind Kind,
    double Progress = 0.0,
    long Done = 0,
    long Total = 0,
    NanoError Error = NanoError.None);

public sealed record OfflinePack(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("lang")] string Lang,
    [property: JsonPropertyName("markdown")] string Markdown,
    [property: JsonPropertyName("generated_at")] string GeneratedAt);

internal sealed record OfflineAgentIn(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("lang")] string Lang);

/// <summary>
/// Incoming JSON nests name and lang under an "agent" object, whereas OfflinePack keeps them as
/// flat fields.
/// </summary>
internal sealed record OfflinePackIn(
    [property: JsonPropertyName("agent")] OfflineAgentIn Agent,
    [property: JsonPropertyName("markdown")] string Markdown,
    [property: JsonPropertyName("generated_at")] string GeneratedAt);
