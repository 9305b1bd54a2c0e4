using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Crm;

// ---------------------------------------------------------------------------
// JSON source-gen context
//
// The CRM API response types are registered here so the `JsonSerializer.Deserialize<T>`
// calls compile down to JsonTypeInfo lookups instead of reflection.
//
// Wire contract: the CRM types are positional records, so each constructor
// param is implicitly an init-only property and the generated metadata
// binds them through the parameterized constructor.
// ---------------------------------------------------------------------------

[JsonSerializable(typeof(LeadList))]
[JsonSerializable(typeof(LeadDetail))]
[JsonSerializable(typeof(Lead))]
[JsonSerializable(typeof(LeadMemory))]
[JsonSerializable(typeof(LeadBySession))]
[JsonSerializable(typeof(LeadEnrich))]
[JsonSerializable(typeof(LeadPhoto))]
[JsonSerializable(typeof(AiFillOut))]
[JsonSerializable(typeof(List<BrainRule>))]
[JsonSerializable(typeof(BrainRule))]
[JsonSerializable(typeof(ConvList))]
[JsonSerializable(typeof(ConvDetail))]
[JsonSerializable(typeof(ConvMedia))]
[JsonSerializable(typeof(OkOut))]
[JsonSerializable(typeof(EmailAutopilotOf))]
[JsonSerializable(typeof(OverviewData))]
[JsonSerializable(typeof(SuggestedTasks))]
[JsonSerializable(typeof(Dictionary<string, List<string>>))]
[JsonSerializable(typeof(JsonElement))]
internal sealed partial class ActivityAJson : JsonSerializerContext;
