using System.Collections.Concurrent;
using System.Globalization;
using Telronex.Core.Api;

namespace Telronex.Core.I18n;

/// <summary>
/// The UI texts: every <c>Get(lang, key)</c> of the app goes through here to <see cref="Catalog"/>
/// (server catalogue <c>api/i18n/*</c>, cached on disk). A key without any text shows as the key
/// itself, and <see cref="Missing"/> is told (once per key).
/// </summary>
public static class Strings
{
    private static readonly IReadOnlyDictionary<string, Dictionary<string, string?>> NoBundle =
        new Dictionary<string, Dictionary<string, string?>>(StringComparer.Ordinal);

    private static volatile TextCatalog _catalog = new(NoBundle, null, null);
    private static readonly ConcurrentDictionary<string, byte> Told = new(StringComparer.Ordinal);
    private static int _languagesAsked;

    /// <summary>The catalogue in use; offline and empty until <see cref="Start"/>.</summary>
    public static TextCatalog Catalog => _catalog;

    /// <summary>Told the key that has no text in any language.</summary>
    public static Action<string>? Missing { get; set; }

    /// <summary>
    /// Opens the catalogue: disk cache in <paramref name="cacheDir"/>, server at <see cref="TelronexApi.BaseUri"/>.
    /// The current language's texts are fetched now; when none are cached yet, for a few seconds at most.
    /// </summary>
    public static void Start(string cacheDir, string platform, string version, Func<Lang> current, Action<string>? log = null)
    {
        _catalog = new TextCatalog(NoBundle, cacheDir, TelronexApi.BaseUri, platform, version, log);
        var lang = current();
        var fetch = Task.Run(() => EnsureAsync(lang, TimeSpan.FromSeconds(20)));
        if (!_catalog.HasTexts(lang.Code))
            fetch.Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>Fetches (or revalidates) the language list once and <paramref name="lang"/>'s texts.
    /// Never throws; without network the cached texts stay.</summary>
    public static async Task EnsureAsync(Lang lang, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout ?? TimeSpan.FromSeconds(30));
        var catalog = _catalog;
        try
        {
            if (Interlocked.Exchange(ref _languagesAsked, 1) == 0)
                await catalog.RefreshLanguagesAsync(cts.Token).ConfigureAwait(false);
            await catalog.RefreshAsync(lang.Code, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>The text of <paramref name="key"/> in <paramref name="lang"/> (falling back to English), else the key.</summary>
    public static string Get(Lang lang, string key)
    {
        try
        {
            return _catalog.Get(lang, key);
        }
        catch (KeyNotFoundException)
        {
            if (Told.TryAdd(key, 0)) Missing?.Invoke(key);
            return key;
        }
    }

    /// <summary>Whether <paramref name="key"/> has a text of its own in <paramref name="lang"/>.</summary>
    public static bool Has(Lang lang, string key) => _catalog.Has(lang, key);

    /// <summary>The code the server takes for the language (<c>pt</c>, <c>br</c>, <c>en</c>, <c>es</c>, ...).</summary>
    public static string Code(Lang lang) => lang.Code;

    /// <summary>A server or locale code as a language (unknown → English).</summary>
    public static Lang Parse(string? code) => _catalog.Parse(code);

    /// <summary>The languages offered to the user.</summary>
    public static IReadOnlyList<LangInfo> Languages => _catalog.Languages;

    /// <summary>The language's own name, or its code.</summary>
    public static string NativeName(Lang lang) => _catalog.Info(lang.Code)?.NativeName ?? lang.Code;

    /// <summary>The catalogue's locale of a language, or null when the catalogue does not know it.</summary>
    public static string? LocaleOf(Lang lang) => _catalog.Info(lang.Code)?.Locale;

    /// <summary>The system's language: the UI language of the locale, else its region.</summary>
    public static Lang System()
    {
        string? ui = null;
        foreach (var v in new[] { "LANGUAGE", "LC_ALL", "LC_MESSAGES", "LANG" })
        {
            var s = Environment.GetEnvironmentVariable(v)?.Split(':')[0];
            if (s is { Length: > 0 } && s != "C" && s != "POSIX") { ui = s; break; }
        }
        ui ??= CultureInfo.CurrentUICulture.Name;
        var bare = ui.Split('.', '@')[0].Replace('-', '_');
        var region = bare.Split('_') is [_, var r, ..] ? r : null;
        return _catalog.Detect(bare, region);
    }
}
