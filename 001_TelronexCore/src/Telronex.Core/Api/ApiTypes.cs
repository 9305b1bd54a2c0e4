using System.Net;
using System.Text.Json.Serialization;

namespace Telronex.Core.Api;

// Records for REST responses. Snake-case wire shapes mapped explicitly.

/// <summary>PATCH /me/language body (exactly this one field).</summary>
public sealed record AccountLang([property: JsonPropertyName("lang")] string Lang);

/// <summary>
/// The caller's profile. Optional fields the server omits stay null.
/// </summary>
public sealed record Me(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("full_name")] string FullName,
    [property: JsonPropertyName("ai_name")] string AiName,
    [property: JsonPropertyName("ai_avatar_url")] string AiAvatarUrl,
    [property: JsonPropertyName("real_name")] string? RealName = null,
    [property: JsonPropertyName("lang")] string? Lang = null,
    [property: JsonPropertyName("formats")] MeFormats? Formats = null);

/// <summary>Country block of the profile.</summary>
public sealed record MeFormats([property: JsonPropertyName("country")] string? Country);

/// <summary>
/// A REST problem — `Status` is the HTTP code (null when there was no response). SignedOut is
/// the 401 case. `Body` keeps the raw problem body; `Detail` only its `detail` field.
/// </summary>
public sealed class ApiException : Exception
{
    /// <summary>
    /// The message goes to the base Exception; Detail and Body stay null when the caller has no
    /// problem body.
    /// </summary>
    public ApiException(HttpStatusCode? status, string message, string? detail = null, string? body = null) : base(message)
    {
        Status = status;
        Detail = detail;
        Body = body;
    }

    /// <summary>
    /// Null means no HTTP response arrived at all.
    /// </summary>
    public HttpStatusCode? Status { get; }

    public string? Detail { get; }

    public string? Body { get; }

    /// <summary>
    /// Only 401 counts as signed out; a 403, or a failure with no response (Status null), does not.
    /// </summary>
    public bool SignedOut => Status == HttpStatusCode.Unauthorized;
}
