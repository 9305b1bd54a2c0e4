/*
 * Checks rules the jobs depend on by calling the core directly: event-stream framing, deep-link
 * parsing, global shortcuts, Markdown rendering, clearing local data and whether the app starts
 * hidden. Only the local-data case touches the disk, in new temporary folders; the rest are pure
 * calls.
 */
using System.Text;
using Telronex.Core;
using Telronex.Core.Api;
using Telronex.Core.Panel;
using Telronex.Core.Session;

namespace Telronex.Tests.Core;

// The core's own rules that the jobs rest on, through the core's code.
public class RulesTests
{
    [Fact]
    public async Task EventStreamFramesAreHandedOnAsTheyEnd()
    {
        // The stream holds a comment line, a named event split over two data lines, extra blank
        // lines, an unnamed event and an unfinished one; the split data is expected joined with no
        // separator and the unnamed event reported as message.
        var text = ": heartbeat\n\nevent: delta\ndata: Hel\ndata: lo\n\n\n\ndata: {\"x\":1}\n\nevent: final\ndata: done";
        var seen = new List<(string, string)>();
        await TelronexApi.ReadEventsAsync(new MemoryStream(Encoding.UTF8.GetBytes(text)), (e, d) => seen.Add((e, d)));
        // The last frame has no blank line after it: it never ended, so it is not handed on.
        Assert.Equal([("delta", "Hello"), ("message", "{\"x\":1}")], seen);
    }

    /// <summary>
    /// The first segment after the scheme is dropped and the rest becomes the page, or / when
    /// nothing is left; quotes and the scheme's case don't matter, an auth link gives an empty page
    /// rather than null, and another scheme or blank input gives null.
    /// </summary>
    [Theory]
    [InlineData("telronex://chat", "/")]
    [InlineData("\"telronex://panel/chat\"", "/chat")]
    [InlineData("TELRONEX://chat/activity/leads", "/activity/leads")]
    [InlineData("telronex://auth-done?token=abc", "")]
    [InlineData("https://app.example/chat", null)]
    [InlineData("  ", null)]
    public void DeepLinkPage(string raw, string? page) => Assert.Equal(page, DeepLink.Page(raw));

    [Fact]
    public void DeepLinkFoundInArgumentsAndCommandLine()
    {
        // Find returns the matching argument with its quotes, while InCommandLine cuts the link
        // out of a whole command line without them, or gives null when there is none.
        Assert.Equal("\"telronex://chat/x\"", DeepLink.Find(["--tray", "\"telronex://chat/x\""]));
        Assert.Equal("telronex://auth-done?token=X", DeepLink.InCommandLine("app.exe \"telronex://auth-done?token=X\" --x"));
        Assert.Null(DeepLink.InCommandLine("app.exe --tray"));
    }

    [Fact]
    public void ShortcutsParseAndCompare()
    {
        // Parsing ignores case and the spaces around the plus signs.
        Assert.Equal(new Shortcut(true, false, true, false, "Space"), Shortcuts.Parse("ctrl + shift + space"));
        Assert.Null(Shortcuts.Parse("Shift+A"));        // no Ctrl, Alt or Win
        Assert.Null(Shortcuts.Parse("Ctrl+A+B"));       // two keys
        // Modifiers match whatever order they are written in.
        Assert.True(Shortcuts.Same("Shift+Alt+O", Shortcuts.QuickBarAlt));
        // The quick bar wins a tie: the window key is not registered when it is the quick bar's.
        Assert.Null(Shortcuts.WindowEffective("Alt+Space", "Alt+Space"));
        // A window key equal to the quick bar's alternate is refused too; an accepted one comes
        // back as given.
        Assert.Null(Shortcuts.WindowEffective("Alt+Shift+O", "Ctrl+Space"));
        Assert.Equal("Ctrl+Shift+Space", Shortcuts.WindowEffective("Ctrl+Shift+Space", "Alt+Space"));
    }

    [Fact]
    public void MarkdownIsEscapedThenFormatted()
    {
        // Escaping runs before formatting, so the raw <b> stays text, and a code span's contents
        // are not formatted.
        Assert.Equal("<strong>a</strong> &lt;b&gt; <code>*x*</code>", MarkdownRenderer.ToHtml("**a** <b> `*x*`"));
        Assert.Equal("<pre><code class=\"language-cs\">var x;\n</code></pre>", MarkdownRenderer.ToHtml("```cs\nvar x;\n```"));
        // Without a language name the newline after the opening fence stays inside the block,
        // unlike the cs case above.
        Assert.Equal("<pre><code>\n**a** *b* `c` https://x.example\n</code></pre>",
            MarkdownRenderer.ToHtml("```\n**a** *b* `c` https://x.example\n```"));          // a code block is shown as written
        Assert.Contains("<a href=\"https://x.example/a\" target=\"_blank\" rel=\"noopener\">go</a>",
            MarkdownRenderer.ToHtml("[go](https://x.example/a)"));
        Assert.Equal("", MarkdownRenderer.ToHtml(null));
    }

    [Fact]
    public void ClearingLocalDataResetsPrefsKeepsTheSessionAndWhatWasSeen()
    {
        // Four files are written; clearing is expected to report three and leave the session file
        // in place.
        var dir = Directory.CreateTempSubdirectory().FullName;
        new Prefs { WelcomeSeen = true, Theme = "dark", StartInTray = false }.SaveTo(Path.Combine(dir, LocalData.PrefsFile));
        File.WriteAllText(Path.Combine(dir, "fs-activity.jsonl"), "{}");
        File.WriteAllText(Path.Combine(dir, "session"), "token");
        File.WriteAllText(Path.Combine(dir, "ai-avatar.png"), "png");     // the AI's photo, as the program saves it
        Assert.Equal(3, LocalData.Clear(dir));
        // The reset keeps WelcomeSeen, drops the theme and returns StartInTray to true although
        // false was saved.
        var prefs = Prefs.Load(Path.Combine(dir, LocalData.PrefsFile));
        Assert.True(prefs.WelcomeSeen);
        Assert.Null(prefs.Theme);
        Assert.True(prefs.StartInTray);
        Assert.False(File.Exists(Path.Combine(dir, "fs-activity.jsonl")));
        Assert.True(File.Exists(Path.Combine(dir, "session")));
        // A folder with nothing in it gives zero.
        Assert.Equal(0, LocalData.Clear(Directory.CreateTempSubdirectory().FullName));
    }

    /// <summary>
    /// Hidden only when the tray argument or autostart asks for it and the start-in-tray setting is
    /// on.
    /// </summary>
    [Theory]
    [InlineData(true, false, true, true)]
    [InlineData(false, true, true, true)]
    [InlineData(true, false, false, false)]   // --tray, but "start in tray" is off: the window shows
    [InlineData(false, false, true, false)]
    public void StartsHiddenOnlyWhenAskedAndAllowed(bool trayArg, bool autostart, bool trayOn, bool hidden) =>
        Assert.Equal(hidden, AppSettings.StartHidden(trayArg, autostart, trayOn));
}
