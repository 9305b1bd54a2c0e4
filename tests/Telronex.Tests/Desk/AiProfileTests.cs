/*
 * Drives the desktop app's AI profile editor through its GTK and libadwaita widgets and checks
 * each change against the server. Each test signs in through the shared DeskProgram fixture and
 * opens the editor from the AI tab, the account menu or a profile route. Widgets are found by CSS
 * class, tooltip or label, where labels and tooltips are matched against key strings such as
 * nav.ai. Clicks and typing go through DeskApp.OnLoop on the UI loop, and the outcome is polled
 * for: DeskApp.WaitFor for widgets, InDialog for dialog content, and Until for server state.
 * Server state is read through AiProfileService or straight from Telronex.Server.Store under its
 * lock, and file choosers are answered by setting FileDialog.Answer.
 */
using Gtk;
using Telronex.Core.I18n;
using Telronex.Core.Panel;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// J54 the AI profile editor, reached from the chat page's AI tab.
[Collection("desk")]
public class AiProfileTests(DeskProgram desk)
{
    /// <summary>
    /// Flattens every widget under the visible top-level windows. It reads the live widget tree, so
    /// every caller here runs it inside DeskApp.OnLoop.
    /// </summary>
    static List<Widget> Shown() => Window.ListToplevels().Where(w => w.GetVisible()).SelectMany(DeskApp.All).ToList();

    /// <summary>
    /// Matches a button's own label or any Label inside it, so chips whose text sits in a child box
    /// are found too. Hidden or insensitive buttons are skipped until they become usable.
    /// </summary>
    static Button Named(string label) => DeskApp.WaitFor<Button>(b => b.GetVisible() && b.GetSensitive() && (b.GetLabel() == label || DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == label)));

    /// <summary>
    /// Polls only the contents of open Adw dialogs, up to 200 times 100 ms apart (about 20
    /// seconds), so a same-named widget in the main window is never returned. Each look is taken on
    /// the UI loop.
    /// </summary>
    static T InDialog<T>(Func<T, bool> match) where T : Widget
    {
        for (var i = 0; i < 200; i++)
        {
            if (DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().SelectMany(DeskApp.All).OfType<T>().FirstOrDefault(match)) is { } hit) return hit;
            Thread.Sleep(100);
        }
        throw new TimeoutException("not in a dialog");
    }

    /// <summary>
    /// Retries the async check up to 100 times 100 ms apart (about 10 seconds), then asserts one
    /// last check. A condition that never holds therefore fails as an assertion rather than
    /// hanging.
    /// </summary>
    static async Task Until(Func<Task<bool>> ok)
    {
        for (var i = 0; i < 100 && !await ok(); i++) await Task.Delay(100);
        Assert.True(await ok());
    }

    [Fact]
    public async Task J54_IdentityHandleImproveVoicesPhotoAndTry()
    {
        // A second onboarded account claims a handle first, so the handle check has a taken name
        // to report. The eight hex characters from a fresh Guid keep the name unique across runs.
        var (other, _) = await DeskProgram.OnboardedAsync();
        var taken = "taken" + Guid.NewGuid().ToString("N")[..8];
        Assert.True((await new AiProfileService(other).SaveHandleAsync(taken, Lang.En)).Ok);
        var (_, email) = await desk.SignedInAsync();
        // An API session as the signed-in user, used to read back what the page saved.
        var svc = new AiProfileService(await DeskProgram.ApiAsAsync(email, "secret-pass-1"));
        var tab = DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-tab") && DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "nav.ai"));
        DeskApp.OnLoop(tab.Activate);

        var name = DeskApp.WaitFor<Entry>(e => e.HasCssClass("ory-ai-name"));          // identity: the AI's name
        // Activate commits the name, and Until then waits for the server to hold it.
        DeskApp.OnLoop(() => { name.SetText("Lia"); name.Activate(); });
        await Until(async () => (await svc.ProfileAsync()).Profile?.AiName == "Lia");

        var handle = DeskApp.WaitFor<Entry>(e => e.HasCssClass("ory-ai-handle-in"));   // the @handle with its check
        DeskApp.OnLoop(() => handle.SetText(taken));
        // Just setting the text triggers the availability check; the state label must gain the
        // error class without any Activate.
        DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-ai-hstate") && l.HasCssClass("ory-error"));
        var mine = "lia" + Guid.NewGuid().ToString("N")[..8];
        DeskApp.OnLoop(() => handle.SetText(mine));
        // A free handle first shows the ok mark; only Activate saves it, after which the label
        // switches to the saved mark and the server returns it.
        DeskProgram.WaitLabel(l => l == "✓ ai.h.ok");
        DeskApp.OnLoop(handle.Activate);
        DeskProgram.WaitLabel(l => l == "✓ ai.h.saved");
        Assert.Equal(mine, (await svc.HandlesAsync()).Ai);

        // The improve button is found by its tooltip prefix and must be sensitive. Success is
        // judged only by AgentRole becoming non-empty on the server.
        var improve = DeskApp.WaitFor<Button>(b => (b.GetTooltipText() ?? "").StartsWith("ai.fld.gen - ") && b.GetSensitive());   // improve with AI
        DeskApp.OnLoop(improve.Activate);
        await Until(async () => !string.IsNullOrEmpty((await svc.ProfileAsync()).Profile?.AgentRole));

        // Voice cards appear only after spoken replies are switched on and the voice picker is
        // opened.
        var audio = DeskApp.WaitFor<Switch>(s => s.GetTooltipText() == "w.bt_pf_audio");   // voice: the native voices
        DeskApp.OnLoop(() => audio.SetActive(true));
        DeskApp.OnLoop(Named("w.bt_pf_voice_pick").Activate);
        DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-ai-vcard"));
        // Index 1 is taken, so the assert first requires at least two cards.
        var voices = DeskApp.OnLoop(() => Shown().OfType<Button>().Where(b => b.HasCssClass("ory-ai-vcard")).ToList());
        Assert.True(voices.Count > 1);
        var voice = voices[1];
        DeskApp.OnLoop(voice.Activate);
        DeskApp.WaitFor<Button>(b => b == voice && b.HasCssClass("on"));
        Assert.False(string.IsNullOrEmpty((await svc.ProfileAsync()).Profile?.VoiceId));
        // The test button is the first Button inside the card other than the card itself. It is
        // sensitive again once playback has come back.
        var test = DeskApp.OnLoop(() => DeskApp.All(voice).OfType<Button>().First(b => b != voice));
        DeskApp.OnLoop(test.Activate);                                                  // its voice test comes back and plays
        DeskApp.WaitFor<Button>(b => b == test && b.GetSensitive());
        // No save-error toast may be showing in any visible overlay.
        Assert.DoesNotContain(DeskApp.OnLoop(() => Shown().OfType<Adw.ToastOverlay>().SelectMany(o => o.Toasts).Select(t => t.GetTitle()).ToList()), t => t == "w.bt_save_err");

        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "w.prof_edit_photo_tt").Activate);   // photo from the gallery
        DeskApp.OnLoop(InDialog<Button>(b => b.HasCssClass("ory-aix-galitem") && b.GetTooltipText() == "g3").Activate);
        DeskApp.OnLoop(InDialog<Button>(b => b.GetLabel() == "aix.ph.save").Activate);
        // The gallery item with tooltip g3 must become an avatar URL containing "/3.". The store
        // is read under Store.Lock because the server writes to it concurrently.
        await Until(() => { lock (Telronex.Server.Store.Lock) return Task.FromResult(Telronex.Server.Store.ByEmail[email].Profile["ai_avatar_url"]?.ToString().Contains("/3.") == true); });

        var ask = DeskApp.WaitFor<Entry>(e => e.HasCssClass("ory-aix-tryin"));          // the try-it chat
        DeskApp.OnLoop(() => { ask.SetText("Who are you?"); ask.Activate(); });
        var reply = DeskApp.WaitFor<Box>(b => b.HasCssClass("ory-aix-in"));
        // The reply bubble's first label must contain the question text.
        Assert.Contains("Who are you", DeskApp.OnLoop(() => DeskApp.All(reply).OfType<Label>().First().GetLabel()));
    }

    // Business, communication, languages and the three long texts: each saved to the profile as the user leaves it;
    // the last language can't be taken away.
    [Fact]
    public async Task J54_BusinessCommunicationLanguagesAndTheLongTexts()
    {
        var (_, email) = await desk.SignedInAsync();
        var svc = new AiProfileService(await DeskProgram.ApiAsAsync(email, "secret-pass-1"));
        // The main language is set to de before the page opens, so the language list starts as de
        // alone. Adding French then gives fr,de, and removing German leaves fr.
        await svc.SetAsync("idioma_principal", "de");
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-tab") && DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "nav.ai")).Activate);

        // Finds the Entry whose parent holds the given caption label, so a field is located by the
        // caption above it.
        Entry Under(string label) => DeskApp.WaitFor<Entry>(e => e.GetParent() is { } p && DeskApp.All(p).OfType<Label>().Any(l => l.GetLabel() == label));
        var (real, company) = (Under("w.prof_label_real_name"), Under("w.prof_label_company"));
        DeskApp.OnLoop(() => { real.SetText("Rita Sousa"); real.Activate(); company.SetText("Sousa Lda"); company.Activate(); });
        var country = DeskApp.WaitFor<MenuButton>(m => m.GetTooltipText() == "w.bt_pf_country");
        DeskApp.OnLoop(() => country.GetPopover()!.Popup());
        var search = DeskApp.WaitFor<SearchEntry>(e => e.GetPlaceholderText() == "ai.cty.search");
        // Choosing Portugal fills the time zone shown on the page; the country is later checked as
        // PT.
        DeskApp.OnLoop(() => { search.SetText("Portugal"); search.Activate(); });
        DeskProgram.WaitLabel(l => l == "ai.tz: Europe/Lisbon");

        foreach (var chip in new[] { "w.bt_pf_t_formal", "ai.st.short" }) DeskApp.OnLoop(Named(chip).Activate);   // communication
        var emojis = DeskApp.WaitFor<Switch>(s => s.GetTooltipText() == "w.bt_pf_emojis");
        DeskApp.OnLoop(() => emojis.SetActive(true));
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "Français").Activate);                 // languages
        await Until(async () => (await svc.ProfileAsync()).Profile?.Languages == "fr,de");
        DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "Français" && b.HasCssClass("on"));       // the page took the answer
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "Deutsch").Activate);
        await Until(async () => (await svc.ProfileAsync()).Profile?.Languages == "fr");
        DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "Deutsch" && !b.HasCssClass("on"));
        var fr = DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "Français");
        // Clicking the only remaining language must leave it selected.
        DeskApp.OnLoop(fr.Activate);                                                    // the last one stays
        Assert.True(DeskApp.OnLoop(() => fr.HasCssClass("on")));

        // The three areas are taken in page order; the asserts below tie them to role, goal and
        // restrictions in that order.
        var areas = DeskApp.OnLoop(() => Shown().OfType<TextView>().Where(t => t.HasCssClass("ory-ai-area")).ToList());
        var texts = new[] { "Sells shoes", "Book a fitting", "Never quote prices" };
        for (var i = 0; i < 3; i++)
        {
            var (area, text) = (areas[i], texts[i]);
            // Focus goes into the area, its text is set, and focus then moves to the real-name
            // entry. The save happens as the area is left, which is why no Activate is used.
            DeskApp.OnLoop(() => { area.GrabFocus(); area.GetBuffer().SetText(text, -1); real.GrabFocus(); });
        }
        // Only the last text, Restrictions, is waited for before every saved field is compared at
        // once.
        await Until(async () => (await svc.ProfileAsync()).Profile is { Restrictions: "Never quote prices" });
        var p = (await svc.ProfileAsync()).Profile!;
        Assert.Equal(("Rita Sousa", "Sousa Lda", "PT", "Europe/Lisbon"), (p.RealName, p.CompanyName, p.Country, p.Timezone));
        Assert.Equal(("formal", "short", true, "fr"), (p.Tone, p.MessageStyle, p.UseEmojis, p.Languages));
        Assert.Equal(("Sells shoes", "Book a fitting"), (p.AgentRole, p.ConversationGoal));

        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-ai-orychip") && b.GetVisible()).Activate);   // the OryId badge: its card
        var position = InDialog<Entry>(e => e.GetPlaceholderText() == "aix.ory.posPh");
        // The position is typed without Activate; the store must still receive it as
        // agent_position.
        DeskApp.OnLoop(() => position.SetText("Front desk"));
        await Until(() => { lock (Telronex.Server.Store.Lock) return Task.FromResult(Telronex.Server.Store.ByEmail[email].Profile["agent_position"]?.ToString() == "Front desk"); });
        // Open dialogs are closed so the next test does not start with this card on screen.
        DeskApp.OnLoop(() => { foreach (var d in Adw.Dialog.OpenDialogs().ToList()) d.Close(); });
    }

    // The photo from a file: the crop square drawn from the file's real pixels (the stand-in's images go through
    // SkiaSharp), saved as a 512 px JPEG and uploaded; a file that isn't an image is refused.
    [Fact]
    public async Task J54_PhotoUploadedFromAFile()
    {
        var (_, email) = await desk.SignedInAsync();
        var tab = DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-tab") && DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "nav.ai"));
        DeskApp.OnLoop(tab.Activate);
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "w.prof_edit_photo_tt").Activate);
        var up = InDialog<Button>(b => b.GetLabel() == "aix.ph.up");
        // The bad file carries a .png name but holds text, so refusal must come from the content
        // and not the extension.
        var (bad, png) = (Path.Combine(Path.GetTempPath(), $"note-{Guid.NewGuid():N}.png"), Path.Combine(Path.GetTempPath(), $"me-{Guid.NewGuid():N}.png"));
        File.WriteAllText(bad, "not a picture");
        // A 64×32 image split at x = 32 gives a hard red/blue edge for judging the crop.
        using (var bmp = new SkiaSharp.SKBitmap(64, 32))                   // left half red, right half blue
        {
            using (var c = new SkiaSharp.SKCanvas(bmp)) { c.Clear(SkiaSharp.SKColors.Red); c.DrawRect(32, 0, 32, 32, new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Blue }); }
            File.WriteAllBytes(png, bmp.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
        }
        try
        {
            FileDialog.Answer = (_, _) => [bad];
            DeskApp.OnLoop(up.Activate);
            DeskApp.WaitFor<Adw.ToastOverlay>(o => o.Toasts.Any(t => t.GetTitle() == "aix.ph.badimg"));
            FileDialog.Answer = (_, _) => [png];
            DeskApp.OnLoop(up.Activate);
            // Waits until the crop picture has an image and its container is visible, which shows
            // the file was decoded.
            InDialog<Picture>(p => p.HasCssClass("ory-aix-crop") && p.GetPaintable() is not null && p.GetParent()!.GetVisible());
        }
        finally { FileDialog.Answer = null; File.Delete(bad); File.Delete(png); }
        var save = InDialog<Button>(b => b.GetLabel() == "aix.ph.save");
        DeskApp.OnLoop(save.Activate);
        string? url = null;
        await Until(() => { lock (Telronex.Server.Store.Lock) url = Telronex.Server.Store.ByEmail[email].Profile["ai_avatar_url"]?.ToString(); return Task.FromResult(url?.StartsWith("uploads/") == true); });
        using var http = new HttpClient { BaseAddress = TestServer.Url };    // the server answers the uploaded JPEG
        // The relative uploads/ URL is resolved against TestServer.Url.
        using var jpeg = SkiaSharp.SKBitmap.Decode(await http.GetByteArrayAsync(url));
        Assert.Equal((512, 512), (jpeg.Width, jpeg.Height));
        // At 512 px, x = 128 and x = 384 lie a quarter in from each side at mid-height. The colour
        // thresholds leave room for JPEG error.
        var (left, right) = (jpeg.GetPixel(128, 256), jpeg.GetPixel(384, 256));   // the middle of the photo, covering the square
        Assert.True(left.Red > 200 && left.Blue < 60 && right.Blue > 200 && right.Red < 60, $"{left} {right}");

        // The photo dialog must close once the upload has answered, before it is opened again.
        await Until(() => Task.FromResult(!DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().SelectMany(DeskApp.All).Contains(save))));   // closed once the upload answered
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "w.prof_edit_photo_tt").Activate);   // then removed
        DeskApp.OnLoop(InDialog<Button>(b => b.GetLabel() == "aix.ph.rm").Activate);
        // Removing the photo stores an empty URL rather than deleting the key.
        await Until(() => { lock (Telronex.Server.Store.Lock) return Task.FromResult(Telronex.Server.Store.ByEmail[email].Profile["ai_avatar_url"]?.ToString() == ""); });
    }

    // The try-it chat: a photo attached with a question is answered; on the free plan the microphone is locked.
    [Fact]
    public async Task J54_TryItChatWithAPhotoAndTheMicLockedOnTheFreePlan()
    {
        await desk.SignedInAsync();
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-tab") && DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "nav.ai")).Activate);
        var ask = DeskApp.WaitFor<Entry>(e => e.HasCssClass("ory-aix-tryin"));
        var png = Path.Combine(Path.GetTempPath(), $"shelf-{Guid.NewGuid():N}.png");
        // A blank 8×8 PNG is enough for an attachment.
        using (var bmp = new SkiaSharp.SKBitmap(8, 8)) File.WriteAllBytes(png, bmp.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
        // Set before the attach click and reset in finally, so later tests never get this file.
        FileDialog.Answer = (_, _) => [png];
        try
        {
            DeskApp.OnLoop(() => ask.SetText("Is this shelf tidy?"));
            DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "aix.try.attach").Activate);
            // The outgoing bubble must hold the picture and also the typed question.
            var sent = DeskApp.WaitFor<Box>(b => b.HasCssClass("ory-aix-out") && DeskApp.All(b).OfType<Picture>().Any());
            Assert.Contains("Is this shelf tidy?", DeskApp.OnLoop(() => DeskApp.All(sent).OfType<Label>().Select(l => l.GetLabel()).ToList()));
            // The reply counts only when a label in an incoming bubble contains the question's
            // words.
            DeskApp.WaitFor<Box>(b => b.HasCssClass("ory-aix-in") && DeskApp.All(b).OfType<Label>().Any(l => (l.GetLabel() ?? "").Contains("shelf tidy")));
        }
        finally { FileDialog.Answer = null; File.Delete(png); }
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "aix.try.mic").Activate);
        // On the free plan the mic gives the locked toast instead of recording.
        DeskApp.WaitFor<Adw.ToastOverlay>(o => o.Toasts.Any(t => t.GetTitle() == "aix.try.locked"));
    }

    // On a paid plan with spoken replies on, a spoken question (a tone into the null sink, whose monitor is the
    // microphone) is transcribed, answered, and the answer comes back as a voice note.
    [Fact]
    public async Task J54_TryItChatAnswersASpokenQuestionWithAVoiceNote()
    {
        var (_, email) = await desk.SignedInAsync();
        using (var http = new System.Net.Http.HttpClient())
            (await System.Net.Http.Json.HttpClientJsonExtensions.PostAsJsonAsync(http, new Uri(TestServer.Url, "__test/plan"), new { email, plan = "pro" })).EnsureSuccessStatusCode();
        // Spoken replies are enabled directly in the store, under its lock, before the page loads.
        lock (Telronex.Server.Store.Lock) Telronex.Server.Store.ByEmail[email].Profile["audio_ativo"] = true;
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-tab") && DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "nav.ai")).Activate);
        var mic = DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "aix.try.mic" && b.GetMapped());
        DeskApp.OnLoop(mic.Activate);
        // The ory-rec class marks the mic as recording.
        DeskApp.WaitFor<Button>(b => b == mic && b.HasCssClass("ory-rec"));
        // 16000 samples per second × 2 bytes × 2 seconds = 64000 bytes of mono 16-bit audio.
        var pcm = new byte[16000 * 2 * 2];
        // A 440 Hz sine at amplitude 8000 of 32767, written in the machine's byte order, which
        // matches s16le on a little-endian host.
        for (var i = 0; i < pcm.Length / 2; i++) BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / 16000)));
        // pacat plays the tone to the default sink, and the mic picks it up from there.
        using (var play = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pacat", ["--playback", "--rate=16000", "--channels=1", "--format=s16le"]) { RedirectStandardInput = true })!)
        {
            play.StandardInput.BaseStream.Write(pcm);
            play.StandardInput.Close();
            // Waits up to 10 seconds for playback to finish before recording stops.
            play.WaitForExit(10000);
        }
        DeskApp.OnLoop(mic.Activate);
        // The mic emoji is two UTF-16 chars, so a length above 3 needs at least two more chars of
        // transcript.
        DeskApp.WaitFor<Label>(l => (l.GetLabel() ?? "").StartsWith("🎙") && l.GetLabel()!.Length > 3);   // what was heard
        DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "aix.try.vn" && b.GetMapped());             // the answer, spoken
    }

    // Reached from the account menu's AI row; the route /profile/<section>, as a telronex:// link brings it, opens
    // the AI profile at that section alone.
    [Fact]
    public async Task J54_FromTheAccountMenuAndTheProfileRoute()
    {
        await desk.SignedInAsync();
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "cm.menu").Activate);
        var pop = DeskApp.WaitFor<Popover>(p => p.GetVisible() && DeskApp.All(p).OfType<Label>().Any(l => l.GetLabel() == "top.addAccount"));
        // The popover is identified by its add-account row, and the last menu row labelled nav.ai
        // opens the editor.
        DeskApp.OnLoop(() => DeskApp.All(pop).OfType<Button>().Last(b => b.HasCssClass("ory-menu-row") && DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "nav.ai")).Activate());
        DeskApp.WaitFor<Entry>(e => e.HasCssClass("ory-ai-name") && e.GetMapped());
        // Returns to the chat page, so each route below opens the editor itself.
        DeskProgram.Action("go-chat");
        foreach (var (section, head, other) in new[] { ("langs", "W.BT_PF_LANGS", "W.PROF_SECTION_VOICE_CONFIG"), ("voice", "W.PROF_SECTION_VOICE_CONFIG", "W.BT_PF_LANGS") })
        {
            // The URI is handed to the default GApplication's Open, as an incoming link would be.
            DeskApp.OnLoop(() => Gio.Application.GetDefault()!.Open([Gio.FileHelper.NewForUri("telronex://profile/" + section)], ""));
            DeskApp.WaitFor<Label>(l => l.GetLabel() == head && l.GetMapped());
            // Only the routed section may show: the other section's heading must not be mapped
            // anywhere.
            Assert.DoesNotContain(DeskApp.OnLoop(() => Shown().OfType<Label>().Where(l => l.GetMapped()).Select(l => l.GetLabel()).ToList()), l => l == other);
        }
        // Leaves the app on the chat page for the next test.
        DeskProgram.Action("go-chat");
    }

    // The microphone: Debian's PulseAudio with a null sink's monitor as the source (.ci/run starts it).
    [Fact]
    public async Task J54_VoiceCloneFromARecording()
    {
        var (_, email) = await desk.SignedInAsync();
        var tab = DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-tab") && DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "nav.ai"));
        DeskApp.OnLoop(tab.Activate);
        var audio = DeskApp.WaitFor<Switch>(s => s.GetTooltipText() == "w.bt_pf_audio");
        DeskApp.OnLoop(() => audio.SetActive(true));
        DeskApp.OnLoop(Named("w.bt_pf_voice_pick").Activate);
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "aix.vc.title").Activate);
        var create = DeskApp.WaitFor<Button>(b => b.GetLabel() == "aix.vc.create");
        // Create stays disabled until something has been recorded.
        Assert.False(DeskApp.OnLoop(create.GetSensitive));                               // nothing recorded yet
        // The name entry is the first Entry beside the create button.
        DeskApp.OnLoop(() => DeskApp.All(create.GetParent()!).OfType<Entry>().First().SetText("My voice"));
        var record = DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "aix.vc.rec");
        DeskApp.OnLoop(record.Activate);
        // The recording label ends in seconds, for example "aix.vc.stop · 0:03". Its last two
        // chars are parsed and must reach at least 3.
        DeskProgram.WaitLabel(l => l.StartsWith("aix.vc.stop · 0:") && int.Parse(l[^2..]) >= 3);                           // three seconds heard
        DeskApp.OnLoop(record.Activate);
        // The label reports one recording once stopping is done.
        DeskProgram.WaitLabel(l => l == "1 aix.vc.n");
        DeskApp.OnLoop(create.Activate);
        // The new voice's card carries its name as the tooltip.
        DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-ai-vcard") && b.GetTooltipText() == "My voice");   // listed among the voices
        lock (Telronex.Server.Store.Lock)
            Assert.Equal("My voice", Assert.Single(Telronex.Server.Store.ByEmail[email].Col("voices"))["name"]!.GetValue<string>());
    }
}
