using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Telronex.Core.Api;
using Telronex.Core.Crm;

namespace Telronex.Core.Panel;

/// <summary>Uma sugestão de resposta da IA guardada: quem escreveu, o
/// número, a frase do cliente, a resposta proposta, a agenda e a hora
/// local ("07/09, 20:01").</summary>
public sealed record AiSuggestion(string Id, string Who, string? Number,
                                  string CustomerMessage, string Reply,
                                  string? Scheduling, string? When);

/// <summary>
/// As sugestões que a IA grava em vez de enviar sozinha
/// (<c>GET /api/ui/ai-suggestions</c>), com enviar/dispensar e a contagem
/// pendente para o badge (0 quando a rede falha).
/// </summary>
public sealed partial class AiSuggestionsService(TelronexApi api)
{
    /// <summary>GET /api/ui/ai-suggestions → as por tratar, já normalizadas.</summary>
    public async Task<List<AiSuggestion>> ListAsync(CancellationToken ct = default)
    {
        JsonObject n = await api.GetAsync("api/ui/ai-suggestions",
            ActivityBJson.Default.JsonObject, ct).ConfigureAwait(false);
        List<AiSuggestion> list = [];
        foreach (JsonObject j in ((n["suggestions"] as JsonArray) ?? []).OfType<JsonObject>())
        {
            string? id = j["id"]?.ToString();
            // Entries without an id are dropped, since send and dismiss address the suggestion by
            // id in the URL.
            if (string.IsNullOrEmpty(id))
            {
                continue;
            }

            string rawPhone = j["contact_phone"]?.ToString() ?? "";
            // Ids containing "@lid" yield no digits. Who then falls back to the name or "-", and
            // Number stays null.
            string digits = rawPhone.Contains("@lid", StringComparison.OrdinalIgnoreCase)
                ? ""
                : NotDigit().Replace(rawPhone.Replace("@s.whatsapp.net", ""), "");
            string? name = j["contact_name"]?.ToString();
            string who = !string.IsNullOrWhiteSpace(name) ? name
                : digits.Length > 0 ? "+" + digits : "-";
            // Number is set only when Who already holds a name and there are at least 7 digits.
            // Otherwise any digits are already shown in Who.
            list.Add(new AiSuggestion(id, who,
                digits.Length > 6 && !string.IsNullOrWhiteSpace(name) ? "+" + digits : null,
                j["customer_message"]?.ToString() ?? "",
                j["suggested_reply"]?.ToString() ?? "",
                NullIfEmpty(j["scheduling_info"]?.ToString()),
                When(j["created_at"])));
        }

        return list;
    }

    /// <summary>Manda o texto (aparado) da sugestão para o cliente.</summary>
    public Task SendAsync(string id, string text,
        CancellationToken ct = default) =>
        api.PostJsonAsync("api/ui/ai-suggestions/" + Uri.EscapeDataString(id) + "/send",
            new JsonObject { ["text"] = text.Trim() }, ActivityBJson.Default.JsonObject, ct);

    /// <summary>Dispensa sem enviar.</summary>
    public Task DismissAsync(string id, CancellationToken ct = default) =>
        api.PostJsonAsync("api/ui/ai-suggestions/" + Uri.EscapeDataString(id) + "/dismiss",
            new JsonObject(), ActivityBJson.Default.JsonObject, ct);

    /// <summary>Total pendente (<c>0</c> se a rede ou a resposta falhar).</summary>
    public async Task<int> PendingAsync(CancellationToken ct = default)
    {
        // Only API, network, cancellation and JSON errors become 0. Caller cancellation also gives
        // 0. Any other exception still propagates.
        try
        {
            return (await ListAsync(ct).ConfigureAwait(false)).Count;
        }
        catch (Exception e) when (e is ApiException or HttpRequestException
                                    or TaskCanceledException or JsonException)
        {
            return 0;
        }
    }

    /// <summary>O texto do badge (vazio quando 0; "99+" acima de 99).</summary>
    public static string Badge(int n) => n <= 0
        ? ""
        : n > 99 ? "99+" : n.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static string? NullIfEmpty(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>Hora local da sugestão: epoch em segundos ou ms, ou data em
    /// texto; formato invariante <c>"dd/MM, HH:mm"</c>.</summary>
    private static string? When(JsonNode? v)
    {
        DateTimeOffset t;
        if (v is JsonValue val && val.TryGetValue(out double d))
        {
            // Numbers above 2e10 are read as milliseconds. A seconds count stays below that for
            // centuries, and current millisecond counts are far above it. The cast drops any
            // fraction.
            t = d > 20000000000 ? DateTimeOffset.FromUnixTimeMilliseconds((long)d)
                                : DateTimeOffset.FromUnixTimeSeconds((long)d);
        }
        else if (!DateTimeOffset.TryParse(v?.ToString(),
                     System.Globalization.CultureInfo.InvariantCulture,
                     System.Globalization.DateTimeStyles.AssumeUniversal, out t))
        {
            return null;
        }

        return t.ToLocalTime().ToString("dd/MM, HH:mm",
            System.Globalization.CultureInfo.InvariantCulture);
    }

    [GeneratedRegex(@"\D")] private static partial Regex NotDigit();
}
