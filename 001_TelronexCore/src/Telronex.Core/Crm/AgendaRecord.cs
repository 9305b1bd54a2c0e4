using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Crm;

/// <summary>
/// Modelo puro da ficha da agenda (reservas e eventos), sem UI.
/// </summary>
public static class AgendaRecord
{
    /// <summary>
    /// Only these two kinds get a record sheet; every other kind, "services" included, gives false.
    /// </summary>
    public static bool IsRecordView(string kind) => kind is "bookings" or "events";

    // ── Campos da ficha ──────────────────────────────────────────────────────

    // NotRows: campos que nunca aparecem como linha da ficha (o título vai no
    // cabeçalho; data, hora e duração vão juntos no «Quando»).
    static readonly string[] NotRows = ["title", "starts_at", "date", "time", "duration", "duration_min", "service", "currency"];

    /// <summary>O campo TÍTULO da ficha, consoante o tipo da agenda.</summary>
    public static string TitleKey(string kind) => kind switch
    {
        "bookings" => "service", "services" => "name", _ => "title",
    };

    static string S(JsonObject o, string k) => ActivityBData.Str(o, k);

    /// <summary>Liga as pessoas de uma reserva/evento → RecordPerson.</summary>
    static RecordPerson Person(JsonObject p)
    {
        // A lead_id that is absent, zero or negative becomes null, so the person has no lead link.
        var id = ActivityBData.Long(p, "lead_id");
        return new RecordPerson(
            S(p, "name"), S(p, "email"),
            ActivityBData.Str(p, "status"),
            ActivityBData.Bool(p, "organizer"),
            id is > 0 ? id : null,
            S(p, "phone"),
            S(p, "company"));
    }

    /// <summary>O contacto de uma reserva → RecordPerson (ou null).</summary>
    public static RecordPerson? Contact(JsonObject r)
    {
        var c = r["contact"] as JsonObject;
        // A contact with no name, phone or email counts as no contact, so the sheet shows none
        // rather than an empty person.
        if (c is null || (S(c, "name").Length == 0 && S(c, "phone").Length == 0 && S(c, "email").Length == 0))
            return null;
        return Person(c);
    }

    /// <summary>Os convidados de um evento de calendário.</summary>
    public static IReadOnlyList<RecordPerson> People(JsonObject r) =>
        ActivityBData.Objects(r["people"]).Select(Person).ToList();

    /// <summary>O link do evento no calendário: ext_link.</summary>
    public static string ExtLink(JsonObject r) => S(r, "ext_link");

    /// <summary>Organizador (só leitura).</summary>
    public static string Organizer(JsonObject r) => S(r, "organizer");

    /// <summary>Duração em minutos de um campo que nasce texto livre («30 min»,
    /// «1h»). 0 quando não há como saber.</summary>
    public static int DurationMinutes(string duration)
    {
        // The hours form is tried first. It takes an optional decimal with a dot or comma and
        // optional trailing minutes: "1h30" → 90, "1,5h" → 90, "2 h 15" → 135.
        var m = Regex.Match(duration ?? "", @"(\d+(?:[.,]\d+)?)\s*h(?:\s*(\d+))?", RegexOptions.IgnoreCase);
        if (m.Success)
            return (int)Math.Round(double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture) * 60)
                + (m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0);
        // Otherwise all digits are joined and read as minutes, so "30 min" → 30. A limit of eight
        // digits keeps int.Parse inside int range. No digits, or more than eight, gives 0, and
        // null is treated as empty.
        var digits = new string((duration ?? "").Where(char.IsDigit).ToArray());
        return digits.Length is > 0 and < 9 ? int.Parse(digits, CultureInfo.InvariantCulture) : 0;
    }

    /// <summary>A noção do «quando», com honestidade sobre o que não se sabe:
    /// uma reserva cuja hora não ficou clara fica MARCADA, não inventada.
    /// Sem duração na reserva, vale a do serviço ligado; na falta de ambos,
    /// 30 min.</summary>
    public static RecordWhen When(string kind, JsonObject r, IEnumerable<JsonObject>? services = null)
    {
        if (kind == "events")
        {
            // Events carry a full starts_at, so they are never flagged as having no time. A
            // missing or non-positive duration_min counts as 60.
            var s = ActivityBText.Local(S(r, "starts_at"));
            var m = ActivityBData.Int(r, "duration_min") is > 0 and var d ? d : 60;
            return new RecordWhen(s, m, false);
        }
        // The booking date must be exactly YYYY-MM-DD. The time only has to start with H:MM or
        // HH:MM, so anything after the minutes is ignored.
        var day = Regex.Match(S(r, "date"), @"^(\d{4})-(\d{2})-(\d{2})$");
        var hm = Regex.Match(S(r, "time"), @"^(\d{1,2}):(\d{2})");
        DateTime? start = null;
        if (day.Success)
            try
            {
                // An impossible date such as 2024-02-30 throws here and leaves start null instead
                // of failing the whole sheet.
                start = new DateTime(int.Parse(day.Groups[1].Value, CultureInfo.InvariantCulture),
                                     int.Parse(day.Groups[2].Value, CultureInfo.InvariantCulture),
                                     int.Parse(day.Groups[3].Value, CultureInfo.InvariantCulture));
                if (hm.Success)
                    start = start.Value.AddHours(int.Parse(hm.Groups[1].Value, CultureInfo.InvariantCulture)).AddMinutes(int.Parse(hm.Groups[2].Value, CultureInfo.InvariantCulture));
            }
            catch (ArgumentOutOfRangeException) { start = null; }
        var minutes = DurationMinutes(S(r, "duration"));
        if (minutes == 0)
        {
            var sid = S(r, "service_id");
            var svc = (services ?? Array.Empty<JsonObject>())
                .FirstOrDefault(s => S(s, "id") == sid && sid.Length > 0);
            // Any duration_min the service has is used, even zero. Only when it is absent does the
            // duration fall back to 30.
            minutes = svc is not null && ActivityBData.Int(svc, "duration_min") is { } d2 ? d2 : 30;
        }
        // NoTime is set only when the day parsed but the time did not, so a known day is shown
        // without an invented hour.
        return new RecordWhen(start, minutes, start is not null && !hm.Success);
    }

    static string Pad(int n) => n.ToString("00", CultureInfo.InvariantCulture);
    public static string Hm(DateTime d) => Pad(d.Hour) + ":" + Pad(d.Minute);

    /// <summary>O dia por extenso, consoante a língua.</summary>
    public static string LongDay(DateTime d, Lang lang)
    {
        var (culture, fmt) = lang.Code switch
        {
            "en" => ("en-GB", "dddd d MMMM"),
            "es" => ("es-ES", "dddd, d 'de' MMMM"),
            _ => ("pt-PT", "dddd, d 'de' MMMM"),
        };
        var text = d.ToString(fmt, CultureInfo.GetCultureInfo(culture));
        // Day names in these cultures can start in lowercase, so the first letter is raised using
        // the same culture. Empty text comes back unchanged.
        return text.Length == 0 ? text : char.ToUpper(text[0], CultureInfo.GetCultureInfo(culture)) + text[1..];
    }

    /// <summary>"Quinta-feira, 12 de maio · 14:30 – 15:00".</summary>
    public static string WhenText(RecordWhen w, Lang lang)
    {
        if (w.Start is null) return "";
        var d = w.Start.Value;
        // The end is start plus Minutes, so 14:30 with 30 gives "14:30 – 15:00". When NoTime is
        // set, only the day is shown.
        return LongDay(d, lang) + (w.NoTime ? "" : " · " + Hm(d) + " – " + Hm(d.AddMinutes(w.Minutes)));
    }

    // ── Quem é de quem ───────────────────────────────────────────────────────

    /// <summary>Se a categoria é a de um calendário importado.</summary>
    public static bool CalendarCategory(string category) =>
        Regex.IsMatch(category ?? "", @"^(Google|Outlook) Calendar$");

    /// <summary>Os campos da consulta: todos os com valor, exceto os NotRows
    /// e o telefone.</summary>
    public static IReadOnlyList<SheetField> ReadRows(SheetDef def, JsonObject r, Func<SheetField, string> display)
    {
        var rows = new List<SheetField>();
        foreach (var f in def.Fields)
        {
            if (NotRows.Contains(f.Key)) continue;          // NotRows
            if (display(f).Length == 0) continue;           // campos vazios
            if (f.Key == "phone") continue;                 // telefone fica fora das linhas
            // client_name is left out when the contact already has a name.
            if (f.Key == "client_name" && r["contact"] is JsonObject c && S(c, "name").Length > 0) continue;
            // Imported calendar categories such as "Google Calendar" are not shown as a row.
            if (f.Key == "category" && CalendarCategory(S(r, "category"))) continue;
            rows.Add(f);
        }
        return rows;
    }

    /// <summary>Os campos editáveis por alterar: sem o título, sem os campos de
    /// tempo, sem preço/mês e sem os NewOnly.</summary>
    public static IReadOnlyList<SheetField> EditFields(SheetDef def)
    {
        var tk = TitleKey(def.Kind);
        // SaveBody writes the title and the time fields from their own inputs, so they must not
        // also appear here as editable fields.
        return [.. def.Fields.Where(f => f.Key != tk && f.Key is not ("starts_at" or "date" or "time" or "duration" or "duration_min")
            && f.Type is not (SheetFieldType.Price or SheetFieldType.Month)
            && !f.NewOnly)];
    }

    // ── Os ícones (Font Awesome) ─────────────────────────────────────────────

    /// <summary>(code, brand).</summary>
    public static (string Code, bool Brand) Icon(string key) => key switch
    {
        "location" => ("\uF3C5", false),       // map-marker-alt
        "category" => ("\uF02B", false),       // tag
        "status" => ("\uF058", true),          // check-circle
        "lead_id" => ("\uF2BB", true),         // address-card
        "notes" => ("\uF036", false),          // align-left
        "client_name" => ("\uF007", true),     // user
        "phone" => ("\uF095", false),          // phone
        "service" or "service_id" => ("\uF0B1", false), // briefcase
        "currency" or "price" => ("\uF51E", false),      // coins
        "title" => ("\uF1DC", false),          // heading
        _ => ("\uF111", true),                 // circle
    };

    /// <summary>A palavra do estado de um convidado do calendário.</summary>
    public static string StatusWord(string status, ActivityBText t) => status switch
    {
        "accepted" => t.W("act.agenda.gv_yes"),
        "declined" => t.W("act.agenda.gv_no"),
        "tentative" => t.W("act.agenda.gv_maybe"),
        _ => "",
    };

    /// <summary>Empresa · organizador · estado: cada nota não vazia leva à
    /// frente o separador « · ».</summary>
    public static string PersonFacts(RecordPerson p, ActivityBText t) =>
        string.Concat(new[] { p.Company, p.Organizer ? t.W("act.agenda.gv_org") : "", StatusWord(p.Status, t) }
            .Where(x => x.Length > 0).Select(x => " · " + x));

    // ── Diferença campo a campo ──────────────────────────────────────────────

    /// <summary>O valor JSON de um campo, ou «sem alteração» se coincide com o
    /// que a ficha já tem — nunca reescrever o que o utilizador não tocou.</summary>
    public static (bool Changed, JsonNode? Value) Diff(SheetField f, JsonObject r, string text)
    {
        var cur = ActivityBSheets.Raw(f, r);
        // Only the free-text types are trimmed before comparing; other types compare the raw text.
        var typed = f.Type is SheetFieldType.Area or SheetFieldType.Text or SheetFieldType.Tel ? text.Trim() : text;
        bool same;
        if (f.Type == SheetFieldType.Num)
        {
            // Numbers compare by value whether they use a comma or a dot, so "10,5" equals
            // "10.50". If either side fails to parse, the two count as the same only when both
            // fail and their trimmed text matches.
            double? a = double.TryParse(cur.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : null;
            double? b = double.TryParse(typed.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ? y : null;
            same = a is null || b is null ? a is null && b is null && cur.Trim() == typed.Trim() : a == b;
        }
        else same = typed == cur;
        return same ? (false, null) : (true, ActivityBSheets.Value(f, typed));
    }

    /// <summary>"10:00" → minutos, ou null.</summary>
    static int? Minutes(string hm)
    {
        // The strict H:MM pattern runs before ParseHm, so looser input that ParseHm might accept
        // never sets a duration.
        if (!Regex.IsMatch(hm, @"^\d{1,2}:\d{2}$") || ActivityBText.ParseHm(hm) is not (var h, var m)) return null;
        return h * 60 + m;
    }

    /// <summary>O corpo PATCH da ficha: título/tempo no que os inputs dedicados
    /// determinam, mais os campos editados (diferença campo a campo).</summary>
    public static JsonObject SaveBody(SheetDef def, JsonObject r, string title, string day, string start, string end,
        IReadOnlyDictionary<string, string> edited)
    {
        var body = new JsonObject
        {
            [TitleKey(def.Kind)] = title.Trim(),
        };
        start = start.Trim();
        end = end.Trim();
        var day2 = ActivityBText.ParseDmy(day);
        if (def.Kind == "events")
        {
            // Events get starts_at only when the day parses. With no start time, it defaults to
            // 09:00.
            if (day2 is not null) body["starts_at"] = ActivityBText.Iso(day2, start.Length > 0 ? start : "09:00");
        }
        else
        {
            if (day2 is not null) body["date"] = ActivityBText.Ymd(day2.Value);
            // Bookings always send the time as typed, even when it is empty.
            body["time"] = start;
        }
        // A duration is written only when both times parse and the end is after the start. For
        // example, 10:00–11:30 gives 90, and bookings store it as "90 min", which DurationMinutes
        // reads back as 90. Otherwise the stored duration is left untouched.
        if (Minutes(start) is { } sm && Minutes(end) is { } em && em > sm)
        {
            if (def.Kind == "events") body["duration_min"] = em - sm;
            else body["duration"] = (em - sm) + " min";       // reservas guardam a duração como texto
        }
        foreach (var (key, text) in edited)
        {
            // Keys with no matching field in the definition are dropped.
            if (def.Field(key) is not { } f) continue;
            // Date fields skip Diff and are always sent: YYYY-MM-DD when the text parses as
            // DD/MM/YYYY, null otherwise.
            if (f.Type == SheetFieldType.Date)                // datas escritas em DD/MM/AAAA
            {
                body[key] = ActivityBText.ParseDmy(text) is { } dd ? ActivityBText.Ymd(dd) : null;
                continue;
            }
            var (changed, value) = Diff(f, r, text);
            if (changed) body[key] = value;
        }
        return body;
    }

    /// <summary>Se o registo veio de um calendário: pela origem ou pela
    /// categoria.</summary>
    public static bool FromCalendar(JsonObject r) =>
        ActivityBData.Str(r, "source").Contains("calendar", StringComparison.Ordinal)
        || ActivityBData.Str(r, "category").EndsWith("Calendar", StringComparison.Ordinal);

    /// <summary>De onde veio — noção derivada da origem do registo.</summary>
    public static string Origin(JsonObject r, ActivityBText t)
    {
        var source = ActivityBData.Str(r, "source");
        // An empty source counts as "manual", which matches none of the rules below and ends with
        // the manual label.
        source = source.Length > 0 ? source : "manual";
        // The calendar check runs first, so it wins over a source that also contains "mail". All
        // matching here is ordinal and case-sensitive.
        if (FromCalendar(r)) return t.W("act.agenda.gx_cal");
        if (source.Contains("mail", StringComparison.Ordinal)) return t.W("act.agenda.gx_mail");
        return Regex.IsMatch(source, "ai|telronex|assistant") ? t.W("act.agenda.gx_ai") : t.W("act.agenda.gx_man");
    }

    /// <summary>O resumo da linha de cima: título · quando · N pessoas ·
    /// local · estado.</summary>
    public static string Summary(JsonObject r, string whenText, ActivityBText t)
    {
        var n = ActivityBData.Objects(r["people"]).Count;
        // Empty parts are dropped before joining, so separators never double up.
        return string.Join(" · ", new[]
        {
            ActivityBData.Str(r, "title"), whenText,
            n > 0 ? $"{n} {t.W("act.agenda.gx_ppl")}" : "",
            ActivityBData.Str(r, "location"),
            ActivityBText.Label(t.EventStatus, ActivityBData.Str(r, "status")),
        }.Where(x => x.Length > 0));
    }

    /// <summary>Apaga um conjunto por lotes de 5. Devolve quantos apagou no
    /// servidor e se alguma resposta foi «sem interações»; essa resposta não
    /// interrompe o conjunto.</summary>
    public static async Task<(int Ok, bool NoneHit)> DeleteManyAsync(ActivityBData data, string kind, IReadOnlyList<long> ids, CancellationToken ct = default)
    {
        var ok = 0;
        var none = false;
        for (var i = 0; i < ids.Count; i += 5)
        {
            // Batches run one after another, and the up to five deletes within a batch run
            // concurrently.
            var batch = ids.Skip(i).Take(5);
            var results = await Task.WhenAll(batch.Select(async id =>
            {
                // A failed delete counts as 0 and does not stop the rest. Only ApiException is
                // caught, so cancellation and any other error end the whole call. none is only
                // ever set to true, so concurrent writes all agree.
                try { await data.DeleteAsync(kind, id, ct).ConfigureAwait(false); return 1; }
                catch (ApiException e) { if (Billing.Costs.IsNoInteractions(e)) none = true; return 0; }
            })).ConfigureAwait(false);
            ok += results.Sum();
        }
        return (ok, none);
    }

    /// <summary>Mensagem de erro de uma remoção (o «none» tem resposta própria).</summary>
    public static string DeleteError(Exception e, ActivityBText t) =>
        Billing.Costs.IsNoInteractions(e) ? I18n.Strings.Get(t.Lang, "cost.none") : t.W("bt_save_err");
}
