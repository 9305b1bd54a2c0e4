/*
 * Registers the telronex URL scheme for an AppImage run by writing a hidden desktop entry under
 * the local applications folder and making it the scheme's default through xdg-mime. Register
 * writes the entry, asks Run for the current handler, and sets the default only when there is no
 * handler or this entry already holds it, so another handler is left in place. File errors are
 * written to standard error rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using Telronex.Core.Api;

namespace Telronex.Desk
{
    /// <summary>Claim telronex:// for the AppImage, where there is no
    /// installer to register the scheme: a .desktop entry under the
    /// user's own data directory with the MIME type and an Exec
    /// that hands the APPIMAGE path over. Outside an AppImage, and
    /// in a local test build, nothing is registered.</summary>
    internal static class DeepLinks
    {
        private const string AppImageDesktop = "com.telronex.desktop-appimage.desktop";

        public static void Register()
        {
            var product = Environment.GetEnvironmentVariable("APPIMAGE");
            if (string.IsNullOrEmpty(product) || TelronexApi.IsLocalTest) return;
            try
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "applications");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, AppImageDesktop),
                    "[Desktop Entry]\n" +
                    "Type=Application\n" +
                    "Name=TELRONEX\n" +
                    $"Exec=\"{product.Replace("\"", "\\\"")}\" %u\n" +
                    "Icon=com.telronex.desktop\n" +
                    "Terminal=false\n" +
                    "NoDisplay=true\n" +
                    "MimeType=x-scheme-handler/telronex;\n" +
                    "StartupWMClass=com.telronex.desktop\n");

                var holder = Run("query", "default", "x-scheme-handler/telronex");
                if (string.IsNullOrWhiteSpace(holder) ||
                    holder.Trim() == AppImageDesktop)
                    Run("default", AppImageDesktop, "x-scheme-handler/telronex");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Console.Error.WriteLine("telronex links: " + e.Message);
            }
        }

        private static string Run(params string[] args)
        {
            try
            {
                var psi = new ProcessStartInfo("xdg-mime")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                foreach (var a in args) psi.ArgumentList.Add(a);
                using var p = Process.Start(psi);
                // Reading the output to the end before waiting stops a full pipe from stalling the
                // child, and the wait itself is capped at five seconds.
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit(5000);
                return output;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Win32Exception means xdg-mime could not be started, and the empty answer then
                // leads Register to try setting the default, which fails the same way.
                return "";
            }
        }
    }
}
