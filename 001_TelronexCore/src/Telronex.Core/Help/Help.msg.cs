/*
 * Records that bind JSON with a "tickets" array or a single "ticket" object to Ticket values.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace Telronex.Core.Help;

internal sealed record TicketList(
    [property: JsonPropertyName("tickets")] List<Ticket> Tickets);

internal sealed record TicketOne(
    [property: JsonPropertyName("ticket")] Ticket Ticket);
