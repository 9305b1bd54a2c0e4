using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Crm;

public sealed record ContactLearnState(bool On, string Memory, string UpdatedAt);

public sealed record LearnItem(string Text, string? Status, string? Who);

/// <summary>One group of memory lines that share a stamp. <paramref name="When"/> null = no timestamp.</summary>
public sealed record LearnGroup(DateTime? When, bool HasTime, List<LearnItem> Items);

/// <summary>Auto-learn per contact — read/flip the switch and read the memory.</summary>
public sealed partial class ContactLearnService
{
    private readonly TelronexApi _api;

    public ContactLearnService(TelronexApi api) => _api = api;

    public async Task<ContactLearnState> GetAsync(string phone, CancellationToken ct = default)
    {
        var j = await _api.GetAsync<JsonObject>(
            "api/ui/contact-learn?phone=" + Uri.EscapeDataString(phone),
            ActivityBJson.Default.JsonObject, ct).ConfigureAwait(false);
        return new ContactLearnState(
            j["on"] is JsonValue v && v.TryGetValue<bool>(out var on) && on,
            j["memory"]?.ToString() ?? "",
            j["updated_at"]?.ToString());
    }

    public Task SetAsync(string phone, bool on, CancellationToken ct = default) =>
        _api.PutJsonAsync<JsonObject>("api/ui/contact-learn",
            new JsonObject { ["phone"] = phone, ["on"] = on },
            ActivityBJson.Default.JsonObject, ct);

    // ---- Reading the memory ---------------------------------------------------
    // The memory is plain dated bullets: "• text (10/05/2026 14:30)"
    // (d/m/Y), or "(10/05/2026)" with no time (undated notes sort to
    // the bottom). A trailing "DONE|PENDING (who)" is the status/contact mark.

    /// <summary>Parse the memory into bullets grouped by date and split text/date/status.
    /// Groups come newest first; the no-date group sits at the bottom.</summary>
    public static List<LearnGroup> Timeline(string memory)
    {
        var groups = new Dictionary<string, LearnGroup>();
        var order = new List<string>();
        // Null memory yields an empty list. Any '\r' left from CRLF line endings is removed by the
        // Trim below.
        foreach (var raw in (memory ?? "").Split('\n'))
        {
            var line = Bullet().Replace(raw, "").Trim();
            if (line.Length == 0) continue;

            var when = "";
            DateTime? dt = null;
            var hasTime = false;
            var m = Stamp().Match(line);
            if (m.Success)
            {
                // Closes the gap the removed stamp leaves, so "text ." becomes "text.".
                line = Tidy(line.Remove(m.Index, m.Length));
                int.TryParse(m.Groups[1].Value, out var d);
                int.TryParse(m.Groups[2].Value, out var mo);
                int.TryParse(m.Groups[3].Value, out var y);
                hasTime = m.Groups[4].Success;
                var hh = hasTime ? int.Parse(m.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
                var mm = hasTime ? int.Parse(m.Groups[5].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
                try
                {
                    // Impossible values such as 31/02 or hour 25 throw here. The line then joins
                    // the undated group, but its stamp is still stripped.
                    dt = new DateTime(y, mo, d, hh, mm, 0);
                    when = dt.Value.ToString(hasTime ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (ArgumentOutOfRangeException) { dt = null; } // e.g. 31/02/2024 — keep it, just undated
            }

            string? status = null, who = null;
            // This runs after the stamp is removed, so in "DONE (10/05/2026)" the date is not read
            // as the who part.
            var s = Mark().Match(line);
            if (s.Success)
            {
                status = s.Groups[1].Value;
                // A leading "Contact" or "Contact/" is dropped, and an empty who becomes null
                // below.
                who = ContactWord().Replace(s.Groups[3].Value, "").Trim();
                line = Tidy(line.Remove(s.Index, s.Length));
            }
            // Lines with the same stamp, to the minute, share one group. Its When and HasTime come
            // from the first such line.
            if (!groups.TryGetValue(when, out var g))
            {
                groups[when] = g = new LearnGroup(dt, hasTime, new List<LearnItem>());
                order.Add(when);
            }
            g.Items.Add(new LearnItem(line, status, string.IsNullOrEmpty(who) ? null : who));
        }
        // Keys are "yyyy-MM-dd[ HH:mm]", so ordinal descending means newest first. A timed key
        // such as "2026-05-10 14:30" sorts above the bare "2026-05-10" of the same day, and the
        // empty undated key goes last.
        return order.OrderBy(k => k.Length == 0)            // dated groups first, undated last
            .ThenByDescending(k => k, StringComparer.Ordinal)
            .Select(k => groups[k]).ToList();
    }

    /// <summary>Date label for a group in the given language, with the time when the
    /// group has one (12-hour in English, 24-hour otherwise). Null for undated groups.</summary>
    public static string? Label(LearnGroup g, Telronex.Core.I18n.Lang lang)
    {
        if (g.When is not { } w) return null;
        // Any language other than En or Es gets the "pt" month names.
        var l = lang == Telronex.Core.I18n.Lang.En ? "en" : lang == Telronex.Core.I18n.Lang.Es ? "es" : "pt";
        var mon = Months[l][w.Month - 1];
        var date = $"{w.Day} {mon} {w.Year}";
        if (g.HasTime)
            date += " · " + (lang == Telronex.Core.I18n.Lang.En
                ? $"{(w.Hour % 12 == 0 ? 12 : w.Hour % 12)}:{w.Minute:00} {(w.Hour < 12 ? "AM" : "PM")}"
                : $"{w.Hour:00}:{w.Minute:00}");
        return date;
    }

    // Collapse whitespace runs and drop spaces left before punctuation.
    private static string Tidy(string s) => Punct().Replace(Spaces().Replace(s, " "), "$1").Trim();

    private static readonly Dictionary<string, string[]> Months = new()
    {
        ["pt"] = new[] { "jan", "fev", "mar", "abr", "mai", "jun", "jul", "ago", "set", "out", "nov", "dez" },
        ["en"] = new[] { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" },
        ["es"] = new[] { "ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sept", "oct", "nov", "dic" }
    };

    [GeneratedRegex(@"^\s*[-•*]\s*")]
    private static partial Regex Bullet();
    /// <summary>
    /// The time part is optional and may be written "14:30", "14h30" or "14.30".
    /// </summary>
    [GeneratedRegex(@"\((\d{1,2})/(\d{1,2})/(\d{4})(?:[ T,]+(\d{1,2})[:h.](\d{2}))?\)")]
    private static partial Regex Stamp();
    [GeneratedRegex(@"\b(DONE|PENDING)\b\s*(\(([^)]*)\))?")]
    private static partial Regex Mark();
    [GeneratedRegex(@"^Contact/?", RegexOptions.IgnoreCase)]
    private static partial Regex ContactWord();
    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex Spaces();
    [GeneratedRegex(@"\s+([.,;])")]
    private static partial Regex Punct();
}
