using System.Globalization;
using System.Text.Json.Nodes;

namespace Telronex.Core.Crm;

/// <summary>The routine form (what the assistant does, when and how it tells): read from a listed
/// automation, checked before it is sent, and written as the body of POST api/automations /
/// PUT api/automations/routine/{id}. id 0 = a new routine. Days are 0 = Monday … 6 = Sunday; times
/// are local "HH:mm", the range is sent as ISO UTC.</summary>
public sealed class AutomationForm
{
    public long Id { get; set; }
    public string What { get; set; } = "";
    public string Goal { get; set; } = "";
    public string Title { get; set; } = "";
    public string Freq { get; set; } = "daily";
    public string At { get; set; } = "09:00";
    /// <summary>The day of a one-off run, "yyyy-MM-dd".</summary>
    public string Date { get; set; } = "";
    /// <summary>The day of the month of a monthly run.</summary>
    public int Dom { get; set; } = 1;
    public string Every { get; set; } = "";
    /// <summary>"min" or "h".</summary>
    public string Unit { get; set; } = "h";
    public List<int> Days { get; set; } = [];
    public List<string> Channels { get; set; } = ["email"];
    /// <summary>From/until, local "yyyy-MM-ddTHH:mm" or "".</summary>
    public string Start { get; set; } = "";
    public string End { get; set; } = "";

    public static readonly string[] Frequencies = ["once", "daily", "weekdays", "weekly", "monthly", "interval"];

    /// <summary>The list filter: a group key and the text key of its chip.</summary>
    public static readonly (string, string)[] Groups =
    [
        ("routine", "crm_au_g_routine"), ("tasks", "crm_au_g_tasks"), ("replies", "crm_au_g_replies"),
        ("email", "crm_au_g_email"), ("other", "crm_au_g_other"),
    ];

    public static string GroupOf(string? kind) => kind switch
    {
        "routine" => "routine",
        "recurring_task" => "tasks",
        "topic_reply" => "replies",
        "email_autopilot" => "email",
        _ => "other",
    };

    /// <summary>The Font Awesome glyph of an automation kind.</summary>
    public static string Glyph(string? kind) => kind switch
    {
        "routine" => "\uF544",
        "recurring_task" => "\uF0AE",
        "topic_reply" => "\uF02B",
        "email_autopilot" => "\uF0E0",
        "reminder" => "\uF0F3",
        _ => "\uF017",
    };

    /// <summary>The empty state's examples: (freq, at, days, day of month, channel, glyph); their words
    /// are the texts crm_au_ex{n} and crm_au_ex{n}_w.</summary>
    public static readonly (string, string, int[], int, string, string)[] Examples =
    [
        ("daily", "08:00", [], 1, "email", "\uF185"),
        ("weekly", "09:00", [0], 1, "email", "\uF201"),
        ("weekdays", "17:00", [], 1, "push", "\uF0F3"),
        ("monthly", "10:00", [], 1, "email", "\uF571"),
    ];

    public static AutomationForm Example(int i, string title, string what)
    {
        var (freq, at, days, dom, channel, _) = Examples[i];
        return new AutomationForm { Freq = freq, At = at, Days = [.. days], Dom = dom, Channels = [channel], Title = title, What = what };
    }

    /// <summary>The form of a listed routine; what it does not say keeps the defaults.</summary>
    public static AutomationForm From(JsonObject x)
    {
        string s(string k) => ActivityBData.Str(x, k);
        var f = new AutomationForm
        {
            Id = ActivityBData.Long(x, "id") ?? 0,
            What = s("what"),
            Goal = s("goal"),
            Title = s("title"),
            Date = s("date"),
            Every = s("every"),
            Start = LocalText(s("starts_at")),
            End = LocalText(s("ends_at")),
        };
        if (Frequencies.Contains(s("freq"))) f.Freq = s("freq");
        if (s("at").Length > 0) f.At = s("at");
        if (ActivityBData.Int(x, "dom") is { } dom) f.Dom = dom;
        if (s("unit") is "min" or "h") f.Unit = s("unit");
        if (x["days"] is JsonArray days)
            f.Days = [.. days.Select(d => (int)ActivityBData.NumOf(d)).Where(d => d is >= 0 and < 7).Distinct().Order()];
        if (s("channel").Length > 0)
            f.Channels = [.. s("channel").Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
        return f;
    }

    private static string LocalText(string iso) =>
        ActivityBText.Local(iso) is { } d ? d.ToString("yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture) : "";

    private static DateTime? Moment(string local) =>
        DateTime.TryParseExact(local, "yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d)
            ? d : null;

    /// <summary>Key of what keeps the form from being sent, or null.</summary>
    public string? Problem(bool smsOk, DateTime now)
    {
        if (What.Trim().Length < 3) return "crm_au_err_what";
        if (Channels.Count == 0) return "crm_au_err_channel";
        if (Channels.Contains("sms") && !smsOk) return "crm_au_sms_hint";
        if (Freq == "interval")
        {
            if (!int.TryParse(Every.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n <= 0)
                return "crm_au_err_every";
        }
        else if (ActivityBText.ParseHm(At) is null) return "crm_au_err_time";
        if (Freq == "weekly" && Days.Count == 0) return "crm_au_err_days";
        if (Freq == "monthly" && Dom is < 1 or > 28) return "crm_au_err_dom";
        if (Freq == "once")
        {
            if (ActivityBText.Day(Date) is not { } day) return "crm_au_err_date";
            var (h, m) = ActivityBText.ParseHm(At) ?? (0, 0);
            if (day.AddHours(h).AddMinutes(m) <= now) return "crm_au_err_past";
        }
        else if (Moment(Start) is { } a && Moment(End) is { } b && b <= a) return "crm_au_err_range";
        return null;
    }

    /// <summary>Message key of a refusal reason from the server.</summary>
    public static string Reason(string? reason) => reason switch
    {
        "what" => "crm_au_err_what",
        "time" => "crm_au_err_time",
        "past" => "crm_au_err_past",
        "sms" => "crm_au_sms_hint",
        "max" => "crm_au_err_max",
        "duplicate" => "crm_au_err_dup",
        _ => "bt_save_err",
    };

    /// <summary>The request body; fields the frequency does not use are left out.</summary>
    public JsonObject Body(string langCode)
    {
        var b = new JsonObject
        {
            ["what"] = What.Trim(),
            ["goal"] = Goal.Trim(),
            ["title"] = Title.Trim(),
            ["freq"] = Freq,
            ["channel"] = string.Join("+", Channels),
            ["lang"] = langCode,
        };
        if (Freq == "interval")
        {
            b["every"] = int.TryParse(Every.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;
            b["unit"] = Unit;
        }
        else b["at"] = At.Trim();
        if (Freq == "once") b["date"] = Date;
        if (Freq == "weekly") b["days"] = new JsonArray([.. Days.Select(d => (JsonNode?)JsonValue.Create(d))]);
        if (Freq == "monthly") b["dom"] = Dom;
        if (Freq != "once")
        {
            b["starts_at"] = Moment(Start) is { } a ? ActivityBText.Iso(a, a.ToString("HH:mm", CultureInfo.InvariantCulture)) : null;
            b["ends_at"] = Moment(End) is { } e ? ActivityBText.Iso(e, e.ToString("HH:mm", CultureInfo.InvariantCulture)) : null;
        }
        return b;
    }
}
