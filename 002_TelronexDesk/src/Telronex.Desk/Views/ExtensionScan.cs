using Telronex.Core.Meetings;

namespace Telronex.Desk.Views;

/// <summary>A browser found on this machine, and whether the TELRONEX extension is in one of its
/// profiles.</summary>
internal sealed record BrowserExt(string Browser, bool HasExtension);

/// <summary>Looks for the browsers of this user and for the TELRONEX extension in their profiles
/// (Chrome/Chromium and Edge keep it under Extensions/&lt;id&gt;, Firefox as extensions/&lt;id&gt;.xpi).</summary>
internal static class ExtensionScan
{
    /// <summary>
    /// These mirror the core's store identifiers so the pages can use them without referring to
    /// MeetingsService.
    /// </summary>
    public const string EdgeStore = MeetingsService.EdgeStore;
    public const string FirefoxStore = MeetingsService.FirefoxStore;

    /// <summary>The home folder the browsers keep their profiles under.</summary>
    public static string Here() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Returns one entry for each browser that has at least one profile root under home. A browser
    /// with no root is left out rather than listed without the extension, so an empty list means no
    /// supported browser was found.
    /// </summary>
    public static List<BrowserExt> Scan(string home)
    {
        var found = new List<BrowserExt>();
        void Look(string browser, string[] roots, Func<string, bool> has)
        {
            var present = roots.Select(r => Path.Combine(home, r)).Where(Directory.Exists).ToList();
            // A browser is recorded at most once, by its first call.
            if (present.Count == 0 || found.Any(b => b.Browser == browser)) return;
            // HasExtension is true when any profile folder directly under any present root passes
            // the check, e.g. .config/chromium/Default counts for "chrome".
            found.Add(new BrowserExt(browser, present.SelectMany(Directory.EnumerateDirectories).Any(has)));
        }
        // Chrome and Chromium share the "chrome" entry, so the extension in either one counts.
        Look("chrome", [".config/google-chrome", ".config/chromium", "snap/chromium/common/chromium"],
            p => Directory.Exists(Path.Combine(p, "Extensions", MeetingsService.ChromeId)));
        Look("edge", [".config/microsoft-edge"],
            p => Directory.Exists(Path.Combine(p, "Extensions", MeetingsService.EdgeId)));
        Look("firefox", [".mozilla/firefox", "snap/firefox/common/.mozilla/firefox"],
            p => File.Exists(Path.Combine(p, "extensions", MeetingsService.FirefoxId + ".xpi")));
        return found;
    }

    /// <summary>The browser's product name.</summary>
    public static string Name(string browser) => browser switch
    {
        "edge" => "Microsoft Edge",
        "firefox" => "Firefox",
        _ => "Google Chrome",
    };
}
