/*
 * Builds the private workspace: a navigation rail, a top bar with tabs, and a body with the
 * conversation sidebar and main stream, held as the "chat" child of the _modes stack under a glow
 * button that switches between chat and panel mode. The constructor builds the widget tree first,
 * then starts the clock, navigation and several async loaders without awaiting them, and finally
 * replays any lines already in the passed ChatThread. Conversation and project popover menus send
 * their server actions through ListActionAsync, which reloads the conversation list afterwards and
 * starts a new chat if the open conversation was removed. KitDashboard builds the kit view lazily
 * from a kit load started in the constructor and restarts that load whenever the previous one has
 * finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Adw;
using Gtk;
using Telronex.Core.Account;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.Dm;
using Telronex.Core.Kits;
using Telronex.Core.I18n;
using Telronex.Core.Panel;
using Telronex.Desk;

using System.Text.Json.Nodes;

namespace Telronex.Desk.Views
{
    /// <summary>The private workspace: a sidebar of conversations and a conversation
    /// stream. The thread engine is the shared ChatThread (Telronex.Core.Chat); this
    /// file is the GTK glue around it.
    /// </summary>
    sealed partial class ChatPage
    {
        private readonly Button _collapseBtn = Button.New();
        private readonly Overlay _sideOverlay = Overlay.New();
        private readonly Box _sideConvs = Box.New(Orientation.Vertical, 0);
        private readonly Box _sideTools = Box.New(Orientation.Vertical, 0);
        /// <summary>
        /// Latest conversation summaries; MoveMenu reads their Project names to build its list of
        /// move targets.
        /// </summary>
        private List<ConversationSummary> _convs = new();
        /// <summary>
        /// Projects known to the server; MoveMenu merges these with the conversation folder names.
        /// </summary>
        private List<ChatProject> _projects = new();
        /// <summary>Per-section expanded/collapsed state.</summary>
        private readonly Dictionary<string, bool> _sx = new();
        /// <summary>Expand state survives the list reload — without this every
        /// background refresh collapses every project folder the user opened.</summary>
        private readonly HashSet<string> _pexp = new HashSet<string>();
        /// <summary>
        /// Expanded state per date group, keyed by group name; only "gToday" starts open.
        /// </summary>
        private readonly Dictionary<string, bool> _dexp =
            new Dictionary<string, bool> { ["gToday"] = true };   // Today open
        /// <summary>When the current conversation's summary was last taken — so the
        /// periodic list reload doesn't retitle it every time.</summary>
        private DateTime _retitled = DateTime.MinValue;
        /// <summary>
        /// One ChatService instance handles every conversation, project, file and share call on
        /// this page.
        /// </summary>
        private readonly ChatService _chat = new ChatService(Services.Api);
        private readonly List<Attachment> _pending = new();
        private readonly List<WeakReference<Image>> _avatars = new();
        private readonly Overlay _overlay = Overlay.New();
        private readonly Box _dmHost = Box.New(Orientation.Vertical, 0);
        private readonly Stack _modes = Stack.New();
        private readonly Button _glow = Button.New();
        /// <summary>
        /// Its LoadAsync is first started in the constructor and started again by KitDashboard each
        /// time a previous load has finished.
        /// </summary>
        private readonly KitService _kits = new(Services.Api);
        private readonly Box _side = Box.New(Orientation.Vertical, 0);
        private readonly Box _tiles = Box.New(Orientation.Horizontal, 10);
        private readonly Label _heroText = Label.New("");
        private readonly Label _clock = Label.New("");
        private readonly Label _credits = Label.New("");
        private readonly Label _bellCount = Label.New("");
        private readonly Label _interValue = Label.New("");
        private readonly LevelBar _interBar = LevelBar.New();
        private readonly Stack _stack = Stack.New();
        public Widget Widget { get; }
        private static Lang L => TelronexApp.Lang;
        private static string T(string key) => Strings.Get(L, key);
        private readonly Box _messages = Box.New(Orientation.Vertical, 14);
        private readonly ScrolledWindow _convScroll = ScrolledWindow.New();
        private readonly Clamp _homeComposerSlot = Clamp.New();
        private readonly Clamp _bottomComposerSlot = Clamp.New();
        private readonly Box _composer = Box.New(Orientation.Vertical, 6);
        private readonly Box _composeWrap = Box.New(Orientation.Vertical, 0);
        private readonly Label _disc = Label.New("");
        private readonly Box _pendingBox = Box.New(Orientation.Vertical, 6);
        private readonly TextView _input = TextView.New();
        private readonly Label _placeholder = Label.New("");
        /// <summary>
        /// Each rail button paired with the page name that MarkRail compares against; entries that
        /// open the browser are never added here.
        /// </summary>
        private readonly List<(Button b, string page)> _railItems = new();
        private readonly Button _upgrade = Button.New();
        private readonly Label _initial = Label.New("");
        private readonly Image _accountPhoto = Image.New();
        private readonly List<Button> _tabs = new();
        /// <summary>The panel page currently showing — the page the user actually
        /// opened, NOT read back off the rail: the chat's own tabs sit on the same
        /// rail and speak the same names ("activity", "billing", "reunioes").</summary>
        private string _panelPage = "dashboard";
        /// <summary>One factory per panel page the rail can decorate, built once.</summary>
        private readonly Dictionary<string, IPanelPage> _pages = new();
        /// <summary>Inline browsing history for the panel column.</summary>
        private readonly List<ValueTuple<bool, string>> _backStack = new();
        private readonly List<ValueTuple<bool, string>> _forwardStack = new();
        private readonly Label _suggBadge = Label.New("");
        private readonly Button _send = Button.New();
        private readonly Box _codeEntryHost = Box.New(Orientation.Vertical, 0);
        /// <summary>Drop target over the whole code workspace.</summary>
        private readonly Box _drop = Box.New(Orientation.Vertical, 10);
        private readonly ImageWait _imgWait = new();
        private readonly List<string> _nav = new();
        private int _navAt = -1;
        private readonly Clamp _convClamp = Clamp.New();
        private readonly HashSet<int> _following = new();
        private string _tab = "dashboard";
        private List<SecItem> _sec = new();
        private readonly Label _panelEditText = Label.New("");

        /// <summary>
        /// A thread passed in is reused and its lines are rendered at the end of construction; with
        /// no thread a new empty one is created.
        /// </summary>
        public ChatPage(ChatThread? thread = null)
        {
            _thread = thread ?? new ChatThread(_chat, L);
            // The kit load starts here so that KitDashboard can find it already finished by the
            // time the user asks for it.
            _kitLoad = _kits.LoadAsync();
            var me = Services.Session.Me;
            // A null, empty or whitespace-only AI name on the session falls back to a fixed
            // default name.
            _ai = string.IsNullOrWhiteSpace(me?.AiName) ? "TELRONEX" : me.AiName;
            // The avatar path is resolved against the API base URI, so a relative path is joined
            // to it and an absolute URL replaces it.
            if (!string.IsNullOrEmpty(me?.AiAvatarUrl))
                _aiAvatar = new Uri(TelronexApi.BaseUri, me.AiAvatarUrl);

            var root = Box.New(Orientation.Horizontal, 0);
            root.AddCssClass("ory-page");
            root.Append(Rail());
            // Must run after Rail(), because Rail() is what fills _railItems; called earlier, no
            // button would be highlighted.
            MarkRail("dashboard");

            var column = Box.New(Orientation.Vertical, 0);
            column.SetHexpand(true);
            column.Append(TopBar(me));
            column.Append(Tabs());

            var body = Box.New(Orientation.Horizontal, 0);
            body.SetVexpand(true);
            body.Append(SideBar());
            body.Append(Main());
            AttachDrop(body);
            body.AddCssClass("ory-chatbody");
            _codeBody = body;
            // The body sits inside _sideOverlay, and that overlay, not the body itself, is the
            // "chat" page of _modes.
            _sideOverlay.SetChild(body);
            _modes.AddNamed(_sideOverlay, "chat");
            _modes.SetVexpand(true);
            _modes.SetTransitionType(StackTransitionType.Crossfade);

            var glowHost = Overlay.New();
            glowHost.SetChild(_modes);
            _glow.AddCssClass("ory-glow");
            _glow.SetHalign(Align.Center);
            _glow.SetValign(Align.End);
            _glow.SetTooltipText(T("cm.back"));
            // Visible child "chat" means the glow switches to panel mode (true); from any other
            // mode it switches back (false).
            _glow.OnClicked += (_, _) => SetPanelMode(_modes.GetVisibleChildName() == "chat", null, null);
            glowHost.AddOverlay(_glow);
            column.Append(glowHost);
            root.Append(column);

            _overlay.SetChild(root);
            // The outermost overlay is the page widget, so toasts, the DM section and the help
            // panel can float above the whole page.
            Widget = _overlay;
            _dmSection = new DmSection(_dmHost, _overlay);
            _help = new HelpPanel(_overlay, true);

            // None of these calls are awaited: the constructor returns with the widgets in place
            // and content fills in as each load completes.
            ClockAsync();
            SetupCollapse();
            SetupNav();
            LoadAsync();
            LoadMenuAsync();
            RefreshCodeAsync();
            DmRefreshAsync();

            // Replays stored lines in order; _lineTs holds each line's timestamp while it is
            // rendered and is reset to null afterwards so the value does not carry over to later
            // messages.
            if (!_thread.IsEmpty)
            {
                ShowConversation();
                foreach (var line in _thread.Lines)
                {
                    _lineTs = line.Ts;
                    if (line.FromOwner) AddStoredOwner(line.Content);
                    else AddStoredBot(line.Content);
                    _lineTs = null;
                }
            }
        }

        /// <summary>The narrow navigation rail: avatar on top, then one button per
        /// panel page; the developer entry opens the browser instead.</summary>
        private Widget Rail()
        {
            var rail = Box.New(Orientation.Vertical, 0);
            rail.AddCssClass("ory-rail");
            // Fixed width of 68; -1 leaves the height to the layout.
            rail.SetSizeRequest(68, -1);
            var avatar = Ui.Avatar(44);
            Ui.Margins(avatar, 14, 0, 16, 0);
            rail.Append(avatar);
            // An empty Target stands for the dashboard, an https Target is opened in the browser,
            // and any other value names a panel page; the locale path segment is "pt" for
            // Portuguese, "es" for Spanish and "en" otherwise.
            var entries = new (string Icon, string Tip, string Target)[]
            {
                ("\uF015", T("nav.dashboard"), ""),
                ("\uF83E", T("cm.n_activity"), "activity"),
                ("\uF590", T("cm.n_meetings"), "reunioes"),
                ("\uF09D", T("cm.n_billing"), "billing"),
                ("\uF013", T("cm.n_settings"), "account"),
                ("\uF590", T("cm.support"), "tickets"),
                ("\uF121", "Developer", "https://developer.telronex.example/"
                    + (L.Portuguese ? "pt" : L == Lang.Es ? "es" : "en") + "/keys"),
            };
            foreach (var (icon, tip, target) in entries)
            {
                var item = Button.New();
                item.SetChild(Ui.Fa(icon, 16, false));
                item.AddCssClass("ory-rail-item");
                item.SetTooltipText(tip);
                // Browser entries are left out of _railItems, so MarkRail never highlights them;
                // an empty target is stored under "dashboard".
                if (!target.StartsWith("https://", StringComparison.Ordinal))
                    _railItems.Add((item, target.Length == 0 ? "dashboard" : target));
                // Click order: browser link first, then the dashboard, then panel mode whenever
                // chat mode is not showing or the target is "tickets"; only in chat mode does any
                // other target open the chat tab with the same name.
                item.OnClicked += (_, _) =>
                {
                    if (target.StartsWith("https://", StringComparison.Ordinal)) { Ui.OpenUri(target); return; }
                    if (target.Length == 0) { EnterTab("dashboard"); return; }
                    if (_modes.GetVisibleChildName() != "chat" || target == "tickets")
                    {
                        SetPanelMode(true, target, null);
                        return;
                    }
                    EnterTab(target);
                };
                item.SetHalign(Align.Center);
                rail.Append(item);
            }
            return rail;
        }

        /// <summary>
        /// Exact string match, so a page with no rail entry clears every highlight.
        /// </summary>
        private void MarkRail(string page)
        {
            foreach (var (b, p) in _railItems)
            {
                if (p == page) b.AddCssClass("active");
                else b.RemoveCssClass("active");
            }
        }

        /// <summary>
        /// Most items close the popover before awaiting their action; Move and Files instead
        /// replace the popover's contents in place with a submenu.
        /// </summary>
        private void ConvMenu(Widget anchor, ConversationSummary c)
        {
            var (pop, items) = Pop(anchor);
            var share = PopItem("\uE09A", false, T("cm.share"));     // share
            share.OnClicked += async (_, _) => { pop.Popdown(); await ShareConvAsync(c.Id); };
            items.Append(share);
            if (c.Shared)
            {
                var unsh = PopItem("\uF127", false, T("cm.unshare"), false);
                unsh.OnClicked += async (_, _) => { pop.Popdown(); await ListActionAsync(() => _chat.UnshareAsync(c.Id)); };
                items.Append(unsh);
            }
            // The pin state is taken from the summary at the moment the menu opened, and the patch
            // sends its inverse.
            var pin = PopItem("\uF08D", false, T(c.Pinned ? "cm.unpin" : "cm.pin"));
            pin.OnClicked += async (_, _) => { pop.Popdown(); await PatchConvAsync(c.Id, new JsonObject { ["pinned"] = !c.Pinned }); };
            items.Append(pin);
            var ren = PopItem("\uF303", false, T("cm.rename"));
            ren.OnClicked += (_, _) => { pop.Popdown(); RenameConv(c); };
            items.Append(ren);
            var move = PopItem("\uF07B", true, T("cm.move"), false);
            move.OnClicked += (_, _) => { MoveMenu(items, pop, c); };
            items.Append(move);
            var find = PopItem("\uF002", false, T("cv.find"));
            find.OnClicked += (_, _) => { pop.Popdown(); OpenSearch(c.Id); };
            items.Append(find);
            var files = PopItem("\uF15C", true, T("cm.files"), false);
            files.OnClicked += async (_, _) => { await FilesMenuAsync(items, pop, c.Id); };
            items.Append(files);
            var archive = PopItem("\uF187", false, T("cm.archive"));
            // Archive and delete pass c.Id as the leaving id, so if the open conversation is the
            // one removed, ListActionAsync starts a new chat.
            archive.OnClicked += async (_, _) =>
            { pop.Popdown(); await ListActionAsync(() => _chat.ArchiveAsync(c.Id), c.Id); };
            items.Append(archive);
            items.Append(PopLine());
            var del = PopItem("\uF2ED", true, T("cm.del"), true);
            TwoStep(del, T("cm.delSure"), async () => { pop.Popdown(); await ListActionAsync(() => _chat.DeleteConversationAsync(c.Id), c.Id); });
            items.Append(del);
            pop.Popup();
        }
        /// <summary>List every real project (conversation folder or owned project),
        /// plus namable-new.</summary>
        private void MoveMenu(Box items, Popover pop, ConversationSummary c)
        {
            // Removes the first child until none is left, which empties the popover before the
            // project list is built.
            for (var d = items.GetFirstChild(); d != null; d = items.GetFirstChild()) items.Remove(d);
            // Dedupe by project key — a conversation folder and a project row
            // with the same name must land on ONE entry; the first spelling seen wins.
            var byKey = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var x in _convs.Where(x => !string.IsNullOrEmpty(x.Project)))
                byKey.TryAdd(ConvList.ProjKey(x.Project!), x.Project!);
            foreach (var p in _projects)
                byKey.TryAdd(ConvList.ProjKey(p.Name), p.Name);
            foreach (var raw in byKey.Values)
            {
                var p = PopItem("\uF07B", true, ConvList.ProjLabel(raw, L), false);
                // The raw name, not the display label, is sent as the conversation's new project.
                p.OnClicked += (_, _) => { pop.Popdown(); _ = PatchConvAsync(c.Id, new JsonObject { ["project"] = raw }); };
                items.Append(p);
            }
            if (!string.IsNullOrEmpty(c.Project))
            {
                // Shown only when the conversation is in a project; an empty string is sent to
                // clear it.
                var rm = PopItem("\uF00D", false, T("cm.noProject"), false);
                rm.OnClicked += (_, _) => { pop.Popdown(); _ = PatchConvAsync(c.Id, new JsonObject { ["project"] = "" }); };
                items.Append(rm);
            }
            // The separator is added only when at least one item sits above the entry.
            if (items.GetFirstChild() != null) items.Append(PopLine());
            var box = Gtk.Entry.New();
            box.SetPlaceholderText(T("cm.newProject"));
            box.SetMaxLength(120);
            box.AddCssClass("ory-cm-pop-entry");
            box.OnActivate += (_, _) =>
            {
                var n = box.GetText().Trim();
                // A blank or whitespace-only name is ignored and the popover stays open.
                if (n.Length == 0) return;
                pop.Popdown(); _ = MoveToNewAsync(c.Id, n);
            };
            items.Append(box);
            // Focus is requested on the next idle pass, once the entry is in place; returning
            // false makes it run only once.
            GLib.Functions.IdleAdd(0, () => { box.GrabFocus(); return false; });
        }
        /// <summary>Create the project, then move — one Enter, no manager trip.
        /// The move still goes ahead even if the explicit create fails
        /// (e.g. the name already exists).</summary>
        private async Task MoveToNewAsync(string id, string name)
        {
            // Only an ApiException from the create is logged and skipped; any other exception
            // stops the method before the move.
            try { await _chat.CreateProjectAsync(name); }
            catch (ApiException e) { Console.Error.WriteLine("new project: " + e.Message); }
            await PatchConvAsync(id, new JsonObject { ["project"] = name });
        }
        /// <summary>Files of the conversation, each row downloading or opening.</summary>
        private async Task FilesMenuAsync(Box items, Popover pop, string id)
        {
            // While the request runs, a single "…" note replaces the menu; if it fails with an
            // ApiException, the popover closes instead of showing an error.
            for (var d = items.GetFirstChild(); d != null; d = items.GetFirstChild()) items.Remove(d);
            items.Append(ListNote("…"));
            List<ConvFile> files;
            try { files = await _chat.FilesAsync(id); }
            catch (ApiException e) { Console.Error.WriteLine("files: " + e.Message); pop.Popdown(); return; }
            for (var d = items.GetFirstChild(); d != null; d = items.GetFirstChild()) items.Remove(d);
            if (files.Count == 0) items.Append(ListNote(T("cm.noFiles")));
            foreach (var f in files)
            {
                // Games are listed beside kits, with their own icon.
                var icon = f.Kind == "game" ? "\uF11B" : "\uF15B";
                // The row label falls back from Name to Url to an empty string.
                var row = PopItem(icon, f.Kind != "game", f.Name ?? f.Url ?? "", false);
                row.OnClicked += (_, _) =>
                {
                    pop.Popdown();
                    var u = f.Url;
                    if (string.IsNullOrEmpty(u)) return;
                    // Any URL starting with "http" (case-insensitive, so https too) opens in the
                    // browser; anything else goes to OpenFileAsync. An empty URL only closes the
                    // popover.
                    if (u.StartsWith("http", StringComparison.OrdinalIgnoreCase)) Ui.OpenUri(u);
                    else _ = OpenFileAsync(u, f.Name ?? "file");
                };
                items.Append(row);
            }
        }
        private void ProjectMenu(Widget anchor, ListProject p)
        {
            var (pop, items) = Pop(anchor);
            var ren = PopItem("\uF303", false, T("cm.rename"), false);
            ren.OnClicked += (_, _) => { pop.Popdown(); RenameProject(p); };
            items.Append(ren);
            items.Append(PopLine());
            // Deleting the project goes through a two-step confirmation.
            var del = PopItem("\uF2ED", true, T("cm.delProj"), true);
            // The project is deleted by its Raw name; ListActionAsync then reloads the list.
            TwoStep(del, T("cm.delProjSure"), async () =>
            { pop.Popdown(); await ListActionAsync(() => _chat.DeleteProjectAsync(p.Raw)); });
            items.Append(del);
            pop.Popup();
        }
        /// <summary>The conversation's title becomes editable in its own row.</summary>
        private void RenameConv(ConversationSummary c) { _renaming = c.Id; RenderList(); }
        /// <summary>The project's name becomes editable in its own row.</summary>
        private void RenameProject(ListProject p) { _renamingProj = p.Key; RenderList(); }
        /// <summary>Finds words in one conversation: each message holding them,
        /// a tap opens the conversation.</summary>
        private async void OpenSearch(string id)
        {
            var entry = Gtk.SearchEntry.New();
            entry.SetPlaceholderText(T("cv.find"));
            var list = Box.New(Orientation.Vertical, 2);
            var sw = ScrolledWindow.New();
            sw.SetPolicy(PolicyType.Never, PolicyType.Automatic);
            sw.SetMaxContentHeight(380);
            sw.SetPropagateNaturalHeight(true);
            sw.SetChild(list);
            var box = Box.New(Orientation.Vertical, 8);
            box.SetSizeRequest(300, -1);
            box.Append(entry);
            box.Append(sw);
            var pop = Popover.New();
            pop.SetChild(box);
            pop.SetPosition(PositionType.Right);
            // Anchored to _searchRow when set, otherwise to the conversation sidebar.
            pop.SetParent(_searchRow ?? _sideConvs);
            // Unparenting is delayed 200 ms after closing, which leaves time for the close to
            // finish first.
            pop.OnClosed += (_, _) => GLib.Functions.IdleAdd(200, () => { pop.Unparent(); return false; });
            List<ChatMessage> all = new();
            // The handler is attached before the fetch, so typing early searches an empty list and
            // shows the no-match note; Fill runs again once the messages arrive.
            entry.OnSearchChanged += (_, _) => Fill();
            pop.Popup();
            entry.GrabFocus();
            // If the request fails, the list stays empty and every query shows the no-match note.
            try { all = (await _chat.ConversationAsync(id)).Messages ?? new(); }
            catch (ApiException e) { Console.Error.WriteLine("find: " + e.Message); }
            Fill();
            void Fill()
            {
                for (var d = list.GetFirstChild(); d != null; d = list.GetFirstChild()) list.Remove(d);
                var q = entry.GetText().Trim();
                // An empty query clears the results without showing the no-match note.
                if (q.Length == 0) return;
                // Matching is case-insensitive under the current culture, a null Content counts as
                // empty, and at most 40 messages are shown.
                foreach (var m in all.Where(m => (m.Content ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase)).Take(40))
                {
                    var line = Ui.Label(ChatText.Short(m.Content), m.Role == "user" ? "ory-side-text" : "ory-small");
                    line.SetEllipsize(Pango.EllipsizeMode.End);
                    var item = Button.New();
                    item.SetChild(line);
                    item.AddCssClass("flat");
                    // A result opens the whole conversation, not the matching message.
                    item.OnClicked += (_, _) => { pop.Popdown(); _ = OpenFromListAsync(id); };
                    list.Append(item);
                }
                if (list.GetFirstChild() is null) list.Append(ListNote(T("cm.noMatch")));
            }
        }
        /// <summary>One manager action, then reload — and leave the open
        /// conversation if it was the one that went away.</summary>
        private Task PatchConvAsync(string id, JsonObject body) =>
            ListActionAsync(() => _chat.PatchConversationAsync(id, body));
        /// <summary>
        /// A new chat starts only if the action succeeded and its id is the open thread's. The list
        /// reloads after an ApiException too, but any other exception escapes and skips the reload.
        /// </summary>
        private async Task ListActionAsync(Func<Task> act, string? leaves = null)
        {
            try { await act(); if (leaves != null && leaves == _thread.Id) NewChat(); }
            catch (ApiException e) { Console.Error.WriteLine("conversation list: " + e.Message); }
            await LoadConvsAsync();
        }
        /// <summary>
        /// The link is copied to the clipboard and confirmed with a toast, then the list is
        /// reloaded.
        /// </summary>
        private async Task ShareConvAsync(string id)
        {
            try
            {
                var url = await _chat.ShareAsync(id);
                // An empty link returns from inside the try, which also skips the list reload
                // below.
                if (string.IsNullOrEmpty(url)) return;
                Widget.GetClipboard().SetText(url);
                DarkToast(T("cm.copied") + " · " + T("cm.shareNote"));
            }
            catch (ApiException e) { Console.Error.WriteLine("share: " + e.Message); }
            await LoadConvsAsync();
        }
        /// <summary>A dark pill over the app, not the Adw.Toast.</summary>
        private void DarkToast(string text)
        {
            // The pill is never made interactive: SetCanTarget(false) lets clicks pass through to
            // the widgets under it.
            var t = Ui.Label(text, "ory-cm-toast", true);
            t.SetHalign(Align.Center);
            t.SetValign(Align.End);
            t.SetMarginBottom(28);
            t.SetCanTarget(false);
            _overlay.AddOverlay(t);
            // Removed after 2600 ms; returning false stops the timeout from repeating.
            GLib.Functions.TimeoutAdd(0, 2600, () => { _overlay.RemoveOverlay(t); return false; });
        }
        /// <summary>
        /// The badge is only ever shown here, never hidden; on a false result or an ApiException it
        /// keeps whatever visibility it had.
        /// </summary>
        private static async Task MarkVerifiedAsync(Widget badge)
        {
            try
            {
                if (await AccountService.VerifiedAsync(Services.Api, Services.Session.Token!))
                    badge.SetVisible(true);
            }
            catch (ApiException e) { Console.Error.WriteLine("kyc badge: " + e.Message); }
        }
        /// <summary>
        /// Returns true only when the kit load finished successfully with a result. Example: on the
        /// first call while loading it returns false and starts nothing; on a later call after
        /// success it builds the view, returns true and starts a fresh load.
        /// </summary>
        private bool KitDashboard()
        {
            var done = false;
            if (_kitLoad is { IsCompletedSuccessfully: true, Result: { } r })
            {
                // The view is rebuilt only when Item3 differs from the value last shown, and the
                // old view is taken out of _modes before the new one is added under the same name.
                if (r.Item3 != _kitShown)
                {
                    if (_kitView != null) _modes.Remove(_kitView.Widget);
                    _kitView = new KitDashboardView(_kits, r.Item1, r.Item2, r.Item3, L,
                        AiSwitches.Of(new PanelService(Services.Api)),
                        System.IO.Path.Combine(Services.DataDir, "kit-queue.json"));
                    _modes.AddNamed(_kitView.Widget, "kitdash");
                    _kitShown = r.Item3;
                }
                done = true;
            }
            // A load that is still running is left alone; a finished one, whether it succeeded or
            // failed, is replaced, so the next call sees newer data.
            if (_kitLoad == null || _kitLoad.IsCompleted) _kitLoad = _kits.LoadAsync();
            return done;
        }
    }
}
