using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Telronex.Core.Nano;

/// <summary>
///     Descarga con reanudación y verificación. Se pica en partes y se deja hecho el <c>.part</c>
///     a trozos: un corte de Wi-Fi de doscientos megas no obliga a bajar doscientos megas desde
///     cero, y el hash del trocito que falta no se estropea porque siga creciendo dentro del
///     mismo fichero.
/// </summary>
/// <remarks>
///     No conoce a la consola: informa con un delegado y decide con excepciones.
/// </remarks>
public static class NanoDownload
{
    /// <summary>
    ///     Colchón que se reserva además del tamaño del fichero, para no acabar con el disco a
    ///     reventar.
    /// </summary>
    public const long DiskMargin = 200L * 1024 * 1024;

    /// <summary>Intentos rápidos antes de rendirse con un cuelgue del reparto.</summary>
    public const int Attempts = 4;

    /// <summary>El nombre temporal donde se va guardando lo que se lleva.</summary>
    public static string PartOf(string dest)
    {
        return dest + ".part";
    }

    /// <summary>La huella tal como viene en los ficheros, o nada si no parece una huella.</summary>
    public static string? CleanSha(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        s = s.Trim();
        if (s.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
        {
            s = s[7..];
        }

        // The prefix is dropped and the hex lowercased so the ordinal comparison with the output
        // of Sha256Async matches; anything that isn't 64 hex digits counts as no hash, and the
        // check is then skipped.
        return s.Length is 64 && s.All(Uri.IsHexDigit) ? s.ToLowerInvariant() : null;
    }

    /// <summary>El espacio libre en el disco de la carpeta, o nada si no se puede saber.</summary>
    public static long? FreeSpace(string folder)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Avisa del hueco que no cabe <i>antes</i> de empezar, en vez de reventarlo a mitades.</summary>
    public static void EnsureSpace(string folder, long bytes, Func<string, long?>? free = null)
    {
        if (bytes <= 0)
        {
            return;
        }

        var left = (free ?? FreeSpace)(folder);
        // When the free space can't be known, the download goes ahead. Example: 1,000 bytes to
        // fetch needs 1,000 + 209,715,200 free.
        if (left is { } space && space < bytes + DiskMargin)
        {
            throw new NanoException(NanoError.Disk, $"needs {bytes + DiskMargin} bytes, {space} free");
        }
    }

    /// <summary>La huella SHA-256 de un fichero, en hexadecimal en minúsculas.</summary>
    public static async Task<string> Sha256Async(string file, CancellationToken ct)
    {
        await using var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // Lowercase to match what CleanSha returns.
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(s, ct).ConfigureAwait(false));
    }

    /// <summary>
    ///     Deja en <paramref name="dest" /> el fichero de <paramref name="url" />. Primero en
    ///     <c>dest + .part</c>, y el paso a limpio es un <c>move</c>, que sobre el mismo disco es
    ///     prácticamente instantáneo: nadie ve nunca un fichero a medias en su sitio.
    /// </summary>
    /// <param name="http">
    ///     Un cliente sin tiempo límite, porque el fichero es grande: el tiempo lo pone la
    ///     velocidad.
    /// </param>
    /// <param name="expectedBytes">
    ///     Tamaño fijado, o <c>0</c> si no se sabe, que entonces manda el de la respuesta. Se
    ///     comprueba siempre que se conozca.
    /// </param>
    /// <param name="progress">Los bytes que esta propia bajada lleva hechos.</param>
    public static async Task FetchAsync(HttpClient http, Uri url, string dest, long expectedBytes, string? sha256,
        Action<long>? progress, CancellationToken ct, Func<string, long?>? free = null)
    {
        sha256 = CleanSha(sha256);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dest))!);
        var part = PartOf(dest);

        // Only Network errors are retried, up to Attempts tries in total, waiting 400, 800 and
        // 1200 ms between them. Any other error, or the last one, escapes the loop.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await OnceAsync(http, url, part, expectedBytes, progress, ct, free).ConfigureAwait(false);
                break;
            }
            catch (NanoException ex) when (ex.Error is NanoError.Network && attempt < Attempts && !ct.IsCancellationRequested)
            {
                // El `.part` se queda donde está y la próxima vuelta sigue desde aquí.
                await Task.Delay(TimeSpan.FromMilliseconds(400L * attempt), ct).ConfigureAwait(false);
            }
        }

        // The size is checked again here because an earlier run may have left a complete `.part`
        // that OnceAsync returned without touching.
        var have = new FileInfo(part).Length;
        if (expectedBytes > 0 && have != expectedBytes)
        {
            // Deleting it means the next call starts from zero instead of resuming a bad file.
            File.Delete(part);
            throw new NanoException(NanoError.Size, $"{Path.GetFileName(dest)}: {have} bytes, {expectedBytes} expected");
        }

        if (sha256 is not null)
        {
            var got = await Sha256Async(part, ct).ConfigureAwait(false);
            if (got != sha256)
            {
                File.Delete(part);
                throw new NanoException(NanoError.Hash, $"{Path.GetFileName(dest)}: sha256 {got}, {sha256} expected");
            }
        }

        // Pisando sin más lo que hubiera.
        File.Move(part, dest, true);
    }

    /// <summary>Un intento: pica hasta el final y, si se cortara por el camino, se queda a mitades.</summary>
    private static async Task OnceAsync(HttpClient http, Uri url, string part, long expected,
        Action<long>? progress, CancellationToken ct, Func<string, long?>? free)
    {
        var had = File.Exists(part) ? new FileInfo(part).Length : 0L;
        // A `.part` longer than the expected size can't be a prefix of it, so the download starts
        // over. This also clears the overflow left by the "more than" error further down.
        if (expected > 0 && had > expected)
        {
            File.Delete(part);
            had = 0;
        }

        // Si ya está entero no hay nada que bajar; si no, se pide hueco para lo que falta.
        if (expected > 0 && had == expected)
        {
            return;
        }

        // With the size unknown this asks for 0 bytes and returns at once; the check happens
        // later, once Content-Length is known.
        EnsureSpace(Path.GetDirectoryName(Path.GetFullPath(part))!, expected > 0 ? expected - had : 0, free);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (had > 0)
        {
            request.Headers.Range = new RangeHeaderValue(had, null);
        }

        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new NanoException(NanoError.Network, ex.Message);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new NanoException(NanoError.Network, ex.Message);
        }

        // Declared here and not in the try, so that the response is disposed on every exit path
        // below.
        using var held = response;

        if (response.StatusCode is System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // The leftover is thrown away and Network is thrown so that the next attempt asks for
            // the whole file.
            File.Delete(part);
            throw new NanoException(NanoError.Network, "range not satisfiable, starting again");
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new NanoException(NanoError.Http, $"{url} -> {(int)response.StatusCode}");
        }

        // Solo se continúa si el servidor entiende el `Range` Y lo que ofrece es exactamente el
        // resto que le falta al fichero: con cualquier desacuerdo se empieza en blanco.
        var append = false;
        // A 206 is only taken when a range was asked for. A 200 carries the whole body, so the
        // file is rewritten from the start (Create instead of Append).
        if (response.StatusCode is System.Net.HttpStatusCode.PartialContent && had > 0)
        {
            var range = response.Content.Headers.ContentRange;
            if (range?.From != had || expected > 0 && range.Length is { } total && total != expected)
            {
                File.Delete(part);
                throw new NanoException(NanoError.Network, "range answer for another file, starting again");
            }

            append = true;
        }
        else
        {
            had = 0;
        }

        // Lo que pide este trozo que aún no se sabía: el fichero entero en el primero de los
        // intentos, lo que quede por llegar en los siguientes.
        if (expected <= 0 && response.Content.Headers.ContentLength is { } want)
        {
            EnsureSpace(Path.GetDirectoryName(Path.GetFullPath(part))!, want, free);
        }

        // A mismatch here is a Size error, so it isn't retried and the `.part` is kept.
        if (expected > 0 && response.Content.Headers.ContentLength is { } left && had + left != expected)
        {
            throw new NanoException(NanoError.Size,
                $"the server offers {had + left} bytes, {expected} expected");
        }

        // Un disco que se llena a mitad hay que distinguirlo del corte de la red para no
        // reintentarlo a ciegas ni para avisar igual.
        await using (var file = new FileStream(part, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 1048576, FileOptions.Asynchronous))
        {
            try
            {
                await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                var buffer = new byte[1048576];
                // Starting at `had` makes the progress report the whole file, not just this
                // response.
                var done = had;
                progress?.Invoke(done);
                var tick = Environment.TickCount64;
                while (true)
                {
                    var got = await body.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
                    if (got is 0)
                    {
                        break;
                    }

                    await file.WriteAsync(buffer.AsMemory(0, got), ct).ConfigureAwait(false);
                    done += got;
                    if (expected > 0 && done > expected)
                    {
                        throw new NanoException(NanoError.Size, $"more than {expected} bytes");
                    }

                    // At most one report every 200 ms, plus one at the start and one at the end.
                    if (Environment.TickCount64 - tick > 200)
                    {
                        tick = Environment.TickCount64;
                        progress?.Invoke(done);
                    }
                }

                progress?.Invoke(done);
                // With the size unknown, a body cut short isn't detected here.
                if (expected > 0 && done < expected)
                {
                    // A mitad: el reparto cortó antes de tiempo y el `.part` se queda donde está.
                    throw new NanoException(NanoError.Network, $"cut at {done} of {expected}");
                }
            }
            catch (HttpRequestException ex)
            {
                throw new NanoException(NanoError.Network, ex.Message);
            }
            catch (IOException ex) when (ex.HResult is unchecked((int)0x80070070) or unchecked((int)0x80070027) or 28) // ENOSPC
            {
                throw new NanoException(NanoError.Disk, ex.Message);
            }
            catch (IOException ex) when (ex is not FileNotFoundException and not DirectoryNotFoundException && !ct.IsCancellationRequested)
            {
                throw new NanoException(NanoError.Network, ex.Message);
            }
        }
    }
}
