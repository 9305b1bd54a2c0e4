namespace Telronex.Core.Crm
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Telronex.Core.Crm.CallRecordingsOut))]
    internal sealed partial class CallRecJson
        : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
