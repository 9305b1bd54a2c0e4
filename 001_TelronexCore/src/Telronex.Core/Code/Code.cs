using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Telronex.Core.Code
{
    [JsonSerializable(typeof(CodeStatus))]
    [JsonSerializable(typeof(CodeReply))]
    [JsonSerializable(typeof(CodeHistory))]
    [JsonSerializable(typeof(CodeRun))]
    [JsonSerializable(typeof(CodeLs))]
    [JsonSerializable(typeof(CodeRead))]
    [JsonSerializable(typeof(CodeOk))]
    [JsonSerializable(typeof(CodeChats))]
    [JsonSerializable(typeof(CodeLocalPrefs))]
    [JsonSerializable(typeof(JsonElement))]
    internal sealed partial class CodeJson : JsonSerializerContext;
}
