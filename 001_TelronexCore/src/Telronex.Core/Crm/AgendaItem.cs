/*
 * Maps one JSON agenda entry onto a record with derived display helpers, and AgendaPlaced pairs
 * such an item with its minute span and its lane on the timeline.
 */
using System.Text.Json.Nodes;

namespace Telronex.Core.Crm;

/// <summary>One agenda event (a booking or another kind of entry).</summary>
public sealed record AgendaItem(string Kind, long Id, string Title, string Who, string Phone,
    string Service, string Location, string Date, string Time, int Minutes, string Status,
    string Notes, string Url)
{
    public bool IsBooking => Kind == "booking";
    public bool Faded => Status is "done" or "no_show";
    /// <summary>
    /// This is null when AgendaRange.Min yields no value for Time, so callers must handle items
    /// without a start.
    /// </summary>
    public int? Start => AgendaRange.Min(Time);
    /// <summary>
    /// This is empty when Who is blank or equals Title, so the same name is not shown twice.
    /// </summary>
    public string OtherWho => Who.Length > 0 && Who != Title ? Who : "";

    /// <summary>
    /// A missing id or minutes value defaults to 0, and text fields come from ActivityBData.Str.
    /// </summary>
    public static AgendaItem From(JsonObject x) => new(
        ActivityBData.Str(x, "kind"),
        ActivityBData.Long(x, "id") ?? 0,
        ActivityBData.Str(x, "title"),
        ActivityBData.Str(x, "who"),
        ActivityBData.Str(x, "phone"),
        ActivityBData.Str(x, "service"),
        ActivityBData.Str(x, "location"),
        ActivityBData.Str(x, "date"),
        ActivityBData.Str(x, "time"),
        ActivityBData.Int(x, "minutes") ?? 0,
        ActivityBData.Str(x, "status"),
        ActivityBData.Str(x, "notes"),
        ActivityBData.Str(x, "url"));
}

/// <summary>One event laid out on the vertical timeline, in one of several lanes.</summary>
public sealed record AgendaPlaced(AgendaItem Item, int Start, int End, int Lane, int Lanes);
