/*
 * Wraps the integrations API for two agent-instance slugs. Static helpers read declared connection
 * metadata from a credentials JSON element and check connect-form input; instance methods post or
 * get JSON through the shared TelronexApi in _api, building each path from the slug. Responses are
 * read as JsonElement and fall back to an empty list, null or false when the expected shape is
 * absent. Missing returns an error key for incomplete input, which OpenClawConnectAsync does not
 * check itself.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Telronex.Core.Api;

namespace Telronex.Core.Connectors;

/// <summary>Banc OpenClaw / OpenTelronex : connexion a son instance perso,
/// whitelist WhatsApp, OAuth Google centralise (OpenTelronex).</summary>
public sealed class OpenAgentsService
{
    private readonly TelronexApi _api;
    public OpenAgentsService(TelronexApi api) { _api = api; }

    public static bool Is(string slug) => slug is "openclaw" or "openoryksa";

    /// <summary>« Discute avec » : l'instance soeur (openclaw ↔ openoryksa) ; tout autre slug
    /// renvoie openclaw.</summary>
    public static string Sibling(string slug) => slug == "openclaw" ? "openoryksa" : "openclaw";

    /// <summary>Infos declarees (meta — jamais de secret renvoye). URL manager vide → defaut OpenTelronex.</summary>
    public static (string Manager, string Instance, string Owner, string Email) Info(JsonElement? credentials, string slug)
    {
        // Yields "" when credentials is null or not an object, the key is absent, or its value is
        // not a JSON string, so callers never see null.
        string S(string k) =>
            credentials is { ValueKind: JsonValueKind.Object } c && c.TryGetProperty(k, out var v) &&
            v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        var manager = S("manager_url");
        // Only an empty manager on slug "openoryksa" gets the fixed default URL; an empty manager
        // on "openclaw" or any other slug stays "".
        return (manager.Length > 0 ? manager : slug == "openoryksa" ? "https://dashboard.manager.example" : "",
            S("instance_id"), S("owner_whatsapp"), S("user_email"));
    }

    /// <summary>
    /// Checks run in order and the first failure wins: a blank manager with a 10-character secret
    /// gives "oa_need_url". The secret is measured untrimmed, so 15 characters gives
    /// "oa_need_secret" and 16 passes.
    /// </summary>
    public static string? Missing(string manager, string secret, string agent)
        => manager.Trim().Length == 0 ? "oa_need_url"
           : secret.Length < 16 ? "oa_need_secret"
           : agent.Trim().Length == 0 ? "oa_need_agent"
           : null;

    /// <summary>POST <c>/api/integrations/openclaw/connect</c>. <paramref name="owner"/> vide → envoye a null.</summary>
    public Task OpenClawConnectAsync(string manager, string secret, string agent, string owner,
        CancellationToken ct = default)
        => _api.PostJsonAsync<JsonElement>("api/integrations/openclaw/connect", new JsonObject
        {
            ["manager_url"] = manager.Trim(),
            ["webhook_secret"] = secret,
            ["agent_id"] = agent.Trim(),
            ["owner_whatsapp"] = owner.Trim().Length > 0 ? owner.Trim() : null,
        }, ConnJson.Default.JsonElement, ct);

    /// <summary>POST <c>disconnect</c> commun OpenClaw/OpenTelronex.</summary>
    public Task DisconnectAsync(string slug, CancellationToken ct = default)
        => _api.PostJsonAsync<JsonElement>("api/integrations/" + slug + "/disconnect", new JsonObject(),
            ConnJson.Default.JsonElement, ct);

    /// <summary>Whitelist des numeros WhatsApp autorises a parler a l'instance.</summary>
    public async Task<List<string>> ContactsAsync(string slug, CancellationToken ct = default)
    {
        var j = await _api.GetAsync<JsonElement>("api/integrations/" + slug + "/contacts", ConnJson.Default.JsonElement, ct).ConfigureAwait(false);
        // Each entry goes through ToString, so a JSON number becomes its text, and empty strings
        // are dropped; a non-object reply or a missing or non-array "phones" gives an empty list.
        return j.ValueKind == JsonValueKind.Object && j.TryGetProperty("phones", out var a) && a.ValueKind == JsonValueKind.Array
            ? [.. a.EnumerateArray().Select(x => x.ToString()).Where(x => x.Length > 0)] : [];
    }

    public Task SetContactAsync(string slug, string phone, bool on, CancellationToken ct = default)
        => _api.PostJsonAsync<JsonElement>("api/integrations/" + slug + "/contacts",
            new JsonObject { ["phone"] = phone.Trim(), ["opted_in"] = on }, ConnJson.Default.JsonElement, ct);

    /// <summary>OpenTelronex : URL du popup de connexion du compte Google centralise, ou null.</summary>
    public async Task<string?> OAuthStartAsync(CancellationToken ct = default)
    {
        var j = await _api.PostJsonAsync<JsonElement>("api/integrations/openoryksa/oauth-start",
            new JsonObject(), ConnJson.Default.JsonElement, ct).ConfigureAwait(false);
        // Returns null when the reply is not an object or has no "popup_url" property.
        return j.ValueKind == JsonValueKind.Object && j.TryGetProperty("popup_url", out var u) ? u.GetString() : null;
    }

    public async Task<bool> ConnectedAsync(string slug, CancellationToken ct = default)
    {
        var j = await _api.GetAsync<JsonElement>("api/integrations/" + slug + "/status", ConnJson.Default.JsonElement, ct).ConfigureAwait(false);
        // Only a literal JSON true counts as connected; a string "true" or the number 1 reads as
        // false.
        return j.ValueKind == JsonValueKind.Object && j.TryGetProperty("connected", out var c) && c.ValueKind == JsonValueKind.True;
    }
}
