using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// <summary>Live pipeline numbers (GET /ai/chat/kpis). Unknown fields are ignored.</summary>
public sealed record Kpi(
    [property: JsonPropertyName("leads_new")] int LeadsNew,
    [property: JsonPropertyName("clients")] int Clients,
    [property: JsonPropertyName("tasks_open")] int TasksOpen,
    [property: JsonPropertyName("tasks_overdue")] int TasksOverdue,
    [property: JsonPropertyName("sales_30")] double Sales30,
    [property: JsonPropertyName("meetings_7")] int Meetings7,
    [property: JsonPropertyName("currency_symbol")] string CurrencySymbol);

/// <summary>FAB item-count badges (GET /ai/chat/counts). Unknown fields are ignored.</summary>
public sealed record Counts(
    [property: JsonPropertyName("agenda")] int Agenda,
    [property: JsonPropertyName("tasks")] int Tasks,
    [property: JsonPropertyName("automations")] int Automations,
    [property: JsonPropertyName("calendar_7")] int Calendar7,
    [property: JsonPropertyName("conversations")] int Conversations);
