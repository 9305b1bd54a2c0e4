using System.Runtime.InteropServices;

namespace Telronex.Core.Nano;

/// <summary>
///     Un paquete del servidor <c>llama-server</c> para una plataforma: el fichero, su tamaño y
///     su huella.
/// </summary>
public sealed record NanoEngineAsset(string Rid, string File, long Bytes, string Sha256)
{
    /// <summary>El ejecutable dentro del conjunto, con su extensión.</summary>
    public string ServerExe => Rid.StartsWith("win", StringComparison.Ordinal) ? "llama-server.exe" : "llama-server";

    /// <summary>Comprimido en <c>.zip</c>; si no, el tarball.</summary>
    public bool IsZip => File.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
///     Qué plataformas tienen motor y dónde está el paquete de cada una de ellas.
/// </summary>
public static class NanoEngine
{
    /// <summary>La compilación del servidor que se reparte.</summary>
    public const string Tag = "b11886";

    /// <summary>De dónde sale todo. Se puede apuntar a otro sitio con <c>TELRONEX_NANO_BASE</c>.</summary>
    public const string DefaultBase = "https://app.nano-mirror.example/static/downloads/nano/";

    /// <summary>La plataforma en la que corre esto, o nada si no hay compilación de esa arquitectura.</summary>
    public static string? CurrentRid()
    {
        // This is the operating system's architecture, not the process's: an x64 process on Arm64
        // gets the arm64 package. Any other architecture has no engine.
        var arch = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            _ => null,
        };
        if (arch is null)
        {
            return null;
        }

        if (OperatingSystem.IsWindows())
        {
            return "win-" + arch;
        }

        if (OperatingSystem.IsLinux())
        {
            return "linux-" + arch;
        }

        if (OperatingSystem.IsMacOS())
        {
            return "osx-" + arch;
        }

        return null;
    }

    /// <summary>
    /// Null when there is no package for that platform.
    /// </summary>
    public static NanoEngineAsset? For(string rid) =>
        All.FirstOrDefault(a => a.Rid == rid);

    /// <summary>
    ///     Otro sitio desde el que sacar el motor (<c>TELRONEX_NANO_BASE</c>, una URL con barra al
    ///     final). No se acepta nada que no sea una dirección que apunte a este ordenador: lo que
    ///     se baja de ahí se ejecuta, y la variable de entorno es exactamente lo que no se protege.
    /// </summary>
    public static Uri? Override(string? v)
    {
        if (string.IsNullOrWhiteSpace(v))
        {
            return null;
        }

        if (!v.EndsWith('/'))
        {
            v += "/";
        }

        // Anything not loopback or not http/https gives null, and BaseUri then falls back to
        // DefaultBase.
        return Uri.TryCreate(v, UriKind.Absolute, out var uri) && uri.IsLoopback &&
               uri.Scheme is "http" or "https"
            ? uri
            : null;
    }

    /// <summary>La dirección de un fichero, con <paramref name="baseUri" /> ya resuelto.</summary>
    public static Uri UrlOf(NanoEngineAsset a, Uri? baseUri = null) => new(baseUri ?? BaseUri, a.File);

    /// <summary>
    /// Each file name carries the same build as Tag; changing Tag means changing the names, sizes
    /// and hashes with it.
    /// </summary>
    public static readonly IReadOnlyList<NanoEngineAsset> All =
    [
        new("win-x64", "llama-b11886-bin-win-cpu-x64.zip", 24219343,
            "65fa1ba898730a1566a0b85bc231d4675900adc50b61c7f9ddebd674916af1d1"),
        new("win-arm64", "llama-b11886-bin-win-cpu-arm64.zip", 12836794,
            "503e8a941d45164152c39bb799f8b9809c14191303687980219a4d04d0113ded"),
        new("linux-x64", "llama-b11886-bin-ubuntu-x64.tar.gz", 22494106,
            "8b724c7f85b4380818280d12368c49f801d264c8952bb2a5a1e34f49ee18935f"),
        new("linux-arm64", "llama-b11886-bin-ubuntu-arm64.tar.gz", 18214097,
            "ac7d1ef35e01de984683bcbcc15c3f5b201f63c4681ba71f3cb06ac46199ab1c"),
        new("osx-arm64", "llama-b11886-bin-macos-arm64.tar.gz", 16287859,
            "8462aa023a0d4da27c4c160eb58d61cdfd345579eeaa87ecf3c55f676c2ed32c"),
        new("osx-x64", "llama-b11886-bin-macos-x64.tar.gz", 12023763,
            "27b5e6a7bec812ccf9b6cc5ffa0e612e378c569df25f64ddb829ab7a28b87cdb"),
    ];

    /// <summary>
    /// Read once when the class is initialised; later changes to the variable have no effect.
    /// </summary>
    public static Uri BaseUri { get; } = Override(Environment.GetEnvironmentVariable("TELRONEX_NANO_BASE")) ?? new Uri(DefaultBase);
}
