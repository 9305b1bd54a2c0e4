/*
 * Builds the detail boxes for extra accounts on a connector: a QR poll for adding a number, a bot
 * list with an add-by-token form, mailbox accounts added through browser OAuth or a password,
 * collect-switch hydration, and the notification section. Most builders return an empty box at
 * once and fill it in an un-awaited async load. Each load clears the box and redraws it, so after
 * an add or remove the code simply calls the load again on the same host. A failed load is logged
 * and leaves the box as it was; a failed action shows the server detail or a generic message as a
 * toast.
 */
using Telronex.Core.Api;
using Telronex.Core.Connectors;
using Telronex.Core.I18n;

namespace Telronex.Desk.Views;

internal sealed partial class ConnectorsPage : IPanelPage
{
    /// <summary>
    /// Draws the first QR, then polls every 3 s for up to 3 minutes. Any earlier poll is cancelled,
    /// and the new token is linked to _live, so cancelling _live stops this poll too.
    /// </summary>
    private void WaMoreQr(Gtk.Box host, Gtk.Box box, string instance, string qr)
    {
        DrawQr(box, qr);
        _wmPoll?.Cancel();
        _wmPoll = CancellationTokenSource.CreateLinkedTokenSource(_live?.Token ?? CancellationToken.None);
        var ct = _wmPoll.Token;
        DateTime until = DateTime.UtcNow.AddMinutes(3);
        // The image is redrawn only when the server sends a QR that differs from the last one
        // drawn.
        string last = qr;
        LoopAsync(async () =>
        {
            if (DateTime.UtcNow > until) { _wmPoll?.Cancel(); return; }
            var q = await _svc.WaNumberQrAsync(instance, ct);
            // The state "open" ends polling and rebuilds the list through WaMoreAsync.
            if (q.State == "open")
            {
                _wmPoll?.Cancel();
                Toast(T("wm_ok"));
                WaMoreAsync(host);
            }
            else if (!string.IsNullOrEmpty(q.Qr) && q.Qr != last)
            {
                last = q.Qr;
                DrawQr(box, q.Qr);
            }
        }, 3000, ct);
    }
    private static void DrawQr(Gtk.Box box, string qr)
    {
        PanelKit.Clear(box); box.SetVisible(true);
        byte[]? img = ConnectorsService.QrBytes(qr);
        // When QrBytes gives no image, a running spinner takes its place; the scan hint is added
        // in both cases.
        if (img is { } bytes)
        {
            Gdk.Texture tex = Gdk.Texture.NewFromBytes(GLib.Bytes.New(bytes));
            var pic = Gtk.Picture.NewForPaintable(tex);
            pic.SetSizeRequest(240, 240); pic.SetCanShrink(false);
            pic.AddCssClass("ory-qr");
            box.Append(pic);
        }
        else { var sp = Gtk.Spinner.New(); sp.Start(); box.Append(sp); }
        box.Append(PanelKit.Muted(Strings.Get(L, "conn.wm_scan"), "ory-cmb-muted"));
    }

    private Gtk.Box TgMoreBox()
    {
        var box = PanelKit.VBox(0);
        // The load is not awaited, so the caller gets the empty box and it fills in later.
        TgMoreAsync(box);
        return box;
    }
    private async Task TgMoreAsync(Gtk.Box host)
    {
        TgBots data;
        try { data = await _svc.TgBotsAsync(); }
        catch (ApiException e) { Console.Error.WriteLine("tg bots: " + e.Message); return; }
        PanelKit.Clear(host);
        if (!data.Allowed) return; // بلا صندوق فارغ إذا القناة مغلقة على هذه الخطة
        var box = PanelKit.VBox(10);
        foreach (TgBot b in data.Bots ?? new()) {
            // key is copied so each delete handler removes its own bot.
            string key = b.Key;
            Gtk.Button del = PanelKit.Danger(T("tm_del"));
            del.OnClicked += async (_, _) =>
            {
                if (!await AskAsync(T("tm_conf"), T("tm_del"))) return;
                // After a removal the whole section is rebuilt by calling TgMoreAsync on the same
                // host, which clears it first.
                try { await _svc.TgBotRemoveAsync(key); Toast(T("tm_del")); TgMoreAsync(host); }
                catch (ApiException e) { Toast(e.Detail ?? T("integ_ch_error")); }
            };
            box.Append(ListRow(Dot(true, false), Flow(
                Ui.Label("@" + (b.Username ?? "?"), "ory-cmb-row-title"),
                LabelInput("telegram", key, b.LabelCustom, b.LabelDefault)), del));
        }
        // The add form is shown only below the limit, which is 5 when the server sends no Max.
        // Example: 5 bots and a null Max means no form.
        if ((data.Bots?.Count ?? 0) < (data.Max ?? 5))
        {
            var (tokField, getToken, _) = PanelKit.Field(T("tm_tok"), "123456789:AA...", secret: true);
            box.Append(tokField);
            var msg = Ui.Label("", "ory-cmb-danger", true);
            var add = PanelKit.Primary(T("tm_add"), "+");
            add.Halign = Gtk.Align.Start;
            add.OnClicked += async (_, _) =>
            {
                msg.SetText("");
                // The button is disabled during the request and re-enabled only on failure,
                // because a success rebuilds the host with a new button.
                add.SetSensitive(false);
                try
                {
                    string ok = T("tm_ok");
                    string uname = await _svc.TgBotAddAsync(getToken());
                    Toast($"{ok} @{uname}");
                    TgMoreAsync(host);
                }
                catch (ApiException e) { msg.SetText(e.Detail ?? T("integ_ch_error")); add.SetSensitive(true); }
            };
            box.Append(add);
            box.Append(msg);
        }
        host.Append(Extra("\uF2C6", "brands",
            "ory-cmb-accent", T("tm_t"), T("tm_d"), box));
    }
    private Gtk.Box MultiAccBox(string slug)
    {
        var box = PanelKit.VBox(0);
        MultiAccAsync(box, slug);
        return box;
    }
    /// <summary>Adds an account through OAuth in the browser; the list refreshes once it shows up
    /// (the os-core copy's AddOAuthAccountAsync).</summary>
    private async Task AddBrowserAsync(Gtk.Box host, string slug, int had)
    {
        // had is the account count before the browser step. WatchAccounts reloads once the server
        // lists more than that.
        try
        {
            Browse(await _svc.AccountAddOAuthAsync(slug));
            Toast(T("x_oauth_browser"));
            WatchAccounts(slug, had, () => _ = MultiAccAsync(host, slug));
        }
        catch (ApiException e) { Toast(e.Detail ?? T("integ_ch_error")); }
    }
    private async Task MultiAccAsync(Gtk.Box host, string slug)
    {
        ConnAccounts data;
        try { data = await _svc.AccountsAsync(slug); }
        catch (ApiException e) { Console.Error.WriteLine($"accounts {slug}: " + e.Message); return; }
        PanelKit.Clear(host);
        if (!data.Allowed) return; // بلا صندوق فارغ إذا القناة مغلقة على هذه الخطة
        var box = PanelKit.VBox(10);
        foreach (ConnAccount a in data.Accounts ?? new())
            box.Append(AccountRow(slug, a, "\uF0E0", "regular",
                true, () => MultiAccAsync(host, slug)));
        var addBtn = PanelKit.Primary(T("ma_add"), "+");
        // The count at draw time becomes the baseline for spotting the newly added account.
        addBtn.OnClicked += (_, _) => AddBrowserAsync(host, slug, data.Accounts?.Count ?? 0);
        // تسجيل بكلمة مرور.
        Gtk.Box pwForm = PanelKit.VBox(10);
        pwForm.SetVisible(false);
        var pwBtn = PanelKit.Secondary(T("ma_pw"), "\uF084", "solid");
        // Each click shows or hides the password form.
        pwBtn.OnClicked += (_, _) => pwForm.SetVisible(!pwForm.GetVisible());
        box.Append(PanelKit.Row(10, new Gtk.Widget[] { addBtn, pwBtn }));
        var (emailField, getEmail, _) = PanelKit.Field(T("ma_em"),
            slug == "outlook" ? "you@outlook.com" : "you@gmail.com");
        var (passField, getPass, _) = PanelKit.Field(T("ma_ap"),
            "xxxx xxxx xxxx xxxx", secret: true);
        var msg = Ui.Label("", "ory-cmb-danger", true);
        var go = PanelKit.Primary(T("ma_pw"), "\uF084", "solid");
        go.Halign = Gtk.Align.Start;
        go.OnClicked += async (_, _) =>
        {
            msg.SetText("");
            go.SetSensitive(false);
            // A success reloads the list; a failure shows the detail, or maa_bad, under the form
            // and re-enables the button.
            try { await _svc.AccountPasswordAsync(slug, getEmail(), getPass()); Toast(T("ma_ok")); _ = MultiAccAsync(host, slug); }
            catch (ApiException e) { msg.SetText(e.Detail ?? T("maa_bad")); go.SetSensitive(true); }
        };
        pwForm.Append(emailField);
        pwForm.Append(passField);
        pwForm.Append(go);
        pwForm.Append(msg);
        box.Append(pwForm);
        host.Append(Extra("\uF5FD", "solid",
            "ory-cmb-accent", T("ma_t"), T("ma_d_m"), box));
    }

    /// <summary>
    /// The primary account gets an in-use label; every other account gets use and remove buttons.
    /// mailbox picks the alternate text keys.
    /// </summary>
    private Gtk.Box AccountRow(string slug, ConnAccount a, string glyph, string font,
        bool mailbox, Action reload)
    {
        string id = a.Key;
        Gtk.Widget action;
        if (a.Primary) action = Ui.Label(T(mailbox ? "ma_inuse_m" : "ma_inuse"), "ory-cmb-saved");
        else
        {
            Gtk.Button use = PanelKit.Secondary(T(mailbox ? "ma_use_m" : "ma_use"));
            use.OnClicked += async (_, _) =>
            {
                try
                {
                    await _svc.AccountPrimaryAsync(slug, id);
                    Toast(T(mailbox ? "ma_sw_m" : "ma_sw"));
                    // Clearing _catalog makes the detail reload fetch fresh data; the detail is
                    // redrawn 700 ms later.
                    _catalog = null;
                    await Task.Delay(700);
                    ShowDetailAsync(slug);
                }
                catch (ApiException e) { Toast(e.Detail ?? T("integ_ch_error")); }
            };
            Gtk.Button rm = PanelKit.Danger(T("ma_rm"));
            rm.OnClicked += async (_, _) =>
            {
                if (!await AskAsync(T("ma_conf"), T("ma_rm"))) return;
                // Removes only after confirmation, then runs the caller's reload.
                try { await _svc.AccountRemoveAsync(slug, id); Toast(T("ma_del")); reload(); }
                catch (ApiException e) { Toast(e.Detail ?? T("integ_ch_error")); }
            };
            action = PanelKit.Row(6, new Gtk.Widget[] { use, rm });
        }
        var titleRow = Flow(Ui.Label(a.Email ?? "?", "ory-cmb-row-title"),
            LabelInput(slug, id, a.LabelCustom, a.LabelDefault));
        return ListRow(PanelKit.Icon(glyph, 13, "ory-cmb-accent", font), titleRow, action);
    }

    /// <summary>
    /// Sets each switch from the server's collect map, with a missing map or field counting as off.
    /// SetActive and SetState are both set so the switch looks and reports the same. Switches are
    /// enabled only here, so a failed load leaves them disabled.
    /// </summary>
    private async Task CollectLoadAsync(string slug, Dictionary<string, bool> state,
        Dictionary<string, Gtk.Switch> switches)
    {
        ChannelCollect cc;
        try { cc = await _svc.ChannelCollectAsync(slug); }
        catch (ApiException e) { Console.Error.WriteLine("collect: " + e.Message); return; }
        foreach (var (f, sw) in switches)
        {
            state[f] = cc.Collect?.GetValueOrDefault(f) ?? false;
            sw.SetActive(state[f]);
            sw.SetState(state[f]);
            sw.SetSensitive(true);
        }
    }

    /// <summary>
    /// The section is returned hidden and is passed with the fetched notifications to DrawNotif. A
    /// failed fetch is only logged.
    /// </summary>
    private Gtk.Box NotifSection(string slug)
    {
        var inner = PanelKit.VBox(12);
        inner.Append(PanelKit.Muted(T("cn_d"), "ory-cmb-muted"));
        var cards = PanelKit.Row(12, Array.Empty<Gtk.Widget>());
        cards.SetHomogeneous(true);
        inner.Append(cards);
        Gtk.Box? box = PanelKit.Section("\uF0F3", T("cn_t"), inner, "regular");
        box.SetVisible(false);
        NotifLoadAsync(slug, box, cards);
        return box;
    }
    private async Task NotifLoadAsync(string slug, Gtk.Box sec, Gtk.Box cards)
    {
        try { DrawNotif(slug, sec, cards, await _svc.NotifAsync()); }
        catch (ApiException e) { Console.Error.WriteLine("connector notifications: " + e.Message); }
    }
}
