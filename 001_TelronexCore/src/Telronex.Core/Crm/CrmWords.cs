using Telronex.Core.I18n;

namespace Telronex.Core.Crm;

/// <summary>The words of the lead/contact/conversation screens in the UI language: stages, types,
/// sources, channels and statuses by key, a value without words showing as itself.</summary>
public sealed class CrmWords
{
    private readonly Lang _lang;
    private readonly ActivityBText _b;

    public CrmWords(Lang lang) { _lang = lang; _b = new ActivityBText(lang); }

    /// <summary>A lead's pipeline, in funnel order.</summary>
    public static readonly IReadOnlyList<string> Stages = ["new", "contacted", "qualified", "client", "lost"];

    /// <summary>The kinds of contact; anything else is written by hand.</summary>
    public static readonly IReadOnlyList<string> Types = ["client", "supplier", "partner", "other"];

    /// <summary>The conversation channels; "" is every channel.</summary>
    public static readonly IReadOnlyList<string> Channels =
        ["", "whatsapp", "telegram", "messenger", "instagram", "email", "web", "voice", "ext"];

    private string Word(string key, string? value) =>
        string.IsNullOrEmpty(value) ? "" : Strings.Has(_lang, key + value) ? Strings.Get(_lang, key + value) : value;

    private IReadOnlyList<string> List(string key) =>
        Strings.Has(_lang, key)
            ? [.. Strings.Get(_lang, key).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)]
            : [];

    public string Stage(string? stage) => Word("act.lead.st_", stage);
    public string Type(string? type) => Word("act.lead.tp_", type);
    public string TypePlural(string? type) =>
        !string.IsNullOrEmpty(type) && Strings.Has(_lang, "act.lead.tps_" + type) ? Strings.Get(_lang, "act.lead.tps_" + type) : Type(type);
    public string Source(string? source) => Word("act.lead.src_", source);
    public string Kind(string? kind) => Word("act.ov.k_", kind);
    public string ConvStatus(string? status) => Word("act.conv.st_", status);
    public string Channel(string? channel) =>
        string.IsNullOrEmpty(channel) ? Strings.Get(_lang, "act.conv.ch_all") : Word("act.conv.ch_", channel);
    public string BookingStatus(string? status) => ActivityBText.Label(_b.BookingStatus, status);
    public string SaleStage(string? stage) => ActivityBText.Label(_b.SaleStage, stage);

    /// <summary>Job titles offered while typing a role.</summary>
    public IReadOnlyList<string> Roles => List("act.lead.roles");

    /// <summary>Next steps offered while typing one.</summary>
    public IReadOnlyList<string> NextSteps => List("act.lead.next_steps");

    /// <summary>The assistant's cue for an empty area: what it says, and what it would be asked.</summary>
    public (string Text, string Prompt) Coach(string area, string? name) =>
        (Strings.Get(_lang, "act.lead.coach_" + area).Replace("{name}", name ?? ""),
         Strings.Get(_lang, "act.lead.coach_q_" + area).Replace("{name}", name ?? ""));

    /// <summary>The pill tone of a stage or status: ok, warn, accent, info, or none.</summary>
    public static string Tone(string? value) => value switch
    {
        "client" or "won" or "qualified" => "ok",
        "lost" => "warn",
        "new" => "accent",
        "contacted" => "info",
        _ => ActivityBText.Tone(value),
    };

    public static FaIcon? SourceIcon(string? source) => source switch
    {
        "whatsapp" => new FaIcon("\uF232", "brands"),
        "telegram" => new FaIcon("\uF2C6", "brands"),
        "instagram" => new FaIcon("\uF16D", "brands"),
        "messenger" or "facebook" => new FaIcon("\uF39F", "brands"),
        "email" => new FaIcon("\uF0E0"),
        "web" => new FaIcon("\uF0AC"),
        "voice" or "phone" => new FaIcon("\uF095"),
        _ => null,
    };

    public static FaIcon ChannelIcon(string? channel) => channel switch
    {
        "extension" or "ext" => new FaIcon("\uF12E"),
        var c when SourceIcon(c) is { } icon => icon,
        _ => new FaIcon("\uF086"),
    };
}
