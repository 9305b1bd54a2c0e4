using System;
using System.ComponentModel;
using System.IO;
using Telronex.Core.Api;
using Telronex.Core.Nano;
using Telronex.Core.Session;

// The wiring layer: the desktop's concrete core services. Every core piece is
// platform-agnostic, so this file supplies the Linux parts - Secret Service
// for the token (with a file fallback), the account secrets, and the shared
// service instances.
namespace Telronex.Desk;

// The session token, saved through libsecret's `secret-tool` CLI (GNOME
// Keyring, KDE Wallet, KeePassXC). Where the keyring is unavailable the token
// falls back to a 0600 file in the data dir.
internal sealed class KeyringStore : ISecretStore
{
    static readonly string[] Attrs =
        { "application", "com.telronex.desktop", "kind", "session" };

    static readonly string FilePath = Path.Combine(Services.DataDir, "session");

    public string? Load()
    {
        var (ok, token) = Tool(["lookup", .. Attrs], null);
        // The keyring is tried first. An empty or whitespace answer counts as missing and falls
        // through to the file.
        if (ok && !string.IsNullOrWhiteSpace(token)) return token.Trim();
        return File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : null;
    }

    public void Save(string token)
    {
        if (Tool(["store", "--label=TELRONEX", .. Attrs], token).Ok)
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);  // no plaintext copy
            return;
        }
        // Fallback: an owner-only file under the data dir.
        Directory.CreateDirectory(Services.DataDir);
        // An empty file is created and made owner-only before the token is written, so the token
        // never sits in a file others can read.
        File.WriteAllText(FilePath, "");
        File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.WriteAllText(FilePath, token);
    }

    public void Clear()
    {
        Tool(["clear", .. Attrs], null);
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }

    static (bool Ok, string Out) Tool(string[] args, string? input)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("secret-tool")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = System.Diagnostics.Process.Start(psi)!;
            // Closing stdin ends input: store reads the secret from it, and lookup and clear get
            // nothing and do not wait.
            if (input is not null) p.StandardInput.Write(input);
            p.StandardInput.Close();
            // All output is read before waiting, so a full pipe cannot stop the process from
            // exiting.
            var outText = p.StandardOutput.ReadToEnd();
            // A process still running after 5 s is killed and counted as a failure.
            if (!p.WaitForExit(5000))
            {
                p.Kill();
                return (false, "");
            }
            return (p.ExitCode == 0, outText);
        }
        catch (Win32Exception)
        {
            return (false, "");  // secret-tool not installed
        }
    }
}

internal sealed class KeyringAccounts : IAccountSecrets
{
    /// <summary>
    /// Same application attribute as the session token but a different kind plus an id, so the
    /// entries never match each other.
    /// </summary>
    static string[] Attrs(string id) =>
        ["application", "com.telronex.desktop", "kind", "account", "id", id];

    public string? Load(string id)
    {
        var (ok, v) = Tool(["lookup", .. Attrs(id)], null);
        return ok && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
    }

    /// <summary>
    /// Returns false when the keyring is unavailable. Account tokens have no file fallback.
    /// </summary>
    public bool Save(string id, string token) =>
        Tool(["store", "--label=TELRONEX account", .. Attrs(id)], token).Ok;

    public void Remove(string id) => Tool(["clear", .. Attrs(id)], null);

    static (bool Ok, string Out) Tool(string[] args, string? input)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("secret-tool")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = System.Diagnostics.Process.Start(psi)!;
            if (input is not null) p.StandardInput.Write(input);
            p.StandardInput.Close();
            var outText = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(5000)) { p.Kill(); return (false, ""); }
            return (p.ExitCode == 0, outText);
        }
        catch (Win32Exception)
        {
            return (false, "");
        }
    }
}

internal static class Services
{
    public const string Version = "1.2.99";

    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "telronex");

    public static Prefs Prefs { get; } = Prefs.Load(Path.Combine(DataDir, "prefs.json"));
    /// <summary>
    /// Local test runs use in-memory stores, so the real keyring is never touched.
    /// </summary>
    public static Session Session { get; } =
        new(TelronexApi.IsLocalTest ? new MemorySecrets() : new KeyringStore());
    public static AccountList Accounts { get; } = new(
        TelronexApi.IsLocalTest ? new MemoryAccountSecrets() : new KeyringAccounts(),
        () => Prefs.Accounts,
        l => { Prefs.Accounts = l; Prefs.Save(); });
    /// <summary>
    /// The token is read through a delegate on each use, so sign-in and sign-out apply without
    /// rebuilding the client.
    /// </summary>
    public static TelronexApi Api { get; } = new(() => Session.Token, "linux", Version);
    public static Telronex.Core.Auth.AuthService Auth { get; } = new(Api);
    public static Telronex.Core.Auth.SignUpService SignUp { get; } = new(Api);
    public static Telronex.Core.Auth.OnboardingService Onboarding { get; } = new(Api);
    public static NanoManager Nano { get; } = new(Path.Combine(DataDir, "nano"), Api);

    /// <summary>Log out from the account menu: the server ends the session, the token goes, and the
    /// account leaves the saved accounts; the window then shows the sign-in.</summary>
    public static async Task Logout()
    {
        // The id is taken before signing out, so the account can still be forgotten afterwards.
        var id = Session.Me?.Id;
        await Session.SignOutAsync(Api);
        if (id != null) Accounts.Forget(id);
    }
}

/// <summary>Choices kept on this computer only.</summary>
internal static class LocalSettings
{
    /// <summary>The theme the user picked here, applied at the next start.</summary>
    public static void SaveDark(bool dark)
    {
        Services.Prefs.Theme = dark ? "dark" : "light";
        Services.Prefs.Save();
    }
}
