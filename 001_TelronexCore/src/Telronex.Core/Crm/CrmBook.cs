/*
 * Immutable records for campaign text lines, campaign messages and booking meeting details.
 */
namespace Telronex.Core.Crm;

public sealed record CampaignLine(string Text, bool Bold = false, string? Note = null);
public sealed record CampaignMessage(string Heading, string Sub, string Text, bool HeadingBold);
public sealed record BookingMeet(string Link, string Platform, long? MeetingId);
