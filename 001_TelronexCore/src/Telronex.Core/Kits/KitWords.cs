/*
 * Parses kit-i18n.json into a string map per language and looks up keys through a language
 * fallback chain, returning the key itself when no language has it.
 */
using System.Text.Json;
using Telronex.Core.I18n;

namespace Telronex.Core.Kits;

/// <summary>Textos i18n do kit (kit-i18n.json: língua → chave → texto).</summary>
public sealed class KitWords
{
    /// <summary>
    /// Language codes match case-insensitively ("PT" equals "pt"), but keys within a language match
    /// exactly.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _byLang = new(StringComparer.OrdinalIgnoreCase);

    public static KitWords Parse(JsonElement e)
    {
        var w = new KitWords();
        // Languages whose value is not an object, and entries that are not strings, are skipped.
        if (e.ValueKind == JsonValueKind.Object)
            foreach (var lang in e.EnumerateObject())
                if (lang.Value.ValueKind == JsonValueKind.Object)
                    w._byLang[lang.Name] = lang.Value.EnumerateObject()
                        .Where(x => x.Value.ValueKind == JsonValueKind.String)
                        .ToDictionary(x => x.Name, x => x.Value.GetString()!, StringComparer.Ordinal);
        return w;
    }

    /// <summary>Devolve a tradução para a língua dada com fallback língua→pt (para br)→en→chave.</summary>
    public string Get(Lang lang, string key)
    {
        // An empty key returns "" instead of the key.
        if (string.IsNullOrEmpty(key)) return "";
        var code = Strings.Code(lang);
        // For "br" the chain is br, pt, en; for other codes it is the code, the same code again,
        // then en.
        foreach (var k in new[] { code, code == "br" ? "pt" : code, "en" })
            if (_byLang.TryGetValue(k, out var dict) && dict.TryGetValue(key, out var v)) return v;
        return key;
    }
}
