using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;

namespace Telronex.Core.Meetings;

/// <summary>
/// A VNC (RFB) client that speaks the protocol over a WebSocket, for
/// servers that expose RFB natively on a WebSocket rather than on a TCP
/// port. Minimal by design: raw and CopyRect encodings only, so every
/// update arrives as pixels and no decompressor is needed.
///
/// Runs the wire synchronously and reads on demand, so no receive loop
/// races the protocol for the socket: during the handshake the caller
/// waits for each reply, and after it the update pump is the only reader.
/// Sends are serialised because input may arrive while updates are
/// requested from the pump.
/// </summary>
public sealed class RfbClient : IAsyncDisposable
{
    private readonly ClientWebSocket _ws = new();
    private readonly SemaphoreSlim _send = new(1, 1);
    private byte[] _buf = new byte[1 << 16];
    private int _start, _end;

    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>
    /// The framebuffer, BGRA, and the lock guarding it - updates write
    /// under this lock, so a reader taking it never sees a frame half
    /// old and half new.
    /// </summary>
    public byte[] Frame { get; private set; } = [];
    public object Sync { get; } = new();
    public string Name { get; private set; } = "";

    /// <summary>
    /// Raised after each completed update, on the pump task. Readers
    /// sample <see cref="Frame"/> under <see cref="Sync"/>.
    /// </summary>
    public event Action? Updated;
    /// <summary>Raised when the server's desktop changes size.</summary>
    public event Action? Resized;

    private RfbClient()
    {
        // The socket asks for the "binary" WebSocket subprotocol, matching the binary messages
        // SendAsync sends.
        _ws.Options.AddSubProtocol("binary");
    }

    /// <summary>
    /// Connects and completes the handshake, authenticating with the
    /// DES challenge when the server asks for it, or with no
    /// authentication when that is all the server offers.
    /// </summary>
    public static async Task<RfbClient> ConnectAsync(
        Uri socket, string password, CancellationToken ct = default)
    {
        var c = new RfbClient();
        try
        {
            await c._ws.ConnectAsync(socket, ct).ConfigureAwait(false);
            await c.HandshakeAsync(password, ct).ConfigureAwait(false);
            return c;
        }
        catch
        {
            // A failed connect or handshake still closes the socket and frees the semaphore before
            // the error goes on.
            await c.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Ensures at least <paramref name="need"/> bytes are buffered.
    /// WebSocket messages need not align with RFB's own framing, so a
    /// reader copes either way; the buffer compacts only when a read
    /// would run off the end of it.
    /// </summary>
    private async Task FillAsync(int need, CancellationToken ct)
    {
        while (_end - _start < need)
        {
            // If the bytes from _start to the end of the buffer cannot hold the read, move them to
            // a new buffer that is doubled only when the read needs it. A 300000-byte raw
            // rectangle in the 65536-byte buffer gets a 600000-byte one.
            if (_buf.Length - _start < need)
            {
                // Compact, growing only if this read itself is larger.
                var next = new byte[Math.Max(_buf.Length, need * 2)];
                Buffer.BlockCopy(_buf, _start, next, 0, _end - _start);
                _end -= _start; _start = 0; _buf = next;
            }
            else if (_buf.Length - _end < 4096 && _start > 0)
            {
                Buffer.BlockCopy(_buf, _start, _buf, 0, _end - _start);
                _end -= _start; _start = 0;
            }
            var r = await _ws.ReceiveAsync(
                new ArraySegment<byte>(_buf, _end, _buf.Length - _end), ct).ConfigureAwait(false);
            // A close frame ends whichever read is waiting, and with it the pump.
            if (r.MessageType == WebSocketMessageType.Close) throw new IOException("closed");
            _end += r.Count;
        }
    }

    private async Task<ReadOnlyMemory<byte>> ReadAsync(int n, CancellationToken ct)
    {
        await FillAsync(n, ct).ConfigureAwait(false);
        // The memory points into _buf and holds only until the next read, which may compact or
        // replace the buffer. Callers copy anything they keep past that.
        var m = new ReadOnlyMemory<byte>(_buf, _start, n);
        _start += n;
        return m;
    }
    private async Task<byte> U8Async(CancellationToken ct) => (await ReadAsync(1, ct).ConfigureAwait(false)).Span[0];
    private async Task<ushort> U16Async(CancellationToken ct) =>
        BinaryPrimitives.ReadUInt16BigEndian((await ReadAsync(2, ct).ConfigureAwait(false)).Span);
    private async Task<uint> U32Async(CancellationToken ct) =>
        BinaryPrimitives.ReadUInt32BigEndian((await ReadAsync(4, ct).ConfigureAwait(false)).Span);
    private async Task<string> TextAsync(CancellationToken ct)
    {
        int len = (int)await U32Async(ct).ConfigureAwait(false);
        return System.Text.Encoding.UTF8.GetString((await ReadAsync(len, ct).ConfigureAwait(false)).Span);
    }

    /// <summary>
    /// Writes raw bytes, serialised. The array is sent as-is - the caller
    /// hands over a buffer nothing else will edit, so no copy is taken.
    /// </summary>
    private async Task SendAsync(byte[] data, CancellationToken ct = default)
    {
        await _send.WaitAsync(ct).ConfigureAwait(false);
        // One complete message per call. ClientWebSocket allows only one send in flight, hence the
        // semaphore.
        try { await _ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, ct).ConfigureAwait(false); }
        finally { _send.Release(); }
    }

    private async Task HandshakeAsync(string password, CancellationToken ct)
    {
        // ProtocolVersion.
        var head = await ReadAsync(12, ct).ConfigureAwait(false);
        var version = System.Text.Encoding.ASCII.GetString(head.Span);
        if (!version.StartsWith("RFB ", StringComparison.Ordinal))
            throw new IOException("not a VNC server");
        // Answer at the server's level, wherever it sits from 3.3 to 3.8.
        var minor = int.TryParse(version.AsSpan(8, 3), out var v) ? v : 3;
        // Only 3.3, 3.7 and 3.8 are spoken: 3.5 falls back to 3, and anything past 8 becomes 8.
        // The single digit keeps the reply at exactly 12 bytes.
        minor = minor >= 8 ? 8 : minor >= 7 ? 7 : 3;
        await SendAsync(System.Text.Encoding.ASCII.GetBytes($"RFB 003.00{minor}\n"), ct).ConfigureAwait(false);

        int type;
        if (minor == 3)
        {
            // 3.3 has no negotiation: the server says what it expects.
            type = (int)await U32Async(ct).ConfigureAwait(false);
        }
        else
        {
            var count = await U8Async(ct).ConfigureAwait(false);
            // A count of zero is a refusal, followed by a length-prefixed reason.
            if (count == 0) throw new IOException(await TextAsync(ct).ConfigureAwait(false));
            var types = (await ReadAsync(count, ct).ConfigureAwait(false)).ToArray();
            // DES (2) when offered, otherwise none (1).
            type = types.Contains((byte)2) ? 2 : types.Contains((byte)1) ? 1
                 : throw new IOException("no supported security");
            await SendAsync([(byte)type], ct).ConfigureAwait(false);
        }
        // Zero can only come from the 3.3 path, where it means failure with a reason attached.
        if (type == 0) throw new IOException(await TextAsync(ct).ConfigureAwait(false));

        if (type == 2)
        {
            var challenge = (await ReadAsync(16, ct).ConfigureAwait(false)).ToArray();
            await SendAsync(VncDes.Response(password, challenge), ct).ConfigureAwait(false);
        }
        // A result word follows DES in every version, but follows "none" only in 3.8. Only 3.8
        // adds a reason string after a failure.
        if (type == 2 || minor == 8)
        {
            // Before 3.8 no result follows "none"; otherwise one does.
            if (await U32Async(ct).ConfigureAwait(false) != 0)
            {
                throw new IOException(minor == 8
                    ? await TextAsync(ct).ConfigureAwait(false)
                    : "authentication failed");
            }
        }

        // ClientInit with the shared flag set, so other viewers keep their sessions.
        await SendAsync([1], ct).ConfigureAwait(false); // shared, so other viewers keep theirs
        Width = await U16Async(ct).ConfigureAwait(false);
        Height = await U16Async(ct).ConfigureAwait(false);
        // The server's pixel format is skipped: the client sets its own below.
        await ReadAsync(16, ct).ConfigureAwait(false);
        var name = await TextAsync(ct).ConfigureAwait(false);
        Name = name;

        Frame = new byte[Width * Height * 4];

        // 32 bits per pixel, little-endian BGRX: what a Bgra32 bitmap
        // consumes as-is, with no per-pixel conversion to pay for.
        await SendAsync([0, 0, 0, 0,  32, 24, 0, 1,
                         0, 255, 0, 255, 0, 255,  16, 8, 0,  0, 0, 0], ct).ConfigureAwait(false);

        // Name the encodings this client decodes.
        var ask = new byte[16];
        // SetEncodings: type 2, one padding byte, then a count.
        ask[0] = 2;
        BinaryPrimitives.WriteUInt16BigEndian(ask.AsSpan(2), 3);        // three encodings follow
        BinaryPrimitives.WriteInt32BigEndian(ask.AsSpan(4), 1);         // CopyRect
        BinaryPrimitives.WriteInt32BigEndian(ask.AsSpan(8), 0);         // Raw
        // The DesktopSize pseudo-encoding sends a rectangle whose width and height are the new
        // size, with no pixel data.
        BinaryPrimitives.WriteInt32BigEndian(ask.AsSpan(12), -223);     // DesktopSize
        await SendAsync(ask, ct).ConfigureAwait(false);

        // The first request is non-incremental so the whole frame gets filled. Later ones ask only
        // for changes.
        await RequestAsync(false, ct).ConfigureAwait(false);
    }

    private Task RequestAsync(bool incremental, CancellationToken ct)
    {
        // Bytes 2 to 5 stay zero, so x and y are 0 and the request covers the whole screen at the
        // current size.
        var req = new byte[10];
        req[0] = 3;
        req[1] = incremental ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16BigEndian(req.AsSpan(6), (ushort)Width);
        BinaryPrimitives.WriteUInt16BigEndian(req.AsSpan(8), (ushort)Height);
        return SendAsync(req, ct);
    }

    /// <summary>
    /// Reads server messages until the connection ends, requesting the
    /// next update only after a full one has arrived, which keeps the
    /// link from flooding itself.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var type = await U8Async(ct).ConfigureAwait(false);
            switch (type)
            {
                case 0: // FramebufferUpdate
                    await ReadAsync(1, ct).ConfigureAwait(false);
                    var rects = await U16Async(ct).ConfigureAwait(false);
                    for (int i = 0; i < rects; i++) await RectAsync(ct).ConfigureAwait(false);
                    // Raised outside Sync on the pump task. A slow handler delays the next
                    // request.
                    Updated?.Invoke();
                    // This reads Width and Height, so after a DesktopSize the request already
                    // covers the new size.
                    await RequestAsync(true, ct).ConfigureAwait(false);
                    break;
                case 1: // SetColourMapEntries - unused with the true-colour format above
                    // One padding byte and the first-colour word, then n entries of three 16-bit
                    // values, or 6 bytes each.
                    await ReadAsync(3, ct).ConfigureAwait(false);
                    var n = await U16Async(ct).ConfigureAwait(false);
                    await ReadAsync(n * 6, ct).ConfigureAwait(false);
                    break;
                case 2: // Bell
                    break;
                case 3: // ServerCutText - another machine's clipboard, read and dropped
                    await ReadAsync(3, ct).ConfigureAwait(false);
                    await TextAsync(ct).ConfigureAwait(false);
                    break;
                // A message of unknown type has no known length to skip, so the stream cannot be
                // kept in step.
                default: throw new IOException($"unknown message {type}");
            }
        }
    }

    private async Task RectAsync(CancellationToken ct)
    {
        var hdr = (await ReadAsync(12, ct).ConfigureAwait(false)).ToArray();
        int x = BinaryPrimitives.ReadUInt16BigEndian(hdr);
        int y = BinaryPrimitives.ReadUInt16BigEndian(hdr.AsSpan(2));
        int w = BinaryPrimitives.ReadUInt16BigEndian(hdr.AsSpan(4));
        int h = BinaryPrimitives.ReadUInt16BigEndian(hdr.AsSpan(6));
        int encoding = BinaryPrimitives.ReadInt32BigEndian(hdr.AsSpan(8));

        switch (encoding)
        {
            case 0: // Raw
                var px = await ReadAsync(w * h * 4, ct).ConfigureAwait(false);
                lock (Sync) Blit(px.Span, x, y, w, h);
                break;
            case 1: // CopyRect - a scroll, or a window being dragged
            {
                int sx = await U16Async(ct).ConfigureAwait(false);
                int sy = await U16Async(ct).ConfigureAwait(false);
                lock (Sync) CopyRect(sx, sy, x, y, w, h);
                break;
            }
            case -223: // DesktopSize
                lock (Sync)
                {
                    // Size and buffer change together under the lock, so a reader never pairs the
                    // new size with the old buffer. The new frame is all zero, alpha included,
                    // until pixels arrive.
                    Width = w; Height = h;
                    Frame = new byte[w * h * 4];
                }
                Resized?.Invoke();
                break;
            default: throw new IOException($"unsupported encoding {encoding}");
        }
    }

    private void Blit(ReadOnlySpan<byte> src, int x, int y, int w, int h)
    {
        // The fourth byte of each pixel is padding, so alpha is forced
        // to 0xFF to keep the frame opaque.
        if (x + w > Width || y + h > Height) return;
        for (int row = 0; row < h; row++)
        {
            var dst = Frame.AsSpan(((y + row) * Width + x) * 4, w * 4);
            src.Slice(row * w * 4, w * 4).CopyTo(dst);
            for (int i = 3; i < dst.Length; i += 4) dst[i] = 0xFF;
        }
    }

    private void CopyRect(int sx, int sy, int x, int y, int w, int h)
    {
        if (sx + w > Width || sy + h > Height || x + w > Width || y + h > Height) return;
        // Copying through a scratch buffer covers overlapping source and target. When scrolling
        // down by one row, an in-place copy would overwrite source rows before they were read.
        var tmp = new byte[w * h * 4];
        for (int row = 0; row < h; row++)
            Frame.AsSpan(((sy + row) * Width + sx) * 4, w * 4)
                 .CopyTo(tmp.AsSpan(row * w * 4, w * 4));
        for (int row = 0; row < h; row++)
            tmp.AsSpan(row * w * 4, w * 4).CopyTo(Frame.AsSpan(((y + row) * Width + x) * 4));
    }

    public Task PointerAsync(int buttons, int x, int y)
    {
        var m = new byte[6];
        m[0] = 5;
        m[1] = (byte)buttons;
        // Clamped rather than rejected: a pointer leaving the view on
        // the edge is still the user pointing at that edge.
        BinaryPrimitives.WriteUInt16BigEndian(m.AsSpan(2), (ushort)Math.Clamp(x, 0, Math.Max(0, Width - 1)));
        BinaryPrimitives.WriteUInt16BigEndian(m.AsSpan(4), (ushort)Math.Clamp(y, 0, Math.Max(0, Height - 1)));
        return SendAsync(m);
    }

    public Task KeyAsync(bool down, uint keysym)
    {
        var m = new byte[8];
        // KeyEvent: type 4, the down flag, two padding bytes, then the keysym.
        m[0] = 4;
        m[1] = down ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt32BigEndian(m.AsSpan(4), keysym);
        return SendAsync(m);
    }

    /// <summary>
    /// Types plain text as presses - the keysym for printable Latin-1 is
    /// the character itself, so only control keys need translating.
    /// </summary>
    public async Task TypeAsync(string text)
    {
        foreach (var r in text.EnumerateRunes())
        {
            var k = Keysym(r.Value);
            await KeyAsync(true, k).ConfigureAwait(false);
            await KeyAsync(false, k).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// X keysyms by codepoint: printable Latin-1 is identity, other
    /// Unicode is 0x01000000 offset, and the editing keys are named.
    /// </summary>
    public static uint Keysym(int codepoint) => codepoint switch
    {
        >= 0x20 and <= 0x7E or >= 0xA0 and <= 0xFF => (uint)codepoint,
        '\r' or '\n' => KeyEnter,
        '\t' => KeyTab,
        '\b' => KeyBackspace,
        '\x1B' => KeyEscape,
        _ => (uint)(0x01000000 | codepoint),
    };

    public const uint KeyBackspace = 0xFF08, KeyTab = 0xFF09, KeyEnter = 0xFF0D,
        KeyEscape = 0xFF1B, KeyDelete = 0xFFFF, KeyHome = 0xFF50, KeyLeft = 0xFF51,
        KeyUp = 0xFF52, KeyRight = 0xFF53, KeyDown = 0xFF54, KeyPageUp = 0xFF55,
        KeyPageDown = 0xFF56, KeyEnd = 0xFF57, KeyInsert = 0xFF63,
        KeyShift = 0xFFE1, KeyControl = 0xFFE3, KeyAlt = 0xFFE9, KeyF1 = 0xFFBE;

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_ws.State == WebSocketState.Open)
            {
                // Bounded to two seconds so disposing never hangs on a server that won't answer
                // the close.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", cts.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException) { }
        _ws.Dispose();
        _send.Dispose();
    }
}
