/*
 * Handles the n8n drawers of the connectors page: the live cost estimate on template forms,
 * creating a flow from a template, saving the instance connection, revealing or regenerating keys,
 * auto-send and alert channels. Form fields are wired through small factories that return a getter
 * for the field's current value, and N8nCreateClicked calls those getters to build the request.
 * Server calls go through _svc. On success, handlers update the shared _n8 state and repaint or
 * reopen a view. On ApiException they toast the text from ConnectorsService.N8nError and re-enable
 * any button they disabled.
 */
#pragma warning disable 67
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Connectors;

namespace Telronex.Linux.Views;

/// <summary>The n8n drawers of the Connectors page: template form, connection setup, cost table and alerts.</summary>
internal sealed partial class ConnectorsPage : IPanelPage
{
    // Template drawer: the live cost estimate under the form fields
    private static void N8nCostText(Label calc, N8nTemplate t, string v)
    {
        // N8nCost returns a nullable pair. Null clears the label; otherwise the first item fills
        // {d} and the second fills {m}, both in invariant format so decimals use a dot.
        var cost = ConnectorsService.N8nCost(t.CostCalc, v);
        calc.SetText(cost is { } c
            ? T("").Replace("{d}", c.Item1.ToString(CultureInfo.InvariantCulture))
                   .Replace("{m}", c.Item2.ToString(CultureInfo.InvariantCulture))
            : "");
    }

    private void N8nTemplateClose() => CloseDrawer();

    // A template that needs a missing connector sends the user to that connector's page
    private void N8nOpenMissing(string miss)
    {
        CloseDrawer();
        // Only two outcomes exist: "x" opens the twitter detail, and any other value opens gmail.
        ShowDetailAsync(miss == "x" ? "twitter" : "gmail");
    }

    private static bool N8nIsDefault(N8nField f, N8nOption o) => o.Key == f.DefaultText;

    // A drop-down field: keeps the cost line in step and hands back the selected option key
    private static Func<string> N8nDropDownField(DropDown dd, List<N8nOption> opts, Action<string> changed)
    {
        string Value()
        {
            // GetSelected is unsigned, so GTK's no-selection position becomes -1 after the cast,
            // and the range check then yields an empty key instead of throwing.
            int i = (int)dd.GetSelected();
            if (i < 0 || i >= opts.Count) return "";
            return opts[i].Key;
        }
        dd.OnNotify += (_, e) =>
        {
            // Only notifications for the "selected" property reach the callback; other property
            // changes on the drop-down are ignored.
            if (e.Pspec.GetName() == "selected") changed(Value());
        };
        return Value;
    }

    // A number field: keeps the cost line in step and hands back its value
    private static Func<string> N8nSpinField(SpinButton sp, Action<string> changed)
    {
        // Invariant culture keeps a dot separator, so 2.5 stays "2.5" and never becomes "2,5".
        string Value() => sp.GetValue().ToString(CultureInfo.InvariantCulture);
        sp.OnValueChanged += (_, _) => changed(Value());
        return Value;
    }

    private async void N8nCreateClicked(Button create, N8nTemplate t, IEnumerable<(string Key, Func<string> Get)> values)
    {
        // The button stays disabled while the request runs so repeated clicks cannot create two
        // flows. It is re-enabled only on ApiException, because success closes the drawer.
        create.SetSensitive(false);
        try
        {
            var flow = await _svc.N8nCreateAsync(t.Slug, values.ToDictionary(v => v.Key, v => v.Get()), L);
            // An active flow gets the created message; an inactive one that needs setup gets the
            // setup message; any other gets the off message.
            Toast(T(flow.Active ? "n8n_tpl_created" : flow.NeedsSetup ? "n8n_tpl_created_setup" : "n8n_tpl_created_off"));
            CloseDrawer();
            // The cached overview is dropped before the automations tab is shown and reloaded.
            _n8.Ov = null;
            N8nGo("automations");
            N8nOverviewAsync();
        }
        catch (ApiException ex)
        {
            Toast(ConnectorsService.N8nError(ex, L));
            create.SetSensitive(true);
        }
    }

    // Connection drawer
    private void N8nCopyUrl(Entry url)
    {
        PanelKit.Copy(_page, url.GetText());
        Toast(T("n8n_copied"));
    }

    private Task<string> N8nOkeyReveal() => _svc.N8nOkeyRevealAsync();

    private async void N8nRegenerateOkey(Button regen)
    {
        if (!await AskAsync(T("n8n_okey_new_q"), T("n8n_okey_new"))) return;
        regen.SetSensitive(false);
        try
        {
            string key = await _svc.N8nOkeyRegenerateAsync();
            // The new key is not kept in state. The status becomes "ok", the existing API URL is
            // kept (null when there was no key state), and auto-send is marked off. The key is
            // then copied to the clipboard.
            _n8.Okey = new N8nOkey("ok", _n8.Okey?.ApiUrl);
            _n8.Auto = false;
            N8nPaint();
            PanelKit.Copy(_page, key);
            Toast(T("n8n_okey_new_ok"));
        }
        catch (ApiException ex)
        {
            Toast(ConnectorsService.N8nError(ex, L));
            regen.SetSensitive(true);
        }
    }

    private Task<string> N8nKeyReveal() => _svc.N8nKeyRevealAsync();

    // Saves the instance URL and API key; a masked or unchanged key is not sent again
    private async Task N8nSaveConnection(Entry baseBox, Entry keyBox, Func<string> shown, string host, Label msg)
    {
        string baseUrl = baseBox.GetText().Trim();
        string key = keyBox.GetText().Trim();
        // A key equal to the mask or to the currently revealed value counts as unchanged and is
        // blanked, so only a newly typed key is sent.
        if (key == "••••••••••••••••••••••••" || (shown() is { } s && key == s)) key = "";
        if (key.Contains('•', StringComparison.Ordinal) || baseUrl.Length == 0
            || key.Length == 0 && baseUrl.TrimEnd('/') == "https://" + host)
            return;
        msg.SetText(T("n8n_saving"));
        try
        {
            // A blank key is sent as null, so only the URL is updated; the returned name fills {x}
            // in the toast.
            string name = await _svc.N8nConnectAsync(baseUrl, key.Length == 0 ? null : key);
            msg.SetText("");
            Toast(T("n8n_saved").Replace("{x}", name));
            _n8.Ov = null;
            _n8.Okey = null;
            // Both caches are cleared, then the n8n detail reopens after a 400 ms pause.
            await Task.Delay(400);
            ShowDetailAsync("n8n");
        }
        catch (ApiException ex)
        {
            msg.SetText("");
            Toast(ConnectorsService.N8nError(ex, L));
        }
    }

    private void N8nOpenDocs() => Browse("https://developer.telronex.example");

    private void N8nCopyCode(string code)
    {
        PanelKit.Copy(_page, code);
        Toast(T("n8n_copied"));
    }

    private void N8nPickCode(string k)
    {
        _n8.Code = k;
        N8nPaint();
    }

    // Cost table
    private void N8nOpenCostHelp() => Browse(ConnectorsService.N8nCostHelp(L));

    private static void N8nCostRow(Box s, string what, string cost)
    {
        if (cost != null)
            s.Append(TableRow(false, Ui.Label(what, "ory-cmb-row-title", false), PanelKit.Muted(cost, "ory-cmb-muted")));
    }

    /// <summary>
    /// A null cost yields null, which makes N8nCostRow skip the row.
    /// </summary>
    private string N8nCostValue(string key, double? v) => v is { } x ? N8(key, "c", Num(x)) : null;

    // Alerts drawer
    private string N8nCostLabel(int cost, string key) =>
        N8(key + (cost == 1 ? "1" : ""), "c", cost.ToString(CultureInfo.InvariantCulture));

    private async Task<bool> N8nSetAuto(bool on)
    {
        // Only switching on asks; declining returns false without a server call.
        if (on && !await AskAsync(T("n8n_auto_ask"), T("n8n_auto_title"))) return false;
        try
        {
            _n8.Auto = await _svc.N8nSetAutoSendAsync(on);
            Toast(T(_n8.Auto.GetValueOrDefault() ? "n8n_auto_saved_on" : "n8n_auto_saved_off"));
            // True only when the server's resulting state matches the request; a null result is
            // toasted as off.
            return _n8.Auto == on;
        }
        catch (ApiException ex)
        {
            Toast(ConnectorsService.N8nError(ex, L));
            return false;
        }
    }

    private void N8nOpenNotifications() => _openPage("account", "/account#sec-notif");

    private void N8nDisconnectClicked() => N8nDisconnectAsync();

    private void N8nPickScope(string k) => PutAlertsAsync("scope", JsonValue.Create(k));

    private async Task<bool> N8nSetAlert(string key, bool v)
    {
        await PutAlertsAsync(key, JsonValue.Create(v));
        // Returns true once PutAlertsAsync completes; no failure is turned into false here.
        return true;
    }

    // The first channel switched on asks first, as alerts cost credits
    private async Task<bool> N8nSetChannel(string chan, bool on, Dictionary<string, N8nAlertChannel> ch, int cost)
    {
        // Confirmation is asked only when enabling while every channel is off.
        if (on && !ch.Values.Any(v => v.On)
            && !await AskAsync(N8nCostLabel(cost, "n_cost_q"), N8("n_" + chan)))
            return false;
        try
        {
            await _svc.N8nAlertChannelAsync(chan, on);
            // The full alert state is reloaded after the change.
            _n8.Al = await _svc.N8nAlertsAsync();
            Toast(T("integ_settings_saved"));
            // The repaint runs from the main loop after the current handler returns; returning
            // false removes the idle callback after one run.
            GLib.Functions.IdleAdd(0, () =>
            {
                N8nPaint();
                return false;
            });
            return true;
        }
        catch (ApiException ex)
        {
            Toast(ConnectorsService.N8nError(ex, L));
            return false;
        }
    }
}
