/*
 * Wraps the kit endpoints. Each method issues a GET through the API client, takes the body as a
 * raw JsonElement, and either hands it to a parser (KitState.Parse, KitLayout.Parse,
 * KitWords.Parse) or reads fields inline. MeAsync and ReviewsAsync read defensively, so absent or
 * wrong-typed fields become null or defaults instead of throwing. Slugs and since values go
 * through Uri.EscapeDataString before entering the path. ReviewsAsync catches ApiException and
 * returns what it has, while the other methods let failures reach the caller.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Telronex.Core.Api;

namespace Telronex.Core.Kits;

/// <summary>/api/kit/me + /api/kit/state do kit: ler estado, gravar coleções,
/// ler layout, textos e avaliações.</summary>
public sealed partial class KitService(TelronexApi api)
{
    /// <summary>GET /api/kit/me — { kit, ready, lang, currency, agent }.</summary>
    public async Task<KitMe> MeAsync(CancellationToken ct = default)
    {
        var e = await api.GetAsync<JsonElement>("api/kit/me", CoreJson.Default.JsonElement, ct).ConfigureAwait(false);
        // The agent name is read only when "agent" is an object with a string "name", so a missing
        // agent or a numeric name gives null.
        var agent = e.TryGetProperty("agent", out var ag) && ag.ValueKind == JsonValueKind.Object
            && ag.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String ? nm.GetString() : null;
        // Ready is true only for the JSON literal true; a string "true" or the number 1 gives
        // false, which makes HasKit false.
        return new KitMe(Str("kit"), e.TryGetProperty("ready", out var r) && r.ValueKind == JsonValueKind.True, Str("lang"), Str("currency"), agent);

        // This local function reads only string-kind values and returns null for numbers, objects
        // or missing fields.
        string? Str(string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    /// <summary>GET /api/kit/state[?since=]: sem since = estado inteiro; com since =
    /// PARCIAL — só o que mudou.</summary>
    public async Task<KitState> StateAsync(string? since = null, CancellationToken ct = default)
        => KitState.Parse(await api.GetAsync<JsonElement>(
            since == null ? "api/kit/state" : "api/kit/state?since=" + Uri.EscapeDataString(since), CoreJson.Default.JsonElement, ct).ConfigureAwait(false));

    /// <summary>Grava a coleção tal como está no estado.</summary>
    public async Task SaveAsync(KitState state, string collection, CancellationToken ct = default)
        => await SaveAsync(state, collection, state.Of(collection), ct).ConfigureAwait(false);

    /// <summary>Código de moeda de 3 letras (maiúsculas) · "EUR" se inválido.</summary>
    public static string Account(string? currency)
    {
        // Trimming and uppercasing first lets " usd" become "USD", while null falls through to
        // "EUR".
        var c = currency?.Trim().ToUpperInvariant();
        // After ToUpperInvariant, IsAsciiLetterUpper rejects digits and non-ASCII letters, so
        // "E1R", "eu" or "€UR" all give "EUR".
        return c is { Length: 3 } && c.All(char.IsAsciiLetterUpper) ? c : "EUR";
    }

    /// <summary>GET /api/kit/reviews — avaliações do Google como objetos da coleção
    /// (id · name · stars · src · date · text · url). Vazio se a chamada falhar.</summary>
    public async Task<JsonArray> ReviewsAsync(CancellationToken ct = default)
    {
        // The list is created outside the try, so when GetAsync throws ApiException the caller
        // gets an empty array; any other exception type propagates.
        var list = new JsonArray();
        try
        {
            var e = await api.GetAsync<JsonElement>("api/kit/reviews", CoreJson.Default.JsonElement, ct).ConfigureAwait(false);
            // A non-object body or a missing or non-array "reviews" also yields an empty list.
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("reviews", out var rs) && rs.ValueKind == JsonValueKind.Array)
                foreach (var r in rs.EnumerateArray())
                {
                    // Numbers are accepted as text via ToString, so an id of 42 becomes "42";
                    // booleans, objects and nulls give null.
                    string? Field(string n) => r.TryGetProperty(n, out var v)
                        ? v.ValueKind switch
                        {
                            JsonValueKind.String => v.GetString(),
                            JsonValueKind.Number => v.ToString(),
                            _ => null,
                        }
                        : null;
                    // A missing id gets the first 10 hex characters of a new Guid, so it differs
                    // on every call. Stars parse invariantly, so "4.5" gives 4.5 and an unparsable
                    // value gives 0. The server's "when" is stored as "date", and src is always
                    // "Google".
                    list.Add(new JsonObject
                    {
                        ["id"] = Field("id") ?? Guid.NewGuid().ToString("N").Substring(0, 10),
                        ["name"] = Field("name") ?? "Google",
                        ["stars"] = double.TryParse(Field("stars"), NumberStyles.Float, CultureInfo.InvariantCulture, out var stars) ? stars : 0d,
                        ["src"] = "Google",
                        ["date"] = Field("when"),
                        ["text"] = Field("text") ?? "",
                        ["url"] = Field("url"),
                    });
                }
        }
        catch (ApiException) { }
        return list;
    }

    /// <summary>layout.json do kit.</summary>
    public async Task<KitLayout> LayoutAsync(string slug, CancellationToken ct = default)
        => KitLayout.Parse(await api.GetAsync<JsonElement>(
            "static/kitreal/" + Uri.EscapeDataString(slug) + "/layout.json", CoreJson.Default.JsonElement, ct).ConfigureAwait(false));

    /// <summary>kit-i18n.json do kit.</summary>
    public async Task<KitWords> WordsAsync(string slug, CancellationToken ct = default)
        => KitWords.Parse(await api.GetAsync<JsonElement>(
            "static/kitreal/" + Uri.EscapeDataString(slug) + "/kit-i18n.json", CoreJson.Default.JsonElement, ct).ConfigureAwait(false));
}
