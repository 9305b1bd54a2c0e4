using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Telronex.Core.Crm
{
    /// <summary>How a sheet field is shown and edited. The long names are the same kinds under the
    /// names the desktop sheet uses.</summary>
    public enum SheetFieldType
    {
        Text, Area, Num, Sel, Tel, Lead, Date, Time, DateTime, Day, Items, Fixed, Price, Month, Button,
        /// <summary>
        /// Each long name is an alias with the same value as its short name, so the two compare
        /// equal; which of the two names a value prints as is not fixed.
        /// </summary>
        Number = Num, Select = Sel, Phone = Tel, Itens = Items,
    }

    /// <summary>One field of a sheet: its key in the record, its caption and kind, and the optional
    /// hooks <see cref="ActivityBSheets"/> describes (Options, Show, Put, Get, Tag).</summary>
    public sealed class SheetField(string key, string label, SheetFieldType type)
    {
        public string Key { get; } = key;
        public string Label { get; } = label;
        public SheetFieldType Type { get; } = type;
        public Func<IReadOnlyList<(string Key, string Text)>>? Options { get; init; }
        public bool Tag { get; init; }
        public Func<JsonObject, string>? Show { get; init; }
        public Func<string, JsonNode?>? Put { get; init; }
        public Func<JsonObject, string>? Get { get; init; }
        /// <summary>The time a date-time takes when none was typed.</summary>
        public string DefaultTime { get; init; } = "09:00";
        /// <summary>Offered while the record is being created only.</summary>
        public bool NewOnly { get; init; }
    }

    /// <summary>A titled group of fields on a sheet.</summary>
    public sealed record SheetGroup(string Glyph, string Title, IReadOnlyList<SheetField> Fields);

    /// <summary>The sheet of one card kind (see <see cref="ActivityBSheets"/>).</summary>
    public sealed class SheetDef
    {
        public string Kind { get; init; } = "";
        public string Glyph { get; init; } = "";
        public string Back { get; init; } = "";
        /// <summary>The ai-fill section, or null when the sheet has no AI box.</summary>
        public string? Ai { get; init; }
        /// <summary>
        /// Empty by default, so a sheet that names no required keys requires nothing.
        /// </summary>
        public IReadOnlyList<string> Required { get; init; } = [];
        /// <summary>The record is read from its list rather than from its own path.</summary>
        public bool FromList { get; init; }
        /// <summary>
        /// These defaults keep every hook callable: an unset title or subtitle is empty, an unset
        /// Done gives null and an unset ReadOnly gives false.
        /// </summary>
        public Func<JsonObject, string> Title { get; init; } = _ => "";
        public Func<JsonObject, string> Sub { get; init; } = _ => "";
        public Func<JsonObject> Init { get; init; } = () => new JsonObject();
        public Func<JsonObject, (string Status, string Label)?> Done { get; init; } = _ => null;
        public Func<JsonObject, bool> ReadOnly { get; init; } = _ => false;
        public IReadOnlyList<SheetGroup> Groups { get; init; } = [];

        /// <summary>Every field, group by group.</summary>
        public IEnumerable<SheetField> Fields => Groups.SelectMany(g => g.Fields);

        /// <summary>
        /// Searches group by group, so when two groups hold the same key the first one wins; null
        /// when no field has the key.
        /// </summary>
        public SheetField? Field(string key) => Fields.FirstOrDefault(f => f.Key == key);
    }
}
