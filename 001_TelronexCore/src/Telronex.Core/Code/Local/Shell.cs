namespace Telronex.Core.Code.Local;

using System.Diagnostics;
using System.Text;

/// <summary>
/// Runs commands inside the project folder with a timeout chosen by the agent,
/// needed for builds and tests.
/// </summary>
public sealed class Shell
{
    private Workspace _workspace;

    public Shell(Workspace ws) { _workspace = ws; Cwd = _workspace.Root; }

    /// <summary>Directory the next command starts in; `cd` in a command leads here.</summary>
    public string Cwd { get; private set; }

    public sealed record Result(int ExitCode, string Output, bool TimedOut, bool Stopped, string Cwd);

    /// <summary>Stops the running command together with its child processes.</summary>
    public void Stop()
    {
        try { if (_running is { HasExited: false } p) p.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
    }

    /// <param name="output">Each decoded line of output, echoed to the chat as it arrives.</param>
    public async Task<Result> RunAsync(string command, int timeoutSeconds,
        Action<string>? output = null, CancellationToken ct = default)
    {
        var text = new StringBuilder();
        // Zero or negative means 60 seconds; anything else is held to 1–900, so 2000 becomes 900.
        timeoutSeconds = Math.Clamp(timeoutSeconds <= 0 ? 60 : timeoutSeconds, 1, 900);

        ProcessStartInfo info;
        if (!OperatingSystem.IsWindows())
        {
            info = new ProcessStartInfo("/bin/bash");
            info.ArgumentList.Add("-lc");
            // The command's own exit code is saved before the marker line reports the final
            // directory, then returned.
            info.ArgumentList.Add(command + "\n__c=$?; echo \"__TELRONEX_CWD__$(pwd)\"; exit $__c");
        }
        else
        {
            info = new ProcessStartInfo("powershell.exe");
            info.ArgumentList.Add("-NoLogo");
            info.ArgumentList.Add("-NoProfile");
            info.ArgumentList.Add("-NonInteractive");
            info.ArgumentList.Add("-ExecutionPolicy");
            info.ArgumentList.Add("Bypass");
            info.ArgumentList.Add("-Command");
            // Run the command as a block pipeline: `cd` inside it changes the directory
            // the next command starts from.
            info.ArgumentList.Add(
                "[Console]::OutputEncoding=[Text.Encoding]::UTF8; " +
                "$ProgressPreference='SilentlyContinue'; $global:LASTEXITCODE=0\n" +
                "& {\n" + command + "\n} | Out-String -Stream -Width 200\n" +
                "$__c=$global:LASTEXITCODE; Write-Output ('" + Mark + "' + (Get-Location).Path); exit $__c");
        }
        // Each command starts where the previous one's cd left off.
        info.WorkingDirectory = Cwd;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.RedirectStandardInput = true;
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.StandardOutputEncoding = Encoding.UTF8;
        info.StandardErrorEncoding = Encoding.UTF8;
        // CI and NO_COLOR ask tools for plain, non-interactive output.
        info.Environment["CI"] = "1";
        info.Environment["NO_COLOR"] = "1";
        string cwd = Cwd;
        void Line(string? l)
        {
            if (l is null) return;
            const string mark = Mark;
            // The marker line is taken as the new directory and kept out of the output.
            if (l.StartsWith(mark, StringComparison.Ordinal))
            {
                cwd = l[mark.Length..].Trim();
                return;
            }
            // Past 400,000 characters, lines are no longer kept, but they are still echoed to
            // output.
            lock (text) { if (text.Length < 400_000) text.AppendLine(l); }
            output?.Invoke(l);
        }

        using var process = new Process { StartInfo = info, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, e) => Line(e.Data);
        process.ErrorDataReceived += (_, e) => Line(e.Data);
        process.Start();
        _running = process;
        // Close stdin so anything waiting for input sees EOF instead of hanging
        process.StandardInput.Close();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        bool timedOut = false, stopped = false;
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        try { await process.WaitForExitAsync(limit.Token).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            // A cancel by the caller counts as stopped; only the limit firing counts as a timeout.
            timedOut = !ct.IsCancellationRequested;
            stopped = ct.IsCancellationRequested;
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        }
        _running = null;
        if (!timedOut && !stopped) process.WaitForExit();   // drains any remaining output
        else stopped |= !timedOut;

        // If Resolve rejects the reported directory, the next command starts from the root.
        Cwd = _workspace.Resolve(cwd) ?? _workspace.Root;
        // A process still running after the kill reports exit code -1.
        return new Result(process.HasExited ? process.ExitCode : -1, text.ToString(), timedOut, stopped,
            _workspace.Relative(Cwd));
    }

    const string Mark = "__TELRONEX_CWD__";
    private Process? _running;
}
