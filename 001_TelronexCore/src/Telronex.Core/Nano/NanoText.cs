using System.Globalization;
using Telronex.Core.I18n;

namespace Telronex.Core.Nano;

/// <summary>The words the settings show about the nano model: its state, the error of a failed
/// download, the button's action and sizes — read from the catalog.</summary>
public static class NanoText
{
    private static string T(Lang lang, string key) => Strings.Get(lang, key);

    /// <summary>A byte count in the units people read: KB, MB or GB, in the language's number format.</summary>
    public static string Size(long bytes, Lang lang)
    {
        var c = lang.Culture;
        return bytes >= 1L << 30 ? (bytes / (double)(1L << 30)).ToString("0.0", c) + " GB"
            : bytes >= 1L << 20 ? (bytes / (double)(1L << 20)).ToString("0", c) + " MB"
            : bytes >= 1L << 10 ? (bytes / (double)(1L << 10)).ToString("0", c) + " KB"
            : bytes.ToString(CultureInfo.InvariantCulture) + " B";
    }

    /// <summary>The state line: installed, update offered, not on this PC, or the download with its percentage.</summary>
    public static string Status(Lang lang, NanoStatus s) => s.Kind switch
    {
        NanoStatusKind.Downloading => T(lang, "nano.st.downloading").Replace("{p}", Percent(s.Progress)),
        NanoStatusKind.NotDownloaded when s.Done > 0 => T(lang, "nano.st.paused").Replace("{p}", Percent(s.Progress)),
        NanoStatusKind.NotDownloaded => T(lang, "nano.st.not_downloaded"),
        NanoStatusKind.Usable => T(lang, "nano.st.usable"),
        NanoStatusKind.UpdateAvailable => T(lang, "nano.st.update"),
        NanoStatusKind.Unavailable => T(lang, "nano.st.unavailable"),
        NanoStatusKind.Error => T(lang, "nano.st.error"),
        _ => T(lang, "nano.st." + s.Kind.ToString().ToLowerInvariant()),
    };

    /// <summary>What went wrong with the last download, or null when nothing did. A full disk names what is missing.</summary>
    public static string? Error(Lang lang, NanoError error, long missing) => error switch
    {
        NanoError.None => null,
        NanoError.Disk => T(lang, "nano.err.disk").Replace("{s}", Size(missing, lang)),
        _ => T(lang, "nano.err." + error.ToString().ToLowerInvariant()),
    };

    /// <summary>The main button's label for this state, or null when there is nothing to do.</summary>
    public static string? Action(Lang lang, NanoStatus s) => s.Kind switch
    {
        NanoStatusKind.Downloading => T(lang, "nano.act.cancel"),
        NanoStatusKind.NotDownloaded when s.Done > 0 => T(lang, "nano.act.resume"),
        NanoStatusKind.NotDownloaded or NanoStatusKind.Error => T(lang, "nano.act.download"),
        NanoStatusKind.UpdateAvailable => T(lang, "nano.act.update"),
        _ => null,
    };

    private static string Percent(double p) => Math.Round(Math.Clamp(p, 0, 1) * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
}
