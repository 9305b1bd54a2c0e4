using System.Text.Json;
using System.Text.Json.Nodes;
using Telronex.Core.I18n;

namespace Telronex.Core.Connectors;

// The calls the connectors page makes under its own names, on the same endpoints.
public sealed partial class ConnectorsService
{
    /// <summary>The domain the Tesla virtual key is published under.</summary>
    public const string WebDomain = "telronex.com";

    /// <summary>The catalogue without translated names, for polls that only read its state
    /// (<see cref="Catalog.Meta"/>).</summary>
    public Task<Catalog> CatalogAsync(CancellationToken ct = default)
        => _api.GetAsync("api/integrations/catalog", ConnJson.Default.Catalog, ct);

    /// <summary>Turns the code on (<c>POST api/code/activate</c>).</summary>
    public Task ActivateCodeAsync(CancellationToken ct = default) => CodeActivateAsync(ct);

    /// <summary>Turns the code off (<c>POST api/code/disconnect</c>).</summary>
    public Task DeactivateCodeAsync(CancellationToken ct = default) => CodeDisconnectAsync(ct);

    /// <summary>Names a number, bot or account (<c>POST api/connector-labels</c>).</summary>
    public Task<string> LabelSetAsync(string kind, string id, string label, CancellationToken ct = default)
        => SaveLabelAsync(kind, id, label, ct);

    /// <summary>Adds another email account with an app password.</summary>
    public Task AccountPasswordAsync(string slug, string email, string appPassword, CancellationToken ct = default)
        => AccountAddImapAsync(slug, email, appPassword, ct);

    /// <summary>Disconnects the Meta (WhatsApp Business) link (<c>POST meta/es/disconnect</c>).</summary>
    public Task MetaDisconnectAsync(CancellationToken ct = default) => MetaEsDisconnectAsync(ct);

    /// <summary>A new site-widget token (<c>POST widget/token/regenerate</c>).</summary>
    public Task WidgetRegenAsync(CancellationToken ct = default) => RegenerateWidgetTokenAsync(ct);

    /// <summary>Saves the widget's look (<c>PUT widget/style</c>).</summary>
    public Task SetWidgetStyleAsync(WidgetStyle style, CancellationToken ct = default) => SaveWidgetStyleAsync(style, ct);

    /// <summary>Saves what the widget asks the visitor (<c>PUT widget/collect</c>).</summary>
    public Task SetCollectAsync(VisitorCollect collect, CancellationToken ct = default) => SaveCollectAsync(collect, ct);

    /// <summary>Saves the Shopify widget's look and questions (<c>PUT widget/shopify-settings</c>).</summary>
    public Task SaveLookAsync(WidgetStyle style, VisitorCollect fields, bool askFirst, CancellationToken ct = default)
        => SaveShopifyLookAsync(style, askFirst, fields, ct);

    /// <summary>Reveals the account's access key for n8n.</summary>
    public Task<string> N8nOkeyShowAsync(CancellationToken ct = default) => N8nOkeyRevealAsync(ct);

    /// <summary>Makes a new access key for n8n.</summary>
    public Task<string> N8nOkeyRenewAsync(CancellationToken ct = default) => N8nOkeyRegenerateAsync(ct);

    /// <summary>Reveals the saved n8n API key.</summary>
    public Task<string> N8nAiKeyShowAsync(CancellationToken ct = default) => N8nKeyRevealAsync(ct);

    /// <summary>Disconnects the n8n instance.</summary>
    public Task N8nDisconnectAsync(CancellationToken ct = default) => DisconnectAsync("n8n", ct);

    /// <summary>Moves a workflow over (<c>POST …/workflows/{id}/switch</c>).</summary>
    public Task N8nSwitchAsync(string id, CancellationToken ct = default) => N8nSwitchAsync(id, false, ct);

    /// <summary>Creates a workflow from a template with its field values; returns the server's answer.</summary>
    public Task<JsonElement> N8nBuildAsync(string template, IEnumerable<(string Id, string Value)> fields,
        CancellationToken ct = default)
    {
        var f = new JsonObject();
        foreach (var (id, value) in fields) f[id] = value;
        return _api.PostJsonAsync(N8n + "/workflows", new JsonObject { ["template"] = template, ["fields"] = f },
            ConnMoreJson.Default.JsonElement, ct);
    }

    /// <summary>Posts a flat body (text, numbers, switches) to a path and returns the answer.</summary>
    public Task<JsonElement> PostAsync(string path, IReadOnlyDictionary<string, object?> values, CancellationToken ct = default)
    {
        var b = new JsonObject();
        foreach (var (key, value) in values)
            b[key] = value switch
            {
                null => null,
                JsonNode n => n.DeepClone(),
                bool v => JsonValue.Create(v),
                int v => JsonValue.Create(v),
                long v => JsonValue.Create(v),
                double v => JsonValue.Create(v),
                decimal v => JsonValue.Create(v),
                _ => JsonValue.Create(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)),
            };
        return _api.PostJsonAsync(path, b, ConnMoreJson.Default.JsonElement, ct);
    }

    /// <summary>A site address as typed, made absolute (<c>https://</c> when it has no scheme),
    /// without the trailing slash; null when it is not a web address with a domain.</summary>
    public static string? NormaliseSite(string? typed)
    {
        var s = (typed ?? "").Trim();
        if (s.Length == 0) return null;
        if (!s.Contains("://", StringComparison.Ordinal)) s = "https://" + s;
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https")
            || !u.Host.Contains('.', StringComparison.Ordinal))
            return null;
        return (u.GetLeftPart(UriPartial.Path)).TrimEnd('/');
    }
}
