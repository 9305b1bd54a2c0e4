using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Brain;

/// <summary>
/// The AI's knowledge base (<c>brain/*</c>): the free text, the links it reads (and the pages found on a site),
/// the documents, the availability slots, the products with their images and video, and the forms. The "try it"
/// preview goes through the brain gateway (<see cref="BrainHttp"/>); everything else through the API.
/// </summary>
public sealed class BrainService(TelronexApi api, BrainHttp http)
{
    private const string Knowledge = "brain/knowledge";
    private const string Products = "brain/products";

    /// <summary>The file types the pickers offer (without the dot).</summary>
    public static readonly string[] DocumentTypes = ["pdf", "docx", "txt"];
    public static readonly string[] ImageTypes = ["jpg", "jpeg", "png", "webp", "gif"];
    public static readonly string[] VideoTypes = ["mp4", "webm", "mov"];

    /// <summary>The currencies a product can be priced in; the first is the default.</summary>
    public static readonly string[] Currencies = ["USD", "EUR", "BRL", "GBP"];

    /// <summary>The kinds of field a form can ask for.</summary>
    public static readonly string[] FieldTypes = ["text", "email", "phone", "number", "date"];

    // ---- profile and AI ----------------------------------------------------------------------

    /// <summary>The plan and the names the AI goes by (<c>profile/me</c>).</summary>
    public Task<BrainProfile> ProfileAsync(CancellationToken ct = default) =>
        api.GetAsync("profile/me", BrainJson.Default.BrainProfile, ct);

    /// <summary>The knowledge text rewritten by the AI (trimmed; empty when none came back).</summary>
    public async Task<string> ImproveAsync(string text, string agentName, string business, Lang lang,
        CancellationToken ct = default)
    {
        var r = await api.PostAsync("api/ui/improve-function",
            new ImproveIn(Strings.Code(lang), text.Trim(), agentName.Trim(), business.Trim(), "knowledge"),
            BrainJson.Default.ImproveIn, BrainJson.Default.ImproveOut, ct).ConfigureAwait(false);
        return (r.Text ?? "").Trim();
    }

    /// <summary>One reply of the AI with what it knows now; <paramref name="history"/> is the conversation so far.</summary>
    public async Task<string> TryAsync(string message, List<TryLine> history, CancellationToken ct = default)
    {
        var r = await http.PostAsync("brain/try", new TryIn(message, history),
            BrainJson.Default.TryIn, BrainJson.Default.TryOut, ct).ConfigureAwait(false);
        return r.Reply ?? "";
    }

    // ---- knowledge: text, links, documents -----------------------------------------------------

    public Task<BrainKnowledge> KnowledgeAsync(CancellationToken ct = default) =>
        api.GetAsync(Knowledge, BrainJson.Default.BrainKnowledge, ct);

    public Task SaveTextAsync(string text, CancellationToken ct = default) =>
        api.PutJsonAsync(Knowledge, new JsonObject { ["text"] = text }, BrainJson.Default.JsonElement, ct);

    public async Task<IReadOnlyList<BrainLink>> AddLinkAsync(string url, CancellationToken ct = default) =>
        (await api.PostJsonAsync(Knowledge + "/link", new JsonObject { ["url"] = url },
            BrainJson.Default.BrainLinks, ct).ConfigureAwait(false)).Links ?? [];

    /// <summary>Adds the picked pages of a site; <see cref="BrainLinks.Added"/> counts the new ones.</summary>
    public Task<BrainLinks> AddLinksAsync(IEnumerable<DiscoveredUrl> pages, CancellationToken ct = default) =>
        api.PostJsonAsync(Knowledge + "/links", new JsonObject
        {
            ["links"] = new JsonArray(pages.Select(p => (JsonNode?)new JsonObject { ["url"] = p.Url, ["label"] = p.Label }).ToArray()),
        }, BrainJson.Default.BrainLinks, ct);

    public Task<IReadOnlyList<BrainLink>> RemoveLinkAsync(string url, CancellationToken ct = default) =>
        RemoveLinksAsync([url], ct);

    public async Task<IReadOnlyList<BrainLink>> RemoveLinksAsync(IReadOnlyList<string> urls, CancellationToken ct = default) =>
        (await api.PostJsonAsync(Knowledge + "/links/remove", new JsonObject
        {
            ["urls"] = new JsonArray(urls.Select(u => (JsonNode?)u).ToArray()),
        }, BrainJson.Default.BrainLinks, ct).ConfigureAwait(false)).Links ?? [];

    /// <summary>The pages found on the site of <paramref name="url"/> (its sitemap, else its links).</summary>
    public Task<Discovery> DiscoverAsync(string url, CancellationToken ct = default) =>
        api.PostJsonAsync(Knowledge + "/discover", new JsonObject { ["url"] = url }, BrainJson.Default.Discovery, ct);

    /// <summary>Uploads a document; the documents after it.</summary>
    public async Task<IReadOnlyList<BrainDocument>> UploadDocumentAsync(string fileName, byte[] bytes, CancellationToken ct = default)
    {
        await api.PostFileAsync(Knowledge + "/document", bytes, fileName, MimeOf(fileName),
            BrainJson.Default.JsonElement, ct).ConfigureAwait(false);
        return (await KnowledgeAsync(ct).ConfigureAwait(false)).Documents ?? [];
    }

    /// <summary>Removes a document by its stored file name; the documents after it.</summary>
    public async Task<IReadOnlyList<BrainDocument>> RemoveDocumentAsync(string fileName, CancellationToken ct = default)
    {
        await api.DeleteAsync(Knowledge + "/document/" + Uri.EscapeDataString(fileName), ct).ConfigureAwait(false);
        return (await KnowledgeAsync(ct).ConfigureAwait(false)).Documents ?? [];
    }

    /// <summary>The links grouped by site (host without "www."), in the order they first appear.</summary>
    public static IEnumerable<(string Site, List<BrainLink> Group)> GroupBySite(IEnumerable<BrainLink> links) =>
        links.GroupBy(l => Site(l.Url)).Select(g => (g.Key, g.ToList()));

    private static string Site(string url)
    {
        var host = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host
            : Uri.TryCreate("https://" + url, UriKind.Absolute, out u) ? u.Host : url;
        return host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
    }

    // ---- availability slots --------------------------------------------------------------------

    public Task<List<Slot>> SlotsAsync(CancellationToken ct = default) =>
        api.GetAsync("brain/slots", BrainJson.Default.ListSlot, ct);

    /// <summary>Creates a slot (<paramref name="id"/> null) or changes that one.</summary>
    public Task SaveSlotAsync(string? id, SlotIn slot, CancellationToken ct = default) =>
        id is null
            ? api.PostAsync("brain/slots", slot, BrainJson.Default.SlotIn, BrainJson.Default.JsonElement, ct)
            : api.PutAsync("brain/slots/" + Uri.EscapeDataString(id), slot, BrainJson.Default.SlotIn, BrainJson.Default.JsonElement, ct);

    public Task DeleteSlotAsync(string id, CancellationToken ct = default) =>
        api.DeleteAsync("brain/slots/" + Uri.EscapeDataString(id), ct);

    /// <summary>The weekdays of a slot, 1 (Monday) to 7 (Sunday), from "1,2,5"; none named means every day.</summary>
    public static HashSet<int> DaysOf(string? days)
    {
        var set = (days ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(d => int.TryParse(d, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0)
            .Where(n => n is >= 1 and <= 7).ToHashSet();
        return set.Count == 0 ? Enumerable.Range(1, 7).ToHashSet() : set;
    }

    /// <summary>The weekdays as stored: "1,2,5", in order.</summary>
    public static string DaysText(IEnumerable<int> days) =>
        string.Join(",", days.Where(d => d is >= 1 and <= 7).Distinct().Order()
            .Select(d => d.ToString(CultureInfo.InvariantCulture)));

    // ---- products ------------------------------------------------------------------------------

    public Task<List<Product>> ProductsAsync(CancellationToken ct = default) =>
        api.GetAsync(Products, BrainJson.Default.ListProduct, ct);

    /// <summary>Creates a product (<paramref name="id"/> null) or changes that one; the product as saved.</summary>
    public Task<Product> SaveProductAsync(string? id, ProductIn product, CancellationToken ct = default) =>
        id is null
            ? api.PostAsync(Products, product, BrainJson.Default.ProductIn, BrainJson.Default.Product, ct)
            : api.PutAsync(Products + "/" + Uri.EscapeDataString(id), product, BrainJson.Default.ProductIn, BrainJson.Default.Product, ct);

    public Task DeleteProductAsync(string id, CancellationToken ct = default) =>
        api.DeleteAsync(Products + "/" + Uri.EscapeDataString(id), ct);

    /// <summary>Adds an image to a product; the product after it.</summary>
    public async Task<Product> AddImageAsync(string productId, string fileName, byte[] bytes, CancellationToken ct = default)
    {
        await api.PostFileAsync(Products + "/" + Uri.EscapeDataString(productId) + "/images", bytes, fileName,
            MimeOf(fileName), BrainJson.Default.JsonElement, ct).ConfigureAwait(false);
        return await ProductAsync(productId, ct).ConfigureAwait(false);
    }

    /// <summary>Removes an image of a product; the product after it.</summary>
    public async Task<Product> RemoveImageAsync(string productId, string imageId, CancellationToken ct = default)
    {
        await api.DeleteAsync(Products + "/" + Uri.EscapeDataString(productId) + "/images/" + Uri.EscapeDataString(imageId), ct)
            .ConfigureAwait(false);
        return await ProductAsync(productId, ct).ConfigureAwait(false);
    }

    /// <summary>Sets (or replaces) the product's video; the product after it.</summary>
    public async Task<Product> SetVideoAsync(string productId, string fileName, byte[] bytes, CancellationToken ct = default)
    {
        await api.PostFileAsync(Products + "/" + Uri.EscapeDataString(productId) + "/video", bytes, fileName,
            MimeOf(fileName), BrainJson.Default.JsonElement, ct).ConfigureAwait(false);
        return await ProductAsync(productId, ct).ConfigureAwait(false);
    }

    public async Task<Product> RemoveVideoAsync(string productId, CancellationToken ct = default)
    {
        await api.DeleteAsync(Products + "/" + Uri.EscapeDataString(productId) + "/video", ct).ConfigureAwait(false);
        return await ProductAsync(productId, ct).ConfigureAwait(false);
    }

    private async Task<Product> ProductAsync(string id, CancellationToken ct) =>
        (await ProductsAsync(ct).ConfigureAwait(false)).FirstOrDefault(p => p.Id == id)
        ?? throw new ApiException(System.Net.HttpStatusCode.NotFound, "product " + id + " not found");

    /// <summary>The price as shown: the currency's sign and the amount; empty without a price.</summary>
    public static string PriceText(Product p) =>
        p.Price is not { } price ? ""
            : Sign(p.Currency ?? Currencies[0]) + " " + price.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>A currency as offered in the picker: its sign and its code.</summary>
    public static string CurrencyLabel(string code) => Sign(code) == code ? code : Sign(code) + " " + code;

    private static string Sign(string code) => code switch
    {
        "EUR" => "€", "USD" => "US$", "BRL" => "R$", "GBP" => "£", _ => code,
    };

    /// <summary>A typed price ("19,90" or "19.90"); null when empty or not a number.</summary>
    public static double? ParsePrice(string? text)
    {
        var t = (text ?? "").Trim().Replace(',', '.');
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= 0 ? v : null;
    }

    // ---- forms ---------------------------------------------------------------------------------

    public Task<List<BrainForm>> FormsAsync(CancellationToken ct = default) =>
        api.GetAsync("brain/forms", BrainJson.Default.ListBrainForm, ct);

    /// <summary>Creates a form (<paramref name="id"/> null) or changes that one.</summary>
    public Task SaveFormAsync(string? id, FormIn form, CancellationToken ct = default) =>
        id is null
            ? api.PostAsync("brain/forms", form, BrainJson.Default.FormIn, BrainJson.Default.JsonElement, ct)
            : api.PutAsync("brain/forms/" + Uri.EscapeDataString(id), form, BrainJson.Default.FormIn, BrainJson.Default.JsonElement, ct);

    public Task DeleteFormAsync(string id, CancellationToken ct = default) =>
        api.DeleteAsync("brain/forms/" + Uri.EscapeDataString(id), ct);

    private static string MimeOf(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".txt" => "text/plain",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        ".mp4" => "video/mp4",
        ".webm" => "video/webm",
        ".mov" => "video/quicktime",
        _ => "application/octet-stream",
    };
}
