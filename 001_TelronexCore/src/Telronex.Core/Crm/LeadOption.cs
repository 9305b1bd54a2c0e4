using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Telronex.Core.Crm;

/// <summary>One lead an activity record may point at (api/crm/leads/options).</summary>
public sealed record LeadOption(long Id, string Name, string Company, string Email);

[JsonSerializable(typeof(JsonObject))]
internal sealed partial class ActivityBJson : JsonSerializerContext;
