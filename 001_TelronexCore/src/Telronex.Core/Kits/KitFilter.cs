/*
 * Immutable filter over a field's values, carrying chips that Chip looks up by value.
 */
using System.Collections.Generic;
using System.Linq;

namespace Telronex.Core.Kits;

public sealed record KitFilter(string Field, string Enum, IReadOnlyList<string> Values, bool All)
{
    public IReadOnlyList<KitChip> Chips { get; init; } = [];
    /// <summary>
    /// Returns the first chip whose Value is exactly equal (ordinal string equality), or null when
    /// none matches or Chips is empty.
    /// </summary>
    public KitChip? Chip(string value)
        => Chips.FirstOrDefault(c => c.Value == value);
    public string? ValuesExpr { get; init; }
}
