/*
 * Invoice data is bound from JSON by System.Text.Json through per-property name attributes. The
 * date fields stay raw JsonElement values, so their format is left to whoever reads them.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Billing;

public sealed record Invoice(
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("method")] string? Method,
    [property: JsonPropertyName("coupon")] string? Coupon,
    [property: JsonPropertyName("created")] JsonElement? Created,
    [property: JsonPropertyName("date")] JsonElement? Date,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("amount")] double Amount,
    [property: JsonPropertyName("currency")] string? Currency,
    [property: JsonPropertyName("hosted_invoice_url")] string? HostedUrl,
    [property: JsonPropertyName("pdf")] string? Pdf,
    [property: JsonPropertyName("kind")] string? Kind)
{
    /// <summary>
    /// An empty hosted URL counts as absent, so the hosted URL wins, else the PDF, else null when
    /// both are null or empty.
    /// </summary>
    public string? Link => string.IsNullOrEmpty(HostedUrl) ? (string.IsNullOrEmpty(Pdf) ? null : Pdf) : HostedUrl;
}

/// <summary>
/// Matches a JSON object whose invoices key holds the list.
/// </summary>
internal sealed record InvoicesOut([property: JsonPropertyName("invoices")] List<Invoice> Invoices);
