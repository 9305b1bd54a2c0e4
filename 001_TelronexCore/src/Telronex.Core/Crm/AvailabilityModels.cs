using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Telronex.Core.Crm;

/// <summary>A configuração da disponibilidade — o corpo do save.</summary>
public sealed class AvCfg
{
    /// <summary>
    /// This is a deep copy made by a JSON round trip through the generated context, so nested lists
    /// and Off entries are not shared with the original. Only properties that the context
    /// serialises are carried over.
    /// </summary>
    public AvCfg Clone() =>
        JsonSerializer.Deserialize(JsonSerializer.Serialize(this, AvailabilityJson.Default.AvCfg), AvailabilityJson.Default.AvCfg)!;
    public List<List<string>> Day(int d)
    {
        var k = d.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The key is the day number as invariant text. A missing or null entry is replaced by a
        // new list that is stored in Hours, so adding to the returned list changes this config.
        if (!Hours.TryGetValue(k, out var v) || v is null) Hours[k] = v = [];
        return v!;
    }
    public bool Enabled { get; set; } = false;
    public Dictionary<string, List<List<string>>> Hours { get; set; } = []; // dia da semana → faixas (["09:00","12:00"],…)
    /// <summary>
    /// These int? settings keep null distinct from 0.
    /// </summary>
    public int? MinNoticeH { get; set; } = null;                   // antecedência mínima, em horas
    public int? MaxDays { get; set; } = null;                      // janela reservável, em dias
    public int? BufferMin { get; set; } = null;                    // descanso entre marcações, em minutos
    public int? DefaultMin { get; set; } = null;                   // duração predefinida, em minutos
    public List<AvOff> Off { get; set; } = [];                     // ausências
    public bool CheckAll { get; set; } = true;
    public List<string> CheckCals { get; set; } = [];
    public bool Write { get; set; } = true;
    public string WriteCal { get; set; } = "";
    public bool TipOff { get; set; } = false;
    public string PageTitle { get; set; } = "";
    public string PageDesc { get; set; } = "";
    public string PageLoc { get; set; } = "";
}

/// <summary>Uma ausência: de, até e título.</summary>
public sealed class AvOff
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Title { get; set; } = "";
}

/// <summary>Um calendário na lista.</summary>
public sealed class AvCal
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Primary { get; set; }
    public bool Holidays { get; set; }
    public bool CanWrite { get; set; }
}

/// <summary>O estado do separador — ligação, erro de leitura, configuração
/// guardada e calendários.</summary>
public sealed class AvState
{
    public bool Connected { get; set; }
    public string? ReadAt { get; set; }
    public string? ReadErr { get; set; }
    public Dictionary<string, bool> Providers { get; set; } = [];
    public string Handle { get; set; } = "";
    public AvCfg Cfg { get; set; } = new();
    public List<AvCal> Cals { get; set; } = [];
    public string Provider { get; set; } = "";
    public string Tz { get; set; } = "";
}

/// <summary>Um dia da preview do cliente.</summary>
public sealed class AvDay
{
    public string Date { get; set; } = "";
    public int Wd { get; set; }
    public bool Open { get; set; }
    public List<List<string>> Free { get; set; } = [];
}

/// <summary>A preview do cliente.</summary>
public sealed class AvPreview
{
    public bool Enabled { get; set; }
    public bool TipOff { get; set; }
    public List<AvDay> Days { get; set; } = [];
    public Dictionary<string, List<List<string>>> Taken { get; set; } = []; // dia → [de,até] ocupados
}

/// <summary>Uma pergunta do formulário de marcação.</summary>
public sealed class EtQuestion
{
    public string Label { get; set; } = "";
    public string Type { get; set; } = "text";
    public List<string> Options { get; set; } = [];
    public bool Required { get; set; }
}

/// <summary>Um tipo de evento.</summary>
public sealed class EventType
{
    /// <summary>
    /// This makes the same JSON round-trip deep copy as AvCfg.Clone, so edits to the copy's Hours
    /// or Questions leave the original untouched.
    /// </summary>
    public EventType Clone() =>
        JsonSerializer.Deserialize(JsonSerializer.Serialize(this, AvailabilityJson.Default.EventType), AvailabilityJson.Default.EventType)!;
    public List<List<string>> Day(int d)
    {
        var k = d.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Like AvCfg.Day, a missing or null day is created and stored, so the returned list is
        // live in Hours.
        if (!Hours.TryGetValue(k, out var v) || v is null) Hours[k] = v = [];
        return v!;
    }
    public long Id { get; set; }
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// These initial values apply to a new type and to any JSON that omits the property, because
    /// deserialising keeps an initializer when no value is read.
    /// </summary>
    public int Minutes { get; set; } = 30;
    public string LocKind { get; set; } = "meet";
    public string LocText { get; set; } = "";
    public string Desc { get; set; } = "";
    public string Color { get; set; } = "#4f46e5";                 // cor em hex
    public Dictionary<string, List<List<string>>> Hours { get; set; } = [];
    public bool OwnHours { get; set; }                             // true = horário próprio do tipo
    public bool AskPhone { get; set; } = true;
    public List<EtQuestion> Questions { get; set; } = [];
    public bool Active { get; set; } = true;
    public string Until { get; set; } = "";
    public int Sort { get; set; }
    public int? MaxDays { get; set; } = null;                      // janela própria do tipo
    public int? BufferMin { get; set; } = null;                    // descanso próprio do tipo
    public int? NoticeH { get; set; } = null;                      // antecedência mínima própria do tipo
}
