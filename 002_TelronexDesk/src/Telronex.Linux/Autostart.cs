using System;
using System.IO;

namespace Telronex.Linux;

/// <summary>XDG autostart entry.</summary>
internal static class Autostart
{
    private static string Entry
    {
        get
        {
            var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // An empty XDG_CONFIG_HOME counts as unset, so the entry falls back to
            // ~/.config/autostart.
            var dir = config is { Length: > 0 } d ? d
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            return Path.Combine(dir, "autostart", "com.telronex.desktop.desktop");
        }
    }

    // The real program: inside an AppImage that's $APPIMAGE, since the
    // process's own /tmp/.mount_… path is gone on the next login.
    private static string Program
    {
        get
        {
            var appImage = Environment.GetEnvironmentVariable("APPIMAGE");
            return appImage is { Length: > 0 } a ? a : Environment.ProcessPath ?? "telronex";
        }
    }

    public static bool IsOn => File.Exists(Entry);

    /// <summary>Enabling it runs at login in the tray, not in front of the window.</summary>
    public static void Set(bool on)
    {
        if (!on)
        {
            // Turning it off when no entry exists does nothing.
            if (File.Exists(Entry)) File.Delete(Entry);
            return;
        }
        // The autostart directory may not exist yet on a fresh profile.
        Directory.CreateDirectory(Path.GetDirectoryName(Entry)!);
        // The program path is quoted so that a path with spaces stays one Exec argument.
        File.WriteAllText(Entry,
            $"[Desktop Entry]\nType=Application\nName=TELRONEX\n" +
            $"Exec=\"{Program}\" {TelronexApp.BackgroundArg}\nIcon=com.telronex.desktop\n" +
            "Terminal=false\nX-GNOME-Autostart-enabled=true\n");
    }
}
