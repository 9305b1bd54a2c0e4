using System.Text.Json.Nodes;

namespace Telronex.Core.Crm;

/// <summary>One of the people named on a record — an attendee, the guest, or the
/// organizer.</summary>
public sealed record RecordPerson(
    string Name, string Email, string Status, bool Organizer, long? LeadId,
    string Phone, string Company)
{
    /// <summary>
    /// Falls back from name to email to "?", so blanks never leave it empty; only the first
    /// character is taken.
    /// </summary>
    public string Initial =>
        (Name.Trim().Length > 0 ? Name.Trim() : Email.Trim().Length > 0 ? Email.Trim() : "?")[..1].ToUpperInvariant();

    /// <summary>The conversation this person opens — keyed on the email. Without an
    /// email it is "".</summary>
    public string ConversationKey =>
        Email.Trim().Length > 0 ? "email:" + Email.Trim().ToLowerInvariant() : "";

    /// <summary>The number in E.164ish form, for the <c>tel:</c> href — separators
    /// stripped, a leading <c>+</c> kept.</summary>
    public string TelUri => "tel:" + new string(Phone.Where(c => char.IsDigit(c) || c == '+').ToArray());

    /// <summary>A phone worth offering the action — at least a handful of digits.</summary>
    public bool ShowsPhone => Phone.Count(char.IsDigit) >= 6;
}

/// <summary>When an event occupies: its start and how long, with <c>End</c> derived.</summary>
public sealed record RecordWhen(DateTime? Start, int Minutes, bool NoTime)
{
    /// <summary>
    /// Null when there is no start; zero minutes gives an End equal to Start.
    /// </summary>
    public DateTime? End => Start?.AddMinutes(Minutes);
}
