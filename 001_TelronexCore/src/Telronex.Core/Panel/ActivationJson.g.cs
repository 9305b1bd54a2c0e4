using System.Text.Json.Serialization;

namespace Telronex.Core.Panel
{
    [JsonSerializable(typeof(ActivationState))]
    [JsonSerializable(typeof(ActivationCallback))]
    internal sealed partial class ActivationJson : JsonSerializerContext
    {
    }
}
