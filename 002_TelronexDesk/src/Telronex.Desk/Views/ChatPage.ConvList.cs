/*
 * Builds and runs the chat page's conversation side list: a responsive collapse that moves the
 * list between the page row and an overlay drawer, and the pinned, projects and recents sections
 * fetched from the chat service. SetupCollapse wires the tap, Escape and width-polling handlers,
 * and each of them, like OnCollapse and CloseDrawer, ends in ApplySide, which reads SideOpen to
 * decide placement and visibility. LoadConvsAsync fetches conversations and projects and then
 * calls RenderList, which removes every row and rebuilds the list from the fold state in _sx,
 * _pexp and _dexp and the edit flags _projNew, _renaming and _renamingProj. Row handlers change
 * that state and call RenderList again. Menus are popovers built from Pop, PopItem, PopLine and
 * TwoStep.
 */
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.Dm;
using System.Text.Json;
using System.Text.Json.Nodes;
using Telronex.Core.Help;
using Telronex.Core.I18n;
using Telronex.Core.Kits;
using Telronex.Core.Panel;

namespace Telronex.Desk.Views;

/// <summary>
/// "AI Agent" — the /chat SPA. Lives alongside Mail/People while its
/// upstream counterpart is live. The conversation is the original
/// (ChatView, converted wholesale); the centre is the matching tabbed
/// page — kits with the real CMS blocks, landing with its
/// preview canvas, dashboard with its widget gallery, security,
/// vault, projects, contact, faq, guide, licenses and billing (read
/// only) — each authoritative and saved back to the server — and the
/// side is the real list: a pinned block over Projects and a date
/// list.
/// </summary>
internal sealed partial class ChatPage
{
    /// <summary>
    /// At or below this width the list becomes a drawer.
    /// </summary>
    private const int NarrowWidth = 1024;

    /// <summary>The Escape keyval.</summary>
    private const uint EscapeKey = 0xFF1B;

    // ---- responsive collapse (layout only; prefs stay shared) ---------

    /// <summary>
    /// The list and its collapse control — held so the narrow drawer
    /// can move them into an overlay and back.
    /// </summary>
    private Gtk.Box _sideBar;
    /// <summary>
    /// _narrow is true while the overlay is at most NarrowWidth wide, as measured by the polling
    /// timer; _drawer is the drawer's open state in that mode only, and the timer resets it to
    /// closed whenever the mode flips.
    /// </summary>
    private bool _narrow;
    private bool _drawer;
    /// <summary>
    /// Stays false until the first nonzero width is measured, so the timer's first real reading
    /// applies the layout even when the mode did not change.
    /// </summary>
    private bool _collapseReady;

    /// <summary>The close control at the drawer's head — visible only while narrow.</summary>
    private Gtk.Button? _sideX;
    /// <summary>
    /// _projNew makes RenderList draw an entry in place of the New project label; _renaming and
    /// _renamingProj hold the id or key of the conversation or project being renamed, so only that
    /// row draws an inline entry.
    /// </summary>
    private bool _projNew;
    private string? _renaming;
    private string? _renamingProj;
    private ChatThread _thread;
    private readonly string _ai;
    private Uri _aiAvatar;
    /// <summary>
    /// While set, tapping a conversation row does not open it.
    /// </summary>
    private bool _busy;
    private readonly DmSection _dmSection;
    private readonly HelpPanel _help;
    private DashboardPage _dashboard;
    private Task<(KitLayout, KitWords, KitState)?> _kitLoad;
    private KitDashboardView _kitView;
    private KitState _kitShown;
    private AccountMenuInfo _menu;
    private AiProfilePage _aiProfile;
    private Gtk.Widget _searchRow;
    private bool _moving;
    private bool _pageLinks;
    private bool _serverLines;
    private bool _suggPolling;
    private bool _serverBusy;
    private static bool _noCreditsShown;
    private bool _moreOpen;
    private Dashboard _dash;
    private ChatCards _cards;
    private CardView _cardView;
    private CancellationTokenSource _sendCts;
    private string _lineTs;
    private Gtk.MediaFile _voice;
    private Gtk.Button _voiceButton;
    private VoicePanel _voicePanel;
    private Gtk.Box _codeBody;
    private CodeView? _code;
    private bool _codeOn;
    private bool _codeHist;
    private bool _codeTimer;
    private bool _codeSide;
    private static Gdk.Texture _blob;
    private const int BlobPx = 160;
    private string _pendingSub;
    private bool _navReplay;
    private Gtk.MediaFile _panelVoice;
    private PanelCardView _secCards;
    private int _secSeq;
    private int _tabSeq;
    private Gtk.Widget _chipsRow;
    private uint _convTimer;

    private void SetupCollapse()
    {
        // Captured tap on the page body: while the narrow drawer is open, any press closes it. The
        // capture phase runs this before the widget under the pointer sees the press, and the
        // press is not claimed, so it still reaches that widget.
        var tap = Gtk.GestureClick.New();
        tap.SetPropagationPhase(Gtk.PropagationPhase.Capture);
        tap.OnPressed += (_, _) =>
        {
            if (_narrow && _drawer) { _drawer = false; ApplySide(); }
        };
        _codeBody.AddController(tap);

        // The close button is prepended so it sits at the head of the side bar; ApplySide shows it
        // only while narrow.
        _sideX = Gtk.Button.New();
        _sideX.SetChild(Ui.Fa("\uF00D", 13));
        _sideX.AddCssClass("flat");
        _sideX.AddCssClass("circular");
        _sideX.SetHalign(Gtk.Align.End);
        _sideX.SetValign(Gtk.Align.Start);
        _sideX.SetTooltipText(T("cm.collapse"));
        _sideX.OnClicked += (_, _) => CloseDrawer();
        _sideBar.Prepend(_sideX);

        // Escape is consumed only when the narrow drawer is open; returning false otherwise leaves
        // the key to other handlers.
        var keys = Gtk.EventControllerKey.New();
        keys.SetPropagationPhase(Gtk.PropagationPhase.Capture);
        keys.OnKeyPressed += (_, e) =>
        {
            if (e.Keyval != EscapeKey || !_narrow || !_drawer)
                return false;
            CloseDrawer();
            return true;
        };
        _overlay.AddController(keys);

        // The callback always returns true, so the width is polled every 250 ms with no end of its
        // own. A width of 0 means not yet allocated and is skipped. Example: shrinking from 1280
        // to 1000 flips _narrow to true, closes the drawer and moves the list into the overlay;
        // further readings of 1000 change nothing.
        GLib.Functions.TimeoutAdd(0, 250, () =>
        {
            var w = _overlay.GetWidth();
            if (w > 0)
            {
                var n = w <= NarrowWidth;
                if (n != _narrow || !_collapseReady)
                {
                    _narrow = n;
                    _drawer = false;
                    _collapseReady = true;
                    ApplySide();
                }
            }
            return true;                 // keeps polling the width
        });
        // Initial placement before any width is known, with _narrow still at its default false.
        ApplySide();
    }

    /// <summary>Any in-app navigation closes the drawer as well.</summary>
    private void CloseDrawer()
    {
        // Does nothing unless the narrow drawer is open, so it can be called after any navigation.
        if (!_narrow || !_drawer)
            return;
        _drawer = false;
        ApplySide();
    }

    private void OnCollapse()
    {
        // Narrow mode flips only the transient drawer; wide mode flips and saves the stored
        // preference, so using the drawer never changes the wide layout.
        if (_narrow)
            _drawer = !_drawer;              // overlay, not the sticky pref
        else
        {
            Services.Prefs.ChatCollapsed = !Services.Prefs.ChatCollapsed;
            Services.Prefs.Save();
        }
        ApplySide();
    }

    /// <summary>Is the list currently open (drawer while narrow)?</summary>
    private bool SideOpen => _codeOn ? _codeSide
        : _narrow ? _drawer : !Services.Prefs.ChatCollapsed;

    /// <summary>
    /// Move the list between the page row and the narrow drawer,
    /// toggle its visibility, and flip every place the control is
    /// mirrored — in the col head and code top row alike.
    /// </summary>
    private void ApplySide()
    {
        // While code view is on, _codeSide decides; otherwise it is the drawer in narrow mode, or
        // the inverse of the stored collapse preference in wide mode.
        var open = SideOpen;
        var inRow = _sideBar.GetParent() == _codeBody;
        // The list is moved only when its parent disagrees with the mode, so repeated calls just
        // refresh visibility and the toggle. Narrow: it leaves the row and floats start-aligned in
        // the side overlay with the drawer style. Wide: it returns to the front of the row and
        // fills.
        if (_narrow && inRow)
        {
            _codeBody.Remove(_sideBar);
            _sideBar.SetHalign(Gtk.Align.Start);
            _sideBar.AddCssClass("ory-drawer");
            _sideOverlay.AddOverlay(_sideBar);
        }
        else if (!_narrow && !inRow)
        {
            _sideOverlay.RemoveOverlay(_sideBar);
            _sideBar.SetHalign(Gtk.Align.Fill);
            _sideBar.RemoveCssClass("ory-drawer");
            _codeBody.Prepend(_sideBar);
        }
        _sideBar.SetVisible(open);
        _sideX?.SetVisible(_narrow);
        _code?.SetSideOpen(open);            // the row belongs to the card while code shows
        // Glyph and tooltip follow the open state, so the toggle offers expand when closed and
        // collapse when open.
        _collapseBtn.SetChild(Ui.Fa(open ? "\uF100" : "\uF101", 15));
        _collapseBtn.SetTooltipText(T(open ? "cm.collapse" : "cm.expand"));
    }

    // ---- the real list: pinned / projects / recents -------------------

    /// <summary>The whole list, refetched after every action (as upstream).</summary>
    private async Task LoadConvsAsync()
    {
        try
        {
            // both requests run at once
            var convs = _chat.ConversationsAsync(200);
            var projects = _chat.ProjectsAsync();
            // Up to 200 conversations are requested. _convs gets a fresh list built from the
            // result.
            var all = await convs;
            _convs = [.. all];
            _projects = await projects;
        }
        catch (Exception e) when (
            e is ApiException or HttpRequestException or JsonException)
        {
            // Only API, HTTP and JSON failures are logged and swallowed; whatever _convs and
            // _projects held stays, and the list is still redrawn from it.
            Console.Error.WriteLine("conversations: " + e.Message);
        }

        RenderList();

        // Any conversation whose Named is false starts a retitle in the background; its result is
        // not awaited here.
        if (System.Linq.Enumerable.Any(_convs, c => c.Named == false))
            _ = RetitleAsync();
    }

    /// <summary>Log line for the retitle, as upstream.</summary>
    private static void LogRetitle(string m)
        => Console.Error.WriteLine("retitle: " + m);

    /// <summary>
    /// Settle working titles, as upstream, and reload the list when
    /// any changed.
    /// </summary>
    private async Task RetitleAsync()
    {
        // at most every two minutes, as upstream
        if (DateTime.UtcNow - _retitled < TimeSpan.FromMinutes(2))
            return;
        // The timestamp is set before the call, so a failed retitle also waits the full two
        // minutes before the next try.
        _retitled = DateTime.UtcNow;
        try
        {
            // A reported change reloads the list, and that reload can call RetitleAsync again; the
            // two-minute gate returns at once, which stops a loop.
            if (await _chat.RetitleAsync())
                await LoadConvsAsync();
        }
        catch (ApiException e) { LogRetitle(e.Message); }
    }

    /// <summary>
    /// Sections missing from _sx count as open, so pins, projects and recents start expanded.
    /// </summary>
    private bool IsOpen(string key)
        => _sx.GetValueOrDefault(key, true);

    private void RenderList()
    {
        Gtk.Widget ch;
        // Rebuild from scratch: every existing child is removed before fresh rows are appended.
        while ((ch = _sideConvs.GetFirstChild()) is not null)
            _sideConvs.Remove(ch);

        // Id of the open thread, passed to each row so it can highlight itself.
        var cur = _thread.Id;

        // --- pinned (own section above Projects) ---------------------
        var pins = _convs.Where(c => c.Pinned).ToList();
        // Pinned chats show here whatever their project; an open section with no pins shows a
        // note.
        _sideConvs.Append(TopHead("pins", T("cm.pinned"), null));
        if (IsOpen("pins"))
        {
            if (pins.Count == 0)
                _sideConvs.Append(ListNote(T("cm.noPins")));
            foreach (var c in pins)
                _sideConvs.Append(ConvRow(c, cur));
        }

        // --- projects ------------------------------------------------
        var addP = SmallIcon("\uF067", T("cm.newProject"), () =>
        {
            // Also forces the Projects section open, so the new-project entry is visible after the
            // redraw.
            _projNew = true;
            _sx["proj"] = true;
            RenderList();
        });
        _sideConvs.Append(TopHead("proj", T("cm.projects"), addP));
        if (IsOpen("proj"))
        {
            // The new-project row always leads the expanded Projects section.
            _sideConvs.Append(NewProjectRow());
            foreach (var arr in ConvList.Projects(_projects, _convs, L))
            {
                // Pinned chats are left out of their project's list and count, since they already
                // show under Pinned.
                var projChats = arr.Convs.Where(c => c.Pinned == false).ToList();
                // Projects whose key is in _pexp are expanded; all others are drawn folded.
                var open = _pexp.Contains(arr.Key);
                _sideConvs.Append(ProjectRow(arr, projChats.Count, open));
                if (open)
                {
                    var box = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
                    box.SetMarginStart(14);
                    if (projChats.Count == 0)
                        box.Append(ListNote(T("cm.projEmpty")));
                    foreach (var c in projChats)
                        box.Append(ConvRow(c, cur));
                    _sideConvs.Append(box);
                }
            }
        }

        // --- recents, grouped and foldable ---------------------------
        var recs = _convs.Where(c => c.Pinned == false && string.IsNullOrEmpty(c.Project))
            .ToList();
        // Recents are unpinned chats with no project, bucketed by ConvList.GroupOf against the
        // current local time and drawn in ConvList.Groups order.
        _sideConvs.Append(TopHead("rec", T("cm.recents"), null));
        if (IsOpen("rec"))
        {
            var now = DateTime.Now;
            foreach (var g in ConvList.Groups)
            {
                var items = recs.Where(c => ConvList.GroupOf(c.UpdatedAt, now) == g)
                    .ToList();
                // Groups with no chats draw no header.
                if (items.Count == 0)
                    continue;
                // Day groups are folded unless _dexp says otherwise, unlike the top sections,
                // which default to open.
                var gopen = _dexp.GetValueOrDefault(g);
                _sideConvs.Append(DayHead(g, items.Count, gopen));
                if (gopen)
                    foreach (var c in items)
                        _sideConvs.Append(ConvRow(c, cur));
            }
            // Checked on all recents rather than per group, so the note appears only when no chat
            // qualifies at all.
            if (recs.Count == 0)
                _sideConvs.Append(ListNote(T("cm.noChats")));
        }
    }

    private static Gtk.Label ListNote(string text)
    {
        var n = Ui.Label(text, "ory-cm-note", true);
        n.SetXalign(0f);
        return n;
    }

    private static void Hover(Gtk.Widget w, Action enter, Action leave)
    {
        var m = Gtk.EventControllerMotion.New();
        m.OnEnter += (_, _) => enter();
        m.OnLeave += (_, _) => leave();
        w.AddController(m);
    }

    /// <summary>
    /// Acts on release rather than press; the bool the action returns is discarded here.
    /// </summary>
    private static void Tap(Gtk.Widget w, Func<bool> act)
    {
        var g = Gtk.GestureClick.New();
        g.OnReleased += (_, _) => act();
        w.AddController(g);
    }

    /// <summary>The section headline: chevron, optional + button.</summary>
    private Gtk.Widget TopHead(string key, string label, Gtk.Button? extra)
    {
        var head = Gtk.Box.New(Gtk.Orientation.Horizontal, 6);
        head.AddCssClass("ory-cm-top");
        head.Append(Ui.Label(label, "ory-cm-top-text", false));
        var ch = Ui.Fa(IsOpen(key) ? "\uF078" : "\uF054", 10);
        ch.AddCssClass("ory-cm-top-ch");
        head.Append(ch);
        if (extra is not null)
        {
            var grow = Gtk.Box.New(Gtk.Orientation.Horizontal, 0);
            grow.SetHexpand(true);
            head.Append(grow);
            // The extra button keeps its space at opacity 0 and shows only while the pointer is
            // over the head, so the header never shifts on hover.
            extra.SetOpacity(0);
            head.Append(extra);
            Hover(head, () => extra.SetOpacity(1), () => extra.SetOpacity(0));
        }
        Tap(head, () =>
        {
            // Flips this section's entry in _sx; the chevron follows on the redraw.
            _sx[key] = !IsOpen(key);
            RenderList();
            return true;
        });
        head.SetTooltipText(null);
        return head;
    }

    private Gtk.Widget DayHead(string g, int count, bool open)
    {
        var head = Gtk.Box.New(Gtk.Orientation.Horizontal, 7);
        head.AddCssClass("ory-cm-day");
        head.Append(Ui.Fa("\uF017", 11, true));
        head.Append(Ui.Label(T("cm." + g).ToUpperInvariant(), "ory-cm-day-text", false));
        // Invariant culture keeps the count's digits independent of locale.
        head.Append(Ui.Label(count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "ory-cm-day-n", false));
        var grow = Gtk.Box.New(Gtk.Orientation.Horizontal, 0);
        grow.SetHexpand(true);
        head.Append(grow);
        var ch = Ui.Fa(open ? "\uF078" : "\uF054", 10.5);
        ch.AddCssClass("ory-cm-day-ch");
        head.Append(ch);
        Tap(head, () =>
        {
            // open is captured at build time, and each redraw builds a new head with the current
            // value.
            _dexp[g] = !open;
            RenderList();
            return true;
        });
        return head;
    }

    private Gtk.Widget ConvRow(ConversationSummary c, string cur)
    {
        // The open conversation's row gets the on style and keeps its more button visible without
        // hover.
        var on = c.Id == cur;
        var row = Gtk.Box.New(Gtk.Orientation.Horizontal, 6);
        row.AddCssClass("ory-cm-conv");
        if (on) row.AddCssClass("on");
        var text = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
        text.SetHexpand(true);
        var titleText = ConvList.Title(c, L);
        if (_renaming == c.Id)
        {
            text.Append(InlineEntry(titleText, 200, v =>
            {
                _renaming = null;
                // An empty or unchanged title only leaves edit mode by redrawing; a real change
                // goes to PatchConvAsync as a title patch and is not redrawn here.
                if (v is { Length: > 0 } && v != titleText)
                    _ = PatchConvAsync(c.Id, new JsonObject { ["title"] = v });
                else RenderList();
            }));
        }
        else
        {
            var t = Ui.Label(titleText, "ory-cm-conv-t", false);
            t.SetXalign(0f);
            t.SetEllipsize(Pango.EllipsizeMode.End);
            text.Append(t);
        }
        var when = Ui.Label(ConvList.When(c.UpdatedAt), "ory-cm-conv-d", false);
        when.SetXalign(0f);
        text.Append(when);
        row.Append(text);

        // Built with an empty action and given its handler separately, so ConvMenu can anchor its
        // popover on this button.
        var more = SmallIcon("\uF141", T("cm.more"), () => { });
        more.SetTooltipText(null);
        more.SetOpacity(on ? 1 : 0);
        more.SetValign(Gtk.Align.Center);
        more.OnClicked += (_, _) => ConvMenu(more, c);
        row.Append(more);
        Hover(row, () => more.SetOpacity(1), () => more.SetOpacity(on ? 1 : 0));
        // Only the text column opens the chat; the tap is ignored while this row is being renamed,
        // when it is already the open thread, or while _busy is set.
        Tap(text, () =>
        {
            if (_renaming == c.Id || c.Id == _thread.Id || _busy)
                return false;
            _ = OpenFromListAsync(c.Id);
            return true;
        });
        row.SetTooltipText(titleText);
        return row;
    }

    private async Task OpenFromListAsync(string id)
    {
        // A row is a chat — leaving one for another returns to the
        // conversation, not the panel it was reached from.
        SetPanelMode(false);
        _thread.Section = null;
        await OpenAsync(id);
        // Redrawn after opening so the highlight moves to the new thread.
        RenderList();
    }

    private Gtk.Widget ProjectRow(ListProject p, int count, bool expanded)
    {
        var row = Gtk.Box.New(Gtk.Orientation.Horizontal, 9);
        row.AddCssClass("ory-cm-proj");
        // The folder glyph follows the expanded state.
        var ic = Ui.Fa(expanded ? "\uF07C" : "\uF07B", 13, true);
        ic.SetSizeRequest(16, -1);
        ic.AddCssClass("ory-cm-proj-ic");
        row.Append(ic);
        if (_renamingProj == p.Key)
        {
            var entry = InlineEntry(p.Label, 120, v =>
            {
                _renamingProj = null;
                // A nonempty, changed name is sent through ListActionAsync using the project's Raw
                // value, not its display label.
                if (v is { Length: > 0 } && v != p.Label)
                    _ = ListActionAsync(() =>
                        _chat.RenameProjectAsync(p.Raw, v));
                else RenderList();
            });
            entry.SetHexpand(true);
            row.Append(entry);
        }
        else
        {
            var l = Ui.Label(p.Label, "ory-cm-proj-l", false);
            l.SetXalign(0f);
            l.SetHexpand(true);
            l.SetEllipsize(Pango.EllipsizeMode.End);
            row.Append(l);
        }
        // No badge for a project with no unpinned chats.
        if (count > 0)
            row.Append(Ui.Label(count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "ory-cm-proj-n", false));
        var more = SmallIcon("\uF141", T("cm.more"), () => { });
        more.SetTooltipText(null);
        more.SetOpacity(0);
        more.OnClicked += (_, _) => ProjectMenu(more, p);
        row.Append(more);
        Hover(row, () => more.SetOpacity(1), () => more.SetOpacity(0));
        // The icon always toggles; the label, as the row's second child after the icon, toggles
        // only when not renaming, because during a rename that child is the entry.
        Tap(ic, () => ToggleProject(p.Key));
        if (_renamingProj != p.Key)
            Tap(row.GetFirstChild()!.GetNextSibling()!, () => ToggleProject(p.Key));
        return row;
    }

    private bool ToggleProject(string key)
    {
        // Remove returns false when the key was absent, so one call toggles membership.
        if (!_pexp.Remove(key))
            _pexp.Add(key);
        RenderList();
        return true;
    }

    private Gtk.Widget NewProjectRow()
    {
        var row = Gtk.Box.New(Gtk.Orientation.Horizontal, 9);
        row.AddCssClass("ory-cm-proj");
        var ic = Ui.Fa("\uF65E", 13);
        ic.SetSizeRequest(16, -1);
        ic.AddCssClass("ory-cm-proj-ic");
        row.Append(ic);
        // In edit mode the row shows an empty entry with a placeholder; an empty name cancels by
        // redrawing.
        if (_projNew)
        {
            var entry = InlineEntry("", 120, v =>
            {
                _projNew = false;
                if (v is { Length: > 0 })
                    _ = ListActionAsync(() => _chat.CreateProjectAsync(v));
                else RenderList();
            }, T("cm.projName"));
            entry.SetHexpand(true);
            row.Append(entry);
        }
        else
        {
            var l = Ui.Label(T("cm.newProject"), "ory-cm-proj-l", false);
            l.SetXalign(0f);
            l.SetHexpand(true);
            row.Append(l);
            // Enters edit mode without touching _sx, since this row is drawn only while the
            // section is already open.
            Tap(row, () =>
            {
                _projNew = true;
                RenderList();
                return true;
            });
        }
        return row;
    }

    /// <summary>
    /// A single-line entry in a row: Enter and focus-out both commit
    /// (an edit left in progress is never lost), Escape cancels.
    /// </summary>
    private static Gtk.Entry InlineEntry(string value, int max, Action<string?> done,
        string? placeholder = null)
    {
        var e = Gtk.Entry.New();
        e.SetText(value);
        e.SetMaxLength(max);
        e.AddCssClass("ory-cm-inline");
        if (placeholder is not null)
            e.SetPlaceholderText(placeholder);
        // Makes done fire at most once, so Enter or Escape followed by a focus-out reports only
        // the first.
        var finished = false;
        void Commit(bool keep)
        {
            if (finished)
                return;
            finished = true;
            // Trimmed, so whitespace-only input arrives as an empty string, which the callers here
            // treat as cancel; Escape passes null.
            var v = e.GetText()?.Trim();
            done(keep ? v : null);
        }
        e.OnActivate += (_, _) => Commit(true);
        var k = Gtk.EventControllerKey.New();
        k.OnKeyPressed += (_, a) =>
        {
            if (a.Keyval != EscapeKey)
                return false;
            Commit(false);
            return true;
        };
        e.AddController(k);
        var f = Gtk.EventControllerFocus.New();
        f.OnLeave += (_, _) => Commit(true);
        e.AddController(f);
        // Focus is taken on the next idle pass, after the entry has been placed in the widget
        // tree.
        GLib.Functions.IdleAdd(0, () =>
        {
            e.GrabFocus();
            return false;
        });
        return e;
    }

    /// <summary>A small icon button for the list rows and heads.</summary>
    private static Gtk.Button SmallIcon(string glyph, string name, Action click)
    {
        var b = Gtk.Button.New();
        b.SetChild(Ui.Fa(glyph, 13));
        b.AddCssClass("ory-cm-k");
        b.SetTooltipText(name);
        b.OnClicked += (_, _) => click();
        return b;
    }

    /// <summary>A menu popover: fixed 210px frame, no arrow.</summary>
    private static (Gtk.Popover Pop, Gtk.Box Box) Pop(Gtk.Widget anchor)
    {
        var box = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
        box.SetSizeRequest(210, -1);
        var p = Gtk.Popover.New();
        p.AddCssClass("ory-cm-pop");
        p.SetHasArrow(false);
        p.SetChild(box);
        // Parented straight to the anchor, so it has to be unparented after closing; doing that
        // from an idle callback lets the close finish first.
        p.SetParent(anchor);
        // unparent once closed
        p.OnClosed += (_, _) => GLib.Functions.IdleAdd(0, () =>
        {
            p.Unparent();
            return false;
        });
        return (p, box);
    }

    /// <summary>A menu row: fixed glyph column, then the label.</summary>
    private static Gtk.Button PopItem(string glyph, bool regular, string text,
        bool danger = false)
    {
        var b = Gtk.Box.New(Gtk.Orientation.Horizontal, 10);
        // The fixed 15px glyph width lines up the labels of all items.
        var g = Ui.Fa(glyph, 13.5, regular);
        g.SetSizeRequest(15, -1);
        g.AddCssClass("ory-cm-pop-ic");
        b.Append(g);
        var l = Gtk.Label.New(text);
        l.SetXalign(0f);
        b.Append(l);
        var btn = Gtk.Button.New();
        btn.SetChild(b);
        btn.AddCssClass("flat");
        btn.AddCssClass("ory-cm-pop-item");
        // Destructive items get the del style.
        if (danger)
            btn.AddCssClass("del");
        return btn;
    }

    private static Gtk.Widget PopLine()
    {
        var s = Gtk.Separator.New(Gtk.Orientation.Horizontal);
        s.AddCssClass("ory-cm-pop-line");
        return s;
    }

    /// <summary>
    /// A two-step menu row: the first click arms it and swaps the
    /// label for the confirm wording, the second acts.
    /// </summary>
    private static void TwoStep(Gtk.Button b, string sure,
        Func<System.Threading.Tasks.Task> act)
    {
        // armed is captured per button and never reset here, so once armed every further click
        // runs act.
        var armed = false;
        b.OnClicked += async (_, _) =>
        {
            if (!armed)
            {
                armed = true;
                // The label is taken as the last child of the button's box, the layout PopItem
                // builds.
                var row = (Gtk.Box)b.GetChild()!;
                var lbl = (Gtk.Label)row.GetLastChild()!;
                lbl.SetText(sure);
                b.AddCssClass("sure");
                return;
            }
            await act();
        };
    }
}
