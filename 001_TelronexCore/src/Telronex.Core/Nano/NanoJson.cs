namespace Telronex.Core.Nano;

using System.Text.Json.Serialization;

// Telronex.Core.Nano — source-generated JSON context.
[global::System.Text.Json.Serialization.JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    WriteIndented = true)]
[global::System.Text.Json.Serialization.JsonSerializable(
    typeof(NanoModelInfo))]
[global::System.Text.Json.Serialization.JsonSerializable(
    typeof(NanoInstall))]
[global::System.Text.Json.Serialization.JsonSerializable(
    typeof(OfflinePack))]
[global::System.Text.Json.Serialization.JsonSerializable(
    typeof(OfflinePackIn))]
internal sealed partial class NanoJson
    : JsonSerializerContext;
