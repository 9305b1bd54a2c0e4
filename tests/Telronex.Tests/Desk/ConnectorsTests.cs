/*
 * End-to-end checks of the connectors page in the running desktop program, driven through its GTK
 * widgets and confirmed through the core service clients. Every widget read or change goes through
 * DeskApp.OnLoop, while the helpers poll from the test thread until the expected widget, dialog,
 * toast or launched URL appears or a timeout throws. Steps a person would take outside the
 * program, such as granting OAuth, scanning a QR code, paying or installing an app, are done by
 * posting straight to the test server, often to the URL the program handed to the browser. Each
 * test signs in first, and Launched must be read before the click whose URL LaunchedSince is to
 * return.
 */
using System.Net.Http.Json;
using Gtk;
using Telronex.Core.Connectors;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// The connectors jobs (J56-J63), from Go › Connectors: a card opens the service's detail, built from the server.
[Collection("desk")]
public class ConnectorsTests(DeskProgram desk)
{
    /// <summary>The connectors page (the stack's shown child under its key).</summary>
    static Widget Page() => DeskApp.WaitFor<Stack>(s => s.GetVisibleChildName() == "integrations" && Shown(s)).GetVisibleChild()!;

    /// <summary>On screen: every stack above it shows the branch it is in.</summary>
    static bool Shown(Widget w)
    {
        // Walks upward with w as the child and p as its parent, so the topmost widget's own
        // visibility is never checked. Any hidden widget on the way, or a Stack parent showing a
        // different child, makes the result false.
        for (var p = w.GetParent(); p is not null; w = p, p = p.GetParent())
            if (!w.GetVisible() || p is Stack s && s.GetVisibleChild() != w) return false;
        return true;
    }

    /// <summary>
    /// Polls the connectors page every 100 ms until a visible widget of type T matches, or throws
    /// once the deadline passes. The default deadline is 20 seconds.
    /// </summary>
    static T Find<T>(Func<T, bool> match, int seconds = 20) where T : Widget
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            // Page is looked up again on every pass, so a page that has been replaced is still
            // searched.
            var page = Page();
            // Only the widget's own visible flag is tested here, not its ancestors, and the first
            // match in DeskApp.All order wins.
            var hit = DeskApp.OnLoop(() => DeskApp.All(page).OfType<T>().FirstOrDefault(w => w.GetVisible() && match(w)));
            if (hit is not null) return hit;
            // The timeout message lists quoted label texts and bracketed button captions, using
            // the tooltip when a button has no label, so a failure shows what the page held
            // instead.
            if (DateTime.UtcNow > until)
                throw new TimeoutException("not on the connectors page: " + DeskApp.OnLoop(() => string.Join(" ", DeskApp.All(page)
                    .Select(w => w is Label l ? "'" + l.GetLabel() + "'" : w is Button b ? "[" + (b.GetLabel() ?? b.GetTooltipText()) + "]" : ""))));
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// A label with a null text is matched as the empty string.
    /// </summary>
    static Label Text(Func<string, bool> match, int seconds = 20) => Find<Label>(l => match(l.GetLabel() ?? ""), seconds);
    /// <summary>
    /// Only a sensitive button counts, so this also waits for a button to become enabled. It
    /// matches on either the tooltip or the label.
    /// </summary>
    static Button Kit(string text) => Find<Button>(b => b.GetSensitive() && (b.GetTooltipText() == text || b.GetLabel() == text));
    static void Click(Button b) => DeskApp.OnLoop(b.Activate);

    /// <summary>Go › Connectors, then the card named <paramref name="name"/>: its detail shows.</summary>
    static void Open(string name)
    {
        // The action alone shows the catalogue. The card is then found by its CSS class and by a
        // tooltip equal to the service name.
        DeskProgram.Action("go-integrations");
        Click(Find<Button>(b => b.HasCssClass("ory-cmb-card") && b.GetTooltipText() == name));
        // The heading equal to the name and the back button both have to appear before the detail
        // counts as open.
        Text(l => l == name);
        Find<Button>(b => b.HasCssClass("ory-cmb-back"));
    }

    /// <summary>Types into the entry with this placeholder (the nth one).</summary>
    static void Type(string placeholder, string text, int nth = 0)
    {
        // There is no polling here, so the entry must already be on the page. ElementAt throws if
        // fewer than nth + 1 visible entries carry that placeholder.
        var page = Page();
        DeskApp.OnLoop(() => DeskApp.All(page).OfType<Entry>().Where(e => e.GetVisible() && e.GetPlaceholderText() == placeholder)
            .ElementAt(nth).SetText(text));
    }

    /// <summary>
    /// Sends the response id to the most recently opened alert dialog, trying 200 times at 100 ms,
    /// which is about 20 seconds.
    /// </summary>
    static void Answer(string response = "yes")
    {
        for (var i = 0; i < 200; i++)
        {
            if (DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().OfType<Adw.AlertDialog>().LastOrDefault()) is { } d)
            {
                DeskApp.OnLoop(() => d.Response(response));
                return;
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException("no question was asked");
    }

    /// <summary>
    /// Searches the toast overlays under the page's parent as well as the page itself, so an
    /// overlay placed outside the page is found too. Titles are matched by ordinal prefix, so an
    /// empty title accepts any toast.
    /// </summary>
    static void WaitToast(string title)
    {
        for (var i = 0; i < 200; i++)
        {
            var page = Page();
            if (DeskApp.OnLoop(() => DeskApp.All(page.GetParent() ?? page).Concat(DeskApp.All(page)).OfType<Adw.ToastOverlay>()
                    .Any(o => o.Toasts.Any(t => t.GetTitle().StartsWith(title, StringComparison.Ordinal))))) return;
            Thread.Sleep(100);
        }
        throw new TimeoutException("no toast " + title);
    }

    /// <summary>
    /// Counts the URLs recorded in Gio.AppInfoHelper.Launched, read under a lock on that list.
    /// </summary>
    static int Launched() => DeskApp.OnLoop(() => { lock (Gio.AppInfoHelper.Launched) return Gio.AppInfoHelper.Launched.Count; });
    /// <summary>
    /// Returns the last URL recorded after the first before entries. For example, with before = 3
    /// and one new launch, Skip(3) yields just that URL. It tries 100 times at 100 ms.
    /// </summary>
    static string LaunchedSince(int before)
    {
        for (var i = 0; i < 100; i++)
        {
            var url = DeskApp.OnLoop(() => { lock (Gio.AppInfoHelper.Launched) return Gio.AppInfoHelper.Launched.Skip(before).LastOrDefault(); });
            if (url is not null) return url;
            Thread.Sleep(100);
        }
        throw new TimeoutException("nothing opened in the browser");
    }

    /// <summary>
    /// Moves the account to another plan through the test server's __test/plan endpoint. Any
    /// non-success status throws.
    /// </summary>
    static async Task Plan(string email, string plan)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(new Uri(TestServer.Url, "__test/plan"), new { email, plan })).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task J56_CatalogueSearchKeysAndOAuth()
    {
        // Only the email is kept; the API client used below is made by signing in again with the
        // same password.
        var (_, email) = await desk.SignedInAsync();
        DeskProgram.Action("go-integrations");
        // The labels in these tests read as message keys, so a key stands as the expected text.
        Text(l => l == "conn.fg_banner");                                   // free plan: the banner
        var page = Page();
        // The catalogue is expected to show more than ten cards before any search.
        Assert.True(DeskApp.OnLoop(() => DeskApp.All(page).OfType<Button>().Count(b => b.HasCssClass("ory-cmb-card"))) > 10);
        var search = Find<SearchEntry>(_ => true);
        // The search text "strip" must narrow the catalogue to exactly one card.
        DeskApp.OnLoop(() => search.SetText("strip"));
        Find<Button>(b => b.HasCssClass("ory-cmb-card") && b.GetTooltipText() == "Stripe");
        Assert.Equal(1, DeskApp.OnLoop(() => DeskApp.All(page).OfType<Button>().Count(b => b.HasCssClass("ory-cmb-card"))));
        // The search is cleared so that the full catalogue is back for the navigation that
        // follows.
        DeskApp.OnLoop(() => search.SetText(""));

        Open("Stripe");
        var save = Kit("conn.integ_detail_btn_save_config");
        // Saving with the key field still empty must leave the service unconnected, which the next
        // two lines confirm on the server.
        Click(save);                                                       // nothing typed: nothing sent
        var api = await DeskProgram.ApiAsAsync(email, "secret-pass-1");
        Assert.False((await new ConnectorsService(api).DetailAsync("stripe")).Connected);
        page = Page();
        // The secret key field is taken to be the first visible entry whose text is hidden.
        DeskApp.OnLoop(() => DeskApp.All(page).OfType<Entry>().First(e => e.GetVisible() && e.GetVisibility() == false).SetText("sk_test_123456"));
        Click(save);
        WaitToast("conn.integ_config_saved");
        // The disconnect button appearing is the page's sign that it now treats the service as
        // connected.
        Kit("conn.x_disconnect");
        Assert.True((await new ConnectorsService(api).DetailAsync("stripe")).Connected);
        // Clearing this check button saves at once, so the toast and then the server's email
        // channel are checked with no save click.
        var payment = Find<CheckButton>(c => c.GetLabel() == "payment");   // its notifications: the seed's events, by channel
        DeskApp.OnLoop(() => payment.SetActive(false));
        WaitToast("acct.nt.saved");
        Assert.False((await new ConnectorsService(api).NotifAsync()).Channel("email").Events!["payment"]);

        DeskProgram.Action("go-integrations");                             // the active summary names it
        Find<Button>(b => b.HasCssClass("ory-cmb-active-tag"));

        // For OAuth, the URL launched for the browser stands for the provider's consent page, and
        // posting to it completes the grant.
        Open("Gmail");                                                      // OAuth: the provider's page is the server's
        var before = Launched();
        Click(Kit("conn.x_oauth_btn"));
        var url = LaunchedSince(before);
        using var http = new HttpClient();
        Assert.Contains("Connected", await (await http.PostAsync(url, null)).Content.ReadAsStringAsync());
        // This is allowed 30 seconds, because the page learns of the grant made outside the
        // program on its own.
        Text(l => l.StartsWith("conn.integ_detail_connected · " + email), 30);
        before = Launched();                                                // a mailbox more: the one the free plan allows, listed
        Click(Kit("conn.ma_add"));
        // The form value names which mailbox the provider grants for the second account.
        var granted = new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = "sales." + email });   // the mailbox granted
        Assert.Contains("Connected", await (await http.PostAsync(LaunchedSince(before), granted)).Content.ReadAsStringAsync());
        Find<Label>(l => l.HasCssClass("ory-cmb-row-title") && l.GetLabel() == "sales." + email, 30);
        // A third mailbox goes past the free plan's allowance, so only a toast whose title starts
        // with "plan" is expected.
        Click(Kit("conn.ma_add"));                                          // one more than the plan allows: refused
        WaitToast("plan");
        // After the upgrade to pro, the secondary button opens the app-password form and the
        // primary button with the same tooltip submits it.
        await Plan(email, "pro");                                           // room for one more: added with an app password, then listed
        Click(Find<Button>(b => b.GetTooltipText() == "conn.ma_pw" && b.HasCssClass("secondary")));
        Type("you@gmail.com", "box." + email);
        Type("xxxx xxxx xxxx xxxx", "abcd efgh ijkl mnop");
        Click(Find<Button>(b => b.GetTooltipText() == "conn.ma_pw" && b.HasCssClass("primary")));
        Find<Label>(l => l.HasCssClass("ory-cmb-row-title") && l.GetLabel() == "box." + email, 30);
        // Disconnecting asks first. Once answered, the OAuth button returns and the server reports
        // the service unconnected.
        Click(Kit("conn.x_disconnect"));
        Answer();
        Kit("conn.x_oauth_btn");
        Assert.False((await new ConnectorsService(api).DetailAsync("gmail")).Connected);
    }

    [Fact]
    public async Task J57_WhatsAppPairedByQrAiSwitchDisconnectThenByCode()
    {
        var (_, email) = await desk.SignedInAsync();
        var api = await DeskProgram.ApiAsAsync(email, "secret-pass-1");
        Open("WhatsApp");
        Text(l => l == "conn.wa_disc");
        // The QR code is taken as ready once a Picture has a paintable.
        Find<Picture>(p => p.GetPaintable() is not null);                   // the QR; the phone that scans it opens its address
        using var http = new HttpClient();
        var phone = new FormUrlEncodedContent(new Dictionary<string, string> { ["phone"] = "+351 912 345 678" });
        // TestServer.Printed gives the URL the server printed after that prefix. Posting a phone
        // number to it acts as the phone scanning the code.
        Assert.Contains("Linked", await (await http.PostAsync(TestServer.Printed($"whatsapp QR for {email}: "), phone)).Content.ReadAsStringAsync());
        Text(l => l == "conn.wa_conn · +351 912 345 678");
        // This switch is found by the tooltip it carries while off. Turning it on must save and
        // set IaWa in the panel profile.
        var ai = Find<Switch>(w => w.GetTooltipText() == "conn.wa_ui_off");  // the header's AI switch
        DeskApp.OnLoop(() => ai.SetActive(true));
        WaitToast("conn.wa_ui_saved");
        Assert.True((await new Telronex.Core.Panel.PanelService(api).ProfileAsync()).Profile!.IaWa);
        Open("WhatsApp");                                                   // left and opened again: drawn afresh
        // Disconnecting asks first. Afterwards the page shows the disconnected text and the
        // server's WhatsAppAsync reports Open as false.
        Click(Kit("conn.wa_discBtn"));
        Answer();
        Text(l => l == "conn.wa_disc");
        Assert.False((await new ConnectorsService(api).WhatsAppAsync()).Open);
        Click(Kit("conn.wa_pairBtn"));
        // "12" is too short, so generating a code must show the number error and no code.
        Type("912 345 678", "12");
        Click(Kit("conn.wa_pairGen"));
        Text(l => l == "conn.wa_pairNumErr");                               // too short
        Type("912 345 678", "912 345 678");
        Click(Kit("conn.wa_pairGen"));
        // The code shown must match the server's current pairing code. It is posted again at the
        // end of the test to finish the pairing.
        var code = Find<Label>(l => l.HasCssClass("ory-cmb-pair-code")).GetLabel();
        Assert.Equal(code, await new ConnectorsService(api).PairingCodeCurrentAsync());
        var before = Launched();
        // The Meta link runs through a browser URL. The posted form gives the display phone and
        // business name that the page must then list.
        Click(Kit("conn.wa_meta_btn"));                                     // or linked through Meta, granted in the browser
        (await http.PostAsync(LaunchedSince(before), new FormUrlEncodedContent(new Dictionary<string, string> { ["display_phone"] = "+351 913 333 333", ["business_name"] = "Ana Lda" }))).EnsureSuccessStatusCode();
        Text(l => l == "Ana Lda");                                          // the business and number granted
        Text(l => l == "+351 913 333 333");
        Click(Kit("conn.wa_meta_off"));                                     // then unlinked
        Answer();
        Kit("conn.wa_meta_btn");
        (await http.PostAsync(new Uri(TestServer.Url, "wa/link"), new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = code! }))).EnsureSuccessStatusCode();
        Text(l => l == "conn.wa_conn · +351 912 345 678");                 // the code given on the phone: the number asked for pairs
    }

    [Fact]
    public async Task J58_TelegramConnectBotsAndDisconnect()
    {
        var (_, email) = await desk.SignedInAsync();
        Open("Telegram");
        // A malformed token is refused with a toast whose title starts with invalid_token.
        Type("123456789:AA...", "not-a-token");
        Click(Kit("conn.integ_ch_tg_connect"));
        WaitToast("invalid_token");
        Type("123456789:AA...", "123456789:AAE3xk-q9JdT0o2bG7mZ_WfL1cY8uVn4RpA");
        Click(Kit("conn.integ_ch_tg_connect"));
        // The bot name comes from the token's prefix before the colon, so 123456789:… shows as
        // @bot123456789.
        Text(l => l == "conn.integ_detail_connected · @bot123456789");
        var api = await DeskProgram.ApiAsAsync(email, "secret-pass-1");
        Assert.True((await new ConnectorsService(api).TelegramAsync()).Connected);
        // The second token's prefix 222222222 must appear as @bot222222222 once the bot is added.
        Type("123456789:AA...", "222222222:AAE3xk-q9JdT0o2bG7mZ_WfL1cY8uVn4RpA");   // a bot more: the one the free plan allows
        Click(Kit("conn.tm_add"));
        Text(l => l == "@bot222222222");
        var page = Page();
        // After that second bot, no token entry may remain on the page.
        Assert.Empty(DeskApp.OnLoop(() => DeskApp.All(page).OfType<Entry>().Where(e => e.GetPlaceholderText() == "123456789:AA...").ToList()));
        // Disconnecting asks first. Afterwards the connect button returns and TelegramAsync
        // reports Connected as false.
        Click(Kit("conn.integ_ch_disconnect"));
        Answer();
        Kit("conn.integ_ch_tg_connect");
        Assert.False((await new ConnectorsService(api).TelegramAsync()).Connected);
    }

    [Fact]
    public async Task J59_WidgetCodeRegenerateAndDetect()
    {
        var (_, email) = await desk.SignedInAsync();
        Open("Site widget");
        // The install snippet is the code label that contains data-token, and it must hold the
        // server's current widget token.
        var snippet = Find<Label>(l => l.HasCssClass("ory-cmb-code") && (l.GetLabel() ?? "").Contains("data-token")).GetLabel()!;
        var api = await DeskProgram.ApiAsAsync(email, "secret-pass-1");
        var token = await new ConnectorsService(api).WidgetTokenAsync();
        Assert.Contains(token, snippet);
        // Regenerating asks first. Both the shown snippet and the server's token must change.
        Click(Kit("conn.integ_ch_regen"));
        Answer();
        Find<Label>(l => l.HasCssClass("ory-cmb-code") && (l.GetLabel() ?? "").Contains("data-token") && l.GetLabel() != snippet);
        Assert.NotEqual(token, await new ConnectorsService(api).WidgetTokenAsync());

        // The entry with placeholder "conn." and the primary button with tooltip "conn." are the
        // site detection form. Text that is not a site must show the invalid-site label.
        Type("conn.", "not a site");
        Click(Find<Button>(b => b.GetTooltipText() == "conn." && b.HasCssClass("primary")));
        Text(l => l.Contains("conn.integ_ch_web_site_invalid"));
        Type("conn.", "shop.myshopify.com");
        Click(Find<Button>(b => b.GetTooltipText() == "conn." && b.HasCssClass("primary")));
        // A shop domain makes the turn-on button appear.
        Kit("conn.x_wgd_turn_on");
        var page = Page();
        // Counts the snippet lines and help labels, so a second detection can be checked to add
        // none.
        int Lines() => DeskApp.OnLoop(() => DeskApp.All(page).OfType<Label>().Count(l => (l.GetLabel() ?? "").Contains("data-token") || l.GetLabel() == "conn.integ_ch_web_help"));
        var lines = Lines();
        // Detecting another platform must show that platform's text without doubling the help and
        // snippet lines.
        Type("conn.", "ana.wixsite.com");                                  // another platform: the help and the line to paste, once
        Click(Find<Button>(b => b.GetTooltipText() == "conn." && b.HasCssClass("primary")));
        Text(l => l.StartsWith("conn.x_wgd_other"));
        Assert.Equal(lines, Lines());

        using var http = new HttpClient();                                  // a visitor's browser on the site runs the widget's script
        // Takes the script URL from the snippet's src attribute.
        var src = new Uri(System.Text.RegularExpressions.Regex.Match(snippet, "src=\"([^\"]+)\"").Groups[1].Value);
        // Reads from the fetched script the text on either side of s.dataset.token in its new
        // URL(...) call, which is how the script builds its info address.
        var fetched = System.Text.RegularExpressions.Regex.Match(await http.GetStringAsync(src), @"new URL\('([^']*)' \+ s\.dataset\.token \+ '([^']*)', s\.src\)");
        // Builds the info request for a given token, resolved against the script URL, with an
        // Origin header for the shop domain detected above.
        HttpRequestMessage Info(string t)
        {
            var info = new HttpRequestMessage(HttpMethod.Get, new Uri(src, fetched.Groups[1].Value + t + fetched.Groups[2].Value));
            info.Headers.Add("Origin", "https://shop.myshopify.com");
            return info;
        }
        // The token from before regeneration must now get 404, while the current token must
        // succeed.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.SendAsync(Info(token))).StatusCode);   // the old snippet's line is gone
        (await http.SendAsync(Info(await new ConnectorsService(api).WidgetTokenAsync()))).EnsureSuccessStatusCode();
        Open("Site widget");
        // Switching the widget off shows the off label, then the server is polled up to 50 times
        // at 100 ms until it reports the widget inactive.
        var on = Find<Switch>(w => w.GetTooltipText() == "conn.x_wgo_t");
        DeskApp.OnLoop(() => on.SetActive(false));
        Text(l => l == "conn.x_wgo_off");
        for (var i = 0; i < 50 && await new ConnectorsService(api).WidgetActiveAsync(); i++) await Task.Delay(100);
        Assert.False(await new ConnectorsService(api).WidgetActiveAsync());
    }

    [Fact]
    public async Task J60_PhoneUpgradeOnFreeThenNumbersAndCheckout()
    {
        // This test uses the API client returned by sign-in.
        var (api, email) = await desk.SignedInAsync();
        Open("AI phone number");
        // On the free plan the detail offers only the see-plans button, so the test upgrades and
        // opens the card again.
        Kit("conn.integ_ch_see_plans");                                    // free plan: upgrade first
        await Plan(email, "pro");
        Open("AI phone number");
        Text(l => l == "kyc.needed");                                       // a number needs the owner's phone checked
        // Buying stays disabled until the owner's phone is verified.
        Assert.False(DeskApp.OnLoop(Find<Button>(b => b.GetTooltipText() == "conn.php_buy").GetSensitive));
        // A separate API client with no token supplier logs in to obtain a token, which
        // AccountService then uses for the phone check.
        var token = (await new Telronex.Core.Auth.AuthService(new Telronex.Core.Api.TelronexApi(() => null, "linux", "1.2.99")).LoginAsync(email, "secret-pass-1")).Token;
        var account = new Telronex.Core.Account.AccountService(api, () => token, null);
        await account.KycPhoneStartAsync("+351912345678", Telronex.Core.I18n.Lang.En);
        // TestServer.CodeFor supplies the verification code sent to that number.
        await account.KycPhoneVerifyAsync(TestServer.CodeFor("+351912345678"));
        Open("AI phone number");
        // The first CheckButton is taken as a number on offer, and more than one must be present.
        var numbers = Find<CheckButton>(_ => true);
        Text(l => l == "CONN.PHSH_T");                                      // the shared line on offer
        var page = Page();
        Assert.True(DeskApp.OnLoop(() => DeskApp.All(page).OfType<CheckButton>().Count()) > 1);
        var buy = Find<Button>(b => b.GetTooltipText() == "conn.php_buy");
        // Buying stays disabled until a number is picked.
        Assert.False(DeskApp.OnLoop(buy.GetSensitive));                     // no number picked yet
        DeskApp.OnLoop(() => numbers.SetActive(true));
        // The picked number is read from the first label inside the chosen check button, to be
        // matched after payment.
        var picked = DeskApp.OnLoop(() => DeskApp.All(numbers).OfType<Label>().First().GetLabel());
        // Billing details are saved through the API before buying.
        await new Telronex.Core.Billing.BillingService(api).SaveDetailsAsync(new("individual", "Ana Sousa", "", "123456789", "Rua 1", "1000-001", "Lisboa", "PT"));
        Click(Kit("conn.php_buy"));
        // Buying moves the program to its billing page, where the pay button opens the hosted
        // payment page.
        DeskApp.WaitFor<Stack>(s => s.GetVisibleChildName() == "billing");
        var before = Launched();                                            // the card's hosted page: unpaid
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetMapped() && b.GetTooltipText() == "bill.x_pay" && b.GetSensitive()).Activate);
        var url = LaunchedSince(before);
        // Until the payment is made, the phone service must not be enabled.
        Assert.False((await new ConnectorsService(api).PhoneStatusAsync(Telronex.Core.I18n.Lang.En)).Enabled);
        using var http = new HttpClient();                                  // the test's own call pays it: the number is provisioned
        (await http.PostAsJsonAsync(new Uri(TestServer.Url, "__test/paid"), new { email, order = url[(url.LastIndexOf('/') + 1)..] })).EnsureSuccessStatusCode();
        // Allowed 40 seconds, for the billing page to see the payment and return to the connector
        // showing the picked number.
        Text(l => l == "● conn.phnum " + picked, 40);                       // the billing page saw it paid and came back
        Assert.True((await new ConnectorsService(api).DetailAsync("phone")).Connected);
        // Deactivating asks first. The card is then opened again to show the shared number on
        // offer.
        Click(Kit("conn.ph_deactivate"));                                   // given up for the shared line, whose number is on offer
        Answer();
        WaitToast("conn.ph_deactivated");
        Open("AI phone number");
        Text(l => l == "+351 200 000 000");
        // Joining the shared line with this phone makes it the active number, and the server then
        // reports no PaidUntil.
        Type("+351 912 345 678", "912345678");
        Click(Kit("conn.phsh_go"));
        Text(l => l.StartsWith("● conn.phnum") && l.EndsWith("+351 200 000 000"));
        Assert.Null((await new ConnectorsService(api).PhoneStatusAsync(Telronex.Core.I18n.Lang.En)).PaidUntil);
    }

    [Fact]
    public async Task J61_ShopifyStoresSyncAndKnowledge()
    {
        var (_, email) = await desk.SignedInAsync();
        Open("Shopify");
        Text(l => l == "conn.shp_app_none");
        // A store name containing spaces and punctuation is refused with a toast.
        Type("conn.shp_app_placeholder", "not a shop!");
        Click(Kit("conn.shp_app_install"));
        WaitToast("conn.shp_app_bad");
        var before = Launched();
        // A valid store name opens an install URL that contains the name.
        Type("conn.shp_app_placeholder", "ana-lda");
        Click(Kit("conn.shp_app_install"));
        var url = LaunchedSince(before);
        Assert.Contains("ana-lda", url);
        using var http = new HttpClient();                                  // the store's owner installs the app there
        // Posting the account's credentials to that URL stands for the store owner installing the
        // app.
        Assert.Contains("Installed", await (await http.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string>
            { ["email"] = email, ["password"] = "secret-pass-1" }))).Content.ReadAsStringAsync());
        Open("Shopify");
        // The store row shows the name followed by its myshopify.com domain.
        Text(l => l.StartsWith("ana-lda · ana-lda.myshopify.com"));
        Click(Kit("conn.shp_app_resync"));
        WaitToast("conn.shp_app_resync_ok");
        // The unlink button is kept, and the first child of its parent is the knowledge button,
        // which shows the empty label.
        var resync = Kit("conn.shp_app_unlink");
        Click(DeskApp.OnLoop(() => (Button)resync.GetParent()!.GetFirstChild()!));   // the store's knowledge
        Text(l => l == "conn.shp_mb_empty");
        // Unlinking needs no confirmation here. Afterwards the page shows no store and the server
        // lists none.
        Click(resync);
        WaitToast("conn.shp_app_unlink_ok");
        Text(l => l == "conn.shp_app_none");
        var api = await DeskProgram.ApiAsAsync(email, "secret-pass-1");
        Assert.Empty((await new ConnectorsService(api).ShopifyStoresAsync()).Stores);
    }

    [Fact]
    public async Task J61_WordPressPluginSitesAndWooCommerce()
    {
        var (api, _) = await desk.SignedInAsync();
        // The WooCommerce store is connected through the API beforehand, so the page has a second
        // site to list.
        await new ConnectorsService(api).ConnectAsync("woocommerce", new Dictionary<string, string> { ["site_url"] = "https://shop.ana.example", ["consumer_key"] = "ck_1", ["consumer_secret"] = "cs_1" });
        Open("WordPress");                                                  // the site's REST connection, from its form
        // The WordPress form is filled by placeholder: site URL, user name, then application
        // password.
        Type("https://yoursite.com", "https://blog.ana.example");
        Type("admin", "ana");
        Type("xxxx xxxx xxxx xxxx", "abcd efgh ijkl");
        Click(Kit("conn.integ_detail_btn_connect"));
        WaitToast("conn.wp_connected_ok");
        // The WordPress detail lists both sites, the one just connected and the WooCommerce store.
        Text(l => l == "https://blog.ana.example");                         // the plugin's sites: both
        Text(l => l == "https://shop.ana.example");
        Open("WooCommerce");                                                // WooCommerce's: the store, marked so
        Text(l => l == "https://shop.ana.example");
        // The WooCommerce detail lists only the store, with a pill naming it WooCommerce, and must
        // not show the WordPress site.
        Find<Label>(l => l.HasCssClass("ory-cmb-pill") && l.GetLabel() == "WooCommerce");
        var page = Page();
        Assert.DoesNotContain("https://blog.ana.example", DeskApp.OnLoop(() => DeskApp.All(page).OfType<Label>().Select(l => l.GetLabel()).ToList()));
    }

    [Fact]
    public async Task J62_PagesChosenMessengerLinkAndUnlink()
    {
        // The account is seeded with one outside page, including an Instagram handle.
        var email = await DashboardTests.AccountAsync(desk, """{"meta_pages":[{"name":"Ana Lda","instagram":"ana.lda"}]}""", "services", null);
        var svc = new ConnectorsService(await DeskProgram.ApiAsAsync(email, "secret-pass-1"));
        // One keyword rule is saved before opening, so that the page has a rule to load and
        // delete.
        await svc.MsgrAutoSaveAsync(System.Text.Json.Nodes.JsonNode.Parse("""{"rules":[{"words":["price"],"where":"dm","dm":"See the site","on":true}]}""")!.AsObject());
        Open("Instagram");
        Text(l => l == "conn.mp_none");                                     // its Pages (from outside): one chosen
        // Turning the page on swaps its button for the off button.
        Click(Kit("conn.mp_on"));
        Kit("conn.mp_off");
        // The page's label entry is found by its maximum length of 60. Activating it saves the
        // custom label.
        var label = Find<Entry>(e => e.GetMaxLength() == 60);              // the page named in its row
        DeskApp.OnLoop(() => { label.SetText("Ana shop"); label.Activate(); });
        Text(l => l == "conn.wm_saved");
        Text(l => l == "conn.mm_no");
        var before = Launched();
        // The messenger link runs through a launched URL, and posting to it links the account. The
        // page gets 30 seconds to notice.
        Click(Kit("conn.mm_btn"));
        var url = LaunchedSince(before);
        using var http = new HttpClient();
        (await http.PostAsync(url, null)).EnsureSuccessStatusCode();
        Text(l => l == "conn.mm_on", 30);
        // The saved rule's keyword appearing in an entry shows the rules have loaded. Deleting it
        // and saving leaves the server with no rules.
        Find<Entry>(e => e.GetText() == "price");                         // the keyword auto-reply rules, loaded: one deleted, saved
        Click(Kit("conn.mm_au_del"));
        Click(Kit("conn.mm_au_save"));
        WaitToast("conn.mm_saved");
        Assert.Empty((await svc.MsgrAutoAsync())["rules"]!.AsArray());
        // Unlinking asks first. The page must then still have the one page chosen, with its custom
        // label.
        Click(Kit("conn.mm_off"));
        Answer();
        Text(l => l == "conn.mm_no");
        Assert.False((await svc.MsgrStatusAsync()).Connected);
        var chosen = Assert.Single((await svc.MetaPagesAsync()).Pages!);
        Assert.True(chosen.On);
        Assert.Equal("Ana shop", chosen.LabelCustom);
    }

    [Fact]
    public async Task J63_N8nConnectOverviewAndPause()
    {
        var (_, email) = await desk.SignedInAsync();
        Open("n8n");
        // The costs label is awaited before typing, so the text is entered into the form that is
        // drawn last.
        Text(l => l == "conn.n8d_cost_sub");                               // the costs come in and the form is drawn again: typed after
        Type("conn.n8n_f_base_ph", "not a url");
        var page = Page();
        // The API key goes into the first visible entry whose text is hidden.
        DeskApp.OnLoop(() => DeskApp.All(page).OfType<Entry>().First(e => e.GetVisible() && e.GetVisibility() == false).SetText("n8n-key-1"));
        Click(Kit("conn.n8d_connect"));
        // An invalid base URL must bring up some toast. The empty title matches any toast.
        WaitToast("");
        Type("conn.n8n_f_base_ph", "https://n8n.ana.example");
        Click(Kit("conn.n8d_connect"));
        WaitToast("conn.n8n_saved");
        Click(Kit("conn.n8d_tab_templates"));                                // a flow from a template, in the drawer
        Click(Find<Button>(b => b.HasCssClass("ory-cmb-tpl") && b.GetTooltipText() == "New form lead to CRM"));
        // The template opens a dialog, so open dialogs are polled up to 100 times at 100 ms for
        // its create button.
        Button? create = null;
        for (var i = 0; i < 100 && create is null; i++, Thread.Sleep(100))
            create = DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().SelectMany(DeskApp.All).OfType<Button>().FirstOrDefault(b => b.GetTooltipText() == "conn.n8d_create"));
        Click(create!);                                                     // the new flow shows among the automations
        Click(Kit("conn.n8d_pause"));
        WaitToast("conn.n8n_flow_paused");
        var api = await DeskProgram.ApiAsAsync(email, "secret-pass-1");
        // N8nOverviewAsync(7) must list exactly one workflow, and it must be inactive after the
        // pause.
        var flow = Assert.Single((await new ConnectorsService(api).N8nOverviewAsync(7)).Workflows!);
        Assert.False(flow.Active);
        // Disconnecting from the settings tab asks first. Afterwards the connect button returns.
        Click(Kit("conn.n8d_tab_settings"));                                // disconnected from Settings: drawn again, to connect
        Click(Find<Button>(b => b.GetTooltipText() == "conn.n8n_disconnect"));
        Answer();
        Kit("conn.n8d_connect");
    }
}
