/*
 * Records that System.Text.Json fills from JSON responses, each property bound to a snake_case key
 * by its JsonPropertyName attribute. BillingDetails also works out whether a profile has every
 * field needed for billing. Which name field it requires depends on the billing type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Billing;

#region Response records

internal sealed record OrderStatusOut(
    [property: JsonPropertyName("status")] string Status);

/// <summary>
/// Typed as a nullable JsonElement, so cancel_at stays raw JSON and is not converted to a date or
/// number here.
/// </summary>
internal sealed record CancelOut(
    [property: JsonPropertyName("cancel_at")] JsonElement? CancelAt);

// Complete = all required fields non-null AND non-blank.
public sealed record BillingDetails(
    [property: JsonPropertyName("billing_type")] string Type,
    [property: JsonPropertyName("real_name")] string Name,
    [property: JsonPropertyName("company_name")] string Company,
    [property: JsonPropertyName("tax_id")] string TaxId,
    [property: JsonPropertyName("billing_address")] string Address,
    [property: JsonPropertyName("billing_postal")] string Postal,
    [property: JsonPropertyName("billing_city")] string City,
    [property: JsonPropertyName("pais")] string Country)
{
    /// <summary>
    /// Exact, case-sensitive match. Any other value, including null or "Company", counts as a
    /// personal profile.
    /// </summary>
    public bool IsCompany => Type == "company";

    /// <summary>
    /// For type "company", a blank Name is ignored but a blank Company makes this false. For any
    /// other type, Name is checked and Company is ignored.
    /// </summary>
    public bool Complete =>
        !string.IsNullOrWhiteSpace(IsCompany ? Company : Name)
        && !string.IsNullOrWhiteSpace(TaxId)
        && !string.IsNullOrWhiteSpace(Address)
        && !string.IsNullOrWhiteSpace(Postal)
        && !string.IsNullOrWhiteSpace(City)
        && !string.IsNullOrWhiteSpace(Country);
}

internal sealed record ProfileBillingOut(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("profile")] BillingDetails Profile);

public sealed record StatementItem(
    [property: JsonPropertyName("ts")] string Ts,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("n")] int N,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("detail")] string Detail,
    [property: JsonPropertyName("workflow")] string Workflow);

#endregion
