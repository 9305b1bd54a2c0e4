/*
 * Wraps a Usage value, serialized to JSON under the key "usage".
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

public sealed record ChargeOut([property: JsonPropertyName("usage")] Usage Usage);
