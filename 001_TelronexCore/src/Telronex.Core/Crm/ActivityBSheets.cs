using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Telronex.Core.Crm
{
    /// <summary>Metadata for the editors (one field sheet per card).
    ///   Required — fields that must be filled before creation.
    ///   Title    — what is written above the form.
    ///   Sub      — the quiet second line under the title.
    ///   Init     — the values a new card starts with.
    ///   Done     — the status a list's quick action writes, or nothing when the card is already done.
    ///   Show     — a field's caption where the raw value alone would mislead.
    ///   Put      — the inverse for a set: how a chosen label becomes the value the field sends.
    ///   Tag      — a set offered as a selector in the list.
    ///   Get      — where a value lives in the row.
    ///   ReadOnly — that the card may not be edited.</summary>
    public sealed class ActivityBSheets
    {
        readonly ActivityBText t;
        readonly ActivityBData data;
        public ActivityBSheets(ActivityBText t, ActivityBData data) { this.t = t; this.data = data; Services = []; }

        static string S(JsonObject r, string k) => ActivityBData.Str(r, k);

        /// <summary>The value as a person reads it.</summary>
        public string Display(SheetField f, JsonObject r)
        {
            if (f.Show != null) return f.Show(r);
            var raw = Raw(f, r);
            if (raw.Length == 0) return "";
            return f.Type switch
            {
                SheetFieldType.Date => ActivityBText.DmyFromYmd(raw) is { Length: > 0 } fmt ? fmt : raw,
                SheetFieldType.DateTime => ActivityBText.DateTimeText(raw),
                SheetFieldType.Day => ActivityBText.DmyFromIso(raw),
                SheetFieldType.Sel => ActivityBText.Label(f.Options?.Invoke() ?? [], raw),
                SheetFieldType.Lead => data.LeadName(raw),
                _ => raw,
            };
        }

        /// <summary>Where a row carries this field: its own key unless the sheet says otherwise (Get).</summary>
        public static string Raw(SheetField f, JsonObject r) => f.Get?.Invoke(r) ?? S(r, f.Key);

        /// <summary>What a chosen or typed string becomes as a body value. A string is a string, a number
        /// a number.</summary>
        public static JsonNode? Value(SheetField f, string text)
        {
            if (f.Put != null) return f.Put(text);
            text = text.Trim();
            return f.Type switch
            {
                SheetFieldType.Num => text.Length == 0 ? null
                    : double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                        ? JsonValue.Create(n) : JsonValue.Create(text),
                SheetFieldType.Lead => long.TryParse(text, out var id) ? JsonValue.Create(id) : null,
                SheetFieldType.Date or SheetFieldType.Time => text.Length == 0 ? null : JsonValue.Create(text),
                _ => JsonValue.Create(text),
            };
        }

        SheetField Status(string key, IReadOnlyList<(string Key, string Text)> map) => new(key, t.W("crm_col_status"), SheetFieldType.Sel)
        { Options = () => map, Tag = true };

        /// <summary>An initial body.</summary>
        static JsonObject New(params (string Key, JsonNode V)[] v)
        {
            var o = new JsonObject();
            foreach (var (k, n) in v)
                o[k] = n;
            return o;
        }

        // A booking is a visit to someone: who it is for, when, where, and what the house sold on it.
        public SheetDef Bookings(string? date = null, string? time = null, string? lead = null) => new()
        {
            Kind = "bookings", Glyph = "\uF274", Back = "bookings", Ai = "booking",
            Required = ["client_name", "date"],
            Title = r => S(r, "id").Length > 0 ? FirstOf(S(r, "service"), S(r, "client_name"), t.W("crm_edit_booking")) : t.W("crm_add_booking"),
            Sub = r => S(r, "id").Length > 0 ? Join(" · ", (ActivityBText.DmyFromYmd(S(r, "date")) is { Length: > 0 } fmt ? fmt : S(r, "data_str")) + (S(r, "time").Length > 0 ? " " + S(r, "time") : ""), S(r, "client_name")) : "",
            Init = () => New(("status", "scheduled"),
                ("date", date ?? ""), ("time", time ?? ""), ("currency", "EUR"), ("lead_id", lead ?? "")),
            Groups =
            [
                new("\uf017", t.W(""),
                [
                    new SheetField("date", t.W("crm_f_date"), SheetFieldType.Date),
                    new SheetField("time", t.W("crm_f_time"), SheetFieldType.Time),
                    new SheetField("duration", t.W("crm_f_duration"), SheetFieldType.Text),
                    new SheetField("service_id", t.W("act.agenda.sh_catalogue"), SheetFieldType.Sel)
                        { Options = () => [("", "-"), .. Services.Select(s => { var id = S(s, "id"); return (id, $"{S(s, "name")} · {S(s, "duration_min")} min · {t.Money(ActivityBData.Num(s, "price") ?? 0, S(s, "currency"))}"); })],
                        Show = r => Services.FirstOrDefault(s => S(s, "id") == S(r, "service_id")) is { } svc ? S(svc, "name") : "",
                        Put = x => long.TryParse(x, out var n) ? JsonValue.Create(n) : null },
                    new SheetField("service", t.W("crm_f_service_free"), SheetFieldType.Text),
                    Status("status", t.BookingStatus),
                    new SheetField("price", t.W("crm_f_amount"), SheetFieldType.Num) { Show = r => ActivityBData.Num(r, "price") is { } v and not 0 ? t.Money(v, S(r, "currency")) : "" },
                    new SheetField("currency", t.W("crm_f_currency"), SheetFieldType.Sel) { Options = () => ActivityBText.Currencies },
                    new SheetField("location", t.W("crm_f_location"), SheetFieldType.Text),
                ]),
                new("\uf007", t.W("crm_f_client"),
                [
                    new SheetField("client_name", t.W("crm_f_client"), SheetFieldType.Text),
                    new SheetField("phone", t.W("crm_f_phone"), SheetFieldType.Tel),
                    new SheetField("lead_id", t.W("crm_f_link_contact"), SheetFieldType.Lead),
                ]),
                new("\uf249", t.W("crm_f_notes"), [new SheetField("notes", t.W("crm_f_notes"), SheetFieldType.Area)]),
            ],
        };

        public List<JsonObject> Services { get; set; }

        public SheetDef ServicesSheet() => new()
        {
            Kind = "services", Glyph = "\uf02c", Back = "services",
            Required = ["name"],
            FromList = true,
            Title = r => S(r, "id").Length > 0 ? FirstOf(S(r, "name"), t.W("crm_edit_service")) : t.W("crm_add_service"),
            Sub = r => S(r, "id").Length > 0
                ? Join(" · ", S(r, "category"), S(r, "duration_min").Length > 0 ? S(r, "duration_min") + " min" : "",
                    ActivityBData.Num(r, "price") is { } v and not 0 ? t.Money(v, S(r, "currency")) : "") : "",
            Init = () => New(("duration_min", 30), ("currency", "EUR"), ("active", true)),
            Groups =
            [
                new("\uf02b", t.W("crm_services"),
                [
                    new SheetField("name", t.W("crm_f_name"), SheetFieldType.Text),
                    new SheetField("category", t.W("crm_f_category"), SheetFieldType.Text),
                    new SheetField("duration_min", t.W("crm_f_duration_min"), SheetFieldType.Num) { Show = r => S(r, "duration_min") is { Length: > 0 } m and not "0" ? m + " min" : "" },
                    new SheetField("price", t.W("crm_f_price"), SheetFieldType.Num) { Show = r => ActivityBData.Num(r, "price") is { } v && (v != 0 || S(r, "id").Length > 0) ? t.Money(v, S(r, "currency")) : "" },
                    new SheetField("currency", t.W("crm_f_currency"), SheetFieldType.Sel) { Options = () => ActivityBText.Currencies },
                    // Not offered as null: NULL has always read as active (the default above).
                    new SheetField("active", t.W("crm_col_status"), SheetFieldType.Sel)
                    { Options = () => [("1", t.W("crm_active")), ("0", t.W("crm_inactive"))], Tag = true,
                        Get = r => r["active"] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.False ? "0" : "1",
                        Put = x => JsonValue.Create(x == "1") },
                ]),
                new("\uf249", t.W("crm_f_description"), [new SheetField("description", t.W("crm_f_description"), SheetFieldType.Area)]),
            ],
        };

        // A sale is a record of something taken, and the stage is what decides whether it matters.
        public SheetDef Sales(string? lead = null) => new()
        {
            Kind = "sales", Glyph = "\uf81d", Back = "sales",
            Ai = "sale",
            Required = ["title"],
            // Every source but a person's own.
            ReadOnly = r => S(r, "id").Length > 0 && S(r, "source").Length > 0 && S(r, "source") != "manual",
            Title = r => S(r, "id").Length > 0 ? FirstOf(S(r, "title"), t.W("crm_edit_sale")) : t.W("crm_add_sale"),
            Sub = r => S(r, "id").Length > 0 ? Join(" · ", t.Money(ActivityBData.Num(r, "amount") ?? 0, S(r, "currency")), ActivityBText.Label(t.SaleStage, S(r, "stage")), data.LeadName(S(r, "lead_id"))) : "",
            Init = () => New(("stage", "won"), ("currency", "EUR"), ("probability", 100), ("lead_id", lead ?? "")),
            Groups =
            [
                new("\uf81d", t.W("crm_sale"),
                [
                    new SheetField("title", t.W("crm_f_title"), SheetFieldType.Text),
                    new SheetField("lead_id", t.W("crm_col_contact"), SheetFieldType.Lead),
                    new SheetField("stage", t.W("crm_f_stage"), SheetFieldType.Sel) { Options = () => t.SaleStage, Tag = true },
                    new SheetField("probability", t.W("crm_f_probability"), SheetFieldType.Num) { Show = r => S(r, "probability") is { Length: > 0 } p ? p + "%" : "" },
                    new SheetField("closed_at", t.W(""), SheetFieldType.Day),
                    // The one field a person may not edit — the source is where the sale came from.
                    new SheetField("source", t.W("crm_col_source"), SheetFieldType.Fixed) { Show = r => t.Source(S(r, "source")) },
                ]),
                new("\uf03a", t.W("crm_items"),
                [
                    new SheetField("items", t.W("crm_items"), SheetFieldType.Items) { Show = r => string.Join("\n", [.. ActivityBData.Objects(r["items"]).Select(i => $"{S(i, "name")}  × {S(i, "qty")} · {t.Money(ActivityBData.Num(i, "unit_price") ?? 0, S(r, "currency"))}")]) },
                    new SheetField("amount", t.W("crm_f_amount"), SheetFieldType.Num) { Show = r => ActivityBData.Num(r, "amount") is { } v && (v != 0 || S(r, "id").Length > 0) ? t.Money(v, S(r, "currency")) : "" },
                    new SheetField("currency", t.W("crm_f_currency"), SheetFieldType.Sel) { Options = () => ActivityBText.Currencies },
                    new SheetField("payment_method", t.W("crm_f_payment"), SheetFieldType.Sel) { Options = () => t.Payment },
                    new SheetField("invoice_no", t.W("crm_f_invoice"), SheetFieldType.Text),
                ]),
                new("\uf249", t.W("crm_f_notes"), [new SheetField("notes", t.W("crm_f_notes"), SheetFieldType.Area)]),
            ],
        };

        // Priority and status each chip their own selector because each is acted upon separately.
        public SheetDef Tasks(string? date = null, string? time = null, string? lead = null) => new()
        {
            Kind = "tasks", Glyph = "\uf0ae", Back = "tasks",
            Ai = "task",
            Required = ["title"],
            Title = r => S(r, "id").Length > 0 ? FirstOf(S(r, "title"), t.W("crm_edit_task")) : t.W("crm_add_task"),
            Sub = r => S(r, "id").Length > 0 ? Join(" · ", ActivityBText.Label(t.TaskStatus, S(r, "status")), ActivityBText.DateTimeText(S(r, "due_at")), data.LeadName(S(r, "lead_id"))) : "",
            Init = () => New(("status", "todo"), ("priority", "normal"), ("due_at", ActivityBText.Iso(ActivityBText.Day(date), time ?? "09:00") ?? ""), ("lead_id", lead ?? "")),
            Done = r => S(r, "status") is "done" or "cancelled" ? null : ("done", ActivityBText.Label(t.TaskStatus, "done")),
            Groups =
            [
                new("\uf0ae", t.W("crm_task"),
                [
                    new SheetField("title", t.W("crm_f_title"), SheetFieldType.Text),
                    Status("status", t.TaskStatus),
                    new SheetField("due_at", t.W("crm_f_when"), SheetFieldType.DateTime),
                    new SheetField("priority", t.W("crm_f_priority"), SheetFieldType.Sel) { Options = () => t.Priority, Tag = true },
                    new SheetField("category", t.W("crm_f_category"), SheetFieldType.Text),
                    new SheetField("lead_id", t.W("crm_f_link_contact"), SheetFieldType.Lead),
                    new SheetField("recur", t.W("crm_f_recur"), SheetFieldType.Sel) { Options = () => t.Recur },
                ]),
                new("\uf249", t.W("crm_f_notes"), [new SheetField("notes", t.W("crm_f_notes"), SheetFieldType.Area)]),
            ],
        };

        // An event is a point in time with a duration.
        public SheetDef Events(string? date = null, string? time = null, string? lead = null) => new()
        {
            Kind = "events", Glyph = "\uf4fd", Back = "events",
            Ai = "event",
            Required = ["title", "starts_at"],
            Title = r => S(r, "id").Length > 0 ? FirstOf(S(r, "title"), t.W("crm_event")) : t.W("crm_add_event"),
            Sub = r => S(r, "id").Length > 0 ? Join(" · ", S(r, "category"), ActivityBText.DateTimeText(S(r, "starts_at"))) : "",
            // 10:00 rather than 09:00 as a task's does.
            Init = () => New(("status", "scheduled"), ("duration_min", 60),
                ("starts_at", ActivityBText.Iso(ActivityBText.Day(date), time ?? "10:00") ?? ""), ("lead_id", lead ?? "")),
            Done = r => S(r, "status") != "done" ? ("done", t.W("crm_ev_mark_done")) : null,
            Groups =
            [
                new("\uf4fd", t.W("crm_event"),
                [
                    new SheetField("title", t.W("crm_f_title"), SheetFieldType.Text),
                    new SheetField("starts_at", t.W("crm_f_date"), SheetFieldType.DateTime) { DefaultTime = "10:00" },
                    new SheetField("duration_min", t.W("crm_f_duration_min"), SheetFieldType.Num) { Show = r => S(r, "duration_min") is { Length: > 0 } m and not "0" ? m + " min" : "" },
                    new SheetField("category", t.W("crm_f_category"), SheetFieldType.Text),
                    new SheetField("location", t.W("crm_f_location"), SheetFieldType.Text),
                    Status("status", t.EventStatus),
                    new SheetField("lead_id", t.W("crm_f_link_contact"), SheetFieldType.Lead),
                ]),
                new("\uf249", t.W("crm_f_notes"), [new SheetField("notes", t.W("crm_f_notes"), SheetFieldType.Area)]),
            ],
        };

        /// <summary>The sheet for one tab.</summary>
        public SheetDef For(string kind, string? date = null, string? time = null, string? lead = null) => kind switch
        {
            "bookings" => Bookings(date, time, lead), "services" => ServicesSheet(),
            "sales" => Sales(lead), "tasks" => Tasks(date, time, lead), "events" => Events(date, time, lead),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "no such card"),
        };

        /// <summary>Which of the kind's Required fields a filled row still lacks, in the order Required
        /// lists them.</summary>
        public static IReadOnlyList<SheetField> Missing(SheetDef def, JsonObject r)
            => [.. def.Required.Select(def.Field).OfType<SheetField>().Where(f => Raw(f, r).Trim().Length == 0)];


        /// <summary>The body a draft says — keys that hold nothing or an empty string are simply left out.</summary>
        public static JsonObject CreateBody(JsonObject r)
        {
            var b = new JsonObject();
            foreach (var (k, v) in r)
                if (v != null && !(v is JsonValue s && s.GetValueKind() == System.Text.Json.JsonValueKind.String && s.GetValue<string>().Length == 0))
                    b[k] = v.DeepClone();
            return b;
        }

        /// <summary>The fields a record holds, by the kind the list said it was.</summary>
        public static JsonObject Current(SheetDef def, JsonObject r)
        {
            var current = new JsonObject();
            foreach (var f in def.Fields)
                current[f.Key] = f.Type == SheetFieldType.Items ? r[f.Key]?.DeepClone() : Raw(f, r);
            return current;
        }

        /// <summary>What a proposal holds that this kind knows how to send: Fixed fields are skipped, empty
        /// values are dropped, and a Sel value that is not one of its options is refused.</summary>
        public static JsonObject Accept(SheetDef def, JsonObject fields)
        {
            var accepted = new JsonObject();
            foreach (var f in def.Fields)
                if (f.Type != SheetFieldType.Fixed && fields[f.Key] is { } v
                    && (v is JsonValue s && s.GetValueKind() == System.Text.Json.JsonValueKind.String ? s.GetValue<string>() : v.ToJsonString()) is { Length: > 0 } text
                    && text != "null" && !(v is JsonArray { Count: 0 })
                    && (f.Type != SheetFieldType.Sel || f.Options == null || f.Options().Any(o => o.Item1 == text.Trim('"'))))
                    accepted[f.Key] = v.DeepClone();
            return accepted;
        }

        /// <summary>The sum of the items' quantity times unit price.</summary>
        public static double ItemsTotal(IEnumerable<(string Name, double Qty, double UnitPrice)> items) => items.Sum(i => i.Qty * i.UnitPrice);

        /// <summary>The items as a JSON array; nameless items are left out and a zero quantity counts as one.</summary>
        public static JsonArray ItemsJson(IEnumerable<(string Name, double Qty, double UnitPrice)> items)
        {
            var a = new JsonArray();
            foreach (var i in items.Where(i => i.Name.Trim().Length > 0))
                a.Add(new JsonObject { ["name"] = i.Name.Trim(), ["qty"] = i.Qty == 0 ? 1 : i.Qty, ["unit_price"] = i.UnitPrice });
            return a;
        }

        static string FirstOf(params string[] s) => s.FirstOrDefault(x => x.Length > 0) ?? "";
        static string Join(string sep, params string[] parts) => string.Join(sep, parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    }
}
