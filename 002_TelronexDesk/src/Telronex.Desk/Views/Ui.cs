using Gtk;
using Telronex.Core.I18n;

namespace Telronex.Desk.Views;

/// <summary>Small, dependency-free widget helpers shared by every page.</summary>
internal static class Ui
{
    /// <summary>
    /// Assets are resolved next to the executable, not against the working directory.
    /// </summary>
    public static string Asset(string name) => Path.Combine(AppContext.BaseDirectory, "Assets", name);

    /// <summary>Credits a control costs (code shown to staff; never charged).
    /// Uniform: one entity for every button, writer-decided, keyed by action
    /// so it is the same everywhere the action appears.</summary>
    public static Box WithCost(Widget button, string key, int fallback)
    {
        // The column takes over the button's alignment, so wrapping the button does not move it.
        var column = Box.New(Orientation.Vertical, 2);
        column.SetHalign(button.GetHalign());
        column.SetValign(button.GetValign());
        column.Append(button);
        var tag = Gtk.Label.New(Telronex.Core.Billing.Costs.Tag(TelronexApp.Lang, Telronex.Core.Billing.Costs.Get(key,
            fallback)));
        tag.AddCssClass("ory-cost-tag");
        tag.SetHalign(Align.Center);
        column.Append(tag);
        return column;
    }

    /// <summary><paramref name="markup"/>: the text is Pango markup;
    /// <paramref name="alignStart"/> false keeps GTK's centred text.</summary>
    public static Label Label(string text, string css, bool wrap = false, bool markup = false, bool alignStart = true)
    {
        var label = Gtk.Label.New(text);
        // Text set through Label.New is replaced by the markup, so with markup true the text must
        // be valid Pango markup.
        if (markup) label.SetMarkup(text);
        label.AddCssClass(css);
        if (alignStart) label.SetXalign(0);
        if (wrap) label.SetWrap(true);
        return label;
    }

    public static void Margins(Widget w, int top, int end, int bottom, int start)
    {
        w.SetMarginTop(top);
        w.SetMarginEnd(end);
        w.SetMarginBottom(bottom);
        w.SetMarginStart(start);
    }

    public static Widget Icon(string asset, int size)
    {
        var image = Gtk.Image.NewFromFile(Asset(asset));
        image.SetPixelSize(size);
        return image;
    }

    public static Widget Logo(int width, int height)
    {
        // The logo is decoded at twice the requested size and scaled down by the Picture, so it
        // stays sharp on a scale-2 display. For example, Logo(120, 40) decodes 240x80, keeps the
        // aspect ratio and requests 120x40.
        var picture = Gtk.Picture.NewForPaintable(
            Gdk.Texture.NewForPixbuf(GdkPixbuf.Pixbuf.NewFromFileAtScale(
                Asset("telronex_logo.png"), width * 2, height * 2, true)));
        picture.SetCanShrink(true);
        picture.SetContentFit(ContentFit.Contain);
        picture.SetSizeRequest(width, height);
        picture.SetHalign(Align.Start);
        picture.SetHexpand(false);
        return picture;
    }

    public static Image Avatar(int size)
    {
        var image = Gtk.Image.NewFromFile(Asset("avatar.png"));
        image.SetPixelSize(size);
        image.SetOverflow(Overflow.Hidden); // circular via .ory-avatar
        image.AddCssClass("ory-avatar");
        image.SetHalign(Align.Center);
        return image;
    }

    public static Widget Line()
    {
        // A hairline, as the site's border-top — not GTK's beveled separator.
        var line = Separator.New(Orientation.Horizontal);
        line.SetHexpand(true);
        line.SetValign(Align.Center);
        line.AddCssClass("ory-line");
        return line;
    }

    /// <summary>The third flag goes by several names at its callers
    /// (regular, color, solid, ink): any of them set picks the regular face.</summary>
    public static Label Fa(string glyph, double size, bool regular = false, bool color = false, bool solid = false, bool ink = false)
    {
        var label = Gtk.Label.New("");
        // Any of the four synonymous flags picks the regular face.
        label.SetMarkup(FaMarkup(glyph, size, regular || color || solid || ink));
        label.AddCssClass("ory-fa");
        return label;
    }

    /// <summary>A Font Awesome brand glyph.</summary>
    public static Label FaBrand(string glyph, double size)
    {
        var label = Gtk.Label.New("");
        // The invariant culture keeps a dot as the decimal mark inside font_desc, whatever the
        // user's locale. "0.#" gives 17 as "17" and 12.5 as "12.5".
        var px = size.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        label.SetMarkup($"<span font_desc='Font Awesome 6 Brands {px}px'>{glyph}</span>");
        label.AddCssClass("ory-fa");
        return label;
    }

    /// <summary>Markup for a Font Awesome glyph — exposed so glyph CHOICE is
    /// asserted without a display.</summary>
    public static string FaMarkup(string glyph, double size, bool regular = false)
    {
        var px = size.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        return "<span font_desc='Font Awesome 6 Free " + (regular ? "Regular" : "Heavy")
               + " " + px + "px'>" + glyph + "</span>";
    }

    /// <summary>Turn `**bold**` and links into Pango markup; href links stay clickable.
    /// The parsing is the Core's job; Pango does the rendering.</summary>
    public static string Markdown(string text) => Markdown(text, out _);

    /// <summary>Markup for the TEXT plus every image URL the reply carried, so
    /// the images can be shown as pictures rather than as text links.</summary>
    public static string Markdown(string text, out System.Collections.Generic.List<string> images)
    {
        // Every span text and URL is escaped, so characters like < or & in a reply cannot break
        // the Pango markup. A length of -1 escapes the whole string.
        string Esc(string s) => GLib.Functions.MarkupEscapeText(s, -1);
        var (spans, pictures) = Telronex.Core.Chat.ChatText.Parse(text);
        // The caller receives the parser's own image list.
        images = pictures;

        var sb = new System.Text.StringBuilder();
        foreach (var span in spans)
        {
            sb.Append(span.Kind switch
            {
                Telronex.Core.Chat.ChatSpanKind.Bold => "<b>" + Esc(span.Text) + "</b>",
                Telronex.Core.Chat.ChatSpanKind.Link => $"<a href=\"{Esc(span.Url!)}\">{Esc(span.Text)}</a>",
                _ => Esc(span.Text),
            });
        }
        return sb.ToString();
    }

    /// <summary>Route ory-page: targets to a page; open any other external
    /// link in the default browser (labels do not do it alone).</summary>
    public static event Action<string>? PageLink;

    public static void OpenLinks(Gtk.Label label)
    {
        label.OnActivateLink += (_, e) =>
        {
            // The prefix is matched case-sensitively and stripped: "ory-page:/billing" reaches
            // PageLink as "/billing".
            if (e.Uri.StartsWith("ory-page:", StringComparison.Ordinal))
                PageLink?.Invoke(e.Uri["ory-page:".Length..]);
            else
                OpenUri(e.Uri);
            // Returning true marks every link as handled, so GTK never opens it a second time.
            return true;
        };
    }

    /// <summary>GLib's own launcher when it works; xdg-open as the fallback,
    /// and a notice only when every route failed.</summary>
    public static void OpenUri(string uri)
    {
        // The test switch skips GLib's launcher; XdgOpenAsync sees the same switch and starts no
        // process, so the failure notice is always reached.
        if (Environment.GetEnvironmentVariable("TELRONEX_TEST_OPEN_FAIL") == "1")
        {
            _ = XdgOpenAsync(uri); // GTK launcher deliberately skipped
            return;
        }
        try
        {
            // A failed launch throws GException. The xdg-open fallback then runs without being
            // awaited, and this method returns at once.
            Gio.AppInfoHelper.LaunchDefaultForUri(uri, null);
        }
        catch (GLib.GException e)
        {
            Console.Error.WriteLine($"link {uri}: {e.Message}");
            _ = XdgOpenAsync(uri);
        }
    }

    private static async Task XdgOpenAsync(string uri)
    {
        var ok = false;
        try
        {
            if (Environment.GetEnvironmentVariable("TELRONEX_TEST_OPEN_FAIL") != "1")
            {
                // ArgumentList with UseShellExecute false hands the URI to xdg-open as a single
                // argument, with no shell parsing of its characters.
                var info = new System.Diagnostics.ProcessStartInfo("xdg-open");
                info.ArgumentList.Add(uri);
                info.UseShellExecute = false;
                using var process = System.Diagnostics.Process.Start(info)!;
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(10)); // enough to hand off to the browser
                // A zero exit code counts as opened. A process still running after 10 seconds is
                // also taken as opened.
                try { await process.WaitForExitAsync(wait.Token); ok = process.ExitCode == 0; }
                catch (OperationCanceledException) { ok = true; } // still running: taken as opened
            }
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            // Win32Exception is what Process.Start throws when xdg-open cannot be started; ok
            // stays false and the notice follows.
            Console.Error.WriteLine($"link {uri}: {e.Message}");
        }
        // Links that are not http or https fail with only the stderr line.
        if (!ok)
            // Only for web pages: the notice offers to copy the address.
            if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                LinkNotice(uri);
    }

    /// <summary>The one notice for a link nothing would open, with a button
    /// to copy the address.</summary>
    private static void LinkNotice(string uri)
    {
        string T(string key) => Strings.Get(TelronexApp.Lang, key);
        var alert = Adw.AlertDialog.New("TELRONEX",
            T("lk.failLinux") + "\n\n" + uri);
        alert.AddResponse("close", T("lk.close"));
        alert.AddResponse("copy", T("lk.copy"));
        alert.SetResponseAppearance("copy", Adw.ResponseAppearance.Suggested);
        // Enter copies the address; Escape or closing the dialog counts as "close".
        alert.SetDefaultResponse("copy");
        alert.SetCloseResponse("close");
        alert.OnResponse += (_, e) =>
        {
            if (e.Response == "copy")
                Gdk.Display.GetDefault()?.GetClipboard().SetText(uri);
        };
        alert.Present(TelronexApp.ActiveWindow);
    }

    /// <summary>
    /// One HttpClient is shared by every image load.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new();

    /// <summary>A reply's image — constrained to a 520px column, because a
    /// generated picture at native size is a 1024px poster.</summary>
    public static Widget ReplyPicture(Uri uri)
    {
        var pic = Gtk.Picture.New();
        // The picture requests 240 px of height with its natural width; the clamp below limits the
        // width to 520.
        pic.SetSizeRequest(-1, 240);
        pic.SetContentFit(ContentFit.Contain);
        pic.SetCanShrink(true);
        pic.SetHalign(Align.Start);
        // The paintable is set only when the download succeeds; a failure leaves the picture
        // empty.
        _ = LoadAsync(uri, t => pic.SetPaintable(t));
        var clamp = Adw.Clamp.New();
        clamp.SetMaximumSize(520);
        clamp.SetHalign(Align.Start);
        clamp.SetChild(pic);
        return clamp;
    }

    /// <summary>Fetch a bitmap and hand a texture to the caller — so a slow
    /// network never stalls a page, and a failure leaves the caller's
    /// placeholder instead of a crash.</summary>
    public static async Task LoadAsync(Uri uri, Action<Gdk.Texture> show)
    {
        try
        {
            var bytes = await Http.GetByteArrayAsync(uri);
            show(Gdk.Texture.NewFromBytes(GLib.Bytes.New(bytes)));
        }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException or GLib.GException or TaskCanceledException)
        {
            Console.Error.WriteLine($"image {uri}: {e.Message}");
        }
    }
}

/// <summary>A live-voice call: full-window with the caller's profile photo,
/// the call state and the latest captions, or, when left (minimize), a
/// mini-player pinned bottom-right: photo, status, restore and end.</summary>
internal sealed class VoicePanel
{
    private readonly Gtk.Box _full = Gtk.Box.New(Orientation.Vertical, 14);
    private readonly Gtk.Box _mini = Gtk.Box.New(Orientation.Horizontal, 10);
    private readonly Gtk.Overlay _host;
    private readonly System.Uri? _avatar;
    private readonly Gtk.Overlay _ring = Gtk.Overlay.New();
    private readonly Gtk.Box _miniRing = Gtk.Box.New(Orientation.Vertical, 0);
    private readonly Gtk.Label _title = Gtk.Label.New("");
    private readonly Gtk.Label _sub = Gtk.Label.New("");
    private readonly Gtk.Label _miniTitle = Gtk.Label.New("");
    private readonly Gtk.Label _miniSub = Gtk.Label.New("");
    private readonly Gtk.Box _captions = Gtk.Box.New(Orientation.Vertical, 6);
    private readonly Gtk.Button _mute = Gtk.Button.New();
    private readonly Gtk.Label _muteText = Gtk.Label.New("");
    private readonly Action<bool, string> _line;
    private readonly Action<Telronex.Core.Chat.Usage> _usage;
    private readonly Action<string>? _go;
    private string _state = "listening";
    private Telronex.Core.Voice.VoiceSession? _session;
    private VoiceAudio? _audio;
    private readonly Gtk.Box _cred = Gtk.Box.New(Orientation.Horizontal, 5);
    private readonly Gtk.Label _credN = Gtk.Label.New("");
    private readonly string _name;

    private static Telronex.Core.I18n.Lang L => TelronexApp.Lang;

    private static string T(string key) => Telronex.Core.I18n.Strings.Get(L, key);

    public bool Open => _session != null;

    public VoicePanel(Gtk.Overlay host, Uri? avatar, string name, Action<bool, string> line, Action<Telronex.Core.Chat.Usage> usage,
        Action<string> go)
    {
        _host = host;
        _avatar = avatar;
        _name = name;
        _line = line;
        // The pill is repainted before the caller's handler sees the usage.
        _usage = u =>
        {
            Credits(u);
            usage(u);
        };
        _go = go;
        Build();
    }

    /// <summary>Whether the live plan is exhausted — "Upgrade" then leads to
    /// the credit packs rather than the plans.</summary>
    private bool _out;

    /// <summary>Photo + name on the left so the caller always knows WHOSE plan is
    /// being spent; credits + upgrade + minimize + end on the right.</summary>
    private Gtk.Widget Header()
    {
        var h = Gtk.Box.New(Orientation.Horizontal, 0);
        h.AddCssClass("ory-vo-hd");
        var pic = Photo(32);
        pic.SetMarginEnd(8);
        h.Append(pic);
        var name = Ui.Label(_name, "ory-vo-name");
        name.SetHexpand(true);
        name.SetXalign(0);
        name.SetEllipsize(Pango.EllipsizeMode.End);
        h.Append(name);
        _cred.AddCssClass("ory-vo-cred");
        _cred.SetValign(Align.Center);
        var bolt = Ui.Fa("\uF0E7", 13);
        bolt.AddCssClass("ory-vo-bolt");
        _cred.Append(bolt);
        _cred.Append(_credN);
        _cred.SetVisible(false); // until the first number arrives
        h.Append(_cred);
        var up = Gtk.Button.NewWithLabel("Upgrade");
        up.AddCssClass("ory-vo-up");
        up.SetValign(Align.Center);
        up.OnClicked += (_, _) =>
        {
            // Minimize before navigating, so the full view does not stay over the new page.
            Minimize(true); // off the page before leaving it, so the mini is not left over it
            _go?.Invoke(_out ? "/billing#packs" : "/billing#plans");
        };
        h.Append(up);
        h.Append(Icon("\uF068", T("voice.min"), () => Minimize(true)));
        h.Append(Icon("\uF00D", T("voice.end"), () => _ = CloseAsync()));
        return h;
    }
    private static Gtk.Button Icon(string glyph, string name, Action click)
    {
        var b = Gtk.Button.New();
        b.SetChild(Ui.Fa(glyph, 17));
        b.AddCssClass("ory-cw-ic");
        b.SetValign(Align.Center);
        b.SetTooltipText(name); // one hover sentence, not a label under every icon
        b.OnClicked += (_, _) => click();
        return b;
    }

    private void Credits(Telronex.Core.Chat.Usage u)
    {
        // A usage without a positive limit leaves the pill untouched, and hidden if it has never
        // been shown.
        if (u.Limit <= 0) return;
        // A negative remaining balance is shown as 0.
        var r = Math.Max(0, u.Remaining);
        // Thousands grouped by dots in both languages; any space separator
        // (no-break or plain) becomes a dot too.
        _credN.SetText(r.ToString("#,0", System.Globalization.CultureInfo.GetCultureInfo(
                L == Telronex.Core.I18n.Lang.En ? "en-US" : "pt-PT")).Replace('\u00A0', '.').Replace(' ', '.'));
        _out = r <= 0;
        // Low means at most 10% of the limit remains but not zero: with a limit of 1000, remaining
        // values from 1 to 100 are low and 0 is out.
        var low = r > 0 && r <= u.Limit * 0.1;
        _cred.SetVisible(true);
        // Each class is both added and removed, so the pill also leaves the low or out look when
        // the balance recovers.
        foreach (var (css, on) in new[] { ("out", _out), ("low", low) })
            if (on) _cred.AddCssClass(css); else _cred.RemoveCssClass(css);
    }

    /// <summary>The balance up front — the number rides the main pill and is
    /// repainted whenever a reply reports one.</summary>
    private async Task CreditsLoadAsync()
    {
        // Only ApiException is caught here; the pill then stays hidden until a reply reports
        // usage.
        try { Credits(await new Telronex.Core.Chat.ChatService(Services.Api).UsageAsync()); }
        catch (Telronex.Core.Api.ApiException e) { Console.Error.WriteLine($"voice credits: {e.Message}"); }
    }

    /// <summary>The caller's own profile photo, round, or the default avatar
    /// until it lands.</summary>
    private Gtk.Image Photo(int size)
    {
        var img = Ui.Avatar(size);
        // The load is not awaited. The default avatar stays if it fails.
        if (_avatar != null) Ui.LoadAsync(_avatar, img.SetFromPaintable);
        return img;
    }

    private void Build()
    {
        _full.AddCssClass("ory-voice");
        _full.SetHexpand(true);
        _full.SetVexpand(true);
        _full.Append(Header());

        var core = Gtk.Box.New(Orientation.Vertical, 14);
        core.SetHalign(Align.Center);
        core.SetValign(Align.Center);
        core.SetVexpand(true);
        core.SetSizeRequest(420, -1); // a centred column, never a smear across an 1800px window

        _ring.AddCssClass("ory-vo-orb");
        _ring.SetHalign(Align.Center);
        _ring.SetSizeRequest(250, 250);
        var photo = Gtk.Box.New(Orientation.Vertical, 0); // the face, ringed by two rings and an arc
        photo.AddCssClass("ory-vo-photo");
        photo.SetHalign(Align.Center);
        photo.SetValign(Align.Center);
        photo.SetOverflow(Overflow.Hidden);
        photo.Append(Photo(190));
        _ring.SetChild(photo);
        foreach (var css in new[] { "r1", "r2", "arc" })
        {
            var r = Gtk.Box.New(Orientation.Vertical, 0);
            r.AddCssClass(css == "arc" ? "ory-vo-arc" : "ory-vo-ring");
            r.AddCssClass(css);
            r.SetHalign(Align.Center);
            r.SetValign(Align.Center);
            // The rings are drawn over the photo but take no input, so clicks pass through them.
            r.SetCanTarget(false);
            _ring.AddOverlay(r);
        }

        core.Append(_ring);
        _title.AddCssClass("ory-voice-title");
        _sub.AddCssClass("ory-voice-sub");
        _sub.SetWrap(true);
        _sub.SetJustify(Justification.Center);
        core.Append(_title);
        core.Append(_sub);
        // Grow with the text, scroll once it no longer fits — the mic and end
        // buttons below stay on screen throughout.
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        // The captions grow with their text up to 170 px and then scroll.
        scroll.SetMaxContentHeight(170);
        scroll.SetPropagateNaturalHeight(true);
        scroll.SetChild(_captions);
        core.Append(scroll);

        var row = Gtk.Box.New(Orientation.Horizontal, 28);
        row.SetHalign(Align.Center);
        row.Append(Control(_mute, "\uF130", _muteText, ToggleMute));
        var end = Gtk.Button.New();
        row.Append(Control(end, "\uF00D", Gtk.Label.New(T("voice.end")), () => _ = CloseAsync(), danger: true));
        core.Append(row);
        _full.Append(core);

        // Mini state: nothing of the chat, just the caller, the status, and the
        // controls — pinned bottom-right.
        _mini.AddCssClass("ory-voice-mini");
        _mini.SetHalign(Align.End);
        _mini.SetValign(Align.End);
        // Margins order is top, end, bottom, start: 24 px from the right edge and 30 px from the
        // bottom.
        Ui.Margins(_mini, 0, 24, 30, 0);
        _miniRing.AddCssClass("ory-voice-ring");
        _miniRing.AddCssClass("small");
        _miniRing.Append(Photo(42));
        _mini.Append(_miniRing);
        var txt = Gtk.Box.New(Orientation.Vertical, 0);
        txt.SetValign(Align.Center);
        txt.SetSizeRequest(180, -1); // decided before text lands
        _miniTitle.AddCssClass("ory-voice-mini-title");
        _miniTitle.SetXalign(0);
        _miniTitle.SetEllipsize(Pango.EllipsizeMode.End);
        _miniSub.AddCssClass("ory-small");
        _miniSub.SetXalign(0);
        _miniSub.SetEllipsize(Pango.EllipsizeMode.End);
        txt.Append(_miniTitle);
        txt.Append(_miniSub);
        _mini.Append(txt);
        _mini.Append(Round("\uF31E", T("voice.max"), () => Minimize(false)));
        _mini.Append(Round("\uF00D", T("voice.end"), () => _ = CloseAsync(), true));
    }

    private static Gtk.Button Round(string glyph, string name, Action click, bool danger = false)
    {
        var b = Gtk.Button.New();
        b.SetChild(Ui.Fa(glyph, 14));
        b.AddCssClass("ory-voice-btn");
        b.AddCssClass("small");
        if (danger) b.AddCssClass("end");
        b.SetTooltipText(name);
        b.SetValign(Align.Center);
        b.OnClicked += (_, _) => click();
        return b;
    }

    /// <summary>A round button with its name under it — one meaning per
    /// control, no ambiguous glyph-only footer.</summary>
    private static Gtk.Box Control(Gtk.Button b, string glyph, Gtk.Label label, Action click, bool danger = false)
    {
        b.SetChild(Ui.Fa(glyph, 20));
        b.AddCssClass("ory-voice-btn");
        if (danger) b.AddCssClass("end");
        // The tooltip copies the label as it is at build time; for the mute button Paint keeps it
        // in step.
        b.SetTooltipText(label.GetText());
        b.OnClicked += (_, _) => click();
        label.AddCssClass("ory-voice-lbl");
        var box = Gtk.Box.New(Orientation.Vertical, 6);
        box.Append(b);
        box.Append(label);
        return box;
    }

    public async Task StartAsync(string? conversationId, Func<IReadOnlyList<Telronex.Core.Chat.ChatMessage>> history)
    {
        // A call already running is only brought back to full size; the new conversationId and
        // history are ignored.
        if (_session != null)
        {
            Minimize(false);
            return;
        }
        // A new call starts with no captions; the chat so far reaches the
        // session through the history.
        Widget? child;
        while ((child = _captions.GetFirstChild()) != null) _captions.Remove(child);
        Minimize(false);
        _ = CreditsLoadAsync(); // the pill's number — before the first turn lands
        // Deterministic UI testing: a harness can force each state.
        var fake = System.Environment.GetEnvironmentVariable("TELRONEX_VOICE_FAKE");
        // Fake mode paints the state and returns without a session, so Open stays false and the
        // mute button does nothing.
        if (fake is { Length: > 0 } && Enum.TryParse<Telronex.Core.Voice.VoiceState>(fake, ignoreCase: true, out var s))
        {
            Paint(s);
            return;
        }

        _audio = new VoiceAudio();
        var session = new Telronex.Core.Voice.VoiceSession(Services.Api, _audio, L, conversationId, history);
        // _session is set before the session starts, so Open is already true and a repeated
        // StartAsync only restores the full view instead of opening a second call.
        _session = session;
        // Every session event except Diagnostic is marshalled through Idle before touching
        // widgets. Diagnostic only writes to stderr.
        session.StateChanged += st => Idle(() => Paint(st));
        session.Line += (owner, text) => Idle(() =>
        {
            Caption(owner, text);
            _line(owner, text);
        });
        session.UsageChanged += u => Idle(() => _usage(u));
        session.Go += p => Idle(() => _go?.Invoke(p));
        session.Diagnostic += m => Console.Error.WriteLine("voice: " + m);
        session.Ended += () => Idle(() => _ = CloseAsync());
        Paint(Telronex.Core.Voice.VoiceState.Connecting);

        await session.StartAsync();

        Console.Error.WriteLine("voice: " + (session.Live
            ? "real time"
            : "turn by turn"));
        // CloseAsync may have run during the await above. If the panel now holds another session
        // or none, this one is already disposed and must not start the microphone.
        if (!ReferenceEquals(_session, session)) return;
        // If the audio cannot start, the session is told about it rather than left waiting for
        // frames.
        if (!await _audio.StartAsync(frame => session.Mic(frame)))
            session.MicFailed();
    }

    private void ToggleMute()
    {
        if (_session is { } session) session.SetMuted(!session.Muted);
    }

    /// <summary>A line under the state title. The caller's new line clears
    /// the earlier captions; the tutor's lines are added below it.</summary>
    private void Caption(bool owner, string text)
    {
        // The caller's line clears the earlier captions before it is added, so it always comes
        // first.
        if (owner)
        {
            Widget? gone;
            while ((gone = _captions.GetFirstChild()) != null) _captions.Remove(gone);
        }
        var line = Gtk.Label.New(text);
        line.SetWrap(true);
        line.SetJustify(Justification.Center);
        line.AddCssClass(owner ? "ory-voice-cap-me" : "ory-voice-cap");
        _captions.Append(line);
    }

    private void Paint(Telronex.Core.Voice.VoiceState st)
    {
        // Connecting and any state not listed fall to the default branch and show the listening
        // title with the voice.sub hint.
        var (css, title, sub) = st switch
        {
            Telronex.Core.Voice.VoiceState.Hearing => ("hearing", T("voice.listen"), ""),
            Telronex.Core.Voice.VoiceState.Thinking => ("thinking", T("voice.think"), ""),
            Telronex.Core.Voice.VoiceState.Speaking => ("speaking", T("voice.speak"), ""),
            Telronex.Core.Voice.VoiceState.Muted => ("paused", T("voice.paused"), T("voice.resume")),
            Telronex.Core.Voice.VoiceState.MicError => ("error", T("voice.mic"), T("voice.micHelpLinux")),
            Telronex.Core.Voice.VoiceState.Error => ("error", T("voice.retry"), ""),
            _ => ("listening", T("voice.listen"), T("voice.sub")),
        };
        // Both rings carry the state's class.
        Gtk.Widget[] rings = { _ring, _miniRing };
        foreach (var r in rings)
        {
            // The previous state class is removed before the new one is added, so each ring
            // carries one state class. _state starts as "listening" to match the default branch.
            r.RemoveCssClass(_state);
            r.AddCssClass(css);
        }
        _state = css;
        _title.SetText(title);
        _sub.SetText(sub);
        // Only the full view hides an empty subtitle; the mini keeps its row with empty text.
        _sub.SetVisible(sub.Length > 0);
        _miniTitle.SetText(title);
        _miniSub.SetText(sub);
        var muted = st == Telronex.Core.Voice.VoiceState.Muted;
        // The glyph child is rebuilt on every paint, and the tooltip follows the label text set
        // just below.
        _mute.SetChild(Ui.Fa(muted ? "\uF131" : "\uF130", 20)); // microphone-slash when muted
        _muteText.SetText(T(muted ? "voice.unmute" : "voice.mute"));
        _mute.SetTooltipText(_muteText.GetText());
    }

    private void Minimize(bool min)
    {
        // Whichever view is attached is detached first, so exactly one of full and mini sits on
        // the host, however often this is called.
        if (_full.GetParent() != null) _host.RemoveOverlay(_full);
        if (_mini.GetParent() != null) _host.RemoveOverlay(_mini);
        _host.AddOverlay(min ? _mini : _full);
    }

    public async Task CloseAsync()
    {
        // _session is cleared before anything is awaited, so a second CloseAsync (the Ended event,
        // or another end button) finds null and does not dispose the session twice. Audio is
        // released before the session is disposed.
        var session = _session;
        _session = null;
        _audio?.Dispose();
        _audio = null;
        if (_full.GetParent() != null) _host.RemoveOverlay(_full);
        if (_mini.GetParent() != null) _host.RemoveOverlay(_mini);
        if (session != null) await session.DisposeAsync();
    }

    /// <summary>Session events arrive off the main thread; GTK is not thread safe.</summary>
    internal static void Idle(Action a) => GLib.Functions.IdleAdd(0, () =>
    {
        a();
        return false;
    });
}
