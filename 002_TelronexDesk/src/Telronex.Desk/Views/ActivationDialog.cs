using Adw;
using Gtk;
using GLib;
using Telronex.Core.I18n;
using Telronex.Core.Panel;
using Services = Telronex.Desk.Services;

namespace Telronex.Desk.Views;

/// <summary>The activation dialog (adw::Dialog), shown at most once per run; a pick hands the chosen page to the app.</summary>
internal static class ActivationDialog
{
    /// <summary>
    /// Set before the delay and re-checked after the await, so overlapping calls in one run open at
    /// most one dialog.
    /// </summary>
    static bool _shownThisRun;
    static string T(string k) => Strings.Get(TelronexApp.Lang, "act1." + k);

    public static async Task MaybeShowAsync(Widget anchor, Action<string, string> openPage)
    {
        if (_shownThisRun || ActivationService.Hidden(Services.Prefs.ActivationLater))
            return;
        ActivationState st;
        try { st = await new ActivationService(Services.Api).StateAsync(); }
        catch (Telronex.Core.Api.ApiException) { return; }
        // Checked again because another call may have set the flag while StateAsync was pending.
        if (!st.Show || _shownThisRun)
            return;
        // Set before the delay so a call that arrives during the 900 ms wait also returns early.
        _shownThisRun = true;
        await Task.Delay(900);              // let the dashboard paint first
        Show(anchor, st, openPage);
    }

    static Label L(string text, string css, bool wrap = true)
    {
        var l = Ui.Label(text, css, wrap);
        l.SetXalign(0);
        return l;
    }

    static void Show(Widget anchor, ActivationState st, Action<string, string> openPage)
    {
        var dialog = Adw.Dialog.New();
        // ExitTo clears this before closing, so the OnClosed handler stores no defer time for a
        // real pick.
        var later = true; // the X / Later / backdrop all defer 24h; only an actual choice acts

        var box = Box.New(Orientation.Vertical, 12);
        Ui.Margins(box, 4, 26, 22, 26);
        box.SetSizeRequest(520, -1);

        // portrait + WhatsApp badge
        var avWrap = Overlay.New(); avWrap.SetHalign(Align.Start);
        var av = Ui.Icon("avatar.png", 46); av.AddCssClass("ory-act-av");
        avWrap.SetChild(av);
        var badge = Ui.FaBrand("\uf232", 12); badge.AddCssClass("ory-act1-badge");
        badge.SetHalign(Align.End); badge.SetValign(Align.End);
        avWrap.AddOverlay(badge);
        box.Append(avWrap);

        if (!string.IsNullOrWhiteSpace(st.Name))
            box.Append(L(T("hi").Replace("{n}", st.Name), "ory-act-muted"));
        box.Append(L(T("t"), "ory-act-title"));
        box.Append(L(T("s"), "ory-act-muted"));

        // the two recommended options
        Box Option(bool rec, string glyph, bool brand, string title, string desc, string btn)
        {
            var row = Box.New(Orientation.Horizontal, 14); row.AddCssClass("ory-act-op"); if (rec) row.AddCssClass("rec");
            var ic = brand ? Ui.FaBrand(glyph, 21) : Ui.Fa(glyph, 21);
            ic.AddCssClass("ory-act-ic"); ic.SetValign(Align.Start); ic.SetSizeRequest(44, 44);
            row.Append(ic);
            var body = Box.New(Orientation.Vertical, 4); body.SetHexpand(true);
            var head = Box.New(Orientation.Horizontal, 8); head.Append(L(title, "ory-act-optitle"));
            if (rec) { var tag = Label.New(T("rec").ToUpperInvariant()); tag.AddCssClass("ory-act-tag"); tag.SetValign(Align.Center); head.Append(tag); }
            body.Append(head);
            var descLabel = L(desc, "ory-act-muted"); descLabel.SetMarginBottom(8);
            body.Append(descLabel);
            var go = Button.NewWithLabel(btn);
            // the top one is the recommended primary
            go.AddCssClass(rec ? "ory-act-pri" : "ory-act-sec");
            go.SetHalign(Align.Start);
            // EVERY pick from this dialog goes to the dedicated Connect two-step page,
            // pre-selected — even the recommended one.
            go.OnClicked += (_, _) => ExitTo("whatsapp");
            body.Append(go);
            row.Append(body);
            return row;
        }

        // every app flows into the Integrations two-step connect page, pre-selected
        void ExitTo(string slug) { later = false; dialog.Close(); openPage?.Invoke("integrations", "/integrations/" + slug); }

        box.Append(Option(true, "\uf232", true, T("a"), T("ad"), T("ab")));
        box.Append(Option(false, "\uf029", false, T("b"), T("bd"), T("bb")));

        // other ways
        var otherWays = L(T("o").ToUpperInvariant(), "ory-act-o"); otherWays.SetMarginTop(10);
        box.Append(otherWays);
        // Chips wrap onto new lines after six per line. Selection is off, so a click only fires
        // the button.
        var row = FlowBox.New();
        row.SetSelectionMode(SelectionMode.None);
        row.SetColumnSpacing(8);
        row.SetRowSpacing(8);
        row.SetMaxChildrenPerLine(6);
        foreach (var (slug, glyph, brand) in ActivationService.Others)
        {
            var content = Box.New(Orientation.Horizontal, 7);
            content.Append(brand ? Ui.FaBrand(glyph, 12) : Ui.Fa(glyph, 12));
            content.Append(Label.New(T("ch." + slug)));
            var chip = Button.New();
            chip.SetChild(content);
            chip.AddCssClass("ory-act-ch");
            chip.SetTooltipText(T("ch." + slug));
            var s = slug;
            chip.OnClicked += (_, _) => ExitTo(s);
            row.Append(chip);
        }
        box.Append(row);

        // team — the request box sits below the button
        var team = Box.New(Orientation.Vertical, 12);
        team.AddCssClass("ory-act-team");
        team.SetMarginTop(8);
        team.Append(L(T("team"), "ory-act-text"));

        var act = Box.New(Orientation.Horizontal, 8);

        var book = Button.NewWithLabel(T("book"));
        book.AddCssClass("ory-act-sec");
        book.SetHalign(Align.Start);
        // Falls back to a fixed demo page when the state carries no booking URL, whether null or
        // empty.
        book.OnClicked += (_, _) => PanelKit.OpenUrl(book, string.IsNullOrEmpty(st.Book) ? "https://app.example/book/demo" : st.Book);
        team.Append(book);

        // One label instance, placed either now or after a successful request. A widget can have
        // only one parent, so it is appended on exactly one path.
        var sent = L("✓ " + T("sent"), "ory-act-ok");
        sent.SetValign(Align.Center);

        if (st.Asked) act.Append(sent);     // already asked once — show the thanks, not the box
        else
        {
            // phoneGet reads the field when the button is clicked, not when the field is built.
            var (phone, phoneGet, _) = AccountGtk.PhoneField("", T("ph"), null, T("ph"));
            phone.SetHexpand(true);
            phone.SetSizeRequest(180, -1);
            var call = Button.NewWithLabel(T("call"));
            call.AddCssClass("ory-act-pri");
            call.OnClicked += async (_, _) =>
            {
                // Disabled while the request runs to block repeat submits. It is re-enabled only
                // on ApiException; on success the button is removed.
                call.SetSensitive(false);
                try
                {
                    await new ActivationService(Services.Api).CallMeAsync(phoneGet());
                    act.Remove(phone); act.Remove(call); act.Append(sent);   // "request sent"
                }
                catch (Telronex.Core.Api.ApiException) { call.SetSensitive(true); }
            };
            act.Append(phone);
            act.Append(call);
        }
        team.Append(act);
        box.Append(team);

        var laterButton = Button.NewWithLabel(T("later"));
        laterButton.AddCssClass("ory-act-later");
        laterButton.SetHalign(Align.Center);
        laterButton.OnClicked += (_, _) => dialog.Close();   // dismiss only — asked again after 24h
        box.Append(laterButton);

        // scroll in case the window is short
        var scroll = ScrolledWindow.New();   // horizontal policy none = can't be wider than the dialog
        // Never on the horizontal axis makes the box fit the dialog width instead of scrolling
        // sideways.
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        // natural height: the dialog sizes to its content and scrolls only
        // when the window is genuinely shorter
        scroll.SetPropagateNaturalHeight(true);
        scroll.SetChild(box);

        var header = Adw.ToolbarView.New();
        header.AddTopBar(Adw.HeaderBar.New());   // there's the in-box Later; this X just defers 24h
        header.SetContent(scroll);

        dialog.SetContentWidth(580);
        dialog.SetFollowsContentSize(true);
        dialog.SetChild(header);
        // countdown — closing any way (X / Later / Escape / backdrop) defers 24h
        dialog.OnClosed += (_, _) =>
        {
            // A pick already cleared the flag. Every other way of closing stores the defer time
            // that Hidden checks on the next MaybeShowAsync.
            if (!later) return;
            Services.Prefs.ActivationLater = ActivationService.LaterFromNow();
            Services.Prefs.Save();
        };
        dialog.Present(anchor);
    }
}
