/*
 * Captures microphone audio and plays speech by running external command-line audio tools as child
 * processes, and plays MP3 clips through a GTK media file. StartAsync tries each recorder in turn
 * and keeps the first one still running after a short wait. A background task then reads that
 * recorder's stdout into fixed-size frames for the callback. PlayPcm keeps one player process per
 * sample rate, writes raw bytes to its stdin and pushes forward an estimated end time that Playing
 * checks. Clear and Dispose stop playback, and MP3 objects are touched only from GLib idle
 * callbacks.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Gio;
using Gtk;
using GObject;
using GTask = System.Threading.Tasks.Task;
using Telronex.Core.Voice;

namespace Telronex.Linux;

/// Mic and speaker plumbing for the voice agent. Everything rides on the
/// standard CLI tools Linux ships (PipeWire, PulseAudio or ALSA side).
internal sealed class VoiceAudio : IVoiceOutput, IDisposable
{
    /// <summary>
    /// Each recorder writes 16 kHz mono 16-bit raw samples to stdout; array order sets which tool
    /// is tried first.
    /// </summary>
    private static readonly string[][] Recorders =
    [
        ["pw-record", "--rate", "16000", "--channels", "1", "--format", "s16", "-"],
        ["parec", "--rate=16000", "--channels=1", "--format=s16le", "--latency-msec=40"],
        ["arecord", "-q", "-f", "S16_LE", "-r", "16000", "-c", "1", "-t", "raw"],
    ];
    /// <summary>
    /// Player commands for one sample rate, tried in order until one starts.
    /// </summary>
    private static string[][] Players(int rate) =>
    [
        ["pw-play", "--rate", rate.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--channels", "1", "--format", "s16", "-"],
        ["pacat", "--playback", $"--rate={rate}", "--channels=1", "--format=s16le", "--latency-msec=60"],
        ["aplay", "-q", "-f", "S16_LE", "-r", rate.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "-c", "1", "-t", "raw"],
    ];

    private Process? _mic;
    private Process? _player;
    private int _playerRate;
    /// <summary>
    /// Estimated time at which all queued PCM finishes playing; MinValue means nothing is queued.
    /// </summary>
    private DateTime _until = DateTime.MinValue;
    private MediaFile? _mp3;
    private System.Threading.Tasks.TaskCompletionSource? _mp3Done;
    private readonly object _lock = new();
    private bool _disposed;

    /// <summary>
    /// Returns null when the executable cannot be launched, so callers move on to the next tool.
    /// Stderr is drained with an empty handler so a full stderr pipe cannot stall the child.
    /// </summary>
    private static Process? Spawn(string[] cmd, bool input)
    {
        try
        {
            var psi = new ProcessStartInfo(cmd[0])
            {
                RedirectStandardOutput = !input,
                RedirectStandardInput = input,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var a in cmd[1..])
                psi.ArgumentList.Add(a);
            var p = Process.Start(psi);
            if (p is null)
                return null;
            p.ErrorDataReceived += (_, _) => { };
            p.BeginErrorReadLine();
            return p;
        }
        catch (System.ComponentModel.Win32Exception)
        { return null; }
    }

    public async System.Threading.Tasks.Task<bool> StartAsync(Action<short[]> onMic)
    {
        foreach (var probe in Recorders)
        {
            var p = Spawn(probe, false);
            if (p is null)
                continue;
            await GTask.Delay(400);      // missing tool exits straight away
            // A tool that has exited within 400 ms is treated as unavailable.
            if (p.HasExited)
            {
                p.Dispose();
                continue;
            }
            _mic = p;
            _ = GTask.Run(() => ReadMic(p, onMic));
            return true;
        }
        return false;
    }

    /// 20 ms frames.
    private void ReadMic(Process p, Action<short[]> onMic)
    {
        var src = p.StandardOutput.BaseStream;
        // 640 bytes hold 320 samples, which is 20 ms at 16000 Hz mono.
        var raw = new byte[640];
        try
        {
            while (!_disposed)
            {
                var got = 0;
                // Read may return a partial chunk, so keep reading until the frame is full; end of
                // stream stops the reader.
                while (got < raw.Length)
                {
                    var n = src.Read(raw, got, raw.Length - got);
                    if (n <= 0)
                        return;
                    got += n;
                }

                var pcm = new short[got / 2];
                Buffer.BlockCopy(raw, 0, pcm, 0, got);
                onMic(pcm);
            }
        }
        catch (System.IO.IOException)
        { }
    }

    public void PlayPcm(byte[] pcm, int rate)
    {
        lock (_lock)
        {
            // The rate is fixed when a player is launched, so a rate change forces a new process.
            if (_player is null || _player.HasExited || _playerRate != rate)
            {
                Kill(ref _player);
                foreach (var cmd in Players(rate))
                {
                    _player = Spawn(cmd, true);
                    if (_player is not null)
                        break;
                }

                _playerRate = rate;
            }

            if (_player is null)
                return;
            try
            {
                _player.StandardInput.BaseStream.Write(pcm);
                _player.StandardInput.BaseStream.Flush();
            }
            catch (System.IO.IOException)
            {
                // A broken pipe drops the player, and the next call spawns a fresh one.
                Kill(ref _player);
                return;
            }

            // New audio queues after any still-pending audio; for example, 32000 bytes at 16000 Hz
            // adds 1 second.
            var start = _until > DateTime.Now ? _until : DateTime.Now;
            _until = start.AddSeconds(pcm.Length / 2.0 / rate);
        }
    }

    /// <summary>
    /// Killing a process that has already exited throws, which is ignored; the reference is always
    /// disposed and set to null.
    /// </summary>
    private static void Kill(ref Process? p)
    {
        try
        {
            if (p is { HasExited: false })
                p.Kill();
        }
        catch (InvalidOperationException)
        { }

        p?.Dispose();
        p = null;
    }

    public void Clear()
    {
        lock (_lock)
        {
            Kill(ref _player);
            _until = DateTime.MinValue;
        }

        // Returning false makes the idle callback run only once.
        GLib.Functions.IdleAdd(0, () =>
        {
            _mp3?.SetPlaying(false);
            return false;
        });
        // Completes any pending PlayMp3Async wait.
        _mp3Done?.TrySetResult();
    }

    /// <summary>
    /// Adds 150 ms after the estimated end before reporting playback as finished.
    /// </summary>
    public bool Playing => DateTime.Now < _until.AddMilliseconds(150)
        || _mp3Done?.Task is { IsCompleted: false };

    public async GTask PlayMp3Async(byte[] mp3, CancellationToken ct)
    {
        var done = new System.Threading.Tasks.TaskCompletionSource();
        // Only the most recent clip's completion source is kept, so Clear and Playing see that
        // clip alone.
        _mp3Done = done;
        GLib.Functions.IdleAdd(0, () =>
        {
            var m = MediaFile.NewForInputStream(MemoryInputStream.NewFromBytes(GLib.Bytes.New(mp3)));
            _mp3 = m;
            m.OnNotify += (_, e) =>
            {
                // The clip counts as done when it ends or reports an error.
                if ((e.Pspec.GetName() == "ended" && m.GetEnded())
                    || (e.Pspec.GetName() == "error" && m.GetError() is not null))
                    done.TrySetResult();
            };
            m.Play();
            return false;
        });
        // Cancelling calls Clear, which completes the source, so the await returns without
        // throwing.
        using var registration = ct.Register(() => Clear());
        await done.Task;
    }

    public void Dispose()
    {
        // Stops the mic reader loop once its current frame is delivered.
        _disposed = true;
        Clear();
        Kill(ref _mic);
    }
}
