/*
 * Converts between settings-screen state and stored values: theme strings to ThemeChoice and back,
 * zoom factors to the nearest offered step and a percent label, sections to menu order and
 * translation keys, and a language to help and privacy addresses. The methods keep no state beyond
 * the fixed zoom step table, so they can be called in any order.
 */
namespace Telronex.Core.Session;

using System.Globalization;
using Telronex.Core.I18n;
using Telronex.Core.Update;

/// <summary>Regras das telas de configurações.</summary>
public static class AppSettings
{
    /// <summary>Passos de zoom oferecidos; o índice 5 é 100%.</summary>
    public static IReadOnlyList<double> ZoomSteps { get; } = [0.5, 0.67, 0.75, 0.8, 0.9, 1.0, 1.1, 1.25, 1.5, 1.75, 2.0, 2.5, 3.0];

    public static Uri ReportUri { get; } = new("https://help.product.example/contact");

    /// <summary>Seções na ordem do menu; a do navegador só quando há navegador.</summary>
    public static IReadOnlyList<SettingsSection> Sections(bool browser) =>
        [.. Enum.GetValues<SettingsSection>().Where(s => browser || s != SettingsSection.Browser)];

    /// <summary>
    /// Any section not listed, About included, falls through to the about key, and General uses the
    /// startup key.
    /// </summary>
    public static string TitleKey(SettingsSection s) => s switch
    {
        SettingsSection.Account => "set.account",
        SettingsSection.Appearance => "set.appearance",
        SettingsSection.Shortcuts => "set.shortcuts",
        SettingsSection.General => "set.startup",
        SettingsSection.Notifications => "set.notifications",
        SettingsSection.LocalAi => "set.nano",
        SettingsSection.ThisPc => "set.thispc",
        SettingsSection.Browser => "set.browser",
        SettingsSection.Privacy => "set.privacy",
        _ => "set.about",
    };

    /// <summary>
    /// Null or any unknown string reads as System, so ThemePref of the result gives "system".
    /// </summary>
    public static ThemeChoice ThemeOf(string? pref) => pref switch
    {
        "light" => ThemeChoice.Light,
        "dark" => ThemeChoice.Dark,
        _ => ThemeChoice.System,
    };

    public static string ThemePref(ThemeChoice c) => c switch
    {
        ThemeChoice.Light => "light",
        ThemeChoice.Dark => "dark",
        _ => "system",
    };

    public static bool IsDark(ThemeChoice c, bool systemDark) => c switch
    {
        ThemeChoice.Light => false,
        ThemeChoice.Dark => true,
        _ => systemDark,
    };

    /// <summary>Fundo escuro pela luminância percebida.</summary>
    public static bool DarkBackground(byte r, byte g, byte b) => (r * 299 + g * 587 + b * 114) / 1000 < 128;

    /// <summary>O passo de zoom mais próximo.</summary>
    public static int ZoomIndex(double zoom)
    {
        // Starts at the 100% step and replaces it only on a strictly smaller distance, so a NaN
        // zoom stays at index 5; for 1.3 the 1.25 step (distance 0.05) beats 1.5 (0.2) and the
        // result is 7.
        int best = 5;
        for (int i = 0; i < ZoomSteps.Count; i++)
        {
            if (Math.Abs(ZoomSteps[i] - zoom) < Math.Abs(ZoomSteps[best] - zoom))
            {
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// Invariant culture keeps the number free of locale formatting, so 1.25 becomes "125%".
    /// </summary>
    public static string ZoomLabel(double zoom) =>
        Math.Round(zoom * 100).ToString(CultureInfo.InvariantCulture) + "%";

    /// <summary>Abre escondido na bandeja só quando pedido e permitido.</summary>
    public static bool StartHidden(bool trayArg, bool autostart, bool trayOn) =>
        (trayArg || autostart) && trayOn;

    public static Uri PrivacyUri(Lang lang)
    {
        // Both "pt" and "br" share the Portuguese privacy page; every other language gets the
        // English one.
        string code = lang.Code switch
        {
            "pt" or "br" => "pt",
            "es" => "es",
            _ => "en",
        };
        return new Uri("https://www.product.example/" + code + "/privacy");
    }

    public static Uri HelpUri(Lang lang) =>
        new(lang == Lang.Br ? "https://help.product.example/pt?lang=br" : "https://help.product.example/" + Strings.Code(lang));

    /// <summary>
    /// Fills {v} with the version text and {b} with its build number, so "2.19.0" gives build
    /// 21900.
    /// </summary>
    public static string VersionLine(Lang lang, string version) =>
        Strings.Get(lang, "set.ver")
            .Replace("{v}", version)
            .Replace("{b}", UpdateFeed.Build(version).ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Null or unrecognised periods fall back to the monthly key.
    /// </summary>
    public static string UsageKey(string period) => period switch
    {
        "weekly" => "set.usage_week",
        "daily" => "set.usage_day",
        _ => "set.usage_month",
    };
}
