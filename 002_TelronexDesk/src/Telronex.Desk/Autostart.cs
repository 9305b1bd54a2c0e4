using System;
using System.IO;
using Telronex.Desk;

namespace Telronex.Desk
{
    /// <summary>Start with the computer, the way every instant
    /// messenger does: an XDG autostart entry in the user's own
    /// config, which GNOME and the rest read at login.</summary>
    internal static class Autostart
    {
        private static string Entry
        {
            get
            {
                // An unset or empty XDG_CONFIG_HOME falls back to ~/.config, as the XDG base
                // directory rules say.
                var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                return Path.Combine(
                    !string.IsNullOrEmpty(xdg)
                        ? xdg
                        : Path.Combine(Environment.GetFolderPath(
                            Environment.SpecialFolder.UserProfile), ".config"),
                    "autostart", "com.telronex.desktop.desktop");
            }
        }

        // The program that ships: the AppImage wrapper sets
        // APPIMAGE; otherwise the running process itself.
        private static string Program
        {
            get
            {
                var appimage = Environment.GetEnvironmentVariable("APPIMAGE");
                // The empty string counts as unset here too. Without a process path, the bare name
                // is left for the desktop to find.
                return string.IsNullOrEmpty(appimage)
                    ? Environment.ProcessPath ?? "telronex"
                    : appimage;
            }
        }

        public static bool IsOn => File.Exists(Entry);

        public static void Set(bool on)
        {
            if (!on)
            {
                // Turning it off when no entry exists does nothing.
                if (File.Exists(Entry)) File.Delete(Entry);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Entry));
            // The path is quoted so spaces survive, and --tray goes on every login start.
            File.WriteAllText(Entry,
                "[Desktop Entry]\nType=Application\nName=TELRONEX\n" +
                $"Exec=\"{Program}\" --tray\nIcon=com.telronex.desktop\n" +
                "Terminal=false\nX-GNOME-Autostart-enabled=true\n");
        }
    }
}
