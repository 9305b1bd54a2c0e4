/*
 * Builds a scrollable dashboard page whose widgets are all created empty in the constructor and
 * then filled in the background by seven independent loaders. Profile data in _me and connection
 * results in _conn are shared state: while the profile is missing, the channel switches stay
 * insensitive and the quick-actions and settings sections stay empty. Both ProfileAsync and
 * ChannelStateAsync redraw the channel row and the channel cards, so the loader that finishes last
 * decides what those widgets show. Every switch, chip and debounced control saves through
 * SaveAsync, which shows a toast and returns whether the save succeeded so the control can revert
 * itself.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Adw;
using Gdk;
using GLib;
using Gtk;
using Pango;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.I18n;
using Telronex.Core.Panel;
using Window = Gtk.Window;

namespace Telronex.Linux.Views;

/// <summary>
/// Vista de conjunto del panel: saludo, uso, actividad, ajustes rápidos y estado de los canales.
/// ScrolledWindow único con Clamp(1300).
/// </summary>
internal sealed class DashboardPage
{
    /// <summary>
    /// L is read again on every call, so T resolves each key with the language current at that
    /// moment; text already placed on widgets keeps the language it was built with.
    /// </summary>
    private static Lang L => TelronexApp.Lang;
    private static string T(string key) => Strings.Get(L, key);

    /// <summary>
    /// Both services are built on the same Services.Api client.
    /// </summary>
    private readonly PanelService _panel = new(Services.Api);
    private readonly ChatService _chat = new(Services.Api);
    private readonly ToastOverlay _toasts = ToastOverlay.New();
    /// <summary>
    /// Null until ProfileAsync completes; while it is null, ShowChannels disables every switch and
    /// BuildQuick and BuildSettings return without building anything.
    /// </summary>
    private ProfileMe? _me;
    /// <summary>
    /// Index in ChannelList of the first of the three channels shown; ShowChannels keeps it between
    /// 0 and ChannelList.Length - 3.
    /// </summary>
    private int _channelFirst;
    /// <summary>
    /// Connection results keyed by channel kind; a kind that is missing from the dictionary is
    /// treated as reachable.
    /// </summary>
    private Dictionary<string, bool> _conn = new();
    /// <summary>
    /// True while switch states are set from code, so the OnStateSet handler in Switch lets GTK
    /// apply the state and saves nothing.
    /// </summary>
    private bool _filling;

    // widgets que se rellenan en segundo plano
    private readonly Label _h1 = Ui.Label("", "ory-dash-h1", false), _sub = Ui.Label("", "ory-dash-sub", false),
        _plan = Ui.Label("", "ory-plan-chip", false), _inter = Label.New(""),
        _conv = Ui.Label("-", "ory-dash-value", false), _convFoot = Ui.Label("", "ory-dash-sub", false),
        _book = Ui.Label("-", "ory-dash-value", false);
    /// <summary>
    /// The range is set to 0–1 in InteractionsCard, so UsageAsync passes a fraction rather than a
    /// count.
    /// </summary>
    private readonly LevelBar _interBar = LevelBar.New();
    /// <summary>
    /// These containers are emptied and refilled by the loaders, which is why they are fields
    /// rather than locals.
    /// </summary>
    private readonly Box _channels = Box.New(Orientation.Horizontal, 8), _mini = Box.New(Orientation.Horizontal, 8),
        _feed = Box.New(Orientation.Vertical, 2), _quick = Box.New(Orientation.Vertical, 0), _settingsBody = Box.New(Orientation.Vertical, 0),
        _chCards = Box.New(Orientation.Horizontal, 12);
    /// <summary>
    /// The revealer starts collapsed; only the header button in SettingsCard toggles it.
    /// </summary>
    private readonly Revealer _settings = Revealer.New();

    /// <summary>
    /// The toast overlay is the root widget, so toasts and the dialogs presented on _toasts belong
    /// to this page.
    /// </summary>
    public Widget Widget => _toasts;

    /// <summary>
    /// The constructor builds all five sections with placeholder content. It then starts LoadAsync
    /// without awaiting it, so it returns at once and each section fills in when its own request
    /// finishes.
    /// </summary>
    public DashboardPage()
    {
        var body = Box.New(Orientation.Vertical, 14);
        Ui.Margins(body, 30, 26, 40, 40);

        // 1) header + interacciones
        var header = Box.New(Orientation.Horizontal, 14); header.SetHomogeneous(true);
        var title = Box.New(Orientation.Vertical, 4); title.SetValign(Align.Center);
        title.Append(_h1); title.Append(_sub); header.Append(title);
        header.Append(InteractionsCard());
        body.Append(header);

        // 2) conversaciones + pedidos
        var conv = Box.New(Orientation.Horizontal, 14); conv.SetHomogeneous(true);
        conv.Append(NumberCard(T("dash.convCap"), _conv, _convFoot));
        conv.Append(NumberCard(T("dash.bookCap"), _book, Ui.Label(T("w.bt_st_book_foot"), "ory-dash-sub", false)));
        body.Append(conv);

        // 3) canales (fila con navegación)
        var ch = Box.New(Orientation.Horizontal, 14); ch.SetHomogeneous(true);
        ch.Append(ChannelsCard());
        // An empty second child in a homogeneous row keeps the channels card at half the width,
        // lined up with the two-column rows above.
        ch.Append(Box.New(Orientation.Vertical, 0));
        body.Append(ch);

        // 4) actividad + ajustes rápidos (columna de 440)
        var row = Box.New(Orientation.Horizontal, 14);
        var activity = ActivityCard(); activity.SetHexpand(true);
        row.Append(activity);
        // The side column has a fixed request of 440 px, and the activity card takes the remaining
        // width.
        var side = Box.New(Orientation.Vertical, 14); side.SetSizeRequest(440, -1);
        side.Append(Card(_quick, "ory-card-pad-lg"));
        side.Append(SettingsCard());
        row.Append(side);
        body.Append(row);

        // 5) tus canales
        body.Append(ChannelCardsCard());

        // The clamp caps the content at 1300 px; the scroller scrolls vertically only.
        var clamp = Adw.Clamp.New(); clamp.SetMaximumSize(1300); clamp.SetChild(body);
        var scroller = ScrolledWindow.New();
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroller.SetVexpand(true);
        scroller.SetChild(clamp);
        _toasts.SetChild(scroller);
        // Started without awaiting; Safe catches and logs an ApiException from each loader.
        LoadAsync();
    }

    // ───────────────────────── esqueletos ─────────────────────────

    internal static readonly (string Field, string Kind, string Glyph, bool Brand, string Css, string Name)[] ChannelList =
    {
        ("ia_ativa_wa", "whatsapp", "\uF232", true, "ory-c-wa", "WhatsApp"),
        ("ia_ativa_tg", "telegram", "\uF2C6", true, "ory-c-tg", "Telegram"),
        ("ia_ativa_web", "widget", "\uF0AC", false, "ory-c-web", "Web"),
        ("ia_ativa_fb", "facebook", "\uF39F", true, "ory-c-fb", "Messenger"),
        ("ia_ativa_ig", "instagram", "\uF16D", true, "ory-c-ig", "Instagram"),
    };

    /// <summary>
    /// Wraps a child in the common card box; pad picks the padding class.
    /// </summary>
    private static Box Card(Widget child, string pad = "ory-card-pad")
    {
        var c = Box.New(Orientation.Vertical, 0);
        c.AddCssClass("ory-dash-card"); c.AddCssClass(pad);
        c.Append(child);
        return c;
    }

    /// <summary>
    /// Builds a card header from an icon in the accent colour and a title, plus a small right
    /// chevron when requested.
    /// </summary>
    private static Widget Head(string glyph, string text, bool chevron = false)
    {
        var row = Box.New(Orientation.Horizontal, 8);
        var g = Ui.Fa(glyph, 15, false); g.AddCssClass("ory-cyan");
        row.Append(g);
        row.Append(Ui.Label(text, "ory-dash-title", false));
        if (chevron) row.Append(Ui.Fa("\uF054", 10, false));
        row.SetMarginBottom(10);
        return row;
    }

    private static Widget Line()
    {
        var l = (Widget)Separator.New(Orientation.Horizontal);
        l.AddCssClass("ory-dash-line");
        return l;
    }

    /// <summary>
    /// The "on" class marks the selected chip; the click handlers move it only after a successful
    /// save.
    /// </summary>
    private static Button Chip(string text, bool on)
    {
        var b = Button.NewWithLabel(text);
        b.AddCssClass("ory-dash-chip");
        if (on) b.AddCssClass("on");
        return b;
    }

    private static Button Nav(string glyph)
    {
        var b = Button.New();
        b.SetChild(Ui.Fa(glyph, 9, false));
        b.AddCssClass("ory-dash-nav");
        b.SetValign(Align.Center);
        return b;
    }

    /// <summary>Switch que guarda al cambiar y revierte si el guardado falla.</summary>
    private Switch Switch(bool on, string name, bool small, Func<bool, Task<bool>> changed)
    {
        var sw = Gtk.Switch.New();
        sw.SetActive(on);
        sw.AddCssClass(small ? "ory-sw-sm" : "ory-sw");
        sw.SetValign(small ? Align.Center : Align.Start);
        sw.SetTooltipText(name);
        sw.OnStateSet += (sender, e) =>
        {
            // Returning false here lets GTK apply the state normally when the change comes from
            // code.
            if (_filling) return false;   // relleno inicial: sin guardar
            var want = e.State;
            async Task Apply()
            {
                var saved = await changed(want);
                _filling = true;
                sw.SetState(saved ? want : !want);   // revertir visualmente si falla
                sw.SetActive(saved ? want : !want);
                _filling = false;
            }
            _ = Apply();
            return true;
        };
        return sw;
    }

    // ───────────────────────── cuerpo ─────────────────────────

    private Widget InteractionsCard()
    {
        var row = Box.New(Orientation.Horizontal, 14);
        row.Append(Ui.Label(T("w.bt_st_inter"), "ory-dash-lbl16", false));
        // The plan chip stays hidden until ProfileAsync has text for it.
        _plan.SetVisible(false); _plan.SetValign(Align.Center);
        row.Append(_plan);
        _inter.AddCssClass("ory-dash-inter");
        row.Append(_inter);
        _interBar.SetMinValue(0); _interBar.SetMaxValue(1);
        _interBar.SetHexpand(true); _interBar.SetValign(Align.Center);
        _interBar.AddCssClass("ory-dash-bar");
        row.Append(_interBar);
        return Card(row, "ory-card-pad-sm");
    }

    private static Widget NumberCard(string label, Label value, Label foot)
    {
        var c = Box.New(Orientation.Vertical, 4);
        c.Append(Ui.Label(label, "ory-dash-lbl", false));
        c.Append(value); c.Append(foot);
        return Card(c);
    }

    /// <summary>Los canales en fila, de 3 en 3, con flechas de navegación.</summary>
    private Widget ChannelsCard()
    {
        // The arrows step by 3 and ShowChannels clamps the result. With five channels, next from 0
        // asks for 3 and gets 2, showing WhatsApp hidden and Instagram visible, and prev from 2
        // asks for -1 and gets 0.
        var c = Box.New(Orientation.Vertical, 10);
        c.Append(Ui.Label(T("dash.cap"), "ory-dash-lbl", false));
        var row = Box.New(Orientation.Horizontal, 6);
        var prev = Nav("\uF053"); var next = Nav("\uF054");
        prev.OnClicked += (_, _) => ShowChannels(_channelFirst - 3);
        next.OnClicked += (_, _) => ShowChannels(_channelFirst + 3);
        row.Append(prev);
        _channels.SetHexpand(true);
        _channels.SetHomogeneous(true);
        row.Append(_channels);
        row.Append(next);
        c.Append(row);
        // The first render runs before any profile is loaded, so all three switches are off and
        // insensitive.
        ShowChannels(0);
        return Card(c);
    }

    private void ShowChannels(int first)
    {
        // With five entries the upper bound is 2, so _channelFirst + i never passes index 4.
        _channelFirst = Math.Clamp(first, 0, ChannelList.Length - 3);
        // The loop removes the first child until none is left; old switches are discarded on every
        // redraw.
        for (var w = _channels.GetFirstChild(); w != null; w = _channels.GetFirstChild())
            _channels.Remove(w);
        var ps = _me?.Profile;
        for (var i = 0; i < 3; i++)
        {
            var (field, kind, glyph, brand, css, name) = ChannelList[_channelFirst + i];
            var cell = Box.New(Orientation.Vertical, 6);
            var label = Box.New(Orientation.Horizontal, 5);
            label.SetHalign(Align.End);
            var g = brand ? Ui.FaBrand(glyph, 12) : Ui.Fa(glyph, 12, false);
            g.AddCssClass(css);
            label.Append(g);
            label.Append(Ui.Label(name, "ory-dash-chname", false));
            cell.Append(label);

            // This is false only when the connections result has an explicit false for this kind.
            var serverOk = !_conn.TryGetValue(kind, out var res) || res;
            // On the free plan, WhatsApp is locked: its switch is shown off and disabled, with a
            // tooltip that explains why.
            var walocked = kind == "whatsapp" && _me?.IsFree == true;
            // Picks the profile flag for the channel. When the flag is null, WhatsApp stays null
            // and is therefore shown off, while the other channels default to on. Without a
            // profile, s is null and every switch is off.
            var s = ps == null ? null : field switch
            {
                "ia_ativa_wa" => ps.IaWa,
                "ia_ativa_tg" => ps.IaTg,
                "ia_ativa_web" => ps.IaWeb,
                "ia_ativa_fb" => ps.IaFb, _ => ps.IaIg
            } ?? (field == "ia_ativa_wa" ? null : true);
            _filling = true;
            var sw = Switch(s == true && serverOk && !walocked, name, true,
                on => SaveAsync(field, on));
            _filling = false;
            sw.SetHalign(Align.End);
            // The switch can be used only when the profile is loaded, the server has not reported
            // the channel as down, and WhatsApp is not locked.
            sw.SetSensitive(_me != null && serverOk && !walocked);
            if (walocked) sw.SetTooltipText(T("dash.walock"));
            cell.Append(sw);
            _channels.Append(cell);
        }
    }

    /// <summary>Cabecera con chevron, fila de KPIs y feed (cargando/vacío/filas).</summary>
    private Widget ActivityCard()
    {
        // Placeholder text is shown until ActivityAsync replaces the feed contents.
        var c = Box.New(Orientation.Vertical, 0);
        c.Append(Head("\uF83E", T("w.bt_feed_title"), true));
        _mini.SetHomogeneous(true);
        Ui.Margins(_mini, 4, 0, 12, 0);
        c.Append(_mini);
        c.Append(_feed);
        _feed.Append(Ui.Label(T("w.bt_feed_loading"), "ory-dash-muted", false));
        // Altura fija de 600.
        var card = Card(c, "ory-card-pad-lg");
        card.SetSizeRequest(-1, 600);
        return card;
    }

    /// <summary>Cabecera plegable y revealer con los switches.</summary>
    private Widget SettingsCard()
    {
        var c = Box.New(Orientation.Vertical, 0);
        var head = Box.New(Orientation.Horizontal, 8);
        var ic = Ui.Fa("\uF013", 15, false); ic.AddCssClass("ory-cyan");
        head.Append(ic);
        var lab = Ui.Label(T("w.bt_settings_title"), "ory-dash-title", false);
        lab.SetHexpand(true); head.Append(lab);
        var chev = Ui.Fa("\uF078", 11, false); head.Append(chev);
        var btn = Button.New(); btn.SetChild(head); btn.AddCssClass("flat"); btn.AddCssClass("ory-dash-flat");
        btn.OnClicked += (_, _) =>
        {
            // Toggles the revealer and swaps the chevron between its down and up glyphs to match.
            var open = !_settings.GetRevealChild();
            _settings.SetRevealChild(open);
            chev.SetMarkup(Ui.FaMarkup(open ? "\uF077" : "\uF078", 11, false));
        };
        c.Append(btn);
        _settings.SetChild(_settingsBody);
        c.Append(_settings);
        return Card(c, "ory-card-pad-lg");
    }

    private Widget ChannelCardsCard()
    {
        var c = Box.New(Orientation.Vertical, 0);
        c.Append(Head("\uF519", T("w.bt_ch_title")));
        _chCards.SetHomogeneous(true);
        c.Append(_chCards);
        return Card(c, "ory-card-pad-lg");
    }

    /// <summary>7 cargas en paralelo, cada una aislada.</summary>
    private async Task LoadAsync()
    {
        await Task.WhenAll(
            Safe(GreetingAsync), Safe(ProfileAsync), Safe(UsageAsync), Safe(ActivityAsync),
            Safe(BookingsAsync), Safe(MiniAsync), Safe(ChannelStateAsync));
    }

    /// <summary>
    /// Only ApiException is caught; it is logged to stderr with a "dashboard" prefix and the
    /// section keeps its placeholder.
    /// </summary>
    private static async Task Safe(Func<Task> load)
    {
        try { await load(); }
        catch (ApiException e) { Console.Error.WriteLine("dashboard: " + e.Message); }
    }

    private async Task GreetingAsync()
    {
        var g = await _panel.GreetingAsync(L);
        // A null heading or subtitle is shown as empty text.
        _h1.SetText(g.H1 ?? ""); _sub.SetText(g.Sub ?? "");
    }

    private async Task UsageAsync()
    {
        var u = await _chat.UsageAsync();
        // A total of 0 is shown as ∞. For example, used 120 with total 0 renders "120/∞", and used
        // 120 with total 500 renders "120/500"; the bar gets frac.
        var (used, total, frac) = PanelService.Interactions(u);
        _inter.SetMarkup($"{used}<span size='small' alpha='60%'>/{(total == 0 ? "∞" : total.ToString(CultureInfo.InvariantCulture))}</span>");
        _interBar.SetValue(frac);
    }

    private async Task ActivityAsync()
    {
        var act = await _panel.ActivityAsync();
        _conv.SetText(act.TodayCount.ToString(CultureInfo.InvariantCulture));
        _convFoot.SetText(T("dash.convFoot"));
        // Clearing the feed also removes the loading placeholder.
        for (var w = _feed.GetFirstChild(); w != null; w = _feed.GetFirstChild()) _feed.Remove(w);
        if (act.Items.Count == 0)
        {
            var empty = Ui.Label(T("w.bt_feed_empty"), "ory-dash-muted", true);
            empty.SetMarginTop(14);
            _feed.Append(empty);
            return;
        }
        // At most five rows are shown. With 8 items, five rows appear, followed by a "see all (8)
        // →" link text that carries the full count.
        foreach (var it in act.Items.Take(5))
            _feed.Append(FeedRow(it));
        if (act.Items.Count > 5)
            _feed.Append(Ui.Label($"{T("dash.seeAll")} ({act.Items.Count}) →", "ory-dash-link", false));
    }

    /// <summary>
    /// The row shows the Name in bold, falling back to PushName when Name is blank, and an optional
    /// smaller phone number. Both are markup-escaped. A status label appears only when a
    /// "dash.pl.&lt;status&gt;" string exists; "pending" is styled as an error and any other status
    /// as ok.
    /// </summary>
    private static Widget FeedRow(ActivityItem it)
    {
        var row = Box.New(Orientation.Horizontal, 10);
        row.AddCssClass("ory-dash-feed");
        var left = Box.New(Orientation.Vertical, 2);
        left.SetHexpand(true);
        var who = Label.New("");
        who.SetMarkup("<b>" + GLib.Functions.MarkupEscapeText(
            string.IsNullOrWhiteSpace(it.Name) ? it.PushName ?? "" : it.Name, -1) + "</b>"
            + (string.IsNullOrEmpty(it.PhoneDisplay) ? ""
                : "  <span size='small' weight='normal' alpha='60%'>"
                  + GLib.Functions.MarkupEscapeText(it.PhoneDisplay, -1) + "</span>"));
        who.SetXalign(0); who.SetEllipsize(EllipsizeMode.End);
        left.Append(who);
        // When Sale is set, the message reads "<sale> | <text>".
        var prefix = string.IsNullOrEmpty(it.Sale) ? "" : it.Sale + " | ";
        var msg = Ui.Label(prefix + it.Text, "ory-dash-muted", false);
        msg.SetEllipsize(EllipsizeMode.End);
        left.Append(msg);
        row.Append(left);
        var right = Box.New(Orientation.Vertical, 2);
        right.Append(Ui.Label(it.WhenLocal ?? "", "ory-tiny", false));
        var cat = it.Status;
        if (cat is { Length: > 0 } && Strings.Has(L, "dash.pl." + cat))
            right.Append(Ui.Label(T("dash.pl." + cat), cat == "pending" ? "ory-error" : "ory-ok", false));
        row.Append(right);
        return row;
    }

    private async Task BookingsAsync()
    {
        // Shows the count returned by BookingsWeekAsync for the current local time.
        _book.SetText((await _panel.BookingsWeekAsync(DateTimeOffset.Now)).ToString(CultureInfo.InvariantCulture));
    }

    private async Task MiniAsync()
    {
        // Five mini KPI tiles. Sales are formatted with no decimals plus the currency symbol, or
        // "€" when none is given; for example, 1234.6 becomes "1235 €".
        var data = await _chat.DashboardAsync();
        var kpi = data.Kpi;
        (string value, string label)[] items =
        {
            (kpi.LeadsNew.ToString(CultureInfo.InvariantCulture), "w.crm_kpi_leads"),
            (kpi.Clients.ToString(CultureInfo.InvariantCulture), "w.crm_kpi_clients"),
            (kpi.TasksOpen.ToString(CultureInfo.InvariantCulture), "w.crm_kpi_tasks"),
            (kpi.Meetings7.ToString(CultureInfo.InvariantCulture), "w.crm_kpi_agenda"),
            (kpi.Sales30.ToString("0", CultureInfo.InvariantCulture) + " " + (kpi.CurrencySymbol ?? "€"), "w.crm_kpi_sales")
        };
        for (var w = _mini.GetFirstChild(); w != null; w = _mini.GetFirstChild()) _mini.Remove(w);
        foreach (var (value, label) in items)
        {
            var c = Box.New(Orientation.Vertical, 4);
            c.AddCssClass("ory-dash-mini");
            c.Append(Ui.Label(value, "ory-dash-minivalue", false));
            // A label key with no translation gives an empty caption instead of the raw key.
            c.Append(Ui.Label(Strings.Has(L, label) ? T(label) : "", "ory-dash-minilabel", true));
            _mini.Append(c);
        }
    }

    private async Task ProfileAsync()
    {
        _me = await _panel.ProfileAsync();
        // The plan name is normalised: null counts as "free" and is shown as "Free", "free_trial"
        // and "trial" are shown as "Trial", and anything else gets an uppercase first letter, so
        // "pro" becomes "Pro".
        var raw = (_me.Plan ?? "free").ToLowerInvariant();
        _plan.SetText(raw switch
        {
            "free" => "Free",
            "free_trial" or "trial" => "Trial",
            _ => char.ToUpperInvariant(raw[0]) + raw[1..]
        });
        _plan.SetVisible(true);
        // Once the profile is known, the sections that depend on it are rebuilt. The channel cards
        // are drawn here without WhatsApp or Telegram status.
        ShowChannels(_channelFirst);
        BuildQuick();
        BuildSettings();
        BuildChannelCards(null, null);
    }

    private async Task ChannelStateAsync()
    {
        // Connections are fetched first so the channel switches can be redrawn. The WhatsApp and
        // Telegram status calls each have their own try, so a failure leaves that value null. The
        // method also runs after a successful QR pairing.
        _conn = await _panel.ConnectionsAsync();
        ShowChannels(_channelFirst);
        WhatsAppStatus? wa = null; TelegramStatus? tg = null;
        try { wa = await _panel.WhatsAppAsync(); } catch (ApiException e) { Console.Error.WriteLine("dashboard wa: " + e.Message); }
        try { tg = await _panel.TelegramAsync(); } catch (ApiException e) { Console.Error.WriteLine("dashboard tg: " + e.Message); }
        BuildChannelCards(wa, tg);
    }

    private void BuildQuick()
    {
        var ps = _me?.Profile;
        if (ps is null) return;
        // BuildQuick clears _quick before rebuilding, so calling it again replaces its content
        // instead of duplicating it.
        for (var w = _quick.GetFirstChild(); w != null; w = _quick.GetFirstChild()) _quick.Remove(w);
        var head = Head("\uF0E7", T("w.bt_qa_title"), false);
        _quick.Append(head);

        var chips = new List<(Button Button, int Minutes)>();
        var chipRow = Box.New(Orientation.Horizontal, 6);
        // One chip per pause option; the chip whose minutes match AutoPauseMinutes, or 30 when
        // that is unset, starts selected. A click saves the value and moves the "on" class only if
        // the save succeeded.
        foreach (var (m, text) in PanelService.Pauses)
        {
            // A copy per iteration, so each click handler saves its own value.
            var min = m;   // captura por iteración
            var b = Chip(text, min == (ps.AutoPauseMinutes ?? 30));
            chips.Add((b, min));
            b.OnClicked += async (_, _) =>
            {
                if (await SaveAsync("auto_pause_minutes", min))
                    foreach (var (other, m2) in chips)
                    {
                        if (m2 == min) other.AddCssClass("on");
                        else other.RemoveCssClass("on");
                    }
            };
            chipRow.Append(b);
        }
        // scroll horizontal con flechas.
        var pauseScroll = ScrolledWindow.New();
        // External policy lets the row scroll horizontally with no visible scrollbar. The arrows
        // move it by 130 px, and the adjustment keeps the value within its range.
        pauseScroll.SetPolicy(PolicyType.External, PolicyType.Never);
        pauseScroll.SetChild(chipRow);
        pauseScroll.SetHexpand(true);
        var pauseRow = Box.New(Orientation.Horizontal, 6);
        pauseRow.SetMarginTop(10);
        var pl = Nav("\uF053"); var pr = Nav("\uF054");
        pl.OnClicked += (_, _) => pauseScroll.GetHadjustment().SetValue(pauseScroll.GetHadjustment().GetValue() - 130);
        pr.OnClicked += (_, _) => pauseScroll.GetHadjustment().SetValue(pauseScroll.GetHadjustment().GetValue() + 130);
        pauseRow.Append(pl);
        pauseRow.Append(pauseScroll);
        pauseRow.Append(pr);
        // The takeover switch carries the pause chip row beneath it.
        _quick.Append(SwitchRow(T("w.bt_qa_takeover"), T("dash.desc.ctrl"),
            "controle_ativo", ps.Takeover == true, pauseRow));

        // SmartSilence — se oculta si no aplica.
        _quick.Append(Line());
        // SilenceConfirmAsync is asked only when turning SmartSilence on; turning it off saves
        // directly.
        var ssRow = SwitchRow(T("dash.ss.toggle"), T("dash.ss.help"),
            "smart_silence", ps.SmartSilence == true, null, confirmOn: SilenceConfirmAsync);
        _quick.Append(ssRow);
        // Not awaited; the row is hidden only if the server reports SmartSilence as unavailable.
        _ = HideSilenceWhenUnavailableAsync(ssRow);

        // Ritmo — título con valor y slider de puntos debajo.
        _quick.Append(Line());
        var paceTitleRow = Box.New(Orientation.Horizontal, 0);
        var paceTitle = Ui.Label(T("w.bt_qa_pace"), "ory-dash-rowtitle", false);
        paceTitle.SetHexpand(true);
        paceTitleRow.Append(paceTitle);
        var paceValue = Ui.Label("", "ory-dash-link", false);
        paceTitleRow.Append(paceValue);
        _quick.Append(paceTitleRow);
        // Five integer positions, 0–4. The position is used as an index into PanelService.Paces,
        // and the marks are fixed text.
        var scale = Scale.NewWithRange(Orientation.Horizontal, 0, 4, 1);
        scale.SetDrawValue(false);
        scale.SetRoundDigits(0);
        // When PaceSeconds is unset, 10 seconds is assumed and mapped to a position through
        // PaceIndex.
        scale.SetValue(PanelService.PaceIndex(ps.PaceSeconds ?? 10));
        scale.AddCssClass("ory-dash-scale");
        scale.SetTooltipText(T("w.bt_qa_pace"));
        string[] labels = { "60s", "40s", "20s", "10s", "3s" };
        for (var i = 0; i < labels.Length; i++)
            scale.AddMark(i, PositionType.Bottom, labels[i]);
        void ShowPace() => paceValue.SetText($"{T("dash.pace." + PanelService.Paces[PaceIndex()])} · {PanelService.Paces[PaceIndex()]}s");
        ShowPace();
        // last holds the most recently saved position; it is used to skip saves that change
        // nothing and to restore the slider after a failed save.
        var last = PaceIndex();
        var generation = 0;
        // Each change updates the label at once and bumps generation. After 600 ms, only the call
        // that still matches the latest generation, and whose position differs from last, saves.
        // When a save fails, SetValue(last) fires the handler again, but that call finds idx ==
        // last and returns without saving.
        async Task PaceChanged()
        {
            ShowPace();
            var mine = ++generation;
            await Task.Delay(600);   // debounce
            var idx = PaceIndex();
            if (mine != generation || idx == last) return;
            try
            {
                await _panel.SetPaceAsync(PanelService.Paces[idx]);
                last = idx;
                Toast(T("w.bt_saved") + " ✓");
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("save pace: " + e.Message);
                scale.SetValue(last);
                Toast(T("w.bt_save_err"));
            }
        }
        // Rounds the slider value to the nearest whole position.
        int PaceIndex() => (int)Math.Round(scale.GetValue());
        scale.OnValueChanged += (_, _) => _ = PaceChanged();
        _quick.Append(scale);
        _quick.Append(Line());
        // These rows only display a title and an arrow; no click handler is attached here.
        _quick.Append(ArrowRow(T("w.bt_qa_brain")));
        _quick.Append(Line());
        _quick.Append(ArrowRow(T("w.bt_qa_kits")));
    }

    /// <summary>Fila con flecha al destino.</summary>
    private static Widget ArrowRow(string text)
    {
        var row = Box.New(Orientation.Horizontal, 0);
        var t = Ui.Label(text, "ory-dash-rowtitle", false);
        t.SetHexpand(true);
        row.Append(t);
        var a = Ui.Fa("\uF061", 13, false);
        a.AddCssClass("ory-soft");
        row.Append(a);
        return row;
    }

    /// <summary>
    /// Builds a titled switch row with a description and an optional extra widget below it. When
    /// confirmOn is given and the user declines while turning the switch on, the lambda returns
    /// false and Switch reverts the toggle without saving.
    /// </summary>
    private Widget SwitchRow(string title, string desc, string field,
        bool on, Widget? extra, Func<Task<bool>>? confirmOn = null)
    {
        var c = Box.New(Orientation.Vertical, 0);
        var text = Box.New(Orientation.Vertical, 4);
        text.SetHexpand(true);
        text.Append(Ui.Label(title, "ory-dash-rowtitle", false));
        text.Append(Ui.Label(desc, "ory-dash-desc", true));
        var row = Box.New(Orientation.Horizontal, 14);
        row.Append(text);
        _filling = true;
        var sw = Switch(on, title, false, async want =>
        {
            // pide confirmación al ACTIVAR si hay confirmOn.
            if (want && confirmOn != null && !await confirmOn()) return false;
            return await SaveAsync(field, want);
        });
        _filling = false;
        row.Append(sw);
        c.Append(row);
        if (extra != null) c.Append(extra);
        return c;
    }

    /// <summary>SmartSilence — visible solo si está disponible.</summary>
    private async Task HideSilenceWhenUnavailableAsync(Widget row)
    {
        try
        {
            var s = await _panel.SmartSilenceAsync();
            if (!s.Available) row.SetVisible(false);
        }
        catch (ApiException e) { Console.Error.WriteLine("smart silence: " + e.Message); }
    }

    private Task<bool> SilenceConfirmAsync()
    {
        // Collects the paragraphs "dash.sil.p0" to "dash.sil.p9" in order, stopping at the first
        // missing key. If p0 to p2 exist and p3 does not, three paragraphs are joined with blank
        // lines, even if p4 exists.
        var msg = string.Join("\n\n", Enumerable.Range(0, 10).Select(n => "dash.sil.p" + n)
            .TakeWhile(k => Strings.Has(L, k)).Select(T));
        return Confirm(T("dash.sil.title"), msg, T("dash.sil.yes"), T("dash.sil.no"));
    }

    /// <summary>
    /// Turns the dialog response into a Task&lt;bool&gt;. "no" is both the close and the default
    /// response, so dismissing the dialog counts as declining, and TrySetResult ignores any later
    /// response.
    /// </summary>
    private Task<bool> Confirm(string title, string body, string yes, string no)
    {
        var done = new TaskCompletionSource<bool>();
        var dialog = Adw.AlertDialog.New(title, body);
        dialog.AddResponse("no", no);
        dialog.AddResponse("yes", yes);
        dialog.SetResponseAppearance("yes", Adw.ResponseAppearance.Destructive);
        dialog.SetCloseResponse("no");
        dialog.SetDefaultResponse("no");
        dialog.OnResponse += (_, e) => done.TrySetResult(e.Response == "yes");
        dialog.Present(_toasts);
        return done.Task;
    }

    /// <summary>
    /// Rebuilds the settings body from the profile, or does nothing when there is no profile. The
    /// transcription mode chips default to "received" and follow the same save-then-select pattern
    /// as the pause chips.
    /// </summary>
    private void BuildSettings()
    {
        var ps = _me?.Profile;
        if (ps is null) return;
        for (var w = _settingsBody.GetFirstChild(); w != null; w = _settingsBody.GetFirstChild()) _settingsBody.Remove(w);

        _settingsBody.Append(Line());
        var modes = Box.New(Orientation.Horizontal, 8);
        modes.SetMarginTop(8);
        var modeChips = new List<(Button Button, string Mode)>();
        foreach (var mode in new[] { "received", "sent", "both" })
        {
            var m = mode;
            var b = Chip(T("dash.tr." + m), m == (ps.TranscribeMode ?? "received"));
            modeChips.Add((b, m));
            b.OnClicked += async (_, _) =>
            {
                if (await SaveAsync("transcribe_mode", m))
                    foreach (var (other, m2) in modeChips)
                    {
                        if (m2 == m) other.AddCssClass("on");
                        else other.RemoveCssClass("on");
                    }
            };
            modes.Append(b);
        }
        _settingsBody.Append(SwitchRow(T("w.bt_set_transcribe"), T("dash.desc.tr"),
            "auto_transcribe", ps.AutoTranscribe == true, modes));

        _settingsBody.Append(Line());
        _settingsBody.Append(SwitchRow(T("w.bt_set_calls"), T("dash.desc.rc"),
            "rejeitar_chamadas", ps.RejectCalls == true, null));
        _settingsBody.Append(Line());
        _settingsBody.Append(SwitchRow(T("w.bt_set_history"), T("dash.desc.hist"),
            "import_wa_history", ps.ImportWaHistory == true, null));

        // SpamGuard: límite guardado tras 600 ms sin cambios.
        _settingsBody.Append(Line());
        // The limit is limited to 3–500 and defaults to 15. It uses the same generation debounce
        // as the pace slider, but a failed save does not reset the value.
        var limit = SpinButton.NewWithRange(3, 500, 1);
        limit.SetValue(ps.SpamGuardLimit ?? 15);
        var limGen = 0;
        limit.OnValueChanged += async (_, _) =>
        {
            var mine = ++limGen;
            await Task.Delay(600);   // debounce
            if (mine == limGen)
                await SaveAsync("spam_guard_limit", (int)limit.GetValue());
        };
        var limitRow = Box.New(Orientation.Horizontal, 8);
        limitRow.SetMarginTop(8);
        limitRow.Append(Ui.Label(T("dash.sg.lbl"), "ory-dash-desc", false));
        limitRow.Append(limit);
        limitRow.Append(Ui.Label(T("dash.sg.unit"), "ory-dash-desc", false));
        var sgExtra = Box.New(Orientation.Vertical, 6);
        sgExtra.Append(limitRow);
        sgExtra.Append(Ui.Label(T("dash.sg.foot"), "ory-dash-desc", true));
        // SpamGuard counts as on unless the profile says false explicitly, so null shows as on.
        _settingsBody.Append(SwitchRow(T("dash.sg.cap"), T("dash.sg.txt"),
            "spam_guard_on", ps.SpamGuard != false, sgExtra));
    }

    /// <summary>
    /// WhatsApp shows the phone number when the connection is open. When the status is unknown (wa
    /// is null), the card shows the manage link; the scan button appears only for a known status
    /// that is not open. Telegram shows the bot name when connected and the upgrade text only when
    /// Allowed is false. The web card is live only when a profile exists and WidgetLive agrees at
    /// the current UTC time.
    /// </summary>
    private void BuildChannelCards(WhatsAppStatus? wa, TelegramStatus? tg)
    {
        for (var w = _chCards.GetFirstChild(); w != null; w = _chCards.GetFirstChild()) _chCards.Remove(w);
        var waOpen = wa?.Open == true;
        var waCard = ChannelCard("\uF232", true, "ory-c-wa", "WhatsApp",
            waOpen ? "ory-ok" : "ory-error",
            waOpen ? T("dash.wch.conn") + (string.IsNullOrEmpty(wa!.Phone) ? "" : " · " + wa.Phone)
                : T("dash.wa.disc"), waOpen ? "ory-ok" : "ory-error");
        if (waOpen || wa == null)
            waCard.Append(Ui.Label(T("dash.wa.manage"), "ory-dash-link", false));
        else
        {
            var scan = Button.NewWithLabel(T("dash.wa.scan"));
            scan.AddCssClass("ory-wa-scan");
            scan.OnClicked += (_, _) => _ = WhatsAppQrAsync();
            waCard.Append(scan);
        }
        _chCards.Append(Card(waCard));
        // TG/WEB: Conectado si está vinculado, Desconectado si no.
        var tgOn = tg?.Connected == true;
        var tgCard = ChannelCard("\uF2C6", true, "ory-c-tg", "Telegram",
            tgOn ? "ory-ok" : "ory-muted",
            tgOn ? T("dash.wch.conn") + (string.IsNullOrEmpty(tg!.BotUsername) ? "" : " · @" + tg.BotUsername)
                : (tg == null || tg.Allowed != false ? T("dash.wch.disc") : T("dash.wch.upg")), "ory-dash-muted");
        tgCard.Append(Ui.Label(T("w.bt_ch_manage"), "ory-dash-link", false));
        _chCards.Append(Card(tgCard));
        var isLive = _me?.Profile is { } psW && PanelService.WidgetLive(psW, DateTime.UtcNow);
        var webCard = ChannelCard("\uF0AC", false, "ory-c-web", T("w.bt_ch_widget"),
            isLive ? "ory-ok" : "ory-muted",
            isLive ? T("dash.wch.live") : T("dash.wch.disc"), "ory-dash-muted");
        webCard.Append(Ui.Label(T("w.bt_ch_manage"), "ory-dash-link", false));
        _chCards.Append(Card(webCard));
    }

    /// <summary>
    /// Builds the card body: an icon, a name, and a status dot styled by dot, with the state line
    /// below styled by stateCss.
    /// </summary>
    private static Box ChannelCard(string glyph, bool brand, string css, string name, string dot, string state, string stateCss)
    {
        var c = Box.New(Orientation.Vertical, 8);
        var head = Box.New(Orientation.Horizontal, 6);
        var g = brand ? Ui.FaBrand(glyph, 14) : Ui.Fa(glyph, 14, false);
        g.AddCssClass(css);
        head.Append(g);
        var text = Ui.Label(name, "ory-dash-chtitle", false); text.SetHexpand(true);
        head.Append(text);
        head.Append(Ui.Label("●", dot, false));
        c.Append(head);
        c.Append(Ui.Label(state, stateCss, true));
        return c;
    }

    /// <summary>Diálogo con el QR de WhatsApp; consulta el estado cada 3 s.</summary>
    private async Task WhatsAppQrAsync()
    {
        var pic = Picture.New();
        pic.SetSizeRequest(260, 260);
        pic.AddCssClass("ory-qr");
        var status = Ui.Label("", "ory-dash-desc", true);
        var box = Box.New(Orientation.Vertical, 12);
        box.Append(pic);
        box.Append(Ui.Label(T("dash.ch.qrHint"), "ory-dash-desc", true));
        box.Append(status);
        var dialog = Adw.AlertDialog.New("WhatsApp", null);
        dialog.SetExtraChild(box);
        dialog.AddResponse("close", T("dp.close"));
        dialog.SetCloseResponse("close");
        // Any dialog response cancels the token, which ends both the pending request and the
        // delay.
        using var stop = new CancellationTokenSource();
        dialog.OnResponse += (_, _) => stop.Cancel();
        dialog.Present(_toasts);
        string? shown = null;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var w = await _panel.WhatsAppAsync(stop.Token);
                if (w.Open) { dialog.ForceClose(); await ChannelStateAsync(); Toast(T("dash.ch.conn") + " ✓"); break; }
                var qr = w.QrBase64;
                if (!string.IsNullOrEmpty(qr) && qr != shown && qr.Contains(";base64,", StringComparison.Ordinal))
                {
                    shown = qr;
                    var b64 = qr[(qr.IndexOf(";base64,", StringComparison.Ordinal) + 8)..];
                    pic.SetPaintable(Texture.NewFromBytes(Bytes.New(Convert.FromBase64String(b64))));
                    status.SetText("");
                }
                else if (shown == null) status.SetText(T("dash.ch.pairWait"));
                await Task.Delay(3000, stop.Token);
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("wa qr: " + e.Message);
                try { await Task.Delay(3000, stop.Token); }
                catch (OperationCanceledException) { break; }
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Sends a single profile field; bool, int and string arguments reach it through JsonNode's
    /// implicit conversions. It returns true and shows a success toast, or logs the ApiException,
    /// shows an error toast and returns false.
    /// </summary>
    private async Task<bool> SaveAsync(string field, JsonNode? value)
    {
        try
        {
            await _panel.SetAsync(field, value);
            Toast(T("w.bt_saved") + " ✓");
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
        var t = Adw.Toast.New(text);
        // Each toast disappears after 2 seconds.
        t.SetTimeout(2);
        _toasts.AddToast(t);
    }
}
