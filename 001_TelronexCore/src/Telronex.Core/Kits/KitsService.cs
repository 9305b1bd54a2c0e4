using System.Text.Json;
using System.Text.Json.Serialization;
using Telronex.Core.Api;
using Telronex.Core.Brain;
using Telronex.Core.I18n;

namespace Telronex.Core.Kits;

/// <summary>A detail the starter pack asks for before it is applied.</summary>
public sealed record KitQuestion(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("label")] string? Label,
    [property: JsonPropertyName("placeholder")] string? Placeholder);

/// <summary>A business kit of the catalogue: a theme plus a bundle of features, with its demo and questions.</summary>
public sealed record Kit(
    [property: JsonPropertyName("slug")] string Slug,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("desc")] string? Desc,
    [property: JsonPropertyName("icon")] string? Icon,
    [property: JsonPropertyName("questions")] List<KitQuestion>? Questions,
    [property: JsonPropertyName("demo")] string? Demo = null,
    [property: JsonPropertyName("site")] string? Site = null);

internal sealed record KitList([property: JsonPropertyName("kits")] List<Kit>? Kits);

internal sealed record KitApplyIn(
    [property: JsonPropertyName("answers")] Dictionary<string, string> Answers,
    [property: JsonPropertyName("lang")] string Lang);

[JsonSerializable(typeof(KitList))]
[JsonSerializable(typeof(KitApplyIn))]
[JsonSerializable(typeof(JsonElement))]
internal sealed partial class KitsJson : JsonSerializerContext;

/// <summary>
/// The kits gallery (<c>api/kits</c>) through the brain gateway: the catalogue in the UI language, the demo
/// links of a kit, and applying a kit with the answers to its questions.
/// </summary>
public sealed class KitsService(BrainHttp http, Lang lang)
{
    public async Task<List<Kit>> ListAsync(CancellationToken ct = default) =>
        (await http.GetAsync("api/kits?lang=" + Strings.Code(lang), KitsJson.Default.KitList, ct).ConfigureAwait(false))
        .Kits ?? [];

    /// <summary>Applies the kit to the account with the answers given.</summary>
    public Task ApplyAsync(Kit kit, Dictionary<string, string> answers, CancellationToken ct = default) =>
        http.PostAsync("api/kits/" + Uri.EscapeDataString(kit.Slug) + "/apply",
            new KitApplyIn(answers, Strings.Code(lang)), KitsJson.Default.KitApplyIn, KitsJson.Default.JsonElement, ct);

    /// <summary>The kit's demo dashboard; null when the kit has no demo.</summary>
    public static Uri? DemoDashboard(Kit kit) =>
        string.IsNullOrEmpty(kit.Demo) ? null : new Uri(TelronexApi.BaseUri, kit.Demo);

    /// <summary>The kit's demo site in this language and in the light or dark style.</summary>
    public Uri DemoSite(Kit kit, bool dark)
    {
        var site = new Uri(TelronexApi.BaseUri, string.IsNullOrEmpty(kit.Site) ? kit.Demo ?? "" : kit.Site);
        var query = (site.Query.Length > 1 ? site.Query[1..] + "&" : "")
            + "lang=" + Strings.Code(lang) + "&theme=" + (dark ? "dark" : "light");
        return new UriBuilder(site) { Query = query }.Uri;
    }

    /// <summary>Whether the plan may apply kits: not on a free or trial plan; an unknown plan is left to the server.</summary>
    public static bool PlanAllows(string? plan) =>
        plan is null || plan.ToLowerInvariant() is not ("free" or "free_trial" or "trial" or "");

    /// <summary>The first question left without an answer; null when all are answered.</summary>
    public static KitQuestion? FirstMissing(Kit kit, IReadOnlyDictionary<string, string> answers) =>
        (kit.Questions ?? []).FirstOrDefault(q => string.IsNullOrWhiteSpace(answers.GetValueOrDefault(q.Key)));

    /// <summary>The Font Awesome glyph for a kit's (or segment's) icon name; a glyph given as is stays.</summary>
    public static string Glyph(string? icon) =>
        icon is { Length: 1 } ? icon : Glyphs.GetValueOrDefault(icon ?? "", "\uF12E");

    private static readonly Dictionary<string, string> Glyphs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["briefcase"] = "\uF0B1", ["scissors"] = "\uF0C4", ["heart"] = "\uF004", ["bag"] = "\uF290",
        ["shopping-bag"] = "\uF290", ["globe"] = "\uF0AC", ["store"] = "\uF54E", ["shop"] = "\uF54F",
        ["user"] = "\uF007", ["users"] = "\uF0C0", ["home"] = "\uF015", ["house"] = "\uF015",
        ["calendar"] = "\uF133", ["utensils"] = "\uF2E7", ["restaurant"] = "\uF2E7", ["car"] = "\uF1B9",
        ["graduation-cap"] = "\uF19D", ["school"] = "\uF549", ["dumbbell"] = "\uF44B", ["gym"] = "\uF44B",
        ["stethoscope"] = "\uF0F1", ["tooth"] = "\uF5C9", ["paw"] = "\uF1B0", ["hotel"] = "\uF594",
        ["bed"] = "\uF236", ["camera"] = "\uF030", ["music"] = "\uF001", ["wrench"] = "\uF0AD",
        ["building"] = "\uF1AD", ["gavel"] = "\uF0E3", ["chart"] = "\uF201", ["cart"] = "\uF07A",
        ["box"] = "\uF466", ["star"] = "\uF005", ["phone"] = "\uF095", ["puzzle-piece"] = "\uF12E",
    };
}
