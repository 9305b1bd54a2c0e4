using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

public sealed class KnowledgeDoc
{
    public KnowledgeDoc(string? fileName, string? name, string? originalName)
    {
        FileName = fileName;
        Name = name;
        OriginalName = originalName;
    }
    [JsonPropertyName("filename")] public string? FileName { get; init; }
    [JsonPropertyName("name")] public string? Name { get; init; }
    [JsonPropertyName("original_name")] public string? OriginalName { get; init; }
}

public sealed class KnowledgeDocs
{
    public KnowledgeDocs(List<KnowledgeDoc>? documents)
    {
        Documents = documents;
    }
    [JsonPropertyName("documents")] public List<KnowledgeDoc>? Documents { get; init; }
}

public sealed class RemoteInfo
{
    public RemoteInfo(int? taskId, bool online, string? device)
    {
        TaskId = taskId;
        Online = online;
        Device = device;
    }
    [JsonPropertyName("task_id")] public int? TaskId { get; init; }
    [JsonPropertyName("online")] public bool Online { get; init; }
    [JsonPropertyName("device")] public string? Device { get; init; }
}

public sealed class RemoteStep
{
    public RemoteStep(string? say, string? step)
    {
        Say = say;
        Step = step;
    }
    [JsonPropertyName("say")] public string? Say { get; init; }
    [JsonPropertyName("step")] public string? Step { get; init; }
}

public sealed class RemoteTask
{
    public RemoteTask(string? status, List<RemoteStep>? steps, string? result, string? kind, Awaiting? awaiting)
    {
        Status = status;
        Steps = steps;
        Result = result;
        Kind = kind;
        Awaiting = awaiting;
    }
    [JsonPropertyName("status")] public string? Status { get; init; }
    [JsonPropertyName("steps")] public List<RemoteStep>? Steps { get; init; }
    [JsonPropertyName("result")] public string? Result { get; init; }
    [JsonPropertyName("kind")] public string? Kind { get; init; }
    [JsonPropertyName("awaiting")] public Awaiting? Awaiting { get; init; }
}

public sealed class VoiceOption
{
    public VoiceOption(string voiceId, string? name, string? label, bool current)
    {
        VoiceId = voiceId;
        Name = name;
        Label = label;
        Current = current;
    }
    [JsonPropertyName("voice_id")] public string VoiceId { get; init; }
    [JsonPropertyName("name")] public string? Name { get; init; }
    [JsonPropertyName("label")] public string? Label { get; init; }
    [JsonPropertyName("current")] public bool Current { get; init; }
}

public sealed class VoiceOptions
{
    public VoiceOptions(string? mode, List<VoiceOption>? voices)
    {
        Mode = mode;
        Voices = voices;
    }
    [JsonPropertyName("mode")] public string? Mode { get; init; }
    [JsonPropertyName("voices")] public List<VoiceOption>? Voices { get; init; }
}

public sealed class LangPanel
{
    public LangPanel(List<string>? enabled, List<LangOption>? all)
    {
        Enabled = enabled;
        All = all;
    }
    [JsonPropertyName("enabled")] public List<string>? Enabled { get; init; }
    [JsonPropertyName("all")] public List<LangOption>? All { get; init; }
}

public sealed class PanelProduct
{
    public PanelProduct(JsonElement id, string? name, List<PanelProductImage>? images)
    {
        Id = id;
        Name = name;
        Images = images;
    }
    [JsonPropertyName("id")] public JsonElement Id { get; init; }
    [JsonPropertyName("name")] public string? Name { get; init; }
    [JsonPropertyName("images")] public List<PanelProductImage>? Images { get; init; }
}

public sealed class PanelProductImage
{
    public PanelProductImage(string? id, string? url)
    {
        Id = id;
        Url = url;
    }
    [JsonPropertyName("id")] public string? Id { get; init; }
    [JsonPropertyName("url")] public string? Url { get; init; }
}

public sealed class ProfileFotosMe
{
    public ProfileFotosMe(ProfileFotos? profile)
    {
        Profile = profile;
    }
    [JsonPropertyName("profile")] public ProfileFotos? Profile { get; init; }
}

[JsonSerializable(typeof(RemoteInfo))]
[JsonSerializable(typeof(VoiceOptions))]
[JsonSerializable(typeof(LangPanel))]
[JsonSerializable(typeof(RemoteTask))]
[JsonSerializable(typeof(ApprovalOut))]
[JsonSerializable(typeof(ProfileFotosMe))]
[JsonSerializable(typeof(KnowledgeDocs))]
[JsonSerializable(typeof(List<PanelProduct>))]
[JsonSerializable(typeof(JsonElement))]
internal sealed partial class PanelJson : JsonSerializerContext
{
}
