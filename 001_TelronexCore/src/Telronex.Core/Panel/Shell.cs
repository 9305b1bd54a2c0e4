/*
 * Describes where a notification leads: a target kind, plus an optional page, path or URL that
 * defaults to null.
 */
using System.Text.Json.Nodes;

namespace Telronex.Core.Panel;

public sealed record NotifTarget(
    NotifTargetKind Kind, string? Page = null, string? Path = null, string? Url = null);
