/*
 * Builds the n8n parts of the connectors page: the template drawer, the API keys tab, the cost
 * table and the settings tab, plus small request and navigation helpers. Widgets read and write
 * the shared `_n8` state. Each tab that lacks data starts an async loader and shows a placeholder;
 * the loader fills `_n8` and calls `N8nPaint` only if that tab is still on screen. Calls go
 * through `_svc`, and an `ApiException` becomes a toast or an inline message. Navigation after an
 * action goes through `SelectSlug`.
 */
using System.Globalization;
using System.Text.Json;
using Gdk;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Connectors;
using Telronex.Core.I18n;
using Pango;

namespace Telronex.Desk.Views;

sealed partial class ConnectorsPage : IPanelPage
{
    // ---- helpers d'assemblage ------------------------------------------------

    // ---- Modèles -------------------------------------------------------------

    /// <summary>Tiroir du modèle : fiche, champs à remplir, création du workflow.</summary>
    private void TemplatePanel(N8nTemplate t)
    {
        // Only the glyph is used, as the drawer icon; the other two parts of the look are
        // discarded.
        var (glyph, _, _) = ConnectorsService.N8nTemplateLook(t.Slug);
        var title = Ui.Label(t.Name ?? t.Slug, "ory-cmb-h3", true);
        // Needing n8n credentials wins over approval: a template with both flags shows the
        // "tag_accounts" text.
        var needs = t.NeedsN8nCredentials ? N8("tag_accounts")
                 : t.Approval ? N8("needs_ory") : N8("needs_none");
        // Each entry pairs a field id with a getter closure, so values are read from the widgets
        // at the moment Create is clicked.
        var fields = new List<(string Id, Func<string> Get)>();
        // A non-null miss names a missing prerequisite; it replaces the form with an alert and the
        // Create button with a button keyed "miss_go_" + miss.
        var miss = t.Miss;

        // Stays empty unless one field is the cost-calculation field; that field's handlers refill
        // it through CostCalcRow.
        var calc = PanelKit.Muted("");
        var content = PanelKit.VBox(14);
        // The cost fact gets the approval tag appended after " · " when the template needs
        // approval.
        content.Append(Facts((N8("p_does"), t.Description ?? ""), (N8("p_needs"), needs),
            (N8("p_cost"), t.Cost + (t.Approval ? " · " + N8("tag_approval") : ""))));
        content.Append(calc);
        if (miss is not null)
            content.Append(Alert("\uF1E6", N8("miss_p_" + miss), false));
        else foreach (var f in t.Fields ?? [])
        {
            var col = PanelKit.VBox(6);
            col.Append(Ui.Label(f.Label ?? f.Id, "ory-cmb-label"));
            // Only the field whose Id matches CostCalc.Field drives the per-day and per-month
            // estimate.
            var isCalc = t.CostCalc?.Field == f.Id;
            if (f.Type == "select")
            {
                var opts = f.Options ?? [];
                var dd = DropDown.NewFromStrings(opts.Select(o => o.Label ?? o.Key).ToArray());
                // FindIndex gives -1 when the default key is not among the options; Math.Max turns
                // that into 0, so the first option is selected.
                dd.SetSelected((uint)Math.Max(0, opts.FindIndex(o => o.Key == f.DefaultText)));
                dd.SetHalign(Align.Start);
                col.Append(dd);
                // Selected indexes past the option count, such as GTK's invalid position when
                // nothing is selected, yield an empty string.
                Func<string> get = () => dd.GetSelected() < opts.Count ? opts[(int)dd.GetSelected()].Key : "";
                fields.Add((f.Id, get));
                if (isCalc)
                {
                    // Notify fires on any property change of the dropdown, including the
                    // selection, so the estimate is recomputed each time.
                    dd.OnNotify += (_, _) => CostCalcRow(t, calc, get());
                    // The first call fills the estimate from the default value before the user
                    // changes anything.
                    CostCalcRow(t, calc, get());
                }
            }
            else if (f.Type == "int")
            {
                // Missing bounds fall back to ±1e9, with a step of 1.
                var sp = SpinButton.NewWithRange(f.Min ?? -1e9, f.Max ?? 1e9, 1);
                // The default is parsed with the invariant culture; text that cannot be parsed
                // starts the spinner at 0.
                sp.SetValue(double.TryParse(f.DefaultText, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var d) ? d : 0);
                sp.SetHalign(Align.Start);
                col.Append(sp);
                // The cast truncates, so a spinner value of 12.7 is sent as "12".
                Func<string> get = () => ((int)sp.GetValue()).ToString(CultureInfo.InvariantCulture);
                fields.Add((f.Id, get));
                if (isCalc)
                {
                    sp.OnValueChanged += (_, _) => CostCalcRow(t, calc, get());
                    CostCalcRow(t, calc, get());
                }
            }
            else
            {
                var e = PanelKit.Entry("", f.DefaultText);
                // For text fields, Max doubles as the character limit (200 when absent).
                e.SetMaxLength((int)(f.Max ?? 200));
                col.Append(e);
                fields.Add((f.Id, () => e.GetText()));
            }
            content.Append(col);
        }

        var act = PanelKit.Row(10);
        var cancel = PanelKit.Secondary(N8("cancel"), null, "solid");
        cancel.OnClicked += (_, _) => CloseDrawer();
        act.Append(cancel);
        if (miss is not null)
        {
            var go = PanelKit.Primary(N8("miss_go_" + miss), "\uF1E6", "solid");
            // "connectors.n8n" opens the n8n connector's detail, where the missing setup can be
            // done.
            go.OnClicked += (_, _) => { CloseDrawer(); SelectSlug("connectors.n8n", null); };
            act.Append(go);
        }
        else
        {
            var create = PanelKit.Primary(N8("create"), "\uF0D0", "solid");
            create.OnClicked += async (_, _) =>
            {
                // Disabled for the whole request so a second click cannot build twice; it is
                // re-enabled only on failure, because success closes the drawer.
                create.SetSensitive(false);
                // Values are snapshotted before the await so later edits cannot change what is
                // sent.
                var vals = fields.Select(v => (v.Id, v.Get())).ToList();
                try
                {
                    var created = await _svc.N8nBuildAsync(t.Slug, vals);
                    CloseDrawer();
                    // Takes the "id" property of the created workflow; when it is absent,
                    // Convert.ToString of null gives an empty string.
                    var id = Convert.ToString(created.TryGetProperty("id", out var id_) ? id_ : null,
                        CultureInfo.InvariantCulture);
                    // Deferred to idle so the workflows tab opens after this click handler and the
                    // drawer close have run.
                    PanelKit.AtIdle(() => SelectSlug("n8n.workflows", id));
                }
                catch (ApiException e) { Toast(e.Message); create.SetSensitive(true); }
            };
            act.Append(create);
        }
        ShowDrawer(glyph, title, content, act);
    }

    // ---- Clés API ------------------------------------------------------------

    /// <summary>Champ secret : aperçu masqué + 👁 (révélation) + copie. Valeur en cache pour ne
    /// rien redemander. Retourne aussi l'accesseur de la valeur affichée.</summary>
    private (Box Box, Func<string> Value) SecretField(string label, string hint, bool has,
        Func<Task<string>> fetch, Entry box, bool editable)
    {
        var col = PanelKit.VBox(6);
        col.Append(Ui.Label(label, "ory-cmb-label"));
        box.AddCssClass("ory-cmb-mono");
        box.SetEditable(editable);
        box.SetSizeRequest(300, -1);
        // The fixed bullet text marks that a value exists without revealing it; the reveal and
        // copy handlers compare against this exact string.
        if (has) box.SetText("••••••••••••••••••••••••");
        // Holds the last revealed secret; null means it was never revealed or has been masked
        // again.
        string? shown = null;
        var eye = PanelKit.Secondary("", "\uF06E", "regular");
        eye.SetTooltipText(T("n8n_okey_show"));
        var copy = PanelKit.Secondary("", "\uF0C5", "regular");
        copy.SetTooltipText(T("n8n_copy"));
        // With nothing saved and no typing allowed, there is nothing to reveal or copy.
        eye.SetSensitive(has || editable);
        copy.SetSensitive(has || editable);
        eye.OnClicked += async (_, _) =>
        {
            // Second click on an unchanged revealed value masks it again and clears the cache, so
            // the next reveal fetches again.
            if (shown is not null && box.GetText() == shown)
            {
                shown = null;
                box.SetText("••••••••••••••••••••••••");
                return;
            }
            // Only a masked box is revealed; typed text, or an empty box, is left alone.
            if (box.GetText() != "••••••••••••••••••••••••") return; // saisie en cours : pas d'écrasement
            try { shown = await fetch(); box.SetText(shown); }
            catch (ApiException e) { Toast(ConnectorsService.N8nError(e, L)); }
        };
        copy.OnClicked += async (_, _) =>
        {
            try
            {
                var cur = box.GetText();
                // A masked box or the unchanged revealed value copies the secret, from the cache
                // or a fresh fetch that is not cached; anything typed is copied trimmed, so " abc
                // " copies "abc".
                var v = cur == "••••••••••••••••••••••••" || (shown is not null && cur == shown)
                    ? (shown ?? await fetch()) : cur.Trim();
                // Empty text copies nothing and shows no toast.
                if (v.Length == 0) return;
                PanelKit.Copy(_page, v);
                Toast(T("n8n_copied"));
            }
            catch (ApiException e) { Toast(ConnectorsService.N8nError(e, L)); }
        };
        col.Append(PanelKit.Row(6, box, copy, eye));
        if (hint.Length > 0) col.Append(PanelKit.Muted(hint, "ory-cmb-muted"));
        // The accessor returns the revealed value, which is null unless it is currently shown.
        return (col, () => shown);
    }

    /// <summary>Carte gauche clé TELRONEX, droite base + clé n8n, puis coûts et guide.</summary>
    private Widget N8nApi()
    {
        // The key state loads in the background; OkeyAsync repaints this tab once `_n8.Okey` is
        // set, so this branch runs only until then.
        if (_n8.Okey is null) { OkeyAsync(); return Loading(); }
        var body = PanelKit.VBox(16);

        var ory = PanelKit.VBox(12);
        ory.SetHexpand(true);
        ory.Append(H2("TELRONEX", null));
        ory.Append(PanelKit.Muted(N8("api_ory_sub"), "ory-cmb-muted"));
        var url = PanelKit.Entry("", "https://api.telronex.com/v1");
        url.SetEditable(false);
        var ucopy = PanelKit.Secondary("", "\uF0C5", "regular");
        ucopy.SetTooltipText(T("n8n_copy"));
        ucopy.OnClicked += (_, _) => { PanelKit.Copy(_page, url.GetText()); Toast(T("n8n_copied")); };
        var urlCol = PanelKit.VBox(6);
        urlCol.Append(Ui.Label(T("n8n_okey_url"), "ory-cmb-label"));
        urlCol.Append(PanelKit.Row(6, url, ucopy));
        ory.Append(urlCol);
        // "ok" shows no hint, "regenerate" shows the regenerate hint, and any other state,
        // including a missing one, shows the no-key hint.
        var st = _n8.Okey!.State ?? "none";
        var (okeyBox, _) = SecretField(T("n8n_okey_label"),
            st == "ok" ? "" : T(st == "regenerate" ? "n8n_okey_regen_hint" : "n8n_okey_none"),
            st == "ok", () => _svc.N8nOkeyShowAsync(), PanelKit.Entry("", ""), false);
        ory.Append(okeyBox);
        var regen = PanelKit.Secondary(T("n8n_okey_new"), "\uF2F1", "solid");
        regen.SetHalign(Align.Start);
        regen.OnClicked += async (_, _) =>
        {
            regen.SetSensitive(false);
            // After renewal the key state is reloaded, and OkeyAsync repaints the tab; the button
            // is re-enabled in both outcomes by finally.
            try { await _svc.N8nOkeyRenewAsync(); CloseDrawer(); OkeyAsync(); Toast(T("n8n_okey_renewed")); }
            catch (ApiException e) { Toast(ConnectorsService.N8nError(e, L)); }
            finally { regen.SetSensitive(true); }
        };
        ory.Append(regen);

        var ai = PanelKit.VBox(12);
        ai.SetHexpand(true);
        ai.Append(H2(N8("api_n8n"), null));
        ai.Append(PanelKit.Muted(N8("api_n8n_sub"), "ory-cmb-muted"));
        var host = ConnectorDetail.Str(_n8.D.SiteInfo, "host");
        ai.Append(Ui.Label(T("n8n_f_base"), "ory-cmb-label"));
        var baseBox = PanelKit.Entry(T("n8n_f_base_ph"), string.IsNullOrEmpty(host) ? "" : "https://" + host);
        ai.Append(baseBox);
        var keyBox = PanelKit.Entry(T(""), "");
        // Passing true keeps the n8n key box masked and its buttons enabled from the start,
        // whether or not a key is saved.
        var (keyCol, shown) = SecretField(T("n8n_f_key"), T("n8n_f_key_help"), true,
            () => _svc.N8nAiKeyShowAsync(), keyBox, true);
        ai.Append(keyCol);
        var msg = PanelKit.Muted("");
        ai.Append(msg);
        // Leaving either field or pressing Enter in it tests the address and key together; the
        // check is not awaited and writes its result into msg.
        foreach (var ce in new[] { baseBox, keyBox })
        {
            var fc = EventControllerFocus.New();
            fc.OnLeave += (_, _) => _ = AiCheckAsync(baseBox, keyBox, msg);
            ce.AddController(fc);
            ce.OnActivate += (_, _) => _ = AiCheckAsync(baseBox, keyBox, msg);
        }
        body.Append(Block(PanelKit.Row(24, ory, ai)));

        body.Append(CostsBlock());

        var guide = PanelKit.VBox(12);
        guide.Append(H2(N8("guide"), Link(N8("docs"),
            () => Browse(N8("docs_url")), "\uF35D")));
        guide.Append(PanelKit.Muted(N8("guide_sub"), "ory-cmb-muted"));
        var codeRow = PanelKit.Row(4);
        foreach (var (k, lbl) in new[] { ("http", "g_http"), ("openai", "g_openai") })
        {
            var c = PanelKit.Chip(N8(lbl), _n8.Code == k);
            // The chosen variant is stored in `_n8` and the whole tab repainted, which regenerates
            // the code sample below.
            c.OnClicked += (_, _) => { _n8.Code = k; N8nPaint(); };
            codeRow.Append(c);
        }
        guide.Append(codeRow);
        // Built once per paint; the copy handler captures this exact string.
        var code = ConnectorsService.N8nCode(_n8.Code == "openai");
        var ccopy = PanelKit.Secondary(T("n8n_copy"), "\uF0C5", "regular");
        ccopy.SetHalign(Align.End);
        ccopy.OnClicked += (_, _) => { PanelKit.Copy(_page, code); Toast(T("n8n_copied")); };
        var codeLbl = Ui.Label(code, "ory-cmb-mono", true);
        codeLbl.SetSelectable(true);
        codeLbl.SetHexpand(true);
        var codeRow2 = PanelKit.Row(8, codeLbl, ccopy);
        codeRow2.AddCssClass("ory-cmb-code");
        guide.Append(codeRow2);

        body.Append(Block(guide));
        return body;
    }

    /// <summary>Charge la clé TELRONEX (« none » sur échec), puis repeint l'onglet API s'il est
    /// affiché.</summary>
    private async Task OkeyAsync()
    {
        // Any API failure becomes state "none", so the tab stops showing the loading placeholder.
        try { _n8.Okey = await _svc.N8nOkeyAsync(); }
        catch (ApiException) { _n8.Okey = new N8nOkey("none", null); }
        // Repaints only if the user is still on the n8n API tab; otherwise the state just waits
        // for the next paint.
        if (_slug == "n8n" && _n8.Tab == "api") N8nPaint();
    }

    /// <summary>Table des coûts par opération.</summary>
    private Widget CostsBlock()
    {
        var c = _n8.Costs;
        // With no cost data the block collapses to an empty box.
        if (c is null) return PanelKit.VBox(0);
        var s = PanelKit.VBox(8);
        s.Append(H2(N8("cost_h"), Link(N8("cost_more"),
            () => Browse(N8("cost_url")), "\uF35D")));
        s.Append(PanelKit.Muted(N8("cost_sub"), "ory-cmb-muted"));
        s.Append(TableRow(true, N8("cost_th_what"), N8("cost_th_cost")));
        // Rows with a null or empty value are left out of the table.
        void Cost(string what, string? v) { if (!string.IsNullOrEmpty(v)) s.Append(TableRow(false, what, v)); }
        // Fills the price into the key's "n" placeholder; a missing price gives null, which drops
        // the row.
        string? Val(string key, double? n) => n is { } v ? N8(key, "n", Num(v)) : null;
        Cost(N8("cost_text"), Val("cost_v_text", c.Text));
        Cost(N8("cost_image"), Val("cost_v_image", c.Image));
        Cost(N8("cost_stt"), Val("cost_v_stt", c.TranscribeMinute));
        // The speech row needs both the price and the character count; if either is missing, the
        // row is omitted.
        Cost(N8("cost_tts"), c.Speech is { } sp && c.SpeechChars is { } n
            ? N8("cost_v_tts", "c", Num(sp), "n", Num(n)) : null);
        Cost(N8("cost_agent"), Val("cost_v_agent", c.Agent));
        // The video row has no number and always appears.
        Cost(N8("cost_video"), N8("cost_v_video"));
        s.Append(PanelKit.Muted(N8("cost_fail"), "ory-cmb-muted"));
        return Block(s);
    }

    // ---- Réglages ------------------------------------------------------------

    /// <summary>Envoi auto, notifications et déconnexion.</summary>
    private Widget N8nSettings()
    {
        Box Set(string title, string sub, Widget right)
        {
            var l = PanelKit.VBox(4);
            // The fixed 260-pixel label column lines the right-hand widgets up across rows.
            l.SetSizeRequest(260, -1);
            l.Append(Ui.Label(title, "ory-cmb-h3"));
            l.Append(PanelKit.Muted(sub, "ory-cmb-muted"));
            // libellé à gauche, widget étiré à droite
            right.SetHexpand(true);
            var r = PanelKit.Row(24, l, right);
            r.AddCssClass("ory-cmb-setrow");
            return r;
        }
        // Both the alerts and the auto-send flag must be loaded; until then a loader is started
        // and a placeholder shown.
        if (_n8.Al is null || _n8.Auto is null) { SettingsLoadAsync(); return Loading(); }
        var page = PanelKit.VBox();
        var al = _n8.Al;
        // Missing settings default to every event off and scope "none"; a missing credit cost
        // counts as 1.
        var set = al.Settings ?? new N8nAlertSettings(false, false, false, false, "none");
        var ch = al.Channels ?? new Dictionary<string, N8nAlertChannel>();
        var cost = al.CreditCost ?? 1;

        // Updated before the call and restored on failure; the returned boolean tells the switch
        // whether the change took.
        var env = PanelKit.Switch(_n8.Auto == true, T("n8n_auto_title"), async on =>
        {
            var prev = _n8.Auto == true;
            _n8.Auto = on;
            try { await _svc.N8nSetAutoSendAsync(on); Toast(T(on ? "n8n_auto_on" : "n8n_auto_off")); return true; }
            catch (ApiException e) { _n8.Auto = prev; Toast(ConnectorsService.N8nError(e, L)); return false; }
        });
        page.Append(Set(N8("st_send"), N8("st_send_sub"),
            PanelKit.ToggleRow(T("n8n_auto_title"), N8("st_auto_p"), env)));

        async Task<bool> SetAsync(Req.AlertSettingsReq body, string msg)
        {
            // On success the server's answer replaces `_n8.Al`; on failure the old state stays.
            try { _n8.Al = await _svc.N8nSetAlertsAsync(body); Toast(T(msg)); return true; }
            catch (ApiException e) { Toast(ConnectorsService.N8nError(e, L)); return false; }
        }

        var ns = PanelKit.VBox(10);
        var scopeRow = PanelKit.Row(4);
        foreach (var (k, lbl) in new[] { ("all", "sc_all"), ("telronex", "sc_ory"), ("none", "sc_none") })
        {
            var c = PanelKit.Chip(N8(lbl), set.Scope == k);
            c.OnClicked += async (_, _) =>
            {
                // A successful save shows "notif_saved" and then the scope toast; the repaint
                // shows or hides the event and channel rows that depend on the scope.
                if (!await SetAsync(SetsOf(sc: k), "notif_saved")) return;
                Toast(T(k == "all" ? "notif_sc_all" : k == "telronex" ? "notif_sc_ory" : "notif_sc_none"));
                N8nPaint();
            };
            scopeRow.Append(c);
        }
        ns.Append(PanelKit.Row(12, Ui.Label(N8("st_scope"), "ory-cmb-row-title"), scopeRow));

        // With scope "none", no event or channel rows are shown.
        if (set.Scope != "none")
        {
            async Task<bool> Ev(string k, bool on)
            {
                var done = await SetAsync(SetsOf(k: k, v: on), "notif_saved");
                // Toast keys are built as "notif_ev_" + event + "_1" or "_0", for example
                // "notif_ev_fail_1".
                if (done) Toast(T("notif_ev_" + k + "_" + (on ? "1" : "0")));
                return done;
            }

            // Events with an empty subtitle key get no subtitle line.
            foreach (var (key, sub, orig) in new[] { ("wait", "", set.Wait), ("fail", "ev_fail_s", set.Fail),
                                                     ("pause", "", set.Pause), ("summary", "ev_ran_s", set.Summary) })
            {
                var ev = PanelKit.Switch(orig, N8("ev_" + key), o => Ev(key, o));
                ns.Append(PanelKit.ToggleRow(N8("ev_" + key), sub.Length > 0 ? N8(sub) : "", ev));
            }
            ns.Append(Ui.Label(N8("st_where").ToUpper(CultureInfo.CurrentCulture), "ory-cmb-th"));
            // The in-app bell is shown on and disabled; it cannot be switched off here.
            var bell = PanelKit.Switch(true, N8("n_bell"), null);
            bell.SetSensitive(false);
            ns.Append(PanelKit.ToggleRow("🔔 " + N8("n_bell"), N8("n_bell_s"), bell));
            foreach (var name in new[] { "push", "email", "sms" })
            {
                // A channel missing from the answer is treated as fully off.
                var c = ch.GetValueOrDefault(name) ?? new N8nAlertChannel(false, false, null, null);
                N8nAlertChannel ch0 = c;
                // Message order: the account channel off first, then SMS without a phone, then
                // push with no device; so push on with Devices null shows "n_no_device".
                var msgAcc = !ch0.ChannelOn ? N8("n_off_acct")
                    : name == "sms" && !(ch0.Phone ?? false) ? N8("n_no_phone")
                    : name == "push" && (ch0.Devices ?? 0) == 0 ? N8("n_no_device") : "";
                // Push with no device stays switchable, so it shows a message but no account link;
                // only an account channel that is off, or SMS without a confirmed phone, disables
                // the switch.
                bool noAcc = ch0.ChannelOn && (name != "sms" || ch0.Phone == true)
                    ? false
                    : true;
                Switch sw = PanelKit.Switch(ch0.On, N8("n_" + name), async on =>
                {
                    var done = await SetAsync(Up(name, on), "notif_saved");
                    if (done) Toast(T("notif_ev_" + name + "_" + (on ? 1 : 0)));
                    return done;
                });
                sw.SetSensitive(!noAcc);   // envoi impossible tant que le canal du compte est incomplet
                ns.Append(PanelKit.ToggleRow(N8("n_" + name), msgAcc, sw,
                    msgAcc.Length > 0 && noAcc
                        ? Link(N8("n_acct"), () => SelectSlug("connectors", "arsenal"), null) : null));
            }
            // States the credit cost shown in the cost note, filled into its "n" placeholder.
            ns.Append(PanelKit.Muted(Fmt("n_cost", "n", cost), "ory-cmb-muted"));
        }
        page.Append(Set(N8("st_notif"), N8("st_notif_sub"), ns));

        var del = PanelKit.Danger(T("n8n_disconnect"), "\uF127", "solid");
        del.SetHalign(Align.Start);
        // After disconnecting, a fresh N8nState drops every cached load, so reopening the detail
        // starts from scratch.
        del.OnClicked += (_, _) => Confirm(T("n8n_disconnect"), T("n8n_disconnect_msg"), async () =>
        {
            try
            {
                await _svc.N8nDisconnectAsync();
                _n8 = new N8nState();
                Toast(T("n8n_disconnected"));
                _ = ShowDetailAsync("n8n", false);
            }
            catch (ApiException e) { Toast(ConnectorsService.N8nError(e, L)); }
        });
        var danger = Set(T("n8n_disconnect"), N8("st_danger_sub"), del);
        // The danger row drops the settings-row style to stand apart from the rows above.
        danger.RemoveCssClass("ory-cmb-setrow");
        page.Append(danger);
        return Block(page);
    }

    /// <summary>Charge les alertes puis l'envoi auto (valeurs par défaut sur échec), puis repeint
    /// l'onglet Réglages s'il est affiché.</summary>
    private async Task SettingsLoadAsync()
    {
        // On failure, defaults with every alert off, scope "none" and a cost of 1 are stored, so
        // the tab can still render.
        try { _n8.Al = await _svc.N8nAlertsAsync(); }
        catch (ApiException)
        {
            _n8.Al = new N8nAlerts(new N8nAlertSettings(false, false, false, false, "none"),
                new Dictionary<string, N8nAlertChannel>(), 1);
        }
        // Loaded in its own try, so an alerts failure does not block it; on failure auto-send
        // counts as off.
        try { _n8.Auto = await _svc.N8nAutoSendAsync(); }
        catch (ApiException) { _n8.Auto = false; }
        // Repaints only if the settings tab of n8n is still displayed.
        if (_slug == "n8n" && _n8.Tab == "settings") N8nPaint();
    }

    /// <summary>Interactions a day and a month for the value the cost field has now.</summary>
    private void CostCalcRow(N8nTemplate t, Label calc, string value)
        => calc.SetText(ConnectorsService.N8nCost(t.CostCalc, value) is { } c
            ? N8("calc", "d", Num(c.PerDay), "m", Num(c.PerMonth)) : "");

    /// <summary>The n8n address and API key as typed are connected (a key left masked keeps the saved one);
    /// the answer shows under them.</summary>
    private async Task AiCheckAsync(Entry baseBox, Entry keyBox, Label msg)
    {
        // An address that cannot be normalised shows the placeholder text as a prompt and makes no
        // call.
        var url = ConnectorsService.NormaliseSite(baseBox.GetText());
        if (url is null) { msg.SetText(T("n8n_f_base_ph")); return; }
        var key = keyBox.GetText().Trim();
        try
        {
            // An empty or masked key is sent as null, which keeps the saved key; only a typed key
            // replaces it.
            var host = await _svc.N8nConnectAsync(url, key.Length == 0 || key == ConnectorsService.Mask ? null : key);
            msg.SetText(N8("on") + " " + host);
        }
        catch (ApiException e) { msg.SetText(ConnectorsService.N8nError(e, L)); }
    }

    /// <summary>A settings change of the alerts: the scope, or one event on or off.</summary>
    private static Req.AlertSettingsReq SetsOf(string? sc = null, string? k = null, bool v = false)
        => new(sc is not null ? new System.Text.Json.Nodes.JsonObject { ["scope"] = sc }
            : new System.Text.Json.Nodes.JsonObject { [k!] = v });

    /// <summary>A channel of the alerts on or off.</summary>
    private static Req.AlertSettingsReq Up(string channel, bool on)
        => new(new System.Text.Json.Nodes.JsonObject
        {
            ["channels"] = new System.Text.Json.Nodes.JsonObject { [channel] = new System.Text.Json.Nodes.JsonObject { ["on"] = on } },
        });

    /// <summary>An n8n text with one number filled in.</summary>
    private string Fmt(string key, string name, int value) => N8(key, name, Num(value));

    /// <summary>Asks first; runs <paramref name="go"/> when confirmed.</summary>
    private async void Confirm(string title, string text, Func<Task> go)
    {
        // Declining the question runs nothing.
        if (await AskAsync(text, title)) await go();
    }

    /// <summary>Goes to a place named "page.section" (an item of it when given): "n8n.&lt;tab&gt;" opens that n8n
    /// tab afresh, "connectors.&lt;slug&gt;" a connector's detail, "connectors" the catalog.</summary>
    private void SelectSlug(string slug, string? item)
    {
        var dot = slug.IndexOf('.');
        // Split at the first dot: "n8n.workflows" gives page "n8n" and section "workflows", while
        // "connectors" gives an empty section.
        var (page, section) = dot < 0 ? (slug, "") : (slug[..dot], slug[(dot + 1)..]);
        if (page == "n8n")
        {
            // "workflows" maps to the "automations" tab; any other section is used as the tab name
            // as it stands.
            _n8nNext = section == "workflows" ? "automations" : section;
            _ = ShowDetailAsync("n8n", false);
        }
        else if (section.Length > 0) _ = ShowDetailAsync(section);
        else { _jump = item; ShowList(); }   // the catalog, scrolled to the item's section
    }
}
