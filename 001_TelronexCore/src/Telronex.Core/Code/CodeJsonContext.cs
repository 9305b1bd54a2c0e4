using System.Text.Json.Serialization;

namespace Telronex.Core.Code;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(CodeStatus))]
[JsonSerializable(typeof(CodeReply))]
[JsonSerializable(typeof(CodeHistory))]
[JsonSerializable(typeof(CodeRun))]
[JsonSerializable(typeof(CodeLs))]
[JsonSerializable(typeof(CodeRead))]
[JsonSerializable(typeof(CodeOk))]
[JsonSerializable(typeof(CodeChats))]
[JsonSerializable(typeof(CodeLocalPrefs))]
[JsonSerializable(typeof(System.Text.Json.JsonElement))]
internal sealed partial class CodeJson : JsonSerializerContext;
