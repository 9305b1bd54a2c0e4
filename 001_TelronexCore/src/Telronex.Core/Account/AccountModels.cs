using System.Text.Json.Serialization;

namespace Telronex.Core.Account;

/// <summary>Resposta de <c>GET /api/account/me</c>.</summary>
public sealed record AccountMe(
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("pacote")] string? Plan,
    [property: JsonPropertyName("has_password")] bool? HasPassword,
    [property: JsonPropertyName("profile")] AccountProfile? Profile
);

/// <summary>Resposta de <c>GET /api/account/billing</c>.</summary>
public sealed record BillingDetails(
    [property: JsonPropertyName("pais")] string? Country,
    [property: JsonPropertyName("billing_type")] string? Type,
    [property: JsonPropertyName("company_name")] string? CompanyName,
    [property: JsonPropertyName("tax_id")] string? TaxId,
    [property: JsonPropertyName("billing_address")] string? Address,
    [property: JsonPropertyName("billing_city")] string? City,
    [property: JsonPropertyName("billing_postal")] string? Postal
);

/// <summary>Resposta de <c>GET /api/account/owner</c>.</summary>
public sealed record OwnerHandles(
    [property: JsonPropertyName("owner")] string? Owner,
    [property: JsonPropertyName("ai")] string? Ai
);

/// <summary>Resposta de <c>GET /api/handle/check</c>.</summary>
public sealed record HandleCheckOut(
    [property: JsonPropertyName("available")] bool Available,
    [property: JsonPropertyName("reason")] string? Reason
);

/// <summary>Corpo de <c>POST /api/handle/save</c>.</summary>
internal sealed record HandleSaveIn(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("handle")] string Handle,
    [property: JsonPropertyName("lang")] string Lang
);

/// <summary>Resposta de <c>POST /api/handle/save</c>.</summary>
public sealed record HandleSaveOut(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("handle")] string? Handle,
    [property: JsonPropertyName("reason")] string? Reason
);

/// <summary>Resposta de <c>GET /api/account/kyc</c>.</summary>
public sealed record KycStatus(
    [property: JsonPropertyName("exempt")] bool Exempt,
    [property: JsonPropertyName("phone")] string? Phone,
    [property: JsonPropertyName("phone_verified")] bool PhoneVerified,
    [property: JsonPropertyName("id_verified")] bool IdVerified,
    [property: JsonPropertyName("id_status")] string? IdStatus,
    [property: JsonPropertyName("level")] int Level = 0
)
{
    /// <summary>Contribuidor verificado: isento ou nível 2 ou superior.</summary>
    public bool Verified => Exempt || Level >= 2;
}
