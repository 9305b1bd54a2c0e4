using System.Text.Json.Serialization;

namespace Telronex.Core.Billing;

/// <summary>One payment method offered by the gateway.</summary>
public sealed record PayOption(
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("method")] string? Method,
    [property: JsonPropertyName("prepaid")] bool Prepaid,
    [property: JsonPropertyName("charge")] string Charge)
{
    /// <summary>The provider actually used: ifthenpay aggregates Multibanco/MBWay behind one gateway.</summary>
    public string Via => Provider == "ifthenpay" ? "ifthenpay:" + Method : Provider;
}

/// <summary>
/// Options is null when the payload has no "options" field, so readers must treat null as an empty
/// list.
/// </summary>
internal sealed record PayOptionsOut([property: JsonPropertyName("options")] List<PayOption>? Options);
