/*
 * Builds the interactive parts of a connector's detail page on GTK widgets, each against a given
 * ConnectorDetail and its Slug. Contact rows are fetched and rebuilt from the service after every
 * add or remove. The browser sign-in polls a connection check until it succeeds, times out, or the
 * page moves to another connector. Switch and dropdown changes recompute a cost line, while Save
 * buttons disable themselves during their request and report the outcome through Toast. The Wp
 * groups share one switch dictionary and one button list, so SaveWp can read every group and lock
 * every button together.
 */
using System.Globalization;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Connectors;

namespace Telronex.Desk.Views;

internal sealed partial class ConnectorsPage : IPanelPage, IEmbeddable
{
    /// <summary>The numbers the agent may reach for a connector: one row per number with its own
    /// Remove, and Add for the number typed in.</summary>
    void WireContacts(AgentService oa, ConnectorDetail d, Box list, Button add, Func<string> phone, Action<string> setPhone)
    {
        async Task Reload()
        {
            while (list.GetFirstChild() is { } child) list.Remove(child);
            List<string> contacts;
            try { contacts = await oa.ContactsAsync(d.Slug); }
            catch (ApiException) { contacts = new List<string>(); }
            if (contacts.Count == 0) list.Append(PanelKit.Muted(T("oa_none"), "ory-cmb-muted"));
            foreach (string ph in contacts)
            {
                Box row = Box.New(Orientation.Horizontal, 8);
                row.AddCssClass("ory-tk-item");
                Label label = Ui.Label(ph, "ory-tk-body", false);
                label.SetHexpand(true);
                label.SetXalign(0f);
                row.Append(label);
                Button rm = PanelKit.Secondary(T("oa_remove"), "\uF00D", "solid");
                rm.OnClicked += async (_, _) =>
                {
                    rm.SetSensitive(false);
                    try
                    {
                        await oa.SetContactAsync(d.Slug, ph, false);
                        Toast(T("oa_removed"));
                        // A successful removal rebuilds the list, which discards this row, so its
                        // button is not re-enabled here.
                        await Reload();
                    }
                    catch (ApiException)
                    {
                        Toast(T("oa_failed"));
                        // The button is re-enabled only on failure, so the same number can be
                        // retried.
                        rm.SetSensitive(true);
                    }
                };
                row.Append(rm);
                list.Append(row);
            }
        }

        add.OnClicked += async (_, _) =>
        {
            // Input that is empty or only whitespace is rejected before any request is sent.
            if (phone().Trim().Length == 0)
            {
                Toast(T("oa_need_phone"));
                return;
            }
            add.SetSensitive(false);
            try
            {
                await oa.SetContactAsync(d.Slug, phone(), true);
                Toast(T("oa_added"));
                // The field is cleared only after a successful add, so a failed add keeps the
                // typed number.
                setPhone("");
                await Reload();
            }
            catch (ApiException)
            {
                Toast(T("oa_failed"));
            }
            // This runs after both success and ApiException, so Add becomes usable again either
            // way.
            add.SetSensitive(true);
        };
        // The initial load is started without awaiting it, so wiring returns at once.
        _ = Reload();
    }

    /// <summary>Sign-in through the browser, then poll until the account shows as connected
    /// (or the user leaves this connector's page).</summary>
    void WireOpenTelronexConnect(AgentService oa, ConnectorDetail d, Button go, Label wait)
    {
        go.OnClicked += async (_, _) =>
        {
            go.SetSensitive(false);
            try
            {
                string? url = await oa.OAuthStartAsync();
                // A null URL is turned into an ApiException so it goes through the same toast and
                // re-enable path below.
                if (url is null) throw new ApiException(null, "no url", null, null);
                Ui.OpenUri(url);
                wait.SetText(T("oo_wait"));
                // There are 200 polls 1500 ms apart, which gives about 300 seconds of waiting in
                // total.
                for (int i = 0; i < 200; i++)
                {
                    await Task.Delay(1500);
                    // Polling stops as soon as the page shows a different connector.
                    if (_slug != d.Slug) return;
                    if (await oa.ConnectedAsync("openoryksa"))
                    {
                        Toast(T("oo_ok"));
                        _ = ShowDetailAsync("openoryksa", false);
                        return;
                    }
                }
                // Reaching here means no poll saw a connection, so the waiting message is cleared.
                wait.SetText("");
            }
            catch (ApiException ex)
            {
                Toast(ex.Detail ?? T("oa_failed"));
            }
            go.SetSensitive(true);
        };
    }

    /// <summary>E-mail automation: the three switches and the interval pick the schedule; the cost
    /// line follows every change, and Save stores it.</summary>
    void WireEmailAuto(ConnectorDetail d, Switch cal, Switch con, Switch sug, DropDown every, Label cost, Button save)
    {
        // The dropdown's selected position indexes EmailAuto.Intervals, so the list's items must
        // be in the same order as that array.
        EmailAuto Current() => new EmailAuto(cal.GetActive(), con.GetActive(), sug.GetActive(), EmailAuto.Intervals[(int)every.GetSelected()]);

        void UpdateCost()
        {
            EmailAuto auto = Current();
            cost.SetText(auto.Any
                ? T("ca_perday").Replace("{n}", EmailAuto.RunsPerDay(auto.IntervalH).ToString(CultureInfo.InvariantCulture))
                : T("ca_off"));
        }

        // In GTK4, state-set fires before the switch's active state changes. Deferring UpdateCost
        // to idle means Current reads the new value, and returning false lets the default handler
        // apply the change.
        cal.OnStateSet += (_, _) =>
        {
            GLib.Functions.IdleAdd(0, () => { UpdateCost(); return false; });
            return false;
        };
        con.OnStateSet += (_, _) =>
        {
            GLib.Functions.IdleAdd(0, () => { UpdateCost(); return false; });
            return false;
        };
        sug.OnStateSet += (_, _) =>
        {
            GLib.Functions.IdleAdd(0, () => { UpdateCost(); return false; });
            return false;
        };
        every.OnNotify += (_, e) =>
        {
            // Notify fires for every property, so only changes to "selected" recompute the cost.
            if (e.Pspec.GetName() == "selected") UpdateCost();
        };
        save.OnClicked += async (_, _) =>
        {
            save.SetSensitive(false);
            try
            {
                await _svc.EmailAutoAsync(d.Slug, d.Permissions, Current());
                Toast(T("integ_settings_saved"));
            }
            catch (ApiException ex)
            {
                Toast(ex.Detail ?? T("x_save_failed"));
            }
            save.SetSensitive(true);
        };
        // Fills the cost line once so it matches the initial widget state.
        UpdateCost();
    }

    /// <summary>One WordPress settings group ("permissions" or "ai_usage"): a switch per key and a
    /// Save button that stores both groups.</summary>
    Box WpGroup(ConnectorDetail d, Dictionary<string, Switch> sws, List<Button> saves, string group, string[] keys)
    {
        Box box = PanelKit.VBox(0);
        System.Text.Json.JsonElement? values = group == "permissions" ? d.Permissions : d.AiUsage;
        for (int i = 0; i < keys.Length; i++)
        {
            string labelKey = ConnectorsService.WpKey(keys[i]);
            Switch sw = PanelKit.Switch(ConnectorsService.IsOn(values, keys[i]), T(labelKey), null);
            // Keys are stored as "group.key", which is the form SaveWp uses to look them up.
            sws[group + "." + keys[i]] = sw;
            // A separator goes between rows, not before the first.
            if (i > 0) box.Append(PanelKit.Line());
            box.Append(PanelKit.ToggleRow(T(labelKey), T(labelKey + "_hint"), sw, null));
        }
        Button save = PanelKit.Primary(T("integ_detail_btn_save_settings"), "\uF0C7", "solid");
        save.SetHalign(Align.Start);
        save.SetMarginTop(18);
        // Each group's button saves both groups, because all groups share sws and saves.
        save.OnClicked += async (_, _) => await SaveWp(d, sws, saves);
        saves.Add(save);
        box.Append(save);
        return box;
    }

    async Task SaveWp(ConnectorDetail d, Dictionary<string, Switch> sws, List<Button> saves)
    {
        // These lookups need a switch for every key in WpPerms and WpAi, so both groups must be
        // built with those keys before saving. Otherwise the indexer throws.
        bool Perm(string k) => sws["permissions." + k].GetActive();
        bool Ai(string k) => sws["ai_usage." + k].GetActive();

        // Every group's Save button is disabled while the request runs.
        foreach (Button b in saves) b.SetSensitive(false);
        try
        {
            await _svc.WpSettingsAsync(d.Slug,
                ConnectorsService.WpPerms.ToDictionary(k => k, Perm),
                ConnectorsService.WpAi.ToDictionary(k => k, Ai),
                d.Permissions, d.AiUsage);
            Toast(T("integ_settings_saved"));
        }
        catch (ApiException ex)
        {
            Toast(ex.Detail ?? T("x_save_failed"));
        }
        finally
        {
            // The finally block re-enables the buttons even when an exception other than
            // ApiException escapes.
            foreach (Button b in saves) b.SetSensitive(true);
        }
    }

    /// <summary>Stores the six access grants of a connector.</summary>
    async Task SaveGrants(ConnectorDetail d, Switch read, Switch write, Switch del, Switch know, Switch acts, Switch sync)
    {
        // Unlike the other Save handlers, this method does not disable any control while the
        // request runs.
        try
        {
            await _svc.SettingsAsync(d.Slug, read.GetActive(), write.GetActive(), del.GetActive(),
                know.GetActive(), acts.GetActive(), sync.GetActive(), default, d.Permissions);
            Toast(T("integ_settings_saved"));
        }
        catch (ApiException ex)
        {
            Toast(ex.Detail ?? T("x_save_failed"));
        }
    }
}
