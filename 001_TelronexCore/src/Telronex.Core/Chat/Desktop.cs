using System.Collections.Generic;
using Telronex.Core.Chat;

namespace Telronex.Core.Chat
{
    /// <summary>
    /// Value equality compares Rows by list reference, not contents, so boxes with equal rows in
    /// different lists are unequal.
    /// </summary>
    public sealed record CardBox(string Head, string Link, List<CardRow> Rows)
    {
        public string? Big { get; init; }
        public string? BigOf { get; init; }
        public double? Meter { get; init; }
        public string? Muted { get; init; }
        public string? SubHead { get; init; }
        /// <summary>
        /// Defaults to false when not set in an initializer.
        /// </summary>
        public bool Automations { get; init; }
    }

    public sealed record ChatCard(string Kind, string? Intro, List<CardKpi>? Kpis, List<CardBox>? Boxes, string Text);
}
