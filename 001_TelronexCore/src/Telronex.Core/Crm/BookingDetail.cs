/*
 * Turns report or booking JSON into display-ready values for the detail panel: a checked meeting
 * link, the origin campaign as ordered lines and messages, and summary text split into typed
 * blocks. Scalar fields are read through S or the ActivityBData readers, and an empty string
 * counts as an absent field throughout. Campaign is the main path: it indexes the campaign
 * timeline by kind, then adds lines and messages in the order they are to be shown, formatting
 * dates with When and delays with Gap1 and Gap. The class has no fields, so the calls keep no
 * shared state and can run in any order.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Telronex.Core.I18n;

namespace Telronex.Core.Crm;

/// Booking detail — the part of the detail panel that depends on
/// nothing but the data: the Meet link, the campaign timeline and the summary's
/// structure. The markup, the OpenExternalUrl call and the payload loading stay on
/// the calling side.
public static class BookingDetail
{
    /// <summary>
    /// Shorthand used for every string field below.
    /// </summary>
    private static string S(JsonObject o, string k) => ActivityBData.Str(o, k);

    /// The Meet/video link of a report or booking — http(s) only.
    public static BookingMeet? Meet(JsonObject r)
    {
        // The link is trimmed before the scheme check, so leading spaces do not reject it.
        string url = S(r, "meet_link").Trim();
        if (!Regex.IsMatch(url, @"^https?://", RegexOptions.IgnoreCase)) return null;
        // A meeting id of zero or below is dropped to null, so only a positive id reaches
        // BookingMeet.
        long? mid = ActivityBData.Long(r, "meeting_id");
        return new BookingMeet(url, S(r, "meet_platform"),
            mid is > 0 ? mid : null);
    }

    /// Time gap, InvariantCulture (e.g. "2 h 36 min").
    public static string Gap(long seconds)
    {
        // Negative input is clamped, so -5 gives "0 s". Example: 9360 s is 2 whole hours, and the
        // remaining 2160 s round to 36, giving "2 h 36 min". 90000 s gives "1 d 1 h".
        long s = Math.Max(0, seconds);
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        if (s < 60) return s.ToString(inv) + " s";
        // Minutes round half away from zero, so 3570 s (59.5 min) gives "60 min".
        if (s < 3600) return Math.Round(s / 60.0, MidpointRounding.AwayFromZero).ToString(inv) + " min";
        if (s < 86400)
            return (s / 3600).ToString(inv) + " h "
                 + Math.Round((s % 3600) / 60.0, MidpointRounding.AwayFromZero).ToString(inv) + " min";
        return (s / 86400).ToString(inv) + " d "
             + Math.Round((s % 86400) / 3600.0, MidpointRounding.AwayFromZero).ToString(inv) + " h";
    }

    /// Local date, invariant dd/MM/yyyy, HH:mm (or the raw value when unreadable).
    public static string When(string? iso)
    {
        // Empty or whitespace input gives "". Text that ActivityBText.Local cannot read is
        // returned exactly as passed in.
        if (string.IsNullOrWhiteSpace(iso)) return "";
        var dt = ActivityBText.Local(iso);
        return dt is null
            ? iso!
            : dt.Value.ToString("dd/MM/yyyy, HH:mm",
                System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A missing timeline entry gives null, which makes Gap1 add nothing.
    /// </summary>
    private static long? Seconds(JsonObject? e) => e is null ? null : ActivityBData.Long(e, "after_s");

    /// The outreach campaign this booking came from (origin_campaign): the emailed
    /// message with its timeline and its reply — a campaign owned by the report,
    /// separate from the chat. Null when there is no email trace.
    public static BookingCampaign? Campaign(JsonObject r, ActivityBText t)
    {
        var raw = r["origin_campaign"] as JsonObject;
        // No campaign is returned unless the origin object exists and has a subject or a body.
        if (raw == null || (S(raw, "subject").Length == 0 && S(raw, "text").Length == 0)) return null;

        string code = S(raw, "source");
        // Timeline entries are keyed by their kind. TryAdd keeps the first entry when a kind
        // repeats, so later duplicates are ignored.
        var tl = new Dictionary<string, JsonObject>();
        foreach (var e in ActivityBData.Objects(raw["timeline"]))
            tl.TryAdd(S(e, "kind"), e);

        var lang = new List<CampaignLine>();
        // Only the "partner_outreach" source gets the partner heading; every other source gets the
        // prospect heading. A campaign name, when present, follows after ": ".
        lang.Add(new CampaignLine((code == "partner_outreach"
            ? t.W("crm_bk_camp_partner") : t.W("crm_bk_camp_prospect"))
            + (S(raw, "campaign").Length > 0 ? ": " + S(raw, "campaign") : ""), Bold: true));
        string who = Con(S(raw, "company"), S(raw, "to"));
        if (who.Length > 0) lang.Add(new CampaignLine(who));
        string where = Con(S(raw, "site"), S(raw, "city"));
        if (where.Length > 0) lang.Add(new CampaignLine(where));
        if (S(raw, "about").Length > 0) lang.Add(new CampaignLine(S(raw, "about")));
        if (S(raw, "sent_at").Length > 0) lang.Add(new CampaignLine($"{t.W("crm_bk_camp_sent")} " + When(S(raw, "sent_at"))));
        // For the "prospecting" source the open/click line is left out entirely, and so is the "no
        // reply" line further down.
        if (code != "prospecting")
        {
            if (S(raw, "opened_at").Length > 0)
            {
                // The opens count is shown only when it is above 1. Clicks are always shown,
                // defaulting to 0.
                int opens = ActivityBData.Int(raw, "opens") ?? 0;
                string line = $"{t.W("crm_bk_camp_opened")} " + When(S(raw, "opened_at"))
                    + (opens > 1 ? " · " + t.W("crm_bk_camp_opens") + ": " + opens.ToString(System.Globalization.CultureInfo.InvariantCulture) : "")
                    + " · " + t.W("crm_bk_camp_clicks") + ": " + (ActivityBData.Int(raw, "clicks") ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The note is added only when the timeline has an "opened" entry whose auto flag
                // reads true.
                bool auto = tl.TryGetValue("opened", out var ope) && ActivityBData.Bool(ope, "auto");
                lang.Add(new CampaignLine(line, Note: auto ? t.W("crm_bk_camp_auto") : null));
            }
            else lang.Add(new CampaignLine(t.W("crm_bk_camp_not_opened")));
        }
        // A reply date gets the delay from the timeline's "replied" entry appended. With no reply,
        // only non-prospecting sources say so.
        if (S(raw, "replied_at").Length > 0)
            lang.Add(new CampaignLine($"{t.W("crm_bk_camp_replied")} " + When(S(raw, "replied_at")) + Gap1("replied", tl, t)));
        else if (code != "prospecting")
            lang.Add(new CampaignLine(t.W("crm_bk_camp_noreply")));
        if (S(raw, "followup_at").Length > 0)
            lang.Add(new CampaignLine($"{t.W("crm_bk_camp_follow")} " + When(S(raw, "followup_at"))));
        if (S(raw, "booked_at").Length > 0)
            lang.Add(new CampaignLine($"{t.W("crm_bk_camp_booked")} " + When(S(raw, "booked_at")) + Gap1("booked", tl, t), Bold: true));

        var texts = new List<CampaignMessage>();
        texts.Add(new CampaignMessage(t.W("crm_bk_camp_msg"),
            S(raw, "subject").Length > 0 ? t.W("crm_bk_camp_subject") + ": " + S(raw, "subject") : "",
            S(raw, "text"), HeadingBold: true));
        // The follow-up heading reuses followup_at through When, which gives "" when that date is
        // missing.
        if (S(raw, "followup_text").Length > 0)
            texts.Add(new CampaignMessage(t.W("crm_bk_camp_follow") + " " + When(S(raw, "followup_at"))
                + (S(raw, "followup_subject").Length > 0 ? " · " + S(raw, "followup_subject") : ""), "",
                S(raw, "followup_text"), HeadingBold: false));
        // Each reply becomes one message. The subject is shown only together with a sender, so a
        // reply without a sender has an empty subtitle.
        foreach (var rep in ActivityBData.Objects(raw["replies"]))
            texts.Add(new CampaignMessage(t.W("crm_bk_camp_reply")
                + (S(rep, "at").Length > 0 ? " · " + When(S(rep, "at")) : ""),
                S(rep, "from").Length > 0
                    ? S(rep, "from") + (S(rep, "subject").Length > 0 ? " · " + S(rep, "subject") : "")
                    : "", S(rep, "text"), HeadingBold: true));
        if (S(raw, "call_summary").Length > 0)
            texts.Add(new CampaignMessage(t.W("crm_bk_camp_call"), "", S(raw, "call_summary"), HeadingBold: true));

        return new BookingCampaign(lang, texts);
    }

    /// The summary put on record: labels, points, text.
    public static IReadOnlyList<SummaryBlock> Blocks(string? text)
    {
        var blocks = new List<SummaryBlock>();
        // Null text gives an empty list. Splitting on '\n' and then trimming also strips a
        // trailing '\r'.
        foreach (string raw in (text ?? "").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            // The bullet check runs first, so "- Notes:" becomes a point, not a label. The marker
            // and the spaces after it are replaced, so "-  call back" gives "• call back".
            if (Regex.IsMatch(line, @"^[-•]\s*"))
                blocks.Add(new SummaryBlock("point", "• " + Regex.Replace(line, @"^[-•]\s*", "")));
            else if (line.Length <= 80 && line.EndsWith(':'))
                blocks.Add(new SummaryBlock("label", line));
            else blocks.Add(new SummaryBlock("text", line));
        }
        return blocks;
    }

    /// The UI language's code for the summary.
    public static string SummaryLang(Lang lang) =>
        lang == Lang.Pt ? "pt" : lang == Lang.Es ? "es" : lang == Lang.Br ? "br" : "en";

    /// <summary>
    /// Joins only non-empty parts, so Con("a", "", "b") gives "a · b", and all-empty input gives
    /// "".
    /// </summary>
    internal static string Con(params string[] xs) => string.Join(" · ", xs.Where(x => x.Length > 0));

    private static string Gap1(string kind, Dictionary<string, JsonObject> tl, ActivityBText t)
    {
        // Adds nothing when the kind is absent from the timeline or its after_s is missing or not
        // positive. With after_s 9360 the result is " · 2 h 36 min" followed by the
        // crm_bk_camp_after text.
        if (!(tl.TryGetValue(kind, out var m) && Seconds(m) is > 0 and var s)) return "";
        return " · " + Gap(s) + " " + t.W("crm_bk_camp_after");
    }
}
