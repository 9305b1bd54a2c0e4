/*
 * Declares the data shapes for the CRM's JSON payloads: leads and their memories, enrichment,
 * photos, brain rules, conversations, overview dashboards and activity suggestions. Each property
 * is bound to a fixed snake_case or Spanish key through JsonPropertyName rather than through a
 * naming policy. Most collections start as empty instances, so an omitted array or object
 * deserializes as empty rather than null, while nullable properties stay null when their key is
 * missing or null. The closing ActivityAJson class is a System.Text.Json source-generation context
 * whose partial body is produced at build time, and it covers only the types listed in its
 * JsonSerializable attributes and the types nested inside them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Crm;

// Listing
public class LeadList
{
    /// <summary>
    /// Total is a long while Page and PageSize are int, so the count can exceed the int range even
    /// though the paging values cannot. Items defaults to an empty list, so a response without an
    /// "items" key still gives a non-null list to iterate.
    /// </summary>
    [JsonPropertyName("total")] public long Total { get; set; }
    [JsonPropertyName("page")] public int Page { get; set; }
    [JsonPropertyName("page_size")] public int PageSize { get; set; }
    [JsonPropertyName("items")] public List<Lead> Items { get; set; } = new();
}

/// <summary>
/// Uses the same keys as the matching properties of Lead, so one JSON object can be read into
/// either class. Keys this class does not declare are ignored on read.
/// </summary>
public class LeadDetail
{
    [JsonPropertyName("id")] public int Id { get; set; }

    [JsonPropertyName("last_name")] public string? LastName { get; set; }

    [JsonPropertyName("zoho_link")] public string? ZohoLink { get; set; }

    [JsonPropertyName("zoho_deal_id")] public string? ZohoDealId { get; set; }

    [JsonPropertyName("zoho_lead_id")] public string? ZohoLeadId { get; set; }
}

/// <summary>Item del listado de leads.</summary>
public class Lead
{
    [JsonPropertyName("id")] public int Id { get; set; }
    /// <summary>
    /// SessionId defaults to an empty string, so a payload without "session_id" yields "" rather
    /// than null, though an explicit JSON null would still set null.
    /// </summary>
    [JsonPropertyName("session_id")] public string SessionId { get; set; } = "";

    // Identidad
    [JsonPropertyName("nombre_lead")] public string? NombreLead { get; set; }
    [JsonPropertyName("correo")] public string? Correo { get; set; }
    [JsonPropertyName("telefono")] public string? Telefono { get; set; }
    [JsonPropertyName("empresa")] public string? Empresa { get; set; }
    [JsonPropertyName("producto")] public string? Producto { get; set; }
    [JsonPropertyName("notas")] public string? Notas { get; set; }
    [JsonPropertyName("origen")] public string? Origen { get; set; }
    [JsonPropertyName("version")] public string? Version { get; set; }
    /// <summary>
    /// When the payload omits "estado", the lead keeps "nuevo". An explicit JSON null would
    /// overwrite that default.
    /// </summary>
    [JsonPropertyName("estado")] public string Estado { get; set; } = "nuevo";
    /// <summary>
    /// Score and the int counters in this class are non-nullable, so an absent key reads as 0 and
    /// cannot be told apart from a real zero.
    /// </summary>
    [JsonPropertyName("score")] public double Score { get; set; }
    [JsonPropertyName("estado_final")] public string? EstadoFinal { get; set; }
    [JsonPropertyName("auto_draft")] public bool AutoDraft { get; set; }
    [JsonPropertyName("memorias")] public int Memorias { get; set; }

    // Email relacionado
    [JsonPropertyName("email_estado")] public string? EmailEstado { get; set; }
    /// <summary>
    /// These timestamps are parsed from ISO 8601 text, and an absent or null key leaves them null.
    /// </summary>
    [JsonPropertyName("email_claim_at")] public DateTime? EmailClaimAt { get; set; }
    [JsonPropertyName("email_enviado_at")] public DateTime? EmailEnviadoAt { get; set; }

    // Sesión
    [JsonPropertyName("sesion_id")] public string? SesionId { get; set; }
    [JsonPropertyName("sesion_estado")] public string? SesionEstado { get; set; }
    [JsonPropertyName("sesion_canal")] public string? SesionCanal { get; set; }
    [JsonPropertyName("sesion_canal_origen")] public string? SesionCanalOrigen { get; set; }
    /// <summary>
    /// Unlike the other timestamps, this one is kept as a raw string and not parsed as DateTime, so
    /// whatever text the server sends passes through unchanged.
    /// </summary>
    [JsonPropertyName("sesion_actualizado")] public string? SesionActualizado { get; set; }

    // Métricas nuevas v8.1.1
    [JsonPropertyName("intentos_reclamo_humano")] public int IntentosReclamoHumano { get; set; }
    [JsonPropertyName("actividades_humano")] public int ActividadesHumano { get; set; }
    [JsonPropertyName("dias_inactividad")] public int DiasInactividad { get; set; }

    // CRM Zoho
    [JsonPropertyName("zoho_lead_id")] public string? ZohoLeadId { get; set; }
    [JsonPropertyName("zoho_lead_sync_at")] public DateTime? ZohoLeadSyncAt { get; set; }
    [JsonPropertyName("zoho_deal_id")] public string? ZohoDealId { get; set; }
    [JsonPropertyName("zoho_deal_sync_at")] public DateTime? ZohoDealSyncAt { get; set; }
    [JsonPropertyName("zoho_link")] public string? ZohoLink { get; set; }

    [JsonPropertyName("created_at")] public DateTime? CreatedAt { get; set; }
    [JsonPropertyName("updated_at")] public DateTime? UpdatedAt { get; set; }
}

// Memorias
public class LeadMemory
{
    /// <summary>
    /// Memory ids are long while lead ids are int, so the two id types are not interchangeable in
    /// this model.
    /// </summary>
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("tipo")] public string Tipo { get; set; } = "";
    [JsonPropertyName("contenido")] public string Contenido { get; set; } = "";
    [JsonPropertyName("importancia")] public int Importancia { get; set; }
    [JsonPropertyName("fuente")] public string? Fuente { get; set; }
    [JsonPropertyName("created_at")] public DateTime? CreatedAt { get; set; }
}

public class LeadBySession
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("nombre_lead")] public string? NombreLead { get; set; }
    [JsonPropertyName("correo")] public string? Correo { get; set; }
}

public class LeadEnrich
{
    [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; }
    [JsonPropertyName("lead_id")] public int LeadId { get; set; }

    /// <summary>
    /// Values are nullable, so a field reported with a JSON null stays in the dictionary as a key
    /// with a null value. This is distinct from a key that is missing entirely.
    /// </summary>
    [JsonPropertyName("extracted_fields")]
    public Dictionary<string, string?> ExtractedFields { get; set; } = new();

    [JsonPropertyName("extracted_at")] public DateTime? ExtractedAt { get; set; }
    [JsonPropertyName("fill_rate")] public double FillRate { get; set; }
    [JsonPropertyName("warnings")] public List<string> Warnings { get; set; } = new();
}

public class LeadPhoto
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("lead_id")] public int LeadId { get; set; }
    /// <summary>
    /// Mime and Url default to empty strings, so an absent "url" reads as "" rather than null.
    /// </summary>
    [JsonPropertyName("mime")] public string Mime { get; set; } = "";
    [JsonPropertyName("filename")] public string? Filename { get; set; }
    [JsonPropertyName("caption")] public string? Caption { get; set; }
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("created_at")] public DateTime? CreatedAt { get; set; }
}

public class AiFillOut
{
    /// <summary>
    /// Unlike ExtractedFields in LeadEnrich, the values here are declared as non-nullable strings.
    /// </summary>
    [JsonPropertyName("filled_fields")]
    public Dictionary<string, string> FilledFields { get; set; } = new();
}

// Brain rules
public class BrainRule
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("tenant_id")] public string TenantId { get; set; } = "";
    [JsonPropertyName("scope")] public string Scope { get; set; } = "";
    [JsonPropertyName("tipo")] public string Tipo { get; set; } = "";
    [JsonPropertyName("prioridad")] public int Prioridad { get; set; }
    [JsonPropertyName("contenido")] public string Contenido { get; set; } = "";
    [JsonPropertyName("contenido_en")] public string? ContenidoEn { get; set; }
    /// <summary>
    /// Activa is a plain bool, so a rule whose payload lacks "activa" deserializes as inactive.
    /// Likewise, a missing "prioridad" reads as 0.
    /// </summary>
    [JsonPropertyName("activa")] public bool Activa { get; set; }
    [JsonPropertyName("created_at")] public DateTime? CreatedAt { get; set; }
    [JsonPropertyName("updated_at")] public DateTime? UpdatedAt { get; set; }
}

// Conversations
public class ConvList
{
    /// <summary>
    /// Carries only a total and the items, with no page or page_size fields like LeadList has.
    /// </summary>
    [JsonPropertyName("total")] public long Total { get; set; }
    [JsonPropertyName("items")] public List<ConvDetail> Items { get; set; } = new();
}

public class ConvDetail
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("msgs")] public int Msgs { get; set; }
    /// <summary>
    /// Media is nullable, so a conversation without a "media" object gives null, and readers must
    /// check it before reading the counts.
    /// </summary>
    [JsonPropertyName("media")] public ConvMedia? Media { get; set; }
}

public class ConvMedia
{
    [JsonPropertyName("images")] public int Images { get; set; }
    [JsonPropertyName("photos_in")] public int PhotosIn { get; set; }
    [JsonPropertyName("docs")] public int Docs { get; set; }
}

public class OkOut
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("mensaje")] public string? Mensaje { get; set; }
    /// <summary>
    /// Id is a nullable long, so a reply without "id" gives null, which is distinguishable from an
    /// id of zero.
    /// </summary>
    [JsonPropertyName("id")] public long? Id { get; set; }
}

public class EmailAutopilotOf
{
    /// <summary>
    /// Shares the "ok", "id" and "mensaje" keys with OkOut, but Id here is a non-nullable int and
    /// "enabled" is added.
    /// </summary>
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("mensaje")] public string? Mensaje { get; set; }
}

// Overview
public class OverviewData
{
    /// <summary>
    /// Each KPI name maps to a double, so with default number handling a KPI sent as a JSON string
    /// makes deserialization fail. Pipeline and the monthly lists are empty rather than null when
    /// omitted.
    /// </summary>
    [JsonPropertyName("kpis")] public Dictionary<string, double> Kpis { get; set; } = new();
    [JsonPropertyName("pipeline")] public Dictionary<string, OvPipe> Pipeline { get; set; } = new();
    [JsonPropertyName("incoming")] public List<OvMonth> Incoming { get; set; } = new();
    [JsonPropertyName("forecast")] public List<OvMonth> Forecast { get; set; } = new();
    [JsonPropertyName("upcoming")] public List<OvUpcoming> Upcoming { get; set; } = new();
}

/// <summary>
/// These positional records are built through their primary constructors, with System.Text.Json
/// matching each parameter to the property of the same name. The property: target places each JSON
/// key on that generated property.
/// </summary>
public record OvPipe(
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("amount")] double Amount);

public record OvMonth(
    [property: JsonPropertyName("month")] string Month,
    [property: JsonPropertyName("amount")] double Amount,
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("leads")] int Leads);

/// <summary>
/// Every field is nullable, and Date and Time are kept as strings rather than parsed.
/// </summary>
public record OvUpcoming(
    [property: JsonPropertyName("date")] string? Date,
    [property: JsonPropertyName("time")] string? Time,
    [property: JsonPropertyName("kind")] string? Kind,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("url")] string? Url);

// Activity AI suggestions
public class SuggestedTasks
{
    /// <summary>
    /// Each key maps to a list of task strings. The same dictionary type is also registered on its
    /// own in the context, so it can be read bare without the wrapping "tasks" object.
    /// </summary>
    [JsonPropertyName("tasks")]
    public Dictionary<string, List<string>> Tasks { get; set; } = new();
}

public record SuggestedTask(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("task")] string? Task,
    [property: JsonPropertyName("type")] string? Type);

/// <summary>Source-generated serialization context.</summary>
[JsonSerializable(typeof(LeadList))]
[JsonSerializable(typeof(LeadDetail))]
[JsonSerializable(typeof(Lead))]
[JsonSerializable(typeof(LeadMemory))]
[JsonSerializable(typeof(LeadBySession))]
[JsonSerializable(typeof(LeadEnrich))]
[JsonSerializable(typeof(LeadPhoto))]
[JsonSerializable(typeof(AiFillOut))]
[JsonSerializable(typeof(List<BrainRule>))]
[JsonSerializable(typeof(BrainRule))]
[JsonSerializable(typeof(ConvList))]
[JsonSerializable(typeof(ConvDetail))]
[JsonSerializable(typeof(ConvMedia))]
[JsonSerializable(typeof(OkOut))]
[JsonSerializable(typeof(EmailAutopilotOf))]
[JsonSerializable(typeof(OverviewData))]
[JsonSerializable(typeof(SuggestedTasks))]
[JsonSerializable(typeof(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>))]
[JsonSerializable(typeof(JsonElement))]
internal sealed partial class ActivityAJson : JsonSerializerContext {}
