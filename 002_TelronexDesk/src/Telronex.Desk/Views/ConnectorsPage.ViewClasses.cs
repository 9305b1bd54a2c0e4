/*
 * Nested helper classes of the Connectors page that hold per-view widgets and state and handle
 * their events: a phone-number purchase form, a typing debounce with its saver, a catalog detail,
 * the WhatsApp AI switch and detail view, and the website widget's on/off switch and install view.
 * Each helper keeps a back-reference to the page (`Page`, or `iec` in the phone form). Through it,
 * helpers call the shared `_svc` client, reopen detail views with `ShowDetailAsync`, open other
 * pages and show toasts. API failures surface as `ApiException`; the helpers log them to stderr
 * and either revert the UI or reload the view.
 */
using System.Text.Json.Nodes;
using Cairo;
using Telronex.Core.Connectors;
using Gdk;
using GdkPixbuf;
using Gio;
using Gtk;
using DragSource = Gtk.DragSource;
using Label = Gtk.Label;
using Orientation = Gtk.Orientation;
using Window = Gtk.Window;
using Telronex.Core;
using Telronex.Core.Api;
using Telronex.Core.Auth;
using Telronex.Core.Panel;
using Task = System.Threading.Tasks.Task;

namespace Telronex.Desk.Views;

/// <summary>
/// The embeddable Connectors page, with a list of connectors and their detail views.
/// </summary>
internal sealed partial class ConnectorsPage(AuthSession session, PanelService panel, Func<string, string?, Task> openPage) : IPanelPage, IEmbeddable
{
    /// <summary>
    /// One connectors client built from the session; every nested helper reaches the API through
    /// this field on the page.
    /// </summary>
    readonly Telronex.Core.Connectors.ConnectorsService _svc = new(session);
    Label _titleLabel = null!, _subLabel = null!;

    /// <summary>Phone number picker: lists the numbers of the chosen country and opens checkout.</summary>
    private sealed partial class PhoneBuyForm
    {
        /// <summary>
        /// Clears the previous pick and disables Buy before any await, so a number chosen for the
        /// previous country can't be bought while the new list loads. An out-of-range selection
        /// (GTK's invalid position, uint max, casts to -1) returns early and leaves the loading
        /// text in place.
        /// </summary>
        internal async Task LoadNumbersAsync()
        {
            pick = null;
            buy.SetSensitive(false);
            PanelKit.Clear(nums);
            PanelKit.Clear(kyc);
            nums.Append(PanelKit.Muted(T("php_loading"), "ory-cmb-muted"));
            int index = (int)country.GetSelected();
            if (index < 0 || index >= countries.Count)
                return;

            PhoneAvailable available;
            try
            {
                // Only `ApiException` is caught here; on it the loading text is replaced by a
                // warning and no cards or KYC notice are drawn.
                available = await iec._svc.PhoneAvailableAsync(countries[index].Code, L);
            }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("phone numbers: " + ex.Message);
                PanelKit.Clear(nums);
                nums.Append(Ui.Label(T("php_err"), "ory-cmb-warntext", true));
                return;
            }

            PanelKit.Clear(nums);
            // All numbers in one response share a single price, formatted once and reused in the
            // header line and on every card.
            string price = Telronex.Core.Connectors.ConnectorsService.Usd(available.PriceUsd);
            nums.Append(Ui.Label(T("php_pick"), "ory-cmb-row-title", false));
            nums.Append(PanelKit.Muted(T("php_price").Replace("{p}", price), "ory-cmb-muted"));
            // A null list is treated as empty; the warning is added but the empty wrap and the KYC
            // check still run.
            List<PhoneNumber> numbers = available.Numbers ?? new List<PhoneNumber>();
            if (numbers.Count == 0)
                nums.Append(Ui.Label(T("php_none"), "ory-cmb-warntext", true));

            Wrap wrap = Wrap.New();
            wrap.SetChildSpacing(8);
            wrap.SetLineSpacing(8);
            wrap.SetAlign(0f);
            // The flag comes from the response's country, so every card in this list shows the
            // same flag.
            string flag = Telronex.Core.Connectors.ConnectorsService.FlagEmoji(Telronex.Core.Connectors.ConnectorsService.PhoneFlag(available.Country, null));
            // The first check button becomes the group leader and later ones join it, which makes
            // the cards behave as radio buttons.
            CheckButton? group = null;
            foreach (PhoneNumber item in numbers)
            {
                CheckButton rb = CheckButton.New();
                if (group == null)
                    group = rb;
                else
                    rb.SetGroup(group);

                Box info = PanelKit.VBox(1);
                info.SetHexpand(true);
                info.Append(Ui.Label(flag + " " + Telronex.Core.Connectors.ConnectorsService.PhoneFormat(item.Number), "ory-cmb-row-title", false));
                if (item.Where.Length > 0)
                    info.Append(PanelKit.Muted(item.Where, "ory-cmb-muted"));
                Box card = PanelKit.Row(10, [info, Ui.Label(price, "ory-cmb-muted", false)]);
                card.SetSizeRequest(250, -1);
                rb.SetChild(card);
                rb.SetTooltipText(item.Number);
                rb.AddCssClass("ory-cmb-numcard");
                PhoneNumber num = item;
                // Toggling fires on both the button being left and the one being chosen. The old
                // one only drops its "on" style, while the new one sets `pick` and enables Buy.
                // Buy stays disabled while KYC is required.
                rb.OnToggled += (_, _) =>
                {
                    if (!rb.GetActive())
                    {
                        rb.RemoveCssClass("on");
                        return;
                    }
                    rb.AddCssClass("on");
                    pick = num;
                    buy.SetSensitive(!kycOn);
                };
                wrap.Append(rb);
            }
            nums.Append(wrap);

            // This is set synchronously after the cards are built and before control returns to
            // the UI, so every toggle handler reads the final value.
            kycOn = available.Kyc != null;
            PhoneKyc? notice = available.Kyc;
            if (notice != null)
            {
                Box box = PanelKit.VBox(10);
                box.Append(PanelKit.Row(8, [PanelKit.Icon("\uF2C2", 13d, "ory-cmb-warn", "solid"), Ui.Label(notice.Message ?? "", "ory-cmb-text", true)]));
                Button verify = PanelKit.Primary(T("php_kyc"), null, "solid");
                verify.SetHalign(Align.Start);
                verify.OnClicked += (_, _) =>
                {
                    // Opens the account page at the notice's own target, or at the verification
                    // anchor when the notice gives none.
                    _ = iec._openPage("account", string.IsNullOrEmpty(notice.Go) ? "/account#verification" : notice.Go);
                };
                box.Append(verify);
                kyc.Append(PanelKit.Box("", null, box, "ory-cmb-accent", "solid"));
            }
        }

        /// <summary>
        /// Notify fires for any property change on the dropdown; only a change of "selected"
        /// reloads the list.
        /// </summary>
        internal void OnCountryNotify(GObject.Object sender, GObject.Object.NotifySignalArgs e)
        {
            if (e.Pspec.GetName() == "selected")
                _ = LoadNumbersAsync();
        }

        internal void OnBuyClicked(Button sender, EventArgs args)
        {
            int index = (int)country.GetSelected();
            // The Buy button's sensitivity is checked again here, along with the country index, so
            // a stale click does nothing.
            if (pick is null || kycOn || index < 0 || index >= countries.Count)
                return;
            // Checkout goes to the billing page with a target built from the chosen number, the
            // country code and the number's SMS flag.
            _ = iec._openPage("billing", Telronex.Core.Connectors.ConnectorsService.PhoneCheckout(pick.Number, countries[index].Code, pick.Sms));
        }
    }

    /// <summary>Saves an edited value after a pause in typing.</summary>
    private sealed class Debounce
    {
        /// <summary>
        /// Zero means no timeout is pending; GLib source ids are never zero.
        /// </summary>
        public uint Timer;
        public int Ms;
        public Func<string, Task> Save = null!;
        public Func<string> Read = null!;

        /// <summary>
        /// Each call cancels the pending timeout, so only the last edit in a burst is saved.
        /// Example: with Ms = 800 and edits at 0, 300 and 600 ms, one save fires at 1400 ms.
        /// </summary>
        internal void Schedule()
        {
            if (Timer != 0u)
                GLib.Functions.SourceRemove(Timer);
            // The text is read when the timer fires, not when it is scheduled, so the latest text
            // is saved. Timer is reset before saving so the next Schedule doesn't remove a source
            // that has already finished. Returning false makes the timeout fire only once.
            Timer = GLib.Functions.TimeoutAdd(0, (uint)Ms, () =>
            {
                Timer = 0u;
                _ = Save(Read());
                return false;
            });
        }

        /// <summary>
        /// Handler for an editable's changed signal; every keystroke restarts the wait.
        /// </summary>
        internal void OnChanged(Editable sender, EventArgs args) => Schedule();
    }

    private sealed class PhoneOwnSaver
    {
        public ConnectorsPage Page = null!;
        public Label SavedLabel = null!;

        /// <summary>
        /// On success the label flashes; a failed save is only logged and shows nothing in the UI.
        /// </summary>
        internal async Task SaveAsync(string text)
        {
            try
            {
                await Page._svc.PhoneOwnAsync(text);
                Flash(SavedLabel);
            }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("phone own: " + ex.Message);
            }
        }
    }

    private sealed class CatalogDetail
    {
        public ConnectorsPage Page = null!;
        public string Slug = null!;

        internal void OnBackClicked(Button sender, EventArgs args)
        {
            Page.ShowList();
        }

        /// <summary>
        /// Matches a catalog entry to this detail by slug alone.
        /// </summary>
        internal bool IsThis(CatalogItem item)
        {
            return item.Slug == Slug;
        }

        /// <summary>
        /// Stores "templates" in the page's `_n8nNext` before reopening the n8n detail.
        /// </summary>
        internal void OnTemplatesClicked(Button sender, EventArgs args)
        {
            Page._n8nNext = "templates";
            _ = Page.ShowDetailAsync("n8n", false);
        }
    }

    /// <summary>Switch that turns AI replies on WhatsApp on or off.</summary>
    private sealed class WhatsAppAiToggle
    {
        public ConnectorsPage Page = null!;
        public Label StateLabel = null!;
        public Switch Toggle = null!;
        public PanelService Panel = null!;

        /// <summary>
        /// A null cached state counts as off; the tooltip repeats the label text.
        /// </summary>
        internal void Refresh()
        {
            bool on = Page._waAi.GetValueOrDefault();
            StateLabel.SetText(T(on ? "wa_ui_on" : "wa_ui_off"));
            if (on)
                StateLabel.AddCssClass("on");
            else
                StateLabel.RemoveCssClass("on");
            Toggle.SetTooltipText(StateLabel.GetText());
        }

        /// <summary>
        /// Returning false lets GTK's default handler apply the new state to the switch. The save
        /// starts only when no save is running and the state really differs from the cached one.
        /// </summary>
        internal bool OnStateSet(Switch sender, Switch.StateSetSignalArgs e)
        {
            bool want = e.State;
            if (Page._waAiBusy || want == Page._waAi.GetValueOrDefault())
                return false;
            Page._waAiBusy = true;
            _ = SaveAsync(want);
            return false;
        }

        /// <summary>
        /// The cache is updated only after the server accepts the change. On failure, the switch is
        /// reset to the cached value; that re-entry into `OnStateSet` saves nothing, because busy
        /// is still set and the state equals the cache. Busy is then cleared and the label synced.
        /// </summary>
        internal async Task SaveAsync(bool want)
        {
            try
            {
                await Panel.SetAsync("ia_ativa_wa", JsonValue.Create(want));
                Page._waAi = want;
                Page.Toast(T("wa_ui_saved") + " ✓");
            }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("wa ai save: " + ex.Message);
                Toggle.SetActive(Page._waAi.GetValueOrDefault());
                Page.Toast(T("wa_ui_err"));
            }
            Page._waAiBusy = false;
            Refresh();
        }
    }

    /// <summary>State of the WhatsApp detail view: help, status, tabs and the QR or pairing body.</summary>
    private sealed partial class WhatsAppView
    {
        public Box HelpBox = null!;
        /// <summary>
        /// True while the help box shows the tab-specific setup steps rather than the connected
        /// help.
        /// </summary>
        public bool HelpSteps;
        public ConnectorsPage Page = null!;
        public Box Status = null!;
        public Box TabsBar = null!;
        /// <summary>
        /// The tab the tab bar was last drawn for; used to skip redrawing the tab bar.
        /// </summary>
        public string? DrawnTab;
        public Box MetaHost = null!;
        public string? MetaTab;
        public Box Body = null!;
        public string? Tab;
        /// <summary>
        /// Cleared whenever the QR area must be redrawn.
        /// </summary>
        public string? ShownQr;
        public CancellationToken Ct;
        public MetaEsLink? Meta;
        public string? Mode;

        internal void ShowSteps(string? tab)
        {
            PanelKit.Clear(HelpBox);
            // Passes the tab's steps from `MetaEsLink` when a tab is given, otherwise none.
            HelpBox.Append(ConnectorsPage.Help("whatsapp", "integ_ch_howto_title", null, true, tab == null ? null : MetaEsLink.Steps(tab), false));
            HelpSteps = true;
        }

        internal void ShowConnectedHelp()
        {
            // The help is rebuilt only when the steps variant is showing, so repeated calls don't
            // recreate the widgets.
            if (HelpSteps)
            {
                PanelKit.Clear(HelpBox);
                HelpBox.Append(ConnectorsPage.Help("whatsapp", "integ_ch_howto_title", null, true, null, true));
                HelpSteps = false;
            }
            HelpBox.SetVisible(true);
            Page.HeaderConnected(true, "whatsapp");
        }

        internal void Reload()
        {
            _ = Page.ShowDetailAsync("whatsapp", false);
        }

        internal void SetStatus(Widget widget)
        {
            PanelKit.Clear(Status);
            Status.Append(widget);
        }

        /// <summary>
        /// Clearing `DrawnTab` and `MetaTab` makes the next `DrawTabs` and meta render start from
        /// scratch.
        /// </summary>
        internal void ResetTabs()
        {
            PanelKit.Clear(TabsBar);
            DrawnTab = null;
            PanelKit.Clear(MetaHost);
            MetaTab = null;
            Body.SetVisible(true);
        }

        internal void DrawTabs(IReadOnlyList<string> tabs)
        {
            // The check compares only the current tab, not the list. A new list with the same
            // selected tab is not redrawn unless the bar is empty.
            if (DrawnTab == Tab && TabsBar.GetFirstChild() != null)
                return;
            DrawnTab = Tab;
            PanelKit.Clear(TabsBar);
            foreach (string name in tabs)
            {
                Button button = Button.NewWithLabel(T("wa_tab_" + name));
                button.AddCssClass("ory-wa-tab");
                if (name == Tab)
                    button.AddCssClass("on");
                string pick = name;
                // A click switches the tab and its help steps, and clears `MetaTab` and `ShownQr`
                // so `RefreshAsync` redraws. The changed `Tab` no longer matches `DrawnTab`, so
                // the bar redraws too.
                button.OnClicked += (_, _) =>
                {
                    Tab = pick;
                    ShowSteps(pick);
                    MetaTab = null;
                    ShownQr = null;
                    _ = RefreshAsync();
                };
                TabsBar.Append(button);
            }
        }

        /// <summary>
        /// The handler is async void because it is an event handler. A failed disconnect is only
        /// logged, and the detail reloads either way.
        /// </summary>
        internal async void OnDisconnectClicked(Button sender, EventArgs args)
        {
            if (!await Page.AskAsync(T("wa_discConfirm"), T("wa_discBtn")))
                return;
            try
            {
                await Page._svc.WhatsAppDisconnectAsync();
            }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("wa disconnect: " + ex.Message);
            }
            _ = Page.ShowDetailAsync("whatsapp", false);
        }

        internal void OnPairClicked(Button sender, EventArgs args)
        {
            Mode = "pair";
            // `BackToQr` is handed to the pairing form as its way back.
            Page.PairForm(Body, BackToQr);
        }

        /// <summary>
        /// Clearing `ShownQr` together with the body forces the QR to be drawn again.
        /// </summary>
        internal void BackToQr()
        {
            Mode = "qr";
            ShownQr = null;
            PanelKit.Clear(Body);
        }
    }

    /// <summary>Switch that turns the website chat widget on or off.</summary>
    private sealed class WidgetActiveToggle
    {
        public Label Title = null!;
        public Label SubLine = null!;
        public Label Dot = null!;
        public ConnectorsPage Page = null!;

        internal void Apply(bool isOn)
        {
            Title.SetText(T(isOn ? "x_wgo_t" : "x_wgo_off"));
            SubLine.SetText(T(isOn ? "x_wgo_s" : "x_wgo_soff"));
            // The opposite dot class is removed before the new one is added, so exactly one
            // applies.
            Dot.RemoveCssClass(isOn ? "ory-cmb-dot-off" : "ory-cmb-dot-on");
            Dot.AddCssClass(isOn ? "ory-cmb-dot-on" : "ory-cmb-dot-off");
        }

        /// <summary>
        /// Updates the UI before the call and reverts it if the call fails; the returned bool tells
        /// the caller whether the server accepted the change.
        /// </summary>
        internal async Task<bool> SetActiveAsync(bool value)
        {
            Apply(value);
            try
            {
                await Page._svc.SetWidgetActiveAsync(value);
                Page.Toast(T(value ? "x_wgo_t" : "x_wgo_off"));
                return true;
            }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("widget active: " + ex.Message);
                Apply(!value);
                Page.Toast(T("integ_ch_error"));
                return false;
            }
        }
    }

    /// <summary>Install view of the website chat widget: site check, snippet and token.</summary>
    private sealed partial class WidgetInstallView
    {
        public Label Hand = null!;
        public Box Code = null!;
        public Button Show = null!;
        public Box OutBox = null!;
        public Entry Url = null!;
        public Button Find = null!;
        public ConnectorsPage Page = null!;
        public Button Copy = null!;
        public string Snippet = null!;

        internal void RevealManual()
        {
            Hand.SetVisible(true);
            Code.SetVisible(true);
            Show.SetVisible(false);
        }

        internal void OnShowClicked(Button sender, EventArgs args)
        {
            Code.SetVisible(true);
            Show.SetVisible(false);
        }

        internal void ClearOut()
        {
            // Removes children one at a time until the box is empty.
            while (true)
            {
                Widget? child = OutBox.GetFirstChild();
                if (child == null)
                    break;
                OutBox.Remove(child);
            }
        }

        internal void AddOut(string text, string css)
        {
            OutBox.Append(Ui.Label(text, css, true));
        }

        internal void OnFindClicked(Button sender, EventArgs args)
        {
            _ = DetectAsync();
        }

        internal void OnUrlActivate(Entry sender, EventArgs args)
        {
            _ = DetectAsync();
        }

        internal void OnCopyClicked(Button sender, EventArgs args)
        {
            // Copies the snippet stored when the view was built, not text read from the widget.
            PanelKit.Copy(Copy, Snippet);
            Page.Toast(T("integ_ch_copied"));
        }

        /// <summary>
        /// A failed regeneration is only logged; the widget detail reloads in both cases.
        /// </summary>
        internal async void OnRegenClicked(Button sender, EventArgs args)
        {
            if (!await Page.AskAsync(T("integ_ch_regen_confirm"), T("integ_ch_regen")))
                return;
            try
            {
                await Page._svc.RegenerateWidgetTokenAsync();
            }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("widget regen: " + ex.Message);
            }
            _ = Page.ShowDetailAsync("widget", false);
        }

        internal void OnInstallClicked(Button sender, EventArgs args)
        {
            // The URL is trimmed before install.
            _ = Page.InstallAsync(Url.GetText().Trim());
        }
    }
}
