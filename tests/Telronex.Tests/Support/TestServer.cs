using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Telronex.Core.Api;
using Telronex.Core.Auth;
using Telronex.Core.I18n;

namespace Telronex.Tests.Support;

// The stand-in server (stubs/Server) on a free loopback port for the whole test run. It must run before
// TelronexApi is first touched: the client reads TELRONEX_API_LOCAL once.
public static partial class TestServer
{
    private static readonly ConcurrentQueue<string> Output = new();

    public static Uri Url { get; private set; } = null!;

    [ModuleInitializer]
    internal static void Configure()
    {
        // Port 0 makes the OS choose a free port; the listener is stopped at once so the server
        // can bind the same number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = new Uri($"http://127.0.0.1:{port}/");
        Environment.SetEnvironmentVariable("TELRONEX_API_LOCAL", Url.ToString());
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("telronex-data").FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("telronex-config").FullName);
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", Directory.CreateTempSubdirectory("telronex-run").FullName);
        Environment.SetEnvironmentVariable("TELRONEX_NANO_BASE", new Uri(Url, "static/downloads/nano/").ToString());

    }

    private static readonly Lazy<bool> Started = new(Start);

    public static void EnsureStarted() => _ = Started.Value;

    private static bool Start()
    {
        // In this process, so that it ends with the run; what it prints (the sign-up codes) is kept.
        Console.SetOut(new Lines(Console.Out));
        var entry = typeof(Telronex.Server.Store).Assembly.EntryPoint!;
        new Thread(() => entry.Invoke(null, [new[] { "--urls", Url.ToString().TrimEnd('/'), "--seed", Path.Combine(AppContext.BaseDirectory, "Support", "seed.json") }])) { IsBackground = true }.Start();

        using var http = new HttpClient();
        // About 20 seconds in all (200 tries, 100 ms apart); any HTTP response counts as started,
        // since only a failed connection throws.
        for (var i = 0; i < 200; i++)
        {
            try { http.GetAsync(Url).Wait(); return true; }
            catch (AggregateException) { Thread.Sleep(100); }
        }
        // The captured output goes into the message to show why the start failed.
        throw new InvalidOperationException("the stand-in server did not start: " + string.Join('\n', Output));
    }

    /// <summary>The newest 6-digit code the server printed for <paramref name="email"/>.</summary>
    public static string CodeFor(string email)
    {
        EnsureStarted();
        for (var i = 0; i < 50; i++)
        {
            var code = Output.Reverse().Select(l => CodeRx().Match(l)).FirstOrDefault(m => m.Success && m.Groups[1].Value == email);
            if (code is not null) return code.Groups[2].Value;
            Thread.Sleep(100);
        }
        throw new InvalidOperationException("no code printed for " + email);
    }

    /// <summary>The rest of the newest line the server printed that starts with <paramref name="start"/>.</summary>
    public static string Printed(string start)
    {
        // The sleep sits in the loop's increment, so each miss waits 100 ms before the next of 50
        // tries.
        for (var i = 0; i < 50; i++, Thread.Sleep(100))
            if (Output.Reverse().FirstOrDefault(l => l.StartsWith(start, StringComparison.Ordinal)) is { } line) return line[start.Length..];
        throw new InvalidOperationException("nothing printed after " + start);
    }

    private sealed class Lines(TextWriter inner) : TextWriter
    {
        private readonly System.Text.StringBuilder _line = new();
        public override System.Text.Encoding Encoding => inner.Encoding;
        public override void Write(char c)
        {
            // The lock keeps characters written from several threads out of each other's lines;
            // only '\n' ends a line, and text after the last one stays buffered.
            lock (_line)
            {
                if (c == '\n') { Output.Enqueue(_line.ToString()); _line.Clear(); }
                else _line.Append(c);
            }
            inner.Write(c);
        }
    }

    [GeneratedRegex(@"code for (\S+) \([^)]*\): (\d{6})")]
    private static partial Regex CodeRx();

    /// <summary>A new account, registered and verified through the core's own sign-up, signed in.</summary>
    public static async Task<(TelronexApi Api, string Email, string Token)> SignedInAsync(string password = "secret-pass-1", string domain = "example.com")
    {
        EnsureStarted();
        // A hyphen-free GUID makes each address unique, so no two tests share an account.
        var email = $"u{Guid.NewGuid():N}@{domain}";
        string? token = null;
        // The lambda reads token when called, so requests carry none until verification sets it.
        var api = new TelronexApi(() => token, "linux", "1.2.99");
        var signUp = new SignUpService(api);
        var reg = await signUp.RegisterAsync(email, password, Lang.En);
        Assert.True(reg.Ok, reg.ErrorKey + " " + reg.Detail);
        var done = await signUp.VerifyAsync(email, CodeFor(email));
        Assert.True(done.Ok, done.ErrorKey + " " + done.Detail);
        token = done.Token;
        return (api, email, token!);
    }
}
