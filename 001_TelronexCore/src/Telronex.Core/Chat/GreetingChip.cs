using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// <summary>A quick-start button under the chat greeting (/ai/chat/greeting).</summary>
public sealed record GreetingChip(
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("kind")] string? Kind = null,
    [property: JsonPropertyName("phone")] string? Phone = null,
    [property: JsonPropertyName("email")] string? Email = null,
    [property: JsonPropertyName("session_key")] string? SessionKey = null,
    [property: JsonPropertyName("options")] List<GreetingChip>? Options = null)
{
    /// <summary>A panel section path for route chips.</summary>
    private static readonly Dictionary<string, string> Paths = new()
    {
        ["integrations"]   = "/integrations",
        ["connectors"]     = "/integrations",
        ["brain"]          = "/brain",
        ["profile"]        = "/profile",
        ["billing"]        = "/billing",
        ["packs"]          = "/billing#packs",
        ["plans"]          = "/billing#plans",
        ["activity"]       = "/activity",
        ["dashboard"]      = "/dashboard",
        ["support"]        = "/tickets",
    };

    /// <summary>
    /// How the greeting chip acts: Say = a discussion starter; Menu = reveal the support menu;
    /// Route = navigate to a panel path; Open = the panel opens the URL itself (mailto: / tel: / wa.me).
    /// </summary>
    public GreetAct Act()
    {
        // A null or empty Kind acts as a discussion starter.
        var kind = string.IsNullOrEmpty(Kind) ? "say" : Kind;
        var key = SessionKey ?? "";
        // Set only for a non-empty session key; escaping keeps a key containing "/" or spaces as
        // one path segment.
        var productPath = key.Length > 0 ? $"/activity/conversations/{Uri.EscapeDataString(key)}" : null;
        // Kinds match case-sensitively; unknown ones go through Paths, then "/dashboard". WhatsApp
        // routes in-panel when a session key exists, else wa.me keeps ASCII digits only: "+1
        // 555-0100" gives "15550100". "call" drops whitespace only, giving "tel:+1555-0100".
        return kind switch
        {
            "say" => new GreetAct(GreetActKind.Say, Label ?? ""),
            "call" => new GreetAct(GreetActKind.Open, "tel:" + new string((Phone ?? "").Where(ch => !char.IsWhiteSpace(ch)).ToArray())),
            "email" => new GreetAct(GreetActKind.Open, "mailto:" + Email),
            "whatsapp" => productPath is not null ? new GreetAct(GreetActKind.Route, productPath) : new GreetAct(GreetActKind.Open, "https://wa.me/" + new string((Phone ?? "").Where(char.IsAsciiDigit).ToArray())),
            "conversation" => new GreetAct(GreetActKind.Route, productPath ?? "/activity/conversations"),
            "menu" => new GreetAct(GreetActKind.Menu, ""),
            _ => new GreetAct(GreetActKind.Route, Paths.GetValueOrDefault(kind, "/dashboard")),
        };
    }
}

/// <summary>The act behind a greeting chip (<see cref="GreetingChip.Act"/>).</summary>
public sealed record GreetAct(GreetActKind Kind, string Target);

/// <summary>How a greeting chip acts.</summary>
public enum GreetActKind
{
    /// <summary>A discussion starter — in-place submit, no navigation.</summary>
    Say,
    /// <summary>
    /// Reveals the support menu; Target is empty.
    /// </summary>
    Menu,
    /// <summary>
    /// Target is a panel path.
    /// </summary>
    Route,
    /// <summary>
    /// Target is a URL the panel opens itself.
    /// </summary>
    Open,
}
