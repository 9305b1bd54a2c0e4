using System.Net.Http;
using System.Text.Json;
using Telronex.Core.Api;

namespace Telronex.Core.Nano;

/// <summary>
/// The one owner of Telronex's small built-in model: the manifest the server
/// announces, the download of the model and of the engine that runs it, the
/// install record, the offline pack, and the local server process.
/// </summary>
public sealed class NanoManager : IDisposable
{
    private readonly TelronexApi? _api;
    private readonly HttpClient _http;
    private readonly Uri _engineBase;

    /// <summary>null = the drive is not checked (tests).</summary>
    private readonly Func<string, long?>? _free;

    /// <summary>Injected, or looked up for <see cref="Rid"/>.</summary>
    private readonly NanoEngineAsset? _engine;

    /// <summary>
    /// The folder the installer put the engine into, or <c>null</c>.
    /// Held apart from <see cref="_engine"/>: only the manager knows which of
    /// the two it was handed.
    /// </summary>
    private readonly string? _bundled;

    private readonly Lock _lock = new();
    private CancellationTokenSource? _dl;
    private NanoStatus? _downloading;
    private NanoServer? _server;

    /// <param name="root">The nano's own directory; a temp dir, in tests.</param>
    /// <param name="api">null = no manifest to refresh (tests, signed out)</param>
    /// <param name="rid">the engine to fetch for; defaults to this machine</param>
    /// <param name="engineBase">defaults to <see cref="NanoEngine.BaseUri"/>; tests point it at a fixture</param>
    /// <param name="handler">null = the normal network client (tests supply one)</param>
    /// <param name="free">free bytes on a drive; null = not checked (tests)</param>
    /// <param name="engine">injected rather than looked up, so no test needs a
    /// network to know what it asked for</param>
    /// <param name="bundled">
    /// The folder an installer wrote the engine into, beside its own executable,
    /// or <c>null</c>. <see cref="BundledExe"/> looks for the binary inside it.
    /// </param>
    public NanoManager(
        string root,
        TelronexApi? api,
        string? rid = null,
        Uri? engineBase = null,
        HttpMessageHandler? handler = null,
        Func<string, long?>? free = null,
        NanoEngineAsset? engine = null,
        string? bundled = null)
    {
        _engine = engine;
        _bundled = bundled is { Length: > 0 } ? bundled : null;
        Root = root;
        _api = api;
        Rid = rid ?? NanoEngine.CurrentRid();
        _engineBase = engineBase ?? NanoEngine.BaseUri;
        _free = free;
        // The caller keeps ownership of an injected handler; disposing this client leaves it open.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.Timeout = Timeout.InfiniteTimeSpan; // a large model on a slow line is a download, not a hang
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("TelronexNative-nano");

        // A missing or unreadable file leaves the property null, as if nothing had been installed.
        Install = Read(InstallFile, NanoJson.Default.NanoInstall);
        Info = Read(InfoFile, NanoJson.Default.NanoModelInfo);
        Pack = Read(PackFile, NanoJson.Default.OfflinePack);
    }

    public string Root { get; }

    /// <summary>The runtime identifier the engine is fetched for.</summary>
    public string Rid { get; }

    /// <summary>The engine for this machine - a stand-in for the installer's
    /// copy when one was bundled, else the injected or pinned engine.</summary>
    public NanoEngineAsset? Engine => _bundled is null
        ? _engine ?? NanoEngine.For(Rid)
        // The bundled engine matches this build by construction - it was
        // built for that rid - so the asset describes it; `BundledExe` is
        // the check that the file is present, and therefore what defines
        // "the nano is here" when this is set.
        : BundledExe is null ? null : new NanoEngineAsset(Rid ?? "", "", 0, "");

    /// <summary>
    /// The engine the installer put beside the app, found without trusting
    /// any path the caller passes.
    /// </summary>
    public string? BundledExe => _bundled is not null && Directory.Exists(_bundled)
        ? Directory.EnumerateFiles(
            _bundled,
            Rid?.StartsWith("win", StringComparison.Ordinal) == true ? "llama-server.exe" : "llama-server",
            SearchOption.AllDirectories).FirstOrDefault()
        : null;

    private string InstallFile => Path.Combine(Root, "nano.json");
    private string InfoFile => Path.Combine(Root, "model-info.json");
    private string PackFile => Path.Combine(Root, "offline-pack.json");

    /// <summary>One directory per engine release tag.</summary>
    private string EngineDir(string tag) => Path.Combine(Root, "engine", tag);

    private string DownloadsDir => Path.Combine(Root, "dl");

    public NanoInstall? Install { get; private set; }
    public NanoModelInfo? Info { get; private set; }
    public OfflinePack? Pack { get; private set; }

    /// <summary>Raised, on any thread, when anything a caller would show a user has moved.</summary>
    public event Action? Changed;

    /// <summary>The error of the last failed download; cleared when a new one starts.</summary>
    public NanoError LastError { get; private set; }

    /// <summary>Where the downloaded model sits.</summary>
    public string ModelPath => Path.Combine(Root, Install?.ModelFile ?? NanoModelInfo.DefaultFile);

    /// <summary>Where <c>llama-server</c> is - the bundled copy first.</summary>
    public string? ServerPath
    {
        get
        {
            // No install record means no server path, even when a bundled binary is present.
            if (Install is null || Engine is not { } engine) return null;
            var bundled = BundledExe;
            if (bundled is not null) return bundled;
            var dir = EngineDir(Install.EngineTag);
            return Directory.Exists(dir)
                ? Directory.EnumerateFiles(dir, engine.ServerExe, SearchOption.AllDirectories).FirstOrDefault()
                : null;
        }
    }

    /// <summary>Model bytes present and an engine to run them - the precise meaning of "installed".</summary>
    public bool IsUsable
    {
        get
        {
            // Install is read once, so a concurrent Remove cannot change it partway through the
            // check.
            var install = Install;
            return install is not null
                && File.Exists(ModelPath)
                // Not `Length >= bytes`: the size must be exactly the recorded one.
                && new FileInfo(ModelPath).Length == install.ModelBytes
                && ServerPath is not null;
        }
    }

    public NanoStatus Status
    {
        get
        {
            // Read once. The order is: a running download wins, then a usable install, then
            // unavailable, then not downloaded.
            var busy = _downloading;
            if (busy is not null) return busy;
            if (IsUsable)
            {
                return new NanoStatus(UpdateOffered()
                    ? NanoStatusKind.UpdateAvailable
                    : NanoStatusKind.Usable, 0, 0, 0, LastError);
            }
            if (Engine is null || Info is { Available: false })
            {
                return new NanoStatus(NanoStatusKind.Unavailable, 0, 0, 0, LastError);
            }
            // A resumable total from whatever partial download is already on disk.
            (var have, var total) = PartsOnDisk();
            // For example, 230 MB on disk of 830 MB reports progress 0.277 before any download
            // starts.
            return new NanoStatus(NanoStatusKind.NotDownloaded, total > 0 ? have / (double)total : 0, have, total, LastError);
        }
    }

    /// <summary>
    /// The name to show the user - the manifest's own <c>label</c> once they
    /// have gone online, else the name of what is installed, else a name that
    /// is true for every build. Never the raw filename.
    /// </summary>
    public string Label => Info?.Label is { Length: > 0 } label
        ? label
        : Install?.ModelLabel is { Length: > 0 } installed
            ? installed
            : "Gemma 3 1B";

    /// <summary>The total download, shown before the user starts it.</summary>
    public long DownloadBytes => (Info?.Bytes ?? Install?.ModelBytes ?? 0) + (Engine?.Bytes ?? 0);

    /// <summary>
    /// Whether the installed nano is behind: its engine is not the pinned
    /// release, or the manifest offers a model that differs in size, file
    /// name or (when both are known) digest.
    /// </summary>
    private bool UpdateOffered()
    {
        var install = Install;
        if (install is null) return false;
        // Any engine tag other than the pinned one is always offered as an update, whatever the
        // manifest says.
        if (install.EngineTag != "b11886") return true;
        var info = Info;
        // With no model offered there is nothing to update to.
        if (info is not { Available: true } || info.SafeUrl is null) return false;
        return info.Bytes != install.ModelBytes
            || info.SafeFile != install.ModelFile
            || info.SafeSha256 is { } sha && install.ModelSha256 is { } had && had != sha;
    }

    /// <summary>
    /// Bytes of an unfinished download already on disk, against the full total:
    /// the engine (all of it once extracted, else its partial archive) plus the
    /// model's partial file. <c>(0, 0)</c> when no model is offered or nothing
    /// has been fetched yet.
    /// </summary>
    private (long have, long total) PartsOnDisk()
    {
        if (Info is not { Available: true } info || Engine is not { } engine)
        {
            return (0, 0);
        }
        var finalFile = Path.Combine(Root, info.SafeFile);
        // An extracted engine counts in full, otherwise only its partial archive does. For
        // example, engine extracted (30 MB) plus 200 MB of an 800 MB model gives (230, 830).
        long have = (Directory.Exists(EngineDir("b11886"))
                ? engine.Bytes
                : DiskBytes(NanoDownload.PartOf(Path.Combine(DownloadsDir, engine.File))))
            + DiskBytes(NanoDownload.PartOf(finalFile));
        if (have <= 0)
        {
            return (0, 0);
        }
        return (have, info.Bytes + engine.Bytes);
    }

    /// <summary>
    /// Bytes used on disk by everything the nano owns. Swallows the IO race
    /// against a concurrent abort.
    /// </summary>
    public long DiskUsed()
    {
        try
        {
            return Directory.Exists(Root)
                ? Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories)
                    .Sum(f => new FileInfo(f).Length)
                : 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    // --- the online half ----------------------------------------------------

    /// <summary>Fetch the model manifest; offline, the last one stays.</summary>
    public async Task<NanoModelInfo?> RefreshInfoAsync(CancellationToken ct = default)
    {
        if (_api is null) return Info;
        try
        {
            var fresh = await _api.GetAsync(
                "api/app/nano-model", NanoJson.Default.NanoModelInfo, ct).ConfigureAwait(false);
            // Memory first, then disk, then listeners, so a handler of Changed already sees the
            // new manifest.
            Info = fresh;
            Write(InfoFile, fresh, NanoJson.Default.NanoModelInfo);
            Changed?.Invoke();
        }
        catch (Exception e) when (
            e is ApiException or HttpRequestException or TaskCanceledException or JsonException)
        {
            // Offline still has a card - the last manifest it was given.
        }
        return Info;
    }

    /// <summary>
    /// Take the site's offline pack, or keep the last one - an empty answer
    /// changes nothing.
    /// </summary>
    public async Task<bool> RefreshPackAsync(CancellationToken ct = default)
    {
        // The pack is only fetched once the model is usable; until then nothing is asked for.
        if (_api is null || !IsUsable) return false;
        try
        {
            var fresh = await _api.GetAsync(
                "api/app/offline-pack", NanoJson.Default.OfflinePackIn, ct).ConfigureAwait(false);
            // A blank answer keeps the previous pack untouched.
            if (string.IsNullOrWhiteSpace(fresh.Markdown)) return false;
            Pack = new OfflinePack(fresh.Agent?.Name, fresh.Agent?.Lang, fresh.Markdown, fresh.GeneratedAt);
            Write(PackFile, Pack, NanoJson.Default.OfflinePack);
            Changed?.Invoke();
            return true;
        }
        catch (Exception e) when (
            e is ApiException or HttpRequestException or TaskCanceledException or JsonException)
        {
            return false;
        }
    }

    /// <summary>One online check - the model manifest and the offline pack. Never throws.</summary>
    public async Task OnlineAsync(CancellationToken ct = default)
    {
        await RefreshInfoAsync(ct).ConfigureAwait(false);
        await RefreshPackAsync(ct).ConfigureAwait(false);
    }

    // --- downloading --------------------------------------------------------

    public bool IsDownloading => _downloading is not null;

    /// <summary>Stops the transfer; the next <see cref="DownloadAsync"/> starts it again.</summary>
    public void Cancel() => _dl?.Cancel();

    /// <summary>
    /// Fetch what is missing: the model and, if it is not there, the engine.
    /// Raises <see cref="NanoException"/> with an error the UI can show.
    /// </summary>
    public async Task DownloadAsync(CancellationToken ct = default)
    {
        CancellationTokenSource cts;
        using (_lock.EnterScope())
        {
            // A second caller returns at once without waiting; the first call owns the transfer.
            if (_dl is not null) return; // already running; the UI polls Status
            cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _dl = cts;
        }
        LastError = NanoError.None;
        try
        {
            var asset = Engine ?? throw new NanoException(NanoError.Unsupported, "no engine for " + (Rid ?? "this processor"));
            // Shows the download frame before the manifest round trip, so the UI changes at once.
            Report(0, DownloadBytes);

            var info = await RefreshInfoAsync(cts.Token).ConfigureAwait(false);
            if (info is not { Available: true } || info.SafeUrl is not { } url || info.Bytes <= 0)
            {
                throw new NanoException(NanoError.Unsupported, "the server offers no model");
            }
            var modelFile = info.SafeFile;
            var modelDest = Path.Combine(Root, modelFile);

            // Each piece is checked on its own: a model swap keeps the engine,
            // and an unchanged install downloads neither.
            var needEngine = BundledExe is null
                && (!Directory.Exists(EngineDir("b11886"))
                    || !Directory.EnumerateFiles(EngineDir("b11886"), asset.ServerExe, SearchOption.AllDirectories).Any());
            var install = Install;
            // The digest is compared only when the manifest gives one; a missing digest never
            // forces a new download.
            var needModel = install is null
                || install.ModelFile != modelFile
                || install.ModelBytes != info.Bytes
                || !File.Exists(modelDest)
                || new FileInfo(modelDest).Length != info.Bytes
                || (info.SafeSha256 is not null && install.ModelSha256 != info.SafeSha256);

            // The progress total covers only the pieces actually fetched.
            var total = (needEngine ? asset.Bytes : 0) + (needModel ? info.Bytes : 0);
            Directory.CreateDirectory(Root);

            // Free space first: a refused check is better than an engine left
            // orphaned on a disk that is now full. Each part counts only what
            // is already on disk.
            var zip = Path.Combine(DownloadsDir, asset.File);
            // For example, a 50 MB engine with 10 MB already partial, plus an 800 MB model with
            // 300 MB partial, needs 190 + 500 = 690 MB.
            var missing = (needEngine ? asset.Bytes * 4 - DiskBytes(NanoDownload.PartOf(zip)) : 0)
                + (needModel ? info.Bytes - DiskBytes(NanoDownload.PartOf(modelDest)) : 0);
            NanoDownload.EnsureSpace(Root, missing, _free);

            // Stop any server before the engine is replaced under it - on
            // Windows a running exe cannot be overwritten at all.
            StopServer();

            if (needEngine)
            {
                // A loopback mirror (TELRONEX_NANO_BASE) serves its own build: the pinned size and digest are upstream's.
                var mirror = _engine is null && _engineBase != new Uri(NanoEngine.DefaultBase);
                await NanoDownload.FetchAsync(
                    _http, NanoEngine.UrlOf(asset, _engineBase), zip, mirror ? 0 : asset.Bytes, mirror ? null : asset.Sha256,
                    done => Report(done, total), cts.Token, _free).ConfigureAwait(false);
                await ExtractAsync(asset, zip, cts.Token).ConfigureAwait(false);
            }

            if (needModel)
            {
                await NanoDownload.FetchAsync(
                    _http, url, modelDest, info.Bytes, info.SafeSha256,
                    done => Report((needEngine ? asset.Bytes : 0) + done, total), cts.Token, _free).ConfigureAwait(false);
            }

            // A new install retires the previous model file - two models
            // never sit in the same directory.
            var previous = Install;

            // The record is written only after every fetch has succeeded, so a failed download
            // leaves the previous record in place.
            Install = new NanoInstall
            {
                ModelFile = modelFile,
                ModelBytes = info.Bytes,
                ModelUrl = url.ToString(),
                ModelSha256 = info.SafeSha256,
                ModelLabel = info.Label,
                EngineTag = "b11886",
                EngineRid = asset.Rid,
                At = DateTime.UtcNow,
            };
            Write(InstallFile, Install, NanoJson.Default.NanoInstall);

            // A model with the same file name was just overwritten, so only a renamed model leaves
            // a stale file behind.
            if (previous is not null && previous.ModelFile != modelFile)
            {
                TryDelete(Path.Combine(Root, previous.ModelFile));
            }

            // Foreign engines and the download dir only once everything is in
            // place - a failed fetch wasted nothing that mattered.
            if (Directory.Exists(Path.Combine(Root, "engine")))
            {
                foreach (var other in Directory.GetDirectories(Path.Combine(Root, "engine")))
                {
                    if (Path.GetFileName(other) != "b11886") TryDeleteDir(other);
                }
            }
            TryDeleteDir(DownloadsDir);
        }
        catch (NanoException e)
        {
            LastError = e.Error;
            throw;
        }
        catch (OperationCanceledException)
        {
            // LastError stays None, so the UI does not show a cancel as an error.
            throw; // a deliberate abort is not a failure to show
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // File-system and archive failures all surface as NanoError.Local.
            LastError = NanoError.Local;
            throw new NanoException(NanoError.Local, e.Message);
        }
        finally
        {
            // The busy state is cleared under the lock, and Changed fires after it, so listeners
            // see the final Status, not Downloading.
            using (_lock.EnterScope())
            {
                _dl = null;
                _downloading = null;
            }
            cts.Dispose();
            Changed?.Invoke();
        }

        // Reached only when the download succeeded; it uses the caller's token, since cts is
        // disposed by now.
        await RefreshPackAsync(ct).ConfigureAwait(false);
    }

    private void Report(long done, long total)
    {
        // Progress is clamped to 0..1, and a zero total shows 0 rather than dividing by zero.
        _downloading = new NanoStatus(
            NanoStatusKind.Downloading,
            total > 0 ? Math.Clamp(done / (double)total, 0, 1) : 0,
            done, total, NanoError.None);
        Changed?.Invoke();
    }

    private async Task ExtractAsync(NanoEngineAsset asset, string archive, CancellationToken ct)
    {
        var dest = EngineDir("b11886");
        // Extraction goes to a sibling .tmp folder and is moved into place only once complete, so
        // the tag folder never holds a half-unpacked engine.
        var tmp = dest + ".tmp";
        TryDeleteDir(tmp);
        Directory.CreateDirectory(tmp);

        if (asset.IsZip)
        {
            await System.IO.Compression.ZipFile.ExtractToDirectoryAsync(archive, tmp, true, ct).ConfigureAwait(false);
        }
        else
        {
            await using var file = File.OpenRead(archive);
            await using var gz = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Decompress);
            // The upstream tarball can nest the files one directory in.
            await System.Formats.Tar.TarFile.ExtractToDirectoryAsync(gz, tmp, true, ct).ConfigureAwait(false);
        }

        // The search is recursive because the archive may nest the binary one directory down.
        var exe = Directory.EnumerateFiles(tmp, asset.ServerExe, SearchOption.AllDirectories).FirstOrDefault()
            ?? throw new NanoException(NanoError.Local, asset.ServerExe + " is not in " + asset.File);

        if (!OperatingSystem.IsWindows())
        {
            // The user execute and read bits are added so the binary can be started.
            File.SetUnixFileMode(exe, File.GetUnixFileMode(exe)
                | UnixFileMode.UserExecute | UnixFileMode.UserRead);
        }

        TryDeleteDir(dest);
        Directory.Move(tmp, dest);
        TryDelete(archive); // hundreds of MB the model no longer needs
    }

    /// <summary>
    /// Everything the nano owns, off the disk - the model, the engine,
    /// the install record, the offline pack.
    /// </summary>
    public void Remove()
    {
        // The transfer and the server are stopped first so no file is still held open when it is
        // deleted.
        Cancel();
        StopServer();
        Install = null;
        Pack = null;
        LastError = NanoError.None;
        TryDelete(InstallFile);
        TryDelete(PackFile);
        TryDeleteDir(Path.Combine(Root, "engine"));
        TryDeleteDir(DownloadsDir);
        if (Directory.Exists(Root))
        {
            // Only top-level .gguf and .part files go. model-info.json stays, so the manifest
            // survives a removal.
            foreach (var f in Directory.EnumerateFiles(Root).Where(
                f => f.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase)
                  || f.EndsWith(".part", StringComparison.OrdinalIgnoreCase)))
            {
                TryDelete(f);
            }
        }
        Changed?.Invoke();
    }

    // --- the server ---------------------------------------------------------

    /// <summary>Start the nano's server, or return the one already held.</summary>
    public async Task<NanoServer> ServerAsync(CancellationToken ct = default)
    {
        NanoServer server;
        using (_lock.EnterScope())
        {
            // Missing - or only half present - is the same answer as absent.
            if (!IsUsable || ServerPath is not { } server_exe)
            {
                throw new NanoException(NanoError.Unsupported, "the nano is not on this PC");
            }
            // There is one server per manager, reused while held.
            _server ??= new NanoServer(server_exe, ModelPath, Path.Combine(Root, "engine.pid"));
            server = _server;
        }
        // Awaited outside the lock, since loading can take up to StartTimeout.
        await server.EnsureAsync(ct).ConfigureAwait(false);
        return server;
    }

    public void StopServer()
    {
        NanoServer? s;
        using (_lock.EnterScope())
        {
            // Swapped out under the lock and disposed outside it, because killing the process may
            // block for seconds.
            s = _server;
            _server = null;
        }
        s?.Dispose();
    }

    public void Dispose()
    {
        Cancel();
        StopServer(); // the model process must not outlive the manager
        _http.Dispose();
    }

    // --- small helpers ------------------------------------------------------

    private static T? Read<T>(string file, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type) where T : class
    {
        try
        {
            return !File.Exists(file) ? null : JsonSerializer.Deserialize(File.ReadAllText(file), type);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return null; // a damaged copy is reloadable, never fatal
        }
    }

    private void Write<T>(string file, T value, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type)
    {
        try
        {
            Directory.CreateDirectory(Root);
            // The data is written to a .tmp file and then moved over the target, so a reader never
            // sees half-written JSON.
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, type));
            File.Move(tmp, file, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A status cache that cannot be written is never a crash - the
            // download itself is what matters.
        }
    }

    private static void TryDelete(string f)
    {
        try { if (File.Exists(f)) File.Delete(f); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDeleteDir(string d)
    {
        try { if (Directory.Exists(d)) Directory.Delete(d, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// A missing file counts as 0 bytes.
    /// </summary>
    internal static long DiskBytes(string f) => File.Exists(f) ? new FileInfo(f).Length : 0;
}
