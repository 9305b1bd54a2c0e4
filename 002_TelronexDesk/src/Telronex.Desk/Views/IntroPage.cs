using System;
using System.Net.Http;
using System.Threading.Tasks;
using Adw;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Desk.Views;

// The start page: the logo over the hero video. A returning user is taken
// on after a short while; a first-time user moves on with the button, and
// the video plays again ten seconds after it ends. The About link opens
// the site.
//
// Playback falls back to a still image when reduced motion is on or the
// file will not play.
internal sealed class IntroPage
{
    static string T(string key) => Strings.Get(TelronexApp.Lang, key);

    private readonly Box _root = Box.New(Orientation.Vertical, 0);
    private readonly Overlay _frame = Overlay.New();
    private readonly Picture _picture = Picture.New();
    private readonly Widget _logo;
    private readonly Picture _logoPicture;
    private readonly Box _fade = Box.New(Orientation.Vertical, 0);
    private readonly Label _offline = Ui.Label("", "ory-intro-offline", true);
    private MediaFile? _media;
    private Button? _sound;
    /// <summary>
    /// GLib source ids, where 0 means no timer is pending.
    /// </summary>
    private uint _replay;
    private uint _auto;
    private int _w, _h;
    private bool _gone;
    /// <summary>
    /// _checking keeps the button and the auto timer from running two online loops at once.
    /// </summary>
    private bool _checking;

    public event Action? Done;

    public Widget Widget => _root;

    public IntroPage()
    {
        _root.AddCssClass("ory-page");
        _root.SetValign(Align.Fill);

        // Animations turned off in GTK settings count as reduced motion. With no settings object,
        // motion is not reduced.
        var reduced = Gtk.Settings.GetDefault() is { GtkEnableAnimations: false };
        _picture.SetContentFit(ContentFit.Cover);
        _picture.SetCanShrink(true);
        _frame.SetChild(_picture);
        _frame.SetOverflow(Overflow.Hidden);
        _frame.SetHexpand(true);
        _frame.SetVexpand(true);

        // Play returns false only when the file cannot be opened. Errors during playback reach
        // Still through the notify handler.
        if (reduced || !Play()) Still();

        // The scrim runs from the lower part of the frame down to the page
        // colour at the bottom.
        _fade.AddCssClass("ory-intro-fade");
        _fade.SetValign(Align.End);
        _fade.SetCanTarget(false); // the video keeps its clicks
        _frame.AddOverlay(_fade);

        // The sound button and the tap to replay exist only when the video started. Still hides
        // the button later if playback fails.
        if (_media != null)
        {
            _sound = Button.New();
            _sound.AddCssClass("ory-intro-sound");
            _sound.SetHalign(Align.End);
            _sound.SetValign(Align.Start);
            _sound.SetMarginTop(14);
            _sound.SetMarginEnd(14);
            _sound.OnClicked += (_, _) => ToggleSound();
            SoundIcon();

            // Click the video to play it through again.
            var tap = GestureClick.New();
            tap.OnReleased += (_, _) => Replay();
            _picture.AddController(tap);
        }

        // The logo and the button rest together at the bottom.
        _logoPicture = (Picture)Ui.Logo(190, 70);
        var clamp = Clamp.New();
        clamp.SetMaximumSize(190);
        clamp.SetChild(_logoPicture);
        clamp.SetHalign(Align.Center);
        _logoPicture.SetHalign(Align.Center);
        _logo = clamp;

        var go = Button.NewWithLabel(T("welcome.go"));
        go.AddCssClass("ory-intro-start");
        go.SetHalign(Align.Center);
        go.SetMarginTop(14);
        go.OnClicked += (_, _) => GoWhenOnlineAsync();

        var about = Button.NewWithLabel(T("intro.about"));
        about.AddCssClass("flat");
        about.AddCssClass("ory-link-muted");
        about.SetHalign(Align.Center);
        about.SetMarginTop(8);
        about.OnClicked += (_, _) => Ui.OpenUri(T("intro.site"));

        var bottom = Box.New(Orientation.Vertical, 0);
        bottom.SetValign(Align.End);
        bottom.SetHalign(Align.Center);
        bottom.SetMarginBottom(22);
        bottom.Append(_logo);
        bottom.Append(go);
        _offline.SetHalign(Align.Center);
        _offline.SetJustify(Justification.Center);
        _offline.SetVisible(false);
        bottom.Append(_offline);
        bottom.Append(about);
        // The welcome screen is the place to see what version you have.
        var version = Ui.Label("1.2.99", "ory-intro-version");
        version.SetHalign(Align.Center);
        bottom.Append(version);
        _frame.AddOverlay(bottom);
        if (_sound != null) _frame.AddOverlay(_sound);

        _root.Append(_frame);

        // The scrim and the logo follow the size of the window.
        _root.AddTickCallback((w, _) =>
        {
            Size(w.GetWidth(), w.GetHeight());
            return true;
        });

        if (Services.Prefs.WelcomeSeen)
        {
            // A returning user moves on after 2 s with no video or 8.5 s with it. The id is zeroed
            // when the timer fires so Go never removes a spent source. A first-time user gets no
            // timer.
            _auto = GLib.Functions.TimeoutAdd(0,
                reduced || _media == null ? 2000u : 8500u,
                () => { _auto = 0; GoWhenOnlineAsync(); return false; });
        }
    }

    bool Play()
    {
        try
        {
            var media = MediaFile.NewForFilename(Ui.Asset("telronex_hero.mp4"));
            media.SetMuted(Services.Prefs.IntroMuted);
            // Notify fires for every property, and only error and ended are acted on.
            media.OnNotify += (_, e) =>
            {
                if (e.Pspec.GetName() == "error" && media.GetError() is { } error)
                {
                    System.Console.Error.WriteLine("intro video: " + error.Message);
                    Still();
                    return;
                }
                if (e.Pspec.GetName() == "ended" && media.GetEnded()) Ended();
            };
            _picture.SetPaintable(media);
            media.Play();
            // _media is set only after playback started, so a failed open leaves it null and no
            // sound button is made.
            _media = media;
            return true;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            System.Console.Error.WriteLine("intro video: " + e.Message);
            return false;
        }
    }

    // Still replaces the video with a still image and hides the sound
    // button.
    void Still()
    {
        _media?.Pause();
        _media = null;
        _picture.SetFilename(Ui.Asset("telronex_hero_last.jpg"));
        _sound?.SetVisible(false);
    }

    void Size(int w, int h)
    {
        if (w == _w && h == _h) return;
        _w = w; _h = h;
        // The scrim is 42% of the height, never below 220 px. For example, h=800 gives 336 and
        // h=400 gives 220.
        _fade.SetSizeRequest(-1, (int)Math.Max(220, h * 0.42));
        // The logo takes about a third of the width, at most 190 pixels. Its
        // picture is left as it came (no expand), so the request is what
        // holds it there.
        var w2 = (int)Math.Min(w * 0.34, 190);
        _logoPicture.SetSizeRequest(w2, (int)(w2 * 0.37));
    }

    // Ended sends a returning user on; for a first-time user the last frame
    // stays and the video plays again ten seconds later.
    void Ended()
    {
        // An ended notice that arrives after the page has gone is ignored.
        if (_gone) return;
        if (Services.Prefs.WelcomeSeen) { GoWhenOnlineAsync(); return; }
        // Only one replay timer runs at a time. Its id is zeroed before Replay so Replay does not
        // remove a source that already ran.
        if (_replay == 0) _replay = GLib.Functions.TimeoutAdd(0, 10000, () =>
        {
            _replay = 0;
            Replay();
            return false;
        });
    }

    void Replay()
    {
        // A click during the ten-second wait cancels the pending timer, so the video does not
        // restart twice.
        if (_replay != 0) { GLib.Functions.SourceRemove(_replay); _replay = 0; }
        if (_media == null) return;
        // The sound stays as the viewer left it.
        _media.Seek(0);
        _media.Play();
    }

    // ToggleSound flips and saves the sound setting; unmuting a stopped
    // video starts it again.
    void ToggleSound()
    {
        Services.Prefs.IntroMuted = !Services.Prefs.IntroMuted;
        Services.Prefs.Save();
        if (_media != null)
        {
            _media.SetMuted(Services.Prefs.IntroMuted);
            // Muting never pauses the video; only unmuting affects playback, by restarting a
            // stopped video.
            if (!Services.Prefs.IntroMuted && !_media.GetPlaying()) _media.Play();
        }
        SoundIcon();
    }

    void SoundIcon()
    {
        var muted = Services.Prefs.IntroMuted;
        _sound.SetIconName(muted ? "audio-volume-muted-symbolic" : "audio-volume-high-symbolic");
        _sound.SetTooltipText(T(muted ? "intro.unmute" : "intro.mute"));
    }

    // GoWhenOnlineAsync is the start action and the automatic end. It waits
    // for the network when there is none, checking again every five seconds.
    async Task GoWhenOnlineAsync()
    {
        if (_gone || _checking) return;
        _checking = true;
        try
        {
            // The loop stops if the page went in the meantime, and Go then returns at once.
            while (!_gone && !await OnlineAsync())
            {
                _offline.SetText(T("off.retrying"));
                _offline.SetVisible(true);
                await Task.Delay(TimeSpan.FromSeconds(5));
            }
            _offline.SetVisible(false);
            Go();
        }
        finally { _checking = false; }
    }

    static async Task<bool> OnlineAsync()
    {
        try
        {
            // A fresh client is made per check, with an 8 s timeout. Any response, even an error
            // status, counts as online, since only exceptions return false. Reading headers only
            // skips the body.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var r = await http.GetAsync(
                new Uri(TelronexApi.BaseUri, "site.webmanifest"),
                HttpCompletionOption.ResponseHeadersRead);
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return false; }
    }

    private void Go()
    {
        if (_gone) return;
        _gone = true;
        // Both timers are removed so neither fires into a torn-down page.
        foreach (var id in new[] { _auto, _replay })
        {
            if (id != 0) GLib.Functions.SourceRemove(id);
        }
        // Stop the decoder before releasing the only other reference to it.
        _media?.Pause();
        _picture.SetPaintable(null);
        _media = null;
        while (_root.GetFirstChild() is { } child) _root.Remove(child);
        _root.SetVisible(false);
        // WelcomeSeen is set on the first leave, so the next start counts as returning.
        if (!Services.Prefs.WelcomeSeen)
        {
            Services.Prefs.WelcomeSeen = true;
            Services.Prefs.Save();
        }
        // Done fires last, after the page is emptied and hidden.
        Done?.Invoke();
    }
}
