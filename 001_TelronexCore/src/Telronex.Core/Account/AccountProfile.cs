/*
 * Holds an account's profile and billing fields as an immutable record that System.Text.Json reads
 * and writes under the names in each attribute.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Account;

/// <summary>
/// Every field is nullable, so a key missing from the JSON leaves null; editing an attribute string
/// changes the wire name.
/// </summary>
public sealed record AccountProfile(
    [property: JsonPropertyName("real_name")] string? RealName,
    [property: JsonPropertyName("nome_job")] string? AiName,
    [property: JsonPropertyName("avatar_url")] string? AvatarUrl,
    [property: JsonPropertyName("billing_type")] string? BillingType,
    [property: JsonPropertyName("company_name")] string? CompanyName,
    [property: JsonPropertyName("tax_id")] string? TaxId,
    [property: JsonPropertyName("billing_address")] string? Address,
    [property: JsonPropertyName("billing_city")] string? City,
    [property: JsonPropertyName("billing_postal")] string? Postal,
    [property: JsonPropertyName("pais")] string? Country);
