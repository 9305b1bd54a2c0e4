using System.Text.Json;

namespace Telronex.Core.Chat;

// The presenter's contract — the app's output vocabulary. The LLM drafts one JSON `pv`
// object per app assistant turn; these records are its typed, render-ready form; each
// frontend maps them onto its components.

/// <summary>A button the user can press. <see cref="Page"/> navigates the shell to that
/// page; with no Page and a Say it sends that text as the user's next message; with neither
/// it dispatches <see cref="Cmd"/> through the command pipeline.</summary>
public sealed record PvAction(string Label, bool Primary, string? Page, string? Say,
    string? Cmd, System.Text.Json.Nodes.JsonObject? Args);

/// <summary>An input-form field.</summary>
public sealed record PvField(string Name, string Label, string Type, string Value,
    bool Required, IReadOnlyList<(string Value, string Label)> Options);

/// <summary>One render-ready part of a presenter view.</summary>
public abstract record PvPart
{
    protected PvPart() { }
}

/// <summary>Subheading text inside the drawer.</summary>
public sealed record PvHeading(string Text) : PvPart;

/// <summary>Direct values — label/value pairs (Info, Forecast). Each frontend draws them in
/// its own vocabulary from this one list.</summary>
public sealed record PvStats(IReadOnlyList<(string Value, string Label)> Items) : PvPart;

/// <summary>Inventory items as card rows.</summary>
public sealed record PvItems(IReadOnlyList<CardRow> Items) : PvPart;

/// <summary>A short sentence / status text.</summary>
public sealed record PvEmpty(string Text) : PvPart;

/// <summary>Field pairs of two strings each.</summary>
public sealed record PvFields(IReadOnlyList<(string L, string V)> Items) : PvPart;
