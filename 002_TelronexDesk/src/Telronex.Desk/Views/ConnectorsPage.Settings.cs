/*
 * Builds the rest of the connector detail sections: key entry and disconnect, inbox automation,
 * permission and AI-usage switches, the WordPress plugin and REST cards, and the Shopify widget
 * look and app install. Each builder returns a GTK box whose handlers call the connectors service,
 * then either toast or clear _catalog and rebuild the page through ShowDetailAsync. Both
 * switch-based builders save through SavePolicy, which sends one group's values and an empty map
 * for the other alongside the detail's stored permissions and AI usage. The Shopify look fills in
 * after an async fetch, falls back to fixed defaults on failure, and debounces control changes
 * into SaveLookAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gtk;

using Telronex.Core.Api;
using Telronex.Core.I18n;
using Telronex.Core.Panel;
using Telronex.Core.Connectors;

namespace Telronex.Desk.Views;

/// <summary>
/// Connectors page: per-connector sections for connecting, permissions,
/// AI usage and service-specific settings.
/// </summary>
internal sealed partial class ConnectorsPage : IPanelPage, IEmbeddable
{
    /// <summary>Connection card: status, then either disconnect or the
    /// connector's key fields with a save button, beside its help.</summary>
    Box KeysSection(ConnectorDetail d)
    {
        Box col = PanelKit.VBox(14);
        col.Append(PanelKit.Status(d.Connected,
            T(d.Connected ? "integ_detail_connected" : "integ_detail_not_configured")));

        if (d.Connected)
        {
            Button disconnect = PanelKit.Danger(T("x_disconnect"), "\uF127", "solid");
            disconnect.SetHalign(Align.Start);
            // n8n asks its own disconnect question. Every other slug uses the shared clear
            // confirmation.
            disconnect.OnClicked += async (_, _) => await DisconnectAsync(d.Slug,
                d.Slug == "n8n" ? T("n8n_disconnect_q") : T("integ_clear_confirm"));
            col.Append(disconnect);
        }
        else
        {
            // A slug with no field list gets a single secret "API Key" field.
            ConnectorField[] fields = ConnectorsService.Fields.GetValueOrDefault(d.Slug)
                ?? new[] { new ConnectorField("api-key", "API Key", "Enter your API key", true) };
            var values = new List<(string Id, Func<string?> Read)>();
            foreach (ConnectorField f in fields)
            {
                (Box row, Func<string?> read, _) = PanelKit.Field(Label(f.Label), Label(f.Placeholder), f.Secret);
                values.Add((f.Id, read));
                col.Append(row);
            }
            if (d.Slug == "n8n")
                col.Append(PanelKit.Muted(T("n8n_f_key_help"), "ory-cmb-muted"));
            Button save = PanelKit.Primary(T("integ_detail_btn_save_config"), "\uF0C7", "solid");
            save.SetHalign(Align.Start);
            save.OnClicked += async (_, _) =>
            {
                // Only fields with text are sent, keyed by their field id.
                Dictionary<string, string> kv = values
                    .Where(v => v.Read().Length > 0)
                    .ToDictionary(v => v.Id, v => v.Read()!);
                // With every field empty the click does nothing and sends no request.
                if (kv.Count == 0) return;
                save.SetSensitive(false);
                try
                {
                    await _svc.ConnectAsync(d.Slug, kv);
                    Toast(T("integ_config_saved"));
                    // After a successful connect the cached catalog is dropped and the detail
                    // reopened, which replaces this card with the connected view.
                    _catalog = null;
                    _ = ShowDetailAsync(d.Slug);
                }
                catch (ApiException ex)
                {
                    // The server's detail text is preferred, with a generic save-failed message as
                    // the fallback. The button is re-enabled only on failure.
                    Toast(ex.Detail ?? T("x_save_failed"));
                    save.SetSensitive(true);
                }
            };
            col.Append(save);
        }

        // n8n gets its own help topic. The other slugs pass null.
        Box help = Help(d.Slug, "integ_howto_title",
            d.Slug == "n8n" ? "n8n-connector" : null);
        if (d.Connected)
        {
            Widget? howto = help.GetFirstChild();
            // When connected, the first help child, the how-to, is removed, but only if something
            // follows it, so the help box is never left empty.
            if (howto is not null && howto.GetNextSibling() is not null)
                help.Remove(howto);
        }

        // Facebook and Instagram get a different icon and title. The layout is the same.
        return d.Slug switch
        {
            "facebook" or "instagram" =>
                PanelKit.Section("\uF084", T("mm_pub"),
                    PanelKit.Columns(col, help)),
            _ => PanelKit.Section("\uF0C1", T("integ_detail_connection"),
                PanelKit.Columns(col, help)),
        };
    }

    /// <summary>Inbox automation: calendar, contacts and suggestion
    /// switches, the check interval and its cost, saved on demand.</summary>
    Box EmailAutoSection(ConnectorDetail d)
    {
        EmailAuto auto = EmailAuto.Of(d.Permissions);
        Box col = Box.New(Orientation.Vertical, 0);
        Label sub = Ui.Label(T("ca_sub"), "ory-b-muted", true);
        sub.SetXalign(0);
        col.Append(sub);

        Label cost = Ui.Label("", "ory-aa-strong");
        var cal = PanelKit.Switch(auto.Calendar, T("ca_cal"));
        var con = PanelKit.Switch(auto.Contacts, T("ca_con"));
        var sug = PanelKit.Switch(auto.Suggest, T("ca_sug"));
        var every = DropDown.NewFromStrings(EmailAuto.Intervals
            .Select(iv => T("ca_o" + iv)).ToArray());
        // A stored interval missing from Intervals falls back to the first option.
        every.SetSelected((uint)Math.Max(0, Array.IndexOf(EmailAuto.Intervals, auto.IntervalH)));

        void reprice()
        {
            // A cost is shown only when calendar or contacts is on, and suggestions alone do not
            // change it. The formula is m = 24 / n × Standard with integer division, tripled for
            // each managed calendar while calendar is on. For example, a 6 h interval with
            // Standard 2 gives 8, and two managed calendars make it 72.
            if (cal.Active || con.Active)
            {
                int n = EmailAuto.Intervals[(int)every.GetSelected()];
                int m = 24 / n * EmailAuto.Standard;
                for (int k = 0; cal.Active && k < d.ManagedCalendars.Count; k++) m *= 3;
                cost.SetText("\u26a1" + T("ca_cost").Replace("{n}", m.ToString()));
            }
            else cost.SetText(T("ca_cost_off").Replace("{n}", EmailAuto.Standard.ToString()));
        }
        // Returning false leaves GTK's default switch handling in place, so the switch still
        // changes state.
        cal.OnStateSet += (_, _) => { reprice(); return false; };
        con.OnStateSet += (_, _) => { reprice(); return false; };
        sug.OnStateSet += (_, _) => { reprice(); return false; };
        every.OnNotify += (_, a) => { if (a.Pspec.GetName() == "selected") reprice(); };
        // Prices the starting values once, so the cost label is filled before any change.
        reprice();

        col.Append(PanelKit.ToggleRow(T("ca_cal"), T("ca_calh"), cal));
        col.Append(PanelKit.ToggleRow(T("ca_con"), T("ca_conh"), con));
        col.Append(PanelKit.ToggleRow(T("ca_sug"), T("ca_sugh"), sug));

        Box interval = Box.New(Orientation.Horizontal, 12);
        interval.SetMarginTop(8);
        Label l = Ui.Label(T("ca_every"), "ory-aa-strong"); l.SetHexpand(true); l.SetXalign(0);
        interval.Append(l);
        interval.Append(every);
        col.Append(interval);

        Box costRow = Box.New(Orientation.Horizontal, 12);
        costRow.SetMarginTop(8);
        Label c = Ui.Label("\u26a1 " + T("ca_cost"), "ory-aa-strong"); c.SetHexpand(true); c.SetXalign(0);
        costRow.Append(c);
        costRow.Append(cost);
        col.Append(costRow);

        Button save = PanelKit.Secondary(T("ca_save"), "\uF0C7", "solid");
        save.SetHalign(Align.Start);
        save.SetMarginTop(10);
        // Nothing is saved until this click. It posts all four values together, and the button is
        // re-enabled after success or failure.
        save.OnClicked += async (_, _) =>
        {
            save.SetSensitive(false);
            bool ok;
            try
            {
                // The path uses the slug in lower case.
                await _svc.PostAsync($"/tools/{d.Slug.ToLowerInvariant()}/auto-policy",
                    new Dictionary<string, object?>
                    {
                        ["calendar"] = cal.Active,
                        ["contacts"] = con.Active,
                        ["suggest"] = sug.Active,
                        ["interval_h"] = EmailAuto.Intervals[(int)every.GetSelected()],
                    });
                ok = true;
            }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("auto-policy: " + ex.Message);
                ok = false;
            }
            Toast(ok ? T("ca_saved") : T("ca_save_failed"));
            save.SetSensitive(true);
        };
        col.Append(save);

        return PanelKit.Section("\uF0D0", T("ca_title"), col);
    }

    /// <summary>WordPress permissions and AI usage, one switch per
    /// catalog entry, each group with its own save button.</summary>
    Box WpSettingsSection(ConnectorDetail d)
    {
        // Both panels share sws, keyed "group.key", and the saves list, so either save button
        // disables both while its request runs.
        var sws = new Dictionary<string, Gtk.Switch>();
        var saves = new List<Button>();
        Box col2 = PanelKit.VBox(16);
        col2.Append(PanelKit.Section("\uF3ED", T("integ_detail_permissions"),
            WpSettingsPanel("permissions", ConnectorsService.WpPerms)));
        col2.Append(PanelKit.Section("\uF544", T("integ_detail_ai_usage"),
            WpSettingsPanel("ai_usage", ConnectorsService.WpAi)));
        return col2;

        Box WpSettingsPanel(string name, IReadOnlyList<string> catalog)
        {
            Box col = PanelKit.VBox(0);
            foreach (string key in catalog)
            {
                // A separator goes before every row except the first.
                if (col.GetFirstChild() is not null) col.Append(PanelKit.Line());
                var sw = PanelKit.Switch(d.Flag(name, key), Label(key));
                sws[name + "." + key] = sw;
                col.Append(PanelKit.ToggleRow(Label(key), null, sw));
            }
            Button save = PanelKit.Secondary(
                T(name == "permissions" ? "integ_detail_btn_save_perms" : "integ_detail_btn_save_ai"),
                "\uF0C7", "solid");
            save.SetHalign(Align.Start);
            save.SetMarginTop(10);
            saves.Add(save);
            save.OnClicked += async (_, _) =>
            {
                foreach (Button b in saves) b.SetSensitive(false);
                try
                {
                    // The map is built from the catalog, so every catalog key is sent with its
                    // switch's current state.
                    await SavePolicy(d, name, catalog.ToDictionary(
                        k => k, k => (object?)sws[name + "." + k].Active));
                }
                finally
                {
                    // The finally block re-enables the buttons even if SavePolicy throws something
                    // other than the ApiException it handles itself.
                    foreach (Button b in saves) b.SetSensitive(true);
                }
            };
            col.Append(save);
            return col;
        }
    }

    /// <summary>Generic permission and AI-usage switches for a connector;
    /// <paramref name="name"/> fills the hints.</summary>
    Box SettingsSection(ConnectorDetail d, string name)
    {
        var read = PanelKit.Switch(d.Flag("permissions", "read"), T("dummy_perm_read"));
        var write = PanelKit.Switch(d.Flag("permissions", "write"), T("dummy_perm_write"));
        var del = PanelKit.Switch(d.Flag("permissions", "delete"), T("dummy_perm_delete"));
        var know = PanelKit.Switch(d.Flag("ai_usage", "use_as_knowledge"), T("dummy_ai_knowledge"));
        var act = PanelKit.Switch(d.Flag("ai_usage", "trigger_actions"), T("dummy_ai_actions"));
        var sync = PanelKit.Switch(d.Flag("ai_usage", "auto_sync"), T("dummy_ai_sync"));
        Box col = PanelKit.VBox(0);
        // A disconnected connector shows a notice above the switches. The switches and save
        // buttons still work.
        if (!d.Connected)
            col.Append(PanelKit.Box("\uF023", null,
                PanelKit.Muted(T("integ_detail_perms_notice"))));
        // The {n} slot of the hints takes the connector name passed in.
        col.Append(PanelKit.ToggleRow(T("dummy_perm_read"), T("dummy_perm_read_hint").Replace("{n}", name), read));
        col.Append(PanelKit.Line());
        col.Append(PanelKit.ToggleRow(T("dummy_perm_write"), T("dummy_perm_write_hint"), write));
        col.Append(PanelKit.Line());
        col.Append(PanelKit.ToggleRow(T("dummy_perm_delete"), T("dummy_perm_delete_hint"), del));
        Button saveP = PanelKit.Secondary(T("integ_detail_btn_save_perms"), "\uF0C7", "solid");
        saveP.SetHalign(Align.Start);
        saveP.SetMarginTop(10);
        // Each group saves separately with its own three keys.
        saveP.OnClicked += async (_, _) => await SavePolicy(d, "permissions", new Dictionary<string, object?>
        {
            ["read"] = read.Active, ["write"] = write.Active, ["delete"] = del.Active
        });
        col.Append(saveP);

        Box ai = PanelKit.VBox(0);
        ai.Append(PanelKit.ToggleRow(T("dummy_ai_knowledge"), T("dummy_ai_knowledge_hint").Replace("{n}", name), know));
        ai.Append(PanelKit.Line());
        ai.Append(PanelKit.ToggleRow(T("dummy_ai_actions"), T("dummy_ai_actions_hint").Replace("{n}", name), act));
        ai.Append(PanelKit.Line());
        ai.Append(PanelKit.ToggleRow(T("dummy_ai_sync"), T("dummy_ai_sync_hint").Replace("{n}", name), sync));
        Button saveA = PanelKit.Secondary(T("integ_detail_btn_save_ai"), "\uF0C7", "solid");
        saveA.SetHalign(Align.Start);
        saveA.SetMarginTop(10);
        saveA.OnClicked += async (_, _) => await SavePolicy(d, "ai_usage", new Dictionary<string, object?>
        {
            ["use_as_knowledge"] = know.Active, ["trigger_actions"] = act.Active, ["auto_sync"] = sync.Active
        });
        ai.Append(saveA);

        Box c = PanelKit.VBox(16);
        c.Append(PanelKit.Section("\uF3ED", T("integ_detail_permissions"), col));
        c.Append(PanelKit.Section("\uF544", T("integ_detail_ai_usage"), ai));
        return c;
    }

    /// <summary>WordPress plugin card: download, the sites using it
    /// (only WooCommerce sites on the WooCommerce page), setup steps
    /// and cost.</summary>
    Box PluginSection(ConnectorDetail d)
    {
        Box left = PanelKit.VBox(14);
        left.Append(PanelKit.Muted(T(d.Slug == "woocommerce" ? "wpp_desc_woo" : "wpp_desc"), "ory-cmb-sub"));
        Button download = PanelKit.Primary(T("wpp_download"), "\uF19A", "brands");
        download.SetHalign(Align.Start);
        download.OnClicked += (_, _) => Browse("https://wordpress.org/plugins/telronex/");
        left.Append(download);

        left.Append(Ui.Label(T("wpp_sites"), "ory-cmb-row-title"));
        Box sites = PanelKit.VBox(6);
        // A placeholder is shown until SitesAsync replaces the list.
        sites.Append(PanelKit.Muted("…", "ory-cmb-muted"));
        left.Append(sites);
        // Started without awaiting. On the WooCommerce page only WooCommerce sites are listed.
        _ = SitesAsync(sites, d.Slug == "woocommerce");

        Box right = PanelKit.VBox(12);
        right.Append(PanelKit.Box("\uF059", T("integ_ch_howto_title"),
            PanelKit.Steps(new[] { "wpp_step1", "wpp_step2", "wpp_step3" }.Select(T),
                T("integ_ch_help_center"), ConnectorsService.Help(L, "wordpress-integration"))));
        right.Append(PanelKit.Box("\uF0E7", T("integ_cost_title"),
            PanelKit.Muted(T("integ_cost_desc").Replace("{n}", "1")),
            "ory-cmb-warn"));
        return PanelKit.Section("\uF19A", T("wpp_title"),
            PanelKit.Columns(left, right), "brands");
    }

    async Task SitesAsync(Box sites, bool woo)
    {
        WpSites data;
        try { data = await _svc.WordPressSitesAsync(); }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("wp sites: " + ex.Message);
            PanelKit.Clear(sites);
            sites.Append(PanelKit.Muted(T("integ_detail_load_failed")));
            return;
        }
        PanelKit.Clear(sites);
        // A null site list counts as empty. With woo set, only sites flagged Woo remain.
        List<WpSite> mine = (data.Sites ?? new List<WpSite>())
            .Where(s => !woo || s.Woo).ToList();
        if (mine.Count == 0)
            sites.Append(PanelKit.Muted(T("wpp_none")));
        foreach (WpSite s in mine)
            sites.Append(PanelKit.Status(true, s.Site ?? "",
                s.Woo ? PanelKit.Pill("WooCommerce") : null));
    }

    /// <summary>WordPress REST connection, folded in an expander: site
    /// facts with test/sync/disconnect when connected, otherwise the
    /// URL, user and application password form.</summary>
    Widget WordPressSection(ConnectorDetail d)
    {
        Box left = PanelKit.VBox(14);
        if (d.Connected)
        {
            // "site_url" is preferred, with "url" as the fallback. With neither, the status shows
            // no address.
            string? url = ConnectorDetail.Str(d.SiteInfo, "site_url") ?? ConnectorDetail.Str(d.SiteInfo, "url");
            left.Append(PanelKit.Status(true, T("integ_detail_connected") + (string.IsNullOrEmpty(url) ? "" : " · " + url)));
            FlowBox tiles = FlowBox.New();
            tiles.SetSelectionMode(SelectionMode.None);
            tiles.SetColumnSpacing(10);
            tiles.SetRowSpacing(10);
            foreach ((string set, string val, bool on) in ConnectorsService.WordPressCards(d.SiteInfo))
            {
                Box tile = Box.New(Orientation.Vertical, 3);
                tile.AddCssClass("ory-tk-item");
                Label big = Ui.Label(T(set), "ory-b-muted2", false);
                big.SetXalign(0);
                tile.Append(big);
                // Values starting with "wp_" are translation keys. Other values are shown as they
                // come, and the on flag picks the highlighted style.
                Label val0 = Ui.Label(val.StartsWith("wp_", StringComparison.Ordinal) ? T(val) : val,
                    on ? "ory-av-callon" : "ory-rich-title", true);
                val0.SetXalign(0);
                tile.Append(val0);
                tiles.Append(tile);
            }
            left.Append(tiles);
            left.Append(SavedSecretRow("wordpress", T("wp_field_app_password")));
            Button test = PanelKit.Secondary(T("panel.test_label"), "\uF0C3", "solid");
            test.OnClicked += async (_, _) =>
            {
                test.SetSensitive(false);
                // A passing test reloads the detail so the site facts refresh. A failure only
                // toasts.
                try { await _svc.TestAsync("wordpress"); Toast(T("wp_test_ok")); _ = ShowDetailAsync("wordpress"); }
                catch (ApiException ex) { Toast(ex.Detail ?? T("x_save_failed")); }
                test.SetSensitive(true);
            };
            Button sync = PanelKit.Secondary(T("panel.sync_label"), "\uF021", "solid");
            sync.OnClicked += async (_, _) =>
            {
                sync.SetSensitive(false);
                try { await _svc.WordPressSyncAsync(); Toast(T("wp_sync_ok")); _ = ShowDetailAsync("wordpress"); }
                catch (ApiException ex) { Toast(ex.Detail ?? T("x_save_failed")); }
                sync.SetSensitive(true);
            };
            Button disc = PanelKit.Danger(T("panel.disconnect_label"), "\uF127", "solid");
            disc.OnClicked += async (_, _) => await DisconnectAsync("wordpress", T("wp_disconnect_confirm"));
            Box acts = Box.New(Orientation.Horizontal, 8);
            acts.Append(test);
            acts.Append(sync);
            acts.Append(disc);
            left.Append(acts);
        }
        else
        {
            left.Append(PanelKit.Muted(T("wp_rest_api_hint")));
            (Box row, var site, _) = PanelKit.Field(T("wp_field_site_url"), "https://yoursite.com", false);
            (Box row2, var user, _) = PanelKit.Field(T("wp_field_username"), "admin", false);
            (Box row3, var pass, _) = PanelKit.Field(T("wp_field_app_password"), "xxxx xxxx xxxx xxxx", true);
            left.Append(row);
            left.Append(row2);
            left.Append(row3);
            Button c = PanelKit.Primary(T("integ_detail_btn_connect"), "\uF0C1", "solid");
            c.SetHalign(Align.Start);
            c.OnClicked += async (_, _) =>
            {
                // All three fields are required. A click with any one empty is ignored silently.
                if (site() == "" || user() == "" || pass() == "") return;
                c.SetSensitive(false);
                try
                {
                    await _svc.ConnectAsync("wordpress", new Dictionary<string, string>
                    {
                        ["site_url"] = site()!, ["username"] = user()!, ["app_password"] = pass()!
                    });
                    Toast(T("wp_connected_ok"));
                    _catalog = null;
                    _ = ShowDetailAsync("wordpress");
                }
                catch (ApiException ex) { Toast(ex.Detail ?? T("wp_connect_failed")); c.SetSensitive(true); }
            };
            left.Append(c);
        }
        Box right = PanelKit.Box("\uF084", T("wp_howto_title"),
            PanelKit.Steps(Enumerable.Range(1, 5).Select(i => T($"wp_howto_step{i}"))));
        Expander z = Expander.New(T("x_wp_advanced"));
        // The expander starts open only when WordPress is connected.
        z.SetExpanded(d.Connected);
        z.SetChild(PanelKit.Columns(left, right));
        z.AddCssClass("ory-cmb-section");
        return z;
    }

    /// <summary>Shopify chat widget look; the controls fill in once the
    /// current settings have loaded.</summary>
    Box ShopifyLookSection()
    {
        Box col = PanelKit.VBox(12);
        col.Append(PanelKit.Muted(T("integ_ch_web_info"), "ory-cmb-muted"));
        // Not awaited, so the section is returned first and the controls appear inside col once
        // loading finishes.
        FillShopifyLookAsync(col);
        return PanelKit.Section("\uF53F", T("integ_ch_web"), col);
    }

    async Task FillShopifyLookAsync(Box col)
    {
        string token = "";
        WidgetStyle style;
        bool askFirst;
        VisitorCollect fields;
        try
        {
            (style, askFirst, fields) = await _svc.ShopifyLookAsync();
            // A missing widget token is tolerated. It only means no live preview.
            try { token = await _svc.WidgetTokenAsync(); }
            catch (ApiException ex) { Console.Error.WriteLine("widget token: " + ex.Message); }
        }
        catch (ApiException ex)
        {
            // If the look cannot be loaded, fixed defaults are used so the controls still appear.
            Console.Error.WriteLine("shopify look: " + ex.Message);
            (style, askFirst, fields) = (new WidgetStyle("right", "light", "#5b57e0", true, "pill"),
                false, new VisitorCollect(true, true, true));
        }

        Label saved = Ui.Label("✓ " + T("integ_ch_web_saved"), "ory-cmb-saved");
        saved.SetVisible(false);

        DropDown side = DropDown.NewFromStrings(new[] { T("integ_ch_web_right"), T("integ_ch_web_left") });
        // Only "left" selects the second option. Any other position shows as right.
        side.SetSelected((uint)(style.Position == "left" ? 1 : 0));
        DropDown theme = DropDown.NewFromStrings(new[] { T("integ_ch_web_light"), T("integ_ch_web_dark") });
        theme.SetSelected((uint)(style.Theme == "dark" ? 1 : 0));
        string accent = style.Accent;
        ColorDialogButton colors = ColorDialogButton.New(ColorDialog.New());
        var rgba = new Gdk.RGBA(); rgba.Parse(accent); colors.SetRgba(rgba);
        colors.SetTooltipText(T("integ_ch_web_accent"));
        CheckButton drag = CheckButton.NewWithLabel(T("integ_ch_web_drag"));
        drag.SetActive(style.Drag);
        CheckButton bubble = CheckButton.NewWithLabel(T("shl_bubble"));
        // The bubble box is checked only for the "bubble" launcher.
        bubble.SetActive(style.Launcher == "bubble");
        Button reset = PanelKit.Secondary(T("integ_ch_web_reset"), null, "solid");

        Wrap row1 = Wrap.New();
        row1.SetChildSpacing(18);
        row1.SetLineSpacing(10);
        row1.SetAlign(0);
        row1.Append(PanelKit.Row(8, Ui.Label(T("integ_ch_web_side"), "ory-cmb-text"), side));
        row1.Append(PanelKit.Row(8, Ui.Label(T("integ_ch_web_theme"), "ory-cmb-text"), theme));
        row1.Append(PanelKit.Row(8, Ui.Label(T("integ_ch_web_accent"), "ory-cmb-text"), colors));
        row1.Append(drag);
        row1.Append(bubble);
        row1.Append(reset);
        row1.Append(saved);
        col.Append(row1.Widget);

        CheckButton on = CheckButton.NewWithLabel(T("integ_ch_web_ask"));
        on.SetActive(askFirst);
        CheckButton cn = CheckButton.NewWithLabel(T("shl_name"));
        cn.SetActive(fields.Name);
        CheckButton ce = CheckButton.NewWithLabel(T("shl_email"));
        ce.SetActive(fields.Email);
        CheckButton cp = CheckButton.NewWithLabel(T("shl_phone"));
        cp.SetActive(fields.Phone);
        Box fieldRow = PanelKit.Row(22, cn, ce, cp);
        // Dims and disables the name, email and phone boxes while ask-first is off. It runs here
        // so the starting state matches.
        upd();

        Box fieldsBox = PanelKit.VBox(8);
        fieldsBox.AddCssClass("ory-tk-item");
        fieldsBox.Append(on);
        fieldsBox.Append(PanelKit.Muted(T("integ_ch_web_ask_h")));
        fieldsBox.Append(fieldRow);
        col.Append(fieldsBox);

        // Live preview of the widget, only when a widget token is available.
        Action<WidgetStyle>? paint = null;
        // Without a token, paint stays null and every preview call below is skipped through ?.
        if (token != "")
        {
            (var preview, paint) = WidgetPreview(token);
            paint(style);
            col.Append(preview);
        }

        // quiet suppresses saves while reset sets the controls in code.
        bool quiet = false;
        uint timer = 0;
        // Debounces saves by 350 ms. The control values are read when the timer fires, so a quick
        // burst of changes becomes one save of the final state.
        void sync()
        {
            if (quiet) return;
            if (timer != 0) GLib.Functions.SourceRemove(timer);
            timer = GLib.Functions.TimeoutAdd(0, 350, () =>
            {
                timer = 0;
                _ = SaveLookAsync(saved, paint,
                    side.GetSelected() == 1 ? "left" : "right",
                    theme.GetSelected() == 1 ? "dark" : "light",
                    accent, drag.Active,
                    bubble.Active ? "bubble" : "none",
                    new VisitorCollect(cn.Active, ce.Active, cp.Active), on.Active);
                return false;
            });
        }
        // The color button reports changes through its rgba property.
        colors.OnNotify += (_, a) => { if (a.Pspec.GetName() == "rgba") { accent = colors.Rgba.ToString(); sync(); } };
        // Side and theme repaint the preview at once. Other changes repaint only when
        // SaveLookAsync runs.
        side.OnNotify += (_, a) => { if (a.Pspec.GetName() == "selected") { paint?.Invoke(WidgetLook(saved, side, theme, accent, drag, on, cn, ce, cp, bubble)); sync(); } };
        theme.OnNotify += (_, a) => { if (a.Pspec.GetName() == "selected") { paint?.Invoke(WidgetLook(saved, side, theme, accent, drag, on, cn, ce, cp, bubble)); sync(); } };
        foreach (var c in new[] { drag, bubble, cn, ce, cp }) c.OnToggled += delegate { sync(); };
        void upd()
        {
            fieldRow.SetSensitive(on.Active);
            fieldRow.SetOpacity(on.Active ? 1.0 : 0.55);
        }
        on.OnToggled += delegate
        {
            upd();
            sync();
        };

        // Reset sets every control to its default with quiet on, so each setter does not queue a
        // save of its own. It then queues one debounced save and also sends the default look
        // directly, and errors of that direct send are ignored.
        reset.OnClicked += async (_, _) =>
        {
            quiet = true;
            side.SetSelected(0);
            theme.SetSelected(0);
            accent = "#5b57e0";
            var defaultRgba = new Gdk.RGBA(); defaultRgba.Parse(accent); colors.SetRgba(defaultRgba);
            on.Active = false;
            cn.Active = ce.Active = cp.Active = true;
            drag.Active = true;
            bubble.Active = false;
            quiet = false;
            sync();
            try
            {
                await _svc.SaveLookAsync(
                    new WidgetStyle("right", "light", "#5b57e0", true, "pill"),
                    new VisitorCollect(true, true, true),
                    askFirst: false);
            }
            catch (ApiException) { }
        };
    }

    /// <summary>Shopify app install: enter the shop domain to open the
    /// install page, then the stores already using the app.</summary>
    Box ShopifyAppSection()
    {
        Box col = PanelKit.VBox(12);
        col.Append(PanelKit.Muted(T("shp_app_desc"), "ory-cmb-sub"));

        Entry shop = PanelKit.Entry(T("shp_app_placeholder"), "");
        shop.SetHexpand(true);
        Button install = PanelKit.Primary(T("shp_app_install"), "\uE057", "brands");
        install.OnClicked += delegate
        {
            // ShopDomain returns null for input it cannot use as a shop domain, which toasts
            // instead of opening a page.
            string? domain = ConnectorsService.ShopDomain(shop.GetText());
            if (domain is null)
            {
                Toast(T("shp_app_bad"));
                return;
            }
            Browse(ConnectorsService.ShopifyInstallUrl(domain));
        };
        col.Append(PanelKit.Row(8, shop, install));

        col.Append(Ui.Label(T("shp_app_stores"), "ory-cmb-row-title"));
        Box box = PanelKit.VBox(6);
        col.Append(box);
        // Fills the store list in the background without awaiting it.
        StoresAsync(box, true);

        col.Append(PanelKit.Muted(T("shp_app_manual"), "ory-cmb-muted"));
        return PanelKit.Section("\uE057", T("shp_app_title"), col, "brands");
    }

    /// <summary>Stores one settings group ("permissions" or "ai_usage") over the keys already saved.</summary>
    async Task SavePolicy(ConnectorDetail d, string group, Dictionary<string, object?> values)
    {
        // Only a boolean true counts as on. Any other value, null included, is sent as false.
        var on = values.ToDictionary(v => v.Key, v => v.Value is true);
        var none = new Dictionary<string, bool>();
        try
        {
            // The saved group goes in its own slot with an empty map in the other. The detail's
            // stored permissions and AI usage go along, so the saved keys can be combined with
            // them.
            await _svc.WpSettingsAsync(d.Slug, group == "permissions" ? on : none, group == "permissions" ? none : on,
                d.Permissions, d.AiUsage);
            Toast(T("integ_settings_saved"));
        }
        catch (ApiException ex) { Toast(ex.Detail ?? T("x_save_failed")); }
    }

    /// <summary>The widget look the controls show now.</summary>
    static WidgetStyle WidgetLook(Label saved, DropDown side, DropDown theme, string accent, CheckButton drag,
        CheckButton on, CheckButton cn, CheckButton ce, CheckButton cp, CheckButton bubble)
        => new(side.GetSelected() == 1 ? "left" : "right", theme.GetSelected() == 1 ? "dark" : "light",
            accent, drag.Active, bubble.Active ? "bubble" : "none");

    /// <summary>Saves the Shopify widget's look and questions, repaints the preview and shows "saved".</summary>
    async Task SaveLookAsync(Label saved, Action<WidgetStyle>? paint, string position, string theme, string accent,
        bool drag, string launcher, VisitorCollect fields, bool askFirst)
    {
        // The preview is repainted before the request, so it shows the new look even if the save
        // fails.
        var style = new WidgetStyle(position, theme, accent, drag, launcher);
        paint?.Invoke(style);
        try
        {
            await _svc.SaveLookAsync(style, fields, askFirst);
            // The "saved" mark flashes only after the server accepts the save. A failure is logged
            // and toasted.
            Flash(saved);
        }
        catch (ApiException ex) { Console.Error.WriteLine("shopify look save: " + ex.Message); Toast(T("x_save_failed")); }
    }
}
