// Stands in for the TELRONEX web API: the two WebSockets — live voice (the signed_url of api/voice-live/session, in the
// conversational-agent JSON framing VoiceSession speaks) and the AI Google account screen (RFB/VNC, "binary").
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Telronex.Server;

public static class Live
{
    static Account? Holder(string kind, string token)
    {
        lock (Store.Lock)
            return Store.Pairs.TryGetValue(kind + ":" + token, out var email) && email is not null && Store.ByEmail.TryGetValue(email, out var a) ? a : null;
    }

    /// <summary>Live voice: typed lines get a spoken (silent PCM) answer and its text; audio chunks are counted, not understood.</summary>
    public static async Task VoiceAsync(HttpContext http)
    {
        var token = (string)http.Request.RouteValues["token"]!;
        var a = Holder("voice", token);
        if (!http.WebSockets.IsWebSocketRequest || a is null) { http.Response.StatusCode = a is null ? 401 : 400; return; }
        using var ws = await http.WebSockets.AcceptWebSocketAsync();
        long events = 0, audioBytes = 0;
        Task Send(JsonObject o) => ws.SendAsync(Encoding.UTF8.GetBytes(o.ToJsonString()), WebSocketMessageType.Text, true, http.RequestAborted);
        var buf = new byte[1 << 20];
        while (ws.State == WebSocketState.Open)
        {
            var text = await ReceiveText(ws, buf, http.RequestAborted);
            if (text is null) break;
            JsonObject? m;
            try { m = JsonNode.Parse(text) as JsonObject; } catch (System.Text.Json.JsonException) { continue; }
            if (m is null) continue;
            var type = Req.Str(m["type"]);
            if (type == "conversation_initiation_client_data")
            {
                await Send(new JsonObject
                {
                    ["type"] = "conversation_initiation_metadata",
                    ["conversation_initiation_metadata_event"] = new JsonObject { ["conversation_id"] = "v" + token[..8], ["agent_output_audio_format"] = "pcm_16000", ["user_input_audio_format"] = "pcm_16000" },
                });
            }
            else if (m["user_audio_chunk"] is not null)
            {
                audioBytes += (Req.Str(m["user_audio_chunk"]) ?? "").Length * 3 / 4;
                if (audioBytes > 16000 * 2 * 3) // every ~3 s of speech heard, say so
                {
                    audioBytes = 0;
                    await Send(new JsonObject { ["type"] = "user_transcript", ["user_transcription_event"] = new JsonObject { ["user_transcript"] = "(speech heard; the stand-in server does not transcribe)" } });
                }
            }
            else if (type == "user_message")
            {
                string reply;
                lock (Store.Lock) reply = Chat.Turn(a, new JsonObject { ["message"] = Req.Str(m["text"]) ?? "" })["reply"]!.ToString();
                await Send(new JsonObject { ["type"] = "agent_response", ["agent_response_event"] = new JsonObject { ["agent_response"] = reply } });
                var pcm = new byte[Math.Clamp(reply.Length / 15, 1, 20) * 32000];
                for (var off = 0; off < pcm.Length; off += 32000)
                    await Send(new JsonObject { ["type"] = "audio", ["audio_event"] = new JsonObject { ["event_id"] = ++events, ["audio_base_64"] = Convert.ToBase64String(pcm, off, Math.Min(32000, pcm.Length - off)) } });
            }
            else if (type is "contextual_update" or "pong" or "client_tool_result") { }
        }
        if (ws.State == WebSocketState.Open) await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
    }

    static async Task<string?> ReceiveText(WebSocket ws, byte[] buf, CancellationToken ct)
    {
        var n = 0;
        while (true)
        {
            var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf, n, buf.Length - n), ct);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            n += r.Count;
            if (r.EndOfMessage || n == buf.Length) return Encoding.UTF8.GetString(buf, 0, n);
        }
    }

    const int W = 320, H = 200;

    /// <summary>The AI account's screen: an RFB 3.8 server with VNC authentication against the password in the screen URL;
    /// the frame is blank and shows where the pointer has clicked.</summary>
    public static async Task ScreenAsync(HttpContext http)
    {
        var token = (string)http.Request.RouteValues["token"]!;
        var a = Holder("screen", token);
        if (!http.WebSockets.IsWebSocketRequest || a is null) { http.Response.StatusCode = a is null ? 401 : 400; return; }
        using var ws = await http.WebSockets.AcceptWebSocketAsync("binary");
        var ct = http.RequestAborted;
        var rx = new Reader(ws);
        Task Send(byte[] b) => ws.SendAsync(b, WebSocketMessageType.Binary, true, ct);
        try
        {
            await Send(Encoding.ASCII.GetBytes("RFB 003.008\n"));
            await rx.Read(12, ct);
            await Send([1, 2]);                                   // one security type: VNC authentication
            await rx.Read(1, ct);
            var challenge = RandomNumberGenerator.GetBytes(16);
            await Send(challenge);
            var answer = await rx.Read(16, ct);
            if (!answer.AsSpan().SequenceEqual(VncResponse(token[..8], challenge)))
            {
                var why = Encoding.ASCII.GetBytes("authentication failed");
                var fail = new byte[8 + why.Length];
                BinaryPrimitives.WriteUInt32BigEndian(fail, 1); BinaryPrimitives.WriteUInt32BigEndian(fail.AsSpan(4), (uint)why.Length); why.CopyTo(fail, 8);
                await Send(fail);
                return;
            }
            await Send([0, 0, 0, 0]);
            await rx.Read(1, ct);                                 // ClientInit
            var name = Encoding.UTF8.GetBytes("TELRONEX stand-in screen");
            var init = new byte[24 + name.Length];
            BinaryPrimitives.WriteUInt16BigEndian(init, W); BinaryPrimitives.WriteUInt16BigEndian(init.AsSpan(2), H);
            new byte[] { 32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0 }.CopyTo(init, 4);
            BinaryPrimitives.WriteUInt32BigEndian(init.AsSpan(20), (uint)name.Length); name.CopyTo(init, 24);
            await Send(init);

            var frame = new byte[W * H * 4];
            for (var i = 0; i < frame.Length; i += 4) { frame[i] = 0x30; frame[i + 1] = 0x30; frame[i + 2] = 0x30; }
            var dirty = true; var waiting = false;
            while (ws.State == WebSocketState.Open)
            {
                var type = (await rx.Read(1, ct))[0];
                switch (type)
                {
                    case 0: await rx.Read(19, ct); break;                                     // SetPixelFormat
                    case 2: var n = BinaryPrimitives.ReadUInt16BigEndian((await rx.Read(3, ct)).AsSpan(1)); await rx.Read(n * 4, ct); break;
                    case 3: var req = await rx.Read(9, ct); waiting = true; if (req[0] == 0) dirty = true; break;
                    case 4: await rx.Read(7, ct); break;                                      // KeyEvent
                    case 5:                                                                   // PointerEvent: a click marks the frame
                        var p = await rx.Read(5, ct);
                        if (p[0] != 0)
                        {
                            int px = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(1)), py = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(3));
                            for (var y = Math.Max(0, py - 2); y < Math.Min(H, py + 2); y++)
                                for (var x = Math.Max(0, px - 2); x < Math.Min(W, px + 2); x++)
                                    frame.AsSpan((y * W + x) * 4, 3).Fill(0xff);
                            dirty = true;
                        }
                        break;
                    case 6: var len = BinaryPrimitives.ReadUInt32BigEndian((await rx.Read(7, ct)).AsSpan(3)); await rx.Read((int)len, ct); break;
                    default: return;
                }
                if (waiting && dirty)
                {
                    var upd = new byte[16 + frame.Length];
                    BinaryPrimitives.WriteUInt16BigEndian(upd.AsSpan(2), 1);
                    BinaryPrimitives.WriteUInt16BigEndian(upd.AsSpan(8), W); BinaryPrimitives.WriteUInt16BigEndian(upd.AsSpan(10), H);
                    frame.CopyTo(upd, 16);
                    await Send(upd);
                    waiting = false; dirty = false;
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException) { }
    }

    /// <summary>The VNC authentication answer: the challenge DES-encrypted with the password, each key byte's bits mirrored.</summary>
    static byte[] VncResponse(string password, byte[] challenge)
    {
        var key = new byte[8];
        var pw = Encoding.ASCII.GetBytes(password);
        for (var i = 0; i < 8 && i < pw.Length; i++)
        {
            byte b = pw[i], m = 0;
            for (var bit = 0; bit < 8; bit++) if ((b & (1 << bit)) != 0) m |= (byte)(0x80 >> bit);
            key[i] = m;
        }
        using var des = DES.Create();
        des.Key = key;
        return des.EncryptEcb(challenge, PaddingMode.None);
    }

    sealed class Reader(WebSocket ws)
    {
        readonly MemoryStream _pending = new();
        long _pos;
        public async Task<byte[]> Read(int n, CancellationToken ct)
        {
            var buf = new byte[64 * 1024];
            while (_pending.Length - _pos < n)
            {
                var r = await ws.ReceiveAsync(buf, ct);
                if (r.MessageType == WebSocketMessageType.Close) throw new IOException("closed");
                _pending.Seek(0, SeekOrigin.End); _pending.Write(buf, 0, r.Count);
            }
            var outb = new byte[n];
            _pending.Seek(_pos, SeekOrigin.Begin); _pending.ReadExactly(outb);
            _pos += n;
            if (_pos == _pending.Length) { _pending.SetLength(0); _pos = 0; }
            return outb;
        }
    }
}
