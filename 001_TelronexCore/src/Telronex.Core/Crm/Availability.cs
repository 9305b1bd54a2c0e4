using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Crm;

// ── DTOs matching /var/telronex/availability/state.json --------------------
// [R2.2.0] helper типи для availability-календаря (Acuity-style filtering).
// Фронт показує лише слоти, що вкладаються в один з календарів.

public sealed class AvCal
{
    /// <summary>
    /// Explicit JsonPropertyName keys override the context's snake_case policy. Renaming a C#
    /// property therefore leaves the stored JSON keys unchanged, but editing a key string stops
    /// existing state.json entries from binding to it.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    /// <summary>
    /// A calendar object without "on" reads as false.
    /// </summary>
    [JsonPropertyName("on")] public bool On { get; set; }
    /// <summary>
    /// Keys absent from the file keep these initializers, so Days and Off become empty lists rather
    /// than null. An explicit JSON null still sets null.
    /// </summary>
    [JsonPropertyName("days")] public List<AvDay> Days { get; set; } = new();
    [JsonPropertyName("off")] public List<AvOff> Off { get; set; } = new();
}

public sealed class AvDay
{
    [JsonPropertyName("d")] public int D { get; set; }
    [JsonPropertyName("fr")] public List<List<string>> Fr { get; set; } = new();
}

public sealed class AvOff
{
    [JsonPropertyName("from")] public string From { get; set; } = "";
    [JsonPropertyName("to")] public string To { get; set; } = "";
    [JsonPropertyName("note")] public string? Note { get; set; }
}

public sealed class AvState
{
    [JsonPropertyName("tz")] public string Tz { get; set; } = "";
    /// <summary>
    /// When read through AvailabilityJson, numbers may also arrive quoted, so "15" and 15 both give
    /// 15. Absent keys read as 0.
    /// </summary>
    [JsonPropertyName("buffer_min")] public int BufferMin { get; set; }
    [JsonPropertyName("notice_h")] public int NoticeH { get; set; }
    [JsonPropertyName("max_days")] public int MaxDays { get; set; }
    [JsonPropertyName("gcal_id")] public string GcalId { get; set; } = "";

    /// <summary>
    /// [R2.2.0] Календарі. Якщо порожні — фронт фолбечить у "default" з Days/Off вище.
    /// </summary>
    [JsonPropertyName("calendars")] public List<AvCal> Calendars { get; set; } = new();

    /// <summary>[R2.2.0] ID календаря "за замовчуванням" для простих клієнтів.</summary>
    [JsonPropertyName("current_default")] public string CurrentDefault { get; set; } = "";

    /// <summary>
    /// These lists use the same JSON shape and keys as AvCal.Days and AvCal.Off, so the same AvDay
    /// and AvOff types parse both.
    /// </summary>
    [JsonPropertyName("days")] public List<AvDay> Days { get; set; } = new();
    [JsonPropertyName("off")] public List<AvOff> Off { get; set; } = new();
}

// ── Event types — окремий файл event_types.json --------------------------
// R2.3.61: винесено з availability/state.json — той файл переписується GAS
// пайплайном при кожному reconcile cron-циклі (раз на 5 хв), що created race conditions.

public sealed class EventType
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>
    /// A quoted value such as "30" is accepted here when read through AvailabilityJson.
    /// </summary>
    [JsonPropertyName("minutes")] public int Minutes { get; set; }
    [JsonPropertyName("loc_kind")] public string LocKind { get; set; } = ""; // "phone" | "meet"
    [JsonPropertyName("loc_text")] public string LocText { get; set; } = "";
    [JsonPropertyName("desc")] public string Desc { get; set; } = "";
    [JsonPropertyName("own_hours")] public bool OwnHours { get; set; }
    [JsonPropertyName("hours")] public Dictionary<string, List<List<string>>> Hours { get; set; } = new();
    [JsonPropertyName("ask_phone")] public bool AskPhone { get; set; }
    [JsonPropertyName("questions")] public List<EtQuestion> Questions { get; set; } = new();
    [JsonPropertyName("color")] public string Color { get; set; } = "";

    /// <summary>[R2.3.58] Чи тип активний (показується на lov-page).</summary>
    [JsonPropertyName("active")] public bool Active { get; set; } = true;

    /// <summary>[R2.3.58] URL slug — auto-gen з name (translit + kebab-case).</summary>
    [JsonPropertyName("slug")] public string Slug { get; set; } = "";

    /// <summary>[R2.3.58] Per-type обмеження горизонту бронювання.</summary>
    [JsonPropertyName("max_days")] public int? MaxDays { get; set; }
}

/// <summary>[R2.3.58] Питання про event_type (Acuity-style required fields).</summary>
public sealed class EtQuestion
{
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    /// <summary>
    /// A question stored without "who" reads as "client".
    /// </summary>
    [JsonPropertyName("who")] public string Who { get; set; } = "client"; // "host" | "client"
    [JsonPropertyName("required")] public bool Required { get; set; }
}

public sealed class EventTypesOut
{
    /// <summary>
    /// Keys in Calls are independent of Items: a listed ID does not need a matching question in any
    /// event type.
    /// </summary>
    [JsonPropertyName("items")] public List<EventType> Items { get; set; } = new();

    /// <summary>
    /// [R2.3.59] Stable IDs (Sheet1 col F): true = «я зателефоную», false = чекбокс
    /// «мені подзвонити». 6 вбудованих IDs (Q1137387440, Q1074722870 і т.д.) — НЕ потрапляють
    /// у custom Questions; рендеряться на фронті окремо з їх конкретним labelом у заявці.
    /// </summary>
    [JsonPropertyName("calls")] public Dictionary<string, bool> Calls { get; set; } = new();
}

/// <summary>Body для POST/PUT /api/admin/event-types.</summary>
public sealed record EventTypeBody(
    string Name,
    int Minutes,
    string LocKind,
    string LocText,
    string Desc,
    bool OwnHours,
    Dictionary<string, List<List<string>>> Hours,
    bool AskPhone,
    List<EtQuestion> Questions,
    string Color,
    bool Active,
    string Slug,
    int? MaxDays,
    string Until,
    int? BufferMin,
    int? NoticeH);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    NumberHandling = JsonNumberHandling.AllowReadingFromString)]
[JsonSerializable(typeof(AvState))]
[JsonSerializable(typeof(AvCfg))]
[JsonSerializable(typeof(AvPut))]
[JsonSerializable(typeof(AvPreview))]
[JsonSerializable(typeof(EventType))]
[JsonSerializable(typeof(EventTypesOut))]
[JsonSerializable(typeof(EventTypeBody))]
[JsonSerializable(typeof(AvOk))]
internal sealed partial class AvailabilityJson : JsonSerializerContext { }
