using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Brain;

[JsonSerializable(typeof(BrainKnowledge))]
[JsonSerializable(typeof(BrainLinks))]
[JsonSerializable(typeof(BrainDocuments))]
[JsonSerializable(typeof(Discovery))]
[JsonSerializable(typeof(List<Product>))]
[JsonSerializable(typeof(Product))]
[JsonSerializable(typeof(ProductIn))]
[JsonSerializable(typeof(List<BrainForm>))]
[JsonSerializable(typeof(FormIn))]
[JsonSerializable(typeof(List<Slot>))]
[JsonSerializable(typeof(SlotIn))]
[JsonSerializable(typeof(TryIn))]
[JsonSerializable(typeof(TryOut))]
[JsonSerializable(typeof(ImproveIn))]
[JsonSerializable(typeof(ImproveOut))]
[JsonSerializable(typeof(BrainProfile))]
[JsonSerializable(typeof(System.Text.Json.JsonElement))]
internal sealed partial class BrainJson : JsonSerializerContext;
