namespace Telronex.Core.Code.Local;

using System.Text.RegularExpressions;

/// <summary>
/// Commands that could reach outside the workspace: deletions, disk, registry, services,
/// publishing, networks, other computers.
/// </summary>
public static partial class Risk
{
    static readonly (Regex Pattern, string Name)[] Rules =
    [
        // Deleting anything: rm -r/-f, Remove-Item, del
        (R(@"\s(rm|rmdir)\s+(-[a-z]*[rf][a-z]*\s|.*\s-[a-z]*[rf])"), "delete"),
        (R(@"\s(rm|unlink|shred)\s"), "delete"),
        (R(@"\s(Remove-Item|ri|del|erase|rd|rmdir)\b"), "delete"),
        (R(@"\s(Clear-Content|Clear-Item)\b"), "empty"),
        // Disks, partitions, raw devices
        (R(@"\s(format|Format-Volume|diskpart|mkfs(\.\w+)?|fdisk|parted|dd)\s"), "disk"),
        // Registry, system services, firewall, boot, permissions of folders
        (R(@"\s(reg|regedit)\s+(add|delete|import)|\s(Set-ItemProperty|New-ItemProperty|Remove-ItemProperty)\s+.*HK(LM|CU)"), "registry"),
        (R(@"\s(Set-ExecutionPolicy|bcdedit|sc(\.exe)?\s+(delete|config|stop)|schtasks|netsh|Set-NetFirewall|New-NetFirewallRule|icacls|takeown|chown|chmod\s+-R)\b"), "system"),
        // Computer state
        (R(@"\s(shutdown|reboot|halt|poweroff|Restart-Computer|Stop-Computer|logoff)\b"), "power"),
        (R(@"\s(Stop-Process|kill|killall|pkill|taskkill)\b"), "kill"),
        // Elevation
        (R(@"\s(sudo|su|runas|Start-Process\s.*-Verb\s+RunAs|doas)\b"), "admin"),
        // Publishing and history
        (R(@"\sgit\s+(push|reset\s+--hard|clean\s+-[a-z]*f|checkout\s+--\s|restore\s|branch\s+-D|rebase|filter-branch|reflog\s+expire|stash\s+(drop|clear))"), "history"),
        (R(@"\s(npm|pnpm|yarn)\s+(publish|unpublish|deprecate)\b|\s(dotnet\s+nuget\s+push|twine\s+upload|cargo\s+publish|gem\s+push)\b"), "publish"),
        // Installing or changing software on the computer (project-local installs are fine)
        (R(@"\s(npm|pnpm|yarn)\s+(i|install|add)\s+.*(-g|--global)\b|\spip\s+install\s+(?!.*(-r|--user|\.))|\s(winget|choco|scoop|apt(-get)?|dnf|yum|pacman|brew|snap|flatpak)\s+(install|remove|uninstall|upgrade)"), "install"),
        // Downloading and running remote code; other computers
        (R(@"(curl|wget|iwr|Invoke-WebRequest|irm|Invoke-RestMethod)\b.*\|\s*(sh|bash|iex|Invoke-Expression|pwsh|powershell)\b|\s(iex|Invoke-Expression)\s"), "internet"),
        (R(@"\s(ssh|scp|sftp|rsync|ftp)\s"), "remote"),
        (R(@"\s(docker|podman)\s+(rm|rmi|system\s+prune|volume\s+rm)"), "containers"),
        // Block writes and device nodes
        (R(@"(>\s*/dev/sd|>\s*\\\\\.\\)"), "disk"),
        // Mass deletion by pattern
        (R(@"\s(Remove-Item|rm|del)\s.*\*"), "many"),
    ];

    /// <summary>
    /// CultureInvariant keeps case-insensitive matching the same whatever the current culture is.
    /// </summary>
    static Regex R(string p) => new(p, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <returns>Name of the risk the command matches, or null.</returns>
    public static string? Command(string command)
    {
        // The spaces on both ends let each rule's leading or trailing \s match a command that
        // begins or ends with the keyword. For example, "rm x" becomes " rm x ", which the second
        // delete rule matches.
        var text = " " + command.Trim() + " ";
        // The first rule that matches wins, so the order of Rules decides the name. "rm *" reports
        // "delete" rather than "many".
        foreach (var (pattern, name) in Rules)
            if (pattern.IsMatch(text)) return name;
        return null;
    }

    // A path argument pointing outside the project tree: absolute, home-relative or escaping.
    [GeneratedRegex(@"(""[^""]*""|'[^']*'|(?<=\s|^)(~[^\s;|&]*|\$HOME[^\s;|&]*|\$env:[^\s;|&]*|%[A-Za-z_]+%[^\s;|&]*|[A-Za-z]:[\\/][^\s;|&""']*|/[^\s;|&""']+|[^\s;|&""']*\.\.[\\/][^\s;|&""']*))")]
    private static partial Regex PathRx();

    /// <summary>Whether the command names a path outside the workspace.</summary>
    public static bool LeavesFolder(string command, Workspace ws)
    {
        foreach (Match m in PathRx().Matches(command))
        {
            // Quoted matches still carry their quotes, and those must go before the prefix and
            // rooted checks.
            var token = m.Value.Trim('"', '\'');
            if (token.StartsWith('~') || token.StartsWith("$HOME", StringComparison.OrdinalIgnoreCase)
                || token.StartsWith("$env:", StringComparison.OrdinalIgnoreCase)
                || token.StartsWith('%')) return true;
            // Drive paths such as "C:/x" are caught here when not on Windows, where
            // Path.IsPathRooted does not treat them as rooted.
            if (!OperatingSystem.IsWindows() && token.Length > 2 && char.IsAsciiLetter(token[0])
                && token[1] == ':' && token[2] is '/' or '\\') return true;
            // A null from ws.Resolve is treated as lying outside the workspace.
            if (Path.IsPathRooted(token) && ws.Resolve(token) == null) return true;
            // A relative token that resolves above the project is how .. gets past the boundary.
            if (token.Contains("..", StringComparison.Ordinal) && ws.Resolve(token) == null)
                return true;
        }
        // Plain relative names without .. never count as leaving the workspace.
        return false;
    }
}
