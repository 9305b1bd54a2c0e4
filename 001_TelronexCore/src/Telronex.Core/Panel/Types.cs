/*
 * Records that System.Text.Json reads from and writes to snake_case JSON keys through
 * JsonPropertyName, covering agent identity cards, avatar galleries and saves, credential checks
 * and cloned voices; AgentIdentity nests a CredentialCheck and an Issuer and derives two strings
 * from OryId.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Panel;

/// <summary>Issuer mark on an agent identity.</summary>
public sealed record Issuer([property: JsonPropertyName("name")] string Name);

/// <summary>An agent identity card.</summary>
public sealed record AgentIdentity(
    [property: JsonPropertyName("ory_id")] string OryId,
    [property: JsonPropertyName("generation")] string Generation,
    [property: JsonPropertyName("agent_class")] string AgentClass,
    [property: JsonPropertyName("class_label")] string ClassLabel,
    [property: JsonPropertyName("identity")] string Identity,
    [property: JsonPropertyName("position")] string Position,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("public_key")] string PublicKey,
    [property: JsonPropertyName("public_key_fp")] string PublicKeyFp,
    [property: JsonPropertyName("key_state")] string KeyState,
    [property: JsonPropertyName("credential_status")] string CredentialStatus,
    [property: JsonPropertyName("credential_verification")] CredentialCheck Verification,
    [property: JsonPropertyName("issuer")] Issuer Issuer)
{
    /// <summary>
    /// Null when OryId is null or empty; otherwise the id is lowercased before the fixed suffix, so
    /// "AB12" yields "ab12" plus the suffix.
    /// </summary>
    public string? Email => string.IsNullOrEmpty(OryId) ? null : OryId.ToLowerInvariant() + "@id.telronex.com";
    /// <summary>
    /// Same null rule as Email, but OryId is appended with its case kept, so "AB12" stays "AB12".
    /// </summary>
    public string? PublicPage => string.IsNullOrEmpty(OryId) ? null : "https://id.telronex.com/" + OryId;
}

public sealed record AvatarItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("thumb")] string Thumb);

/// <summary>The user's avatar gallery.</summary>
public sealed record AvatarGallery(
    [property: JsonPropertyName("items")] List<AvatarItem> Items);

public sealed record AvatarSaved([property: JsonPropertyName("url")] string Url);
public sealed record CredentialCheck([property: JsonPropertyName("valid")] bool Valid);
public sealed record VoiceCloned([property: JsonPropertyName("voice_id")] string VoiceId, [property: JsonPropertyName("name")] string Name);

/// <summary>
/// FreeVoice is nullable, so a missing or null "free_voice" key reads as null rather than false.
/// </summary>
internal sealed record PlansVoice([property: JsonPropertyName("free_voice")] bool? FreeVoice);
