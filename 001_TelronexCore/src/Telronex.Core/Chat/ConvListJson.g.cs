using System.Text.Json.Serialization;

namespace Telronex.Core.Chat
{
    [JsonSerializable(typeof(ChatProjects))]
    [JsonSerializable(typeof(ConvFiles))]
    [JsonSerializable(typeof(ConvShare))]
    internal sealed partial class ConvListJson : JsonSerializerContext
    {
    }
}
