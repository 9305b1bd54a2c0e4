using System.Collections.Generic;

namespace Telronex.Core.Kits;
/// <summary>One named tab of a kit.</summary>
/// <param name="Id">Unique section id within the kit.</param>
/// <param name="Type">Section type, e.g. <c>table</c>.</param>
/// <param name="Collection">The JSON-state collection this section edits.</param>
/// <param name="IdField">Row id field.</param>
/// <param name="SortField">Sort field.</param>
/// <param name="SortDesc">Sort direction.</param>
/// <param name="Columns">Table columns.</param>
/// <param name="Form">Edit-form fields.</param>
/// <param name="Filters">Filter controls.</param>
/// <param name="Search">Free-text search fields.</param>
/// <param name="Actions">Row actions.</param>
/// <param name="Derived">Derived fields.</param>
/// <param name="Board">Board pass-through object.</param>
/// <param name="Calendar">Calendar pass-through object.</param>
/// <param name="Cards">Gallery pass-through object.</param>
/// <param name="Kpis">KPI cards.</param>
/// <param name="Blocks">Section blocks.</param>
public sealed record KitSection(
    string Id, string Type, string Collection, string IdField, string SortField, bool SortDesc,
    IReadOnlyList<KitColumn> Columns, IReadOnlyList<KitFormField> Form,
    IReadOnlyList<KitFilter> Filters, IReadOnlyList<string> Search,
    IReadOnlyList<KitRowAction> Actions, IReadOnlyList<KitDerive> Derived,
    System.Text.Json.Nodes.JsonObject? Board, System.Text.Json.Nodes.JsonObject? Calendar,
    System.Text.Json.Nodes.JsonObject? Cards, IReadOnlyList<KitKpi> Kpis,
    IReadOnlyList<KitBlock> Blocks)
{
    /// <summary>Gets whether rows can be created.</summary>
    public bool Create { get; init; } = true;

    /// <summary>Gets whether rows can be deleted.</summary>
    public bool Delete { get; init; } = true;

    /// <summary>Gets default values applied to newly created rows.</summary>
    public System.Text.Json.Nodes.JsonObject? Defaults { get; init; }

    /// <summary>Gets the fixed filter predicate.</summary>
    public System.Text.Json.Nodes.JsonObject? Where { get; init; }

    /// <summary>Gets the filter control id to preselect.</summary>
    public string? FilterDefault { get; init; }

    /// <summary>Gets the section summary text.</summary>
    public KitText? Summary { get; init; }

    /// <summary>Gets the label of a created row.</summary>
    public KitWrites Writes { get; init; } = KitWrites.None;

    /// <summary>Gets cross-section links.</summary>
    public IReadOnlyList<KitLink> Links { get; init; } = [];

    /// <summary>Gets the object field name for history links.</summary>
    public string? Object { get; init; }

    /// <summary>Gets the section subtitle.</summary>
    public KitText? Subtitle { get; init; }

    /// <summary>Gets the section note.</summary>
    public KitText? Note { get; init; }

    /// <summary>Gets the section banner.</summary>
    public KitText? Banner { get; init; }

    /// <summary>Gets the widget source view and field name.</summary>
    public (string View, string Field)? WidgetsView { get; init; }

    /// <summary>Gets the row-iteration field for repeated blocks.</summary>
    public string? RowsEach { get; init; }

    /// <summary>Gets grouping pass-through data.</summary>
    public System.Text.Json.Nodes.JsonObject? Group { get; init; }

    /// <summary>Gets toast pass-through data.</summary>
    public System.Text.Json.Nodes.JsonObject? Toasts { get; init; }

    /// <summary>Gets gallery-only columns.</summary>
    public IReadOnlyList<KitColumn> CardOnly { get; init; } = [];

    /// <summary>Gets the rows count badge.</summary>
    public string? Badge { get; init; }

    /// <summary>Gets whether chip counts show.</summary>
    public bool ChipCounts { get; init; }

    /// <summary>Gets widget pass-through array.</summary>
    public System.Text.Json.Nodes.JsonArray? Widgets { get; init; }

    /// <summary>Gets whether rows are editable.</summary>
    public bool Edit { get; init; } = true;

    /// <summary>Gets the edit-enable predicate expression.</summary>
    public string? EditWhen { get; init; }

    /// <summary>Gets tool pass-through array.</summary>
    public System.Text.Json.Nodes.JsonArray? Tools { get; init; }
}
