using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

/// <summary><c>POST api/phone/ring</c>: the ring time saved and the new no-answer forward code.</summary>
public sealed record PhoneRing(
    [property: JsonPropertyName("secs")] int Secs,
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("tel")] string? Tel);

/// <summary>One line of a call's transcript (<c>Role</c> "ai" or the caller).</summary>
public sealed record PhoneLine(
    [property: JsonPropertyName("role")] string? Role,
    [property: JsonPropertyName("text")] string? Text);

/// <summary>A call answered (or made) by the AI number.</summary>
public sealed record PhoneCall(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("out")] bool Out,
    [property: JsonPropertyName("at")] string? At,
    [property: JsonPropertyName("duration_secs")] int DurationSecs,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("caller")] string? Caller,
    [property: JsonPropertyName("summary")] string? Summary,
    [property: JsonPropertyName("messages")] List<PhoneLine>? Messages = null);

/// <summary>A page of calls (<c>GET api/phone/calls</c>).</summary>
public sealed record PhoneCalls(
    [property: JsonPropertyName("items")] List<PhoneCall>? Items,
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("pages")] int Pages);
