/*
 * Maps one recorded call to and from lowercase JSON names, and derives from it a route mark and a
 * "date · m:ss" label for the form. CallRecordingsOut wraps a list of recordings under "items".
 */
using System.Text.Json.Serialization;
using Telronex.Core.I18n;

namespace Telronex.Core.Crm;

/// One recorded conversation (outbound, salesperson / inbound, client).
public sealed record CallRecording(
    string Kind, long Id,
    [property: JsonPropertyName("at")] string At,
    [property: JsonPropertyName("secs")] double? Secs)
{
    /// <summary>
    /// The positional parameters are redeclared as explicit properties so that the JSON names apply
    /// to them.
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get; init; } = Kind;
    [JsonPropertyName("id")] public long Id { get; init; } = Id;

    /// "out" (salesperson) / "in" (client) — the display route mark.
    public string Route => Kind == "out" ? "out" : "in";

    /// The form's line "date · m:ss".
    public string Label
    {
        get
        {
            // Missing or negative seconds count as 0, and fractions are truncated, so 125.7 gives
            // "2:05".
            int s = Math.Max(0, (int)(Secs ?? 0));
            // A timestamp with no offset is taken as UTC and then shown in local time. An
            // unreadable one leaves the date empty, and the label starts with " · ".
            string date = DateTimeOffset.TryParse(At,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var off)
                ? off.LocalDateTime.ToString("dd/MM HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture)
                : "";
            return date + " · " + (s / 60).ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ":" + (s % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

internal sealed record CallRecordingsOut(
    [property: JsonPropertyName("items")] List<CallRecording> Items)
{
    [JsonPropertyName("items")] public List<CallRecording> Items { get; init; } = Items;
}
