/*
 * Holds a booking's origin campaign ready for display: text lines for the timeline and the
 * messages exchanged.
 */
using System.Text.Json.Nodes;

namespace Telronex.Core.Crm;

public sealed record BookingCampaign(IReadOnlyList<CampaignLine> Lines,
                                     IReadOnlyList<CampaignMessage> Messages);
