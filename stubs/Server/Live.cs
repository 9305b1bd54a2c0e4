// Stands in for the TELRONEX web API: the two WebSockets — live voice (the signed_url of api/voice-live/session, in the
// conversational-agent JSON framing VoiceSession speaks) and the AI Google account screen (RFB/VNC, "binary", bridged to a VNC server).
using System.Net.Sockets;
using System.Net.WebSockets;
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

    /// <summary>Live voice: typed lines, and speech heard in the audio chunks (its length, not its words), get a spoken (silent PCM) answer and its text.</summary>
    public static async Task VoiceAsync(HttpContext http)
    {
        var token = (string)http.Request.RouteValues["token"]!;
        var a = Holder("voice", token);
        if (!http.WebSockets.IsWebSocketRequest || a is null) { http.Response.StatusCode = a is null ? 401 : 400; return; }
        using var ws = await http.WebSockets.AcceptWebSocketAsync();
        long events = 0, audioBytes = 0, quietBytes = 0;
        string conversation = "";
        Task Send(JsonObject o) => ws.SendAsync(Encoding.UTF8.GetBytes(o.ToJsonString()), WebSocketMessageType.Text, true, http.RequestAborted);
        // one turn: the user's line and the agent's answer (spoken as silent PCM), both filed in the session's conversation
        async Task Answer(string said, bool heard)
        {
            if (heard) await Send(new JsonObject { ["type"] = "user_transcript", ["user_transcription_event"] = new JsonObject { ["user_transcript"] = said } });
            string reply;
            lock (Store.Lock)
            {
                reply = Chat.Turn(a, new JsonObject { ["message"] = said })["reply"]!.ToString();
                if (a.Col("chats").FirstOrDefault(c => Req.Str(c["id"]) == conversation)?["messages"] is JsonArray lines)
                    foreach (var (role, text) in new[] { ("user", said), ("assistant", reply) })
                        lines.Add(new JsonObject { ["role"] = role, ["content"] = text, ["ts"] = DateTime.UtcNow.ToString("O"), ["server"] = true });
            }
            await Send(new JsonObject { ["type"] = "agent_response", ["agent_response_event"] = new JsonObject { ["agent_response"] = reply } });
            var pcm = new byte[Math.Clamp(reply.Length / 15, 1, 20) * 32000];
            for (var off = 0; off < pcm.Length; off += 32000)
                await Send(new JsonObject { ["type"] = "audio", ["audio_event"] = new JsonObject { ["event_id"] = ++events, ["audio_base_64"] = Convert.ToBase64String(pcm, off, Math.Min(32000, pcm.Length - off)) } });
        }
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
                conversation = Req.Str(m["dynamic_variables"]?["conversation_id"]) ?? "";
                await Send(new JsonObject
                {
                    ["type"] = "conversation_initiation_metadata",
                    ["conversation_initiation_metadata_event"] = new JsonObject { ["conversation_id"] = "v" + token[..8], ["agent_output_audio_format"] = "pcm_16000", ["user_input_audio_format"] = "pcm_16000" },
                });
            }
            else if (m["user_audio_chunk"] is not null)
            {
                // speech is what is louder than the quiet floor; ~0.7 s of quiet after it ends the turn
                var pcm = Convert.FromBase64String(Req.Str(m["user_audio_chunk"]) ?? "");
                var loud = Enumerable.Range(0, pcm.Length / 2).Any(i => Math.Abs((int)BitConverter.ToInt16(pcm, i * 2)) > 300);
                if (loud) { audioBytes += pcm.Length; quietBytes = 0; }
                else if (audioBytes > 0 && (quietBytes += pcm.Length) > 16000 * 2 * 7 / 10)
                {
                    var secs = audioBytes / 32000.0;
                    audioBytes = quietBytes = 0;
                    if (secs >= 0.3) await Answer($"({secs:0.#} s of speech heard; the stand-in server does not transcribe)", true);
                }
            }
            else if (type == "user_message") await Answer(Req.Str(m["text"]) ?? "", false);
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

    /// <summary>The AI account's screen: the WebSocket bridged to the VNC server that TELRONEX_SCREEN_VNC names (host:port;
    /// ./start runs Debian's x11vnc on an Xvfb display). Signing in to Google there is the sign-in service's part: a
    /// session that got past the VNC handshake counts as the AI's account connected.</summary>
    public static async Task ScreenAsync(HttpContext http)
    {
        var token = (string)http.Request.RouteValues["token"]!;
        var a = Holder("screen", token);
        if (!http.WebSockets.IsWebSocketRequest || a is null) { http.Response.StatusCode = a is null ? 401 : 400; return; }
        if (Environment.GetEnvironmentVariable("TELRONEX_SCREEN_VNC") is not { Length: > 0 } vnc) { http.Response.StatusCode = 503; return; }
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(vnc[..vnc.LastIndexOf(':')], int.Parse(vnc[(vnc.LastIndexOf(':') + 1)..]), http.RequestAborted);
        using var ws = await http.WebSockets.AcceptWebSocketAsync("binary");
        var net = tcp.GetStream();
        var ct = http.RequestAborted;
        long sent = 0;
        var up = Task.Run(async () =>
        {
            var buf = new byte[64 * 1024];
            for (WebSocketReceiveResult r; (r = await ws.ReceiveAsync(buf, ct)).MessageType != WebSocketMessageType.Close; sent += r.Count)
            {
                // past the version (12), the security type (1), the VNC answer (16) and ClientInit (1): connected before
                // the screen answers, so before the program's Done can ask (the socket's close may come after that)
                if (sent + r.Count >= 30) lock (Store.Lock) if (a.Docs.TryGetValue("ai_google", out var g)) g["connected"] = true;
                await net.WriteAsync(buf.AsMemory(0, r.Count), ct);
            }
        });
        var down = Task.Run(async () =>
        {
            var buf = new byte[64 * 1024];
            for (int n; (n = await net.ReadAsync(buf, ct)) > 0;)
                await ws.SendAsync(buf.AsMemory(0, n), WebSocketMessageType.Binary, true, ct);
        });
        try { await Task.WhenAny(up, down); }
        catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException) { }
        if (ws.State == WebSocketState.Open) await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
    }
}
