/*
 * Turns the server's panel-view JSON into a native card model and sends form and action commands
 * back. CardAsync fetches the card for a page and language. Parse then walks its sections through
 * the small readers S, Arr and Obj, which give null or empty rather than throwing when a property
 * is missing or has the wrong type. Each section becomes typed parts, and a plain-text mirror of
 * the same rows is built alongside. On submit, FormArgs merges the typed values over the form's
 * preset args, and DoAsync posts that command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Chat;

// ── ui-view primitives (the panel is data, PANEL-POLICY §3 — NOT HTML) ──────

/// <summary>Structured panel answer: parts + actions the app renders
/// natively (same model as the web's renderCard). Visible `Text` mirrors it
/// for the PWA / transcript / speech.</summary>
public sealed record PvCard(string? Title, string? Subtitle, string? Intro,
    IReadOnlyList<PvPart> Parts, IReadOnlyList<PvAction> Actions, string Text);

/// <summary>A <c>form</c> section: inputs + ONE submit, sent to the audited
/// <c>/panel-do</c> in a single click.</summary>
public sealed record PvForm(IReadOnlyList<PvField> Fields, string SubmitLabel,
    string? Cmd, JsonObject? Args) : PvPart;

public static class PanelView
{
    /// GET api/ui/panel-view → a renderable card.
    public static async Task<PvCard> CardAsync(TelronexApi api, Lang lang,
        string page, string? intro = null, CancellationToken ct = default)
    {
        // The page is URL-escaped so a name containing '&' or spaces stays a single query value.
        var v = await api.GetAsync("api/ui/panel-view?page=" + Uri.EscapeDataString(page)
                + "&lang=" + Strings.Code(lang), CoreJson.Default.JsonElement, ct)
            .ConfigureAwait(false);
        return Parse(v, intro);
    }

    /// POST api/ui/panel-do → the same audited mutations as voice (§2.B).
    public static Task DoAsync(TelronexApi api, string cmd, JsonObject? args,
        CancellationToken ct = default)
        => api.PostJsonAsync<JsonElement>("api/ui/panel-do",
            new JsonObject { ["cmd"] = cmd, ["args"] = args?.DeepClone() ?? new JsonObject() },
            CoreJson.Default.JsonElement, ct);

    /// The form's preset args with the live field values merged over them —
    /// so a hidden Zoom `location` (or a prefilled `op`) still rides along.
    public static JsonObject FormArgs(PvForm form,
        IReadOnlyDictionary<string, string> values)
    {
        // DeepClone leaves the form's stored Args untouched, so each submit starts from the same
        // presets. With no Args, an empty object is used. For example, Args {"op":"add","id":"7"}
        // with values {"op":"edit"} gives {"op":"edit","id":"7"}.
        var o = form.Args?.DeepClone().AsObject() ?? new JsonObject();
        // Each value is written as a JSON string and overrides any preset with the same key.
        foreach (var (k, v) in values) o[k] = v;
        return o;
    }

    // --- parse the panel-view card JSON into the model above ---

    static string? S(JsonElement o, string n) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(n, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.ToString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null,
        } : null;

    /// Drill target of an action (`open.page`).
    static string? Page(JsonElement o) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty("open", out var p)
            ? S(p, "page") : null;

    /// <summary>
    /// Returns a new empty list when the element isn't an object, or the property is absent or
    /// isn't an array, so callers can loop without checks.
    /// </summary>
    static List<JsonElement> Arr(JsonElement o, string n) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(n, out var v)
        && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().ToList() : new();

    /// <summary>
    /// Copies the element into a mutable JsonObject by re-parsing its raw text; a non-object args
    /// value becomes null.
    /// </summary>
    static JsonObject? Obj(JsonElement o) =>
        o.ValueKind == JsonValueKind.Object
            ? JsonNode.Parse(o.GetRawText())?.AsObject() : null;

    /// `badge` is {"tone" or "color","label"} (or a plain string) → display
    /// label + a short tone.
    static (string? label, string tone) Badge(JsonElement it)
    {
        // With no badge, there is no label and the tone is empty. A plain string badge is its own
        // label with no tone.
        if (!it.TryGetProperty("badge", out var b)) return (null, "");
        if (b.ValueKind == JsonValueKind.String) return (b.GetString(), "");
        // "tone" wins over "color". Lowercasing lets "Green" and "GREEN" both map to "ok"; any
        // unlisted value gets the empty tone.
        var c = (S(b, "tone") ?? S(b, "color") ?? "").ToLowerInvariant();
        var tone = c switch
        {
            "ok" or "success" or "green" or "won" or "good" => "ok",
            "error" or "bad" or "red" or "lost" or "late" or "danger" => "bad",
            _ => "",
        };
        return (S(b, "label"), tone);
    }

    static PvAction? Action(JsonElement a)
    {
        var label = S(a, "label");
        // An action without a non-empty label yields null, and Parse drops it.
        if (label is not { Length: > 0 }) return null;
        string? cmd = null;
        JsonObject? args = null;
        // cmd and args stay null unless "do" is an object; a "do" without args gives null args.
        if (a.TryGetProperty("do", out var doNode) && doNode.ValueKind == JsonValueKind.Object)
        {
            cmd = S(doNode, "cmd");
            args = doNode.TryGetProperty("args", out var an) ? Obj(an) : null;
        }
        var style = S(a, "style");
        // Only the style "primary" marks the action primary; any other or missing style is plain.
        return new PvAction(label, style == "primary", Page(a), S(a, "say"), cmd, args);
    }

    /// Build the card model from the panel-view JSON. Raw tool JSON is never
    /// in `sections`; the visible `text` is the compact fallback (transcript,
    /// speech, PWA) and mirrors every row the panel shows.
    public static PvCard Parse(JsonElement v, string? intro)
    {
        // A missing title becomes empty; the title also starts the text mirror.
        var title = S(v, "title") ?? "";
        var parts = new List<PvPart>();
        var text = new StringBuilder(title);

        foreach (var sec in Arr(v, "sections"))
        {
            var type = S(sec, "type");
            var items = Arr(sec, "items");

            if (type == "form")
            {
                // Fields without a name are dropped because submitted values are keyed by name.
                // The label falls back to the name, the type to "text" and the value to empty. A
                // field is required only when the property is literally true, and an option's
                // label falls back to its value.
                var fields = Arr(sec, "fields").Select(f => new PvField(
                    S(f, "name") ?? "", S(f, "label") ?? S(f, "name") ?? "",
                    S(f, "type") ?? "text", S(f, "value") ?? "",
                    f.TryGetProperty("required", out var rq) && rq.ValueKind == JsonValueKind.True,
                    Arr(f, "options").Select(o => (S(o, "value") ?? "", S(o, "label") ?? S(o, "value") ?? "")).ToList()))
                    .Where(f => f.Name.Length > 0).ToList();
                string? cmd = null;
                JsonObject? args = null;
                var label = "";
                // Without a submit object, the form has an empty label and a null cmd.
                if (sec.TryGetProperty("submit", out var sub) && sub.ValueKind == JsonValueKind.Object)
                {
                    label = S(sub, "label") ?? "";
                    if (sub.TryGetProperty("do", out var d) && d.ValueKind == JsonValueKind.Object)
                    {
                        cmd = S(d, "cmd");
                        args = d.TryGetProperty("args", out var an) ? Obj(an) : null;
                    }
                }
                parts.Add(new PvForm(fields, label, cmd, args));
                // Each form field is mirrored as "label: value" on its own line; the submit label
                // is not mirrored.
                foreach (var f in fields) text.Append('\n').Append(f.Label).Append(": ").Append(f.Value);
                // Skipping ahead means a form's own title never adds a heading part.
                continue;
            }

            var heading = S(sec, "title");
            // Any non-form section with a non-empty title gets a heading, even when it has no
            // items.
            if (heading is { Length: > 0 }) parts.Add(new PvHeading(heading));

            if (type == "fields" && items.Count > 0)
            {
                // A missing value shows as "-" both in the panel and in the text.
                var pairs = items.Select(x => (
                    S(x, "label") ?? "", S(x, "value") ?? "-")).ToList();
                parts.Add(new PvFields(pairs));
                foreach (var (l, vv) in pairs) text.Append('\n').Append(l).Append(": ").Append(vv);
            }
            else if (type == "stats" && items.Count > 0)
            {
                // Stats are added as parts only; they add nothing to the text mirror.
                parts.Add(new PvStats(items.Select(x => (
                    S(x, "value") ?? "", S(x, "label") ?? "")).ToList()));
            }
            else if (items.Count > 0)
            {
                // Any section type other than form, fields or stats that has items, including
                // "list" and unknown types, is rendered as rows.
                var rows = new List<CardRow>();
                foreach (var it in items)
                {
                    var (badge, tone) = Badge(it);
                    var avatar = it.TryGetProperty("avatar", out var av)
                        ? S(av, "initials") : null;
                    // Blank subtitle or meta values are left out of the join. For example, "Mon"
                    // and "" give "Mon" with no dangling separator.
                    var sub = string.Join(" · ", new[] { S(it, "subtitle"), S(it, "meta") }
                        .Where(x => !string.IsNullOrWhiteSpace(x)));
                    rows.Add(new CardRow(
                        S(it, "title") ?? "", sub.Length > 0 ? sub : null, false,
                        badge, tone, Page(it), null, false, avatar, null,
                        false, null, null, null, null));
                    // For example, title "Call", sub "Mon · 10:00" and badge "late" give the line
                    // "Call — Mon · 10:00 [late]".
                    text.Append('\n').Append(S(it, "title"))
                        .Append(sub.Length > 0 ? " — " + sub : "")
                        .Append(badge == null ? "" : " [" + badge + "]");
                }
                parts.Add(new PvItems(rows));
            }
            else if (type == "list")
            {
                // Only a list section with no items shows its "empty" message; other empty
                // sections keep just their heading.
                var empty = S(sec, "empty");
                if (empty is { Length: > 0 }) parts.Add(new PvEmpty(empty));
            }
        }

        // Unlabelled actions come back null from Action and are filtered out here.
        var actions = Arr(v, "actions").Select(Action).OfType<PvAction>().ToList();
        // A null intro is stored as an empty string.
        return new PvCard(title, S(v, "subtitle"), intro ?? "", parts, actions, text.ToString());
    }
}
