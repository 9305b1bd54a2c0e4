using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.WebSockets;
using Telronex.Core.Api;
using Telronex.Core.Meetings;

namespace Telronex.Desk.Views;

/// <summary>The remote screen of the AI Google account, as the meetings page drives it: a session
/// over the core's <see cref="RfbClient"/> that hands each frame over as a PNG, remembers where
/// the pointer is for the wheel, and turns GDK keys into X keysyms. Buttons are RFB's bits:
/// 1 left, 2 middle, 4 right, 8 wheel up, 16 wheel down.</summary>
internal sealed class Vnc : IDisposable
{
    private readonly RfbClient _rfb;
    private readonly CancellationTokenSource _cts;
    /// <summary>
    /// Last pointer state sent, kept so a wheel step is pressed at the same spot and with the same
    /// held buttons.
    /// </summary>
    private int _buttons, _x, _y;

    private Vnc(RfbClient rfb, CancellationToken ct)
    {
        _rfb = rfb;
        // Linked so that cancelling the caller's token also stops the pump, while Dispose cancels
        // only this session.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
    }

    public int Width => _rfb.Width;
    public int Height => _rfb.Height;

    /// <summary>Connects and starts the update pump. <paramref name="onSize"/> gets the desktop size
    /// (again when it changes), <paramref name="onFrame"/> each frame, <paramref name="onEnd"/> "done"
    /// when the server closes the screen and "off" when the link is lost. The server's own cut text
    /// is read and dropped by RfbClient, so <paramref name="paste"/> is not asked for.</summary>
    public static async Task<Vnc> OpenAsync(Uri socket, string password, Action<int, int> onSize,
        Action<byte[]> onFrame, Action<string> onEnd, Action<string> paste, CancellationToken ct)
    {
        RfbClient rfb;
        try
        {
            rfb = await RfbClient.ConnectAsync(socket, password, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or WebSocketException)
        {
            onEnd("off");
            throw new ApiException(null, e.Message);
        }
        var v = new Vnc(rfb, ct);
        // Handlers are attached before the pump starts, so no resize or update is missed; onSize
        // is also called once right away with the size from the handshake.
        rfb.Resized += () => onSize(rfb.Width, rfb.Height);
        rfb.Updated += () => onFrame(v.Png());
        onSize(rfb.Width, rfb.Height);
        // The pump runs detached. The returned Vnc never waits on it, and its outcome reaches the
        // caller only through onEnd.
        _ = Task.Run(async () =>
        {
            try
            {
                await rfb.RunAsync(v._cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception e) when (e is IOException or WebSocketException)
            {
                Console.Error.WriteLine("vnc: " + e.Message);
                if (!v._cts.IsCancellationRequested) onEnd(e is WebSocketException ? "off" : "done");   // the server closing the screen reads as IOException
                return;
            }
            // After Dispose the token is cancelled, so a pump that ends then reports nothing.
            if (!v._cts.IsCancellationRequested) onEnd("done");
        });
        return v;
    }

    public void Pointer(int buttons, double x, double y)
    {
        _buttons = buttons;
        // Widget coordinates are rounded to whole pixels with the default to-even rounding, so
        // 10.5 becomes 10 and 11.5 becomes 12.
        _x = (int)Math.Round(x);
        _y = (int)Math.Round(y);
        Send(_rfb.PointerAsync(buttons, _x, _y));
    }

    /// <summary>One wheel step where the pointer is: up when <paramref name="dy"/> is negative.</summary>
    public void Wheel(double dy)
    {
        var bit = dy < 0 ? 8 : 16;
        // The state is copied before the task runs, so a later Pointer call cannot split the press
        // and release pair.
        int b = _buttons, x = _x, y = _y;
        Send(Task.Run(async () =>
        {
            // In RFB a wheel step is a button click: press with the wheel bit, then release back
            // to the buttons already held.
            await _rfb.PointerAsync(b | bit, x, y).ConfigureAwait(false);
            await _rfb.PointerAsync(b, x, y).ConfigureAwait(false);
        }));
    }

    public void Key(bool down, uint keysym) => Send(_rfb.KeyAsync(down, keysym));

    /// <summary>The X keysym of a key: its character when it has one, else the GDK key value,
    /// which is the X keysym already.</summary>
    public static uint Keysym(long unicode, long keyval) =>
        unicode > 0 ? RfbClient.Keysym((int)unicode) : (uint)keyval;

    /// <summary>Types the text into the remote screen.</summary>
    public void Put(string text)
    {
        // After Dispose, typing throws instead of queuing keys on a closed client.
        if (_cts.IsCancellationRequested) throw new IOException("closed");
        Send(_rfb.TypeAsync(text));
    }

    public void Dispose()
    {
        _cts.Cancel();
        _ = _rfb.DisposeAsync().AsTask();
    }

    /// <summary>
    /// Sends are fire-and-forget; a failure is only logged and never reaches the caller.
    /// </summary>
    private static void Send(Task t) => t.ContinueWith(x => Console.Error.WriteLine("vnc send: " + x.Exception?.GetBaseException().Message),
        TaskContinuationOptions.OnlyOnFaulted);

    /// <summary>The frame as a PNG (RGBA, rows unfiltered, deflated fast).</summary>
    private byte[] Png()
    {
        int w, h;
        byte[] raw;
        // Size and pixels are read under the client's lock so they stay consistent while the pump
        // writes the frame.
        lock (_rfb.Sync)
        {
            w = _rfb.Width;
            h = _rfb.Height;
            // Each row starts with one filter-type byte, left at 0 (no filter) because new arrays
            // are zeroed. For w=2 and h=2 that is 2*(8+1)=18 bytes.
            raw = new byte[h * (w * 4 + 1)];
            var f = _rfb.Frame;
            for (int y = 0; y < h; y++)
            {
                int s = y * w * 4, d = y * (w * 4 + 1) + 1;
                for (int i = 0; i < w * 4; i += 4)
                {
                    raw[d + i] = f[s + i + 2];      // BGRA -> RGBA
                    raw[d + i + 1] = f[s + i + 1];
                    raw[d + i + 2] = f[s + i];
                    raw[d + i + 3] = f[s + i + 3];
                }
            }
        }
        using var png = new MemoryStream();
        // PNG file signature.
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
        ihdr[8] = 8;    // bit depth
        ihdr[9] = 6;    // RGBA
        Chunk(png, "IHDR", ihdr);
        using (var z = new MemoryStream())
        {
            // The zlib stream must be disposed before ToArray so its trailer is written; leaveOpen
            // keeps z readable afterwards.
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, leaveOpen: true)) zs.Write(raw);
            Chunk(png, "IDAT", z.ToArray());
        }
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
        s.Write(head);
        s.Write(data);
        // The PNG CRC covers the chunk type and data but not the length. It starts at all ones and
        // is inverted at the end.
        var crc = Crc(Crc(0xFFFFFFFFu, head.AsSpan(4)), data) ^ 0xFFFFFFFFu;
        var tail = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(tail, crc);
        s.Write(tail);
    }

    private static readonly uint[] CrcTable = [.. Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        // Table for the reflected CRC-32 polynomial, one entry per byte value.
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    })];

    private static uint Crc(uint c, ReadOnlySpan<byte> data)
    {
        foreach (var b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        return c;
    }
}
