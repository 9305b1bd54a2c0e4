using System.Text.Json.Serialization;

namespace Telronex.Core.Account;

// ==========================================================================
//  Member self-service response bodies
// ==========================================================================

/// <summary>Echo of the new profile email after the server-side change.</summary>
public sealed record EmailOut([property: JsonPropertyName("email")] string Email);

/// <summary>Echo of the canonical avatar URL after upload.</summary>
public sealed record AvatarOut([property: JsonPropertyName("avatar_url")] string AvatarUrl);
