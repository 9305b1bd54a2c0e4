using System.Text.Json.Serialization;

namespace Telronex.Core.Account;

/// <summary><c>GET auth/signin-methods</c> (also the answer of <c>POST auth/social/unlink</c>).</summary>
public sealed record SigninMethods(
    [property: JsonPropertyName("linked")] Dictionary<string, bool>? Linked,
    [property: JsonPropertyName("can_unlink")] Dictionary<string, bool>? CanUnlink,
    [property: JsonPropertyName("has_password")] bool HasPassword);

/// <summary>
/// Answer of the 2FA status check. A payload without "enabled" reads as false, so a missing field
/// means 2FA is off.
/// </summary>
public sealed record TwoFaStatus([property: JsonPropertyName("enabled")] bool Enabled);

/// <summary><c>POST auth/2fa/setup</c>: the TOTP secret and its QR as a <c>data:image/png;base64,</c> URI.</summary>
public sealed record TwoFaSetup(
    [property: JsonPropertyName("secret")] string? Secret,
    [property: JsonPropertyName("qr_data_uri")] string? QrDataUri);

/// <summary><c>POST auth/2fa/verify</c>: the backup codes, shown once.</summary>
public sealed record TwoFaVerified([property: JsonPropertyName("backup_codes")] List<string>? BackupCodes);

/// <summary>A KYC step (phone start/verify, identity start); <c>url</c> is the identity check page.</summary>
public sealed record KycResult(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("url")] string? Url);
