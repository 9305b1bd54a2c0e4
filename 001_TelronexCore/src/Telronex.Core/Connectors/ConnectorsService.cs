using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Connectors;

/// <summary>
/// Conectores da conta: catálogo, ligação (OAuth, chaves, IMAP), definições e os painéis de
/// telefone, WhatsApp, Telegram, Messenger, widget, notificações e n8n.
/// </summary>
public sealed partial class ConnectorsService
{
    /// <summary>
    /// This is static readonly rather than const because it is built from TelronexApi.Web.
    /// </summary>
    public static readonly string NuvemshopInstallUrl = TelronexApi.Web + "nuvemshop/install";
    public const string WordPressPluginUrl = "https://wordpress.org/plugins/telronex/";
    public const string TeslaVirtualKeyUrl = "https://tesla.com/_ak/telronex.com";
    public const string PhoneRenew = "/billing/checkout?renew=1";
    /// <summary>
    /// This is the relative prefix for every n8n endpoint below, joined with "/" at each call.
    /// </summary>
    private const string N8n = "api/integrations/n8n";
    public const int InstallCost = 10;

    /// <summary>Chaves de permissão do WordPress.</summary>
    public static readonly string[] WpPerms =
        { "read_pages", "read_posts", "read_products", "read_contact_info", "create_drafts" };

    /// <summary>Chaves de "uso com IA" do WordPress.</summary>
    public static readonly string[] WpAi =
        { "use_as_knowledge", "mention_pages", "suggest_links", "use_contact_info", "use_product_info" };

    /// <summary>Categorias do catálogo, na ordem da grelha; as que vierem fora da
    /// lista ficam a seguir, na ordem em que chegam.</summary>
    public static readonly string[] CategoryOrder =
        { "Channels", "AI & Automation", "Sales & Payments", "Website & Social", "Productivity", "Devices" };

    /// <summary>Conectores que são canais de conversa.</summary>
    public static readonly string[] Channels = { "whatsapp", "telegram", "widget", "phone" };

    private readonly TelronexApi _api;
    public ConnectorsService(TelronexApi api) { _api = api; }

    /// <summary>Conectores que ligam por OAuth (Google, Microsoft e os de fornecedor próprio).</summary>
    public static bool IsOAuth(string slug) =>
        GoogleSlugs.Contains(slug) || MicrosoftSlugs.Contains(slug)
        || slug == "salesforce" || slug == "tesla" || slug == "zoom" || slug == "dropbox";

    /// <summary>Conectores que usam o OAuth da Google.</summary>
    public static readonly string[] GoogleSlugs = { "gmail", "google-calendar", "google-sheets", "google-drive", "google-docs", "youtube" };

    /// <summary>Conectores que usam o OAuth da Microsoft.</summary>
    public static readonly string[] MicrosoftSlugs = { "outlook", "microsoft-teams", "outlook-calendar", "onedrive", "microsoft-excel", "microsoft-word", "microsoft-todo" };

    /// <summary>Nome do fornecedor de um OAuth ("Continuar com …").</summary>
    public static string Provider(string slug) => slug switch
    {
        "dropbox" => "Dropbox",
        "zoom" => "Zoom",
        "salesforce" => "Salesforce",
        "tesla" => "Tesla",
        _ when MicrosoftSlugs.Contains(slug) => "Microsoft",
        _ => "Google",
    };

    /// <summary>Chaves dos passos da ajuda por conector; <c>null</c> quando não há.</summary>
    public static string[]? HowTo(string slug) => slug switch
    {
        "phone" => new[] { "conn.ph_how1", "conn.ph_how2", "conn.ph_how3" },
        "whatsapp" or "airtable" or "facebook" or "linkedin" or "woocommerce" or "shopify" or "hubspot"
            or "threads" or "pipedrive" or "salesforce" or "n8n" or "tiktok" => Enumerable.Range(1, 4)
                .Select(i => $"conn.howto_{Key(slug)}_{i}").ToArray(),
        "gmail" or "telegram" or "calendly" or "webhooks" or "nuvemshop" or "widget" => Enumerable.Range(1, 3)
            .Select(i => $"conn.howto_{Key(slug)}_{i}").ToArray(),
        "twitter" => Enumerable.Range(1, 6).Select(i => $"conn.howto_twitter_{i}").ToArray(),
        "instagram" => Enumerable.Range(1, 5).Select(i => $"conn.howto_instagram_{i}").ToArray(),
        "brevo" => new[] { "conn.brevo_h1", "conn.brevo_h2", "conn.brevo_h3", "conn.brevo_h4", "conn.brevo_h5" },
        "stripe" or "paypal" or "zapier" or "make" => Enumerable.Range(1, 3)
            .Select(i => $"conn.howto_{Key(slug)}_{i}").ToArray(),
        _ => null,
    };

    /// <summary>Slug só com underscores.</summary>
    public static string Key(string slug) => slug.Replace('-', '_');

    /// <summary>Ícone Font Awesome do logo do conector, como (codepoint, estilo). O estilo sai
    /// do prefixo (<c>fab</c>/<c>fa-brands</c>, <c>far</c>/<c>fa-regular</c>, senão sólido);
    /// <c>fa-bluesky</c> mostra a nuvem.</summary>
    public static (string Code, string Style) Icon(string? logo)
    {
        // A null logo is treated as empty, which leads to the fallback icon in the solid style.
        var l = logo ?? "";
        // The trailing space in "fab " keeps the short prefix from matching longer tokens that
        // merely start with "fab". The check can still match anywhere in the string.
        var brand = l.Contains("fab ", StringComparison.Ordinal) || l.Contains("fa-brands", StringComparison.Ordinal);
        var regular = l.Contains("fa-regular", StringComparison.Ordinal) || l.StartsWith("far ", StringComparison.Ordinal);
        // This takes the last "fa-" token that is not a style prefix. For example, "fa-brands
        // fa-whatsapp" gives "fa-whatsapp". With no such token the name is "" and the fallback
        // glyph is used.
        var name = l.Split(' ').LastOrDefault(p => p.StartsWith("fa-", StringComparison.Ordinal)
            && p is not ("fa-solid" or "fa-regular" or "fa-brands")) ?? "";
        // This returns before the style is worked out, so it is always solid, even when the logo
        // carries fa-brands.
        if (name == "fa-bluesky") return ("\uF0C2", "solid");
        var code = name switch
        {
            "fa-whatsapp" => "\uF232",
            "fa-telegram" => "\uF2C6",
            "fa-comment-dots" => "\uF4AD",
            "fa-phone-volume" => "\uF2A0",
            "fa-shopify" => "\uE057",
            "fa-wordpress" => "\uF19A",
            "fa-wordpress-simple" => "\uF411",
            "fa-cloud" => "\uF0C2",
            "fa-globe" => "\uF0AC",
            "fa-envelope" => "\uF0E0",
            "fa-envelope-open" => "\uF2B6",
            "fa-paper-plane" => "\uF1D8",
            "fa-calendar" => "\uF133",
            "fa-calendar-days" => "\uF073",
            "fa-calendar-check" => "\uF274",
            "fa-video" => "\uF03D",
            "fa-microsoft" => "\uF3CA",
            "fa-stripe-s" => "\uF42A",
            "fa-paypal" => "\uF1ED",
            "fa-table" => "\uF0CE",
            "fa-google-drive" => "\uF3AA",
            "fa-dropbox" => "\uF16B",
            "fa-file-lines" => "\uF15C",
            "fa-file-excel" => "\uF1C3",
            "fa-file-word" => "\uF1C2",
            "fa-list-check" => "\uF0AE",
            "fa-diagram-project" => "\uF542",
            "fa-x-twitter" => "\uE61B",
            "fa-instagram" => "\uF16D",
            "fa-facebook" => "\uF09A",
            "fa-threads" => "\uE618",
            "fa-linkedin" => "\uF08C",
            "fa-tiktok" => "\uE07B",
            "fa-terminal" => "\uF120",
            "fa-mastodon" => "\uF4F6",
            "fa-youtube" => "\uF167",
            "fa-car-side" => "\uF5E4",
            _ => "\uF1E6",
        };
        // When both prefixes appear, brands wins over regular.
        return (code, brand ? "brands" : regular ? "regular" : "solid");
    }
    /// <summary>Catálogo dos conectores, com o nome e a descrição no idioma do modelo
    /// (<c>conn.integ_name_&lt;slug&gt;</c>, <c>conn.integ_desc_&lt;slug&gt;</c>) quando os há;
    /// os do servidor ficam em <c>ServerName</c>/<c>ServerDescription</c>.</summary>
    public async Task<Catalog> CatalogAsync(Lang lang, CancellationToken ct = default)
    {
        // The server's texts are kept in ServerName/ServerDescription so that Group can search
        // them even after the names have been translated.
        var c = await _api.GetAsync(
            $"api/integrations/catalog?lang={Strings.Code(lang)}", ConnJson.Default.Catalog, ct).ConfigureAwait(false);
        // A null Connectors list stays null. Group treats it as empty.
        return c with
        {
            Connectors = c.Connectors?.Select(i => i with
            {
                Name = Named(lang, i.Slug, i.Name),
                Description = Describe(lang, i.Slug, i.Description),
                ServerName = i.Name,
                ServerDescription = i.Description,
            }).ToList(),
        };
    }

    /// <summary>Descrição do conector no idioma do modelo; senão a do servidor.</summary>
    public static string Describe(Lang lang, string slug, string server)
        => Strings.Has(lang, $"conn.integ_desc_{slug.Replace('-', '_')}") &&
           Strings.Get(lang, $"conn.integ_desc_{slug.Replace('-', '_')}") is { Length: > 0 } t
            ? t : server;

    /// <summary>Ícone (Font Awesome) de uma categoria, pelas palavras da chave e do rótulo.</summary>
    public static string CategoryGlyph(string key, string label)
    {
        // Key and label are joined with a space, so a word from either one can match.
        var k = (key + " " + label).ToLowerInvariant();
        // "ai"/"ia" só como palavra inteira.
        bool Has(string pattern) => System.Text.RegularExpressions.Regex.IsMatch(k, pattern);
        // The first matching pattern wins, so the order matters. "Website & Social" hits "social"
        // before "web" and gets share-nodes. "AI & Automation" matches through \bai\b.
        return Has("channel|canal|canais|canales") ? "\uF086" // comments
            : Has(@"automa|_ai|\bai\b|\bia\b") ? "\uF544"     // robot
            : Has("sale|venda|venta|pay|pag") ? "\uF07A"      // cart-shopping
            : Has("social|redes") ? "\uF1E0"                  // share-nodes
            : Has("web|site") ? "\uF2D0"                      // window-maximize
            : Has("produtiv|productiv") ? "\uF0B1"            // briefcase
            : Has("device|dispositiv") ? "\uF3CF"
            : Has("data|dados|datos") ? "\uF1C0"              // database
            : "\uF5FD";                                        // layer-group (predefinição)
    }

    /// <summary>Nome do conector no idioma do modelo; senão o do servidor.</summary>
    public static string Named(Lang lang, string slug, string server)
        => Strings.Has(lang, $"conn.integ_name_{slug.Replace('-', '_')}") &&
           Strings.Get(lang, $"conn.integ_name_{slug.Replace('-', '_')}") is { Length: > 0 } t
            ? t : server;

    /// <summary>Agrupa os conectores que casam com a pesquisa pela chave da categoria, na ordem
    /// de <see cref="CategoryOrder"/>; o rótulo é o do catálogo, o do item ou a própria chave.</summary>
    public static List<(string Key, string Label, List<CatalogItem> Items)> Group(Catalog c, string query)
    {
        // A blank or whitespace-only query keeps every connector.
        var q = query.Trim();
        // The search looks at the server's name and description first, then the translated ones.
        // Matching ignores case using the current culture.
        var rows = (c.Connectors ?? new()).Where(i => q.Length == 0
            || (i.ServerName ?? i.Name ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || (i.Category ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || (i.ServerDescription ?? i.Description ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase));
        // Category keys must be unique, because ToDictionary throws on a duplicate key. A null
        // label falls back to the key.
        var labels = (c.Categories ?? new()).ToDictionary(x => x.Key, x => x.Label ?? x.Key);
        // Connectors with no category are grouped under "". GroupBy keeps first-seen order, and
        // OrderBy is stable, so every unlisted category (rank 99) stays in arrival order after the
        // listed ones.
        return rows
            .GroupBy(i => i.Category ?? "")
            .OrderBy(g => { var idx = Array.IndexOf(CategoryOrder, g.Key); return idx < 0 ? 99 : idx; })
            .Select(g => (g.Key, labels.GetValueOrDefault(g.Key) ?? g.First().CategoryLabel ?? g.Key, g.ToList()))
            .ToList();
    }

    /// <summary>Detalhe de um conector (<c>GET api/integrations/{slug}</c>).</summary>
    public Task<ConnectorDetail> DetailAsync(string slug, CancellationToken ct = default)
        => _api.GetAsync($"api/integrations/{Uri.EscapeDataString(slug)}", ConnJson.Default.ConnectorDetail, ct);

    /// <summary>Inicia um OAuth e devolve o URL do fornecedor.</summary>
    public async Task<string> OAuthStartAsync(string slug, CancellationToken ct = default)
    {
        // The slug is escaped because it is part of the path.
        var o = await _api.PostJsonAsync("api/integrations/" + Uri.EscapeDataString(slug) + "/oauth/start",
            new JsonObject(), ConnJson.Default.OAuthStartOut, ct).ConfigureAwait(false);
        // A response without oauth_url becomes an ApiException with no detail, so callers never
        // get a null URL.
        return o.OAuthUrl ?? throw new ApiException(null, "no oauth_url");
    }

    /// <summary>Liga o conector com os valores dos campos.</summary>
    public Task<ConnectOut> ConnectAsync(
        string slug, IReadOnlyDictionary<string, string> values, CancellationToken ct = default)
    {
        // Every value is sent as a JSON string under its field key. An empty dictionary posts {}.
        var b = new JsonObject();
        foreach (var (key, value) in values) b[key] = value;
        return _api.PostJsonAsync("api/integrations/" + Uri.EscapeDataString(slug) + "/connect",
            b, ConnJson.Default.ConnectOut, ct);
    }

    /// <summary>Liga uma conta de email por IMAP (email e senha de aplicação).</summary>
    public Task<ConnectOut> ImapConnectAsync(string slug, string email, string appPassword, CancellationToken ct = default)
        => _api.PostJsonAsync("api/integrations/" + Uri.EscapeDataString(slug) + "/imap-connect",
            new JsonObject { ["email"] = email, ["app_password"] = appPassword }, ConnJson.Default.ConnectOut, ct);

    /// <summary>
    /// Grava as permissões e o uso com IA: <c>PUT /settings</c> com
    /// <c>{permissions:{read,write,delete}, ai_usage:{...}}</c>. <c>keep</c> conserva as outras
    /// chaves de permissões.
    /// </summary>
    public Task SettingsAsync(string slug, bool read, bool write, bool delete,
        bool knowledge, bool actions, bool sync, CancellationToken ct = default,
        JsonElement? keep = null)
    {
        // This starts from a copy of keep, so other permission keys are sent back unchanged. Only
        // read, write and delete are overwritten.
        var perms = Copy(keep);
        perms["read"] = read;
        perms["write"] = write;
        perms["delete"] = delete;
        return _api.PutJsonAsync("api/integrations/" + Uri.EscapeDataString(slug) + "/settings", new JsonObject
        {
            ["permissions"] = perms,
            ["ai_usage"] = new JsonObject
            {
                ["use_as_knowledge"] = knowledge,
                ["trigger_actions"] = actions,
                ["auto_sync"] = sync,
            },
        }, ConnJson.Default.JsonElement, ct);
    }

    /// <summary>Chave do formulário (<c>wp_perm_*</c>/<c>wp_ai_*</c>) de uma permissão ou de um
    /// uso com IA do WordPress.</summary>
    public static string WpKey(string key) => key switch
    {
        "read_contact_info" => "wp_perm_read_contact",
        "use_as_knowledge" => "wp_ai_knowledge",
        "use_contact_info" => "wp_ai_contact_info",
        "use_product_info" => "wp_ai_product_info",
        _ when key is "mention_pages" or "suggest_links" => "wp_ai_" + key,
        _ => "wp_perm_" + key, // read_pages … create_drafts
    };

    /// <summary>Se a chave do grupo está ligada (<c>true</c>).</summary>
    public static bool IsOn(JsonElement? group, string key)
        => group is { ValueKind: JsonValueKind.Object } g
            && g.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>Grava as permissões e o uso com IA do WordPress, sobre as chaves já guardadas.</summary>
    public Task WpSettingsAsync(string slug, IReadOnlyDictionary<string, bool> perms,
        IReadOnlyDictionary<string, bool> ai, JsonElement? keepPerms,
        JsonElement? keepAi, CancellationToken ct = default)
    {
        // Saved keys are kept. An entry from perms or ai overwrites the saved key of the same
        // name.
        var p = Copy(keepPerms);
        foreach (var (key, on) in perms) p[key] = on;
        var a = Copy(keepAi);
        foreach (var (key, on) in ai) a[key] = on;
        return _api.PutJsonAsync(
            "api/integrations/" + Uri.EscapeDataString(slug) + "/settings",
            new JsonObject { ["permissions"] = p, ["ai_usage"] = a },
            ConnJson.Default.JsonElement, ct);
    }

    /// <summary>
    /// The raw text is re-parsed to get an independent, mutable object. Null, or anything that is
    /// not an object, gives an empty object.
    /// </summary>
    private static JsonObject Copy(JsonElement? e)
        => e is { ValueKind: JsonValueKind.Object } o
            ? (JsonNode.Parse(o.GetRawText()) as JsonObject ?? new JsonObject())
            : new JsonObject();

    /// <summary>
    /// Grava a resposta automática do email em <c>permissions.clair_auto</c>
    /// (<c>PUT /settings</c>), conservando as restantes permissões.
    /// </summary>
    public Task EmailAutoAsync(string slug, JsonElement? permissions, EmailAuto a,
        CancellationToken ct = default)
    {
        // perms is a copy, so changes here never touch the caller's element.
        var perms = Copy(permissions);
        // An existing clair_auto object is reused, so keys other than the four below survive.
        // Anything that is not an object is replaced.
        var auto = perms["clair_auto"] as JsonObject ?? new JsonObject();
        auto["calendar"] = a.Calendar;
        auto["contacts"] = a.Contacts;
        auto["suggest"] = a.Suggest;
        auto["interval_h"] = a.IntervalH;
        // A JsonNode can have only one parent. The clone is a node without a parent, so it can be
        // assigned here.
        perms["clair_auto"] = auto.DeepClone();
        return _api.PutJsonAsync("api/integrations/" + Uri.EscapeDataString(slug) + "/settings",
            new JsonObject { ["permissions"] = perms }, ConnJson.Default.JsonElement, ct);
    }

    /// <summary>Envia os dados da conta para o WordPress (<c>POST /wordpress/sync</c>).</summary>
    public Task WordPressSyncAsync(CancellationToken ct = default)
        => _api.PostJsonAsync("api/integrations/wordpress/sync", new JsonObject(),
            ConnJson.Default.JsonElement, ct);

    /// <summary>Linhas do cartão do site WordPress a partir do <c>site_info</c>: título (se há),
    /// páginas e posts (ou "-"), WooCommerce detetado ou não e o URL (se há).</summary>
    public static List<(string Key, string Value, bool On)> WordPressCards(JsonElement? siteInfo)
    {
        // Numbers come back as their raw text, for example "12". Any other kind, or a missing key,
        // gives null.
        string? Get(string k)
            => siteInfo is { ValueKind: JsonValueKind.Object } s && s.TryGetProperty(k, out var v)
                ? v.ValueKind switch
                {
                    JsonValueKind.String => v.GetString(),
                    JsonValueKind.Number => v.GetRawText(),
                    _ => null,
                }
                : null;
        var cards = new List<(string, string, bool)>();
        var title = Get("site_title");
        // The title row is added only when there is a title. The pages and posts rows are always
        // added.
        if (!string.IsNullOrEmpty(title)) cards.Add(("wp_site_label", title, false));
        cards.Add(("wp_pages_label", Get("pages_count") ?? "-", false));
        cards.Add(("wp_posts_label", Get("posts_count") ?? "-", false));
        var woo = siteInfo is { ValueKind: JsonValueKind.Object } site
            && site.TryGetProperty("has_woocommerce", out var w) && w.ValueKind == JsonValueKind.True;
        // The value is a text key, not display text. Only this row sets On, and only when
        // has_woocommerce is JSON true.
        cards.Add(("wp_woo_label", woo ? "wp_woo_detected" : "wp_woo_not_found", woo));
        var url = Get("site_url");
        // The URL row is added only when a URL is present, so it is always last.
        if (!string.IsNullOrEmpty(url)) cards.Add(("wp_url_label", url, false));
        return cards;
    }

    /// <summary>Testa a ligação de um conector; o Tesla lista os veículos.</summary>
    public Task<JsonElement> TestAsync(string slug, CancellationToken ct = default)
        => _api.PostJsonAsync(
            slug == "tesla" ? "api/integrations/tesla/vehicles" : "api/integrations/" + Uri.EscapeDataString(slug) + "/test",
            new JsonObject(), ConnJson.Default.JsonElement, ct);

    /// <summary>Do resultado de um teste: o total da primeira lista e até 10 linhas legíveis dela.</summary>
    public static (int Total, List<string> Lines) TestLines(JsonElement result)
    {
        // Anything other than an object gives a total of 0 and no lines.
        if (result.ValueKind != JsonValueKind.Object) return (0, new List<string>());
        // Only the first array property, in document order, is used. Later arrays are ignored.
        foreach (var prop in result.EnumerateObject())
        {
            if (prop.Value.ValueKind != JsonValueKind.Array) continue;
            var lines = new List<string>();
            // At most 10 lines are built, but the total below is the full array length. For
            // example, 25 items give Total 25 with 10 lines.
            foreach (var it in prop.Value.EnumerateArray().Take(10))
            {
                if (it.ValueKind == JsonValueKind.String)
                {
                    // Strings are taken as they are. Items that are neither string nor object are
                    // skipped, so there can be fewer lines than items, even under 10.
                    lines.Add(it.GetString() ?? "");
                }
                else if (it.ValueKind == JsonValueKind.Object)
                {
                    string? S(string k) => it.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                    // The first non-null field in this order becomes the heading. Without one, the
                    // heading is "".
                    var head = S("subject") ?? S("summary") ?? S("title") ?? S("name") ?? S("display_name") ?? S("Name") ?? "";
                    // "from" and the first date-like field present are joined with " · ", and
                    // empty parts are dropped.
                    var meta = string.Join(" · ", new[] { S("from"), S("start") ?? S("date") ?? S("modified") ?? S("modifiedTime") }
                        .Where(x => !string.IsNullOrEmpty(x)));
                    // For example, subject "Hi" with from "x" gives "Hi — x". With no meta, only
                    // the heading is shown.
                    lines.Add(meta.Length > 0 ? head + " — " + meta : head);
                }
            }
            return (prop.Value.GetArrayLength(), lines);
        }
        // When there is no array property at all, the total is 0 and there are no lines.
        return (0, new List<string>());
    }

    /// <summary>Ativa ou desliga o código (<c>api/code/activate|disconnect</c>).</summary>
    public Task<JsonElement> CodeSwitchAsync(bool on, CancellationToken ct = default)
        => _api.PostJsonAsync(on ? "api/code/activate" : "api/code/disconnect", new JsonObject(),
            ConnJson.Default.JsonElement, ct);

    /// <summary>Desliga um conector.</summary>
    public Task DisconnectAsync(string slug, CancellationToken ct = default)
        => _api.DeleteAsync("api/integrations/" + Uri.EscapeDataString(slug) + "/disconnect", ct);

    /// <summary>Estado do Telegram (<c>GET api/telegram/status</c>).</summary>
    public Task<TelegramState> TelegramAsync(CancellationToken ct = default)
        => _api.GetAsync("api/telegram/status", ConnJson.Default.TelegramState, ct);

    /// <summary>Liga o Telegram com o token do bot.</summary>
    public Task<ConnectOut> TelegramConnectAsync(string botToken, CancellationToken ct = default)
        => _api.PostJsonAsync("api/telegram/connect", new JsonObject { ["bot_token"] = botToken.Trim() },
            ConnJson.Default.ConnectOut, ct);

    /// <summary>Desliga o Telegram.</summary>
    public Task TelegramDisconnectAsync(CancellationToken ct = default)
        => _api.PostJsonAsync("api/telegram/disconnect", new JsonObject(), ConnJson.Default.JsonElement, ct);

    /// <summary>Sites WordPress ligados (<c>GET api/wordpress/sites</c>).</summary>
    public Task<WpSites> WordPressSitesAsync(CancellationToken ct = default)
        => _api.GetAsync("api/wordpress/sites", ConnJson.Default.WpSites, ct);

    /// <summary>Lojas Shopify ligadas (<c>GET api/shopify/stores</c>).</summary>
    public Task<AppStores> ShopifyStoresAsync(CancellationToken ct = default)
        => _api.GetAsync("api/shopify/stores", ConnJson.Default.AppStores, ct);

    /// <summary>Lojas Nuvemshop ligadas (<c>GET api/nuvemshop/stores</c>).</summary>
    public Task<AppStores> NuvemshopStoresAsync(CancellationToken ct = default)
        => _api.GetAsync("api/nuvemshop/stores", ConnJson.Default.AppStores, ct);

    /// <summary>Pede uma leitura da loja Shopify (<c>POST api/shopify/stores/{id}/sync</c>).</summary>
    public Task ShopifySyncAsync(string id, CancellationToken ct = default)
        => _api.PostJsonAsync($"api/shopify/stores/{Uri.EscapeDataString(id)}/sync", new JsonObject(), ConnJson.Default.JsonElement, ct);

    /// <summary>Desliga a loja Shopify (<c>DELETE api/shopify/stores/{id}</c>).</summary>
    public Task ShopifyUnlinkAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync("api/shopify/stores/" + Uri.EscapeDataString(id), ct);

    /// <summary>O que se sabe da loja (<c>GET api/shopify/stores/{id}/knowledge</c>).
    /// Em caso de falha devolve um resumo vazio.</summary>
    public async Task<StoreKnowledge> ShopifyKnowledgeAsync(string id, CancellationToken ct = default)
    {
        try
        {
            // The slug id is escaped because it is part of the path.
            var raw = await _api.GetAsync($"api/shopify/stores/{Uri.EscapeDataString(id)}/knowledge", ConnJson.Default.JsonElement, ct).ConfigureAwait(false);
            return StoreKnowledge.From(raw);
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException or JsonException)
        {
            // Any of the listed failures, including a malformed JSON body, gives the empty summary
            // here. Other exceptions still propagate.
            return new StoreKnowledge("", Array.Empty<StoreFact>());
        }
    }

    /// <summary>Pergunta de teste à IA (<c>POST api/ui/try</c>, <c>{message, history: []}</c>):
    /// devolve <c>reply</c>, ou <c>null</c> quando falha ou vem vazio.</summary>
    public async Task<string?> TryAsync(string message, CancellationToken ct = default)
    {
        try
        {
            // History is always empty, so every call is a standalone question.
            var raw = await _api.PostJsonAsync("api/ui/try",
                new JsonObject { ["message"] = message.Trim(), ["history"] = new JsonArray() },
                ConnJson.Default.JsonElement, ct).ConfigureAwait(false);
            // A missing, non-string or empty reply gives null, the same as a failure.
            return raw.ValueKind == JsonValueKind.Object
                && raw.TryGetProperty("reply", out var r)
                && r.ValueKind == JsonValueKind.String
                && r.GetString() is { Length: > 0 } reply ? reply : null;
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
        {
            // JsonException is not in the filter here, unlike ShopifyKnowledgeAsync, so a body
            // that cannot be read still throws.
            return null;
        }
    }

    /// <summary>Pede uma leitura da loja Nuvemshop (<c>POST api/nuvemshop/stores/{id}/sync</c>).</summary>
    public Task NuvemshopSyncAsync(string id, CancellationToken ct = default)
        => _api.PostJsonAsync($"api/nuvemshop/stores/{Uri.EscapeDataString(id)}/sync", new JsonObject(), ConnJson.Default.JsonElement, ct);

    public static string ShopDomain(string typed)
    {
        // The input is lowercased first, so the scheme check and the pattern below work on
        // lowercase text.
        var s = typed.Trim().ToLowerInvariant();
        // This drops everything up to and including the first "//".
        if (s.StartsWith("http://", StringComparison.Ordinal) || s.StartsWith("https://", StringComparison.Ordinal))
            s = s[(s.IndexOf("//", StringComparison.Ordinal) + 2)..];
        // Only the host is kept. A path such as "/admin" is discarded.
        s = s.Split('/')[0];
        if (s.Length > 0 && !s.Contains('.', StringComparison.Ordinal)) s += ".myshopify.com"; // lisboa → lisboa.myshopify.com
        return System.Text.RegularExpressions.Regex.IsMatch(s, @"^[a-z0-9][a-z0-9-]{0,60}\.myshopify\.com$") ? s : null!;
    }

    /// <summary>
    /// The shop name is escaped as a query value.
    /// </summary>
    public static string ShopifyInstallUrl(string shop) => $"{TelronexApi.Web}shopify?shop={Uri.EscapeDataString(shop)}";

    /// <summary>Artigo do Centro de Ajuda: <c>help.telronex.com/{idioma}/a/{artigo}</c>.</summary>
    public static string Help(Lang lang, string article)
        => "https://help.telronex.com/" + (lang.Portuguese ? "pt" : Strings.Code(lang)) + "/a/" + article;

    /// <summary>Escape para URLs.</summary>
    private static string E(string s) => Uri.EscapeDataString(s);

    /// <summary>Pausas possíveis das regras, em minutos.</summary>
    public static readonly int[] RulePauses = { 5, 10, 15, 30, 60 };

    /// <summary>Tempos de toque possíveis, em segundos.</summary>
    public static readonly int[] RingTimes = { 5, 10, 15, 20, 25, 30 };

    /// <summary>Modos de reencaminhamento de chamadas e a chave do seu texto.</summary>
    public static readonly (string Mode, string Key)[] Forwards =
    {
        ("no_answer", "ph_fwd_noanswer"),
        ("busy", "ph_fwd_busy"),
        ("unreachable", "ph_fwd_unreach"),
        ("all", "ph_fwd_all"),
        ("off", "ph_fwd_off"),
    };

    /// <summary>Períodos do histórico de chamadas.</summary>
    public static readonly string[] CallPeriods = { "7d", "30d", "90d", "all" };

    /// <summary>Estado do número de telefone (<c>GET api/phone/status</c>).</summary>
    public Task<PhoneStatus> PhoneStatusAsync(Lang lang, CancellationToken ct = default)
        => _api.GetAsync($"api/phone/status?lang={Strings.Code(lang)}&_={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}", ConnMoreJson.Default.PhoneStatus, ct);

    /// <summary>Números disponíveis num país (<c>GET api/phone/available?country=XX</c>).</summary>
    public Task<PhoneAvailable> PhoneAvailableAsync(string country, Lang lang, CancellationToken ct = default)
        => _api.GetAsync($"api/phone/available?country={E(country)}&lang={Strings.Code(lang)}&_={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}", ConnMoreJson.Default.PhoneAvailable, ct);

    /// <summary>Tempo de toque (<c>POST api/phone/ring</c>).</summary>
    public Task<PhoneRing> PhoneRingAsync(int secs, CancellationToken ct = default)
        => _api.PostJsonAsync("api/phone/ring", new JsonObject { ["secs"] = secs }, ConnMoreJson.Default.PhoneRing, ct);

    /// <summary>Os telemóveis próprios do utilizador (<c>POST api/phone/own-phones</c>, <c>{phones}</c>).</summary>
    public Task PhoneOwnAsync(string phones, CancellationToken ct = default)
        => _api.PostJsonAsync("api/phone/own-phones", new JsonObject { ["phones"] = phones }, ConnMoreJson.Default.JsonElement, ct);

    /// <summary>Saudação do número (<c>POST api/phone/greeting</c>).</summary>
    public Task PhoneGreetingAsync(string text, CancellationToken ct = default)
        => _api.PostJsonAsync("api/phone/greeting", new JsonObject { ["text"] = text }, ConnMoreJson.Default.JsonElement, ct);

    /// <summary>Chamadas atendidas (<c>GET api/phone/calls?period=&amp;page=</c>).</summary>
    public Task<PhoneCalls> PhoneCallsAsync(string period, int page, CancellationToken ct = default)
        => _api.GetAsync($"api/phone/calls?period={E(period)}&page={page}", ConnMoreJson.Default.PhoneCalls, ct);

    /// <summary>Uma chamada (<c>GET api/phone/calls/{id}</c>).</summary>
    public Task<PhoneCall> PhoneCallAsync(long id, CancellationToken ct = default)
        => _api.GetAsync($"api/phone/calls/{id}", ConnMoreJson.Default.PhoneCall, ct);

    /// <summary>Apagar uma chamada (<c>DELETE api/phone/calls/{id}</c>).</summary>
    public Task PhoneDeleteCallAsync(long id, CancellationToken ct = default)
        => _api.DeleteAsync($"api/phone/calls/{id}", ct);

    /// <summary>Desativa o número (<c>POST api/phone/deactivate?lang=</c>).</summary>
    public Task PhoneDeactivateAsync(Lang lang, CancellationToken ct = default)
        => _api.PostJsonAsync($"api/phone/deactivate?lang={Strings.Code(lang)}", new JsonObject(), ConnMoreJson.Default.JsonElement, ct);

    /// <summary>Sair do número partilhado (<c>POST api/phone/shared/deactivate?lang=</c>).</summary>
    public Task PhoneSharedDeactivateAsync(Lang lang, CancellationToken ct = default)
        => _api.PostJsonAsync($"api/phone/shared/deactivate?lang={Strings.Code(lang)}", new JsonObject(), ConnMoreJson.Default.JsonElement, ct);

    /// <summary>Entrar no número partilhado com o número da empresa que liga (<c>POST api/phone/shared/activate?lang=</c>, <c>{business_phone}</c>).</summary>
    public Task PhoneSharedActivateAsync(string businessPhone, Lang lang, CancellationToken ct = default)
        => _api.PostJsonAsync($"api/phone/shared/activate?lang={Strings.Code(lang)}", new JsonObject { ["business_phone"] = businessPhone }, ConnMoreJson.Default.JsonElement, ct);

    /// <summary>Texto de erro do número partilhado, pelo detalhe da falha (<c>conn.phsh_err_…</c>).</summary>
    public static string PhoneError(ApiException e, Lang lang)
        => Strings.Has(lang, "conn.phsh_err_" + e.Detail) ? Strings.Get(lang, "conn.phsh_err_" + e.Detail) : Strings.Get(lang, "conn.phsh_err");

    /// <summary>
    /// Escolhe na oferta o prefixo mais longo com que o número escrito começa ("00" passa a "+")
    /// e devolve o número e o país dele; sem prefixo, os da oferta.
    /// </summary>
    public static (string Number, string Country) SharedPick(PhoneSharedOffer o, string typed)
    {
        // Only ASCII digits and '+' are kept, so spaces, dashes and brackets are dropped.
        var t = new string(typed.Where(c => char.IsAsciiDigit(c) || c == '+').ToArray());
        // "00" is an international prefix, so "0035191…" becomes "+35191…".
        if (t.StartsWith("00", StringComparison.Ordinal)) t = "+" + t[2..];
        // A number without a prefix gets one, so the dial prefixes, which start with '+', can
        // match it.
        if (t.Length > 0 && t[0] != '+') t = "+" + t;
        // The longest matching dial prefix wins. With "+3" and "+351" both on offer, "+351912…"
        // picks "+351". On a tie in length, the first one listed is kept.
        PhonePrefix? best = null;
        foreach (var p in o.Prefixes ?? new())
            if (t.StartsWith(p.Dial, StringComparison.Ordinal) && (best == null || p.Dial.Length > best.Dial.Length))
                best = p;
        // When no prefix matches, the offer's own number is used ("" when it is null) along with
        // the offer's country.
        return best is { } b ? (b.Number, b.Country) : (o.Number ?? "", o.Country);
    }

    /// <summary>Caminho de pagamento do número partilhado.</summary>
    public static string PhoneSharedCheckout(string businessPhone) => $"/billing/checkout?shared={E(businessPhone)}";

    /// <summary>Troca "the AI"/"The AI"/"IA"/"AI" no texto pelo nome do assistente.</summary>
    public static string PhoneName(string text, string ai)
    {
        // A null or empty text or name returns the text unchanged.
        if (string.IsNullOrEmpty(ai) || string.IsNullOrEmpty(text)) return text;
        // "the AI" is replaced first, so its article goes with it. Otherwise the last step would
        // leave "the <name>".
        var s = System.Text.RegularExpressions.Regex.Replace(text, @"\b[Tt]he AI\b", ai);
        // Only uppercase "IA" as a whole word is replaced. Words such as "IAM" are left alone.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\bIA\b", ai);
        return System.Text.RegularExpressions.Regex.Replace(s, @"\bAI\b", ai);
    }

    /// <summary>Número formatado por grupos para os indicativos conhecidos; os outros ficam como vieram.</summary>
    public static string PhoneFormat(string? n)
    {
        // Only digits and '+' are kept, so "+351 912-345-678" becomes "+351912345678".
        var t = new string((n ?? "").Where(c => char.IsDigit(c) || c == '+').ToArray());
        // Within the alternation, longer codes are tried first in the order listed. The whole
        // remainder must be digits.
        var m = System.Text.RegularExpressions.Regex.Match(t, @"^\+(351|34|55|44|33|49|39)(\d+)$");
        // +1 is tried only after the other codes have failed.
        if (!m.Success) m = System.Text.RegularExpressions.Regex.Match(t, @"^\+(1)(\d+)$");
        // An unknown code returns the input exactly as given, not the cleaned digits.
        if (!m.Success) return n ?? "";
        var rest = m.Groups[2].Value;
        // For +1 with exactly 10 digits, "+12125550123" becomes "+1 212 555 0123".
        if (m.Groups[1].Value == "1" && rest.Length == 10)
            return $"+1 {rest[..3]} {rest.Substring(3, 3)} {rest[6..]}";
        // All other matches get a space after every full group of three that has more digits after
        // it. For example, "+351912345678" becomes "+351 912 345 678".
        return "+" + m.Groups[1].Value + " " + System.Text.RegularExpressions.Regex.Replace(rest, @"(\d{3})(?=\d)", "$1 ").Trim();
    }

    /// <summary>
    /// O país do número quando não vem: +351/+34/+55/+1; o resto não recebe bandeira.
    /// </summary>
    public static string PhoneFlag(string? cc, string number)
    {
        // A country code sent by the server always wins, lowercased.
        if (!string.IsNullOrEmpty(cc)) return cc.ToLowerInvariant();
        var n = number ?? "";
        // Only these four prefixes map to a country. Any other number gives "", meaning no flag.
        return n.StartsWith("+351", StringComparison.Ordinal) ? "pt"
            : n.StartsWith("+34", StringComparison.Ordinal) ? "es"
            : n.StartsWith("+55", StringComparison.Ordinal) ? "br"
            : n.StartsWith("+1", StringComparison.Ordinal) ? "us" : "";
    }

    /// <summary>Bandeira em emoji (indicadores regionais) de um código de país de duas letras.</summary>
    public static string FlagEmoji(string cc)
        => cc.Length == 2 && cc.All(char.IsAsciiLetter)
            ? string.Concat(cc.ToUpperInvariant().Select(
                ch => char.ConvertFromUtf32(0x1F1E6 + ch - 'A')))
            : "";

    /// <summary>Valor em dólares, sem casas decimais quando é inteiro; 10 por defeito.</summary>
    public static string Usd(double? v)
    {
        // A null value counts as 10. For example, 9.5 gives "US$ 9.50" and 10 gives "US$ 10". The
        // invariant culture keeps the decimal point.
        var n = v ?? 10;
        return "US$ " + (n % 1 == 0 ? n.ToString("0", System.Globalization.CultureInfo.InvariantCulture) : n.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>Caminho de pagamento do número.</summary>
    public static string PhoneCheckout(string number, string country, bool sms)
        => "/billing/checkout?phone=" + E(number) + "&cc=" + E(country) + (sms ? "&sms=1" : "");

    /// <summary>Data e hora ("dd MMM, HH:mm") no fuso local.</summary>
    public static string PhoneWhen(string? iso, Lang lang)
    {
        // A value without an offset is read as UTC and then shown in local time. Input that cannot
        // be parsed is returned as it is, and null as "".
        if (!DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var t))
            return iso ?? "";
        return t.LocalDateTime.ToString("dd MMM, HH:mm", Culture(lang));
    }

    /// <summary>
    /// A data por extenso ("13 de junho de 2026" em português e espanhol, "13 June 2026" nos outros).
    /// </summary>
    public static string LongDate(string? iso, Lang lang)
    {
        // Same rule as PhoneWhen: no offset means UTC. Unparsable input comes back unchanged.
        if (!DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var t))
            return iso ?? "";
        var d = t.LocalDateTime;
        // Portuguese and Spanish share one pattern. Month names come from the language's culture.
        var fmt = lang.Portuguese ? "d 'de' MMMM 'de' yyyy"
            : lang == Lang.Es ? "d 'de' MMMM 'de' yyyy" : "d MMMM yyyy";
        return d.ToString(fmt, Culture(lang));
    }

    public static System.Globalization.CultureInfo Culture(Lang lang) => lang.Culture;

    /// <summary>Duração como "{min} min {seg} {sec}".</summary>
    public static string Duration(int secs, string sec) => $"{secs / 60} min {secs % 60} {sec}";

    // ---------------------------------------------------------------------
    // WhatsApp — vários números, rótulo próprio
    // ---------------------------------------------------------------------

    /// <summary>Números de WhatsApp (<c>GET api/integrations/whatsapp/numbers</c>).</summary>
    public Task<WaNumbers> WaNumbersAsync(CancellationToken ct = default)
        => _api.GetAsync("api/integrations/whatsapp/numbers", ConnMoreJson.Default.WaNumbers, ct);

    /// <summary>Acrescentar um número (<c>POST api/integrations/whatsapp/numbers</c>).</summary>
    public Task<WaNumberQr> WaNumberAddAsync(CancellationToken ct = default)
        => _api.PostJsonAsync("api/integrations/whatsapp/numbers", new JsonObject(), ConnMoreJson.Default.WaNumberQr, ct);

    /// <summary>O código QR de um número (<c>GET .../whatsapp/numbers/{id}/qr</c>).</summary>
    public Task<WaNumberQr> WaNumberQrAsync(string instance, CancellationToken ct = default)
        => _api.GetAsync("api/integrations/whatsapp/numbers/" + E(instance) + "/qr", ConnMoreJson.Default.WaNumberQr, ct);

    /// <summary>Desligar um número (<c>DELETE .../whatsapp/numbers/{id}</c>).</summary>
    public Task WaNumberRemoveAsync(string instance, CancellationToken ct = default)
        => _api.DeleteAsync("api/integrations/whatsapp/numbers/" + E(instance), ct);

    // ---------------------------------------------------------------------
    // Telegram — vários bots
    // ---------------------------------------------------------------------

    /// <summary>Bots de Telegram (<c>GET api/integrations/telegram/bots</c>).</summary>
    public Task<TgBots> TgBotsAsync(CancellationToken ct = default)
        => _api.GetAsync("api/integrations/telegram/bots", ConnMoreJson.Default.TgBots, ct);

    /// <summary>
    /// Acrescentar um bot (<c>POST .../telegram/bots</c>, <c>{bot_token}</c>) e devolver o username.
    /// </summary>
    public async Task<string> TgBotAddAsync(string token, CancellationToken ct = default)
    {
        // The token is trimmed before sending. A reply with no username gives "".
        var o = await _api.PostJsonAsync("api/integrations/telegram/bots", new JsonObject { ["bot_token"] = token.Trim() },
            ConnMoreJson.Default.UsernameOut, ct).ConfigureAwait(false);
        return o.Username ?? "";
    }

    /// <summary>Desligar um bot (<c>DELETE .../telegram/bots/{key}</c>).</summary>
    public Task TgBotRemoveAsync(string key, CancellationToken ct = default)
        => _api.DeleteAsync("api/integrations/telegram/bots/" + E(key), ct);

    /// <summary>
    /// Dar nome próprio a um número/bot (<c>POST api/connector-labels</c>); devolve o rótulo gravado.
    /// </summary>
    public async Task<string> SaveLabelAsync(string kind, string id, string label, CancellationToken ct = default)
    {
        // The label is trimmed. The returned text is the label the server stored, or "" when none
        // comes back.
        var o = await _api.PostJsonAsync(
            "api/connector-labels",
            new JsonObject { ["kind"] = kind, ["id"] = id, ["label"] = label.Trim() },
            ConnMoreJson.Default.LabelOut, ct).ConfigureAwait(false);
        return o.LabelCustom ?? "";
    }

    /// <summary>A imagem do QR de um número.</summary>
    public static byte[]? QrBytes(string qr) => new WhatsAppState(null, null, qr, null).QrPng();

    // ---------------------------------------------------------------------
    // Contas dos conectores de email
    // ---------------------------------------------------------------------

    /// <summary>As contas ligadas a um conector.</summary>
    public Task<ConnAccounts> AccountsAsync(string slug, CancellationToken ct = default)
        => _api.GetAsync($"api/integrations/{E(slug)}/accounts", ConnMoreJson.Default.ConnAccounts, ct);

    /// <summary>
    /// Acrescentar outra conta por OAuth: devolve o URL do fornecedor.
    /// </summary>
    public async Task<string> AccountAddOAuthAsync(string slug, CancellationToken ct = default)
    {
        // slug is escaped as part of the path.
        var o = await _api.PostJsonAsync($"api/integrations/{E(slug)}/accounts/add-oauth", new JsonObject(),
            ConnMoreJson.Default.OAuthStartOut, ct).ConfigureAwait(false);
        // Same rule as OAuthStartAsync: a missing URL throws rather than returning null.
        return o.OAuthUrl ?? throw new ApiException(null, "no oauth_url");
    }

    /// <summary>Acrescentar outra conta por senha de aplicação.</summary>
    public Task AccountAddImapAsync(string slug, string email, string appPassword, CancellationToken ct = default)
        => _api.PostJsonAsync($"api/integrations/{E(slug)}/accounts/add-imap",
            new JsonObject { ["email"] = email.Trim(), ["app_password"] = appPassword },
            ConnMoreJson.Default.JsonElement, ct);

    /// <summary>Marcar uma conta ligada como a principal (<c>POST .../{id}/primary</c>).</summary>
    public Task AccountPrimaryAsync(string slug, string id, CancellationToken ct = default)
        => _api.PostJsonAsync($"api/integrations/{E(slug)}/accounts/{E(id)}/primary",
            new JsonObject(), ConnMoreJson.Default.JsonElement, ct);

    /// <summary>Tirar uma conta ligada (<c>DELETE .../{id}</c>).</summary>
    public Task AccountRemoveAsync(string slug, string id, CancellationToken ct = default)
        => _api.DeleteAsync($"api/integrations/{E(slug)}/accounts/{E(id)}", ct);

    /// <summary>
    /// Guarda a conta atual antes de ligar outra (<c>POST .../accounts/stash</c>).
    /// </summary>
    public Task AccountStashAsync(string slug, CancellationToken ct = default)
        => _api.PostJsonAsync($"api/integrations/{E(slug)}/accounts/stash",
            new JsonObject(), ConnMoreJson.Default.JsonElement, ct);

    // ---------------------------------------------------------------------
    // Messenger (Facebook / Instagram) — Páginas e opções próprias
    // ---------------------------------------------------------------------

    /// <summary>As Páginas do Facebook da conta (<c>GET api/integrations/meta/pages</c>).</summary>
    public Task<MetaPages> MetaPagesAsync(CancellationToken ct = default)
        => _api.GetAsync("api/integrations/meta/pages", ConnMoreJson.Default.MetaPages, ct);

    /// <summary>Ligar/desligar uma Página (<c>POST api/integrations/meta/pages/{id}/{on|off}</c>).</summary>
    public Task MetaPageSetAsync(string pageId, bool on, CancellationToken ct = default)
        => _api.PostJsonAsync("api/integrations/meta/pages/" + E(pageId) + "/" + (on ? "on" : "off"), new JsonObject(),
            ConnMoreJson.Default.JsonElement, ct);

    /// <summary>O estado do Messenger (<c>GET meta/msgr/status</c>).</summary>
    public Task<MsgrStatus> MsgrStatusAsync(CancellationToken ct = default)
        => _api.GetAsync("meta/msgr/status", ConnMoreJson.Default.MsgrStatus, ct);

    /// <summary>A resposta automática do Messenger (<c>GET meta/msgr/auto</c>).</summary>
    public async Task<JsonObject> MsgrAutoAsync(CancellationToken ct = default)
        => Obj(await _api.GetAsync("meta/msgr/auto", ConnMoreJson.Default.JsonElement, ct).ConfigureAwait(false));

    /// <summary>Gravar a resposta automática do Messenger (<c>POST meta/msgr/auto</c>); devolve a gravada.</summary>
    public async Task<JsonObject> MsgrAutoSaveAsync(JsonObject au, CancellationToken ct = default)
        => Obj(await _api.PostJsonAsync("meta/msgr/auto", au, ConnMoreJson.Default.JsonElement, ct).ConfigureAwait(false));

    /// <summary>
    /// The element is re-parsed into a mutable object that callers may edit. Anything that is not
    /// an object gives an empty object.
    /// </summary>
    private static JsonObject Obj(JsonElement e)
        => e.ValueKind == JsonValueKind.Object && JsonNode.Parse(e.GetRawText()) is JsonObject o ? o : new JsonObject();

    /// <summary>
    /// Se alguma regra da resposta automática está incompleta: sem texto (<c>dm</c>) ou sem
    /// nenhuma palavra-chave.
    /// </summary>
    public static bool MsgrAutoIncomplete(JsonObject au)
    {
        // Entries in rules that are not objects are ignored. A rule counts as incomplete when its
        // dm is blank, or when it has no non-blank word.
        if (au["rules"] is JsonArray rs)
            return rs.OfType<JsonObject>().Any(r =>
                string.IsNullOrWhiteSpace(r["dm"]?.ToString())
                || !(r["words"] is JsonArray w && w.Any(x => !string.IsNullOrWhiteSpace(x?.ToString()))));
        // With no rules array, nothing is incomplete.
        return false;
    }

    /// <summary>O link de ligação do Messenger (<c>GET meta/msgr/link</c>).</summary>
    public async Task<string> MsgrLinkAsync(bool messengerOnly, CancellationToken ct = default)
    {
        // With messengerOnly, "?only=messenger" is added to the path.
        var o = await _api.GetAsync("meta/msgr/link" + (messengerOnly ? "?only=messenger" : ""),
            ConnMoreJson.Default.UrlOut, ct).ConfigureAwait(false);
        // A missing URL becomes an ApiException, so callers never receive null.
        return o.Url ?? throw new ApiException(null, "no url");
    }

    /// <summary>Uma opção do Messenger (<c>POST meta/msgr/options</c>, <c>{key: on}</c>).</summary>
    public Task MsgrOptionAsync(string key, bool on, CancellationToken ct = default)
        => _api.PostJsonAsync("meta/msgr/options", new JsonObject { [key] = on }, ConnMoreJson.Default.JsonElement, ct);

    /// <summary>Desligar o Messenger (<c>POST meta/msgr/disconnect</c>).</summary>
    public Task MsgrDisconnectAsync(CancellationToken ct = default)
        => _api.PostJsonAsync("meta/msgr/disconnect", new JsonObject(), ConnMoreJson.Default.JsonElement, ct);

    /// <summary>
    /// O link de ligação do Facebook/Instagram (<c>GET meta/es/link</c>).
    /// </summary>
    public Task<MetaEsLink> MetaEsAsync(CancellationToken ct = default)
        => _api.GetAsync($"meta/es/link?_={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}", ConnMoreJson.Default.MetaEsLink, ct);

    /// <summary>Desligar o Facebook/Instagram (<c>POST meta/es/disconnect</c>).</summary>
    public Task MetaEsDisconnectAsync(CancellationToken ct = default)
        => _api.PostJsonAsync("meta/es/disconnect", new JsonObject(), ConnMoreJson.Default.JsonElement, ct);

    // ---------------------------------------------------------------------
    // Dados pedidos ao cliente em cada canal
    // ---------------------------------------------------------------------

    /// <summary>Os campos que cada canal pode pedir; os outros não pedem nenhum.</summary>
    public static string[]? CollectFields(string slug) => slug switch
    {
        "whatsapp" => new[] { "name", "email" },
        "facebook" or "instagram" => new[] { "name", "email", "phone" },
        _ => null,
    };

    /// <summary>
    /// O que o canal pede (<c>GET widget/channel-collect/{slug}</c>).
    /// </summary>
    public Task<ChannelCollect> ChannelCollectAsync(string slug, CancellationToken ct = default)
        => _api.GetAsync("widget/channel-collect/" + E(slug), ConnMoreJson.Default.ChannelCollect, ct);

    /// <summary>Gravar o que o canal pede (<c>PUT widget/channel-collect/{slug}</c>).</summary>
    public Task SaveChannelCollectAsync(string slug, IReadOnlyDictionary<string, bool> collect,
        CancellationToken ct = default)
    {
        // Each field is sent as a JSON boolean under its own name. An empty dictionary sends {}.
        var b = new JsonObject();
        foreach (var (field, on) in collect) b[field] = on;
        return _api.PutJsonAsync("widget/channel-collect/" + E(slug), b, ConnMoreJson.Default.JsonElement, ct);
    }

    // ---------------------------------------------------------------------
    // Notificações
    // ---------------------------------------------------------------------

    /// <summary>
    /// As preferências de notificação (<c>GET api/ui/notification-prefs</c>).
    /// </summary>
    public Task<ConnNotif> NotifAsync(CancellationToken ct = default)
        => _api.GetAsync("api/ui/notification-prefs", ConnMoreJson.Default.ConnNotif, ct);

    /// <summary>
    /// Marcar ou desmarcar um canal (<c>PUT api/ui/notification-prefs</c>, <c>{channel, event, on}</c>;
    /// sem <c>event</c> quando é <c>null</c>). Devolve o estado completo.
    /// </summary>
    public Task<ConnNotif> SetNotifAsync(string channel, string? ev, bool on, CancellationToken ct = default)
    {
        // The event key is left out when ev is null.
        var b = new JsonObject { ["channel"] = channel, ["on"] = on };
        if (ev != null) b["event"] = ev;
        return _api.PutJsonAsync("api/ui/notification-prefs", b, ConnMoreJson.Default.ConnNotif, ct);
    }

    /// <summary>O texto de um evento: o do modelo (com a variante de SMS do lembrete), senão o
    /// rótulo do servidor no idioma, senão a própria chave.</summary>
    public static string NotifLabel(ConnNotif st, string channel, string ev, Lang lang)
    {
        // Precedence is: the SMS variant for the reminder, then the event's template text, then
        // the server label for this language, then the raw event key.
        if (channel == "sms" && ev == "reminder" && Strings.Has(lang, "acct.nt.ev_reminder_sms"))
            return Strings.Get(lang, "acct.nt.ev_reminder_sms");
        if (Strings.Has(lang, "acct.nt.ev_" + ev)) return Strings.Get(lang, "acct.nt.ev_" + ev);
        // Labels are looked up by language code first, then by event.
        return st.Labels is { } l && l.TryGetValue(Strings.Code(lang), out var row)
            && row.TryGetValue(ev, out var t) ? t : ev;
    }

    /// <summary>
    /// Os conectores com grelha de notificações.
    /// </summary>
    public static readonly string[] NotifConnectors =
        { "widget", "whatsapp", "telegram", "facebook", "instagram", "google-calendar", "stripe", "paypal", "shopify" };

    /// <summary>
    /// Os canais de notificação.
    /// </summary>
    public static readonly string[] NotifChannels = { "email", "push", "sms" };

    // ---------------------------------------------------------------------
    // Chaves guardadas: a vista mostra um placeholder e revela-as a pedido.
    // ---------------------------------------------------------------------

    /// <summary>O placeholder da chave guardada: 24 pontos.</summary>
    public const string Mask = "••••••••••••••••••••••••";

    /// <summary>Os campos do formulário de ligação de cada conector.</summary>
    public static readonly Dictionary<string, ConnectorField[]> Fields = new()
    {
        ["stripe"] = new[] { new ConnectorField("api_key", "Secret Key", "sk_live_... or sk_test_...", true) },
        ["hubspot"] = new[] { new ConnectorField("access_token", "Private App Token", "pat-na1-...", true) },
        ["pipedrive"] = new[] { new ConnectorField("api_token", "API Token", "…", true), new ConnectorField("company_domain", "Company Domain", "yourcompany (just the subdomain)", false, false) },
        ["calendly"] = new[] { new ConnectorField("access_token", "Personal Access Token", "eyJraWQ...", true) },
        ["airtable"] = new[] { new ConnectorField("api_key", "Personal Access Token", "pat...", true), new ConnectorField("base_id", "Base ID", "app... (from your base URL)", false, false) },
        ["shopify"] = new[] { new ConnectorField("shop_domain", "Shop Domain", "yourstore.myshopify.com", false, false), new ConnectorField("access_token", "conn.integ_shp_token", "shpat_...") },
        ["woocommerce"] = new[] { new ConnectorField("site_url", "Site URL", "https://yourstore.com", false, true), new ConnectorField("consumer_key", "Consumer Key", "ck_...", false, false), new ConnectorField("consumer_secret", "Consumer Secret", "cs_...", true) },
        ["wix"] = new[] { new ConnectorField("api_key", "API Key", "IST.eyJ…", true) },
        ["webflow"] = new[] { new ConnectorField("access_token", "Site API Token", "…", true) },
        ["paypal"] = new[] { new ConnectorField("client_id", "Client ID", "…", false, false), new ConnectorField("client_secret", "Client Secret", "…", true), new ConnectorField("environment", "Environment (live or sandbox)", "live", false, false) },
        ["webhooks"] = new[] { new ConnectorField("url", "Endpoint URL", "https://your-server.com/webhook", false, true) },
        ["zapier"] = new[] { new ConnectorField("url", "Zapier Webhook URL", "https://hooks.zapier.com/...", false, true) },
        ["make"] = new[] { new ConnectorField("url", "Make Webhook URL", "https://hook.make.com/...", false, true) },
        ["twitter"] = new[] { new ConnectorField("api_key", "API Key", "API Key (Consumer Key)"), new ConnectorField("api_secret", "API Key Secret", "API Key Secret (Consumer Secret)"), new ConnectorField("access_token", "Access Token", "Access Token"), new ConnectorField("access_token_secret", "Access Token Secret", "Access Token Secret") },
        ["instagram"] = new[] { new ConnectorField("ig_user_id", "Instagram Business Account ID", "17841400000000000", false, false), new ConnectorField("access_token", "Access Token", "EAAG... (long-lived Page token)") },
        ["facebook"] = new[] { new ConnectorField("page_id", "Page ID (optional)", "1234567890", false, false), new ConnectorField("access_token", "Page Access Token", "EAAG...") },
        ["threads"] = new[] { new ConnectorField("access_token", "Access Token", "THAA... (Threads token)") },
        ["linkedin"] = new[] { new ConnectorField("access_token", "Access Token", "AQV... (member token, w_member_social)") },
        ["tiktok"] = new[] { new ConnectorField("access_token", "Access Token", "act... (video.publish scope)") },
        ["bluesky"] = new[] { new ConnectorField("handle", "Handle", "yourname.bsky.social", false, false), new ConnectorField("app_password", "App Password", "xxxx-xxxx-xxxx-xxxx") },
        ["mastodon"] = new[] { new ConnectorField("instance_url", "Instance URL", "https://mastodon.social", false, true), new ConnectorField("access_token", "Access Token", "your access token") },
        ["brevo"] = new[] { new ConnectorField("api_key", "conn.brevo_key", "xkeysib-…", true, false) },
        ["custom-api"] = new[] { new ConnectorField("base_url", "Base URL", "https://api.example.com", false, true), new ConnectorField("api_key", "API Key / Bearer Token (optional)", "…") },
        ["n8n"] = new[] { new ConnectorField("base_url", "conn.n8n_f_base", "conn.n8n_f_base_ph", false, true), new ConnectorField("api_key", "conn.n8n_f_key", "conn.n8n_f_key_ph") },
    };

    /// <summary>Os conectores cujas chaves ficam guardadas e se podem revelar.</summary>
    public static readonly string[] SavedKeyConnectors =
    {
        "twitter", "stripe", "hubspot", "pipedrive", "calendly", "airtable", "shopify", "wix", "webflow",
        "paypal", "instagram", "facebook", "threads", "linkedin", "tiktok", "mastodon", "bluesky",
        "custom-api", "brevo",
    };

    /// <summary>O campo secreto guardado dos conectores com formulário próprio: senha de
    /// aplicação (WordPress e emails) ou token do bot (Telegram).</summary>
    public static string? SavedOwn(string slug) => slug switch
    {
        "wordpress" or "gmail" or "outlook" => "app_password",
        "telegram" => "bot_token",
        _ => null,
    };

    /// <summary>
    /// Quais campos estão guardados e os que o servidor devolve em claro
    /// (<c>POST credentials/saved</c>).
    /// </summary>
    public async Task<SavedKeys> SavedAsync(string slug, CancellationToken ct = default)
    {
        // Missing lists become empty, so callers never see null.
        var b = await _api.PostJsonAsync("api/integrations/" + E(slug) + "/credentials/saved", new JsonObject(),
            ConnMoreJson.Default.SavedOut, ct).ConfigureAwait(false);
        return new SavedKeys(b.Saved ?? new(), b.Plain ?? new());
    }

    /// <summary>
    /// O valor guardado de um campo (<c>POST credentials/reveal</c>).
    /// </summary>
    public async Task<string> RevealAsync(string slug, string field, CancellationToken ct = default)
    {
        // A missing value gives "".
        var b = await _api.PostJsonAsync("api/integrations/" + E(slug) + "/credentials/reveal", new JsonObject { ["field"] = field },
            ConnMoreJson.Default.RevealOut, ct).ConfigureAwait(false);
        return b.Value ?? "";
    }

    // ---------------------------------------------------------------------
    // Código
    // ---------------------------------------------------------------------

    /// <summary>Estado do código (<c>GET api/code/status</c>).</summary>
    public Task<CodeStatus> CodeStatusAsync(CancellationToken ct = default)
        => _api.GetAsync("api/code/status", ConnMoreJson.Default.CodeStatus, ct);

    /// <summary>Ativa o código (<c>POST api/code/activate</c>).</summary>
    public Task CodeActivateAsync(CancellationToken ct = default)
        => _api.PostJsonAsync("api/code/activate", new JsonObject(), ConnMoreJson.Default.JsonElement, ct);

    /// <summary>Desliga o código (<c>POST api/code/disconnect</c>).</summary>
    public Task CodeDisconnectAsync(CancellationToken ct = default)
        => _api.PostJsonAsync("api/code/disconnect", new JsonObject(), ConnMoreJson.Default.JsonElement, ct);

    /// <summary>Chave do texto de erro do código, pelo detalhe da falha.</summary>
    public static string CodeError(ApiException e) => e.Detail switch
    {
        "plan" => "conn.oc_unavail_plan",
        "blocked" => "conn.oc_blocked",
        _ => "conn.oc_err_net",
    };

    // ---------------------------------------------------------------------
    // n8n
    // ---------------------------------------------------------------------

    /// <summary>Resumo dos fluxos nos últimos <paramref name="days"/> dias.</summary>
    public Task<N8nOverview> N8nOverviewAsync(int days, CancellationToken ct = default)
        => _api.GetAsync($"{N8n}/overview?days={days}", ConnMoreJson.Default.N8nOverview, ct);

    /// <summary>Modelos de fluxo no idioma pedido.</summary>
    public async Task<List<N8nTemplate>> N8nTemplatesAsync(Lang lang, CancellationToken ct = default)
        => (await _api.GetAsync(N8n + "/templates?lang=" + Strings.Code(lang), ConnMoreJson.Default.N8nTemplatesOut, ct).ConfigureAwait(false)).Templates
            ?? new List<N8nTemplate>();

    /// <summary>Custos das execuções.</summary>
    public Task<N8nCosts> N8nCostsAsync(CancellationToken ct = default)
        => _api.GetAsync(N8n + "/costs", ConnMoreJson.Default.N8nCosts, ct);

    /// <summary>Alertas configurados.</summary>
    public Task<N8nAlerts> N8nAlertsAsync(CancellationToken ct = default)
        => _api.GetAsync(N8n + "/alerts", ConnMoreJson.Default.N8nAlerts, ct);

    /// <summary>Grava uma opção dos alertas e devolve o estado.</summary>
    public Task<N8nAlerts> N8nSaveAlertsAsync(string key, JsonNode? value, CancellationToken ct = default)
        => _api.PutJsonAsync(N8n + "/alerts", new JsonObject { [key] = value }, ConnMoreJson.Default.N8nAlerts, ct);

    /// <summary>Grava as opções mudadas dos alertas (<c>PUT …/alerts</c>) e devolve o estado.</summary>
    public Task<N8nAlerts> N8nSetAlertsAsync(Req.AlertSettingsReq body, CancellationToken ct = default)
        => _api.PutJsonAsync(N8n + "/alerts", body.Body, ConnMoreJson.Default.N8nAlerts, ct);

    /// <summary>Liga ou desliga um canal para as notificações de automação.</summary>
    public Task N8nAlertChannelAsync(string channel, bool on, CancellationToken ct = default)
        => SetNotifAsync(channel, "automation", on, ct);

    /// <summary>Se o envio automático está ligado.</summary>
    public async Task<bool> N8nAutoSendAsync(CancellationToken ct = default)
        => (await _api.GetAsync(N8n + "/auto-send", ConnMoreJson.Default.N8nAutoOut, ct).ConfigureAwait(false)).AutoSend;

    /// <summary>Liga ou desliga o envio automático (confirmado ao ligar).</summary>
    public async Task<bool> N8nSetAutoSendAsync(bool on, CancellationToken ct = default)
        => (await _api.PostJsonAsync(N8n + "/auto-send", new JsonObject { ["on"] = on, ["confirm"] = on },
            ConnMoreJson.Default.N8nAutoOut, ct).ConfigureAwait(false)).AutoSend;

    /// <summary>Estado da chave de acesso da conta para o n8n.</summary>
    public Task<N8nOkey> N8nOkeyAsync(CancellationToken ct = default)
        => _api.GetAsync(N8n + "/telronex-key", ConnMoreJson.Default.N8nOkey, ct);

    /// <summary>Revela a chave de acesso da conta.</summary>
    public async Task<string> N8nOkeyRevealAsync(CancellationToken ct = default)
        => (await _api.PostJsonAsync(N8n + "/telronex-key/reveal", new JsonObject(),
            ConnMoreJson.Default.KeyOut, ct).ConfigureAwait(false)).Key ?? "";

    /// <summary>Gera uma chave de acesso nova e devolve-a.</summary>
    public async Task<string> N8nOkeyRegenerateAsync(CancellationToken ct = default)
        => (await _api.PostJsonAsync(N8n + "/telronex-key/regenerate", new JsonObject { ["confirm"] = true },
            ConnMoreJson.Default.KeyOut, ct).ConfigureAwait(false)).Key ?? "";

    /// <summary>Revela a chave da API do n8n guardada.</summary>
    public async Task<string> N8nKeyRevealAsync(CancellationToken ct = default)
        => (await _api.PostJsonAsync(N8n + "/api-key/reveal", new JsonObject(),
            ConnMoreJson.Default.KeyOut, ct).ConfigureAwait(false)).Key ?? "";

    /// <summary>Liga a instância n8n e devolve o anfitrião reconhecido.</summary>
    public async Task<string> N8nConnectAsync(string baseUrl, string? apiKey, CancellationToken ct = default)
    {
        // The URL is trimmed. The API key is sent only when non-empty, and is otherwise left out
        // of the body.
        var b = new JsonObject { ["base_url"] = baseUrl.Trim() };
        if (!string.IsNullOrEmpty(apiKey)) b["api_key"] = apiKey;
        var o = await _api.PostJsonAsync(N8n + "/connect", b, ConnMoreJson.Default.N8nConnectOut, ct).ConfigureAwait(false);
        // When the response carries no host, the result is "".
        return ConnectorDetail.Str(o.SiteInfo, "host") ?? "";
    }

    /// <summary>Cria um fluxo a partir de um modelo.</summary>
    public async Task<N8nCreatedFlow> N8nCreateAsync(string template, IReadOnlyDictionary<string, string> fields,
        Lang lang, CancellationToken ct = default)
    {
        var f = new JsonObject();
        foreach (var (key, value) in fields) f[key] = value;
        var o = await _api.PostJsonAsync(N8n + "/workflows", new JsonObject
        {
            ["template"] = template,
            ["fields"] = f,
            ["lang"] = Strings.Code(lang),
        }, ConnMoreJson.Default.N8nCreatedOut, ct).ConfigureAwait(false);
        // A response with no flow gives this fallback object instead of null.
        return o.Flow ?? new N8nCreatedFlow(false, false);
    }

    /// <summary>Pausa ou retoma um fluxo.</summary>
    public Task N8nPauseAsync(string id, bool pause, CancellationToken ct = default)
        => _api.PostJsonAsync($"{N8n}/workflows/{E(id)}/{(pause ? "pause" : "resume")}", new JsonObject(),
            ConnMoreJson.Default.JsonElement, ct);

    /// <summary>Apaga um fluxo.</summary>
    public Task N8nDeleteAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync(N8n + "/workflows/" + E(id), ct);

    /// <summary>O plano de troca de um fluxo.</summary>
    public Task<N8nSwitchPlan> N8nSwitchPlanAsync(string id, CancellationToken ct = default)
        => _api.GetAsync(N8n + "/workflows/" + E(id) + "/switch", ConnMoreJson.Default.N8nSwitchPlan, ct);

    /// <summary>Aplica ou desfaz a troca de um fluxo.</summary>
    public Task N8nSwitchAsync(string id, bool undo, CancellationToken ct = default)
        => _api.PostJsonAsync(N8n + "/workflows/" + E(id) + "/switch" + (undo ? "/undo" : ""),
            new JsonObject { ["confirm"] = true }, ConnMoreJson.Default.JsonElement, ct);

    /// <summary>Texto de erro do n8n a partir do detalhe <c>n8n:…</c> da falha.</summary>
    public static string N8nError(ApiException e, Lang lang)
    {
        // A null detail is treated as empty, which leads to the generic failure text.
        var d = e.Detail ?? "";
        // Only details prefixed "n8n:" are mapped. Anything else gives the generic text.
        if (!d.StartsWith("n8n:", StringComparison.Ordinal)) return Strings.Get(lang, "conn.n8n_err_failed");
        d = d[4..];
        // "n8n:field_<name>" puts <name> into {x}. Any other "n8n:<code>" looks up
        // conn.n8n_err_<code>, falling back to the generic text.
        if (d.StartsWith("field_", StringComparison.Ordinal))
            return Strings.Get(lang, "conn.n8n_err_field").Replace("{x}", d[6..]);
        return Strings.Has(lang, "conn.n8n_err_" + d)
            ? Strings.Get(lang, "conn.n8n_err_" + d)
            : Strings.Get(lang, "conn.n8n_err_failed");
    }

    /// <summary>Ícone, estilo e grupo de um modelo de fluxo.</summary>
    public static (string Code, string Style, string Group) N8nTemplateLook(string slug) => slug switch
    {
        "daily-post-x" => ("\uE61B", "brands", "content"),
        "youtube-to-linkedin" => ("\uF167", "brands", "content"),
        "new-lead-to-crm" => ("\uF234", "solid", "sales"),
        "sheets-classify" => ("\uF0CE", "solid", "sales"),
        "reply-new-emails" => ("\uF658", "solid", "support"),
        "weekly-summary" => ("\uF201", "solid", "reports"),
        "drive-summary" => ("\uF3AA", "brands", "reports"),
        _ => ("\uF0E7", "solid", ""),
    };

    /// <summary>Há quanto tempo (minutos, horas ou dias); "nunca" sem data.</summary>
    public static string N8nAgo(string? iso, Lang lang, DateTimeOffset? now = null)
    {
        // A missing or unparsable date gives the "never" text.
        if (N8nDate(iso) is not { } at) return Strings.Get(lang, "conn.n8d_never");
        // A time in the future is clamped to 0 minutes.
        var mins = (int)Math.Max(0d, Math.Round(((now ?? DateTimeOffset.UtcNow) - at).TotalMinutes));
        // Under 60 minutes the age is shown in minutes.
        if (mins < 60)
            return Strings.Get(lang, "conn.n8d_ago_m").Replace("{n}", mins.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Math.Round rounds halves to even. For example, 90 minutes gives 2 hours, but 150 minutes
        // also gives 2.
        if (mins < 1440)
            return Strings.Get(lang, "conn.n8d_ago_h").Replace("{n}", Math.Round(mins / 60d).ToString(System.Globalization.CultureInfo.InvariantCulture));
        // From 1440 minutes on, the age is shown in days, rounded the same way.
        return Strings.Get(lang, "conn.n8d_ago_d").Replace("{n}", Math.Round(mins / 1440d).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>Data ISO; sem fuso conta como UTC.</summary>
    public static DateTimeOffset? N8nDate(string? iso)
    {
        // Null or empty gives null.
        if (string.IsNullOrEmpty(iso)) return null;
        // A value without "Z" or an offset such as "+01:00" or "+0100" gets "Z" added. For
        // example, "…T10:00:00" becomes "…T10:00:00Z".
        var s = System.Text.RegularExpressions.Regex.IsMatch(iso, @"(Z|[+-]\d\d:?\d\d)$") ? iso : iso + "Z";
        // An unparsable date gives null rather than throwing.
        return DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t)
            ? t : null;
    }

    /// <summary>Texto da origem da IA usada por um fluxo.</summary>
    public static string N8nOrigin(N8nFlow w, Lang lang) => w.Origin switch
    {
        "telronex" => Strings.Get(lang, "conn.n8d_o_ory"),
        "uses" or "own" => Strings.Get(lang, "conn.n8d_o_uses"),
        "other" => Strings.Get(lang, "conn.n8d_o_other").Replace("{p}",
            !string.IsNullOrEmpty(w.Provider) ? w.Provider : Strings.Get(lang, "conn.n8d_o_other_ai")),
        _ => Strings.Get(lang, "conn.n8d_o_none"),
    };

    /// <summary>Texto e tom (ok/fail/wait/pause) do estado de um fluxo.</summary>
    public static (string Text, string Tone) N8nPill(string? kind, Lang lang)
    {
        // A null kind becomes "unknown", which gets the pause tone.
        var k = kind ?? "unknown";
        var tone = k switch
        {
            "ok" or "active" => "ok",
            "fail" => "fail",
            "wait" or "waiting" or "needs_setup" => "wait",
            _ => "pause",
        };
        // Without a template text, the raw kind is shown.
        return (Strings.Has(lang, "conn.n8d_s_" + k) ? Strings.Get(lang, "conn.n8d_s_" + k) : k, tone);
    }

    /// <summary>Filtra os fluxos pelo nome, pelo estado (ativo/pausado) e pela origem.</summary>
    public static List<N8nFlow> N8nFilter(IEnumerable<N8nFlow> all, string q, string origin, string state, Lang lang)
    {
        // The name falls back to the id. A blank query matches every flow.
        var query = q.Trim();
        // Any non-empty state other than "active" means paused. A flow with Active null passes
        // neither state filter. The origin "uses" also takes in "telronex" flows.
        return all.Where(w =>
                (query.Length == 0 || (w.Name ?? w.Id ?? "").Contains(query, StringComparison.CurrentCultureIgnoreCase))
                && (state.Length == 0 || (state == "active" ? w.Active == true : w.Active == false))
                && (origin.Length == 0 || (origin == "uses" ? w.Origin is "uses" or "telronex" : w.Origin == origin)))
            .ToList();
    }

    /// <summary>Interações por dia e por mês de um fluxo que corre a cada <paramref name="value"/> horas.</summary>
    public static (int PerDay, int PerMonth)? N8nCost(N8nCostCalc? c, string? value)
    {
        // The interval must parse in the invariant culture and be above 0. Otherwise the result is
        // null.
        if (c is null || !double.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var hours) || hours <= 0)
            return null;
        // For example, every 5 hours with PerRun 2 gives ceil(4.8) = 5 runs × 2 = 10 per day. A
        // missing or non-positive PerRun counts as 1.
        var perDay = (int)(Math.Ceiling(24d / hours) * (c.PerRun is > 0 ? c.PerRun.Value : 1d));
        // A month is counted as 30 days, so 10 per day gives 300.
        return (perDay, perDay * 30);
    }

    /// <summary>O exemplo de configuração do nó: compatível com OpenAI ou pedido HTTP.</summary>
    public static string N8nCode(bool openai)
        => openai
            ? "Base URL   https://api.telronex.com/v1\nAPI Key    {{ TELRONEX key }}\nHeader     X-Telronex-Source: n8n\nModel      telronex"
            : "POST  https://api.telronex.com/v1/chat/completions\nAuthorization          Bearer {{ TELRONEX key }}\nX-Telronex-Source        n8n\nX-Telronex-Workflow      {{ encodeURIComponent($workflow.name) }}\nX-Telronex-Workflow-Id   {{ $workflow.id }}\nX-Telronex-Execution-Id  {{ $execution.id }}\n\n{ \"model\": \"telronex\", \"messages\": [ { \"role\": \"user\", \"content\": \"...\" } ] }";

    /// <summary>Artigo da tabela de custos por interação.</summary>
    public static string N8nCostHelp(Lang lang)
        => "https://help.telronex.com/" + (lang.Portuguese ? "pt" : lang == Lang.Es ? "es" : "en") + "/a/interaction-cost-table";
}
