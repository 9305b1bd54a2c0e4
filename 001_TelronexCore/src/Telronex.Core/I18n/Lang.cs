namespace Telronex.Core.I18n;

using System.Collections.Concurrent;
using System.Globalization;

/// <summary>
/// A supported language / UI locale.  Four are built-in (<see cref="Pt"/>,
/// <see cref="Br"/>, <see cref="En"/>, <see cref="Es"/>); any other code is
/// representable and, when its translation file is available,
/// <see cref="Strings"/> serves it too.  The <c>pt-BR</c> / <c>pt-PT</c> split
/// is the one that materially changes behaviour (number &amp; date formatting,
/// spelling).
/// </summary>
public readonly struct Lang : IEquatable<Lang>
{
    /// <summary>The Portuguese (Portugal) language.</summary>
    public static readonly Lang Pt = new("pt");
    /// <summary>The Portuguese (Brazil) language.</summary>
    public static readonly Lang Br = new("br");
    /// <summary>The English language (default).</summary>
    public static readonly Lang En = new("en");
    /// <summary>The Spanish language.</summary>
    public static readonly Lang Es = new("es");

    /// <summary>The languages compiled into Telronex — always present, no files.</summary>
    public static readonly IReadOnlyList<Lang> Builtin = [Pt, Br, En, Es];

    /// <summary>
    /// This is null in default(Lang). Code then reads as "pt", whereas Of(null) and Of("") give
    /// English.
    /// </summary>
    private readonly string _code;
    /// <summary>
    /// Only the static fields and Of call this constructor, and Of passes codes already trimmed and
    /// lower-cased. Equality and hashing compare codes ordinally, so this normalisation is what
    /// makes "EN " equal En.
    /// </summary>
    private Lang(string code) => _code = code;

    /// <summary>The short code — <c>"pt"</c>, <c>"br"</c>, <c>"en"</c>, <c>"es"</c>, or a custom one.</summary>
    public string Code => _code ?? "pt";

    /// <summary>The language named by <paramref name="code"/> (case-insensitive; unknown codes become a custom language with that code).</summary>
    public static Lang Of(string? code) => (code ?? "").Trim().ToLowerInvariant() switch
    {
        "pt" => Pt,
        "br" => Br,
        "en" or "" => En,   // an absent/blank code means English
        "es" => Es,
        var other => new Lang(other),
    };

    /// <summary>True when compiled into Telronex (no translation file needed).</summary>
    public bool Bundled => Code is "pt" or "br" or "en" or "es";

    /// <summary>True for the Portuguese ones (<see cref="Pt"/>, <see cref="Br"/>).</summary>
    public bool Portuguese => Code is "pt" or "br";

    /// <summary>
    /// The .NET culture name used for number, currency and date formatting with
    /// this language: <c>pt-PT</c>, <c>pt-BR</c>, <c>en-GB</c>, <c>es-ES</c> for
    /// the built-ins, the locale from the translation file for other
    /// languages (falling back to the code if unset).
    /// </summary>
    public string Locale => Code switch
    {
        "pt" => "pt-PT",
        "br" => "pt-BR",
        "en" => "en-GB",
        "es" => "es-ES",
        _ => Strings.LocaleOf(this) ?? Code,
    };

    /// <summary>
    /// The <see cref="CultureInfo"/> for <see cref="Locale"/>, created if .NET's
    /// ICU data has the name and otherwise falling back to
    /// <see cref="CultureInfo.InvariantCulture"/> (so a bad locale on
    /// a user language never throws).
    /// </summary>
    public CultureInfo Culture => Cultures.GetOrAdd(Locale, static name =>
    {
        // The fallback is memoized under the failing name too, so a locale that .NET doesn't
        // recognise is looked up only once. GetOrAdd may run this factory more than once when
        // threads race on the same name. Every run returns the same culture, so that is harmless.
        try { return CultureInfo.GetCultureInfo(name); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    });

    // Memoized per culture name (built-in langs share a handful of names).  A concurrent
    // map so Lang/Culture may be handed out from any thread.
    private static readonly ConcurrentDictionary<string, CultureInfo> Cultures =
        new(StringComparer.Ordinal);

    /// <summary>True when this is the same language.</summary>
    public bool Equals(Lang other) => string.Equals(Code, other.Code, StringComparison.Ordinal);
    /// <inheritdoc/>
    public override bool Equals(object? obj) => obj is Lang l && Equals(l);
    /// <inheritdoc/>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Code);
    /// <summary>Whether two values are equal.</summary>
    public static bool operator ==(Lang a, Lang b) => a.Equals(b);
    /// <summary>Whether two values are not equal.</summary>
    public static bool operator !=(Lang a, Lang b) => !a.Equals(b);
    /// <inheritdoc/>
    public override string ToString() => Code;
}

/// <summary>A bundled/available language, as offered to users: its code, its own-language name, English name, locale, and text direction.</summary>
public sealed record LangInfo(string Code, string NativeName, string EnglishName, string Locale, string Dir = "ltr")
{
    /// <summary>The language this entry describes.</summary>
    public Lang Lang => Lang.Of(Code);
}
