namespace Telronex.Core.Panel
{
    using global::System.Text.Json.Serialization;

    [JsonSerializable(typeof(global::Telronex.Core.Panel.FirstStepsState))]
    internal sealed partial class FirstStepsJson : JsonSerializerContext
    {
    }
}
