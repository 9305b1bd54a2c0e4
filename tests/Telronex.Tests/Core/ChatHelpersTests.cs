/*
 * Checks the core's chat helpers from outside the core: Markdown to HTML with escaping done before
 * markup, recognising links to the chat's own files, finding the line that asks for a picture, and
 * the voice detector. The voice checks build 320-sample frames and push them one at a time, so
 * detection time is counted in frames.
 */
using Telronex.Core;
using Telronex.Core.User;
using Telronex.Core.Voice;

namespace Telronex.Tests.Core;

// The core's chat helpers meant for other callers: the web renderer, the image-prompt finder, barge-in detection.
public class ChatHelpersTests
{
    [Fact]
    public void MarkdownRenderer_EscapesThenMarksUp()
    {
        // One input holds every inline form plus a raw tag and a fenced block, so a wrong order of
        // escaping and markup shows either as a live tag or as an escaped strong tag.
        var html = MarkdownRenderer.ToHtml("**Tea** and *cake* `a<b` at https://shop.example/x <script>\n```js\nlet x = 1;\n```");
        Assert.Contains("<strong>Tea</strong>", html);
        Assert.Contains("<em>cake</em>", html);
        Assert.Contains("<code>a&lt;b</code>", html);
        Assert.Contains("<a href=\"https://shop.example/x\" target=\"_blank\" rel=\"noopener\">", html);
        Assert.Contains("&lt;script&gt;", html);
        Assert.Contains("<pre><code class=\"language-js\">let x = 1;\n</code></pre>", html);
        Assert.Equal("", MarkdownRenderer.ToHtml(null));
    }

    /// <summary>
    /// A link counts as recognised when the output carries the file-link class; an encoded path
    /// escape, another host or a query string on a generated document must each stay unlinked.
    /// </summary>
    [Theory]
    [InlineData("[report](https://app.telronex.com/api/files/abcdefghij12/report.pdf)", true)]
    [InlineData("https://app.telronex.com/static/games/snake/index.html", true)]
    [InlineData("https://app.telronex.com/api/files/abcdefghij12/..%2F..%2Fetc", false)]   // a way out of the folder
    [InlineData("https://elsewhere.example/api/files/abcdefghij12/report.pdf", false)]     // another host
    [InlineData("https://app.telronex.com/static/gen/abc123/report.pdf", true)]             // a generated document
    [InlineData("https://app.telronex.com/static/gen/abc123/report.pdf?x=1", false)]
    public void MarkdownRenderer_LinksOnlyTheChatsOwnFiles(string text, bool linked)
        => Assert.Equal(linked, MarkdownRenderer.WithGameCardLinks(text).Contains("class=\"file-link\""));

    [Fact]
    public void MarkdownRenderer_AnHtmlFileOpensInTheViewerItsLabelNames()
    {
        // The link is expected to open the viewer under the play path for this game, with the
        // file's address added after u=.
        var html = MarkdownRenderer.WithGameCardLinks("[snake](https://app.telronex.com/static/games/snake/index.html)");
        Assert.Contains("'/static/play/snake?u='", html);
        Assert.DoesNotContain("document.location", html);   // not where the page's own address points
    }

    /// <summary>
    /// The whole matching line comes back from a message of several lines, not the message; a
    /// mention of images without a request, or blank text, gives null.
    /// </summary>
    [Theory]
    [InlineData("Hello\nplease create an image of a red bicycle\nthanks", "please create an image of a red bicycle")]
    [InlineData("desenha uma foto do gato", "desenha uma foto do gato")]
    [InlineData("what is an image format", null)]
    [InlineData("   ", null)]
    public void UserPrompts_ExtractPromptFindsTheLineAskingForAPicture(string text, string? prompt)
        => Assert.Equal(prompt, UserPrompts.ExtractPrompt(text));

    /// <summary>
    /// Fills one frame from a function of the running sample index; at is passed by ref so
    /// consecutive frames continue the same wave without a jump in phase.
    /// </summary>
    static float[] Frame(Func<int, float> sample, ref int at)
    {
        var f = new float[320];                                         // 20 ms at 16 kHz
        for (var i = 0; i < f.Length; i++, at++) f[i] = sample(at);
        return f;
    }

    [Fact]
    public void VoiceDetector_BargesInOnAVoiceNotOnNoise()
    {
        var voice = new VoiceDetector();
        int at = 0, frames = 0;
        var heard = default(VoiceDetector.Frame);
        // heard starts as the default Frame, whose BargeIn is false, so the loop runs; frames++ is
        // evaluated only while there is no barge-in, so on exit frames equals the frames pushed,
        // capped at 50.
        while (!heard.BargeIn && frames++ < 50)
            heard = voice.Push(Frame(i => 0.3f * MathF.Sin(2 * MathF.PI * 180 * i / VoiceDetector.Rate), ref at), speaking: true);
        Assert.True(heard.BargeIn);
        Assert.InRange(frames, 6, 12);                                  // about VoicedMs of a voiced sound

        var noise = new VoiceDetector();
        // A fixed seed gives the same noise, uniform between -0.5 and 0.5, on every run.
        var rnd = new Random(7);
        at = 0;
        for (var n = 0; n < 50; n++)
            Assert.False(noise.Push(Frame(_ => (float)(rnd.NextDouble() - 0.5), ref at), speaking: true).BargeIn);

        var quiet = new VoiceDetector();                                // while the reply is silent: never a barge-in
        at = 0;
        for (var n = 0; n < 50; n++)
            Assert.False(quiet.Push(Frame(i => 0.3f * MathF.Sin(2 * MathF.PI * 180 * i / VoiceDetector.Rate), ref at), speaking: false).BargeIn);

        // 1600 samples at two bytes each make 3200 data bytes after the 44-byte WAV header, which
        // opens with the RIFF tag.
        var wav = VoiceDetector.Wav(voice.Take(1600));
        Assert.Equal(44 + 3200, wav.Length);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
    }
}
