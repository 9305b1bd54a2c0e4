using System.Text.Json.Nodes;

namespace Telronex.Core.Kits;

/// <summary>A result cell: a pre-formatted, pre-escaped string ready to embed in a chart
/// label/tooltip, plus an optional CSS color resolved from a palette index.</summary>
public sealed record KitCell(string Text, string? Color = null);
