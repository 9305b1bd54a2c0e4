using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telronex.Core.Chat;
using Telronex.Core.I18n;

namespace Telronex.Core.Connectors;

public static class ConnectorsCard
{
    // Channels have their own pages (Phone/WhatsApp/Telegram/Widget) and are not connectors.
    public static readonly IReadOnlySet<string> Channels = new HashSet<string>(StringComparer.Ordinal)
    {
        "whatsapp", "telegram", "widget", "phone",
    };

    // One card per connector: a title, a category pill, an ON/OFF status pill and its description.
    // Category and Name fall back to the raw category and the slug.
    public static string Category(CatalogItem x) => !string.IsNullOrEmpty(x.CategoryLabel) ? x.CategoryLabel! : x.Category ?? "";
    public static string Name(CatalogItem x) => !string.IsNullOrEmpty(x.Name) ? x.Name! : x.Slug;

    // Distinct categories in catalogue order — the PairGrid chips.
    public static List<string> Categories(IEnumerable<CatalogItem> items)
        => items.Select(Category).Where(c => c.Length > 0).Distinct().ToList();

    // Filtered rows: the chosen category, then the search (name / description / category,
    // case-insensitive), then on-top-then-ordered (connected first, then by name — culture-aware).
    public static List<CatalogItem> Rows(IEnumerable<CatalogItem> items, string category, string query, CultureInfo culture)
    {
        // A null query throws here. Both the query and the haystack are lowered with the same
        // culture, so the ordinal Contains still matches case-insensitively. A blank or
        // whitespace-only query disables the text filter.
        var q = query.Trim().ToLower(culture);
        // Filtering runs before sorting. true sorts above false, so a connected "Zeta" comes
        // before an unconnected "Alpha". The name comparer is culture-aware but case-sensitive.
        return items
            .Where(x => (category.Length == 0 || Category(x) == category)
                && (q.Length == 0 || $"{Name(x)} {x.Description} {Category(x)}".ToLower(culture).Contains(q, StringComparison.Ordinal)))
            .OrderByDescending(x => x.Connected).ThenBy(Name, StringComparer.Create(culture, false)).ToList();
    }

    // The Settings → Connectors read card: how many are on, then their names.
    public static string Text(IReadOnlyCollection<CatalogItem> items, Lang lang)
    {
        // Materialised once so the count and the name list come from the same enumeration.
        var on = items.Where(x => x.Connected).ToList();
        // Counts use invariant digits. With 2 of 5 connected, "{on}" becomes "2", "{all}" becomes
        // "5", then " Drive, Mail" is appended in input order. With none connected, only a
        // trailing space is added.
        return Strings.Get(lang, "cm.cxText").Replace("{on}", on.Count.ToString(CultureInfo.InvariantCulture))
            .Replace("{all}", items.Count.ToString(CultureInfo.InvariantCulture)) + " " + string.Join(", ", on.Select(Name));
    }

    // A connector's own chat tab. The tab key is the slug, the label is its name + status.
    public static (PageSection Section, string Label) Talk(CatalogItem x, string tab, Lang lang)
    {
        var name = Name(x);
        // The brief stays in English whatever the UI language. It uses the raw Category, not the
        // label, and a null category or description becomes empty text.
        var brief = "Connector: " + name + ". Category: " + x.Category + ". Status: " +
            (x.Connected ? "ON (connected)" : "OFF (not connected)") + ". What it does: " + x.Description +
            " The owner is on THIS connector (owner 2026-10-22: each connector has its own objective chat). Talk ONLY about " + name + ", never about the other connectors or channels. Start with its status on the first line: " +
            (x.Connected ? "\"🟢 " + name + " ligado / connected\"" : "\"🔴 " + name + " desligado / not connected\"") +
            " (in the owner's language), then ONE short sentence of what it gives them. Then [CHOICES: ...] with 3 to 5 buttons of REAL things to do with it now: " +
            (x.Connected
                ? "actions on the owner's own data through this connector (for a files/photos service: list my files, see my photo gallery, search a file, recent files; for email: latest emails, search; for a calendar: today, this week), plus one to disconnect it"
                : "connect it, and what it will let the AI do once connected") + ". Short button labels, in the owner's language.";
        // Only the status word is localised; the name is shown as is.
        var label = name + " · " + Strings.Get(lang, x.Connected ? "cm.cxOn" : "cm.cxOff");
        // The caller's tab is the section key, and the route is built from the slug.
        return (new PageSection(tab, "/integrations/" + x.Slug, name, x.Slug, Array.Empty<string>(), brief), label);
    }
}

// ── Phone / AI number ───────────────────
public sealed record PhoneCountry([property: JsonPropertyName("code")] string Code, [property: JsonPropertyName("name")] string Name);
public sealed record PhoneStats([property: JsonPropertyName("calls_30d")] int Calls30d, [property: JsonPropertyName("minutes_30d")] int Minutes30d);
public sealed record PhoneFwd([property: JsonPropertyName("code")] string Code, [property: JsonPropertyName("tel")] string Tel);


/// <summary>
/// The last three parameters default to null, so positional construction can leave them out.
/// </summary>
public sealed record PhoneStatus(
    [property: JsonPropertyName("allowed")] bool Allowed,
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("country")] string Country,
    [property: JsonPropertyName("default_country")] string DefaultCountry,
    [property: JsonPropertyName("countries")] List<PhoneCountry>? Countries,
    [property: JsonPropertyName("stats")] PhoneStats? Stats,
    [property: JsonPropertyName("greeting")] string? Greeting,
    [property: JsonPropertyName("ring_secs")] int? RingSecs,
    [property: JsonPropertyName("own_phones")] List<string>? OwnPhones,
    [property: JsonPropertyName("ai_name")] string? AiName,
    [property: JsonPropertyName("paid_until")] string? PaidUntil,
    [property: JsonPropertyName("price_usd")] double? PriceUsd,
    [property: JsonPropertyName("forwarding")] Dictionary<string, PhoneFwd>? Forwarding,
    [property: JsonPropertyName("mode")] string? Mode = null,
    [property: JsonPropertyName("shared")] PhoneShared? Shared = null,
    [property: JsonPropertyName("shared_offer")] PhoneSharedOffer? SharedOffer = null)
{
    // What the AI is called on calls, with its default.
    public string Ai => !string.IsNullOrEmpty(AiName) ? AiName! : "TELRONEX";
    // The shared-phone shape (`mode == "shared"`).
    public bool IsShared => Mode == "shared";
}
