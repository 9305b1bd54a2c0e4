/*
 * Immutable record shapes for display cards: KPI tiles and list rows, where every field except the
 * required leading ones has a default.
 */
using System;
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// <summary>
/// Icon, Value and Label are required; Kind and Note default to null and Up to false.
/// </summary>
public sealed record CardKpi(
    string Icon,
    string Value,
    string Label,
    string? Kind = null,
    string? Note = null,
    bool Up = false);

/// <summary>
/// Only Title is required; Tone defaults to an empty string rather than null, unlike the other
/// optional text fields.
/// </summary>
public sealed record CardRow(
    string Title,
    string? Sub = null,
    bool Bad = false,
    string? Pill = null,
    string Tone = "",
    string? Go = null,
    DateTime? Date = null,
    bool DateBox = false,
    string? Initials = null,
    int? TaskId = null,
    bool Done = false,
    string? WhatsApp = null,
    string? Email = null,
    Automation? Auto = null,
    double? Meter = null);
