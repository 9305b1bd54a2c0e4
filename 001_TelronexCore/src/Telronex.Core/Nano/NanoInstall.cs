using System.Text.Json.Serialization;

namespace Telronex.Core.Nano;

/// <summary>
/// What is installed, and nothing else - small, read on every start to
/// decide "usable / needs installing" without touching the network.
/// </summary>
public sealed class NanoInstall
{
    /// <summary>
    /// These JSON names are the stored record's format. Renaming one leaves that field unread in
    /// records already on disk, so it keeps its default here.
    /// </summary>
    [JsonPropertyName("model_file")]
    public string ModelFile { get; set; } = "";

    [JsonPropertyName("model_bytes")]
    public long ModelBytes { get; set; }

    [JsonPropertyName("model_url")]
    public string ModelUrl { get; set; } = "";

    /// <summary>
    /// Nullable, so a record may carry no digest.
    /// </summary>
    [JsonPropertyName("model_sha256")]
    public string? ModelSha256 { get; set; }

    /// <summary>
    /// The name the manifest announced with this model - what to show in
    /// place of the file. Null on a record written without one.
    /// </summary>
    [JsonPropertyName("model_label")]
    public string? ModelLabel { get; set; }

    [JsonPropertyName("engine_tag")]
    public string EngineTag { get; set; } = "";

    [JsonPropertyName("engine_rid")]
    public string EngineRid { get; set; } = "";

    [JsonPropertyName("at")]
    public DateTime At { get; set; }
}
