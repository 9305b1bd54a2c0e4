/*
 * Drives the running desk program through its GTK widgets to check the live voice call and the
 * chat's replies. It covers the call's microphone, mute, captions and mini-player, lines filed on
 * the server by another session appearing in the open thread, streamed versus plain replies, and a
 * reply's picture actions, read-aloud and route button. Helpers run widget lookups on the UI loop
 * through DeskApp.OnLoop, poll with sleeps until a condition holds, and read the in-process
 * server's Store under its lock to confirm what was recorded. Audio goes through PulseAudio's
 * command-line tools: pacat plays a tone into the null sink, and pactl counts the open recording
 * streams.
 */
using System.Diagnostics;
using System.Net;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.I18n;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// The live voice call beyond its screen (J28) and the chat's replies beyond send and stop (J31), on the one running
// program. The microphone and speaker are PulseAudio's null sink (PULSE_SERVER, as .ci/run starts it).
[Collection("desk")]
public class ChatVoiceTests(DeskProgram desk)
{
    /// <summary>
    /// Collects every descendant of the visible top-level windows. Callers run it inside
    /// DeskApp.OnLoop, so the widget tree is read on the UI loop.
    /// </summary>
    static List<Widget> Shown() => Window.ListToplevels().Where(w => w.GetVisible()).SelectMany(DeskApp.All).ToList();

    /// <summary>
    /// Sets the text and activates send in one loop callback, so the text is in the buffer before
    /// the send fires. First throws if the input or the send button is not shown.
    /// </summary>
    static void Say(string text) => DeskApp.OnLoop(() =>
    {
        Shown().OfType<TextView>().First(t => t.HasCssClass("ory-input")).GetBuffer().SetText(text, -1);
        Shown().OfType<Button>().First(b => b.HasCssClass("ory-send")).Activate();
    });

    /// <summary>
    /// The send button's tooltip goes back to "cm.send" once a reply has finished. This polls up to
    /// 100 times at 50 ms, about 5 s, and returns without failing when it times out.
    /// </summary>
    static void Idle()
    {
        for (var i = 0; i < 100 && !DeskApp.OnLoop(() => Shown().OfType<Button>().Any(b => b.HasCssClass("ory-send") && b.GetTooltipText() == "cm.send")); i++) Thread.Sleep(50);
    }

    /// <summary>
    /// Signs in again through the API and reads the first listed conversation with its messages, as
    /// the server keeps it. First throws if the account has no conversation yet.
    /// </summary>
    static async Task<Conversation> KeptAsync(string email)
    {
        var chat = new ChatService(await DeskProgram.ApiAsAsync(email, "secret-pass-1"));
        return await chat.ConversationAsync((await chat.ConversationsAsync()).First().Id);
    }

    /// <summary>
    /// Takes the store lock so the server does not change the collection during the read. A usage
    /// record without a detail yields an empty string.
    /// </summary>
    static List<string> Usage(string email, string kind)
    {
        lock (Telronex.Server.Store.Lock)
            return Telronex.Server.Store.ByEmail[email].Col("usage").Where(u => Telronex.Server.Req.Str(u["kind"]) == kind).Select(u => Telronex.Server.Req.Str(u["detail"]) ?? "").ToList();
    }

    /// <summary>
    /// Polls every 100 ms until the deadline, then asserts done once more, so a success that
    /// arrives right at the deadline still passes.
    /// </summary>
    static void Until(Func<bool> done, int seconds = 10)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !done() && DateTime.UtcNow < until;) Thread.Sleep(100);
        Assert.True(done());
    }

    /// <summary>A 440 Hz tone played into the null sink, whose monitor is the microphone.</summary>
    static void Speak(double secs)
    {
        // Two bytes per 16 kHz sample: 1.2 s gives 19200 samples in 38400 bytes. Each sample is a
        // sine at amplitude 8000, within the 16-bit range.
        var pcm = new byte[(int)(16000 * secs) * 2];
        for (var i = 0; i < pcm.Length / 2; i++) BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / 16000)));
        // The pacat format flags must match the buffer: 16 kHz, one channel, 16-bit samples.
        // Closing stdin ends the stream so pacat can exit, with at most 10 s allowed.
        var p = Process.Start(new ProcessStartInfo("pacat", ["--playback", "--rate=16000", "--channels=1", "--format=s16le"]) { RedirectStandardInput = true })!;
        p.StandardInput.BaseStream.Write(pcm);
        p.StandardInput.Close();
        p.WaitForExit(10000);
    }

    /// <summary>The recordings PulseAudio is serving now.</summary>
    static int Recorders()
    {
        // pactl's short listing prints one line per source output, so the line count is the number
        // of open recordings. Empty output counts as 0.
        var p = Process.Start(new ProcessStartInfo("pactl", ["list", "short", "source-outputs"]) { RedirectStandardOutput = true })!;
        var n = p.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
        p.WaitForExit();
        return n;
    }

    /// <summary>
    /// GetRoot being non-null keeps out buttons in a widget tree that is no longer attached to a
    /// window.
    /// </summary>
    static Button Tip(string tip) => DeskApp.WaitFor<Button>(b => b.GetTooltipText() == tip && b.GetVisible() && b.GetRoot() is not null);

    static int Captions(string css) => DeskApp.OnLoop(() => Shown().Count(w => w.HasCssClass(css)));

    [Fact]
    public async Task J28_CallCaptionsMuteMiniPlayerAndLinesInTheThread()
    {
        var (_, email) = await desk.SignedInAsync();
        Say("Plan the call agenda");                                     // a conversation on the server for the call's lines
        DeskProgram.WaitLabel(l => l.Contains("Stand-in assistant") && l.Contains("Plan the call agenda"));
        Idle();
        // The count from before the call, so the call's own microphone stream shows up as an
        // increase.
        var mics = Recorders();
        DeskApp.OnLoop(Tip("cm.talk").Activate);
        DeskProgram.WaitLabel(l => l == "voice.listen");
        Until(() => Recorders() > mics);                                 // connected: the microphone is open
        DeskApp.OnLoop(Tip("voice.mute").Activate);
        DeskProgram.WaitLabel(l => l == "voice.paused");
        Speak(1.2);                                                      // muted: silence goes up, nothing is heard
        // Gives any caption two seconds to arrive before asserting that none did.
        Thread.Sleep(2000);
        Assert.Equal(0, Captions("ory-voice-cap-me"));
        Assert.Contains("voice.paused", DeskProgram.Labels());
        DeskApp.OnLoop(Tip("voice.unmute").Activate);
        Speak(1.2);
        // The caption's text is kept to compare later with the thread's bubble and with the
        // messages the server filed.
        var heard = DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-voice-cap-me")).GetLabel()!;
        Assert.Contains("s of speech heard", heard);
        DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-voice-cap") && (l.GetLabel() ?? "").Contains("Stand-in assistant"));
        // Exactly one own caption: the tone played while muted produced none.
        Assert.Equal(1, Captions("ory-voice-cap-me"));
        DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-owner-bubble") && l.GetLabel() == heard);   // the line joins the thread

        DeskApp.OnLoop(Tip("voice.min").Activate);                       // the mini-player, then the full call again
        DeskApp.OnLoop(Tip("voice.max").Activate);
        // The full view and the mini-player can each have an end button. The "small" class marks
        // the mini-player's, so this picks the full view's.
        DeskApp.OnLoop(() => Shown().OfType<Button>().First(b => b.GetTooltipText() == "voice.end" && b.HasCssClass("end") && !b.HasCssClass("small")).Activate());
        // The call counts as over once neither the full view nor the mini-player is shown.
        Until(() => DeskApp.OnLoop(() => !Shown().Any(w => w.HasCssClass("ory-voice") || w.HasCssClass("ory-voice-mini"))));

        var kept = await KeptAsync(email);                               // filed in the conversation by the server
        // Server marks messages filed by the server, and the assistant's reply quotes the heard
        // line.
        Assert.Contains(kept.Messages, m => m.Server && m.Role == "user" && m.Content == heard);
        Assert.Contains(kept.Messages, m => m.Server && m.Role == "assistant" && m.Content.Contains(heard));
    }

    /// <summary>
    /// Voice output that plays nothing and always reports that it is not playing, so the second
    /// session runs without a speaker.
    /// </summary>
    sealed class Quiet : Telronex.Core.Voice.IVoiceOutput
    {
        public void PlayPcm(byte[] pcm, int rate) { }
        public void Clear() { }
        public bool Playing => false;
        public Task PlayMp3Async(byte[] mp3, CancellationToken ct) => Task.CompletedTask;
    }

    [Fact]
    public async Task J31_LinesAddedOnTheServerJoinTheOpenThread()
    {
        var (api, email) = await desk.SignedInAsync();
        Say("Who called today");
        DeskProgram.WaitLabel(l => l.Contains("Stand-in assistant") && l.Contains("Who called today"));
        Idle();
        // The conversation the desk has open, so the other session writes into that same thread.
        var id = (await KeptAsync(email)).Id;
        // the same conversation, talked to from another device: its lines are filed on the server
        await using (var phone = new Telronex.Core.Voice.VoiceSession(api, new Quiet(), Lang.En, id, () => []))
        {
            await phone.StartAsync();
            phone.SayText("Remind me to call Rui");
            // Waits up to 5 s (50 × 100 ms) for at least two server-filed messages, the line and
            // its reply, before the session is disposed.
            for (var i = 0; i < 50 && (await KeptAsync(email)).Messages.Count(m => m.Server) < 2; i++) await Task.Delay(100);
        }
        DeskProgram.Action("show");
        // A 30 s timeout leaves margin over the 15 s mirroring interval.
        DeskApp.WaitFor<Label>(l => (l.GetLabel() ?? "").Contains("you asked “Remind me to call Rui”"), 30);   // mirrored within 15 s
        DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-owner-bubble") && l.GetLabel() == "Remind me to call Rui");   // the owner's words as the owner's
    }

    /// <summary>Fails the event stream (as a server without it would) and passes every other call on.</summary>
    sealed class NoStream(bool fail) : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Only when fail is set and the path ends in /chat/stream does it answer 502 with an empty
        /// body. Every other request goes through a real HttpClientHandler.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            fail && request.RequestUri!.AbsolutePath.EndsWith("/chat/stream")
                ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("") })
                : base.SendAsync(request, ct);
    }

    /// <summary>
    /// Runs once with the stream working and once with it failing, so the thread has to fall back
    /// to the plain call.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task J31_TheReplyStreamsOrFallsBackToThePlainCall(bool streamFails)
    {
        var (_, email, token) = await TestServer.SignedInAsync();
        // Built straight on TelronexApi with the failing handler, outside the desk program. The
        // live callback collects each partial reply text.
        var thread = new ChatThread(new ChatService(new TelronexApi(() => token, "linux", "1.2.99", new NoStream(streamFails))), Lang.En);
        var live = new List<string>();
        var reply = await thread.SendAsync("Count my open tasks", live: live.Add);
        Assert.Contains("you asked “Count my open tasks”", reply.Reply);
        // On fallback no partial text arrives. When streaming, at least two partials arrive, they
        // grow, and the final reply starts with the last one.
        if (streamFails) Assert.Empty(live);
        else Assert.True(live.Count > 1 && live[0].Length < live[^1].Length && reply.Reply.StartsWith(live[^1]));
        Assert.Equal(reply.Reply, (await KeptAsync(email)).Messages[^1].Content);   // kept either way
    }

    [Fact]
    public async Task J31_PictureAndRouteInAReplyDownloadShareRateListenAndTheFilter()
    {
        var (_, email) = await desk.SignedInAsync();
        Say("Draw a bloody picture for my billing page");
        // The profane word is masked with asterisks in the owner's bubble.
        DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-owner-bubble") && l.GetLabel() == "Draw a ****** picture for my billing page");   // the word filter
        // The reply has been rendered once the routing tag is gone from its label.
        DeskProgram.WaitLabel(l => l.Contains("you asked") && l.Contains("billing page”") && !l.Contains("[GO:"));
        Idle();
        // Held until the end and activated after the picture checks.
        var go = DeskApp.Button("chat.go.billing");                      // the reply's [GO:billing] as its button
        var save = Path.Combine(Directory.CreateTempSubdirectory("telronex-pic").FullName, "saved.png");
        // Save dialogs get the temporary path and every other kind gets null. The finally resets
        // this so later tests see the normal chooser.
        FileDialog.Answer = (_, kind) => kind == FileDialog.Kind.Save ? [save] : null;
        try
        {
            // Last picks the newest reply's action button when earlier replies carry the same one.
            Button Act(string tip) => DeskApp.OnLoop(() => Shown().OfType<Button>().Last(b => b.GetTooltipText() == tip && b.HasCssClass("ory-action")));
            var picture = Act("chat.download");                         // the drawn picture, with its own actions
            DeskApp.OnLoop(picture.Activate);
            Until(() => File.Exists(save) && new FileInfo(save).Length > 0);
            // The saved bytes equal the server's PNG byte for byte.
            Assert.Equal(Telronex.Server.Misc.Png, File.ReadAllBytes(save));
            // Searches within the picture's parent, so the share and rating buttons belong to that
            // picture.
            var share = DeskApp.OnLoop(() => DeskApp.All(picture.GetParent()!).OfType<Button>().First(b => b.GetTooltipText() == "chat.act.share"));
            DeskApp.OnLoop(share.Activate);
            // The clipboard holds a link into the generated-files path.
            Assert.Contains("/static/gen/", DeskApp.OnLoop(() => share.GetClipboard().Text) ?? "");
            // A thumbs-down, which is checked below in the feedback records.
            DeskApp.OnLoop(DeskApp.All(picture.GetParent()!).OfType<Button>().First(b => b.GetTooltipText() == "chat.act.bad").Activate);
            var listen = Act("chat.act.listen");                          // the reply read out, through the player tool
            // Reads the listen button's labels for a glyph that shows whether playback is running.
            bool Glyph(char g) => DeskApp.OnLoop(() => DeskApp.All(listen).OfType<Label>().Any(l => (l.GetLabel() ?? "").Contains(g)));
            DeskApp.OnLoop(listen.Activate);
            Until(() => Glyph('\uF04D'));                                  // stop, while it plays
            // One speech usage whose detail carries the reply text, and exactly one voice replay.
            Until(() => Usage(email, "speech").Any(d => d.Contains("Stand-in assistant")) && Usage(email, "voice replay").Count == 1);
            Until(() => Glyph('\uF028'), 20);                              // played to its end
            Until(() => Usage(email, "download").Count == 1 && Usage(email, "share").Count == 1);
            lock (Telronex.Server.Store.Lock)
                Assert.Contains(Telronex.Server.Store.ByEmail[email].Col("feedback"), f => Telronex.Server.Req.Str(f["rating"]) == "down" && Telronex.Server.Req.Str(f["text"]) == "chat.picture");
        }
        finally { FileDialog.Answer = null; }
        // The route button opens the billing page, recognised by its label prefix.
        DeskApp.OnLoop(go.Activate);
        DeskProgram.WaitLabel(l => l.StartsWith("cm.pb.pre ") && l.Contains("billing", StringComparison.OrdinalIgnoreCase));
    }
}
