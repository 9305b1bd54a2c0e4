using Telronex.Core.Api;
using Telronex.Core.Connectors;
using Telronex.Core.I18n;

namespace Telronex.Linux.Views;

internal sealed partial class ConnectorsPage : IPanelPage
{
    private void WaMoreQr(Gtk.Box host, Gtk.Box box, string instance, string qr)
    {
        DrawQr(box, qr);
        _wmPoll?.Cancel();
        _wmPoll = CancellationTokenSource.CreateLinkedTokenSource(_live?.Token ?? CancellationToken.None);
        var ct = _wmPoll.Token;
        DateTime until = DateTime.UtcNow.AddMinutes(3);
        string last = qr;
        LoopAsync(async () =>
        {
            if (DateTime.UtcNow > until) { _wmPoll?.Cancel(); return; }
            var q = await _svc.WaNumberQrAsync(instance, ct);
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
            string key = b.Key;
            Gtk.Button del = PanelKit.Danger(T("tm_del"));
            del.OnClicked += async (_, _) =>
            {
                if (!await AskAsync(T("tm_conf"), T("tm_del"))) return;
                try { await _svc.TgBotRemoveAsync(key); Toast(T("tm_del")); TgMoreAsync(host); }
                catch (ApiException e) { Toast(e.Detail ?? T("integ_ch_error")); }
            };
            box.Append(ListRow(Dot(true, false), Flow(
                Ui.Label("@" + (b.Username ?? "?"), "ory-cmb-row-title"),
                LabelInput("telegram", key, b.LabelCustom, b.LabelDefault)), del));
        }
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
        addBtn.OnClicked += (_, _) => AddBrowserAsync(host, slug, data.Accounts?.Count ?? 0);
        // تسجيل بكلمة مرور.
        Gtk.Box pwForm = PanelKit.VBox(10);
        pwForm.SetVisible(false);
        var pwBtn = PanelKit.Secondary(T("ma_pw"), "\uF084", "solid");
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
            try { await _svc.AccountPasswordAsync(slug, getEmail(), getPass()); Toast(T("ma_ok")); host.Hide(); }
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
                try { await _svc.AccountRemoveAsync(slug, id); Toast(T("ma_del")); reload(); }
                catch (ApiException e) { Toast(e.Detail ?? T("integ_ch_error")); }
            };
            action = PanelKit.Row(6, new Gtk.Widget[] { use, rm });
        }
        var titleRow = Flow(Ui.Label(a.Email ?? "?", "ory-cmb-row-title"),
            LabelInput(slug, id, a.LabelCustom, a.LabelDefault));
        return ListRow(PanelKit.Icon(glyph, 13, "ory-cmb-accent", font), titleRow, action);
    }
    // نُقارن عدد الحسابات حتى ظهور حساب جديد ثم نُعيد بناء القسم.
    private void WatchAccounts(string slug, int had, Action reload)
    {
        CancellationToken ct = NewLive();
        DateTime until = DateTime.UtcNow.AddMinutes(10);
        LoopAsync(async () =>
        {
            if (DateTime.UtcNow > until || _slug != slug) { StopLive(); return; }
            ConnAccounts d = await _svc.AccountsAsync(slug, ct);
            if ((d.Accounts?.Count ?? 0) > had)
            {
                StopLive();
                Toast(T("ma_ok"));
                reload();
            }
        }, 3000, ct);
    }
    private Gtk.Box MultiAccAnySection(string slug)
    {
        var inner = PanelKit.VBox(8);
        Gtk.Box? box = PanelKit.Section("\uF5FD",
            T("ma_t"), inner, "solid");
        box.SetVisible(false);
        MultiAccAnyAsync(box, inner, slug);
        return box;
    }
    private async Task MultiAccAnyAsync(Gtk.Box sec, Gtk.Box host, string slug)
    {
        ConnAccounts data;
        try { data = await _svc.AccountsAsync(slug); }
        catch (ApiException e) { Console.Error.WriteLine($"accounts {slug}: " + e.Message); return; }
        PanelKit.Clear(host);
        List<ConnAccount> accs = data.Accounts ?? new();
        if (!data.Allowed || data.Mailbox || (accs.Count == 0 && !data.Connected))
        {
            sec.SetVisible(false); return;
        }
        sec.SetVisible(true);
        host.Append(PanelKit.Muted(T("maa_d"), "ory-cmb-muted"));
        foreach (ConnAccount a in accs)
            host.Append(AccountRow(slug, a, "\uF4FC",
                "solid", false, () => MultiAccAnyAsync(sec, host, slug)));
        if (data.Connected)
        {
            // الحساب الحالي مُسجَّل فعلاً لكنه غير مخزّن؛ «+» يفعلها.
            Gtk.Button addBtn = PanelKit.Primary(T("ma_add"), "+");
            addBtn.Halign = Gtk.Align.Start;
            addBtn.OnClicked += async (_, _) =>
            {
                if (!await AskAsync(T("maa_conf"), T("ma_add"))) return;
                try
                {
                    await _svc.AccountStashAsync(slug);
                    Toast(T("maa_kept"));
                    _catalog = null;
                    ShowDetailAsync(slug);
                }
                catch (ApiException e) { Toast(e.Detail ?? T("integ_ch_error")); }
            };
            host.Append(addBtn);
        }
    }
    private Gtk.Box MetaPagesSection()
    {
        var inner = PanelKit.VBox(8);
        Gtk.Box? box = PanelKit.Section("\uE49B", T("mp_t"), inner, "brands");
        box.SetVisible(false);
        MetaPagesAsync(box, inner);
        return box;
    }
    private async Task MetaPagesAsync(Gtk.Box sec, Gtk.Box host)
    {
        MetaPages pages;
        try { pages = await _svc.MetaPagesAsync(); }
        catch (ApiException e) { Console.Error.WriteLine("meta pages: " + e.Message); return; }
        PanelKit.Clear(host);
        if (!pages.Allowed) { sec.SetVisible(false); return; }
        sec.SetVisible(true);
        host.Append(PanelKit.Muted(T(pages.HasMain ? "mp_d" : "mp_none"), "ory-cmb-muted"));
        foreach (MetaPage p in pages.Pages ?? new())
        {
            var nameLbl = Gtk.Label.New("");
            nameLbl.SetMarkup($"<b>{PanelKit.Esc(p.Name ?? p.PageId)}</b>" +
                              (string.IsNullOrEmpty(p.Instagram) ? "" : $" · @{PanelKit.Esc(p.Instagram)}"));
            nameLbl.AddCssClass("ory-cmb-text");
            bool on = p.On; string pid = p.PageId;
            Gtk.Button btn = on ? PanelKit.Secondary(T("mp_off")) : PanelKit.Primary(T("mp_on"));
            btn.OnClicked += async (_, _) =>
            {
                try { await _svc.MetaPageSetAsync(pid, !on); MetaPagesAsync(sec, host); }
                catch (ApiException e) { Toast(e.Detail ?? T("integ_ch_error")); }
            };
            host.Append(ListRow(Dot(on, false), Flow(nameLbl,
                LabelInput("meta", p.PageId, p.LabelCustom, p.LabelDefault)), btn));
        }
    }

    private Gtk.Box MsgrSection(ConnectorDetail d)
    {
        var saved = Ui.Label("✓ " + T("mm_saved"), "ory-cmb-saved");
        saved.SetVisible(false);
        var body = PanelKit.VBox(10);
        var inner = PanelKit.VBox(12);
        inner.Append(PanelKit.Muted(T("mm_d"), "ory-cmb-muted"));
        inner.Append(body);
        body.Append(PanelKit.Muted("…", "ory-cmb-muted"));
        MsgrAsync(d.Slug, body, saved);
        return PanelKit.Section("\uF16D", T("mm_t"), inner, "brands",
            PanelKit.Row(6, new Gtk.Widget[] { PanelKit.Icon("\uF39F", 13, "ory-cmb-accent", "brands"), saved }));
    }
    private async Task MsgrAsync(string slug, Gtk.Box body, Gtk.Label saved)
    {
        MsgrStatus st;
        try { st = await _svc.MsgrStatusAsync(); }
        catch (ApiException e)
        {
            Console.Error.WriteLine("msgr: " + e.Message);
            st = new(false, null, null, null, null, null, null, null, null, null);
        }
        PanelKit.Clear(body);
        bool fb = slug == "facebook";
        var hint = PanelKit.Row(6, new Gtk.Widget[] {
            PanelKit.Icon("\uF017", 11, "ory-cmb-muted", "regular"),
            PanelKit.Muted(T("mm_desc"), "ory-cmb-muted") });
        if (!st.Connected)
        {
            body.Append(PanelKit.Status(false, T("mm_no")));
            var go = PanelKit.Primary(T(fb ? "mm_btnfb" : "mm_btn"),
                fb ? "\uF39F" : "\uF16D", "brands");
            go.Halign = Gtk.Align.Start;
            go.OnClicked += (_, _) =>
            {
                PanelKit.OpenUrl((fb ? "/panel/facebook/messenger-login" : "/panel/messenger/login") + ApiClient.Token);
                Gtk.Button retry = PanelKit.Secondary(T("mm_again"), "\uF2F1", "solid");
                retry.OnClicked += (_, _) => MsgrAsync(slug, body, saved);
                body.Append(Flow(retry));
            };
            body.Append(go);
            body.Append(hint);
            return;
        }
        body.Append(PanelKit.Status(true, T("mm_on")));
        body.Append(KV(T("mm_page"), PanelKit.Row(6, new Gtk.Widget[] {
            PanelKit.Icon("\uF09A", 12, "ory-cmb-accent", "brands"),
            PlainLabel(st.PageName ?? st.PageKey, "ory-cmb-row-title") })));
        body.Append(KV(T("mm_ig"), PanelKit.Row(6, new Gtk.Widget[] {
            PanelKit.Icon("\uF16D", 12, "ory-cmb-accent", "brands"),
            string.IsNullOrEmpty(st.Instagram)
                ? PlainLabel(T("mm_noig"), "ory-cmb-muted")
                : PlainLabel("@" + st.Instagram!.TrimStart('@'), "ory-cmb-row-title") })));
        if (!string.IsNullOrEmpty(st.ConnectedAt))
            body.Append(KV(T("mm_since"), PlainLabel(When(st.ConnectedAt!), "ory-cmb-row-title")));
        body.Append(KV(T("mm_last"),
            string.IsNullOrEmpty(st.LastInboundAt)
                ? PlainLabel(T("mm_never"), "ory-cmb-muted")
                : PlainLabel(When(st.LastInboundAt!), "ory-cmb-row-title")));
        if (!string.IsNullOrEmpty(st.LastError))
            body.Append(KV(T("mm_err"), PlainLabel(st.LastError!, "ory-cmb-danger")));
        List<MsgrPage> pgs = (st.Pages ?? new()).Where(p => p.Key.Length > 0).ToList();
        if (pgs.Count > 1)
            body.Append(KV(T("mm_pages"), PlainLabel(
                string.Join(" · ", pgs.Select(p => p.PageName ?? p.PageKey + (string.IsNullOrEmpty(p.Instagram) ? "" : " · @" + p.Instagram))),
                "ory-cmb-text")));
        body.Append(PanelKit.ToggleRow(T("mm_ai"), T("mm_ai_d"),
            PanelKit.Switch(st.DmAi != false, T("mm_ai"), async on =>
            {
                try
                {
                    await _svc.SaveChannelCollectAsync(slug, new Dictionary<string, bool> { ["dm_ai"] = on });
                    Flash(saved);
                    return true;
                }
                catch (ApiException e)
                {
                    Console.Error.WriteLine("msgr ai: " + e.Message);
                    Toast(T("integ_ch_error"));
                    return false;
                }
            })));
        body.Append(PanelKit.ToggleRow(T("mm_comments"), T("mm_comments_d"),
            PanelKit.Switch(st.CommentsAi == true, T("mm_comments"), async on =>
            {
                try
                {
                    await _svc.SaveChannelCollectAsync(slug, new Dictionary<string, bool> { ["comments_ai"] = on });
                    Flash(saved);
                    return true;
                }
                catch (ApiException e)
                {
                    Console.Error.WriteLine("msgr comments: " + e.Message);
                    Toast(T("integ_ch_error"));
                    return false;
                }
            })));
        body.Append(hint);
        Gtk.Button conv = PanelKit.Primary(T("mm_conv"), "\uF086", "regular");
        conv.OnClicked += (_, _) =>
        {
            PanelKit.OpenUrl((fb ? "/panel/facebook" : "/panel/messenger") + ApiClient.Token);
        };
        var again = PanelKit.Secondary(T("mm_again"), "\uF2F1", "solid");
        again.OnClicked += (_, _) =>
        {
            PanelKit.OpenUrl((fb ? "/panel/facebook/messenger-login" : "/panel/messenger/login") + ApiClient.Token);
        };
        var off = PanelKit.Danger(T("mm_off"), "\uE576", "solid");
        off.OnClicked += async (_, _) =>
        {
            if (!await AskAsync(T("mm_conf_off"), T("mm_off"))) return;
            try { await _svc.MsgrDisableAsync(); MsgrAsync(slug, body, saved); Toast(T("mm_off")); }
            catch (ApiException e) { Toast(e.Detail ?? T("integ_ch_error")); }
        };
        body.Append(Flow(conv, again, off));
    }

    private Gtk.Box? WaMetaBox(MetaEsLink link, Action reload)
    {
        var box = PanelKit.VBox(10);
        MetaEsStatus st = link.Status;
        if (st is { Connected: true })
        {
            box.Append(Ui.Label("● " + T("wa_meta_on").Replace("{n}", st.DisplayPhone ?? ""), "ory-cmb-saved"));
            box.Append(PanelKit.Muted(T("wa_meta_on_hint"), "ory-cmb-muted"));
            void kv(string label, string? val, string css)
            {
                if (!string.IsNullOrEmpty(val))
                    box.Append(KV(label, PlainLabel(val, css)));
            }
            kv(T("wa_meta_business"), string.IsNullOrEmpty(st.BusinessName) ? null
                : st.BusinessName + (string.IsNullOrEmpty(st.BusinessId) ? "" : " · ID " + st.BusinessId),
                "ory-cmb-text");
            if (!string.IsNullOrEmpty(st.BusinessName))
                kv(T("wa_meta_verify"),
                    st.BusinessVerification == "verified" ? "✓ " + T("wa_meta_verified") : st.BusinessVerification,
                    st.BusinessVerification == "verified" ? "ory-cmb-saved" : "ory-cmb-text");
            kv(T("wa_meta_waba"), st.WabaId, "ory-cmb-text");
            kv(T("wa_meta_phone"), st.DisplayPhone, "ory-cmb-text");
            kv(T("wa_meta_verified"), st.VerifiedName, "ory-cmb-text");
            Gtk.Button discon = PanelKit.Danger(T("wa_meta_off"), "\uE576", "solid");
            discon.Halign = Gtk.Align.Start;
            discon.OnClicked += async (_, _) =>
            {
                if (!await AskAsync(T("wa_meta_conf"), T("wa_meta_off"))) return;
                try { await _svc.ChannelMetaDisconnectAsync("whatsapp"); Toast(T("wa_meta_off")); reload(); }
                catch (ApiException e) { Toast(e.Detail ?? T("integ_ch_error")); }
            };
            box.Append(discon);
            return PanelKit.Box("\uE49B", T("wa_meta_title"), box, "ory-cmb-accent", "brands");
        }
        if (string.IsNullOrEmpty(link.Url)) return null;
        box.Append(PanelKit.Muted(T("wa_meta_desc"), "ory-cmb-muted"));
        var warn = PanelKit.Row(8, new Gtk.Widget[] { PanelKit.Icon("\uF071", 12, "ory-cmb-warn", "solid"),
            Ui.Label(T("wa_meta_warn"), "ory-cmb-text", true) });
        warn.AddCssClass("ory-cmb-warnbox");
        box.Append(warn);
        Gtk.Button link1 = PanelKit.Primary(T("wa_meta_btn"), "\uF232", "brands");
        link1.Halign = Gtk.Align.Start;
        link1.OnClicked += (_, _) => PanelKit.OpenUrl(link.Url);
        box.Append(link1);
        box.Append(PanelKit.Muted(T("wa_meta_or"), "ory-cmb-muted"));
        return PanelKit.Box("\uE49B", T("wa_meta_title"), box, "ory-cmb-accent", "brands");
    }
    private Gtk.Box CollectSection(string slug, string[] fields)
    {
        var saved = Ui.Label("✓ " + T("cc_saved"), "ory-cmb-saved");
        saved.SetVisible(false);
        var inner = PanelKit.VBox(0);
        inner.Append(PanelKit.Muted(T("cc_lead_" + slug) + " " + T("cc_s"), "ory-cmb-muted"));
        var state = fields.ToDictionary(f => f, _ => false);
        var switches = new Dictionary<string, Gtk.Switch>();
        foreach (string f in fields)
        {
            string key = f;
            Gtk.Switch sw = PanelKit.Switch(false, T("cc_" + f), async on =>
            {
                var patch = new Dictionary<string, bool>(state) { [key] = on };
                try
                {
                    await _svc.SaveChannelCollectAsync(slug, patch);
                    state[key] = on;
                    Flash(saved);
                    return true;
                }
                catch (ApiException e)
                {
                    Console.Error.WriteLine("collect: " + e.Message);
                    Toast(T("integ_ch_error"));
                    return false;
                }
            });
            sw.SetSensitive(false); // حتى يصل الجلب
            switches[f] = sw;
            inner.Append(PanelKit.ToggleRow(T("cc_" + f), T("cc_" + f + "_d"), sw));
        }
        CollectLoadAsync(slug, state, switches);
        return PanelKit.Section("\uF2C2", T("cc_t"), inner, "regular", saved);
    }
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
