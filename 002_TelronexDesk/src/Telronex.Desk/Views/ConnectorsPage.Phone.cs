/*
 * Builds the n8n "start here" block and the phone-answering detail of the connectors page out of
 * GTK widgets. PhoneSection hands two empty boxes to PhoneAsync, which fetches the phone status
 * and picks one view: a load error, the plan upsell, a post-payment waiting spinner, setup with
 * the shared-number offer, or the active number. Every action handler refreshes by calling
 * PhoneAsync again on the same two boxes. The fields _ph, _phPage, _phPeriod, _phonePaid and
 * _phPaidPolls carry state between those reloads and the buy and call-list handlers. FwdRow
 * returns a setter that RingRow uses to rewrite the no-answer code in place.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Telronex.Core.Api;
using Telronex.Core.Connectors;
using Telronex.Core.I18n;

namespace Telronex.Desk.Views;

internal sealed partial class ConnectorsPage : IPanelPage, IEmbeddable
{
    /// --- n8n -------------------------------------------------------------

    /// The "Start here" block of the n8n detail: a 3-step flow with a full-URL
    /// base field (pre-filled with the https:// form of the host already
    /// stored) and the API key, a connect button, and a why/safe rail with
    /// disconnect. A webhook-only or flows-off install says so in a panel
    /// Alert first.
    Gtk.Widget N8nStart()
    {
        var d = _n8.D;
        var box = PanelKit.VBox(22);
        // site holds the SiteInfo object only while connected. Otherwise it is the default
        // JsonElement, whose ValueKind is Undefined, so webhookOnly stays false.
        var site = d.Connected && d.SiteInfo is { ValueKind: JsonValueKind.Object } s ? s : default;
        // A "webhook" property counts whenever it is present and is neither false nor null, so
        // true, a string or a number all mark the install as webhook-only.
        var webhookOnly = site.ValueKind == JsonValueKind.Object
            && site.TryGetProperty("webhook", out var wh)
            && wh.ValueKind is not (JsonValueKind.False or JsonValueKind.Null);
        // Unlike site, this check reads SiteInfo even when not connected. It is true only for a
        // "flows" array with at least one element.
        var offFlows = d.SiteInfo is { ValueKind: JsonValueKind.Object } si
            && si.TryGetProperty("flows", out var fl) && fl.ValueKind == JsonValueKind.Array && fl.GetArrayLength() > 0;
        // The webhook-only note wins over the flows note. An empty note means no alert is added.
        var note = webhookOnly ? T("n8n_webhook_only") : offFlows ? T("n8n_off_flows") : "";
        if (note.Length > 0)
        {
            box.Append(Alert("\uF05A", // circle-info
                note, false));
        }
        var card = PanelKit.VBox(14);
        card.SetHexpand(true);
        card.Append(Ui.Label(N8("start_h"), "ory-cmb-h2", false));
        card.Append(PanelKit.Muted(N8("start_p"), "ory-cmb-muted"));
        var host = ConnectorDetail.Str(d.SiteInfo, "host");
        var (baseRow, baseUrl, setBase) = PanelKit.Field(T("n8n_f_base"), T("n8n_f_base_ph"), false);
        setBase(string.IsNullOrEmpty(host) ? "" : "https://" + host);
        var (keyRow, key, _) = PanelKit.Field(T("n8n_f_key"), T(""), true);
        var msg = PanelKit.Muted("", "ory-cmb-muted");
        var go = PanelKit.Primary(N8("connect"), // link
            "\uF0C1");
        go.OnClicked += async (_, _) =>
        {
            var b = baseUrl();
            var k = key();
            // Both the base URL and the key are required. A click with either one empty does
            // nothing and shows no message.
            if (b.Length == 0 || k.Length == 0)
            {
                return;
            }
            // The button stays disabled while the request runs, so a second click cannot start
            // another connect.
            go.SetSensitive(false);
            msg.SetText(T("n8n_saving"));
            try
            {
                // The returned name fills the {x} slot of the saved toast.
                var name = await _svc.N8nConnectAsync(b, k);
                msg.SetText("");
                Toast(T("n8n_saved").Replace("{x}", name));
                // Clearing _catalog before reopening the detail keeps the catalog from before the
                // connect from being reused.
                _catalog = null;
                await Task.Delay(400);
                // On success the whole detail is rebuilt, which replaces this block. That is why
                // the button is re-enabled only on the failure path.
                _ = ShowDetailAsync("n8n");
            }
            catch (ApiException e)
            {
                msg.SetText("");
                // Only ApiException is caught. N8nError turns it into the toast text for the
                // current language L.
                Toast(ConnectorsService.N8nError(e, L));
                go.SetSensitive(true);
            }
        };
        card.Append(NumberedStep(1, N8("s1"), PanelKit.Muted(N8("s1p"), "ory-cmb-muted")));
        card.Append(NumberedStep(2, N8("s2"), baseRow, keyRow));
        card.Append(NumberedStep(3, N8("s3"), PanelKit.Muted(N8("s3p"), "ory-cmb-muted"), PanelKit.Row(10, go, msg)));
        var rail = PanelKit.VBox(10);
        rail.Append(Ui.Label(N8("why"), "ory-cmb-h3", false));
        foreach (var k in new[] { "w1", "w2", "w3" })
        {
            rail.Append(PanelKit.Row(8, PanelKit.Icon("\uF00C", 11, "ory-cmb-ok"), Ui.Label(N8(k), "ory-cmb-text", true))); // check
        }
        rail.Append(Ui.Label(N8("safe"), "ory-cmb-h3", false));
        foreach (var k in new[] { "sf1", "sf2" })
        {
            rail.Append(PanelKit.Row(8, PanelKit.Icon("\uF3ED", 11, "ory-cmb-accent"), Ui.Label(N8(k), "ory-cmb-text", true))); // shield
        }
        // The disconnect button is added only when connected. The why/safe rows are always shown.
        if (d.Connected)
        {
            var disc = PanelKit.Danger(T("n8n_disconnect"), // link-slash
                "\uF127");
            disc.SetHalign(Gtk.Align.Start);
            disc.OnClicked += (_, _) => _ = N8nDisconnectAsync();
            rail.Append(disc);
        }
        var aside = Block(rail);
        // The rail asks for a fixed 340 px width with natural height, and the card next to it
        // expands to fill the remaining row width.
        aside.SetSizeRequest(340, -1);
        box.Append(PanelKit.Row(28, card, aside));
        box.Append(CostsBlock());
        return box;
    }

    /// --- Phone answering -------------------------------------------------

    /// Phone-answering status label for `key`, the server's per-company
    /// display name folded in.
    string PhT(string key) => ConnectorsService.PhoneName(T(key), _ph?.AiName);

    /// Ai's short display name for this account ("TELRONEX" when the status
    /// has none).
    string Ai => _ph?.Ai ?? "TELRONEX";

    /// <summary>
    /// Replaces every run of digits in text with n, formatted invariantly, with a one-second regex
    /// timeout. For example, "rings 20 s" with n=5 becomes "rings 5 s". Every run is replaced, so
    /// "2 tries in 30 s" with n=5 becomes "5 tries in 5 s".
    /// </summary>
    static string Digits(string text, int n) => Regex.Replace(text, @"\d+", n.ToString(CultureInfo.InvariantCulture), RegexOptions.None, TimeSpan.FromSeconds(1));

    /// The phone-answering detail body: a status row (number + deactivate, or
    /// the not-connected label), then setup / the shared-number offer /
    /// activate-and-manage / the plan upsell, beside the how-to column.
    Gtk.Box PhoneSection(ConnectorDetail d)
    {
        var status = PanelKit.VBox(0);
        var body = PanelKit.VBox(14);
        var inner = PanelKit.VBox(14);
        inner.Append(status);
        inner.Append(body);
        // The call list restarts at page 1 whenever the section is rebuilt. The chosen period in
        // _phPeriod is kept.
        _phPage = 1;
        // Started without awaiting, so the section is returned with empty boxes and PhoneAsync
        // fills them once the status arrives.
        _ = PhoneAsync(status, body);
        return PanelKit.Section("\uF2A0", // phone-volume
            T("integ_detail_connection"), PanelKit.Columns(inner, Help("phone", "integ_ch_howto_title", "phone-answering", true, null, false)));
    }

    /// <summary>
    /// Loads the phone status and rebuilds both boxes. It is the single refresh path that every
    /// phone action calls again after it acts.
    /// </summary>
    async Task PhoneAsync(Gtk.Box status, Gtk.Box body)
    {
        PhoneStatus s;
        try
        {
            s = await _svc.PhoneStatusAsync(L);
        }
        catch (ApiException e)
        {
            // On a load failure only the body gets the warning. The status box keeps whatever it
            // showed before.
            Console.Error.WriteLine("phone: " + e.Message);
            PanelKit.Clear(body);
            body.Append(Ui.Label(T("ph_err_load"), "ory-cmb-warntext", true));
            return;
        }
        // If the user left the phone detail while the request was pending, the result is dropped
        // so the boxes of another page are not touched.
        if (_slug != "phone")
        {
            return;
        }
        // Caching the status here lets PhT and Ai fold in the server's per-company names for
        // everything built below.
        _ph = s;
        PanelKit.Clear(body);
        PanelKit.Clear(status);
        if (s.Enabled)
        {
            var btn = PanelKit.Danger(PhT("ph_deactivate"), // phone-slash
                "\uF3DD");
            btn.OnClicked += async (_, _) =>
            {
                // Deactivating a shared number asks for no confirmation and shows no toast. Errors
                // are only logged, and the view is reloaded either way.
                if (s.IsShared)
                {
                    try { await _svc.PhoneSharedDeactivateAsync(L); } catch (ApiException e) { Console.Error.WriteLine("phone shared deactivate: " + e.Message); }
                    _ = PhoneAsync(status, body);
                    return;
                }
                // A dedicated number needs the user to confirm first. Cancelling leaves everything
                // unchanged.
                if (!await AskAsync(PhT("ph_deact_confirm"), PhT("ph_deactivate")))
                {
                    return;
                }
                try { await _svc.PhoneDeactivateAsync(L); Toast(PhT("ph_deactivated")); }
                catch (ApiException e) { Console.Error.WriteLine("phone deactivate: " + e.Message); Toast(ConnectorsService.PhoneError(e, L)); }
                // The reload runs after success and after failure, so the status row always
                // reflects the server.
                _ = PhoneAsync(status, body);
            };
            status.Append(PanelKit.Status(true, T("integ_detail_connected"), btn));
        }
        else
        {
            status.Append(PanelKit.Status(false, T("integ_detail_not_connected"), null));
        }
        // Without the plan allowance only the upsell is shown. No setup, shared offer or active
        // view is built.
        if (!s.Allowed)
        {
            body.Append(Upgrade(PhT("ph_upgrade")));
            return;
        }
        // After the buy click sets _phonePaid, a number that is not yet enabled is polled every 5
        // s, at most 36 times (36 × 5 s = 180 s). Once the count reaches 36, the code falls
        // through to the normal setup view.
        if (!s.Enabled && _phonePaid && _phPaidPolls < 36) // ~3 min at 5 s
        {
            _phPaidPolls++;
            body.Append(PanelKit.Box(
                "\uF110", // spinner
                null,
                PanelKit.Muted(T("php_paidok"), "ory-cmb-muted"), "ory-cmb-accent"));
            try
            {
                // Cancelling the _live token ends the polling loop quietly. A null _live makes the
                // wait uncancellable.
                await Task.Delay(5000, _live?.Token ?? CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // The next poll is scheduled only while the phone detail is still open.
            if (_slug == "phone")
            {
                _ = PhoneAsync(status, body);
            }
            return;
        }
        if (!s.Enabled)
        {
            // Both the purchase form and the shared-number offer appear together. Only the shared
            // offer gets a reload callback for after it activates.
            PhoneSetup(s, body);
            SharedSetup(s, body, () => _ = PhoneAsync(status, body));
            return;
        }
        if (s.IsShared)
        {
            body.Append(SharedBanner(s));
        }
        PhoneActive(s, body);
    }

    /// --- Shared phone number (Enterprise) --------------------------------

    /// Shared-number status label – the per-company Ai display name folded in.
    string ShT(string key) => T("phsh_" + key).Replace("{ai}", Ai);

    /// <summary>
    /// Shows the shared-number offer only when the status carries an offer with a non-empty number.
    /// Otherwise it adds nothing.
    /// </summary>
    void SharedSetup(PhoneStatus s, Gtk.Box body, System.Action reload)
    {
        var o = s.SharedOffer;
        if (o?.Number is not { Length: > 0 } num)
        {
            return;
        }
        // The flag free is true when PriceUsd is above zero. For example, 4.5 gives the price text
        // with {p} filled and the "gopay" button, while null or 0 gives the "free" text and the
        // "go" button.
        var free = o.PriceUsd is > 0;
        var price = free ? ShT("price").Replace("{p}", ConnectorsService.Usd(o.PriceUsd)) : ShT("free");
        var body2 = PanelKit.VBox(10);
        body2.Append(PanelKit.Muted(ShT("d"), "ory-cmb-muted"));
        var numLabel = Ui.Label(ConnectorsService.PhoneFormat(num), "ory-cmb-text", false);
        var action = PanelKit.Row(6, Ui.Label(ShT("n") + ":", "ory-cmb-row-title", false), numLabel, Ui.Label("· " + price, "ory-cmb-muted", true));
        body2.Append(action);
        body2.Append(Ui.Label(ShT("b"), "ory-cmb-label", false)); // which business calls it
        var biz = PanelKit.Entry("+351 912 345 678", "");
        // The field is pre-filled with the first of the account's own phones, or left empty when
        // there are none.
        biz.SetText(s.OwnPhones?.FirstOrDefault() ?? "");
        biz.SetHalign(Gtk.Align.Start);
        biz.SetSizeRequest(300, -1);
        biz.SetTooltipText(ShT("b"));
        biz.OnChanged += async (_, _) =>
        {
            // Every edit keeps only ASCII digits and writes them back, so "+351 912 345 678"
            // becomes "351912345678".
            var digits = new string(biz.GetText().Where(char.IsAsciiDigit).ToArray());
            biz.SetText(digits); // numbers are digits on the wire
            // Fewer than 8 digits are not sent. From 8 digits on, each edit posts the number, and
            // failures are only logged.
            if (digits.Length < 8)
            {
                return;
            }
            try { await _svc.PhoneOwnAsync(digits); } catch (ApiException e) { Console.Error.WriteLine("shared bind: " + e.Message); }
        };
        body2.Append(biz);
        var go = PanelKit.Secondary(ShT(free ? "gopay" : "go"), // phone-volume
            "\uF2A0");
        go.SetHalign(Gtk.Align.Start);
        var msg = Ui.Label("", "ory-cmb-warntext", true);
        go.OnClicked += async (_, _) =>
        {
            var bizNum = new string(biz.GetText().Where(char.IsAsciiDigit).ToArray());
            // The click checks the digit count again, because the field may still be short even
            // though the change handler ran.
            if (bizNum.Length < 8)
            {
                msg.SetText(ShT("needphone"));
                return;
            }
            go.SetSensitive(false);
            try
            {
                // The business number is bound first and then the shared number is activated, in
                // that order. A failure in either shows in msg and re-enables the button.
                await _svc.PhoneOwnAsync(bizNum);
                await _svc.PhoneSharedActivateAsync(bizNum, L);
                Toast(ShT("ok"));
                reload();
            }
            catch (ApiException e)
            {
                msg.SetText(ConnectorsService.PhoneError(e, L));
                go.SetSensitive(true);
            }
        };
        body2.Append(go);
        body2.Append(msg);
        body.Append(PanelKit.Box("\uE533",
            ShT("t"), body2, "ory-cmb-accent"));
    }

    Gtk.Widget SharedBanner(PhoneStatus s)
    {
        // The bound business numbers are formatted and joined with ", ". A null list yields an
        // empty {biz}.
        var biz = string.Join(", ", (s.Shared?.BusinessNumbers ?? []).Select(ConnectorsService.PhoneFormat));
        var text = ShT("on").Replace("{biz}", biz).Replace("{num}", ConnectorsService.PhoneFormat(s.Number));
        var inner = PanelKit.VBox(8);
        inner.Append(Ui.Label(text, "ory-cmb-text", true));
        inner.Append(PanelKit.Muted(ShT("cb"), "ory-cmb-muted"));
        return PanelKit.Box(
            "\uE533",
            ShT("t"), inner, "ory-cmb-accent");
    }

    /// No number yet: country + type picker, a buy button.
    void PhoneSetup(PhoneStatus s, Gtk.Box body)
    {
        body.Append(PanelKit.Muted(PhT("ph_intro"), "ory-cmb-muted"));
        body.Append(Ui.Label(PhT("ph_country"), "ory-cmb-label", false));
        var countries = s.Countries ?? [];
        var country = Gtk.DropDown.NewFromStrings(countries
            .Select(c => ConnectorsService.FlagEmoji(c.Code) + "  " + (c.Name ?? c.Code)).ToArray());
        // The dropdown preselects the status country, compared case-insensitively. An unknown or
        // missing country gives FindIndex -1, which Math.Max turns into the first entry.
        country.SetSelected((uint)Math.Max(0, countries.FindIndex(c => string.Equals(c.Code, s.Country, StringComparison.OrdinalIgnoreCase))));
        country.SetHalign(Gtk.Align.Start);
        country.SetTooltipText(PhT("ph_country"));
        body.Append(country);
        var nums = PanelKit.VBox(10);
        var kyc = PanelKit.VBox(0);
        body.Append(nums);
        body.Append(kyc);
        var buy = PanelKit.Primary(T("php_buy"), // cart-shopping
            "\uF07A");
        buy.SetHalign(Gtk.Align.Start);
        // Buy stays disabled until a number is picked in a country that needs no identity check.
        buy.SetSensitive(false);
        body.Append(buy);
        body.Append(PanelKit.Steps([], PhT("ph_help"), ConnectorsService.Help(L, "phone-answering")));

        PhoneNumber? pick = null; // chosen TN
        // A regulated country creates a pending activation — say so before
        // the click, not with a bare ✓.
        var kycOn = false;
        // seq numbers each Pick run. A response that arrives after a newer run has started fails
        // the my != seq test and is dropped, so a slow reply cannot overwrite the current
        // country's list.
        var seq = 0;

        // The country's free numbers, from the server (PhoneBuyForm.LoadNumbersAsync).
        async void Pick()
        {
            // Every run first resets the pick, disables buy and empties both boxes, so nothing
            // from the previous country survives the switch.
            var my = ++seq;
            pick = null;
            buy.SetSensitive(false);
            PanelKit.Clear(nums);
            PanelKit.Clear(kyc);
            var ix = (int)country.GetSelected();
            // GTK reports "no selection" as the maximum uint, which the int cast turns into -1.
            if (ix < 0 || ix >= countries.Count)
            {
                return;
            }
            PhoneAvailable available;
            try { available = await _svc.PhoneAvailableAsync(countries[ix].Code, L); }
            catch (ApiException e)
            {
                Console.Error.WriteLine("phone numbers: " + e.Message);
                if (my != seq) return;
                nums.Append(Ui.Label(T("php_err"), "ory-cmb-warntext", true));
                return;
            }
            if (my != seq) return;
            var price = ConnectorsService.Usd(available.PriceUsd);
            nums.Append(Ui.Label(T("php_pick"), "ory-cmb-row-title", false));
            nums.Append(PanelKit.Muted(T("php_price").Replace("{p}", price), "ory-cmb-muted"));
            // The flag comes from the returned country alone, passed with an empty number, and is
            // shared by every listed number.
            var flag = ConnectorsService.FlagEmoji(ConnectorsService.PhoneFlag(available.Country, ""));
            Gtk.CheckButton? group = null;
            foreach (var n in available.Numbers ?? [])
            {
                var rb = Gtk.CheckButton.New();
                // The first radio button becomes the group leader and the rest join it, so only
                // one number can be active at a time.
                if (group == null) group = rb; else rb.SetGroup(group);
                rb.SetChild(PanelKit.Row(10, Ui.Label(flag + " " + ConnectorsService.PhoneFormat(n.Number), "ory-cmb-row-title", false),
                    PanelKit.Muted(n.Where, "ory-cmb-muted")));
                rb.OnToggled += (_, _) =>
                {
                    // Toggling fires for the button being switched off too. Only the newly active
                    // one sets pick.
                    if (!rb.GetActive()) return;
                    pick = n;
                    buy.SetSensitive(!kycOn);
                };
                nums.Append(rb);
            }
            if (available.Numbers is not { Count: > 0 })
            {
                nums.Append(Ui.Label(T("php_none"), "ory-cmb-warntext", true));
            }
            // A Kyc block marks a regulated country. Buy then stays disabled for the whole country
            // and a notice is shown. Without a server message, the notice falls back to ph_kyc
            // with {num} left blank.
            kycOn = available.Kyc != null;
            kyc.SetVisible(kycOn);
            if (kycOn)
            {
                kyc.Append(Ui.Label(available.Kyc!.Message ?? PhT("ph_kyc").Replace("{num}", ""), "ory-cmb-text", true));
                kyc.Append(PanelKit.Box(
                    "\uF007", // user
                    PhT("ph_kyc_b"),
                    PanelKit.Muted(PhT("ph_kyc_bodypt"), "ory-cmb-muted")));
            }
        }
        country.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected")
            {
                // Only changes to the "selected" property reload the number list. Other property
                // notifications are ignored.
                Pick();
            }
        };
        buy.OnClicked += (_, _) =>
        {
            var ix = (int)country.GetSelected();
            // The same guards as the toggle handler are checked again, so buy cannot proceed
            // without a pick, with KYC on, or with an invalid country index.
            if (pick == null || kycOn || ix < 0 || ix >= countries.Count)
            {
                return;
            }
            // Setting _phonePaid and zeroing the poll count makes the next PhoneAsync show the
            // waiting spinner until the number turns on.
            _phonePaid = true;
            _phPaidPolls = 0;
            _openPage("billing", ConnectorsService.PhoneCheckout(pick.Number, countries[ix].Code, pick.Sms));
        };
        // Loads numbers for the preselected country right away, since setting the selection above
        // ran before this handler was attached.
        Pick();
    }

    /// Number assigned: the long digits, the call-forwarding rows, the
    /// greeting and own-number boxes, the recent-calls list.
    void PhoneActive(PhoneStatus s, Gtk.Box body)
    {
        var flag = ConnectorsService.FlagEmoji(ConnectorsService.PhoneFlag(s.Country, s.Number));
        body.Append(Ui.Label("● " + T("phnum").Replace("{ai}", s.Ai) + " " + flag + " " + ConnectorsService.PhoneFormat(s.Number),
            "ory-cmb-saved", true));
        // The paid-until line and its renew button appear only when PaidUntil is set. Renew always
        // opens the same renew checkout path.
        if (!string.IsNullOrEmpty(s.PaidUntil))
        {
            var renew = PanelKit.Secondary(T("php_renew").Replace("{p}", ConnectorsService.Usd(s.PriceUsd)), // arrows-rotate
                "\uF2F1");
            renew.OnClicked += (_, _) => _openPage("billing", "/billing/checkout?renew=1");
            body.Append(PanelKit.Row(12, PanelKit.Icon("\uF274", 12, "ory-cmb-ok", "regular"), // calendar-check
                Ui.Label(T("php_paid").Replace("{d}", ConnectorsService.LongDate(s.PaidUntil, L)), "ory-cmb-text", false), renew));
        }
        body.Append(PanelKit.Muted(PhT("ph_test_hint"), "ory-cmb-muted"));

        var fwd = PanelKit.VBox(8);
        fwd.Append(PanelKit.Muted(PhT("ph_fwd_desc"), "ory-cmb-muted"));
        var fwds = s.Forwarding ?? [];
        // A status without ring seconds is treated as 5 s.
        var ring = s.RingSecs ?? 5;
        foreach (var (key, lbl) in ConnectorsService.Forwards)
        {
            // A forwarding kind the server did not send gets an empty code and link, so its dial
            // button does nothing.
            var f = fwds.GetValueOrDefault(key) ?? new PhoneFwd("", "");
            // Only the no-answer label has its number replaced by the ring time. For example, ring
            // 15 turns "after 20 s" into "after 15 s".
            var label = key == "no_answer" ? Digits(PhT(lbl), ring) : PhT(lbl);
            var (row, noAnswer, setNoAnswer) = FwdRow(label, f.Code ?? "", f.Tel ?? "");
            fwd.Append(row);
            if (key == "no_answer")
            {
                // The ring selector sits directly under the no-answer row and receives that row's
                // label and setter, so it can rewrite them.
                fwd.Append(RingRow(ring, noAnswer, setNoAnswer));
            }
        }
        fwd.Append(PanelKit.Muted(PhT("ph_fwd_note"), "ory-cmb-muted"));

        // Greeting and own number beside the forwarding codes.
        var side = PanelKit.VBox(12);
        side.Append(GreetingBox(s));
        side.Append(OwnBox(s));
        side.SetSizeRequest(320, -1);
        var west = PanelKit.Box(
            "\uF149",
            PhT("ph_fwd_title"), fwd, "ory-cmb-accent");
        west.SetHexpand(true);
        body.Append(PanelKit.Row(14, west, side));

        // Missing stats show as zero calls and zero minutes.
        var st = s.Stats ?? new PhoneStats(0, 0);
        body.Append(PanelKit.Row(18,
            PanelKit.Row(6, Ui.Label(st.Calls30d.ToString(CultureInfo.InvariantCulture), "ory-cmb-h3", false), PanelKit.Muted(PhT("ph_stats_calls"), "ory-cmb-muted")),
            PanelKit.Row(6, Ui.Label(st.Minutes30d.ToString(CultureInfo.InvariantCulture), "ory-cmb-h3", false), PanelKit.Muted(PhT("ph_stats_minutes"), "ory-cmb-muted"))));
        var callsArea = PanelKit.VBox(8);
        var periods = PanelKit.Row(6);
        var list = PanelKit.VBox(8);
        var pager = PanelKit.Row(10);
        var chipList = new List<Gtk.Button>();
        foreach (var key in ConnectorsService.CallPeriods)
        {
            // The period key loses every "d" to form its label key, so "30d" reads ph_period_30.
            // The chip matching the stored _phPeriod starts highlighted.
            var chip = PanelKit.Chip(PhT("ph_period_" + key.Replace("d", "", StringComparison.Ordinal)), key == _phPeriod);
            chipList.Add(chip);
            var period = key;
            // A new period starts back at page 1.
            chip.OnClicked += (_, _) =>
            {
                _phPeriod = period;
                _phPage = 1;
                // Every chip is repainted on a click so that only the clicked one looks active.
                foreach (var c in chipList)
                {
                    PanelKit.Paint(c, c == chip);
                }
                _ = CallsAsync(list, pager);
            };
            periods.Append(chip);
        }
        callsArea.Append(periods);
        callsArea.Append(list);
        callsArea.Append(pager);
        var callsCard = PanelKit.Box(
            "\uF095", // phone
            T("phl_title"), callsArea, "ory-cmb-accent");
        body.Append(callsCard);
        body.Append(PanelKit.Steps([], PhT("ph_help"), ConnectorsService.Help(L, "phone-answering")));
        _ = CallsAsync(list, pager);
    }

    /// A forwarding line: a label over a copyable code, with dial and copy
    /// actions. `label` empty → just the code and actions, no label line.
    /// Returns the row, its label, and a setter for the code and dial link.
    (Gtk.Box row, Gtk.Label noAnswer, System.Action<string, string> setNoAnswer) FwdRow(string label, string code, string tel)
    {
        var left = PanelKit.VBox(3);
        var labelLine = Ui.Label(label, "ory-cmb-row-title", true);
        var codeLine = Ui.Label(code, "ory-cmb-mono", true);
        codeLine.SetWrapMode(Pango.WrapMode.Char);
        codeLine.SetSelectable(true);
        // link is a captured local, so the setter returned below also changes what the dial button
        // opens.
        var link = tel;
        if (label.Length > 0)
        {
            left.Append(labelLine);
        }
        left.Append(codeLine);
        var dial = PanelKit.Secondary(PhT("ph_fwd_dial"), // mobile
            "\uF3CF");
        dial.OnClicked += (_, _) =>
        {
            // Only tel: links are opened. An empty or other link makes dial do nothing.
            if (link.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
            {
                Browse(link);
            }
        };
        var copyCode = PanelKit.Secondary(PhT("ph_fwd_copy"), // copy
            "\uF0C5", "regular");
        copyCode.OnClicked += (_, _) =>
        {
            // The copy button copies the code label's current text, which includes a code replaced
            // later through the setter.
            PanelKit.Copy(_page, codeLine.GetText());
            Toast(PhT("ph_copied"));
        };
        var actions = PanelKit.Row(6, dial, copyCode);
        actions.SetValign(Gtk.Align.Center);

        // Wrap reflows the buttons under the code in a narrow column.
        var wrap = Wrap.New();
        wrap.SetChildSpacing(10);
        wrap.SetLineSpacing(8);
        wrap.SetAlign(0);
        wrap.Append(left);     // label+code
        wrap.Append(actions);  // both buttons — wraps under the code in a narrow column
        var row = PanelKit.VBox(0);
        row.Append(wrap);
        row.AddCssClass("ory-cmb-topline");
        // The returned setter replaces the code and the dial link but not the label. RingRow
        // updates the label separately with Digits.
        return (row, labelLine, (c, t) => { codeLine.SetText(c); link = t; });
    }

    /// How long an unanswered call rings before it forwards. Changing the
    /// time rewrites the no-answer line's code and label and shows the fresh
    /// code below.
    Gtk.Box RingRow(int secs, Gtk.Label noAnswerLabel, System.Action<string, string> setNoAnswer)
    {
        var text = PanelKit.VBox(3);
        text.SetHexpand(true);
        text.Append(Ui.Label(PhT("phr_t"), "ory-cmb-row-title", true));
        text.Append(PanelKit.Muted(PhT("phr_d"), "ory-cmb-muted"));
        var sel = Gtk.DropDown.NewFromStrings(ConnectorsService.RingTimes.Select(n => n + " s").ToArray());
        // The current ring seconds are preselected. A value not in RingTimes falls back to the
        // first option.
        sel.SetSelected((uint)Math.Max(0, Array.IndexOf(ConnectorsService.RingTimes, secs)));
        sel.SetTooltipText(PhT("phr_t"));
        sel.SetValign(Gtk.Align.Center);
        // The confirmation reuses the "copied" text and stays hidden until Flash shows it.
        var ok = Ui.Label("✓ " + T("integ_detail_copied"), "ory-cmb-saved", false);
        ok.SetVisible(false);
        var topLine = PanelKit.Row(10, text, sel, ok);
        topLine.AddCssClass("ory-cmb-topline");
        var column = PanelKit.VBox(4);
        column.Append(topLine);
        var fresh = PanelKit.VBox(8);
        fresh.AddCssClass("ory-cmb-box");
        fresh.AddCssClass("ory-cmb-accentcard");
        fresh.SetVisible(false);
        column.Append(fresh);
        sel.OnNotify += async (_, e) =>
        {
            if (e.Pspec.GetName() != "selected")
            {
                return;
            }
            try
            {
                // The chosen seconds are posted to the server. The reply carries the new code, tel
                // link and seconds used below.
                var forwarding = await _svc.PhoneRingAsync(ConnectorsService.RingTimes[(int)sel.GetSelected()]);
                setNoAnswer(forwarding.Code ?? "", forwarding.Tel ?? "");
                // The no-answer label takes the seconds the server returned, not the selected
                // value.
                noAnswerLabel.SetText(Digits(noAnswerLabel.GetText(), forwarding.Secs));
                // The highlighted box appears only when a code came back. Its earlier content is
                // cleared first, and the nested row drops the top border that it would otherwise
                // have.
                if (!string.IsNullOrEmpty(forwarding.Code))
                {
                    PanelKit.Clear(fresh);
                    fresh.Append(Ui.Label(T("ph_fwd_fresh").Replace("{n}", forwarding.Secs.ToString(CultureInfo.InvariantCulture)), "ory-cmb-text", true));
                    var (row, _, _) = FwdRow("", forwarding.Code, forwarding.Tel ?? "");
                    row.RemoveCssClass("ory-cmb-topline");
                    fresh.Append(row);
                    fresh.SetVisible(true);
                }
                Flash(ok);
            }
            catch (ApiException ex) { Console.Error.WriteLine("phone ring: " + ex.Message); }
        };
        return column;
    }

    static void Flash(Gtk.Widget ok)
    {
        ok.SetVisible(true);
        // A one-shot GLib timeout at default priority hides the label after 1800 ms. Returning
        // false stops it from repeating.
        GLib.Functions.TimeoutAdd(0, 1800, () =>
        {
            ok.SetVisible(false);
            return false;
        });
    }

    /// Debounce `save` off a box's change signal.
    static void SaveAfter(Gtk.Editable box, Func<string> read, int ms, Func<string, Task> save)
    {
        // Each box has its own pending timeout id. Every change cancels the pending one and starts
        // a new one, so only the last edit inside the window saves. For example, with ms 800 and
        // three keystrokes 200 ms apart, there is one save 800 ms after the last keystroke.
        uint timer = 0;
        box.OnChanged += (_, _) =>
        {
            if (timer > 0)
            {
                GLib.Functions.SourceRemove(timer);
            }
            timer = GLib.Functions.TimeoutAdd(0, (uint)ms, () =>
            {
                timer = 0;
                // The value is read when the timer fires, not when the change happened, and the
                // save task is started without awaiting it.
                _ = save(read());
                return false;
            });
        };
    }
}
