using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Chat;

/// <summary>
/// Paneles del chat y acciones asociadas: ajustes, approvals, seguimiento de
/// tareas (OA-2), adjuntos (OA-3), widget y voces. Los decide el MOTOR por el
/// embudo — nunca el teclado. Mismo corazón que el Android
/// <c>ChatEnrutador</c> y el escritorio Windows.
/// </summary>
public sealed class ChatPanels
{
    private readonly TelronexApi api;

    public ChatPanels(TelronexApi api) => this.api = api;

    /// <summary>El texto del botón tras el cierre del chat: "rótulo=acción".</summary>
    public static (string Kind, string Value) Parse(string panel)
    {
        var eq = panel.IndexOf('=');
        // With no '=' or a leading '=', the whole text is the kind and the value is empty. For
        // example, " Dark = ON " gives ("dark", "ON"): the kind is lowercased, the value keeps its
        // case.
        if (eq <= 0) return (panel.Trim().ToLowerInvariant(), "");
        return (panel[..eq].Trim().ToLowerInvariant(), panel[(eq + 1)..].Trim());
    }

    public static bool IsMedia(string kind) =>
        kind is "documents" or "product_photos" or "photos" or "owner_photo";

    public static string MediaTitle(string kind, string value, Func<string, string> t) => kind switch
    {
        "documents" => t("cp.md.docs"),
        "product_photos" => t("cp.md.prodOf") + value,
        "photos" => t("cp.md.photos"),
        _ => t("cp.md.owner"), // owner_photo
    };

    /// <summary>«Quedan escritos: a, b, c» (OA-9), en el idioma del local.</summary>
    public static string LanguagesDone(IReadOnlyList<string> names, Func<string, string> t) =>
        t("cp.lg.done")
        + (names.Count <= 1
            ? names.FirstOrDefault() ?? ""
            : string.Join(", ", names.Take(names.Count - 1))
                + t("cp.lg.and") + names[^1])
        + ".";

    /// <summary>La etiqueta tal cual llega. <c>ToUpper()</c> cultural-sensible:
    /// en Android pasa a panic con el locale turco ("i" → "İ", audit 3.2).</summary>
    public static string Cap(string name) =>
        name.Length == 0 ? name : char.ToUpper(name[0], CultureInfo.InvariantCulture) + name[1..];

    public static string WidgetCode(string token) =>
        "<script src=\"" + Api.TelronexApi.Web + "static/telronex-widget.js\" "
        + "data-token=\"" + token + "\" async></script>";

    /// <summary>La acción real del approval, en español llano — la misma cara
    /// de la pregunta en el chat y en el panel.</summary>
    public static string ApprovalDetail(Awaiting w)
    {
        var a = w.Args ?? new();
        var head = string.Join(" → ",
            new[] { a.GetValueOrDefault("path"), a.GetValueOrDefault("dst") }
                .Where(x => !string.IsNullOrEmpty(x)));
        var preview = a.GetValueOrDefault("preview");
        var detail = head + (string.IsNullOrEmpty(preview)
            ? "" : "\n" + (preview.Length > 400 ? preview[..400] : preview));
        // The preview is cut to 400 characters first, then the whole detail to 900. Path and
        // destination are joined with " → ", and empty parts are dropped.
        return detail.Length > 900 ? detail[..900] : detail;
    }

    public static string ApprovalSay(Awaiting w)
    {
        // Say is preferred and Action is the fallback, capped at 300 characters.
        var t = w.Say is { Length: > 0 } s ? s : w.Action ?? "";
        return t.Length > 300 ? t[..300] : t;
    }

    /// <summary>Lo que el agente ha decidido hasta ahora, en su propio lenguaje
    /// — el pensamiento visible (OA-2 F7).</summary>
    public static string? StepLine(RemoteStep s)
    {
        // Returns null when both Say and Step are empty, so no line is shown.
        var t = s.Say is { Length: > 0 } x ? x : s.Step;
        return string.IsNullOrEmpty(t) ? null : "· " + (t.Length > 240 ? t[..240] : t);
    }

    /// <summary>
    /// A null task is not finished, since a null status matches none of the patterns.
    /// </summary>
    public static bool Finished(RemoteTask? d) =>
        d?.Status is "done" or "cancelled" or "not_found";

    /// <summary>Hasta cuándo se sigue una tarea, según de qué trata (OA-2 F3).</summary>
    public static TimeSpan FollowLimit(string kind) =>
        TimeSpan.FromMinutes(kind == "files" ? 30 : 6);

    public static (string Kind, string Value)? App(string a)
    {
        a = a.Trim();
        var low = a.ToLowerInvariant();
        if (low is "dark_on" or "dark_off") return (low, "");
        if (low is "font_up" or "font_down" or "font_reset") return (low, "");
        // The "open" value is taken from the lowercased text. "avatar" and "conv" values keep
        // their original case.
        if (low.StartsWith("open=", StringComparison.Ordinal) && a.Length > 5)
            return ("open", low[5..].Trim());
        if (low.StartsWith("avatar=", StringComparison.Ordinal) && a.Length > 7)
            return ("avatar", a[7..]);
        if (low.StartsWith("conv=", StringComparison.Ordinal) && a.Length > 5)
            return ("conv", a[5..]);
        // Only the text after the first '=' is kept, in its original case. Without an '=', the
        // value is empty.
        if (low.StartsWith("pc_folder_add", StringComparison.Ordinal))
            return ("folder_add", a.Contains('=') ? a[(a.IndexOf('=') + 1)..].Trim() : "");
        if (low.StartsWith("pc_folder_remove", StringComparison.Ordinal))
            return ("folder_remove", a.Contains('=') ? a[(a.IndexOf('=') + 1)..].Trim() : "");
        // The code after "lang_" must match a known language code exactly, otherwise the action is
        // not recognised.
        if (low.StartsWith("lang_", StringComparison.Ordinal) &&
            Strings.Languages.Any(l => l.Code == low[5..])) return ("lang", low[5..]);
        return null;
    }

    public Task<VoiceOptions> VoicesAsync(Lang lang, CancellationToken ct = default) =>
        api.GetAsync<VoiceOptions>(
            "api/ui/voice-options?lang=" + Strings.Code(lang), PanelJson.Default.VoiceOptions, ct);

    /// <summary>Elige la voz. No sirve "api/ui/save-settings": su contrato exige
    /// el bloque notifications entero — sin él responde ok sin guardar nada.</summary>
    public Task SetVoiceAsync(string voiceId, CancellationToken ct = default) =>
        api.PutJsonAsync<JsonElement>(
            "profile/me", new JsonObject { ["voz_id"] = voiceId },
            PanelJson.Default.JsonElement, ct);

    public Task<LangPanel> LanguagesAsync(Lang lang, CancellationToken ct = default) =>
        api.GetAsync<LangPanel>(
            "api/ui/languages?lang=" + Strings.Code(lang), PanelJson.Default.LangPanel, ct);

    /// <summary>OA-9: el catálogo específico — es lista: PUT /profile/me OA-8.</summary>
    public Task SetLanguagesAsync(IEnumerable<string> codes, CancellationToken ct = default) =>
        api.PutJsonAsync<JsonElement>(
            "profile/me",
            new JsonObject { ["idioma_principal"] = string.Join(",", codes) },
            PanelJson.Default.JsonElement, ct);

    public Task<RemoteTask?> RemoteTaskAsync(int id, CancellationToken ct = default) =>
        api.GetAsync<RemoteTask?>(
            $"assistant/remote-task/{id}", PanelJson.Default.RemoteTask, ct);

    /// <summary>Contesta la decisión pendiente de una tarea remota. Devuelve la
    /// respuesta del motor: LA TAREA SIGUE VIVA — los pasos y la acción siguen
    /// saliendo en el mismo seguimiento.</summary>
    public async Task<Decision> AnswerAsync(
        int id, int n, bool ok, bool all, CancellationToken ct = default)
    {
        var r = await api.PostJsonAsync<ApprovalOut>(
            $"api/remote-tasks/{id}/approval",
            new JsonObject { ["ok"] = ok, ["all"] = all, ["n"] = n, ["by"] = "app" },
            PanelJson.Default.ApprovalOut, ct).ConfigureAwait(false);
        // When the engine answers ok, the decision simply echoes the choice sent. Otherwise the
        // engine's own decision is returned.
        return r.Ok ? new Decision(ok) : r.Decision;
    }

    /// <summary>Adjuntos del diálogo, de la memoria general (OA-3).</summary>
    /// <remarks>
    /// Igualación exacta ANTES que la subcadena: «quesada» pide SU ficha, no la del
    /// último «queso rallado». Cerrado en devolución de prueba real.
    /// </remarks>
    public async Task<(List<PanelItem> Items, string? ProductId)> MediaAsync(
        string kind, string value, string userId, CancellationToken ct = default)
    {
        if (kind == "documents")
        {
            var k = await api.GetAsync<KnowledgeDocs>("brain/knowledge", PanelJson.Default.KnowledgeDocs, ct)
                .ConfigureAwait(false);
            return ((k.Documents ?? new()).Where(x => !string.IsNullOrEmpty(x.FileName))
                .Select(x => new PanelItem(x.FileName!, x.Name ?? x.OriginalName ?? x.FileName, null))
                .ToList(), null);
        }
        if (kind == "product_photos")
        {
            var list = await api.GetAsync<List<PanelProduct>>("brain/products", PanelJson.Default.ListPanelProduct, ct)
                .ConfigureAwait(false);
            var k = value.Trim().ToLowerInvariant();
            // Exact name match wins over substring so one product name cannot shadow another. The
            // substring pass runs only for a non-empty key, because an empty key is contained in
            // every name and would pick the first product.
            var p = list.FirstOrDefault(x => (x.Name ?? "").Trim().ToLowerInvariant() == k)
                ?? (k.Length > 0 ? list.FirstOrDefault(x => (x.Name ?? "").ToLowerInvariant().Contains(k, StringComparison.Ordinal)) : null);
            if (p is null) return (null!, null);
            // The product id may arrive as a JSON number or a string. A number keeps its raw text,
            // so 42 becomes "42".
            var id = p.Id.ValueKind == JsonValueKind.Number
                ? p.Id.GetRawText() : p.Id.GetString() ?? "";
            return ((p.Images ?? new()).Where(x => !string.IsNullOrEmpty(x.Id))
                .Select(x => new PanelItem(x.Id!, "", x.Url)).ToList(), id);
        }
        // Both "photos" and any other kind read the profile. Every kind other than "photos" ends
        // in the avatar branch.
        var pr = (await api.GetAsync<ProfileFotosMe>("profile/me", PanelJson.Default.ProfileFotosMe, ct)
            .ConfigureAwait(false)).Profile;
        if (kind == "photos")
            return ((pr?.Fotos ?? new()).Select(f =>
                new PanelItem(f, "", "/uploads/" + userId + "/" + f)).ToList(), null);
        var avatar = pr?.AvatarUrl;
        return (avatar is { Length: > 0 } ? new List<PanelItem> { new("me", "", avatar) } : new List<PanelItem>(), null);
    }

    /// <summary>
    /// Any unknown kind maps to the avatar path. A null product id becomes an empty path segment.
    /// </summary>
    public static string MediaUploadPath(string kind, string? productId) => kind switch
    {
        "documents" => "brain/knowledge/document",
        "product_photos" => "brain/products/" + Uri.EscapeDataString(productId ?? "") + "/images",
        "photos" => "profile/fotos",
        _ => "profile/avatar",
    };

    /// <summary>
    /// Avatar removal takes no id, because there is a single avatar.
    /// </summary>
    public static string MediaRemovePath(string kind, string? productId, string id) => kind switch
    {
        "documents" => "brain/knowledge/document/" + Uri.EscapeDataString(id),
        "product_photos" => "brain/products/" + Uri.EscapeDataString(productId ?? "") + "/images/" + Uri.EscapeDataString(id),
        "photos" => "profile/fotos/" + Uri.EscapeDataString(id),
        _ => "profile/avatar",
    };

    public Task UploadMediaAsync(
        string kind, string? productId, byte[] file, string name, string mime, CancellationToken ct = default) =>
        api.PostFileAsync<JsonElement>(
            MediaUploadPath(kind, productId), file, name, mime, PanelJson.Default.JsonElement, ct);

    public Task RemoveMediaAsync(
        string kind, string? productId, string id, CancellationToken ct = default) =>
        api.DeleteAsync(MediaRemovePath(kind, productId, id), ct);

    public Task SaveWidgetAsync(JsonObject style, CancellationToken ct = default) =>
        api.PutJsonAsync<JsonElement>(
            "widget/style", style, PanelJson.Default.JsonElement, ct);

    /// <summary><c>GET widget/style</c> devuelve <c>{token,style,dats}</c>;
    /// de ahí sólo sirve el estilo.</summary>
    public async Task<JsonObject> WidgetStyleAsync(CancellationToken ct = default)
    {
        var data = await api.GetAsync<JsonElement>("widget/style", PanelJson.Default.JsonElement, ct)
            .ConfigureAwait(false);
        // Re-parsing the raw text gives a mutable JsonObject that no longer depends on the parsed
        // element. When there is no "style" object, an empty JsonObject is returned.
        return data.ValueKind == JsonValueKind.Object
                && data.TryGetProperty("style", out var s)
                && s.ValueKind == JsonValueKind.Object
            ? JsonNode.Parse(s.GetRawText())!.AsObject()
            : new JsonObject();
    }
}
