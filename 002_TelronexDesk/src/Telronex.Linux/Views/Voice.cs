/*
 * Drives a voice call from the GTK side: the panel builds a full-screen layer and a mini card
 * once, and Minimize swaps which one sits on the host Overlay. StartAsync creates the audio and
 * session pair and subscribes to session events, each of which is marshalled through Idle onto the
 * GTK main loop before touching widgets or calling the shell callbacks. Paint turns session states
 * into a CSS class on both avatar rings plus shared title and help text. _session doubles as the
 * liveness token: CloseAsync clears it, and StartAsync checks it after awaiting to drop a stale
 * start.
 */
using Adw;
using Gdk;
using Gtk;
using Telronex.Core.Chat;
using Telronex.Core.Voice;
using System;
using System.Diagnostics;
using System.Numerics;
using System.Threading.Tasks;
using Image = Gtk.Image;
using Window = Gtk.Window;
using Key = Gdk.Key;
using Switch = Gtk.Switch;
using Orientation = Gtk.Orientation;
using Spinner = Gtk.Spinner;
using Entry = Gtk.Entry;
using Label = Gtk.Label;
using CheckButton = Gtk.CheckButton;
using DropDown = Gtk.DropDown;
using Pango;
using Justification = Gtk.Justification;

namespace Telronex.Linux.Views;

/// <summary>
/// Voice chat: an immersive panel (avatar, ring, captions, mute / end)
/// covering the app, which minimises to a floating mini card so you can keep
/// reading while talking.
/// </summary>
internal sealed class VoicePanel
{
    /// <summary>A session is live.</summary>
    public bool Open => _session is not null;

    static Telronex.Core.I18n.Lang L => TelronexApp.Lang;
    /// <summary>
    /// Looks up a localized string in the app's current language.
    /// </summary>
    static string T(string key) => Telronex.Core.I18n.Strings.Get(L, key);

    readonly Overlay _host;
    readonly Uri? _avatar;
    /// <summary>
    /// Receives each transcript line as (owner, text) after the caption is shown; _usage and _go
    /// get usage updates and navigation paths from the session.
    /// </summary>
    readonly Action<bool, string> _line;
    readonly Action<Usage> _usage;
    readonly Action<string> _go;

    readonly Box _full = Box.New(Orientation.Vertical, 14);
    readonly Box _mini = Box.New(Orientation.Horizontal, 10);
    readonly Box _ring = Box.New(Orientation.Vertical, 0);
    readonly Box _miniRing = Box.New(Orientation.Vertical, 0);
    readonly Label _title = Label.New("");
    readonly Label _sub = Label.New("");
    readonly Label _miniTitle = Label.New("");
    readonly Label _miniSub = Label.New("");
    readonly Box _captions = Box.New(Orientation.Vertical, 6);
    readonly Button _mute = Button.New();
    readonly Label _muteText = Label.New("");

    VoiceSession? _session;
    VoiceAudio? _audio;
    /// <summary>
    /// The state CSS class currently on both rings, kept so Paint can remove it before adding the
    /// next one; the initial value matches Paint's default branch.
    /// </summary>
    string _state = "listening";

    public VoicePanel(Overlay host, Uri? avatar, Action<bool, string> line, Action<Usage> usage, Action<string> go)
    {
        _host = host;
        _avatar = avatar;
        _line = line;
        _usage = usage;
        _go = go;
        Build();
    }

    /// <summary>
    /// Returns a placeholder avatar at once and, when an avatar URI was given, replaces its image
    /// asynchronously.
    /// </summary>
    Image Photo(int size)
    {
        Image w = Ui.Avatar(size);
        if (_avatar is not null) { Ui.LoadAsync(_avatar, w.SetFromPaintable); }
        return w;
    }

    /// <summary>
    /// Builds both layouts once; neither is attached to the host until Minimize or StartAsync adds
    /// one.
    /// </summary>
    void Build()
    {
        _full.AddCssClass("ory-voice");
        _full.Hexpand = true;
        _full.Vexpand = true;

        Button minimize = Button.New();
        minimize.SetChild(Ui.Fa("\uf2d1", 13));
        minimize.AddCssClass("ory-voice-min");
        minimize.TooltipText = T("voice.min");
        minimize.Halign = Align.End;
        minimize.OnClicked += (_, _) => Minimize(true);
        _full.Append(minimize);

        Box stage = Box.New(Orientation.Vertical, 14);
        stage.Halign = Align.Center;
        stage.Valign = Align.Center;
        stage.Vexpand = true;
        stage.SetSizeRequest(420, -1);

        _ring.AddCssClass("ory-voice-ring");
        _ring.Halign = Align.Center;
        _ring.Append(Photo(152));
        stage.Append(_ring);

        _title.AddCssClass("ory-voice-title");
        _sub.AddCssClass("ory-voice-sub");
        _sub.SetWrap(true);
        _sub.SetJustify(Justification.Center);
        stage.Append(_title);
        stage.Append(_sub);

        ScrolledWindow scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.MaxContentHeight = 170;
        scroll.PropagateNaturalHeight = true;
        scroll.SetChild(_captions);
        stage.Append(scroll);

        Box controls = Box.New(Orientation.Horizontal, 28);
        controls.Halign = Align.Center;
        // _mute and _muteText are fields so Paint can swap the icon and label later; the end
        // button needs no reference.
        controls.Append(Control(_mute, "\uf130", _muteText, ToggleMute, false));
        controls.Append(Control(Button.New(), "\uf00d", Label.New(T("voice.end")), () => _ = CloseAsync(), true));
        stage.Append(controls);

        _full.Append(stage);

        _mini.AddCssClass("ory-voice-mini");
        _mini.Halign = Align.End;
        _mini.Valign = Align.End;
        Ui.Margins(_mini, 0, 24, 30, 0);

        _miniRing.AddCssClass("ory-voice-ring");
        _miniRing.AddCssClass("small");
        _miniRing.Append(Photo(42));
        _mini.Append(_miniRing);

        Box copy = Box.New(Orientation.Vertical, 0);
        copy.Valign = Align.Center;
        copy.SetSizeRequest(180, -1);
        _miniTitle.AddCssClass("ory-voice-mini-title");
        _miniTitle.Xalign = 0;
        _miniTitle.Ellipsize = EllipsizeMode.End;
        _miniSub.AddCssClass("ory-small");
        _miniSub.Xalign = 0;
        _miniSub.Ellipsize = EllipsizeMode.End;
        copy.Append(_miniTitle);
        copy.Append(_miniSub);
        _mini.Append(copy);

        _mini.Append(Round("\uf31e", T("voice.max"), () => Minimize(false)));
        _mini.Append(Round("\uf00d", T("voice.end"), () => _ = CloseAsync(), true));
    }

    static Button Round(string glyph, string name, Action click, bool danger = false)
    {
        Button b = Button.New();
        b.SetChild(Ui.Fa(glyph, 14));
        b.AddCssClass("ory-voice-btn");
        b.AddCssClass("small");
        if (danger) { b.AddCssClass("end"); }
        b.TooltipText = name;
        b.Valign = Align.Center;
        b.OnClicked += (_, _) => click();
        return b;
    }

    /// <summary>
    /// The tooltip is copied from the label at build time, so the mute button starts with an empty
    /// tooltip until Paint sets it.
    /// </summary>
    static Box Control(Button b, string glyph, Label label, Action click, bool danger)
    {
        b.SetChild(Ui.Fa(glyph, 20));
        b.AddCssClass("ory-voice-btn");
        if (danger) { b.AddCssClass("end"); }
        b.TooltipText = label.GetText();
        b.OnClicked += (_, _) => click();
        label.AddCssClass("ory-voice-lbl");
        Box box = Box.New(Orientation.Vertical, 6);
        box.Append(b);
        box.Append(label);
        return box;
    }

    public async Task StartAsync(string conversationId,
                                 Func<System.Collections.Generic.IReadOnlyList<ChatMessage>> history)
    {
        // A second start during a live call only brings back the full panel and keeps the existing
        // session.
        if (_session is not null) { Minimize(false); return; }

        // Clears captions left over from the previous call.
        for (Widget? c = _captions.GetFirstChild(); c is not null;)
        {
            Widget? next = c.GetNextSibling();
            _captions.Remove(c);
            c = next;
        }
        Minimize(false);

        VoiceAudio audio = new();
        _audio = audio;
        VoiceSession session = new(Services.Api, audio, L, conversationId, history);
        _session = session;
        // Every shell mutation -- captions, the transcript append behind Line,
        // Paint's widgetry, usage, route -- is marshalled onto the GTK thread.
        session.StateChanged += s => Idle(() => Paint(s));
        session.Line += (owner, text) => Idle(() => { Caption(owner, text); _line(owner, text); });
        session.UsageChanged += u => Idle(() => _usage(u));
        session.Go += path => Idle(() => _go(path));
        session.Diagnostic += m => Console.Error.WriteLine("voice: " + m);
        session.Ended += () => Idle(() => _ = CloseAsync());
        // Called directly because StartAsync runs on the GTK thread; Connecting falls to Paint's
        // default branch.
        Paint(VoiceState.Connecting);

        await session.StartAsync();
        Console.Error.WriteLine("voice: " + (session.Live ? "real time" : "turn by turn"));
        // If the panel was closed, or closed and restarted, while the session connected, this
        // session is stale and the microphone is not started.
        if (!ReferenceEquals(_session, session)) { return; }

        // Mic frames go straight to the session; when audio fails to start, MicFailed lets the
        // session report it.
        if (!await audio.StartAsync(frame => session.Mic(frame)))
        {
            session.MicFailed();
        }
    }

    /// <summary>
    /// Only flips the session's mute flag; the button's icon and text change only when Paint runs.
    /// </summary>
    void ToggleMute()
    {
        VoiceSession? s = _session;
        if (s is not null) { s.SetMuted(!s.Muted); }
    }

    /// <summary>
    /// A line from the owner clears all earlier captions, so each spoken turn starts fresh and
    /// replies stack under it. For owner, reply, reply, owner, only the last owner line remains.
    /// </summary>
    void Caption(bool owner, string text)
    {
        if (owner)
        {
            // Show only what you just said.
            for (Widget? c = _captions.GetFirstChild(); c is not null;)
            {
                Widget? next = c.GetNextSibling();
                _captions.Remove(c);
                c = next;
            }
        }
        Label l = Label.New(text);
        l.SetWrap(true);
        l.SetJustify(Justification.Center);
        l.AddCssClass(owner ? "ory-voice-cap-me" : "ory-voice-cap");
        _captions.Append(l);
    }

    /// <summary>
    /// NoMic and Dropped share the "error" class; Connecting, Listening and any other unlisted
    /// state use the default row.
    /// </summary>
    void Paint(VoiceState s)
    {
        (string state, string title, string help) = s switch
        {
            VoiceState.Hearing => ("hearing", T("voice.listen"), ""),
            VoiceState.Thinking => ("thinking", T("voice.think"), ""),
            VoiceState.Speaking => ("speaking", T("voice.speak"), ""),
            VoiceState.Paused => ("paused", T("voice.paused"), T("voice.resume")),
            VoiceState.NoMic => ("error", T("voice.mic"), T("voice.micHelpLinux")),
            VoiceState.Dropped => ("error", T("voice.retry"), ""),
            _ => ("listening", T("voice.listen"), T("voice.sub")),
        };
        foreach (Box ring in new[] { _ring, _miniRing })
        {
            Widget w = ring;
            // Removing the old class first leaves exactly one state class on each ring.
            w.RemoveCssClass(_state);
            w.AddCssClass(state);
        }
        _state = state;
        _title.SetText(title);
        _sub.SetText(help);
        // The empty help line is hidden on the full panel only; the mini subtitle is just set to
        // empty.
        _sub.Visible = help.Length > 0;
        _miniTitle.SetText(title);
        _miniSub.SetText(help);

        // Paused is the only state that shows the alternate glyph and the unmute label, which also
        // becomes the tooltip.
        bool paused = s == VoiceState.Paused;
        _mute.SetChild(Ui.Fa(paused ? "\uf131" : "\uf130", 20));
        _muteText.SetText(T(paused ? "voice.unmute" : "voice.mute"));
        _mute.TooltipText = _muteText.GetText();
    }

    /// <summary>
    /// Detaches whichever layer is attached before adding the chosen one, so the host never holds
    /// both or the same one twice.
    /// </summary>
    void Minimize(bool min)
    {
        if (_full.GetParent() is not null) { _host.RemoveOverlay(_full); }
        if (_mini.GetParent() is not null) { _host.RemoveOverlay(_mini); }
        _host.AddOverlay(min ? _mini : _full);
    }

    /// <summary>
    /// Clears _session before anything else, so Open turns false and a pending StartAsync sees the
    /// change. A second call, such as the one queued by Ended, finds both fields null and only
    /// repeats the parent checks.
    /// </summary>
    public async Task CloseAsync()
    {
        VoiceSession? s = _session;
        _session = null;
        _audio?.Dispose();
        _audio = null;
        if (_full.GetParent() is not null) { _host.RemoveOverlay(_full); }
        if (_mini.GetParent() is not null) { _host.RemoveOverlay(_mini); }
        // Audio is disposed first, so no further mic frames reach the session while it is being
        // disposed.
        if (s is not null) { await s.DisposeAsync(); }
    }

    /// <summary>
    /// Queues the action at default priority (0); returning false removes the idle source after a
    /// single run.
    /// </summary>
    internal static void Idle(Action a) => GLib.Functions.IdleAdd(0, new GLib.SourceFunc(() => { a(); return false; }));
}
