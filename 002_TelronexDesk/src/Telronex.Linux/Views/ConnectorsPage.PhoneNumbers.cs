/*
 * Builds the phone-numbers page. It loads the phone status first, then shows a country dropdown
 * and a search button; each search fetches the available numbers for the chosen country and shows
 * them as mutually exclusive check buttons. Picking a number enables the buy button, which opens
 * Billing with a checkout built from the number, country code and SMS flag. If the search returns
 * a KYC requirement, the buy button stays disabled and a verification box links to the account
 * page instead. The locals pick, kycOn and seq are shared by the search routine, the toggle
 * handlers and the buy handler.
 */
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Connectors;

// Phone numbers: a number is picked and leads to the panel's checkout, which belongs to Billing.

namespace Telronex.Linux.Views;

internal sealed partial class ConnectorsPage : IPanelPage
{
    private async Task PhoneAsync(CancellationToken ct)
    {
        var s = await _svc.PhoneStatusAsync(ct);
        // Stops before any widgets are built if the page load was cancelled while the status was
        // being fetched.
        ct.ThrowIfCancellationRequested();
        var countries = s.Countries;

        var stage = Ui.Board("ory-cmb-stage");

        var country = Dd(s.Countries.Select(c => Core.Connectors.ConnectorsService.FlagEmoji(c.Flag) + " " + c.Name).ToList());
        // FindIndex gives -1 when the default country is not in the list, and the dropdown then
        // keeps its own initial selection.
        var initial = s.Countries.FindIndex(c => c.Code == s.DefaultCountry);
        if (initial >= 0)
        {
            country.SetSelected((uint)initial);
        }
        var search = Ui.Pill(T("php_find_go"), null, "solid");
        var controls = Ui.Line(12);
        controls.Append(country);
        controls.Append(search);
        stage.Append(controls);

        var nums = PanelKit.VBox(12);
        nums.MarginTop = 14;
        stage.Append(nums);
        var kyc = PanelKit.VBox(8);
        stage.Append(kyc);
        var buy = Ui.Pill(T("php_buy"), "checkout", "solid");
        buy.Sensitive = false;
        var foot = Ui.Line(10);
        foot.Halign = Align.End;
        foot.Append(buy);
        stage.Append(foot);

        PhoneNumber? pick = null;
        var kycOn = false;
        // Counts searches so that only the newest one may touch the UI. For example, if the
        // country changes twice quickly, the first call holds my=1 and seq is already 2 when its
        // reply arrives, so that reply is dropped.
        var seq = 0;
        async Task find()
        {
            var my = ++seq;
            pick = null;
            buy.Sensitive = false;
            Clear(nums);
            Clear(kyc);
            nums.Append(PanelKit.Muted(T("php_loading"), "ory-cmb-muted"));

            int ix = (int)country.GetSelected();
            // An out-of-range selection returns here and leaves the loading label in place.
            if (ix < 0 || ix >= countries.Count)
            {
                return;
            }
            PhoneAvailable avail;
            try
            {
                // Passes default rather than ct, so a search does not stop when the page-load
                // token is cancelled.
                avail = await _svc.PhoneAvailableAsync(countries[ix].Code, L, default);
            }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("phone numbers: " + ex.Message);
                // A failure from an outdated search is logged but is not shown over the newer
                // search's output.
                if (my != seq)
                {
                    return;
                }
                Clear(nums);
                nums.Append(Ui.Label(T("php_err"), "ory-cmb-warntext", true));
                return;
            }

            if (my != seq)
            {
                return;
            }
            Clear(nums);
            var price = Core.Connectors.ConnectorsService.Usd(avail.PriceUsd);
            nums.Append(Ui.Label(T("php_pick"), "ory-cmb-row-title", false));
            nums.Append(PanelKit.Muted(T("php_price").Replace("{p}", price), "ory-cmb-muted"));

            // Treats null Numbers as empty; the "none" warning is then followed by an empty wrap.
            var list = avail.Numbers ?? [];
            if (list.Count == 0)
            {
                nums.Append(Ui.Label(T("php_none"), "ory-cmb-warntext", true));
            }
            var wrap = Wrap.New();
            wrap.SetChildSpacing(8);
            wrap.SetLineSpacing(8);
            wrap.SetAlign(0);
            var flag = Core.Connectors.ConnectorsService.FlagEmoji(Core.Connectors.ConnectorsService.PhoneFlag(avail.Country, null));
            // The first button becomes the group leader and the others join its group, so
            // activating one deactivates the previous one, whose handler then removes its "on"
            // class.
            CheckButton? group = null;
            foreach (var n in list)
            {
                var rb = CheckButton.New();
                if (group == null)
                {
                    group = rb;
                }
                else
                {
                    rb.SetGroup(group);
                }

                var text = PanelKit.VBox(1);
                text.Hexpand = true;
                text.Append(Ui.Label(flag + " " + Core.Connectors.ConnectorsService.PhoneFormat(n.Number), "ory-cmb-row-title", false));
                if (n.Where.Length > 0)
                {
                    text.Append(PanelKit.Muted(n.Where, "ory-cmb-muted"));
                }
                var grid = PanelKit.Row(10, [text, Ui.Label(price, "ory-cmb-muted", false)]);
                grid.SetSizeRequest(250, -1);
                rb.SetChild(grid);
                rb.SetTooltipText(n.Number);
                rb.AddCssClass("ory-cmb-numcard");
                var captured = n;
                rb.OnToggled += (_, _) =>
                {
                    if (!rb.GetActive())
                    {
                        rb.RemoveCssClass("on");
                        return;
                    }
                    rb.AddCssClass("on");
                    pick = captured;
                    // A KYC-blocked number opens verification, not checkout.
                    buy.Sensitive = !kycOn;
                };
                wrap.Append(rb);
            }
            nums.Append(wrap);

            // Set before the user can toggle anything, because the toggle handlers read kycOn when
            // a number is picked.
            kycOn = avail.Kyc != null;
            if (avail.Kyc is { } kyc0)
            {
                var box = PanelKit.VBox(10);
                box.Append(PanelKit.Row(8, [
                    PanelKit.Icon("\uF2C2", 13, "ory-cmb-warn", "solid"),
                    Ui.Label(kyc0.Message ?? "", "ory-cmb-text", true),
                ]));
                var verify = PanelKit.Primary(T("php_kyc"), null, "solid");
                verify.Halign = Align.Start;
                verify.OnClicked += (_, _) =>
                    _openPage("account", string.IsNullOrEmpty(kyc0.Go) ? "/account#verification" : kyc0.Go);
                box.Append(verify);
                kyc.Append(PanelKit.Box("", null, box, "ory-cmb-accent", "solid"));
            }
        }
        // OnNotify fires for every property change, so only "selected" reruns the search. The
        // SetSelected call above runs before this handler is attached, so nothing is listed until
        // the user acts.
        country.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") { _ = find(); } };
        search.OnClicked += (_, _) => { _ = find(); };

        buy.OnClicked += (_, _) =>
        {
            // The guard repeats the button state, because pick is reset at the start of each
            // search.
            if (pick == null || kycOn)
            {
                return;
            }
            int ix = (int)country.GetSelected();
            if (ix < 0 || ix >= countries.Count)
            {
                return;
            }
            _openPage("billing", Core.Connectors.ConnectorsService.PhoneCheckout(
                pick.Number, countries[ix].Code, pick.Sms));
        };

        var how = Ui.Board("ory-cmb-panel",
            Ui.Label(T("php_how"), "ory-cmb-eyebrow", false),
            Ui.Label(s.OrderEnabled ? T("php_need") : T("php_off"), "ory-cmb-text", true));
        // The number picker is only passed when ordering is enabled; otherwise the page shows just
        // the own-number card and the explanation.
        await _host.SetPageAsync("phone", Core.Panel.CmbPageShell.StandardWidget(
            PhoneOwnCard(),
            s.OrderEnabled ? stage : null,
            how));
    }

    // Bind a phone number the seller already has, saved shortly after it is typed.
    private Widget PhoneOwnCard()
    {
        var entry = PanelKit.Input(T("domu_phone_own_ph"), false);
        var ok = Ui.Label(T("api_key_copied"), "ory-cmb-ok", false);
        ok.Visible = false;

        var c = PanelKit.VBox(10);
        c.MarginStart = c.MarginEnd = c.MarginTop = c.MarginBottom = 14;
        c.Append(Ui.Label(T("domu_phone_own"), "ory-cmb-eyebrow", false));
        c.Append(Ui.Label(T("domu_phone_own_sub"), "ory-cmb-muted", true));
        c.Append(entry.Row);
        c.Append(ok);

        async Task own(string t)
        {
            try
            {
                await _svc.PhoneOwnAsync(t, default);
                // Only a successful save shows the confirmation; a failure is only written to
                // stderr.
                Flash(ok);
            }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("phone own: " + ex.Message);
            }
        }
        // Reads the text when the timer fires, so the value saved is the field's content after 600
        // ms without edits.
        Debounce(entry.Entry, 600, entry.Entry.GetText, own);
        return c;
    }

    // Hands what read gives to save once the field has been left alone for ms.
    private static void Debounce(Editable editable, int ms, Func<string> read, Func<string, Task> save)
    {
        // A value of zero means no timeout is pending.
        uint timer = 0;
        void kick()
        {
            if (timer != 0)
            {
                // Cancels the pending save, so a burst of edits produces one save. For example,
                // edits at 0, 200 and 400 ms with a 600 ms delay lead to a single save at 1000 ms.
                GLib.Functions.SourceRemove(timer);
            }
            timer = GLib.Functions.TimeoutAdd(0, (uint)ms, () =>
            {
                timer = 0;
                _ = save(read());
                // Returning false removes the timeout after it fires once.
                return false;
            });
        }
        editable.OnChanged += (_, _) => kick();
    }
}
