using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Help
{
    [JsonSerializable(typeof(TicketList))]
    [JsonSerializable(typeof(TicketOne))]
    [JsonSerializable(typeof(JsonElement))]
    internal sealed partial class TicketJson : JsonSerializerContext
    {
    }
}
