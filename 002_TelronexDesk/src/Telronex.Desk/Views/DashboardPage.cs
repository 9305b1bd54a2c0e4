/*
 * Builds the dashboard as a GTK/libadwaita widget tree wrapped in a toast overlay, then fills it
 * from the panel, chat, billing and suggestion services. The constructor lays out cards backed by
 * fields, and LoadAsync starts every loader at once through Safe, so each loader writes into its
 * own labels and boxes as its request returns. The loaded profile in _me and the connection map in
 * _conn are shared by the channel switches, quick actions, settings and channel cards, which are
 * rebuilt when either arrives. Setting changes go through SaveAsync, which reports by toast and
 * returns whether the switch or chip should keep the new value.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Adw;
using GLib;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Billing;
using Telronex.Core.Chat;
using Telronex.Core.I18n;
using Telronex.Core.Panel;

namespace Telronex.Desk.Views;

internal sealed class DashboardPage
{
    /// <summary>
    /// Each tuple gives the profile field written when the switch changes, the key looked up in
    /// _conn, an icon glyph with whether it uses the brand font, a CSS class and a display name.
    /// ShowChannels shows three consecutive entries at a time, so the list needs at least three
    /// items for its clamp range to stay valid.
    /// </summary>
    internal static readonly (string Field, string Key, string Glyph, bool Brand, string Css, string Name)[] ChannelList =
    [
        ("ia_ativa_wa", "whatsapp", "\uf232", true, "ory-c-wa", "WhatsApp"),
        ("ia_ativa_tg", "telegram", "\uf2c6", true, "ory-c-tg", "Telegram"),
        ("ia_ativa_web", "widget", "\uf0ac", false, "ory-c-web", "Web"),
        ("ia_ativa_fb", "facebook", "\uf39f", true, "ory-c-fb", "Messenger"),
        ("ia_ativa_ig", "instagram", "\uf16d", true, "ory-c-ig", "Instagram"),
    ];

    /// <summary>
    /// The toast overlay is the page's root widget, so toasts from Toast cover the whole scrolled
    /// page and dialogs are presented against it.
    /// </summary>
    public Gtk.Widget Widget => _toasts;
    /// <summary>Idioma da aplicação (TelronexApp.Lang).</summary>
    private static Lang L => TelronexApp.Lang;
    private static string T(string key) => Strings.Get(L, key);
    private readonly PanelService _panel = new(Services.Api);
    private readonly ChatService _chat = new(Services.Api);
    private readonly Adw.ToastOverlay _toasts = Adw.ToastOverlay.New();
    /// <summary>
    /// Maps a channel key to whether it is live; ShowChannels treats a key absent from the map as
    /// connected, so until ChannelStateAsync fills it every channel switch is enabled if the
    /// profile allows.
    /// </summary>
    private Dictionary<string, bool> _conn = new();
    /// <summary>
    /// Stays null until ProfileAsync returns; quick actions and settings build nothing and channel
    /// switches stay insensitive while it is null.
    /// </summary>
    private ProfileMe? _me;
    /// <summary>
    /// Index of the first channel in the three-wide window, kept between 0 and ChannelList.Length -
    /// 3 by ShowChannels.
    /// </summary>
    private int _channelFirst;
    /// <summary>
    /// While true, the state-set handler of every switch made by Switch ignores the event, so
    /// programmatic SetState and SetActive calls do not trigger a save.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// Static, so the open or folded state of the QR section carries over between pairing dialogs
    /// and between page instances.
    /// </summary>
    private static bool _waQrOpen;

    private readonly Label _h1 = Ui.Label("", "ory-dash-h1");
    private readonly Label _sub = Ui.Label("", "ory-dash-sub");
    private readonly Label _plan = Ui.Label("", "ory-plan-chip");
    private readonly Label _inter = Label.New("");
    private readonly LevelBar _interBar = LevelBar.New();
    private readonly Label _conv = Ui.Label("-", "ory-dash-value");
    private readonly Label _convFoot = Ui.Label("", "ory-dash-sub");
    private readonly Label _book = Ui.Label("-", "ory-dash-value");
    private readonly Box _channels = Box.New(Orientation.Horizontal, 8);
    private readonly Box _mini = Box.New(Orientation.Horizontal, 8);
    private readonly Box _feed = Box.New(Orientation.Vertical, 2);
    private readonly Box _quick = Box.New(Orientation.Vertical, 0);
    private readonly Revealer _settings = Revealer.New();
    private readonly Box _settingsBody = Box.New(Orientation.Vertical, 0);
    private readonly Box _chCards = Box.New(Orientation.Horizontal, 12);
    private readonly AiSuggestionsService _suggSvc = new(Services.Api);
    private readonly Box _suggList = Box.New(Orientation.Vertical, 10);
    private readonly Label _suggCount = Ui.Label("", "ory-sg-count");
    private readonly Label _suggHint = Ui.Label("", "ory-b-muted2");
    private readonly Label _suggEmpty = Ui.Label("", "ory-b-muted2", true);
    private Box _suggCard = Box.New(Orientation.Vertical, 0);
    /// <summary>
    /// Comma-joined ids of the suggestions currently shown; SuggAsync rebuilds the list only when a
    /// fresh poll yields a different string.
    /// </summary>
    private string _suggSig = "\0";
    /// <summary>
    /// True while a 25-second polling timeout is installed, so mapping the page again does not add
    /// a second timer.
    /// </summary>
    private bool _suggTimer;
    /// <summary>
    /// Local copy of the smart silence setting; SuggShow keeps the suggestions card visible while
    /// it is on, even with nothing pending.
    /// </summary>
    private bool _silenceOn;
    /// <summary>
    /// Holds the first-steps card; DrawFirstSteps clears and refills it and makes it visible.
    /// </summary>
    private readonly Box _fsHost = Box.New(Orientation.Vertical, 0);
    private readonly Label _interFoot = Ui.Label("", "ory-b-muted2");
    private readonly Label _upgTitle = Ui.Label("", "ory-sg-title", true);
    private readonly Label _upgSub = Ui.Label("", "ory-upg-sub", true);
    /// <summary>
    /// Replaced in the constructor by UpgradeCard; PlanCardAsync shows it only for the free plan.
    /// </summary>
    private Box _upgCard = Box.New(Orientation.Vertical, 0);

    /// <summary>
    /// Builds the whole layout synchronously with placeholder values, then starts LoadAsync without
    /// awaiting it; the loaders fill the fields created above, so every widget they touch is
    /// already in the tree by then.
    /// </summary>
    public DashboardPage()
    {
        Box root = Box.New(Orientation.Vertical, 14);
        Ui.Margins(root, 30, 26, 40, 40);

        Box top = Box.New(Orientation.Horizontal, 14);
        top.SetHomogeneous(true);      // 2 × 1fr
        Box welcome = Box.New(Orientation.Vertical, 4);
        welcome.SetValign(Align.Center);
        welcome.Append(_h1);
        welcome.Append(_sub);
        top.Append(welcome);
        top.Append(InteractionsCard());
        root.Append(top);

        Box metrics = Box.New(Orientation.Horizontal, 14);
        metrics.SetHomogeneous(true);
        metrics.Append(NumberCard(T("dash.conversations"), _conv, _convFoot));
        Button bookCard = Button.New();
        bookCard.SetChild(NumberCard(T("w.bt_st_book_nn"), _book, Ui.Label(T("w.bt_st_book_foot"), "ory-dash-sub")));
        bookCard.AddCssClass("flat");
        // Each click opens a new bookings popover anchored to this card; the returned task is
        // discarded.
        bookCard.OnClicked += (_, _) => _ = ShowBookingsAsync(bookCard);
        bookCard.SetTooltipText(T("w.ag_open"));
        bookCard.SetCursorFromName("pointer");
        metrics.Append(bookCard);
        // The first-steps host sits between the greeting row and the metric cards and starts
        // hidden until there are steps to show.
        _fsHost.SetVisible(false);
        root.Append(_fsHost);
        root.Append(metrics);

        Box mid = Box.New(Orientation.Horizontal, 14);
        mid.SetHomogeneous(true);      // 2 × 1fr
        mid.Append(ChannelsCard());
        // The empty second cell keeps the channels card at half the row width, matching the top
        // row.
        mid.Append(Box.New(Orientation.Vertical, 0));   // célula vazia
        root.Append(mid);

        _suggCard = SuggCard();
        root.Append(_suggCard);

        Box bottom = Box.New(Orientation.Horizontal, 14);
        Widget activity = ActivityCard();
        activity.SetHexpand(true);
        bottom.Append(activity);
        Box side = Box.New(Orientation.Vertical, 14);
        side.SetSizeRequest(440, -1);
        side.Append(Card(_quick, "ory-card-pad-lg"));
        side.Append(SettingsCard());
        _upgCard = UpgradeCard();
        side.Append(_upgCard);
        bottom.Append(side);
        root.Append(bottom);
        root.Append(ChannelCardsCard());

        Clamp clamp = Clamp.New();
        clamp.SetMaximumSize(1300);
        clamp.SetChild(root);
        ScrolledWindow scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetVexpand(true);
        scroll.SetChild(clamp);
        _toasts.SetChild(scroll);

        LoadAsync();
    }

    private static Box Card(Widget child, string pad = "ory-card-pad")
    {
        Box box = Box.New(Orientation.Vertical, 0);
        box.AddCssClass("ory-dash-card");
        box.AddCssClass(pad);
        box.Append(child);
        return box;
    }

    private static Widget Head(string glyph, string text, bool chevron = false)
    {
        Box head = Box.New(Orientation.Horizontal, 8);
        Label ic = Ui.Fa(glyph, 15);
        ic.AddCssClass("ory-cyan");
        head.Append(ic);
        head.Append(Ui.Label(text, "ory-dash-title"));
        if (chevron) head.Append(Ui.Fa("\uf054", 10));
        head.SetMarginBottom(10);
        return head;
    }

    private static Widget Line()
    {
        Widget line = Separator.New(Orientation.Horizontal);
        line.AddCssClass("ory-dash-line");
        return line;
    }

    private static Button Chip(string text, bool on)
    {
        Button b = Button.NewWithLabel(text);
        b.AddCssClass("ory-dash-chip");
        if (on) b.AddCssClass("on");
        return b;
    }

    private static Button Nav(string glyph)
    {
        Button b = Button.New();
        b.SetChild(Ui.Fa(glyph, 9));
        b.AddCssClass("ory-dash-nav");
        b.SetValign(Align.Center);
        return b;
    }

    /// <summary>
    /// Creates a switch whose user toggles are applied asynchronously: the handler passes the
    /// wanted state to changed and returns true, which stops the default state-set handling, so the
    /// state is only committed once changed reports back. When changed returns false the switch is
    /// set to the opposite of what was wanted, so a failed save of on leaves it off.
    /// </summary>
    private Switch Switch(bool on, string name, bool small,
        Func<bool, Task<bool>> changed)
    {
        Switch sw = Gtk.Switch.New();
        sw.SetActive(on);
        sw.AddCssClass(small ? "ory-sw-sm" : "ory-sw");
        sw.SetValign(small ? Align.Center : Align.Start);
        sw.SetTooltipText(name);
        sw.OnStateSet += (sender, e) =>
        {
            // Returning false during fills lets the default handler sync the state without calling
            // changed.
            if (_filling) return false;
            bool want = e.State;
            _ = Apply(want);
            return true;
        };
        return sw;

        async Task Apply(bool want)
        {
            bool ok = await changed(want);
            // _filling is raised around the programmatic updates so they do not re-enter the
            // handler and save a second time.
            _filling = true;
            sw.SetState(ok ? want : !want);
            sw.SetActive(ok ? want : !want);
            _filling = false;
        }
    }

    private Widget InteractionsCard()
    {
        Box col = Box.New(Orientation.Horizontal, 14);
        col.Append(Ui.Label(T("w.bt_st_inter"), "ory-dash-lbl16"));
        _plan.SetVisible(false);
        _plan.SetValign(Align.Center);
        col.Append(_plan);
        _inter.AddCssClass("ory-dash-inter");
        col.Append(_inter);
        // The bar range 0 to 1 matches the fraction returned by PanelService.Interactions.
        _interBar.SetMinValue(0);
        _interBar.SetMaxValue(1);
        _interBar.SetHexpand(true);
        _interBar.SetValign(Align.Center);
        _interBar.AddCssClass("ory-dash-bar");
        col.Append(_interBar);
        Box card = Box.New(Orientation.Vertical, 4);
        card.Append(col);
        _interFoot.SetXalign(0);
        _interFoot.SetVisible(false);
        card.Append(_interFoot);
        return Card(card, "ory-card-pad-sm");
    }

    private static Widget NumberCard(string label, Label value, Label foot)
    {
        Box col = Box.New(Orientation.Vertical, 4);
        col.Append(Ui.Label(label, "ory-dash-lbl"));
        col.Append(value);
        col.Append(foot);
        return Card(col);
    }

    private Widget ChannelsCard()
    {
        Box col = Box.New(Orientation.Vertical, 10);
        col.Append(Ui.Label(T("dash.cap"), "ory-dash-lbl"));
        Box row = Box.New(Orientation.Horizontal, 6);
        Button prev = Nav("\uf053");
        Button next = Nav("\uf054");
        // A step of three moves a whole window; ShowChannels clamps out-of-range starts.
        prev.OnClicked += (_, _) => ShowChannels(_channelFirst - 3);
        next.OnClicked += (_, _) => ShowChannels(_channelFirst + 3);
        row.Append(prev);
        _channels.SetHexpand(true);
        _channels.SetHomogeneous(true);
        row.Append(_channels);
        row.Append(next);
        col.Append(row);
        ShowChannels(0);
        return Card(col);
    }

    /// <summary>
    /// Rebuilds the channel switch strip from ChannelList[first..first+3] after clamping first to
    /// 0..Length-3. With five channels, pressing next from 0 asks for 3, which clamps to 2 and
    /// shows entries 2, 3 and 4; pressing prev from 2 asks for -1 and clamps to 0. It runs again
    /// when the profile or the connection map loads, so the switches reflect fresh data.
    /// </summary>
    private void ShowChannels(int first)
    {
        _channelFirst = Math.Clamp(first, 0, ChannelList.Length - 3);
        // Removing always takes the current first child until the box is empty.
        for (Widget? ch = _channels.GetFirstChild(); ch is not null; ch = _channels.GetFirstChild())
            _channels.Remove(ch);
        ProfileSettings? settings = _me?.Profile;
        for (int i = 0; i < 3; i++)
        {
            var (field, slug, glyph, brand, css, name) = ChannelList[_channelFirst + i];
            Box col = Box.New(Orientation.Vertical, 6);
            Box title = Box.New(Orientation.Horizontal, 5);
            title.SetHalign(Align.Center);
            Label icon = brand ? Ui.FaBrand(glyph, 12) : Ui.Fa(glyph, 12);
            icon.AddCssClass(css);
            title.Append(icon);
            title.Append(Ui.Label(name, "ory-dash-chname"));
            col.Append(title);
            // A channel missing from the connection map counts as connected; only an explicit
            // false disconnects it.
            bool connected = !_conn.TryGetValue(slug, out bool live) || live;
            // The WhatsApp switch is locked when the profile flag says so, adding a lock icon and
            // keeping the switch off and insensitive.
            bool locked = slug == "whatsapp" && _me?.WaLocked == true;
            if (locked)
            {
                Label lock_ = Ui.Fa("\uf023", 8);
                lock_.AddCssClass("ory-muted2");
                lock_.SetTooltipText(T("dash.walock"));
                title.Append(lock_);
            }
            // A missing profile value leaves the first three channels off, while Messenger and
            // Instagram default to on; any field not matched earlier falls to the Instagram
            // setting.
            bool? on = field switch
            {
                "ia_ativa_wa" => settings?.IaWa,
                "ia_ativa_tg" => settings?.IaTg,
                "ia_ativa_web" => settings?.IaWeb,
                "ia_ativa_fb" => settings?.IaFb ?? true,
                _ => settings?.IaIg ?? true,
            };
            _filling = true;   // SetActive reentra no OnStateSet
            // The switch shows on only when the setting is true, the channel is connected and not
            // locked; toggling saves that channel's field.
            Switch sw = Switch(on == true && connected && !locked, name, small: true,
                on_ => SaveAsync(field, on_));
            _filling = false;
            sw.SetHalign(Align.Center);
            // Insensitive until the profile has loaded, and while the channel is disconnected or
            // locked.
            sw.SetSensitive(_me is not null && connected && !locked);
            if (locked) sw.SetTooltipText(T("dash.walock"));
            col.Append(sw);
            _channels.Append(col);
        }
    }

    private Widget ActivityCard()
    {
        Box box = Box.New(Orientation.Vertical, 0);
        box.Append(Head("\uf83e", T("w.bt_feed_title"), chevron: true));
        _mini.SetHomogeneous(true);
        Ui.Margins(_mini, 4, 0, 12, 0);
        box.Append(_mini);
        box.Append(_feed);
        // Placeholder until ActivityAsync clears the feed and adds its rows.
        _feed.Append(Ui.Label(T("w.bt_feed_loading"), "ory-dash-muted"));
        Widget card = Card(box, "ory-card-pad-lg");
        card.SetSizeRequest(-1, 600);
        return card;
    }

    /// <summary>Configurações recolhíveis num Gtk.Revealer.</summary>
    private Widget SettingsCard()
    {
        Box col = Box.New(Orientation.Vertical, 0);
        Button head = Button.New();
        Box row = Box.New(Orientation.Horizontal, 8);
        Label gear = Ui.Fa("\uf013", 15);
        gear.AddCssClass("ory-cyan");
        row.Append(gear);
        Label title = Ui.Label(T("w.bt_settings_title"), "ory-dash-title");
        title.SetHexpand(true);
        row.Append(title);
        Label chev = Ui.Fa("\uf078", 11);
        row.Append(chev);
        head.SetChild(row);
        head.AddCssClass("flat");
        head.AddCssClass("ory-dash-flat");
        // Toggles the revealer and swaps the chevron glyph so it points the way the body will
        // move.
        head.OnClicked += (_, _) =>
        {
            bool show = !_settings.GetRevealChild();
            _settings.SetRevealChild(show);
            chev.SetMarkup(Ui.FaMarkup(show ? "\uf077" : "\uf078", 11));
        };
        col.Append(head);
        _settings.SetChild(_settingsBody);
        col.Append(_settings);
        return Card(col, "ory-card-pad-lg");
    }

    private Widget ChannelCardsCard()
    {
        Box col = Box.New(Orientation.Vertical, 0);
        col.Append(Head("\uf519", T("w.bt_ch_title")));
        _chCards.SetHomogeneous(true);
        col.Append(_chCards);
        return Card(col, "ory-card-pad-lg");
    }

    /// <summary>Navegar desde um cartão dispara ações do pai.</summary>
    public Action<string, string?>? OpenPage { get; set; }

    private Button Manage(string text, string slug)
    {
        Button b = Button.NewWithLabel(text);
        b.AddCssClass("ory-rich-link");
        b.SetHalign(Align.Start);
        // Nothing happens if no OpenPage handler is attached; otherwise the integrations page
        // opens at the path for this slug.
        b.OnClicked += (_, _) => OpenPage?.Invoke("integrations", $"/integrations/{slug}");
        return b;
    }

    // --- Sugestões da IA ----------------------------------------------------

    private Box SuggCard()
    {
        Box col = Box.New(Orientation.Vertical, 10);
        Box head = Box.New(Orientation.Horizontal, 7);
        head.Append(Ui.Fa("\uf4ad", 14));
        head.Append(Ui.Label(T("dash.sg.title"), "ory-sg-title"));
        head.Append(_suggCount);
        _suggHint.SetHexpand(true);
        _suggHint.SetXalign(1);
        head.Append(_suggHint);
        col.Append(head);
        col.Append(_suggList);
        _suggEmpty.SetText(T("dash.sg.empty"));
        _suggEmpty.SetXalign(0);
        _suggEmpty.SetVisible(false);
        col.Append(_suggEmpty);
        Box card = Card(col);
        card.SetVisible(false);   // mostra só com algo pendente ou com o silêncio ligado
        // Polling de 25s só com a página visível.
        _toasts.OnMap += (_, _) =>
        {
            if (_suggTimer) return;
            _suggTimer = true;
            GLib.Functions.TimeoutAdd(0, 25_000, () =>
            {
                if (!_toasts.GetMapped()) { _suggTimer = false; return false; }
                _ = Safe(SuggAsync);
                return true;
            });
        };
        return card;
    }

    /// <summary>
    /// Compares the id signature of the fresh list with the shown one and rebuilds only on change,
    /// so a reply being edited in an unchanged list is not wiped by a poll. For example ids 4 and 7
    /// give "4,7"; a poll still returning those two leaves the widgets alone. SuggShow runs either
    /// way to refresh the count and visibility.
    /// </summary>
    private async Task SuggAsync()
    {
        List<AiSuggestion> items = await _suggSvc.ListAsync();
        string sig = string.Join(",", items.Select(x => x.Id));
        if (sig != _suggSig)
        {
            _suggSig = sig;
            for (Widget? ch = _suggList.GetFirstChild(); ch is not null;
                 ch = _suggList.GetFirstChild())
                _suggList.Remove(ch);
            foreach (AiSuggestion item in items) _suggList.Append(SuggItem(item));
        }
        SuggShow();
    }

    /// <summary>
    /// Counts shown suggestions by walking the sibling chain of the list box.
    /// </summary>
    private int SuggCount()
    {
        int n = 0;
        for (Widget? ch = _suggList.GetFirstChild(); ch is not null;
             ch = ch.GetNextSibling()) n++;
        return n;
    }

    /// <summary>
    /// The card is visible with pending items or while smart silence is on; with silence on and
    /// nothing pending it shows only the hint and the empty message.
    /// </summary>
    private void SuggShow()
    {
        int n = SuggCount();
        _suggCard.SetVisible(n > 0 || _silenceOn);
        _suggCount.SetText(n.ToString(CultureInfo.InvariantCulture));
        _suggCount.SetVisible(n > 0);
        _suggHint.SetText(_silenceOn ? T("dash.sg.hintOn") : "");
        _suggEmpty.SetVisible(n == 0 && _silenceOn);
    }

    private Widget SuggItem(AiSuggestion x)
    {
        Box s = Box.New(Orientation.Vertical, 6);
        s.AddCssClass("ory-sg-item");
        Box row = Box.New(Orientation.Horizontal, 8);
        Label who = Label.New(null);
        // The name and number are escaped before being wrapped in Pango markup, so characters such
        // as < or & render literally.
        who.SetMarkup("<b>" + GLib.Functions.MarkupEscapeText(x.Who, -1) + "</b>"
            + (x.Number is null ? ""
                : "  <span alpha=\"60%\" size=\"small\">"
                  + GLib.Functions.MarkupEscapeText(x.Number, -1) + "</span>"));
        who.SetXalign(0);
        who.SetHexpand(true);
        who.SetWrap(true);
        row.Append(who);
        if (x.When is not null) row.Append(Ui.Label(x.When, "ory-b-muted2"));
        s.Append(row);
        Label cust = Label.New(null);
        cust.SetMarkup("<b>" + GLib.Functions.MarkupEscapeText(T("dash.sg.cust"), -1)
            + "</b> " + GLib.Functions.MarkupEscapeText(x.CustomerMessage, -1));
        cust.SetWrap(true);
        cust.SetXalign(0);
        s.Append(cust);
        if (x.Scheduling is { } scheduling)
        {
            Label cal = Ui.Label("📅 " + scheduling, "ory-b-muted", true);
            cal.SetXalign(0);
            s.Append(cal);
        }
        Label lab = Ui.Label(T("dash.sg.sugg"), "ory-b-muted2");
        lab.SetXalign(0);
        s.Append(lab);
        // Editable copy of the suggested reply; the text in the buffer at click time is what gets
        // sent.
        TextView reply = TextView.New();
        reply.SetWrapMode(WrapMode.WordChar);
        reply.GetBuffer().SetText(x.Reply, -1);
        reply.AddCssClass("ory-sg-reply");
        reply.SetSizeRequest(-1, 64);
        s.Append(reply);
        Box actions = Box.New(Orientation.Horizontal, 8);
        Button send = Button.NewWithLabel(T("dash.sg.send"));
        send.AddCssClass("suggested-action");
        Button dismiss = Button.NewWithLabel(T("dash.sg.dismiss"));
        actions.Append(send);
        actions.Append(dismiss);
        s.Append(actions);

        // Sends the edited reply or dismisses the suggestion. Sending needs non-blank text after
        // trimming; a blank reply only shows a toast and focuses the editor. Both buttons are
        // disabled during the request so it cannot be resolved twice, and are re-enabled only on
        // ApiException.
        async Task Resolve(bool sending)
        {
            TextIter a, b;
            TextBuffer buffer = reply.GetBuffer();
            buffer.GetBounds(out a, out b);
            string text = buffer.GetText(a, b, false).Trim();
            if (sending && text.Length == 0)
            {
                Toast(T("dash.sg.need"));
                reply.GrabFocus();
                return;
            }
            send.SetSensitive(false);
            dismiss.SetSensitive(false);
            try
            {
                if (sending) await _suggSvc.SendAsync(x.Id, text);
                else await _suggSvc.DismissAsync(x.Id);
                Toast((sending ? T("dash.sg.sent") : T("dash.sg.dismissed")) + " ✓");
                // The item is removed locally at once, without waiting for the next poll.
                _suggList.Remove(s);
                // Resetting the signature to its initial marker makes the next poll compare
                // against that marker instead of the list that still held this item.
                _suggSig = "\0";
                SuggShow();
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("suggestion: " + e.Message);
                send.SetSensitive(true);
                dismiss.SetSensitive(true);
                Toast(T("w.bt_save_err"));
            }
        }
        send.OnClicked += async (_, _) => await Resolve(true);
        dismiss.OnClicked += async (_, _) => await Resolve(false);
        return s;
    }

    // --- Primeiros passos ----------------------------------------------------

    private async Task FirstStepsAsync()
    {
        if (Services.Prefs.FirstStepsHidden) return;   // dispensado neste aparelho
        // All three requests start before any is awaited, so they overlap; only a first-steps
        // failure aborts, while failed account or profile lookups just leave me or gender null.
        var fsSvc = new FirstStepsService(Services.Api);
        var fsTask = fsSvc.LoadAsync();
        var meTask = Services.Api.GetMeAsync();
        var profTask = new AiProfileService(Services.Api).ProfileAsync();
        FirstStepsState fs;
        try { fs = await fsTask; }
        catch (ApiException e)
        {
            Console.Error.WriteLine("first steps: " + e.Message);
            return;
        }
        // When FirstStepsService.Show rules the card out, the host is hidden again in case an
        // earlier load showed it.
        if (!FirstStepsService.Show(fs))
        {
            _fsHost.SetVisible(false);
            return;
        }
        Me? me = null;
        string? gender = null;
        try { me = await meTask; } catch (ApiException) { }
        try { gender = (await profTask).Profile?.Gender; } catch (ApiException) { }
        DrawFirstSteps(fs, me, gender);
    }

    private void DrawFirstSteps(FirstStepsState fs, Me? me, string? gender)
    {
        // Fill puts the AI name chosen by FirstStepsService.AiName and the profile gender into
        // each localized text.
        string? ai = FirstStepsService.AiName(me?.AiName, fs.AiName);
        string Fill(string key) => FirstStepsService.Fill(L, T("dash.fs_" + key), ai, gender);

        // Clearing first keeps repeated loads from stacking several first-steps cards.
        Clear(_fsHost);
        Box col = Box.New(Orientation.Vertical, 0);
        Box head = Box.New(Orientation.Horizontal, 12);
        Image avatar = Ui.Avatar(48);
        avatar.AddCssClass("ory-fs-av");
        avatar.SetValign(Align.Center);
        head.Append(avatar);
        Box text = Box.New(Orientation.Vertical, 2);
        text.SetHexpand(true);
        text.SetValign(Align.Center);
        Label title = Ui.Label(Fill("title"), "ory-fs-title", true);
        title.SetXalign(0);
        text.Append(title);
        Label sub = Ui.Label(T("dash.fs_sub").Replace("{n}", fs.Done.ToString(CultureInfo.InvariantCulture)), "ory-dash-sub");
        sub.SetXalign(0);
        text.Append(sub);
        head.Append(text);
        Button hide = Button.New();
        hide.SetChild(Ui.Fa("\uf00d", 13));
        hide.AddCssClass("flat");
        hide.SetValign(Align.Start);
        hide.SetTooltipText(T("dash.fs_hide"));
        hide.OnClicked += (_, _) =>
        {
            _fsHost.SetVisible(false);
            Services.Prefs.FirstStepsHidden = true;
            Services.Prefs.Save();
        };
        head.Append(hide);
        col.Append(head);

        ProgressBar bar = ProgressBar.New();
        // Done over Total, for example 2 of 5 gives 0.4; a Total of zero gives 0 instead of
        // dividing by zero.
        bar.SetFraction(fs.Total > 0 ? (double)fs.Done / fs.Total : 0);
        bar.AddCssClass("ory-fs-bar");
        bar.SetMarginTop(12);
        bar.SetMarginBottom(10);
        col.Append(bar);

        Box steps = Box.New(Orientation.Horizontal, 10);
        steps.SetHomogeneous(true);
        string? current = null;
        // A null step list counts as empty. The index is taken before unknown keys are skipped, so
        // numbers follow the server order and a skipped step leaves a gap, such as 1 then 3.
        foreach ((FirstStep step, int i) in (fs.Steps ?? new List<FirstStep>()).Select((s, i) => (s, i)))
        {
            if (!FirstStepsService.Keys.Contains(step.Key)) continue;
            // The first unfinished known step becomes current and gets the prominent button style;
            // later unfinished steps get the plain one.
            bool isCurrent = !step.Done && current is null;
            if (isCurrent) current = step.Key;
            Box card = Box.New(Orientation.Vertical, 6);
            card.AddCssClass("ory-fs-step");
            if (step.Done) card.AddCssClass("done");
            Label n = Ui.Label(step.Done ? "✓" : (i + 1).ToString(CultureInfo.InvariantCulture),
                step.Done ? "ory-fs-n-done" : "ory-fs-n");
            n.SetHalign(Align.Start);
            card.Append(n);
            Label stepTitle = Ui.Label(Fill(step.Key + "_t"), "ory-fs-step-t", true);
            stepTitle.SetXalign(0);
            card.Append(stepTitle);
            Label stepDesc = Ui.Label(Fill(step.Key + "_d"), "ory-dash-sub", true);
            stepDesc.SetXalign(0);
            stepDesc.SetVexpand(true);
            stepDesc.SetValign(Align.Start);
            card.Append(stepDesc);
            if (!step.Done)
            {
                // Only unfinished steps get a button, labelled from the step's own translation
                // key.
                Button go = Button.NewWithLabel(T("dash.fs_" + step.Key + "_b"));
                go.AddCssClass(isCurrent ? "ory-fs-go" : "ory-fs-btn");
                go.SetHalign(Align.Start);
                // The key is copied for the closure; unknown keys, including any not listed here,
                // open the chat page.
                string key = step.Key;
                go.OnClicked += (_, _) => OpenPage?.Invoke(key switch
                {
                    "interview" => "ai",
                    "brain" => "brain",
                    "channel" => "integrations",
                    _ => "chat",
                }, null);
                card.Append(go);
            }
            steps.Append(card);
        }
        col.Append(steps);
        _fsHost.Append(Card(col));
        _fsHost.SetVisible(true);
    }

    // --- Carga ---------------------------------------------------------------

    private async Task LoadAsync()
    {
        // Runs every loader concurrently; each is wrapped in Safe so one failing request does not
        // stop the others from filling their cards. The activation dialog is offered only after
        // all of them have settled.
        await Task.WhenAll(
            Safe(SuggAsync),
            Safe(GreetingAsync),
            Safe(ProfileAsync),
            Safe(UsageAsync),
            Safe(ActivityAsync),
            Safe(BookingsAsync),
            Safe(MiniAsync),
            Safe(ChannelStateAsync),
            Safe(FirstStepsAsync));
        ActivationDialog.MaybeShowAsync(Widget, OpenPage);
    }

    /// <summary>
    /// Logs and swallows ApiException only; any other exception reaches the awaiting caller.
    /// </summary>
    private static async Task Safe(Func<Task> load)
    {
        try { await load(); }
        catch (ApiException e)
        {
            Console.Error.WriteLine("dashboard: " + e.Message);
        }
    }

    private async Task GreetingAsync()
    {
        DashGreeting greeting = await _panel.GreetingAsync(L);
        // Missing greeting parts become empty labels.
        _h1.SetText(greeting.H1 ?? "");
        _sub.SetText(greeting.Sub ?? "");
    }

    private Box UpgradeCard()
    {
        Box col = Box.New(Orientation.Vertical, 6);
        _upgTitle.SetXalign(0);
        _upgSub.SetXalign(0);
        col.Append(_upgTitle);
        col.Append(_upgSub);
        Button cta = Button.NewWithLabel(T("dash.upg.cta"));
        cta.AddCssClass("suggested-action");
        cta.SetHalign(Align.Start);
        cta.OnClicked += (_, _) => OpenPage?.Invoke("billing", "/billing#plans");
        col.Append(cta);
        Box card = Card(col, "ory-card-pad-lg");
        card.SetVisible(false);
        return card;
    }

    private async Task PlanCardAsync()
    {
        // A missing plan counts as free; free accounts see the renewal footer under the
        // interactions bar and the upgrade card, paid ones neither.
        BillUsage usage = await new BillingService(Services.Api).UsageAsync();
        bool free = (usage.Plan ?? "free") == "free";
        _interFoot.SetText(free ? usage.Renews(TelronexApp.Lang) : "");
        _interFoot.SetVisible(free);
        _upgCard.SetVisible(free);
        _upgTitle.SetText(usage.UpgradeTitle(TelronexApp.Lang));
        _upgSub.SetText(usage.UpgradeSub(TelronexApp.Lang));
    }

    private async Task UsageAsync()
    {
        // The plan card loads in the background so its failure does not hold up the interaction
        // counter.
        _ = Safe(PlanCardAsync);
        (int used, int limit, double fraction) = PanelService.Interactions(await _chat.UsageAsync());
        // A limit of zero is shown as ∞; for example 12 used of 100 shows 12 with a smaller, faded
        // /100.
        _inter.SetMarkup($"{used}<span size='small' alpha='60%'>/{(limit == 0 ? "∞" : limit.ToString(CultureInfo.InvariantCulture))}</span>");
        _interBar.SetValue(fraction);
    }

    private async Task ActivityAsync()
    {
        Activity activity = await _panel.ActivityAsync();
        _conv.SetText(activity.TodayCount.ToString(CultureInfo.InvariantCulture));
        _convFoot.SetText(T("dash.convFoot"));
        Clear(_feed);
        // An empty feed shows a message and skips the row list.
        if (activity.Items.Count == 0)
        {
            Label empty = Ui.Label(T("w.bt_feed_empty"), "ory-dash-muted", true);
            empty.SetMarginTop(14);
            _feed.Append(empty);
            return;
        }
        // At most five rows are shown; with eight items the five rows are followed by a see-all
        // label carrying (8).
        foreach (ActivityItem item in activity.Items.Take(5))
            _feed.Append(FeedRow(item));
        if (activity.Items.Count > 5)
            _feed.Append(Ui.Label($"{T("dash.seeAll")} ({activity.Items.Count}) →", "ory-dash-link"));
    }

    private static Widget FeedRow(ActivityItem it)
    {
        Box row = Box.New(Orientation.Horizontal, 10);
        row.AddCssClass("ory-dash-feed");
        Box text = Box.New(Orientation.Vertical, 2);
        text.SetHexpand(true);
        Label name = Label.New("");
        string who = GLib.Functions.MarkupEscapeText(
            !string.IsNullOrWhiteSpace(it.Name) ? it.Name : it.PushName ?? "", -1);
        string phone = string.IsNullOrEmpty(it.PhoneDisplay) ? ""
            : "  <span size='small' weight='normal' alpha='60%'>"
              + GLib.Functions.MarkupEscapeText(it.PhoneDisplay, -1) + "</span>";
        name.SetMarkup("<b>" + who + "</b>" + phone);
        name.SetXalign(0);
        name.SetEllipsize(Pango.EllipsizeMode.End);
        text.Append(name);
        Label line = Ui.Label((string.IsNullOrEmpty(it.Sale) ? "" : it.Sale + " | ") + it.Text, "ory-dash-muted");
        line.SetEllipsize(Pango.EllipsizeMode.End);
        text.Append(line);
        row.Append(text);
        Box side = Box.New(Orientation.Vertical, 2);
        side.Append(Ui.Label(it.WhenLocal ?? "", "ory-tiny"));
        // A status label is added only when its translation key exists; pending uses the error
        // style, every other status the ok style.
        if (it.Status is { Length: > 0 } status && Strings.Has(L, "dash.pl." + status))
            side.Append(Ui.Label(T("dash.pl." + status), status == "pending" ? "ory-error" : "ory-ok"));
        row.Append(side);
        return row;
    }

    private async Task BookingsAsync()
    {
        // The week count comes straight from the panel service, using the current local time.
        _book.SetText((await _panel.BookingsWeekAsync(DateTimeOffset.Now)).ToString(CultureInfo.InvariantCulture));
    }

    private async Task MiniAsync()
    {
        Kpi kpi = (await _chat.DashboardAsync()).Kpi;
        (string Value, string Key)[] items =
        [
            (kpi.LeadsNew.ToString(CultureInfo.InvariantCulture), "w.crm_kpi_leads"),
            (kpi.Clients.ToString(CultureInfo.InvariantCulture), "w.crm_kpi_clients"),
            (kpi.TasksOpen.ToString(CultureInfo.InvariantCulture), "w.crm_kpi_tasks"),
            (kpi.Meetings7.ToString(CultureInfo.InvariantCulture), "w.crm_kpi_agenda"),
            (kpi.Sales30.ToString("0", CultureInfo.InvariantCulture) + " " + (kpi.CurrencySymbol ?? "€"), "w.crm_kpi_sales"),
        ];
        Clear(_mini);
        foreach ((string value, string key) in items)
        {
            Box cell = Box.New(Orientation.Vertical, 4);
            cell.AddCssClass("ory-dash-mini");
            cell.Append(Ui.Label(value, "ory-dash-minivalue"));
            // A missing translation key yields an empty caption rather than the raw key.
            cell.Append(Ui.Label(Strings.Has(L, key) ? T(key) : "", "ory-dash-minilabel", true));
            _mini.Append(cell);
        }
    }

    /// <summary>
    /// Shows a one-time notice while a warm-up period is running. The warm-up end value is recorded
    /// in prefs before the dialog opens, so the notice appears once per distinct value on this
    /// device and a new value triggers it again.
    /// </summary>
    private void Warmup()
    {
        ProfileSettings? profile = _me?.Profile;
        if (profile?.WarmupEnds(DateTimeOffset.UtcNow) is not { } ends
            || Services.Prefs.WarmupSeen.Contains(profile.WaWarmupUntil))
            return;
        Services.Prefs.WarmupSeen.Add(profile.WaWarmupUntil);
        Services.Prefs.Save();
        Lang lang = TelronexApp.Lang;
        // The interface language picks the culture that formats the end date as a short date.
        CultureInfo culture = new(lang == Lang.En ? "en-GB"
            : lang == Lang.Es ? "es-ES"
            : lang == Lang.Br ? "pt-BR" : "pt-PT");
        Adw.AlertDialog dialog = Adw.AlertDialog.New(T("dash.wu.t"),
            T("dash.wu.d").Replace("{d}", ends.ToLocalTime().ToString("d", culture)));
        dialog.AddResponse("ok", "OK");
        dialog.SetCloseResponse("ok");
        dialog.Present(Widget);
    }

    private async Task ProfileAsync()
    {
        _me = await _panel.ProfileAsync();
        Warmup();
        // Known trial names read Trial, free reads Free, and any other plan gets its first letter
        // upper-cased, so "pro" becomes "Pro".
        string plan = (_me.Plan ?? "free").ToLowerInvariant();
        _plan.SetText(plan switch
        {
            "free" => "Free",
            "free_trial" or "trial" => "Trial",
            _ => char.ToUpperInvariant(plan[0]) + plan[1..],
        });
        _plan.SetVisible(true);
        // Sections that depend on the profile are rebuilt now; channel cards are drawn without
        // WhatsApp or Telegram status until ChannelStateAsync supplies them.
        ShowChannels(_channelFirst);
        BuildQuick();
        BuildSettings();
        BuildChannelCards(null, null);
    }

    private async Task ChannelStateAsync()
    {
        // The connection map is loaded first so the switches refresh early; WhatsApp and Telegram
        // status are then fetched separately, and a failure in one leaves it null so its card
        // shows the fallback text. WhatsAppQrAsync calls this again after pairing.
        _conn = await _panel.ConnectionsAsync();
        ShowChannels(_channelFirst);
        WhatsAppStatus? wa = null;
        TelegramStatus? tg = null;
        try { wa = await _panel.WhatsAppAsync(); }
        catch (ApiException e) { Console.Error.WriteLine("dashboard wa: " + e.Message); }
        try { tg = await _panel.TelegramAsync(); }
        catch (ApiException e) { Console.Error.WriteLine("dashboard tg: " + e.Message); }
        BuildChannelCards(wa, tg);
    }

    // --- Ações rápidas -------------------------------------------------------

    private void BuildQuick()
    {
        // Nothing is built until the profile is loaded; clearing first lets a later reload rebuild
        // the section.
        ProfileSettings? p = _me?.Profile;
        if (p is null) return;
        Clear(_quick);
        _quick.Append(Head("\uf0e7", T("w.bt_qa_title")));

        List<(Button Chip, int Minutes)> chips = [];
        Box pauses = Box.New(Orientation.Horizontal, 6);
        foreach ((int minutes, string label) in PanelService.Pauses)
        {
            // An unset pause duration counts as 30 minutes when choosing the highlighted chip.
            Button chip = Chip(label, minutes == (p.AutoPauseMinutes ?? 30));
            chips.Add((chip, minutes));
            chip.OnClicked += async (_, _) =>
            {
                // The highlight moves to this chip only after the save succeeds.
                if (!await SaveAsync("auto_pause_minutes", minutes)) return;
                foreach ((Button b, int m) in chips)
                    if (m == minutes) b.AddCssClass("on");
                    else b.RemoveCssClass("on");
            };
            pauses.Append(chip);
        }
        ScrolledWindow pauseScroll = ScrolledWindow.New();
        // The horizontal scrollbar is hidden; the arrow buttons move the adjustment 130 pixels per
        // click, and GTK keeps the value within the adjustment's range.
        pauseScroll.SetPolicy(PolicyType.External, PolicyType.Never);
        pauseScroll.SetChild(pauses);
        pauseScroll.SetHexpand(true);
        Box pauseRow = Box.New(Orientation.Horizontal, 6);
        pauseRow.SetMarginTop(10);
        Button left = Nav("\uf053");
        Button right = Nav("\uf054");
        left.OnClicked += (_, _) => pauseScroll.GetHadjustment().SetValue(pauseScroll.GetHadjustment().GetValue() - 130);
        right.OnClicked += (_, _) => pauseScroll.GetHadjustment().SetValue(pauseScroll.GetHadjustment().GetValue() + 130);
        pauseRow.Append(left);
        pauseRow.Append(pauseScroll);
        pauseRow.Append(right);
        _quick.Append(SwitchRow(T("w.bt_qa_takeover"), T("dash.desc.ctrl"), "controle_ativo",
            p.Takeover ?? false, pauseRow));
        _quick.Append(Line());

        // The silence flag is set before SuggShow so the suggestions card reflects it at once.
        _silenceOn = p.SmartSilence ?? false;
        SuggShow();
        Widget silence = SwitchRow(T("dash.ss.toggle"), T("dash.ss.help"), "smart_silence",
            p.SmartSilence ?? false, null, SilenceConfirmAsync);
        _quick.Append(silence);
        // The silence row is hidden if the service reports the feature unavailable; on an API
        // error it stays visible.
        _ = HideSilenceWhenUnavailableAsync(silence);
        _quick.Append(Line());

        Box paceRow = Box.New(Orientation.Horizontal, 0);
        Label paceTitle = Ui.Label(T("w.bt_qa_pace"), "ory-dash-rowtitle");
        paceTitle.SetHexpand(true);
        paceRow.Append(paceTitle);
        Label paceValue = Ui.Label("", "ory-dash-link");
        paceRow.Append(paceValue);
        _quick.Append(paceRow);
        // Positions 0 to 4 index PanelService.Paces, labelled 60s down to 3s from left to right.
        Scale scale = Scale.NewWithRange(Orientation.Horizontal, 0, 4, 1);
        scale.SetDrawValue(false);
        scale.SetRoundDigits(0);
        // PaceIndex turns the stored seconds, 10 when unset, into a slider position.
        scale.SetValue(PanelService.PaceIndex(p.PaceSeconds ?? 10));
        scale.AddCssClass("ory-dash-scale");
        scale.SetTooltipText(T("w.bt_qa_pace"));
        string[] marks = ["60s", "40s", "20s", "10s", "3s"];
        for (int i = 0; i < marks.Length; i++)
            scale.AddMark(i, PositionType.Bottom, marks[i]);

        int Index() => (int)Math.Round(scale.GetValue());
        void ShowPace() => paceValue.SetText(
            $"{T("dash.pace." + PanelService.Paces[Index()])} · {PanelService.Paces[Index()]}s");

        ShowPace();
        // last holds the last saved position and generation numbers each movement for the debounce
        // below.
        int last = Index();
        int generation = 0;
        // Every movement updates the label at once and schedules a save; only the save whose
        // number is still current 600 ms later writes.
        scale.OnValueChanged += (_, _) =>
        {
            ShowPace();
            int mine = ++generation;
            _ = SavePaceAsync(mine);
        };
        _quick.Append(scale);
        _quick.Append(Line());
        _quick.Append(ArrowRow(T("w.bt_qa_brain")));
        _quick.Append(Line());
        _quick.Append(ArrowRow(T("w.bt_qa_kits")));

        // Grava o ritmo 600ms depois do último movimento do controle.
        async Task SavePaceAsync(int mine)
        {
            await Task.Delay(600);
            int index = Index();
            // Dragging quickly through positions 1, 2 and 3 schedules three saves; the first two
            // find the generation has moved on, and the third saves 3 unless it equals the last
            // saved position.
            if (mine != generation || index == last) return;
            try
            {
                await _panel.SetPaceAsync(PanelService.Paces[index]);
                last = index;
                Toast(T("w.bt_saved") + " ✓");
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("save pace: " + e.Message);
                // Reverting fires OnValueChanged again, which schedules a save that stops because
                // the index now equals last.
                scale.SetValue(last);
                Toast(T("w.bt_save_err"));
            }
        }
    }

    private static Widget ArrowRow(string text)
    {
        Box row = Box.New(Orientation.Horizontal, 0);
        Label title = Ui.Label(text, "ory-dash-rowtitle");
        title.SetHexpand(true);
        row.Append(title);
        Label arrow = Ui.Fa("\uf061", 13);
        arrow.AddCssClass("ory-soft");
        row.Append(arrow);
        return row;
    }

    /// <summary>
    /// Builds a titled switch row bound to a profile field, with optional extra widgets below it.
    /// confirmOn runs only when turning the switch on; a declined confirmation returns false, so
    /// Switch puts the switch back off without saving.
    /// </summary>
    private Widget SwitchRow(string title, string desc, string field, bool on, Widget? extra,
        Func<Task<bool>>? confirmOn = null)
    {
        Box col = Box.New(Orientation.Vertical, 0);
        Box row = Box.New(Orientation.Horizontal, 14);
        Box text = Box.New(Orientation.Vertical, 4);
        text.SetHexpand(true);
        text.Append(Ui.Label(title, "ory-dash-rowtitle"));
        text.Append(Ui.Label(desc, "ory-dash-desc", true));
        row.Append(text);
        _filling = true;
        Switch sw = Switch(on, title, small: false, async want =>
        {
            if (want && confirmOn is not null && !await confirmOn()) return false;
            return await SaveAsync(field, want);
        });
        _filling = false;
        row.Append(sw);
        col.Append(row);
        if (extra is not null) col.Append(extra);
        return col;
    }

    private async Task HideSilenceWhenUnavailableAsync(Widget row)
    {
        try
        {
            if (!(await _panel.SmartSilenceAsync()).Available) row.SetVisible(false);
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("smart silence: " + e.Message);
        }
    }

    private Task<bool> SilenceConfirmAsync()
    {
        // Collects paragraphs from keys p0 upward and stops at the first missing key, at most ten;
        // with p0 to p3 defined the body has four paragraphs.
        string body = string.Join("\n\n", Enumerable.Range(0, 10)
            .Select(i => "dash.sil.p" + i)
            .TakeWhile(k => Strings.Has(L, k))
            .Select(T));
        return Confirm(T("dash.sil.title"), body, T("dash.sil.yes"), T("dash.sil.no"));
    }

    private Task<bool> Confirm(string title, string body, string yes, string no)
    {
        // Turns the dialog into a task that completes with true only for yes; closing the dialog
        // maps to no through SetCloseResponse.
        TaskCompletionSource<bool> done = new();
        Adw.AlertDialog dialog = Adw.AlertDialog.New(title, body);
        dialog.AddResponse("no", no);
        dialog.AddResponse("yes", yes);
        dialog.SetResponseAppearance("yes", ResponseAppearance.Destructive);
        dialog.SetCloseResponse("no");
        dialog.SetDefaultResponse("no");
        dialog.OnResponse += (_, e) => done.TrySetResult(e.Response == "yes");
        dialog.Present(_toasts);
        return done.Task;
    }

    // --- Configurações -------------------------------------------------------

    private void BuildSettings()
    {
        ProfileSettings? p = _me?.Profile;
        if (p is null) return;
        Clear(_settingsBody);
        _settingsBody.Append(Line());

        Box modes = Box.New(Orientation.Horizontal, 8);
        modes.SetMarginTop(8);
        List<(Button Chip, string Mode)> modeChips = [];
        foreach (string mode in new[] { "received", "sent", "both" })
        {
            // An unset transcription mode counts as received when choosing the highlighted chip.
            Button chip = Chip(T("dash.tr." + mode), mode == (p.TranscribeMode ?? "received"));
            modeChips.Add((chip, mode));
            chip.OnClicked += async (_, _) =>
            {
                if (!await SaveAsync("transcribe_mode", mode)) return;
                foreach ((Button b, string m) in modeChips)
                    if (m == mode) b.AddCssClass("on");
                    else b.RemoveCssClass("on");
            };
            modes.Append(chip);
        }
        _settingsBody.Append(SwitchRow(T("w.bt_set_transcribe"), T("dash.desc.tr"), "auto_transcribe",
            p.AutoTranscribe ?? false, modes));
        _settingsBody.Append(Line());
        _settingsBody.Append(SwitchRow(T("w.bt_set_calls"), T("dash.desc.rc"), "rejeitar_chamadas",
            p.RejectCalls ?? false, null));
        _settingsBody.Append(Line());
        _settingsBody.Append(SwitchRow(T("w.bt_set_history"), T("dash.desc.hist"), "import_wa_history",
            p.ImportWaHistory ?? false, null));
        _settingsBody.Append(Line());

        // The limit runs from 3 to 500 in steps of 1 and defaults to 15; changes are debounced
        // like the pace slider, but a failed save is not reverted.
        SpinButton limit = SpinButton.NewWithRange(3, 500, 1);
        limit.SetValue(p.SpamGuardLimit ?? 15);
        int limGen = 0;
        limit.OnValueChanged += (_, _) =>
        {
            int mine = ++limGen;
            _ = SaveLimitAsync(mine);
        };
        Box limitRow = Box.New(Orientation.Horizontal, 8);
        limitRow.SetMarginTop(8);
        limitRow.Append(Ui.Label(T("dash.sg.lbl"), "ory-dash-desc"));
        limitRow.Append(limit);
        limitRow.Append(Ui.Label(T("dash.sg.unit"), "ory-dash-desc"));
        Box guard = Box.New(Orientation.Vertical, 6);
        guard.Append(limitRow);
        guard.Append(Ui.Label(T("dash.sg.foot"), "ory-dash-desc", true));
        // Only an explicit false turns spam guard off; a missing value shows it as on.
        _settingsBody.Append(SwitchRow(T("dash.sg.cap"), T("dash.sg.txt"), "spam_guard_on",
            p.SpamGuard != false, guard));

        // Waits 600 ms and saves only if no later change has replaced this one.
        async Task SaveLimitAsync(int mine)
        {
            await Task.Delay(600);
            if (mine != limGen) return;
            await SaveAsync("spam_guard_limit", (int)limit.GetValue());
        }
    }

    // --- Canais ----------------------------------------------------------------

    private void BuildChannelCards(WhatsAppStatus? wa, TelegramStatus? tg)
    {
        // Redraws the three channel status cards. A null status means it was not fetched or
        // failed: WhatsApp then shows disconnected text with a manage link, and the scan button
        // appears only when a fetched status reports not open.
        Clear(_chCards);

        bool waOpen = wa?.Open ?? false;
        Box waCard = ChannelCard("\uf232", true, "ory-c-wa", "WhatsApp",
            waOpen ? "ory-ok" : "ory-error",
            waOpen ? T("dash.wch.conn") + (string.IsNullOrEmpty(wa!.Phone) ? "" : " · " + wa.Phone)
                : T("dash.wa.disc"),
            waOpen ? "ory-ok" : "ory-error");
        if (waOpen || wa is null)
            waCard.Append(Manage(T("dash.wa.manage"), "whatsapp"));
        else
        {
            Button scan = Button.NewWithLabel(T("dash.wa.scan"));
            scan.AddCssClass("ory-wa-scan");
            scan.OnClicked += (_, _) => _ = WhatsAppQrAsync();
            waCard.Append(scan);
        }
        _chCards.Append(Card(waCard));

        bool tgOn = tg?.Connected ?? false;
        Box tgCard = ChannelCard("\uf2c6", true, "ory-c-tg", "Telegram",
            tgOn ? "ory-ok" : "ory-muted",
            tgOn ? T("dash.wch.conn") + (string.IsNullOrEmpty(tg!.BotUsername) ? "" : " · @" + tg.BotUsername)
                : tg is null || tg.Allowed != false ? T("dash.wch.disc") : T("dash.wch.upg"),
            "ory-dash-muted");
        tgCard.Append(Manage(T("w.bt_ch_manage"), "telegram"));
        _chCards.Append(Card(tgCard));

        ProfileSettings? profile = _me?.Profile;
        // Live status comes from PanelService.WidgetLive with the current UTC time and needs a
        // loaded profile.
        bool live = profile is not null && PanelService.WidgetLive(profile, System.DateTime.UtcNow);
        Box webCard = ChannelCard("\uf0ac", false, "ory-c-web", T("w.bt_ch_widget"),
            live ? "ory-ok" : "ory-muted",
            live ? T("dash.wch.live") : T("dash.wch.disc"),
            "ory-dash-muted");
        webCard.Append(Manage(T("w.bt_ch_manage"), "widget"));
        _chCards.Append(Card(webCard));
    }

    private static Box ChannelCard(string glyph, bool brand, string css, string name,
        string dot, string state, string stateCss)
    {
        Box col = Box.New(Orientation.Vertical, 8);
        Box head = Box.New(Orientation.Horizontal, 6);
        Label icon = brand ? Ui.FaBrand(glyph, 14) : Ui.Fa(glyph, 14);
        icon.AddCssClass(css);
        head.Append(icon);
        Label title = Ui.Label(name, "ory-dash-chtitle");
        title.SetHexpand(true);
        head.Append(title);
        head.Append(Ui.Label("●", dot));
        col.Append(head);
        col.Append(Ui.Label(state, stateCss, true));
        return col;
    }

    /// <summary>
    /// Opens a pairing dialog and polls the status every three seconds. Polling ends when the
    /// dialog gets a response, which cancels stop, or when the status reports open, which closes
    /// the dialog, refreshes channel state and shows a toast.
    /// </summary>
    private async Task WhatsAppQrAsync()
    {
        Picture pic = Picture.New();
        pic.SetSizeRequest(260, 260);
        pic.AddCssClass("ory-qr");
        Label status = Ui.Label("", "ory-dash-desc", true);
        Box body = Box.New(Orientation.Vertical, 12);

        Box official = Box.New(Orientation.Vertical, 4);
        official.AddCssClass("ory-wa-official");
        official.Append(Ui.Label(T("dash.ch.offTitle"), "ory-wa-official-t", true));
        official.Append(Ui.Label(T("dash.ch.offDesc"), "ory-dash-desc", true));
        Button officialBtn = Button.NewWithLabel(T("dash.ch.offBtn"));
        officialBtn.AddCssClass("ory-wa-official-b");
        officialBtn.SetHalign(Align.Start);
        officialBtn.SetMarginTop(6);
        official.Append(officialBtn);
        body.Append(official);

        Box qrWrap = Box.New(Orientation.Vertical, 12);
        // The QR section starts folded or open from the shared static flag.
        qrWrap.SetVisible(_waQrOpen);
        Box foldRow = Box.New(Orientation.Horizontal, 8);
        Label orLabel = Ui.Label(T("dash.ch.qrOr").TrimEnd().TrimEnd(':'), "ory-wa-official-or", true);
        orLabel.SetHexpand(true);
        foldRow.Append(orLabel);
        Label chev = Ui.Label(_waQrOpen ? "▾" : "▸", "ory-wa-official-or");
        foldRow.Append(chev);
        Button fold = Button.New();
        fold.SetChild(foldRow);
        fold.AddCssClass("ory-wa-fold");
        fold.OnClicked += (_, _) =>
        {
            _waQrOpen = !_waQrOpen;
            qrWrap.SetVisible(_waQrOpen);
            chev.SetText(_waQrOpen ? "▾" : "▸");
        };
        body.Append(fold);
        body.Append(qrWrap);
        qrWrap.Append(pic);
        qrWrap.Append(Ui.Label(T("dash.ch.qrHint"), "ory-dash-desc", true));
        qrWrap.Append(status);

        Adw.AlertDialog dialog = Adw.AlertDialog.New("WhatsApp", null);
        dialog.SetExtraChild(body);
        dialog.AddResponse("close", T("dp.close"));
        dialog.SetCloseResponse("close");
        // The alternative button closes the dialog and opens the WhatsApp integration page.
        officialBtn.OnClicked += (_, _) =>
        {
            dialog.ForceClose();
            OpenPage?.Invoke("integrations", "/integrations/whatsapp");
        };

        using CancellationTokenSource stop = new();
        // Any response cancels the token, ending the loop and any pending delay.
        dialog.OnResponse += (_, _) => stop.Cancel();
        dialog.Present(_toasts);
        string? shown = null;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                WhatsAppStatus state = await _panel.WhatsAppAsync(stop.Token);
                if (state.Open)
                {
                    dialog.ForceClose();
                    await ChannelStateAsync();
                    Toast(T("dash.ch.conn") + " ✓");
                    return;
                }
                string? qr = state.QrBase64;
                // The picture is redrawn only for a new, non-empty data URI; the bytes after
                // ";base64," (8 characters) are decoded as the image.
                if (qr is { Length: > 0 } && qr != shown && qr.Contains(";base64,", StringComparison.Ordinal))
                {
                    shown = qr;
                    byte[] png = System.Convert.FromBase64String(
                        qr[(qr.IndexOf(";base64,", StringComparison.Ordinal) + 8)..]);
                    pic.SetPaintable(Gdk.Texture.NewFromBytes(GLib.Bytes.New(png)));
                    status.SetText("");
                }
                else if (shown is null)
                {
                    status.SetText(T("dash.ch.pairWait"));
                }
                await Task.Delay(3000, stop.Token);
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("wa qr: " + e.Message);
                try { await Task.Delay(3000, stop.Token); }
                catch (OperationCanceledException) { return; }
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Writes one profile field and returns true on success. A smart_silence save also updates the
    /// local flag, the card visibility and triggers an immediate suggestions refresh. Only
    /// ApiException is caught; it shows an error toast and returns false so callers can revert.
    /// </summary>
    private async Task<bool> SaveAsync(string field, JsonNode? value)
    {
        try
        {
            await _panel.SetAsync(field, value);
            Toast(T("w.bt_saved") + " ✓");
            if (field == "smart_silence")
            {
                _silenceOn = value?.GetValue<bool>() ?? false;
                SuggShow();
                _ = Safe(SuggAsync);
            }
            return true;
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("save " + field + ": " + e.Message);
            Toast(T("w.bt_save_err"));
            return false;
        }
    }

    private void Toast(string text)
    {
        Adw.Toast toast = Adw.Toast.New(text);
        // Toasts disappear after two seconds.
        toast.SetTimeout(2);
        _toasts.AddToast(toast);
    }

    // --- Agendamentos ----------------------------------------------------------

    private async Task ShowBookingsAsync(Widget anchor)
    {
        Box list = Box.New(Orientation.Vertical, 8);
        Box col = Box.New(Orientation.Vertical, 12);
        col.SetSizeRequest(380, -1);
        Ui.Margins(col, 12, 12, 12, 12);
        Label head = Ui.Label(T("w.ag_head"), "ory-cmb-row-title");
        head.SetXalign(0);
        col.Append(head);
        ScrolledWindow scroll = ScrolledWindow.New();
        scroll.SetChild(list);
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetMaxContentHeight(520);
        scroll.SetPropagateNaturalHeight(true);
        col.Append(scroll);
        Popover pop = Popover.New();
        pop.SetChild(col);
        pop.SetParent(anchor);
        // A new popover is created on every click and parented to the anchor, so it is unparented
        // on close to detach it from the button.
        pop.OnClosed += (_, _) => pop.Unparent();
        list.Append(Ui.Label("...", "ory-dash-sub"));
        pop.Popup();

        List<Booking> bookings;
        try
        {
            bookings = await _panel.BookingsAsync();
        }
        catch (Exception e) when (e is ApiException or System.Net.Http.HttpRequestException
                                      or TaskCanceledException or System.Text.Json.JsonException)
        {
            Console.Error.WriteLine("bookings: " + e.Message);
            Clear(list);
            list.Append(Ui.Label(T("cm.loadErr"), "ory-dash-sub"));
            return;
        }
        Clear(list);
        _book.SetText(PanelService.BookingsWeek(bookings, DateTimeOffset.Now).ToString(CultureInfo.InvariantCulture));
        if (bookings.Count == 0)
        {
            list.Append(Ui.Label(T("brain.ag_empty_txt"), "ory-cmb-row-title", true));
            list.Append(Ui.Label(T("brain.ag_empty_hint"), "ory-dash-sub", true));
            Button link = Button.NewWithLabel(T("brain.ag_empty_link"));
            link.AddCssClass("flat");
            link.SetHalign(Align.Start);
            link.OnClicked += (_, _) =>
            {
                pop.Popdown();
                OpenPage?.Invoke("ai", "/profile#sec-objective");
            };
            list.Append(link);
            return;
        }
        foreach (Booking booking in bookings)
        {
            Box card = Box.New(Orientation.Horizontal, 8);
            card.AddCssClass("ory-cmb-card");
            Box text = Box.New(Orientation.Vertical, 4);
            text.SetHexpand(true);
            // HtmlEncode escapes the name, number and link for Pango markup.
            string who = System.Net.WebUtility.HtmlEncode(
                booking.Who + (booking.Number is null ? "" : "  " + booking.Number));
            Label name = Label.New(null);
            name.SetMarkup(booking.WhatsApp is { } wa
                ? $"<a href=\"{System.Net.WebUtility.HtmlEncode(wa)}\"><b>{who}</b></a>"
                : "<b>" + who + "</b>");
            name.SetXalign(0);
            text.Append(name);
            if (booking.Facts.Length > 0)
                text.Append(Ui.Label(booking.Facts, "ory-cmb-row-title", true));
            if (booking.CreatedAt is { } created)
                text.Append(Ui.Label(created.ToLocalTime().ToString("g", CultureInfo.CurrentCulture), "ory-dash-sub"));
            card.Append(text);
            Button del = Button.New();
            del.SetChild(Ui.Fa("\uf00d", 11));
            del.AddCssClass("flat");
            del.SetValign(Align.Start);
            del.SetTooltipText(T("brain.ag_remove"));
            // The id is captured for the closure; deletion asks for confirmation, then removes the
            // card and the list entry and recounts the week. Errors are only logged and the card
            // stays.
            long id = booking.Id;
            del.OnClicked += async (_, _) =>
            {
                if (!await AccountGtk.ConfirmAsync(del, T("brain.ag_confirm_delete"), true)) return;
                try
                {
                    await _panel.DeleteBookingAsync(id);
                    list.Remove(card);
                    bookings.Remove(booking);
                    _book.SetText(PanelService.BookingsWeek(bookings, DateTimeOffset.Now).ToString(CultureInfo.InvariantCulture));
                }
                catch (Exception e) when (e is ApiException or System.Net.Http.HttpRequestException
                                              or TaskCanceledException)
                {
                    Console.Error.WriteLine("booking delete: " + e.Message);
                }
            };
            card.Append(del);
            list.Append(card);
        }
    }

    /// <summary>
    /// Each removal detaches the child, so the loop restarts at the first child instead of
    /// following siblings, until the box is empty.
    /// </summary>
    internal static void Clear(Box box)
    {
        for (Widget? ch = box.GetFirstChild(); ch is not null; ch = box.GetFirstChild())
            box.Remove(ch);
    }
}
