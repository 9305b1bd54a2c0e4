/*
 * Captures and plays 16-bit mono PCM by running external command-line audio tools through pipes,
 * trying candidate commands in order until one starts. StartAsync launches a recorder and hands
 * its output to ReadMic on a pool thread, which delivers fixed 20 ms frames to the callback.
 * PlayPcm keeps one player process per sample rate, writes chunks into its stdin and tracks when
 * the queued sound ends. MP3 playback goes through a GTK media object created on the main loop and
 * completes a task when it ends or fails. Dispose sets the flag that ends microphone reading and
 * aborts a pending start.
 */
using System.Diagnostics;
using Gtk;
using Telronex.Core.Voice;

namespace Telronex.Desk;

/// <summary>
/// Zvuk govornog kanala na Linuxu preko PipeWire/PulseAudio alata
/// (a kad ih nema, arecord/aplay); MP3 se pušta preko GTK-a.
/// </summary>
internal sealed class VoiceAudio : IVoiceOutput, IDisposable
{
    /// <summary>
    /// Serializes PlayPcm and Clear around the player process, its rate and its end time.
    /// </summary>
    private readonly object _lock = new();
    private Process? _mic;
    private Process? _player;
    private int _playerRate;
    // Do kad pušteni PCM još zvuči.
    private DateTime _until = DateTime.MinValue;
    private MediaFile? _mp3; // ugrađen dekoder, bez spoljnog alata
    private TaskCompletionSource? _mp3Done;
    private bool _disposed;

    // 16 kHz mono S16.
    private static readonly string[][] Recorders =
    {
        ["pw-record", "--rate", "16000", "--channels", "1", "--format", "s16", "-"],
        ["parec", "--rate=16000", "--channels=1", "--format=s16le", "--latency-msec=40"],
        ["arecord", "-q", "-f", "S16_LE", "-r", "16000", "-c", "1", "-t", "raw"],
    };

    /// <summary>
    /// These use the same fallback order as Recorders, but each reads raw samples from stdin at the
    /// given rate. Invariant culture keeps the number free of culture-specific formatting.
    /// </summary>
    private static string[][] Players(int rate) =>
    [
        ["pw-play", "--rate", rate.ToString(System.Globalization.CultureInfo.InvariantCulture),
         "--channels", "1", "--format", "s16", "-"],
        ["pacat", "--playback", $"--rate={rate}", "--channels=1",
         "--format=s16le", "--latency-msec=60"],
        ["aplay", "-q", "-f", "S16_LE", "-r", rate.ToString(System.Globalization.CultureInfo.InvariantCulture),
         "-c", "1", "-t", "raw"],
    ];

    /// <summary>
    /// Pokreće alat sa preusmerenim ulazom ili izlazom; null kad alata nema.
    /// </summary>
    private static Process? Spawn(string[] cmd, bool input)
    {
        try
        {
            var si = new ProcessStartInfo(cmd[0])
            {
                RedirectStandardOutput = !input,
                RedirectStandardInput = input,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // ArgumentList passes each element as one argument, so device names with spaces need
            // no quoting.
            foreach (var a in cmd[1..]) si.ArgumentList.Add(a);
            var p = Process.Start(si);
            if (p is null)
                return null;
            // Stderr is drained and discarded so a tool that writes a lot there cannot fill that
            // pipe and stall.
            p.ErrorDataReceived += (_, _) => { };
            p.BeginErrorReadLine();
            return p;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null; // alata nema: prelazi se na sledeći
        }
    }

    public async Task<bool> StartAsync(Action<short[]> onMic, string? micId = null)
    {
        // With a chosen mic, targeted variants come first: pw-record gets --target and the id
        // inserted right after the program name, and parec gets --device=id appended. The
        // untargeted list follows as a fallback if neither accepts the device.
        List<string[]> recorders = micId is null
            ? [.. Recorders]
            : [
                [.. Recorders[0][..1], "--target", micId, .. Recorders[0][1..]],
                [.. Recorders[1], $"--device={micId}"],
                .. Recorders,
            ];
        foreach (var cmd in recorders)
        {
            var p = Spawn(cmd, false);
            if (p is null)
                continue;
            // Alat može da padne ubrzo posle pokretanja; tada se prelazi na sledeći.
            await Task.Delay(400);
            if (_disposed) { Kill(ref p); return false; }   // ended while it started: the microphone is let go
            if (p.HasExited)
            {
                p.Dispose();
                continue;
            }
            _mic = p;
            // The reader runs on a pool thread because its reads block until a full frame arrives.
            _ = Task.Run(() => ReadMic(p, onMic));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Ulazni izvori po pactl-u (PipeWire/PulseAudio); bez pactl-a lista je prazna.
    /// Monitor (snimak zvuka sa zvučnika) nije mikrofon.
    /// </summary>
    public static async Task<(List<(string Id, string Label)> Mics, string? Default)> MicsAsync()
    {
        var mics = new List<(string, string)>();
        string? id = null;
        // With LC_ALL=C set in PactlAsync, the field labels are in English. Each Name line is
        // remembered and paired with the next Description line, then cleared so a stray
        // Description is ignored. The offsets 6 and 13 are the lengths of the two prefixes.
        foreach (var line in (await PactlAsync("list", "sources")).Split('\n'))
        {
            var t = line.Trim();
            if (t.StartsWith("Name: ", StringComparison.Ordinal))
            {
                id = t[6..].Trim();
                continue;
            }
            if (!t.StartsWith("Description: ", StringComparison.Ordinal) || id is null)
                continue;
            var label = t[13..].Trim();
            if (!id.EndsWith(".monitor", StringComparison.Ordinal))
                mics.Add(new ValueTuple<string, string>(id, label));
            id = null;
        }
        // When get-default-source yields nothing, the Default Source line of pactl info is used
        // instead, and an empty result becomes null.
        var def = (await PactlAsync("get-default-source")).Trim();
        if (def.Length == 0)
            foreach (var line in (await PactlAsync("info")).Split('\n'))
                if (line.StartsWith("Default Source: ", StringComparison.Ordinal))
                    def = line[16..].Trim();
        return new ValueTuple<List<(string, string)>, string?>(mics, def.Length == 0 ? null : def);
    }

    private static async Task<string> PactlAsync(params string[] args)
    {
        try
        {
            var si = new ProcessStartInfo("pactl")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            si.Environment["LC_ALL"] = "C";
            foreach (var a in args) si.ArgumentList.Add(a);
            using var p = Process.Start(si);
            if (p is null)
                return "";
            var output = await p.StandardOutput.ReadToEndAsync();
            await p.WaitForExitAsync();
            // A nonzero exit yields an empty string, so callers treat a failed command like a
            // missing tool.
            return p.ExitCode == 0 ? output : "";
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return ""; // nema pactl-a
        }
    }

    private void ReadMic(Process p, Action<short[]> onMic)
    {
        // Paketi od 20 ms (320 odbiraka, 640 bajtova).
        var s = p.StandardOutput.BaseStream;
        var buf = new byte[640];
        try
        {
            while (!_disposed)
            {
                int got = 0;
                while (got < buf.Length)
                {
                    // The loop runs until exactly 640 bytes are collected, since a pipe read may
                    // return fewer. At end of stream the method returns and a partial frame is
                    // dropped.
                    int n = s.Read(buf, got, buf.Length - got);
                    if (n <= 0)
                        return;
                    got += n;
                }
                var pcm = new short[got / 2];
                Buffer.BlockCopy(buf, 0, pcm, 0, got);
                onMic(pcm);
            }
        }
        catch (IOException)
        {
        }
    }

    public void PlayPcm(byte[] pcm, int rate)
    {
        lock (_lock)
        {
            // A new player is needed when none exists, the old one exited, or the rate changed,
            // because each tool is started for one fixed rate.
            if (_player is null || _player.HasExited || _playerRate != rate)
            {
                Kill(ref _player);
                foreach (var r in Players(rate))
                {
                    _player = Spawn(r, true);
                    if (_player is not null)
                        break;
                }
                // The rate is stored even when no tool started, and the next call still retries
                // because _player stays null.
                _playerRate = rate;
            }
            if (_player is null)
                return;
            try
            {
                _player.StandardInput.BaseStream.Write(pcm);
                _player.StandardInput.BaseStream.Flush();
            }
            catch (IOException)
            {
                Kill(ref _player); // pukao izlaz se gasi, sledeći poziv ga otvara iznova
                return;
            }
            // The end time moves forward by the chunk's duration, counting from the old end if
            // sound is still queued. For example, 32000 bytes at 16000 Hz are 16000 samples, which
            // adds 1.0 s.
            _until = (_until > DateTime.Now ? _until : DateTime.Now)
                .AddSeconds(pcm.Length / 2.0 / rate);
        }
    }

    private static void Kill(ref Process? p)
    {
        try
        {
            // Killing is skipped for a process that has exited, and an InvalidOperationException
            // from one that cannot be queried is ignored. The reference is disposed and set to
            // null in every case.
            if (p is { HasExited: false })
                p.Kill();
        }
        catch (InvalidOperationException)
        {
        }
        p?.Dispose();
        p = null;
    }

    /// <summary>Prekida puštanje PCM-a i MP3-a.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            Kill(ref _player);
            _until = DateTime.MinValue;
        }
        // The media object is stopped on the GTK main loop, and returning false makes the idle
        // callback run only once.
        GLib.Functions.IdleAdd(0, () =>
        {
            _mp3?.SetPlaying(false);
            return false;
        });
        // Completing the MP3 task releases a caller waiting in PlayMp3Async.
        _mp3Done?.TrySetResult();
    }

    public bool Playing =>
        DateTime.Now < _until.AddMilliseconds(150) || _mp3Done?.Task.IsCompleted == false;

    public async Task PlayMp3Async(byte[] mp3, CancellationToken ct)
    {
        var done = new TaskCompletionSource();
        // This replaces any earlier completion source, so Clear and Playing refer to the latest
        // MP3.
        _mp3Done = done;
        GLib.Functions.IdleAdd(0, () =>
        {
            var m = AudioFiles.Media(mp3, ".mp3");
            _mp3 = m;
            m.OnNotify += (_, e) =>
            {
                if ((e.Pspec.GetName() == "ended" && m.GetEnded())
                    || (e.Pspec.GetName() == "error" && m.GetError() is not null))
                    done.TrySetResult();
            };
            m.Play();
            return false;
        });
        // Cancellation goes through Clear, which completes this task so the await returns instead
        // of hanging.
        using (ct.Register(() => Clear()))
        {
            await done.Task;
        }
    }

    public void Dispose()
    {
        // The flag is set first so that ReadMic's loop and a StartAsync still in its startup delay
        // see it. Killing the recorder then ends the blocked read.
        _disposed = true;
        Clear();
        Kill(ref _mic);
    }
}
