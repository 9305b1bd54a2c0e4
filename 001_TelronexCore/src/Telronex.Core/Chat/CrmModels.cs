/*
 * Defines the JSON shapes for CRM data, read and written with System.Text.Json. Each
 * JsonPropertyName attribute maps a snake_case key onto a positional record property.
 * DashboardFull nests KpiFull, CountsFull and two typed lists, while ListOf<T> and SalesList pair
 * a page of items with a total.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// CRM data shapes. Money is a number, times are ISO strings.
public sealed record Automation(
    [property: JsonPropertyName("kind")]
    string Kind,
    [property: JsonPropertyName("id")]
    long Id,
    [property: JsonPropertyName("title")]
    string Title,
    [property: JsonPropertyName("when")]
    string When,
    [property: JsonPropertyName("next_run_at")]
    string NextRunAt,
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("actions")]
    List<string> Actions);

/// <summary>
/// The two sales figures are doubles next to a currency string. SalesPrev30 can be zero, so a
/// change ratio between the periods needs a guard.
/// </summary>
public sealed record KpiFull(
    [property: JsonPropertyName("leads_new")]
    int LeadsNew,
    [property: JsonPropertyName("tasks_open")]
    int TasksOpen,
    [property: JsonPropertyName("tasks_overdue")]
    int TasksOverdue,
    [property: JsonPropertyName("sales_30")]
    double Sales30,
    [property: JsonPropertyName("sales_prev_30")]
    double SalesPrev30,
    [property: JsonPropertyName("currency")]
    string Currency);

public sealed record CountsFull(
    [property: JsonPropertyName("calendar_7")]
    int Calendar7);

/// <summary>
/// If a key is absent from the JSON, System.Text.Json passes the default value to the constructor,
/// so these reference properties come back null.
/// </summary>
public sealed record DashboardFull(
    [property: JsonPropertyName("kpi")]
    KpiFull Kpi,
    [property: JsonPropertyName("counts")]
    CountsFull Counts,
    [property: JsonPropertyName("upcoming")]
    List<AgendaEntry> Upcoming,
    [property: JsonPropertyName("overdue")]
    List<CrmTask> Overdue);

/// <summary>
/// Total is read from its own key and is never checked against Items.Count.
/// </summary>
public sealed record ListOf<T>(
    [property: JsonPropertyName("items")]
    List<T> Items,
    [property: JsonPropertyName("total")]
    int Total);

/// <summary>
/// Adds two string-keyed number maps to the usual items-and-total pair, and JSON object keys become
/// dictionary keys unchanged.
/// </summary>
public sealed record SalesList(
    [property: JsonPropertyName("items")]
    List<CrmSale> Items,
    [property: JsonPropertyName("total")]
    int Total,
    [property: JsonPropertyName("sums")]
    Dictionary<string, double> Sums,
    [property: JsonPropertyName("pipeline")]
    Dictionary<string, double> Pipeline);
