using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using GObject;
using Gtk;
using Telronex.Core;
using Telronex.Core.Api;
using Telronex.Core.Connectors;

namespace Telronex.Linux.Views;

/// <summary>The desktop Connectors page (front overview + one detail page per connector).</summary>
internal sealed partial class ConnectorsPage : IPanelPage
{
    private async Task PutAlertsAsync(string key, JsonNode value)
    {
        try
        {
            _n8!.Al = await _svc.N8nSaveAlertsAsync(key, value);
            Toast(T("integ_settings_saved"));
        }
        catch (ApiException e)
        {
            Toast(ConnectorsService.N8nError(e, L));
        }

        GLib.Functions.IdleAdd(0, () =>
        {
            N8nPaint();
            return false;
        });
    }

    private async Task N8nDisconnectAsync()
    {
        if (!await AskAsync(T("n8n_disconnect_q"), T("n8n_disconnect")))
        {
            return;
        }

        try
        {
            await _svc.DisconnectAsync("n8n");
            Toast(T("n8n_disconnected"));
            _catalog = null;
            await Task.Delay(400);
            ShowDetailAsync("n8n");
        }
        catch (ApiException e)
        {
            Toast(ConnectorsService.N8nError(e, L));
        }
    }

    private Widget N8nStart()
    {
        ConnectorDetail c = _n8!.D;
        Box root = PanelKit.VBox(22);
        // A saved key whose webhook is set gets the webhook note; otherwise existing flows get the off-flows note.
        bool webhook = c.Connected && c.SiteInfo is { } info && info.ValueKind == JsonValueKind.Object
            && info.TryGetProperty("webhook", out JsonElement wh) && wh.ValueKind is not (JsonValueKind.False or JsonValueKind.Null);

        bool off = _n8.D.SiteInfo is { } i && i.ValueKind == JsonValueKind.Object
            && i.TryGetProperty("flows", out JsonElement f) && f.ValueKind == JsonValueKind.Array && f.GetArrayLength() > 0;
        string warn = webhook ? T("n8n_webhook_only") : (off ? T("n8n_off_flows") : "");
        if (warn.Length > 0)
        {
            root.Append(Alert("\uF05A", warn, false));
        }

        Box left = PanelKit.VBox(14);
        left.SetHexpand(true);
        left.Append(Ui.Label(N8("start_h"), "ory-cmb-h2", false));
        left.Append(PanelKit.Muted(N8("start_p"), "ory-cmb-muted"));
        string siteHost = ConnectorDetail.Str(c.SiteInfo, "host");
        (Box urlRow, Func<string> baseUrl, Action<string> setBase) = PanelKit.Field(T("n8n_f_base"), T("n8n_f_base_ph"), false);
        setBase(string.IsNullOrEmpty(siteHost) ? "" : "https://" + siteHost);
        (Box keyRow, Func<string> key, _) = PanelKit.Field(T("n8n_f_key"), T(""), true);
        Label msg = PanelKit.Muted("");
        Button go = PanelKit.Primary(N8("connect"), "\uF0C1");
        go.OnClicked += async (_, _) =>
        {
            if (baseUrl().Length == 0 || key().Length == 0)
            {
                return;
            }

            go.SetSensitive(false);
            msg.SetText(T("n8n_saving"));
            try
            {
                string host = await _svc.N8nConnectAsync(baseUrl(), key());
                msg.SetText("");
                Toast(T("n8n_saved").Replace("{x}", host));
                _catalog = null;
                await Task.Delay(400);
                ShowDetailAsync("n8n");
            }
            catch (ApiException e)
            {
                msg.SetText("");
                Toast(ConnectorsService.N8nError(e, L));
                go.SetSensitive(true);
            }
        };

        left.Append(StepCard(1, N8("s1"), [PanelKit.Muted(N8("s1p"))]));
        left.Append(StepCard(2, N8("s2"), [urlRow, keyRow]));
        left.Append(StepCard(3, N8("s3"), [PanelKit.Muted(N8("s3p")), PanelKit.Row(10, go, msg)]));

        // The two cards side by side.
        Box right = PanelKit.VBox(10);
        right.Append(Ui.Label(N8("why"), "ory-cmb-h3", false));
        foreach (string w in (string[])["w1", "w2", "w3"])
        {
            right.Append(PanelKit.Row(8, PanelKit.Icon("\uF00C", 11, "ory-cmb-ok"), Ui.Label(N8(w), "ory-cmb-text")));
        }

        right.Append(Ui.Label(N8("safe"), "ory-cmb-h3", false));
        foreach (string w in (string[])["sf1", "sf2"])
        {
            right.Append(PanelKit.Row(8, PanelKit.Icon("\uF3ED", 11, "ory-cmb-accent"), Ui.Label(N8(w), "ory-cmb-text")));
        }

        // Disconnect goes at the end of the side card.
        if (c.Connected)
        {
            Button dis = PanelKit.Danger(T("n8n_disconnect"), "\uF127");
            dis.SetHalign(Align.Start);
            dis.OnClicked += (_, _) => _ = N8nDisconnectAsync();
            right.Append(dis);
        }

        Box rightCard = Block(right);
        rightCard.SetSizeRequest(340, -1);
        root.Append(PanelKit.Row(28, left, rightCard));
        root.Append(CostsBlock());
        return root;
    }

    private string PhT(string key) => ConnectorsService.PhoneName(T(key), _ph?.AiName);
    private string Ai => _ph?.Ai ?? "TELRONEX";

    /// <summary>Puts n in place of every number in a line — the no-answer time lives inside that line.</summary>
    private static string Digits(string text, int n) =>
        System.Text.RegularExpressions.Regex.Replace(text, @"\d+", n.ToString(CultureInfo.InvariantCulture),
            System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromSeconds(1));

    private Box PhoneSection(ConnectorDetail d)
    {
        Box status = PanelKit.VBox();
        Box body = PanelKit.VBox(14);
        Box left = PanelKit.VBox(14);
        left.Append(status);
        left.Append(body);
        _phPage = 1;
        _ = PhoneAsync(status, body);
        return PanelKit.Section("\uF2A0", T("integ_detail_connection"), PanelKit.Columns(left, Help("phone", "integ_ch_howto_title", "phone-answering")), "solid");
    }

    private async Task PhoneAsync(Box status, Box body)
    {
        PhoneStatus s;
        try
        {
            s = await _svc.PhoneStatusAsync(L);
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("phone: " + e.Message);
            PanelKit.Clear(body);
            body.Append(Ui.Label(T("ph_err_load"), "ory-cmb-warntext"));
            return;
        }
        if (_slug != "phone")
        {
            return;
        }
        _ph = s;
        PanelKit.Clear(body);
        PanelKit.Clear(status);
        if (s.Enabled)
        {
            Button deact = PanelKit.Danger(PhT("ph_deactivate"), "\uF3DD");
            deact.OnClicked += async (_, _) =>
            {
                if (!await AskAsync(PhT("ph_deact_confirm"), PhT("ph_deactivate")))
                {
                    return;
                }
                try
                {
                    await _svc.PhoneDeactivateAsync(L);
                }
                catch (ApiException e)
                {
                    Console.Error.WriteLine("phone deactivate: " + e.Message);
                }
                Toast(PhT("ph_deactivated"));
                _ = PhoneAsync(status, body);
            };
            status.Append(PanelKit.Status(true, T("integ_detail_connected"), deact));
        }
        else
        {
            status.Append(PanelKit.Status(false, T("integ_detail_not_connected")));
        }

        if (!s.Allowed)
        {
            // The upgrade card: the number is a paid-plan perk.
            body.Append(Upgrade(PhT("ph_upgrade")));
            return;
        }
        // Just paid on the payment page — the status is polled until the number is enabled.
        const int phMaxPolls = 36; // ~3 min at 5 s a poll
        if (!s.Enabled && _phonePaid && _phPaidPolls < phMaxPolls)
        {
            _phPaidPolls++;
            body.Append(PanelKit.Box("\uF110", null, PanelKit.Muted(T("php_paidok")), "ory-cmb-accent"));
            try
            {
                await Task.Delay(5000, _live?.Token ?? CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (_slug == "phone")
            {
                _ = PhoneAsync(status, body);
            }
            return;
        }
        if (!s.Enabled)
        {
            PhoneSetup(s, body);
        }
        else
        {
            PhoneActive(s, body);
        }
    }

    private void PhoneSetup(PhoneStatus s, Box body)
    {
        body.Append(PanelKit.Muted(PhT("ph_intro")));
        body.Append(Ui.Label(PhT("ph_country"), "ory-cmb-label", false));
        List<PhoneCountry> countries = s.Countries ?? [];
        DropDown country = DropDown.NewFromStrings(countries.Select(c => ConnectorsService.FlagEmoji(c.Code) + "  " + (c.Name ?? c.Code)).ToArray());
        country.SetSelected((uint)Math.Max(0, countries.FindIndex(c => string.Equals(c.Code, s.Country, StringComparison.OrdinalIgnoreCase))));
        country.SetHalign(Align.Start);
        country.SetTooltipText(PhT("ph_country"));
        body.Append(country);
        Box nums = PanelKit.VBox(10);
        // The KYC warning — only for countries that demand proof of identity.
        Box kyc = PanelKit.VBox();
        body.Append(nums);
        body.Append(kyc);
        Button buy = PanelKit.Primary(T("php_buy"), "\uF07A");
        buy.SetHalign(Align.Start);
        buy.SetSensitive(false);
        body.Append(buy);
        body.Append(PanelKit.Steps([], PhT("ph_help"), ConnectorsService.Help(L, "phone-answering")));
        string? pick = null;
        bool kycOn = false;
        void Kyc(string code)
        {
            bool on = s.PhoneKyc(code);
            if (!on)
            {
                PanelKit.Clear(kyc);
            }
            if (on == kycOn)
            {
                return;
            }
            kycOn = on;
            kyc.Append(Alert("\uF05A", PhT("ph_kyc")));
        }

        country.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() != "selected")
            {
                return;
            }
            string code = countries[(int)country.GetSelected()].Code;
            Kyc(code);
            pick = null;
            buy.SetSensitive(false);
            _phPeriod = "7d";
            _phPage = 1;
            SearchAsync(nums, buy, code);
        };
        buy.OnClicked += (_, _) =>
        {
            if (pick is { } number)
            {
                PaidAsync(number, s.PhoneKyc(country.GetSelected() < countries.Count ? countries[(int)country.GetSelected()].Code : s.Country));
            }
        };
        Kyc(s.Country);
        SearchAsync(nums, buy, s.Country);
    }

    /// <summary>The active number: paid time, forwarding codes, greeting, own lines, stats and recent calls.</summary>
    private void PhoneActive(PhoneStatus s, Box body)
    {
        string flag = ConnectorsService.FlagEmoji(ConnectorsService.PhoneFlag(s.Country, s.Number));
        body.Append(Ui.Label("● " + T("phnum").Replace("{ai}", s.Ai) + " " + flag + " " + ConnectorsService.PhoneFormat(s.Number), "ory-cmb-saved"));
        // The paid time, with the renew button.
        if (!string.IsNullOrEmpty(s.PaidUntil))
        {
            Button renew = PanelKit.Secondary(T("php_renew").Replace("{p}", ConnectorsService.Usd(s.PriceUsd)), "\uF2F1");
            renew.OnClicked += (_, _) => _openPage("billing", "/billing/checkout?renew=1");
            body.Append(PanelKit.Row(12, PanelKit.Icon("\uF274", 12, "ory-cmb-ok", "regular"), Ui.Label(T("php_paid").Replace("{d}", ConnectorsService.LongDate(s.PaidUntil, L)), "ory-cmb-text", false), renew));
        }
        // The real check — the page can't do it without calling the number.
        body.Append(PanelKit.Muted(PhT("ph_test_hint")));
        // Where an unanswered call goes — the carrier's forwarding codes.
        Box fwd = PanelKit.VBox(8);
        fwd.Append(PanelKit.Muted(PhT("ph_fwd_desc")));
        Dictionary<string, PhoneFwd> done = s.Forwarding ?? new Dictionary<string, PhoneFwd>();
        int secs = s.RingSecs ?? 5;
        foreach ((string key, string title) in ConnectorsService.Forwards)
        {
            PhoneFwd one = done.GetValueOrDefault(key) ?? new PhoneFwd("", "");
            string label = PhT(title);
            // "after N seconds": the number in the label follows the ring time.
            if (key == "no_answer")
            {
                label = Digits(label, secs);
            }

            (Box row, Label noAnswer, Action<string, string> setNoAnswer) = FwdRow(label, one.Code ?? "", one.Tel ?? "");
            fwd.Append(row);
            // The no-answer time in the same box, right under its row.
            if (key == "no_answer")
            {
                fwd.Append(RingRow(secs, noAnswer, setNoAnswer));
            }
        }
        fwd.Append(PanelKit.Muted(PhT("ph_fwd_note")));
        // Next to the forwarding block: the greeting (what the caller hears) and the numbers that don't get an AI.
        Box side = PanelKit.VBox(12);
        side.Append(GreetingBox(s));
        side.Append(OwnBox(s));
        side.SetSizeRequest(320, -1);
        Box forwardings = PanelKit.Box("\uF149", PhT("ph_fwd_title"), fwd);
        forwardings.SetHexpand(true);
        body.Append(PanelKit.Row(14, forwardings, side));
        // The call numbers of the last 30 days.
        PhoneStats stats = s.Stats ?? new PhoneStats(0, 0);
        body.Append(PanelKit.Row(18,
            PanelKit.Row(6, Ui.Label(stats.Calls30d.ToString(CultureInfo.InvariantCulture), "ory-cmb-h3", false), PanelKit.Muted(PhT("ph_stats_calls"))),
            PanelKit.Row(6, Ui.Label(stats.Minutes30d.ToString(CultureInfo.InvariantCulture), "ory-cmb-h3", false), PanelKit.Muted(PhT("ph_stats_minutes")))));
        // The recent calls — one card with period buttons, the list and a pager under it.
        Box calls = PanelKit.VBox(8);
        Box periods = PanelKit.Row(6);
        Box list = PanelKit.VBox(8);
        Box pager = PanelKit.Row(10);
        var chipList = new List<Button>();
        foreach (string p in ConnectorsService.CallPeriods)
        {
            Button chip = PanelKit.Chip(PhT("ph_period_" + p.Replace("d", "", StringComparison.Ordinal)), p == _phPeriod);
            chipList.Add(chip);
            string period = p;
            chip.OnClicked += (_, _) =>
            {
                _phPeriod = period;
                _phPage = 1;
                foreach (Button x in chipList)
                {
                    PanelKit.Paint(x, x == chip);
                }
                CallsAsync(list, pager);
            };
            periods.Append(chip);
        }
        calls.Append(periods);
        calls.Append(list);
        calls.Append(pager);
        body.Append(PanelKit.Box("\uF095", T("phl_title"), calls));
        // How to use it, once, on the last block.
        body.Append(PanelKit.Steps([], PhT("ph_help"), ConnectorsService.Help(L, "phone-answering")));
        CallsAsync(list, pager);
    }

    /// <summary>One forwarding row: the label above the current code (selectable, copyable), next to it the dial and copy buttons.</summary>
    private (Box Row, Label Label, Action<string, string> Paint) FwdRow(string label, string code, string tel)
    {
        Box text = PanelKit.VBox(3);
        text.SetHexpand(true);
        Label name = Ui.Label(label, "ory-cmb-row-title");
        Label value = Ui.Label(code, "ory-cmb-mono", false);
        value.SetSelectable(true);
        if (label.Length > 0)
        {
            text.Append(name);
        }

        text.Append(value);
        string link = tel;
        Button dial = PanelKit.Secondary(PhT("ph_fwd_dial"), "\uF3CF");
        dial.OnClicked += (_, _) =>
        {
            if (link.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
            {
                Browse(link);
            }
        };
        Button copy = PanelKit.Secondary(PhT("ph_fwd_copy"), "\uF0C5", "regular");
        copy.OnClicked += (_, _) =>
        {
            PanelKit.Copy(_page, value.GetText());
            Toast(PhT("ph_copied"));
        };
        Box buttons = PanelKit.Row(6, dial, copy);
        // Centred against the row, not stretched.
        buttons.SetValign(Align.Center);
        Box card = PanelKit.Row(10, text, buttons);
        card.AddCssClass("ory-cmb-topline");
        return (card, name, (c, t) =>
        {
            value.SetText(c);
            link = t;
        });
    }

    /// <summary>The no-answer time as a dropdown and what it says under it; changing it fetches that line's new code, repaints the row above and shows the new code in a card below.</summary>
    private Box RingRow(int secs, Label noAnswerLabel, Action<string, string> setNoAnswer)
    {
        Box text = PanelKit.VBox(3);
        text.SetHexpand(true);
        text.Append(Ui.Label(PhT("phr_t"), "ory-cmb-row-title"));
        text.Append(PanelKit.Muted(PhT("phr_d")));
        DropDown sel = DropDown.NewFromStrings(ConnectorsService.RingTimes.Select(n => $"{n} s").ToArray());
        sel.SetSelected((uint)Math.Max(0, Array.IndexOf(ConnectorsService.RingTimes, secs)));
        sel.SetTooltipText(PhT("phr_t"));
        sel.SetValign(Align.Center);
        Label ok = Ui.Label("✓ " + T(""), "ory-cmb-saved", false);
        ok.SetVisible(false);
        Box row = PanelKit.Row(10, text, sel, ok);
        row.AddCssClass("ory-cmb-topline");
        // The card below the row: the new code in a box of its own, with its copy/dial buttons like FwdRow.
        Box wrap = PanelKit.VBox(4);
        wrap.Append(row);
        Box fresh = PanelKit.VBox(8);
        fresh.AddCssClass("ory-cmb-box");
        fresh.AddCssClass("ory-cmb-accentcard");
        fresh.SetVisible(false);
        wrap.Append(fresh);
        sel.OnNotify += async (_, e) =>
        {
            if (e.Pspec.GetName() != "selected")
            {
                return;
            }
            try
            {
                PhoneRing r = await _svc.PhoneRingAsync(ConnectorsService.RingTimes[(int)sel.GetSelected()]);
                setNoAnswer(r.Code ?? "", r.Tel ?? "");
                // The line's own time in that line's own text.
                noAnswerLabel.SetText(Digits(noAnswerLabel.GetText(), r.Secs));
                if (!string.IsNullOrEmpty(r.Code))
                {
                    PanelKit.Clear(fresh);
                    fresh.Append(Ui.Label(T("").Replace("{n}", r.Secs.ToString(CultureInfo.InvariantCulture)), "ory-cmb-text"));
                    Box dial = FwdRow("", r.Code, r.Tel ?? "").Row;
                    dial.RemoveCssClass("ory-cmb-topline");
                    fresh.Append(dial);
                    fresh.SetVisible(true);
                }
                Flash(ok);
            }
            catch (ApiException e2)
            {
                Console.Error.WriteLine("phone ring: " + e2.Message);
            }
        };
        return wrap;
    }

    /// <summary>"Saved" that goes by itself.</summary>
    private static void Flash(Widget ok)
    {
        ok.SetVisible(true);
        GLib.Functions.TimeoutAdd(0, 1800, () =>
        {
            ok.SetVisible(false);
            return false;
        });
    }

    /// <summary>Saves a text box shortly after the last change, so it isn't a write per keystroke.</summary>
    private static void SaveAfter(Editable box, Func<string> read, int ms, Func<string, Task> save)
    {
        uint timer = 0;
        box.OnChanged += (_, _) =>
        {
            if (timer != 0)
            {
                GLib.Functions.SourceRemove(timer);
            }
            timer = GLib.Functions.TimeoutAdd(0, (uint)ms, () =>
            {
                timer = 0;
                _ = save(read());
                return false;
            });
        };
    }

    /// <summary>"What your callers hear" — the greeting in a card with the "Saved" mark, saved 0.9 s after the last change and cut to 400 characters.</summary>
    private Box GreetingBox(PhoneStatus s)
    {
        Label ok = Ui.Label("✓ " + T(""), "ory-cmb-saved", false);
        ok.SetVisible(false);
        Box side = PanelKit.VBox(8);
        side.Append(ok);
        side.Append(PanelKit.Muted(PhT("phg_d")));
        TextView view = TextView.New();
        view.SetWrapMode(WrapMode.WordChar);
        view.GetBuffer().SetText(s.Greeting ?? "", -1);
        view.SetSizeRequest(-1, 76);
        view.AddCssClass("ory-cmb-entry");
        view.SetTooltipText(PhT("phg_p"));
        uint timer = 0;
        view.GetBuffer().OnChanged += (_, _) =>
        {
            if (timer != 0)
            {
                GLib.Functions.SourceRemove(timer);
            }
            timer = GLib.Functions.TimeoutAdd(0, 900, () =>
            {
                timer = 0;
                TextBuffer b = view.GetBuffer();
                b.GetBounds(out TextIter start, out TextIter end);
                string text = b.GetText(start, end, false);
                _ = SaveGreetingAsync(text.Length > 400 ? text[..400] : text, ok);
                return false;
            });
        };
        if (string.IsNullOrEmpty(s.Greeting))
        {
            side.Append(PanelKit.Muted(PhT("phg_p")));
        }
        side.Append(view);
        return PanelKit.Box("\uF4AD", PhT("phg_t"), side);
    }

    private async Task SaveGreetingAsync(string text, Widget ok)
    {
        try
        {
            await _svc.PhoneGreetingAsync(text);
            Flash(ok);
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("phone greeting: " + e.Message);
        }
    }

    /// <summary>"Human lines": numbers that get no AI, comma-separated; saved 1.1 s after the last change, with the same "Saved" mark.</summary>
    private Box OwnBox(PhoneStatus s)
    {
        Label ok = Ui.Label("✓ " + T("pho_s"), "ory-cmb-saved", false);
        ok.SetVisible(false);
        Box side = PanelKit.VBox(8);
        side.Append(ok);
        side.Append(PanelKit.Muted(PhT("pho_d")));
        Entry entry = PanelKit.Entry(PhT("pho_p"), string.Join(", ", s.OwnPhones ?? []));
        entry.SetTooltipText(PhT("pho_t"));
        SaveAfter(entry, entry.GetText, 1100, async t =>
        {
            try
            {
                await _svc.PhoneOwnAsync(t);
                Flash(ok);
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("phone own: " + e.Message);
            }
        });
        side.Append(entry);
        return PanelKit.Box("\uF3CF", PhT("pho_t"), side);
    }
}
