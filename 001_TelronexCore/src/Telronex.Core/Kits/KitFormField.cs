using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Telronex.Core.Kits;

/// <summary>
/// Record equality compares Cols and OnChange by reference, so fields built with separate but
/// identical lists or objects are unequal. RefKey defaults to "id", Store to true and Cols to
/// empty, so plain fields need none of them set.
/// </summary>
public sealed record KitFormField(string Key, string LabelKey, string Type, bool Required,
    string Enum, string RefCollection, string RefField, string RefKey = "id")
{
    public bool Store { get; init; } = true;                 // false → not saved to the doc (virtual/linked display)
    public string? Where { get; init; }                      // extra filter on a ref pick (subordinate / dependent dropdown)
    public JsonObject? OnChange { get; init; }               // server action run when the value changes
    public string? OptionsExpr { get; init; }                // expression that builds the ref's options at fill time
    public string? ReadonlyWhen { get; init; }               // expression deciding whether the input is disabled
    public string? LineCheck { get; init; }                  // line validation expression → Line Items column alert
    public string? LineMsgKey { get; init; }                 // message key for LineCheck
    public bool LineSilent { get; init; }                    // LineCheck also suppresses stock validation
    public double? Min { get; init; }                        // numeric-input floor
    public bool CreateOnly { get; init; }                    // locked (readonly) once a doc exists
    public bool None { get; init; }                          // include a "— None —" first option (ref selects)
    public string? Value { get; init; }
    // A composite shown as one input, made of the nested column fields.
    public IReadOnlyList<KitFormField> Cols { get; init; } = [];
};
